/*
 * Renders one ability slot of the HUD as a 72x82 box containing a key label, a timer, a name, a
 * mana cost and an icon, driven entirely by the last AbilityHudState passed to Apply. Apply
 * updates the label texts, switches per-frame processing on or off and queues a redraw. _Draw then
 * paints the border, background, icon, a radial cooldown shade and an active-duration bar from
 * that same stored state. _Process only advances a pulse phase that animates colours while the
 * ability is pending, channelling or active.
 */
using System;
using TorlaRia.Shared.Gameplay;
using EvreLor.Gameplay;
using Godot;

namespace EvreLor.UI;

public partial class AbilitySlotControl : Control
{
    /// <summary>
    /// Precomputed pie wedges for 60 steps, indexed by how much of the cooldown is left, so _Draw
    /// never builds polygons per frame.
    /// </summary>
    private static readonly Vector2[][] CooldownWedges = BuildCooldownWedges(60);
    private static readonly Color ReadyBorder = new("7de7ff");
    private static readonly Color DisabledBorder = new("35465d");
    private static readonly Color PendingBorder = new("ffe09a");
    private readonly ushort _abilityId;
    private readonly Label _keyLabel;
    private readonly Label _nameLabel;
    private readonly Label _timerLabel;
    private readonly Label _manaLabel;
    private readonly StyleBoxFlat _boxStyle;
    private Texture2D? _iconTexture;
    private AbilityHudState _state;
    /// <summary>
    /// Pulse phase in radians, kept within [0, Tau) by _Process.
    /// </summary>
    private float _pulse;

    public AbilitySlotControl(ushort abilityId, string keyLabel, string displayName)
    {
        _abilityId = abilityId;
        // When the catalog has no entry or no texture loads, _iconTexture stays null and _Draw
        // falls back to DrawFallbackIcon.
        if (AbilityCatalog.TryGet(abilityId, out var descriptor))
            _iconTexture = VisualCatalog.TryLoadTexture(descriptor.VisualId);

        CustomMinimumSize = new Vector2(72, 82);
        // Ignoring the mouse lets clicks pass through the slot to whatever lies beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        _boxStyle = CreateBoxStyle();

        _keyLabel = MakeLabel(keyLabel, 11, HorizontalAlignment.Left);
        _keyLabel.Position = new Vector2(6, 4);
        _keyLabel.Size = new Vector2(60, 16);
        AddChild(_keyLabel);

        _timerLabel = MakeLabel(string.Empty, 18, HorizontalAlignment.Center);
        _timerLabel.Position = new Vector2(4, 25);
        _timerLabel.Size = new Vector2(64, 24);
        AddChild(_timerLabel);

        _nameLabel = MakeLabel(displayName, 10, HorizontalAlignment.Center);
        _nameLabel.Position = new Vector2(2, 57);
        _nameLabel.Size = new Vector2(68, 14);
        AddChild(_nameLabel);

        _manaLabel = MakeLabel(string.Empty, 10, HorizontalAlignment.Center);
        _manaLabel.Position = new Vector2(2, 69);
        _manaLabel.Size = new Vector2(68, 12);
        AddChild(_manaLabel);
    }

    public override void _Process(double delta)
    {
        // With nothing animating, the pulse phase is frozen and no redraw is requested.
        if (!_state.IsPending && !_state.IsChanneling && _state.ActiveRemainingTicks <= 0)
            return;

        // Wrapping at Tau loses no continuity because _Draw uses Sin(_pulse * 3), and sin(3(x +
        // 2π)) equals sin(3x).
        _pulse = (_pulse + (float)delta) % Mathf.Tau;
        QueueRedraw();
    }

    public void Apply(AbilityHudState state)
    {
        // An unchanged state skips all label updates and the redraw.
        if (_state == state)
            return;

        _state = state;
        _keyLabel.Text = state.KeyLabel;
        _nameLabel.Text = state.DisplayName;
        _manaLabel.Text = state.AbilityId == AbilityCatalog.ArcaneBeamId ? "16 mana/sn" : state.ManaCost == 0 ? string.Empty : $"{state.ManaCost} mana";

        // Timer text has a fixed precedence: channelling, then active time, then cooldown, then
        // pending.
        if (state.IsChanneling)
            _timerLabel.Text = "AKTİF";
        else if (state.ActiveRemainingTicks > 0)
            _timerLabel.Text = $"{state.ActiveRemainingTicks / 60f:0.0}";
        else if (state.CooldownRemainingTicks > 0)
            _timerLabel.Text = state.CooldownRemainingTicks < 60
                ? $"{state.CooldownRemainingTicks / 60f:0.0}"
                : $"{Mathf.Ceil(state.CooldownRemainingTicks / 60f):0}";
        else
            _timerLabel.Text = state.IsPending ? "..." : string.Empty;

        SetProcess(state.IsPending || state.IsChanneling || state.ActiveRemainingTicks != 0);
        QueueRedraw();
    }

