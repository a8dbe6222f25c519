/*
 * Tests for shared rules outside the wire format: grid pathfinding and circle collision on the
 * duel arena, rune crafting classification, loadout stat scaling, rune drop odds, input and
 * ability validation with rate limiting, the build hash format and wrapping sequence comparison.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Tests.Shared;

public class SharedRulesTests
{
    private static readonly DungeonGeometryDefinition Duel = PvpArenaDefinition.Duel;

    [Fact]
    public void PathfinderStepsAroundTheBlockedCentre()
    {
        // Start and goal share row 9 but have no line of sight between them. The pathfinder must
        // return a step that leaves the start, is walkable for radius 10 and lies within one cell,
        // with 1% slack for float error.
        var start = Duel.Grid.CellCenter(new GridCell(12, 9));
        var goal = Duel.Grid.CellCenter(new GridCell(19, 9));
        var waypoint = GridPathfinder.FindNextWaypoint(Duel, start, goal, 10f);
        Assert.NotEqual(start, waypoint);
        Assert.True(Duel.IsWalkable(waypoint, 10f));
        Assert.True((waypoint - start).Length <= Duel.Grid.CellSize * 1.01f);
        Assert.False(Duel.HasLineOfSight(start, goal));
    }

    [Fact]
    public void CircleMovementStopsAtBlockedCellsAndArenaEdge()
    {
        var start = Duel.Grid.CellCenter(new GridCell(12, 9));
        // Moving 400 units right must leave the radius-18 circle's centre no further than 18 short
        // of the left side of column 14, with half a unit of slack.
        var moved = GridCollision.MoveCircle(Duel, start, start + new NetVector2(400f, 0f), 18f);
        Assert.True(moved.X <= 14 * Duel.Grid.CellSize - 18f + 0.5f);
        // Moving far left clamps the centre to x = 18, the radius, against the arena's left edge
        // at 0.
        var edge = GridCollision.MoveCircle(Duel, start, new NetVector2(-500f, start.Y), 18f);
        Assert.Equal(18f, edge.X, 0.01f);
        // The segment along the x axis first touches the circle of radius 10 centred at (50, 5)
        // where (x − 50)² + 5² = 10². That gives x ≈ 41.34 and a fraction of about 0.413, inside
        // the asserted range.
        Assert.True(GridCollision.SegmentHitsCircle(new NetVector2(0, 0), new NetVector2(100, 0), new NetVector2(50, 5), 10f, out var fraction));
        Assert.InRange(fraction, 0.35f, 0.45f);
    }

    [Theory]
    [InlineData(RuneKind.IceNova, 1, RuneKind.IceNova, 1, RuneCrafting.Outcome.TierUp)]
    [InlineData(RuneKind.IceNova, 1, RuneKind.ChainNova, 1, RuneCrafting.Outcome.Hybrid)]
    [InlineData(RuneKind.IceNova, 1, RuneKind.Aegis, 1, RuneCrafting.Outcome.Reroll)]
    [InlineData(RuneKind.IceNova, 2, RuneKind.IceNova, 1, RuneCrafting.Outcome.Refused)]
    [InlineData(RuneKind.None, 1, RuneKind.IceNova, 1, RuneCrafting.Outcome.Refused)]
    public void RuneCraftingClassifiesPairs(RuneKind source, byte sourceLevel, RuneKind target, byte targetLevel, RuneCrafting.Outcome expected)
    {
        Assert.Equal(expected, RuneCrafting.Classify(new RuneStack(source, sourceLevel), new RuneStack(target, targetLevel)));
        // Independently of the theory row, a source stack with a second rune kind set is refused.
        Assert.Equal(RuneCrafting.Outcome.Refused, RuneCrafting.Classify(new RuneStack(RuneKind.IceNova, 1, 1, RuneKind.ChainNova), new RuneStack(RuneKind.IceNova)));
    }

    [Fact]
    public void LoadoutStatsScaleByRuneLevelAndHybrid()
    {
        var single = RuneLoadoutStats.ForSocket(new EquippedRune(RuneKind.Contagion));
        var levelTwo = RuneLoadoutStats.ForSocket(new EquippedRune(RuneKind.Contagion, Level: 2));
        Assert.True(single.DamageOverTimePercent > 0);
        // Level 2 multiplies the base damage-over-time bonus by 1.35, rounded to the nearest
        // integer.
        Assert.Equal((int)MathF.Round(RuneDefinition.For(RuneKind.Contagion).StatBonus.DamageOverTimePercent * 1.35f), levelTwo.DamageOverTimePercent);
        Assert.Equal(0.8f, RuneLoadoutStats.Potency(new EquippedRune(RuneKind.IceNova, RuneKind.ChainNova)));
        Assert.Equal(RuneKind.None, RuneDefinition.For(RuneKind.None).Kind);
        // A critical-hit chance of 250 is clamped to 100 by Sanitized.
        Assert.Equal(100, new MagicDamageStats(0, 0, 0, 250, 0, 0).Sanitized().CriticalHitChancePercent);
    }

    [Fact]
    public void RuneDropOddsSumToOneThousandTenths()
    {
        // The expected values match treating each entry as an independent chance out of 1000. With
        // two 500 entries: none is 0.5×0.5 = 250, exactly one is 500, and both is 250. The output
        // has one more entry than the input and sums to 1000.
        var chances = RuneDropOdds.OutcomeChances([500, 500]);
        Assert.Equal([250, 500, 250], chances);
        Assert.Equal(1000, RuneDropOdds.OutcomeChances([333, 777, 120]).Sum(value => value));
        Assert.Equal([0, 1000], RuneDropOdds.OutcomeChances([1000]));
    }

    [Fact]
    public void InputIsValidatedSanitizedAndRateLimited()
    {
        // Move (3, 4) has length 5, so it is invalid as sent. Sanitize scales it to (0.6, 0.8) and
        // replaces the zero aim with the supplied fallback.
        var command = new InputCommand(1, 1, new NetVector2(3f, 4f), NetVector2.Zero);
        Assert.False(InputValidator.IsStructurallyValid(command));
        var sanitized = InputValidator.Sanitize(command, new NetVector2(0f, 1f));
        Assert.Equal(new NetVector2(0.6f, 0.8f), sanitized.Move);
        Assert.Equal(new NetVector2(0f, 1f), sanitized.Aim);
        Assert.False(InputValidator.IsStructurallyValid(command with { Move = new NetVector2(float.NaN, 0f) }));

        // The results fit two calls per 1000 time units. At 1900 both earlier calls still count,
        // while at 2000 the call at 1000 has dropped out.
        var limiter = new InputRateLimiter(2);
        Assert.True(limiter.Allow(1000));
        Assert.True(limiter.Allow(1500));
        Assert.False(limiter.Allow(1900));
        Assert.True(limiter.Allow(2000));

        // Aim (0.1, 0) passes the structural check but fails the direction check, and Sanitize
        // replaces it with zero.
        var ability = new AbilityCommand(1, 1, AbilityCatalog.PrimaryId, AbilityCommandPhase.Press, new NetVector2(0.1f, 0f), NetVector2.Zero);
        Assert.True(AbilityValidator.IsStructurallyValid(ability));
        Assert.False(AbilityValidator.HasValidDirection(ability));
        Assert.Equal(NetVector2.Zero, AbilityValidator.Sanitize(ability).Aim);
        Assert.False(AbilityValidator.IsStructurallyValid(ability with { AbilityId = 0 }));
    }

    [Fact]
    public void BuildIdentityIsAStableSha256()
    {
        // 64 lowercase hex characters is a SHA-256 digest written as hex.
        Assert.Matches("^[0-9a-f]{64}$", BuildIdentity.GameplayHash);
        // 0 counts as newer than uint.MaxValue, so the comparison wraps around; equal values are
        // not newer.
        Assert.True(SequenceMath.IsNewer(0, uint.MaxValue));
        Assert.False(SequenceMath.IsNewer(5, 5));
    }
}
