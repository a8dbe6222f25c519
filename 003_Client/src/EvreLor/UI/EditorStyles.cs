/*
 * Static helpers build Godot UI pieces: a label with font size and colour overrides, and two flat
 * style boxes that apply one radius and one border width to every corner and side. Surface has
 * roomy content margins and an optional shadow, while CompactSurface has tight margins and no
 * shadow settings. Each call returns a new object.
 */
using Godot;

namespace EvreLor.UI;

internal static class EditorStyles
{
    public static Label Label(string text, int size, Color color, bool wrap = false)
    {
        // MouseFilter Ignore lets clicks pass through the label to the controls beneath it.
        Label label = new()
        {
            Text = text,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        // Without wrap the text stays on one line; WordSmart breaks it between words.
        if (wrap)
        {
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        }
        return label;
    }

    /// <summary>
    /// The shadow alpha is 0.62 only when shadow is positive, so the default shadow 0 gives zero
    /// size and zero alpha and draws nothing, while shadow 8 draws an 8-pixel dark shadow.
    /// </summary>
    public static StyleBoxFlat Surface(Color background, Color border, int radius = 10, int borderWidth = 1, int shadow = 0) => new()
    {
        BgColor = background,
        BorderColor = border,
        BorderWidthLeft = borderWidth,
        BorderWidthTop = borderWidth,
        BorderWidthRight = borderWidth,
        BorderWidthBottom = borderWidth,
        CornerRadiusTopLeft = radius,
        CornerRadiusTopRight = radius,
        CornerRadiusBottomLeft = radius,
        CornerRadiusBottomRight = radius,
        ContentMarginLeft = 10,
        ContentMarginRight = 10,
        ContentMarginTop = 8,
        ContentMarginBottom = 8,
        CornerDetail = 8,
        ShadowColor = new Color(0.01f, 0.02f, 0.04f, shadow > 0 ? 0.62f : 0),
        ShadowSize = shadow
    };

    public static StyleBoxFlat CompactSurface(Color background, Color border, int radius, int borderWidth = 1) => new()
    {
        BgColor = background,
        BorderColor = border,
        BorderWidthLeft = borderWidth,
        BorderWidthTop = borderWidth,
        BorderWidthRight = borderWidth,
        BorderWidthBottom = borderWidth,
        CornerRadiusTopLeft = radius,
        CornerRadiusTopRight = radius,
        CornerRadiusBottomLeft = radius,
        CornerRadiusBottomRight = radius,
        ContentMarginLeft = 5,
        ContentMarginRight = 5,
        ContentMarginTop = 2,
        ContentMarginBottom = 2
    };
}
