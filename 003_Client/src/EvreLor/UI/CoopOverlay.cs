using System;
using System.Collections.Generic;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.UI;

/// <summary>
/// Co-op markers drawn over the world: party pings, downed allies (clamped to
/// the screen edge when off screen) and the progress and outcome of a revive.
/// World positions are mapped to the screen through the viewport's canvas transform.
/// </summary>
public partial class CoopOverlay : CanvasLayer
{
    // Server revive hold (DungeonSimulation.ReviveHoldTicks) at 60 ticks per second.
    private const float ReviveHoldTicks = 120f;
    /// <summary>
    /// Frame time is converted to ticks so the revive bar advances locally between server messages.
    /// </summary>
    private const float TicksPerSecond = 60f;
    private const float PingSeconds = 3f;
    private const float ResultSeconds = 2.5f;
    /// <summary>
    /// When full, the oldest ping (index 0) is dropped for the new one.
    /// </summary>
    private const int MaxPings = 8;

    /// <summary>
    /// A null position means the ally cannot be placed, and no marker is drawn.
    /// </summary>
    private readonly Func<long, Vector2?> _playerPosition;
    private readonly Func<long, bool> _isDowned;
    private readonly List<(long PeerId, string Name)> _allies = new(4);
    private readonly List<(Vector2 World, float Age)> _pings = new(MaxPings);
    private Surface? _surface;
    private bool _reviving;
    private float _reviveTicks;
    private string _result = string.Empty;
    private float _resultRemaining;

    public CoopOverlay(Func<long, Vector2?> playerPosition, Func<long, bool> isDowned)
    {
        _playerPosition = playerPosition;
        _isDowned = isDowned;
    }

