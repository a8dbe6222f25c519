using TorlaRia.Shared.Gameplay;

namespace TorlaRia.Shared.Protocol;

public enum InventoryCommandKind : byte
{
    Equip = 1,
    Unequip = 2,
    Move = 3,
    DeveloperGrant = 4,
    Combine = 5,
}

public record struct InventoryCommand(uint Sequence, InventoryCommandKind Kind, ushort AbilityId, byte BagSlot, byte TargetSlot);

/// <summary>A rune socketed on an ability slot; a hybrid carries a secondary kind.</summary>
public record struct EquippedRune(RuneKind Kind, RuneKind SecondaryKind = RuneKind.None, byte Level = 1)
{
    public readonly bool IsEmpty => Kind == RuneKind.None;
}

/// <summary>120 bag cells and six ability sockets.</summary>
public sealed record PlayerInventorySnapshot(
    uint Revision,
    IReadOnlyList<RuneStack> Bag,
    ushort EquippedRuneMask,
    IReadOnlyList<EquippedRune> EquippedRunes);

public sealed record InventoryStateMessage(uint RunId, PlayerInventorySnapshot Inventory, ushort PendingRuneRewardCount = 0);
