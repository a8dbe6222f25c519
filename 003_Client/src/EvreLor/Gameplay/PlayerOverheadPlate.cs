/*
 * Draws a player's name, a health bar and an optional animated title above a character in a Godot
 * 2D scene. Callers push data through SetDisplayName, SetVitals and SetDallevexSlayerTitle, and
 * each one stores state and requests a redraw only when something changed. _Process eases the
 * shown health ratio toward the target that SetVitals sets. While the title is on, _Process also
 * advances the title's animation clock and throttles its redraws. _Draw paints the title, the
 * shadowed name, the track and the fill from that state, in local coordinates above the node
 * origin.
 */
using Godot;

namespace EvreLor.Gameplay;

public partial class PlayerOverheadPlate : Node2D
{
    /// <summary>
    /// The outer track is 2 wider than this and the fill area is 4 narrower, so the fill always
    /// sits inside the track.
    /// </summary>
    private const float PlateWidth = 52f;
    private const float BarHeight = 6f;
    private const float NameBaselineY = -51f;
    private const float BarCenterY = -43f;
    private const float NameWidth = 126f;
    private const int PreferredNameFontSize = 12;
    private const int MinimumNameFontSize = 9;
    private const string DallevexSlayerTitle = "DALLEVEX SLAYER";
    private const int DallevexSlayerTitleFontSize = 11;

    private bool _hasVitals;
    private bool _hasDallevexSlayerTitle;
    /// <summary>
    /// _titleAge grows only while the title is shown and drives its pulse and sheen;
    /// _titleRedrawAge resets at each throttled redraw.
    /// </summary>
    private float _titleAge;
    private float _titleRedrawAge;
    private Font _titleFont;

    public void SetDallevexSlayerTitle(bool earned)
    {
        // Setting the same value again returns early, so no font work or redraw happens.
        if (_hasDallevexSlayerTitle == earned)
            return;

        _hasDallevexSlayerTitle = earned;
        // The title font is built once, on the first earn, and kept if the title is later cleared;
        // if the asset is absent, _titleFont stays null and drawing uses the fallback font.
        if (earned && _titleFont is null && ResourceLoader.Exists("res://Assets/Fonts/Cinzel/Cinzel.ttf"))
        {
            _titleFont = new FontVariation
            {
                BaseFont = GD.Load<FontFile>("res://Assets/Fonts/Cinzel/Cinzel.ttf"),
                VariationOpentype = new Godot.Collections.Dictionary { ["wght"] = 800f },
                VariationEmbolden = 0.55f,
                SpacingGlyph = 1
            };
        }

        QueueRedraw();
    }
    private string _displayName = "Oyuncu";
    private float _shownHealthRatio = 1f;
    private float _targetHealthRatio = 1f;

    public PlayerOverheadPlate()
    {
        // Her zaman üstte kalsın: Sprite Higher(1) ve karakter üzeri yazı katmanının altında değil.
        ZIndex = 3;
        TextureFilter = TextureFilterEnum.Linear;
    }

    public void SetDisplayName(string displayName)
    {
        // Null, empty or whitespace names fall back to the default; other names are trimmed, so "
        // Ada " and "Ada" compare equal and skip the redraw.
        var next = string.IsNullOrWhiteSpace(displayName) ? "Oyuncu" : displayName.Trim();
        if (string.Equals(_displayName, next, System.StringComparison.Ordinal))
        {
            return;
        }

        _displayName = next;
        QueueRedraw();
    }

