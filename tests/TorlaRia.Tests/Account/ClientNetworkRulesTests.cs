using EvreLor.Gameplay;

namespace TorlaRia.Tests.Account;

public sealed class ClientNetworkRulesTests
{
    [Fact]
    public void RenderClockUnwrapsTickSerialsAcrossTheWrap()
    {
        var clock = new NetworkRenderClock();
        clock.Observe(uint.MaxValue - 1, 1000);
        clock.Observe(1, 1050);

        Assert.Equal((double)uint.MaxValue + 2, clock.Unwrap(1));
        Assert.Equal((double)uint.MaxValue - 1, clock.Unwrap(uint.MaxValue - 1));
    }

    [Fact]
    public void RemoteFacingTurnsTheShortWayAndStopsOnTheTarget()
    {
        float velocity = 0f;
        float facing = MathF.PI - 0.1f;
        float first = RemoteMotionMath.SmoothFacingWithMomentum(facing, -MathF.PI + 0.1f, 0.016f, ref velocity);
        Assert.True(velocity > 0f, "turning through PI is the short way");
        Assert.True(MathF.Abs(MathF.IEEERemainder(first - facing, MathF.Tau)) < 0.2f);

        for (int frame = 0; frame < 240; frame++)
            facing = RemoteMotionMath.SmoothFacingWithMomentum(facing, 0.5f, 0.016f, ref velocity);
        Assert.Equal(0.5f, facing);
        Assert.Equal(0f, velocity);
    }

    [Theory]
    [InlineData(3.0, 3.0 / 60)]
    [InlineData(6.0, 4.5 / 60)]
    [InlineData(20.0, 4.5 / 60)]
    public void ExtrapolationEasesOutAfterThreeTicksAndStopsAtSix(double extraTicks, double seconds)
    {
        Assert.Equal(seconds, RemoteMotionMath.ExtrapolationSeconds(extraTicks), 5);
        Assert.True(RemoteMotionMath.ExtrapolationSeconds(3.01) > RemoteMotionMath.ExtrapolationSeconds(3.0));
    }
}
