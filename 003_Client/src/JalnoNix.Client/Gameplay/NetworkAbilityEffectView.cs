using System;
using System.Collections.Generic;
using TorlaRia.Shared.Map;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.Gameplay;

public partial class NetworkAbilityEffectView : Node2D
{
    public event Action<NetworkAbilityEffectView>? Finished;
    public event Action<NetworkAbilityEffectView>? Resolved;

    private readonly EntityBaseline _baseline;
    private readonly NetworkRenderClock _clock;
    private readonly List<Sample> _samples = new(8);
    private EntityExit? _pendingExit;

    private readonly record struct Sample(
        uint ServerTick,
        double TimelineTick,
        NetVector2 Position,
        NetVector2 Direction,
        float Extent,
        byte RuneStacks);

    private Vector2 _direction = Vector2.Down;
    private float _extent;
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
    private float _viewerDistance;
    private bool _resolveRaised;
    private uint _hazardResolveTick;

    public readonly record struct BeamMuzzlePose(Vector2 Position, Vector2 Direction);

    public NetworkAbilityEffectView(
        EntityBaseline baseline,
        uint serverTick,
        NetworkRenderClock clock,
        Func<BeamMuzzlePose?>? liveBeamMuzzle = null)
    {
        _baseline = baseline;
        if (baseline.PrimaryRune != RuneProgram.None)
            Material = new CanvasItemMaterial { LightMode = CanvasItemMaterial.LightModeEnum.Unshaded };
        _clock = clock;
        _liveBeamMuzzle = liveBeamMuzzle;
        _bodyTexture = VisualCatalog.TryLoadBodyTexture(
            baseline.Kind == EntityKind.Hazard && baseline.VisualId == 212
                ? (ushort)1005
                : baseline.VisualId);
        _impactTexture = VisualCatalog.TryLoadImpactTexture(baseline.VisualId);
        Position = ToGodot(baseline.Position);
        if (baseline.InitialVelocity.IsFinite && baseline.InitialVelocity.LengthSquared > 0.0001f)
            _direction = ToGodot(baseline.InitialVelocity.Normalized());
        if (baseline.Kind == EntityKind.Hazard)
            ZIndex = baseline.VisualId == 1040 ? 2 : -2;
        var extent = baseline.Kind == EntityKind.Beam ? 440f : 0f;
        var runes = baseline.Kind == EntityKind.Hazard ? (byte)3 : (byte)0;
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
        if (_presentationVisible == visible)
            return;
        _presentationVisible = visible;
        Visible = visible;
        ProcessMode = visible ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
        if (visible)
        {
            _offscreenProcessElapsed = 0;
            _redrawElapsed = 1f / 60f;
            QueueRedraw();
        }
    }

    public override void _Process(double delta) => AdvancePresentation(delta);

    private void EvaluateState()
    {
        if (_samples.Count == 0)
            return;
        var time = _clock.RenderTick;
        while (_samples.Count >= 3 && _samples[1].TimelineTick <= time)
            _samples.RemoveAt(0);
        Sample sample;
        if (_samples.Count >= 2 && time <= _samples[1].TimelineTick)
        {
            var from = _samples[0];
            var to = _samples[1];
            var span = Math.Max(1d, to.TimelineTick - from.TimelineTick);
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
            sample = _samples[^1];
        }
        Position = ToGodot(sample.Position);
        if (sample.Direction.IsFinite && sample.Direction.LengthSquared > 0.0001f)
            _direction = ToGodot(sample.Direction.Normalized());
        _extent = sample.Extent;
        _runeStacks = sample.RuneStacks;
    }

    private static Vector2 ToGodot(NetVector2 value) => new(value.X, value.Y);
}
