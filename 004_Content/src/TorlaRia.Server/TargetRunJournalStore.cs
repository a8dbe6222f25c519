/*
 * Persists target-run journals, one record per attempt holding each participant's reward,
 * inventory and notice progress, as JSON files in a directory taken from the constructor argument,
 * an environment variable, or the Godot user data folder, in that order. Save writes a journal
 * under its attempt id and Delete removes that file. LoadAll reads the directory back, keeping
 * only journals that pass IsValid and sit in the file their own attempt id names. IO and
 * permission errors are swallowed while loading and deleting.
 */
using System.Runtime.CompilerServices;
using Godot;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

[assembly: InternalsVisibleTo("TorlaRia.Tests")]

namespace TorlaRia.Server;

internal sealed record TargetRunJournalParticipant(
    string ExternalPlayerId,
    long PlayerId,
    ulong PlayerSessionId,
    FinalRewardKind Reward,
    bool Eligible,
    byte BagSlot,
    uint InventoryRevision,
    PlayerInventorySnapshot OriginalInventory,
    bool RewardApplied,
    bool NoticeDelivered,
    int NoticeAttempts,
    RuneKind GuaranteedRune,
    bool RuneNoticeDelivered,
    IReadOnlyList<RuneStack>? GuaranteedRunes,
    int RuneNoticesDelivered);

internal sealed record TargetRunJournal(
    Guid AttemptId,
    string RoomCode,
    uint RunId,
    TargetRunJournalPhase Phase,
    DateTimeOffset CreatedAt,
    IReadOnlyList<TargetRunJournalParticipant> Participants,
    DungeonKind Kind,
    bool IsPractice,
    int RewardVersion);

// One file per target attempt, "<AttemptId:N>.json"; a malformed file is skipped, never deleted.
internal sealed class TargetRunJournalStore
{
    private readonly string _directory;

    public TargetRunJournalStore(string? directory = null)
    {
        _directory = directory
            ?? System.Environment.GetEnvironmentVariable("DALLEVEX_TARGET_RUN_LEDGER_DIR")
            ?? ProjectSettings.GlobalizePath("user://journals");
    }

    /// <summary>
    /// The file name comes only from AttemptId, so saving the same attempt again writes to the same
    /// file; Write's success is returned to the caller.
    /// </summary>
    public bool Save(TargetRunJournal journal) => JsonFileStore.Write(PathFor(journal.AttemptId), journal);

    public IReadOnlyList<TargetRunJournal> LoadAll()
    {
        var journals = new List<TargetRunJournal>();
        try
        {
            // A missing directory yields an empty list rather than an error.
            if (!Directory.Exists(_directory))
            {
                return journals;
            }
            foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
            {
                // The path check drops a file whose name does not match the attempt id inside it,
                // so each attempt can load from at most one file.
                if (JsonFileStore.TryRead<TargetRunJournal>(file, out var journal, out _) && IsValid(journal)
                    && Path.GetFullPath(file) == Path.GetFullPath(PathFor(journal.AttemptId)))
                {
                    journals.Add(journal);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        // Whatever was collected before an IO or permission failure ended the scan is still
        // returned.
        return journals;
    }

    public void Delete(Guid attemptId)
    {
        try
        {
            // File.Delete does nothing for a missing file; an IO or permission failure leaves the
            // file in place without reporting it.
            File.Delete(PathFor(attemptId));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Rejects an undefined DungeonKind, a null participant list or entry, a negative delivered
    /// rune-notice count, or a guaranteed rune of undefined kind; a null GuaranteedRunes list is
    /// accepted.
    /// </summary>
    public static bool IsValid(TargetRunJournal journal)
        => Enum.IsDefined(journal.Kind)
            && journal.Participants is not null
            && journal.Participants.All(participant => participant is not null
                && participant.RuneNoticesDelivered >= 0
                && (participant.GuaranteedRunes is null
                    || participant.GuaranteedRunes.All(rune => Enum.IsDefined(rune.Kind))));

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private string PathFor(Guid attemptId) => Path.Combine(_directory, attemptId.ToString("N") + ".json");
}
