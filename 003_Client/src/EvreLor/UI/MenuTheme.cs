/*
 * A shared colour palette plus factories that each build a new, fully styled control for the
 * caller to add to its own tree. Styling is applied as per-control theme overrides built from
 * EditorStyles.Surface and EditorStyles.Label. Every button goes through MakeButton, which derives
 * the hover, pressed, focus and disabled looks from one background, border and font colour, so the
 * variants differ only in those three colours and their sizes.
 */
using Godot;

namespace EvreLor.UI;

/// <summary>Colours and control factories shared by the main menu, the game menu and the PvP overlay.</summary>
internal static class MenuTheme
{
    public static readonly Color Warm = new("f0c477");
    public static readonly Color Danger = new("ff6f7d");
    public static readonly Color Line = new("34465e");
    public static readonly Color TextPrimary = new("eef3f8");
    public static readonly Color TextSecondary = new("a9bccd");
    public static readonly Color TextMuted = new("71869a");

    /// <summary>
    /// Used only by the factories below; callers get them indirectly through Secondary, Ghost,
    /// Field and StyleSlider.
    /// </summary>
    private static readonly Color Panel = new("182032");
    private static readonly Color Ink = new("141821");

    /// <summary>
    /// MouseFilter Stop makes the rectangle swallow clicks so controls behind it cannot be hit.
    /// FullRect only covers the parent's area once the control is added to a parent.
    /// </summary>
    public static Control Backdrop()
    {
        ColorRect backdrop = new()
        {
            Color = new Color("070b12"),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return backdrop;
    }

    /// <summary>
    /// A pass-through that forwards all five arguments to EditorStyles.Surface unchanged.
    /// </summary>
    public static StyleBoxFlat Surface_(Color background, Color border, int radius, int borderWidth, int shadow) =>
        EditorStyles.Surface(background, border, radius, borderWidth, shadow);

    public static Label Heading(string text, int size) => EditorStyles.Label(text, size, TextPrimary);

    /// <summary>
    /// A null color falls back to TextMuted.
    /// </summary>
    public static Label Hint(string text, Color? color = null) => EditorStyles.Label(text, 13, color ?? TextMuted, true);

    public static Label Caption(string text) => EditorStyles.Label(text, 11, TextSecondary);

    /// <summary>
    /// The border switches from Line to Warm when the field has focus. The caller's MaxLength and
    /// initial text are applied as given.
    /// </summary>
    public static LineEdit Field(string placeholder, int maxLength, string text)
    {
        LineEdit field = new()
        {
            PlaceholderText = placeholder,
            MaxLength = maxLength,
            Text = text,
            CustomMinimumSize = new Vector2(0, 42)
        };
        field.AddThemeStyleboxOverride("normal", EditorStyles.Surface(Ink, Line, 6, 1));
        field.AddThemeStyleboxOverride("focus", EditorStyles.Surface(Ink, Warm, 6, 1));
        field.AddThemeColorOverride("font_color", TextPrimary);
        field.AddThemeColorOverride("font_placeholder_color", TextMuted);
        field.AddThemeColorOverride("caret_color", Warm);
        field.AddThemeFontSizeOverride("font_size", 15);
        return field;
    }

    /// <summary>
    /// Background and border are both Warm with Ink text, so this is the filled, most prominent
    /// variant, 46 px tall.
    /// </summary>
    public static Button Primary(string text) => MakeButton(text, Warm, Warm, Ink, 46, 15);

    /// <summary>
    /// A panel-coloured fill whose border and text both take the accent, or TextPrimary when none
    /// is given.
    /// </summary>
    public static Button Secondary(string text, Color? accent = null)
    {
        Color color = accent ?? TextPrimary;
        return MakeButton(text, Panel, color, color, 44, 14);
    }

    /// <summary>
    /// Fill and border have zero alpha, and the disabled state multiplies that zero, so only the
    /// text and the Warm focus ring ever show.
    /// </summary>
    public static Button Ghost(string text, Color? accent = null) =>
        MakeButton(text, new Color(Panel, 0f), new Color(Line, 0f), accent ?? TextSecondary, 34, 12);

    /// <summary>
    /// Stacks the button above a Hint line with a 4 px gap.
    /// </summary>
    public static Control Choice(Button button, string description)
    {
        VBoxContainer choice = new();
        choice.AddThemeConstantOverride("separation", 4);
        choice.AddChild(button);
        choice.AddChild(Hint(description));
        return choice;
    }

    /// <summary>
    /// A 1 px high line whose width comes from the containing layout.
    /// </summary>
    public static Control Divider() => new ColorRect
    {
        Color = Line,
        CustomMinimumSize = new Vector2(0, 1),
        MouseFilter = Control.MouseFilterEnum.Ignore
    };

    /// <summary>
    /// The track and the filled part get the same 3 px top and bottom margins so they line up. The
    /// highlight box reuses the filled box, so hovering does not change the fill.
    /// </summary>
    public static void StyleSlider(HSlider slider)
    {
        slider.CustomMinimumSize = new Vector2(0, 22);
        StyleBoxFlat track = EditorStyles.Surface(Ink, Line, 3, 1);
        track.ContentMarginTop = 3;
        track.ContentMarginBottom = 3;
        slider.AddThemeStyleboxOverride("slider", track);
        StyleBoxFlat filled = EditorStyles.Surface(Warm, Warm, 3, 0);
        filled.ContentMarginTop = 3;
        filled.ContentMarginBottom = 3;
        slider.AddThemeStyleboxOverride("grabber_area", filled);
        slider.AddThemeStyleboxOverride("grabber_area_highlight", filled);
    }

    /// <summary>
    /// For example, Primary gets a hover state with Warm lightened 12% for the fill and 20% for the
    /// border, and a pressed fill darkened 15%. All states use a corner radius of 7.
    /// </summary>
    private static Button MakeButton(string text, Color background, Color border, Color font, int height, int fontSize)
    {
        Button button = new()
        {
            Text = text,
            CustomMinimumSize = new Vector2(0, height),
            FocusMode = Control.FocusModeEnum.All
        };
        button.AddThemeStyleboxOverride("normal", EditorStyles.Surface(background, border, 7, 1));
        button.AddThemeStyleboxOverride("hover", EditorStyles.Surface(background.Lightened(0.12f), border.Lightened(0.2f), 7, 1));
        button.AddThemeStyleboxOverride("pressed", EditorStyles.Surface(background.Darkened(0.15f), border, 7, 1));
        // Focus draws a transparent fill with a 2 px Warm border, for every variant.
        button.AddThemeStyleboxOverride("focus", EditorStyles.Surface(new Color(0, 0, 0, 0), Warm, 7, 2));
        // Disabled keeps the colours but scales fill alpha by 0.45 and border alpha by 0.35; the
        // text drops to alpha 0.4.
        button.AddThemeStyleboxOverride("disabled", EditorStyles.Surface(new Color(background, background.A * 0.45f), new Color(border, border.A * 0.35f), 7, 1));
        button.AddThemeColorOverride("font_color", font);
        button.AddThemeColorOverride("font_hover_color", font.Lightened(0.15f));
        button.AddThemeColorOverride("font_pressed_color", font);
        button.AddThemeColorOverride("font_focus_color", font);
        button.AddThemeColorOverride("font_disabled_color", new Color(font, 0.4f));
        button.AddThemeFontSizeOverride("font_size", fontSize);
        return button;
    }
}
