/*
 * Presents one networked transient effect, such as a projectile, as a Godot node: either predicted
 * locally from a caster position and aim, or built from an authoritative baseline. Each activation
 * first resets pooled state, then sets ability, visual, textures, velocity and lifetime; Bind and
 * AttachBaseline later give a predicted instance its server entity id and authoritative samples.
 * PushSnapshot keeps up to 12 server-tick samples that EvaluateRemote interpolates, or briefly
 * extrapolates, against the shared NetworkRenderClock, while predicted motion integrates velocity
 * and eases toward an estimated server position. A scheduled exit waits for its server tick, then
 * a terminal phase fades the node and raises Finished once. _Draw chooses among bolt, hostile,
 * textured, fallback and impact drawings by ability and visual id.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;
using System;
using System.Collections.Generic;

using Runes = TorlaRia.Shared.Gameplay.RuneKind;

namespace EvreLor.Gameplay;

/// <summary>
/// A transient authoritative-or-predicted combat effect. Predicted activation
/// deliberately does not claim EntityId until AbilityResolved supplies identity.
/// </summary>
public partial class NetworkProjectileView : Node2D
{
    /// <summary>
    /// Raised at most once per activation, guarded by _finishRaised, which ResetForActivation
    /// clears; raised by Finish after the terminal fade or by DismissImmediately.
    /// </summary>
    public event Action<NetworkProjectileView> Finished;

    private readonly NetworkRenderClock _clock;
    /// <summary>
    /// Samples ordered by server tick; PushSnapshot trims the list to 12 by dropping the oldest,
    /// and EvaluateRemote discards consumed ones.
    /// </summary>
    private readonly List<Sample> _samples = new(12);
    /// <summary>
    /// Scratch vertex buffers reused by DrawQuad and DrawTriangle so drawing a polygon allocates no
    /// new array.
    /// </summary>
    private readonly Vector2[] _quadVertices = new Vector2[4];
    private readonly Vector2[] _triangleVertices = new Vector2[3];
    /// <summary>
    /// Selects the estimated-server-tick timeline, the 60 Hz redraw cadence and, before
    /// authoritative samples arrive, velocity integration instead of interpolation.
    /// </summary>
    private bool _locallyPredicted;
    /// <summary>
    /// True once an entity id is known; bound views never self-cancel at _maxLife and wait for a
    /// server exit instead.
    /// </summary>
    private bool _bound;
    /// <summary>
    /// When true and samples exist, EvaluateRemote drives position from the sample buffer.
    /// </summary>
    private bool _authoritativeReady;
    /// <summary>
    /// While true, EvaluateRemote glides from the current position toward the sampled one and
    /// clears this flag once within 2 units.
    /// </summary>
    private bool _smoothAuthoritativeHandoff;
    private bool _terminal;
    /// <summary>
    /// Seconds since activation; compared with _maxLife and also drives the primary bolt's wobble.
    /// </summary>
    private double _life;
    /// <summary>
    /// Seconds left in the terminal fade, counted down from _terminalDuration.
    /// </summary>
    private float _terminalLife;
    private bool _presentationVisible = true;
    private ushort _visualId = PrimaryAbilityConfig.VisualId;
    private ushort _abilityId = AbilityCatalog.PrimaryId;
    private Runes _primaryRune = Runes.None;
    private Runes _secondaryRune = Runes.None;
    private float _radius = PrimaryAbilityConfig.ProjectileRadius;
    /// <summary>
    /// Lifetime in seconds for an unbound view; ResetForActivation restores this same default.
    /// </summary>
    private float _maxLife = 1.2586207f;
    private Vector2 _velocity;
    /// <summary>
    /// Estimated current position of the server's copy; moved by velocity each predicted frame and
    /// used as the correction goal.
    /// </summary>
    private Vector2 _authoritativeTarget;
    private bool _hasAuthoritativeTarget;
    /// <summary>
    /// Held until the relevant clock reaches the exit's server tick.
    /// </summary>
    private EntityExit? _pendingExit;
    /// <summary>
    /// Node that was struck; when still valid at exit time the impact is placed on its edge.
    /// </summary>
    private Node2D _impactTarget;
    private Vector2 _impactTargetOffset;
    private EntityExitReason _terminalReason = EntityExitReason.InterestLeave;
    private Vector2 _impactNormal;
    private float _terminalDuration = 0.1f;
    private Texture2D _bodyTexture;
    private Texture2D _impactTexture;
    private bool _finishRaised;
    private float _redrawElapsed;
    private double _offscreenProcessElapsed;
    /// <summary>
    /// Used only by RequestAnimatedRedraw to choose the redraw cadence of non-predicted views.
    /// </summary>
    private float _viewerDistance;

    /// <summary>
    /// Zero while unbound; Deactivate resets it to zero.
    /// </summary>
    public uint EntityId { get; private set; }
    public uint PredictionSequence { get; set; }
    public bool UsesEstimatedTimeline => _locallyPredicted;

    /// <summary>
    /// A pooled instance starts disabled and hidden; an Activate call enables and shows it through
    /// ResetForActivation.
    /// </summary>
    public NetworkProjectileView(NetworkRenderClock clock)
    {
        _clock = clock;
        ProcessMode = ProcessModeEnum.Disabled;
        Visible = false;
    }

    public NetworkProjectileView(NetVector2 casterPosition, NetVector2 aim, NetworkRenderClock clock, ushort abilityId = AbilityCatalog.PrimaryId, ushort visualId = PrimaryAbilityConfig.VisualId) : this(clock)
        => ActivatePredicted(casterPosition, aim, abilityId, visualId);

    /// <summary>
    /// Starts a client-side guess: the position comes from the caster, the velocity from aim times
    /// the ability speed, and runes are cleared so LoadTextures drops any rune material.
    /// </summary>
    public void ActivatePredicted(NetVector2 casterPosition, NetVector2 aim, ushort abilityId = AbilityCatalog.PrimaryId, ushort visualId = PrimaryAbilityConfig.VisualId)
    {
        ResetForActivation();
        _locallyPredicted = true;
        _abilityId = abilityId;
        _visualId = visualId;
        _primaryRune = Runes.None;
        _secondaryRune = Runes.None;
        LoadTextures();
        // Non-finite or near-zero aim (squared length at most 0.0001) falls back to the unit
        // direction (0, 1).
        var direction = aim.IsFinite && aim.LengthSquared > .0001f ? aim.Normalized() : new NetVector2(0f, 1f);
        Position = new Vector2(casterPosition.X, casterPosition.Y);
        var speed = SpeedFor(abilityId);
        _velocity = new Vector2(direction.X, direction.Y) * speed;
        _radius = RadiusFor(abilityId);
        // Lifetime is range over speed plus half a second; speed is floored at 1 to avoid dividing
        // by zero. Example: range 600 at speed 400 gives 1.5 + 0.5 = 2.0 s.
        _maxLife = RangeFor(abilityId) / MathF.Max(1f, speed) + .5f;
        Modulate = Colors.White;
        QueueRedraw();
    }

    public NetworkProjectileView(
        EntityBaseline baseline,
        uint serverTick,
        NetworkRenderClock clock,
        NetVector2? presentationOrigin = null) : this(clock)
        => ActivateBaseline(baseline, serverTick, presentationOrigin);

    public void ActivateBaseline(
        EntityBaseline baseline,
        uint serverTick,
        NetVector2? presentationOrigin = null)
    {
        // Builds a fully authoritative view from a baseline; the entity id is known at once, so
        // the view is bound and authoritative from the first frame.
        ResetForActivation();
        EntityId = baseline.EntityId;
        _bound = true;
        _authoritativeReady = true;
        _visualId = baseline.VisualId;
        _abilityId = baseline.AbilityId;
        _primaryRune = baseline.PrimaryRune;
        _secondaryRune = baseline.SecondaryRune;
        LoadTextures();
        _radius = baseline.Radius;
        var speed = SpeedFor(_abilityId);
        // Ticks are converted at 60 per second. Example: SpawnTick 100 and EndTick 160 give 60/60
        // + 0.5 = 1.5 s. An EndTick of 0 falls back to range over speed, and the whole result is
        // floored at 0.5 s.
        _maxLife = Math.Max(
            .5f,
            baseline.EndTick == 0
                ? RangeFor(_abilityId) / MathF.Max(1f, speed) + .5f
                : (baseline.EndTick - baseline.SpawnTick) / 60f + .5f);
        // A supplied presentation origin starts the drawing there instead of at the server
        // position.
        Position = presentationOrigin is { } origin
            ? new Vector2(origin.X, origin.Y)
            : new Vector2(baseline.Position.X, baseline.Position.Y);
        _velocity = new Vector2(
            baseline.InitialVelocity.X,
            baseline.InitialVelocity.Y);
        // Starting away from the server position while moving (squared speed above 1) switches to
        // the estimated timeline and to smoothing, so the view glides onto the samples instead of
        // jumping.
        if (presentationOrigin is not null && _velocity.LengthSquared() > 1f)
        {
            _locallyPredicted = true;
            _smoothAuthoritativeHandoff = true;
        }
        // The baseline becomes the first sample, keyed by the unwrapped timeline tick so ordering
        // holds across tick wraparound.
        _samples.Add(new Sample(
            serverTick,
            _clock.Unwrap(serverTick),
            baseline.Position,
            baseline.InitialVelocity));
        QueueRedraw();
    }

    /// <summary>Binds a predicted transient to its server-assigned entity.</summary>
    public void Bind(AbilityResolvedMessage message, double authoritativeNowTimelineTick)
    {
        EntityId = message.CastEntityId;
        _bound = true;
        _abilityId = message.AbilityId;
        _velocity = new Vector2(
            message.Direction.X,
            message.Direction.Y) * SpeedFor(message.AbilityId);
        // The age in ticks is clamped at zero so a clock ahead of the resolve tick never places
        // the target behind the origin. Example: 30 ticks at speed 600 puts the target 600 × 0.5 =
        // 300 units along the direction.
        var age = Math.Max(0, authoritativeNowTimelineTick - _clock.Unwrap(message.ResolvedAtServerTick));
        var estimated = new NetVector2(_velocity.X, _velocity.Y);
        var target = message.Origin + estimated * (float)(age / 60d);
        _authoritativeTarget = new Vector2(target.X, target.Y);
        _hasAuthoritativeTarget = true;
    }

    /// <summary>Replaces an estimated transient at its confirmed animation epoch.</summary>
    public void AttachBaseline(EntityBaseline baseline, uint serverTick, double authoritativeNowTimelineTick)
    {
        EntityId = baseline.EntityId;
        _bound = true;
        _visualId = baseline.VisualId;
        _abilityId = baseline.AbilityId;
        _primaryRune = baseline.PrimaryRune;
        _secondaryRune = baseline.SecondaryRune;
        LoadTextures();
        _radius = baseline.Radius;
        _samples.Clear();
        // A baseline without velocity keeps the current predicted velocity, so interpolation and
        // facing still have a direction.
        var velocity = baseline.InitialVelocity.LengthSquared > .0001f
            ? baseline.InitialVelocity
            : new NetVector2(_velocity.X, _velocity.Y);
        // Adds a spawn-time sample by backtracking along velocity, so the buffer holds two points
        // to interpolate between. Example: serverTick 130 and SpawnTick 100 give an age of 30
        // ticks, so previous = Position - velocity × 0.5.
        if (baseline.SpawnTick != 0
            && SequenceMath.IsNewer(serverTick, baseline.SpawnTick))
        {
            var age = serverTick - baseline.SpawnTick;
            var previous = baseline.Position - velocity * (age / 60f);
            _samples.Add(new Sample(
                baseline.SpawnTick,
                _clock.Unwrap(baseline.SpawnTick),
                previous,
                velocity));
        }
        _samples.Add(new Sample(
            serverTick,
            _clock.Unwrap(serverTick),
            baseline.Position,
            velocity));
        // Set before PushSnapshot so its predicted-target branch is skipped and motion is handed
        // to EvaluateRemote with smoothing.
        _authoritativeReady = true;
        _smoothAuthoritativeHandoff = true;
        // This snapshot has the same tick as the last sample, so PushSnapshot replaces that sample
        // in place; the call mainly refreshes _velocity.
        PushSnapshot(serverTick, new EntitySnapshot(
            baseline.EntityId,
            EntityKind.Projectile,
            baseline.Position,
            velocity,
            0,
            (byte)TransientPhase.Travel,
            Facing8Math.FromDirection(velocity),
            EntityStatusFlags.None,
            0,
            0f), authoritativeNowTimelineTick);
    }

    /// <summary>
    /// A snapshot at the last sample's tick overwrites it, one that is not newer is dropped without
    /// touching velocity, and a newer one is appended. The optional timeline tick overrides the
    /// clock's estimate when projecting the predicted target.
    /// </summary>
    public void PushSnapshot(uint serverTick, EntitySnapshot snapshot, double? authoritativeNowTimelineTick = null)
    {
        if (_samples.Count > 0
            && serverTick == _samples[^1].ServerTick)
            _samples[^1] = new Sample(
                serverTick,
                _clock.Unwrap(serverTick),
                snapshot.Position,
                snapshot.Velocity);
        else if (_samples.Count > 0
            && !SequenceMath.IsNewer(serverTick, _samples[^1].ServerTick))
            return;
        else
            _samples.Add(new Sample(
                serverTick,
                _clock.Unwrap(serverTick),
                snapshot.Position,
                snapshot.Velocity));
        while (_samples.Count > 12) _samples.RemoveAt(0);
        // The latest accepted velocity feeds predicted integration, smoothing and facing until
        // EvaluateRemote overwrites it.
        _velocity = new Vector2(snapshot.Velocity.X, snapshot.Velocity.Y);
        // Only a predicted view not yet on authoritative samples moves its correction target,
        // projected forward by the snapshot's age at 60 ticks per second.
        if (_locallyPredicted && !_authoritativeReady)
        {
            var age = Math.Max(
                0,
                (authoritativeNowTimelineTick
                    ?? _clock.EstimatedServerTick) -
                _clock.Unwrap(serverTick));
            var target = snapshot.Position + snapshot.Velocity * (float)(age / 60d);
            _authoritativeTarget = new Vector2(target.X, target.Y);
            _hasAuthoritativeTarget = true;
        }
    }

    /// <summary>
    /// Nothing changes visibly until AdvancePresentation sees the clock reach the exit tick;
    /// calling again replaces the pending exit.
    /// </summary>
    public void ScheduleExit(EntityExit value, Node2D impactTarget = null)
    {
        _pendingExit = value; _impactTarget = impactTarget;
    }

    public void CancelExit()
    {
        _pendingExit = null; _impactTarget = null;
    }

    /// <summary>
    /// A hidden view is also disabled, so _Process stops entirely. When shown again, _redrawElapsed
    /// is preset to 1/30 s so the next animated redraw is not held back at the 60 Hz or 30 Hz
    /// cadence.
    /// </summary>
    public void SetPresentationVisible(bool visible)
    {
        if (_presentationVisible == visible) return;
        _presentationVisible = visible;
        Visible = visible;
        ProcessMode = visible ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
        if (visible)
        {
            _offscreenProcessElapsed = 0;
            _redrawElapsed = 1f / 30f;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Collision radius padded by a fixed 96 units.
    /// </summary>
    public float PresentationRadius => _radius + 96f;
    public bool PresentationVisible => _presentationVisible;

    /// <summary>Distance bounds byte-identical renderer cadences only.</summary>
    public void SetViewerDistance(float distance) => _viewerDistance = distance;

    /// <summary>
    /// Enters a 0.1 s fade without changing _terminalReason, so _Draw uses whatever reason is
    /// stored; after activation that is InterestLeave, the default branch.
    /// </summary>
    public void Reject()
    {
        _terminal = true; _terminalDuration = _terminalLife = .1f;
    }

    /// <summary>
    /// Skips the fade; Finish still ignores repeat calls and nodes already queued for deletion.
    /// </summary>
    public void DismissImmediately() => Finish();

    public override void _Process(double delta) => AdvancePresentation(delta);

    /// <summary>
    /// Checks run in priority order each frame: terminal fade, due exit, authoritative
    /// interpolation, predicted integration, plain remote sampling; then the unbound lifetime check
    /// and a cadence-limited redraw.
    /// </summary>
    public void AdvancePresentation(double delta)
    {
        _life += delta;
        // Alpha falls linearly with the remaining terminal life; the duration is floored at 0.01 s
        // to avoid dividing by zero.
        if (_terminal)
        {
            _terminalLife -= (float)delta;
            Modulate = new Color(
                Modulate.R, Modulate.G, Modulate.B,
                Math.Max(0, _terminalLife / Math.Max(.01f, _terminalDuration)));
            if (_terminalLife <= 0) Finish(); else RequestAnimatedRedraw((float)delta);
            return;
        }
        // A predicted view compares the exit tick against the estimated server clock and an
        // authoritative one against the render clock, so each exits on the timeline it moves
        // along.
        if (_pendingExit is { } exit && (UsesEstimatedTimeline
            ? _clock.EstimatedReached(exit.ServerTick)
            : _clock.RenderReached(exit.ServerTick)))
        {
            Position = new Vector2(
                exit.FinalPosition.X, exit.FinalPosition.Y);
            _terminalReason = exit.Reason;
            _impactNormal = new Vector2(
                exit.ImpactNormal.X, exit.ImpactNormal.Y);
            // For a hit on a live node, the effect moves to that node's surface: the outward
            // direction is the impact normal, else reversed velocity, else left, and the distance
            // is the target radius (21 when the node is not a NetworkEntityView) plus this radius.
            if (exit.Reason == EntityExitReason.HitEntity
                && GodotObject.IsInstanceValid(_impactTarget))
            {
                var outward = _impactNormal.LengthSquared() > .0001f
                    ? _impactNormal.Normalized()
                    : _velocity.LengthSquared() > .0001f
                        ? -_velocity.Normalized()
                        : Vector2.Left;
                var targetRadius = _impactTarget is NetworkEntityView view
                    ? view.CollisionRadius
                    : 21f;
                GlobalPosition = _impactTarget.GlobalPosition
                    + outward * (targetRadius + _radius);
                _impactTargetOffset = _impactTarget.GlobalPosition
                    - GlobalPosition;
            }
            // Clearing the exit first means the terminal branch handles every later frame; the
            // redraw here bypasses the cadence so the impact shows at once.
            _pendingExit = null;
            _impactTarget = null;
            _terminal = true;
            _terminalDuration = _terminalLife =
                TerminalDurationFor(exit.Reason);
            if (_presentationVisible) QueueRedraw();
            return;
        }
        else if (_authoritativeReady && _samples.Count > 0)
            EvaluateRemote((float)delta, _smoothAuthoritativeHandoff);
        else if (_locallyPredicted)
        {
            // Correction is capped at 12 units, then eased exponentially. At 60 fps, 1 -
            // e^(-14/60) is about 0.21, so each frame moves about 21% of the capped gap, at most
            // about 2.5 units.
            Position += _velocity * (float)delta;
            if (_hasAuthoritativeTarget)
            {
                _authoritativeTarget += _velocity * (float)delta;
                var correction = _authoritativeTarget - Position;
                var budget = 12f;
                if (correction.Length() > budget) correction = correction.Normalized() * budget;
                Position += correction * (1f - MathF.Exp(-14f * (float)delta));
            }
        }
        else if (_samples.Count > 0) EvaluateRemote((float)delta, false);
        // Only unbound views expire on their own, entering a Cancelled fade; bound views wait for
        // the server's exit.
        if (_life > _maxLife && !_bound)
        {
            _terminalReason = EntityExitReason.Cancelled;
            _terminal = true; _terminalDuration = _terminalLife = TerminalDurationFor(_terminalReason);
        }
        RequestAnimatedRedraw((float)delta);
    }

    // Predicted bolts and offscreen effects advance logical time every frame
    // but redraw at their readable animation cadence; visual epochs are
    // time-derived so cadence skips cannot sample previous phases.
    private void RequestAnimatedRedraw(float delta)
    {
        // The interval is 60 Hz when predicted, 15 Hz when the viewer distance exceeds 900,
        // otherwise 30 Hz. Example: at 144 fps and 30 Hz, a redraw is queued about every fifth
        // frame.
        if (!_presentationVisible) return;
        _redrawElapsed += MathF.Max(0f, delta);
        var interval = _locallyPredicted
            ? 1f / 60f
            : _viewerDistance > 900f
                ? 1f / 15f
                : 1f / 30f;
        if (_redrawElapsed < interval) return;
        _redrawElapsed = 0f;
        QueueRedraw();
    }

    private void Finish()
    {
        // Guards against double notification within one activation and against firing for a node
        // already queued for deletion.
        if (_finishRaised || IsQueuedForDeletion()) return;
        _finishRaised = true;
        Finished?.Invoke(this);
    }

    /// <summary>
    /// Returns the node to an inert pooled state. _presentationVisible is set true while the node
    /// is hidden, so a later SetPresentationVisible(true) is a no-op; life, terminal timers,
    /// ability and visual ids are reset by ResetForActivation, not here.
    /// </summary>
    public void Deactivate()
    {
        ProcessMode = ProcessModeEnum.Disabled;
        Visible = false;
        _presentationVisible = true;
        _offscreenProcessElapsed = 0;
        _redrawElapsed = 0f;
        _samples.Clear();
        _pendingExit = null;
        _impactTarget = null;
        _bodyTexture = null;
        _impactTexture = null;
        _locallyPredicted = false;
        _bound = false;
        _authoritativeReady = false;
        _smoothAuthoritativeHandoff = false;
        _terminal = false;
        _hasAuthoritativeTarget = false;
        EntityId = 0;
        PredictionSequence = 0;
        _velocity = Vector2.Zero;
        _authoritativeTarget = Vector2.Zero;
        _impactTargetOffset = Vector2.Zero;
        _impactNormal = Vector2.Zero;
        _viewerDistance = 0f;
        Position = Vector2.Zero;
        Scale = Vector2.One;
        Modulate = Colors.White;
    }

    private void ResetForActivation()
    {
        // Deactivate runs first, then lifetime, terminal and ability fields return to their
        // defaults, and the node is shown and processing again.
        Deactivate(); _life = 0; _terminalLife = 0; _terminalDuration = .1f; _terminalReason = EntityExitReason.InterestLeave; _maxLife = 1.2586207f; _visualId = PrimaryAbilityConfig.VisualId; _abilityId = AbilityCatalog.PrimaryId; _radius = PrimaryAbilityConfig.ProjectileRadius; _finishRaised = false; Visible = true; ProcessMode = ProcessModeEnum.Inherit;
    }

    /// <summary>
    /// Samples are read on the estimated clock while predicted, otherwise on the render clock,
    /// matching the timeline used for exits.
    /// </summary>
    private void EvaluateRemote(float delta, bool smooth)
    {
        var now = _locallyPredicted
            ? _clock.EstimatedServerTick
            : _clock.RenderTick;
        // Drops samples whose successor is already due while keeping at least two, so
        // interpolation always has a pair when possible.
        while (_samples.Count >= 3 && _samples[1].TimelineTick <= now)
            _samples.RemoveAt(0);
        NetVector2 position, velocity;
        // Interpolates linearly. Example: samples at timeline ticks 100 and 104 with now 102 give
        // amount 0.5, halfway in position and velocity. A now before the first sample clamps to
        // it.
        if (_samples.Count >= 2 && now <= _samples[1].TimelineTick)
        {
            var first = _samples[0];
            var second = _samples[1];
            // Span is floored at one tick so equal timeline ticks cannot divide by zero.
            var span = Math.Max(
                1d,
                second.TimelineTick - first.TimelineTick);
            var amount = (float)Math.Clamp(
                (now - first.TimelineTick) / span,
                0d,
                1d);
            position = first.Position
                + (second.Position - first.Position) * amount;
            velocity = first.Velocity
                + (second.Velocity - first.Velocity) * amount;
        }
        else
        {
            // Past the last sample, or with only one, the view extrapolates along that sample's
            // velocity for at most 0.35 s (21 ticks) and then holds.
            var sample = _samples[^1];
            var extrapolation = (float)Math.Clamp(
                (now - sample.TimelineTick) / 60d,
                0d,
                .35);
            position = sample.Position
                + sample.Velocity * extrapolation;
            velocity = sample.Velocity;
        }
        var target = new Vector2(position.X, position.Y);
        // Smoothing advances by the current velocity, then closes the gap by 1 - e^(-24 dt), about
        // 33% per frame at 60 fps, capped at 18 units; within 2 units it snaps and ends the
        // handoff.
        if (smooth)
        {
            Position += _velocity * MathF.Max(0f, delta);
            var blend = target - Position;
            if (blend.LengthSquared() <= 4f)
            {
                Position = target;
                _smoothAuthoritativeHandoff = false;
            }
            else
            {
                var correction = blend * (1f - MathF.Exp(-24f * MathF.Max(0f, delta)));
                if (correction.Length() > 18f) correction = correction.Normalized() * 18f;
                Position += correction;
            }
        }
        else Position = target;
        // Stored after positioning, so the next frame's smoothing advance uses the interpolated
        // velocity.
        _velocity = new Vector2(velocity.X, velocity.Y);
    }

    /// <summary>
    /// TimelineTick is the clock's unwrapped form of ServerTick, used for all time comparisons.
    /// </summary>
    private readonly record struct Sample(uint ServerTick, double TimelineTick, NetVector2 Position, NetVector2 Velocity);

    /// <summary>
    /// Drawing is in node-local space, so the origin is the projectile position; any rotated
    /// transform is reset before returning.
    /// </summary>
    public override void _Draw()
    {
        var visual = VisualCatalog.Ability(_visualId);
        var color = visual.PrimaryColor;
        if (_terminal)
        {
            // The primary ability has its own terminal drawing for every reason. Other abilities
            // draw an impact only for hits, walls and range expiry; any other reason draws nothing
            // while fading.
            if (_abilityId == AbilityCatalog.PrimaryId)
            {
                DrawPrimaryTerminal(color);
                return;
            }
            if (_terminalReason is EntityExitReason.HitEntity or EntityExitReason.HitWall or EntityExitReason.RangeExpired)
            {
                // Progress runs 0 to 1 across the fade, and fade falls quadratically. Example:
                // half the time left gives progress 0.5 and fade 0.25.
                var progress = 1f - Math.Clamp(
                    _terminalLife / MathF.Max(.01f, _terminalDuration),
                    0f,
                    1f);
                var fade = (1f - progress) * (1f - progress);
                var organic = IsSpore;
                // Spore visuals skip the impact texture and get round chips instead of streaks.
                if (_impactTexture is not null && !organic)
                {
                    var impactSize = MathF.Max(30f, _radius * 3.1f)
                        * (.8f + progress * .3f);
                    DrawTextureRect(
                        _impactTexture,
                        new Rect2(
                            -impactSize * .5f,
                            -impactSize * .5f,
                            impactSize,
                            impactSize),
                        false,
                        new Color(1, 1, 1, fade * .8f));
                }
                var reach = MathF.Max(9f, _radius) * (.7f + progress * .85f);
                var normal = _impactNormal.LengthSquared() > .001f
                    ? _impactNormal.Normalized()
                    : _velocity.LengthSquared() > 1f
                        ? -_velocity.Normalized()
                        : Vector2.Left;
                DrawArc(
                    Vector2.Zero,
                    reach,
                    normal.Angle() - 1.7f,
                    normal.Angle() + 1.7f,
                    16,
                    WithAlpha(visual.SecondaryColor, fade * .78f),
                    .8f + fade);
                DrawImpactChips(
                    normal,
                    progress,
                    MathF.Max(13f, _radius * 1.6f),
                    color, visual.SecondaryColor, organic);
            }
            return;
        }
        if (_abilityId == AbilityCatalog.PrimaryId)
        {
            DrawPrimaryBolt(visual);
            var direction = _velocity.LengthSquared() > 1f
                ? _velocity.Normalized()
                : Vector2.Right;
            // The accent sits 28 units ahead along travel, at the same point DrawPrimaryBolt uses
            // as its origin.
            RuneBodyDrawing.SecondaryAccent(
                this, _secondaryRune,
                direction * 28f, direction, 7f);
        }
        else if (!DrawHostileProjectile(visual))
        {
            // The accent is drawn first, so the body texture and trail are layered over it.
            RuneBodyDrawing.SecondaryAccent(this, _secondaryRune, Vector2.Zero, _velocity, 7f);
            if (_bodyTexture is not null)
            {
                var direction = _velocity.LengthSquared() > 1f
                ? _velocity.Normalized()
                : Vector2.Right;
                // InfernoVolley uses a fixed 58 by 42 body; other abilities scale with radius,
                // with a floor of 26 by 18.
                var length = _abilityId == AbilityCatalog.InfernoVolleyId ? 58f : MathF.Max(26f, _radius * 2.4f);
                var width = _abilityId == AbilityCatalog.InfernoVolleyId ? 42f : MathF.Max(18f, _radius * 1.7f);
                // The canvas is rotated to face travel and restored afterwards; the rect is offset
                // by 0.58 of its length, placing slightly more of the texture behind the centre.
                DrawSetTransform(
                    Vector2.Zero,
                    direction.Angle(),
                    Vector2.One);
                DrawTextureRect(
                    _bodyTexture,
                    new Rect2(-length * .58f, -width * .5f, length, width),
                    false,
                    Modulate);
                DrawSetTransform(
                    Vector2.Zero,
                    0f,
                    Vector2.One);
            }
            // These visuals draw a dashed trail of seven segments behind the body instead of the
            // single streak.
            if (_visualId is 1032 or EclipseTempleContentCatalog.PullLaneVisualId)
            {
                var direction = _velocity.LengthSquared() > 1f
                    ? -_velocity.Normalized()
                    : Vector2.Right;
                for (var segment = 0; segment < 7; segment++)
                {
                    var start = direction * (10f + segment * 13f);
                    // Alpha fades per segment. Example: segment 6 gets 0.72 × (1 - 6/8) = 0.18.
                    var alpha = .72f * (1f - segment / 8f);
                    DrawLine(start, start + direction * 7f, new Color(color.R, color.G, color.B, alpha), 2.4f);
                }
                DrawCircle(Vector2.Zero, MathF.Max(6f, _radius), new Color(color.R, color.G, color.B, .28f));
                DrawCircle(Vector2.Zero, MathF.Max(3.4f, _radius * .6f), visual.SecondaryColor);
            }
            else
            {
                if (_velocity.LengthSquared() > 1f)
                    DrawLine(Vector2.Zero, -_velocity.Normalized() * 26f, WithAlpha(color, .25f), 3f);
                // A textured body keeps only the streak; the circles are the fallback when no body
                // texture loaded.
                if (_bodyTexture is not null) return;
                DrawCircle(Vector2.Zero, MathF.Max(4f, _radius), new Color(color.R, color.G, color.B, .2f));
                DrawCircle(Vector2.Zero, MathF.Max(2.5f, _radius * .55f), color);
            }
        }
    }

    private bool IsSpore =>
        _visualId is 101
            or 1003
            or 1007;

    /// <summary>
    /// Returns false for visuals outside its set, so _Draw falls back to generic drawing; otherwise
    /// it draws a shape rotated to travel and returns true.
    /// </summary>
    private bool DrawHostileProjectile(AbilityVisualDefinition visual)
    {
        if (!IsSpore &&
            _visualId is not (115 or 1010 or 1011 or 1020 or EclipseTempleContentCatalog.VeilOrbVisualId))
            return false;
        var direction = _velocity.LengthSquared() > 1f ? _velocity.Normalized() : Vector2.Right;
        var color = visual.PrimaryColor;
        var accent = visual.SecondaryColor;
        // Size scales with radius but never falls below 4.8.
        var size = MathF.Max(4.8f, _radius * .55f);
        DrawSetTransform(Vector2.Zero, direction.Angle(), Vector2.One);
        DrawLine(new Vector2(-size * .7f, 0), new Vector2(-size - 17f, 0), WithAlpha(color, .2f), 3f);
        DrawLine(new Vector2(-size, 0), new Vector2(-size - 10f, 0), WithAlpha(accent, .58f), 1.1f);
        if (IsSpore)
        {
            DrawCircle(new Vector2(0, 1.2f), size + 1.1f, new Color("17332d", .75f));
            DrawCircle(Vector2.Zero, size, color.Darkened(.15f));
            DrawCircle(new Vector2(size * .14f, -size * .23f), size * .61f, color);
            DrawArc(Vector2.Zero, size * .7f, -2.2f, -.35f, 9, WithAlpha(accent, .9f), 1.2f);
            DrawCircle(new Vector2(-size * .35f, size * .2f), size * .19f, color.Darkened(.48f));
            if (_visualId == 1003)
                DrawArc(Vector2.Zero, size + 1.9f, -.65f, .85f, 9, WithAlpha(accent, .7f), 1.2f);
        }
        else if (_visualId == EclipseTempleContentCatalog.VeilOrbVisualId && _bodyTexture is not null)
        {
            var diameter = MathF.Max(27f, _radius * 2.5f);
            DrawTextureRect(_bodyTexture, new Rect2(-diameter * .5f, -diameter * .5f, diameter, diameter), false);
        }
        else
        {
            // Visual 1011 is drawn longer and narrower than the other diamond shapes.
            var length = _visualId == 1011 ? size * 2.4f : size * 1.55f;
            var width = _visualId == 1011 ? size * .6f : size * .88f;
            DrawQuad(new Vector2(-length - 2, 0), new Vector2(0, -width - 1), new Vector2(length + 1, 0), new Vector2(0, width + 1), color.Darkened(.68f));
            DrawQuad(new Vector2(-length, 0), new Vector2(0, -width), new Vector2(length, 0), new Vector2(0, width), color);
            DrawTriangle(new Vector2(-length * .4f, 0), new Vector2(0, -width * .65f), new Vector2(length * .8f, 0), WithAlpha(accent, .9f));
            DrawLine(new Vector2(-length * .35f, 0), new Vector2(length * .65f, 0), accent, 1f);
            if (_visualId == 1020)
                DrawArc(Vector2.Zero, size * 1.25f, .35f, 2.65f, 12, WithAlpha(accent, .7f), 1.2f);
        }
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        return true;
    }

    /// <summary>
    /// The bolt is drawn 28 units ahead of the node along travel; wobble makes texture alpha swing
    /// between 0.84 and 0.96 at 12 radians per second of _life.
    /// </summary>
    private void DrawPrimaryBolt(AbilityVisualDefinition definition)
    {
        var direction = _velocity.LengthSquared() > 1f
            ? _velocity.Normalized()
            : Vector2.Right;
        var age = (float)_life;
        var origin = direction * 28f;
        var wobble = .9f + MathF.Sin(age * 12f) * .06f;
        if (_visualId is 207
            or 213
            or 219
            or 225
            or 228)
        {
            DrawRuneBolt(definition, origin, direction);
            return;
        }
        if (_bodyTexture is not null)
        {
            // The texture is rotated an extra quarter turn of pi (0.7853982 rad) beyond the travel
            // angle.
            DrawSetTransform(origin, direction.Angle() + .7853982f, Vector2.One);
            var tint = _visualId == 204
                ? new Color(.77f, 1f, .9f, wobble * Modulate.A)
                : new Color(1f, 1f, 1f, wobble * Modulate.A);
            DrawTextureRect(_bodyTexture, new Rect2(-17, -17, 34, 34), false, tint);
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            if (_visualId == 204)
            {
                var sparkle = direction.Orthogonal();
                DrawLine(origin - direction * 7f + sparkle * 5f, origin + direction * 2f + sparkle * 2f,
                    WithAlpha(definition.SecondaryColor, .76f), 1.2f);
            }
        }
        else
        {
            DrawCircle(origin, 7f, new Color(definition.PrimaryColor.R, definition.PrimaryColor.G, definition.PrimaryColor.B, .24f));
            DrawCircle(origin + direction * 3f, 4.5f, definition.PrimaryColor);
            DrawCircle(origin + direction * 5f, 2f, definition.SecondaryColor);
        }
    }

    /// <summary>
    /// The canvas is rotated to travel at the bolt origin; 228 draws a round body, and the others
    /// draw a diamond whose length and width depend on the id.
    /// </summary>
    private void DrawRuneBolt(AbilityVisualDefinition visual, Vector2 origin, Vector2 direction)
    {
        var color = visual.PrimaryColor;
        var accent = visual.SecondaryColor;
        DrawSetTransform(
            origin,
            direction.Angle(),
            Vector2.One);
        DrawLine(new Vector2(-7, 0), new Vector2(-23, 0), WithAlpha(color, .22f), 2.4f);
        if (_visualId == 228)
        {
            DrawCircle(Vector2.Zero, 6, color.Darkened(.65f));
            DrawCircle(new Vector2(1, 0), 4.7f, color);
            DrawArc(new Vector2(1, 0), 3.5f, -2.3f, -.5f, 8,
                WithAlpha(accent, .85f), 1f);
            DrawCircle(new Vector2(2, -1.5f), 1.25f, accent);
        }
        else
        {
            var length = _visualId == 207 ? 15f
                : _visualId == 219 ? 12f : 9f;
            var width = _visualId == 207 ? 3.5f
                : _visualId == 219 ? 5f : 6f;
            DrawQuad(new Vector2(-length - 1, 0),
                new Vector2(-2, -width - 1), new Vector2(length + 1, 0),
                new Vector2(-2, width + 1), color.Darkened(.63f));
            DrawQuad(new Vector2(-length, 0), new Vector2(-2, -width),
                new Vector2(length, 0), new Vector2(-2, width), color);
            DrawTriangle(new Vector2(-length * .6f, 0),
                new Vector2(-2, -width * .67f), new Vector2(length * .85f, 0),
                accent);
            DrawLine(new Vector2(-length * .5f, 0),
                new Vector2(length * .75f, 0), WithAlpha(accent, .8f), 1.1f);
            if (_visualId == 219)
                DrawLine(new Vector2(-2, 1), new Vector2(-4, width - 1),
                    WithAlpha(accent, .7f), 1f);
            if (_visualId == 213)
                DrawArc(new Vector2(-1, 0), 4f, 0f, MathF.Tau, 12,
                    color.Darkened(.5f), 1.4f);
            if (_visualId == 225)
                DrawArc(new Vector2(-4, 0), 8f, 1.05f, 2.5f, 9,
                    WithAlpha(accent, .7f), 1.2f);
        }
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>
    /// Three chips spread at -0.76, 0 and +0.76 radians around the normal and fly outward as
    /// progress rises; they stop once fade reaches 0.005, at a progress of about 0.93.
    /// </summary>
    private void DrawImpactChips(
        Vector2 normal,
        float progress,
        float reach,
        Color primary,
        Color secondary,
        bool organic = false)
    {
        var fade = (1f - progress) * (1f - progress);
        if (fade <= .005f) return;
        for (var index = 0; index < 3; index++)
        {
            var offset = normal.Rotated((index - 1) * .76f);
            // Example: progress 0.5, reach 28 and index 0 give 3 + 0.5 × 28 × 0.72 = 13.08 units.
            var distance = 3f + progress * reach * (.72f + index * .14f);
            var start = offset * distance;
            if (organic)
                DrawCircle(
                    start,
                    (2.1f - index * .3f) * (1f - progress * .55f),
                    WithAlpha(primary, fade * .8f));
            else
            {
                DrawLine(start, start + offset * (3f + fade * 3f), WithAlpha(primary, fade), 1.4f);
                DrawLine(start, start + offset * 2f, WithAlpha(secondary, fade), .85f);
            }
        }
    }

    private static Color WithAlpha(Color color, float alpha)
        => new(color.R, color.G, color.B, alpha);

    /// <summary>
    /// Fills the reused vertex buffer in place rather than allocating a new array per draw.
    /// </summary>
    private void DrawQuad(
        Vector2 first,
        Vector2 second,
        Vector2 third,
        Vector2 fourth,
        Color color)
    {
        _quadVertices[0] = first;
        _quadVertices[1] = second;
        _quadVertices[2] = third;
        _quadVertices[3] = fourth;
        DrawColoredPolygon(_quadVertices, color);
    }

    private void DrawTriangle(
        Vector2 first,
        Vector2 second,
        Vector2 third,
        Color color)
    {
        _triangleVertices[0] = first;
        _triangleVertices[1] = second;
        _triangleVertices[2] = third;
        DrawColoredPolygon(_triangleVertices, color);
    }

    /// <summary>
    /// Unlike the quadratic fade used for other abilities, the primary terminal fade is linear.
    /// </summary>
    private void DrawPrimaryTerminal(Color color)
    {
        var duration = MathF.Max(.01f, _terminalDuration);
        var progress = Math.Clamp(
            1f - (_terminalLife / duration),
            0f,
            1f);
        var fade = 1f - progress;
        var direction = _velocity.LengthSquared() > 1f
            ? _velocity.Normalized()
            : Vector2.Right;
        var normal = _impactNormal.LengthSquared() > .001f
            ? _impactNormal.Normalized()
            : -direction;
        var visual = VisualCatalog.Ability(_visualId);
        var whiteCore = WithAlpha(visual.SecondaryColor, fade);
        var faintHalo = new Color(color.R, color.G, color.B, .35f * fade);
        switch (_terminalReason)
        {
            // The arc faces the impact normal across ±1.95 radians and grows in radius from 6 to
            // 25 while thinning.
            case EntityExitReason.HitEntity or EntityExitReason.HitWall:
                var radius = 6f + progress * 19f;
                DrawArc(
                    Vector2.Zero,
                    radius,
                    normal.Angle() - 1.95f,
                    normal.Angle() + 1.95f,
                    20,
                    whiteCore,
                    .75f + 1.5f * fade);
                DrawCircle(Vector2.Zero, 4.5f * fade, whiteCore);
                DrawImpactChips(normal, progress, 28f, color, visual.SecondaryColor,
                    _visualId == 228);
                break;
            // Range expiry draws a bar across the travel direction, with a faint tail back along
            // travel.
            case EntityExitReason.RangeExpired:
                var tangent = new Vector2(-normal.Y, normal.X);
                var center = normal * 3f;
                DrawArc(
                    center,
                    9f + progress * 16f,
                    tangent.Angle() - 1.1f,
                    tangent.Angle() + 1.1f,
                    14,
                    whiteCore,
                    2f * fade);
                DrawLine(center, center + tangent * (16f + progress * 16f), whiteCore, 2.2f * fade);
                DrawLine(center, center - tangent * (16f + progress * 16f), whiteCore, 2.2f * fade);
                DrawLine(Vector2.Zero, -normal * (10f + progress * 13f), faintHalo, 5f * fade);
                DrawImpactChips(normal, progress, 21f, color, visual.SecondaryColor,
                    _visualId == 228);
                break;
            case EntityExitReason.Cancelled:
                DrawCircle(
                    Vector2.Zero,
                    4f + progress * 4f,
                    new Color(faintHalo.R, faintHalo.G, faintHalo.B, fade * .5f));
                break;
            // Covers InterestLeave and other reasons, including the Reject fade, which keeps the
            // default reason.
            default:
                DrawCircle(Vector2.Zero, 7f + progress * 7f, faintHalo);
                break;
        }
    }

    /// <summary>
    /// Only InfernoVolley has its own tuning; every other ability id uses the primary ability's
    /// speed, radius and range.
    /// </summary>
    private static float SpeedFor(ushort abilityId) => abilityId == AbilityCatalog.InfernoVolleyId ? InfernoVolleyAbilityConfig.ProjectileSpeed : PrimaryAbilityConfig.ProjectileSpeed;
    private static float RadiusFor(ushort abilityId) => abilityId == AbilityCatalog.InfernoVolleyId ? InfernoVolleyAbilityConfig.ProjectileRadius : PrimaryAbilityConfig.ProjectileRadius;
    private static float RangeFor(ushort abilityId) => abilityId == AbilityCatalog.InfernoVolleyId ? InfernoVolleyAbilityConfig.ProjectileRange : PrimaryAbilityConfig.ProjectileRange;

    /// <summary>
    /// Terminal fade durations in seconds, by exit reason.
    /// </summary>
    private static float TerminalDurationFor(EntityExitReason reason) => reason switch
    {
        EntityExitReason.HitEntity or EntityExitReason.HitWall => .18f,
        EntityExitReason.RangeExpired => .16f,
        EntityExitReason.Cancelled => .14f,
        _ => .1f,
    };

    /// <summary>
    /// An unshaded material is set only when a primary rune is present, so the rune view ignores 2D
    /// lighting. Textures may come back null, and drawing then falls back to shapes.
    /// </summary>
    private void LoadTextures()
    {
        Material = _primaryRune == Runes.None
            ? null
            : new CanvasItemMaterial
            {
                LightMode = CanvasItemMaterial.LightModeEnum.Unshaded,
            };
        _bodyTexture = VisualCatalog.TryLoadBodyTexture(_visualId);
        _impactTexture = VisualCatalog.TryLoadImpactTexture(
            _visualId);
    }
}

/// <summary>Action byte of a transient's snapshot; a travelling projectile is sent in the attack state (4).</summary>
public enum TransientPhase : byte
{
    Travel = 4,
}
