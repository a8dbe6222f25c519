/*
 * Builds a Godot heads-up display entirely in code and keeps it in step with game state pushed in
 * by callers. _Ready creates five node groups: a vitals panel centred at the top, a run-clock
 * panel at the top right, an ability bar at the bottom centre, a character hint at the bottom
 * right and a centred result panel. Callers then feed it through UpdatePlayer, UpdateAbilities,
 * UpdateDungeon and UpdateRunClock, which cache the last values they wrote so unchanged input does
 * not rewrite labels. Each update method null-checks its nodes, so calls made before _Ready change
 * nothing. The result panel's button raises ReturnToTownRequested.
 */
using Godot;
using System;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace EvreLor.UI;

public partial class DungeonHud : CanvasLayer
{
    private const float VitalsWidth = 248f;
    /// <summary>
    /// 248 minus the 9-pixel left and right margins set on vitalsMargin gives 230. If those margins
    /// change, this value must change with them, or the bars will overflow or fall short of the
    /// panel.
    /// </summary>
    private const float VitalsContentWidth = VitalsWidth - (9f * 2f);

    /// <summary>
    /// Indexed by AbilityCatalog.ToIndex rather than by the order the slots appear on screen.
    /// Entries stay null for any index no slot was built for.
    /// </summary>
    private readonly AbilitySlotControl?[] _abilitySlots = new AbilitySlotControl?[AbilityCatalog.AbilityCount];
    private ProgressBar? _health;
    private ProgressBar? _mana;
    private Label? _remaining;
    private Label? _ability;
    private Label? _respawn;
    private PanelContainer? _result;
    private Label? _resultText;
    private Button? _resultButton;
    private bool _soloRun;
    private PanelContainer? _abilityPanel;
    private PanelContainer? _vitalsPanel;
    private PanelContainer? _runClockPanel;
    private PanelContainer? _characterHint;
    private Label? _runClock;
    private Label? _runStage;
    private ProgressBar? _runProgress;
    /// <summary>
    /// These cached values start at MaxValue so that the first UpdatePlayer call normally differs
    /// from them and writes the bars.
    /// </summary>
    private ushort _lastHealth = ushort.MaxValue;
    private ushort _lastMaxHealth = ushort.MaxValue;
    private ushort _lastMana = ushort.MaxValue;
    private ushort _lastMaxMana = ushort.MaxValue;
    private uint _lastCooldownTicks = uint.MaxValue;
    private uint _lastRespawnTicks = uint.MaxValue;
    /// <summary>
    /// Starts at -1 because readyCount is never negative, so the first UpdateAbilities call always
    /// writes the label.
    /// </summary>
    private int _lastReadyCount = -1;
    /// <summary>
    /// Starts as null so the first UpdateRunClock call always applies visibility, whether the run
    /// is active or not.
    /// </summary>
    private bool? _lastRunClockVisible;
    /// <summary>
    /// Holds the estimated tick divided by 6, so the clock is redrawn at most once every six ticks.
    /// </summary>
    private uint _lastRunClockBucket = uint.MaxValue;

    public event Action? ReturnToTownRequested;
    /// <summary>
    /// Gives the pixel y of the vitals panel's bottom edge. Before _Ready it falls back to 20, the
    /// same top offset that LayoutVitals places the panel at.
    /// </summary>
    public float VitalsBottom => _vitalsPanel is null ? 20f : _vitalsPanel.Position.Y + _vitalsPanel.Size.Y;

