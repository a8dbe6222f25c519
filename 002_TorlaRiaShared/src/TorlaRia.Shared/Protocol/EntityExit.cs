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
