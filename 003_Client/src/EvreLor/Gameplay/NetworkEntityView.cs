/*
 * Presents one server creature from buffered snapshots. Activate seeds a sample from the baseline,
 * PushSnapshot appends samples in wrap-aware tick order, keeping at most 12, and each frame
 * AdvancePresentation either interpolates between the samples around the render tick or
 * extrapolates past the last one. A decaying offset smooths the jump back after extrapolation.
 * Exits, hit flashes and action changes are timed on the shared NetworkRenderClock. An exit fades
 * over 0.2 s, or ends at once if a fragment death already replaced the body, then raises Finished
 * once. Drawing covers wind-up telegraphs, the rank ring and a textured or procedural body,
 * redrawn less often when far from the viewer.
 */
using TorlaRia.Shared.Protocol;
using Godot;
using System;
using System.Collections.Generic;

namespace EvreLor.Gameplay;

/// <summary>
/// A server-authoritative creature or boss, pooled by ClientWorld. Snapshots are
/// presented on the buffered render clock like <see cref="NetworkProjectileView"/>:
/// interpolated, briefly extrapolated over a packet gap and converged back smoothly.
/// The body comes from <see cref="VisualCatalog.Creature"/>, wind-ups draw the
/// <see cref="CreatureTelegraphCatalog"/> shapes for their expected duration, and a
/// death without a lethal combat event asks the world for its fragment effect.
/// </summary>
public partial class NetworkEntityView : Node2D
{
    // Snapshot action bytes are the server's creature AI states.
    private const byte WindupAction = 3;
    private const byte DeadAction = 6;
    private const byte GrappleWindupAction = 8;
    private const byte SpecialWindupAction = 9;
    /// <summary>
    /// The convergence offset shrinks to a tenth of its size every 0.09 s.
    /// </summary>
    private const float ConvergenceSeconds = 0.09f;
    /// <summary>
    /// Corrections larger than this are snapped rather than smoothed.
    /// </summary>
    private const float ConvergenceSnapPixels = 384f;
    private const float HitFlashSeconds = 0.12f;
    private const float ExitFadeSeconds = 0.2f;

    public event Action<NetworkEntityView> Finished;
    public event Action<NetworkEntityView> DeathFallbackRequested;
    public event Action<NetworkEntityView, byte, byte> PresentedActionChanged;

    private readonly NetworkRenderClock _clock;
    private readonly List<Sample> _samples = new(12);
    /// <summary>
    /// Capacity 8 is also the hit limit, because ScheduleCombatEvent compares Count with Capacity
    /// before adding.
    /// </summary>
    private readonly List<PendingHit> _pendingHits = new(8);
    /// <summary>
    /// Holds the apex plus 9 points along the cone's arc.
    /// </summary>
    private readonly Vector2[] _conePoints = new Vector2[10];
    private CreatureVisualDefinition _definition;
    private Texture2D? _bodyTexture;
    private float _radius = 24f;
    private EntityStatusFlags _flags;
    private byte _action;
    private bool _hasAction;
    private float _actionAge;
    private Vector2 _velocity;
    private float _bodyAngle;
    private bool _hasBodyAngle;
    private Vector2 _convergenceOffset;
    private bool _wasExtrapolating;
    private bool _captureConvergence;
    private EntityExit? _pendingExit;
    private bool _exiting;
    private float _exitLife;
    private bool _fragmented;
    private bool _fallbackRaised;
    private bool _finishRaised;
    private float _hitFlash;
    private bool _presentationVisible = true;
    private float _redrawElapsed;
    private float _viewerDistance;

    public NetworkEntityView(NetworkRenderClock clock)
    {
        _clock = clock;
        // Starts hidden and not processing; Activate turns both on.
        ProcessMode = ProcessModeEnum.Disabled;
        Visible = false;
    }

    public NetworkEntityView(EntityBaseline baseline, uint serverTick, NetworkRenderClock clock) : this(clock)
        => Activate(baseline, serverTick);

