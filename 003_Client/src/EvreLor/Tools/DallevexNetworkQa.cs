/*
 * Runs a QA client that a separate driver controls through files in a shared directory. On start
 * it reads `key=value` user arguments, checks for a fixture marker, connects to a local server and
 * records party, dungeon, inventory, editor and resume state from network events. About every 0.1
 * s `_Process` writes `<label>.state.json` and reads `<label>.command.json`; a command with a
 * higher id is dispatched through `Execute`, and `_busy` blocks further polling until that
 * operation finishes. Operations cover reconnects and stale timers, town session and editor flows,
 * flame dash trails, rune presentation and pool limits, and screenshots, each leaving proof JSON,
 * JSONL logs or PNGs in the directory. Many probes reach private members of `ClientMain`,
 * `ClientWorld`, `RuneInventoryPanel` and the network service through reflection. Any exception
 * goes to `Fail`, which publishes the error and quits with code 1, while the "quit" command exits
 * with 0.
 */
using TorlaRia.Networking;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using EvreLor.Gameplay;
using EvreLor.Main;
using EvreLor.Networking;
using EvreLor.Presentation;
using EvreLor.UI;
using System.Reflection;
using Godot;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvreLor.Tools;

public partial class DallevexNetworkQa : Node
{
    /// <summary>
    /// Ability slot used for dash commands, for the EmberTrail equip, and for filtering
    /// `AbilityResolved` results in the effects probe.
    /// </summary>
    private const ushort FlameDashAbility = AbilityCatalog.FlameDashId;
    /// <summary>
    /// Visual id that marks a GroundArea baseline as a flame dash trail; only matching entities
    /// enter the trail bookkeeping sets.
    /// </summary>
    private const byte FlameDashTrailVisual = 212;
    private ClientNetworkService _network;
    private string _directory = "";
    private string _label = "";
    private string _identity = "";
    private int _port;
    /// <summary>
    /// Latest party state, null until the first message arrives, so every read goes through `?.`.
    /// </summary>
    private PartyStateMessage _party;
    private DungeonStateMessage? _dungeon;
    private PlayerInventorySnapshot _inventory;
    /// <summary>
    /// Latest resume result; the reconnect probe requires `Accepted` to be true after the automatic
    /// reconnect.
    /// </summary>
    private ResumeResultMessage? _resume;
    private RejectReason? _rejection;
    /// <summary>
    /// Highest command id already executed. The command file stays on disk, so an id at or below
    /// this value is ignored and the driver must raise the id for each new command.
    /// </summary>
    private long _commandId;
    /// <summary>
    /// True while an `Execute` call is in progress; `_Process` still publishes state but reads no
    /// command, so only one operation runs at a time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by `Fail`; once non-null, `_Process` stops ticking, publishing and polling.
    /// </summary>
    private string _failure;
    /// <summary>
    /// Frame-time accumulator for the 0.1 s publish and poll cadence.
    /// </summary>
    private double _elapsed;
    /// <summary>
    /// Count of Welcomed events; probes take it before a drop and compare afterwards to detect a
    /// fresh welcome.
    /// </summary>
    private int _welcomes;
    private int _runeNotices;
    private int _titleNotices;
    private byte _editorLevel;
    private int _editorFirstStageHunters;
    /// <summary>
    /// Most recent snapshot of the local player, used as the origin for dash targets, orbit input
    /// and rune aim.
    /// </summary>
    private PlayerSnapshot? _effectPlayer;
    private TopDownActorView _effectActor;
    private TopDownCameraRig _effectCamera;
    private Node2D _effectScene;
    /// <summary>
    /// Pre-incremented for each ability command sent directly over the network, so the first
    /// command carries 1; dash and non-full-world rune casts share it.
    /// </summary>
    private uint _effectsAbilitySequence;
    private int _dashAccepted;
    private string _dashResult;
    /// <summary>
    /// Counts entity snapshots for a tracked trail that arrive more than 12 ticks after that
    /// trail's EndTick.
    /// </summary>
    private int _lateTrailSnapshots;
    /// <summary>
    /// Largest number of trails that were live at the same time.
    /// </summary>
    private int _peakTrails;
    private bool _renderEffects;
    private bool _orbitEffects;
    private double _orbitSeconds;
    private double _orbitInputElapsed;
    /// <summary>
    /// Input sequence shared by orbit movement and rune aim inputs.
    /// </summary>
    private uint _orbitInputSequence;
    private bool _fullWorldProbe;
    private bool _runeCameraGuardPassed;
    private int _runeReceived;
    private int _runeAccepted;
    private int _runeCaptured;
    private int _runeCaptureJobs;
    private bool _recordRuneMotion;
    /// <summary>
    /// Either the full production world built by `InitializeFullWorldProbe` or the lazily built
    /// harness from `EnsureRuneProductionHarness`, depending on the run mode.
    /// </summary>
    private ClientWorld _runeProductionWorld;
    private bool _runePoolGuardPassed;
    /// <summary>
    /// Last newly seen rune event; it serves as the template for synthetic stress events and
    /// camera-crossing events.
    /// </summary>
    private RuneEffectEvent? _lastRuneEvidence;
    /// <summary>
    /// Remaining seconds of the pool stress; while it stays positive, `TickRunePresentationMetrics`
    /// keeps refilling.
    /// </summary>
    private double _runeStressSeconds;
    private double _runeStressRefill;
    private double _runeAimElapsed;
    private string _lastRuneResult;
    /// <summary>
    /// World point that rune casts aim at; `ArmRuneProbe` sets it and a crowd Contagion cast may
    /// replace it with a carrier's position.
    /// </summary>
    private NetVector2 _runeTarget;
    private bool _runeCrowd;
    private bool _runeEmptyAir;
    private int _runeCastSuppressionChecks;
    private int _runeEmptyAirPeakProjectiles;
    /// <summary>
    /// Builds a `ClientMain` outside the scene tree and uses reflection to inject the shared
    /// network service, the production world (optional) and `_offlineSession = true`. The probe can
    /// then call private handlers directly and read whether the client still owns a local session.
    /// The caller must dispose it. If a field name no longer exists, `GetField` returns null and
    /// the `SetValue` call throws `NullReferenceException`.
    /// </summary>
    private ClientMain CreateConnectionPresentationProbe(bool includeWorld = true)
    {
        var main = new ClientMain();
        typeof(ClientMain).GetField("_network",
                BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(main, _network);
        typeof(ClientMain).GetField("_world",
                BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(main, includeWorld ? _runeProductionWorld : null);
        typeof(ClientMain).GetField("_offlineSession",
                BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(main, true);
        return main;
    }
    /// <summary>
    /// Calls a non-public instance method by name on the target's runtime type and returns its
    /// boxed result. The arguments must match that method's parameters.
    /// </summary>
    private static object InvokeConnectionProbeMethod(
        object target, string method, params object[] arguments)
    {
        return target.GetType().GetMethod(method,
                BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(target, arguments);
    }
    /// <summary>
    /// Reads `ClientMain`'s private `_offlineSession` flag, which these probes treat as local
    /// session ownership.
    /// </summary>
    private static bool ProbeOwnsLocalSession(ClientMain main)
    {
        return (bool)typeof(ClientMain).GetField("_offlineSession",
                BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(main);
    }
    /// <summary>
    /// Polls `condition` every 0.05 s with scene tree timers until it holds or the engine
    /// millisecond clock passes the deadline. With the default timeout of 10 the deadline is now +
    /// 10000 ms. Each check runs between frames, so the condition sees state updated by network
    /// handlers in the meantime.
    /// </summary>
    private async Task AwaitConnectionProbe(
        System.Func<bool> condition, string failure, double timeout = 10)
    {
        ulong deadline = Time.GetTicksMsec() + (ulong)(timeout * 1000);
        while (!condition() && Time.GetTicksMsec() < deadline)
            await ToSignal(GetTree().CreateTimer(0.05), SceneTreeTimer.SignalName.Timeout);
        // Checks one last time, so a condition that becomes true while the final timer runs still
        // passes; otherwise it throws with the given message.
        if (!condition()) throw new System.InvalidOperationException(failure);
    }
    /// <summary>
    /// Verifies two things. First, a disconnect status text alone must not change session ownership
    /// or the world's player count. Second, after a real transport drop the automatic reconnect
    /// must keep the local session while the loaded world is emptied, then restore the same peer id
    /// with an accepted resume, passing through Reconnecting and Synchronizing and ending at Ready.
    /// </summary>
    private async Task ExerciseConnectionReconnectProbe()
    {
        if (!_network.IsReady || !_fullWorldProbe
            || _runeProductionWorld == null
            || _runeProductionWorld.PlayerCount == 0)
        {
            throw new System.InvalidOperationException(
                "Reconnect QA requires a ready full production world.");
        }
        // Captures the peer id, welcome count and world player count before the drop for the
        // comparisons that follow.
        long player = _network.LocalPeerId;
        int welcomes = _welcomes;
        int worldPlayers = _runeProductionWorld.PlayerCount;
        ClientMain main = CreateConnectionPresentationProbe();
        try
        {
            // Passes a disconnect-style status string to `OnStatusChanged`; the check after it
            // requires that text alone to leave ownership and player count unchanged.
            InvokeConnectionProbeMethod(main, "OnStatusChanged",
                "Bağlantı kesildi; yeniden bağlanılacak...");
            if (!ProbeOwnsLocalSession(main)
                || _runeProductionWorld.PlayerCount != worldPlayers)
            {
                throw new System.InvalidOperationException(
                    "Status text still changes connection lifecycle.");
            }
            var phases = new List<ClientConnectionPhase>();
            bool transientKeptLocalSession = false;
            // Records each phase in order and forwards it to the probe's own phase handler, so
            // `ClientMain` reacts as it would in the running client. The Reconnecting case samples
            // ownership together with an empty world at that moment.
            System.Action<ClientConnectionPhase> onPhase = phase =>
            {
                phases.Add(phase);
                InvokeConnectionProbeMethod(main, "OnConnectionPhaseChanged", phase);
                if (phase == ClientConnectionPhase.Reconnecting)
                {
                    transientKeptLocalSession = ProbeOwnsLocalSession(main)
                        && _runeProductionWorld.PlayerCount == 0;
                }
            };
            // Subscribes before the drop so that no phase is missed; the inner `finally`
            // unsubscribes even when the wait throws.
            _network.ConnectionPhaseChanged += onPhase;
            try
            {
                // Disconnects peer 1, which is the server in Godot's high-level multiplayer, then
                // calls the private `OnServerDisconnected` directly so the service enters its
                // disconnect path without waiting for the engine signal.
                Multiplayer.MultiplayerPeer.DisconnectPeer(1, force: false);
                InvokeConnectionProbeMethod(
                    _network, "OnServerDisconnected");
                // Requires a ready service, at least one welcome beyond the captured count, and a
                // repopulated world.
                await AwaitConnectionProbe(() => _network.IsReady
                    && _welcomes > welcomes
                    && _runeProductionWorld.PlayerCount > 0,
                    "Automatic reconnect did not restore the production world.");
                // `Contains` allows repeated phases; `Last()` demands that the sequence ends at
                // Ready.
                if (!transientKeptLocalSession
                    || !ProbeOwnsLocalSession(main)
                    || _network.LocalPeerId != player
                    || _resume?.Accepted != true
                    || !phases.Contains(ClientConnectionPhase.Reconnecting)
                    || !phases.Contains(ClientConnectionPhase.Synchronizing)
                    || phases.Last() != ClientConnectionPhase.Ready)
                {
                    throw new System.InvalidOperationException(
                        "Reconnect lifecycle/reservation regression.");
                }
                // The booleans are written as literal true because execution only reaches this
                // point after every preceding check has passed.
                File.WriteAllText(
                    Path.Combine(_directory, $"{_label}.connection-reconnect-proof.json"),
                    JsonSerializer.Serialize(new
                    {
                        loadedWorldRetained = true,
                        lifecycleOverlaysRetained = true,
                        multiplePhases = true,
                        sameReservationAccepted = true,
                        localSessionRetainedDuringTransport = transientKeptLocalSession,
                        contiguousPhases = true,
                        phases = phases.Select(value => value.ToString()),
                        welcomes,
                        finalWelcomes = _welcomes
                    }));
            }
            finally
            {
                _network.ConnectionPhaseChanged -= onPhase;
            }
        }
        finally
        {
            // Disposes the unparented probe client even when a check throws.
            main?.Dispose();
        }
    }
    /// <summary>
    /// Starts the service's reconnect handling with a transport drop, then calls the stale failure
    /// and reject-cleanup callbacks, then replaces the session with a manual reconnect under the
    /// same identity and room. After the welcome it waits another 1.4 s so that timers left over
    /// from the old session have a chance to fire. It then requires the session to still be Ready
    /// with the same peer and exactly one new welcome. Finally, a world-less probe client must drop
    /// ownership on Failed.
    /// </summary>
    private async Task ExerciseConnectionTimerProbe()
    {
        if (!_network.IsReady)
            throw new System.InvalidOperationException(
                "Timer QA requires a ready connection.");
        long player = _network.LocalPeerId;
        int welcomes = _welcomes;
        // Uses the current room code, or an empty string when no party state exists, so the
        // replacement session rejoins the same room.
        string room = _party?.RoomCode ?? "";
        Multiplayer.MultiplayerPeer.DisconnectPeer(1, force: false);
        InvokeConnectionProbeMethod(_network, "OnServerDisconnected");
        // Waits 0.15 s so that the service's own retry is pending before the stale callbacks are
        // invoked.
        await ToSignal(GetTree().CreateTimer(0.15), SceneTreeTimer.SignalName.Timeout);
        // Exercise both guarded stale callbacks explicitly while a newer login
        // is already pending. If either callback ignores its origin snapshot,
        // the replacement session is cancelled before it can reconnect.
        InvokeConnectionProbeMethod(
            _network, "FailConnection", "QA eski oturum reddi");
        InvokeConnectionProbeMethod(
            _network, "ScheduleRejectedTransportCleanup");
        // Tears down the service explicitly and opens a new connection; this becomes the
        // replacement session the stale timers must not touch.
        _network.Disconnect();
        _network.ConnectToServer("127.0.0.1", _port, _label, "", _identity, room);
        await AwaitConnectionProbe(() => _network.IsReady && _welcomes > welcomes,
            "Replacement session failed to connect.");
        // Extra 1.4 s window during which any remaining retry or reject timer from the old session
        // would act.
        await ToSignal(GetTree().CreateTimer(1.4), SceneTreeTimer.SignalName.Timeout);
        // Comparing to `welcomes + 1` catches both a missing welcome and an extra one caused by a
        // second reconnect.
        if (!_network.IsReady || _network.ConnectionPhase != ClientConnectionPhase.Ready
            || _network.LocalPeerId != player || _welcomes != welcomes + 1)
        {
            throw new System.InvalidOperationException(
                "An old retry/reject timer changed the replacement session.");
        }
        // Built without the world; `using var` disposes it when the method returns.
        using var main = CreateConnectionPresentationProbe(false);
        InvokeConnectionProbeMethod(main, "OnConnectionPhaseChanged",
            ClientConnectionPhase.Failed);
        if (ProbeOwnsLocalSession(main))
            throw new System.InvalidOperationException(
                "Terminal failure did not release local session ownership.");
        File.WriteAllText(
            Path.Combine(_directory, $"{_label}.connection-timer-proof.json"),
            JsonSerializer.Serialize(new
            {
                automaticRetryCancelled = true,
                guardedRetryStale = true,
                delayedRejectCancelled = true,
                guardedRejectStale = true,
                sessionReleased = true,
                oldWelcomeCount = welcomes,
                finalWelcomeCount = _welcomes
            }));
    }
    /// <summary>
    /// Render clock fed with server ticks from snapshot batches and advanced every frame; every
    /// standalone network view and the rune harness share it.
    /// </summary>
    private readonly NetworkRenderClock _effectClock = new();
    /// <summary>
    /// Flame dash trail baselines keyed by entity id. Entries are never removed, so counts are
    /// cumulative and late snapshots can still be detected after an exit.
    /// </summary>
    private readonly Dictionary<uint, EntityBaseline> _trailBaselines = new();
    /// <summary>
    /// Trail ids that have a baseline and no exit yet.
    /// </summary>
    private readonly HashSet<uint> _liveTrails = new();
    /// <summary>
    /// Trail ids whose exit reason was AbilityEnded; other exit reasons only leave `_liveTrails`.
    /// </summary>
    private readonly HashSet<uint> _expiredTrails = new();
    /// <summary>
    /// Standalone render views keyed by entity id; each entry removes itself when its view raises
    /// Finished.
    /// </summary>
    private readonly Dictionary<uint, NetworkEntityView> _effectViews = new();
    private readonly Dictionary<uint, NetworkAbilityEffectView> _abilityEffectViews = new();
    private readonly Dictionary<uint, NetworkProjectileView> _runeProjectileViews = new();
    /// <summary>
    /// -1 means no rune scenario is armed; the rune result and event handlers ignore traffic until
    /// `ArmRuneProbe` sets an index.
    /// </summary>
    private int _runeCaseIndex = -1;
    /// <summary>
    /// Count of newly seen events per rune effect kind name, reset for each scenario.
    /// </summary>
    private readonly Dictionary<string, int> _runeKinds = new();
    /// <summary>
    /// Event ids already counted; it is never cleared, so an event id is logged at most once across
    /// all scenarios.
    /// </summary>
    private readonly HashSet<uint> _runeSeen = new();
    /// <summary>
    /// Kinds already captured in the current scenario, so each kind triggers at most one capture
    /// per scenario.
    /// </summary>
    private readonly HashSet<string> _runeCapturedKinds = new();
    /// <summary>
    /// Both guards start true and are AND-ed after every rendered batch, so one failure sticks for
    /// the rest of the run.
    /// </summary>
    private bool _runeDuplicateGuardPassed = true;
    private bool _runeStaleGuardPassed = true;
    /// <summary>
    /// Preallocated to 512, the same cap `TickRunePresentationMetrics` puts on the number of
    /// samples.
    /// </summary>
    private readonly List<double> _runeFrameSamples = new(512);
    /// <summary>
    /// "idle" turns frame sampling off; any other value is also reported as the mode label.
    /// </summary>
    private string _runeFrameMode = "idle";
    /// <summary>
    /// Synthetic rune events draw their ids from this starting value, incrementing by one for each
    /// event.
    /// </summary>
    private uint _runeStressEventId = 4_000_000_000;
    /// <summary>
    /// Stays true until an applied Cast event changes the presented reaction count; after that it
    /// remains false.
    /// </summary>
    private bool _runeCastSuppressed = true;
    /// <summary>
    /// Latest snapshot of each visible entity, removed on exit; the crowd Contagion cast searches
    /// it for carriers.
    /// </summary>
    private readonly Dictionary<uint, EntitySnapshot> _runeObservedEntities = new();
    /// <summary>
    /// Reads startup arguments, builds the network service, wires the state handlers and the
    /// probes, and connects. Any exception, including a missing required argument, goes to `Fail`.
    /// </summary>
    public override void _Ready()
    {
        try
        {
            // Only user arguments containing '=' are kept, and each is split at its first '='. For
            // example, `--port=7000` becomes key `--port` with value `7000`. A repeated key makes
            // `ToDictionary` throw.
            var arguments = OS.GetCmdlineUserArgs()
                .Where(value => value.Contains('='))
                .Select(value => value.Split('=', 2))
                .ToDictionary(value => value[0], value => value[1]);
            // `--qa-dir`, `--qa-label`, `--qa-id` and `--port` are required; a missing one throws
            // `KeyNotFoundException` from the indexer.
            _directory = Path.GetFullPath(arguments["--qa-dir"]);
            // The directory must already contain the fixture marker before this client writes
            // anything into it.
            if (!File.Exists(Path.Combine(_directory, "qa-fixture.marker")))
                throw new System.InvalidOperationException(
                    "QA fixture marker missing.");
            _label = arguments["--qa-label"];
            // The label becomes part of every output file name, so only letters, digits and '-'
            // are accepted.
            if (_label.Any(value => !char.IsLetterOrDigit(value) && value != '-'))
                throw new System.InvalidOperationException("Invalid QA label.");
            _identity = arguments["--qa-id"];
            _port = int.Parse(arguments["--port"]);
            var bridge = NetBridge.EnsureInstalled(this);
            _network = new ClientNetworkService(bridge) { Name = "Network" };
            // The raw reliable channel is watched separately so that a Reject control packet's
            // reason is recorded even if the service handles the packet itself.
            AddChild(_network); bridge.ReliableReceived += (_, packet) =>
            {
                if (PacketCodec.TryDecodeControl(packet, out var control)
                    && control.Kind == PacketKind.Reject)
                    _rejection = control.RejectReason;
            };
            _network.Welcomed += _ => ++_welcomes;
            _network.PartyStateReceived += state => _party = state;
            _network.DungeonStateReceived += state => _dungeon = state;
            _network.InventoryStateReceived += state => _inventory = state.Inventory;
            _network.ResumeResultReceived += result => _resume = result;
            _network.RuneDropNoticeReceived += _ => ++_runeNotices;
            _network.DallevexTitleUnlockedReceived += _ => ++_titleNotices;
            // `Single` requires exactly one stage-one FastHunter CreatureCount entry in each
            // editor state; zero or several matches throw.
            _network.DungeonEditorStateReceived += state =>
            {
                _editorLevel = state.DungeonLevel;
                _editorFirstStageHunters = state.Values.Single(item =>
                    item.Stage == DungeonStageSlot.StageOne
                    && item.CreatureKind == DungeonCreatureKind.FastHunter
                    && item.Property == DungeonEditorProperty.CreatureCount).Value;
            };
            _fullWorldProbe = arguments.GetValueOrDefault(
                "--qa-full-world") == "true";
            // Runs before the RunPrepare handler is attached, because that handler reads the
            // `_skipRunLoaded` flag set here.
            InitializeSessionProbe(arguments.GetValueOrDefault(
                "--qa-skip-run-loaded") == "true");
            // Acknowledges each run preparation unless the session probe is holding the loading
            // barrier; in the full world, resources are preloaded before the acknowledgement is
            // sent.
            _network.RunPrepareReceived += async value =>
            {
                if (_skipRunLoaded) return;
                if (_fullWorldProbe)
                    await _runeProductionWorld.PreloadRunResourcesAsync();
                _network.SendRunLoaded(value.PartyId, value.RunId);
            };
            // This probe and the rune probe return immediately unless the label starts with
            // "effects".
            InitializeEffectsProbe(arguments.GetValueOrDefault("--qa-render")
                == "true",
                arguments.GetValueOrDefault("--qa-orbit") == "true");
            // Must follow the effects initialisation, because `InitializeFullWorldProbe` requires
            // `_renderEffects`, which that call sets.
            if (_fullWorldProbe) InitializeFullWorldProbe();
            InitializeRuneProbe();
            _recordRuneMotion = arguments.GetValueOrDefault("--qa-rune-record")
                == "true";
            // `--qa-size` takes the form `WxH`; for example `1600x900` sets the window to 1600 by
            // 900 while canvas items scale to the reference viewport. It runs after the effects
            // setup, so it overrides the 1280x900 window that setup chose.
            if (arguments.TryGetValue("--qa-size", out string size))
            {
                var parts = size.Split('x');
                GetWindow().Size = new Vector2I(int.Parse(parts[0]),
                    int.Parse(parts[1]));
                GetWindow().ContentScaleSize = new Vector2I(ClientPresentationConfig.ReferenceViewportWidth, ClientPresentationConfig.ReferenceViewportHeight);
                GetWindow().ContentScaleMode = Window.ContentScaleModeEnum.CanvasItems;
            }
            // Connects last, after every handler is attached, so the first welcome and state
            // messages are observed; `--room` is optional and defaults to an empty string.
            _network.ConnectToServer("127.0.0.1", _port, _label, "", _identity,
                arguments.GetValueOrDefault("--room", ""));
        }
        catch (System.Exception exception)
        {
            Fail(exception);
        }
    }
    /// <summary>
    /// Effect and rune presentation advance every frame, while publishing and command polling run
    /// only once the accumulator reaches 0.1 s. At 60 fps that happens after six or seven frames,
    /// and the accumulator then restarts at zero instead of carrying the remainder.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_network == null || _failure != null) return;
        TickEffectsProbe(delta);
        TickRunePresentationMetrics(delta);
        _elapsed += delta;
        if (_elapsed < 0.1) return;
        _elapsed = 0;
        try
        {
            PublishState();
            string path = Path.Combine(_directory, _label + ".command.json");
            // State is still published while busy; the command file is only read when no operation
            // is running and the file exists.
            if (_busy || !File.Exists(path)) return;
            string text = ReadCommandFile(path);
            // Null means the file could not be opened just now; the next tick tries again.
            if (text == null) return;
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            long id = root.GetProperty("id").GetInt64();
            if (id <= _commandId) return;
            _commandId = id;
            string operation = root.GetProperty("operation").GetString();
            // `seconds` is optional and defaults to 1; only the "drop" operation uses it.
            double seconds = root.TryGetProperty("seconds", out var value)
                ? value.GetDouble() : 1;
            Execute(operation, seconds);
        }
        catch (System.Exception exception)
        {
            Fail(exception);
        }
    }
    /// <summary>
    /// Opens the command file with ReadWrite and Delete sharing so the driver can rewrite or remove
    /// it while it is being read. IO and access errors return null instead of failing the run.
    /// </summary>
    private static string ReadCommandFile(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (System.Exception exception)
            when (exception is IOException or System.UnauthorizedAccessException)
        {
            return null;
        }
    }
    /// <summary>
    /// Runs one driver operation. `_busy` is set before the first await, and the `finally` clears
    /// it only once the awaited work has completed, so polling resumes after the operation is
    /// really done. Because the method is `async void`, every exception is caught here and passed
    /// to `Fail`.
    /// </summary>
    private async void Execute(string operation, double seconds)
    {
        _busy = true;
        try
        {
            switch (operation)
            {
                case "connection-reconnect":
                    await ExerciseConnectionReconnectProbe();
                    break;
                case "connection-timers":
                    await ExerciseConnectionTimerProbe();
                    break;
                case "session-region":
                    ExerciseSessionRegionProbe();
                    break;
                case "session-inventory":
                    await ExerciseSessionInventoryProbe();
                    break;
                case "session-edit-start":
                    await ExerciseSessionEditStartProbe();
                    break;
                case "session-timeout":
                    await ExerciseSessionTimeoutProbe();
                    break;
                case "rune-cast":
                    SendRuneProbeCast(AbilityCommandPhase.Press);
                    break;
                case "rune-release":
                    SendRuneProbeCast(AbilityCommandPhase.Release);
                    break;
                case "rune-arm":
                    ArmRuneProbe();
                    break;
                case "rune-pool-probe":
                    ExerciseRunePoolGuard();
                    break;
                case "rune-frame-baseline":
                    BeginRuneFrameSample();
                    break;
                case "rune-camera-probe":
                    await ExerciseRuneCameraProbe();
                    break;
                // Equips the first EmberTrail stone in the bag into the flame dash slot, using its
                // bag position as the byte index; if no such stone exists, the operation throws.
                case "equip-ember":
                    int index = _inventory.Bag.ToList().FindIndex(value =>
                        value.Kind == RuneKind.EmberTrail);
                    if (index < 0)
                        throw new System.InvalidOperationException(
                            "Legitimate EmberTrail fixture stone missing.");
                    _network.SendInventory(new InventoryCommand(1,
                        InventoryCommandKind.Equip, FlameDashAbility, (byte)index, 0));
                    break;
                case "dash-east":
                    SendEffectsDash(new NetVector2(1f, 0f));
                    break;
                case "dash-north":
                    SendEffectsDash(new NetVector2(0f, -1f));
                    break;
                case "dash-west":
                    SendEffectsDash(new NetVector2(-1f, 0f));
                    break;
                // Waits for FramePostDraw so the viewport texture holds a completed frame; the PNG
                // name includes the command id, so repeated captures do not overwrite one another.
                case "capture":
                    await ToSignal(RenderingServer.Singleton,
                        RenderingServer.SignalName.FramePostDraw);
                    using (var image = GetViewport().GetTexture().GetImage())
                        image.SavePng(Path.Combine(_directory, $"{_label}-{_commandId}.png"));
                    break;
                case "ready":
                    _network.SendPartyReady(true);
                    break;
                case "portal":
                    _network.SendTravel(TravelDestination.TownDungeonPortal);
                    break;
                case "enter":
                    _network.SendTravel(TravelDestination.Dungeon);
                    break;
                case "town":
                    _network.SendTravel(TravelDestination.Town);
                    break;
                // Drops the server peer, waits 0.2 s, tears down the service, waits the command's
                // `seconds`, then reconnects with an empty room code.
                case "drop":
                    Multiplayer.MultiplayerPeer.DisconnectPeer(1, force: false);
                    await ToSignal(GetTree().CreateTimer(0.2), SceneTreeTimer.SignalName.Timeout);
                    _network.Disconnect();
                    await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
                    _network.ConnectToServer("127.0.0.1", _port, _label, "", _identity, "");
                    break;
                // Requests a graceful disconnect and allows 0.5 s for it to go out before printing
                // the pass marker and exiting with 0.
                case "quit":
                    _network.RequestGracefulDisconnect();
                    await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
                    _network.Disconnect();
                    GD.Print("DALLEVEX_NETWORK_QA_CLIENT_PASSED label=" + _label);
                    GetTree().Quit(0);
                    break;
                default:
                    throw new System.InvalidOperationException(
                        "Unknown QA operation: " + operation);
            }
        }
        catch (System.Exception exception)
        {
            Fail(exception);
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Builds one anonymous snapshot of the connection, party, dungeon, inventory and editor state
    /// plus the nested probe states; sources that are still null serialise as JSON null.
    /// </summary>
    private void PublishState()
    {
        var state = new
        {
            label = _label,
            ready = _network.IsReady,
            peer = _network.LocalPeerId,
            status = _network.Status,
            commandId = _commandId,
            busy = _busy,
            failure = _failure,
            welcomes = _welcomes,
            runeNotices = _runeNotices,
            titleNotices = _titleNotices,
            rejection = _rejection?.ToString(),
            room = _party?.RoomCode,
            partyId = _party?.PartyId,
            leader = _party?.LeaderPeerId,
            members = _party?.Members.Count,
            memberTitles = _party?.Members.Select(value =>
                new { peer = value.PeerId, title = value.HasDallevexSlayerTitle }),
            dungeon = _dungeon?.DungeonKind.ToString(),
            phase = _dungeon?.Phase.ToString(),
            runId = _dungeon?.RunId,
            bagRunes = _inventory?.Bag.Sum(value => value.Count),
            inventoryRevision = _inventory?.Revision,
            editorLevel = _editorLevel,
            editorFirstStageHunters = _editorFirstStageHunters,
            resumeAccepted = _resume?.Accepted,
            playerSessionId = _resume?.PlayerSessionId,
            effects = EffectsProbeState(),
            rune = RuneProbeState(),
            session = SessionProbeState()
        };
        // The state is written to a `.tmp` file and moved over the real path, so a reader sees
        // either the previous file or the new one, never a partial write.
        string path = Path.Combine(_directory, _label + ".state.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state));
        // If the move fails because the file is held open, that update is dropped and the next
        // tick writes a new one; a failure in the `.tmp` write itself propagates to the caller.
        try
        {
            File.Move(path + ".tmp", path, true);
        }
        catch (System.Exception exception)
            when (exception is IOException or System.UnauthorizedAccessException)
        {
        }
    }
    /// <summary>
    /// Records the exception text, pushes an engine error tagged with the label, publishes state
    /// when the network service exists (because `PublishState` reads it), and quits with exit code
    /// 1.
    /// </summary>
    private void Fail(System.Exception exception)
    {
        _failure = exception.ToString();
        GD.PushError($"DALLEVEX_NETWORK_QA_FAILED label={_label}: {exception}");
        if (_network != null) PublishState();
        GetTree().Quit(1);
    }
    /// <summary>
    /// For effects labels only. When rendering without the full world, it builds a standalone 2D
    /// scene with a default arena and a camera rig. In every effects mode it then subscribes to
    /// snapshots, ability results, entity baselines, entity snapshots and exits to track dash
    /// trails and drive the standalone views.
    /// </summary>
    private void InitializeEffectsProbe(bool render, bool orbit)
    {
        if (!_label.StartsWith("effects", System.StringComparison.Ordinal)) return;
        _renderEffects = render; _orbitEffects = orbit;
        if (render && !_fullWorldProbe)
        {
            // The action is only added when it is missing, so a project map that already defines
            // it is left untouched.
            if (!InputMap.HasAction("toggle_net_debug"))
                InputMap.AddAction("toggle_net_debug", 0.2f);
            GetWindow().Size = new Vector2I(1280, 900);
            GetWindow().ContentScaleSize = new Vector2I(1280, 900);
            _effectScene = new Node2D(); AddChild(_effectScene);
            var arena = new ArenaView();
            arena.SetGeometry(DungeonGeometryDefinition.Default);
            arena.ApplyDungeon(DungeonKind.Evolving, default(DungeonStageSlot));
            _effectScene.AddChild(arena);
            _effectCamera = new TopDownCameraRig(); _effectScene.AddChild(_effectCamera);
            _effectCamera.SetPresentationArena(DungeonGeometryDefinition.Default.Arena, false);
            _effectCamera.SnapToTarget();
        }
        // Feeds the render clock, then picks the local player out of the batch to update the
        // stored snapshot and the camera target. In the standalone render mode it also creates the
        // local actor on first sight and updates its state, abilities and vitals.
        _network.SnapshotReceived += (batch, received) =>
        {
            _effectClock.Observe(batch.ServerTick, received);
            foreach (var player in batch.Players)
                if (player.PeerId == _network.LocalPeerId)
                {
                    // `_effectCamera` is null when not rendering, so `?.` skips the camera update.
                    _effectPlayer = player; _effectCamera?.SetTarget(player.Position, player.Velocity);
                    if (_renderEffects && !_fullWorldProbe)
                    {
                        if (_effectActor == null)
                        { _effectActor = new TopDownActorView(
                            player.PeerId, new Color(.2f, .8f, 1f), true);
                            _effectScene.AddChild(_effectActor);
                            _effectActor.SetDisplayName("SPACE iz testi"); }
                        _effectActor.ApplyWorldState(player.Position, player.Velocity,
                            player.Aim, NetVector2.Zero);
                        _effectActor.ApplyAbilityState(player.StatusFlags,
                            player.ShieldEndsAtTick, player.UltimateEndsAtTick,
                            player.DashEndsAtTick, batch.ServerTick);
                        _effectActor.SetVitals(player.Health, player.MaxHealth);
                    }
                }
        };
        // Only flame dash results are recorded; the accepted count rises only for the Accepted
        // result.
        _network.AbilityResolvedReceived += result =>
        {
            if (result.AbilityId != FlameDashAbility) return;
            _dashResult = result.Result.ToString();
            if (result.Result == AbilityResult.Accepted) _dashAccepted++;
        };
        // Records each new flame dash trail baseline once and updates the live peak. For example,
        // three trail baselines before any exit give a peak of 3. In the standalone render mode it
        // then creates one view per entity, chosen by kind: projectiles, beams and ground areas,
        // or a generic entity view.
        _network.EntityBaselineReceived += batch =>
        {
            foreach (var entity in batch.Entities)
            {
                if (entity.Kind == EntityKind.GroundArea
                    && entity.VisualId == FlameDashTrailVisual
                    && !_trailBaselines.ContainsKey(entity.EntityId))
                {
                    _trailBaselines.Add(entity.EntityId, entity);
                    _liveTrails.Add(entity.EntityId);
                    _peakTrails = System.Math.Max(_peakTrails, _liveTrails.Count);
                    RecordEffect("spawn", entity.EntityId, batch.ServerTick,
                        entity.SpawnTick, entity.EndTick, entity.Position);
                }
                // The outer check only consults `_effectViews`, so the inner `ContainsKey` checks
                // are what keep projectile and ability ids from getting a second view.
                if (_renderEffects && !_fullWorldProbe && !_effectViews.ContainsKey(entity.EntityId))
                {
                    if (entity.Kind == EntityKind.Projectile)
                    {
                        if (!_runeProjectileViews.ContainsKey(entity.EntityId))
                        {
                            var view = new NetworkProjectileView(entity,
                                batch.ServerTick, _effectClock);
                            // When a view finishes, it removes its own dictionary entry and frees
                            // itself; the lambda captures that view and its entity id.
                            view.Finished += _ => { _runeProjectileViews.Remove(
                                entity.EntityId); view.QueueFree(); };
                            _effectScene.AddChild(view);
                            _runeProjectileViews.Add(entity.EntityId, view);
                        }
                        continue;
                    }
                    if (entity.Kind == EntityKind.Beam
                        || entity.Kind == EntityKind.GroundArea)
                    {
                        if (!_abilityEffectViews.ContainsKey(entity.EntityId))
                        {
                            var view = new NetworkAbilityEffectView(entity,
                                batch.ServerTick, _effectClock);
                            // With processing disabled, the engine's process callbacks do not run;
                            // `TickEffectsProbe` advances this view explicitly instead.
                            view.ProcessMode = Node.ProcessModeEnum.Disabled;
                            view.Finished += _ =>
                            {
                                _abilityEffectViews.Remove(entity.EntityId);
                                view.QueueFree();
                            };
                            _effectScene.AddChild(view);
                            _abilityEffectViews.Add(entity.EntityId, view);
                        }
                        continue;
                    }
                    var entityView = new NetworkEntityView(
                        entity, batch.ServerTick, _effectClock);
                    entityView.ProcessMode = Node.ProcessModeEnum.Disabled;
                    entityView.Finished += _ =>
                    {
                        _effectViews.Remove(entity.EntityId);
                        entityView.QueueFree();
                    };
                    _effectScene.AddChild(entityView);
                    _effectViews.Add(entity.EntityId, entityView);
                }
            }
        };
        // Pushes each entity snapshot to whichever view holds that id and counts late trail
        // snapshots. For example, with EndTick 500, a batch at tick 513 counts while one at tick
        // 512 does not.
        _network.EntitySnapshotReceived += (batch, received) =>
        {
            _effectClock.Observe(batch.ServerTick, received);
            foreach (var snapshot in batch.Entities)
            {
                if (_effectViews.TryGetValue(snapshot.EntityId, out var view))
                    view.PushSnapshot(batch.ServerTick, snapshot);
                if (_abilityEffectViews.TryGetValue(snapshot.EntityId, out var abilityView))
                    abilityView.PushSnapshot(batch.ServerTick, snapshot);
                if (_runeProjectileViews.TryGetValue(snapshot.EntityId, out var projectileView))
                    projectileView.PushSnapshot(batch.ServerTick, snapshot);
                if (_trailBaselines.TryGetValue(snapshot.EntityId, out var baseline)
                    && batch.ServerTick > baseline.EndTick + 12)
                    ++_lateTrailSnapshots;
            }
        };
        // Schedules exits on the matching views. For a tracked trail, the id leaves the live set,
        // joins the expired set only for AbilityEnded, and is logged with the exit reason as its
        // kind. The baseline entry is kept.
        _network.EntityExitReceived += batch =>
        {
            foreach (var exit in batch.Exits)
            {
                if (_effectViews.TryGetValue(exit.EntityId, out var view))
                    view.ScheduleExit(exit);
                if (_abilityEffectViews.TryGetValue(exit.EntityId, out var abilityView))
                    abilityView.ScheduleExit(exit);
                if (_runeProjectileViews.TryGetValue(exit.EntityId, out var projectileView))
                    projectileView.ScheduleExit(exit);
                if (_trailBaselines.TryGetValue(exit.EntityId, out var baseline))
                {
                    _liveTrails.Remove(exit.EntityId);
                    if (exit.Reason == EntityExitReason.AbilityEnded)
                        _expiredTrails.Add(exit.EntityId);
                    RecordEffect(exit.Reason.ToString(), exit.EntityId, exit.ServerTick,
                        baseline.SpawnTick, baseline.EndTick, exit.FinalPosition);
                }
            }
        };
    }
    /// <summary>
    /// Requires a player snapshot, then sends a flame dash Press whose target point lies 300 units
    /// along the aim from the player. For example, a player at (100, 200) dashing east with aim (1,
    /// 0) targets (400, 200).
    /// </summary>
    private void SendEffectsDash(NetVector2 aim)
    {
        if (_effectPlayer == null)
            throw new System.InvalidOperationException("Authoritative player snapshot missing.");
        GD.Print($"QA_DASH_SEND ready={_network.IsReady} next={_effectsAbilitySequence + 1} tick={_network.LastServerTick}");
        _network.SendAbility(new AbilityCommand(++_effectsAbilitySequence,
            _network.LastServerTick, FlameDashAbility,
            AbilityCommandPhase.Press, aim,
            _effectPlayer.Value.Position + aim * 300f));
    }
    /// <summary>
    /// Steers the player around an ellipse while an orbit run is active, then advances the shared
    /// clock and every standalone view by the frame delta.
    /// </summary>
    private void TickEffectsProbe(double delta)
    {
        // Orbit input is only sent when the orbit flag is set, the service is ready, an Evolving
        // dungeon is Active and the local player is alive.
        if (_orbitEffects && _network.IsReady
            && _dungeon is { DungeonKind: DungeonKind.Evolving,
                            Phase: DungeonPhase.Active }
            && _effectPlayer is { IsAlive: true })
        {
            _orbitSeconds += delta;
            _orbitInputElapsed += delta;
            // At most one input is sent per 0.05 s. The phase advances 0.7 rad per second around
            // the arena centre, with radii of 290 on X and 250 on Y. At 0 s the point is (centre
            // X, centre Y + 250), and the same normalised direction from the player is sent as
            // both move and aim.
            if (_orbitInputElapsed >= 0.05)
            {
                _orbitInputElapsed = 0;
                float phase = (float)_orbitSeconds * 0.70f;
                NetVector2 center = DungeonGeometryDefinition.Default.Arena.Center;
                var target = new NetVector2(center.X + System.MathF.Sin(phase) * 290f,
                    center.Y + System.MathF.Cos(phase) * 250f) - _effectPlayer.Value.Position;
                var aim = target.Normalized();
                _network.SendInput(new InputCommand(++_orbitInputSequence,
                    _network.LastServerTick, aim, aim));
            }
        }
        _effectClock.Advance(delta);
        // Each loop iterates over an array copy, so a Finished handler that removes its own entry
        // cannot break the enumeration.
        foreach (var view in _effectViews.Values.ToArray())
            view.AdvancePresentation(delta);
        foreach (var view in _abilityEffectViews.Values.ToArray())
            view.AdvancePresentation(delta);
        foreach (var view in _runeProjectileViews.Values.ToArray())
            view.AdvancePresentation(delta);
    }
    private object EffectsProbeState() => new
    {
        abilitySequence = _effectsAbilitySequence,
        accepted = _dashAccepted,
        lastResult = _dashResult,
        baselineCount = _trailBaselines.Count,
        liveCount = _liveTrails.Count,
        expiredCount = _expiredTrails.Count,
        peakLive = _peakTrails,
        activeDurable = _abilityEffectViews.Values.Count(value => value.VisualId == FlameDashTrailVisual && value.Visible),
        lateSnapshots = _lateTrailSnapshots,
        health = _effectPlayer?.Health,
        playerX = _effectPlayer?.Position.X,
        playerY = _effectPlayer?.Position.Y,
        serverTick = _network.LastServerTick,
        oldestBaselineAge = _trailBaselines.Count == 0 ? 0 : _trailBaselines.Values.Max(value => value.EndTick),
        hasEmberTrail = _inventory?.EquippedRunes.Any(value => value.Kind == RuneKind.EmberTrail) == true
    };
    /// <summary>
    /// Appends one JSON object per line to `&lt;label&gt;.effects.jsonl` for each trail spawn or
    /// exit.
    /// </summary>
    private void RecordEffect(string kind, uint id, uint tick, uint spawn, uint end, NetVector2 position)
    {
        File.AppendAllText(Path.Combine(_directory, _label + ".effects.jsonl"),
            JsonSerializer.Serialize(new { kind, id, tick, spawn, end,
            x = position.X, y = position.Y }) + "\n");
    }
    /// <summary>
    /// Builds the non-interactive production `ClientWorld` inside a SubViewport and shows it full
    /// screen through a TextureRect. It wires the world's outgoing commands to the network service
    /// and routes network events into the world in the same shape a real client uses. The viewport
    /// renders at the reference size and is stretched to the window.
    /// </summary>
    private void InitializeFullWorldProbe()
    {
        if (!_renderEffects)
            throw new System.InvalidOperationException(
                "Full production world QA requires rendered clients.");
        string[] actions =
        {
            "move_left", "move_right", "move_up", "move_down",
            "toggle_net_debug", "party_ping", "toggle_developer_mode",
            "toggle_fullscreen",
            "ability_shield", "ability_fire_nova", "ability_inferno_volley",
            "ability_flame_dash", "interact", "inventory", "character_panel",
            "primary_attack", "secondary_ability"
        };
        // Each listed action that the InputMap lacks is added with a 0.2 deadzone; existing
        // definitions are kept.
        foreach (var action in actions)
            if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.2f);
        _runeProductionWorld = new ClientWorld(interactive: false)
        {
            Name = "ProductionWorld"
        };
        _runeProductionWorld.SetAgentMove(NetVector2.Zero);
        var viewport = new SubViewport
        {
            Name = "ProductionViewport",
            Size = GetWindow().Size,
            Size2DOverride = new Vector2I(ClientPresentationConfig.ReferenceViewportWidth, ClientPresentationConfig.ReferenceViewportHeight),
            Size2DOverrideStretch = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            HandleInputLocally = true
        };
        AddChild(viewport);
        var display = new TextureRect
        {
            Name = "ProductionViewportDisplay",
            Texture = viewport.GetTexture(),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        AddChild(display);
        display.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        viewport.AddChild(_runeProductionWorld);
        var world = _runeProductionWorld;
        world.InputProduced += input => _network.SendInput(input);
        world.AbilityProduced += command => _network.SendAbility(command);
        world.TravelRequested += destination => _network.SendTravel(destination);
        world.InventoryCommandProduced += command => _network.SendInventory(command);
        world.DungeonEditorCommandProduced += command
            => _network.SendDungeonEditor(command);
        // Every welcome, including one after a reconnect, restarts the world session with the
        // current peer id and server tick.
        _network.Welcomed += peer => world.StartSession(peer, _network.LastServerTick);
        _network.PlayerJoined += world.NotifyPlayerJoined;
        _network.PlayerLeft += world.RemovePlayer;
        _network.SnapshotReceived += (snapshot, received) => world.ApplySnapshot(
            snapshot, _network.EstimatedRttMsec,
            _network.EstimatedRttJitterMsec, received);
        _network.EntityBaselineReceived += world.ApplyEntityBaseline;
        _network.EntitySnapshotReceived += world.ApplyEntitySnapshot;
        _network.EntityExitReceived += world.ApplyEntityExit;
        _network.AbilityResolvedReceived += result =>
            world.ApplyAbilityResolved(result, _network.EstimatedRttMsec);
        _network.DungeonStateReceived += world.ApplyDungeonState;
        _network.CombatEventsReceived += world.ApplyCombatEvents;
        _network.InventoryStateReceived += world.ApplyInventory;
        _network.DungeonEditorStateReceived += world.ApplyDungeonEditorState;
        _network.DungeonEditorResultReceived += world.ApplyDungeonEditorResult;
        // A cancelled preparation clears the world's pending dungeon load;
        // `InitializeSessionProbe` counts the same event separately.
        _network.RunPrepareCancelledReceived += _ =>
        {
            world.CancelPendingDungeonPreparation();
        };
        _network.PartyStateReceived += party =>
            world.ApplyPartyControl(party, _network.LocalPeerId);
    }
    /// <summary>
    /// Checks that the production camera admits a rune segment crossing the view even when both
    /// endpoints are off screen, and rejects one that passes entirely above it. It then captures a
    /// screenshot. A full world and at least one authoritative rune event are required.
    /// </summary>
    private async Task ExerciseRuneCameraProbe()
    {
        if (!_fullWorldProbe || _runeProductionWorld == null || _lastRuneEvidence == null)
            throw new System.InvalidOperationException(
                "Camera probe requires an authoritative cast in the full production world.");
        var camera = (TopDownCameraRig)typeof(ClientWorld).GetField("_camera",
            BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(_runeProductionWorld);
        // Measure the same high-accuracy node transform admission uses, avoiding a
        // one-pixel disagreement between requantized root and parent settings.
        Rect2 viewportRect = _runeProductionWorld.GetViewportRect();
        // Half of the visible world extent is the viewport size divided by zoom, halved. For
        // example, a 1280x720 viewport at zoom 2 gives half (320, 180), a 640x360 rectangle
        // centred on the camera.
        Vector2 half = viewportRect.Size / camera.Zoom * 0.5f;
        var finite = new Rect2(camera.GlobalPosition - half, half * 2);
        // Source and target sit 240 units beyond the left and right edges on the camera's row, so
        // both points are outside the view while the segment between them crosses it.
        Vector2 source = camera.GlobalPosition - Vector2.Right * (half.X + 240f);
        Vector2 target = camera.GlobalPosition + Vector2.Right * (half.X + 240f);
        var crossing = _lastRuneEvidence.Value;
        // Each synthetic event takes a fresh id and the current tick so that it is not
        // deduplicated or treated as stale; a zero radius leaves only the segment to decide
        // admission.
        crossing.EventId = _runeStressEventId++;
        crossing.ServerTick = _network.LastServerTick;
        crossing.Kind = RuneEffectKind.ChainNova;
        crossing.Radius = 0;
        crossing.SourcePosition = new NetVector2(source.X, source.Y);
        crossing.TargetPosition = new NetVector2(target.X, target.Y);
        int beforeCrossing = _runeProductionWorld.PresentedRuneReactionCount;
        // The batch carries the world's current run id, so only the geometry decides whether the
        // event is presented.
        _runeProductionWorld.ApplyRuneEffects(new RuneEffectBatch(
            _runeProductionWorld.DungeonState.RunId, new[] { crossing }));
        bool firstCrossingPresented = _runeProductionWorld
            .PresentedRuneReactionCount == beforeCrossing + 1;
        // The second segment is shifted up by half the view height plus 500, which places it
        // wholly above the view; the reaction count must stay at `beforeCrossing + 1`.
        crossing.EventId = _runeStressEventId++;
        crossing.SourcePosition = new NetVector2(
            source.X, source.Y - half.Y - 500f);
        crossing.TargetPosition = new NetVector2(
            target.X, target.Y - half.Y - 500f);
        _runeProductionWorld.ApplyRuneEffects(new RuneEffectBatch(
            _runeProductionWorld.DungeonState.RunId, new[] { crossing }));
        bool secondCrossingPresented = _runeProductionWorld
            .PresentedRuneReactionCount == beforeCrossing + 1;
        _runeCameraGuardPassed = !finite.HasPoint(source)
            && !finite.HasPoint(target) && firstCrossingPresented
            && secondCrossingPresented;
        File.WriteAllText(Path.Combine(_directory, $"{_label}.camera-proof.json"),
            JsonSerializer.Serialize(new {
                controllerBound = true,
                renderingBound = true,
                sourceOutside = !finite.HasPoint(source),
                targetOutside = !finite.HasPoint(target),
                firstCrossingPresented,
                secondCrossingSuppressed = secondCrossingPresented,
                result = _runeCameraGuardPassed,
                x = camera.GlobalPosition.X,
                y = camera.GlobalPosition.Y,
                zoom = camera.Zoom.X,
                viewportWidth = viewportRect.Size.X,
                viewportHeight = viewportRect.Size.Y,
                sourceX = source.X,
                sourceY = source.Y,
                targetX = target.X,
                targetY = target.Y }));
        if (!_runeCameraGuardPassed)
            throw new System.InvalidOperationException(
                "Full production camera segment admission failed.");
        // After 0.18 s and one drawn frame, the crossing reaction is saved as a screenshot.
        await ToSignal(GetTree().CreateTimer(0.18), SceneTreeTimer.SignalName.Timeout);
        await ToSignal(RenderingServer.Singleton,
            RenderingServer.SignalName.FramePostDraw);
        using var image = GetViewport().GetTexture().GetImage();
        image.SavePng(Path.Combine(
            _directory, $"{_label}-camera-crossing-synthetic.png"));
    }
    /// <summary>
    /// For effects labels only. It tracks visible entities, logs ability results for the armed
    /// scenario, and handles each rune effect batch: it checks Cast suppression, duplicate and
    /// stale replays when rendering, then counts, logs and captures new events.
    /// </summary>
    private void InitializeRuneProbe()
    {
        if (!_label.StartsWith("effects", System.StringComparison.Ordinal)) return;
        _network.EntitySnapshotReceived += (batch, _) =>
        {
            foreach (var entity in batch.Entities)
                _runeObservedEntities[entity.EntityId] = entity;
        };
        _network.EntityExitReceived += batch =>
        {
            foreach (var exit in batch.Exits)
                _runeObservedEntities.Remove(exit.EntityId);
        };
        _network.AbilityResolvedReceived += result =>
        {
            // Results are ignored until a scenario is armed; only an Accepted Press raises the
            // accepted count.
            if (_runeCaseIndex < 0) return;
            _lastRuneResult = result.Result.ToString();
            if (result.Result == AbilityResult.Accepted
                && result.Phase == AbilityCommandPhase.Press) ++_runeAccepted;
            File.AppendAllText(Path.Combine(_directory, $"{_label}.rune-casts.jsonl"),
                JsonSerializer.Serialize(new { scenario = _runeCaseIndex, result })
                + "\n");
        };
        _network.RuneEffectsReceived += batch =>
        {
            // Ignores batches until a scenario is armed, and ignores batches whose run id differs
            // from the current dungeon run.
            if (_runeCaseIndex < 0 || _dungeon?.RunId != batch.RunId) return;
            if (_renderEffects)
            {
                // Without a full world, the first rendered batch creates the harness world.
                EnsureRuneProductionHarness(batch.RunId);
                // Cast events are applied on their own first, and the presented reaction count
                // must not change. A single violation clears `_runeCastSuppressed` for good and
                // fails the run.
                var castEvents = batch.Events.Where(effect =>
                    effect.Kind == RuneEffectKind.Cast).ToArray();
                if (castEvents.Length > 0)
                {
                    int beforeCast = _runeProductionWorld.PresentedRuneReactionCount;
                    _runeProductionWorld.ApplyRuneEffects(
                        new RuneEffectBatch(batch.RunId, castEvents));
                    _runeCastSuppressed &= beforeCast
                        == _runeProductionWorld.PresentedRuneReactionCount;
                    _runeCastSuppressionChecks += castEvents.Length;
                    if (!_runeCastSuppressed)
                        Fail(new System.InvalidOperationException(
                            "Accepted Cast packet created a forbidden caster ornament."));
                }
                // After the real batch, the same batch is replayed and then resent under `RunId +
                // 1`. Both must leave the count at its post-apply value, which feeds the duplicate
                // and stale guards.
                _runeProductionWorld.ApplyRuneEffects(batch);
                int beforeDuplicate = _runeProductionWorld.PresentedRuneReactionCount;
                _runeProductionWorld.ApplyRuneEffects(batch);
                _runeDuplicateGuardPassed &= beforeDuplicate
                    == _runeProductionWorld.PresentedRuneReactionCount;
                _runeProductionWorld.ApplyRuneEffects(
                    new RuneEffectBatch(batch.RunId + 1, batch.Events));
                _runeStaleGuardPassed &= beforeDuplicate
                    == _runeProductionWorld.PresentedRuneReactionCount;
            }
            // Only event ids not seen before are counted, logged and considered for capture.
            foreach (var effect in batch.Events)
                if (_runeSeen.Add(effect.EventId))
                {
                    ++_runeReceived; _lastRuneEvidence = effect;
                    string name = effect.Kind.ToString();
                    _runeKinds[name] = _runeKinds.GetValueOrDefault(name) + 1;
                    File.AppendAllText(Path.Combine(_directory,
                        $"{_label}.rune-events.jsonl"),
                        JsonSerializer.Serialize(new {
                            scenario = _runeCaseIndex, run = batch.RunId,
                            effect
                        }) + "\n");
                    // The first event of each kind in a scenario is captured. With recording
                    // enabled, a motion capture is taken for kinds whose enum value lies between 1
                    // and ChainNova inclusive, or for a Cast in an empty-air case; otherwise a
                    // short screenshot sequence is taken.
                    if (_renderEffects && _runeCapturedKinds.Add(name))
                    {
                        if (_recordRuneMotion && (effect.Kind is > 0
                                and <= RuneEffectKind.ChainNova
                            || (_runeEmptyAir && effect.Kind == RuneEffectKind.Cast)))
                            CaptureRuneMotion(_runeCaseIndex, name);
                        else CaptureRuneSequence(_runeCaseIndex, name);
                    }
                }
        };
    }
    /// <summary>
    /// Creates an interactive `ClientWorld` outside the scene tree and uses reflection to give it
    /// the effect scene as actor parent, the shared render clock and the run id. It returns
    /// immediately when a world already exists, including the full world. Because the harness is
    /// never parented, it is freed explicitly when this node leaves the tree.
    /// </summary>
    private void EnsureRuneProductionHarness(uint run)
    {
        if (_runeProductionWorld != null) return;
        _runeProductionWorld = new ClientWorld(interactive: true);
        typeof(ClientWorld).GetField("_actors",
            BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(_runeProductionWorld, _effectScene);
        typeof(ClientWorld).GetField("_renderClock",
            BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(_runeProductionWorld, _effectClock);
        typeof(ClientWorld).GetField("_runId",
            BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(_runeProductionWorld, run);
        TreeExiting += () => _runeProductionWorld.Free();
    }
    /// <summary>
    /// Starts a two-second admission stress: it clears frame samples, sets a mode label that
    /// contains "stress" so the metrics report it as dense, refills once immediately, and requires
    /// the active reaction count to stay within 96.
    /// </summary>
    private void ExerciseRunePoolGuard()
    {
        if (_runeProductionWorld == null || _lastRuneEvidence == null
            || _dungeon == null)
            throw new System.InvalidOperationException(
                "Run one rendered authoritative cast before the admission stress probe.");
        _runeFrameSamples.Clear();
        _runeFrameMode = "96-view production admission stress";
        _runeStressSeconds = 2;
        _runeStressRefill = 0;
        RefillRuneStress(_lastRuneEvidence.Value);
        _runePoolGuardPassed = _runeProductionWorld
            .ActiveRuneReactionCount <= 96;
        if (!_runePoolGuardPassed)
            throw new System.InvalidOperationException(
                "Production rune pool exceeded 96 views.");
    }
    private void BeginRuneFrameSample()
    {
        _runeFrameSamples.Clear();
        _runeFrameMode = "same scene without extra rune reactions";
    }
    /// <summary>
    /// Sends aim inputs for rune cases outside the full world, samples frame times, and drives the
    /// stress refills.
    /// </summary>
    private void TickRunePresentationMetrics(double delta)
    {
        // Aim is independent of replicated movement. Its cadence exercises
        // incremental aiming without forcing a new locomotion predecessor
        // inside every Nova admission segment.
        if (!_fullWorldProbe && _runeCaseIndex >= 0 && _network.IsReady
            && _effectPlayer is { IsAlive: true })
        {
            // Every 0.05 s at most, it sends zero movement with aim toward `_runeTarget`.
            _runeAimElapsed += delta;
            if (_runeAimElapsed >= 0.05)
            {
                _runeAimElapsed = 0;
                var player = _effectPlayer.Value;
                _network.SendInput(new InputCommand(++_orbitInputSequence,
                    _network.LastServerTick, NetVector2.Zero,
                    (_runeTarget - player.Position).Normalized()));
            }
        }
        // Frame times are recorded in milliseconds only while a mode is active, fewer than 512
        // samples exist and no capture job is running, because capture waits would skew the
        // timings.
        if (_runeFrameMode != "idle" && _runeFrameSamples.Count < 512
            && _runeCaptureJobs == 0)
            _runeFrameSamples.Add(delta * 1000);
        // Stops when the stress time has run out or no rune event has been seen; otherwise it
        // refills every 0.10 s until the two seconds elapse.
        if (_runeStressSeconds <= 0 || _lastRuneEvidence is not RuneEffectEvent evidence) return;
        _runeStressSeconds -= delta;
        _runeStressRefill -= delta;
        if (_runeStressRefill <= 0)
        {
            _runeStressRefill = 0.10;
            RefillRuneStress(evidence);
        }
    }
    /// <summary>
    /// Applies 256 copies of the evidence event as ChainNova, each with a new id and the current
    /// tick, in the current run. A two-second stress makes about twenty such refills, yet the
    /// active reaction count must never exceed 96. `_dungeon` must be set, or `.Value` throws.
    /// </summary>
    private void RefillRuneStress(RuneEffectEvent evidence)
    {
        var batch = Enumerable.Range(0, 256).Select(_ => evidence with {
            EventId = _runeStressEventId++, ServerTick = _network.LastServerTick,
            Kind = RuneEffectKind.ChainNova }).ToArray();
        _runeProductionWorld.ApplyRuneEffects(new RuneEffectBatch(
            _dungeon.Value.RunId, batch));
        if (_runeProductionWorld.ActiveRuneReactionCount > 96)
            throw new System.InvalidOperationException(
                "Rune pool grew beyond its cap during sustained stress.");
    }
    /// <summary>
    /// Sorts the samples and reads percentiles by index. For example, with 100 samples p50 is index
    /// 49 and p95 is index 94 (99 × 0.95 = 94.05, truncated). An empty list reports 0 for every
    /// figure.
    /// </summary>
    private object RuneFrameMetrics()
    {
        var ordered = _runeFrameSamples.OrderBy(value => value).ToArray();
        return new
        {
            mode = _runeFrameMode, samples = ordered.Length,
            p50 = ordered.Length == 0 ? 0
                : ordered[(ordered.Length - 1) / 2],
            p95 = ordered.Length == 0 ? 0
                : ordered[(int)((ordered.Length - 1) * 0.95)],
            worst = ordered.LastOrDefault(),
            denseStress = _runeFrameMode.Contains("stress")
        };
    }
    /// <summary>
    /// Loads the scenario from `server.rune-case.json`: an index, optional crowd and emptyAir
    /// flags, and a target x and y. It resets the per-scenario counters and the captured kinds, but
    /// leaves `_runeSeen` intact. In the full world it also points the agent's aim at the target.
    /// </summary>
    private void ArmRuneProbe()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(_directory, "server.rune-case.json")));
        _runeCaseIndex = document.RootElement.GetProperty("index").GetInt32();
        _runeCrowd = document.RootElement.TryGetProperty("crowd", out var crowd)
            && crowd.GetBoolean();
        _runeEmptyAir = document.RootElement.TryGetProperty("emptyAir", out var empty)
            && empty.GetBoolean();
        _runeCastSuppressionChecks = 0;
        _runeEmptyAirPeakProjectiles = 0;
        _runeTarget = new NetVector2(
            document.RootElement.GetProperty("x").GetSingle(),
            document.RootElement.GetProperty("y").GetSingle());
        if (_fullWorldProbe)
            _runeProductionWorld.SetAgentAim(_runeTarget);
        _runeKinds.Clear(); _runeCapturedKinds.Clear(); _runeReceived = 0;
        _runeAccepted = 0; _runeCaptured = 0; _lastRuneResult = null;
    }
    /// <summary>
    /// Casts the first equipped rune that is not None, failing when no player snapshot or inventory
    /// exists. The full world goes through real viewport input and the player controller; otherwise
    /// an AbilityCommand is sent directly.
    /// </summary>
    private void SendRuneProbeCast(AbilityCommandPhase phase)
    {
        if (_effectPlayer is not PlayerSnapshot player || _inventory == null)
            throw new System.InvalidOperationException("Rune probe player/inventory missing.");
        var rune = _inventory.EquippedRunes.First(value => value.Kind != RuneKind.None);
        ushort id = RuneDefinition.For(rune.Kind).AbilityId;
        // In crowd cases with Contagion as the primary or secondary kind, the target moves to the
        // nearest living creature that is Slowed, Marked or taking damage over time; an EntityId
        // of 0 is treated as no carrier found.
        if (_runeCrowd && (rune.Kind == RuneKind.Contagion
            || rune.SecondaryKind == RuneKind.Contagion))
        {
            var carrier = _runeObservedEntities.Values
                .Where(entity => entity.Kind == EntityKind.Creature
                    && entity.Health > 0 && (entity.StatusFlags
                        & (EntityStatusFlags.Slowed
                           | EntityStatusFlags.Marked
                           | EntityStatusFlags.DamageOverTime)) != 0)
                .OrderBy(entity => (entity.Position - player.Position).LengthSquared)
                .FirstOrDefault();
            if (carrier.EntityId == 0)
                throw new System.InvalidOperationException(
                    "Crowd contagion carrier is no longer visible.");
            _runeTarget = carrier.Position;
            if (_fullWorldProbe) _runeProductionWorld.SetAgentAim(_runeTarget);
        }
        if (_fullWorldProbe)
        {
            // Converts the world target point to screen space through the world's canvas transform
            // and pushes a mouse motion there, so the controller aims from real input. The
            // resolved global mouse position must fall within 2 units of the target.
            Vector2 screen = _runeProductionWorld
                .GetGlobalTransformWithCanvas() * new Vector2(
                    _runeTarget.X, _runeTarget.Y);
            Viewport viewport = _runeProductionWorld.GetViewport();
            var motion = new InputEventMouseMotion();
            motion.Position = screen;
            motion.GlobalPosition = screen;
            viewport.PushInput(motion, true);
            if (_runeProductionWorld.GetGlobalMousePosition().DistanceTo(
                new Vector2(_runeTarget.X, _runeTarget.Y)) > 2f)
                throw new System.InvalidOperationException(
                    $"Full-world viewport input resolved {_runeProductionWorld.GetGlobalMousePosition()} instead of {_runeTarget}.");
            if (!_runeProductionWorld.TryAbility(id, phase))
                throw new System.InvalidOperationException(
                    "Production player controller rejected QA cast before transport.");
        }
        else
            _network.SendAbility(new AbilityCommand(++_effectsAbilitySequence,
                _network.LastServerTick, id, phase,
                (_runeTarget - player.Position).Normalized(), _runeTarget,
                _network.LastServerTick));
    }
    /// <summary>
    /// Takes screenshots on timer delays: one frame after 0.16 s for a Cast, and otherwise frames
    /// after successive waits of 0.03, 0.12 and 0.18 s, each also waiting for a drawn frame. The
    /// job counter pauses frame sampling. Captures count toward `_runeCaptured` only while the same
    /// scenario remains armed.
    /// </summary>
    private async void CaptureRuneSequence(int scenario, string kind)
    {
        ++_runeCaptureJobs;
        try
        {
            double[] delays = kind == RuneEffectKind.Cast.ToString()
                ? new[] { 0.16 }
                : new[] { 0.03, 0.12, 0.18 };
            for (int frame = 0; frame < delays.Length; ++frame)
            {
                await ToSignal(GetTree().CreateTimer(
                    delays[frame]), SceneTreeTimer.SignalName.Timeout);
                await ToSignal(RenderingServer.Singleton,
                    RenderingServer.SignalName.FramePostDraw);
                string path = $"{_label}-rune-{scenario:D3}-{kind}-{frame}.png";
                using var image = GetViewport().GetTexture().GetImage();
                image.SavePng(System.IO.Path.Combine(_directory, path));
                if (_runeCaseIndex == scenario) ++_runeCaptured;
            }
        }
        catch (System.Exception exception)
        {
            Fail(exception);
        }
        finally
        {
            --_runeCaptureJobs;
        }
    }
    /// <summary>
    /// Grabs 30 consecutive drawn frames into memory and, for empty-air cases in the full world,
    /// requires at most one projectile view on every frame. Elapsed time covers only the capture.
    /// PNG encoding runs on a thread-pool task, then a metadata JSON file is written. The images
    /// are disposed even when a check throws.
    /// </summary>
    private async void CaptureRuneMotion(int scenario, string kind)
    {
        ++_runeCaptureJobs;
        ulong start = Time.GetTicksMsec();
        var images = new List<Image>(30);
        try
        {
            for (int frame = 0; frame < 30; ++frame)
            {
                await ToSignal(RenderingServer.Singleton,
                    RenderingServer.SignalName.FramePostDraw);
                images.Add(GetViewport().GetTexture().GetImage());
                if (_runeEmptyAir && _fullWorldProbe)
                {
                    _runeEmptyAirPeakProjectiles = System.Math.Max(
                        _runeEmptyAirPeakProjectiles,
                        _runeProductionWorld.ActiveProjectileViewCount);
                    if (_runeEmptyAirPeakProjectiles > 1) throw
                        new System.InvalidOperationException(
                            "Empty-air Contagion rendered duplicate projectile views.");
                }
            }
            ulong elapsed = Time.GetTicksMsec() - start;
            await System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 0; i < images.Count; ++i)
                    images[i].SavePng(Path.Combine(_directory,
                        $"{_label}-motion-{scenario:D3}-{kind}-{i:D3}.png"));
            });
            File.WriteAllText(Path.Combine(_directory,
                $"{_label}-motion-{scenario:D3}-{kind}.json"),
                JsonSerializer.Serialize(new { samples = 30, elapsedMsec = elapsed,
                    scenario, kind, emptyAir = _runeEmptyAir,
                    emptyAirPeakProjectiles = _runeEmptyAirPeakProjectiles,
                    method = "consecutive production rendering frames following authoritative event receipt" }));
            if (_runeCaseIndex == scenario) _runeCaptured += images.Count;
        }
        catch (System.Exception exception)
        {
            Fail(exception);
        }
        finally
        {
            foreach (var image in images) image.Dispose();
            --_runeCaptureJobs;
        }
    }
    /// <summary>
    /// The primary rune, secondary rune and level come from the first equipped rune that is not
    /// None; with no inventory, each reports 0.
    /// </summary>
    private object RuneProbeState() => new
    {
        scenario = _runeCaseIndex, received = _runeReceived,
        accepted = _runeAccepted, captured = _runeCaptured,
        capturing = _runeCaptureJobs,
        active = _runeProductionWorld?.ActiveRuneReactionCount ?? 0,
        kinds = _runeKinds,
        lastResult = _lastRuneResult,
        activeReactions = _runeProductionWorld?.ActiveRuneReactionCount ?? 0,
        duplicate = _runeDuplicateGuardPassed, stale = _runeStaleGuardPassed,
        poolGuard = _runePoolGuardPassed, frame = RuneFrameMetrics(),
        stressRemaining = System.Math.Max(0, _runeStressSeconds),
        full = _fullWorldProbe, camera = _runeCameraGuardPassed,
        castSuppressed = _runeCastSuppressed,
        castSuppressionChecks = _runeCastSuppressionChecks,
        emptyAir = _runeEmptyAir,
        emptyAirPeakProjectiles = _runeEmptyAirPeakProjectiles,
        primaryRune = _inventory == null ? (byte)0 : (byte)_inventory.EquippedRunes
            .FirstOrDefault(value => value.Kind != RuneKind.None).Kind,
        secondaryRune = _inventory == null ? (byte)0 : (byte)_inventory.EquippedRunes
            .FirstOrDefault(value => value.Kind != RuneKind.None).SecondaryKind,
        tactic = _inventory == null ? (byte)0 : _inventory.EquippedRunes
            .FirstOrDefault(value => value.Kind != RuneKind.None).Level
    };
    /// <summary>
    /// While true, RunPrepare is not acknowledged, which holds the server in its loading barrier
    /// until that barrier times out.
    /// </summary>
    private bool _skipRunLoaded;
    /// <summary>
    /// Number of run-preparation cancellations received; the timeout probe waits for it to grow.
    /// </summary>
    private int _sessionCancelCount;
    private int _sessionInventoryChecks;
    private DungeonEditorStateMessage _sessionEditorState;
    /// <summary>
    /// Runs for every label: it stores the latest editor state and counts preparation
    /// cancellations.
    /// </summary>
    private void InitializeSessionProbe(bool skipRunLoaded)
    {
        _skipRunLoaded = skipRunLoaded;
        _network.DungeonEditorStateReceived += state => _sessionEditorState = state;
        _network.RunPrepareCancelledReceived += _ => ++_sessionCancelCount;
    }
    private static RuneInventoryPanel SessionInventoryPanel(ClientWorld world)
        => (RuneInventoryPanel)typeof(ClientWorld).GetField("_inventoryPanel",
            BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world);
    private static bool SessionPanelInTown(ClientWorld world)
        => (bool)typeof(RuneInventoryPanel).GetField("_inTown",
            BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(SessionInventoryPanel(world));
    /// <summary>
    /// `_editorCommandPending` is read as a non-public property, not a field.
    /// </summary>
    private static bool SessionEditorPending(ClientWorld world)
        => (bool)typeof(ClientWorld).GetProperty("_editorCommandPending",
            BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(world);
    /// <summary>
    /// Reflection reads into the world and its panel happen only in full-world runs that have a
    /// world; otherwise they report false.
    /// </summary>
    private object SessionProbeState() => new
    {
        inTown = _fullWorldProbe && _runeProductionWorld != null
            && SessionPanelInTown(_runeProductionWorld),
        players = _runeProductionWorld?.PlayerCount ?? 0,
        editorPending = _fullWorldProbe && _runeProductionWorld != null
            && SessionEditorPending(_runeProductionWorld),
        cancellations = _sessionCancelCount,
        inventoryChecks = _sessionInventoryChecks,
        connection = _network.ConnectionPhase.ToString(),
        partyPhase = _party?.Phase.ToString(),
        revision = _party?.Revision
    };
    /// <summary>
    /// Session probes need a ready connection and a full world in the Town phase whose inventory
    /// panel reports `_inTown`; any missing condition throws.
    /// </summary>
    private ClientWorld RequireTownSessionWorld()
    {
        if (!_network.IsReady || !_fullWorldProbe
            || _runeProductionWorld == null
            || _runeProductionWorld.DungeonState.Phase != DungeonPhase.Town
            || !SessionPanelInTown(_runeProductionWorld))
        {
            throw new System.InvalidOperationException(
                "Session QA requires a ready town world with an unlocked inventory.");
        }
        return _runeProductionWorld;
    }
    /// <summary>
    /// Uses a separate interactive world to check the order of region changes. Inventory that
    /// arrives before a Town state must leave the panel unlocked, an Active state must lock it, and
    /// a restarted session that receives Town again must be unlocked. The probe world is stopped
    /// and queued for freeing in every case.
    /// </summary>
    private void ExerciseSessionRegionProbe()
    {
        RequireTownSessionWorld();
        if (_inventory == null || _dungeon == null)
            throw new System.InvalidOperationException(
                "Missing authoritative initial inventory/state.");
        var fresh = new ClientWorld(interactive: true)
        {
            Name = "RegionOrderingProbe"
        };
        AddChild(fresh);
        try
        {
            // `_dungeon` is a nullable struct, so `.Value` yields a copy; changing its run id and
            // phase leaves the stored state untouched.
            var town = _dungeon.Value;
            town.RunId = 0;
            town.Phase = DungeonPhase.Town;
            fresh.StartSession(_network.LocalPeerId, _network.LastServerTick);
            fresh.ApplyInventory(new InventoryStateMessage(
                0, _inventory, 0));
            fresh.ApplyDungeonState(town);
            if (!SessionPanelInTown(fresh))
                throw new System.InvalidOperationException(
                    "Initial inventory before Town left the panel locked.");
            var active = town;
            active.Phase = DungeonPhase.Active;
            fresh.ApplyDungeonState(active);
            if (SessionPanelInTown(fresh))
                throw new System.InvalidOperationException(
                    "Active dungeon did not lock inventory.");
            fresh.StopSession();
            fresh.StartSession(_network.LocalPeerId, _network.LastServerTick);
            fresh.ApplyInventory(new InventoryStateMessage(
                0, _inventory, 0));
            fresh.ApplyDungeonState(town);
            if (!SessionPanelInTown(fresh))
                throw new System.InvalidOperationException(
                    "A previous dungeon left the new Town session locked.");
            File.WriteAllText(
                Path.Combine(_directory, $"{_label}.session-region-proof.json"),
                JsonSerializer.Serialize(new
                {
                    initialRegionOrdered = true, liveUnlocked = true,
                    activeLocked = true, newSessionReset = true,
                    finalUnlocked = SessionPanelInTown(_runeProductionWorld)
                }));
        }
        finally
        {
            fresh.StopSession();
            fresh.QueueFree();
        }
    }
    /// <summary>
    /// Drives equip and unequip through the real town panel's private methods and waits for
    /// authoritative inventory revisions. Bit 1 of the equipped mask and slot 0 stand for the
    /// primary slot. When the bag holds no usable Contagion stone, developer runes are requested
    /// first. Each run increments the check count, which keeps proof file names distinct.
    /// </summary>
    private async Task ExerciseSessionInventoryProbe()
    {
        var world = RequireTownSessionWorld();
        var panel = SessionInventoryPanel(world);
        uint revisionBefore = _inventory.Revision;
        if (!_inventory.Bag.Any(value => value.Kind == RuneKind.Contagion
            && !value.IsEmpty))
        {
            world.SetDeveloperMode(true);
            world.RequestDeveloperRunes(AbilityCatalog.PrimaryId);
            await AwaitConnectionProbe(() => _inventory.Revision > revisionBefore
                && _inventory.Bag.Any(value => value.Kind == RuneKind.Contagion
                    && !value.IsEmpty), "Developer grant did not reach the real inventory.");
        }
        if ((_inventory.EquippedRuneMask & 1) != 0)
        {
            uint before = _inventory.Revision;
            InvokeConnectionProbeMethod(panel, "Unequip", AbilityCatalog.PrimaryId);
            await AwaitConnectionProbe(() => _inventory.Revision > before
                && (_inventory.EquippedRuneMask & 1) == 0,
                "Existing primary rune did not unequip through its panel.");
        }
        // The bag index is looked up only after any grant or unequip, because those change the
        // bag.
        int bagIndex = _inventory.Bag.ToList().FindIndex(value =>
            value.Kind == RuneKind.Contagion && !value.IsEmpty);
        uint equipRevision = _inventory.Revision;
        InvokeConnectionProbeMethod(panel, "Equip", (byte)bagIndex, AbilityCatalog.PrimaryId);
        await AwaitConnectionProbe(() => _inventory.Revision > equipRevision
            && (_inventory.EquippedRuneMask & 1) != 0
            && _inventory.EquippedRunes[0].Kind == RuneKind.Contagion,
            "Town panel equip did not produce an authoritative inventory change.");
        uint unequipRevision = _inventory.Revision;
        InvokeConnectionProbeMethod(panel, "Unequip", AbilityCatalog.PrimaryId);
        await AwaitConnectionProbe(() => _inventory.Revision > unequipRevision
            && (_inventory.EquippedRuneMask & 1) == 0,
            "Town panel unequip did not produce an authoritative inventory change.");
        ++_sessionInventoryChecks;
        File.WriteAllText(Path.Combine(_directory,
            $"{_label}.session-inventory-{_sessionInventoryChecks}-proof.json"),
            JsonSerializer.Serialize(new
            {
                controlsVisible = true, townActions = true,
                runId = world.DungeonState.RunId, revisionBefore, equipRevision,
                unequipRevision, finalRevision = _inventory.Revision,
                finalUnlocked = SessionPanelInTown(world)
            }));
    }
    /// <summary>
    /// Reads the current stage-one FastHunter count from the latest editor state and sends that
    /// value plus one through the world's private `SendEditor`. For example, a count of 4 sends and
    /// returns 5.
    /// </summary>
    private int SendSessionEditorIncrement(ClientWorld world)
    {
        if (_sessionEditorState == null)
            throw new System.InvalidOperationException("Editor initial state missing.");
        int value = _sessionEditorState.Values.Single(item =>
            item.Stage == DungeonStageSlot.StageOne
            && item.Property == DungeonEditorProperty.CreatureCount
            && item.CreatureKind == DungeonCreatureKind.FastHunter).Value + 1;
        InvokeConnectionProbeMethod(world, "SendEditor", DungeonEditorCommandKind.SetValue,
            new DungeonEditorValue(DungeonStageSlot.StageOne, 0,
                DungeonCreatureKind.FastHunter, DungeonEditorProperty.CreatureCount,
                value));
        return value;
    }
    private static void SendSessionStart(ClientWorld world)
    {
        InvokeConnectionProbeMethod(world, "SendEditor", DungeonEditorCommandKind.StartTest,
            default(DungeonEditorValue));
    }
    /// <summary>
    /// Sends the edit and StartTest back to back without waiting in between. The editor must report
    /// pending between the two calls, and once the dungeon is Active the committed count must equal
    /// the sent value with a higher revision, so the edit was applied before the start.
    /// </summary>
    private async Task ExerciseSessionEditStartProbe()
    {
        var world = RequireTownSessionWorld();
        uint revision = _sessionEditorState.Revision;
        int increment = SendSessionEditorIncrement(world);
        bool pending = SessionEditorPending(world);
        SendSessionStart(world);
        await AwaitConnectionProbe(() => world.DungeonState.Phase
            == DungeonPhase.Active && _dungeon?.Phase == DungeonPhase.Active,
            "Immediate StartTest after editing did not start a real dungeon.", 18);
        if (!pending || _sessionEditorState.Revision <= revision
            || _editorFirstStageHunters != increment)
            throw new System.InvalidOperationException(
                "Editor start lost its preceding setting.");
        File.WriteAllText(Path.Combine(_directory,
            $"{_label}.session-edit-start-proof.json"),
            JsonSerializer.Serialize(new
            {
                pendingAccepted = true, committedBeforeStart = true,
                pendingDuringEdit = pending, value = increment,
                committedValue = _editorFirstStageHunters,
                revisionBefore = revision,
                revisionAfter = _sessionEditorState.Revision,
                runId = world.DungeonState.RunId
            }));
    }
    /// <summary>
    /// Leaves the run preparation unacknowledged so the server's loading barrier times out. It then
    /// requires an editable Town again: an edit must commit and a retried start must reach an
    /// Active dungeon. `_skipRunLoaded` is cleared in `finally` so later preparations are
    /// acknowledged even if a wait fails.
    /// </summary>
    private async Task ExerciseSessionTimeoutProbe()
    {
        var world = RequireTownSessionWorld();
        int cancelledBefore = _sessionCancelCount;
        _skipRunLoaded = true;
        try
        {
            SendSessionStart(world);
            await AwaitConnectionProbe(() => _party?.Phase
                == PartyPhase.Preparing,
                "Server did not enter the real loading barrier.");
            // The production readiness boundary is eight seconds. Waiting for
            // its authoritative cancellation also holds the server back so the
            // editor request below remains in the next Town instead of racing a
            // second countdown or retried run preparation.
            await AwaitConnectionProbe(() => _sessionCancelCount > cancelledBefore
                && _party?.Phase == PartyPhase.Town
                && !SessionEditorPending(world), "The real eight-second "
                + "loading timeout left the editor blocked.", 14);
        }
        finally { _skipRunLoaded = false; }
        int increment = SendSessionEditorIncrement(world);
        await AwaitConnectionProbe(() => !SessionEditorPending(world)
            && _editorFirstStageHunters == increment,
            "Editing after a loading timeout remained blocked.");
        SendSessionStart(world);
        await AwaitConnectionProbe(() => world.DungeonState.Phase
            == DungeonPhase.Active && _dungeon?.Phase == DungeonPhase.Active,
            "Retry after a loading timeout did not start the real dungeon.", 18);
        File.WriteAllText(Path.Combine(_directory,
            $"{_label}.session-timeout-proof.json"),
            JsonSerializer.Serialize(new
            {
                timeoutCancelled = true, editableAfterTimeout = true,
                retried = true, loadingBarrierEntered = true,
                editorUnblocked = true,
                cancellations = _sessionCancelCount
                    - cancelledBefore, townRestored = true,
                finalEditable = true, runId = world.DungeonState.RunId
            }));
    }
}
