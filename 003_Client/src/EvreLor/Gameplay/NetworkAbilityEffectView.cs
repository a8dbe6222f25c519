/*
 * Renders one server-replicated ability effect (a beam, or a round ground or area effect) as a
 * Godot 2D node. The baseline seeds the first sample, and PushSnapshot adds later ones in tick
 * order. Each frame, AdvancePresentation either interpolates those samples at the render clock's
 * tick or, once a scheduled exit's tick is reached, starts a short fade. When the fade ends, the
 * node raises Finished and frees itself. _Draw chooses a beam, fade, wind-up or steady look from
 * the shared state, and redraws are throttled by viewer distance.
 */
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.Gameplay;

public partial class NetworkAbilityEffectView : Node2D
{
    public event Action<NetworkAbilityEffectView>? Finished;
    /// <summary>
    /// Raised at most once, and only for ground areas, by PresentAudioResolution; the shown code
    /// never calls it, so the owner has to.
    /// </summary>
    public event Action<NetworkAbilityEffectView>? Resolved;

    private readonly EntityBaseline _baseline;
    private readonly NetworkRenderClock _clock;
    /// <summary>
    /// Kept in ascending server-tick order and capped at 8 entries; EvaluateState also drops stale
    /// entries from the front.
    /// </summary>
    private readonly List<Sample> _samples = new(8);
    /// <summary>
    /// Held until the render clock reaches its tick; a later ScheduleExit replaces it and
    /// CancelExit clears it.
    /// </summary>
    private EntityExit? _pendingExit;

    /// <summary>
    /// TimelineTick is the server tick unwrapped onto the render clock's continuous axis, so
    /// interpolation works in doubles; Direction carries the network velocity and is only
    /// normalized when applied.
    /// </summary>
    private readonly record struct Sample(
        uint ServerTick,
        double TimelineTick,
        NetVector2 Position,
        NetVector2 Direction,
        float Extent,
        byte RuneStacks);

    /// <summary>
    /// Kept until a finite, non-negligible velocity or muzzle direction replaces it.
    /// </summary>
    private Vector2 _direction = Vector2.Down;
    private float _extent;
    /// <summary>
    /// Grows in every phase, including the fade, and drives pulse, orbit and rune animation.
    /// </summary>
    private float _age;
    private float _terminalLife;
    private bool _terminal;
    private EntityExitReason _terminalReason;
    private readonly Texture2D? _bodyTexture;
    private readonly Texture2D? _impactTexture;
    private readonly Func<BeamMuzzlePose?>? _liveBeamMuzzle;
    private byte _runeStacks;
    private bool _presentationVisible = true;
    private float _redrawElapsed;
    private double _offscreenProcessElapsed;
    /// <summary>
    /// Beyond 900 units, animated redraws drop from 30 to 15 per second.
    /// </summary>
    private float _viewerDistance;
    private bool _resolveRaised;
    /// <summary>
    /// Zero means no wind-up snapshot has been seen yet.
    /// </summary>
    private uint _hazardResolveTick;
    /// <summary>
    /// Server tick at which the baseline arrived; it is compared with the resolve tick to spot late
    /// baselines.
    /// </summary>
    private readonly uint _baselineTick;

    public readonly record struct BeamMuzzlePose(Vector2 Position, Vector2 Direction, float Fade = 1f);

    public NetworkAbilityEffectView(
        EntityBaseline baseline,
        uint serverTick,
        NetworkRenderClock clock,
        Func<BeamMuzzlePose?>? liveBeamMuzzle = null)
    {
        _baseline = baseline;
        _baselineTick = serverTick;
        // Rune effects use an unshaded material, so 2D lights don't tint them.
        if (baseline.PrimaryRune != RuneKind.None)
            Material = new CanvasItemMaterial { LightMode = CanvasItemMaterial.LightModeEnum.Unshaded };
        _clock = clock;
        _liveBeamMuzzle = liveBeamMuzzle;
        // For one ground-area visual id, the body texture is loaded from a different id; the
        // impact texture always uses the baseline id.
        _bodyTexture = VisualCatalog.TryLoadBodyTexture(
            baseline.Kind == EntityKind.GroundArea && baseline.VisualId == 212
                ? (ushort)1005
                : baseline.VisualId);
        _impactTexture = VisualCatalog.TryLoadImpactTexture(baseline.VisualId);
        Position = ToGodot(baseline.Position);
        // The squared-length threshold of 0.0001 ignores speeds below 0.01, whose normalized
        // direction would be unreliable.
        if (baseline.InitialVelocity.IsFinite && baseline.InitialVelocity.LengthSquared > 0.0001f)
            _direction = ToGodot(baseline.InitialVelocity.Normalized());
        if (baseline.Kind == EntityKind.GroundArea)
            ZIndex = baseline.VisualId == 1040 ? 2 : -2;
        // Beams start at the full configured range and ground areas with 3 rune stacks; these seed
        // the first sample so EvaluateState has state before any snapshot arrives.
        var extent = baseline.Kind == EntityKind.Beam ? ArcaneBeamAbilityConfig.Range : 0f;
        var runes = baseline.Kind == EntityKind.GroundArea ? (byte)3 : (byte)0;
        _runeStacks = runes;
        _extent = extent;
        _samples.Add(new Sample(serverTick, clock.Unwrap(serverTick), baseline.Position, baseline.InitialVelocity, extent, runes));
        QueueRedraw();
    }

