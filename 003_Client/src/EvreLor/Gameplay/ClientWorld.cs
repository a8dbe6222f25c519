/*
 * Holds the client's view of the game world as a Godot node: server-driven players, creatures,
 * projectiles and ability effects, pooled presentation views, the HUD and its panels, and combat
 * audio. The constructor only records the bot and interactive flags and sets the process priority.
 * _Ready then builds the child node tree and wires panel and HUD signals to the public events,
 * through which the world hands commands back to its owner. _Process runs a fixed per-frame
 * pipeline: local tick advance, view activation and prewarming, visibility, presentation, audio,
 * exits, and HUD refresh. Public properties expose counts and local-player diagnostics, and return
 * zero or empty values while no local player exists.
 */
using System.Collections.Generic;
using Godot;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.Audio;
using EvreLor.Presentation;
using EvreLor.UI;
using InventoryCommand = TorlaRia.Shared.Protocol.InventoryCommand;

namespace EvreLor.Gameplay;

public partial class ClientWorld : Node2D
{
    const int MaxRemoteCombatEffects = 64;
    const int MaxEstimatedLocalCombatEffects = 80;

    readonly bool _botMode;
    readonly bool _interactive;
    Node2D _simulationRoot;
    Node2D _actors;
    /// <summary>
    /// Keyed by peer id. The switches below only recognise LocalPlayerController and
    /// RemotePlayerController values, and any other node type yields default or null.
    /// </summary>
    readonly Dictionary<long, Node2D> _players = new();
    readonly Dictionary<long, TopDownActorView> _actorViews = new();
    readonly Dictionary<long, string> _playerDisplayNames = new();
    readonly Dictionary<uint, EntityBaseline> _baselines = new();
    readonly List<EntityBaselineBatch> _pendingRunBaselines = [];
    readonly Dictionary<uint, NetworkEntityView> _creatures = new();
    readonly Dictionary<uint, NetworkProjectileView> _projectiles = new();
    readonly Dictionary<uint, NetworkAbilityEffectView> _abilityEntities = new();
    readonly Dictionary<uint, Queue<BufferedEntitySnapshot>> _unknownSnapshots = new();
    readonly HashSet<uint> _suppressedEntityIds = [];
    readonly Dictionary<uint, ulong> _suppressionExpiryMsec = [];
    readonly Dictionary<uint, EntityExit> _pendingEntityExits = new();
    readonly Dictionary<uint, EntityBaseline> _audioExitBaselines = new(2048);
    readonly Dictionary<uint, EntityExit> _exitTombstones = new();
    readonly Dictionary<uint, ulong> _localProjectileRouteTombstones = new();
    readonly Dictionary<uint, NetworkProjectileView> _predictedAbilities = new();
    readonly Dictionary<uint, NetworkProjectileView> _predictedProjectiles = new();
    readonly Dictionary<uint, PredictedAbilityView> _predictedEffects = new();
    readonly Dictionary<uint, PredictedAbilityView> _predictedEffectEntities = new();
    readonly HashSet<PredictedAbilityView> _activePredictedEffects = new();
    readonly Queue<PendingCreatureView> _pendingCreatureViews = new();
    readonly HashSet<uint> _pendingCreatureViewIds = new();
    readonly Queue<CombatEffectView> _combatEffectPool = new();
    readonly HashSet<CombatEffectView> _activeCombatEffects = new();
    readonly Queue<DeathFragmentEffectView> _deathEffectPool = new();
    readonly HashSet<DeathFragmentEffectView> _activeDeathEffects = new();
    readonly HashSet<uint> _presentedDeathEvents = new();
    readonly HashSet<uint> _fragmentedEntityIds = new();
    readonly Dictionary<long, CombatEventMessage> _playerLethalEvents = new();
    readonly Queue<NetworkProjectileView> _projectilePool = new();
    readonly HashSet<NetworkProjectileView> _activeProjectileViews = new();
    readonly Queue<NetworkEntityView> _creaturePool = new();
    readonly HashSet<NetworkEntityView> _activeCreatureViews = new();
    readonly List<NetworkEntityView> _creatureCullOrder = new(128);
    readonly List<NetworkProjectileView> _projectileCullOrder = new(192);
    readonly List<NetworkAbilityEffectView> _abilityCullOrder = new(96);
    readonly List<NetworkEntityView> _offscreenCreatureScratch = new(128);
    readonly List<NetworkProjectileView> _offscreenProjectileScratch = new(192);
    readonly List<NetworkAbilityEffectView> _offscreenAbilityScratch = new(96);
    /// <summary>
    /// One slot per ability in the catalog. It is reused every frame: the local player fills it and
    /// the HUD reads it, so no array is allocated per frame.
    /// </summary>
    readonly AbilityHudState[] _abilityHudStates = new AbilityHudState[AbilityCatalog.AbilityCount];
    readonly List<uint> _entityIdScratch = new(128);
    readonly List<long> _peerIdScratch = new(ProtocolConstants.MaxPlayers);
    readonly HashSet<long> _snapshotPeerIds = new(ProtocolConstants.MaxPlayers);
    readonly NetworkRenderClock _renderClock = new();
    IReadOnlyList<CanvasItem> _townDecorations = System.Array.Empty<CanvasItem>();
    readonly EditorCommandFence _editorFence = new();
    readonly Queue<DungeonEditorMutation> _pendingEditorMutations = [];
    /// <summary>
    /// Derived from the fence on each read, so it never holds separate state that could drift out
    /// of step.
    /// </summary>
    bool _editorCommandPending => _editorFence.IsPending;
    DungeonStateMessage _dungeonState = new(0, default, 210, 0, 210, 0, default, DungeonAttemptKind.Progression, default, 1, default, 0, 0, 0);
    readonly InventoryAudioTracker _inventoryAudio = new();
    EquippedRune[] _localEquippedRunes = new EquippedRune[AbilityCatalog.AbilityCount];
    TopDownCameraRig _camera;
    CombatAudioDirector _combatAudio;
    /// <summary>
    /// Starts at positive infinity, so any real camera position compares as different from it.
    /// </summary>
    Vector2 _lastVisibilityCameraPosition = new(float.PositiveInfinity, float.PositiveInfinity);
    /// <summary>
    /// Remaining prewarm budgets for combat effects, projectiles and creatures. _Process asks for
    /// 8, 4 and 4 of them per frame.
    /// </summary>
    int _combatEffectPrewarmRemaining = 64;
    int _projectilePrewarmRemaining = 32;
    int _creaturePrewarmRemaining = 32;
    readonly HashSet<uint> _seenRuneEffects = [];
    readonly Queue<uint> _runeEffectHistory = [];
    readonly HashSet<RuneReactionView> _activeRuneEffects = [];
    readonly Queue<RuneReactionView> _runeEffectPool = [];
    readonly Dictionary<long, bool> _playerDallevexTitles = [];
    string _presentationGeometryHash = string.Empty;
    ArenaCollisionView _collisionMirror;
    ArenaView _dungeonArena;
    TownView _townView;
    BloodDecalLayer _bloodDecals;
    DungeonHud _hud;
    RuneInventoryPanel _inventoryPanel;
    CharacterStatsPanel _characterStatsPanel;
    DungeonEditorPanel _editorPanel;
    DungeonEditorStateMessage _editorState;
    uint _editorSequence;
    DungeonEditorCommandKind _editorPendingKind;
    (DungeonEditorCommandKind Kind, DungeonEditorValue Value)? _queuedEditorAction;
    bool _botDungeonStartPending;
    LocalPlayerController _localPlayer;
    long _localPeerId;
    uint _runId;
    uint _lastWorldSnapshotTick;
    bool _hasWorldSnapshot;
    uint _estimatedOneWayTicks;
    double _networkRttMsec;
    double _networkJitterMsec;
    int _unknownSnapshotCount;
    DungeonPhase? _presentationPhase;
    DungeonStateMessage? _pendingRunState;
    PvpPhase _pvpPhase;
    int _pvpPlayerCount;
    bool _externalInputBlocked;
    ushort _localEquippedRuneMask;
    double _visibilityRefreshRemaining;
    double _offscreenPresentationElapsed;
    int _visibleCreatureCount;
    int _eliteCount;
    bool _bossAlive;
    int _eliteAccumulator;
    bool _bossAliveAccumulator;
    Rect2 _entityVisibilityRect;
    int _creatureCullCursor;
    int _projectileCullCursor;
    int _abilityCullCursor;
    int _visibleCreatureAccumulator;
    const int StageCreatureCapacity = 200;
    const int RunCreatureCapacity = 600;
    const int DefaultCreaturePool = 260;
    TitleUnlockToast _titleUnlockToast;
    NetVector2? _agentMove;
    NetVector2? _agentAim;

