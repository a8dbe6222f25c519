/*
 * Exit records tell clients an entity is gone, with the tick, a reason, its final position and
 * impact normal; TargetEntityId defaults to 0, and batches group exits under one run id.
 */
namespace TorlaRia.Shared.Protocol;

public enum EntityExitReason : byte
{
    InterestLeave = 0,
    Killed = 1,
    HitEntity = 2,
    HitWall = 3,
    RangeExpired = 4,
    RunEnded = 5,
    Detonated = 6,
    AbilityEnded = 7,
    ManaDepleted = 8,
    Cancelled = 9,
}

public record struct EntityExit(
    uint EntityId,
    uint ServerTick,
    EntityExitReason Reason,
    NetVector2 FinalPosition,
    NetVector2 ImpactNormal,
    uint TargetEntityId = 0);

public sealed record EntityExitBatch(uint RunId, IReadOnlyList<EntityExit> Exits);
