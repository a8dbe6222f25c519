namespace TorlaRia.Shared.Protocol;

public enum InventoryCommandKind : byte
{
    Equip = 1,
    Unequip = 2,
    Move = 3,
    DeveloperGrant = 4,
    Combine = 5,
}