    public uint EntityId { get; private set; }
    public ushort VisualId { get; private set; }
    public bool IsElite => (_flags & EntityStatusFlags.Elite) != 0;
    public bool IsBoss => (_flags & EntityStatusFlags.Boss) != 0;
    /// <summary>True once a snapshot has told the elite/boss rank.</summary>
    public bool HasAudioRank { get; private set; }
    /// <summary>Counts presented action changes, so each one keys its own sound.</summary>
    public uint AudioActionSequence { get; private set; }
    public bool PresentationVisible => _presentationVisible;
    public float PresentationRadius => _radius + 96f;
    public float CollisionRadius => _radius;
    public Texture2D? DeathTexture => _bodyTexture;
    public Vector2 DeathTextureSize => TextureSize();
    public float DeathTextureRotation => _bodyAngle;
    /// <summary>
    /// A speed of 1 pixel per second or less reports no direction.
    /// </summary>
    public Vector2 VelocityDirection => _velocity.LengthSquared() > 1f ? _velocity.Normalized() : Vector2.Zero;

    public void Activate(EntityBaseline baseline, uint serverTick)
    {
        // Deactivate runs first, so a pooled view carries nothing over from its previous entity.
        Deactivate();
        EntityId = baseline.EntityId;
        VisualId = baseline.VisualId;
        _definition = VisualCatalog.Creature(baseline.VisualId);
        // A baseline radius of zero or less falls back to the visual definition's collision
        // radius.
        _radius = baseline.Radius > 0f ? baseline.Radius : _definition.CollisionRadius;
        _bodyTexture = VisualCatalog.TryLoadCreatureTexture(baseline.VisualId);
        Position = ToGodot(baseline.Position);
        _velocity = ToGodot(baseline.InitialVelocity);
        _samples.Add(new Sample(
            serverTick,
            _clock.Unwrap(serverTick),
            baseline.Position,
            baseline.InitialVelocity,
            0,
            Facing8Math.FromDirection(baseline.InitialVelocity)));
        Visible = true;
        ProcessMode = ProcessModeEnum.Inherit;
        QueueRedraw();
    }

    public void Deactivate()
    {
        ProcessMode = ProcessModeEnum.Disabled;
        Visible = false;
        _presentationVisible = true;
        _samples.Clear();
        _pendingHits.Clear();
        _pendingExit = null;
        _bodyTexture = null;
        EntityId = 0;
        VisualId = 0;
        _flags = EntityStatusFlags.None;
        HasAudioRank = false;
        AudioActionSequence = 0;
        _action = 0;
        _hasAction = false;
        _actionAge = 0f;
        _velocity = Vector2.Zero;
        _bodyAngle = 0f;
        _hasBodyAngle = false;
        _convergenceOffset = Vector2.Zero;
        _wasExtrapolating = false;
        _captureConvergence = false;
        _exiting = false;
        _exitLife = 0f;
        _fragmented = false;
        _fallbackRaised = false;
        _finishRaised = false;
        _hitFlash = 0f;
        _redrawElapsed = 0f;
        _viewerDistance = 0f;
        Position = Vector2.Zero;
        Scale = Vector2.One;
        Modulate = Colors.White;
    }

    public void PushSnapshot(uint serverTick, EntitySnapshot snapshot)
    {
        var sample = new Sample(
            serverTick,
            _clock.Unwrap(serverTick),
            snapshot.Position,
            snapshot.Velocity,
            snapshot.Action,
            snapshot.Facing);
        // A repeated tick replaces the last sample, a tick that is not newer is dropped, and a
        // newer one is appended.
        if (_samples.Count > 0 && serverTick == _samples[^1].ServerTick)
            _samples[^1] = sample;
        else if (_samples.Count > 0 && !SequenceMath.IsNewer(serverTick, _samples[^1].ServerTick))
            return;
        else
        {
            // A sample that ends an extrapolation converges from the shown position.
            if (_wasExtrapolating) _captureConvergence = true;
            _samples.Add(sample);
        }
        while (_samples.Count > 12) _samples.RemoveAt(0);
        SetRank(snapshot.StatusFlags);
    }

