/*
 * Keeps solo and team statistics as immutable snapshots: each tracker method takes a snapshot and
 * a mode, picks the matching bucket, and returns a new snapshot with only that bucket replaced.
 * PartyStatsModeLatch supplies the mode for a room.
 */
using System;

namespace TorlaRia.Server.Core;

public enum PlayerStatsMode : byte
{
    Solo = 0,
    Team = 1,
}

public readonly record struct PlayerStatsBucket(
    bool HasPlayed,
    ulong Kills,
    ulong Deaths,
    ulong DifficultyPoints,
    int DungeonLevel,
    ulong BestTimeTotalSeconds,
    bool FinalDungeonCleared);

public sealed record PlayerStatsSnapshot(
    PlayerStatsBucket Solo,
    PlayerStatsBucket Team,
    int LeaderboardResetEpoch = 0)
{
    /// <summary>
    /// Both buckets default, epoch 0.
    /// </summary>
    public static PlayerStatsSnapshot Empty() => new(default, default);
}

public static class PlayerStatsTracker
{
    // A dungeon reset clears the scores but remembers the leaderboard epoch already sent.
    public static PlayerStatsSnapshot Reset(PlayerStatsSnapshot stats)
    {
        // Only the epoch survives; both buckets return to default.
        return PlayerStatsSnapshot.Empty() with { LeaderboardResetEpoch = stats.LeaderboardResetEpoch };
    }

    public static PlayerStatsSnapshot AddCounters(PlayerStatsSnapshot stats, PlayerStatsMode mode, ulong kills, ulong deaths)
    {
        var bucket = Bucket(stats, mode);
        return With(stats, mode, bucket with
        {
            HasPlayed = bucket.HasPlayed || kills > 0 || deaths > 0,
            Kills = bucket.Kills + kills,
            Deaths = bucket.Deaths + deaths,
        });
    }

    public static PlayerStatsSnapshot RecordCompletion(PlayerStatsSnapshot stats, PlayerStatsMode mode,
        int completedLevel, ulong elapsedSeconds, bool isFinalClear, int progressLevel, ulong difficulty)
    {
        var bucket = Bucket(stats, mode);
        var best = bucket.BestTimeTotalSeconds;
        // Zero means no recorded time, so a zero elapsed time is ignored. Example: best 0 then 95
        // gives 95; a later 80 gives 80; a later 120 keeps 80.
        if (elapsedSeconds > 0 && (best == 0 || elapsedSeconds < best))
        {
            best = elapsedSeconds;
        }
        return With(stats, mode, bucket with
        {
            HasPlayed = true,
            DungeonLevel = Math.Max(bucket.DungeonLevel, Math.Max(completedLevel, progressLevel)),
            DifficultyPoints = Math.Max(bucket.DifficultyPoints, difficulty),
            BestTimeTotalSeconds = best,
            FinalDungeonCleared = bucket.FinalDungeonCleared || isFinalClear,
        });
    }

    private static PlayerStatsBucket Bucket(PlayerStatsSnapshot stats, PlayerStatsMode mode)
        => mode == PlayerStatsMode.Team ? stats.Team : stats.Solo;

    private static PlayerStatsSnapshot With(PlayerStatsSnapshot stats, PlayerStatsMode mode, PlayerStatsBucket bucket)
        => mode == PlayerStatsMode.Team ? stats with { Team = bucket } : stats with { Solo = bucket };
}

// Once a room has held more than one member its runs count as team runs.
public sealed class PartyStatsModeLatch
{
    public PlayerStatsMode Mode { get; private set; }

    public bool IsTeam => Mode == PlayerStatsMode.Team;

    public void ObserveMemberCount(int memberCount)
    {
        // The latch only moves to Team; dropping back to one member does not return it to Solo.
        if (memberCount > 1)
        {
            Mode = PlayerStatsMode.Team;
        }
    }
}