    public void SetIconTexture(Texture2D? texture)
    {
        _iconTexture = texture;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // A slot counts as ready only when alive, with enough mana and no cooldown left.
        bool ready = _state.IsAlive && _state.HasEnoughMana && _state.CooldownRemainingTicks == 0;
        bool active = _state.IsChanneling || _state.ActiveRemainingTicks != 0;
        float pulseAmount = 0.5f + Mathf.Sin(_pulse * 3f) * 0.5f;
        // Border precedence is pending, then active (accent tinted toward white by the pulse),
        // then ready, then disabled.
        var border = _state.IsPending
            ? PendingBorder
            : active
                ? AccentFor(_abilityId).Lerp(Colors.White, 0.16f + pulseAmount * 0.12f)
                : ready ? ReadyBorder : DisabledBorder;
        // When inactive the lerp weight is 0, so the background stays the base colour.
        _boxStyle.BgColor = new Color("0d1724").Lerp(active ? AccentFor(_abilityId) : new Color("0d1724"), active ? 0.16f + pulseAmount * 0.05f : 0f);
        _boxStyle.BorderColor = border;
        DrawStyleBox(_boxStyle, new Rect2(Vector2.Zero, Size));
        DrawLine(new Vector2(7, 20), new Vector2(Size.X - 7, 20), new Color(0.58f, 0.72f, 0.82f, 0.16f), 1);

        var center = new Vector2(Size.X * 0.5f, 36);
        if (_iconTexture is not null)
        {
            DrawTextureRect(
                _iconTexture,
                new Rect2(center - new Vector2(17, 17), new Vector2(34, 34)),
                false,
                new Color(1f, 1f, 1f, ready || active ? 1f : 0.62f));
        }
        else
        {
            DrawFallbackIcon(center, AccentFor(_abilityId));
        }

        if (_state.CooldownRemainingTicks > 0 && _state.CooldownDurationTicks > 0)
        {
            // Example: 90 of 180 ticks left gives fraction 0.5, so Ceil(0.5 * 60) picks wedge 30,
            // a half disc. The clamp to at least 1 keeps a sliver visible until the cooldown
            // reaches zero.
            float fraction = Mathf.Clamp(_state.CooldownRemainingTicks / (float)_state.CooldownDurationTicks, 0f, 1f);
            int wedgeIndex = Math.Clamp(
                (int)Mathf.Ceil(fraction * (CooldownWedges.Length - 1)),
                1,
                CooldownWedges.Length - 1);
            // The wedges are unit-radius, so scaling by 22 about the icon centre turns them into a
            // 22-pixel shade. The transform must be reset afterwards or later draws would be
            // scaled too.
            DrawSetTransform(center, 0f, new Vector2(22, 22));
            DrawColoredPolygon(CooldownWedges[wedgeIndex], new Color(0.01f, 0.02f, 0.04f, 0.76f));
            DrawSetTransform(Vector2.Zero);
        }

        // Dims the icon area when the caster is dead or short of mana.
        if (!_state.IsAlive || !_state.HasEnoughMana)
            DrawRect(new Rect2(3, 20, Size.X - 6, 34), new Color(0.04f, 0.06f, 0.1f, 0.46f));

        if (_state.ActiveRemainingTicks > 0 && _state.ActiveDurationTicks > 0)
        {
            float activeFraction = Mathf.Clamp(_state.ActiveRemainingTicks / (float)_state.ActiveDurationTicks, 0f, 1f);
            // The bar width shrinks in proportion to the active time remaining.
            DrawRect(new Rect2(5, 52, (Size.X - 10) * activeFraction, 2), AccentFor(_abilityId));
        }
    }

