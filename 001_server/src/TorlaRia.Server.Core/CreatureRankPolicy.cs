/*
 * Gives each creature a rank by hashing its run ID and slot ID into two separate 0–99 rolls, then
 * maps that rank to stat and size multipliers. The first roll decides elite status against
 * elitePercent. The second roll, salted differently, promotes an elite to boss unless a boss is
 * already taken. No state is kept, so identical inputs always give the identical rank.
 */
namespace TorlaRia.Server.Core;

/// <summary>
/// Deterministic per-entity rank policy: the same run always produces the same
/// elites and bosses for a stable lineup baseline.
/// </summary>
public static class CreatureRankPolicy
{
    /// <summary>
    /// The two salts stop the elite roll and the boss roll for one slot from coming out as the same
    /// number.
    /// </summary>
    private const uint EliteSalt = 0x9E3779B9;
    private const uint BossSalt = 0x85EBCA6B;

    public static CreatureRank Resolve(uint runId, uint slotId, byte elitePercent, bool bossTaken)
    {
        if (elitePercent == 0)
        {
            return CreatureRank.Normal;
        }

        // Roll returns 0–99, so elitePercent 20 makes a slot elite on rolls 0–19, and any value of
        // 100 or more lets every slot pass.
        if (Roll(runId, slotId, EliteSalt) >= elitePercent)
        {
            return CreatureRank.Normal;
        }

        if (bossTaken)
        {
            return CreatureRank.Elite;
        }

        return Roll(runId, slotId, BossSalt) >= EvolvingDungeonCatalog.BossShareOfElitesPercent ? CreatureRank.Elite : CreatureRank.Boss;
    }

    public static float HealthMultiplier(CreatureRank rank) { return rank switch { CreatureRank.Elite => EvolvingDungeonCatalog.EliteHealthMultiplier, CreatureRank.Boss => EvolvingDungeonCatalog.BossHealthMultiplier, _ => 1f }; }
    public static float DamageMultiplier(CreatureRank rank) { return rank switch { CreatureRank.Elite => EvolvingDungeonCatalog.EliteDamageMultiplier, CreatureRank.Boss => EvolvingDungeonCatalog.BossDamageMultiplier, _ => 1f }; }
    public static float RadiusMultiplier(CreatureRank rank) { return rank switch { CreatureRank.Elite => EvolvingDungeonCatalog.EliteRadiusMultiplier, CreatureRank.Boss => EvolvingDungeonCatalog.BossRadiusMultiplier, _ => 1f }; }
    public static float SpecialScale(CreatureRank rank) { return rank switch { CreatureRank.Elite => 1.25f, CreatureRank.Boss => 1.5f, _ => 1f }; }
    public static bool HasBossExtraSkill(CreatureRank rank) { return rank == CreatureRank.Boss; }
    public static bool IsCrowdAnchor(CreatureRank rank) { return rank != CreatureRank.Normal; }

    private static uint Roll(uint runId, uint slotId, uint salt)
    {
        // Multiplication binds tighter than XOR, so only the slot ID is multiplied (wrapping in
        // uint) before mixing; % 100 then maps the mixed value to 0–99.
        return Mix32(runId ^ slotId * 668265263u ^ salt) % 100;
    }

    private static uint Mix32(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352D;
        value ^= value >> 15;
        value *= 0x846CA68B;
        value ^= value >> 16;

        return value;
    }
}
