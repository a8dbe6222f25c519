/*
 * Moves up to 640 crowd bodies per tick. Callers run Begin, Add each body in ascending entity ID
 * order, call Solve, and then read results through PositionAt using the index Add returned. All
 * per-body data lives in parallel arrays indexed by insertion order. A grid of singly linked index
 * chains is rebuilt before the soft pass and before each hard pass. Pairs are visited from low to
 * high index, so the order in which corrections are summed depends only on the ID order of the
 * input.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

/// <summary>
/// Solves crowd separation: a soft velocity pass followed by hard-circle
/// passes that relax minimum-clearance penetration, with terrain collision
/// applied to every move.
/// </summary>
public sealed class CreatureSeparationSolver
{
    /// <summary>
    /// Equals GridWidth * GridHeight (32 * 20), so _bucketHeads and _usedBuckets, both sized by it,
    /// also hold one slot per grid cell.
    /// </summary>
    private const int MaxBodies = 640;
    private const int GridWidth = 32;
    private const int GridHeight = 20;
    /// <summary>
    /// The grid covers 4096 by 2560 world units from the origin; positions beyond it are clamped
    /// into the edge cells.
    /// </summary>
    public const float SpatialCellSize = 128.0f;
    public const float ComfortGap = 8.0f;
    public const float PlayerGap = 4.0f;
    public const float BroadphaseSkin = 12.0f;
    public const float SeparationGain = 12.0f;
    public const float HardPenetrationSlop = 0.25f;
    public const float MaxCorrectionPerIteration = 6.0f;
    public const int HardSolveIterations = 3;

    private readonly SeparationBody[] _bodies = new SeparationBody[MaxBodies];
    private readonly NetVector2[] _positions = new NetVector2[MaxBodies];
    private readonly NetVector2[] _corrections = new NetVector2[MaxBodies];
    private readonly int[] _next = new int[MaxBodies];
    /// <summary>
    /// -1 marks an empty cell; before refilling, BuildGrid restores -1 in every cell it filled on
    /// its previous call.
    /// </summary>
    private readonly int[] _bucketHeads = Enumerable.Repeat(-1, MaxBodies).ToArray();
    private readonly int[] _usedBuckets = new int[MaxBodies];
    private int _count;
    private int _movableCount;
    private int _usedBucketCount;

    public int Count => _count;

    public void Begin()
    {
        _count = 0;
        _movableCount = 0;
    }

    public int Add(SeparationBody body)
    {
        if (_count >= MaxBodies)
        {
            throw new InvalidOperationException($"Separation body limit {MaxBodies} exceeded.");
        }

        // Strictly increasing IDs also reject duplicates, so adding ID 5 right after ID 5 throws.
        // This keeps index order equal to ID order, which fixes both the pair order and the
        // summation order in Solve.
        if (_count > 0 && body.EntityId <= _bodies[_count - 1].EntityId)
        {
            throw new ArgumentException(
                "Separation bodies must be added in strictly increasing entity ID order.",
                nameof(body));
        }

        _bodies[_count] = body;
        _positions[_count] = body.Position;
        if (!body.Immovable)
        {
            _movableCount++;
        }

        return _count++;
    }

    public NetVector2 PositionAt(int index)
    {
        // Before Solve this is the position passed to Add; after Solve it is the resolved
        // position. Only indexes below Count belong to the current tick.
        return _positions[index];
    }

    /// <summary>
    /// The method is deterministic and additionally contains no sort
    /// comparators or dictionary iteration for the dense ID order.
    /// </summary>
    public void Solve(
        DungeonGeometryDefinition geometry,
        float delta,
        ReadOnlySpan<SeparationObstacle> obstacles)
    {
        // With no bodies, nothing movable or a non-positive delta, every position stays as it was
        // given to Add.
        if (_count == 0 || _movableCount == 0 || delta <= 0.0f)
        {
            return;
        }

        BuildGrid(_positions);
        Array.Clear(_corrections, 0, _count);
        VisitPairs(hardPass: false);

        for (var index = 0; index < _count; index++)
        {
            var body = _bodies[index];
            if (body.Immovable)
            {
                _positions[index] = body.Position;
                continue;
            }

            var softCorrection = _corrections[index];
            // Separation may use at most 65% of top speed; with MaxSpeed 100 the push is capped at
            // 65 and the combined velocity below at 100.
            var maximumSoft = body.MaxSpeed * 0.65f;
            if (softCorrection.LengthSquared > maximumSoft * maximumSoft)
            {
                softCorrection = softCorrection.Normalized() * maximumSoft;
            }

            var cohesiveVelocity = body.DesiredVelocity + softCorrection;
            if (cohesiveVelocity.LengthSquared > body.MaxSpeed * body.MaxSpeed)
            {
                cohesiveVelocity = cohesiveVelocity.Normalized() * body.MaxSpeed;
            }

            var requested = body.Position + cohesiveVelocity * delta;
            var moved = GridCollision.MoveCircle(geometry, body.Position, requested, body.Radius);
            // When fully blocked, sidestep laterally on a side chosen by
            // entity ID parity.
            if ((moved - body.Position).LengthSquared <= 0.01f
                && body.DesiredVelocity.LengthSquared > 0.0001f)
            {
                // Sidestepping happens only when the move covered 0.1 units or less while the
                // desired velocity was non-zero (squared length above 0.0001).
                var forward = body.DesiredVelocity.Normalized();
                // Even IDs turn forward by +90 degrees and odd IDs by -90: forward (1, 0) becomes
                // (0, 1) for ID 4 and (0, -1) for ID 5. The sidestep uses full MaxSpeed and drops
                // the soft correction.
                var lateral = (body.EntityId & 1U) == 0
                    ? new NetVector2(-forward.Y, forward.X)
                    : new NetVector2(forward.Y, -forward.X);
                moved = GridCollision.MoveCircle(
                    geometry,
                    body.Position,
                    body.Position + lateral * body.MaxSpeed * delta,
                    body.Radius);
            }

            _positions[index] = moved;
        }

        // Each hard pass rebuilds the grid from the positions the previous pass produced, so
        // pushes can spread through chains of touching bodies.
        for (var pass = 0; pass < HardSolveIterations; pass++)
        {
            BuildGrid(_positions);
            Array.Clear(_corrections, 0, _count);
            VisitPairs(hardPass: true);
            // Obstacles push only bodies, adding to the same accumulator after the pair
            // corrections.
            AccumulateObstacleCorrections(obstacles);

            for (var index = 0; index < _count; index++)
            {
                if (_bodies[index].Immovable)
                {
                    continue;
                }

                var correction = _corrections[index];
                var length = correction.Length;
                if (length > MaxCorrectionPerIteration)
                {
                    // A correction of length 10 is rescaled to 6; a zero correction never reaches
                    // this division.
                    correction = correction / length * MaxCorrectionPerIteration;
                }

                // Terrain remains authoritative over crowd spreading.
                _positions[index] = GridCollision.MoveCircle(
                    geometry,
                    _positions[index],
                    _positions[index] + correction,
                    _bodies[index].Radius);
            }
        }
    }

    private void AccumulateSoftSeparation(int left, int right)
    {
        var delta = _positions[left] - _positions[right];
        var gapScale = MathF.Max(
            _bodies[left].ComfortGapScale,
            _bodies[right].ComfortGapScale);
        // Uses the larger of the two gap scales; radii 10 and 10 with scale 1 give a comfort
        // distance of 28 and an early-out limit of 40.
        var comfortDistance =
            _bodies[left].Radius + _bodies[right].Radius + ComfortGap * gapScale;
        var limit = comfortDistance + BroadphaseSkin;
        if (delta.LengthSquared >= limit * limit)
        {
            return;
        }

        var distance = delta.Length;
        var normal = distance > 0.0001f
            ? delta / distance
            : StableNormal(_bodies[left].EntityId, _bodies[right].EntityId);
        // Subtracting the skin again means the push depends only on comfortDistance. At distance
        // 20 the overlap is 28 - 20 = 8, scaled to 96, while pairs between 28 and 40 apart add
        // nothing. Solve treats the sum as a velocity.
        var overlap = MathF.Max(0.0f, limit - distance - BroadphaseSkin);
        ApplyPairCorrection(left, right, normal * (overlap * SeparationGain));
    }

    private void AccumulateHardCorrection(int left, int right)
    {
        var delta = _positions[left] - _positions[right];
        var radiusSum = _bodies[left].Radius + _bodies[right].Radius;
        if (delta.LengthSquared >= radiusSum * radiusSum)
        {
            return;
        }

        var distance = delta.Length;
        var penetration = radiusSum - distance;
        // The hard pass uses bare radii without the comfort gap and ignores overlaps of 0.25 or
        // less. Radii 10 and 10 at distance 15 give a penetration of 5, or 2.5 per body when both
        // can move.
        if (penetration <= HardPenetrationSlop)
        {
            return;
        }

        var normal = distance > 0.0001f
            ? delta / distance
            : StableNormal(_bodies[left].EntityId, _bodies[right].EntityId);
        ApplyPairCorrection(left, right, normal * penetration);
    }

    private void ApplyPairCorrection(int left, int right, NetVector2 correction)
    {
        // The correction points from right toward left, so it is added to left and subtracted from
        // right. A body paired with an immovable one takes the whole amount, and two immovable
        // bodies exchange nothing.
        var leftImmovable = _bodies[left].Immovable;
        var rightImmovable = _bodies[right].Immovable;
        if (leftImmovable && rightImmovable)
        {
            return;
        }

        if (leftImmovable)
        {
            _corrections[right] -= correction;
            return;
        }

        if (rightImmovable)
        {
            _corrections[left] += correction;
            return;
        }

        // Balanced exchange splits the correction evenly between both bodies.
        _corrections[left] += correction * 0.5f;
        _corrections[right] -= correction * 0.5f;
    }

    private void AccumulateObstacleCorrections(
        ReadOnlySpan<SeparationObstacle> obstacles)
    {
        for (var index = 0; index < _count; index++)
        {
            if (_bodies[index].Immovable)
            {
                continue;
            }

            foreach (var obstacle in obstacles)
            {
                // Each movable body is checked against every obstacle without a grid lookup. The
                // body takes the full remaining gap, including PlayerGap, because obstacles are
                // never moved here.
                var delta = _positions[index] - obstacle.Position;
                var limit = _bodies[index].Radius + obstacle.Radius + PlayerGap;
                if (delta.LengthSquared >= limit * limit)
                {
                    continue;
                }

                var distance = delta.Length;
                var normal = distance > 0.0001f
                    ? delta / distance
                    : StableNormal(_bodies[index].EntityId, obstacle.EntityId);
                _corrections[index] += normal * (limit - distance);
            }
        }
    }

    private void BuildGrid(NetVector2[] positions)
    {
        // Reset only buckets that were populated last pass. This keeps the
        // hard iterations allocation-free and independent of empty terrain cells.
        for (var used = 0; used < _usedBucketCount; used++)
        {
            _bucketHeads[_usedBuckets[used]] = -1;
        }
        _usedBucketCount = 0;

        // Reverse insertion makes each bucket chain ascending once traversed.
        for (var index = _count - 1; index >= 0; index--)
        {
            var bucket = BucketIndex(positions[index]);
            if (_bucketHeads[bucket] < 0)
            {
                // A cell is recorded only when its chain first becomes non-empty, so at most Count
                // cells need resetting on the next call.
                _usedBuckets[_usedBucketCount++] = bucket;
            }

            _next[index] = _bucketHeads[bucket];
            _bucketHeads[bucket] = index;
        }
    }

    private void VisitPairs(bool hardPass)
    {
        for (var left = 0; left < _count; left++)
        {
            // This uses the same floor-and-clamp as BucketIndex, and the two must match or bodies
            // would be looked up in the wrong cells.
            var centerX = Math.Clamp(
                (int)MathF.Floor(_positions[left].X / SpatialCellSize),
                0,
                GridWidth - 1);
            var centerY = Math.Clamp(
                (int)MathF.Floor(_positions[left].Y / SpatialCellSize),
                0,
                GridHeight - 1);
            for (var cellY = Math.Max(0, centerY - 1);
                 cellY <= Math.Min(GridHeight - 1, centerY + 1);
                 cellY++)
            for (var cellX = Math.Max(0, centerX - 1);
                 cellX <= Math.Min(GridWidth - 1, centerX + 1);
                 cellX++)
            {
                var right = _bucketHeads[cellY * GridWidth + cellX];
                while (right >= 0)
                {
                    // Taking only higher indexes visits each pair once, with left always the lower
                    // ID, which fixes the sign convention in ApplyPairCorrection.
                    if (right > left)
                    {
                        if (hardPass)
                        {
                            AccumulateHardCorrection(left, right);
                        }
                        else
                        {
                            AccumulateSoftSeparation(left, right);
                        }
                    }

                    right = _next[right];
                }
            }
        }
    }

    private static int BucketIndex(NetVector2 position)
    {
        var x = Math.Clamp(
            (int)MathF.Floor(position.X / SpatialCellSize),
            0,
            GridWidth - 1);
        var y = Math.Clamp(
            (int)MathF.Floor(position.Y / SpatialCellSize),
            0,
            GridHeight - 1);
        // (300, -50) gives x = 2 and y clamped to 0, so bucket 2; (5000, 3000) clamps to 19 * 32 +
        // 31 = 639.
        return y * GridWidth + x;
    }

    private static NetVector2 StableNormal(uint leftId, uint rightId)
    {
        var value = leftId * 0x9E3779B1U
                    ^ rightId * 0x85EBCA77U;
        // Keeps the low three bits, which select one of eight unit directions starting at +X and
        // turning 45 degrees counterclockwise per step; it is used when two centres coincide.
        var direction = value & 7U;
        return direction switch
        {
            0 => new NetVector2(1.0f, 0.0f),
            1 => new NetVector2(0.70710678f, 0.70710678f),
            2 => new NetVector2(0.0f, 1.0f),
            3 => new NetVector2(-0.70710678f, 0.70710678f),
            4 => new NetVector2(-1.0f, 0.0f),
            5 => new NetVector2(-0.70710678f, -0.70710678f),
            6 => new NetVector2(0.0f, -1.0f),
            _ => new NetVector2(0.70710678f, -0.70710678f),
        };
    }
}