    public override void _Ready()
    {
        Layer = 9;
        _surface = new Surface(this) { MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(_surface);
    }

    public override void _Process(double delta)
    {
        if (_surface == null)
            return;
        float seconds = (float)delta;
        // The loop runs backwards so RemoveAt does not skip the next ping. A ping is removed once
        // its age reaches PingSeconds.
        for (int i = _pings.Count - 1; i >= 0; i--)
        {
            (Vector2 world, float age) = _pings[i];
            if (age + seconds >= PingSeconds)
                _pings.RemoveAt(i);
            else
                _pings[i] = (world, age + seconds);
        }
        // Local progress is capped at the full hold. Server results overwrite it.
        if (_reviving)
            _reviveTicks = Math.Min(ReviveHoldTicks, _reviveTicks + seconds * TicksPerSecond);
        // This value may go slightly negative. Drawing only checks > 0.
        if (_resultRemaining > 0)
            _resultRemaining -= seconds;

        // The surface is resized every frame to follow the visible viewport.
        _surface.Position = Vector2.Zero;
        _surface.Size = GetViewport().GetVisibleRect().Size;
        _surface.QueueRedraw();
    }

    /// <summary>
    /// The local player is left out, so only others get downed markers.
    /// </summary>
    public void ApplyParty(PartyStateMessage state, long localPeerId)
    {
        _allies.Clear();
        foreach (PartyMemberState member in state.Members)
        {
            if (member.PeerId != localPeerId)
                _allies.Add((member.PeerId, member.DisplayName));
        }
    }

    public void ShowPing(PartyPingMessage ping)
    {
        if (_pings.Count == MaxPings)
            _pings.RemoveAt(0);
        _pings.Add((new Vector2(ping.Position.X, ping.Position.Y), 0f));
    }

    public void ShowCoopResult(CoopActionResultMessage result)
    {
        // An accepted action resyncs progress from the server. Only BeginRevive keeps the bar
        // running.
        if (result.Result == CoopActionResultCode.Accepted)
        {
            _reviving = result.Kind == CoopActionKind.BeginRevive;
            _reviveTicks = result.ProgressTicks;
            return;
        }
        _reviving = false;
        // Codes not listed fall through to the "no ally found" text.
        _result = result.Result switch
        {
            CoopActionResultCode.Completed => "Takım arkadaşın ayağa kalktı!",
            CoopActionResultCode.OutOfRange => "Kaldırmak için arkadaşına daha yakın ol.",
            CoopActionResultCode.Interrupted => "Kaldırma yarıda kesildi.",
            CoopActionResultCode.PhaseLocked => "Şu anda kimse kaldırılamaz.",
            _ => "Kaldırılacak arkadaş bulunamadı."
        };
        _resultRemaining = ResultSeconds;
    }

    /// <summary>
    /// _result keeps its text but stays hidden, because _resultRemaining is zero.
    /// </summary>
    public void Clear()
    {
        _allies.Clear();
        _pings.Clear();
        _reviving = false;
        _reviveTicks = 0;
        _resultRemaining = 0;
        _surface?.QueueRedraw();
    }

    private void Draw(Surface surface)
    {
        Font font = ThemeDB.FallbackFont;
        Transform2D toScreen = GetViewport().GetCanvasTransform();
        // Off-screen markers are clamped 28 px inside the screen edge so their text stays visible.
        Rect2 screen = new Rect2(Vector2.Zero, surface.Size).Grow(-28f);
        float pulse = 0.65f + 0.35f * Mathf.Sin(Time.GetTicksMsec() / 160f);

        foreach ((Vector2 world, float age) in _pings)
        {
            Vector2 position = toScreen * world;
            // Over 3 s a ping fades from alpha 1 to 0 while its ring grows from 14 to 68 px (14 +
            // 3 * 18).
            float alpha = 1f - age / PingSeconds;
            surface.DrawArc(position, 14f + age * 18f, 0f, Mathf.Tau, 32, new Color(0.96f, 0.83f, 0.45f, alpha), 2.5f, true);
            surface.DrawCircle(position, 5f, new Color(0.96f, 0.83f, 0.45f, alpha));
        }

        foreach ((long peerId, string name) in _allies)
        {
            if (!_isDowned(peerId) || _playerPosition(peerId) is not Vector2 world)
                continue;
            Vector2 position = toScreen * world;
            Color color = new(1f, 0.36f, 0.32f, pulse);
            if (screen.HasPoint(position))
            {
                Vector2 marker = position + new Vector2(0f, -58f);
                surface.DrawCircle(marker, 11f, color);
                surface.DrawString(font, marker + new Vector2(-4f, 6f), "+", HorizontalAlignment.Left, -1f, 16, Colors.White);
                surface.DrawString(font, marker + new Vector2(-90f, -18f), $"{name} · YERDE — F basılı tut", HorizontalAlignment.Center, 180f, 11, color);
            }
            else
            {
                // The direction points from the clamped edge toward the ally, so the triangle tip
                // faces outward.
                Vector2 edge = position.Clamp(screen.Position, screen.End);
                Vector2 direction = (position - edge).Normalized();
                Vector2 side = new(-direction.Y, direction.X);
                surface.DrawColoredPolygon([edge + direction * 12f, edge - direction * 6f + side * 9f, edge - direction * 6f - side * 9f], color);
                surface.DrawString(font, edge - direction * 22f + new Vector2(-60f, 4f), name, HorizontalAlignment.Center, 120f, 11, color);
            }
        }

        Vector2 bottom = new(surface.Size.X * 0.5f, surface.Size.Y - 150f);
        if (_reviving)
        {
            Rect2 bar = new(bottom - new Vector2(110f, 0f), new Vector2(220f, 10f));
            surface.DrawString(font, bar.Position + new Vector2(0f, -8f), "KALDIRILIYOR", HorizontalAlignment.Center, bar.Size.X, 12, new Color("f1e3bd"));
            surface.DrawRect(bar, new Color(0.05f, 0.09f, 0.13f, 0.9f));
            // The bar fills in proportion to the hold: 60 of 120 ticks gives 110 of 220 px.
            surface.DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * _reviveTicks / ReviveHoldTicks, bar.Size.Y)), new Color("82dfb7"));
        }
        else if (_resultRemaining > 0)
        {
            // The result text fades out during its last 0.5 s.
            surface.DrawString(font, bottom - new Vector2(180f, 0f), _result, HorizontalAlignment.Center, 360f, 14,
                new Color(0.95f, 0.9f, 0.76f, Math.Clamp(_resultRemaining / 0.5f, 0f, 1f)));
        }
    }

    private sealed partial class Surface : Control
    {
        private readonly CoopOverlay _owner;

        public Surface(CoopOverlay owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// A CanvasLayer is not a CanvasItem and cannot draw itself, so this child Control forwards
        /// its _Draw to the overlay.
        /// </summary>
        public override void _Draw()
        {
            _owner.Draw(this);
        }
    }
}