    /// <param name="interactive">False for a world shown in a probe viewport: it takes no player input.</param>
    public ClientWorld(bool botMode = false, bool interactive = true)
    {
        _botMode = botMode;
        _interactive = interactive;
        // In Godot, nodes with a higher ProcessPriority run later in the frame. At 100 this world
        // processes after nodes left at the default of 0.
        ProcessPriority = 100;
    }

    /// <summary>
    /// Outgoing requests. Only the owner subscribes, and every invoke is null-conditional, so
    /// nothing is sent when no handler is attached.
    /// </summary>
    public event System.Action<InputCommand> InputProduced;
    public event System.Action<AbilityCommand> AbilityProduced;
    public event System.Action<TravelDestination> TravelRequested;
    public event System.Action PvpLobbyRequested;
    public event System.Action<InventoryCommand> InventoryCommandProduced;
    public event System.Action<DungeonEditorCommandMessage> DungeonEditorCommandProduced;
    public int PlayerCount => _players.Count;
    /// <summary>
    /// Counts only server-confirmed entities. The predicted ability, projectile and effect
    /// dictionaries are not included.
    /// </summary>
    public int EntityCount => _creatures.Count + _projectiles.Count + _abilityEntities.Count;
    public int VisibleCreatureCount => _visibleCreatureCount;
    public int EliteCount => _eliteCount;
    public bool BossAlive => _bossAlive;
    public int ActiveCombatEffectCount => _activeCombatEffects.Count;
    public int PooledCombatEffectCount => _combatEffectPool.Count;
    public int ActiveProjectileViewCount => _activeProjectileViews.Count;
    public int PooledProjectileViewCount => _projectilePool.Count;
    public int PooledCreatureViewCount => _creaturePool.Count;
    public int SnapshotDelayTicks => _renderClock.DelayTicks;
    public double SnapshotExtrapolationPercent => _renderClock.ExtrapolationPercent;
    public double RenderClockErrorTicks => _renderClock.ClockErrorTicks;
    public uint LocalLastAck => _localPlayer?.LastAck ?? 0;
    public float LocalCorrectionMagnitude => _localPlayer?.LastCorrectionMagnitude ?? 0f;
    public int LocalPendingInputCount => _localPlayer?.PendingInputCount ?? 0;
    public float LocalMoveMagnitude => _localPlayer?.LastMoveMagnitude ?? 0f;
    public NetVector2 LocalWorldPosition => _localPlayer?.WorldPosition ?? NetVector2.Zero;
    public NetVector2 LocalRawScreenInput => _localPlayer?.LastRawScreenInput ?? NetVector2.Zero;
    public NetVector2 LocalMappedMove => _localPlayer?.LastMappedMove ?? NetVector2.Zero;
    public float LocalArenaEdgeDistance => _localPlayer?.ArenaEdgeDistance ?? 0f;
    public NetVector2 LocalLastSlideCollisionNormal => _localPlayer?.LastSlideCollisionNormal ?? NetVector2.Zero;
    public uint LocalAckAgeTicks => _localPlayer?.AckAgeTicks ?? 0;
    public float LocalAckAgeSeconds => _localPlayer?.AckAgeSeconds ?? 0f;
    public ushort LocalHealth => _localPlayer?.Health ?? 0;
    public ushort LocalMana => _localPlayer?.DisplayMana ?? 0;
    public uint LocalCooldownTicks => _localPlayer?.CooldownRemainingTicks ?? 0;
    public DungeonStateMessage DungeonState => _dungeonState;
    public bool InventoryVisible => _inventoryPanel?.Visible ?? false;
    public bool CharacterStatsVisible => _characterStatsPanel?.Visible ?? false;
    public bool EditorVisible => _editorPanel?.IsOpen ?? false;
    /// <summary>
    /// Needs both the Active dungeon phase and a local player whose CombatEnabled is true. It is
    /// false while no local player exists.
    /// </summary>
    public bool CombatInputEnabled => _dungeonState.Phase == DungeonPhase.Active && (_localPlayer?.CombatEnabled ?? false);
    /// <summary>
    /// Returns default for an unknown peer. Respawn time is a ceiling division of ticks by 60: 0
    /// ticks gives 0, 60 gives 1, and 61 gives (61+59)/60 = 2. Remote players always report 0
    /// respawn, since only the local controller has a countdown here.
    /// </summary>
    public PartyMemberVitals GetPartyVitals(long peerId)
    {
        if (!_players.TryGetValue(peerId, out Node2D player))
        {
            return default;
        }
        return player switch
        {
            LocalPlayerController local => new PartyMemberVitals(
                local.Health,
                local.MaxHealth,
                local.IsAlive,
                local.StatusFlags.HasFlag(PlayerStatusFlags.Downed),
                (local.RespawnRemainingTicks + 59u) / 60u),
            RemotePlayerController remote => new PartyMemberVitals(
                remote.Health,
                remote.MaxHealth,
                remote.Alive,
                remote.StatusFlags.HasFlag(PlayerStatusFlags.Downed),
                0),
            _ => default
        };
    }
    /// <summary>
    /// Returns null for an unknown peer and for a remote player that has not received state yet.
    /// The local player uses its presentation position rather than its raw world position.
    /// </summary>
    public Vector2? GetPlayerPresentationPosition(long peerId)
    {
        if (!_players.TryGetValue(peerId, out Node2D player))
        {
            return null;
        }
        return player switch
        {
            LocalPlayerController local => ToGodot(local.PresentationWorldPosition),
            RemotePlayerController remote when remote.HasState => ToGodot(remote.WorldPosition),
            _ => null
        };
    }
    /// <summary>
    /// Stores the external flag, then applies (external OR editor open) to both gameplay and
    /// combat-action input. Either source alone is therefore enough to block.
    /// </summary>
    public void SetGameplayInputBlocked(bool blocked)
    {
        _externalInputBlocked = blocked;
        bool editorOpen = blocked || EditorVisible;
        _localPlayer?.SetGameplayInputBlocked(editorOpen);
        _localPlayer?.SetCombatActionInputBlocked(editorOpen);
    }
    public void SetSoloRun(bool solo)
    {
        _hud?.SetSoloRun(solo);
    }
    public float VitalsHudBottom => _hud?.VitalsBottom ?? 20f;
    /// <summary>
    /// Affects only combat actions. A later SetGameplayInputBlocked call overwrites it with the
    /// combined flag.
    /// </summary>
    public void SetCombatActionInputBlocked(bool blocked)
    {
        _localPlayer?.SetCombatActionInputBlocked(blocked);
    }
    /// <summary>
    /// Closed resets the player count and restores white tinting on every actor view, in any
    /// dungeon kind. Input blocking only changes inside a PvP dungeon, where every phase except
    /// Active blocks both movement and combat actions.
    /// </summary>
    public void ApplyPvpPhase(PvpPhase phase)
    {
        _pvpPhase = phase;
        if (phase == PvpPhase.Closed)
        {
            _pvpPlayerCount = 0;
            foreach (TopDownActorView actorView in _actorViews.Values)
            {
                actorView.Modulate = Colors.White;
            }
        }
        if (_dungeonState.DungeonKind != DungeonKind.Pvp)
        {
            return;
        }
        bool combatBlocked = phase != PvpPhase.Active;
        SetGameplayInputBlocked(combatBlocked);
        SetCombatActionInputBlocked(combatBlocked);
    }
    /// <summary>
    /// The &amp;&amp; chain short-circuits. While the inventory or stats panel is visible, the
    /// press never reaches the local player and false is returned.
    /// </summary>
    public bool RequestPrimaryPress()
    {
        return !InventoryVisible
               && !CharacterStatsVisible
               && (_localPlayer?.RequestPrimaryPress() ?? false);
    }
    public void SetPrimaryHeld(bool held)
    {
        // A held primary is forced to false while either panel is open, so closing a panel does
        // not resume a hold that began behind it.
        _localPlayer?.SetPrimaryHeld(held && !InventoryVisible && !CharacterStatsVisible);
    }
    /// <summary>
    /// Compares squared distances against maxDistance squared (72 gives 5184), which avoids square
    /// roots. The comparison is strict, so a player exactly at maxDistance is excluded. On a tie
    /// the first one enumerated is kept. Returns 0 when there is no local player or no downed
    /// remote player in range.
    /// </summary>
    public uint FindNearestDownedPlayerEntityId(float maxDistance = 72f)
    {
        if (_localPlayer == null)
        {
            return 0;
        }
        float closest = maxDistance * maxDistance;
        uint target = 0;
        foreach (KeyValuePair<long, Node2D> entry in _players)
        {
            if (entry.Key == _localPeerId
                || entry.Value is not RemotePlayerController remote
                || !remote.StatusFlags.HasFlag(PlayerStatusFlags.Downed))
            {
                continue;
            }
            // Both positions are world coordinates, not presentation positions, so this matches
            // the simulation rather than smoothed visuals.
            float distance = (remote.WorldPosition - _localPlayer.WorldPosition).LengthSquared;
            if (distance < closest)
            {
                closest = distance;
                target = PlayerEntityId(entry.Key);
            }
        }
        return target;
    }
    /// <summary>
    /// Godot draws siblings in tree order, later ones on top. Under PresentationRoot the order is
    /// therefore arena, then town, then blood decals, then the Y-sorted actors, with the camera
    /// added last.
    /// </summary>
    public override void _Ready()
    {
        // A non-interactive world never receives unhandled input events.
        SetProcessUnhandledInput(_interactive);
        AddChild(new NetworkRenderClockDriver(_renderClock) { Name = "RenderClock" });
        _combatAudio = new CombatAudioDirector { Name = "CombatAudio" };
        AddChild(_combatAudio);
        _simulationRoot = new Node2D { Name = "SimulationRoot" };
        AddChild(_simulationRoot);
        var presentationRoot = new Node2D { Name = "PresentationRoot" };
        AddChild(presentationRoot);
        _dungeonArena = new ArenaView { Name = "DungeonArena" };
        presentationRoot.AddChild(_dungeonArena);
        _townView = new TownView { Name = "SafeTown" };
        presentationRoot.AddChild(_townView);
        _bloodDecals = new BloodDecalLayer { Name = "BloodDecals" };
        presentationRoot.AddChild(_bloodDecals);
        _actors = new Node2D { Name = "Actors", YSortEnabled = true };
        presentationRoot.AddChild(_actors);
        // The town view is given the Y-sorted actors node, so its animated decorations can sort
        // among actors. The returned items are kept for later use.
        _townDecorations = _townView.AttachAnimatedDecorations(_actors);
        _camera = new TopDownCameraRig();
        presentationRoot.AddChild(_camera);
        _hud = new DungeonHud { Name = "DungeonHud" };
        // HUD and panel signals are translated into public events here. The HUD's return request
        // becomes a Town travel request.
        _hud.ReturnToTownRequested += () => TravelRequested?.Invoke(TravelDestination.Town);
        AddChild(_hud);
        _inventoryPanel = new RuneInventoryPanel { Name = "RuneInventory" };
        _inventoryPanel.CommandRequested += command =>
        {
            // The inventory audio tracker sees each command, with the engine tick converted from
            // msec to seconds, before the command is forwarded.
            _inventoryAudio.Command(command, Time.GetTicksMsec() / 1000.0);
            InventoryCommandProduced?.Invoke(command);
        };
        AddChild(_inventoryPanel);
        _characterStatsPanel = new CharacterStatsPanel { Name = "CharacterStats" };
        _characterStatsPanel.OpenChanged += open =>
        {
            _hud?.SetCharacterHintVisible(!open);
        };
        AddChild(_characterStatsPanel);
        _editorPanel = new DungeonEditorPanel { Name = "DungeonEditor" };
        // Closing the editor re-applies only the stored external flag, which releases the editor's
        // own block.
        _editorPanel.CloseRequested += () => SetGameplayInputBlocked(_externalInputBlocked);
        _editorPanel.TestRequested += () => SendEditor(DungeonEditorCommandKind.StartTest);
        _editorPanel.CommitRequested += () => SendEditor(DungeonEditorCommandKind.SubmitDraft);
        _editorPanel.StartRequested += () => SendEditor(DungeonEditorCommandKind.StartProgression);
        _editorPanel.ResetRequested += () => SendEditor(DungeonEditorCommandKind.ResetProgression);
        _editorPanel.RestorePreviousRequested += RestorePreviousEditorSettings;
        // Panel levels are one-based and converted to a zero-based value: level 1 is sent as 0.
        _editorPanel.CheckpointRequested += level => SendEditor(DungeonEditorCommandKind.StartCheckpointReplay, new DungeonEditorValue(default, 0, default, default, level - 1));
        _editorPanel.MutationRequested += QueueEditorMutation;
        AddChild(_editorPanel);
        // Runs last, once every view and panel above has been created, then starts in the Town
        // region.
        BuildTitlePresentation();
        SwitchRegion(DungeonPhase.Town);
    }