    public void ScheduleExit(EntityExit value) => _pendingExit = value;

    public void CancelExit() => _pendingExit = null;

    /// <summary>Flashes the body when the hit reaches the timeline it was predicted or received on.</summary>
    public void ScheduleCombatEvent(CombatEventMessage message, PresentationTimeline timeline)
    {
        // When full, the oldest pending hit is dropped to make room.
        if (_pendingHits.Count == _pendingHits.Capacity) _pendingHits.RemoveAt(0);
        _pendingHits.Add(new PendingHit(message.ServerTick, timeline));
    }

    /// <summary>The world's fragment effect now shows this body; hide it.</summary>
    public void BeginFragmentDeath()
    {
        _fragmented = true;
        _pendingHits.Clear();
        QueueRedraw();
    }

    public void SetPresentationVisible(bool visible)
    {
        if (_presentationVisible == visible) return;
        _presentationVisible = visible;
        Visible = visible;
        // Hidden views stop processing entirely. On reappearing, the preset interval lets the very
        // next animated frame redraw as well.
        ProcessMode = visible ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
        if (visible)
        {
            _redrawElapsed = 1f / 30f;
            QueueRedraw();
        }
    }

    /// <summary>Distance bounds the redraw cadence only.</summary>
    public void SetViewerDistance(float distance) => _viewerDistance = distance;

    public override void _Process(double delta) => AdvancePresentation(delta);

    public void AdvancePresentation(double delta)
    {
        // A negative frame delta is treated as zero.
        var dt = (float)Math.Max(0d, delta);
        if (_exiting)
        {
            _exitLife -= dt;
            Modulate = new Color(1f, 1f, 1f, Math.Clamp(_exitLife / ExitFadeSeconds, 0f, 1f));
            if (_exitLife <= 0f) Finish(); else RequestAnimatedRedraw(dt);
            return;
        }
        // Once the render clock reaches the exit tick, the body jumps to its final position. A
        // kill asks for the death fallback, and a fragmented body gets zero fade, so Finish runs
        // on the next frame.
        if (_pendingExit is { } exit && _clock.RenderReached(exit.ServerTick))
        {
            _pendingExit = null;
            Position = ToGodot(exit.FinalPosition);
            if (exit.Reason == EntityExitReason.Killed) RequestDeathFallback();
            _exiting = true;
            _exitLife = _fragmented ? 0f : ExitFadeSeconds;
            if (_presentationVisible) QueueRedraw();
            return;
        }
        if (_samples.Count > 0) EvaluateRemote(dt);
        _hitFlash = MathF.Max(0f, _hitFlash - dt / HitFlashSeconds);
        // Loops backwards so RemoveAt does not skip entries. Any reached hit resets the flash to
        // full, which then decays to zero over 0.12 s.
        for (var index = _pendingHits.Count - 1; index >= 0; index--)
        {
            var hit = _pendingHits[index];
            var reached = hit.Timeline == PresentationTimeline.EstimatedLocal
                ? _clock.EstimatedReached(hit.ServerTick)
                : _clock.RenderReached(hit.ServerTick);
            if (!reached) continue;
            _hitFlash = 1f;
            _pendingHits.RemoveAt(index);
        }
        RequestAnimatedRedraw(dt);
    }

