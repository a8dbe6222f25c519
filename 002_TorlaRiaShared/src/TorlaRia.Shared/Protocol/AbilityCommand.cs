namespace TorlaRia.Shared.Protocol;

public enum AbilityCommandPhase : byte
{
    Press = 0,
    Release = 1,
}

public enum AbilityResult : byte
{
    Accepted = 0,
    RateLimited = 1,
    InvalidAbility = 2,
    InvalidAim = 3,
    Dead = 4,
    Cooldown = 5,
    InsufficientMana = 6,
    RunNotActive = 7,
    StaleSequence = 8,
    InvalidPhase = 9,
    InvalidTarget = 10,
    OutOfRange = 11,
    Blocked = 12,
    AlreadyActive = 13,
    NotActive = 14,
    QueueFull = 15,
    MatchLocked = 16,
    SpawnProtected = 17,
}
