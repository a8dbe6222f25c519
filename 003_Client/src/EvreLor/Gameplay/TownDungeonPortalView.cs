/*
 * Draws an animated portal marker with Godot's 2D drawing calls and gives it a colored light child
 * that matches its kind. _Process accumulates elapsed time and queues a redraw at most about 30
 * times per second. _Draw turns that time into rotating arcs and a pulse. A Target portal with a
 * texture draws that texture through DrawTargetPortal. Every other case draws procedural rings,
 * finished with orbiting dots for Evolving or a turning needle otherwise.
 */
using Godot;

namespace EvreLor.Gameplay;

public partial class TownDungeonPortalView : Node2D
{
    private const float RedrawInterval = 1.0f / 30.0f;
    public const float InteractionRadius = 150f;
    private readonly TownDungeonPortalKind _kind;
    private readonly Texture2D? _texture;
    /// <summary>
    /// Seconds accumulated in _Process; every animation angle and pulse in the drawing methods is
    /// derived from this.
    /// </summary>
    private double _age;
    private float _redrawElapsed;

    public TownDungeonPortalView(TownDungeonPortalKind kind, Texture2D? texture = null)
    {
        _kind = kind;
        _texture = texture;
    }

    public override void _Ready()
    {
        Color lightColor = _kind == TownDungeonPortalKind.Evolving ? new Color("65dfe4") : new Color("b36a45");
        float sizePixels = _kind == TownDungeonPortalKind.Evolving ? 158f : 146f;
        float energy = _kind == TownDungeonPortalKind.Evolving ? 0.24f : 0.14f;
        // The last argument multiplies the enum's underlying numeric value by 1.7, so each kind
        // passes a different value.
        AddChild(new LightweightEnvironmentLight2D(
            lightColor,
            sizePixels,
            energy,
            0.014f,
            (float)_kind * 1.7f)
        {
            Name = "PortalLight"
        });
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _age += delta;
        _redrawElapsed += (float)delta;
        if (_redrawElapsed < RedrawInterval)
            return;
        // The modulo keeps only the leftover part of an interval. For example, 0.05 s elapsed
        // against about 0.0333 s leaves about 0.0167 s. A long frame therefore triggers one
        // redraw, not several queued ones.
        _redrawElapsed %= RedrawInterval;
        QueueRedraw();
    }

    public override void _Draw()
    {
        float time = (float)_age;
        // A Target without a texture falls through to the procedural rings and then to the needle
        // branch.
        if (_kind == TownDungeonPortalKind.Target && _texture != null)
        {
            DrawTargetPortal(time);
            return;
        }
        Color primary = _kind == TownDungeonPortalKind.Evolving ? new Color("67dce0") : new Color("ef795d");
        Color secondary = _kind == TownDungeonPortalKind.Evolving ? new Color("9cf2d2") : new Color("f2bd58");
        // This swings between 0.965 and 1.035, so the radius-30 arc below varies between about
        // 28.95 and 31.05.
        float pulse = 1f + Mathf.Sin(time * 2.1f) * 0.035f;
        DrawCircle(Vector2.Zero, 40f, new Color(0.02f, 0.04f, 0.05f, 0.38f));
        for (int index = 0; index < 8; index++)
        {
            float start = index * Mathf.Tau / 8f + 0.05f;
            DrawArc(Vector2.Zero, 37f, start, start + Mathf.Pi * 0.25f - 0.1f, 5, new Color(0.35f, 0.42f, 0.42f, 0.72f), 5f, true);
        }
        DrawCircle(Vector2.Zero, 34f, new Color(0.025f, 0.055f, 0.075f, 0.74f));
        DrawArc(Vector2.Zero, 30f * pulse, time * 0.22f, time * 0.22f + Mathf.Tau * 0.72f, 30, new Color(primary, 0.72f), 2f, true);
        DrawArc(Vector2.Zero, 23f, -time * 0.28f, -time * 0.28f + Mathf.Tau * 0.54f, 24, new Color(secondary, 0.58f), 1.35f, true);
        DrawCircle(Vector2.Zero, 9f + Mathf.Sin(time * 2.7f) * 1.2f, new Color(primary, 0.18f));
        if (_kind == TownDungeonPortalKind.Evolving)
        {
            for (int index = 0; index < 3; index++)
            {
                float angle = time * 0.18f + index * Mathf.Tau / 3f;
                DrawCircle(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 28f, 2.3f, secondary);
            }
            return;
        }
        // Reached by every kind except Evolving, including a Target that has no texture.
        Vector2 directionAxis = new(Mathf.Cos(time * 0.12f), Mathf.Sin(time * 0.12f));
        DrawLine(-directionAxis * 15f, directionAxis * 15f, new Color(secondary, 0.7f), 1.5f, true);
        DrawCircle(directionAxis * 15f, 2.2f, secondary);
    }

    private void DrawTargetPortal(float time)
    {
        float pulse = 0.985f + Mathf.Sin(time * 1.45f) * 0.015f;
        DrawCircle(Vector2.Zero, 52f, new Color(0.025f, 0.03f, 0.028f, 0.14f));
        // The rectangle offset is half its size times pulse, which keeps the texture centered on
        // the node while it scales between 0.97 and 1.0.
        DrawTextureRect(_texture!, new Rect2(-53f * pulse, -53f * pulse, 106f * pulse, 106f * pulse), false, new Color(0.84f, 0.82f, 0.78f, 0.88f));
        float rotation = time * 0.085f;
        DrawArc(Vector2.Zero, 35f, rotation, rotation + Mathf.Pi * 0.62f, 18, new Color(0.68f, 0.31f, 0.14f, 0.42f), 1.25f, true);
        DrawArc(Vector2.Zero, 27f, -rotation * 1.25f + Mathf.Pi, -rotation * 1.25f + Mathf.Pi + Mathf.Tau * 0.23f, 14, new Color(0.75f, 0.43f, 0.2f, 0.32f), 1.05f, true);
    }
}
