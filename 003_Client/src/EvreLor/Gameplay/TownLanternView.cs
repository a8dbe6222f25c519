/*
 * Draws a small lantern as a squashed dark shadow and then either the supplied texture or, when it
 * is null, a vector fallback built from the Rim polygon and layered circles, both tinted by a sine
 * flicker. _Ready adds a warm child light. _Process adds up elapsed time and asks for a redraw
 * only about 15 times a second, so the flicker moves in steps rather than every frame.
 */
using Godot;

namespace EvreLor.Gameplay;

public partial class TownLanternView : Node2D
{
        private const float RedrawInterval = 1f / 15f;
        private readonly Texture2D _texture;
    private readonly float _phase;
    private double _age;
    private float _redrawElapsed;

    public TownLanternView(Texture2D texture, int index)
    {
        _texture = texture;
        // Each index shifts the flicker's sine by 0.91 radians, so neighbouring lanterns do not
        // pulse together; index 2 starts at 1.82.
        _phase = index * 0.91f;
    }

    public override void _Ready()
    {
        AddChild(new LightweightEnvironmentLight2D(new Color("ffd07a"), 112f, 0.28f, 0.04f, _phase)
        {
            Name = "LanternLight"
        });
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

        // The modulo keeps the leftover time so the redraw rate does not drift. A 0.2 s frame
        // still triggers only one redraw.
        _redrawElapsed %= RedrawInterval;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The flicker swings between 0.70 and 0.94, with a period of about 2.6 seconds.
        var flicker = 0.82f + Mathf.Sin((float)_age * 2.4f + _phase) * 0.12f;
        // The shadow is offset down and to the right and flattened to 58% height. The transform is
        // reset afterwards so the lantern itself is not squashed.
        DrawSetTransform(new Vector2(4f, 5f), 0f, new Vector2(1f, 0.58f));
        DrawCircle(Vector2.Zero, 15f, new Color(0.02f, 0.04f, 0.03f, 0.24f));
        DrawSetTransform(Vector2.Zero);

        if (_texture is not null)
        {
            DrawTextureRect(_texture, new Rect2(-14f, -14f, 28f, 28f), false, new Color(1f, 0.91f + flicker * 0.06f, 0.82f, 0.98f));
            return;
        }
        DrawColoredPolygon(Rim, new Color("343b38"));
        DrawCircle(Vector2.Zero, 7.5f, new Color("8a6b45"));
        DrawCircle(Vector2.Zero, 5f, new Color(0.96f, 0.64f, 0.27f, 0.72f * flicker));
		DrawCircle(new Vector2(-1.5f, -1.5f), 2.2f, new Color("ffe896", flicker));
		DrawArc(Vector2.Zero, 8.5f, Mathf.Pi * 1.08f, Mathf.Pi * 1.86f, 12, new Color("b8ae84", 0.34f), 1.2f, true);
    }

    private static readonly Vector2[] Rim = new[]
    {
		new Vector2(0f, -12f),
		new Vector2(9f, -7f),
		new Vector2(11f, 3f),
		new Vector2(6f, 10f),
		new Vector2(-6f, 10f),
		new Vector2(-11f, 3f),
		new Vector2(-9f, -7f)
    };
}
