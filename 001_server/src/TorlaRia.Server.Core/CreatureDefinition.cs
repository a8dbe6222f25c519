/*
 * Maps each creature archetype to the fixed stat block that stage, rank and variance scaling start
 * from. Paired archetypes share one row, so a family and its Eclipse Temple counterpart get
 * identical numbers and differ only in Archetype and VisualId, which is the archetype's own
 * numeric value. Melee rows zero the four ranged fields. Ranged rows set IsRanged and a preferred
 * distance band whose upper end equals AttackRange, for example 320 to 520 for spitters.
 */
using TorlaRia.Shared.Gameplay;

namespace TorlaRia.Server.Core;

/// <summary>
/// Base stats of one creature archetype before stage, rank and variance scaling.
/// Warden and the final bosses come from the shared configs; radii and basic wind-ups
/// match the client's creature visuals; the Eclipse Temple creatures share their family's stats.
/// </summary>
public record struct CreatureDefinition(
    CreatureArchetype Archetype,
    ushort MaxHealth,
    ushort Damage,
    float Speed,
    float Radius,
    float AttackRange,
    uint AttackCooldownTicks,
    uint WindupTicks,
    bool IsRanged,
    float PreferredMinRange,
    float PreferredMaxRange,
    float ProjectileSpeed,
    float ProjectileRange,
    ushort VisualId)
{
    /// <summary>
    /// A pure lookup: each call builds a new value. The Warden and boss rows take health, damage,
    /// speed and timing from the shared config classes, but the boss row sets its own radius of 36
    /// and reach of 110. An archetype without a row throws ArgumentOutOfRangeException, so a new
    /// enum member needs its own arm here.
    /// </summary>
    public static CreatureDefinition For(CreatureArchetype archetype) => archetype switch
    {
        CreatureArchetype.SwiftHunter or CreatureArchetype.CrescentHunter =>
            new(archetype, 40, 6, 260f, 24f, 56f, 60, 14, false, 0f, 0f, 0f, 0f, (ushort)archetype),
        CreatureArchetype.Brute or CreatureArchetype.NightBulwark =>
            new(archetype, 95, 10, 175f, 32f, 72f, 84, 22, false, 0f, 0f, 0f, 0f, (ushort)archetype),
        CreatureArchetype.Spitter or CreatureArchetype.VeilSpitter =>
            new(archetype, 42, 6, 200f, 27f, 520f, 96, 14, true, 320f, 520f, 620f, 640f, (ushort)archetype),
        CreatureArchetype.ArcaneMage or CreatureArchetype.EclipseWeaver =>
            new(archetype, 38, 6, 190f, 25f, 600f, 108, 14, true, 360f, 600f, 840f, 710f, (ushort)archetype),
        CreatureArchetype.SupportShaman or CreatureArchetype.TwilightCantor =>
            new(archetype, 55, 4, 185f, 26f, 560f, 120, 16, true, 340f, 560f, 760f, 850f, (ushort)archetype),
        CreatureArchetype.ThresholdWarden =>
            new(archetype, ThresholdWardenConfig.Health, ThresholdWardenConfig.MeleeDamage, ThresholdWardenConfig.Speed,
                ThresholdWardenConfig.Radius, ThresholdWardenConfig.MeleeRange, ThresholdWardenConfig.AttackCooldownTicks,
                ThresholdWardenConfig.MeleeWindupTicks, false, 0f, 0f, 0f, 0f, (ushort)archetype),
        CreatureArchetype.TargetBoss or CreatureArchetype.HollowSunSovereign =>
            new(archetype, EclipseTempleBossConfig.MaxHealth, EclipseTempleBossConfig.MeleeDamage, EclipseTempleBossConfig.MoveSpeed,
                36f, 110f, EclipseTempleBossConfig.AttackCooldownTicks, EclipseTempleBossConfig.MeleeWindupTicks,
                false, 0f, 0f, 0f, 0f, (ushort)archetype),
        _ => throw new ArgumentOutOfRangeException(nameof(archetype)),
    };
}