    public void ScheduleExit(EntityExit value) => _pendingExit = value;

    public void CancelExit() => _pendingExit = null;

    public bool PresentationVisible => _presentationVisible;

    public void SetViewerDistance(float distance) => _viewerDistance = distance;

    public void SetPresentationVisible(bool visible)
    {
        // Skipping unchanged calls avoids resetting the redraw timer every frame.
        if (_presentationVisible == visible)
            return;
        _presentationVisible = visible;
        Visible = visible;
        // While hidden, _Process stops, so age, interpolation and exit handling pause until the
        // node is shown again.
        ProcessMode = visible ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
        if (visible)
        {
            _offscreenProcessElapsed = 0;
            // Pre-filling the accumulator lets the next throttle interval end sooner after the
            // node reappears.
            _redrawElapsed = 1f / 60f;
            QueueRedraw();
        }
    }

    public override void _Process(double delta) => AdvancePresentation(delta);

    private const byte WindupAction = 3;
    private const float TerminalSeconds = 0.22f;
    private const int SnapshotIntervalTicks = 3;
    private bool _finishRaised;

    public uint EntityId => _baseline.EntityId;
    public EntityKind Kind => _baseline.Kind;
    public uint OwnerEntityId => _baseline.OwnerEntityId;
    public ushort VisualId => _baseline.VisualId;
    /// <summary>
    /// Adds a 96-unit margin to the larger of extent and radius; for example, extent 0 and radius
    /// 40 give 136.
    /// </summary>
    public float PresentationRadius => MathF.Max(_extent, _baseline.Radius) + 96f;
    /// <summary>A remote beam's loop plays while the beam is shown.</summary>
    public bool AudioBeamActive => _baseline.Kind == EntityKind.Beam && !_terminal;

    public void PushSnapshot(uint serverTick, EntitySnapshot snapshot)
    {
        // A non-positive extent keeps the current one, and rune stacks are always carried forward
        // from the current state.
        var sample = new Sample(serverTick, _clock.Unwrap(serverTick), snapshot.Position, snapshot.Velocity,
            snapshot.Extent > 0f ? snapshot.Extent : _extent, _runeStacks);
        // A repeated tick overwrites the newest sample; any tick that SequenceMath.IsNewer does
        // not rank after the newest is dropped.
        if (_samples.Count > 0 && serverTick == _samples[^1].ServerTick)
            _samples[^1] = sample;
        else if (_samples.Count > 0 && !SequenceMath.IsNewer(serverTick, _samples[^1].ServerTick))
            return;
        else
            _samples.Add(sample);
        while (_samples.Count > 8) _samples.RemoveAt(0);
        // A ground effect in its wind-up resolves (lands, pulses) at its status end tick.
        if (snapshot.Action == WindupAction && snapshot.StatusEndTick != 0)
            _hazardResolveTick = snapshot.StatusEndTick;
    }

    /// <summary>
    /// Raises <see cref="Resolved"/> once, when the render clock reaches the resolve tick of a
    /// ground effect this client saw before it resolved; a late baseline never replays it.
    /// </summary>
    public void PresentAudioResolution()
    {
        if (_resolveRaised || _baseline.Kind != EntityKind.GroundArea) return;
        // With no wind-up seen, the spawn tick counts as the resolve moment.
        var resolveTick = _hazardResolveTick != 0 ? _hazardResolveTick : _baseline.SpawnTick;
        // A baseline that arrives more than one snapshot interval after the resolve is a resync.
        if (!_clock.RenderReached(resolveTick) || unchecked((int)(_baselineTick - resolveTick)) > SnapshotIntervalTicks)
            return;
        // For example, a baseline at tick 110 with resolve tick 105 gives 5 > 3 and is skipped,
        // while a baseline arriving before the resolve gives a negative difference and passes.
        _resolveRaised = true;
        Resolved?.Invoke(this);
    }

