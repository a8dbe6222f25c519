/*
 * Spreads ranged attackers around a target across eight angular sectors. Begin clears the counts
 * and sets the target, and AddOccupant tallies each attacker's sector. Resolve then keeps a
 * shooter in its sector or slides it to a neighbour lighter by at least SlideHysteresis. Reserving
 * moves the shooter's count into a reservation on the chosen sector, so later shooters in the same
 * pass see it. Hashing gives repeatable per-entity tie-breaks and stand distances.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed class RangedFormationSolver
{
    public const int SectorCount = 8;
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
        var sector = EncircleSolver.SectorOf(position - _target);
        // A negative sector is skipped and left out of the total.
        if (sector < 0) return;
        _occupancy[sector]++;
        _total++;
    }

    public NetVector2 ResolveStandDirection(uint entityId, NetVector2 shooterPosition, uint rotationSeed)
        => Resolve(entityId, shooterPosition, rotationSeed, reserve: false);

    public NetVector2 ReserveStandDirection(uint entityId, NetVector2 shooterPosition, uint rotationSeed)
        => Resolve(entityId, shooterPosition, rotationSeed, reserve: true);

    private NetVector2 Resolve(uint entityId, NetVector2 shooterPosition, uint rotationSeed, bool reserve)
    {
        var shooterSector = EncircleSolver.SectorOf(shooterPosition - _target);
        if (shooterSector < 0) return NetVector2.Zero;

        // Subtracting one excludes the shooter from its own sector's load.
        var shooterLoad = _occupancy[shooterSector] - 1 + _reservations[shooterSector];
        var leftSector = (shooterSector + SectorCount - 1) % SectorCount;
        var rightSector = (shooterSector + 1) % SectorCount;
        var leftLoad = _occupancy[leftSector] + _reservations[leftSector];
        var rightLoad = _occupancy[rightSector] + _reservations[rightSector];
        // Example: the shooter's sector holds 4 (load 3), left holds 1 and right holds 2. Left
        // slides because 1+2 ≤ 3, right does not because 4 > 3, so left is chosen.
        var slideLeft = leftLoad + SlideHysteresis <= shooterLoad;
        var slideRight = rightLoad + SlideHysteresis <= shooterLoad;
        var chosen = !slideLeft && !slideRight ? shooterSector
            : slideLeft && !slideRight ? leftSector
            : slideRight && !slideLeft ? rightSector
            : leftLoad < rightLoad ? leftSector
            : rightLoad < leftLoad ? rightSector
            : SplitsLeft(entityId, shooterSector, rotationSeed) ? leftSector : rightSector;
        // The decrement is guarded so the count never goes below zero.
        if (reserve) { if (_occupancy[shooterSector] > 0) _occupancy[shooterSector]--; _reservations[chosen]++; }
        return EncircleSolver.DirectionOf(chosen);
    }

    public static float PreferredDistance(uint entityId, uint rotationSeed, float minimum, float maximum)
    {
        if (maximum <= minimum) return minimum;
        // The fraction lies between 0.15 and about 0.85; with minimum 2 and maximum 6, the
        // distance falls between 2.6 and about 5.4.
        var fraction = 0.15f + 0.7f * ((Mix32(entityId ^ (rotationSeed * 2654435769u)) % 1000u) / 1000f);
        return minimum + (maximum - minimum) * fraction;
    }

    private static bool SplitsLeft(uint entityId, int sector, uint rotationSeed)
        => (Mix32(entityId ^ unchecked((uint)(sector * -1640531527)) ^ (rotationSeed * 2246822507u)) & 1u) == 0;

    private static uint Mix32(uint value)
    {
        value ^= value >> 16;
        value *= 0x7feb352d;
        value ^= value >> 15;
        value *= 0x846ca68b;
        value ^= value >> 16;
        return value;
    }
}