    private void EvaluateRemote(float delta)
    {
        var now = _clock.RenderTick;
        // Old samples are dropped while the second one is already at or behind the render tick,
        // always keeping at least two.
        while (_samples.Count >= 3 && _samples[1].TimelineTick <= now)
            _samples.RemoveAt(0);
        NetVector2 position, velocity;
        Sample state, facing;
        var extrapolating = false;
        if (_samples.Count >= 2 && now <= _samples[1].TimelineTick)
        {
            var first = _samples[0];
            var second = _samples[1];
            // The span is at least one tick. For example, samples at 100 and 104 with now at 101
            // give amount 0.25. Facing switches at the halfway point, while action switches only
            // at the later sample.
            var span = Math.Max(1d, second.TimelineTick - first.TimelineTick);
            var amount = (float)Math.Clamp((now - first.TimelineTick) / span, 0d, 1d);
            position = first.Position + (second.Position - first.Position) * amount;
            velocity = first.Velocity + (second.Velocity - first.Velocity) * amount;
            state = amount < 0.999f ? first : second;
            facing = amount < 0.5f ? first : second;
        }
        else
        {
            // With a single sample, or with now past the last one, position moves along the last
            // velocity. It counts as extrapolating only when now is strictly past that sample.
            state = facing = _samples[^1];
            extrapolating = now > state.TimelineTick;
            position = state.Position + state.Velocity * RemoteMotionMath.ExtrapolationSeconds(now - state.TimelineTick);
            velocity = state.Velocity;
        }

        var target = ToGodot(position);
        if (_captureConvergence)
        {
            _captureConvergence = false;
            // The offset is shown position minus target, so the body starts where it was drawn and
            // eases onto the new path.
            _convergenceOffset = Position - target;
            if (_convergenceOffset.Length() > ConvergenceSnapPixels)
                _convergenceOffset = Vector2.Zero;
        }
        // Each frame keeps 10^(-dt/0.09) of the offset. At dt 0.09 a tenth remains, and at about
        // 60 fps roughly 65% remains per frame. Under half a pixel it is zeroed.
        _convergenceOffset = _convergenceOffset.Lerp(
            Vector2.Zero,
            1f - MathF.Exp(-MathF.Log(10f) / ConvergenceSeconds * delta));
        if (_convergenceOffset.LengthSquared() < 0.25f)
            _convergenceOffset = Vector2.Zero;
        Position = target + _convergenceOffset;
        _velocity = ToGodot(velocity);
        _wasExtrapolating = extrapolating;

        // Top-down art faces up; the body turns toward the authoritative facing.
        var direction = Facing8Math.ToDirection(facing.Facing);
        var angle = MathF.Atan2(direction.Y, direction.X) + MathF.PI / 2f;
        // The first evaluation takes the facing angle directly; later ones turn smoothly toward
        // it.
        _bodyAngle = _hasBodyAngle ? RemoteMotionMath.SmoothFacingAngle(_bodyAngle, angle, delta) : angle;
        _hasBodyAngle = true;

        if (_hasAction && state.Action == _action)
        {
            _actionAge += delta;
            return;
        }
        var previous = _action;
        // The first action after activation is not reported as a change, so spawning plays no
        // action sound; later changes bump AudioActionSequence.
        var changed = _hasAction;
        _action = state.Action;
        _hasAction = true;
        _actionAge = 0f;
        if (changed)
        {
            AudioActionSequence++;
            PresentedActionChanged?.Invoke(this, previous, _action);
        }
        if (_action == DeadAction) RequestDeathFallback();
    }

    private void SetRank(EntityStatusFlags flags)
    {
        var boss = (flags & EntityStatusFlags.Boss) != 0;
        // The texture is reloaded only when rank is first learned or the boss flag flips; a boss
        // with no boss art uses the normal texture.
        if (!HasAudioRank || boss != IsBoss)
            _bodyTexture = boss
                ? VisualCatalog.TryLoadBossCreatureTexture(VisualId) ?? VisualCatalog.TryLoadCreatureTexture(VisualId)
                : VisualCatalog.TryLoadCreatureTexture(VisualId);
        _flags = flags;
        HasAudioRank = true;
    }

    private void RequestDeathFallback()
    {
        // The fallback is raised at most once, and never after a fragment death has taken over the
        // body.
        if (_fragmented || _fallbackRaised) return;
        _fallbackRaised = true;
        DeathFallbackRequested?.Invoke(this);
    }

    private void Finish()
    {
        // Finished fires once, and not for a node already queued for deletion.
        if (_finishRaised || IsQueuedForDeletion()) return;
        _finishRaised = true;
        Finished?.Invoke(this);
    }