    /// <summary>
    /// Draws a simple vector icon per known ability id; any other id draws nothing.
    /// </summary>
    private void DrawFallbackIcon(Vector2 center, Color color)
    {
        var shadow = new Color(0.02f, 0.04f, 0.08f, 0.85f);
        switch (_abilityId)
        {
            case AbilityCatalog.PrimaryId:
                DrawLine(center + new Vector2(-15, 9), center + new Vector2(10, -7), new Color(color.R, color.G, color.B, 0.35f), 5, true);
                DrawCircle(center + new Vector2(10, -7), 7, shadow);
                DrawCircle(center + new Vector2(10, -7), 4, color);
                break;
            case AbilityCatalog.ShieldId:
                DrawArc(center, 14, 0, Mathf.Tau, 28, shadow, 6, true);
                // Starting and ending the arc the same angle inside a full turn leaves a gap
                // around angle zero.
                DrawArc(center, 13, 0.5654867f, Mathf.Tau - 0.5654867f, 24, color, 3, true);
                break;
            case AbilityCatalog.FireNovaId:
                DrawCircle(center, 13, new Color(color.R, color.G, color.B, 0.18f));
                DrawArc(center, 12, 0.47123894f, Mathf.Tau - 0.47123894f, 22, color, 4, true);
                DrawCircle(center + new Vector2(8, -7), 4, color.Lightened(0.25f));
                break;
            case AbilityCatalog.InfernoVolleyId:
                DrawCircle(center + new Vector2(-9, 4), 7, color);
                DrawCircle(center + new Vector2(1, -8), 8, color.Lightened(0.18f));
                DrawCircle(center + new Vector2(11, 5), 6, color.Darkened(0.12f));
                break;
            case AbilityCatalog.FlameDashId:
                DrawLine(center + new Vector2(-17, 9), center + new Vector2(13, -9), new Color(color.R, color.G, color.B, 0.30f), 9, true);
                DrawLine(center + new Vector2(-9, 8), center + new Vector2(14, -9), color, 4, true);
                break;
            case AbilityCatalog.ArcaneBeamId:
                DrawLine(center + new Vector2(-17, 7), center + new Vector2(17, -7), shadow, 8, true);
                DrawLine(center + new Vector2(-17, 7), center + new Vector2(17, -7), color, 3, true);
                DrawCircle(center + new Vector2(17, -7), 4, color.Lightened(0.3f));
                break;
        }
    }

    private static Label MakeLabel(string text, int fontSize, HorizontalAlignment alignment)
    {
        var label = new Label
        {
            Text = text,
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", new Color("e9f4ff"));
        label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.8f));
        label.AddThemeConstantOverride("shadow_offset_x", 1);
        label.AddThemeConstantOverride("shadow_offset_y", 1);
        return label;
    }

    private static StyleBoxFlat CreateBoxStyle() =>
        new StyleBoxFlat
        {
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 7,
            CornerRadiusTopRight = 7,
            CornerRadiusBottomLeft = 7,
            CornerRadiusBottomRight = 7,
            ShadowColor = new Color(0, 0, 0, 0.38f),
            ShadowSize = 4,
        };

    /// <summary>
    /// Ids not listed get white.
    /// </summary>
    private static Color AccentFor(ushort abilityId) => abilityId switch
    {
        AbilityCatalog.PrimaryId => new Color("62e8ff"),
        AbilityCatalog.ShieldId => new Color("80dcff"),
        AbilityCatalog.FireNovaId => new Color("ff9a3d"),
        AbilityCatalog.InfernoVolleyId => new Color("ff533d"),
        AbilityCatalog.FlameDashId => new Color("ffca55"),
        AbilityCatalog.ArcaneBeamId => new Color("b976ff"),
        _ => Colors.White,
    };

    private static Vector2[][] BuildCooldownWedges(int steps)
    {
        var wedges = new Vector2[steps + 1][];
        // Index 0 is a degenerate triangle meaning no shade.
        wedges[0] = new[] { Vector2.Zero, Vector2.Up, Vector2.Up };
        for (var index = 1; index <= steps; index++)
        {
            // Wedge i holds the centre plus i + 1 rim points, covering i/steps of the circle.
            var points = new Vector2[index + 2];
            points[0] = Vector2.Zero;
            for (var pointIndex = 0; pointIndex <= index; pointIndex++)
            {
                // The angle starts at -π/2, which is straight up in Godot's y-down space, and
                // grows clockwise on screen.
                float angle = -Mathf.Pi * 0.5f + Mathf.Tau * pointIndex / steps;
                points[pointIndex + 1] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
            wedges[index] = points;
        }
        return wedges;
    }
}
