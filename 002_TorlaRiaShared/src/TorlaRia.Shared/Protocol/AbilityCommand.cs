/*
 * Wire shapes for ability use: the client sends a press or release with its sequence, client tick,
 * aim and target, and the server answers with a resolved message that echoes the sequence and
 * carries a result code, mana, the cooldown end tick and the positions it settled on.
 */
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

public static class TargetingPhase
{
    /// <summary>
    /// Release, value 1, is the highest phase defined.
    /// </summary>
    public const AbilityCommandPhase Last = AbilityCommandPhase.Release;
}

/// <summary>One ability press or release; 31 bytes on the wire in declaration order of the second constructor.</summary>
public record struct AbilityCommand(
    uint Sequence,
    uint ClientTick,
    ushort AbilityId,
    AbilityCommandPhase Phase,
    NetVector2 Aim,
    NetVector2 TargetPosition,
    uint ViewServerTick = 0)
{
    /// <summary>
    /// Takes the view server tick third, in wire order, and forwards it to the primary
    /// constructor's last, optional slot, so callers can pass fields in the order they are read.
    /// </summary>
    public AbilityCommand(uint sequence, uint clientTick, uint viewServerTick, ushort abilityId,
        AbilityCommandPhase phase, NetVector2 aim, NetVector2 targetPosition)
        : this(sequence, clientTick, abilityId, phase, aim, targetPosition, viewServerTick)
    {
    }
}

public record struct AbilityResolvedMessage(
    uint RunId,
    uint Sequence,
    ushort AbilityId,
    AbilityCommandPhase Phase,
    AbilityResult Result,
    ushort Mana,
    uint CooldownEndTick,
    uint CastEntityId,
    uint ResolvedAtServerTick,
    NetVector2 Origin,
    NetVector2 Direction,
    NetVector2 TargetPosition,
    NetVector2 PlayerPosition);
