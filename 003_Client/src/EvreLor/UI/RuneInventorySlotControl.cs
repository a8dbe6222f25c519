/*
 * Draws one rune slot as a Godot control and reports clicks and drag-and-drop by bag index, with a
 * second small class that only shows an ability tooltip. A slot built with a nonzero ability id
 * acts as an ability socket; with zero it acts as a plain bag slot. The owner pushes state through
 * Apply, which redraws the slot, and listens to the three events. Drags carry the source bag index
 * plus one, and the drop handlers subtract it again before checking the range.
 */
using System;
using TorlaRia.Shared.Gameplay;
using Godot;

namespace EvreLor.UI;

internal partial class RuneInventorySlotControl : Control
{
    /// <summary>
    /// Not readonly because SetBagIndex can reassign it, so the events and the drag payload always
    /// report the current index.
    /// </summary>
    private byte _bagIndex;
    /// <summary>
    /// Zero marks a bag slot; any other value makes this an ability socket, which changes the count
    /// label, the drawing, dragging and drop rules.
    /// </summary>
    private readonly ushort _abilityId;
    private readonly Label _countLabel;
    private RuneStack _rune;
    private Texture2D _runeTexture;
    private Color _accent = new("63788f");
    private Color _secondaryAccent;
    private readonly StyleBoxFlat _background = RuneInventoryPanel.CreateSurface(new Color("121e2e"), new Color("31465c"), 9, 1, 0);
    private bool _selected;
    private bool _inTown;
    private bool _hovered;

    public event Action<byte>? LeftClicked;

    public event Action<byte>? RightClicked;

