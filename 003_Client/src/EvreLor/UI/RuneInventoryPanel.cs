/*
 * Builds a modal rune inventory screen in code and draws it from an inventory snapshot: a paged
 * bag grid, one socket row per ability, a combine preview strip and a hint line. User clicks,
 * drops and right clicks never change `_inventory` directly. Each action is first checked against
 * the local snapshot, then sent as an `InventoryCommand` through `CommandRequested`, and the new
 * state arrives later through `Apply`. `Refresh` redraws the whole panel from `_inventory`,
 * `_activeBagPage`, `_inTown` and the two selection fields, so almost every state change ends by
 * calling it. `_Ready` must run first, because `Refresh` does nothing outside the scene tree and
 * the widget fields stay null until built.
 */
using System;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.Gameplay;
using Godot;

namespace EvreLor.UI;

public partial class RuneInventoryPanel : CanvasLayer
{
  /// <summary>
  /// Tried first as an imported resource and then as a plain file on disk by `LoadRuneTextures`; if
  /// neither loads, atlas fallbacks stay null.
  /// </summary>
  private const string RuneAtlasPath = "res://Assets/Items/DallevexRuneV1/rune_icons_v1.png";
  /// <summary>
  /// Holds one control per slot of a single page. The same controls are reused for every page, and
  /// `Refresh` re-points each one to absolute bag index page × `BagSlotsPerPage` + i.
  /// </summary>
  private readonly RuneInventorySlotControl[] _bagSlots = new RuneInventorySlotControl[RuneInventoryRules.BagSlotsPerPage];
  /// <summary>
  /// Indexed by `AbilityCatalog.ToIndex(abilityId)`, not by `SocketOrder` position.
  /// </summary>
  private readonly RuneInventorySlotControl[] _socketSlots = new RuneInventorySlotControl[RuneInventoryRules.AbilityCount];
  /// <summary>
  /// Index 0 is never written, so it stays null for `RuneKind.None`. `LoadRuneTextures` fills
  /// indices 1 to 6 from the atlas cells, and `RuneTexture` only reads indices of 1 or more.
  /// </summary>
  private readonly Texture2D?[] _runeTextures = new Texture2D[RuneInventoryRules.AbilityCount + 1];
  /// <summary>
  /// Starts with bag and socket arrays of full size, so `Refresh` and the click handlers can index
  /// them before the first `Apply`.
  /// </summary>
  private PlayerInventorySnapshot _inventory = new(0, new RuneStack[RuneInventoryRules.CharacterBagSlots], 0, new EquippedRune[RuneInventoryRules.AbilityCount]);
  /// <summary>
  /// Both selection fields hold absolute bag indices, and -1 means nothing is chosen.
  /// `_combineTarget` is only set while `_selectedSlot` is set.
  /// </summary>
  private int _selectedSlot = -1;
  private int _combineTarget = -1;
  private PanelContainer? _combineStrip;
  private Label? _combinePreview;
  private Button? _combineButton;
  private int _activeBagPage;
  private bool _inTown;
  private bool _developerMode;
  /// <summary>
  /// Pre-incremented by `EmitCommand`, so the first command carries 1 and each later command a
  /// higher number.
  /// </summary>
  private uint _sequence;
  private Label? _hint;
  private Label? _regionBadge;
  private Label? _developerBadge;
  private Button? _previousPage;
  private OptionButton? _pageSelector;
  private Button? _nextPage;
  private PanelContainer? _panel;

  /// <summary>
  /// Sets the top-to-bottom order of the socket rows and gives the display name and input label
  /// used by `BuildSocketSection` and `AbilityName`.
  /// </summary>
  private static readonly (ushort AbilityId, string Name, string Input)[] SocketOrder =
  {
    (AbilityCatalog.PrimaryId, "TEMEL ATIŞ", "SOL TIK"),
    (AbilityCatalog.ArcaneBeamId, "ARKAN LAZER", "SAĞ TIK"),
    (AbilityCatalog.ShieldId, "ALEV KALKANI", "Q"),
    (AbilityCatalog.FireNovaId, "NOVA", "E"),
    (AbilityCatalog.InfernoVolleyId, "ALEV YAĞMURU", "R"),
    (AbilityCatalog.FlameDashId, "ALEV ATILIMI", "SPACE"),
  };

  /// <summary>
  /// The only way this panel changes the inventory; listeners are expected to answer with a fresh
  /// `Apply`.
  /// </summary>
  public event Action<InventoryCommand>? CommandRequested;
  public event Action? Closed;