    public void AdvancePresentation(double delta)
    {
        // Negative deltas are treated as zero, so age and the fade never run backwards.
        var dt = (float)Math.Max(0d, delta);
        _age += dt;
        if (_terminal)
        {
            _terminalLife -= dt;
            // The fade counts down 0.22 s, then Finish frees the node.
            if (_terminalLife <= 0f) Finish(); else RequestAnimatedRedraw(dt);
            return;
        }
        if (_pendingExit is { } exit && _clock.RenderReached(exit.ServerTick))
        {
            _pendingExit = null;
            // The exit snaps to its final position and ends interpolation; later snapshots no
            // longer move the node.
            Position = ToGodot(exit.FinalPosition);
            _terminal = true;
            _terminalReason = exit.Reason;
            _terminalLife = TerminalSeconds;
            // The first fade frame bypasses the redraw throttle.
            if (_presentationVisible) QueueRedraw();
            return;
        }
        EvaluateState();
        // The local player's beam leaves from the live muzzle, not the delayed server origin.
        if (_liveBeamMuzzle?.Invoke() is { } muzzle)
        {
            Position = muzzle.Position;
            _direction = muzzle.Direction;
        }
        RequestAnimatedRedraw(dt);
    }

    private void RequestAnimatedRedraw(float delta)
    {
        if (!_presentationVisible) return;
        _redrawElapsed += delta;
        // For example, at 60 fps a nearby effect redraws every second frame; the leftover time is
        // discarded rather than carried over.
        var interval = _viewerDistance > 900f ? 1f / 15f : 1f / 30f;
        if (_redrawElapsed < interval) return;
        _redrawElapsed = 0f;
        QueueRedraw();
    }

    private void Finish()
    {
        // Guards against raising Finished twice or freeing an already queued node.
        if (_finishRaised || IsQueuedForDeletion()) return;
        _finishRaised = true;
        Finished?.Invoke(this);
        QueueFree();
    }

    public override void _Draw()
    {
        var visual = VisualCatalog.Ability(_baseline.VisualId);
        // The fade factor is 1 while live; during the fade it is remaining life / 0.22, so 0.11 s
        // left gives 0.5.
        var fade = _terminal ? Math.Clamp(_terminalLife / TerminalSeconds, 0f, 1f) : 1f;
        if (_baseline.Kind == EntityKind.Beam)
        {
            DrawBeam(visual, fade);
            return;
        }
        var radius = _extent > 0f ? _extent : _baseline.Radius;
        if (_terminal)
        {
            // The ring grows to 1.25× the radius while its width thins from 3.5 to 0.5.
            var progress = 1f - fade;
            DrawArc(Vector2.Zero, radius * (1f + progress * 0.25f), 0f, Mathf.Tau, 48,
                AbilityPresentationDrawing.Ink(visual.PrimaryColor, fade * 0.7f), 3f * fade + 0.5f, true);
            if (_terminalReason == EntityExitReason.Detonated)
                AbilityPresentationDrawing.BurstFragments(this, visual, radius, progress, 7);
            return;
        }
        if (_hazardResolveTick != 0 && !_clock.RenderReached(_hazardResolveTick))
        {
            // Wind-up: the marked ground fills toward the moment it resolves.
            var start = _clock.Unwrap(_baseline.SpawnTick);
            // The span is at least 1 tick to avoid dividing by zero; for example, spawn 100,
            // resolve 130 and render 115 give windup 0.5, a half-size inner disc and the rune at
            // -0.5 radius.
            var span = Math.Max(1d, _clock.Unwrap(_hazardResolveTick) - start);
            var windup = (float)Math.Clamp((_clock.RenderTick - start) / span, 0d, 1d);
            DrawCircle(Vector2.Zero, radius, AbilityPresentationDrawing.Ink(visual.PrimaryColor, 0.1f));
            DrawCircle(Vector2.Zero, radius * windup, AbilityPresentationDrawing.Ink(visual.PrimaryColor, 0.22f));
            DrawArc(Vector2.Zero, radius, 0f, Mathf.Tau, 48, AbilityPresentationDrawing.Ink(visual.SecondaryColor, 0.75f), 2f, true);
            AbilityPresentationDrawing.MeteorRune(this, visual, new Vector2(0f, -radius * (1f - windup)), radius * 0.4f, windup);
            return;
        }
        // Oscillates between 0 and 1 at 6 radians per second.
        var pulse = 0.5f + 0.5f * MathF.Sin(_age * 6f);
        if (_bodyTexture is not null)
            DrawTextureRect(_bodyTexture, new Rect2(-radius, -radius, radius * 2f, radius * 2f), false,
                new Color(1f, 1f, 1f, 0.85f));
        else
            DrawCircle(Vector2.Zero, radius, AbilityPresentationDrawing.Ink(visual.PrimaryColor, 0.16f + 0.06f * pulse));
        DrawArc(Vector2.Zero, radius, 0f, Mathf.Tau, 48, AbilityPresentationDrawing.Ink(visual.SecondaryColor, 0.7f), 2f, true);
        // The rune fades in over the first third of a second and gets its entry flag for the first
        // 0.35 s.
        AbilityPresentationDrawing.NovaRune(this, visual, radius, Math.Min(1f, _age * 3f), 1f, _age < 0.35f);
        // Marks orbit evenly spaced; with zero stacks the loop never runs, so the division is
        // never evaluated.
        for (var index = 0; index < _runeStacks; index++)
        {
            var mark = Vector2.FromAngle(_age * 0.8f + index * Mathf.Tau / _runeStacks) * radius;
            DrawCircle(mark, 3f, AbilityPresentationDrawing.Ink(visual.SecondaryColor, 0.6f + 0.3f * pulse));
        }
    }

