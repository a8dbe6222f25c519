/*
 * A debug overlay that starts hidden and flips visibility on each toggle_net_debug press. While
 * shown, it replaces its label text with the injected delegate's result every quarter second. The
 * delegate is never called while hidden.
 */
using System;
using Godot;

namespace EvreLor.UI;

/// <summary>Network/performance readout, toggled with the toggle_net_debug action (F3).</summary>
public partial class DebugHud : CanvasLayer
{
    private const double RefreshSeconds = 0.25;
    private readonly Func<string> _text;
    private Label? _label;
    private double _elapsed;

    public DebugHud(Func<string> text)
    {
        _text = text;
    }

    public override void _Ready()
    {
        Layer = 50;
        Visible = false;
        _label = new Label
        {
            Position = new Vector2(12, 12),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _label.AddThemeFontSizeOverride("font_size", 12);
        _label.AddThemeColorOverride("font_color", new Color("d8f3e4"));
        _label.AddThemeColorOverride("font_outline_color", new Color("05080c"));
        _label.AddThemeConstantOverride("outline_size", 4);
        AddChild(_label);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!@event.IsActionPressed("toggle_net_debug"))
            return;
        Visible = !Visible;
        // Primes the timer so the first _Process after showing refreshes at once, instead of
        // waiting up to 0.25 s.
        _elapsed = RefreshSeconds;
    }

    public override void _Process(double delta)
    {
        if (!Visible || _label == null)
            return;
        _elapsed += delta;
        if (_elapsed < RefreshSeconds)
            return;
        _elapsed = 0;
        _label.Text = _text();
    }
}
