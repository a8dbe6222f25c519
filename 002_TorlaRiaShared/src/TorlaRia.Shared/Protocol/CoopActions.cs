/*
 * Revive messages: a client begins or cancels a revive on a target entity, and the reply echoes
 * the sequence and kind with a result code and the progress reached in ticks.
 */
namespace TorlaRia.Shared.Protocol;

public enum CoopActionKind : byte
{
    BeginRevive = 1,
    CancelRevive = 2,
}

public enum CoopActionResultCode : byte
{
    Accepted = 0,
    InvalidTarget = 1,
    OutOfRange = 2,
    Interrupted = 3,
    Completed = 4,
    PhaseLocked = 5,
}

public record struct CoopActionMessage(uint Sequence, CoopActionKind Kind, ulong PartyId, uint RunId, uint TargetEntityId);

public record struct CoopActionResultMessage(uint Sequence, CoopActionKind Kind, CoopActionResultCode Result, uint TargetEntityId, uint ProgressTicks);