    public override void _Ready()
    {
        // Canvas layers with higher numbers draw over lower ones, so 10 keeps this display above
        // layers with smaller numbers.
        Layer = 10;

        // This panel has no anchors; LayoutVitals sets its size and position by hand each time the
        // viewport or its content changes.
        _vitalsPanel = new PanelContainer
        {
            Name = "VitalsPanel",
            CustomMinimumSize = new Vector2(VitalsWidth, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _vitalsPanel.AddThemeStyleboxOverride("panel", CreateHudSurface(new Color("0b131de8"), new Color("31495b"), 11, 1, 9));

        var vitalsMargin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        vitalsMargin.AddThemeConstantOverride("margin_left", 9);
        vitalsMargin.AddThemeConstantOverride("margin_right", 9);
        vitalsMargin.AddThemeConstantOverride("margin_top", 7);
        vitalsMargin.AddThemeConstantOverride("margin_bottom", 7);

        var vitalsBox = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(VitalsContentWidth, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        vitalsBox.AddThemeConstantOverride("separation", 4);

        _vitalsPanel.AddChild(vitalsMargin);
        vitalsMargin.AddChild(vitalsBox);
        AddChild(_vitalsPanel);

        // MakeBar attaches a child label named "ValueLabel", which SetBar later finds by that name
        // to rewrite the text.
        _health = MakeBar("CAN", new Color("d84054"));
        _mana = MakeBar("MANA", new Color("38bde8"));
        vitalsBox.AddChild(_health);
        vitalsBox.AddChild(_mana);

        _ability = MakeHudLabel("YETENEKLER HAZIR", 10, new Color("89dbe2"));
        _remaining = MakeHudLabel("KALAN YARATIK: 210", 11, new Color("e7edf0"));
        _remaining.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Stays hidden until UpdatePlayer receives a nonzero respawnTicks.
        _respawn = new Label { Visible = false };
        _respawn.AddThemeFontSizeOverride("font_size", 11);
        _respawn.AddThemeColorOverride("font_color", new Color("ffbf72"));
        vitalsBox.AddChild(_ability);
        vitalsBox.AddChild(_remaining);
        vitalsBox.AddChild(_respawn);

        // Anchored to the right edge: offsets -238 and -20 give a panel 218 pixels wide, 20 pixels
        // in from the right, spanning y 20 to 105.
        _runClockPanel = new PanelContainer
        {
            Visible = false,
            AnchorLeft = 1f,
            AnchorRight = 1f,
            OffsetLeft = -238f,
            OffsetTop = 20f,
            OffsetRight = -20f,
            OffsetBottom = 105f,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _runClockPanel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.025f, 0.055f, 0.085f, 0.92f),
            BorderColor = new Color(0.24f, 0.7f, 0.78f, 0.68f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 9, CornerRadiusTopRight = 9, CornerRadiusBottomLeft = 9, CornerRadiusBottomRight = 9,
            ContentMarginLeft = 12, ContentMarginTop = 8, ContentMarginRight = 12, ContentMarginBottom = 8
        });
        var clockBox = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var clockTitle = new Label { Text = "ZİNDAN KOŞUSU", MouseFilter = Control.MouseFilterEnum.Ignore };
        clockTitle.AddThemeColorOverride("font_color", new Color("88dce8"));
        clockTitle.AddThemeFontSizeOverride("font_size", 11);
        var clockRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _runStage = new Label { Text = "AŞAMA 1", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        _runStage.AddThemeColorOverride("font_color", new Color("d7e9f0"));
        _runStage.AddThemeFontSizeOverride("font_size", 14);
        _runClock = new Label { Text = "06:00", HorizontalAlignment = HorizontalAlignment.Right, MouseFilter = Control.MouseFilterEnum.Ignore };
        _runClock.AddThemeColorOverride("font_color", new Color("f6d477"));
        _runClock.AddThemeFontSizeOverride("font_size", 22);
        clockRow.AddChild(_runStage);
        clockRow.AddChild(_runClock);
        _runProgress = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 1,
            Value = 0,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 5),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _runProgress.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(0.08f, 0.16f, 0.22f, 0.95f), CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
        _runProgress.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = new Color(0.3f, 0.78f, 0.78f, 0.95f), CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
        clockBox.AddChild(clockTitle);
        clockBox.AddChild(clockRow);
        clockBox.AddChild(_runProgress);
        _runClockPanel.AddChild(clockBox);
        AddChild(_runClockPanel);

        // Anchored to the bottom centre: offsets -247 and 247 give a bar 494 pixels wide, whose
        // bottom sits 14 pixels above the screen's bottom edge and whose top sits 108 pixels above
        // it.
        _abilityPanel = new PanelContainer
        {
            AnchorLeft = 0.5f,
            AnchorTop = 1f,
            AnchorRight = 0.5f,
            AnchorBottom = 1f,
            OffsetLeft = -247,
            OffsetTop = -108,
            OffsetRight = 247,
            OffsetBottom = -14,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _abilityPanel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.025f, 0.045f, 0.075f, 0.90f),
            BorderColor = new Color(0.24f, 0.42f, 0.58f, 0.70f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
            ContentMarginLeft = 8,
            ContentMarginTop = 6,
            ContentMarginRight = 8,
            ContentMarginBottom = 6
        });
        var abilities = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        abilities.AddThemeConstantOverride("separation", 7);
        // This tuple list fixes the on-screen order and the key captions. The slot array is still
        // filled by catalog index, so display order and array order can differ.
        foreach (var (id, key, name) in new[]
        {
            (AbilityCatalog.PrimaryId, "LMB", "BOLT"),
            (AbilityCatalog.ArcaneBeamId, "RMB", "LAZER"),
            (AbilityCatalog.ShieldId, "Q", "KALKAN"),
            (AbilityCatalog.FireNovaId, "E", "NOVA"),
            (AbilityCatalog.InfernoVolleyId, "R", "ULTİ"),
            (AbilityCatalog.FlameDashId, "SPACE", "ATILIM")
        })
        {
            var slot = new AbilitySlotControl(id, key, name) { Name = $"AbilitySlot_{id}" };
            _abilitySlots[AbilityCatalog.ToIndex(id)] = slot;
            abilities.AddChild(slot);
        }
        _abilityPanel.AddChild(abilities);
        AddChild(_abilityPanel);

        _characterHint = BuildCharacterHint();
        AddChild(_characterHint);

        // Offsets of ±170 and ±75 from the screen centre give a 340×150 panel.
        _result = new PanelContainer
        {
            Visible = false,
            AnchorLeft = 0.5f,
            AnchorTop = 0.5f,
            AnchorRight = 0.5f,
            AnchorBottom = 0.5f,
            OffsetLeft = -170,
            OffsetTop = -75,
            OffsetRight = 170,
            OffsetBottom = 75
        };
        _result.AddThemeStyleboxOverride("panel", CreateHudSurface(new Color("0a121ced"), new Color("58b8bd"), 14, 1, 18));
        var box = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center
        };
        box.AddThemeConstantOverride("separation", 12);
        _resultText = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _resultText.AddThemeFontSizeOverride("font_size", 17);
        _resultText.AddThemeColorOverride("font_color", new Color("e8f4f3"));
        _resultButton = new Button { Text = "ŞEHRE DÖN" };
        _resultButton.AddThemeFontSizeOverride("font_size", 12);
        // The event is read when the button is pressed, so listeners added after _Ready still
        // receive the press.
        _resultButton.Pressed += () => ReturnToTownRequested?.Invoke();
        box.AddChild(_resultText);
        box.AddChild(_resultButton);
        _result.AddChild(box);
        AddChild(_result);
        // Re-centres the vitals panel when the window resizes and when its content changes height,
        // for example when the respawn row appears.
        GetViewport().SizeChanged += LayoutVitals;
        _vitalsPanel.MinimumSizeChanged += LayoutVitals;
        LayoutVitals();
    }

