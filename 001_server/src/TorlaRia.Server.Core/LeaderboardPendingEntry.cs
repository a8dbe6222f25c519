/*
 * Holds a display name with string-keyed scores, a revision, an attempt count and a next-attempt
 * Unix time.
 */
using System.Collections.Generic;

namespace TorlaRia.Server.Core;

public sealed record LeaderboardPendingEntry(
    string DisplayName,
    Dictionary<string, ulong> Scores,
    long Revision,
    int Attempt,
    long NextAttemptUnixSeconds);
