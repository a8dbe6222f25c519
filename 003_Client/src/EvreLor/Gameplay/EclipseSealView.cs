/*
 * Draws a fixed pattern of translucent circles and arcs around the node's origin, requested once
 * when the node is ready. Nothing here asks for another redraw. A dark disc shifted left and a
 * half-arc shifted right overlap to form a crescent.
 */
using Godot;

namespace EvreLor.Gameplay;

/// <summary>Static 2D grandeur cues; no 3D scene, runtime light, or transparent photo asset.</summary>
public partial class EclipseSealView : Node2D
{
    public override void _Ready() => QueueRedraw();

    public override void _Draw()
    {
        DrawCircle(Vector2.Zero, 238f, new Color(0.05f, 0.07f, 0.15f, 0.16f));
        DrawArc(Vector2.Zero, 226f, 0f, Mathf.Tau, 96, new Color(0.5f, 0.42f, 0.7f, 0.18f), 3f, true);
        DrawArc(Vector2.Zero, 186f, 0.18f, Mathf.Tau - 0.34f, 84, new Color(0.24f, 0.72f, 0.78f, 0.13f), 2f, true);
        DrawCircle(new Vector2(-24f, 0f), 92f, new Color(0.03f, 0.04f, 0.1f, 0.18f));
        DrawArc(new Vector2(36f, 0f), 92f, -2f, 2f, 42, new Color(0.7f, 0.56f, 0.25f, 0.14f), 4f, true);
    }
}
