/*
 * Limits input packets to a fixed count per one-second window and checks or repairs the move and
 * aim vectors of input commands; Sanitize clamps each vector to unit length.
 */
namespace TorlaRia.Shared.Protocol;

public sealed class InputRateLimiter
{
    private readonly int _packetsPerSecond;
    private ulong _windowStartMsec;
    private int _packetsInWindow;

    public InputRateLimiter(int packetsPerSecond = ProtocolConstants.MaxInputPacketsPerSecond)
    {
        _packetsPerSecond = Math.Max(1, packetsPerSecond);
    }

    public bool Allow(ulong nowMsec)
    {
        // Unsigned subtraction: a clock that goes backwards wraps to a huge value and also starts
        // a new window.
        if (nowMsec - _windowStartMsec >= 1000)
        {
            _windowStartMsec = nowMsec;
            _packetsInWindow = 0;
        }

        _packetsInWindow++;
        // Denied packets still count, so with a limit of 3 the fourth and later calls in one
        // window return false.
        return _packetsInWindow <= _packetsPerSecond;
    }
}

public static class InputValidator
{
    /// <summary>
    /// Squared so lengths up to 1.05 pass when compared against LengthSquared.
    /// </summary>
    private const float InputToleranceSquared = 1.05f * 1.05f;

    public static bool IsStructurallyValid(InputCommand command)
    {
        return command.Move.IsFinite &&
               command.Aim.IsFinite &&
               command.Move.LengthSquared <= InputToleranceSquared &&
               command.Aim.LengthSquared <= InputToleranceSquared;
    }

    public static InputCommand Sanitize(InputCommand command, NetVector2 fallbackAim)
    {
        var move = command.Move.IsFinite ? ClampUnit(command.Move) : NetVector2.Zero;
        // Aim shorter than 0.01 falls back to fallbackAim, which is returned unclamped.
        var aim = command.Aim.IsFinite && command.Aim.LengthSquared > 0.0001f
            ? ClampUnit(command.Aim)
            : fallbackAim;

        return command with { Move = move, Aim = aim };
    }

    public static NetVector2 ClampUnit(NetVector2 value)
    {
        // Written with a negation so NaN lengths pass through; a vector (3,4) becomes (0.6,0.8).
        return !(value.LengthSquared > 1f) ? value : value.Normalized();
    }
}
