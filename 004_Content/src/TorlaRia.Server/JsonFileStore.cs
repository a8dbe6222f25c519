/*
 * Maps each player id to a hashed file name and reads or writes one JSON value per file. Writes
 * replace the target only after a full, flushed temp file exists. Reads tell a missing file apart
 * from one that exists but cannot be used.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaRia.Server;

// Shared by the server's JSON stores: default System.Text.Json settings, written through "<file>.tmp" and a move.
internal static class JsonFileStore
{
    /// <summary>
    /// SHA-256 of the UTF-8 id; the first 16 bytes become 32 lowercase hex characters plus ".json".
    /// Any id yields a fixed-length name with no path characters.
    /// </summary>
    public static string PlayerPath(string directory, string externalPlayerId)
    {
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(externalPlayerId)), 0, 16);
        return Path.Combine(directory, digest.ToLowerInvariant() + ".json");
    }

    public static bool Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, value);
                // The temp file is forced to disk before the move, so the target is replaced only
                // by complete data.
                file.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // A missing file is not "unavailable"; a file that exists but cannot be read or parsed is.
    public static bool TryRead<T>(string path, [NotNullWhen(true)] out T? value, out bool unavailable)
        where T : class
    {
        value = null;
        unavailable = false;
        if (!File.Exists(path))
        {
            return false;
        }
        try
        {
            value = JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        // A file holding JSON null also counts as unavailable, the same as an unreadable or
        // unparsable one.
        unavailable = value is null;
        return value is not null;
    }
}