    private void RequestAnimatedRedraw(float delta)
    {
        if (!_presentationVisible) return;
        _redrawElapsed += delta;
        // Beyond 900 pixels the body redraws at 15 Hz; otherwise at 30 Hz.
        var interval = _viewerDistance > 900f ? 1f / 15f : 1f / 30f;
        if (_redrawElapsed < interval) return;
        _redrawElapsed = 0f;
        QueueRedraw();
    }

    // Elite and boss bodies are larger on the server; the art grows with them.
    private float BodyScale => _radius / MathF.Max(1f, _definition.CollisionRadius);

    private Vector2 TextureSize()
    {
        if (_bodyTexture is null) return Vector2.Zero;
        var size = _bodyTexture.GetSize();
        var diameter = _definition.TextureRadius * 2f * BodyScale;
        // The larger texture side is scaled to TextureRadius×2×BodyScale. For example, a 128×64
        // texture with a 48-pixel diameter is drawn at 48×24.
        return size * (diameter / MathF.Max(1f, MathF.Max(size.X, size.Y)));
    }

    public override void _Draw()
    {
        if (_fragmented) return;
        DrawTelegraph();
        var shadow = new Color(_definition.Shadow, 0.35f);
        DrawCircle(new Vector2(0f, _radius * 0.3f), _radius * 0.85f, shadow);
        if (IsElite || IsBoss)
            DrawArc(Vector2.Zero, _radius + 4f, 0f, Mathf.Tau, 40,
                new Color(_definition.Accent, IsBoss ? 0.9f : 0.65f), IsBoss ? 3f : 2f, true);
        // At full flash the colour is doubled and the body is scaled up 8%; both fall back as
        // _hitFlash decays.
        var flash = 1f + _hitFlash;
        DrawSetTransform(Vector2.Zero, _bodyAngle, Vector2.One * (1f + 0.08f * _hitFlash));
        if (_bodyTexture is not null)
        {
            var size = TextureSize();
            DrawTextureRect(_bodyTexture, new Rect2(-size * 0.5f, size), false, new Color(flash, flash, flash));
        }
        else DrawProceduralBody(flash);
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    // Missing art: the named shape of the creature, drawn facing up.
    private void DrawProceduralBody(float flash)
    {
        var radius = _definition.BaseRadius * BodyScale;
        var body = new Color(_definition.Body.R * flash, _definition.Body.G * flash, _definition.Body.B * flash);
        var accent = _definition.Accent;
        DrawCircle(Vector2.Zero, radius, body);
        // Each shape adds accent features to the base circle, drawn pointing up so the body
        // rotation applies.
        switch (_definition.Shape)
        {
            case CreatureBodyShape.Hunter:
                DrawColoredPolygon([new(0f, -radius * 1.35f), new(radius * 0.55f, -radius * 0.5f), new(-radius * 0.55f, -radius * 0.5f)], accent);
                break;
            case CreatureBodyShape.Brute:
                DrawCircle(new Vector2(-radius * 0.8f, -radius * 0.55f), radius * 0.35f, accent);
                DrawCircle(new Vector2(radius * 0.8f, -radius * 0.55f), radius * 0.35f, accent);
                break;
            case CreatureBodyShape.Spitter:
                DrawLine(Vector2.Zero, new Vector2(0f, -radius * 1.3f), accent, radius * 0.35f);
                break;
            case CreatureBodyShape.Mage:
                DrawColoredPolygon([new(0f, -radius * 0.8f), new(radius * 0.5f, 0f), new(0f, radius * 0.8f), new(-radius * 0.5f, 0f)], accent);
                break;
            case CreatureBodyShape.Shaman:
                for (var index = 0; index < 5; index++)
                    DrawCircle(Vector2.FromAngle(index * Mathf.Tau / 5f) * radius * 0.7f, radius * 0.14f, accent);
                break;
            default:
                for (var index = 0; index < 5; index++)
                {
                    var angle = -MathF.PI / 2f + (index - 2) * 0.35f;
                    DrawLine(Vector2.FromAngle(angle) * radius * 0.8f, Vector2.FromAngle(angle) * radius * 1.25f, accent, 3f);
                }
                break;
        }
        DrawArc(Vector2.Zero, radius, 0f, Mathf.Tau, 32, _definition.Shadow, 1.5f, true);
    }

    private void DrawTelegraph()
    {
        CreatureWindupKind kind;
        switch (_action)
        {
            case WindupAction: kind = CreatureWindupKind.Basic; break;
            case SpecialWindupAction: kind = CreatureWindupKind.Special; break;
            case GrappleWindupAction: kind = CreatureWindupKind.Grapple; break;
            default: return;
        }
        // Progress is the time in the action over its expected wind-up, clamped to 0–1. For
        // example, 0.3 s into a 0.6 s wind-up gives 0.5.
        var progress = Math.Clamp(_actionAge / MathF.Max(0.01f, VisualCatalog.ExpectedWindupSeconds(VisualId, kind)), 0f, 1f);
        // Subtracting π/2 undoes the up-facing art offset, giving the world direction the creature
        // faces.
        var forward = _bodyAngle - MathF.PI / 2f;
        var color = IsElite || IsBoss ? new Color(1f, 0.3f, 0.18f) : new Color(1f, 0.58f, 0.24f);
        if (kind == CreatureWindupKind.Basic)
        {
            DrawCone(forward, CreatureTelegraphCatalog.ConeReach, new Color(color, 0.14f));
            DrawCone(forward, CreatureTelegraphCatalog.ConeReach * progress, new Color(color, 0.32f));
        }
        else if (kind == CreatureWindupKind.Special && _definition.Shape != CreatureBodyShape.Hunter)
        {
            var ring = _radius + CreatureTelegraphCatalog.ChannelRingOffset;
            DrawArc(Vector2.Zero, ring, 0f, Mathf.Tau, 48, new Color(color, 0.22f), 2f, true);
            DrawArc(Vector2.Zero, ring, -MathF.PI / 2f, -MathF.PI / 2f + Mathf.Tau * progress, 48, new Color(color, 0.8f), 3f, true);
        }
        else
        {
            // Hunters dash along a short lane; grapplers pull along a long one.
            var grapple = kind == CreatureWindupKind.Grapple;
            var length = grapple ? CreatureTelegraphCatalog.GrappleLaneLength : CreatureTelegraphCatalog.DashLaneLength;
            var halfWidth = grapple ? CreatureTelegraphCatalog.GrappleLaneHalfWidth : CreatureTelegraphCatalog.DashLaneHalfWidth;
            DrawSetTransform(Vector2.Zero, forward, Vector2.One);
            DrawRect(new Rect2(0f, -halfWidth, length, halfWidth * 2f), new Color(color, 0.14f));
            DrawRect(new Rect2(0f, -halfWidth, length * progress, halfWidth * 2f), new Color(color, 0.36f));
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }

    private void DrawCone(float forward, float reach, Color color)
    {
        // A reach of 1 pixel or less draws nothing, as at the very start of a wind-up.
        if (reach <= 1f) return;
        _conePoints[0] = Vector2.Zero;
        for (var index = 1; index < _conePoints.Length; index++)
        {
            // t runs from 0 to 1 over the 9 arc points, spreading them evenly across the full cone
            // angle.
            var t = (index - 1) / (float)(_conePoints.Length - 2);
            var angle = forward + (t * 2f - 1f) * CreatureTelegraphCatalog.ConeHalfAngleRadians;
            _conePoints[index] = Vector2.FromAngle(angle) * reach;
        }
        DrawColoredPolygon(_conePoints, color);
    }

    private static Vector2 ToGodot(NetVector2 value) => new(value.X, value.Y);

    private readonly record struct Sample(uint ServerTick, double TimelineTick, NetVector2 Position, NetVector2 Velocity, byte Action, Facing8 Facing);

    private readonly record struct PendingHit(uint ServerTick, PresentationTimeline Timeline);
}
