namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Armored-level-80 PvP exchange tuning. These values intentionally sit between
/// the PvZ baseline and the old 100-health PvP port so a full combo consistently
/// survives a complete Rune/Ability combination by a few tenths of damage.
/// </summary>
public static class PvpBalanceConfig
{
    /// <summary>Tougher Shield buffer supports longer 4-5 Rune strings.</summary>
    public const ushort MaxHealth = 137;

    /// <summary>Close to doubled because Runes add an extra mana commitment each fight.</summary>
    public const ushort MaxMana = 105;
    public const float PlayerDamageMultiplier = 0.80f;
    public const float ControlDurationMultiplier = 0.60f;
    public const float DisplacementMultiplier = 0.70f;
    public const uint HardControlMaxTicks = 54;
    public const uint HardControlImmunityTicks = 90;
    public const uint RespawnDelayTicks = 300;
    public const uint SpawnProtectionTicks = 180;
}