  /// <summary>
  /// Builds the whole widget tree once and in a fixed order, so that the fields `Refresh` relies on
  /// exist before its final call.
  /// </summary>
  public override void _Ready()
  {
    // Draws this panel above canvas layers with a lower layer number.
    Layer = 30;
    Visible = false;
    LoadRuneTextures();
    // The full-screen scrim stops mouse input, so clicks outside the panel do not reach the game
    // behind it.
    var scrim = new ColorRect { Color = new Color(0.012f, 0.021f, 0.032f, 0.66f), MouseFilter = Control.MouseFilterEnum.Stop };
    AddChild(scrim);
    scrim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    // Centre anchors with offsets of ±412 and ±282 give a fixed 824 × 564 box centred on screen;
    // `ApplyPanelLayout` restores the same numbers.
    _panel = new PanelContainer
    {
      AnchorLeft = 0.5f,
      AnchorTop = 0.5f,
      AnchorRight = 0.5f,
      AnchorBottom = 0.5f,
      OffsetLeft = -412,
      OffsetTop = -282,
      OffsetRight = 412,
      OffsetBottom = 282,
      MouseFilter = Control.MouseFilterEnum.Stop,
    };
    _panel.AddThemeStyleboxOverride("panel", CreateSurface(new Color("0c1420fa"), new Color("354d66"), 18, 1, 22));
    AddChild(_panel);
    var margin = new MarginContainer();
    margin.AddThemeConstantOverride("margin_left", 29);
    margin.AddThemeConstantOverride("margin_right", 29);
    margin.AddThemeConstantOverride("margin_top", 24);
    margin.AddThemeConstantOverride("margin_bottom", 19);
    _panel.AddChild(margin);
    var root = new VBoxContainer();
    root.AddThemeConstantOverride("separation", 12);
    margin.AddChild(root);
    root.AddChild(BuildHeader());
    root.AddChild(CreateSeparator());
    var body = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
    body.AddThemeConstantOverride("separation", 29);
    root.AddChild(body);
    body.AddChild(BuildBagSection());
    body.AddChild(BuildSocketSection());
    root.AddChild(BuildCombineStrip());
    root.AddChild(CreateSeparator());
    // This text is replaced by `Refresh` at the end of `_Ready` unless developer mode is on.
    _hint = CreateLabel("Taşı sürükleyerek taşı · Sağ tıkla uygun yuvaya kuşan", 11, new Color("91a6bc"));
    _hint.HorizontalAlignment = HorizontalAlignment.Center;
    root.AddChild(_hint);
    Refresh();
  }

  /// <summary>
  /// Opening resets the layout and then refreshes, so the panel always shows the latest snapshot
  /// and region.
  /// </summary>
  public void Toggle()
  {
    if (Visible)
      Close();
    else { ApplyPanelLayout(); Visible = true; Refresh(); }
  }

  /// <summary>
  /// Returns whether the panel was open. It clears the selection but does not redraw; the next
  /// `Toggle` refreshes on open.
  /// </summary>
  public bool Close()
  {
    if (!Visible)
      return false;
    Visible = false;
    _selectedSlot = -1;
    _combineTarget = -1;
    ApplyPanelLayout();
    Closed?.Invoke();
    return true;
  }

  /// <summary>
  /// Lets other classes reuse the same icon lookup, with its `VisualCatalog` and atlas fallback.
  /// </summary>
  internal Texture2D? TextureFor(RuneKind kind) => RuneTexture(kind);

  /// <summary>
  /// Replaces the snapshot as a whole but keeps the selection indices. `Refresh` and
  /// `RefreshCombineStrip` bound-check those indices against the new bag.
  /// </summary>
  public void Apply(InventoryStateMessage state, bool inTown)
  {
    _inventory = state.Inventory;
    _inTown = inTown;
    Refresh();
  }

  public void SetRegion(bool inTown)
  {
    _inTown = inTown;
    Refresh();
  }

  /// <summary>
  /// Enabling overwrites the hint with the developer text. Disabling calls `Refresh`, because
  /// `Refresh` leaves the hint alone while developer mode is on.
  /// </summary>
  public void SetDeveloperMode(bool enabled)
  {
    _developerMode = enabled;
    if (_developerBadge != null)
      _developerBadge.Visible = enabled;
    if (enabled)
      ShowHint("Geliştirici açık · Yetenek tuşuna basarak taşını al", new Color("f4cb78"));
    else
      Refresh();
  }

  /// <summary>
  /// Does nothing unless developer mode is on, the player is in town and the ability has a rune
  /// definition; the grant is sent with bag slot 0.
  /// </summary>
  public void RequestDeveloperRunes(ushort abilityId)
  {
    if (!_developerMode || !_inTown || !RuneDefinition.TryForAbility(abilityId, out _))
      return;
    EmitCommand(InventoryCommandKind.DeveloperGrant, abilityId, 0);
    ShowHint($"{AbilityName(abilityId)} taşı çantaya ekleniyor", new Color("91e6c4"));
  }

  /// <summary>
  /// Closes on the inventory action or `ui_cancel` while visible, and marks the event handled so
  /// later unhandled-input handlers do not act on the same key.
  /// </summary>
  public override void _UnhandledInput(InputEvent input)
  {
    if (!Visible || !(input.IsActionPressed("inventory") || input.IsActionPressed("ui_cancel")))
      return;
    Close();
    GetViewport().SetInputAsHandled();
  }

  private Control BuildHeader()
  {
    var row = new HBoxContainer();
    row.AddThemeConstantOverride("separation", 12);
    var title = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
    title.AddThemeConstantOverride("separation", 2);
    title.AddChild(CreateLabel("TAŞ ENVANTERİ", 20, new Color("edf5ff")));
    title.AddChild(CreateLabel("Yetenek taşlarını düzenle ve uygun yuvaya yerleştir", 11, new Color("8599ae")));
    row.AddChild(title);
    _developerBadge = CreateBadge("GELİŞTİRİCİ", new Color("e1b65c"));
    _developerBadge.Visible = false;
    row.AddChild(_developerBadge);
    _regionBadge = CreateBadge("GÜVENLİ BÖLGE", new Color("80dcb5"));
    row.AddChild(_regionBadge);
    var close = new Button { Text = "×", Flat = true, CustomMinimumSize = new Vector2(32, 32) };
    close.AddThemeFontSizeOverride("font_size", 24);
    close.AddThemeColorOverride("font_color", new Color("99aec3"));
    close.AddThemeColorOverride("font_hover_color", new Color("eef6ff"));
    close.Pressed += () => Close();
    row.AddChild(close);
    return row;
  }