    public override void _ExitTree()
    {
        // Only the viewport handler is removed here. The MinimumSizeChanged handler is attached to
        // a node inside this display's own subtree.
        GetViewport().SizeChanged -= LayoutVitals;
    }

    private void LayoutVitals()
    {
        if (_vitalsPanel is null)
            return;

        var viewportSize = GetViewport().GetVisibleRect().Size;
        // The width is fixed, but the height follows the combined minimum size, so the panel grows
        // and shrinks as rows are shown or hidden.
        _vitalsPanel.Size = new Vector2(VitalsWidth, _vitalsPanel.GetCombinedMinimumSize().Y);
        // Centres the panel horizontally at y 20. For example, a viewport 1280 wide gives x =
        // (1280 − 248) × 0.5 = 516.
        _vitalsPanel.Position = new Vector2((viewportSize.X - _vitalsPanel.Size.X) * 0.5f, 20f);
    }

    /// <summary>
    /// Each bar is rewritten only when its value or its maximum has changed since the last call.
    /// Respawn ticks are shown as seconds by dividing by 60: for example, 150 ticks displays
    /// "2.5s".
    /// </summary>
    public void UpdatePlayer(ushort health, ushort maxHealth, ushort mana, ushort maxMana, uint cooldownTicks, uint respawnTicks)
    {
        if (health != _lastHealth || maxHealth != _lastMaxHealth)
        {
            SetBar(_health, health, maxHealth, $"CAN  {health}/{maxHealth}");
            _lastHealth = health;
            _lastMaxHealth = maxHealth;
        }

        if (mana != _lastMana || maxMana != _lastMaxMana)
        {
            SetBar(_mana, mana, maxMana, $"MANA  {mana}/{maxMana}");
            _lastMana = mana;
            _lastMaxMana = maxMana;
        }

        // Showing or hiding this row changes the vitals box's minimum height, which is the value
        // LayoutVitals reads.
        if (_respawn is not null && respawnTicks != _lastRespawnTicks)
        {
            _respawn.Visible = respawnTicks != 0;
            _respawn.Text = respawnTicks > 0 ? $"YENİDEN DOĞUŞ: {respawnTicks / 60f:0.0}s" : string.Empty;
        }
        _lastCooldownTicks = cooldownTicks;
        _lastRespawnTicks = respawnTicks;
    }

