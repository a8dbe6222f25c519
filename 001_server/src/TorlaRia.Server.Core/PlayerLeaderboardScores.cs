/*
 * Turns player stats into the named score map sent to the leaderboard, with solo names bare and
 * team names prefixed "team_". BuildReset gives all twelve names at zero. Build writes a bucket's
 * scores only if that bucket has been played.
 */
using System;
using System.Collections.Generic;

namespace TorlaRia.Server.Core;

public static class PlayerLeaderboardScores
{
    public static Dictionary<string, ulong> BuildReset()
    {
        return new(StringComparer.Ordinal)
        {
            ["total_kills"] = 0,
            ["total_deaths"] = 0,
            ["difficulty_points"] = 0,
            ["dungeon_level"] = 0,
            ["best_time_total"] = 0,
            ["final_dungeon_cleared"] = 0,
            ["team_total_kills"] = 0,
            ["team_total_deaths"] = 0,
            ["team_difficulty_points"] = 0,
            ["team_dungeon_level"] = 0,
            ["team_best_time_total"] = 0,
            ["team_final_dungeon_cleared"] = 0,
        };
    }

    public static Dictionary<string, ulong> Build(PlayerStatsSnapshot stats)
    {
        // If neither bucket has been played, the result is empty.
        var scores = new Dictionary<string, ulong>(StringComparer.Ordinal);
        Add(scores, stats.Solo, false);
        Add(scores, stats.Team, true);
        return scores;
    }

    /// <summary>
    /// The team flag picks the prefixed or bare name for each score.
    /// </summary>
    private static void Add(Dictionary<string, ulong> scores, PlayerStatsBucket bucket, bool team)
    {
        if (!bucket.HasPlayed)
        {
            return;
        }
        scores[team ? "team_total_kills" : "total_kills"] = bucket.Kills;
        scores[team ? "team_total_deaths" : "total_deaths"] = bucket.Deaths;
        scores[team ? "team_difficulty_points" : "difficulty_points"] = bucket.DifficultyPoints;
        scores[team ? "team_dungeon_level" : "dungeon_level"] = (ulong)bucket.DungeonLevel;
        // Best time and the cleared flag are written only when set, so a played bucket without
        // them omits these names instead of sending 0. LeaderboardOutbox.Merge then keeps any
        // value already pending under those names.
        if (bucket.BestTimeTotalSeconds > 0)
        {
            scores[team ? "team_best_time_total" : "best_time_total"] = bucket.BestTimeTotalSeconds;
        }
        if (bucket.FinalDungeonCleared)
        {
            scores[team ? "team_final_dungeon_cleared" : "final_dungeon_cleared"] = 1;
        }
    }
}
