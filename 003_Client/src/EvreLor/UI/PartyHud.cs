/*
 * Builds a top-left column holding the party panel, the activity-request prompt and the town
 * guide, plus a centred notice panel, all in _Ready. Apply rebuilds one row per member from each
 * PartyStateMessage. _Process polls health through the vitals delegate and latency through the RTT
 * delegate every 0.2 s, and counts down the notice fade and the request timeout. Apply,
 * SetOffline, SetTown and Clear all end in RefreshVisibility. User actions leave only as events,
 * so the HUD never changes ready state itself and waits for the next Apply.
 */
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.UI;

/// <summary>Health and life state of one party member as the world presents it.</summary>
public readonly record struct PartyMemberVitals(ushort Health, ushort MaxHealth, bool Alive, bool Downed = false, uint RespawnSeconds = 0);

/// <summary>
/// Team panel: room code, members with leader/ready/health, local latency, the
/// ready toggle, the town guide with its portal buttons, transient notices and
/// the leader's review prompt for a member's activity request. Solo play hides
/// the party controls.
/// </summary>
public partial class PartyHud : CanvasLayer
{
    /// <summary>
    /// The polling period for RefreshVitals; it only runs while the party panel is shown.
    /// </summary>
    private const double RefreshSeconds = 0.2;
    /// <summary>
    /// How long a notice stays up, including its final 0.6 s fade.
    /// </summary>
    private const float NoticeSeconds = 4.5f;
    /// <summary>
    /// How long an unanswered activity prompt stays before hiding itself.
    /// </summary>
    private const float RequestSeconds = 20f;

    private readonly Func<long, PartyMemberVitals> _vitals;
    private readonly Func<double> _rttMsec;
    /// <summary>
    /// Holds one row per member, in the order Apply received them, each keeping its peer id for
    /// vitals lookups.
    /// </summary>
    private readonly List<MemberRow> _rows = new(ProtocolConstants.MaxPartyMembers);
    private PanelContainer? _panel;
    private Label? _roomCode;
    private VBoxContainer? _members;
    private Label? _latency;
    private Button? _ready;
    private PanelContainer? _request;
    private Label? _requestText;
    private TownGuidePanel? _guide;
    private PanelContainer? _noticePanel;
    private Label? _notice;
    /// <summary>
    /// The last request shown; the review button hands exactly this notice to its handler.
    /// </summary>
    private PartyActivityNoticeMessage _pendingRequest;
    private PartyStateMessage? _state;
    private long _localPeerId;
    /// <summary>
    /// The local member's ready flag from the last state. The button requests its opposite.
    /// </summary>
    private bool _localReady;
    private bool _offline;
    private bool _inTown;
    private float _noticeRemaining;
    private float _requestRemaining;
    private double _refreshElapsed;

    public event Action<bool>? ReadyChanged;
    public event Action<TravelDestination>? PortalRequested;
    public event Action<PartyActivityNoticeMessage>? ReviewActivityRequested;

    public PartyHud(Func<long, PartyMemberVitals> vitals, Func<double> rttMsec)
    {
        _vitals = vitals;
        _rttMsec = rttMsec;
    }

    public override void _Ready()
    {
        Layer = 12;
        VBoxContainer column = new()
        {
            Position = new Vector2(16, 16),
            CustomMinimumSize = new Vector2(250, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);

        _panel = new PanelContainer { Name = "PartyPanel", Visible = false };
        _panel.AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("09151df2"), new Color("315667"), 10, 1));
        column.AddChild(_panel);
        VBoxContainer stack = new();
        stack.AddThemeConstantOverride("separation", 5);
        _panel.AddChild(stack);
        stack.AddChild(EditorStyles.Label("TAKIM", 12, new Color("b9e9e5")));
        _roomCode = EditorStyles.Label(string.Empty, 13, new Color("f0d394"));
        stack.AddChild(_roomCode);
        _members = new VBoxContainer();
        _members.AddThemeConstantOverride("separation", 4);
        stack.AddChild(_members);
        _latency = EditorStyles.Label(string.Empty, 10, new Color("91a9bd"));
        stack.AddChild(_latency);
        _ready = new Button { Name = "PartyReady", Text = "HAZIR OL", CustomMinimumSize = new Vector2(0, 30), FocusMode = Control.FocusModeEnum.None };
        _ready.AddThemeFontSizeOverride("font_size", 12);
        // Raises the negated flag without changing _localReady. The label only changes when the
        // server's next state arrives through Apply.
        _ready.Pressed += () => ReadyChanged?.Invoke(!_localReady);
        stack.AddChild(_ready);

