/*
 * Defines the byte- and int-backed enums for server authentication mode, snapshot network modes
 * and send outcomes, and target-run journal phases.
 */
namespace TorlaRia.Server;

public enum ServerAuthMode
{
    Disabled = 0,
    Dev = 1,
    Local = 2,
    Jwt = 3,
}

public enum SnapshotNetworkMode : byte
{
    Normal = 0,
    Recovery = 1,
    Constrained = 2,
}

public enum SnapshotSendResult : byte
{
    Sent = 0,
    BudgetDropped = 1,
    PeerUnavailable = 2,
}

internal enum TargetRunJournalPhase : byte
{
    Prepared = 0,
    Active = 1,
    Completed = 2,
}
