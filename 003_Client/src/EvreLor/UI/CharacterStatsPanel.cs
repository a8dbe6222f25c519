/*
 * Builds a right-docked character panel in code, with health, mana and stone badges, a two-column
 * grid of six damage-stat cards, and a second page that lists the equipped runes. _Ready creates
 * the node tree once and keeps references to its labels, cards, pages and button in fields, so
 * later calls only change text or visibility. Apply takes an inventory snapshot, fits its equipped
 * runes to RuneInventoryRules.AbilityCount entries and calls Refresh. Refresh recomputes the
 * totals through RuneLoadoutStats.Calculate and rebuilds the rune list. Toggle and Close switch
 * visibility, reset the panel to the profile page and raise OpenChanged.
 */
using Godot;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using System;
using System.Linq;

namespace EvreLor.UI;

public partial class CharacterStatsPanel : CanvasLayer
{
    /// <summary>
    /// BuildStatsGrid fills these cards in the order of its rows array, and Refresh writes a fixed
    /// stat to each index, so the two orders must stay matched.
    /// </summary>
    private readonly CharacterStatCard[] _statCards = new CharacterStatCard[6];
    /// <summary>
    /// These fields are assigned in _Ready, so methods that can run before it (UpdateVitals,
    /// FitToViewport, ShowStonesPage, Refresh) check them for null first.
    /// </summary>
    private PanelContainer _frame = null!;
    private Label _health = null!;
    private Label _mana = null!;
    private Label _stoneCount = null!;
    private VBoxContainer _stoneList = null!;
    private VBoxContainer _profilePage = null!;
    private VBoxContainer _stonesPage = null!;
    private Button _stonesButton = null!;
    /// <summary>
    /// Holds exactly AbilityCount entries, indexed by ability slot, and starts as default values
    /// until Apply replaces it.
    /// </summary>
    private EquippedRune[] _equipped = new EquippedRune[RuneInventoryRules.AbilityCount];

    /// <summary>
    /// Sets the display order of rows on the stones page; each ability id is turned into a slot
    /// through AbilityCatalog.ToIndex, so this order need not follow slot order.
    /// </summary>
    private static readonly (ushort AbilityId, string Name, string Key)[] SocketOrder =
    [
        (AbilityCatalog.PrimaryId, "TEMEL ATIŞ", "SOL TIK"),
        (AbilityCatalog.ArcaneBeamId, "ARKAN LAZER", "SAĞ TIK"),
        (AbilityCatalog.ShieldId, "ALEV KALKANI", "Q"),
        (AbilityCatalog.FireNovaId, "NOVA", "E"),
        (AbilityCatalog.InfernoVolleyId, "ALEV YAĞMURU", "R"),
        (AbilityCatalog.FlameDashId, "ALEV ATILIMI", "SPACE"),
    ];

    /// <summary>
    /// Carries the panel's new visibility; Close raises it only when it actually hid the panel.
    /// </summary>
    public event Action<bool>? OpenChanged;

