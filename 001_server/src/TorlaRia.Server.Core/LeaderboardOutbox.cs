/*
 * Builds pending leaderboard submissions and compares them; every merge yields a new entry whose
 * revision is one higher.
 */
using System;
using System.Collections.Generic;

namespace TorlaRia.Server.Core;

public static class LeaderboardOutbox
{
    public static LeaderboardPendingEntry Merge(LeaderboardPendingEntry previous, string displayName, IReadOnlyDictionary<string, ulong> scores)
    {
        // New scores overwrite matching names, names absent from the new scores keep their earlier
        // values, and the retry attempt and next-attempt time carry over.
        var merged = previous == null
            ? new Dictionary<string, ulong>(StringComparer.Ordinal)
            : new Dictionary<string, ulong>(previous.Scores, StringComparer.Ordinal);
        foreach (var (name, value) in scores)
        {
            merged[name] = value;
        }
        return new(displayName, merged, (previous?.Revision ?? 0) + 1, previous?.Attempt ?? 0, previous?.NextAttemptUnixSeconds ?? 0);
    }

    public static bool Supersedes(LeaderboardPendingEntry latest, LeaderboardPendingEntry completed)
    {
        // A completed send of revision 2 is superseded once a merge has produced revision 3.
        return latest.Revision > completed.Revision;
    }

    public static LeaderboardPendingEntry FromLegacyKills(string displayName, ulong kills, int attempt, long nextAttemptUnixSeconds)
    {
        // Older data holds only a kill count, so it becomes a single total_kills score at revision
        // 1.
        return new(displayName, new(StringComparer.Ordinal) { ["total_kills"] = kills }, 1, attempt, nextAttemptUnixSeconds);
    }
}