    /// <summary>
    /// Entries whose id maps outside the slot array are skipped, but they still count in the
    /// denominator, which is states.Length. An ability counts as ready only when it is alive, has
    /// enough mana and has zero cooldown left. For example, 4 ready out of 6 states gives
    /// "YETENEKLER · 4/6 HAZIR".
    /// </summary>
    public void UpdateAbilities(ReadOnlySpan<AbilityHudState> states)
    {
        var readyCount = 0;
        foreach (var state in states)
        {
            var index = AbilityCatalog.ToIndex(state.AbilityId);
            if (index < 0 || index >= _abilitySlots.Length)
                continue;
            _abilitySlots[index]?.Apply(state);
            if (state.IsAlive && state.HasEnoughMana && state.CooldownRemainingTicks == 0)
                readyCount++;
        }
        // The label is rewritten only when the ready count changes.
        if (_ability is not null && readyCount != _lastReadyCount)
        {
            _ability.Text = $"YETENEKLER · {readyCount}/{states.Length} HAZIR";
            _lastReadyCount = readyCount;
        }
    }

    public void SetSoloRun(bool solo) => _soloRun = solo;

    public void SetCharacterHintVisible(bool visible)
    {
        if (_characterHint is not null)
            _characterHint.Visible = visible;
    }

    /// <summary>
    /// The phase and dungeon kind decide what is shown. Town mode hides the ability bar and its
    /// label. PvP mode replaces the creature count with fixed text and suppresses both the clock
    /// and the result panel.
    /// </summary>
    public void UpdateDungeon(DungeonStateMessage state)
    {
        var town = state.Phase == DungeonPhase.Town;
        var arena = state.DungeonKind == DungeonKind.Pvp;
        if (_remaining is not null)
            _remaining.Text = town ? "GÜVENLİ ŞEHİR · YARATIK YOK" : arena ? "PVP ARENASI · YARATIK YOK" : $"KALAN YARATIK: {state.Remaining}  ·  AKTİF: {state.Alive}";
        if (_abilityPanel is not null)
            _abilityPanel.Visible = !town;
        if (_ability is not null)
            _ability.Visible = !town;
        // Hiding or showing _ability changes the vitals panel's height, so the layout is redone
        // right away.
        LayoutVitals();
        if (_runClockPanel is not null)
            _runClockPanel.Visible = !arena && state.Phase == DungeonPhase.Active && state.EndsAtTick != 0;
        if (_result is null || _resultText is null)
            return;
        // The `is ... or ...` pattern binds tighter than &&, so this reads as "not PvP, and the
        // phase is Completed or Failed".
        _result.Visible = !arena && state.Phase is DungeonPhase.Completed or DungeonPhase.Failed;
        // A completed Target dungeon gets the boss-defeat text and any other completed dungeon
        // gets the generic text. A failed run picks between the solo and team wording using the
        // flag from SetSoloRun.
        _resultText.Text = state.Phase == DungeonPhase.Completed
            ? state.DungeonKind == DungeonKind.Target ? "DALLEVEX YENİLDİ\nTüm taş türleri ve Dallevex Slayer unvanı" : "ZİNDAN TAMAMLANDI"
            : _soloRun ? "YENİLDİN" : "EKİP YENİLDİ";
        if (_resultButton is not null)
            _resultButton.Visible = state.Phase is DungeonPhase.Completed or DungeonPhase.Failed;
    }

