/*
 * Runs the game client's root node: on start it either gives the process to a server launch or a
 * QA tool, or builds the world, the network service, the menus, HUDs and overlays as children and
 * wires them together. World commands go straight to network senders, and server messages come
 * back through handlers that update the world and the overlays. Connect, Disconnect, dropped
 * connections and run-prepare messages all bump one generation counter, and async continuations
 * and timers check it so they do nothing once they are stale. Each frame feeds rolling performance
 * samples, which are summarised about once a second. The class also implements IAgentGameHost, so
 * an AgentBridge can drive menus, movement and abilities and read back a JSON state snapshot.
 */
using TorlaRia.Shared;
using TorlaRia.Shared.Gameplay;
using Godot;
using TorlaRia.Networking;
using TorlaRia.Shared.Protocol;
using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Linq;
using EvreLor.Networking;
using EvreLor.Gameplay;
using EvreLor.Presentation;
using EvreLor.Tools;
using EvreLor.UI;
using TorlaRia.Server;
using TorlaRia.Server.Tools;

namespace EvreLor.Main;

public partial class ClientMain : Node, IAgentGameHost
{
    /// <summary>
    /// Loopback address used both to reach the quick-play local server and as the default bot
    /// server before --server= overrides it.
    /// </summary>
    private const string OfflineServerAddress = "127.0.0.1";
    private ClientNetworkService _network = null!;
    private ClientWorld _world = null!;
    private MainMenu _mainMenu = null!;
    private GameMenu _gameMenu = null!;
    private PartyHud _partyHud = null!;
    private PvpOverlay _pvpOverlay = null!;
    /// <summary>
    /// Set by RequestPvpLobby just before sending OpenLobby. The next lobby state passes it to the
    /// overlay and clears it, and a rejected PvP command also clears it.
    /// </summary>
    private bool _pvpOpenRequested;
    private CoopOverlay _coopOverlay = null!;
    private RuneDropToast _runeDropToast = null!;
    /// <summary>
    /// Null until _Ready loads it. Connect, pairing and sign-out fall back to
    /// TalnodorAccountService.Load when it is still null.
    /// </summary>
    private TalnodorAccount? _talnodorAccount;
    private LocalServerHost? _localServer;
    private AgentBridge? _agent;
    /// <summary>
    /// True from StartQuickPlay until StopLocalServer or an online connect. The quick-play timer
    /// reads it to drop a connect the user has already cancelled.
    /// </summary>
    private bool _offlineSession;
    /// <summary>
    /// Default name for auto-connect and agent connects. A non-empty --display-name= argument
    /// replaces it, cut to the protocol's maximum length.
    /// </summary>
    private string _launchDisplayName = "Oyuncu";
    /// <summary>
    /// Filled only from a --guest-id= argument that passes the hex and length checks. While it is
    /// empty, Connect uses the account's own guest id.
    /// </summary>
    private string _launchGuestIdentity = string.Empty;
    private string? _agentDirectory;
    private bool _agentQuickPlay;
    private bool _botMode;
    private bool _botStartDungeon;
    private bool _botStartPvp;
    private bool _botSkipReady;
    private bool _autoConnect;
    private bool _launchGuestOnly;
    /// <summary>
    /// Latch so the bot asks for a dungeon start once. Disconnect clears it.
    /// </summary>
    private bool _botDungeonStartRequested;
    /// <summary>
    /// Set once the bot has sent OpenLobby, so TryBotPvpStart stops trying after that.
    /// </summary>
    private bool _botPvpLobbyRequested;
    private string _botRoomCode = string.Empty;
    /// <summary>
    /// Minimum member count before a bot leader asks for a dungeon. It comes from
    /// --bot-party-size=, clamped to 1 through the protocol's party maximum.
    /// </summary>
    private int _botExpectedPartySize = 1;
    /// <summary>
    /// Latest party state from the server. It is null while disconnected, and revive, ping, bot
    /// starts, the input lock and agent state all read it.
    /// </summary>
    private PartyStateMessage? _lastPartyState;
    private bool _developerMode;
    /// <summary>
    /// Seconds between the welcome and ShutdownBot in bot mode. --bot-seconds= can change it within
    /// 1 to 120.
    /// </summary>
    private double _botLifetimeSeconds = 8.0;
    /// <summary>
    /// Ring buffer of the last 240 frame times in milliseconds, written at _frameSampleIndex. At 60
    /// fps it holds about four seconds.
    /// </summary>
    private readonly double[] _frameSamplesMsec = new double[240];
    /// <summary>
    /// Scratch copy that gets sorted for percentiles, so the ring buffer itself is never reordered.
    /// </summary>
    private readonly double[] _frameSortScratch = new double[240];
    /// <summary>
    /// Parallel ring of local correction magnitudes, sampled at the same index as the frame time of
    /// that frame.
    /// </summary>
    private readonly double[] _correctionSamples = new double[240];
    private readonly double[] _correctionSortScratch = new double[240];
    /// <summary>
    /// Number of valid ring entries. It grows by one per frame and stops at 240.
    /// </summary>
    private int _frameSampleCount;
    private int _frameSampleIndex;
    /// <summary>
    /// Seconds gathered since the last once-per-second summary.
    /// </summary>
    private double _frameMetricElapsed;
    private double _frameP95Msec;
    private double _frameP50Msec;
    private double _frameP99Msec;
    private double _frameMaxMsec;
    private double _correctionP95Pixels;
    private double _correctionMaxPixels;
    private int _frameSpikeCount;
    /// <summary>
    /// The three spike counters and _frameWindowFrames count only the current one-second window.
    /// The summary resets them.
    /// </summary>
    private int _frameSpike25Window;
    private int _frameSpike33Window;
    private int _frameSpike50Window;
    private int _frameWindowFrames;
    private double _frameSpike25Percent;
    private double _frameSpike33Percent;
    private double _frameSpike50Percent;
    private double _processMsec;
    private double _physicsMsec;
    private double _drawCalls;
    private double _canvasItems;
    private double _nodeCount;
    /// <summary>
    /// Baselines for the allocation and gen0 deltas. They start at construction and move forward at
    /// each summary.
    /// </summary>
    private long _lastAllocatedBytes = GC.GetTotalAllocatedBytes();
    private int _lastGen0Collections = GC.CollectionCount(0);
    private double _allocatedKilobytesPerSecond;
    private int _gen0CollectionsPerSecond;
    /// <summary>
    /// Per-client sequence numbers for coop actions, pings and quality reports. Each is
    /// pre-incremented, so the first message sent carries 1.
    /// </summary>
    private uint _coopSequence;
    private uint _activeReviveTarget;
    private uint _partyPingSequence;
    private uint _qualitySequence;
    /// <summary>
    /// Generation counter shared by Connect, Disconnect, connection loss and run preparation.
    /// Awaited work and timers capture it and act only if it is unchanged.
    /// </summary>
    private uint _runPrepareGeneration;
    /// <summary>
    /// Set by --perf-jsonl. It makes each summary also print one JSON line.
    /// </summary>
    private bool _perfJsonl;

