using TorlaRia.Shared.Protocol;

namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Dispersion déterministe des projectiles créatures et joueurs. L'erreur est dérivée
/// de l'identifiant du run, de l'identifiant du tireur et d'un compteur — aucun RNG global :
/// une même entrée donne toujours une trajectoire identique.
/// </summary>
public static class ProjectileDispersion
{
    /// <summary>
    /// Player bounds below are exactly half the creature bounds.
    /// </summary>
    private const uint DispersionSalt = 0x9E3B14F7;
    public const float CreatureMaxAngleRadians = 0.09337511f;
    public const float PlayerMaxAngleRadians = 0.046687555f;
    public const float CreatureMaxSpeedScale = 0.067f;
    public const float PlayerMaxSpeedScale = 0.0335f;

    /// <summary>Tire un (écart angulaire ∈ [-1, 1], écart de vitesse ∈ [-1, 1]) stable.</summary>
    public static (float angleError, float speedError) Draw(uint runId, uint ownerId, uint ordinal)
    {
        // Each input is scaled by a distinct constant before the XOR, so equal owner and ordinal
        // values do not cancel out.
        var mixed = Mix32(runId ^ (ownerId * 0x27D4EB2F) ^ (ordinal * 0x85EBCA6B) ^ DispersionSalt);
        // mixed % 2001 lies in 0..2000, mapped to [-1, 1] in steps of 0.001; for example 1500
        // gives 0.5.
        var angleError = ((mixed % 2001) / 1000f) - 1f;
        // Bits shifted down by 13 keep the speed draw from simply copying the angle draw.
        var speedError = (((mixed >> 13) % 2001) / 1000f) - 1f;
        return (angleError, speedError);
    }

    /// <summary>
    /// Applique l'erreur tirée (déterministe) à la direction normalisée et à la vitesse,
    /// avec des bornes distinctes pour les tirs créatures et joueurs.
    /// </summary>
    public static (NetVector2 Direction, float Speed) Apply(
        NetVector2 direction,
        float speed,
        uint runId,
        uint ownerId,
        uint ordinal,
        bool isPlayerOwned)
    {
        var normalized = direction.Normalized();
        // A zero-length direction has no angle to rotate, so both inputs are returned untouched.
        if (normalized.LengthSquared <= 0.0001f)
        {
            return (direction, speed);
        }

        var (angleError, speedError) = Draw(runId, ownerId, ordinal);
        var maxAngle = isPlayerOwned ? PlayerMaxAngleRadians : CreatureMaxAngleRadians;
        var maxSpeedScale = isPlayerOwned ? PlayerMaxSpeedScale : CreatureMaxSpeedScale;
        // With speedError = 1, a creature shot moves at speed × 1.067 and a player shot at ×
        // 1.0335.
        return (
            normalized.Rotated(angleError * maxAngle),
            speed * (1f + (speedError * maxSpeedScale)));
    }

    /// <summary>
    /// Xor-shift and multiply rounds spread input bits across the result; uint multiplication wraps
    /// on overflow.
    /// </summary>
    private static uint Mix32(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352D;
        value ^= value >> 15;
        value *= 0x846CA68B;
        value ^= value >> 16;
        return value;
    }
}