    /// <summary>
    /// The clock counts only while the dungeon is not PvP, the phase is Active and both the start
    /// and end ticks are nonzero. Visibility is re-applied only when that result changes.
    /// </summary>
    public void UpdateRunClock(DungeonStateMessage state, uint estimatedServerTick)
    {
        if (_runClockPanel is null || _runClock is null || _runStage is null || _runProgress is null)
            return;
        var active = state.DungeonKind != DungeonKind.Pvp &&
            state.Phase == DungeonPhase.Active &&
            state.StartedAtTick != 0 &&
            state.EndsAtTick != 0;
        if (_lastRunClockVisible != active)
        {
            _runClockPanel.Visible = active;
            _lastRunClockVisible = active;
        }
        if (!active)
            return;

        // Redraws only when a new six-tick bucket begins. For example, ticks 600 through 605 all
        // fall in bucket 100 and produce a single redraw.
        var bucket = estimatedServerTick / 6;
        if (_lastRunClockBucket == bucket)
            return;
        _lastRunClockBucket = bucket;

        var total = state.EndsAtTick - state.StartedAtTick;
        // The wrap-aware comparison clamps remaining time to 0 once the estimated tick reaches the
        // end tick, instead of letting the uint subtraction wrap around.
        var remaining = IsAtOrAfter(estimatedServerTick, state.EndsAtTick) ? 0 : state.EndsAtTick - estimatedServerTick;
        var elapsed = Math.Min(total, estimatedServerTick - state.StartedAtTick);
        // Rounding up keeps the clock from showing 00:00 while any time is left. For example, 3601
        // ticks becomes 60.02 seconds, rounded up to 61, which displays as "01:01".
        var remainingSeconds = (uint)Math.Ceiling(remaining / 60d);
        _runClock.Text = $"{remainingSeconds / 60:00}:{remainingSeconds % 60:00}";
        _runStage.Text = state.DungeonKind == DungeonKind.Target
            ? state.Stage == DungeonStageSlot.Inferno ? "ZAFER İÇİN BOSSU YEN" : StageText(state.Stage)
            : StageText(state.Stage);
        // During the Inferno stage of a Target dungeon, the countdown written above is replaced by
        // time counted up from StartedAtTick. For example, 7500 elapsed ticks is 125 seconds,
        // which displays as "02:05".
        if (state.DungeonKind == DungeonKind.Target && state.Stage == DungeonStageSlot.Inferno)
        {
            var bossElapsedSeconds = (estimatedServerTick - state.StartedAtTick) / 60u;
            _runClock.Text = $"{bossElapsedSeconds / 60:00}:{bossElapsedSeconds % 60:00}";
        }
        // A maximum of at least 1 keeps the bar's range nonzero when the start and end ticks are
        // equal, and the value is clamped into that range.
        _runProgress.MaxValue = Math.Max(1, total);
        _runProgress.Value = Math.Clamp(elapsed, 0u, total);
    }

