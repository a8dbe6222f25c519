using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using TorlaRia.Shared.Protocol;

namespace EvreLor.Networking;

public readonly record struct PairingResult(bool Succeeded, TalnodorAccount? Account, string ErrorTag);

/// <summary>
/// The player's account file and the two calls to the account portal: pairing a device code, and
/// a short-lived game ticket for the official server. The portal and the official server come from
/// settings (<c>--portal-url=</c> / <c>TORLARIA_PORTAL_URL</c>, <c>--official-server=</c> /
/// <c>TORLARIA_SERVER_HOST</c>), by default the portal stand-in on this computer and no official server.
/// </summary>
public static class TalnodorAccountService
{
    private const string AccountFile = "user://golgufus.json";
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private sealed record PortalAccount(string AccountId, string DisplayName, string Token);

    private sealed record PortalTicket(string Ticket);

    public static string PortalUrl => Setting("--portal-url=", "TORLARIA_PORTAL_URL", "http://127.0.0.1:8787");

    public static string OfficialServerHost => Setting("--official-server=", "TORLARIA_SERVER_HOST", string.Empty);

    public static bool IsOfficialServer(string address)
        => OfficialServerHost.Length > 0 && address.Equals(OfficialServerHost, StringComparison.OrdinalIgnoreCase);

    public static TalnodorAccount Load()
    {
        ClientDataLocation.EnsureImported();
        return Load(ProjectSettings.GlobalizePath(AccountFile));
    }

    public static TalnodorAccount Load(string path)
    {
        try
        {
            TalnodorAccount? stored = JsonSerializer.Deserialize<TalnodorAccount>(File.ReadAllText(path));
            if (stored is not null && IsGuestId(stored.GuestId))
                return stored;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // No usable account file: start as a new guest.
        }
        var guest = new TalnodorAccount(Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
        Save(guest, path);
        return guest;
    }

    public static TalnodorAccount SignOut(TalnodorAccount account)
        => SignOut(account, ProjectSettings.GlobalizePath(AccountFile));

    public static TalnodorAccount SignOut(TalnodorAccount account, string path)
    {
        var guest = new TalnodorAccount(account.GuestId);
        Save(guest, path);
        return guest;
    }

    public static Task<PairingResult> ExchangeAsync(string code, TalnodorAccount account)
        => ExchangeAsync(code, account, PortalUrl, ProjectSettings.GlobalizePath(AccountFile));

    public static async Task<PairingResult> ExchangeAsync(string code, TalnodorAccount account, string portalUrl, string path)
    {
        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(
                portalUrl.TrimEnd('/') + "/api/device/exchange", new { code = code.Trim() });
            if (!response.IsSuccessStatusCode)
            {
                return new PairingResult(false, null,
                    (int)response.StatusCode is 400 or 404 or 410 ? "invalid_code" : "portal");
            }
            PortalAccount? paired = await response.Content.ReadFromJsonAsync<PortalAccount>();
            if (string.IsNullOrEmpty(paired?.AccountId) || string.IsNullOrEmpty(paired.Token))
                return new PairingResult(false, null, "portal");
            TalnodorAccount signedIn = account with
            {
                AccountId = paired.AccountId,
                DisplayName = paired.DisplayName,
                Token = paired.Token
            };
            Save(signedIn, path);
            return new PairingResult(true, signedIn, string.Empty);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return new PairingResult(false, null, "unreachable");
        }
        catch (JsonException)
        {
            return new PairingResult(false, null, "portal");
        }
    }

    public static Task<string?> GetGameTicketAsync(TalnodorAccount account)
        => GetGameTicketAsync(account, PortalUrl);

    public static async Task<string?> GetGameTicketAsync(TalnodorAccount account, string portalUrl)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, portalUrl.TrimEnd('/') + "/api/game-ticket");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.Token);
            using HttpResponseMessage response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return null;
            PortalTicket? ticket = await response.Content.ReadFromJsonAsync<PortalTicket>();
            return string.IsNullOrEmpty(ticket?.Ticket) ? null : ticket.Ticket;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>What a signed-in player shows a server on this computer: the device token, whose subject is the account id.</summary>
    public static string LocalAccountLabel(TalnodorAccount account) => account.Token;

    public static string FriendlyError(string errorTag) => errorTag switch
    {
        "invalid_code" => "Kod geçersiz ya da süresi dolmuş. Tarayıcıdan yeni bir kod al.",
        "unreachable" => "Hesap sunucusuna ulaşılamadı. İnternet bağlantını kontrol et.",
        _ => "Hesap eşleştirilemedi. Biraz sonra tekrar dene."
    };

    private static bool IsGuestId(string? value)
        => value is { Length: >= 16 and <= ProtocolConstants.MaxGuestIdentityLength } && value.All(Uri.IsHexDigit);

    private static void Save(TalnodorAccount account, string path)
    {
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(account));
        File.Move(temporary, path, true);
    }

    private static string Setting(string argument, string variable, string fallback)
    {
        foreach (string value in OS.GetCmdlineUserArgs())
        {
            if (value.StartsWith(argument, StringComparison.OrdinalIgnoreCase))
                return value[argument.Length..];
        }
        string? configured = System.Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(configured) ? fallback : configured;
    }
}
