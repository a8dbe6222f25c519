/*
 * Draws an animated campfire: a pulsing glow, a tilted shadow, the fire texture or a drawn
 * fallback, three sparks and two smoke puffs. Ready adds a warm light child. Time accumulates
 * every frame, but redraws are limited to about 30 per second. A phase taken from the index
 * offsets all motion, so neighbouring fires drift out of step.
 */
using Godot;

namespace EvreLor.Gameplay;

public partial class DungeonCampfireView : Node2D
{
    private const float RedrawInterval = 1f / 30f;
    private readonly Texture2D _texture;
    private readonly float _phase;
    private double _age;
    private float _redrawElapsed;

    public DungeonCampfireView(Texture2D texture, int index)
    {
        _texture = texture;
        _phase = index * 1.19f;
    }

    public override void _Ready()
    {
        AddChild(new LightweightEnvironmentLight2D(new Color("ff8042"), 172f, 0.53f, 0.12f, _phase) { Name = "WarmLight", Position = new Vector2(0, -4) });
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _age += delta;
        _redrawElapsed += (float)delta;
        if (_redrawElapsed < RedrawInterval)
        {
            return;
        }

        // Keeping the remainder holds the rate near 30 Hz, and a long frame still queues only one
        // redraw.
        _redrawElapsed %= RedrawInterval;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Pulse swings between 0.75 and 0.97.
        float pulse = 0.86f + Mathf.Sin((float)_age * 6.5f + _phase) * 0.11f;
        DrawCircle(Vector2.Zero, 40f * pulse, new Color(1f, 0.28f, 0.05f, 0.032f));
        // The offset, rotated and squashed transform turns the dark circle into an elliptical
        // shadow. The reset below keeps later draws untransformed.
        DrawSetTransform(new Vector2(5, 6), 0.1f, new Vector2(1.15f, 0.8f));
        DrawCircle(Vector2.Zero, 32f, new Color(0.015f, 0.025f, 0.025f, 0.12f));
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        if (_texture is not null)
        {
            DrawTextureRect(_texture, new Rect2(-39, -39, 78, 78), false, new Color(0.93f, 0.94f + pulse * 0.04f, 1f, 0.96f));
        }
        else
        {
            DrawLine(new Vector2(-14, 8), new Vector2(14, -5), new Color("4d3228"), 7f, true);
            DrawLine(new Vector2(-13, -5), new Vector2(14, 8), new Color("5f3b2c"), 7f, true);
            DrawCircle(new Vector2(0, -5), 10f * pulse, new Color("d95c32"));
            DrawCircle(new Vector2(1, -8), 5.5f * pulse, new Color("ffc15d"));
        }

        for (int i = 0; i < 3; i++)
        {
            // Each spark cycles t from 0 to 1, rising 27 px and fading out, at its own speed.
            float t = ((float)_age * (0.45f + i * 0.10f) + i * 0.43f + _phase) % 1f;
            Vector2 point = new Vector2(Mathf.Sin(t * 7f + i) * (6f + t * 4f), -14f - t * 27f);
            DrawLine(point + new Vector2(-0.7f, 2.5f), point, new Color(1f, 0.48f, 0.18f, (1f - t) * 0.42f), 1f, true);
            DrawCircle(point, 1.3f * (1f - t), new Color(1f, 0.77f, 0.4f, 1f - t));
        }

        for (int i = 0; i < 2; i++)
        {
            float t = ((float)_age * 0.19f + i * 0.5f + _phase) % 1f;
            Vector2 point = new Vector2(5f + Mathf.Sin(t * 4f + _phase) * 10f, -16f - t * 42f);
            // Alpha follows sin(t*pi), so each puff fades in, peaks at 0.035 mid-rise and vanishes
            // at the top.
            DrawCircle(point, 6f + t * 8f, new Color(0.39f, 0.43f, 0.42f, Mathf.Sin(t * Mathf.Pi) * 0.035f));
        }
    }
}
