/*
 * Draws a short-lived impact burst for one combat event at the target's position, as a Godot node
 * that can be reset and activated again. Activate loads the ability's impact texture, places the
 * node and enables processing while keeping it hidden. _Process waits until the network render
 * clock reaches the event's server tick, then shows the node and raises Presented. It then counts
 * down a 0.28-second life, asking for redraws at most about 60 times a second. When the life runs
 * out it resets through Deactivate and raises Finished.
 */
using System;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.Gameplay;

public partial class CombatEffectView : Node2D
{
    private const float RedrawInterval = 1.0f / 60f;

    private CombatEventMessage _message;
    private readonly NetworkRenderClock _clock;
    private bool _started;
    private float _life = 0.28f;
    private Texture2D _impactTexture;
    private PresentationTimeline _timeline;
    private float _redrawElapsed;

    public CombatEffectView(NetworkRenderClock clock)
    {
        _clock = clock;
        // Starts disabled and hidden, so a view that was never activated neither ticks nor draws.
        ProcessMode = ProcessModeEnum.Disabled;
        Visible = false;
    }

    public event Action<CombatEffectView> Finished;
    public event Action<CombatEffectView, CombatEventMessage> Presented;

    public void Activate(
        CombatEventMessage message,
        PresentationTimeline timeline = PresentationTimeline.BufferedRemote)
    {
        _message = message;
        _timeline = timeline;
        _impactTexture = VisualCatalog.TryLoadImpactTexture(
            VisualCatalog.CombatEventAbility(message.AbilityId).VisualId);
        Position = new Vector2(message.TargetPosition.X, message.TargetPosition.Y);
        _life = 0.28f;
        _started = false;
        _redrawElapsed = 0;
        Modulate = Colors.White;
        Scale = Vector2.One;
        // Processing is switched on while the node stays hidden, so _Process can poll the clock
        // before anything is shown.
        Visible = false;
        ProcessMode = ProcessModeEnum.Inherit;
        QueueRedraw();
    }

    public void Deactivate()
    {
        ProcessMode = ProcessModeEnum.Disabled;
        Visible = false;
        _started = false;
        _redrawElapsed = 0;
        _impactTexture = null;
        _message = default;
        _timeline = PresentationTimeline.BufferedRemote;
        _life = 0.28f;
        Position = Vector2.Zero;
        Scale = Vector2.One;
        Modulate = Colors.White;
    }

    public override void _Process(double delta)
    {
        if (!_started)
        {
            // EstimatedLocal checks the estimated tick and any other timeline checks the buffered
            // render tick. Until the check passes the method returns early, so the life countdown
            // starts only at presentation.
            var ready = _timeline == PresentationTimeline.EstimatedLocal
                ? _clock.EstimatedReached(_message.ServerTick)
                : _clock.RenderReached(_message.ServerTick);
            if (!ready) return;
            _started = true;
            Visible = true;
            Presented?.Invoke(this, _message);
            QueueRedraw();
        }

        _life -= (float)delta;
        if (_life <= 0)
        {
            // Deactivate runs before Finished, so handlers receive a view that is already reset
            // and disabled.
            Deactivate();
            Finished?.Invoke(this);
            return;
        }

        _redrawElapsed += (float)delta;
        if (_redrawElapsed >= RedrawInterval)
        {
            // The modulo keeps the leftover time. A delta of 0.02 against an interval of about
            // 0.0167 carries about 0.0033 forward, and a long frame still queues only one redraw.
            _redrawElapsed %= RedrawInterval;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        // t is progress from 0 to 1. With 0.07 s of life left, t is 0.75 and alpha below is
        // 0.0625.
        var t = 1f - Mathf.Clamp(_life / 0.28f, 0f, 1f);
        var ability = VisualCatalog.CombatEventAbility(_message.AbilityId);

        var player = _message.DamageKind == DamageKind.DamageOverTime;
        var color = player ? new Color("ff9b45") : ability.PrimaryColor;
        if (_message.AbilityId == 1002) color = new Color("f2b36b");
        if (_message.Flags.HasFlag(CombatEventFlags.CriticalHit)) color = new Color("fff0a4");
        if (_message.Flags.HasFlag(CombatEventFlags.ComboBonus)) color = new Color("fff9d7");
        var radius = 8 + t * (_message.Flags.HasFlag(CombatEventFlags.CriticalHit)
            ? 25f
            : 18f);
        if (_message.Flags.HasFlag(CombatEventFlags.ComboBonus)) radius *= 1.24f;
        // For other events, Amount raises the intensity from 0.88 to at most 1.23. Amount 36 gives
        // 1.08, and the cap is reached at Amount 63.
        var damageIntensity = player
            ? 0.6f
            : 0.88f + Mathf.Clamp(_message.Amount / 180f, 0f, 0.35f);
        radius *= damageIntensity;
        var alpha = (1 - t) * (1 - t);

        if (_impactTexture != null)
        {
            var size = radius * 2.5f;
            DrawTextureRect(
                _impactTexture,
                new Rect2(-size * .5f, -size * .5f, size, size),
                false,
                new Color(1f, 1f, 1f, alpha * .78f));
        }
        // The inner flash appears only on non-damage-over-time events during the first 22% of
        // life, shrinking from 3 × intensity to zero.
        if (!player && t < .22f)
        {
            DrawCircle(
                Vector2.Zero, 3f * damageIntensity * (1 - t / .22f),
                new Color(
                    ability.SecondaryColor.R,
                    ability.SecondaryColor.G,
                    ability.SecondaryColor.B,
                    .82f * alpha));
        }
        DrawArc(
            Vector2.Zero, radius, 0f, Mathf.Tau, 24,
            new Color(color.R, color.G, color.B, alpha), .85f + 1.3f * alpha * damageIntensity, true);
        // Damage-over-time events end after the ring and never get sparks.
        if (player) return;

        if (_message.Flags.HasFlag(CombatEventFlags.ComboBonus)
            || _message.Flags.HasFlag(CombatEventFlags.CriticalHit))
        {
            // EventId % 17 selects one of 17 fixed angles, so one event's two opposite sparks keep
            // the same direction on every redraw.
            var seed = Vector2.FromAngle(_message.EventId % 17 * .37f);
            for (var side = 0; side < 2; side++)
            {
                var dir = side == 0 ? seed : -seed;
                var start = dir * radius * .72f;
                DrawLine(
                    start,
                    start + dir * (4 + alpha * 5),
                    new Color(color.R, color.G, color.B, alpha * .85f), 1.25f, true);
            }
        }
    }
}
