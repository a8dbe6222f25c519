namespace TorlaRia.Shared.Gameplay;

public static class ShieldAbilityConfig
{
    /// <summary>Arcane Shield lasts five seconds.</summary>
    public const uint DurationTicks = 300;

    /// <summary>Allied receipt range in pixels.</summary>
    public const float AllyRadius = 220f;

    public const uint AllyDurationTicks = 150;

    /// <summary>All incoming damage while protected by Reduced Arcane Shield: 20% less damage.</summary>
    public const float AllyDamageMultiplier = 0.80f;

    /// <summary>All incoming damage while protected by Arcane Shield: 35% less damage.</summary>
    public const float DamageMultiplier = 0.65f;

    /// <summary>Equivalent to Rune resistance at a 45% ceiling.</summary>
    public const float RuneDamageMultiplier = 0.55f;
}
