/*
 * Keeps one ENet client connection to the game server and turns its traffic into typed events.
 * Payloads from the bridge's ordered lanes are handled at once unless entity snapshots are still
 * queued. In that case they join one inbox that _Process drains in arrival order, under a
 * per-frame decode time budget. Connecting, dropping, rejects and reconnects move a single phase
 * value, and every path that ends or replaces a session bumps a generation counter. Timers and the
 * drain loop check that counter before acting. Outgoing commands go through one Send that picks a
 * lane and counts bytes; about once a second the frame loop turns the byte, loss and decode
 * counters into rates and percentiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using TorlaRia.Networking;
using TorlaRia.Shared.Protocol;

namespace EvreLor.Networking;

/// <summary>
/// The client's end of the game connection: ENet through Godot's multiplayer API, every payload
/// carried by <see cref="NetBridge"/> and read or written by <see cref="PacketCodec"/>. Runs the
/// hello/welcome/ready handshake, resumes the same seat after an unexpected drop, and measures
/// the link for the quality reports the main node sends back once a second.
/// </summary>
public partial class ClientNetworkService : Node
{
    /// <summary>
    /// Number of ENet channels requested when the client peer is created.
    /// </summary>
    private const int ChannelCount = 9;
    /// <summary>
    /// Reconnect attempts are spaced one second apart. All of them must succeed within 60 seconds
    /// of the drop, because the deadline is set only when it is still zero, so repeated drops in
    /// one outage do not extend it.
    /// </summary>
    private const double ReconnectDelaySeconds = 1.0;
    private const ulong ReconnectWindowMsec = 60000;
    /// <summary>
    /// Seconds a rejected connection stays open before ScheduleRejectedTransportCleanup closes it.
    /// </summary>
    private const double RejectCleanupSeconds = 0.75;
    /// <summary>
    /// At most 96 undecoded entity snapshots wait in the inbox; when another arrives, the oldest
    /// queued one is removed and counted as dropped.
    /// </summary>
    private const int EntitySnapshotInboxCapacity = 96;
    /// <summary>
    /// Per-frame time budget for entity snapshot decoding in DrainInbox; the first snapshot of a
    /// frame is decoded even if it alone takes longer.
    /// </summary>
    private const double EntityDecodeBudgetMsec = 4.0;
    /// <summary>
    /// Size of the ring of recent decode times from which the P95 and P99 figures are taken.
    /// </summary>
    private const int DecodeSampleCount = 128;

    /// <summary>
    /// One queued packet: the raw bytes, the tick-clock arrival time later handed on with entity
    /// snapshots, and whether it is an entity snapshot (counted in _inboxEntitySnapshots) or an
    /// ordered message waiting behind one.
    /// </summary>
    private readonly record struct InboxPacket(byte[] Payload, ulong ReceivedAtMsec, bool IsEntitySnapshot);

    private readonly NetBridge _bridge;
    private ENetMultiplayerPeer? _peer;
    private ClientConnectionPhase _phase = ClientConnectionPhase.Offline;
    /// <summary>
    /// Bumped whenever a session ends or is replaced; timers and the drain loop capture it and give
    /// up if it has changed since.
    /// </summary>
    private uint _generation;
    private string _address = string.Empty;
    private int _port;
    private string _displayName = string.Empty;
    private string _ticket = string.Empty;
    private string _guestIdentity = string.Empty;
    private string _roomCode = string.Empty;
    private string _sessionToken = string.Empty;
    /// <summary>
    /// The address:port that issued _sessionToken; ConnectToServer compares against it to decide
    /// whether the token may be sent again.
    /// </summary>
    private string _sessionEndpoint = string.Empty;
    /// <summary>
    /// Set by RequestGracefulDisconnect so the following server drop ends in Offline instead of a
    /// reconnect.
    /// </summary>
    private bool _leaving;
    /// <summary>
    /// Zero means no outage is in progress; while it is non-zero and not yet reached, a Reject is
    /// treated as a reason to retry rather than a failure.
    /// </summary>
    private ulong _reconnectDeadlineMsec;
    /// <summary>
    /// Peers seen through Welcome, PlayerJoined or world snapshots; on reconnect every one except
    /// the local peer gets a PlayerLeft event.
    /// </summary>
    private readonly HashSet<long> _knownPlayers = new();
    /// <summary>
    /// One FIFO holding entity snapshots and the ordered messages that arrived behind them, so
    /// handlers see them in arrival order.
    /// </summary>
    private readonly List<InboxPacket> _inbox = new();
    private int _inboxEntitySnapshots;
    private int _droppedSinceReport;
    /// <summary>
    /// Zero means no baseline batch seen this session, so the first batch never triggers a resync
    /// request.
    /// </summary>
    private uint _lastBaselineSequence;
    private uint _pvpSequence;
    /// <summary>
    /// Window of the newest input commands, all resent with every input packet.
    /// </summary>
    private readonly InputCommand[] _inputs = new InputCommand[ProtocolConstants.MaxInputCommandsPerPacket];
    private int _inputCount;
    /// <summary>
    /// Send time per input sequence, in slot sequence mod 64; the sequence is stored alongside so
    /// an overwritten slot is recognised. For example, sequence 130 lands in slot 2, and a later
    /// 194 replaces it.
    /// </summary>
    private readonly (uint Sequence, ulong SentMsec)[] _inputSendTimes = new (uint, ulong)[64];
    private uint _lastAckedInput;
    private uint _pingNonce;
    private ulong _pingSentMsec;
    private uint _probeSequence;
    private double _pingElapsed;
    private double _probeElapsed;
    private ulong _lastRttSampleMsec;
    private int _rttSamples;
    private double _windowElapsed;
    private long _txWindowBytes;
    private long _rxWindowBytes;
    /// <summary>
    /// Server ticks between world snapshots, used for loss estimation; Welcome replaces this
    /// default.
    /// </summary>
    private uint _snapshotIntervalTicks = 3;
    private bool _hasWorldSnapshotTick;
    private uint _lastWorldSnapshotTick;
    private ulong _lastWorldSnapshotArrivalMsec;
    private ulong _lastSnapshotDecodeMsec;
    /// <summary>
    /// Per-window counts of world snapshots the tick gaps imply and of those actually decoded,
    /// reset about once a second.
    /// </summary>
    private int _lossExpected;
    private int _lossReceived;
    /// <summary>
    /// Ring of recent entity decode times; sorting happens in the separate scratch array so the
    /// ring's write order stays intact.
    /// </summary>
    private readonly double[] _decodeSamples = new double[DecodeSampleCount];
    private readonly double[] _decodeSortScratch = new double[DecodeSampleCount];
    private int _decodeSampleCount;
    private int _decodeSampleIndex;

    public event Action<long>? Welcomed;
    public event Action<long>? PlayerJoined;
    public event Action<long>? PlayerLeft;
    public event Action<WorldSnapshot, ulong>? SnapshotReceived;
    public event Action<EntityBaselineBatch>? EntityBaselineReceived;
    public event Action<EntitySnapshotBatch, ulong>? EntitySnapshotReceived;
    public event Action<EntityExitBatch>? EntityExitReceived;
    public event Action<AbilityResolvedMessage>? AbilityResolvedReceived;
    public event Action<DungeonStateMessage>? DungeonStateReceived;
    public event Action<CombatEventBatch>? CombatEventsReceived;
    public event Action<RuneEffectBatch>? RuneEffectsReceived;
    public event Action<InventoryStateMessage>? InventoryStateReceived;
    public event Action<DallevexTitleUnlockedNoticeMessage>? DallevexTitleUnlockedReceived;
    public event Action<RuneDropNoticeMessage>? RuneDropNoticeReceived;
    public event Action<DungeonEditorStateMessage>? DungeonEditorStateReceived;
    public event Action<DungeonEditorResultMessage>? DungeonEditorResultReceived;
    public event Action<PartyStateMessage>? PartyStateReceived;
    public event Action<PartyCommandResultMessage>? PartyCommandResultReceived;
    public event Action<PvpLobbyStateMessage>? PvpLobbyStateReceived;
    public event Action<PvpMatchStateMessage>? PvpMatchStateReceived;
    public event Action<PvpCommandResultMessage>? PvpCommandResultReceived;
    public event Action<PartyActivityNoticeMessage>? PartyActivityNoticeReceived;
    public event Action<RunPrepareCancelledMessage>? RunPrepareCancelledReceived;
    public event Action<RunPrepareMessage>? RunPrepareReceived;
    public event Action<PartyPingMessage>? PartyPingReceived;
    public event Action<CoopActionResultMessage>? CoopActionResultReceived;
    public event Action<ResumeResultMessage>? ResumeResultReceived;
    public event Action? ReadyChanged;
    public event Action<string>? StatusChanged;
    public event Action<ClientConnectionPhase>? ConnectionPhaseChanged;

    /// <summary>
    /// All four ordered lanes share one handler so they pass through the same inbox ordering; the
    /// snapshot and probe lanes have handlers of their own.
    /// </summary>
    public ClientNetworkService(NetBridge bridge)
    {
        _bridge = bridge;
        _bridge.ReliableReceived += OnOrderedReceived;
        _bridge.CriticalReceived += OnOrderedReceived;
        _bridge.BaselineReceived += OnOrderedReceived;
        _bridge.CombatReceived += OnOrderedReceived;
        _bridge.SnapshotReceived += OnSnapshotLaneReceived;
        _bridge.ProbeReceived += OnProbeReceived;
    }

    public bool IsReady => _phase == ClientConnectionPhase.Ready;
    public ClientConnectionPhase ConnectionPhase => _phase;
    /// <summary>Fetches a current game ticket for a reconnect, where the connect used a signed one.</summary>
    public Func<System.Threading.Tasks.Task<string?>>? TicketRefresh { get; set; }
    public string Status { get; private set; } = "Bağlantı bekleniyor...";
    public long LocalPeerId { get; private set; }
    public uint LastServerTick { get; private set; }
    public double RawRttMsec { get; private set; }
    public double EstimatedRttMsec { get; private set; }
    /// <summary>
    /// Zero before the first RTT sample of any kind.
    /// </summary>
    public double RttSampleAgeMsec => _lastRttSampleMsec == 0 ? 0 : Time.GetTicksMsec() - _lastRttSampleMsec;
    public double RawRttJitterMsec { get; private set; }
    public double EstimatedRttJitterMsec { get; private set; }
    public double ProbeRttMsec { get; private set; }
    public double InputAckRttMsec { get; private set; }
    public double TxKilobytesPerSecond { get; private set; }
    public double RxKilobytesPerSecond { get; private set; }
    public int PendingEntitySnapshotPackets => _inboxEntitySnapshots;
    /// <summary>
    /// Ordered messages held back because entity snapshots ahead of them are not yet decoded.
    /// </summary>
    public int PendingDeferredReliablePackets => _inbox.Count - _inboxEntitySnapshots;
    public int EntitySnapshotInboxHighWater { get; private set; }
    public int DroppedEntitySnapshotPackets { get; private set; }
    public double LastEntityDecodeMsec { get; private set; }
    public double EntityDecodeP95Msec { get; private set; }
    public double EntityDecodeP99Msec { get; private set; }
    public double LastSnapshotDecodeAgeMsec => _lastSnapshotDecodeMsec == 0 ? 0 : Time.GetTicksMsec() - _lastSnapshotDecodeMsec;
    public double ActualSnapshotLossPercent { get; private set; }
    public int OutOfOrderSnapshotPackets { get; private set; }
    public double LastSnapshotInterarrivalMsec { get; private set; }

    public override void _Ready()
    {
        // These callbacks drive the connection phase: a connect sends Hello, a failure retries or
        // fails, and a server drop chooses between reconnect, offline and failure.
        Multiplayer.ConnectedToServer += OnConnectedToServer;
        Multiplayer.ConnectionFailed += OnConnectionFailed;
        Multiplayer.ServerDisconnected += OnServerDisconnected;
    }

    public override void _ExitTree()
    {
        // Bumping the generation first makes any pending reconnect or reject-cleanup timer do
        // nothing once the node has left the tree.
        _generation++;
        Multiplayer.ConnectedToServer -= OnConnectedToServer;
        Multiplayer.ConnectionFailed -= OnConnectionFailed;
        Multiplayer.ServerDisconnected -= OnServerDisconnected;
        CloseTransport();
    }

    public override void _Process(double delta)
    {
        // The inbox is drained every frame, before any probe or ping is sent.
        DrainInbox();
        if (CanSend)
        {
            // Probes go out every half second on lane 7 and carry the client's send time; the
            // reply echoes it, so no per-probe state is kept.
            _probeElapsed += delta;
            if (_probeElapsed >= 0.5)
            {
                _probeElapsed = 0;
                Send(7, PacketCodec.EncodeNetworkProbe(new NetworkProbeMessage(++_probeSequence, Time.GetTicksMsec())));
            }
            _pingElapsed += delta;
            // Pings wait until Welcome has set LocalPeerId. Only a Pong carrying the latest nonce
            // is measured, so a late answer to an older ping is ignored.
            if (_pingElapsed >= 1.0 && LocalPeerId != 0)
            {
                _pingElapsed = 0;
                _pingSentMsec = Time.GetTicksMsec();
                Send(0, PacketCodec.EncodeControl(ControlMessage.Ping(++_pingNonce)));
            }
        }

        // Rates divide by the real elapsed window rather than by one second. For example, 30720
        // bytes over 1.02 s gives 30 KB / 1.02 ≈ 29.4 KB/s.
        _windowElapsed += delta;
        if (_windowElapsed < 1.0)
            return;
        TxKilobytesPerSecond = _txWindowBytes / 1024.0 / _windowElapsed;
        RxKilobytesPerSecond = _rxWindowBytes / 1024.0 / _windowElapsed;
        // Loss is expected minus received as a percentage. For example, 20 expected and 18
        // received gives 10%. Out-of-order snapshots count as received but add nothing expected,
        // so received can exceed expected; the clamp keeps that at 0%.
        ActualSnapshotLossPercent = _lossExpected == 0
            ? 0
            : Math.Clamp((_lossExpected - _lossReceived) * 100.0 / _lossExpected, 0, 100);
        // Nearest-rank percentiles over the ring, which is not reset per window. With 128 samples,
        // P95 reads sorted index ceil(121.6)-1 = 121 and P99 reads index ceil(126.72)-1 = 126;
        // with one sample both read index 0.
        if (_decodeSampleCount > 0)
        {
            Array.Copy(_decodeSamples, _decodeSortScratch, _decodeSampleCount);
            Array.Sort(_decodeSortScratch, 0, _decodeSampleCount);
            EntityDecodeP95Msec = _decodeSortScratch[Math.Clamp((int)Math.Ceiling(_decodeSampleCount * 0.95) - 1, 0, _decodeSampleCount - 1)];
            EntityDecodeP99Msec = _decodeSortScratch[Math.Clamp((int)Math.Ceiling(_decodeSampleCount * 0.99) - 1, 0, _decodeSampleCount - 1)];
        }
        // Only the per-window counters restart; decode samples and RTT estimates carry over.
        _txWindowBytes = 0;
        _rxWindowBytes = 0;
        _lossExpected = 0;
        _lossReceived = 0;
        _windowElapsed = 0;
    }

    public void ConnectToServer(string address, int port, string displayName, string authenticationTicket, string guestIdentity, string roomCode)
    {
        // Invalidates timers from any earlier session before the new peer opens.
        _generation++;
        // A resume token only ever goes back to the server that issued it.
        if (_sessionEndpoint != $"{address}:{port}")
            _sessionToken = string.Empty;
        _address = address;
        _port = port;
        _displayName = displayName;
        _ticket = authenticationTicket;
        _guestIdentity = guestIdentity;
        _roomCode = roomCode;
        _leaving = false;
        _reconnectDeadlineMsec = 0;
        // The old peer is closed and session state cleared before the new peer opens. A
        // LocalPeerId of zero also holds back pings until Welcome arrives.
        CloseTransport();
        ClearSession();
        LocalPeerId = 0;
        SetStatus($"{address}:{port} adresine bağlanılıyor...");
        SetPhase(ClientConnectionPhase.Connecting);
        // Only a CreateClient error fails here; an unreachable server shows up later through
        // ConnectionFailed.
        if (!OpenTransport())
            FailConnection("Sunucuya bağlanılamadı. Adresi ve bağlantı noktasını kontrol et.");
    }

    /// <summary>
    /// Ends the connection locally without telling the server. The session token is kept and goes
    /// out again in the next Hello if ConnectToServer targets the same endpoint.
    /// </summary>
    public void Disconnect()
    {
        _generation++;
        _reconnectDeadlineMsec = 0;
        _leaving = false;
        CloseTransport();
        ClearSession();
        LocalPeerId = 0;
        SetStatus("Bağlantı kapatıldı.");
        SetPhase(ClientConnectionPhase.Offline);
    }

    /// <summary>Tells the server the player leaves on purpose, so it frees the seat instead of holding it for a resume.</summary>
    public void RequestGracefulDisconnect()
    {
        // When nothing can be sent, _leaving stays false and a later drop is handled as
        // unexpected.
        if (!CanSend)
            return;
        // With the token cleared and _leaving set, the coming server drop ends in Offline instead
        // of a reconnect; Flush pushes the Disconnect out at once.
        _leaving = true;
        _sessionToken = string.Empty;
        Send(0, PacketCodec.EncodeControl(ControlMessage.Disconnect()));
        _peer!.Host.Flush();
    }

    public void SendInput(InputCommand command)
    {
        // Inputs are dropped unless the phase is Ready.
        if (!IsReady)
            return;
        // The newest commands travel together so one lost datagram loses no movement.
        if (_inputCount > 0 && !SequenceMath.IsNewer(command.Sequence, _inputs[_inputCount - 1].Sequence))
            _inputCount = 0;
        // When the window is full, the oldest command is shifted out, so the batch always holds
        // the newest commands up to the window's capacity.
        if (_inputCount == _inputs.Length)
        {
            Array.Copy(_inputs, 1, _inputs, 0, _inputs.Length - 1);
            _inputCount--;
        }
        _inputs[_inputCount++] = command;
        // Records the send time that the snapshot handler later pairs with the server's
        // acknowledged input sequence.
        _inputSendTimes[command.Sequence % (uint)_inputSendTimes.Length] = (command.Sequence, Time.GetTicksMsec());
        Send(1, PacketCodec.EncodeInput(new InputBatch(new ArraySegment<InputCommand>(_inputs, 0, _inputCount))));
    }

    public void SendAbility(AbilityCommand command) => Send(3, PacketCodec.EncodeAbility(command));

    public void SendTravel(TravelDestination destination) => Send(0, PacketCodec.EncodeTravel(destination));

    public void SendInventory(InventoryCommand command) => Send(0, PacketCodec.EncodeInventoryCommand(command));

    public void SendDungeonEditor(DungeonEditorCommandMessage command) => Send(0, PacketCodec.EncodeDungeonEditorCommand(command));

    public void SendPartyReady(bool ready) => Send(0, PacketCodec.EncodePartyReady(new PartyReadyMessage(ready)));

    /// <summary>
    /// Each PvP command takes the next sequence number of this service; ClearSession does not reset
    /// it.
    /// </summary>
    public void SendPvpCommand(PvpCommandKind kind, PvpTeam team, bool ready)
        => Send(0, PacketCodec.EncodePvpCommand(new PvpCommandMessage(++_pvpSequence, kind, team, ready)));

    public void SendCoopAction(CoopActionMessage message) => Send(3, PacketCodec.EncodeCoopAction(message));

    public void SendPartyPing(PartyPingMessage message) => Send(3, PacketCodec.EncodePartyPing(message));

    public void SendRunLoaded(ulong partyId, uint runId)
        => Send(0, PacketCodec.EncodeClientRunLoaded(new ClientRunLoadedMessage(partyId, runId)));

    public void SendNetworkQuality(NetworkQualityReportMessage message) => Send(1, PacketCodec.EncodeNetworkQualityReport(message));

    /// <summary>
    /// Returns the drops since the previous call and resets that count;
    /// DroppedEntitySnapshotPackets keeps the running total.
    /// </summary>
    public int TakeDroppedEntitySnapshotPacketsSinceLastReport()
    {
        int dropped = _droppedSinceReport;
        _droppedSinceReport = 0;
        return dropped;
    }

    /// <summary>
    /// False when there is no peer or it has not finished connecting.
    /// </summary>
    public bool CanSend => _peer?.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Connected;

    /// <summary>
    /// Maps lane 0 to reliable, 1 to input, 3 to ability and 7 to probe sends on the bridge, and
    /// adds the bytes to the current transmit window.
    /// </summary>
    private void Send(int lane, byte[] payload)
    {
        if (!CanSend)
            return;
        switch (lane)
        {
            case 0: _bridge.SendReliable(1, payload); break;
            case 1: _bridge.SendInput(payload); break;
            case 3: _bridge.SendAbility(payload); break;
            case 7: _bridge.SendProbe(1, payload); break;
        }
        _txWindowBytes += payload.Length;
    }

    /// <summary>
    /// The new peer is stored and installed only after CreateClient succeeds; a peer that fails to
    /// start is dropped.
    /// </summary>
    private bool OpenTransport()
    {
        CloseTransport();
        var peer = new ENetMultiplayerPeer();
        if (peer.CreateClient(_address, _port, ChannelCount) != Error.Ok)
            return false;
        _peer = peer;
        Multiplayer.MultiplayerPeer = peer;
        return true;
    }

    /// <summary>
    /// The field is cleared before Close, and the Multiplayer peer is detached only while it is
    /// still this one.
    /// </summary>
    private void CloseTransport()
    {
        if (_peer is null)
            return;
        ENetMultiplayerPeer peer = _peer;
        _peer = null;
        if (Multiplayer.MultiplayerPeer == peer)
            Multiplayer.MultiplayerPeer = null;
        peer.Close();
    }

    /// <summary>
    /// Resets per-session receive state. It leaves the session token, LocalPeerId, RTT estimates
    /// and decode samples as they are.
    /// </summary>
    private void ClearSession()
    {
        _inbox.Clear();
        _inboxEntitySnapshots = 0;
        _knownPlayers.Clear();
        _inputCount = 0;
        _lastAckedInput = 0;
        _lastBaselineSequence = 0;
        _hasWorldSnapshotTick = false;
        _lastWorldSnapshotArrivalMsec = 0;
        _lastSnapshotDecodeMsec = 0;
        _pingElapsed = 0;
        _probeElapsed = 0;
    }

    /// <summary>
    /// StatusChanged fires only when the text actually changes.
    /// </summary>
    private void SetStatus(string status)
    {
        if (Status == status)
            return;
        Status = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// ConnectionPhaseChanged fires first; ReadyChanged follows only when the change crosses into
    /// or out of Ready.
    /// </summary>
    private void SetPhase(ClientConnectionPhase phase)
    {
        if (_phase == phase)
            return;
        bool wasReady = IsReady;
        _phase = phase;
        ConnectionPhaseChanged?.Invoke(phase);
        if (wasReady != IsReady)
            ReadyChanged?.Invoke();
    }

    /// <summary>
    /// Handshake order: Hello here, then Welcome, then InitialSyncComplete answered with
    /// ClientReady, then the server's ClientReady sets Ready. Hello carries any held session token,
    /// which asks for the old seat back.
    /// </summary>
    private void OnConnectedToServer()
    {
        SetStatus("Dünya eşitleniyor...");
        SetPhase(ClientConnectionPhase.Synchronizing);
        Send(0, PacketCodec.EncodeControl(ControlMessage.Hello(
            _displayName, BuildIdentity.GameplayHash, _sessionToken, _ticket, _guestIdentity, _roomCode)));
    }

    private void OnConnectionFailed()
    {
        CloseTransport();
        // During an outage a failed attempt just schedules another; the deadline check in
        // ScheduleReconnect is what finally fails it.
        if (_phase == ClientConnectionPhase.Reconnecting)
        {
            ScheduleReconnect();
            return;
        }
        FailConnection("Sunucuya bağlanılamadı. Adresi ve bağlantı noktasını kontrol et.");
    }

    private void OnServerDisconnected()
    {
        // A drop during reconnect belongs to an attempt, and the retry timer handles it.
        if (_phase == ClientConnectionPhase.Reconnecting)
            return;
        CloseTransport();
        // After a reject the phase is already Failed and stays so; a deliberate leave or an
        // offline phase ends cleanly; without a token there is no seat to resume.
        if (_phase == ClientConnectionPhase.Failed)
            return;
        if (_leaving || _phase == ClientConnectionPhase.Offline)
        {
            Disconnect();
            return;
        }
        if (_sessionToken.Length == 0)
        {
            FailConnection("Sunucu bağlantısı kesildi.");
            return;
        }
        // Keep the session: the server holds the seat for a while and gives it back for the token.
        if (_reconnectDeadlineMsec == 0)
            _reconnectDeadlineMsec = Time.GetTicksMsec() + ReconnectWindowMsec;
        BeginReconnect();
    }

    /// <summary>
    /// Bumping the generation cancels older timers. The player set is copied before ClearSession
    /// empties it, so PlayerLeft can still be raised for each remote peer.
    /// </summary>
    private void BeginReconnect()
    {
        _generation++;
        long[] players = _knownPlayers.ToArray();
        ClearSession();
        // The local player is kept for the resume.
        foreach (long player in players.Where(player => player != LocalPeerId))
            PlayerLeft?.Invoke(player);
        SetStatus("Bağlantı kesildi; yeniden bağlanılacak...");
        SetPhase(ClientConnectionPhase.Reconnecting);
        ScheduleReconnect();
    }

    /// <summary>
    /// Each attempt is one timer callback. The outcome of an opened transport arrives later through
    /// ConnectedToServer or ConnectionFailed, and a failed OpenTransport simply schedules the next
    /// try.
    /// </summary>
    private void ScheduleReconnect()
    {
        uint generation = _generation;
        GetTree().CreateTimer(ReconnectDelaySeconds).Timeout += async () =>
        {
            if (generation != _generation || _phase != ClientConnectionPhase.Reconnecting)
                return;
            if (Time.GetTicksMsec() >= _reconnectDeadlineMsec)
            {
                FailConnection("Sunucuyla bağlantı yeniden kurulamadı.");
                return;
            }
            // A signed ticket expires; the server checks it again on every Hello.
            if (TicketRefresh is { } refresh)
            {
                // A null refresh result keeps the previous ticket. The check after the await
                // catches a session that was ended or replaced while the refresh ran.
                _ticket = await refresh() ?? _ticket;
                if (generation != _generation || _phase != ClientConnectionPhase.Reconnecting)
                    return;
            }
            if (!OpenTransport())
                ScheduleReconnect();
        };
    }

    /// <summary>
    /// The transport is not closed here, and the session token and LocalPeerId are left as they
    /// are.
    /// </summary>
    private void FailConnection(string reason)
    {
        _generation++;
        _reconnectDeadlineMsec = 0;
        ClearSession();
        SetStatus(reason);
        SetPhase(ClientConnectionPhase.Failed);
    }

    /// <summary>Closes the transport a moment after a reject, so the reliable reject is not cut off.</summary>
    private void ScheduleRejectedTransportCleanup()
    {
        // The captured generation keeps the timer from closing a newer connection that was opened
        // within the delay.
        uint generation = _generation;
        GetTree().CreateTimer(RejectCleanupSeconds).Timeout += () =>
        {
            if (generation == _generation)
                CloseTransport();
        };
    }

    /// <summary>
    /// ProtocolMismatch and ContentMismatch share one message; any other reason gets the generic
    /// text.
    /// </summary>
    private static string RejectText(RejectReason reason) => reason switch
    {
        RejectReason.ServerFull => "Sunucu dolu. Biraz sonra tekrar dene.",
        RejectReason.ProtocolMismatch or RejectReason.ContentMismatch =>
            "Oyun sürümü sunucuyla uyuşmuyor. Oyunu güncelleyip tekrar dene.",
        RejectReason.InvalidPacket => "Sunucu bağlantıyı geçersiz veri yüzünden kapattı.",
        RejectReason.RunInProgress => "Bu odada bir koşu sürüyor. Bitince tekrar dene.",
        RejectReason.AuthenticationFailed => "Kimlik doğrulanamadı. Hesabını yeni kodla eşleştir.",
        RejectReason.LoginRequired => "Bu sunucuda oynamak için Dallevex hesabınla giriş yapmalısın.",
        RejectReason.InvalidPartyCode => "Oda bulunamadı. Oda kodunu kontrol et.",
        _ => "Sunucu bağlantıyı reddetti."
    };

    private void OnOrderedReceived(long senderId, byte[] payload)
    {
        // Received bytes are counted on arrival, whether the message is handled now or queued.
        _rxWindowBytes += payload.Length;
        // Nothing may overtake entity snapshots that are still waiting to be decoded.
        if (_inbox.Count > 0)
        {
            _inbox.Add(new InboxPacket(payload, Time.GetTicksMsec(), false));
            return;
        }
        // With an empty inbox the message is handled inside the bridge callback itself.
        Dispatch(payload);
    }

    private void OnSnapshotLaneReceived(long senderId, byte[] payload)
    {
        _rxWindowBytes += payload.Length;
        ulong now = Time.GetTicksMsec();
        // Only the header is read on arrival, so the server tick is observed at once while the
        // full decode waits for DrainInbox.
        if (PacketCodec.TryReadEntitySnapshotHeader(payload, out _, out uint entityTick, out _, out _, out _))
        {
            ObserveServerTick(entityTick);
            if (_inboxEntitySnapshots >= EntitySnapshotInboxCapacity)
            {
                // FindIndex returns the first, oldest, queued entity snapshot; ordered messages in
                // the inbox are never dropped.
                _inbox.RemoveAt(_inbox.FindIndex(packet => packet.IsEntitySnapshot));
                _inboxEntitySnapshots--;
                DroppedEntitySnapshotPackets++;
                _droppedSinceReport++;
            }
            _inbox.Add(new InboxPacket(payload, now, true));
            _inboxEntitySnapshots++;
            EntitySnapshotInboxHighWater = Math.Max(EntitySnapshotInboxHighWater, _inboxEntitySnapshots);
            return;
        }
        // Any other snapshot-lane payload is decoded as a world snapshot right away and never
        // queued; one that fails to decode is ignored.
        if (!PacketCodec.TryDecodeSnapshot(payload, out WorldSnapshot snapshot))
            return;
        _lastSnapshotDecodeMsec = now;
        // Interarrival needs a previous arrival, so the first world snapshot after ClearSession
        // produces none.
        if (_lastWorldSnapshotArrivalMsec != 0)
            LastSnapshotInterarrivalMsec = now - _lastWorldSnapshotArrivalMsec;
        _lastWorldSnapshotArrivalMsec = now;
        _lossReceived++;
        // A tick that is not newer counts as received but adds nothing to expected, and it does
        // not move the last tick.
        if (_hasWorldSnapshotTick && !SequenceMath.IsNewer(snapshot.ServerTick, _lastWorldSnapshotTick))
        {
            OutOfOrderSnapshotPackets++;
        }
        else
        {
            // Snapshots leave the server every few ticks; a wider gap is the ones that were lost.
            _lossExpected += _hasWorldSnapshotTick
                ? (int)Math.Clamp((snapshot.ServerTick - _lastWorldSnapshotTick + _snapshotIntervalTicks / 2) / _snapshotIntervalTicks, 1, 20)
                : 1;
            _hasWorldSnapshotTick = true;
            _lastWorldSnapshotTick = snapshot.ServerTick;
        }
        ObserveServerTick(snapshot.ServerTick);
        // Input ack RTT is measured only for the local peer, and only when its acknowledged
        // sequence moves forward. If the ring slot has since been overwritten by a later sequence,
        // no sample is taken.
        foreach (PlayerSnapshot player in snapshot.Players)
        {
            _knownPlayers.Add(player.PeerId);
            if (player.PeerId != LocalPeerId || !SequenceMath.IsNewer(player.LastProcessedInputSequence, _lastAckedInput))
                continue;
            _lastAckedInput = player.LastProcessedInputSequence;
            var sent = _inputSendTimes[_lastAckedInput % (uint)_inputSendTimes.Length];
            if (sent.Sequence == _lastAckedInput)
                InputAckRttMsec = now - sent.SentMsec;
        }
        // The arrival time passes on with the snapshot, matching the ReceivedAtMsec given with
        // entity snapshots.
        SnapshotReceived?.Invoke(snapshot, now);
    }

    private void OnProbeReceived(long senderId, byte[] payload)
    {
        _rxWindowBytes += payload.Length;
        if (!PacketCodec.TryDecodeNetworkProbeReply(payload, out NetworkProbeReplyMessage reply))
            return;
        // The RTT comes entirely from the echoed client timestamp in the reply.
        ProbeRttMsec = Time.GetTicksMsec() - reply.ClientTimestampMsec;
        AddRttSample(ProbeRttMsec);
    }

    /// <summary>
    /// The first sample seeds the estimate; later ones move it 1/8 of the way and the jitter 1/16.
    /// Example: estimate 80 and sample 120 give 85. Previous raw 80 gives raw jitter 40, so jitter
    /// 0 becomes 2.5. Ping and probe samples both feed it.
    /// </summary>
    private void AddRttSample(double sample)
    {
        if (_rttSamples++ == 0)
        {
            EstimatedRttMsec = sample;
        }
        else
        {
            RawRttJitterMsec = Math.Abs(sample - RawRttMsec);
            EstimatedRttJitterMsec += (RawRttJitterMsec - EstimatedRttJitterMsec) / 16.0;
            EstimatedRttMsec += (sample - EstimatedRttMsec) / 8.0;
        }
        RawRttMsec = sample;
        _lastRttSampleMsec = Time.GetTicksMsec();
    }

    /// <summary>
    /// Uses wrap-aware comparison, so LastServerTick only moves forward even across a counter wrap.
    /// </summary>
    private void ObserveServerTick(uint serverTick)
    {
        if (SequenceMath.IsNewer(serverTick, LastServerTick))
            LastServerTick = serverTick;
    }

    /// <summary>
    /// Processes the inbox front to back and removes handled entries in one RemoveRange at the end.
    /// Ordered messages cost no budget, but once the budget stops snapshot decoding, everything
    /// behind that snapshot waits for the next frame, which keeps order.
    /// </summary>
    private void DrainInbox()
    {
        uint generation = _generation;
        long start = Stopwatch.GetTimestamp();
        int index = 0;
        int decoded = 0;
        while (index < _inbox.Count)
        {
            InboxPacket packet = _inbox[index];
            if (packet.IsEntitySnapshot)
            {
                // At least one snapshot is decoded per frame, so a slow decode cannot stall the
                // queue entirely.
                if (decoded > 0 && Stopwatch.GetElapsedTime(start).TotalMilliseconds >= EntityDecodeBudgetMsec)
                    break;
                decoded++;
                index++;
                // The counter drops as the packet is taken, before its handlers run; the list
                // itself is trimmed after the loop.
                _inboxEntitySnapshots--;
                DecodeEntitySnapshot(packet);
            }
            else
            {
                index++;
                Dispatch(packet.Payload);
            }
            // A handler may have ended or replaced the session, which empties the inbox.
            if (generation != _generation)
                return;
        }
        _inbox.RemoveRange(0, index);
    }

    private void DecodeEntitySnapshot(InboxPacket packet)
    {
        // Times only the codec call, not the event handlers. A sample is recorded even when
        // decoding fails, but only a successful batch is raised.
        long start = Stopwatch.GetTimestamp();
        bool decoded = PacketCodec.TryDecodeEntitySnapshot(packet.Payload, out EntitySnapshotBatch batch);
        LastEntityDecodeMsec = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        _decodeSamples[_decodeSampleIndex] = LastEntityDecodeMsec;
        _decodeSampleIndex = (_decodeSampleIndex + 1) % DecodeSampleCount;
        _decodeSampleCount = Math.Min(DecodeSampleCount, _decodeSampleCount + 1);
        _lastSnapshotDecodeMsec = Time.GetTicksMsec();
        if (decoded)
            EntitySnapshotReceived?.Invoke(batch, packet.ReceivedAtMsec);
    }

    private void Dispatch(byte[] payload)
    {
        // Unknown kinds, and payloads whose decoder fails, are dropped without any event.
        if (!PacketCodec.TryGetKind(payload, out PacketKind kind))
            return;
        switch (kind)
        {
            case PacketKind.Welcome or PacketKind.Reject or PacketKind.PlayerJoined or PacketKind.PlayerLeft
                or PacketKind.Pong or PacketKind.InitialSyncComplete or PacketKind.ClientReady
                when PacketCodec.TryDecodeControl(payload, out ControlMessage control):
                HandleControl(control);
                break;
            case PacketKind.ResumeResult when PacketCodec.TryDecodeResumeResult(payload, out ResumeResultMessage resume):
                // A rotated token replaces the stored one; an empty one keeps the current token.
                if (resume.RotatedToken.Length > 0)
                    _sessionToken = resume.RotatedToken;
                ResumeResultReceived?.Invoke(resume);
                break;
            case PacketKind.DungeonState when PacketCodec.TryDecodeDungeonState(payload, out DungeonStateMessage dungeon):
                DungeonStateReceived?.Invoke(dungeon);
                break;
            case PacketKind.DungeonEditorState when PacketCodec.TryDecodeDungeonEditorState(payload, out DungeonEditorStateMessage editorState):
                DungeonEditorStateReceived?.Invoke(editorState);
                break;
            case PacketKind.DungeonEditorResult when PacketCodec.TryDecodeDungeonEditorResult(payload, out DungeonEditorResultMessage editorResult):
                DungeonEditorResultReceived?.Invoke(editorResult);
                break;
            case PacketKind.InventoryState when PacketCodec.TryDecodeInventoryState(payload, out InventoryStateMessage inventory):
                InventoryStateReceived?.Invoke(inventory);
                break;
            case PacketKind.PartyState when PacketCodec.TryDecodePartyState(payload, out PartyStateMessage party):
                PartyStateReceived?.Invoke(party);
                break;
            case PacketKind.PartyCommandResult when PacketCodec.TryDecodePartyCommandResult(payload, out PartyCommandResultMessage partyResult):
                PartyCommandResultReceived?.Invoke(partyResult);
                break;
            case PacketKind.PvpLobbyState when PacketCodec.TryDecodePvpLobbyState(payload, out PvpLobbyStateMessage lobby):
                PvpLobbyStateReceived?.Invoke(lobby);
                break;
            case PacketKind.PvpMatchState when PacketCodec.TryDecodePvpMatchState(payload, out PvpMatchStateMessage match):
                PvpMatchStateReceived?.Invoke(match);
                break;
            case PacketKind.PvpCommandResult when PacketCodec.TryDecodePvpCommandResult(payload, out PvpCommandResultMessage pvpResult):
                PvpCommandResultReceived?.Invoke(pvpResult);
                break;
            case PacketKind.PartyActivityNotice when PacketCodec.TryDecodePartyActivityNotice(payload, out PartyActivityNoticeMessage activity):
                PartyActivityNoticeReceived?.Invoke(activity);
                break;
            case PacketKind.RunPrepare when PacketCodec.TryDecodeRunPrepare(payload, out RunPrepareMessage prepare):
                RunPrepareReceived?.Invoke(prepare);
                break;
            case PacketKind.RunPrepareCancelled when PacketCodec.TryDecodeRunPrepareCancelled(payload, out RunPrepareCancelledMessage cancelled):
                RunPrepareCancelledReceived?.Invoke(cancelled);
                break;
            case PacketKind.RuneDropNotice when PacketCodec.TryDecodeRuneDropNotice(payload, out RuneDropNoticeMessage runeDrop):
                RuneDropNoticeReceived?.Invoke(runeDrop);
                break;
            case PacketKind.DallevexTitleUnlockedNotice when PacketCodec.TryDecodeDallevexTitleUnlockedNotice(payload, out DallevexTitleUnlockedNoticeMessage title):
                DallevexTitleUnlockedReceived?.Invoke(title);
                break;
            case PacketKind.EntityBaseline when PacketCodec.TryDecodeEntityBaseline(payload, out EntityBaselineBatch baseline):
                // A missing batch means entities the world never heard of: ask for a full baseline.
                if (_lastBaselineSequence != 0 && baseline.BatchSequence != _lastBaselineSequence + 1)
                    Send(1, PacketCodec.EncodeEntityBaselineResyncRequest(new EntityBaselineResyncRequestMessage(baseline.RunId)));
                _lastBaselineSequence = baseline.BatchSequence;
                EntityBaselineReceived?.Invoke(baseline);
                Send(1, PacketCodec.EncodeEntityBaselineAck(new EntityBaselineAckMessage(baseline.RunId, baseline.BatchSequence)));
                break;
            case PacketKind.EntityExit when PacketCodec.TryDecodeEntityExit(payload, out EntityExitBatch exits):
                EntityExitReceived?.Invoke(exits);
                break;
            case PacketKind.AbilityResolved when PacketCodec.TryDecodeAbilityResolved(payload, out AbilityResolvedMessage resolved):
                AbilityResolvedReceived?.Invoke(resolved);
                break;
            case PacketKind.CombatEvents when PacketCodec.TryDecodeCombatEvents(payload, out CombatEventBatch combat):
                CombatEventsReceived?.Invoke(combat);
                break;
            case PacketKind.RuneEffects when PacketCodec.TryDecodeRuneEffects(payload, out RuneEffectBatch runeEffects):
                RuneEffectsReceived?.Invoke(runeEffects);
                break;
            case PacketKind.PartyPing when PacketCodec.TryDecodePartyPing(payload, out PartyPingMessage ping):
                PartyPingReceived?.Invoke(ping);
                break;
            case PacketKind.CoopActionResult when PacketCodec.TryDecodeCoopActionResult(payload, out CoopActionResultMessage coop):
                CoopActionResultReceived?.Invoke(coop);
                break;
        }
    }

    private void HandleControl(ControlMessage control)
    {
        switch (control.Kind)
        {
            case PacketKind.Welcome:
                LocalPeerId = control.PeerId;
                LastServerTick = control.ServerTick;
                // Example: tick rate 60 and snapshot rate 20 give 3 ticks per snapshot; both the
                // divisor and the result are floored at 1.
                _snapshotIntervalTicks = (uint)Math.Max(1, control.TickRate / Math.Max(1, (int)control.SnapshotRate));
                _sessionToken = control.SessionToken;
                // Records which endpoint issued the token, so ConnectToServer keeps it only for
                // the same server.
                _sessionEndpoint = $"{_address}:{_port}";
                _knownPlayers.Add(control.PeerId);
                Welcomed?.Invoke(control.PeerId);
                break;
            // This guarded case must come before the plain Reject so that a reject inside an open
            // reconnect window retries instead of failing.
            case PacketKind.Reject when _reconnectDeadlineMsec != 0 && Time.GetTicksMsec() < _reconnectDeadlineMsec:
                // The server may not have noticed the old connection drop yet: keep trying for the seat.
                BeginReconnect();
                break;
            case PacketKind.Reject:
                FailConnection(RejectText(control.RejectReason));
                ScheduleRejectedTransportCleanup();
                break;
            case PacketKind.PlayerJoined:
                _knownPlayers.Add(control.PeerId);
                PlayerJoined?.Invoke(control.PeerId);
                break;
            case PacketKind.PlayerLeft:
                _knownPlayers.Remove(control.PeerId);
                PlayerLeft?.Invoke(control.PeerId);
                break;
            case PacketKind.Pong when control.Nonce == _pingNonce:
                AddRttSample(Time.GetTicksMsec() - _pingSentMsec);
                break;
            case PacketKind.InitialSyncComplete:
                // The server's InitialSyncComplete is answered with a client ClientReady; the
                // server's own ClientReady then marks the connection Ready.
                Send(0, PacketCodec.EncodeControl(ControlMessage.ClientReady()));
                break;
            case PacketKind.ClientReady:
                // Reaching Ready ends any outage, so a later drop opens a fresh 60-second window.
                _reconnectDeadlineMsec = 0;
                SetStatus("Bağlandı.");
                SetPhase(ClientConnectionPhase.Ready);
                break;
        }
    }
}