    /// <summary>
    /// Records one frame sample every frame. Once at least a second has gathered, it computes
    /// percentiles, spike rates, GC rates and engine monitors, sends a network quality report and
    /// runs the bot PvP check, so that work runs at about 1 Hz rather than per frame.
    /// </summary>
    public override void _Process(double delta)
    {
        // Godot's delta is already wall-clock frame time including vsync; do
        // not accumulate vsync as a second artificial frame-budget overrun.
        double frameMsec = Math.Max(0.0, delta) * 1000.0;
        // Both rings share one write index, so entry i of each array describes the same frame.
        _frameSamplesMsec[_frameSampleIndex] = frameMsec;
        _correctionSamples[_frameSampleIndex] = _world?.LocalCorrectionMagnitude ?? 0.0;
        // The thresholds 25, 33 and 50 ms match frame rates of 40, about 30 and 20 fps.
        if (frameMsec > 25.0) _frameSpikeCount++;
        if (frameMsec > 25.0) _frameSpike25Window++;
        if (frameMsec > 33.0) _frameSpike33Window++;
        if (frameMsec > 50.0) _frameSpike50Window++;
        _frameWindowFrames++;
        // Wraps the write index, so after slot 239 the next frame overwrites slot 0.
        _frameSampleIndex = (_frameSampleIndex + 1) % _frameSamplesMsec.Length;
        // Saturates at 240. Before the ring has wrapped, only the first _frameSampleCount slots
        // hold data.
        _frameSampleCount = Math.Min(
            _frameSamplesMsec.Length,
            _frameSampleCount + 1);

        // Negative deltas are clamped to 0, so they can neither shorten the window nor add
        // negative frame times.
        _frameMetricElapsed += Math.Max(0.0, delta);
        // Returns until a full second has gathered. The count check keeps the percentile indexes
        // below from going negative.
        if (_frameMetricElapsed < 1.0 || _frameSampleCount == 0)
            return;

        // Copies only the filled prefix. Percentiles ignore order, so it does not matter that the
        // ring's oldest entry is not at index 0.
        Array.Copy(_frameSamplesMsec, _frameSortScratch, _frameSampleCount);
        Array.Copy(_correctionSamples, _correctionSortScratch, _frameSampleCount);
        Array.Sort(_frameSortScratch, 0, _frameSampleCount);
        Array.Sort(_correctionSortScratch, 0, _frameSampleCount);
        // Nearest-rank percentile: index ceil(n·p)−1, clamped to the array. With n = 240, p50
        // reads index 119 and p95 reads 227; with n = 1 every percentile reads index 0.
        _frameP50Msec = _frameSortScratch[Math.Clamp(
            (int)Math.Ceiling(_frameSampleCount * 0.50) - 1,
            0,
            _frameSampleCount - 1)];
        _frameP95Msec = _frameSortScratch[Math.Clamp(
            (int)Math.Ceiling(_frameSampleCount * 0.95) - 1,
            0,
            _frameSampleCount - 1)];
        _frameP99Msec = _frameSortScratch[Math.Clamp(
            (int)Math.Ceiling(_frameSampleCount * 0.99) - 1,
            0,
            _frameSampleCount - 1)];
        // The sample is sorted ascending, so the last filled slot is the maximum.
        _frameMaxMsec = _frameSortScratch[_frameSampleCount - 1];
        _correctionP95Pixels = _correctionSortScratch[Math.Clamp(
            (int)Math.Ceiling(_frameSampleCount * 0.95) - 1,
            0,
            _frameSampleCount - 1)];
        _correctionMaxPixels = _correctionSortScratch[
            _frameSampleCount - 1];

        // Bytes allocated since the last summary, divided by 1024 and by the actual window length
        // (at least one second), gives KB per second.
        long allocatedBytes = GC.GetTotalAllocatedBytes();
        _allocatedKilobytesPerSecond = Math.Max(
            0,
            allocatedBytes - _lastAllocatedBytes) / 1024.0 /
            _frameMetricElapsed;
        _lastAllocatedBytes = allocatedBytes;
        int gen0Collections = GC.CollectionCount(0);
        // This is the raw gen0 count over the window. The window is only about one second, and the
        // count is not divided by elapsed time.
        _gen0CollectionsPerSecond = Math.Max(
            0,
            gen0Collections - _lastGen0Collections);
        _lastGen0Collections = gen0Collections;
        // Spike share of the window's frames. For example, 3 frames over 25 ms out of 60 gives 5%.
        // Max(1, …) guards against division by zero.
        _frameSpike25Percent = _frameSpike25Window * 100.0 /
            Math.Max(1, _frameWindowFrames);
        _frameSpike33Percent = _frameSpike33Window * 100.0 /
            Math.Max(1, _frameWindowFrames);
        _frameSpike50Percent = _frameSpike50Window * 100.0 /
            Math.Max(1, _frameWindowFrames);
        // Resets the window counters so the next percentages cover only the next second.
        _frameSpike25Window = 0;
        _frameSpike33Window = 0;
        _frameSpike50Window = 0;
        _frameWindowFrames = 0;
        // Godot's time monitors report seconds, so they are scaled to milliseconds for the HUD and
        // JSON output.
        _processMsec = Performance.GetMonitor(
            Performance.Monitor.TimeProcess) * 1000.0;
        _physicsMsec = Performance.GetMonitor(
            Performance.Monitor.TimePhysicsProcess) * 1000.0;
        _drawCalls = Performance.GetMonitor(
            Performance.Monitor.RenderTotalDrawCallsInFrame);
        _canvasItems = Performance.GetMonitor(
            Performance.Monitor.RenderTotalObjectsInFrame);
        _nodeCount = Performance.GetMonitor(
            Performance.Monitor.ObjectNodeCount);

        // Local copy, so the null check and the sends below use the same reference.
        ClientNetworkService? network = _network;
        if (network?.IsReady == true)
        {
            // Sent only once the connection is ready. The two packet counts are clamped to
            // ushort.MaxValue so a large backlog cannot wrap when cast to ushort.
            network.SendNetworkQuality(
                new NetworkQualityReportMessage(
                    ++_qualitySequence,
                    (float)network.ActualSnapshotLossPercent,
                    (float)network.EstimatedRttJitterMsec,
                    (ushort)Math.Min(
                        ushort.MaxValue,
                        network.TakeDroppedEntitySnapshotPacketsSinceLastReport()),
                    (float)network.EntityDecodeP95Msec,
                    (float)network.ProbeRttMsec,
                    (float)network.InputAckRttMsec,
                    (float)network.LastSnapshotDecodeAgeMsec,
                    (ushort)Math.Min(
                        ushort.MaxValue,
                        network.PendingEntitySnapshotPackets),
                    (float)(_world?.SnapshotExtrapolationPercent ?? 0.0)));
        }

        if (_perfJsonl)
            PrintPerformanceJson();

        // Bot PvP start runs at this one-second cadence, which gives MoveBotTowardPvpPortal
        // roughly a second between tries.
        TryBotPvpStart();
        // Resets last, so any time beyond one second is dropped rather than carried into the next
        // window.
        _frameMetricElapsed = 0.0;
    }

