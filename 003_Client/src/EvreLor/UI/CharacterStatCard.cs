/*
 * Shows one named stat as a bordered card. The constructor lays out a title, a large right-aligned
 * value and a small detail line, and SetValue fills or replaces the value and detail text
 * afterwards. On hover, Godot's plain tooltip is replaced by an explanation panel built from the
 * title, explanation and accent stored at construction.
 */
using Godot;

namespace EvreLor.UI;

/// <summary>Stat block showing a value with a detail line and an explanatory tooltip.</summary>
internal sealed partial class CharacterStatCard : PanelContainer
{
    private readonly string _title;
    private readonly Color _accent;
    private readonly string _explanation;
    private readonly Label _value;
    private readonly Label _detail;

    public CharacterStatCard(string title, Color accent, string explanation)
    {
        _title = title;
        _accent = accent;
        _explanation = explanation;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Help;
        // Godot only asks for a tooltip when TooltipText is non-empty, so setting the title here
        // is what lets _MakeCustomTooltip run.
        TooltipText = title;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // A zero minimum width with ExpandFill leaves the width to the parent container, while 64
        // keeps the card's height even before any text is set.
        CustomMinimumSize = new Vector2(0, 64);
        AddThemeStyleboxOverride("panel", RuneInventoryPanel.CreateSurface(
            new Color("111f30"), accent.Darkened(.48f), 9, 1, 0));
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_bottom", 7);
        AddChild(margin);
        var vertical = new VBoxContainer();
        vertical.AddThemeConstantOverride("separation", 1);
        margin.AddChild(vertical);
        var top = new HBoxContainer();
        var name = new Label { Text = title, SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        name.AddThemeFontSizeOverride("font_size", 9);
        name.AddThemeColorOverride("font_color", new Color("8fa7ba"));
        top.AddChild(name);
        _value = new Label { HorizontalAlignment = HorizontalAlignment.Right, MouseFilter = MouseFilterEnum.Ignore };
        _value.AddThemeFontSizeOverride("font_size", 15);
        _value.AddThemeColorOverride("font_color", accent.Lightened(.12f));
        top.AddChild(_value);
        vertical.AddChild(top);
        _detail = new Label { MouseFilter = MouseFilterEnum.Ignore, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        _detail.AddThemeFontSizeOverride("font_size", 8);
        _detail.AddThemeColorOverride("font_color", new Color("71899c"));
        vertical.AddChild(_detail);
    }

    /// <summary>
    /// Both labels stay empty until this is first called; a detail wider than the card is trimmed
    /// with an ellipsis.
    /// </summary>
    public void SetValue(string value, string detail)
    {
        _value.Text = value;
        _detail.Text = detail;
    }

    /// <summary>
    /// forText is ignored, and the header string passed here is the same for every card.
    /// </summary>
    public override Control _MakeCustomTooltip(string forText) =>
        InventoryTooltip.CreateExplanation(_title, "HASAR STATI", _explanation, _accent);
}