  /// <summary>
  /// Builds the page controls and the slot grid. Each grid cell is a `VBoxContainer` whose child 0
  /// is the slot control and child 1 the ability row. `Refresh` finds that row by child index and
  /// its parts by the node names `AbilityIcon` and `AbilityName`, so changing that layout or those
  /// names breaks the labels.
  /// </summary>
  private Control BuildBagSection()
  {
    var section = new VBoxContainer { CustomMinimumSize = new Vector2(374, 0) };
    section.AddThemeConstantOverride("separation", 12);
    var titleRow = new HBoxContainer();
    titleRow.AddChild(CreateLabel("ÇANTA", 12, new Color("b8cada")));
    var size = CreateLabel($"{RuneInventoryRules.CharacterBagPageCount} SAYFA · {RuneInventoryRules.CharacterBagSlots} YUVA", 10, new Color("71859b"));
    size.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    size.HorizontalAlignment = HorizontalAlignment.Right;
    titleRow.AddChild(size);
    section.AddChild(titleRow);
    var pageRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
    pageRow.AddThemeConstantOverride("separation", 9);
    _previousPage = new Button { Name = "BagPrevious", Text = "‹", CustomMinimumSize = new Vector2(40, 27), TooltipText = "Önceki sayfa" };
    _nextPage = new Button { Name = "BagNext", Text = "›", CustomMinimumSize = new Vector2(40, 27), TooltipText = "Sonraki sayfa" };
    _pageSelector = new OptionButton
    {
      Name = "BagPage",
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
      CustomMinimumSize = new Vector2(180, 27),
    };
    // Each item id equals its index, so the index from `ItemSelected` is the page number itself.
    for (var index = 0; index < RuneInventoryRules.CharacterBagPageCount; index++)
      _pageSelector.AddItem($"SAYFA {index + 1} / {RuneInventoryRules.CharacterBagPageCount}", index);
    foreach (var button in new[] { _previousPage, _pageSelector, _nextPage })
    {
      button.AddThemeFontSizeOverride("font_size", 10);
      button.AddThemeStyleboxOverride("normal", CreateSurface(new Color("101d2c"), new Color("304861"), 7, 1));
      button.AddThemeStyleboxOverride("hover", CreateSurface(new Color("182a3c"), new Color("72e6db"), 7, 1, 3));
      button.AddThemeColorOverride("font_color", new Color("c3dedb"));
      pageRow.AddChild(button);
    }
    // Must run after the items are added, because its loop only clears radio checks on items that
    // already exist.
    StylePageSelectorPopup(_pageSelector);
    // These may pass -1 or one past the last page; `SelectBagPage` clamps, so page 0 minus 1 gives
    // -1, which is clamped back to 0.
    _previousPage.Pressed += () => SelectBagPage(_activeBagPage - 1);
    _nextPage.Pressed += () => SelectBagPage(_activeBagPage + 1);
    _pageSelector.ItemSelected += page => SelectBagPage((int)page);
    section.AddChild(pageRow);
    var surface = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
    surface.AddThemeStyleboxOverride("panel", CreateSurface(new Color("101b29e8"), new Color("24384c"), 13, 1));
    section.AddChild(surface);
    var inner = new MarginContainer();
    inner.AddThemeConstantOverride("margin_left", 14);
    inner.AddThemeConstantOverride("margin_right", 14);
    inner.AddThemeConstantOverride("margin_top", 16);
    inner.AddThemeConstantOverride("margin_bottom", 16);
    surface.AddChild(inner);
    var grid = new GridContainer { Columns = RuneInventoryRules.BagColumns, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
    grid.AddThemeConstantOverride("h_separation", 9);
    grid.AddThemeConstantOverride("v_separation", 11);
    inner.AddChild(grid);
    // Controls start with their index within the page. The handlers treat the byte they receive as
    // an absolute bag index, which is why `Refresh` calls `SetBagIndex` before each draw.
    for (byte slot = 0; slot < _bagSlots.Length; slot++)
    {
      var wrapper = new VBoxContainer { CustomMinimumSize = new Vector2(78, 99) };
      wrapper.AddThemeConstantOverride("separation", 2);
      var control = new RuneInventorySlotControl(slot) { CustomMinimumSize = new Vector2(78, 78) };
      control.LeftClicked += OnBagSelected;
      control.RightClicked += QuickEquip;
      control.RuneDropped += OnBagDropped;
      _bagSlots[slot] = control;
      wrapper.AddChild(control);
      var abilityRow = new HBoxContainer
      {
        Alignment = BoxContainer.AlignmentMode.Center,
        MouseFilter = Control.MouseFilterEnum.Ignore,
      };
      abilityRow.AddThemeConstantOverride("separation", 3);
      var abilityIcon = new TextureRect
      {
        Name = "AbilityIcon",
        CustomMinimumSize = new Vector2(13, 13),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        MouseFilter = Control.MouseFilterEnum.Ignore,
      };
      abilityRow.AddChild(abilityIcon);
      var abilityName = CreateLabel(string.Empty, 8, new Color("91a6bc"));
      abilityName.Name = "AbilityName";
      abilityName.MouseFilter = Control.MouseFilterEnum.Ignore;
      abilityRow.AddChild(abilityName);
      wrapper.AddChild(abilityRow);
      grid.AddChild(wrapper);
    }
    return section;
  }

  /// <summary>
  /// Keeps the popup drawn by Godot rather than a native menu, so the `Theme` built below applies
  /// to it.
  /// </summary>
  private static void StylePageSelectorPopup(OptionButton selector)
  {
    var popup = selector.GetPopup();
    popup.PreferNativeMenu = false;
    popup.AllowSearch = false;
    popup.MinSize = new Vector2I(180, 0);

    var popupTheme = new Theme();
    var panel = CreateSurface(new Color("0b1724f8"), new Color("38536d"), 8, 1, 5);
    panel.ContentMarginLeft = 5;
    panel.ContentMarginRight = 5;
    panel.ContentMarginTop = 5;
    panel.ContentMarginBottom = 5;

    var hover = CreateSurface(new Color("18344a"), new Color("55d9d0"), 5, 1);
    popupTheme.SetStylebox("panel", "PopupMenu", panel);
    popupTheme.SetStylebox("hover", "PopupMenu", hover);
    popupTheme.SetColor("font_color", "PopupMenu", new Color("b9cad9"));
    popupTheme.SetColor("font_hover_color", "PopupMenu", new Color("f1fbff"));
    popupTheme.SetColor("font_disabled_color", "PopupMenu", new Color("52687b"));
    popupTheme.SetColor("font_outline_color", "PopupMenu", new Color("06101b"));
    popupTheme.SetFontSize("font_size", "PopupMenu", 11);
    popupTheme.SetConstant("outline_size", "PopupMenu", 1);
    popupTheme.SetConstant("v_separation", "PopupMenu", 5);
    popupTheme.SetConstant("item_start_padding", "PopupMenu", 10);
    popupTheme.SetConstant("item_end_padding", "PopupMenu", 10);
    popup.Theme = popupTheme;
    // Native radio affordances occupied the leading column and visibly
    // clipped the longer SAYFA n / 10 labels despite their own width.
    for (var item = 0; item < popup.ItemCount; item++)
      popup.SetItemAsRadioCheckable(item, false);
  }

  /// <summary>
  /// Builds one row per `SocketOrder` entry, with its socket, ability icon, name and input label.
  /// The label is coloured by the ability's rune kind. The results of `TryGet` and `TryForAbility`
  /// are ignored, so a miss leaves default values for the icon and colour.
  /// </summary>
  private Control BuildSocketSection()
  {
    var section = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
    section.AddThemeConstantOverride("separation", 10);
    section.AddChild(CreateLabel("YETENEK YUVALARI", 12, new Color("b8cada")));
    foreach (var (abilityId, abilityName, inputLabel) in SocketOrder)
    {
      var row = new AbilityInfoRow(abilityId, abilityName, inputLabel) { CustomMinimumSize = new Vector2(335, 51) };
      row.AddThemeStyleboxOverride("panel", CreateSurface(new Color("101b28d0"), new Color("233548"), 9, 1));
      section.AddChild(row);
      var inner = new MarginContainer();
      inner.AddThemeConstantOverride("margin_left", 8);
      inner.AddThemeConstantOverride("margin_right", 10);
      inner.AddThemeConstantOverride("margin_top", 4);
      inner.AddThemeConstantOverride("margin_bottom", 4);
      row.AddChild(inner);
      var line = new HBoxContainer();
      line.AddThemeConstantOverride("separation", 10);
      inner.AddChild(line);
      // The socket handlers ignore the byte the control passes and use the captured `abilityId`,
      // except for a drop, which forwards the source bag slot to `Equip`.
      var socket = new RuneInventorySlotControl(255, abilityId) { CustomMinimumSize = new Vector2(43, 43) };
      socket.LeftClicked += _ => SocketSelected(abilityId);
      socket.RightClicked += _ => Unequip(abilityId);
      socket.RuneDropped += (source, _) => Equip(source, abilityId);
      _socketSlots[AbilityCatalog.ToIndex(abilityId)] = socket;
      line.AddChild(socket);
      AbilityCatalog.TryGet(abilityId, out var ability);
      line.AddChild(new TextureRect
      {
        Texture = VisualCatalog.TryLoadTexture(ability.VisualId),
        CustomMinimumSize = new Vector2(32, 32),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        MouseFilter = Control.MouseFilterEnum.Ignore,
        SelfModulate = new Color(1, 1, 1, 0.92f),
      });
      var name = CreateLabel(abilityName, 11, new Color("e2edf6"));
      name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
      name.VerticalAlignment = VerticalAlignment.Center;
      line.AddChild(name);
      RuneDefinition.TryForAbility(abilityId, out var def);
      var input = CreateLabel(inputLabel, 9, RuneColor(def.Kind));
      input.VerticalAlignment = VerticalAlignment.Center;
      line.AddChild(input);
    }
    return section;
  }

  /// <summary>
  /// Loads the rune atlas from an imported resource or a raw file. If both fail, it warns and
  /// leaves `_runeTextures` empty, so `RuneTexture` falls back to null.
  /// </summary>
  private void LoadRuneTextures()
  {
    Texture2D atlas;
    if (ResourceLoader.Exists(RuneAtlasPath, "Texture2D"))
      atlas = GD.Load<Texture2D>(RuneAtlasPath);
    else if (Godot.FileAccess.FileExists(RuneAtlasPath))
    {
      using var image = Image.LoadFromFile(RuneAtlasPath);
      if (image == null || image.IsEmpty())
      {
        GD.PushWarning($"Rune atlas could not be decoded: {RuneAtlasPath}");
        return;
      }
      atlas = ImageTexture.CreateFromImage(image);
    }
    else
    {
      GD.PushWarning($"Rune atlas missing: {RuneAtlasPath}");
      return;
    }
    const int columns = 3;
    const int rows = 2;
    // Float division keeps the cell size exact when the atlas size is not a multiple of 3 or 2.
    var width = atlas.GetWidth() / (float)columns;
    var height = atlas.GetHeight() / (float)rows;
    for (var kind = 0; kind < columns * rows; kind++)
    {
      // Cell k sits at column k % 3 and row k / 3. For example, k = 4 gives column 1, row 1, the
      // region (w, h, w, h), and is stored at index 5.
      _runeTextures[kind + 1] = new AtlasTexture
      {
        Atlas = atlas,
        Region = new Rect2(kind % columns * width, kind / columns * height, width, height),
        FilterClip = true,
      };
    }
  }

  /// <summary>
  /// Empty or out-of-range slots are ignored. Clicking the selected slot clears both fields; with
  /// nothing selected the click selects; otherwise it toggles the combine target. Example: click 3
  /// selects 3, click 7 sets target 7, click 7 again clears the target, and click 3 clears both.
  /// </summary>
  private void OnBagSelected(byte slot)
  {
    if (slot >= _inventory.Bag.Count || _inventory.Bag[slot].IsEmpty)
      return;
    if (_selectedSlot == slot)
    {
      _selectedSlot = -1;
      _combineTarget = -1;
    }
    else if (_selectedSlot < 0)
      _selectedSlot = slot;
    else
      _combineTarget = _combineTarget == slot ? -1 : slot;
    Refresh();
  }

  /// <summary>
  /// Starts hidden; only `RefreshCombineStrip` shows it, once the selection can form a pair.
  /// </summary>
  private Control BuildCombineStrip()
  {
    _combineStrip = new PanelContainer { Visible = false };
    _combineStrip.AddThemeStyleboxOverride("panel", CreateSurface(new Color("13273a"), new Color("3d5a78"), 8, 1));
    var row = new HBoxContainer();
    row.AddThemeConstantOverride("separation", 12);
    var margin = new MarginContainer();
    margin.AddThemeConstantOverride("margin_left", 12);
    margin.AddThemeConstantOverride("margin_right", 12);
    margin.AddThemeConstantOverride("margin_top", 7);
    margin.AddThemeConstantOverride("margin_bottom", 7);
    _combineStrip.AddChild(margin);
    margin.AddChild(row);
    _combinePreview = CreateLabel(string.Empty, 11, new Color("cfe3f5"));
    _combinePreview.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
    _combinePreview.VerticalAlignment = VerticalAlignment.Center;
    row.AddChild(_combinePreview);
    _combineButton = new Button { Text = "BİRLEŞTİR", CustomMinimumSize = new Vector2(110, 28) };
    _combineButton.AddThemeFontSizeOverride("font_size", 12);
    _combineButton.Pressed += SendCombine;
    row.AddChild(_combineButton);
    return _combineStrip;
  }

  /// <summary>
  /// With no target, the selected slot is sent as both slots, which asks to combine two runes from
  /// the same stack. The selection is cleared right away instead of waiting for the reply.
  /// </summary>
  private void SendCombine()
  {
    if (_selectedSlot < 0)
      return;
    var secondary = _combineTarget >= 0 ? _combineTarget : _selectedSlot;
    EmitCommand(InventoryCommandKind.Combine, 0, (byte)_selectedSlot, (byte)secondary);
    _selectedSlot = -1;
    _combineTarget = -1;
    ShowHint("Taşlar birleştiriliyor", new Color("91e6c4"));
    Refresh();
  }

  /// <summary>
  /// Shows the strip only for a selection in range, with either a target in range or a stack of at
  /// least 2. A same-stack pair, meaning no target or target equal to selection, still needs a
  /// count of 2 or more. The tuple pairs the preview text from `RuneCrafting.Classify` with whether
  /// the button is disabled.
  /// </summary>
  private void RefreshCombineStrip()
  {
    if (_combineStrip == null || _combinePreview == null || _combineButton == null)
      return;
    var validSelection = _selectedSlot >= 0 && _selectedSlot < _inventory.Bag.Count &&
        (_combineTarget >= 0 && _combineTarget < _inventory.Bag.Count || _inventory.Bag[_selectedSlot].Count >= 2);
    if (!validSelection)
    {
      _combineStrip.Visible = false;
      return;
    }
    var first = _inventory.Bag[_selectedSlot];
    var second = _combineTarget >= 0 ? _inventory.Bag[_combineTarget] : first;
    var sameStack = _combineTarget < 0 || _combineTarget == _selectedSlot;
    if (sameStack && first.Count < 2)
    {
      _combineStrip.Visible = false;
      return;
    }
    var outcome = RuneCrafting.Classify(first, second);
    _combineStrip.Visible = true;
    var defined = (
      outcome == RuneCrafting.Outcome.TierUp ? $"Seviye 2 {RuneDefinition.For(first.Kind).DisplayName} · aynı etki, %35 daha güçlü{(sameStack ? " (aynı yığından iki taş)" : string.Empty)}" :
      outcome == RuneCrafting.Outcome.Hybrid ? $"Hibrit: {RuneDefinition.For(first.Kind).DisplayName} + {RuneDefinition.For(second.Kind).DisplayName} · iki etki, her biri %80 güçte" :
      outcome == RuneCrafting.Outcome.Reroll ? "Farklı yeteneklerin taşları · rastgele yeni bir Seviye 1 taş çıkar" :
      "Bu ikili birleşmez: yalnız saf Seviye 1 taşlar birleştirilebilir",
      outcome == RuneCrafting.Outcome.TierUp || outcome == RuneCrafting.Outcome.Hybrid || outcome == RuneCrafting.Outcome.Reroll ? !_inTown : true);
    _combinePreview.Text = defined.Item1;
    _combineButton.Disabled = defined.Item2;
    if (!_inTown && outcome != RuneCrafting.Outcome.Refused) _combinePreview.Text += " · yalnız şehirde";
  }

  /// <summary>
  /// Moves are sent wherever the player is, since no town check is made; drops onto the same slot
  /// or from an empty slot are ignored.
  /// </summary>
  private void OnBagDropped(byte source, byte target)
  {
    if (source >= _inventory.Bag.Count || target >= _inventory.Bag.Count || source == target || _inventory.Bag[source].IsEmpty)
      return;
    _selectedSlot = -1;
    _combineTarget = -1;
    EmitCommand(InventoryCommandKind.Move, 0, source, target);
  }

  /// <summary>
  /// Socket clicks only equip the rune already chosen in the bag; with none chosen they show a
  /// hint.
  /// </summary>
  private void SocketSelected(ushort abilityId)
  {
    if (_selectedSlot < 0)
    {
      ShowHint("Çantadaki bir taşı sürükle veya önce taşı seç", new Color("f1c57a"));
      return;
    }
    Equip((byte)_selectedSlot, abilityId);
  }

  /// <summary>
  /// Picks the socket from the rune's own ability, so a right click can never target a mismatched
  /// socket.
  /// </summary>
  private void QuickEquip(byte slot)
  {
    if (slot >= _inventory.Bag.Count || _inventory.Bag[slot].IsEmpty)
      return;
    Equip(slot, RuneDefinition.For(_inventory.Bag[slot].Kind).AbilityId);
  }

  /// <summary>
  /// The town check comes first, so outside town the town message appears even for an incompatible
  /// rune. Any failure only changes the hint, and the selection stays.
  /// </summary>
  private void Equip(byte bagSlot, ushort abilityId)
  {
    if (!_inTown)
    {
      ShowHint("Taşlar yalnızca güvenli şehirde kuşanılabilir", new Color("f19a86"));
      return;
    }
    if (bagSlot >= _inventory.Bag.Count || _inventory.Bag[bagSlot].IsEmpty ||
        RuneDefinition.For(_inventory.Bag[bagSlot].Kind).AbilityId != abilityId)
    {
      ShowHint("Bu taş seçilen yetenek yuvasıyla uyumlu değil", new Color("f19a86"));
      return;
    }
    _selectedSlot = -1;
    _combineTarget = -1;
    EmitCommand(InventoryCommandKind.Equip, abilityId, bagSlot);
    ShowHint($"{AbilityName(abilityId)} taşı kuşanılıyor", new Color("91e6c4"));
  }

  /// <summary>
  /// Bit `abilityId - 1` of the mask marks an occupied socket; for example, ability 3 tests bit 2,
  /// value 4. An empty socket sends nothing and shows no hint.
  /// </summary>
  private void Unequip(ushort abilityId)
  {
    if (!_inTown)
    {
      ShowHint("Taşlar yalnızca güvenli şehirde çıkarılabilir", new Color("f19a86"));
      return;
    }
    if ((_inventory.EquippedRuneMask & (1 << (abilityId - 1))) != 0)
    {
      EmitCommand(InventoryCommandKind.Unequip, abilityId, 0);
    }
  }

  private void EmitCommand(InventoryCommandKind kind, ushort abilityId, byte bagSlot, byte targetSlot = 0)
  {
    var command = new InventoryCommand(++_sequence, kind, abilityId, bagSlot, targetSlot);
    CommandRequested?.Invoke(command);
  }

  /// <summary>
  /// Skips work until the panel is in the tree, since widgets built in `_Ready` may not exist yet.
  /// </summary>
  private void Refresh()
  {
    if (!IsInsideTree())
      return;
    for (var i = 0; i < _bagSlots.Length; i++)
    {
      // Example: page p and cell i map to p × `BagSlotsPerPage` + i. An index past the bag end
      // draws a default, empty stack.
      var absoluteSlot = _activeBagPage * RuneInventoryRules.BagSlotsPerPage + i;
      var stack = absoluteSlot >= _inventory.Bag.Count ? default : _inventory.Bag[absoluteSlot];
      _bagSlots[i]?.SetBagIndex((byte)absoluteSlot);
      // A cell is highlighted when it is either the selected slot or the combine target. Hybrid
      // stacks also pass their secondary kind's colour.
      _bagSlots[i]?.Apply(stack, RuneTexture(stack.Kind), RuneColor(stack.Kind), absoluteSlot == _selectedSlot || absoluteSlot == _combineTarget, _inTown, stack.IsHybrid ? RuneColor(stack.SecondaryKind) : default);
      var abilityRow = _bagSlots[i]?.GetParent()?.GetChildOrNull<HBoxContainer>(1);
      var highestAbilityId = stack.IsEmpty ? (ushort)0 : RuneDefinition.For(stack.Kind).AbilityId;
      var icon = abilityRow?.GetNodeOrNull<TextureRect>("AbilityIcon");
      var name = abilityRow?.GetNodeOrNull<Label>("AbilityName");
      if (icon != null)
      {
        icon.Texture = highestAbilityId == 0 ? null : AbilityTexture(highestAbilityId);
        icon.Visible = highestAbilityId != 0;
      }
      if (name != null)
      {
        name.Text = highestAbilityId == 0 ? "BOŞ" : AbilityName(highestAbilityId);
        name.AddThemeColorOverride("font_color", highestAbilityId == 0 ? new Color("596e82") : RuneColor(stack.Kind));
      }
    }
    _pageSelector?.Select(_activeBagPage);
    if (_previousPage != null) _previousPage.Disabled = _activeBagPage == 0;
    if (_nextPage != null) _nextPage.Disabled = _activeBagPage == RuneInventoryRules.CharacterBagPageCount - 1;
    // Assumes ability ids run from `PrimaryId` up to `AbilityCount`. An occupied socket is drawn
    // as a stack of count 1. An empty socket is tinted with its ability's rune colour, and it is
    // highlighted when the selected bag rune belongs to that ability.
    for (ushort abilityId = AbilityCatalog.PrimaryId; abilityId <= RuneInventoryRules.AbilityCount; abilityId++)
    {
      var equipped = (_inventory.EquippedRuneMask & (1 << (abilityId - 1))) != 0;
      RuneDefinition.TryForAbility(abilityId, out var ability);
      var socketIndex = AbilityCatalog.ToIndex(abilityId);
      var rune = equipped && socketIndex < _inventory.EquippedRunes.Count ? _inventory.EquippedRunes[socketIndex] : default;
      var equippedStack = rune.IsEmpty ? default : new RuneStack(rune.Kind, rune.Level, 1, rune.SecondaryKind);
      var compatible = _selectedSlot >= 0 && _selectedSlot < _inventory.Bag.Count &&
        !_inventory.Bag[_selectedSlot].IsEmpty && RuneDefinition.For(_inventory.Bag[_selectedSlot].Kind).AbilityId == abilityId;
      _socketSlots[socketIndex]?.Apply(equippedStack, RuneTexture(equippedStack.Kind), RuneColor(equippedStack.Kind == RuneKind.None ? ability.Kind : equippedStack.Kind), compatible, _inTown, equippedStack.IsHybrid ? RuneColor(equippedStack.SecondaryKind) : default);
    }
    if (_regionBadge != null)
    {
      _regionBadge.Text = _inTown ? "GÜVENLİ BÖLGE" : "ZİNDAN · KİLİTLİ";
      _regionBadge.AddThemeColorOverride("font_color", _inTown ? new Color("80dcb5") : new Color("f0a78a"));
    }
    RefreshCombineStrip();
    // In developer mode the developer hint is kept instead of being overwritten.
    if (_hint != null && !_developerMode)
    {
      _hint.Text = _inTown ? "Taşı sürükle veya seç · İkinci taşa tıklayıp BİRLEŞTİR ile yeni taş üret" : "Çantayı düzenleyebilirsin · Kuşanım ve birleştirme güvenli şehirde açılır";
      _hint.AddThemeColorOverride("font_color", new Color("91a6bc"));
    }
  }

  /// <summary>
  /// Clamps to a valid page and clears the selection, since the selected absolute index would no
  /// longer be on screen.
  /// </summary>
  internal void SelectBagPage(int page)
  {
    _activeBagPage = Math.Clamp(
      page, 0, RuneInventoryRules.CharacterBagPageCount - 1);
    _selectedSlot = -1;
    _combineTarget = -1;
    Refresh();
  }

  /// <summary>
  /// Restores the centred 824 × 564 box set in `_Ready`.
  /// </summary>
  private void ApplyPanelLayout()
  {
    if (_panel == null)
      return;
    _panel.OffsetTop = -282;
    _panel.OffsetBottom = 282;
    _panel.OffsetLeft = -412;
    _panel.OffsetRight = 412;
  }

  /// <summary>
  /// Prefers the per-kind texture from `VisualCatalog` and falls back to an atlas cell at ((kind −
  /// 1) mod `AbilityCount`) + 1. For example, if `AbilityCount` is 6, kind 8 gives (7 % 6) + 1 = 2.
  /// </summary>
  private Texture2D? RuneTexture(RuneKind kind)
  {
    if (kind <= RuneKind.None)
      return null;
    var visualId = RuneDefinition.For(kind).VisualId;
    return VisualCatalog.TryLoadTexture(visualId) ?? _runeTextures[(((int)kind - 1) % RuneInventoryRules.AbilityCount) + 1];
  }

  private void ShowHint(string text, Color color)
  {
    if (_hint == null)
      return;
    _hint.Text = text;
    _hint.AddThemeColorOverride("font_color", color);
  }

  /// <summary>
  /// Returns the `SocketOrder` name, or the generic "YETENEK" for an id not listed there.
  /// </summary>
  private static string AbilityName(ushort abilityId)
  {
    foreach (var item in SocketOrder)
      if (item.AbilityId == abilityId)
        return item.Name;
    return "YETENEK";
  }

  private static Texture2D? AbilityTexture(ushort abilityId)
  {
    return AbilityCatalog.TryGet(abilityId, out var ability) ? VisualCatalog.TryLoadTexture(ability.VisualId) : null;
  }

  /// <summary>
  /// Any kind not listed, `None` included, falls through to the muted default colour.
  /// </summary>
  private static Color RuneColor(RuneKind kind)
  {
    return kind switch
    {
      RuneKind.IceNova => new Color("72dfff"),
      RuneKind.Aegis => new Color("84baff"),
      RuneKind.Beam => new Color("ba80ff"),
      RuneKind.Primary => new Color("59e5ee"),
      RuneKind.Inferno => new Color("ff8a58"),
      RuneKind.Dash => new Color("f6ce70"),
      RuneKind.PiercingSpark => new Color("75e9ff"),
      RuneKind.PrismBeam => new Color("d081ff"),
      RuneKind.PulseWard => new Color("6ee8c9"),
      RuneKind.VolcanicNova => new Color("ff7846"),
      RuneKind.SunLance => new Color("ffd668"),
      RuneKind.EmberTrail => new Color("ff9b43"),
      RuneKind.Markstone => new Color("ffae67"),
      RuneKind.FocusPrism => new Color("728aff"),
      RuneKind.RetaliationCore => new Color("65d7b7"),
      RuneKind.SparkNova => new Color("9f80ff"),
      RuneKind.HunterStar => new Color("e9706d"),
      RuneKind.RiftStone => new Color("91cf68"),
      RuneKind.FrostBolt => new Color("5fc9ff"),
      RuneKind.WardBloom => new Color("7ee0a8"),
      RuneKind.ChainNova => new Color("ffb347"),
      RuneKind.MeteorFall => new Color("d1552f"),
      RuneKind.TempestDash => new Color("8fd7ff"),
      RuneKind.SiphonBeam => new Color("b972ff"),
      RuneKind.SeekerBolt => new Color("ffd166"),
      RuneKind.ZephyrStep => new Color("9be8d8"),
      RuneKind.VortexNova => new Color("7a5cff"),
      RuneKind.Contagion => new Color("8fdf6a"),
      RuneKind.EmberStorm => new Color("ff9d3b"),
      RuneKind.TridentBeam => new Color("b96bff"),
      RuneKind.Bulwark => new Color("f5cf6e"),
      RuneKind.BlinkStep => new Color("7ec6ff"),
      _ => new Color("62798f"),
    };
  }

  /// <summary>
  /// Labels ignore the mouse, so text laid over or beside slots does not block clicks or drops.
  /// </summary>
  private static Label CreateLabel(string text, int size, Color color)
  {
    var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
    label.AddThemeFontSizeOverride("font_size", size);
    label.AddThemeColorOverride("font_color", color);
    return label;
  }

  private static Label CreateBadge(string text, Color color)
  {
    var label = CreateLabel(text, 9, color);
    label.VerticalAlignment = VerticalAlignment.Center;
    return label;
  }

  private static ColorRect CreateSeparator() => new()
  {
    Color = new Color("2a3d4c"),
    CustomMinimumSize = new Vector2(0, 1),
    MouseFilter = Control.MouseFilterEnum.Ignore,
  };

  /// <summary>
  /// Rounds all four corners equally and uses one border width. A shadow of 0 also makes the shadow
  /// colour fully transparent, and the default padding of -1 is written to all four content
  /// margins.
  /// </summary>
  internal static StyleBoxFlat CreateSurface(Color background, Color border, int radius, int borderWidth = 1, int shadow = 0, int padding = -1) => new()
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
    CornerDetail = 8,
    ShadowColor = new Color(0.01f, 0.02f, 0.04f, shadow > 0 ? 0.62f : 0f),
    ShadowSize = shadow,
    ContentMarginLeft = padding,
    ContentMarginTop = padding,
    ContentMarginRight = padding,
    ContentMarginBottom = padding,
  };
}

/// <summary>Sizes of the character rune bag and the ability sockets shown by the panel.</summary>
public static class RuneInventoryRules
{
  /// <summary>
  /// Bag and socket sizes come from shared protocol and catalog constants, so the client layout
  /// matches what the server sends.
  /// </summary>
  public const int BagSlotsPerPage = ProtocolConstants.RuneInventorySlotsPerPage;
  public const int CharacterBagPageCount = ProtocolConstants.RuneInventoryPageCount;
  public const int CharacterBagSlots = ProtocolConstants.RuneInventorySlotCount;
  public const int AbilityCount = AbilityCatalog.AbilityCount;
  /// <summary>
  /// Sets only the grid's column count; rows follow from `BagSlotsPerPage` divided among these
  /// columns.
  /// </summary>
  public const int BagColumns = 4;
}