    /// <summary>
    /// Fixed-size audio buffers with their fill counts and a cursor, sized 128 impacts, 256
    /// launches and 2048 sources, so no memory is allocated per frame.
    /// </summary>
    int _audioImpactCount;
    int _audioLaunchCount;
    int _audioSourceCursor;
    readonly CombatEventMessage[] _audioImpacts = new CombatEventMessage[128];
    readonly EntityBaseline[] _audioLaunches = new EntityBaseline[256];
    readonly AudioSourceInfo[] _audioSources = new AudioSourceInfo[2048];

    public override void _Process(double delta)
    {
        // The local player's server tick moves forward first, so every later step in this frame
        // sees the same estimated tick.
        _localPlayer?.AdvanceServerTick(EstimatedAuthoritativeServerTick());
        // Work is capped per frame: at most 16 pending creature views are activated, alongside the
        // small prewarm batches, to spread cost over frames.
        ActivatePendingCreatureViews(16);
        PrewarmCombatEffects(8);
        PrewarmProjectiles(4);
        PrewarmCreatures(4);
        // Visibility is updated before presentation is synchronised, so presentation uses this
        // frame's visibility rect.
        UpdateEntityVisibility(delta);
        AdvanceOffscreenPresentation(delta);
        SynchronizePresentation();
        AdvanceCombatAudio();
        // The local beam sound follows the smoothed presentation position, not the raw simulation
        // one.
        if (_localPlayer != null) _combatAudio?.UpdateLocalBeam(ToGodot(_localPlayer.PresentationWorldPosition));
        // Every ability entity presents its audio resolution each frame, whether or not it is
        // visible.
        foreach (KeyValuePair<uint, NetworkAbilityEffectView> e in _abilityEntities) e.Value.PresentAudioResolution();
        UpdateRemoteCombatAudio();
        // Due exits are finalized and stale unknown snapshots expired after presentation and
        // audio, so this frame's sounds can still use them.
        FinalizeDueEntityExits();
        ExpireUnknownSnapshots();
        _hud?.UpdateRunClock(_dungeonState, EstimatedAuthoritativeServerTick());
        // Vitals, character stats and ability slots refresh only while a local player exists.
        // Otherwise the HUD keeps its last values.
        if (_localPlayer != null)
        {
            _hud?.UpdatePlayer(_localPlayer.Health, _localPlayer.MaxHealth, _localPlayer.DisplayMana, _localPlayer.MaxMana, _localPlayer.CooldownRemainingTicks, _localPlayer.RespawnRemainingTicks);
            _characterStatsPanel?.UpdateVitals(_localPlayer.Health, _localPlayer.MaxHealth, _localPlayer.DisplayMana, _localPlayer.MaxMana);
            _localPlayer.FillAbilityHudStates(_abilityHudStates);
            _hud?.UpdateAbilities(_abilityHudStates);
        }
    }

    /// <summary>
    /// Loads textures for creature visual ids 1 through 13, plus boss textures for ids 1 to 6 and
    /// the Hollow Sun Sovereign id. It then preloads each gameplay visual. Each load is followed by
    /// awaiting one ProcessFrame signal, which spreads loading across frames instead of stalling
    /// one frame.
    /// </summary>
    public async System.Threading.Tasks.Task PreloadRunResourcesAsync()
    {
        VisualCatalog.TryLoadPlayerTexture();
        VisualCatalog.TryLoadBurnTexture();
        for (ushort creatureVisualId = 1; creatureVisualId <= 13; creatureVisualId++)
        {
            VisualCatalog.TryLoadCreatureTexture(creatureVisualId);
            if (creatureVisualId <= 6 || creatureVisualId == EclipseTempleContentCatalog.HollowSunSovereignVisualId)
            {
                VisualCatalog.TryLoadBossCreatureTexture(creatureVisualId);
            }
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        foreach (ushort visualId in VisualCatalog.GameplayPreloadVisualIds)
        {
            VisualCatalog.PreloadVisual(visualId);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }
}
