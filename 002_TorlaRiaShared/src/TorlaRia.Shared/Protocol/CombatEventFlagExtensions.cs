/*
 * Packs a two-bit death-impact profile into a combat flags byte and reads it back, leaving other
 * flags intact.
 */
namespace TorlaRia.Shared.Protocol;

public static class CombatEventFlagExtensions
{
    private const CombatEventFlags DeathImpactMask = CombatEventFlags.DeathImpactBit0 | CombatEventFlags.DeathImpactBit1;

    public static CombatEventFlags WithDeathImpact(this CombatEventFlags flags, DeathImpactProfile profile)
    {
        // Clears the mask bits, then shifts the profile's low two bits up by four; profile 2
        // becomes 0x20.
        return (CombatEventFlags)(((byte)flags & ~(byte)DeathImpactMask) | (((byte)profile & 0x03) << 4));
    }

    public static DeathImpactProfile DeathImpact(this CombatEventFlags flags)
    {
        var bits = ((byte)flags >> 4) & 0x03;
        return bits <= 3 ? (DeathImpactProfile)bits : DeathImpactProfile.Standard;
    }
}
