/*
 * Draws a remote player from a buffer of server snapshots. Each frame it either interpolates
 * between the two samples around the render clock's tick or extrapolates the newest sample along
 * its velocity. PushSnapshot appends samples in tick order, drops stale or duplicate ticks and
 * keeps at most 32. _Process trims samples the clock has passed and picks the state to show, and
 * ApplyState copies that state onto the node and the public properties. When a snapshot arrives
 * after an extrapolated frame, the jump to the new target is kept as an offset that decays to
 * zero, so corrections slide rather than snap.
 */
using TorlaRia.Shared.Gameplay;
using Godot;
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Protocol;

namespace EvreLor.Gameplay;

public partial class RemotePlayerController : Node2D
{
    /// <summary>
    /// The time in which the convergence offset shrinks to a tenth of its size, through the
    /// exponential decay in _Process.
    /// </summary>
    private const float ConvergenceSeconds = 0.09f;
    /// <summary>
    /// A correction longer than this is not smoothed: the offset is cleared and the player jumps
    /// straight to the target.
    /// </summary>
    private const float ConvergenceSnapPixels = 384f;
    private readonly List<SnapshotSample> _samples = new(32);
    private readonly int _aimTieSign;
    private readonly NetworkRenderClock _clock;
    private NetVector2 _aim = new(0f, 1f);
    private NetVector2 _worldVelocity;
    private Facing4 _facing;
    private ushort _health;
    private ushort _maxHealth;
    private ushort _mana;
    private bool _alive = true;
    private PlayerStatusFlags _statusFlags;
    private uint _shieldEndsAtTick;
    private uint _ultimateEndsAtTick;
    private uint _dashEndsAtTick;
    private uint _activeBeamEntityId;
    private Vector2 _convergenceOffset;
    private bool _wasExtrapolating;
    private bool _captureConvergenceOnNextFrame;
    public bool Alive => _alive;
    public PlayerStatusFlags StatusFlags => _statusFlags;
    public uint ShieldEndsAtTick => _shieldEndsAtTick;
    public uint UltimateEndsAtTick => _ultimateEndsAtTick;
    public uint DashEndsAtTick => _dashEndsAtTick;
    public uint ActiveBeamEntityId => _activeBeamEntityId;

    public RemotePlayerController(long peerId, NetworkRenderClock clock)
    {
        _clock = clock;
        // Sets which side a near-180-degree aim change turns through: +1 for even peer ids and -1
        // for odd ones.
        _aimTieSign = (peerId & 1) == 0 ? 1 : -1;
    }

    public NetVector2 WorldPosition => new(GlobalPosition.X, GlobalPosition.Y);
    public NetVector2 WorldVelocity => _worldVelocity;
    public NetVector2 Aim => _aim;
    public Facing4 Facing => _facing;
    public bool HasState { get; private set; }
    public ushort Health => _health;
    public ushort MaxHealth => _maxHealth;
    public ushort Mana => _mana;

    public void PushSnapshot(uint serverTick, PlayerSnapshot snapshot)
    {
        // Drops any tick that SequenceMath.IsNewer does not rank above the last sample, so the
        // buffer stays strictly ordered.
        if (_samples.Count > 0 && !SequenceMath.IsNewer(serverTick, _samples[^1].ServerTick))
        {
            return;
        }
        // The new sample can move the target away from where extrapolation drew the player, so the
        // next frame records that gap as an offset.
        if (_wasExtrapolating) _captureConvergenceOnNextFrame = true;
        _samples.Add(new SnapshotSample(serverTick, _clock.Unwrap(serverTick), snapshot));
        // Only the first sample is applied at once, which gives the node a position and stats
        // before any _Process runs.
        if (!HasState) ApplyState(snapshot, default);
        if (_samples.Count > 32) _samples.RemoveAt(0);
    }

