/*
 * Shows a PvP lobby panel and an in-match scoreboard on one canvas layer, driven by lobby-state
 * and match-state messages passed to the two Apply overloads. The two states exclude each other:
 * each Apply clears the other, so _Process keeps refreshing the match display only while a match
 * state is held. Buttons do not change state themselves; they raise events and wait for the next
 * Apply. Timers are computed each frame from the server tick supplier, not from frame deltas.
 * _Ready must run before any refresh has an effect, because every refresh returns early while its
 * controls are still null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.UI;

public partial class PvpOverlay : CanvasLayer
{
    /// <summary>
    /// Supplies the current server tick; match and countdown timers are differences from it.
    /// </summary>
    private readonly Func<uint> _serverTick;
    /// <summary>
    /// Supplies a vertical offset; the score label sits 12 pixels below it, read again on every
    /// layout pass.
    /// </summary>
    private readonly Func<float> _vitalsBottom;
    private ColorRect? _backdrop;
    private PanelContainer? _lobby;
    private Label? _roster;
    private Label? _hint;
    private Button? _red;
    private Button? _blue;
    private Button? _ready;
    private Button? _close;
    private Label? _score;
    private Label? _center;
    /// <summary>
    /// Shared by the roster text and the result text; each user clears it first.
    /// </summary>
    private readonly StringBuilder _builder = new(256);
    private long _localPlayerId;
    private PvpLobbyStateMessage? _lobbyState;
    private PvpMatchStateMessage? _matchState;
    /// <summary>
    /// Set when a non-leader hides the panel; it keeps the lobby hidden until Clear, a phase change
    /// or a forced Apply resets it.
    /// </summary>
    private bool _dismissed;

    public bool IsLobbyOpen => _lobby?.Visible == true;
    /// <summary>
    /// Stays true after the panel is dismissed, because it checks only the held state's phase.
    /// </summary>
    public bool HasLobby => _lobbyState?.Phase == PvpPhase.Lobby;
    public event Action<PvpTeam>? TeamSelected;
    public event Action<bool>? ReadyChanged;
    public event Action? CloseRequested;
    public event Action? DismissRequested;

    public PvpOverlay(Func<uint> serverTick, Func<float> vitalsBottom)
    {
        _serverTick = serverTick;
        _vitalsBottom = vitalsBottom;
    }

    public override void _Ready()
    {
        // Places this layer above canvas layers with a lower number.
        Layer = 35;
        _backdrop = new ColorRect
        {
            Color = new Color("02070bb8"),
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false
        };
        _backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_backdrop);
        _lobby = new PanelContainer
        {
            CustomMinimumSize = new Vector2(420, 360),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        _lobby.AddThemeStyleboxOverride("panel", RuneInventoryPanel.CreateSurface(new Color("07121af5"), new Color("45617b"), 16, 2, 28));
        AddChild(_lobby);

        var margin = new MarginContainer();
        // Gives the left and right margins the same 24-pixel value.
        foreach (string side in new[] { "left", "right" })
            margin.AddThemeConstantOverride($"margin_{side}", 24);
        margin.AddThemeConstantOverride("margin_top", 20);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        _lobby.AddChild(margin);
        var stack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", 8);
        margin.AddChild(stack);
        Label title = MenuTheme.Heading("PVP ZİNDANI", 22);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(title);
        Label subtitle = MenuTheme.Hint("TAKIM SEÇİMİ  ·  1V1 / 2V2  ·  4 DAKİKA", MenuTheme.TextSecondary);
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(subtitle);
        _roster = new Label
        {
            CustomMinimumSize = new Vector2(0, 92),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _roster.AddThemeFontSizeOverride("font_size", 15);
        _roster.AddThemeColorOverride("font_color", MenuTheme.TextPrimary);
        stack.AddChild(_roster);
        var teams = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        teams.AddThemeConstantOverride("separation", 12);
        _red = MenuTheme.Secondary("KIRMIZI TAKIM", new Color("ff6674"));
        _red.Name = "PvpRed";
        _red.CustomMinimumSize = new Vector2(0, 44);
        _red.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _red.Pressed += () => TeamSelected?.Invoke(PvpTeam.Red);
        teams.AddChild(_red);
        _blue = MenuTheme.Secondary("MAVİ TAKIM", new Color("58bfff"));
        _blue.Name = "PvpBlue";
        _blue.CustomMinimumSize = new Vector2(0, 44);
        _blue.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _blue.Pressed += () => TeamSelected?.Invoke(PvpTeam.Blue);
        teams.AddChild(_blue);
        stack.AddChild(teams);
        _ready = MenuTheme.Primary("HAZIR");
        _ready.Name = "PvpReady";
        _ready.CustomMinimumSize = new Vector2(0, 48);
        // Ready has no fixed value; ToggleReady sends the opposite of the local member's current
        // flag.
        _ready.Pressed += ToggleReady;
        stack.AddChild(_ready);
        _close = MenuTheme.Ghost("KAPAT", MenuTheme.Warm);
        _close.Name = "PvpClose";
        _close.CustomMinimumSize = new Vector2(0, 34);
        _close.Pressed += OnClosePressed;
        stack.AddChild(_close);
        _hint = MenuTheme.Hint(string.Empty, MenuTheme.Warm);
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        stack.AddChild(_hint);

        _score = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _score.AddThemeFontSizeOverride("font_size", 20);
        _score.AddThemeColorOverride("font_color", MenuTheme.TextPrimary);
        AddChild(_score);
        _center = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _center.AddThemeFontSizeOverride("font_size", 52);
        _center.AddThemeColorOverride("font_color", Colors.White);
        AddChild(_center);
        // The first layout and Clear leave every control hidden until a state arrives.
        LayoutViewport();
        Clear();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Escape is taken only while the lobby panel shows, so it reaches other handlers at all
        // other times.
        if (_lobby?.Visible != true)
            return;
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            OnClosePressed();
            // Marking it handled stops other nodes from also acting on the same Escape press.
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Process(double delta)
    {
        // Layout runs every frame so the panels follow viewport resizes and changes to the vitals
        // offset.
        LayoutViewport();
        if (_matchState != null)
            RefreshMatch();
    }

    private void LayoutViewport()
    {
        Vector2 size = GetViewport().GetVisibleRect().Size;
        // Skips layout while the viewport has no usable size, keeping the last positions.
        if (size.X < 2 || size.Y < 2)
            return;
        if (_lobby != null)
        {
            // Width is the viewport minus a 16-pixel edge on each side, held between 420 and 620:
            // a 1280-wide viewport gives 620, and a 400-wide one gives 420, wider than the screen,
            // so the centered panel starts at a negative X.
            float width = Math.Clamp(size.X - 32f, 420f, 620f);
            float height = Math.Clamp(size.Y - 32f, 360f, 500f);
            Vector2 panelSize = new(width, height);
            _lobby.Size = panelSize;
            _lobby.Position = (size - panelSize) * 0.5f;
        }

        if (_score != null)
        {
            float width = Math.Clamp(size.X - 32f, 420f, 680f);
            _score.Position = new Vector2((size.X - width) * 0.5f, _vitalsBottom() + 12f);
            _score.Size = new Vector2(width, 54f);
        }
        if (_center != null)
        {
            float width = Math.Clamp(size.X - 32f, 420f, 760f);
            float height = Math.Clamp(size.Y * 0.42f, 150f, 300f);
            Vector2 centerSize = new(width, height);
            _center.Position = (size - centerSize) * 0.5f;
            _center.Size = centerSize;
        }
    }

    private void OnClosePressed()
    {
        // The leader asks for the whole lobby to close and leaves the panel up until a new state
        // arrives; any other player only hides it locally.
        if (_lobbyState?.LeaderPlayerId == _localPlayerId)
        {
            CloseRequested?.Invoke();
            return;
        }
        _dismissed = true;
        _lobby!.Visible = false;
        _backdrop!.Visible = false;
        DismissRequested?.Invoke();
    }

    public void Apply(PvpLobbyStateMessage state, long localPlayerId, bool forceOpen = false)
    {
        // A new phase or a forced open clears a dismissal, so a dismissed panel reappears when the
        // lobby moves on.
        if (forceOpen || _lobbyState?.Phase != state.Phase)
            _dismissed = false;
        _localPlayerId = localPlayerId;
        _lobbyState = state;
        // Dropping the match state stops _Process from redrawing the scoreboard over the lobby.
        _matchState = null;
        RefreshLobby();
    }

    public void Apply(PvpMatchStateMessage state, long localPlayerId)
    {
        _localPlayerId = localPlayerId;
        _matchState = state;
        _lobbyState = null;
        RefreshMatch();
    }

    public void ShowNotice(string text)
    {
        if (_hint != null)
            _hint.Text = text;
    }

    public void Clear()
    {
        _dismissed = false;
        _lobbyState = null;
        _matchState = null;
        if (_lobby != null)
            _lobby.Visible = false;
        if (_backdrop != null)
            _backdrop.Visible = false;
        if (_score != null)
            _score.Visible = false;
        if (_center != null)
            _center.Visible = false;
    }

    private void ToggleReady()
    {
        // The null-conditional makes the result null only when no lobby state is held; a missing
        // member yields the struct's default instead.
        var local = _lobbyState?.Members.FirstOrDefault(member => member.PlayerId == _localPlayerId);
        if (local == null || local.Value.Team == PvpTeam.None)
            return;
        ReadyChanged?.Invoke(!local.Value.Ready);
    }

    private void RefreshLobby()
    {
        // Returns before _Ready has built the controls.
        if (_lobby == null || _backdrop == null || _roster == null || _hint == null || _ready == null || _close == null || _red == null || _blue == null)
            return;
        var state = _lobbyState;
        // The panel shows only in the Lobby phase and only if not dismissed; the backdrop follows
        // it, and the match labels are hidden.
        _lobby.Visible = !_dismissed && state?.Phase == PvpPhase.Lobby;
        _backdrop.Visible = _lobby.Visible;
        _score!.Visible = false;
        _center!.Visible = false;
        if (!_lobby.Visible || state == null)
            return;
        _builder.Clear();
        AppendTeam(state.Members, PvpTeam.Red, "KIRMIZI");
        _builder.Append("\n\n");
        AppendTeam(state.Members, PvpTeam.Blue, "MAVİ");
        _roster.Text = _builder.ToString();

        var local = state.Members.FirstOrDefault(member => member.PlayerId == _localPlayerId);
        // Only a room of exactly 2 or 4 members can play, giving 1 or 2 seats per team; any other
        // count gives 0, which disables both team buttons and Ready.
        int perTeam = state.Members.Count == 2 ? 1 : state.Members.Count == 4 ? 2 : 0;
        // A team is locked once it holds perTeam members, unless the local player is already on
        // it: with 4 members, two on red and the local player on blue, red is disabled.
        _red.Disabled = perTeam == 0 || (local.Team != PvpTeam.Red && state.Members.Count(m => m.Team == PvpTeam.Red) >= perTeam);
        _blue.Disabled = perTeam == 0 || (local.Team != PvpTeam.Blue && state.Members.Count(m => m.Team == PvpTeam.Blue) >= perTeam);
        _red.Text = local.Team == PvpTeam.Red ? "✓  KIRMIZI TAKIM" : "KIRMIZI TAKIM";
        _blue.Text = local.Team == PvpTeam.Blue ? "✓  MAVİ TAKIM" : "MAVİ TAKIM";
        // Ready needs a chosen team, matching the check in ToggleReady.
        _ready.Disabled = local.Team == PvpTeam.None || perTeam == 0;
        _ready.Text = local.Ready ? "HAZIRLIĞI KALDIR" : "HAZIR";
        _close.Visible = true;
        _close.Text = state.LeaderPlayerId == _localPlayerId ? "LOBİYİ KAPAT" : "PANELİ KAPAT";
        _hint.Text = perTeam == 0 ? "Maç için odada tam 2 veya 4 oyuncu olmalı." : "Bir takıma katıl, sonra HAZIR'a bas. Herkes hazır olduğunda arena yüklenir.";
    }

    private void AppendTeam(IReadOnlyList<PvpMemberState> members, PvpTeam team, string title)
    {
        // Produces, for example, "KIRMIZI  A  ✓  ·  ⛓ B  …": the chain marks a disconnected
        // member, the check mark a ready one and the ellipsis one not ready.
        _builder.Append(title).Append("  ");
        var teamMembers = members.Where(member => member.Team == team).ToArray();
        if (teamMembers.Length == 0)
        {
            // An empty team shows a dash instead of names.
            _builder.Append("—");
            return;
        }
        for (int i = 0; i < teamMembers.Length; i++)
        {
            if (i > 0)
                _builder.Append("  ·  ");
            _builder.Append(teamMembers[i].Connected ? string.Empty : "⛓ ")
                    .Append(teamMembers[i].DisplayName)
                    .Append(teamMembers[i].Ready ? "  ✓" : "  …");
        }
    }

    private void RefreshMatch()
    {
        if (_lobby == null || _backdrop == null || _score == null || _center == null || _matchState == null)
            return;
        var state = _matchState;
        // A match state hides the lobby and shows the score even if the lobby was never dismissed.
        _lobby.Visible = false;
        _backdrop.Visible = false;
        _score.Visible = true;
        uint now = _serverTick();
        // Time left is zero outside the Active phase or once SequenceMath.IsNewer reports the
        // current tick as newer than the end tick.
        uint left = state.Phase == PvpPhase.Active && !SequenceMath.IsNewer(now, state.EndsAtServerTick)
            ? state.EndsAtServerTick - now
            : 0;
        // Dividing by 60 treats 60 ticks as a second: 7200 ticks left gives 120 seconds, shown as
        // 02:00.
        _score.Text = $"KIRMIZI  {state.RedScore}   ·   {left / 60 / 60:00}:{left / 60 % 60:00}   ·   {state.BlueScore}  MAVİ";
        _center.Visible = state.Phase is PvpPhase.Countdown or PvpPhase.Result;
        if (state.Phase == PvpPhase.Countdown)
        {
            // Ticks until start, clamped to zero in the same way as the match timer.
            uint wait = SequenceMath.IsNewer(now, state.StartAtServerTick) ? 0 : state.StartAtServerTick - now;
            _center.AddThemeFontSizeOverride("font_size", 52);
            // Rounds remaining seconds up and caps them at 1 to 3: 150 ticks gives 2.5, so 3; 30
            // ticks gives 1; zero shows the start word.
            _center.Text = wait == 0 ? "BAŞLA" : Math.Clamp((int)Math.Ceiling(wait / 60.0), 1, 3).ToString();
            return;
        }
        if (state.Phase == PvpPhase.Result)
        {
            _builder.Clear();
            _builder.Append(state.Winner == PvpTeam.Red ? "KIRMIZI TAKIM KAZANDI" : state.Winner == PvpTeam.Blue ? "MAVİ TAKIM KAZANDI" : "BERABERE");
            // Members are grouped by team in the enum's order, highest kills first within each
            // team.
            foreach (var member in state.Members.OrderBy(x => x.Team).ThenByDescending(x => x.Kills))
                _builder.Append('\n').Append(member.DisplayName).Append("   ").Append(member.Kills).Append(" K / ").Append(member.Deaths).Append(" Ö");
            _center.AddThemeFontSizeOverride("font_size", 28);
            _center.Text = _builder.ToString();
            return;
        }
        // Restores the large font for any other phase, where the center label is hidden.
        _center.AddThemeFontSizeOverride("font_size", 52);
    }
}
