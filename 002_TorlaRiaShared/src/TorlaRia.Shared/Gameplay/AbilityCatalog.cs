/*
 * Defines fixed costs, cooldowns and targeting for six abilities and maps ids to them: TryGet
 * returns the matching static definition, ToIndex turns ids 1 to 6 into slots 0 to 5, and
 * ManaToSnapshot rounds fixed-point mana to a 0 to 100 value.
 */
using System;

namespace TorlaRia.Shared.Gameplay;

/// <summary>Costs and targeting of one ability; <c>default</c> means "not found".</summary>
public readonly record struct SharedAbilityDefinition(ushort Id, ushort VisualId, ushort ManaCost, uint CooldownTicks, AbilityTargetMode TargetMode);

public static class AbilityCatalog
{
    public const ushort PrimaryId = 1;
    public const ushort ShieldId = 2;
    public const ushort FireNovaId = 3;
    public const ushort InfernoVolleyId = 4;
    public const ushort FlameDashId = 5;
    public const ushort ArcaneBeamId = 6;
    public const int AbilityCount = 6;
    /// <summary>
    /// Fixed-point mana units per displayed point, so MaxManaFixed equals 100 displayed points.
    /// </summary>
    public const int ManaScale = 600;
    public const int MaxManaFixed = 60_000;
    public const int ManaRegenerationPerTick = 80;
    public const int HealthRegenerationScale = 120;
    public const int HealthRegenerationPerTick = 6;

    public static readonly SharedAbilityDefinition Primary = new(PrimaryId, PrimaryAbilityConfig.VisualId, PrimaryAbilityConfig.ManaCost, PrimaryAbilityConfig.CooldownTicks, AbilityTargetMode.Direction);
    public static readonly SharedAbilityDefinition Shield = new(ShieldId, 110, 10, 480, AbilityTargetMode.Self);
    public static readonly SharedAbilityDefinition FireNova = new(FireNovaId, 111, 16, 270, AbilityTargetMode.GroundPoint);
    public static readonly SharedAbilityDefinition InfernoVolley = new(InfernoVolleyId, 112, 36, 1500, AbilityTargetMode.Automatic);
    public static readonly SharedAbilityDefinition FlameDash = new(FlameDashId, 113, 10, 210, AbilityTargetMode.Direction);
    public static readonly SharedAbilityDefinition ArcaneBeam = new(ArcaneBeamId, 114, 0, 0, AbilityTargetMode.ChannelDirection);

    public static bool TryGet(ushort abilityId, out SharedAbilityDefinition definition)
    {
        definition = abilityId switch
        {
            PrimaryId => Primary,
            ShieldId => Shield,
            FireNovaId => FireNova,
            InfernoVolleyId => InfernoVolley,
            FlameDashId => FlameDash,
            ArcaneBeamId => ArcaneBeam,
            _ => default
        };
        // Unknown ids yield default with Id 0, so Id doubles as the found flag.
        return definition.Id != 0;
    }

    /// <summary>
    /// Example: FlameDashId 5 gives 4, while 0 or 7 gives -1.
    /// </summary>
    public static int ToIndex(ushort abilityId) => abilityId is >= PrimaryId and <= ArcaneBeamId ? abilityId - PrimaryId : -1;
    /// <summary>
    /// Adding half the scale rounds to nearest: (59_700 + 300) / 600 = 100 and (299 + 300) / 600 =
    /// 0; results outside 0 to 100 are clamped before the ushort cast.
    /// </summary>
    public static ushort ManaToSnapshot(int fixedMana) => (ushort)Math.Clamp((fixedMana + (ManaScale / 2)) / ManaScale, 0, 100);
}
