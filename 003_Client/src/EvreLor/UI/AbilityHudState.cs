namespace EvreLor.UI;

/// <summary>What one ability slot of the HUD shows, filled by the local player controller each frame.</summary>
public readonly record struct AbilityHudState(
    ushort AbilityId,
    string KeyLabel,
    string DisplayName,
    ushort ManaCost,
    uint CooldownRemainingTicks,
    uint CooldownDurationTicks,
    uint ActiveRemainingTicks,
    uint ActiveDurationTicks,
    bool IsChanneling,
    bool IsPending,
    bool IsAlive,
    bool HasEnoughMana);