    /// <summary>
    /// Builds the client unless the process is taken over first. Command-line flags are read before
    /// anything else, because the world and the menu depend on bot mode. Children are created world
    /// first, then network, then UI, and all events are wired before an optional delayed
    /// auto-connect.
    /// </summary>
    public override void _Ready()
    {
        // If a server launch or a QA tool takes the process, this node turns off processing and
        // input, so _Process and _UnhandledInput never touch the fields that are never built.
        if (ServerLaunch.TryStart(this) || TryHandOverToQa())
        {
            SetProcess(false);
            SetProcessUnhandledInput(false);
            return;
        }
        ClientWindowPresentation.Configure(GetWindow());
        EnsureInputActions();
        // Must run before the world is built, because ClientWorld and the main menu's visibility
        // depend on _botMode, and the timers below use the address and port it returns.
        ReadBotArguments(out string botAddress, out int botPort);
        _perfJsonl = OS.GetCmdlineUserArgs().Any(
            argument => argument == "--perf-jsonl");

        NetBridge bridge = NetBridge.EnsureInstalled(this);
        // The world is created before the network service, because many network handlers below
        // close over _world.
        _world = new ClientWorld(_botMode)
        {
            Name = "World"
        };
        AddChild(_world);
        _network = new ClientNetworkService(bridge)
        {
            Name = "Network"
        };
        AddChild(_network);

        // World commands go straight to the network service's senders. _ExitTree removes four of
        // these subscriptions.
        _world.InputProduced += _network.SendInput;
        _world.AbilityProduced += _network.SendAbility;
        _world.TravelRequested += _network.SendTravel;
        _world.PvpLobbyRequested += RequestPvpLobby;
        _world.InventoryCommandProduced += _network.SendInventory;
        _world.DungeonEditorCommandProduced += _network.SendDungeonEditor;
        _network.Welcomed += OnWelcomed;
        _network.PlayerJoined += peerId =>
            _world.NotifyPlayerJoined(peerId);
        _network.PlayerLeft += peerId =>
            _world.RemovePlayer(peerId);
        // Each snapshot is applied with the network's current RTT and jitter estimates and the
        // time it was received.
        _network.SnapshotReceived +=
            (snapshot, receivedAtMsec) => _world.ApplySnapshot(snapshot,
                _network.EstimatedRttMsec,
                _network.EstimatedRttJitterMsec,
                receivedAtMsec);
        _network.EntityBaselineReceived +=
            batch => _world.ApplyEntityBaseline(batch);
        _network.EntitySnapshotReceived +=
            (batch, receivedAtMsec) =>
                _world.ApplyEntitySnapshot(batch, receivedAtMsec);
        _network.EntityExitReceived +=
            batch => _world.ApplyEntityExit(batch);
        _network.AbilityResolvedReceived +=
            message => _world.ApplyAbilityResolved(
                message, _network.EstimatedRttMsec);
        _network.DungeonStateReceived += OnDungeonState;
        _network.CombatEventsReceived +=
            events => _world.ApplyCombatEvents(events);
        _network.RuneEffectsReceived +=
            events => _world.ApplyRuneEffects(events);
        // The toast is null-conditional because it is assigned later in this method.
        _network.InventoryStateReceived +=
            state =>
        {
            _world.ApplyInventory(state);
            _runeDropToast?.ShowPending(state.PendingRuneRewardCount);
        };
        _network.DallevexTitleUnlockedReceived +=
            notice => _world.ApplyDallevexTitleUnlocked(notice);
        // Tells the toast whether the current dungeon is of the Target kind.
        _network.RuneDropNoticeReceived +=
            notice => _runeDropToast?.Show(
                notice,
                _world?.DungeonState.DungeonKind ==
                    DungeonKind.Target);
        _network.DungeonEditorStateReceived +=
            state => _world.ApplyDungeonEditorState(state);
        _network.DungeonEditorResultReceived +=
            result => _world.ApplyDungeonEditorResult(result);
        _network.PartyStateReceived += OnPartyState;
        _network.PartyCommandResultReceived += OnPartyCommandResult;
        _network.PvpLobbyStateReceived += OnPvpLobbyState;
        _network.PvpMatchStateReceived += OnPvpMatchState;
        _network.PvpCommandResultReceived += OnPvpCommandResult;
        _network.PartyActivityNoticeReceived += notice =>
        {
            _partyHud?.ShowActivityRequest(notice);
            _world?.ShowActivityRequest(notice);
        };
        _network.RunPrepareCancelledReceived +=
            OnRunPrepareCancelled;
        _network.RunPrepareReceived += OnRunPrepare;
        _network.PartyPingReceived +=
            ping => _coopOverlay?.ShowPing(ping);
        _network.CoopActionResultReceived += OnCoopActionResult;
        // A readiness change is another chance for the bot leader to start a dungeon.
        _network.ReadyChanged += TryBotDungeonStart;
        _network.StatusChanged += OnStatusChanged;
        _network.ConnectionPhaseChanged += OnConnectionPhaseChanged;

        // Hidden in bot mode, so bots never show the menu UI.
        _mainMenu = new MainMenu { Name = "MainMenu", Visible = !_botMode };
        AddChild(_mainMenu);
        _mainMenu.QuickPlayRequested += StartQuickPlay;
        _mainMenu.ConnectRequested += ConnectOnline;
        _mainMenu.CancelRequested += Disconnect;
        _mainMenu.SignInRequested += OpenTalnodorSignIn;
        _mainMenu.PairRequested += PairTalnodorAccountAsync;
        _mainMenu.SignOutRequested += SignOutTalnodorAccount;
        _mainMenu.LeaderboardRequested += OpenTalnodorLeaderboard;
        _mainMenu.QuitRequested += QuitGame;
        _talnodorAccount = TalnodorAccountService.Load();
        // A local bot is not a player: never use the real account.
        // Two desktop instances must remain two anonymous peers.
        if (_botMode)
        {
            _talnodorAccount = new TalnodorAccount(
                Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
        }
        _mainMenu.SetAccount(_talnodorAccount);

        _gameMenu = new GameMenu { Name = "GameMenu" };
        AddChild(_gameMenu);
        _gameMenu.CloseRequested += CloseGameMenu;
        _gameMenu.LeaveDungeonRequested += LeaveDungeon;
        _gameMenu.MainMenuRequested += ReturnToMainMenu;
        _gameMenu.QuitRequested += QuitGame;

        // The HUD pulls its text through BuildDebugText whenever it asks for it.
        DebugHud hud = new(BuildDebugText) { Name = "DebugHud" };
        AddChild(hud);

        // The HUD looks up member vitals through the world and falls back to default values when
        // the world is missing or returns nothing. It reads RTT through the network service.
        _partyHud = new PartyHud(
            peerId =>
            {
                PartyMemberVitals? vitals = _world?.GetPartyVitals(peerId);
                return vitals ?? default;
            },
            () => _network?.EstimatedRttMsec ?? 0.0)
        {
            Name = "PartyHud"
        };
        // One ready toggle serves two flows. While a PvP lobby exists it sends a PvP SetReady;
        // otherwise it sends party ready.
        _partyHud.ReadyChanged += ready =>
        {
            if (_pvpOverlay?.HasLobby == true)
            {
                _network?.SendPvpCommand(PvpCommandKind.SetReady,
                    PvpTeam.None, ready);
            }
            else
            {
                _network?.SendPartyReady(ready);
            }
        };
        _partyHud.PortalRequested += destination =>
            _network?.SendTravel(destination);
        // A target-run activity sends the player to the target portal and shows how to prepare
        // there. Any other activity opens the dungeon editor.
        _partyHud.ReviewActivityRequested += activity =>
        {
            if (activity.Activity == PartyActivityKind.TargetRun)
            {
                _network?.SendTravel(TravelDestination.TownTargetPortal);
                _partyHud.ShowNotice(
                    "Portalın yanında F ile hazırlık panelini aç. Her oyuncu adağını seçip Hazır Ol demeli.");
            }
            else
            {
                _world?.OpenDungeonEditor();
            }
        };
        AddChild(_partyHud);

        // The overlay pulls the latest server tick and the bottom of the vitals HUD, with 20 as
        // the fallback when there is no world.
        _pvpOverlay = new PvpOverlay(
            () => _network?.LastServerTick ?? 0,
            () => _world?.VitalsHudBottom ?? 20f)
        {
            Name = "PvpOverlay"
        };
        _pvpOverlay.TeamSelected += team =>
            _network?.SendPvpCommand(
                PvpCommandKind.SelectTeam, team, false);
        _pvpOverlay.ReadyChanged += ready =>
            _network?.SendPvpCommand(
                PvpCommandKind.SetReady,
                PvpTeam.None,
                ready);
        _pvpOverlay.CloseRequested += () =>
            _network?.SendPvpCommand(
                PvpCommandKind.CloseLobby,
                PvpTeam.None,
                false);
        // Dismissing the overlay can end the input block that an open lobby causes, so the lock is
        // recomputed.
        _pvpOverlay.DismissRequested +=
            RefreshGameplayInputLock;
        AddChild(_pvpOverlay);

        // The coop overlay looks up player positions and whether a peer is downed through the
        // world.
        _coopOverlay = new CoopOverlay(
            peerId => _world?.GetPlayerPresentationPosition(peerId),
            peerId => _world?.GetPartyVitals(peerId).Downed == true)
        {
            Name = "CoopOverlay"
        };
        AddChild(_coopOverlay);

        _runeDropToast = new RuneDropToast
        {
            Name = "RuneDropToast"
        };
        AddChild(_runeDropToast);

        // Created only when --agent, --agent-dir= or --agent-quickplay supplied a directory.
        if (_agentDirectory is not null)
        {
            _agent = new AgentBridge(this, _agentDirectory, _agentQuickPlay)
            {
                Name = "AgentBridge"
            };
            AddChild(_agent);
        }

        // Auto-connect hides the menu and connects 0.1 s later with the launch name, room, guest
        // id and guest-only flag. The timer lets _Ready finish first.
        if (_autoConnect)
        {
            _mainMenu.Visible = false;
            GetTree().CreateTimer(0.1).Timeout += () =>
                Connect(botAddress, botPort, _launchDisplayName,
                    _botRoomCode, _launchGuestIdentity, _launchGuestOnly);
        }
        else if (_botMode)
        {
            GetTree().CreateTimer(0.1).Timeout += () =>
                Connect(botAddress, botPort, "Oyuncu", _botRoomCode);
        }
    }

    // --qa=<Tool> runs that QA node in this node's place and under its name, so NetBridge keeps the server's path.
    private bool TryHandOverToQa()
    {
        // Takes the first --qa= argument and removes its prefix. With no such argument this method
        // returns false and normal startup continues.
        string? tool = OS.GetCmdlineUserArgs()
            .FirstOrDefault(argument => argument.StartsWith("--qa=", StringComparison.Ordinal))?["--qa=".Length..];
        if (tool is null) return false;
        Node? qa = tool switch
        {
            nameof(DallevexNetworkQa) => new DallevexNetworkQa(),
            nameof(CombatAudioQa) => new CombatAudioQa(),
            nameof(TownVisualQa) => new TownVisualQa(),
            nameof(DungeonVisualQa) => new DungeonVisualQa(),
            nameof(VisualPolishQa) => new VisualPolishQa(),
            nameof(RemoteMotionQa) => new RemoteMotionQa(),
            nameof(ClientSessionStateQa) => new ClientSessionStateQa(),
            nameof(TargetRewardPersistenceQa) => new TargetRewardPersistenceQa(),
            nameof(EvolvingRewardPersistenceQa) => new EvolvingRewardPersistenceQa(),
            _ => null,
        };
        // An unknown tool name logs an error and quits with exit code 2. It still returns true, so
        // _Ready builds nothing.
        if (qa is null)
        {
            GD.PushError("QA_TOOL_UNKNOWN " + tool);
            GetTree().Quit(2);
            return true;
        }
        qa.Name = Name;
        // Deferred so the swap happens after _Ready returns. ReplaceBy puts qa in this node's
        // place, and then this node frees itself.
        Callable.From(() => { ReplaceBy(qa); QueueFree(); }).CallDeferred();
        return true;
    }

    /// <summary>
    /// Detaches the world-to-network command handlers and disposes the local server, so it does not
    /// outlive the client node.
    /// </summary>
    public override void _ExitTree()
    {
        if (_world is not null && _network is not null)
        {
            _world.InputProduced -= _network.SendInput;
            _world.AbilityProduced -= _network.SendAbility;
            _world.TravelRequested -= _network.SendTravel;
            _world.InventoryCommandProduced -= _network.SendInventory;
        }
        _localServer?.Dispose();
        _localServer = null;
    }

    /// <summary>
    /// The order of the checks decides precedence. Bots ignore input, fullscreen works everywhere,
    /// key repeats are dropped, and an open main menu leaves all later events unhandled. Escape
    /// closes a transient panel first, or else toggles the game menu. An open game menu swallows
    /// everything. Revive, ping, the editor-ability path and combat keys come after that.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (_botMode)
        {
            return;
        }
        if (@event.IsActionPressed("toggle_fullscreen", false, false))
        {
            ClientWindowPresentation.ToggleFullscreen(GetWindow());
            GetViewport().SetInputAsHandled();
            return;
        }

        // Drops key repeats for every action below, so holding a key does not resend revive, ping
        // or ability requests.
        if (@event is InputEventKey { Echo: true })
        {
            return;
        }

        // Returns without marking the event handled, so it stays available to the rest of the
        // input pipeline.
        if (_mainMenu?.Visible == true)
        {
            return;
        }

        if (@event.IsActionPressed("toggle_developer_mode", false, false))
        {
            ToggleDeveloperMode();
            GetViewport().SetInputAsHandled();
            return;
        }

        if (@event.IsActionPressed("ui_cancel", false, false))
        {
            if (_world?.CloseTransientPanel() == true)
            {
                GetViewport().SetInputAsHandled();
                return;
            }
            // The game menu is told whether a dungeon run is active.
            _gameMenu?.Toggle(_world?.DungeonState.Phase ==
                DungeonPhase.Active);
            RefreshGameplayInputLock();
            GetViewport().SetInputAsHandled();
            return;
        }

        if (_gameMenu?.Visible == true)
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        // Hold-to-revive starts only inside an active run and in a party with a non-zero id. It
        // looks for the nearest downed player within 72 world units, and when none is found it
        // falls through to the handlers below.
        if (@event.IsActionPressed("interact", false, false)
            && _world?.DungeonState.Phase == DungeonPhase.Active
            && _lastPartyState is { PartyId: not 0 })
        {
            uint targetPlayerEntityId =
                _world.FindNearestDownedPlayerEntityId(72f);
            if (targetPlayerEntityId != 0)
            {
                // Remembered so that releasing the key, or a rejected result, can end this revive
                // attempt.
                _activeReviveTarget = targetPlayerEntityId;
                _network?.SendCoopAction(
                    new CoopActionMessage(
                        ++_coopSequence,
                        CoopActionKind.BeginRevive,
                        _lastPartyState.PartyId,
                        _world.DungeonState.RunId,
                        targetPlayerEntityId));
                GetViewport().SetInputAsHandled();
                return;
            }
        }

        // Releasing interact while a revive is pending cancels it. If the world is gone, run id 0
        // is sent.
        if (@event.IsActionReleased("interact", false)
            && _activeReviveTarget is not 0
            && _lastPartyState is { PartyId: not 0 })
        {
            _network?.SendCoopAction(
                new CoopActionMessage(
                    ++_coopSequence,
                    CoopActionKind.CancelRevive,
                    _lastPartyState.PartyId,
                    _world?.DungeonState.RunId ?? 0,
                    _activeReviveTarget));
            _activeReviveTarget = 0;
            GetViewport().SetInputAsHandled();
            return;
        }

        // A ping carries the local world position, the party id and the current run id.
        if (@event.IsActionPressed("party_ping", false, false)
            && _world is not null
            && _lastPartyState is { PartyId: not 0 })
        {
            _network?.SendPartyPing(new PartyPingMessage(
                ++_partyPingSequence,
                _lastPartyState.PartyId,
                _world.DungeonState.RunId,
                _world.LocalWorldPosition));
            GetViewport().SetInputAsHandled();
            return;
        }

        // While combat input is disabled, every ability key is swallowed. In developer mode in
        // town, the resolved ability id requests developer runes instead.
        if (_world is not null
            && !_world.CombatInputEnabled
            && TryResolveAbilityInput(@event, out ushort editorAbilityId))
        {
            if (_developerMode
                && _world.DungeonState.Phase == DungeonPhase.Town)
            {
                _world.RequestDeveloperRunes(editorAbilityId);
            }
            GetViewport().SetInputAsHandled();
            return;
        }

        // A primary press goes through RequestPrimaryPress, and its release clears the hold. The
        // other abilities act on press only.
        if (@event.IsActionPressed("primary_attack", false, false))
        {
            _world?.RequestPrimaryPress();
            GetViewport().SetInputAsHandled();
        }
        else if (@event.IsActionReleased("primary_attack", false))
        {
            _world?.SetPrimaryHeld(false);
            GetViewport().SetInputAsHandled();
        }
        else if (@event.IsActionPressed("ability_shield", false, false))
        {
            _world?.TryAbility(AbilityCatalog.ShieldId);
            GetViewport().SetInputAsHandled();
        }
        else if (@event.IsActionPressed("ability_fire_nova", false, false))
        {
            _world?.TryAbility(AbilityCatalog.FireNovaId);
            GetViewport().SetInputAsHandled();
        }
        else if (@event.IsActionPressed("ability_inferno_volley", false, false))
        {
            _world?.TryAbility(AbilityCatalog.InfernoVolleyId);
            GetViewport().SetInputAsHandled();
        }
        else if (@event.IsActionPressed("ability_flame_dash", false, false))
        {
            _world?.TryAbility(AbilityCatalog.FlameDashId);
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Async connect. It bumps the generation and stops the current world session, then picks
    /// identity and ticket by destination: loopback gets a local account label, the official server
    /// gets a fetched game ticket, and any other server gets only a display name. The network
    /// connect happens last.
    /// </summary>
    private async void Connect(
        string address,
        int port,
        string displayName = "Oyuncu",
        string roomCode = "",
        string guestIdentity = "",
        bool guestOnly = false)
    {
        // Captured so that a Disconnect or another Connect during the ticket fetch makes this call
        // give up.
        uint generation = ++_runPrepareGeneration;
        _world?.StopSession();
        TalnodorAccount account = _talnodorAccount
            ?? TalnodorAccountService.Load();
        // guestOnly forces an anonymous connect even when an account is signed in.
        bool signedIn = account.IsSignedIn && !guestOnly;
        string effectiveGuestIdentity = string.IsNullOrWhiteSpace(guestIdentity)
            ? account.GuestId
            : guestIdentity;
        string ticket = string.Empty;
        bool officialTicket = false;
        if (signedIn)
        {
            // Only the literal string "localhost" or a loopback IP literal counts as local; other
            // host names are not resolved here.
            if (address == "localhost"
                || (IPAddress.TryParse(address, out IPAddress? addressValue)
                && IPAddress.IsLoopback(addressValue)))
            {
                // Local development/bot loop can authenticate without network.
                ticket = TalnodorAccountService.LocalAccountLabel(account);
            }
            else if (TalnodorAccountService.IsOfficialServer(address))
            {
                ticket = await TalnodorAccountService.GetGameTicketAsync(
                        account)
                    ?? string.Empty;
                // After the await, the node may have left the tree or a newer connect or
                // disconnect may have happened. Either case abandons this call.
                if (!IsInsideTree() || generation != _runPrepareGeneration)
                    return;
                // An empty ticket stops here with a status message, and no connection is
                // attempted.
                if (string.IsNullOrEmpty(ticket))
                {
                    _mainMenu?.ReturnToRoot();
                    _mainMenu?.SetStatus(
                        "Oyun oturumu alınamadı. İnternet bağlantını kontrol et veya hesabını yeni kodla eşleştir.");
                    return;
                }
                officialTicket = true;
            }
            else
            {
                // Unknown servers only ever see a display name, never a ticket.
                signedIn = false;
            }
        }

        // A reconnect to the official server presents a current ticket, fetched the same way.
        if (_network is not null)
            _network.TicketRefresh = officialTicket ? () => TalnodorAccountService.GetGameTicketAsync(account) : null;
        // A signed-in connect sends the account's display name; otherwise the supplied name is
        // used.
        _network?.ConnectToServer(address, port,
            signedIn ? account.DisplayName : displayName, ticket,
            effectiveGuestIdentity, roomCode);
    }

    /// <summary>
    /// Stops any quick-play server and leaves offline mode before connecting, so a leftover local
    /// server does not keep running behind an online session.
    /// </summary>
    private void ConnectOnline(
        string address,
        int port,
        string displayName,
        string roomCode)
    {
        StopLocalServer();
        _offlineSession = false;
        _mainMenu?.SetBusy(
            "BAĞLANILIYOR",
            $"{address}:{port} adresine bağlanılıyor...");
        Connect(address, port, displayName, roomCode);
    }

    /// <summary>
    /// Starts the local server, or reuses one already created, then waits 1.5 s before connecting
    /// to it on loopback at the server's own port. A failed start resets offline mode and shows the
    /// server's message.
    /// </summary>
    private void StartQuickPlay(string displayName)
    {
        _offlineSession = true;
        _localServer ??= new LocalServerHost(_agentDirectory);
        _mainMenu?.SetBusy(
            "OYUN HAZIRLANIYOR",
            "Tek başına oyun başlatılıyor. İlerlemen bu bilgisayarda saklanır.");
        if (!_localServer.TryStart(out string startMessage))
        {
            _offlineSession = false;
            _mainMenu?.ReturnToRoot();
            _mainMenu?.SetStatus(startMessage);
            return;
        }

        int port = _localServer.Port;
        GetTree().CreateTimer(1.5).Timeout += () =>
        {
            // Disconnect and StopLocalServer clear _offlineSession, so a cancel during the wait
            // drops this connect.
            if (!_offlineSession)
                return;
            // Checks that the server is still running before connecting, so an early crash shows a
            // message instead of a failed connect.
            if (_localServer is null || !_localServer.IsRunning)
            {
                _mainMenu?.ReturnToRoot();
                _mainMenu?.SetStatus(
                    "Yerel sunucu beklenmedik şekilde kapandı. Günlüğü kontrol edin.");
                _offlineSession = false;
                return;
            }
            _mainMenu?.SetStatus("Dünyaya bağlanılıyor. Birazdan hazırsın.");
            Connect(OfflineServerAddress, port, displayName);
        };
    }

    private void StopLocalServer()
    {
        _localServer?.Stop();
        _offlineSession = false;
    }

    private void OpenTalnodorSignIn()
    {
        // TrimEnd avoids a double slash when the portal URL already ends with one.
        OS.ShellOpen(TalnodorAccountService.PortalUrl.TrimEnd('/') + "/account/device-code");
        _mainMenu?.SetStatus("Tarayıcıda giriş yapın, ardından 8 haneli kodu buraya girin.");
    }

    private void OpenTalnodorLeaderboard()
    {
        OS.ShellOpen(TalnodorAccountService.PortalUrl.TrimEnd('/') + "/leaderboard/dallevex");
        _mainMenu?.SetStatus("Liderlik tablosu tarayıcıda açıldı.");
    }

    /// <summary>
    /// Exchanges a pairing code for an account. The menu is updated only if the node is still in
    /// the tree, and a failure shows the service's friendly text for the error tag.
    /// </summary>
    private async void PairTalnodorAccountAsync(string code)
    {
        TalnodorAccount account = _talnodorAccount ?? TalnodorAccountService.Load();
        _mainMenu?.SetStatus("Dallevex hesabı eşleştiriliyor...");
        PairingResult result = await TalnodorAccountService.ExchangeAsync(code, account);
        if (!IsInsideTree())
        {
            return;
        }
        if (!result.Succeeded)
        {
            _mainMenu?.SetStatus(TalnodorAccountService.FriendlyError(result.ErrorTag));
            return;
        }
        _talnodorAccount = result.Account;
        _mainMenu?.SetAccount(_talnodorAccount);
        _mainMenu?.SetStatus("Dallevex hesabı bağlandı. Artık oynamaya başlayabilirsiniz.");
    }

    /// <summary>
    /// Stores the account returned by sign-out and shows it in the menu.
    /// </summary>
    private void SignOutTalnodorAccount()
    {
        _talnodorAccount = TalnodorAccountService.SignOut(
            _talnodorAccount ?? TalnodorAccountService.Load());
        _mainMenu?.SetAccount(_talnodorAccount);
        _mainMenu?.SetStatus("Dallevex hesabından çıkış yapıldı; misafir modundasınız.");
    }

    /// <summary>
    /// Ends the session from the client side. It bumps the generation so pending connects, run
    /// preloads and older timers are ignored, then resets party, revive and developer state, closes
    /// the link, clears every overlay, stops any local server and shows the main menu.
    /// </summary>
    private void Disconnect()
    {
        _runPrepareGeneration++;
        _developerMode = false;
        _lastPartyState = null;
        _botDungeonStartRequested = false;
        _activeReviveTarget = 0;
        _world?.SetDeveloperMode(false);
        // With a live link, a graceful leave goes out first and the transport close waits up to
        // 1.5 s. Otherwise the connection closes at once.
        if (_network?.CanSend == true)
        {
            // The leave reaches the server before the transport closes: the server closes the link, else this timer.
            _network.RequestGracefulDisconnect();
            // Read after the increment above. If another Disconnect or Connect bumps the counter
            // within 1.5 s, this timer leaves the connection alone.
            uint generation = _runPrepareGeneration;
            GetTree().CreateTimer(1.5).Timeout += () =>
            {
                if (generation == _runPrepareGeneration)
                    _network?.Disconnect();
            };
        }
        else
        {
            _network?.Disconnect();
        }
        _world?.StopSession();
        _partyHud?.Clear();
        _pvpOverlay?.Clear();
        _coopOverlay?.Clear();
        _runeDropToast?.Clear();
        StopLocalServer();
        ShowMainMenu("Bağlantı kapatıldı.");
    }

    /// <summary>
    /// Does nothing in bot mode. Otherwise it hides the game menu, returns the main menu to its
    /// root page with the status, and blocks gameplay input directly.
    /// </summary>
    private void ShowMainMenu(string status)
    {
        if (_botMode || _mainMenu is null)
        {
            return;
        }

        _gameMenu?.HideMenu();
        _mainMenu.ReturnToRoot();
        _mainMenu.SetStatus(status);
        _mainMenu.Visible = true;
        _world?.SetGameplayInputBlocked(true);
    }

    private void ReturnToMainMenu()
    {
        CloseGameMenu();
        Disconnect();
    }

    private void CloseGameMenu()
    {
        _gameMenu?.HideMenu();
        RefreshGameplayInputLock();
    }

    /// <summary>
    /// Travel to town is sent only during an active run. The game menu closes either way.
    /// </summary>
    private void LeaveDungeon()
    {
        if (_world?.DungeonState.Phase == DungeonPhase.Active)
        {
            _network?.SendTravel(TravelDestination.Town);
        }
        CloseGameMenu();
    }

    /// <summary>
    /// The leave is requested and the local server stopped, but the quit is immediate and does not
    /// wait for the leave to be sent.
    /// </summary>
    private void QuitGame()
    {
        _network?.RequestGracefulDisconnect();
        StopLocalServer();
        GetTree().Quit();
    }

    /// <summary>
    /// Starts the world session at the server's last tick. A player then hides the menu and
    /// recomputes the lock. A bot prints BOT_READY, marks itself ready 0.3 s later unless
    /// --bot-skip-ready is set, and schedules ShutdownBot after its lifetime.
    /// </summary>
    private void OnWelcomed(long peerId)
    {
        _world?.StartSession(peerId, _network?.LastServerTick ?? 0);
        if (!_botMode)
        {
            if (_mainMenu is not null)
            {
                _mainMenu.Visible = false;
            }
            RefreshGameplayInputLock();
            return;
        }

        GD.Print($"BOT_READY peer={peerId}");
        if (!_botSkipReady)
        {
            GetTree().CreateTimer(0.3).Timeout += () =>
                _network?.SendPartyReady(true);
        }
        GetTree().CreateTimer(_botLifetimeSeconds).Timeout += ShutdownBot;
    }

    /// <summary>
    /// Prints one BOT_METRICS line with frame and snapshot statistics, asks for a graceful leave
    /// and stops the session. After 1.5 s it closes the connection and quits.
    /// </summary>
    private void ShutdownBot()
    {
        GD.Print(
            $"BOT_METRICS frame_p95_ms={_frameP95Msec:0.###} " +
            $"snapshot_pending={_network?.PendingEntitySnapshotPackets ?? 0} " +
            $"snapshot_dropped={_network?.DroppedEntitySnapshotPackets ?? 0} " +
            $"snapshot_loss={_network?.ActualSnapshotLossPercent ?? 0:0.0} " +
            $"decode_p95_ms={_network?.EntityDecodeP95Msec ?? 0:0.###}");
        _network?.RequestGracefulDisconnect();
        _world?.StopSession();
        // Let ENet emit its disconnect for one short bounded interval, then
        // close the connection and quit.
        GetTree().CreateTimer(1.5).Timeout += () =>
        {
            _network?.Disconnect();
            GetTree().Quit();
        };
    }

    private void OnStatusChanged(string status)
    {
        _mainMenu?.SetStatus(status);
    }

    /// <summary>
    /// Offline and Failed both reset the session state and show the main menu with the network's
    /// status text. Only Failed also stops the local server. Every phase change recomputes the
    /// input lock.
    /// </summary>
    private void OnConnectionPhaseChanged(ClientConnectionPhase phase)
    {
        if (phase is ClientConnectionPhase.Offline
            or ClientConnectionPhase.Failed)
        {
            _runPrepareGeneration++;
            _lastPartyState = null;
            _world?.StopSession();
            _partyHud?.Clear();
            _pvpOverlay?.Clear();
            _coopOverlay?.Clear();
            _activeReviveTarget = 0;
            if (phase == ClientConnectionPhase.Failed)
            {
                StopLocalServer();
            }
            ShowMainMenu(_network?.Status ?? "Bağlantı bekleniyor...");
        }
        RefreshGameplayInputLock();
    }

    /// <summary>
    /// Stores the party state, pushes it to the HUD, world and coop overlay, and sets solo-run mode
    /// when exactly one member is listed. Then it runs the bot auto-ready and dungeon-start checks.
    /// </summary>
    private void OnPartyState(PartyStateMessage state)
    {
        _lastPartyState = state;
        _partyHud?.SetOffline(_offlineSession);
        _partyHud?.Apply(state, _network?.LocalPeerId ?? 0);
        _world?.ApplyPartyControl(state, _network?.LocalPeerId ?? 0);
        _coopOverlay?.ApplyParty(state, _network?.LocalPeerId ?? 0);
        RefreshGameplayInputLock();

        _world?.SetSoloRun(state.Members.Count == 1);

        // While in town with no PvP lobby, a bot that finds itself listed and not ready sends
        // ready again.
        if (_botMode
            && !_botSkipReady
            && state.Phase == PartyPhase.Town
            && _pvpOverlay?.HasLobby != true)
        {
            PartyMemberState localMember = state.Members.FirstOrDefault(
                member => member.PeerId == (_network?.LocalPeerId ?? 0));
            if (localMember.PeerId != 0 && !localMember.Ready)
                _network?.SendPartyReady(true);
        }

        TryBotDungeonStart();
    }

    /// <summary>
    /// Accepted results are silent. Each rejection code maps to a HUD notice, and codes not listed
    /// fall to a generic message.
    /// </summary>
    private void OnPartyCommandResult(
        PartyCommandResultMessage result)
    {
        if (result.Result == PartyCommandResultCode.Accepted)
        {
            return;
        }

        if (_partyHud is not null)
        {
            string message = result.Result switch
            {
                PartyCommandResultCode.NotLeader =>
                    "Koşuyu yalnız oda lideri başlatabilir.",
                PartyCommandResultCode.NotReady =>
                    "Önce bütün oyuncular hazırlığını tamamlamalı.",
                PartyCommandResultCode.PhaseLocked =>
                    "Bu koşu şu anda başlatılamıyor. Açık PvP lobisini kapatıp tekrar dene.",
                PartyCommandResultCode.LoadTimeout =>
                    "Bir oyuncu zindanı zamanında yükleyemedi; hazırlık iptal edildi.",
                PartyCommandResultCode.InvalidCode =>
                    "Oda kodu geçersiz.",
                _ => "Bu işlem şu anda yapılamıyor."
            };
            _partyHud.ShowNotice(message);
        }
    }

    /// <summary>
    /// Closed clears the overlay and the open flag. Any other phase applies the lobby to the
    /// overlay, passing whether this client asked to open it, and applies team membership to the
    /// world.
    /// </summary>
    private void OnPvpLobbyState(PvpLobbyStateMessage state)
    {
        _world?.ApplyPvpPhase(state.Phase);
        if (state.Phase == PvpPhase.Closed)
        {
            _pvpOverlay?.Clear();
            _pvpOpenRequested = false;
            RefreshGameplayInputLock();
            return;
        }
        _pvpOverlay?.Apply(state, _network?.LocalPeerId ?? 0,
            _pvpOpenRequested);
        _pvpOpenRequested = false;
        _world?.ApplyPvpTeams(state.Members);
        RefreshGameplayInputLock();
        // Bots split teams without talking to each other. They sort members by session id, so
        // every bot sees the same order, and put the first half on Red and the rest on Blue. With
        // 4 members, indices 0 and 1 are Red and 2 and 3 are Blue. Each lobby update moves one
        // step: first fix the team, then send ready once everyone has a team.
        if (_botMode && _botStartPvp && _network is not null)
        {
            PvpMemberState[] members = state.Members
                .OrderBy(member => member.PlayerSessionId).ToArray();
            int localIndex = Array.FindIndex(
                members,
                member => member.PlayerId == _network.LocalPeerId);
            if (localIndex >= 0)
            {
                PvpMemberState local = members[localIndex];
                PvpTeam desired = localIndex < members.Length / 2
                    ? PvpTeam.Red
                    : PvpTeam.Blue;
                if (local.Team != desired)
                {
                    _network.SendPvpCommand(
                        PvpCommandKind.SelectTeam,
                        desired,
                        false);
                }
                else if (members.All(
                             member => member.Team != PvpTeam.None)
                    && !local.Ready)
                {
                    _network.SendPvpCommand(
                        PvpCommandKind.SetReady,
                        PvpTeam.None,
                        true);
                }
            }
        }
    }

    private void OnPvpMatchState(PvpMatchStateMessage state)
    {
        _world?.ApplyPvpPhase(state.Phase);
        _pvpOverlay?.Apply(state, _network?.LocalPeerId ?? 0);
        _world?.ApplyPvpTeams(state.Members);
    }

    /// <summary>
    /// Any rejection clears the pending open request and shows the same notice in both the overlay
    /// and the party HUD.
    /// </summary>
    private void OnPvpCommandResult(
        PvpCommandResultMessage result)
    {
        if (result.Result == PvpCommandResultCode.Accepted)
        {
            return;
        }
        _pvpOpenRequested = false;

        string message = result.Result switch
        {
            PvpCommandResultCode.NotLeader =>
                "Lobiyi yalnız oda lideri kapatabilir.",
            PvpCommandResultCode.NotNearPortal =>
                "PvP portalının yanında olmalısın.",
            PvpCommandResultCode.InvalidRoster =>
                "PvP yalnız dengeli 1v1 veya 2v2 ile başlayabilir.",
            PvpCommandResultCode.TeamFull =>
                "Bu takım dolu.",
            PvpCommandResultCode.TeamRequired =>
                "Hazır olmadan önce takım seç.",
            _ => "PvP işlemi şu anda yapılamıyor."
        };
        _pvpOverlay?.ShowNotice(message);
        _partyHud?.ShowNotice(message);
    }

    /// <summary>
    /// The flag is set before the send, so the lobby state that answers it knows the player opened
    /// the lobby.
    /// </summary>
    private void RequestPvpLobby()
    {
        _pvpOpenRequested = true;
        _network?.SendPvpCommand(
            PvpCommandKind.OpenLobby,
            PvpTeam.None,
            false);
    }

    /// <summary>
    /// Works out the gameplay input block from the connection's readiness, the party phase, the
    /// game menu and the PvP lobby. Each handler that changes one of these calls it again.
    /// </summary>
    private void RefreshGameplayInputLock()
    {
        if (_world is null)
            return;
        // Gameplay input stays blocked until the connection is ready and
        // while the party is preparing or transferring to a run.
        bool authorityUnconfirmed = _network?.IsReady != true
            || _lastPartyState?.Phase is
                PartyPhase.Preparing or PartyPhase.Countdown;
        bool gameMenuOpen = _gameMenu?.Visible == true;
        _world.SetGameplayInputBlocked(
            authorityUnconfirmed
            || gameMenuOpen
            || _pvpOverlay?.IsLobbyOpen == true);
    }

    /// <summary>
    /// Bumping the generation stops an OnRunPrepare preload still running from sending RunLoaded
    /// for the cancelled run.
    /// </summary>
    private void OnRunPrepareCancelled(RunPrepareCancelledMessage message)
    {
        _runPrepareGeneration++;
        _world?.CancelPendingDungeonPreparation();
        _partyHud?.ShowNotice(
            message.Reason == PartyCommandResultCode.LoadTimeout
                ? "Zindan yükleme süresi doldu; herkes hazır olduğunda tekrar deneyin."
                : "Zindan başlangıcı sunucu tarafından iptal edildi.");
    }

    /// <summary>
    /// Preloads run resources and then reports RunLoaded for the party and run. If a cancel or a
    /// newer prepare arrives during the await, or the link is no longer ready, it sends nothing.
    /// </summary>
    private async void OnRunPrepare(RunPrepareMessage message)
    {
        if (_world is null || _network is null)
            return;

        uint generation = ++_runPrepareGeneration;
        await _world.PreloadRunResourcesAsync();
        if (generation == _runPrepareGeneration && _network.IsReady)
            _network.SendRunLoaded(message.PartyId, message.RunId);
    }

    /// <summary>
    /// A rejected coop action clears the revive target, so releasing interact does not send a
    /// cancel for a revive the server never began.
    /// </summary>
    private void OnCoopActionResult(
        CoopActionResultMessage result)
    {
        _coopOverlay?.ShowCoopResult(result);
        if (result.Result != CoopActionResultCode.Accepted)
            _activeReviveTarget = 0;
    }

    /// <summary>
    /// Runs from party updates and readiness changes. Only a bot leader, while connected and in
    /// town, with at least the expected member count, and with everyone ready or alone, asks for a
    /// dungeon start, and only once per session.
    /// </summary>
    private void TryBotDungeonStart()
    {
        PartyStateMessage? state = _lastPartyState;
        if (!_botMode
            || !_botStartDungeon
            || _botDungeonStartRequested
            || _network?.IsReady != true
            || state is null
            || state.Members.Count < _botExpectedPartySize
            || (!state.AllReady && state.Members.Count != 1)
            || state.LeaderPeerId != (_network?.LocalPeerId ?? 0)
            || _world?.DungeonState.Phase != DungeonPhase.Town)
        {
            return;
        }

        _botDungeonStartRequested = true;
        _world.RequestBotDungeonStart();
        GD.Print("BOT_DUNGEON_START_REQUESTED");
    }

    /// <summary>
    /// Runs about once a second from _Process. A bot leader of a 2- or 4-member party walks toward
    /// the PvP portal. Until MoveBotTowardPvpPortal returns true it just returns and tries again,
    /// and then it opens the lobby once.
    /// </summary>
    private void TryBotPvpStart()
    {
        if (!_botMode
            || !_botStartPvp
            || _botPvpLobbyRequested
            || _network?.IsReady != true
            || _lastPartyState is null
            || _lastPartyState.Members.Count is not (2 or 4)
            || _lastPartyState.LeaderPeerId != _network.LocalPeerId
            || _world is null)
        {
            return;
        }

        if (!_world.MoveBotTowardPvpPortal())
        {
            return;
        }

        _botPvpLobbyRequested = true;
        _network.SendPvpCommand(
            PvpCommandKind.OpenLobby,
            PvpTeam.None,
            false);
        GD.Print("BOT_PVP_LOBBY_REQUESTED");
    }

    /// <summary>
    /// Besides updating the world, tells the party HUD whether the dungeon state is the town phase.
    /// </summary>
    private void OnDungeonState(DungeonStateMessage state)
    {
        _world?.ApplyDungeonState(state);
        _partyHud?.SetTown(state.Phase == DungeonPhase.Town);
    }

    /// <summary>
    /// The debug HUD calls this when it builds its text. The per-second summary fields and live
    /// network and world values are read through null-safe locals, so it works before, during and
    /// after a session.
    /// </summary>
    private string BuildDebugText()
    {
        ClientNetworkService? network = _network;
        ClientWorld? world = _world;
        return
            "NET DEBUG\n" +
            $"FPS: {Engine.GetFramesPerSecond()} " +
            $"frame p50/95/99={_frameP50Msec:0.0}/" +
            $"{_frameP95Msec:0.0}/{_frameP99Msec:0.0} ms\n" +
            $"Frame max={_frameMaxMsec:0.0} ms >25/33/50=" +
            $"{_frameSpike25Percent:0.0}/{_frameSpike33Percent:0.0}/" +
            $"{_frameSpike50Percent:0.0}%\n" +
            $"CPU process/physics={_processMsec:0.00}/{_physicsMsec:0.00} ms " +
            $"draw={_drawCalls:0} items/nodes={_canvasItems:0}/{_nodeCount:0}\n" +
            $"GC: {_allocatedKilobytesPerSecond:0} KB/s " +
            $"gen0={_gen0CollectionsPerSecond}/s\n" +
            $"Peer: {network?.LocalPeerId ?? 0}\n" +
            $"RTT raw/smooth: {network?.RawRttMsec ?? 0:0}/" +
            $"{network?.EstimatedRttMsec ?? 0:0} ms " +
            $"age={network?.RttSampleAgeMsec ?? 0:0} ms\n" +
            $"Network: tx={network?.TxKilobytesPerSecond ?? 0:0.0} " +
            $"rx={network?.RxKilobytesPerSecond ?? 0:0.0} KB/s\n" +
            $"Snapshot inbox={network?.PendingEntitySnapshotPackets ?? 0} " +
            $"reliable={network?.PendingDeferredReliablePackets ?? 0} " +
            $"high={network?.EntitySnapshotInboxHighWater ?? 0} " +
            $"dropped={network?.DroppedEntitySnapshotPackets ?? 0}\n" +
            $"Decode last/p95/p99={network?.LastEntityDecodeMsec ?? 0:0.000}/" +
            $"{network?.EntityDecodeP95Msec ?? 0:0.000}/" +
            $"{network?.EntityDecodeP99Msec ?? 0:0.000} ms " +
            $"age={network?.LastSnapshotDecodeAgeMsec ?? 0:0.0} ms\n" +
            $"Wire loss={network?.ActualSnapshotLossPercent ?? 0:0.0}% " +
            $"out-of-order={network?.OutOfOrderSnapshotPackets ?? 0} " +
            $"tick-arrival={network?.LastSnapshotInterarrivalMsec ?? 0:0.0} ms " +
            $"jitter raw/smooth={network?.RawRttJitterMsec ?? 0:0.0}/" +
            $"{network?.EstimatedRttJitterMsec ?? 0:0.0}\n" +
            $"Server tick={network?.LastServerTick ?? 0} " +
            $"delay={world?.SnapshotDelayTicks ?? 0}t " +
            $"clock_err={world?.RenderClockErrorTicks ?? 0:0.00} " +
            $"extrap={world?.SnapshotExtrapolationPercent ?? 0:0.0}%\n" +
            "Protocol: v32\n" +
            $"Developer: {(_developerMode ? "local" : "off")}\n" +
            $"Players: {world?.PlayerCount ?? 0}/10\n" +
            $"World pos: ({world?.LocalWorldPosition.X ?? 0:0.0}, " +
            $"{world?.LocalWorldPosition.Y ?? 0:0.0})\n" +
            $"Screen input: ({world?.LocalRawScreenInput.X ?? 0:0.00}, " +
            $"{world?.LocalRawScreenInput.Y ?? 0:0.00})\n" +
            $"World move: ({world?.LocalMappedMove.X ?? 0:0.00}, " +
            $"{world?.LocalMappedMove.Y ?? 0:0.00}) " +
            $"|m|={world?.LocalMoveMagnitude ?? 0:0.00}\n" +
            $"Input ack: {world?.LocalLastAck ?? 0} " +
            $"age={world?.LocalAckAgeTicks ?? 0}t/" +
            $"{world?.LocalAckAgeSeconds ?? 0:0.000}s\n" +
            $"Input pending: {world?.LocalPendingInputCount ?? 0}\n" +
            $"Arena edge: {world?.LocalArenaEdgeDistance ?? 0:0.0} px\n" +
            $"Slide normal: ({world?.LocalLastSlideCollisionNormal.X ?? 0:0.00}, " +
            $"{world?.LocalLastSlideCollisionNormal.Y ?? 0:0.00})\n" +
            $"HP/Mana: {world?.LocalHealth ?? 0}/{world?.LocalMana ?? 0}\n" +
            $"Ability cooldown: {world?.LocalCooldownTicks ?? 0} tick\n" +
            $"Entities: {world?.EntityCount ?? 0} " +
            $"visible={world?.VisibleCreatureCount ?? 0} " +
            $"creature_pool={world?.PooledCreatureViewCount ?? 0}\n" +
            $"Projectiles: active={world?.ActiveProjectileViewCount ?? 0} " +
            $"pool={world?.PooledProjectileViewCount ?? 0}\n" +
            $"Combat VFX: active={world?.ActiveCombatEffectCount ?? 0} " +
            $"pool={world?.PooledCombatEffectCount ?? 0}\n" +
            $"Dungeon: {world?.DungeonState.Phase ?? default(DungeonPhase)} " +
            $"remaining={world?.DungeonState.Remaining ?? 0} " +
            $"dormant={world?.DungeonState.Dormant ?? 0}\n" +
            $"Correction: {world?.LocalCorrectionMagnitude ?? 0f:0.0} px " +
            $"p95={_correctionP95Pixels:0.00} " +
            $"max={_correctionMaxPixels:0.0}";
    }

    /// <summary>
    /// Prints one JSON line per summary with kind "client_perf". The anonymous type's property
    /// names become the JSON keys unchanged, and values are rounded so the lines stay short.
    /// </summary>
    private void PrintPerformanceJson()
    {
        ClientNetworkService? network = _network;
        ClientWorld? world = _world;
        GD.Print(System.Text.Json.JsonSerializer.Serialize(new
        {
            kind = "client_perf",
            tick_msec = Time.GetTicksMsec(),
            fps = Engine.GetFramesPerSecond(),
            frame_p50_msec = Math.Round(_frameP50Msec, 3),
            frame_p95_msec = Math.Round(_frameP95Msec, 3),
            frame_p99_msec = Math.Round(_frameP99Msec, 3),
            frame_max_msec = Math.Round(_frameMaxMsec, 3),
            frame_gt25_pct = Math.Round(_frameSpike25Percent, 3),
            frame_gt33_pct = Math.Round(_frameSpike33Percent, 3),
            frame_gt50_pct = Math.Round(_frameSpike50Percent, 3),
            gc_kib_per_sec = Math.Round(_allocatedKilobytesPerSecond, 1),
            gen0_per_sec = _gen0CollectionsPerSecond,
            process_msec = Math.Round(_processMsec, 3),
            physics_msec = Math.Round(_physicsMsec, 3),
            draw_calls = _drawCalls,
            drawable_items = _canvasItems,
            nodes = _nodeCount,
            rtt_raw_msec = Math.Round(network?.RawRttMsec ?? 0.0, 1),
            rtt_smooth_msec = Math.Round(network?.EstimatedRttMsec ?? 0.0, 1),
            rtt_steady_jitter_msec = Math.Round(
                network?.EstimatedRttJitterMsec ?? 0.0, 1),
            rtt_raw_jitter_msec = Math.Round(
                network?.RawRttJitterMsec ?? 0.0, 1),
            rtt_age_msec = Math.Round(network?.RttSampleAgeMsec ?? 0.0, 1),
            snapshot_actual_loss_pct = Math.Round(
                network?.ActualSnapshotLossPercent ?? 0.0, 2),
            snapshot_decode_p95_msec = Math.Round(
                network?.EntityDecodeP95Msec ?? 0.0, 3),
            snapshot_decode_p99_msec = Math.Round(
                network?.EntityDecodeP99Msec ?? 0.0, 3),
            snapshot_decode_age_msec = Math.Round(
                network?.LastSnapshotDecodeAgeMsec ?? 0.0, 1),
            snapshot_interarrival_msec = Math.Round(
                network?.LastSnapshotInterarrivalMsec ?? 0.0, 1),
            snapshot_pending = network?.PendingEntitySnapshotPackets ?? 0,
            snapshot_deferred_reliable =
                network?.PendingDeferredReliablePackets ?? 0,
            snapshot_pending_high_water =
                network?.EntitySnapshotInboxHighWater ?? 0,
            snapshot_dropped =
                network?.DroppedEntitySnapshotPackets ?? 0,
            snapshot_out_of_order =
                network?.OutOfOrderSnapshotPackets ?? 0,
            render_delay_ticks = world?.SnapshotDelayTicks ?? 0,
            render_clock_error_ticks = Math.Round(
                world?.RenderClockErrorTicks ?? 0.0, 3),
            extrapolation_pct = Math.Round(
                world?.SnapshotExtrapolationPercent ?? 0.0, 3),
            correction_px = Math.Round(
                world?.LocalCorrectionMagnitude ?? 0f, 2),
            correction_px_p95 = Math.Round(_correctionP95Pixels, 2),
            correction_px_max = Math.Round(_correctionMaxPixels, 2),
            ack_age_ticks = world?.LocalAckAgeTicks ?? 0,
            ack_age_sec = Math.Round(world?.LocalAckAgeSeconds ?? 0f, 3)
        }));
    }

    /// <summary>
    /// Reads user arguments in order, ignoring case. Later flags override earlier values, and
    /// arguments that fail to parse or validate are skipped, so the defaults stay.
    /// </summary>
    private void ReadBotArguments(out string address, out int port)
    {
        address = OfflineServerAddress;
        port = ServerLaunch.DefaultPort;
        string[] arguments = OS.GetCmdlineUserArgs();
        foreach (string argument in arguments)
        {
            if (string.Equals(argument, "--bot", StringComparison.OrdinalIgnoreCase))
            {
                _botMode = true;
            }
            else if (string.Equals(
                argument,
                "--auto-connect",
                StringComparison.OrdinalIgnoreCase))
            {
                _autoConnect = true;
            }
            else if (string.Equals(
                argument,
                "--guest-only",
                StringComparison.OrdinalIgnoreCase))
            {
                _launchGuestOnly = true;
            }
            else if (argument.StartsWith(
                "--display-name=",
                StringComparison.OrdinalIgnoreCase))
            {
                // Trimmed first. An empty name is ignored, and a long one is cut to
                // MaxDisplayNameLength characters.
                string suppliedName = argument["--display-name=".Length..]
                    .Trim();
                if (suppliedName.Length > 0)
                    _launchDisplayName = suppliedName[..Math.Min(
                        ProtocolConstants.MaxDisplayNameLength, suppliedName.Length)];
            }
            else if (argument.StartsWith(
                "--guest-id=",
                StringComparison.OrdinalIgnoreCase))
            {
                string suppliedGuestId = argument["--guest-id=".Length..]
                    .Trim();
                // Only accepted when it has between 16 and the protocol maximum characters and
                // every one is a hex digit. It is then stored in lowercase.
                if (suppliedGuestId.Length is >= 16 and <= ProtocolConstants.MaxGuestIdentityLength
                    && suppliedGuestId.All(Uri.IsHexDigit))
                {
                    _launchGuestIdentity =
                        suppliedGuestId.ToLowerInvariant();
                }
            }
            else if (string.Equals(
                argument,
                "--bot-start-dungeon",
                StringComparison.OrdinalIgnoreCase))
            {
                _botStartDungeon = true;
            }
            else if (string.Equals(
                argument,
                "--bot-start-pvp",
                StringComparison.OrdinalIgnoreCase))
            {
                _botStartPvp = true;
            }
            else if (string.Equals(
                argument,
                "--bot-skip-ready",
                StringComparison.OrdinalIgnoreCase))
            {
                _botSkipReady = true;
            }
            else if (argument.StartsWith("--server=", StringComparison.OrdinalIgnoreCase))
            {
                // Taken as written, without trimming, and used as the bot or auto-connect address.
                address = argument["--server=".Length..];
            }
            else if (argument.StartsWith("--port=", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(argument["--port=".Length..], out int parsedPort))
            {
                // Clamped, so --port=80 becomes 1024. A value that is not a number leaves the
                // default port.
                port = Math.Clamp(parsedPort, 1024, 65535);
            }
            else if (argument.StartsWith("--room=", StringComparison.OrdinalIgnoreCase))
            {
                // Room codes are trimmed and upper-cased before use.
                _botRoomCode = argument["--room=".Length..].Trim().ToUpperInvariant();
            }
            else if (argument.StartsWith(
                "--bot-party-size=",
                StringComparison.OrdinalIgnoreCase)
                && int.TryParse(
                    argument["--bot-party-size=".Length..],
                    out int expectedPartySize))
            {
                _botExpectedPartySize = Math.Clamp(expectedPartySize, 1, ProtocolConstants.MaxPartyMembers);
            }
            else if (argument.StartsWith(
                "--bot-seconds=",
                StringComparison.OrdinalIgnoreCase)
                && double.TryParse(
                    argument["--bot-seconds=".Length..],
                    CultureInfo.InvariantCulture,
                    out double seconds))
            {
                _botLifetimeSeconds = Math.Clamp(seconds, 1.0, 120.0);
            }
            else if (string.Equals(
                argument,
                "--agent",
                StringComparison.OrdinalIgnoreCase))
            {
                // Sets the default directory only if none is set yet. --agent-dir= always assigns,
                // so it wins in either order.
                _agentDirectory ??= ProjectSettings.GlobalizePath(
                    "user://agent");
            }
            else if (argument.StartsWith(
                "--agent-dir=",
                StringComparison.OrdinalIgnoreCase))
            {
                _agentDirectory = argument[
                    "--agent-dir=".Length..].Trim('"');
            }
            else if (string.Equals(
                argument,
                "--agent-quickplay",
                StringComparison.OrdinalIgnoreCase))
            {
                _agentQuickPlay = true;
                _agentDirectory ??= ProjectSettings.GlobalizePath(
                    "user://agent");
            }
        }
    }

    /// <summary>
    /// Adds default bindings at startup. Each helper adds an action only when it is missing and
    /// binds it only when it has no events, so bindings already defined in the project are kept.
    /// </summary>
    private static void EnsureInputActions()
    {
        AddKeyAction("move_left", Key.A);
        AddKeyAction("move_right", Key.D);
        AddKeyAction("move_up", Key.W);
        AddKeyAction("move_down", Key.S);
        AddKeyAction("toggle_net_debug", Key.F3);
        AddKeyAction("party_ping", Key.G);
        AddKeyAction("toggle_developer_mode", Key.F4);
        AddKeyAction("toggle_fullscreen", Key.F11);
        AddKeyAction("ability_shield", Key.Q);
        AddKeyAction("ability_fire_nova", Key.E);
        AddKeyAction("ability_inferno_volley", Key.R);
        AddKeyAction("ability_flame_dash", Key.Space);
        AddKeyAction("interact", Key.F);
        AddKeyAction("inventory", Key.I);
        AddKeyAction("character_panel", Key.C);
        AddMouseAction("primary_attack", MouseButton.Left);
        AddMouseAction("secondary_ability", MouseButton.Right);
    }

    private static void AddKeyAction(StringName action, Key key)
    {
        if (!InputMap.HasAction(action))
        {
            // 0.2 is the action's deadzone.
            InputMap.AddAction(action, 0.2f);
        }
        if (InputMap.ActionGetEvents(action).Count == 0)
        {
            // Keyboard layout independent: W/A/S/D work on Turkish and
            // other non-QWERTY layouts.
            InputMap.ActionAddEvent(action, new InputEventKey
            {
                PhysicalKeycode = key
            });
        }
    }

    private static void AddMouseAction(StringName action, MouseButton button)
    {
        if (!InputMap.HasAction(action))
        {
            InputMap.AddAction(action, 0.2f);
        }
        if (InputMap.ActionGetEvents(action).Count == 0)
        {
            InputMap.ActionAddEvent(action, new InputEventMouseButton
            {
                ButtonIndex = button
            });
        }
    }

    /// <summary>
    /// Developer mode stays on this client; Disconnect turns it off again.
    /// </summary>
    private void ToggleDeveloperMode()
    {
        _developerMode = !_developerMode;
        _world?.SetDeveloperMode(_developerMode);
    }

    /// <summary>
    /// The agent treats the client as connected only once the network service is ready.
    /// </summary>
    bool IAgentGameHost.AgentConnected => _network?.IsReady == true;

    Vector2 IAgentGameHost.AgentPlayerPosition
    {
        get
        {
            NetVector2 position = _world?.LocalWorldPosition ?? NetVector2.Zero;
            return new Vector2(position.X, position.Y);
        }
    }

    /// <summary>
    /// Uses the name typed in the menu, with a fixed fallback when there is no menu.
    /// </summary>
    void IAgentGameHost.AgentQuickPlay()
    {
        StartQuickPlay(_mainMenu?.DisplayName ?? "Ajan");
    }

    /// <summary>
    /// Connects online with the launch guest identity and the guest-only flag.
    /// </summary>
    void IAgentGameHost.AgentConnect(
        string address,
        int port,
        string displayName,
        string roomCode)
    {
        _offlineSession = false;
        Connect(address, port, displayName, roomCode,
            _launchGuestIdentity, _launchGuestOnly);
    }

    void IAgentGameHost.AgentDisconnect()
    {
        Disconnect();
    }

    void IAgentGameHost.AgentQuit()
    {
        QuitGame();
    }

    /// <summary>
    /// Names are case-insensitive: "town" goes to town, "editor" or "plaza" to the dungeon, and any
    /// other text to the target dungeon.
    /// </summary>
    void IAgentGameHost.AgentTravel(string destination)
    {
        if (_network is not null)
        {
            TravelDestination parsed = destination.ToLowerInvariant() switch
            {
                "town" => TravelDestination.Town,
                "editor" or "plaza" => TravelDestination.Dungeon,
                _ => TravelDestination.TargetDungeon
            };
            _network.SendTravel(parsed);
        }
    }

    void IAgentGameHost.AgentSetReady(bool ready)
    {
        _network?.SendPartyReady(ready);
    }

    /// <summary>
    /// Finds the first visible, enabled Button among all descendants whose name matches the
    /// pattern, including nodes created without an owner. It scrolls every enclosing
    /// ScrollContainer to it and then emits Pressed directly. Returns false when nothing matches.
    /// </summary>
    bool IAgentGameHost.AgentClick(string buttonName)
    {
        Button? button = FindChildren(buttonName, "Button", true, false)
            .OfType<Button>()
            .FirstOrDefault(item => item.IsVisibleInTree() && !item.Disabled);
        if (button is null)
        {
            return false;
        }
        Node parent = button.GetParent();
        while (parent is not null)
        {
            if (parent is ScrollContainer scrollParent)
            {
                // Keep remote harness clicks on the same reachable target as
                // a human using keyboard/controller focus navigation.
                scrollParent.EnsureControlVisible(button);
            }
            parent = parent.GetParent();
        }
        button.EmitSignal(BaseButton.SignalName.Pressed);
        return true;
    }

    /// <summary>
    /// Unknown actions are ignored. A known action is pushed as a press followed at once by a
    /// release, like a tap.
    /// </summary>
    void IAgentGameHost.AgentAction(string action)
    {
        if (!InputMap.HasAction(action))
        {
            return;
        }
        Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = true });
        Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = false });
    }

    /// <summary>
    /// A null move is passed to the world as null; otherwise the Godot vector is converted to a
    /// NetVector2.
    /// </summary>
    void IAgentGameHost.AgentSetMove(Vector2? move)
    {
        _world?.SetAgentMove(move is null
            ? null
            : new NetVector2(move.Value.X, move.Value.Y));
    }

    void IAgentGameHost.AgentSetAim(Vector2? worldTarget)
    {
        _world?.SetAgentAim(worldTarget is null
            ? null
            : new NetVector2(worldTarget.Value.X, worldTarget.Value.Y));
    }

    void IAgentGameHost.AgentToggleInventory()
    {
        _world?.ToggleInventory();
    }

    void IAgentGameHost.AgentShowMenuPage(string page)
    {
        _mainMenu?.ShowNamedPage(page);
    }

    /// <summary>
    /// Maps agent names to abilities, with the phase "release", "tap" or anything else, where
    /// anything else means press. Primary supports hold and tap, and the beam passes the press or
    /// release phase. Shield, nova, inferno and dash fire on any phase, including release. Unknown
    /// names, or a missing world, return false.
    /// </summary>
    bool IAgentGameHost.AgentAbility(string ability, string phase)
    {
        if (_world is null)
        {
            return false;
        }
        bool release = string.Equals(
            phase,
            "release",
            StringComparison.OrdinalIgnoreCase);
        switch (ability.ToLowerInvariant())
        {
            case "primary":
            case "bolt":
            case "lmb":
                if (release)
                {
                    _world.SetPrimaryHeld(false);
                    return true;
                }
                // press establishes hold; tap also releases.
                bool accepted = _world.RequestPrimaryPress();
                if (string.Equals(
                    phase,
                    "tap",
                    StringComparison.OrdinalIgnoreCase))
                {
                    _world.SetPrimaryHeld(false);
                }
                return accepted;
            case "beam":
            case "rmb":
            case "laser":
            case "secondary":
                return _world.TryAbility(
                    AbilityCatalog.ArcaneBeamId,
                    release
                        ? AbilityCommandPhase.Release
                        : AbilityCommandPhase.Press);
            case "shield":
            case "q":
                return _world.TryAbility(AbilityCatalog.ShieldId);
            case "nova":
            case "e":
                return _world.TryAbility(AbilityCatalog.FireNovaId);
            case "inferno":
            case "volley":
            case "r":
                return _world.TryAbility(AbilityCatalog.InfernoVolleyId);
            case "dash":
            case "space":
                return _world.TryAbility(AbilityCatalog.FlameDashId);
            default:
                return false;
        }
    }

    /// <summary>
    /// Writes one JSON object with connection, UI visibility, network, player, dungeon, party and
    /// entity sections. Missing components write defaults. The room code appears both at the top
    /// level and inside "party". The caller owns the writer and flushes it.
    /// </summary>
    void IAgentGameHost.WriteAgentState(
        System.Text.Json.Utf8JsonWriter writer)
    {
        NetVector2 position = _world?.LocalWorldPosition ?? NetVector2.Zero;
        writer.WriteStartObject();
        writer.WriteString("connection", _network?.Status ?? "none");
        writer.WriteBoolean("ready", _network?.IsReady ?? false);
        writer.WriteBoolean("offline", _offlineSession);
        writer.WriteBoolean("menuVisible", _mainMenu?.Visible ?? false);
        writer.WriteBoolean("pauseVisible", _gameMenu?.Visible ?? false);
        writer.WriteBoolean(
            "inventoryVisible",
            _world?.InventoryVisible ?? false);
        writer.WriteBoolean(
            "characterStatsVisible",
            _world?.CharacterStatsVisible ?? false);
        writer.WriteBoolean("editorVisible", _world?.EditorVisible ?? false);
        writer.WriteBoolean(
            "pvpLobbyVisible",
            _pvpOverlay?.IsLobbyOpen ?? false);
        writer.WriteString("roomCode", _lastPartyState?.RoomCode ?? "");
        writer.WriteNumber("peerId", _network?.LocalPeerId ?? 0);
        writer.WriteNumber("fps", Engine.GetFramesPerSecond());
        writer.WriteNumber(
            "rttMsec",
            Math.Round(_network?.EstimatedRttMsec ?? 0.0, 1));
        writer.WriteNumber("serverTick", _network?.LastServerTick ?? 0);
        writer.WriteNumber(
            "renderDelayTicks",
            _world?.SnapshotDelayTicks ?? 0);
        writer.WriteNumber(
            "snapshotDropped",
            _network?.DroppedEntitySnapshotPackets ?? 0);
        writer.WriteNumber(
            "snapshotInboxHigh",
            _network?.EntitySnapshotInboxHighWater ?? 0);
        writer.WriteNumber(
            "decodeMsec",
            Math.Round(_network?.LastEntityDecodeMsec ?? 0.0, 3));
        writer.WritePropertyName("player");
        writer.WriteStartObject();
        writer.WriteNumber("x", Math.Round(position.X, 1));
        writer.WriteNumber("y", Math.Round(position.Y, 1));
        writer.WriteNumber("health", _world?.LocalHealth ?? 0);
        writer.WriteNumber("mana", _world?.LocalMana ?? 0);
        writer.WriteNumber("cooldownTicks", _world?.LocalCooldownTicks ?? 0);
        writer.WriteBoolean(
            "combatEnabled",
            _world?.CombatInputEnabled ?? false);
        writer.WriteEndObject();

        DungeonStateMessage? dungeon = _world?.DungeonState;
        writer.WritePropertyName("dungeon");
        writer.WriteStartObject();
        writer.WriteString(
            "phase",
            (dungeon?.Phase ?? default(DungeonPhase)).ToString());
        writer.WriteNumber("runId", dungeon?.RunId ?? 0);
        writer.WriteNumber("remaining", dungeon?.Remaining ?? 0);
        writer.WriteNumber("dormant", dungeon?.Dormant ?? 0);
        writer.WriteEndObject();

        writer.WritePropertyName("party");
        writer.WriteStartObject();
        writer.WriteString("roomCode", _lastPartyState?.RoomCode ?? string.Empty);
        writer.WriteString(
            "phase",
            (_lastPartyState?.Phase ?? default(PartyPhase)).ToString());
        writer.WriteNumber("members", _lastPartyState?.Members.Count ?? 0);
        writer.WriteEndObject();

        writer.WritePropertyName("entities");
        writer.WriteStartObject();
        writer.WriteNumber("total", _world?.EntityCount ?? 0);
        writer.WriteNumber(
            "visibleCreatures",
            _world?.VisibleCreatureCount ?? 0);
        writer.WriteNumber(
            "projectiles",
            _world?.ActiveProjectileViewCount ?? 0);
        writer.WriteNumber("eliteCount", _world?.EliteCount ?? 0);
        writer.WriteBoolean("bossAlive", _world?.BossAlive ?? false);
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Returns the ability bound to the first matching pressed action, checked in this order. 0
    /// serves as the no-match value, and the method returns false for it.
    /// </summary>
    private static bool TryResolveAbilityInput(
        InputEvent input,
        out ushort abilityId)
    {
        abilityId =
            input.IsActionPressed("primary_attack", false, false)
                ? AbilityCatalog.PrimaryId
            : input.IsActionPressed("secondary_ability", false, false)
                ? AbilityCatalog.ArcaneBeamId
            : input.IsActionPressed("ability_shield", false, false)
                ? AbilityCatalog.ShieldId
            : input.IsActionPressed("ability_fire_nova", false, false)
                ? AbilityCatalog.FireNovaId
            : input.IsActionPressed("ability_inferno_volley", false, false)
                ? AbilityCatalog.InfernoVolleyId
            : input.IsActionPressed("ability_flame_dash", false, false)
                ? AbilityCatalog.FlameDashId
                : (ushort)0;
        return abilityId != 0;
    }
}