    /// <summary>
    /// Arguments are the source bag index first, then this slot's bag index as the target.
    /// </summary>
    public event Action<byte, byte>? RuneDropped;
    public RuneInventorySlotControl(byte bagIndex, ushort abilityId = 0)
    {
        _bagIndex = bagIndex;
        _abilityId = abilityId;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        _countLabel = new Label { MouseFilter = MouseFilterEnum.Ignore, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        _countLabel.AddThemeFontSizeOverride("font_size", 10);
        _countLabel.AddThemeColorOverride("font_color", new Color("eef6ff"));
        _countLabel.AddThemeColorOverride("font_shadow_color", new Color("071019"));
        _countLabel.AddThemeConstantOverride("shadow_offset_x", 1);
        _countLabel.AddThemeConstantOverride("shadow_offset_y", 1);
        AddChild(_countLabel);
        MouseEntered += () => { _hovered = true; QueueRedraw(); };
        MouseExited += () => { _hovered = false; QueueRedraw(); };
    }

    public void SetBagIndex(byte bagIndex) => _bagIndex = bagIndex;

    public override void _Ready()
    {
        // Anchors are set here rather than in the constructor, and the negative offsets then keep
        // the count inside the slot's bottom-right corner.
        _countLabel.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
        _countLabel.OffsetRight = -7;
        _countLabel.OffsetBottom = -5;
    }

    /// <summary>
    /// Caches every visual input and queues a redraw, so it must be called again whenever the rune,
    /// selection or town state changes.
    /// </summary>
    public void Apply(RuneStack rune, Texture2D? texture, Color accent, bool selected, bool inTown, Color secondaryAccent = default)
    {
        _rune = rune; _runeTexture = texture; _accent = accent; _secondaryAccent = secondaryAccent; _selected = selected; _inTown = inTown;
        // Counts show only on bag slots and only above one, so a single rune or any socket has an
        // empty label.
        _countLabel.Text = rune.Count > 1 && _abilityId == 0 ? rune.Count.ToString() : string.Empty;
        string label = !rune.IsEmpty
            ? rune.IsHybrid ? $"{RuneDefinition.For(rune.Kind).DisplayName} + {RuneDefinition.For(rune.SecondaryKind).DisplayName}" : $"{RuneDefinition.For(rune.Kind).DisplayName} · Seviye {rune.Level}"
            : _abilityId == 0 ? string.Empty : "Uygun taşı buraya bırak";
        TooltipText = label;
        QueueRedraw();
    }

    public override void _Draw()
    {
        bool empty = _rune.IsEmpty;
        // Filled ability sockets blend in more of the accent (0.12) than bag slots (0.055), so
        // sockets read as more tinted.
        _background.BgColor = empty ? new Color("101b29") : new Color("162337").Lerp(_accent, _abilityId != 0 ? .12f : .055f);
        _background.BorderColor = _selected ? _accent.Lightened(.24f) : empty ? (_hovered ? new Color("537088") : new Color("304257")) : _accent.Darkened(_hovered ? .08f : .43f);
        _background.BorderWidthLeft = _background.BorderWidthTop = _background.BorderWidthRight = _background.BorderWidthBottom = _selected ? 2 : 1;
        DrawStyleBox(_background, new Rect2(Vector2.Zero, Size));
        float inset = _abilityId == 0 ? 7 : 3;
        // A missing texture is drawn like an empty slot, as a faint plus sign that brightens on
        // hover.
        if (_runeTexture is null || empty)
        {
            Vector2 empty_center = Size * .5f;
            float empty_half = _abilityId == 0 ? 3 : 4;
            Color plus_color = new("53677c"); plus_color.A = _hovered ? .55f : .24f;
            DrawLine(empty_center + new Vector2(-empty_half, 0), empty_center + new Vector2(empty_half, 0), plus_color, 1);
            DrawLine(empty_center + new Vector2(0, -empty_half), empty_center + new Vector2(0, empty_half), plus_color, 1);
        }
        else
        {
            // The texture is dimmed to 72% opacity only for ability sockets outside town; bag
            // slots and in-town sockets draw it fully opaque.
            DrawTextureRect(_runeTexture, new Rect2(new Vector2(inset, inset), Size - new Vector2(inset * 2, inset * 2)), false, new Color(1, 1, 1, _inTown || _abilityId == 0 ? 1 : .72f));
            if (_abilityId != 0) DrawCircle(new Vector2(Size.X - 6, 6), 2.4f, _accent.Lightened(.22f));
        }
        if (!empty && _hovered)
            DrawLine(new Vector2(7, Size.Y - 3), new Vector2(Size.X - 7, Size.Y - 3), new Color(_accent.R, _accent.G, _accent.B, .68f), 1.3f);
        // Level takes priority: a hybrid rune of level 2 or higher shows the two chevrons, not the
        // split diamond.
        if (!empty && _rune.Level >= 2)
        {
            Color strand = new("f5cf6e");
            DrawPolyline([new(6, 12), new(10, 7), new(14, 12)], strand, 2f);
            DrawPolyline([new(6, 18), new(10, 13), new(14, 18)], strand, 2f);
        }
        else if (!empty && _rune.IsHybrid)
        {
            Vector2 center = new(11, 12), top = center + new Vector2(0, -6), bottom = center + new Vector2(0, 6);
            DrawColoredPolygon([top, center + new Vector2(-6, 0), bottom], _accent.Lightened(.15f));
            // The right half uses the secondary accent, falling back to the primary accent when
            // Apply was called without one.
            DrawColoredPolygon([top, bottom, center + new Vector2(6, 0)], (_secondaryAccent == default ? _accent : _secondaryAccent).Lightened(.15f));
        }
    }

    public override void _GuiInput(InputEvent input)
    {
        // Only presses count, so button releases and all other input fall through without being
        // accepted.
        if (input is not InputEventMouseButton { Pressed: true } mouse) return;
        if (mouse.ButtonIndex == MouseButton.Left) { LeftClicked?.Invoke(_bagIndex); AcceptEvent(); }
        else if (mouse.ButtonIndex == MouseButton.Right) { RightClicked?.Invoke(_bagIndex); AcceptEvent(); }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // Returning the default Variant cancels the drag: ability sockets, empty slots and slots
        // without a texture cannot be dragged from.
        if (_abilityId != 0 || _rune.IsEmpty || _runeTexture is null) return default;
        PanelContainer preview = new()
        {
            CustomMinimumSize = new Vector2(48, 48),
            Size = new Vector2(48, 48),
            Position = new Vector2(-24, -24),
            MouseFilter = MouseFilterEnum.Ignore
        };
        preview.AddThemeStyleboxOverride("panel", RuneInventoryPanel.CreateSurface(new Color(_accent.R, _accent.G, _accent.B, .22f), new Color(_accent.R, _accent.G, _accent.B, .86f), 8, 1, 8));
        preview.AddChild(new TextureRect { Texture = _runeTexture, AnchorLeft = 0, AnchorTop = 0, AnchorRight = 1, AnchorBottom = 1, OffsetLeft = 4, OffsetTop = 4, OffsetRight = -4, OffsetBottom = -4, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore });
        SetDragPreview(preview);
        // The index is sent offset by one; for example bag slot 3 sends 4, and the drop side
        // subtracts one to get 3 back.
        return _bagIndex + 1;
    }

    public override Control? _MakeCustomTooltip(string forText)
        => _rune.IsEmpty ? null : InventoryTooltip.CreateRuneStack(_rune, _accent);

    private static string AbilityLabel(ushort abilityId) => abilityId switch
    {
        AbilityCatalog.PrimaryId => "TEMEL ATIŞ · SOL TIK",
        AbilityCatalog.ShieldId => "ALEV KALKANI · Q",
        AbilityCatalog.FireNovaId => "NOVA · E",
        AbilityCatalog.InfernoVolleyId => "ALEV YAĞMURU · R",
        AbilityCatalog.FlameDashId => "ALEV ATILIMI · SPACE",
        AbilityCatalog.ArcaneBeamId => "ARKAN LAZER · SAĞ TIK",
        _ => "YETENEK"
    };

    /// <summary>
    /// The type check rejects anything that is not an int, including the Nil default returned by a
    /// refused drag.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        if (data.VariantType != Variant.Type.Int) return false;
        int index = data.AsInt32() - 1;
        if (index is < 0 or >= RuneInventoryRules.CharacterBagSlots) return false;
        // A bag slot accepts any other bag index but not a drop onto itself; an ability socket
        // accepts any valid index, but only while in town.
        return _abilityId == 0 ? index != _bagIndex : _inTown;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // The rules are checked again here, so RuneDropped fires only for drops _CanDropData would
        // allow.
        if (!_CanDropData(atPosition, data)) return;
        RuneDropped?.Invoke((byte)(data.AsInt32() - 1), _bagIndex);
    }
}

internal sealed partial class AbilityInfoRow : PanelContainer
{
    private readonly ushort _abilityId;
    private readonly string _name;
    private readonly string _key;

    public AbilityInfoRow(ushort abilityId, string name, string key)
    {
        _abilityId = abilityId;
        _name = name;
        _key = key;
        MouseFilter = MouseFilterEnum.Stop;
        // The text only needs to be non-empty for the tooltip to appear; the control built by
        // _MakeCustomTooltip replaces it on screen.
        TooltipText = $"{name} · {key}";
    }

    public override Control? _MakeCustomTooltip(string forText)
        => InventoryTooltip.CreateAbility(_abilityId, _name, _key);
}
