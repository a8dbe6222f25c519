/*
 * Each physics frame runs one authoritative tick in a fixed order: apply pending motion, move
 * every ServerPlayer node and feed its pose to the simulation, tick the simulation, apply the
 * motion that tick produced, publish events, and every third tick publish snapshots. Host commands
 * arriving between frames go straight into the simulation, stamped with the last completed
 * ServerTick, and come back out through the drains in PublishEvents. The scratch lists, the
 * last-sent markers and the per-player inventory revisions are shared by these steps, so each
 * result reaches each player once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Server;

// One room's world, inside the room's own SubViewport/World2D: owns the room's DungeonSimulation and a
// ServerPlayer child per player, advances the authoritative tick at 60 Hz and hands every result to the
// host through the callbacks that ServerNetworkService.WireRoom connects.
public partial class ServerWorld : Node2D
{
    /// <summary>
    /// ServerTick advances once per _PhysicsProcess call, so this is the tick count per second only
    /// while the physics frame rate equals it.
    /// </summary>
    public const int TickRate = 60;
    public const int SnapshotRate = 20;
    /// <summary>
    /// Integer division: 60 / 20 = 3, so snapshots go out on ticks 3, 6, 9 and so on.
    /// </summary>
    private const uint SnapshotIntervalTicks = TickRate / SnapshotRate;

    /// <summary>
    /// The room begins in the town phase, which is why AddPlayer chooses between town and arena
    /// spawn layouts by the current phase.
    /// </summary>
    private readonly DungeonSimulation _simulation = new(initialPhase: DungeonRunPhase.Town);
    private readonly Dictionary<long, ServerPlayer> _players = new();
    /// <summary>
    /// Inventory revision last handed to the host per player; PublishEvents sends an inventory only
    /// when the simulation holds a newer one, and AddPlayer, RestoreInventory and
    /// ClearRuneInventory record it so their changes are not sent again by the tick.
    /// </summary>
    private readonly Dictionary<long, uint> _knownInventoryRevisions = new();
    /// <summary>
    /// Buffers the simulation's Drain calls fill each tick, kept as fields so each tick reuses
    /// their storage.
    /// </summary>
    private readonly List<AbilityResolution> _abilityResolutions = new();
    private readonly List<CoopActionResolution> _coopResults = new();
    private readonly List<CombatEvent> _combatEvents = new();
    private readonly List<RuneEffectEvent> _runeEffects = new();
    private readonly List<ProjectileTerminalEvent> _terminals = new();
    private readonly List<PlayerMotionUpdate> _motionUpdates = new();
    private readonly List<RuneDropAward> _runeDropAwards = new();
    /// <summary>
    /// Last values published; PublishEvents compares the current ones against them so a change goes
    /// out once, and the null start makes the first tick always send.
    /// </summary>
    private DungeonRunSnapshot? _lastDungeonState;
    private DungeonEditorStateStamp? _lastEditorStamp;
    private RunCompletionRecord? _lastCompletion;

    public event Action<WorldSnapshot>? SnapshotReady;
    /// <summary>
    /// Held as Func properties instead of events because the world needs the host's
    /// SnapshotSendResult back; assigning one replaces the previous handler.
    /// </summary>
    public Func<long, EntityBaselineBatch, SnapshotSendResult>? EntityBaselineReady { get; set; }
    public event Action<long, EntityExitBatch>? EntityExitReady;
    public Func<long, int, bool, SnapshotSendResult>? EntitySnapshotAdmissionRequested { get; set; }
    public Func<long, EntitySnapshotBatch, SnapshotSendResult>? EntitySnapshotReady { get; set; }
    public event Action<long, AbilityResolvedMessage>? AbilityResolvedReady;
    public event Action<long, DungeonStateMessage>? DungeonStateReady;
    public event Action<long, DungeonEditorStateMessage>? DungeonEditorStateReady;
    public event Action<long, DungeonEditorResultMessage>? DungeonEditorResultReady;
    public event Action<long, RuneEffectBatch>? RuneEffectsReady;
    public event Action<long, CombatEventBatch>? CombatEventsReady;
    public event Action<long, InventoryStateMessage>? InventoryStateReady;
    public event Action<long, CoopActionResultMessage>? CoopActionResultReady;
    public event Action<CombatEvent>? CombatEventObserved;
    public event Action<RunCompletionRecord>? RunCompleted;
    public event Action<long, EvolvingRuneRewardReceipt>? EvolvingRuneRewardReady;

    // Rune drops are made durable by the host before the simulation grants them.
    public Func<IReadOnlyList<RuneDropAward>, bool>? PersistRuneRewardEntitlements
    {
        // Forwards to the simulation, so the world holds no copy of the hook.
        get => _simulation.PersistRuneRewardEntitlements;
        set => _simulation.PersistRuneRewardEntitlements = value;
    }

    /// <summary>
    /// Incremented at the start of each tick, so commands submitted between ticks are stamped with
    /// the last completed tick.
    /// </summary>
    public uint ServerTick { get; private set; }
    public uint RunId => _simulation.RunId;
    public DungeonRunPhase Phase => _simulation.Phase;
    public DungeonKind DungeonKind => _simulation.DungeonKind;
    public DungeonCompletionReason CompletionReason => _simulation.CompletionReason;
    public int PlayerCount => _simulation.PlayerCount;
    public int RunPartySize => _simulation.RunPartySize;
    public int RunEliteSpawns => _simulation.RunEliteSpawns;
    public int RunEliteKills => _simulation.RunEliteKills;
    public uint RunEliteAverageKillTicks => _simulation.RunEliteAverageKillTicks;
    public int RunBossSpawns => _simulation.RunBossSpawns;
    public int RunBossKills => _simulation.RunBossKills;
    public uint RunBossAverageKillTicks => _simulation.RunBossAverageKillTicks;
    public ulong RunDamageToPlayersNormal => _simulation.RunDamageToPlayersNormal;
    public ulong RunDamageToPlayersElite => _simulation.RunDamageToPlayersElite;
    public ulong RunDamageToPlayersBoss => _simulation.RunDamageToPlayersBoss;
    public int RunTelegraphsResolved => _simulation.RunTelegraphsResolved;
    public int RunTelegraphsHit => _simulation.RunTelegraphsHit;

    public bool AddPlayer(long playerId)
    {
        // A duplicate id or a full party (ProtocolConstants.MaxPartyMembers) returns false before
        // the simulation is touched.
        if (_players.ContainsKey(playerId) || _players.Count >= ProtocolConstants.MaxPartyMembers)
            return false;
        // The spawn slot index is the number of players already present, e.g. a third player
        // joining gets slot 2.
        var spawn = Phase == DungeonRunPhase.Town
            ? TownDefinition.Default.SpawnPosition(_players.Count)
            : ArenaConfig.Default.SpawnPosition(_players.Count);
        _simulation.AddPlayer(playerId, spawn);
        // The node gets the simulation's current geometry so its movement collides with the active
        // map; ApplyPlayerMotion swaps it when travel changes the map.
        var player = new ServerPlayer(playerId, _simulation.CurrentGeometry) { Name = "Player_" + playerId };
        _players.Add(playerId, player);
        AddChild(player);
        // The node takes its position from the simulation, so node and simulation start from the
        // same pose.
        if (_simulation.TryGetPlayer(playerId, out var combat))
            player.Teleport(combat.Position);
        if (_simulation.TryGetInventory(playerId, out var inventory))
            _knownInventoryRevisions[playerId] = inventory.Revision;
        return true;
    }

    public void RemovePlayer(long playerId)
    {
        // The simulation removal comes first and is stamped with the current tick; the revision
        // record, replication state and node follow, and QueueFree defers freeing the node to the
        // end of the frame.
        _simulation.RemovePlayer(playerId, ServerTick);
        _knownInventoryRevisions.Remove(playerId);
        ForgetReplication(playerId);
        if (_players.Remove(playerId, out var player))
            player.QueueFree();
    }

    public void SetPlayerConnected(long playerId, bool connected)
    {
        // The simulation is told even when no node exists for the id; the node update and the
        // baseline request apply only to known players.
        _simulation.SetPlayerConnected(playerId, connected, ServerTick);
        if (!_players.TryGetValue(playerId, out var player))
            return;
        player.SetConnected(connected);
        // A reconnected client starts without entities.
        if (connected)
            RequestFullBaseline(playerId);
    }

    public void SubmitInput(long playerId, InputCommand command)
    {
        // Input for an unknown id is dropped without error.
        if (_players.TryGetValue(playerId, out var player))
            player.AcceptInput(command);
    }

    public void SetPlayerInputHoldTicks(long playerId, uint ticks)
    {
        if (_players.TryGetValue(playerId, out var player))
            player.SetInputHoldTicks(ticks);
    }

    public void ClearAllPlayerMovementInputs()
    {
        foreach (var player in _players.Values)
            player.ClearMovementInput();
    }

    /// <summary>
    /// Queued with the current tick; its resolution is drained and sent to the caster in
    /// PublishEvents after a later simulation Tick.
    /// </summary>
    public void SubmitAbility(long playerId, AbilityCommand command)
        => _simulation.EnqueueAbility(playerId, command, ServerTick);

    public void RejectAbility(long playerId, AbilityCommand command, AbilityResult code)
        => _simulation.RejectAbility(playerId, command.Sequence, command.AbilityId, command.Phase, code, ServerTick);

    public void SubmitCoopAction(long playerId, CoopActionMessage command)
        => _simulation.SubmitCoopAction(playerId, command, ServerTick);

    public bool TryGetPlayerCombat(long playerId, out PlayerCombatSnapshot snapshot)
        => _simulation.TryGetPlayer(playerId, out snapshot);

    public bool TryGetInventory(long playerId, out PlayerInventorySnapshot inventory)
        => _simulation.TryGetInventory(playerId, out inventory);

    // The host sends the inventory itself after a restore or a clear.
    public bool RestoreInventory(long playerId, PlayerInventorySnapshot inventory)
        => _simulation.RestoreInventory(playerId, inventory) && RememberInventory(playerId);

    public bool ClearRuneInventory(long playerId)
        => _simulation.ClearRuneInventory(playerId) && RememberInventory(playerId);

    public void SubmitInventory(long playerId, InventoryCommand command)
        => _simulation.TryChangeRuneEquipment(playerId, command);

    public void GrantDeveloperRunes(long playerId, ushort abilityId)
        => _simulation.TryGrantDeveloperRunes(playerId, abilityId);

    public DungeonEditorResultMessage SubmitDungeonEditor(long playerId, DungeonEditorCommandMessage command)
    {
        var result = _simulation.ApplyEditorCommand(playerId, command, ServerTick);
        // Result and full editor state go to the requester at once; other players receive the
        // changed state through the stamp comparison in PublishEvents.
        DungeonEditorResultReady?.Invoke(playerId, result);
        // The requester's editor fence waits for a state after its result.
        DungeonEditorStateReady?.Invoke(playerId, _simulation.GetEditorState());
        return result;
    }

    public void RejectDungeonEditor(long playerId, DungeonEditorCommandMessage command, DungeonEditorResultCode code)
    {
        // A rejection still carries the current revision and difficulty points, so the client's
        // reply has the same shape as an applied command.
        var state = _simulation.GetEditorState();
        DungeonEditorResultReady?.Invoke(playerId, new DungeonEditorResultMessage(
            command.Sequence, state.Revision, code, state.RequiredDifficultyPoints, state.SpentDifficultyPoints, default));
        DungeonEditorStateReady?.Invoke(playerId, state);
    }

    public DungeonEditorStateMessage CurrentDungeonEditorState() => _simulation.GetEditorState();

    public DungeonStateMessage CurrentDungeonState() => ToMessage(_simulation.Snapshot());

    /// <summary>
    /// The per-player overload only checks that the player belongs to this room; the travel itself
    /// is applied to the room's simulation as a whole.
    /// </summary>
    public bool TryTravel(long playerId, TravelDestination destination)
        => _players.ContainsKey(playerId) && TryTravel(destination);

    public bool TryTravel(TravelDestination destination) => _simulation.TryTravel(destination, ServerTick);

    // Leaving town for a run is done from the destination's portal.
    public bool CanTravel(long playerId, TravelDestination destination)
        => Phase == DungeonRunPhase.Town && TryPortalPosition(destination, out var portal) && IsNear(playerId, portal);

    // Town portal travel moves the player beside the chosen portal inside the town.
    public bool TryTownPortalTravel(long playerId, TravelDestination destination)
    {
        if (Phase != DungeonRunPhase.Town || !_players.TryGetValue(playerId, out var player) ||
            !TryPortalPosition(destination, out var portal))
            return false;
        // Offset by half the interaction radius along +Y so the player lands within reach of the
        // portal, e.g. a radius of 40 places it 20 units from the portal's position.
        player.Teleport(portal + new NetVector2(0f, TownDefinition.PortalInteractionRadius * 0.5f));
        return true;
    }

    public bool IsNearPvpPortal(long playerId)
        => Phase == DungeonRunPhase.Town && IsNear(playerId, TownDefinition.Default.PvpPortalPosition);

    public bool BeginPvpCountdown(Dictionary<long, PvpTeam> teams, uint startAtTick)
        => _simulation.BeginPvpCountdown(teams, startAtTick, ServerTick);

    public void StartPvpCombat() => _simulation.StartPvpCombat(ServerTick);

    public void FinishPvpCombat() => _simulation.FinishPvpCombat(ServerTick);

    public EvolvingProgressSnapshot ExportProgression(long ownerPlayerId) => _simulation.ExportProgress(ownerPlayerId);

    public bool ImportProgression(EvolvingProgressSnapshot snapshot) => _simulation.ImportProgress(snapshot);

    public override void _PhysicsProcess(double delta)
    {
        var tickStarted = BeginTick();
        // unchecked lets the uint tick wrap to 0 after uint.MaxValue instead of throwing in a
        // checked context.
        ServerTick = unchecked(ServerTick + 1);
        var step = (float)delta;
        // Travel and arena starts requested between ticks move the players before their poses are read.
        ApplyPlayerMotion();
        foreach (var (playerId, player) in _players)
        {
            // A player missing from the simulation counts as dead, and combat is then the default
            // snapshot whose status flags still feed the speed multiplier.
            var alive = _simulation.TryGetPlayer(playerId, out var combat) && combat.IsAlive;
            // Slows move the player as the client predicts them.
            player.Simulate(step, alive, ServerTick, _simulation.IsMovementAllowed(playerId),
                MovementStatusConfig.SpeedMultiplier(combat.StatusFlags));
            // The pose goes back to the simulation before Tick, so this tick's abilities and hits
            // use the position the node just moved to.
            _simulation.UpdatePlayerPose(playerId, ToNet(player.GlobalPosition), player.Aim, player.LastAimInputTick);
        }
        var simulationStarted = Stamp();
        _simulation.Tick(ServerTick, step);
        EndSimulation(simulationStarted);
        // This second pass applies motion the simulation produced during this tick, so nodes match
        // the simulation before events and snapshots are published.
        ApplyPlayerMotion();
        var eventsStarted = Stamp();
        PublishEvents();
        EndEvents(eventsStarted);
        if (ServerTick % SnapshotIntervalTicks == 0)
        {
            var snapshotStarted = Stamp();
            PublishSnapshots();
            EndSnapshots(snapshotStarted);
        }
        EndTick(tickStarted);
    }

    private void ApplyPlayerMotion()
    {
        // Travel changes the map the players walk on.
        var geometry = _simulation.CurrentGeometry;
        foreach (var player in _players.Values)
        {
            // Compared by content hash, so a node's geometry is replaced only when the map content
            // differs.
            if (player.GeometryHash != geometry.ContentHash)
                player.SetGeometry(geometry);
        }
        _simulation.DrainPlayerMotionUpdates(_motionUpdates);
        foreach (var update in _motionUpdates)
        {
            // Updates for ids without a node are skipped.
            if (!_players.TryGetValue(update.PeerId, out var player))
                continue;
            // Dash steps carry the player without cancelling its held input; anything else places it anew.
            if (update.Warp)
                player.GlobalPosition = new Vector2(update.Position.X, update.Position.Y);
            else
                player.Teleport(update.Position);
        }
    }

    private void PublishEvents()
    {
        // Every message built here carries the run id read once at the start of publishing.
        var runId = RunId;
        _simulation.DrainAbilityResolutions(_abilityResolutions);
        foreach (var resolution in _abilityResolutions)
            AbilityResolvedReady?.Invoke(resolution.PeerId, new AbilityResolvedMessage(
                runId, resolution.Sequence, resolution.AbilityId, resolution.Phase, resolution.Code,
                resolution.Mana, resolution.CooldownEndTick, resolution.CastEntityId, resolution.ServerTick,
                resolution.Origin, resolution.Direction, resolution.TargetPosition, resolution.PlayerPosition));

        _simulation.DrainCoopActionResults(_coopResults);
        foreach (var result in _coopResults)
            CoopActionResultReady?.Invoke(result.PeerId, result.Result);

        _simulation.DrainCombatEvents(_combatEvents);
        foreach (var combatEvent in _combatEvents)
        {
            // The host observer sees every combat event, before any per-player visibility
            // filtering.
            CombatEventObserved?.Invoke(combatEvent);
            if (combatEvent.TargetDied)
                _killedEntities.Add(combatEvent.TargetEntityId);
        }
        _simulation.DrainRuneEffectEvents(_runeEffects);
        _simulation.DrainProjectileTerminals(_terminals);
        // For each connected player, each event list is filtered to what that player may see and
        // split into packets within the protocol limits; players without a transport get none of
        // these but still receive the dungeon, editor and inventory state below.
        foreach (var (playerId, player) in _players)
        {
            if (!player.TransportConnected)
                continue;
            SendInChunks(_combatEvents.Where(value => IsVisibleTo(playerId, value.SourceEntityId, value.TargetEntityId))
                    .Select(value => new CombatEventMessage(value.EventId, value.ServerTick, value.SourceEntityId,
                        value.TargetEntityId, value.AbilityId, value.DamageKind, value.TargetPosition, value.Amount,
                        value.TargetDied, value.Flags)),
                ProtocolConstants.MaxCombatEventsPerPacket,
                chunk => CombatEventsReady?.Invoke(playerId, new CombatEventBatch(runId, chunk)));
            SendInChunks(_runeEffects.Where(value => IsVisibleTo(playerId, value.SourceEntityId, value.TargetEntityId)),
                PacketCodec.MaxRuneEffectsPerPacket,
                chunk => RuneEffectsReady?.Invoke(playerId, new RuneEffectBatch(runId, chunk)));
            // A projectile's end always reaches its owner, even when the projectile is outside
            // that player's interest.
            SendInChunks(_terminals.Where(value => value.OwnerPeerId == playerId || _interest.IsRelevant(playerId, value.EntityId))
                    .Select(value => new EntityExit(value.EntityId, value.ServerTick, value.Reason, value.Position,
                        value.Normal, value.HitEntityId)),
                ProtocolConstants.MaxEntityExitsPerPacket,
                chunk => EntityExitReady?.Invoke(playerId, new EntityExitBatch(runId, chunk)));
        }
        // Every terminal is recorded after sending, whether or not any player received it.
        foreach (var terminal in _terminals)
            _terminatedEntities.Add(terminal.EntityId);

        _simulation.DrainRuneDropAwards(_runeDropAwards);
        // Awards are grouped by player and attempt so each pair gets one receipt, with runes
        // ordered by SlotIndex and the run id taken from the lowest slot; e.g. awards for one
        // attempt with slots 1 and 0 become one receipt listing slot 0's rune, then slot 1's.
        foreach (var group in _runeDropAwards.GroupBy(award => (award.PeerId, award.AttemptId)))
        {
            var ordered = group.OrderBy(award => award.SlotIndex).ToArray();
            EvolvingRuneRewardReady?.Invoke(group.Key.PeerId, new EvolvingRuneRewardReceipt(
                group.Key.AttemptId, ordered[0].RunId, ordered.Select(award => award.Rune).ToArray(), 0, 0));
        }

        var dungeonState = _simulation.Snapshot();
        // Sent to every player, connected or not, only when the snapshot differs from the last one
        // sent.
        if (_lastDungeonState != dungeonState)
        {
            _lastDungeonState = dungeonState;
            var message = ToMessage(dungeonState);
            // Keys are copied with ToArray so a handler that adds or removes players does not
            // break the enumeration.
            foreach (var playerId in _players.Keys.ToArray())
                DungeonStateReady?.Invoke(playerId, message);
        }
        var editorStamp = _simulation.GetEditorStateStamp();
        if (_lastEditorStamp != editorStamp)
        {
            _lastEditorStamp = editorStamp;
            var message = _simulation.GetEditorState();
            foreach (var playerId in _players.Keys.ToArray())
                DungeonEditorStateReady?.Invoke(playerId, message);
        }
        foreach (var playerId in _players.Keys.ToArray())
        {
            // GetValueOrDefault yields 0 for a player without a record, so the simulation compares
            // against revision 0 for that player.
            if (_simulation.TryGetInventoryIfNewer(playerId, _knownInventoryRevisions.GetValueOrDefault(playerId), out var inventory))
            {
                _knownInventoryRevisions[playerId] = inventory.Revision;
                InventoryStateReady?.Invoke(playerId, new InventoryStateMessage(runId, inventory));
            }
        }
        var completion = _simulation.LastCompletion;
        // Compared by reference: a new completion object raises RunCompleted once, and a change to
        // null only resets the marker.
        if (!ReferenceEquals(completion, _lastCompletion))
        {
            _lastCompletion = completion;
            if (completion is not null)
                RunCompleted?.Invoke(completion);
        }
    }

    /// <summary>
    /// Returns true even when no inventory is found, so the &amp;&amp; in RestoreInventory and
    /// ClearRuneInventory reports only the simulation's own result.
    /// </summary>
    private bool RememberInventory(long playerId)
    {
        if (_simulation.TryGetInventory(playerId, out var inventory))
            _knownInventoryRevisions[playerId] = inventory.Revision;
        return true;
    }

    /// <summary>
    /// Each travel destination and its town-portal counterpart map to the same portal; any other
    /// destination returns false with a default position.
    /// </summary>
    private static bool TryPortalPosition(TravelDestination destination, out NetVector2 portal)
    {
        var town = TownDefinition.Default;
        (var known, portal) = destination switch
        {
            TravelDestination.Dungeon or TravelDestination.TownDungeonPortal => (true, town.PortalPosition),
            TravelDestination.TargetDungeon or TravelDestination.TownTargetPortal => (true, town.TargetPortalPosition),
            TravelDestination.Pvp or TravelDestination.TownPvpPortal => (true, town.PvpPortalPosition),
            _ => (false, default(NetVector2)),
        };
        return known;
    }

    /// <summary>
    /// The check is inclusive, so a player exactly PortalInteractionRadius away counts as near; an
    /// unknown player never does.
    /// </summary>
    private bool IsNear(long playerId, NetVector2 position)
        => _players.TryGetValue(playerId, out var player) &&
           (ToNet(player.GlobalPosition) - position).Length <= TownDefinition.PortalInteractionRadius;

    /// <summary>
    /// Phase is converted by a numeric cast from the simulation's enum to the protocol's
    /// DungeonPhase.
    /// </summary>
    private static DungeonStateMessage ToMessage(DungeonRunSnapshot state) => new(
        state.RunId, (DungeonPhase)state.Phase, state.RemainingCount, state.AliveCreatureCount, state.DormantCount,
        state.ResultEndsAtTick, state.DungeonKind, state.AttemptKind, state.Stage, state.DungeonLevel, state.CompletionReason,
        state.RunStartedAtTick, state.RunEndsAtTick, state.BossEntityId);

    /// <summary>
    /// Chunk yields arrays of at most chunkSize and nothing for an empty sequence, so no empty
    /// batch is sent; e.g. 70 events with a limit of 32 go out as 32, 32 and 6.
    /// </summary>
    private static void SendInChunks<T>(IEnumerable<T> values, int chunkSize, Action<T[]> send)
    {
        foreach (var chunk in values.Chunk(chunkSize))
            send(chunk);
    }

    private static NetVector2 ToNet(Vector2 value) => new(value.X, value.Y);
}
