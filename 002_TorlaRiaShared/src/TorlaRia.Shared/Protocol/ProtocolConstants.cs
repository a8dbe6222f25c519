namespace TorlaRia.Shared.Protocol;

public static class ProtocolConstants
{
    public const ushort Magic = 0xF20D;
    public const ushort Version = 32;
    public const int MaxDisplayNameLength = 24;
    public const int MaxSessionTokenLength = 64;
    public const int MaxAuthenticationTokenLength = 1536;
    public const int MaxGuestIdentityLength = 64;
    public const int MaxPlayers = 10;

    /// <summary>Every player slot in the fixed ten-page, 120-tile inventory.</summary>
    public const int RuneInventorySlotsPerPage = 12;

    public const int RuneInventoryPageCount = 10;
    public const int RuneInventorySlotCount =
        RuneInventorySlotsPerPage * RuneInventoryPageCount;
    public const int MaxPartyMembers = 4;
    public const int PartyRoomCodeLength = 6;
    public const int AdmissionSlots = 2;

    /// <summary>
    /// Leaves comfortable headroom below 1400-byte DallevexNet datagrams for
    /// transport framing and future residue or move-speed metadata.
    /// </summary>
    public const int TargetPayloadBytes = 1200;

    public const int MaxPacketBytes = 2048;
    public const int MaxInputPacketsPerSecond = 90;     // below the 100 Hz simulation with reconnect allowance
    public const int MaxAbilityPacketsPerSecond = 12;   // well above two Beam starts per second
    public const int MaxEntityBaselinesPerPacket = 25;
    // Leaves headroom for explicit living, defeated, exit, and best-effort caster-status tombstones in the same atomic datagram.
    public const int MaxEntitySnapshotsPerPacket = 48;
    public const int MaxCombatEventsPerPacket = 38;

    // Commands travel as one urgent stream atomically.  The newest four fit inside the
    // same non-fragmentable bootstrap datagram as the welcome metadata and local
    // scheduling instruction, while preserving a five-tick prediction/rewind budget.
    public const int MaxInputCommandsPerPacket = 4;

    // Exit tombstones are grouped by disappearance reason and can leave dozens of entities
    // behind after a run ends; the largest valid packet must still fit in one DallevexNet datagram.
    public const int MaxEntityExitsPerPacket = 40;
    public const int MaxDungeonEditorValues = 96;
    public const int MaxDungeonRuneEligibilityEntries = 32;
    public const int RuneDropSlotCount = 6;
}