    private void DrawBeam(AbilityVisualDefinition visual, float fade)
    {
        var length = _extent;
        // Beams of length 1 or less are not drawn.
        if (length <= 1f) return;
        var end = _direction * length;
        // The impact image appears at the beam tip only during the fade.
        if (_impactTexture is not null && _terminal)
            DrawTextureRect(_impactTexture, new Rect2(end - Vector2.One * 18f, Vector2.One * 36f), false,
                new Color(1f, 1f, 1f, fade));
        if (_bodyTexture is not null)
        {
            // Rotates the body texture along the beam, then restores the identity transform so the
            // later draws use local axes.
            DrawSetTransform(Vector2.Zero, _direction.Angle(), Vector2.One);
            DrawTextureRect(_bodyTexture, new Rect2(0f, -9f, length, 18f), true, new Color(1f, 1f, 1f, fade));
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
        DrawLine(Vector2.Zero, end, AbilityPresentationDrawing.Ink(visual.PrimaryColor, 0.3f * fade), 9f, true);
        DrawLine(Vector2.Zero, end, AbilityPresentationDrawing.Ink(visual.SecondaryColor, 0.9f * fade), 2.5f, true);
        DrawCircle(end, 5f, AbilityPresentationDrawing.Ink(visual.SecondaryColor, fade));
        // Rune intensity scales with stacks, so 3 stacks gives 1.
        AbilityPresentationDrawing.BeamRune(this, visual, _direction, length, _age, fade, _runeStacks / 3f);
    }

    private void EvaluateState()
    {
        if (_samples.Count == 0)
            return;
        var time = _clock.RenderTick;
        // Drops the oldest sample while the next one is already due, which leaves samples[0] and
        // samples[1] bracketing the render time; at least two samples always remain.
        while (_samples.Count >= 3 && _samples[1].TimelineTick <= time)
            _samples.RemoveAt(0);
        Sample sample;
        if (_samples.Count >= 2 && time <= _samples[1].TimelineTick)
        {
            var from = _samples[0];
            var to = _samples[1];
            var span = Math.Max(1d, to.TimelineTick - from.TimelineTick);
            // For example, samples at timeline 100 at (0,0) and at 103 at (30,0), sampled at 101,
            // give t = 1/3 and (10,0); a time before samples[0] clamps to 0.
            var t = (float)Math.Clamp((time - from.TimelineTick) / span, 0d, 1d);
            sample = @from with
            {
                Position = from.Position + (to.Position - from.Position) * t,
                Direction = from.Direction + (to.Direction - from.Direction) * t,
                Extent = from.Extent + (to.Extent - from.Extent) * t,
            };
        }
        else
        {
            // Past the newest sample, the latest state is held rather than extrapolated.
            sample = _samples[^1];
        }
        Position = ToGodot(sample.Position);
        if (sample.Direction.IsFinite && sample.Direction.LengthSquared > 0.0001f)
            _direction = ToGodot(sample.Direction.Normalized());
        _extent = sample.Extent;
        // Rune stacks come from the earlier sample, because `with` copies them unchanged.
        _runeStacks = sample.RuneStacks;
    }

    private static Vector2 ToGodot(NetVector2 value) => new(value.X, value.Y);
}
