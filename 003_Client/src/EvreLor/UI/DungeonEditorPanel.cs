/*
 * Builds and drives the dungeon editor overlay as a Godot CanvasLayer whose whole widget tree is
 * created in code during _Ready. The panel keeps one DungeonEditorViewState snapshot, replaced
 * wholesale through Open or Apply. Refresh then rewrites the header, budget bar, summary text and
 * button states, and rebuilds only the selected tab; other tabs are rebuilt when TabChanged
 * selects them. The panel never edits the state itself: every edit, run, commit, reset or
 * checkpoint choice leaves as an event, and the display changes only when a new snapshot arrives.
 * SetPartyControl supplies leader and readiness flags, which gate the action buttons and the
 * mutation path.
 */
using TorlaRia.Shared.Gameplay;
using EvreLor.Gameplay;
using Godot;
using static Godot.Control;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvreLor.UI;

public partial class DungeonEditorPanel : CanvasLayer
{
    private sealed partial class BudgetBar(DungeonEditorPanel owner) : Control
    {
        /// <summary>
        /// Drawing is delegated to the owning panel so that DrawBudget can read the panel's current
        /// _state; the bar itself holds no data beyond the owner reference from its primary
        /// constructor.
        /// </summary>
        public override void _Draw() => owner.DrawBudget(this);
        public override void _Notification(int what)
        {
            // DrawBudget scales every rectangle to the bar's current size, so without a redraw on
            // resize the bar would keep geometry from its old width.
            if (what == NotificationResized) QueueRedraw();
        }
    }

    private sealed partial class ComparisonSlider : HSlider
    {
        /// <summary>
        /// -1 means no earlier setting to mark; _Draw skips the marker for any negative value.
        /// </summary>
        public int PreviousStep { get; set; } = -1;

        public override void _Draw()
        {
            // The range check also prevents a division by zero when MaxValue equals MinValue.
            if (PreviousStep < 0 || MaxValue <= MinValue) return;
            // Example: MinValue 0, MaxValue 10, PreviousStep 4 gives ratio 0.4; with a 116 px wide
            // slider, x = 8 + (116 − 16) × 0.4 = 48. Out-of-range steps are clamped to the ends.
            var ratio = (float)Math.Clamp((PreviousStep - MinValue) / (MaxValue - MinValue), 0.0, 1.0);
            var x = 8f + (Size.X - 16f) * ratio;
            // A gold vertical tick with a small dot at its top marks where the previous setting
            // sat, drawn over the standard slider.
            DrawLine(new Vector2(x, 2f), new Vector2(x, Size.Y - 2f), Gold, 2f);
            DrawCircle(new Vector2(x, 3f), 3f, Gold);
        }
    }

    /// <summary>
    /// A default-constructed state lets the Refresh at the end of _Ready run before any Open call
    /// supplies real data.
    /// </summary>
    private DungeonEditorViewState _state = new();
    /// <summary>
    /// Both flags default to true, so a panel that never receives SetPartyControl behaves like a
    /// solo leader whose team is ready.
    /// </summary>
    private bool _partyLeader = true;
    private bool _partyReady = true;
    /// <summary>
    /// These widgets are null until _Ready builds them, which is why Refresh checks each one before
    /// writing to it.
    /// </summary>
    private Label _level, _status, _budgetValue, _budgetHint, _creatureTotal, _dropSummary, _partyHint;
    private BudgetBar _budgetBar;
    private TabContainer _tabs;
    private VBoxContainer _stageBody, _dropBody, _runeBody, _checkpointBody;
    /// <summary>
    /// _restorePrevious and _reset point into tab content that is freed and recreated on every tab
    /// rebuild, so they refer to the latest copy only.
    /// </summary>
    private Button _test, _commit, _start, _reset, _restorePrevious;
    /// <summary>
    /// Non-null only while the reset confirmation overlay exists; ConfirmReset uses it to refuse
    /// opening a second overlay.
    /// </summary>
    private Control _resetConfirmation;
    private PanelContainer _shell;
    private Control _screenRoot;
    private const string RuneAtlasPath = "res://Assets/Items/DallevexRuneV1/rune_icons_v1.png";
    /// <summary>
    /// Slot 0 stays empty; LoadRuneTextures fills slots 1 through 6 from the atlas, and RuneTexture
    /// indexes from 1 as well.
    /// </summary>
    private readonly Texture2D[] _runeTextures = new Texture2D[RuneInventoryRules.AbilityCount + 1];
    private static readonly Color Cyan = new("69dce0");
    private static readonly Color Mint = new("82dfb7");
    private static readonly Color Gold = new("e8bd63");
    private static readonly Color Red = new("ef7f72");
    private static readonly Color Text = new("e8f1fb");
    private static readonly Color Muted = new("8ea3b8");

    /// <summary>
    /// These events are the panel's only outbound channel; raising them does not change _state
    /// here.
    /// </summary>
    public event Action CloseRequested;
    public event Action TestRequested;
    public event Action CommitRequested;
    public event Action StartRequested;
    public event Action ResetRequested;
    public event Action RestorePreviousRequested;
    /// <summary>
    /// Carries the checkpoint level chosen for replay.
    /// </summary>
    public event Action<byte> CheckpointRequested;
    public event Action<DungeonEditorMutation> MutationRequested;
    public bool IsOpen => Visible;