        _request = new PanelContainer { Name = "ActivityRequest", Visible = false };
        _request.AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("1a1710f2"), new Color("e8bd63"), 10, 1));
        column.AddChild(_request);
        VBoxContainer requestBox = new();
        requestBox.AddThemeConstantOverride("separation", 6);
        _request.AddChild(requestBox);
        _requestText = EditorStyles.Label(string.Empty, 11, new Color("f4e6c4"), true);
        requestBox.AddChild(_requestText);
        Button review = new() { Name = "ReviewActivity", Text = "İNCELE", CustomMinimumSize = new Vector2(0, 28), FocusMode = Control.FocusModeEnum.None };
        review.AddThemeFontSizeOverride("font_size", 11);
        review.Pressed += () =>
        {
            // Hides the prompt before raising the event, so one click reviews a request only once.
            _request.Visible = false;
            ReviewActivityRequested?.Invoke(_pendingRequest);
        };
        requestBox.AddChild(review);

        _guide = new TownGuidePanel { Visible = false };
        // Re-raises the guide's portal choice unchanged, so owners subscribe only to this HUD.
        _guide.PortalRequested += destination => PortalRequested?.Invoke(destination);
        column.AddChild(_guide);

        // Centred horizontally, 520 px wide, 132 px from the top. It is added straight to the
        // layer rather than the column, so it does not push the party widgets around.
        _noticePanel = new PanelContainer
        {
            Visible = false,
            AnchorLeft = 0.5f,
            AnchorRight = 0.5f,
            OffsetLeft = -260,
            OffsetRight = 260,
            OffsetTop = 132,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _noticePanel.AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("0b131dec"), new Color("45617b"), 9, 1));
        AddChild(_noticePanel);
        _notice = EditorStyles.Label(string.Empty, 13, new Color("f1e3bd"), true);
        _notice.HorizontalAlignment = HorizontalAlignment.Center;
        _noticePanel.AddChild(_notice);
    }

    public override void _Process(double delta)
    {
        if (_noticeRemaining > 0 && _noticePanel != null)
        {
            _noticeRemaining -= (float)delta;
            // Full opacity until the last 0.6 s, then linear. With 0.3 s left, alpha is 0.5, and
            // the panel hides once the timer reaches zero.
            _noticePanel.Modulate = new Color(1, 1, 1, Math.Clamp(_noticeRemaining / 0.6f, 0f, 1f));
            _noticePanel.Visible = _noticeRemaining > 0;
        }
        if (_requestRemaining > 0 && _request != null)
        {
            _requestRemaining -= (float)delta;
            if (_requestRemaining <= 0)
                _request.Visible = false;
        }

        // Each frame the guide is limited to the space from its top to the bottom of the viewport,
        // less a 16 px margin.
        if (_guide?.Visible == true)
            _guide.FitHeight(GetViewport().GetVisibleRect().Size.Y - _guide.GlobalPosition.Y - 16f);

        _refreshElapsed += delta;
        // While the panel is hidden the timer keeps growing, so the first frame after it appears
        // refreshes immediately.
        if (_refreshElapsed < RefreshSeconds || _panel?.Visible != true)
            return;
        _refreshElapsed = 0;
        RefreshVitals();
    }

    public void Apply(PartyStateMessage state, long localPeerId)
    {
        _state = state;
        _localPeerId = localPeerId;
        // Reset before the loop, so a state without the local peer leaves the player shown as not
        // ready.
        _localReady = false;
        if (_members == null || _roomCode == null || _ready == null)
            return;

        // Rows are rebuilt from scratch on every state; QueueFree removes the old nodes at the end
        // of the frame.
        foreach (MemberRow row in _rows)
            row.Root.QueueFree();
        _rows.Clear();
        foreach (PartyMemberState member in state.Members)
        {
            bool local = member.PeerId == localPeerId;
            if (local)
                _localReady = member.Ready;
            VBoxContainer root = new();
            root.AddThemeConstantOverride("separation", 2);
            HBoxContainer line = new();
            // The leader gets a star prefix and the local player a "(sen)" suffix. ClipText keeps
            // long names from widening the 250 px column.
            Label name = EditorStyles.Label(
                (member.Leader ? "★ " : string.Empty) + member.DisplayName + (local ? "  (sen)" : string.Empty),
                12,
                local ? new Color("ffffff") : new Color("d9e4ed"));
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.ClipText = true;
            line.AddChild(name);
            Label status = EditorStyles.Label(string.Empty, 10, new Color("91a9bd"));
            line.AddChild(status);
            root.AddChild(line);
            ProgressBar health = new() { ShowPercentage = false, CustomMinimumSize = new Vector2(0, 4), MouseFilter = Control.MouseFilterEnum.Ignore };
            health.AddThemeStyleboxOverride("background", EditorStyles.Surface(new Color("1b2a36"), new Color("1b2a36"), 2, 0));
            health.AddThemeStyleboxOverride("fill", EditorStyles.Surface(new Color("d84054"), new Color("d84054"), 2, 0));
            root.AddChild(health);
            _members.AddChild(root);
            // The row keeps the Ready flag from this state, so the status text changes only on the
            // next Apply.
            _rows.Add(new MemberRow(member.PeerId, member.Ready, root, status, health));
        }

        // An empty code shows the waiting text instead of a bare label.
        _roomCode.Text = state.RoomCode.Length > 0 ? $"ODA KODU  {state.RoomCode}" : "Oda kodu bekleniyor...";
        _ready.Text = _localReady ? "HAZIRLIĞI KALDIR" : "HAZIR OL";
        // Once the local peer is no longer leader, any open prompt is withdrawn.
        if (_request != null && state.LeaderPeerId != localPeerId)
            _request.Visible = false;
        RefreshVisibility();
        RefreshVitals();
    }

    public void SetOffline(bool offline)
    {
        _offline = offline;
        RefreshVisibility();
    }

    /// <summary>
    /// Portal travel is allowed only in town, and leaving town also collapses the guide.
    /// </summary>
    public void SetTown(bool inTown)
    {
        _inTown = inTown;
        _guide?.SetTravelEnabled(inTown);
        if (!inTown)
            _guide?.Collapse();
        RefreshVisibility();
    }

    /// <summary>
    /// A new notice replaces the current one and restarts the full 4.5 s at full opacity.
    /// </summary>
    public void ShowNotice(string text)
    {
        if (_notice == null || _noticePanel == null)
            return;
        _notice.Text = text;
        _noticeRemaining = NoticeSeconds;
        _noticePanel.Modulate = Colors.White;
        _noticePanel.Visible = true;
    }

    public void ShowActivityRequest(PartyActivityNoticeMessage notice)
    {
        // Only the local leader is prompted, never for their own request, and only once a party
        // state exists.
        if (_request == null || _requestText == null || _state == null
            || _state.LeaderPeerId != _localPeerId || notice.RequesterPlayerId == _localPeerId)
            return;
        // The fallback name is used when the requester is not among the current members.
        string requester = "Bir takım arkadaşın";
        foreach (PartyMemberState member in _state.Members)
        {
            if (member.PeerId == notice.RequesterPlayerId)
                requester = member.DisplayName;
        }
        // Only the checkpoint text includes a number, CheckpointLevel. Any kind not listed falls
        // to the last text.
        string activity = notice.Activity switch
        {
            PartyActivityKind.TestRun => "deneme koşusu",
            PartyActivityKind.ProgressionRun => "ilerleme koşusu",
            PartyActivityKind.CheckpointRun => $"{notice.CheckpointLevel}. kontrol noktası koşusu",
            _ => "hedef zindan koşusu"
        };
        _requestText.Text = $"{requester} bir {activity} istiyor. Ayarları inceleyip koşuyu başlatabilirsin.";
        // A later request replaces an earlier one and restarts the 20 s timeout.
        _pendingRequest = notice;
        _requestRemaining = RequestSeconds;
        _request.Visible = true;
    }

    /// <summary>
    /// Forgets the party and its rows and cancels the notice and the prompt. The offline and town
    /// flags are kept for the next party.
    /// </summary>
    public void Clear()
    {
        _state = null;
        _localReady = false;
        foreach (MemberRow row in _rows)
            row.Root.QueueFree();
        _rows.Clear();
        _noticeRemaining = 0;
        _requestRemaining = 0;
        if (_noticePanel != null)
            _noticePanel.Visible = false;
        if (_request != null)
            _request.Visible = false;
        RefreshVisibility();
    }

    private void RefreshVisibility()
    {
        // The panel needs a party and must not be offline. The ready button sits inside it, so it
        // is only seen in town with the panel shown.
        if (_panel != null)
            _panel.Visible = _state != null && !_offline;
        if (_ready != null)
            _ready.Visible = _inTown;
        // The guide does not depend on the offline flag; it needs only a party and the town.
        if (_guide != null)
            _guide.Visible = _state != null && _inTown;
    }

    private void RefreshVitals()
    {
        if (_latency != null)
            _latency.Text = $"Gecikme: {_rttMsec():0} ms";
        foreach (MemberRow row in _rows)
        {
            PartyMemberVitals vitals = _vitals(row.PeerId);
            // A MaxHealth of 0 hides the bar, and MaxValue is at least 1 so the bar's range is
            // never zero.
            row.Health.Visible = vitals.MaxHealth > 0;
            row.Health.MaxValue = Math.Max(1, (int)vitals.MaxHealth);
            row.Health.Value = vitals.Health;
            // The checks run in this order: downed, then dead (with a respawn countdown when
            // RespawnSeconds is above 0), then the ready flag in town, then health as
            // "current/max". For example, MaxHealth 100, Alive false and RespawnSeconds 7 gives
            // "DİRİLİŞ 7 sn".
            row.Status.Text = vitals.Downed ? "YERDE"
                : vitals.MaxHealth > 0 && !vitals.Alive ? (vitals.RespawnSeconds > 0 ? $"DİRİLİŞ {vitals.RespawnSeconds} sn" : "ÖLDÜ")
                : _inTown ? (row.Ready ? "✓ HAZIR" : "HAZIR DEĞİL")
                : vitals.MaxHealth > 0 ? $"{vitals.Health}/{vitals.MaxHealth}" : string.Empty;
            // The same order picks the colour: one for downed or dead, one for ready in town, and
            // the default otherwise.
            row.Status.AddThemeColorOverride("font_color",
                vitals.Downed || (vitals.MaxHealth > 0 && !vitals.Alive) ? new Color("ff8a7a")
                : _inTown && row.Ready ? new Color("82dfb7") : new Color("91a9bd"));
        }
    }

    /// <summary>
    /// Snapshot of one member as of the last Apply, plus the nodes RefreshVitals updates.
    /// </summary>
    private readonly record struct MemberRow(long PeerId, bool Ready, VBoxContainer Root, Label Status, ProgressBar Health);
}