    public void SetVitals(ushort health, ushort maxHealth)
    {
        // Zero max health gives 0 instead of dividing by zero; 30 of 120 gives 0.25, and 150 of
        // 100 clamps to 1.
        var ratio = maxHealth == 0 ? 0f : Mathf.Clamp((float)health / maxHealth, 0f, 1f);
        if (!_hasVitals)
        {
            // İlk veri anlık dolsun; hayalet bar animasyonu olmasın.
            _hasVitals = true;
            _shownHealthRatio = ratio;
            _targetHealthRatio = ratio;
            QueueRedraw();
            return;
        }

        // Moves of 0.0005 or less are ignored; otherwise only the target changes, and _Process
        // animates toward it and redraws.
        if (Mathf.Abs(_targetHealthRatio - ratio) <= 0.0005f)
        {
            return;
        }

        // Gerçek kayıp/doluş oyuncudan oyuncuya taşınan kalıcı olaydır; bildirimle hedef değişir
        // ve bağımsız _Process durum kaybolsa bile barı eksiksiz bitirir.
        _targetHealthRatio = ratio;
    }

    public override void _Process(double delta)
    {
        if (_hasDallevexSlayerTitle)
        {
            _titleAge += (float)delta;
            _titleRedrawAge += (float)delta;
            // Caps title redraws at about 30 per second; the health easing below still redraws
            // whenever the bar moves.
            if (_titleRedrawAge >= 1f / 30f)
            {
                _titleRedrawAge = 0f;
                QueueRedraw();
            }
        }

        // Frame-rate independent follow: at 60 fps a delta of about 0.0167 gives 1-e^-0.233 ≈
        // 0.21, so about 21% of the remaining gap closes each frame; a negative delta counts as
        // zero.
        var follow = 1f - Mathf.Exp(-14f * Mathf.Max(0f, (float)delta));
        var next = Mathf.Lerp(_shownHealthRatio, _targetHealthRatio, follow);
        // Snaps to the target once a step gets this small, so the easing ends instead of creeping
        // forever.
        if (Mathf.Abs(next - _shownHealthRatio) <= 0.0005f)
        {
            next = _targetHealthRatio;
        }

        if (Mathf.Abs(next - _shownHealthRatio) <= 0.00001f)
        {
            return;
        }

        _shownHealthRatio = next;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawDallevexSlayerTitle();

        var font = ThemeDB.FallbackFont;
        var nameFontSize = ResolveNameFontSize(font);
        // Origin is the text baseline. A dark cross-shadow keeps the name readable over
        // bright ground underneath.
        var namePosition = new Vector2(-NameWidth * 0.5f, NameBaselineY);
        var shadow = new Color("07101ddb");
        DrawName(font, namePosition + new Vector2(-1f, 0f), nameFontSize, shadow);
        DrawName(font, namePosition + new Vector2(1f, 0f), nameFontSize, shadow);
        DrawName(font, namePosition + new Vector2(0f, -1f), nameFontSize, shadow);
        DrawName(font, namePosition + new Vector2(0f, 1f), nameFontSize, shadow);
        DrawName(font, namePosition, nameFontSize, Colors.White);

        const float trackWidth = PlateWidth + 2f;
        // The outer track is 54 by 8, the inner one 52 by 6, and the fill 4 high.
        DrawPill(new Vector2(0f, BarCenterY), trackWidth, BarHeight + 2f, new Color("050a13df"));
        DrawPill(new Vector2(0f, BarCenterY), PlateWidth, BarHeight, new Color("172337f4"));

        // The fill remains inside the track: its width is the proper rounded end cap.
        var fillWidth = (PlateWidth - 4f) * _shownHealthRatio;
        // Skips near-zero fill so no sliver shows; at ratio 0.5 the fill is 24 wide, starts at -24
        // and centers at -12.
        if (fillWidth > 0.05f)
        {
            var fillColor = HealthColor(_shownHealthRatio);
            var fillStart = -(PlateWidth - 4f) * 0.5f;
            var fillCenterX = fillStart + fillWidth * 0.5f;
            // At 4 wide or less, DrawPill falls back to a circle, and the 1.3 floor keeps that dot
            // visible.
            DrawPill(new Vector2(fillCenterX, BarCenterY), Mathf.Max(1.3f, fillWidth),
                BarHeight - 2f, fillColor);
            DrawLine(new Vector2(fillStart + 1f, BarCenterY - 1.25f),
                new Vector2(fillStart + Mathf.Max(1f, fillWidth - 1f),
                    BarCenterY - 1.25f), new Color(1f, 1f, 1f, 0.25f), 0.65f, true);
        }
    }

