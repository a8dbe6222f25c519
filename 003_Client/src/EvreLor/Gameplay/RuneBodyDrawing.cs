/*
 * Draws a small accent for a secondary rune, set behind a rune body along a direction and coloured
 * with the rune's visual secondary colour: two dots for frost bolt, pulse ward and vortex nova,
 * and two lines meeting ahead of the centre for every other rune.
 */
using TorlaRia.Shared.Gameplay;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>Godot-side shared rune-body shape drawing.</summary>
internal static class RuneBodyDrawing
{
    public static void SecondaryAccent(
        CanvasItem canvas,
        RuneKind secondary,
        Vector2 center,
        Vector2 direction,
        float size)
    {
        if (secondary == RuneKind.None) return;
        // A direction shorter than 0.1 falls back to Vector2.Right, so the accent always has an
        // axis.
        var axis = direction.LengthSquared() > 0.01f
            ? direction.Normalized()
            : Vector2.Right;
        var side = axis.Orthogonal();
        var definition = RuneDefinition.For(secondary);
        var visual = VisualCatalog.Ability(definition.VisualId);
        var accentColor = visual.SecondaryColor;
        // The tail lies half a size behind the centre; with size 10 it sits 5 pixels back.
        var tail = center - axis * size * 0.5f;
        if (secondary is RuneKind.FrostBolt or RuneKind.PulseWard or RuneKind.VortexNova)
        {
            canvas.DrawCircle(
                tail + side * size * 0.5f,
                2f,
                new Color(accentColor, 0.85f));
            canvas.DrawCircle(
                tail - side * size * 0.45f,
                1.4f,
                new Color(accentColor, 0.7f));
        }
        else
        {
            // Both lines meet 0.4 size ahead of the centre, forming a V that points along the
            // axis.
            canvas.DrawLine(
                tail + side * size * 0.5f,
                center + axis * size * 0.4f,
                new Color(accentColor, 0.75f),
                1.1f,
                antialiased: true);
            canvas.DrawLine(
                center + axis * size * 0.4f,
                tail - side * size * 0.5f,
                new Color(accentColor, 0.75f),
                1.1f,
                antialiased: true);
        }
    }
}
