/*
 * Tracks how crowded each of eight 45-degree sectors around one target is, and steers melee
 * attackers toward a less crowded neighbouring sector. Callers run Begin with the target, then
 * AddOccupant for every nearby attacker, and only then ask for directions, since Resolve assumes
 * the asking attacker was already counted as an occupant. ReserveApproachDirection also moves that
 * attacker out of its sector's occupancy and into the chosen sector's reservations, so later
 * callers in the same pass see the claim; ResolveApproachDirection only looks.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

/// <summary>
/// Target-relative encirclement reservations for melee attacks. Contacts are measured at 45
/// degree resolution; attackers slide to a neighbouring sector when it is clearly less crowded.
/// </summary>
public sealed class EncircleSolver
{
    public const int SectorCount = 8;
    /// <summary>
    /// A neighbour must hold at least two fewer attackers than the current sector before an
    /// attacker slides to it.
    /// </summary>
    public const int SlideHysteresis = 2;

    private readonly int[] _occupancy = new int[SectorCount];
    private readonly int[] _reservations = new int[SectorCount];
    private NetVector2 _target;
    private int _total;

    public int TotalOccupants => _total;

    public void Begin(NetVector2 target)
    {
        Array.Clear(_occupancy);
        Array.Clear(_reservations);
        _target = target;
        _total = 0;
    }

    public void AddOccupant(NetVector2 position)
    {
        int sector = SectorOf(position - _target);
        if (sector < 0) return;
        ++_occupancy[sector];
        ++_total;
    }

    public NetVector2 ResolveApproachDirection(uint entityId, NetVector2 attackerPosition)
        => Resolve(entityId, attackerPosition, reserve: false);

    public NetVector2 ReserveApproachDirection(uint entityId, NetVector2 attackerPosition)
        => Resolve(entityId, attackerPosition, reserve: true);

    private NetVector2 Resolve(uint entityId, NetVector2 attackerPosition, bool reserve)
    {
        int current = SectorOf(attackerPosition - _target);
        if (current < 0) return NetVector2.Zero;
        // Subtracts one for the asking attacker itself; with 4 occupants and no reservations this
        // gives 3, so a neighbour holding 1 qualifies (1 + 2 <= 3) but one holding 2 does not.
        int currentCount = _occupancy[current] - 1 + _reservations[current];
        int left = (current + SectorCount - 1) % SectorCount;
        int right = (current + 1) % SectorCount;
        int leftCount = _occupancy[left] + _reservations[left];
        int rightCount = _occupancy[right] + _reservations[right];
        bool leftBetter = leftCount + SlideHysteresis <= currentCount;
        bool rightBetter = rightCount + SlideHysteresis <= currentCount;
        // When both sides are better, the emptier one wins; an exact tie is split by a hash
        // of the attacker so the crowd flows to both sides.
        int chosen = !leftBetter && !rightBetter ? current
            : leftBetter && !rightBetter ? left
            : rightBetter && !leftBetter ? right
            : leftCount < rightCount ? left
            : rightCount < leftCount ? right
            : SplitsLeft(entityId, current) ? left : right;
        // The guard keeps occupancy from going below zero when the same sector is reserved from
        // more than once.
        if (reserve) { if (_occupancy[current] > 0) --_occupancy[current]; ++_reservations[chosen]; }
        return DirectionOf(chosen);
    }

    private static bool SplitsLeft(uint entityId, int sector)
    {
        // Mixes the entity id with the sector, so one attacker may split differently in different
        // sectors; only the lowest bit of the result decides.
        int hash = unchecked((int)entityId ^ (sector * unchecked((int)0x9E3779B9)));
        uint mixed = (uint)(hash ^ (hash >>> 16)) * 0x7FEB352Du;
        return (((mixed ^ (mixed >> 15)) & 1u) == 0u);
    }

    public static int SectorOf(NetVector2 offset)
    {
        // Returns -1 for non-finite offsets and for offsets shorter than 0.01 units, and Resolve
        // turns that into a zero direction.
        if (!offset.IsFinite || offset.LengthSquared < 1e-4f) return -1;
        float angle = MathF.Atan2(offset.Y, offset.X);
        if (angle < 0f) angle += MathF.PI * 2f;
        // Splits [0, 2π) into 45-degree steps; an offset of (0, 1) has angle π/2 and falls in
        // sector 2, and the next line folds a value that rounds up to 8 back to sector 0.
        int sector = (int)(angle / (MathF.PI * 0.25f));
        if (sector >= SectorCount) sector = 0;
        return sector;
    }

    public static NetVector2 DirectionOf(int sector)
    {
        // Points at the middle of the sector, so sector 0 gives 22.5 degrees.
        float angle = (sector + 0.5f) * MathF.PI * 0.25f;
        return new NetVector2(MathF.Cos(angle), MathF.Sin(angle));
    }

    /// <summary>
    /// The sector must be 0 to 7, or the array access throws.
    /// </summary>
    public int OccupancyOf(int sector) => _occupancy[sector];
}