    private void DrawDallevexSlayerTitle()
    {
        if (!_hasDallevexSlayerTitle)
            return;

        var font = _titleFont ?? ThemeDB.FallbackFont;
        var size = font.GetStringSize(DallevexSlayerTitle, HorizontalAlignment.Left, -1f, DallevexSlayerTitleFontSize);
        var origin = new Vector2(-size.X * 0.5f, -70f);
        // Alpha pulses between 0.92 and 1.0 every 4 seconds; sheen is the positive half of an
        // 11-second sine raised to the 28th power, so it is a brief bright spike once per cycle
        // and zero otherwise.
        var alpha = 0.96f + 0.04f * Mathf.Sin(_titleAge * Mathf.Tau / 4f);
        var sheen = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(_titleAge * Mathf.Tau / 11f)), 28f);
        // A wide dark outline goes under a narrower tinted one, and the fill text is drawn last on
        // top.
        DrawStringOutline(font, origin, DallevexSlayerTitle, HorizontalAlignment.Left, -1f,
            DallevexSlayerTitleFontSize, 5, new Color(0.015f, 0.025f, 0.035f, 0.98f));
        DrawStringOutline(font, origin, DallevexSlayerTitle, HorizontalAlignment.Left, -1f,
            DallevexSlayerTitleFontSize, 2, new Color(0.48f, 0.28f, 0.08f, 0.98f));
        DrawString(font, origin, DallevexSlayerTitle, HorizontalAlignment.Left, -1f,
            DallevexSlayerTitleFontSize, new Color(1f, 0.82f + sheen * 0.12f,
                0.39f + sheen * 0.24f, alpha));
    }

    private int ResolveNameFontSize(Font font)
    {
        var preferredWidth = font.GetStringSize(_displayName, HorizontalAlignment.Left, -1f,
            PreferredNameFontSize).X;
        if (preferredWidth <= NameWidth)
        {
            return PreferredNameFontSize;
        }

        // Scales the size down in proportion: a name 168 wide at size 12 gives floor(12*126/168) =
        // 9; the clamp to 9..12 means very long names can still overflow NameWidth.
        var fittedSize = Mathf.FloorToInt(PreferredNameFontSize * NameWidth / preferredWidth);
        return Mathf.Clamp(fittedSize, MinimumNameFontSize, PreferredNameFontSize);
    }

    private void DrawName(Font font, Vector2 origin, int fontSize, Color color)
    {
        // The box starts at -NameWidth/2 with NameWidth as its width, so centered text lands on
        // the node's x origin.
        DrawString(font, origin, _displayName, HorizontalAlignment.Center, NameWidth,
            fontSize, color);
    }

    private void DrawPill(Vector2 center, float width, float height, Color color)
    {
        var radius = height * 0.5f;
        // A pill no wider than it is tall becomes a single circle; otherwise a rect plus two caps
        // of radius height/2 keep the total width equal to width.
        if (width <= height)
        {
            DrawCircle(center, width * 0.5f, color);
            return;
        }

        var bodyHalfWidth = width * 0.5f - radius;
        DrawRect(new Rect2(center.X - bodyHalfWidth, center.Y - radius, bodyHalfWidth * 2f, height),
            color);
        DrawCircle(center + Vector2.Left * bodyHalfWidth, radius, color);
        DrawCircle(center + Vector2.Right * bodyHalfWidth, radius, color);
    }

    private static Color HealthColor(float ratio)
    {
        // Exactly 0.58 or 0.28 falls into the lower band.
        if (ratio > 0.58f)
        {
            return new Color("54e6a1");
        }

        return ratio > 0.28f ? new Color("f5c85d") : new Color("ff6573");
    }
}