    public override void _Ready()
    {
        // Layer 29 draws above canvas layers with lower numbers, and the panel stays hidden until
        // Toggle shows it.
        Layer = 29;
        Visible = false;
        // Anchors to the right edge; FitToViewport later moves the top and bottom anchors to 0.5
        // to centre the panel vertically, and Stop keeps clicks on the panel from reaching
        // controls behind it.
        _frame = new PanelContainer
        {
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 0, AnchorBottom = 1,
            MouseFilter = Control.MouseFilterEnum.Stop, ClipContents = true,
        };
        _frame.AddThemeStyleboxOverride("panel",
            RuneInventoryPanel.CreateSurface(new Color("0b1522f8"), new Color("39536b"), 16, 1, 18));
        AddChild(_frame);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 22);
        margin.AddThemeConstantOverride("margin_right", 22);
        margin.AddThemeConstantOverride("margin_top", 20);
        margin.AddThemeConstantOverride("margin_bottom", 20);
        _frame.AddChild(margin);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 13);
        margin.AddChild(root);
        root.AddChild(BuildHeader());
        root.AddChild(BuildVitals());
        root.AddChild(CreateSeparator());
        // Both pages sit in the same column, but BuildStonesPage creates its page hidden, so only
        // the profile page shows at first.
        _profilePage = BuildProfilePage();
        root.AddChild(_profilePage);
        _stonesPage = BuildStonesPage();
        root.AddChild(_stonesPage);

        // Runs FitToViewport again on every viewport resize so the panel keeps its size limits and
        // right-edge margin.
        GetViewport().SizeChanged += FitToViewport;
        FitToViewport();
        // If Apply ran before _Ready, its Refresh returned early, so this call fills the cards and
        // list from whatever _equipped holds.
        Refresh();
    }

    public void Toggle()
    {
        Visible = !Visible;
        // Each opening starts on the profile page with a fresh layout and fresh totals.
        if (Visible)
        {
            ShowStonesPage(false);
            FitToViewport();
            Refresh();
        }
        OpenChanged?.Invoke(Visible);
    }

    public bool Close()
    {
        // Returning false when the panel is already hidden lets a caller tell whether this call
        // closed anything.
        if (!Visible)
            return false;
        Visible = false;
        ShowStonesPage(false);
        OpenChanged?.Invoke(false);
        return true;
    }

    public void Apply(PlayerInventorySnapshot inventory)
    {
        // Take drops entries past AbilityCount and Resize pads with default values, so four runes
        // become a six-entry array whose last two are defaults, and eight runes keep only the
        // first six.
        _equipped = inventory.EquippedRunes.Take(RuneInventoryRules.AbilityCount).ToArray();
        if (_equipped.Length < RuneInventoryRules.AbilityCount)
            Array.Resize(ref _equipped, RuneInventoryRules.AbilityCount);
        Refresh();
    }

    /// <summary>
    /// Only rewrites text and stores nothing, so calls made before _Ready are dropped and the
    /// badges read "0 / 0" until the next call.
    /// </summary>
    public void UpdateVitals(ushort health, ushort maxHealth, ushort mana, ushort maxMana)
    {
        if (_health != null)
            _health.Text = $"CAN  {health} / {maxHealth}";
        if (_mana != null)
            _mana.Text = $"MANA  {mana} / {maxMana}";
    }

    /// <summary>
    /// With a 1280×720 viewport, margin is min(18, max(8, 25.6)) = 18, width is min(430, max(288,
    /// 1244)) = 430 and height is min(548, max(420, 684)) = 548, giving offsets of -448 and -18
    /// horizontally and ±274 vertically. Height never drops below 420, so on a 300-pixel-tall
    /// viewport the panel extends past the top and bottom.
    /// </summary>
    private void FitToViewport()
    {
        if (_frame == null)
            return;
        Vector2 size = GetViewport().GetVisibleRect().Size;
        float margin = Math.Min(18f, Math.Max(8f, size.X * 0.02f));
        float width = Math.Min(430f, Math.Max(288f, size.X - margin * 2f));
        float height = Math.Min(548f, Math.Max(420f, size.Y - margin * 2f));
        _frame.OffsetLeft = -width - margin;
        _frame.OffsetRight = -margin;
        _frame.AnchorTop = 0.5f; _frame.AnchorBottom = 0.5f;
        _frame.OffsetTop = -height * 0.5f; _frame.OffsetBottom = height * 0.5f;
    }

    private Control BuildHeader()
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        var title = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        title.AddThemeConstantOverride("separation", 1);
        title.AddChild(Label("KARAKTER", 21, new Color("eef7ff")));
        title.AddChild(Label("SAVAŞ PROFİLİ  ·  ESC İLE KAPAT", 9, new Color("8199ae")));
        row.AddChild(title);
        var close = new Button
        {
            Text = "×", Flat = true, CustomMinimumSize = new Vector2(34, 34),
            TooltipText = "Karakter panelini kapat",
        };
        close.AddThemeFontSizeOverride("font_size", 23);
        close.AddThemeColorOverride("font_color", new Color("91a9bc"));
        close.AddThemeColorOverride("font_hover_color", new Color("f1f8ff"));
        // The lambda drops Close's return value, because a click on the button needs no result.
        close.Pressed += () => Close();
        row.AddChild(close);
        return row;
    }

    private Control BuildVitals()
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 7);
        _health = VitalBadge("CAN  0 / 0", new Color("ef7180"));
        _mana = VitalBadge("MANA  0 / 0", new Color("70b9ff"));
        // The starting text shows a fixed 6, and Refresh replaces it with the live count over
        // AbilityCount.
        _stoneCount = VitalBadge("TAŞ  0 / 6", new Color("63ddc8"));
        row.AddChild(_health); row.AddChild(_mana); row.AddChild(_stoneCount);
        return row;
    }

    private Control BuildStatsGrid()
    {
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        var rows = new[]
        {
            ("BÜYÜ HASARI", new Color("65e6ff"),
                "Bütün oyuncu büyü hasarlarına ilk uygulanan genel çarpandır. DoT, combo ve geçici etkiler de önce bu bonustan yararlanır."),
            ("ZAMANLI HASAR", new Color("ff9b58"),
                "Yanma ve diğer zamanlı hasar tiklerine ayrıca uygulanır. Zamanlı tikler kritik vuramaz."),
            ("KRİTİK İHTİMALİ", new Color("eec96e"),
                "Kritik vurabilen doğrudan atışların genel şansıdır. Koşullu taş etkileri gerektiğinde bu değerin üstüne eklenir."),
            ("KRİTİK BONUS HASAR", new Color("ffcf70"),
                "Kritik vuruş gerçekleştiğinde kuşanılmış taşlardan gelen ek hasardır. Kritik ihtimalini artırmaz; yalnızca oluşan kritiği güçlendirir."),
            ("GEÇİCİ ETKİ", new Color("9c8cff"),
                "Kalkan yansıması ve misilleme patlaması gibi yetenekten sonra oluşan geçici hasarları güçlendirir."),
            ("COMBO HASARI", new Color("ef7ec8"),
                "Combo olarak çözülen vuruşları güçlendirir. Doğrudan combo vuruşu kritik olabilir; ayrı işaret/odak ek hasarı kritik vurmaz."),
        };
        // The rows array and _statCards both have six entries; a row added here without enlarging
        // _statCards would throw IndexOutOfRangeException.
        for (int i = 0; i < rows.Length; i++)
        {
            var item = rows[i];
            _statCards[i] = new CharacterStatCard(item.Item1, item.Item2, item.Item3);
            grid.AddChild(_statCards[i]);
        }
        return grid;
    }

    private static Control BuildFormulaHint()
    {
        var outer = new PanelContainer();
        outer.AddThemeStyleboxOverride("panel", RuneInventoryPanel.CreateSurface(new Color("102033"), new Color("274258"), 9, 1, 0));
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 11); margin.AddThemeConstantOverride("margin_right", 11);
        margin.AddThemeConstantOverride("margin_top", 8); margin.AddThemeConstantOverride("margin_bottom", 8);
        outer.AddChild(margin);
        // Fixed text describing the damage order; nothing here is computed from the loadout.
        var text = Label("HASAR SIRASI  ·  Temel × Büyü Hasarı × Tür Bonusu × Kritik", 9, new Color("a8bed0"));
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        margin.AddChild(text);
        return outer;
    }

    private VBoxContainer BuildProfilePage()
    {
        var page = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        page.AddThemeConstantOverride("separation", 11);
        page.AddChild(SectionTitle("HASAR PROFİLİ", "Kuşanılmış taşlardan gelen güncel toplamlar"));
        page.AddChild(BuildStatsGrid());
        page.AddChild(BuildFormulaHint());
        // An expanding, mouse-transparent spacer pushes the stones button to the bottom of the
        // page.
        var spacer = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        page.AddChild(spacer);
        // Refresh rewrites this text with the equipped count, so the label set here shows only
        // until the first refresh.
        _stonesButton = new Button
        {
            Name = "CharacterStonesButton",
            Text = "TAKILI TAŞLARI GÖR   →",
            CustomMinimumSize = new Vector2(0, 43),
            FocusMode = Control.FocusModeEnum.None,
        };
        _stonesButton.AddThemeFontSizeOverride("font_size", 11);
        _stonesButton.AddThemeColorOverride("font_color", new Color("b9d8dc"));
        _stonesButton.AddThemeColorOverride("font_hover_color", new Color("e8fffb"));
        _stonesButton.AddThemeStyleboxOverride("normal",
            RuneInventoryPanel.CreateSurface(new Color("102131"), new Color("315366"), 9, 1, 0));
        _stonesButton.AddThemeStyleboxOverride("hover",
            RuneInventoryPanel.CreateSurface(new Color("153044"), new Color("55dcca"), 9, 1, 4));
        _stonesButton.AddThemeStyleboxOverride("pressed",
            RuneInventoryPanel.CreateSurface(new Color("0d1b29"), new Color("55dcca"), 9, 1, 0));
        _stonesButton.Pressed += () => ShowStonesPage(true);
        page.AddChild(_stonesButton);
        return page;
    }

    private VBoxContainer BuildStonesPage()
    {
        // Starts hidden; ShowStonesPage switches it with the profile page, keeping exactly one of
        // the two visible.
        var page = new VBoxContainer { Visible = false, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        page.AddThemeConstantOverride("separation", 11);
        var back = new Button
        {
            Text = "←  SAVAŞ PROFİLİNE DÖN", Flat = true, Alignment = HorizontalAlignment.Left,
            CustomMinimumSize = new Vector2(0, 28), FocusMode = Control.FocusModeEnum.None,
        };
        back.AddThemeFontSizeOverride("font_size", 10);
        back.AddThemeColorOverride("font_color", new Color("72d9cb"));
        back.AddThemeColorOverride("font_hover_color", new Color("e8fffb"));
        back.Pressed += () => ShowStonesPage(false);
        page.AddChild(back);
        page.AddChild(SectionTitle("TAKILI TAŞLAR", "Özel etki yeteneğe, genel pasif bonus karaktere aittir"));
        page.AddChild(CreateSeparator());
        // Turning off horizontal scrolling keeps the rows at panel width, while the list scrolls
        // vertically once it outgrows the page.
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        page.AddChild(scroll);
        _stoneList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _stoneList.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_stoneList);
        return page;
    }

    private void ShowStonesPage(bool show)
    {
        if (_profilePage != null)
            _profilePage.Visible = !show;
        if (_stonesPage != null)
            _stonesPage.Visible = show;
    }

    private void Refresh()
    {
        // Returns until _Ready has built the cards and the list.
        if (_statCards[0] == null || _stoneList == null)
            return;
        // The whole array goes to Calculate, empty sockets included.
        var magic = RuneLoadoutStats.Calculate(_equipped);
        _statCards[0].SetValue(Signed(magic.NormalDamagePercent), "Kuşanılmış taş bonusu");
        _statCards[1].SetValue(Signed(magic.DamageOverTimePercent), "Kuşanılmış taş bonusu");
        // Crit chance is shown as a plain percentage with no sign; the other five go through
        // Signed.
        _statCards[2].SetValue($"%{magic.CriticalHitChancePercent}", "Kuşanılmış taş bonusu");
        _statCards[3].SetValue(Signed(magic.CriticalDamagePercent), "Kuşanılmış taş bonusu");
        _statCards[4].SetValue(Signed(magic.TemporaryEffectDamagePercent), "Kuşanılmış taş bonusu");
        _statCards[5].SetValue(Signed(magic.ComboDamagePercent), "Kuşanılmış taş bonusu");
        int equipped = _equipped.Count(socket => !socket.IsEmpty);
        if (_stoneCount != null)
            _stoneCount.Text = $"TAŞ  {equipped} / {RuneInventoryRules.AbilityCount}";
        if (_stonesButton != null)
            _stonesButton.Text = $"TAKILI TAŞLARI GÖR   {equipped}/{RuneInventoryRules.AbilityCount}   →";
        // QueueFree deletes the old rows at the end of the frame, so they stay in GetChildren for
        // the rest of this call while the new rows are added after them.
        foreach (Node child in _stoneList.GetChildren())
            child.QueueFree();
        // With no stones equipped, the list shows a single wrapped hint instead of rows, and the
        // method stops here.
        if (equipped == 0)
        {
            var empty = Label("Henüz takılı taş yok. Taş envanterini I ile açabilirsin.", 11, new Color("7f96aa"));
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _stoneList.AddChild(empty);
            return;
        }
        foreach (var item in SocketOrder)
        {
            // Skips ids whose index falls outside the array, and empty sockets, so only filled
            // sockets get a row.
            int slot = AbilityCatalog.ToIndex(item.AbilityId);
            if (slot >= 0 && slot < _equipped.Length && !_equipped[slot].IsEmpty)
                _stoneList.AddChild(new CharacterRuneRow(item.Name, item.Key, _equipped[slot]));
        }
    }

    private static int Combined(int general, int specific) =>
        (int)Math.Round(((1 + general / 100.0) * (1 + specific / 100.0) - 1) * 100, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Puts the percent sign before the number, with an explicit sign: 15 gives "+%15", -5 gives
    /// "-%5" and 0 gives "+%0".
    /// </summary>
    private static string Signed(int value) => value < 0 ? $"-%{Math.Abs(value)}" : $"+%{value}";

    /// <summary>
    /// Tints the badge background and border with the text colour at alpha 0.08 and 0.34, and
    /// stretches the badge so the three badges share the row.
    /// </summary>
    private static Label VitalBadge(string text, Color color)
    {
        Label label = Label(text, 10, color);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.AddThemeStyleboxOverride("normal",
            RuneInventoryPanel.CreateSurface(new Color(color.R, color.G, color.B, 0.08f),
                new Color(color.R, color.G, color.B, 0.34f), 7, 1, 0));
        label.AddThemeConstantOverride("outline_size", 0);
        label.CustomMinimumSize = new Vector2(0, 26);
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    private static Control SectionTitle(string title, string subtitle)
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 1);
        box.AddChild(Label(title, 12, new Color("dceaf4")));
        var subtitleLabel = Label(subtitle, 9, new Color("758da2"));
        subtitleLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(subtitleLabel);
        return box;
    }

    /// <summary>
    /// Every label ignores the mouse, so text never takes clicks meant for the controls around it.
    /// </summary>
    private static Label Label(string text, int size, Color color)
    {
        var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>
    /// A one-pixel-high coloured bar that ignores the mouse, used as a divider.
    /// </summary>
    private static ColorRect CreateSeparator() =>
        new ColorRect { Color = new Color("293e51"), CustomMinimumSize = new Vector2(0, 1),
            MouseFilter = Control.MouseFilterEnum.Ignore };
}
