/*
 * Stores reward journals as one JSON file each, named from the receipt's attempt id and a
 * shortened SHA-256 hash of the player id. Save is write-once: it writes a temporary file, flushes
 * it to disk, then moves it into place without overwriting, and a file already at that path counts
 * as success only if its identity matches. LoadAll reads back each file that validates and sits at
 * the path its own content yields, and Delete removes a journal's file. IO and access failures go
 * to the optional warning callback and are not thrown.
 */
using TorlaRia.Shared.Gameplay;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace TorlaRia.Server.Core;
public sealed class EvolvingRuneRewardJournalStore
{
    private readonly string _dir;
    private readonly Action<string>? _warning;
    public EvolvingRuneRewardJournalStore(string directory, Action<string>? warning = null)
    { _dir = directory; _warning = warning; }

    public bool Save(EvolvingRuneRewardJournal journal)
    {
        // Only journals whose receipt records zero deliveries and zero notifications are stored.
        if (!Valid(journal)) return false;
        try
        {
            Directory.CreateDirectory(_dir);
            var path = PathFor(journal);
            // A repeated save of the same journal returns true without rewriting, while a
            // different journal at this path returns false.
            if (File.Exists(path)) return MatchesExisting(path, journal);
            var tmp = path + ".tmp";
            using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(file, journal); file.Flush(flushToDisk: true); }
            // If another writer created the file between the existence check and this move, the
            // move fails and the result comes from comparing with that file.
            try { File.Move(tmp, path, overwrite: false); }
            catch (IOException) when (File.Exists(path)) { return MatchesExisting(path, journal); }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Warn("EVOLVING_REWARD_JOURNAL_SAVE_FAILED reason=" + ex.GetType().Name); return false; }
    }

    public IReadOnlyList<EvolvingRuneRewardJournal> LoadAll()
    {
        var result = new List<EvolvingRuneRewardJournal>();
        try
        {
            if (!Directory.Exists(_dir)) return result;
            foreach (var file in Directory.EnumerateFiles(_dir, "*.json"))
            {
                try
                {
                    var item = JsonSerializer.Deserialize<EvolvingRuneRewardJournal>(File.ReadAllText(file));
                    // Files whose name no longer matches their content, for example after being
                    // copied or renamed, are skipped with a warning.
                    if (item is not null && Valid(item) && Path.GetFullPath(file) == Path.GetFullPath(PathFor(item)))
                        result.Add(item);
                    else Warn("EVOLVING_REWARD_JOURNAL_INVALID");
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                { Warn("EVOLVING_REWARD_JOURNAL_LOAD_FAILED reason=" + ex.GetType().Name); }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Warn("EVOLVING_REWARD_JOURNAL_SCAN_FAILED reason=" + ex.GetType().Name); }
        return result;
    }

    public void Delete(EvolvingRuneRewardJournal journal)
    {
        try { File.Delete(PathFor(journal)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Warn("EVOLVING_REWARD_JOURNAL_DELETE_FAILED reason=" + ex.GetType().Name); }
    }

    private bool MatchesExisting(string path, EvolvingRuneRewardJournal expected)
    {
        try
        {
            var item = JsonSerializer.Deserialize<EvolvingRuneRewardJournal>(File.ReadAllText(path));
            // Only the player id, attempt id, run id and rune order are compared, and a file that
            // can't be read or parsed also counts as a conflict.
            if (item is not null && Valid(item) && item.ExternalPlayerId == expected.ExternalPlayerId
                && item.Receipt.AttemptId == expected.Receipt.AttemptId && item.Receipt.RunId == expected.Receipt.RunId
                && item.Receipt.Runes.SequenceEqual(expected.Receipt.Runes)) return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        Warn("EVOLVING_REWARD_JOURNAL_IDENTITY_CONFLICT");
        return false;
    }

    private void Warn(string message) => _warning?.Invoke(message);
    private static bool Valid(EvolvingRuneRewardJournal journal)
        => !string.IsNullOrWhiteSpace(journal.ExternalPlayerId) && EvolvingRuneRewardSettlement.IsValid(journal.Receipt)
            && journal.Receipt.DeliveredCount == 0 && journal.Receipt.NotifiedCount == 0;
    private string PathFor(EvolvingRuneRewardJournal journal)
    {
        // The first 16 hash bytes become 32 hex characters, so the name is the attempt id as 32
        // digits without hyphens, a hyphen, then those 32 characters plus ".json".
        var player = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(journal.ExternalPlayerId)), 0, 16);
        return Path.Combine(_dir, $"{journal.Receipt.AttemptId:N}-{player}.json");
    }
}