    /// <summary>
    /// Layer 32 draws the editor above canvas layers with lower numbers. The panel starts hidden
    /// until Open. Rune textures load first because the Refresh at the end of this method rebuilds
    /// a tab that asks for them.
    /// </summary>
    public override void _Ready()
    {
        Layer = 32;
        Visible = false;
        LoadRuneTextures();

        // The root ignores the mouse itself, while the full-screen dim rect beneath the shell
        // stops clicks from reaching whatever lies under the editor.
        _screenRoot = new Control { MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        AddChild(_screenRoot);
        _screenRoot.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var dim = new ColorRect { Color = new Color(0.012f, 0.022f, 0.034f, 0.70f), MouseFilter = MouseFilterEnum.Stop };
        _screenRoot.AddChild(dim);
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // All four anchors sit at the centre, so the offsets that ResizeShell writes define a box
        // centred on the screen.
        _shell = new PanelContainer { AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f, MouseFilter = MouseFilterEnum.Stop };
        _shell.AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("0b1522fa"), new Color("36546c"), 18, 1, 18));
        _screenRoot.AddChild(_shell);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 19); margin.AddThemeConstantOverride("margin_right", 19);
        margin.AddThemeConstantOverride("margin_top", 13); margin.AddThemeConstantOverride("margin_bottom", 13);
        _shell.AddChild(margin);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 10);
        margin.AddChild(root);
        root.AddChild(BuildHeader());
        root.AddChild(Line());
        root.AddChild(BuildOverview());
        // The container is kept because Refresh, ShowDropDetails and ApplyRuneConditions read or
        // set its current tab.
        _tabs = BuildTabs();
        root.AddChild(_tabs);
        root.AddChild(Line());
        root.AddChild(BuildFooter());
        // This subscription is removed in _ExitTree; it keeps the shell sized to the viewport
        // while the panel exists.
        GetViewport().SizeChanged += ResizeShell;
        ResizeShell();
        // Fills the freshly built placeholders from the current state.
        Refresh();
    }

    public override void _ExitTree()
    {
        // The viewport may already be gone during teardown, so the unsubscribe is guarded.
        var viewport = GetViewport();
        if (viewport != null) viewport.SizeChanged -= ResizeShell;
    }

    public override void _UnhandledInput(InputEvent input)
    {
        // ui_cancel closes the panel only while it is visible, and marking the input handled stops
        // other unhandled-input listeners from reacting to the same press.
        if (Visible && input.IsActionPressed("ui_cancel"))
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Resizing before showing makes the shell match the current viewport even if the window
    /// changed while hidden.
    /// </summary>
    public void Open(DungeonEditorViewState state)
    {
        _state = state;
        ResizeShell();
        Visible = true;
        Refresh();
    }

    internal void ShowDropDetails()
    {
        // Index 1 is the drop tab, given the order in which BuildTabs adds the columns.
        if (_tabs != null) _tabs.CurrentTab = 1;
    }

    internal void ScrollDropDetails(int pixels)
    {
        // The body's parent is the ScrollContainer created by ScrollColumn; the pattern match
        // makes this a no-op before the tabs exist.
        if (_dropBody?.GetParent() is ScrollContainer scroll) scroll.ScrollVertical = pixels;
    }

    /// <summary>
    /// Same as Open but leaves visibility and size alone, for pushing a new snapshot into a panel
    /// that may already be showing.
    /// </summary>
    public void Apply(DungeonEditorViewState state)
    {
        _state = state;
        Refresh();
    }

    public void SetPartyControl(bool leader, bool allReady, int memberCount)
    {
        _partyLeader = leader;
        // A team of one or fewer counts as ready regardless of allReady; for example, a solo
        // leader with allReady false can still start.
        _partyReady = memberCount <= 1 || allReady;
        // The hint picks the first true case: non-leader guidance, then a waiting message naming
        // the member count, then a team-ready or solo-ready line.
        if (_partyHint != null)
            _partyHint.Text = !_partyLeader
                ? "Ayarları inceleyip lidere koşu isteği gönderebilirsin. Düzeni lider değiştirir; takım panelinden hazır ol."
                : !_partyReady
                    ? $"Takım bekleniyor: {memberCount} oyuncunun tamamı Hazır Ol düğmesini kullanmalı."
                    : memberCount > 1 ? "Takım hazır — koşuyu başlatabilirsin." : "Solo koşu başlatılabilir.";
        // Re-runs the button gating with the new leader and readiness flags.
        Refresh();
    }

    /// <summary>
    /// Reached from the close button and from ui_cancel; the current state is kept, so a later
    /// Apply or Open still has the last snapshot.
    /// </summary>
    public void Close()
    {
        Visible = false;
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Notices share the party hint label, so the next SetPartyControl call overwrites them.
    /// </summary>
    public void ShowNotice(string text)
    {
        if (_partyHint != null) _partyHint.Text = text;
    }

    private Control BuildHeader()
    {
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);

        var titles = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        titles.AddThemeConstantOverride("separation", 2);
        titles.AddChild(Label("GELİŞEN ZİNDAN", 20, Text));
        titles.AddChild(Label("Aşamaları ayarla, minimum zorluğu karşıla ve hangi taşların düşebileceğini seç.", 10, Muted, true));
        header.AddChild(titles);

        // Badge texts are placeholders; Refresh rewrites both the status and level badges from the
        // state.
        _status = Badge("HAZIRLIK", Mint);
        header.AddChild(_status);
        _level = Badge("SEVİYE 1 / 10", Cyan);
        header.AddChild(_level);

        var close = new Button { Name = "EditorClose", Text = "×", Flat = true, CustomMinimumSize = new Vector2(38f, 38f), TooltipText = "Editörü kapat" };
        close.AddThemeFontSizeOverride("font_size", 22);
        close.AddThemeColorOverride("font_color", Muted);
        close.AddThemeColorOverride("font_hover_color", Text);
        // The close button goes through Close, so it raises CloseRequested like the cancel key.
        close.Pressed += () => Close();
        header.AddChild(close);
        return header;
    }

    /// <summary>
    /// Lays out a fixed-width difficulty card beside an expanding creature and reward summary; the
    /// label texts set here are placeholders until Refresh runs.
    /// </summary>
    private Control BuildOverview()
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);

        var budgetCard = Card(new Vector2(430f, 82f));
        var budget = new VBoxContainer();
        budget.AddThemeConstantOverride("separation", 4);
        var budgetTop = new HBoxContainer();
        budgetTop.AddChild(Label("MİNİMUM ZORLUK", 11, Muted));
        budgetTop.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _budgetValue = Label("%0,0 · MİNİMUM %0", 12, Gold);
        budgetTop.AddChild(_budgetValue);
        budget.AddChild(budgetTop);
        // ClipContents trims the required-difficulty marker, which DrawBudget draws 2 px above and
        // below the bar.
        _budgetBar = new BudgetBar(this) { CustomMinimumSize = new Vector2(0f, 15f), MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        budget.AddChild(_budgetBar);
        _budgetHint = Label("Minimum zorluk şartını karşıla", 10, Muted);
        budget.AddChild(_budgetHint);
        budgetCard.AddChild(budget);
        row.AddChild(budgetCard);

        var summary = Card(new Vector2(0f, 82f));
        summary.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 3);
        box.AddChild(Label("YARATIK VE ÖDÜL", 11, Muted));
        _creatureTotal = Label("260 / 600 YARATIK", 17, Text);
        box.AddChild(_creatureTotal);
        _dropSummary = Label("Taş ihtimali hesaplanıyor…", 9, new Color("78bfc5"), true);
        box.AddChild(_dropSummary);
        summary.AddChild(box);
        row.AddChild(summary);
        return row;
    }

    /// <summary>
    /// Each tab is a ScrollContainer from ScrollColumn; TabContainer titles each tab from that
    /// child's Name. The order of AddChild calls sets indices 0–3, which RebuildSelectedTab's
    /// switch relies on.
    /// </summary>
    private TabContainer BuildTabs()
    {
        var tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0f, 268f), MouseFilter = MouseFilterEnum.Stop };
        tabs.AddThemeFontSizeOverride("font_size", 12);
        tabs.AddThemeColorOverride("font_selected_color", Cyan);
        tabs.AddThemeColorOverride("font_unselected_color", Muted);
        _stageBody = ScrollColumn("AŞAMALAR");
        tabs.AddChild(_stageBody.GetParent());
        _dropBody = ScrollColumn("TAŞ DÜŞÜŞÜ");
        tabs.AddChild(_dropBody.GetParent());
        _runeBody = ScrollColumn("TAŞ KOŞULLARI");
        tabs.AddChild(_runeBody.GetParent());
        _checkpointBody = ScrollColumn("CHECKPOINTLER · SIFIRLA");
        tabs.AddChild(_checkpointBody.GetParent());
        // Changing tabs rebuilds the newly selected tab from the current state, so tabs not shown
        // are never rebuilt by Refresh.
        tabs.TabChanged += RebuildSelectedTab;
        return tabs;
    }

    private Control BuildFooter()
    {
        var footer = new VBoxContainer();
        footer.AddThemeConstantOverride("separation", 7);
        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 12);
        var note = Label("Deneme koşusu ilerleme, ödül veya checkpoint kazandırmaz. Taşlar yalnız zindanı bitirince düşer.", 10, Muted);
        note.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        note.VerticalAlignment = VerticalAlignment.Center;
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        top.AddChild(note);
        // Starts empty; SetPartyControl and ShowNotice fill it later.
        _partyHint = Label(string.Empty, 10, Gold);
        _partyHint.CustomMinimumSize = new Vector2(210f, 0f);
        _partyHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        top.AddChild(_partyHint);
        footer.AddChild(top);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 10);
        actions.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        // The three action buttons only raise events; Refresh decides whether each is enabled and
        // which label it shows.
        _test = ActionButton("DENEME KOŞUSU", Cyan);
        _test.Name = "EditorTest";
        _test.Pressed += () => TestRequested?.Invoke();
        actions.AddChild(_test);
        _commit = ActionButton("DÜZENİ ONAYLA", Gold);
        _commit.Pressed += () => CommitRequested?.Invoke();
        actions.AddChild(_commit);
        _start = ActionButton("KOŞUYU BAŞLAT", Mint);
        _start.Name = "EditorStart";
        _start.Pressed += () => StartRequested?.Invoke();
        actions.AddChild(_start);
        footer.AddChild(actions);
        return footer;
    }

    private void Refresh()
    {
        // Keeps Refresh from touching widgets before the node has finished its ready step.
        if (!IsNodeReady()) return;
        if (_level != null) _level.Text = $"SEVİYE {_state.Level} / {_state.MaxLevel}";
        if (_status != null)
        {
            // Precedence: a running test wins over a locked design, which wins over the
            // server-supplied status text.
            _status.Text = _state.IsTestRunning ? "TEST KOŞUSU" : _state.IsLocked ? "TASARIM KİLİTLİ" : _state.StatusText.ToUpperInvariant();
            _status.AddThemeColorOverride("font_color", _state.IsTestRunning ? Gold : _state.IsLocked ? Red : Mint);
        }
        // Example: spent 42.35 and required 60 display as "%42.4 · MİNİMUM %60".
        if (_budgetValue != null) _budgetValue.Text = $"%{_state.SpentDifficultyPercent:0.0} · MİNİMUM %{_state.RequiredDifficultyPercent:0}";
        _budgetBar?.QueueRedraw();
        if (_budgetHint != null)
        {
            // Remaining values of 0.05 or less count as met, so a remainder that would print as
            // "%0.0" or "%0.1" is not reported as still needed; 0.06, for instance, still asks for
            // "%0.1".
            _budgetHint.Text = _state.IsLocked ? "Bu seviye onaylandı; düzenleme kapalı."
                : _state.RemainingDifficultyPercent <= 0.05f ? "Minimum zorluk şartı tamamlandı."
                : $"Minimum zorluk şartı için %{_state.RemainingDifficultyPercent:0.0} daha gerekli.";
            _budgetHint.AddThemeColorOverride("font_color", _state.RemainingDifficultyPercent <= 0.05f ? Mint : Muted);
        }
        if (_creatureTotal != null)
        {
            // Math.Max(1, …) avoids dividing by a zero capacity; for example, 390 creatures
            // against a capacity of 600 display as %65.
            _creatureTotal.Text = $"YARATIK %{_state.CreatureTotal * 100f / Math.Max(1, _state.CreatureCapacity):0} · "
                + $"SÜRÜ CANI +%{_state.PopulationHealthBonusPercent:0} · HASAR +%{_state.PopulationDamageBonusPercent:0}";
            _creatureTotal.TooltipText = "260 yaratığın üzerindeki her yoğunluk kademesi yalnızca yeni hedef eklemez; "
                + "tüm sürünün canını ve hasarını da artırır.";
        }
        if (_dropSummary != null)
        {
            // The pool-based estimate appears only when at least one rune is in the pool;
            // otherwise the text reports an empty pool and the 1–DropCap range.
            _dropSummary.Text = _state.RuneConditions.Any(rune => rune.IsInPool)
                ? $"Tam temizleme: en az 1 · en fazla {_state.DropCap} taş · tahmini ortalama {_state.ExpectedDrops:0.00}"
                : $"Taş havuzu boş · koşul karşılandığında 1–{_state.DropCap} taş kazanabilirsin";
        }
        // && binds tighter than ||: a leader is blocked by an unready team, a non-leader is not,
        // and anyone is blocked when the state forbids testing. A non-leader's button reads as a
        // request.
        if (_test != null) { _test.Disabled = _partyLeader && !_partyReady || !_state.CanTest; _test.Text = _partyLeader ? "DENEME KOŞUSU" : "DENEME İSTE"; }
        // Committing is leader-only and impossible once the level is already locked.
        if (_commit != null) _commit.Disabled = !_partyLeader || !_state.CanCommit || _state.IsLocked;
        // Starting additionally requires a locked design, so a run can only begin after the layout
        // has been committed.
        if (_start != null) { _start.Disabled = _partyLeader && !_partyReady || !_state.CanStart || !_state.IsLocked; _start.Text = _partyLeader ? "KOŞUYU BAŞLAT" : "KOŞU İSTE"; }
        if (_reset != null) _reset.Disabled = false;
        // Only the visible tab is rebuilt; falls back to tab 0 when the tab container does not
        // exist yet.
        RebuildSelectedTab(_tabs?.CurrentTab ?? 0);
    }

    private void ConfirmReset()
    {
        // The guard keeps a second press from stacking another overlay over the first.
        if (_screenRoot == null || _resetConfirmation != null) return;
        // The overlay stops the mouse, so the editor beneath cannot be used while the question is
        // open.
        var overlay = new Control { MouseFilter = MouseFilterEnum.Stop };
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var dim = new ColorRect { Color = new Color(0.005f, 0.012f, 0.020f, 0.76f) };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        overlay.AddChild(dim);

        // Symmetric offsets around centre anchors give a 452 × 224 dialog in the middle of the
        // screen.
        var dialog = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -226f, OffsetTop = -112f, OffsetRight = 226f, OffsetBottom = 112f
        };
        dialog.AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("0b1522"), new Color("3d6478"), 14, 1, 15));
        overlay.AddChild(dialog);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 18); margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_top", 16); margin.AddThemeConstantOverride("margin_bottom", 15);
        dialog.AddChild(margin);
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 8);
        margin.AddChild(body);
        body.AddChild(Label("ZİNDAN İLERLEMESİNİ SIFIRLA", 14, Red));
        body.AddChild(Label("Mevcut zindan düzeni ve tüm checkpointler silinecek. Çantandaki ve takılı tüm taşlar ile leaderboard skorların da sıfırlanacak. Varsayılan Seviye 1 tasarımına dönüp yeniden düzenleyeceksin.", 10, Text, true));
        body.AddChild(Label("Bu işlem geri alınamaz. Emin misin?", 10, Gold));
        body.AddChild(Line());
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        actions.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        var keep = ActionButton("VAZGEÇ", Muted);
        keep.Pressed += CloseResetConfirmation;
        actions.AddChild(keep);
        var confirm = ActionButton("SEVİYE 1'E DÖN", Red);
        // The overlay is removed before ResetRequested fires, so any handler that reacts to the
        // event sees the dialog already closed.
        confirm.Pressed += () => { CloseResetConfirmation(); ResetRequested?.Invoke(); };
        actions.AddChild(confirm);
        body.AddChild(actions);

        _screenRoot.AddChild(overlay);
        _resetConfirmation = overlay;
    }

    private void CloseResetConfirmation()
    {
        if (_resetConfirmation == null) return;
        // QueueFree defers deletion to the end of the frame, but the field is cleared at once so a
        // new confirmation can open immediately.
        _resetConfirmation.QueueFree();
        _resetConfirmation = null;
    }

    private void RebuildSelectedTab(long tab)
    {
        // Indices follow the order set in BuildTabs; any other value rebuilds nothing.
        switch (tab)
        {
            case 0: RebuildStages(); break;
            case 1: RebuildDrops(); break;
            case 2: RebuildRunes(); break;
            case 3: RebuildCheckpoints(); break;
        }
    }

    private void DrawBudget(BudgetBar bar)
    {
        var width = bar.Size.X;
        var height = bar.Size.Y;
        if (width <= 1f) return;
        // The scale is the larger of required and spent, but at least 1, so neither the fill nor
        // the marker can run past the bar. Example: required 60, spent 45 fills 75% with the
        // marker at the right edge; spent 80 fills the bar with the marker at 75%.
        var scale = MathF.Max(MathF.Max(_state.RequiredDifficultyPercent, _state.SpentDifficultyPercent), 1f);
        bar.DrawRect(new Rect2(0f, 0f, width, height), new Color("101e2d"));
        // Filled width is the pixel span that the spend breakdown is divided across.
        var filled = width * Math.Clamp(_state.SpentDifficultyPercent / scale, 0f, 1f);
        // Negative or zero segments are excluded from the total, so only positive contributions
        // share the bar.
        var total = _state.SpendBreakdown.Sum(segment => Math.Max(0, segment.Points));
        var x = 0f;
        if (total > 0)
        {
            foreach (var segment in _state.SpendBreakdown)
            {
                if (segment.Points <= 0 || x >= filled) continue;
                // Each segment gets its share of the filled width. Example: points 30 and 10 with
                // 300 px filled give 225 px and 75 px. Min against the remaining space stops the
                // last segment from overshooting.
                var segmentWidth = Math.Min(filled - x, filled * segment.Points / total);
                // Slivers of 0.4 px or less are skipped rather than drawn.
                if (segmentWidth <= .4f) continue;
                bar.DrawRect(new Rect2(x, 0f, segmentWidth, height), new Color(segment.AccentHex));
                x += segmentWidth;
            }
        }
        else if (filled > 0f) bar.DrawRect(new Rect2(0f, 0f, filled, height), new Color("3f6574"));
        if (_state.RequiredDifficultyPercent > 0f)
        {
            // The marker position uses the same scale as the fill, so it lines up with the point
            // where the fill would meet the requirement.
            var line = width * (_state.RequiredDifficultyPercent / scale);
            var met = _state.SpentDifficultyPercent >= _state.RequiredDifficultyPercent;
            // A 2 px marker centred on the requirement, mint once met and gold before.
            bar.DrawRect(new Rect2(line - 1f, -2f, 2f, height + 4f), met ? Mint : Gold);
        }
        // The outline is drawn last so it sits on top of the coloured segments.
        bar.DrawRect(new Rect2(0f, 0f, width, height), new Color("294258"), false, 1f);
    }

    private void RebuildStages()
    {
        if (_stageBody == null) return;
        // Clear frees the old children immediately, so the preview and stage cards replace them
        // within the same frame.
        Clear(_stageBody);
        _stageBody.AddChild(StageRunePreview());
        foreach (var stage in _state.Stages) _stageBody.AddChild(StageCard(stage));
        // The rune preview still appears above the waiting message when no stages have arrived.
        if (_state.Stages.Count == 0) _stageBody.AddChild(EmptyState("Sunucudan aşama verisi bekleniyor."));
    }

    private Control StageRunePreview()
    {
        var card = Card(new Vector2(0f, 0f));
        card.AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("102332"), new Color("367082"), 10, 1, 12));
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 5);
        var title = new HBoxContainer();
        title.AddChild(Label("MEVCUT TAŞ HAVUZU", 11, Cyan));
        title.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        // A new restore button is built on every stage rebuild, and the field is repointed to it
        // each time.
        _restorePrevious = ActionButton("ÖNCEKİ AYARA DÖN", Gold);
        _restorePrevious.Name = "EditorRestorePrevious";
        // Disabled when restoring is not allowed or would change nothing because the settings
        // already match.
        _restorePrevious.Disabled = !_state.CanRestorePreviousSettings || _state.MatchesPreviousSettings;
        _restorePrevious.TooltipText = _state.CanRestorePreviousSettings
            ? (_state.MatchesPreviousSettings
                ? "Ayarlar zaten önceki ayarla aynı. Bir ayarı değiştirdiğinde geri alma etkinleşir."
                : "Tüm aşamaları önceki ayara geri getirir. Seviye 1'de başlangıç ayarları kullanılır.")
            : "Geri alma yalnız kilitlenmemiş bir düzende kullanılabilir.";
        _restorePrevious.Pressed += () => RestorePreviousRequested?.Invoke();
        title.AddChild(_restorePrevious);
        // Only runes in the pool are shown, with the highest final chance first.
        var runes = _state.RuneConditions.Where(value => value.IsInPool).OrderByDescending(value => value.FinalPercent).ToArray();
        title.AddChild(Label($"{runes.Length} TAŞ", 9, runes.Length > 0 ? Mint : Muted));
        box.AddChild(title);
        box.AddChild(Label("Bu ayarlarla koşu bittiğinde düşebilecek taşlar. Kısmi koşul da düşük ağırlıkla havuza girer; taşın üstüne gelerek tam etkisini gör.", 8, Muted, true));
        if (runes.Length == 0)
        {
            box.AddChild(Label("Henüz taş havuzu yok. Aşağıdaki aşama ayarlarından bir taş koşulunu tamamla.", 9, Gold, true));
        }
        else
        {
            var grid = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            grid.AddThemeConstantOverride("h_separation", 6); grid.AddThemeConstantOverride("v_separation", 6);
            foreach (var rune in runes) grid.AddChild(RunePreviewChip(rune));
            box.AddChild(grid);
        }
        card.AddChild(box);
        return card;
    }

    private Control RunePreviewChip(DungeonRuneConditionView rune)
    {
        var definition = RuneDefinition.For(rune.Rune);
        var chip = new PanelContainer { CustomMinimumSize = new Vector2(234f, 38f), TooltipText = definition.EffectDescription };
        chip.AddThemeStyleboxOverride("panel", EditorStyles.CompactSurface(new Color("0d1b29"), new Color(RuneColor(rune.Rune), 0.52f), 7, 1));
        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 6);
        var identity = new DungeonRuneIdentity(rune.Rune, RuneColor(rune.Rune)) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        identity.AddChild(new TextureRect { Texture = RuneTexture(rune.Rune), CustomMinimumSize = new Vector2(25f, 25f), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore });
        var name = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        name.AddThemeConstantOverride("separation", 0);
        name.AddChild(Label(definition.DisplayName, 8, Text));
        name.AddChild(Label(RuneAbilityAndSummary(definition), 7, Muted));
        identity.AddChild(name);
        line.AddChild(identity);
        // Shows "HAZIR" for fully met runes and "met/total" otherwise, followed by the final
        // chance; met runes use mint and partial ones gold.
        var chance = Label($"{(rune.IsMet ? "HAZIR" : $"{rune.RequirementsMet}/{rune.RequirementsTotal}")} · %{rune.FinalPercent:0.0}", 7, rune.IsMet ? Mint : Gold);
        chance.VerticalAlignment = VerticalAlignment.Center;
        chance.TooltipText = "Tam temizleme için bu türü en az bir kez kazanma tahmini. Önceki taşın dışlanması hesaba katılır. Kısmi koşullu taşlar havuzda düşük ağırlıkla bulunur.";
        chance.MouseFilter = MouseFilterEnum.Stop;
        line.AddChild(chance);
        chip.AddChild(line);
        return chip;
    }

    private Control StageCard(DungeonEditorStageView stage)
    {
        var card = Card(new Vector2(0f, 0f));
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        // The automatic final stage is always red; editable stages get cyan for index 1, gold for
        // index 2 and a third fixed colour for any other index.
        var accent = stage.IsAutomatic ? Red : stage.Index switch { 1 => Cyan, 2 => Gold, _ => new Color("d58aed") };

        var top = new HBoxContainer();
        var name = Label(stage.IsAutomatic ? "SON AŞAMA" : $"AŞAMA {stage.Index}", 11, accent);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        top.AddChild(name);
        top.AddChild(Label(stage.TimeRange, 14, Text));
        box.AddChild(top);
        box.AddChild(Label(stage.Subtitle, 8, stage.IsAutomatic ? Muted : new Color("75b9b3"), true));
        box.AddChild(Line());

        // The automatic stage returns early with explanatory text and no controls, so it offers
        // nothing to edit.
        if (stage.IsAutomatic)
        {
            box.AddChild(Label("OTOMATİK SON AŞAMA", 12, Red));
            box.AddChild(Label("Önceki aşamaların ayarları korunur. Zemin patlamaları yalnızca bu aşamada olur: geniş, rastgele ve işaretli bölgeler oyuncudan uzakta doğar. Üstteki aşamaların son-aşama sıklığı ve hasarı bu dalganın şiddetini belirler.", 10, Muted, true));
            box.AddChild(Badge("DÜZENLENEMEZ", Red));
            card.AddChild(box);
            return card;
        }

        if (stage.Allocation.Entries.Count > 0)
        {
            // The allocation dashboard receives Emit as its callback, so its edits pass through
            // the same lock and leader check as the sliders.
            var dashboard = new StageAllocationControl(stage.Allocation, stage.Index, _state.IsLocked, Emit) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            box.AddChild(dashboard);
        }

        var rows = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("v_separation", 3); rows.AddThemeConstantOverride("h_separation", 10);
        // Toggle modifiers are excluded; only stepped modifiers get a slider row in this grid.
        var detailedModifiers = stage.Modifiers.Where(value => !value.IsToggle).ToArray();
        foreach (var modifier in detailedModifiers)
        {
            var row = new HBoxContainer { CustomMinimumSize = new Vector2(0f, 30f), SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.TooltipText = modifier.Description;
            row.AddThemeConstantOverride("separation", 5);
            var label = new VBoxContainer { CustomMinimumSize = new Vector2(120f, 0f) };
            label.AddThemeConstantOverride("separation", 0);
            var modifierName = Label(modifier.Name, 8, Text);
            modifierName.TooltipText = modifier.Description;
            modifierName.MouseFilter = MouseFilterEnum.Stop;
            label.AddChild(modifierName);
            // The secondary line shows the modifier's current value and its cost as the view
            // supplies them.
            label.AddChild(Label($"{modifier.Value} · {modifier.Cost}", 7, Muted));
            row.AddChild(label);
            // The stage index goes with every mutation this control emits.
            var control = AdjustmentControl(modifier, stage.Index);
            control.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(control);
            rows.AddChild(row);
        }
        box.AddChild(rows);
        card.AddChild(box);
        return card;
    }

    private void RebuildDrops()
    {
        if (_dropBody == null) return;
        Clear(_dropBody);
        _dropBody.AddChild(Label("KOŞU SONU TAŞ ÖDÜLÜ", 13, Text));
        _dropBody.AddChild(Label($"Seviye 1–4: en fazla 3; seviye 5–10: en fazla 6 taş. Bu seviyenin sınırı {_state.DropCap}. Koşuyu tamamlayınca havuz boş değilse ilk taş garanti. Ek taşların şansı zorluk, elit ve boss kesimleriyle artar; tamamı karşılanan ilk üç taşın koşulları ek şansı ayrıca güçlendirir. Tam koşullu taşlar seçimde çok daha ağırlıklıdır. Ardışık ödüller farklı taş seçer; havuzda tek tür varsa tekrar düşebilir. Çanta dolarsa ödül saklanır, yer açılınca teslim edilir.", 10, Muted, true));
        _dropBody.AddChild(Label("TAM TEMİZLEME İÇİN TAHMİN · gerçek elit kesimleri ek taş şansını değiştirebilir", 10, Gold, true));
        // Caps above 3 use four columns, so the longer outcome list wraps into fewer rows.
        var outcomes = new GridContainer { Columns = _state.DropCap > 3 ? 4 : 2 };
        outcomes.AddThemeConstantOverride("h_separation", 8); outcomes.AddThemeConstantOverride("v_separation", 8);
        var raw = _state.DropOutcomes;
        for (var index = 0; index < raw.Length; index++)
            outcomes.AddChild(OutcomeCard(index == 0 ? "HİÇ TAŞ YOK" : $"{index} TAŞ", raw[index] / 10f, index == 0 ? Muted : Mint));
        _dropBody.AddChild(outcomes);
        var slots = new GridContainer { Columns = 3 };
        slots.AddThemeConstantOverride("h_separation", 8); slots.AddThemeConstantOverride("v_separation", 8);
        for (var slot = 0; slot < _state.EffectiveDropSlots.Count; slot++)
            slots.AddChild(OutcomeCard($"{slot + 1}. TAŞ", _state.EffectiveDropSlots[slot] / 10f, Gold));
        _dropBody.AddChild(slots);

        var inPool = _state.RuneConditions.Where(value => value.IsInPool).OrderByDescending(value => value.FinalPercent).ToArray();
        // Runes outside the pool are listed with the most requirements already met first, closest
        // to qualifying at the top.
        var outside = _state.RuneConditions.Where(value => !value.IsInPool).OrderByDescending(value => value.RequirementsMet).ToArray();
        _dropBody.AddChild(Label($"HAVUZDAKİ TAŞLAR ({inPool.Length})", 11, Mint));
        if (inPool.Length == 0) _dropBody.AddChild(Label("Hiçbir taşın koşulu karşılanmıyor, bu yüzden koşuyu bitirsen bile taş düşmez. Aşağıdaki koşullardan en az birini tamamla.", 10, Red, true));
        foreach (var rune in inPool) _dropBody.AddChild(DropRow(rune, true));
        // Without any runes outside the pool, the divider and second heading are skipped entirely.
        if (outside.Length == 0) return;
        _dropBody.AddChild(Line());
        _dropBody.AddChild(Label($"HAVUZ DIŞI ({outside.Length})", 11, Muted));
        foreach (var rune in outside) _dropBody.AddChild(DropRow(rune, false));
    }

    private Control OutcomeCard(string title, float percent, Color accent)
    {
        var card = Card(new Vector2(0f, 54f));
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 1);
        box.AddChild(Label(title, 9, Muted));
        box.AddChild(Label($"%{percent:0.0}", 18, accent));
        card.AddChild(box);
        return card;
    }

    private Control DropRow(DungeonRuneConditionView rune, bool inPool)
    {
        // Minimum height grows by 15 px per requirement line on top of a base of 80 px in the pool
        // or 66 px outside it.
        var row = Card(new Vector2(0f, (inPool ? 80f : 66f) + rune.Requirements.Count * 15f));
        row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 2);

        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 8);
        var identity = new DungeonRuneIdentity(rune.Rune, RuneColor(rune.Rune)) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        identity.AddChild(new TextureRect { Texture = RuneTexture(rune.Rune), CustomMinimumSize = new Vector2(26f, 26f), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore });
        var name = Label(rune.RuneName, 10, inPool ? Text : Muted);
        name.VerticalAlignment = VerticalAlignment.Center;
        identity.AddChild(name);
        top.AddChild(identity);
        // Pool members show their first-pick share and final chance; runes outside the pool show
        // only requirement progress.
        if (inPool)
        {
            var chanceText = Label($"ilk seçim %{rune.SelectionPercent:0.0}", 8, Muted);
            chanceText.TooltipText = "İlk taş seçildiğinde bu türün payı; sonraki seçim önceki türü dışlar.";
            chanceText.MouseFilter = MouseFilterEnum.Stop;
            top.AddChild(chanceText);
            var chance = Label($"%{rune.FinalPercent:0.0}", 15, rune.IsMet ? Mint : Gold);
            chance.TooltipText = "Tam temizleme için bu türü en az bir kez kazanma tahmini. Önceki taşın dışlanması hesaba katılır.";
            chance.MouseFilter = MouseFilterEnum.Stop;
            top.AddChild(chance);
        }
        else
        {
            top.AddChild(Badge($"{rune.RequirementsMet}/{rune.RequirementsTotal}", Muted));
        }
        box.AddChild(top);

        // Keep the rune's mechanical identity visible before its prerequisites.
        var definition = RuneDefinition.For(rune.Rune);
        var detail = new VBoxContainer();
        detail.AddThemeConstantOverride("separation", 1);
        var abilityLine = new HBoxContainer();
        abilityLine.AddThemeConstantOverride("separation", 5);
        abilityLine.AddChild(Badge(RuneDefinition.RoleName(definition.Role), RuneColor(rune.Rune)));
        var effect = Label(RuneAbilityAndSummary(definition), 8, Text, true);
        effect.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        abilityLine.AddChild(effect);
        detail.AddChild(abilityLine);
        var bonuses = string.Join(" · ", StatBonusLabels(definition.StatBonus));
        // Runes with no non-zero stat bonus get no bonus line at all.
        if (!string.IsNullOrEmpty(bonuses)) detail.AddChild(Label(bonuses, 8, Muted, true));
        box.AddChild(detail);

        if (inPool)
        {
            // Combines the raw weight, the selection share and the final chance in one line for
            // pool members.
            var weightLabel = Label($"ağırlık {rune.Weight} · seçim %{rune.SelectionPercent:0.0} · slotlarla birlikte %{rune.FinalPercent:0.0}", 8, Muted);
            weightLabel.TooltipText = "Ağırlık / havuz toplamı = seçim payı. İki slotun şansıyla çarpılınca sağdaki nihai oran çıkar.";
            weightLabel.MouseFilter = MouseFilterEnum.Stop;
            box.AddChild(weightLabel);
        }
        foreach (var requirement in rune.Requirements)
        {
            // Each requirement line starts with a check or an open circle depending on whether it
            // is met.
            box.AddChild(Label((requirement.IsMet ? "✓" : "○") + "  " + requirement.Text, 8, requirement.IsMet ? new Color("9fb4c6") : Muted, true));
        }
        row.AddChild(box);
        return row;
    }

    private static IEnumerable<string> StatBonusLabels(MagicDamageStats stats)
    {
        // Only the sanitized copy's fields are read; each non-zero field yields one label, in a
        // fixed order.
        var sanitized = stats.Sanitized();
        if (sanitized.NormalDamagePercent != 0) yield return $"hasar +%{sanitized.NormalDamagePercent}";
        if (sanitized.DamageOverTimePercent != 0) yield return $"zamanlı +%{sanitized.DamageOverTimePercent}";
        if (sanitized.CriticalDamagePercent != 0) yield return $"kritik +%{sanitized.CriticalDamagePercent}";
        if (sanitized.CriticalHitChancePercent != 0) yield return $"kritik ihtimali +%{sanitized.CriticalHitChancePercent}";
        if (sanitized.TemporaryEffectDamagePercent != 0) yield return $"geçici etki +%{sanitized.TemporaryEffectDamagePercent}";
        if (sanitized.ComboDamagePercent != 0) yield return $"combo +%{sanitized.ComboDamagePercent}";
    }

    private static string RuneAbilityAndSummary(RuneDefinition definition) =>
        AbilityName(definition.AbilityId) + " · " + RuneSummary(definition.Kind);

    /// <summary>
    /// Any ability id not listed maps to the generic "YETENEK".
    /// </summary>
    private static string AbilityName(ushort abilityId) => abilityId switch
    {
        AbilityCatalog.PrimaryId => "TEMEL ATIŞ", AbilityCatalog.ShieldId => "KALKAN",
        AbilityCatalog.FireNovaId => "NOVA", AbilityCatalog.InfernoVolleyId => "ULTİ",
        AbilityCatalog.FlameDashId => "ATILIM", AbilityCatalog.ArcaneBeamId => "LAZER",
        _ => "YETENEK",
    };

    /// <summary>
    /// Rune kinds without an entry fall back to a generic summary.
    /// </summary>
    private static string RuneSummary(RuneKind kind) => kind switch
    {
        RuneKind.IceNova => "alanı yavaşlatır", RuneKind.Aegis => "hasarı keser, mermiyi sektirir",
        RuneKind.Beam => "isabette güç biriktirir", RuneKind.Primary => "garanti kritik ve itiş",
        RuneKind.Inferno => "çoklu yanma yağmuru", RuneKind.Dash => "bitişte koruyucu kalkan",
        RuneKind.PiercingSpark => "ek hedefleri deler", RuneKind.PrismBeam => "iki ek lazer kolu",
        RuneKind.PulseWard => "savar ve yavaşlatır", RuneKind.VolcanicNova => "patlar, savurur, yakar",
        RuneKind.SunLance => "uzun menzilli mızraklar", RuneKind.EmberTrail => "yerde yakıcı iz bırakır",
        RuneKind.Markstone => "combo için hedefi işaretler", RuneKind.FocusPrism => "combo yükü kurar",
        RuneKind.RetaliationCore => "engellenen vuruşları patlatır", RuneKind.SparkNova => "sonraki vuruşa kritik verir",
        RuneKind.HunterStar => "kritikle ultiyi büyütür", RuneKind.RiftStone => "geçilen hedefi savunmasız yapar",
        RuneKind.FrostBolt => "hedefi yavaşlatır", RuneKind.WardBloom => "kalkan bitince iyileştirir",
        RuneKind.ChainNova => "yakındaki hedeflere sıçrar", RuneKind.MeteorFall => "savuran göktaşları yağdırır",
        RuneKind.TempestDash => "yolu açacak şekilde savurur", RuneKind.SiphonBeam => "isabette can çeker",
        RuneKind.SeekerBolt => "hedefe doğru kıvrılır", RuneKind.ZephyrStep => "mana harcamaz, yavaşı siler",
        RuneKind.VortexNova => "sürüyü merkeze toplar", RuneKind.Contagion => "etkileri yakına bulaştırır",
        RuneKind.EmberStorm => "daha sıcak yanma kurar", RuneKind.TridentBeam => "üç uçlu lazer tarar",
        RuneKind.Bulwark => "ağır kalkanla sürüyü iter", RuneKind.BlinkStep => "iki kat mesafeye sıçrar",
        _ => "etkisini güçlendirir",
    };

    private void RebuildRunes()
    {
        if (_runeBody == null) return;
        // The rune tab is rebuilt from scratch, like the other tabs.
        Clear(_runeBody);
        _runeBody.AddChild(Label("TAŞ KOŞULLARI", 13, Text));
        _runeBody.AddChild(Label("Bir taşın düşebilmesi için koşullarının tamamlanması gerekir. Kısmen tamamlanan taşlar havuzda çok düşük ağırlıkla bulunur.", 10, Muted, true));
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 10); grid.AddThemeConstantOverride("v_separation", 10);
        foreach (var rune in _state.RuneConditions)
        {
            // Card height grows by 20 px per requirement from a 74 px base.
            var card = Card(new Vector2(0f, 74f + rune.Requirements.Count * 20f));
            card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 4);
            var title = new HBoxContainer();
            title.AddThemeConstantOverride("separation", 8);
            var identity = new DungeonRuneIdentity(rune.Rune, RuneColor(rune.Rune)) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // Clicking the rune identity tries to apply the rune's missing requirements; each
            // iteration's closure captures its own rune, since a C# foreach variable is fresh per
            // iteration.
            identity.Activated += () => ApplyRuneConditions(rune);
            identity.TooltipText = _state.IsLocked
                ? "Düzen kilitli; taş koşulları değiştirilemez."
                : "Taşın koşullarını aşamalara otomatik uygula.";
            identity.AddChild(new TextureRect { Texture = RuneTexture(rune.Rune), CustomMinimumSize = new Vector2(30f, 30f), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore });
            var displayName = Label(rune.RuneName, 11, Text);
            displayName.VerticalAlignment = VerticalAlignment.Center;
            identity.AddChild(displayName);
            title.AddChild(identity);
            var stateBadge = Badge(rune.IsMet ? "HAZIR" : $"{rune.RequirementsMet}/{rune.RequirementsTotal}", rune.IsMet ? Mint : rune.IsInPool ? Gold : Muted);
            stateBadge.CustomMinimumSize = new Vector2(56f, 22f);
            title.AddChild(stateBadge);
            box.AddChild(title);

            var definition = RuneDefinition.For(rune.Rune);
            var ability = Label(RuneAbilityAndSummary(definition), 8, RuneColor(rune.Rune), true);
            ability.TooltipText = definition.EffectDescription;
            ability.MouseFilter = MouseFilterEnum.Stop;
            box.AddChild(ability);

            // The call-to-action changes to a view-only hint while the design is locked, matching
            // the gate in ApplyRuneConditions.
            box.AddChild(Label(_state.IsLocked ? "KOŞULLARI GÖR" : "TIKLA · KOŞULLARI AŞAMALARA UYGULA", 7, _state.IsLocked ? Muted : Cyan));
            foreach (var requirement in rune.Requirements)
            {
                var line = new HBoxContainer();
                line.AddThemeConstantOverride("separation", 5);
                var mark = Label(requirement.IsMet ? "✓" : "○", 10, requirement.IsMet ? Mint : Muted);
                mark.CustomMinimumSize = new Vector2(14f, 0f);
                mark.HorizontalAlignment = HorizontalAlignment.Center;
                line.AddChild(mark);
                var text = Label(requirement.Text, 9, requirement.IsMet ? Text : Muted, true);
                text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                line.AddChild(text);
                box.AddChild(line);
            }
            card.AddChild(box);
            grid.AddChild(card);
        }
        // The grid is added only when rune conditions exist; otherwise a waiting message takes its
        // place.
        if (_state.RuneConditions.Count == 0) _runeBody.AddChild(EmptyState("Sunucudan taş koşulları bekleniyor.")); else _runeBody.AddChild(grid);
    }

    private void LoadRuneTextures()
    {
        // The atlas stays loadable even in a source checkout whose
        // .godot metadata was generated before the .import file existed.
        Texture2D atlas = null;
        // The imported resource is preferred; reading the raw image file is the fallback.
        if (ResourceLoader.Exists(RuneAtlasPath, "Texture2D")) atlas = GD.Load<Texture2D>(RuneAtlasPath);
        else if (Godot.FileAccess.FileExists(RuneAtlasPath))
        {
            // The Image is disposed when this block ends, after the texture has been created from
            // it.
            using var image = Image.LoadFromFile(RuneAtlasPath);
            if (image != null && !image.IsEmpty()) atlas = ImageTexture.CreateFromImage(image);
        }
        // Without an atlas, slots 1–6 stay null and RuneTexture returns null for atlas-backed
        // kinds.
        if (atlas == null) return;
        // The atlas is cut into 3 columns by 2 rows of equal cells.
        var cellWidth = atlas.GetWidth() / 3f;
        var cellHeight = atlas.GetHeight() / 2f;
        for (var index = 0; index < 6; index++)
        {
            _runeTextures[index + 1] = new AtlasTexture
            {
                Atlas = atlas,
                Region = new Rect2(index % 3 * cellWidth, index / 3 * cellHeight, cellWidth, cellHeight),
                FilterClip = true
            };
        }
    }

    private Texture2D RuneTexture(RuneKind kind) =>
        kind == 0 ? null
            : (byte)kind >= 13 ? VisualCatalog.TryLoadTexture(RuneDefinition.For(kind).VisualId)
            : _runeTextures[((byte)kind - 1) % RuneInventoryRules.AbilityCount + 1];

    private static Color RuneColor(RuneKind kind) => VisualCatalog.Ability(RuneDefinition.For(kind).VisualId).PrimaryColor;

    private void RebuildCheckpoints()
    {
        if (_checkpointBody == null) return;
        Clear(_checkpointBody);
        // The old reset button is about to be freed, so the field is cleared before
        // ResetProgressCard assigns the new one.
        _reset = null;
        _checkpointBody.AddChild(Label("KALICI SEVİYE İZLERİ", 12, Muted));
        _checkpointBody.AddChild(Label("Tamamlanan tasarımlar değiştirilemez ve oturumlar arasında saklanır. Eski seviyeleri ödül sınırıyla tekrar oynayabilirsin.", 10, Muted, true));
        _checkpointBody.AddChild(ResetProgressCard());
        foreach (var checkpoint in _state.Checkpoints)
        {
            var card = Card(new Vector2(0f, 64f));
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 12);
            row.AddChild(Badge($"SV. {checkpoint.Level}", checkpoint.IsCurrent ? Cyan : Gold));
            var summary = Label(checkpoint.Summary, 10, checkpoint.IsCurrent ? Text : Muted);
            summary.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            summary.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(summary);
            // The current checkpoint is labelled and disabled. Otherwise the label reads as a
            // replay for leaders and as a request for other members.
            var replay = ActionButton(checkpoint.IsCurrent ? "MEVCUT" : _partyLeader ? "TEKRAR OYNA" : "TEKRAR İSTE", checkpoint.IsCurrent ? Muted : Cyan);
            // Disabled for the current level, for checkpoints the server marks as not replayable,
            // and for a leader whose team is not ready.
            replay.Disabled = checkpoint.IsCurrent || !checkpoint.CanReplay || (_partyLeader && !_partyReady);
            // The level is copied into a local so each button's handler raises its own
            // checkpoint's level.
            var level = checkpoint.Level;
            replay.Pressed += () => CheckpointRequested?.Invoke(level);
            row.AddChild(replay);
            card.AddChild(row);
            _checkpointBody.AddChild(card);
        }
        if (_state.Checkpoints.Count == 0) _checkpointBody.AddChild(EmptyState("İlk gerçek koşuyu tamamladığında checkpoint burada görünecek."));
    }

    private Control ResetProgressCard()
    {
        var card = Card(new Vector2(0f, 74f));
        card.AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("26191e"), new Color(Red, 0.62f), 10, 1));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);

        var copy = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        copy.AddThemeConstantOverride("separation", 2);
        copy.AddChild(Label("ZİNDANI SIFIRLA", 11, Red));
        copy.AddChild(Label("Düzeni ve checkpointleri; çantandaki/takılı taşları ve leaderboard skorlarını silip Seviye 1'e döner.", 9, Text, true));
        row.AddChild(copy);

        _reset = ActionButton("SEVİYE 1'E DÖN", Red);
        _reset.TooltipText = "Zindanı, tüm taşlarını ve leaderboard skorlarını geri alınamaz biçimde sıfırlar.";
        _reset.Disabled = false;
        // The reset button opens the confirmation dialog; ResetRequested is raised only from that
        // dialog.
        _reset.Pressed += ConfirmReset;
        row.AddChild(_reset);

        card.AddChild(row);
        return card;
    }

    private void Emit(DungeonEditorMutation mutation)
    {
        // Every edit passes through this gate: while the design is locked or for non-leaders,
        // mutations are dropped without notice.
        if (_state.IsLocked || !_partyLeader) return;
        MutationRequested?.Invoke(mutation);
    }

    private void ApplyRuneConditions(DungeonRuneConditionView rune)
    {
        // The same gate as Emit, checked up front so no notice appears and no tab switch happens
        // when nothing would be sent.
        if (_state.IsLocked || !_partyLeader) return;
        // Only requirements carrying a target mutation can be applied; the rest are left out.
        var mutations = rune.Requirements.Where(requirement => requirement.Target != null).Select(requirement => requirement.Target.Value).ToArray();
        if (mutations.Length == 0)
        {
            ShowNotice(rune.IsMet ? $"{rune.RuneName} koşulları zaten hazır." : $"{rune.RuneName} için uygulanabilir koşul bulunamadı.");
            return;
        }
        // Switches to the stage tab so the applied changes are visible once new state arrives.
        if (_tabs != null) _tabs.CurrentTab = 0;
        foreach (var mutation in mutations) Emit(mutation);
        // The notice reports how many mutations were sent, not whether the server accepted them.
        ShowNotice($"{rune.RuneName}: {mutations.Length} eksik koşul aşamalara uygulanıyor.");
    }

    /// <summary>
    /// Convenience overload used by the step buttons and the slider.
    /// </summary>
    private void Emit(DungeonEditorMutationKind kind, byte stage, sbyte delta) => Emit(new DungeonEditorMutation(kind, stage, delta));

    private Control AdjustmentControl(DungeonEditorModifierView modifier, byte stage)
    {
        var row = new HBoxContainer { CustomMinimumSize = new Vector2(190f, 30f) };
        row.AddThemeConstantOverride("separation", 2);
        // The current position equals how many steps remain below it, since the slider's minimum
        // is 0.
        var current = modifier.MaxDecreaseSteps;
        // Example: MaxDecreaseSteps 3, MaxIncreaseSteps 5 and TotalSteps 0 give total 8 with the
        // slider at 3.
        var total = modifier.TotalSteps > 0 ? modifier.TotalSteps : current + modifier.MaxIncreaseSteps;
        var decrease = StepButton("‹", current > 0);
        decrease.TooltipText = "Bir kademe azalt";
        decrease.Pressed += () => Emit(modifier.Kind, stage, -1);
        row.AddChild(decrease);
        // MaxValue is at least 1 so the range is never empty, which also keeps ComparisonSlider's
        // marker math valid.
        var slider = new ComparisonSlider { MinValue = 0, MaxValue = Math.Max(1, total), Step = 1, Value = current, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(104f, 24f) };
        // Turning off wheel scrolling keeps a mouse wheel over the slider from changing its value.
        slider.Scrollable = false;
        // The slider is fixed when the design is locked or when the modifier cannot move in either
        // direction.
        slider.Editable = !_state.IsLocked && (modifier.MaxDecreaseSteps > 0 || modifier.MaxIncreaseSteps > 0);
        slider.TooltipText = string.IsNullOrEmpty(modifier.Description)
            ? "Sürükleyerek ayarla veya yanındaki oklarla birer kademe değiştir."
            : modifier.Description + "\nSürükleyerek ayarla veya oklarla birer kademe değiştir." + (modifier.ModifierThresholdSteps > 0 ? " Orta noktada bağlı baskı etkisi de açılır." : string.Empty);
        slider.PreviousStep = modifier.PreviousSteps;
        // Reaching the modifier threshold tints the grabber area mint instead of cyan.
        var atThreshold = modifier.ModifierThresholdSteps > 0 && current >= modifier.ModifierThresholdSteps;
        slider.AddThemeStyleboxOverride("slider", SliderTrack(new Color("29465a")));
        slider.AddThemeStyleboxOverride("grabber_area", SliderTrack(atThreshold ? new Color("82dfb7") : new Color("55cbd0")));
        slider.AddThemeStyleboxOverride("grabber_area_highlight", SliderTrack(atThreshold ? new Color("a5f0cd") : new Color("7be9e8")));
        row.AddChild(slider);
        var increase = StepButton("›", modifier.MaxIncreaseSteps > 0);
        increase.TooltipText = "Bir kademe artır";
        increase.Pressed += () => Emit(modifier.Kind, stage, 1);
        row.AddChild(increase);
        slider.DragEnded += changed =>
        {
            if (!changed) return;
            // The target is clamped between 0 and the highest reachable step. Example with total
            // 10, current 3 and MaxIncreaseSteps 5: a drag to 10 clamps to 8, the slider snaps to
            // 8, and a delta of +5 is emitted.
            var target = Math.Clamp((int)Math.Round(slider.Value), 0, current + modifier.MaxIncreaseSteps);
            slider.Value = target;
            var delta = target - current;
            // A drag that ends where it started emits nothing; the slider keeps its dragged value
            // until the next rebuild replaces it.
            if (delta != 0) Emit(modifier.Kind, stage, (sbyte)delta);
        };
        return row;
    }

    private Button StepButton(string glyph, bool enabled)
    {
        var button = new Button { Text = glyph, Flat = true };
        // Step buttons are disabled when the design is locked or there is no room to move in their
        // direction.
        button.Disabled = _state.IsLocked || !enabled;
        button.CustomMinimumSize = new Vector2(20f, 22f);
        // With FocusMode None, clicking a step button does not take keyboard focus.
        button.FocusMode = Control.FocusModeEnum.None;
        button.AddThemeFontSizeOverride("font_size", 16);
        button.AddThemeColorOverride("font_color", Cyan);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_disabled_color", new Color("506477"));
        button.AddThemeStyleboxOverride("hover", EditorStyles.CompactSurface(new Color("173147"), new Color("4cbfc5"), 5));
        button.AddThemeStyleboxOverride("pressed", EditorStyles.CompactSurface(new Color("1b3e4d"), Cyan, 5));
        return button;
    }

    /// <summary>
    /// Returns the inner VBox; callers reach the ScrollContainer through GetParent, and its Name
    /// becomes the tab title.
    /// </summary>
    private static VBoxContainer ScrollColumn(string name)
    {
        var scroll = new ScrollContainer { Name = name };
        // Horizontal scrolling is off, so content must fit the width and wrap.
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(body);
        return body;
    }

    private void ResizeShell()
    {
        if (_shell == null) return;
        var viewport = GetViewport().GetVisibleRect().Size;
        // Targets 90% × 92% of the viewport, clamped to between 820 and 1240 px wide and 590 and
        // 830 px high.
        var width = Math.Clamp(viewport.X * 0.90f, 820f, 1240f);
        var height = Math.Clamp(viewport.Y * 0.92f, 590f, 830f);
        // Leaves a 16 px margin on each side unless that would go below 640 × 520. Example: an 800
        // × 600 viewport gives 768 × 568, and 1280 × 720 gives 1152 × 662.4.
        width = Math.Min(width, Math.Max(640f, viewport.X - 32f));
        height = Math.Min(height, Math.Max(520f, viewport.Y - 32f));
        _shell.OffsetLeft = -width * 0.5f;
        _shell.OffsetRight = width * 0.5f;
        _shell.OffsetTop = -height * 0.5f;
        _shell.OffsetBottom = height * 0.5f;
    }

    private static PanelContainer Card(Vector2 minimum)
    {
        var card = new PanelContainer { CustomMinimumSize = minimum };
        // Shared card surface; callers that need a different look override the panel stylebox
        // afterwards.
        card.AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("101d2b"), new Color("2b4358"), 10, 1));
        return card;
    }

    private static Label EmptyState(string text)
    {
        // Centred message with a 120 px minimum height for tabs that have no data yet.
        var label = Label(text, 11, Muted);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.CustomMinimumSize = new Vector2(0f, 120f);
        return label;
    }

    private static Button ActionButton(string text, Color accent)
    {
        // Fixed minimum size keeps the action buttons equal in width, with the accent colour
        // reused for text and border.
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(126f, 36f) };
        button.AddThemeFontSizeOverride("font_size", 10);
        button.AddThemeColorOverride("font_color", accent);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeStyleboxOverride("normal", EditorStyles.Surface(new Color("102132"), new Color(accent, 0.55f), 8));
        button.AddThemeStyleboxOverride("hover", EditorStyles.Surface(new Color("173147"), accent, 8));
        button.AddThemeStyleboxOverride("disabled", EditorStyles.Surface(new Color("0d1721"), new Color("243445"), 8));
        return button;
    }

    private static Label Badge(string text, Color color)
    {
        // Badges are labels with a 92 × 30 minimum size and centred text.
        var label = Label(text, 10, color);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.CustomMinimumSize = new Vector2(92f, 30f);
        return label;
    }

    /// <summary>
    /// Every label goes through EditorStyles.Label, so font and colour handling live in one place.
    /// </summary>
    private static Label Label(string text, int size, Color color, bool autowrap = false) =>
        EditorStyles.Label(text, size, color, autowrap);

    /// <summary>
    /// A one-pixel separator that ignores the mouse.
    /// </summary>
    private static ColorRect Line() => new() { Color = new Color("263d50"), CustomMinimumSize = new Vector2(0f, 1f), MouseFilter = Control.MouseFilterEnum.Ignore };

    /// <summary>
    /// Rounded 2 px track stylebox used for both the slider groove and the grabber area.
    /// </summary>
    private static StyleBoxFlat SliderTrack(Color color) => new() { BgColor = color, CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomRight = 2, CornerRadiusBottomLeft = 2, ContentMarginTop = 2, ContentMarginBottom = 2 };
    /// <summary>
    /// Free removes children immediately instead of at frame end, so after a rebuild the container
    /// holds only the new widgets.
    /// </summary>
    private static void Clear(Node node) { foreach (var child in node.GetChildren()) child.Free(); }
}
