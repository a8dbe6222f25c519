/*
 * Draws a flickering 2D wall torch and adds a light child to it once the node is ready. Each frame
 * adds to the torch's age, but a redraw is requested only about thirty times per second. Each
 * redraw works out a pulse from the age and a per-instance phase. The pulse scales the outer glow
 * and the flame tips, while the age and phase move two embers.
 */
using Godot;

namespace EvreLor.Gameplay;

/// <summary>Animated wall torch with a local, additive light footprint.</summary>
public partial class DungeonTorchView : Node2D
{
    private const float RedrawInterval = 1f / 30f;
    private readonly float _phase;
    private double _age;
    private float _redrawElapsed;
    private static readonly Vector2[] Bracket = { new(-10, -7), new(10, -7), new(8, 9), new(-8, 9) };
    private readonly Vector2[] _flame =
    {
        new(-6, 5), new(-4, -4), new(0, -13), new(3, -5), new(6, 4), new(0, 8)
    };
    private readonly Vector2[] _core =
    {
        new(-3, 4), new(0, -7), new(3, 4), new(0, 6)
    };

    /// <summary>
    /// For a non-negative index this offsets each torch's flicker so neighbours move out of step;
    /// index 3 gives 2.49 radians, which the light also receives.
    /// </summary>
    public DungeonTorchView(int index) { _phase = index * 0.83f; }

    public override void _Ready()
    {
        AddChild(new LightweightEnvironmentLight2D(
            new Color("ff8748"), 130f, 0.44f, 0.13f, _phase)
        {
            Name = "TorchLight",
            Position = new Vector2(0, -3)
        });
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _age += delta;
        _redrawElapsed += (float)delta;
        if (_redrawElapsed < RedrawInterval) return;
        // Modulo keeps the leftover time instead of zeroing it, so uneven frame times don't slow
        // the overall redraw rate.
        _redrawElapsed %= RedrawInterval;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The sine term keeps the pulse between 0.74 and 0.98.
        var pulse = 0.86f + Mathf.Sin((float)_age * 4.0f + _phase) * 0.12f;
        DrawCircle(Vector2.Zero, 32f * pulse, new Color(1f, 0.34f, 0.08f, 0.035f));
        DrawCircle(Vector2.Zero, 14f, new Color(0.04f, 0.06f, 0.08f, 0.40f));
        DrawColoredPolygon(Bracket, new Color("303a43"));
        DrawRect(new Rect2(-6, -4, 12, 9), new Color("704c34"));
        // Only the tip vertex changes, so the same array is reused on every draw; at pulse 0.74
        // the tip sits at y -9.62.
        _flame[2] = new Vector2(0, -13 * pulse);
        DrawColoredPolygon(_flame, new Color("ed6a32"));
        _core[1] = new Vector2(0, -7 * pulse);
        DrawColoredPolygon(_core, new Color("ffd16d"));
        DrawLine(new Vector2(-8, 8), new Vector2(8, 8), new Color(0.08f, 0.10f, 0.12f, 0.55f), 2.0f, true);
        // Two drifting embers give life without adding many permanent nodes.
        for (var ember = 0; ember < 2; ember++)
        {
            // With non-negative age and phase, t wraps within [0,1) and the second ember runs 0.47
            // of a cycle behind. Each ember rises 19 units and fades out as t nears 1.
            var t = ((float)_age * 0.44f + ember * 0.47f + _phase) % 1f;
            var p = new Vector2(Mathf.Sin(t * 7f + _phase) * 4f, -10f - t * 19f);
            DrawLine(p, p + new Vector2(0.6f, 2), new Color(1f, 0.67f, 0.3f, (1f - t) * 0.64f), 1f, true);
        }
    }
}
