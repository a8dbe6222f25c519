/*
 * Level-one rune tuning, grouped by effect: radii and push distances in world units, durations and
 * intervals in ticks, and damage as 16-bit unsigned amounts. Every member is a compile-time
 * constant, so other assemblies keep the old value until they are rebuilt. These values stay
 * separate from the like-named ones in InfernoVolleyAbilityConfig and FlameDashAbilityConfig;
 * changing one set leaves the other unchanged.
 */
namespace TorlaRia.Shared.Gameplay;

public static class RuneLevelOneConfig
{
    public const float IceNovaRadius = 205f;
    public const ushort IceNovaDamage = 38;
    public const uint IceNovaSlowTicks = 165;

    public const uint AegisDurationTicks = 390;
    public const ushort AegisReflectDamage = 18;

    /// <summary>
    /// A cap of 10 stacks with 3 stacks per bonus step leaves one stack above the last full step at
    /// 9.
    /// </summary>
    public const byte BeamMaxStacks = 10;
    public const byte BeamStacksPerBonusDamage = 3;
    /// <summary>Universal primary-cast bump, decoupled from Absolute Beam stacking.</summary>
    public const float PrimaryPushDistance = 30f;

    /// <summary>
    /// Thirteen shots 32 ticks apart span 13 × 32 = 416 ticks, four short of the 420-tick duration;
    /// InfernoVolleyAbilityConfig uses its own 10 shots over 360 ticks.
    /// </summary>
    public const uint InfernoDurationTicks = 420;
    public const byte InfernoShotCount = 13;
    public const uint InfernoShotIntervalTicks = 32;
    public const ushort InfernoProjectileDamage = 42;
    public const ushort InfernoComboDamage = 62;
    public const float InfernoProjectileRadius = 30f;
    public const float InfernoProjectileSpeed = 820f;
    public const ushort InfernoDamageOverTime = 5;

    public const uint DashShieldDurationTicks = 210;

    public const int PiercingSparkExtraTargets = 2;
    public const float PiercingSparkDamageMultiplier = 0.82f;

    public const float PulseWardRadius = 150f;
    public const float PulseWardPushDistance = 110f;
    public const uint PulseWardSlowTicks = 110;
    public const float PulseWardDamageMultiplier = 0.75f;

    public const float VolcanicNovaRadius = 125f;
    public const ushort VolcanicNovaDamage = 46;
    public const float VolcanicNovaPushDistance = 150f;

    public const byte SunLanceShotCount = 7;
    public const ushort SunLanceDamage = 68;
    public const ushort EmberTrailDamageOverTime = 4;

    public const uint MarkDurationTicks = 270;
    public const ushort MarkComboDamage = 18;

    public const byte FocusStacksRequired = 4;
    public const uint FocusDurationTicks = 300;
    public const float FocusComboMultiplier = 1.35f;

    /// <summary>
    /// At the full four stacks, 12 damage per stack totals 48.
    /// </summary>
    public const byte RetaliationMaxStacks = 4;
    public const float RetaliationRadius = 150f;
    public const ushort RetaliationDamagePerStack = 12;

    public const uint SparkDurationTicks = 260;
    public const byte SparkCriticalChanceBonus = 30;

    /// <summary>
    /// Six stacks at 0.12 per stack reach 0.72 at the cap.
    /// </summary>
    public const byte HunterMaxStacks = 6;
    public const float HunterDamagePerStackMultiplier = 0.12f;

    /// <summary>
    /// Hunter Star's secondary effect awards a 30% critical chance bonus after
    /// four eliminations and keeps it while the Rune remains equipped.
    /// </summary>
    public const byte HunterCriticalChanceBonus = 30;

    /// <summary>
    /// As a multiplier, 1.22 turns a 50-point value into 61.
    /// </summary>
    public const uint RiftVulnerabilityTicks = 210;
    public const float RiftDamageMultiplier = 1.22f;
    public const float SunLanceSpeed = 980f;

    /// <summary>
    /// WardBloomHealPercent is a whole percent (15 means fifteen), unlike the fractional
    /// multipliers around it.
    /// </summary>
    public const uint FrostBoltSlowTicks = 72;
    public const int WardBloomHealPercent = 15;
    public const int ChainNovaExtraTargets = 4;
    public const float ChainNovaDamageMultiplier = 0.60f;
    public const float ChainNovaSearchRadius = 320f;
    /// <summary>
    /// Five shots 72 ticks apart span 360 ticks.
    /// </summary>
    public const byte MeteorFallShotCount = 5;
    public const ushort MeteorFallDamage = 96;
    public const float MeteorFallBlastRadius = 70f;
    public const float MeteorFallPushDistance = 90f;
    public const uint MeteorFallShotIntervalTicks = 72;
    public const float TempestDashPushDistance = 120f;
    public const float TempestDashPushRadius = 96f;
    public const byte SiphonBeamPulsesPerHeal = 4;
    public const ushort SiphonBeamHeal = 2;
    public const float SeekerAcquireRange = 260f;
    /// <summary>
    /// 0.035 radians is about 2 degrees per tick, so turning through π radians takes about 90
    /// ticks.
    /// </summary>
    public const float SeekerTurnRadiansPerTick = 0.035f;
    public const float VortexRadius = 170f;
    public const float VortexPullDistance = 90f;
    public const uint ContagionSpreadTicks = 150;
    public const float ContagionSpreadRadius = 280f;
    public const int ContagionExtraTargets = 4;
    public const ushort ContagionInfectionDamage = 8;
    public const ushort ContagionSeedDamagePerTick = 6;
    public const uint ContagionSeedDurationTicks = 180;
    public const ushort EmberStormDamageOverTime = 8;
    public const uint EmberStormVulnerableTicks = 150;
    /// <summary>
    /// 0.28 radians is about 16 degrees to each side.
    /// </summary>
    public const float TridentProngAngleRadians = 0.28f;
    public const float TridentProngDamageMultiplier = 0.55f;
    public const float BulwarkDamageMultiplier = 0.35f;
    public const float BulwarkReleasePushDistance = 150f;
    public const float BulwarkReleaseRadius = 190f;
    public const float BlinkDistanceMultiplier = 2f;

    /// <summary>Converts stable runtime-authentic push distances into a 20 Hz physical velocity.</summary>
    public const float PushSpeedPerPixel = 6.5f;
}
