/*
 * Pins plain numeric rules of the client presentation types with direct calls and no I/O or
 * timing. Each test builds fresh objects, so no state carries over between them. Expected values
 * are given in ticks of 1/60 s or radians, and float results are compared to a stated number of
 * decimals.
 */
using EvreLor.Gameplay;

namespace TorlaRia.Tests.Client;

/// <summary>Plain rules under the creature view and the world: motion maths, clock unwrapping, editor fence, telegraphs.</summary>
public class ClientPresentationRulesTests
{
    /// <summary>
    /// Negative input gives 0. Two and three extra ticks give two and three ticks' worth of
    /// seconds. By six ticks the result is already capped at 4.5 ticks, and 40 ticks give the same
    /// cap.
    /// </summary>
    [Theory]
    [InlineData(-2.0, 0f)]
    [InlineData(2.0, 2f / 60f)]
    [InlineData(3.0, 3f / 60f)]
    [InlineData(6.0, 4.5f / 60f)]
    [InlineData(40.0, 4.5f / 60f)]
    public void ExtrapolationRunsThreeTicksThenEasesToABound(double extraTicks, float seconds)
    {
        Assert.Equal(seconds, RemoteMotionMath.ExtrapolationSeconds(extraTicks), 5);
    }

    [Fact]
    public void BodyTurnsAtMostSixDegreesAFrameAndFinishesAHalfTurn()
    {
        // The start and target are half a turn (π) apart. At dt = 1/60 the limit of Tau/60 per
        // frame (6°) allows 360° in 60 frames, so the half turn fits.
        var angle = MathF.PI / 2f;
        var target = 3f * MathF.PI / 2f;
        for (var frame = 0; frame < 60; frame++)
        {
            var next = RemoteMotionMath.SmoothFacingAngle(angle, target, 1f / 60f);
            // IEEERemainder wraps the step into [-π, π], so a step that crosses the ±π seam is not
            // read as nearly a full turn.
            Assert.True(MathF.Abs(MathF.IEEERemainder(next - angle, MathF.Tau)) <= MathF.Tau / 60f + 1e-5f);
            angle = next;
        }
        Assert.True(MathF.Abs(MathF.IEEERemainder(target - angle, MathF.Tau)) < 0.002f);
    }

    [Fact]
    public void TurnTakesTheShortWayAcrossThePole()
    {
        // Going straight from 3 to -3 is a change of -6, but wrapped it is 2π − 6 ≈ +0.28. A
        // positive step therefore means the body turned the short way, through π.
        var next = RemoteMotionMath.SmoothFacingAngle(3f, -3f, 1f / 60f);
        Assert.True(MathF.IEEERemainder(next - 3f, MathF.Tau) > 0f);
    }

    [Fact]
    public void MomentumTurnSnapsOntoTheTarget()
    {
        var angle = 0f;
        var velocity = 0f;
        // The loop stops only on exact equality, and velocity must then be exactly 0, so the
        // method has to land on the target rather than only come close.
        for (var frame = 0; frame < 120 && angle != 1f; frame++)
            angle = RemoteMotionMath.SmoothFacingWithMomentum(angle, 1f, 1f / 60f, ref velocity);
        Assert.Equal(1f, angle);
        Assert.Equal(0f, velocity);
    }

    [Fact]
    public void RenderClockUnwrapsAcrossTheTickSerialWrap()
    {
        var clock = new NetworkRenderClock();
        // Going from uint.MaxValue − 1 to 1 is three steps across the wrap (MaxValue, 0, 1), so
        // serial 1 unwraps to MaxValue + 2.
        clock.Observe(uint.MaxValue - 1, 1000);
        clock.Observe(1, 1050);
        clock.Observe(0, 1060); // older serial: ignored
        Assert.Equal((double)uint.MaxValue + 2, clock.Unwrap(1));
        // MaxValue sits just behind the newest serial, so it unwraps to itself and not to the next
        // cycle.
        Assert.Equal((double)uint.MaxValue, clock.Unwrap(uint.MaxValue));
        Assert.True(clock.Unwrap(4) > clock.Unwrap(1));
    }

    [Fact]
    public void EditorFenceWaitsForTheStateThatFollowsTheResult()
    {
        var fence = new EditorCommandFence();
        fence.ObserveState(10);
        // While a command is pending, Begin throws, and a result for any other id is refused.
        fence.Begin(1);
        Assert.Throws<InvalidOperationException>(() => fence.Begin(2));
        Assert.False(fence.AcceptResult(2, 11));
        // An accepted result still leaves the fence pending until a state at least as new as the
        // result's state (11) is seen.
        Assert.True(fence.AcceptResult(1, 11));
        Assert.True(fence.IsPending);
        fence.ObserveState(10); // a state older than the result does not release it
        Assert.True(fence.IsPending);
        fence.ObserveState(11);
        Assert.False(fence.IsPending);
    }

    [Fact]
    public void EditorFenceNeedsAStateAfterTheRequest()
    {
        var fence = new EditorCommandFence();
        fence.ObserveState(5);
        fence.Begin(7);
        // Here the result names state 5, which was already seen before. The fence stays pending
        // until state 5 is observed again after the result.
        fence.AcceptResult(7, 5);
        Assert.True(fence.IsPending);
        fence.ObserveState(5);
        Assert.False(fence.IsPending);
        fence.Begin(8);
        // After Cancel, a late result for the cancelled id is refused.
        fence.Cancel();
        Assert.False(fence.AcceptResult(8, 6));
    }

    /// <summary>
    /// Expected windups are in ticks of 1/60 s, and visual id 99, not listed elsewhere here, gives
    /// 16 ticks for a basic attack.
    /// </summary>
    [Theory]
    [InlineData(1, CreatureWindupKind.Basic, 14)]
    [InlineData(1, CreatureWindupKind.Special, 30)]
    [InlineData(5, CreatureWindupKind.Special, 48)]
    [InlineData(3, CreatureWindupKind.Grapple, 40)]
    [InlineData(12, CreatureWindupKind.Basic, 24)]
    [InlineData(12, CreatureWindupKind.Special, 36)]
    [InlineData(12, CreatureWindupKind.Grapple, 30)]
    [InlineData(13, CreatureWindupKind.Basic, 30)]
    [InlineData(6, CreatureWindupKind.Grapple, 42)]
    [InlineData(99, CreatureWindupKind.Basic, 16)]
    public void TelegraphsLastTheirCreaturesWindup(ushort visualId, CreatureWindupKind kind, int ticks)
    {
        Assert.Equal(ticks / 60f, VisualCatalog.ExpectedWindupSeconds(visualId, kind), 4);
    }
}
