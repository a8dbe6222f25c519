namespace TorlaRia.Shared.Gameplay;

public static class EclipseTempleBossConfig
{
    public const ushort MaxHealth = 1420;
    public const float MoveSpeed = 350f;

    public const ushort MeleeDamage = 28;
    public const uint AttackCooldownTicks = 48;
    public const uint RecoveryTicks = 10;
    public const uint MeleeWindupTicks = 30;
    public const uint MinimumTelegraphTicks = 42;

    public const uint PullCooldownTicks = 240;
    public const float PullMinRange = 230f;
    public const float PullMaxRange = 880f;
    public const ushort PullDamage = 6;
    public const float PullSpeed = 980f;
    public const float PullRange = 920f;
    public const float PullRadius = 16f;
    public const float PullForce = 800f;
    public const uint PullTicks = 24;

    public const uint DashCooldownTicks = 150;
    public const float DashMinRange = 180f;
    // A Boss Dash preserves its committed course when the anchor moves. Its
    // selection envelope is deliberately wider than a melee attack so a strong
    // dodge can widen the pursuit into a Dash without cancelling the anticipation.
    public const float DashMaxRange = 900f;
    public const uint DashDurationTicks = 30;

    // Decoupled Dash timing.  These constants also govern the client
    // renderer, so the visible motion is derived from the authoritative speed
    // rather than a second, independently tuned animation speed.
    // Standard Boss Dash uses a three-times-Creature-speed execution baseline.
    public const float DashSpeedMultiplier = 3f;
    public const float DashLeadSeconds = 0.8f;
    public const float DashMaxLeadDistance = 280f;
    public const float RangedAttackRange = 1100f;

    public const uint BlinkCooldownTicks = 480;
    public const uint BlinkWindupTicks = 30;
    public const float BlinkMinRange = 360f;
    public const float BlinkMaxRange = 1800f;
    public const float BlinkLandingDistance = 95f;
    public const uint BlinkSlowTicks = 120;
    public const float BlinkNovaRadius = 180f;
    public const uint BlinkNovaTelegraphTicks = 36;

    public const uint RageCooldownTicks = 600;
    public const uint RageOpeningDelayTicks = 300;
    public const uint RageTelegraphTicks = 66;
    public const uint RageDashDurationTicks = 60;
    public const float RageDashSpeedMultiplier = 4.1f;
    public const float RageMinRange = 350f;
    public const float RageMaxRange = 1500f;
    public const float DashWarningSpacing = 90f;

    public const float TrailRadius = 48f;
    public const float TrailSpacing = 90f;
    public const uint TrailTelegraphTicks = 24;
    public const uint TrailLifetimeTicks = 210;
    public const uint TrailHitIntervalTicks = 60;
    public const ushort TrailPulseDamage = 4;
    public const int MaxTrailPatches = 24;

    public const float NovaRadius = 96f;
    public const float NovaSpread = 220f;
    public const ushort NovaDamage = 18;
    public const uint NovaTelegraphTicks = 60;

    // Simple burst / attack values
    public const ushort DashDamage = 26;

    public const ushort CrescentVolleyDamage = 18;
    public const float CrescentVolleySpread = 0.2f;

    public const ushort ShadowPulseDamage = 6;

    public const float ShadowPoolRadius = 110f;
    public const uint ShadowPoolLifetimeTicks = 180;

    public const ushort MeteorDamage = 26;
    public const float MeteorRadius = 100f;
    public const uint MeteorTelegraphTicks = 78;
    public const uint MeteorActiveTicks = 15;
    public const int MeteorCount = 5;
    public const float MeteorSpread = 155f;

    public const float RingRadius = 270f;
    public const ushort RingDamage = 24;


    // Boss phase thresholds
    public const int PhaseTwoHealthPercent = 75;
    public const int PhaseThreeHealthPercent = 50;
    public const int PhaseFourHealthPercent = 25;
}