    /// <summary>
    /// Starts each bar at 100 out of 100, matching its overlay text, until the first SetBar call.
    /// The overlay label fills the whole bar and ignores the mouse.
    /// </summary>
    private static ProgressBar MakeBar(string label, Color fill)
    {
        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = 100,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(VitalsContentWidth, 18),
            TooltipText = label
        };
        bar.AddThemeStyleboxOverride("background", CreateHudSurface(new Color("101823"), new Color("263a49"), 5, 1, 0));
        var fillStyle = CreateHudSurface(fill.Darkened(0.13f), fill.Lightened(0.18f), 5, 1, 0);
        bar.AddThemeStyleboxOverride("fill", fillStyle);
        var valueLabel = new Label
        {
            Name = "ValueLabel",
            Text = $"{label}  100/100",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        valueLabel.AddThemeFontSizeOverride("font_size", 10);
        valueLabel.AddThemeColorOverride("font_color", new Color("f4f7f8"));
        valueLabel.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.85f));
        valueLabel.AddThemeConstantOverride("shadow_offset_x", 1);
        valueLabel.AddThemeConstantOverride("shadow_offset_y", 1);
        valueLabel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        bar.AddChild(valueLabel);
        return bar;
    }

    private static void SetBar(ProgressBar? bar, ushort value, ushort max, string text)
    {
        if (bar is null)
            return;
        // A floor of 1 on the maximum keeps the range nonzero. For example, max 0 with value 0
        // shows an empty bar over the range 0 to 1.
        bar.MaxValue = Math.Max((ushort)1, max);
        bar.Value = value;
        bar.TooltipText = text;
        // Looks up the child by the name MakeBar gave it. Renaming it in one place but not the
        // other silently leaves the text unchanged.
        var valueLabel = bar.GetNodeOrNull<Label>("ValueLabel");
        if (valueLabel is not null)
            valueLabel.Text = text;
    }

    private static Label MakeHudLabel(string text, int size, Color color)
    {
        var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.72f));
        label.AddThemeConstantOverride("shadow_offset_x", 1);
        label.AddThemeConstantOverride("shadow_offset_y", 1);
        return label;
    }

    /// <summary>
    /// Anchored to the bottom-right corner: the offsets give a panel 119×33 pixels, sitting 18
    /// pixels from the right edge and 17 pixels from the bottom.
    /// </summary>
    private static PanelContainer BuildCharacterHint()
    {
        var panel = new PanelContainer
        {
            Name = "CharacterHint",
            AnchorLeft = 1f,
            AnchorTop = 1f,
            AnchorRight = 1f,
            AnchorBottom = 1f,
            OffsetLeft = -137,
            OffsetTop = -50,
            OffsetRight = -18,
            OffsetBottom = -17,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        panel.AddThemeStyleboxOverride("panel", CreateHudSurface(new Color("0a1520dc"), new Color("365568"), 8, 1, 6));

        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_right", 9);
        margin.AddThemeConstantOverride("margin_top", 5);
        margin.AddThemeConstantOverride("margin_bottom", 5);
        panel.AddChild(margin);

        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 7);
        margin.AddChild(row);

        var key = MakeHudLabel("C", 11, new Color("79e0d1"));
        key.CustomMinimumSize = new Vector2(20, 20);
        key.HorizontalAlignment = HorizontalAlignment.Center;
        key.VerticalAlignment = VerticalAlignment.Center;
        key.AddThemeStyleboxOverride("normal", RuneInventoryPanel.CreateSurface(
            new Color("183344"), new Color("4a8b92"), 5, 1, 0));
        row.AddChild(key);

        var text = MakeHudLabel("KARAKTER", 9, new Color("a7bac8"));
        text.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(text);

        return panel;
    }

    /// <summary>
    /// Applies one border width and one corner radius to all four sides. The shadow colour is fully
    /// transparent when shadowSize is 0, so surfaces such as the bar backgrounds get no shadow.
    /// </summary>
    private static StyleBoxFlat CreateHudSurface(Color background, Color border, int radius, int borderWidth, int shadowSize) =>
        new()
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
            ShadowColor = new Color(0, 0, 0, shadowSize > 0 ? 0.42f : 0f),
            ShadowSize = shadowSize
        };

    /// <summary>
    /// Compares ticks in a way that survives the uint counter wrapping around: the difference is
    /// read as a signed int. For example, current 5 and target uint.MaxValue − 4 differ by 10,
    /// giving true. Current 100 and target 200 differ by −100, giving false.
    /// </summary>
    private static bool IsAtOrAfter(uint current, uint target) =>
        unchecked((int)(current - target)) >= 0;

    /// <summary>
    /// Any stage value not listed here falls back to the generic starting text.
    /// </summary>
    private static string StageText(DungeonStageSlot stage) => stage switch
    {
        DungeonStageSlot.StageOne => "AŞAMA 1 · HAZIRLIK",
        DungeonStageSlot.StageTwo => "AŞAMA 2 · BASKI",
        DungeonStageSlot.StageThree => "AŞAMA 3 · ZİRVE",
        DungeonStageSlot.Inferno => "SON AŞAMA · CEHENNEM",
        _ => "ZİNDAN BAŞLIYOR"
    };
}
