/*
 * Draws a dim full ring with a warm arc of 0.6π over it, and advances the arc only while visible
 * in the tree.
 */
using Godot;

namespace EvreLor.UI;

/// <summary>Busy indicator of the main menu's waiting page: an arc turning while it is visible.</summary>
public partial class MenuActivity : Control
{
    private float _angle;

    public MenuActivity()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree())
            return;
        // Moves 0.8 turns per second, and Wrap keeps the angle between 0 and Tau.
        _angle = Mathf.Wrap(_angle + (float)delta * Mathf.Tau * 0.8f, 0f, Mathf.Tau);
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 center = Size * 0.5f;
        // Half the shorter side minus a 4 px inset, so a control 12 px or less on its short side
        // draws nothing.
        float radius = Mathf.Min(Size.X, Size.Y) * 0.5f - 4f;
        if (radius <= 2f)
            return;
        DrawArc(center, radius, 0f, Mathf.Tau, 48, new Color(MenuTheme.Line, 0.8f), 3f, true);
        DrawArc(center, radius, _angle, _angle + Mathf.Pi * 0.6f, 24, MenuTheme.Warm, 3f, true);
    }
}
