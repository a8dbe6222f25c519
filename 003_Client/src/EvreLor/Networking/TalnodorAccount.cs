using System.Text.Json.Serialization;

namespace EvreLor.Networking;

/// <summary>
/// Who plays on this computer: always a guest id, and once a device code has been paired, the Dallevex
/// account with the portal's long-lived device token. Stored as <c>user://golgufus.json</c>.
/// </summary>
public sealed record TalnodorAccount(string GuestId)
{
    [JsonInclude]
    internal string AccountId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Long-lived device token from the account portal; it buys game tickets.</summary>
    [JsonInclude]
    internal string Token { get; init; } = string.Empty;

    [JsonIgnore]
    public bool IsSignedIn => AccountId.Length > 0 && Token.Length > 0;
}
