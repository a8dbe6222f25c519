/*
 * Rejects ability commands with a zero ability id, a phase past the last one, non-finite vectors
 * or an oversized aim, and separately checks or repairs the aim direction.
 */
using System.Numerics;
using TorlaRia.Shared.Gameplay;

namespace TorlaRia.Shared.Protocol;

/// <summary>Protocol-level hygiene. Gameplay legality is decided by the authoritative simulation.</summary>
public static class AbilityValidator
{
    /// <summary>
    /// Both limits are squared lengths, so no square root is taken; 0.25 means an aim length of at
    /// least 0.5.
    /// </summary>
    private const float MinimumAimLengthSquared = 0.25f;
    private const float MaximumAimLengthSquared = 1.1024998f;

    /// <summary>
    /// A zero or very short aim still passes here, so callers that need a direction must also call
    /// HasValidDirection.
    /// </summary>
    public static bool IsStructurallyValid(AbilityCommand command)
        => command.AbilityId is not 0
           && command.Phase <= TargetingPhase.Last
           && command.Aim.IsFinite
           && command.TargetPosition.IsFinite
           && command.Aim.LengthSquared <= MaximumAimLengthSquared;

    public static bool HasValidDirection(AbilityCommand command)
    {
        float lengthSquared = command.Aim.LengthSquared;
        return lengthSquared >= MinimumAimLengthSquared && lengthSquared <= MaximumAimLengthSquared;
    }

    public static AbilityCommand Sanitize(AbilityCommand command)
    {
        AbilityCommand sanitized = command;
        // For example, aim (0.3, 0.3) has squared length 0.18, below 0.25, so it becomes zero
        // instead of being normalized.
        sanitized.Aim = command.Aim.LengthSquared >= MinimumAimLengthSquared
            ? command.Aim.Normalized()
            : NetVector2.Zero;
        return sanitized;
    }
}
