/*
 * Draws a fixed soft shadow made of two flattened ellipses centred on the node, a wide faint one
 * and a smaller, denser one. The redraw is requested once in _Ready.
 */
using System;
using Godot;

namespace EvreLor.Gameplay;

public partial class GroundShadow2D : Node2D
{
    private const int SegmentCount = 20;

    public override void _Ready()
    {
        // A ZIndex of -10 draws the shadow behind siblings that use the default ZIndex.
        ZIndex = -10;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawColoredPolygon(CreateEllipse(20, 5.5f), new Color(0.005f, 0.010f, 0.020f, 0.10f));
        DrawColoredPolygon(CreateEllipse(13, 3.6f), new Color(0.005f, 0.010f, 0.020f, 0.13f));
    }

    private static Vector2[] CreateEllipse(float radiusX, float radiusY)
    {
        var points = new Vector2[SegmentCount];
        for (int i = 0; i < SegmentCount; i++)
        {
            // Twenty evenly spaced angles give the points of the ellipse.
            float angle = Mathf.Tau * i / SegmentCount;
            points[i] = new Vector2(MathF.Cos(angle) * radiusX,
                MathF.Sin(angle) * radiusY);
        }
        return points;
    }
}
