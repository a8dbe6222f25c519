/*
 * Two data records: a leaderboard credential for one account, and a pending score submission with
 * its revision, attempt count and next attempt time.
 */
namespace TorlaRia.Server;

public sealed record LocalLeaderboardCredential(string AccountId, string SourceId, string Token);

public sealed record LocalLeaderboardPendingEntry(
    string AccountId,
    string SourceId,
    Dictionary<string, ulong> Scores,
    long Revision,
    int Attempt,
    long NextAttemptUnixSeconds);