    public override void _Process(double delta)
    {
        if (_samples.Count == 0) return;
        var currentTimelineTick = _clock.RenderTick;
        // Drops the oldest samples while the second one is at or behind the render tick, but
        // always keeps two. For ticks 10, 12, 14 and render tick 12.5, only 10 is removed.
        while (_samples.Count >= 3 && _samples[1].TimelineTick <= currentTimelineTick)
            _samples.RemoveAt(0);
        bool extrapolating = false;
        PlayerSnapshot selected;
        if (_samples.Count >= 2 && currentTimelineTick <= _samples[1].TimelineTick)
        {
            var first = _samples[0];
            var second = _samples[1];
            // The span is at least 1 to avoid dividing by zero. For samples at 100 and 102 and
            // render tick 101.5, the weight is 0.75.
            var span = Math.Max(1d, second.TimelineTick - first.TimelineTick);
            var weight = (float)Math.Clamp(
                (currentTimelineTick - first.TimelineTick) / span, 0d, 1d);
            selected = Interpolate(first.Snapshot, second.Snapshot, weight, _aimTieSign);
        }
        else
        {
            var last = _samples[^1];
            // This branch runs with one sample, or when the render tick is past the second of two
            // samples. It is flagged as extrapolating only when the render tick is beyond the last
            // sample.
            extrapolating = currentTimelineTick > last.TimelineTick;
            selected = last.Snapshot with
            {
                Position = last.Snapshot.Position +
                    last.Snapshot.Velocity *
                    RemoteMotionMath.ExtrapolationSeconds(currentTimelineTick - last.TimelineTick)
            };
        }
        var targetCollisionCenter = new Vector2(selected.Position.X, selected.Position.Y);

        if (_captureConvergenceOnNextFrame)
        {
            _captureConvergenceOnNextFrame = false;
            // The offset is the old drawn position minus the new target, so adding it back in
            // ApplyState leaves this frame's drawn position where it was.
            _convergenceOffset = GlobalPosition - targetCollisionCenter;
            if (_convergenceOffset.Length() > ConvergenceSnapPixels)
                _convergenceOffset = Vector2.Zero;
        }
        // The weight is 1 - 10^(-delta/0.09), which gives the same decay at any frame rate. For
        // delta 0.016 it is about 0.34.
        float weightOffset = 1f - MathF.Exp(-MathF.Log(10f)
            / ConvergenceSeconds * MathF.Max(0f, (float)delta));
        _convergenceOffset = _convergenceOffset.Lerp(Vector2.Zero, weightOffset);
        // Offsets under half a pixel (squared length 0.25) are cleared.
        if (_convergenceOffset.LengthSquared() < 0.25f)
            _convergenceOffset = Vector2.Zero;

        ApplyState(selected, _convergenceOffset);
        _wasExtrapolating = extrapolating;
    }

    /// <summary>
    /// The offset moves only GlobalPosition, so WorldPosition includes it while the velocity and
    /// stats stay exact. Visible follows the alive flag.
    /// </summary>
    private void ApplyState(PlayerSnapshot state, Vector2 presentationOffset = default)
    {
        GlobalPosition = new Vector2(state.Position.X, state.Position.Y) + presentationOffset;
        _worldVelocity = state.Velocity;
        _aim = state.Aim;
        _facing = state.Facing;
        _health = state.Health;
        _maxHealth = state.MaxHealth;
        _mana = state.Mana;
        _alive = state.IsAlive;
        _statusFlags = state.StatusFlags;
        _shieldEndsAtTick = state.ShieldEndsAtTick;
        _ultimateEndsAtTick = state.UltimateEndsAtTick;
        _dashEndsAtTick = state.DashEndsAtTick;
        _activeBeamEntityId = state.ActiveBeamEntityId;
        Visible = _alive;
        HasState = true;
    }

    private static PlayerSnapshot Interpolate(
        PlayerSnapshot first,
        PlayerSnapshot second,
        float weight,
        int aimTieSign)
    {
        // Fields that are not blended, such as health, flags and end ticks, come from the first
        // snapshot until the weight reaches 0.999.
        var result = weight < 0.999f ? first : second;
        result.Position = Lerp(first.Position, second.Position, weight);
        result.Velocity = Lerp(first.Velocity, second.Velocity, weight);
        result.Aim = InterpolateDirection(first.Aim, second.Aim, weight, aimTieSign);
        result.Facing = weight < 0.5f ? first.Facing : second.Facing;
        return result;
    }

    private static NetVector2 Lerp(NetVector2 first, NetVector2 second, float weight) =>
        first + (second - first) * weight;

    private static NetVector2 InterpolateDirection(
        NetVector2 first,
        NetVector2 second,
        float weight,
        int tieSign)
    {
        // A near-zero or non-finite aim falls back to the other aim, or to (0, 1) when both are
        // unusable.
        if (!first.IsFinite || first.LengthSquared <= 0.0001f)
        {
            return second.IsFinite && second.LengthSquared > 0.0001f
                ? second.Normalized()
                : new NetVector2(0f, 1f);
        }
        if (!second.IsFinite || second.LengthSquared <= 0.0001f) return first.Normalized();

        var firstUnit = first.Normalized();
        var secondUnit = second.Normalized();
        var dot = Math.Clamp(firstUnit.X * secondUnit.X + firstUnit.Y * secondUnit.Y, -1f, 1f);
        // For nearly opposite aims, a straight blend would pass through zero, so the aim instead
        // rotates by π times weight toward the perpendicular side picked by tieSign. At weight 0.5
        // the result is that side vector.
        if (dot < -0.9999f)
        {
            var side = new NetVector2(-firstUnit.Y, firstUnit.X) * tieSign;
            var angle = MathF.PI * Math.Clamp(weight, 0f, 1f);
            return (firstUnit * MathF.Cos(angle) + side * MathF.Sin(angle)).Normalized();
        }

        // In all other cases the aim is a normalized straight blend, and it falls back to
        // firstUnit if the blend is nearly zero.
        var result = firstUnit + (secondUnit - firstUnit) * Math.Clamp(weight, 0f, 1f);
        return result.LengthSquared > 0.0001f ? result.Normalized() : firstUnit;
    }

    /// <summary>
    /// ServerTick is the raw tick used for ordering. TimelineTick is the unwrapped value compared
    /// against RenderTick.
    /// </summary>
    private readonly record struct SnapshotSample(uint ServerTick, double TimelineTick, PlayerSnapshot Snapshot);
}
