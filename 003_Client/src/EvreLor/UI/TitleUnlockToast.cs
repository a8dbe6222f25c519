/*
 * Shows a one-line title announcement near the top centre of the screen for five seconds, fading
 * it out over the last second, then hides itself. _Ready builds and styles the label, and
 * ShowTitle does nothing until that has run. _Process counts the shared _remaining timer down, and
 * Clear ends it at once.
 */
using Godot;

namespace EvreLor.UI;
/// <summary>A centered, short-lived announcement for a newly unlocked title.</summary>
public partial class TitleUnlockToast : CanvasLayer
{
    private Label? _label;
    /// <summary>Remaining visible time in seconds.</summary>
    private float _remaining;
    public override void _Ready()
    {
        Layer = 17;
        _label = new Label { AnchorLeft = 0.5f, AnchorRight = 0.5f, OffsetLeft = -280, OffsetRight = 280, OffsetTop = 170, OffsetBottom = 210, HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        var font = GD.Load<Font>("res://Assets/Fonts/Cinzel/Cinzel.ttf"); if (font != null) _label.AddThemeFontOverride("font", font);
        _label.AddThemeFontSizeOverride("font_size", 22);
        _label.AddThemeColorOverride("font_color", new Color("f4dfac"));
        _label.AddThemeColorOverride("font_outline_color", new Color("11172b"));
        _label.AddThemeConstantOverride("outline_size", 4);
        AddChild(_label); Visible = false;
    }
    /// <summary>
    /// Each call resets the timer to 5 seconds, so a new title replaces the current one and gets
    /// the full time.
    /// </summary>
    public void ShowTitle(string title) { if (_label == null) return; _label.Text = $"{title} · Unvan kazanıldı"; _remaining = 5f; Visible = true; }
    public void Clear() { _remaining = 0; Visible = false; }
    public override void _Process(double delta)
    {
        if (_remaining <= 0) return;
        // Alpha follows the remaining seconds clamped to 0–1: it stays 1 until the last second,
        // then, for example, 0.4 s left gives alpha 0.4.
        _remaining -= (float)delta; if (_label != null) _label.Modulate = new Color(1, 1, 1, Math.Clamp(_remaining, 0, 1));
        // Hides only once, when the countdown crosses zero; after that the early return skips all
        // work until the next ShowTitle.
        if (_remaining <= 0) Visible = false;
    }
}
