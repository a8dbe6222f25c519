/*
 * Drives the client-side picture of a networked game world as a Godot node. It keeps the local
 * player binding, run and peer ids, snapshot buffers, actor and effect registries, and HUD panels
 * in step with messages from the network layer and with local input. Mode and phase changes (solo
 * run, PvP phases, a player joining or leaving) reset or rebind that shared state, and several
 * send paths are gated on a nonzero run id and peer id. Resolved abilities become pooled combat
 * effects, projectile views and HUD augmentation requests, inside a prediction tick that a finally
 * block closes whenever one was opened. SynchronizePresentation updates camera, HUD and scene
 * visibility and, when needed, runs a bounded round-robin cull of views outside a relevance
 * rectangle, while UpdateRemoteCombatAudio paces per-creature cues with dwell timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Content;
using TorlaRia.Shared.Profile;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.World;
using EvreLor.Assets;
using EvreLor.Networking;
using EvreLor.UI;
using Godot;

namespace EvreLor.Gameplay;

public partial class ClientWorld : Node2D
{
    private bool _editorCommandPending { get; set; }
    /// <summary>
    /// Entity and player counts are read straight from the actor registry. The properties below
    /// that use ?. return 0, false or a MaxValue sentinel instead while their source has not been
    /// created yet.
    /// </summary>
    public int PlayerCount => _actors.PlayerCount;
    public int EntityCount => _actors.EntityCount;
    public int VisibleCreatureCount => _visibleCreatureCount;
    public int EliteCount => _eliteCount;
    public bool BossAlive => _bossAlive;
    public int ActiveCombatEffectCount => _combatEffects?.ActiveCount ?? 0;
    public int PooledCombatEffectCount => _combatEffects?.PooledCount ?? 0;
    public int ActiveProjectileViewCount => _projectiles?.ActiveCount ?? 0;
    public int PooledProjectileViewCount => _projectiles?.PooledCount ?? 0;
    public int PooledCreatureViewCount => _creatures?.PooledCount ?? 0;
    /// <summary>
    /// Snapshot interpolation figures come from the current snapshot buffer state, so they change
    /// as snapshots arrive and read 0 before the buffer exists.
    /// </summary>
    public int SnapshotDelayTicks => _snapshots?.Snapshot.ConfiguredDelayTicks ?? 0;
    public float SnapshotExtrapolationPercent => _snapshots?.Snapshot.ExtrapolationPercent ?? 0f;
    public int RenderClockErrorTicks => _snapshots?.Snapshot.RenderClockErrorTicks ?? 0;
    public uint LocalLastAck => _localPlayer?.LastAcknowledgedTick ?? 0;
    public float LocalCorrectionMagnitude => _localPlayer?.CorrectionMagnitude ?? 0;
    public int LocalPendingInputCount => _localPlayer?.PendingInputCount ?? 0;
    public float LocalMoveMagnitude => _localPlayer?.MoveMagnitude ?? 0;
    /// <summary>
    /// Reports float.MaxValue unless the dungeon arena is shown and a local player exists, so any
    /// "closer than X" test against the edge stays false in town or before a player is bound.
    /// </summary>
    public float LocalArenaEdgeDistance => _dungeonArena?.Visible == true && _localPlayer != null ? _dungeonArena.DistanceToNearestBoundary(_localPlayer.RenderPosition) : float.MaxValue;
    /// <summary>
    /// Age of the last input the server acknowledged, in server ticks: with ServerTick 1000 and
    /// LastAcknowledgedTick 994 it is 6. uint.MaxValue marks that there is no snapshot buffer or no
    /// acknowledgement yet.
    /// </summary>
    public uint LocalAckAgeTicks => _snapshots == null || _localPlayer?.HasAcknowledgement != true ? uint.MaxValue : _snapshots.Snapshot.ServerTick - _localPlayer.LastAcknowledgedTick;
    /// <summary>
    /// Converts the tick age to seconds by multiplying by Tick.Seconds. The uint.MaxValue sentinel
    /// maps to double.MaxValue, so a missing acknowledgement never reads as a small age.
    /// </summary>
    public double LocalAckAgeSeconds => LocalAckAgeTicks == uint.MaxValue ? double.MaxValue : LocalAckAgeTicks * Tick.Seconds;
    public int LocalHealth => _localPlayer?.Health ?? 0;
    public int LocalMana => _localPlayer?.Mana ?? 0;
    public int LocalCooldownTicks => _localPlayer?.CooldownTicks ?? 0;
    public bool InventoryVisible => _inventoryPanel?.Visible == true;
    public bool CharacterStatsVisible => _characterStatsPanel?.Visible == true;
    public bool EditorVisible => _editorPanel?.Visible == true;
    /// <summary>
    /// Evaluated on every read by CanLocalPlayerUseCombatActions rather than cached.
    /// </summary>
    public bool CombatInputEnabled => CanLocalPlayerUseCombatActions();
    public float VitalsHudBottom => VitalsHud.VitalsBottom;
    public int ActiveRuneReactionCount => _runeEffects?.ActiveCount ?? 0;
    public int PresentedRuneReactionCount => _presentedRuneReactions;
    private bool _botMode;
    private SimulationRoot? _simulationRoot;
    private ActorViewRegistry _actors = null!;
    private BloodDecalRenderer? _bloodDecals;
    private CollisionMirror? _collisionMirror;
    private DungeonArena? _dungeonArena;
    private HeritageTownView? _townView;
    private GameCamera? _camera;
    private Node? _combatAudio;
    private GameHud? _hud;
    private InventoryPanel _inventoryPanel = null!;
    private CharacterStatsPanel _characterStatsPanel = null!;
    private DungeonCreatorPanel? _editorPanel;
    private GameHudSnapshot _hudSnapshot;
    private ulong _editorSequence;
    /// <summary>
    /// EditorTransportKind doubles as the "no pending editor mutation" marker.
    /// DrainPendingEditorMutations does nothing while the field holds it and writes it back after
    /// sending.
    /// </summary>
    private ulong _editorPendingKind = EditorTransportKind;
    private bool _botDungeonStartPending;
    private PlayerActorView? _localPlayer;
    private long _localPeerId;
    private ushort _runId;
    /// <summary>
    /// Base for both tick estimates, which return 0 until _hasWorldSnapshot is set, either by a
    /// world snapshot or by entering a solo run.
    /// </summary>
    private uint _lastWorldSnapshotTick;
    private bool _hasWorldSnapshot;
    /// <summary>
    /// Subtracted from the projected tick in both estimators, and added to the fallback lead cap of
    /// 10 ticks.
    /// </summary>
    private float _estimatedOneWayTicks;
    private int _networkRttMsec;
    private int _networkJitterMsec;
    private int _unknownSnapshotCount;
    private PvpPhaseKind _pvpPhase = PvpPhaseKind.AwaitingStart;
    private int _pvpPlayerCount;
    private bool _externalInputBlocked;
    private SpellInputController? _spellInput;
    private uint _localEquippedRuneMask;
    /// <summary>
    /// World-unit offset to the right of the local player, used as the HUD augmentation anchor for
    /// the local player's aimed casts.
    /// </summary>
    private const float AimAugmentationMouthClearance = 5f;
    /// <summary>
    /// Reused buffer for entity ids to drop, so registry removals happen only after the loop over
    /// the registry's actors has finished.
    /// </summary>
    private readonly List<ulong> _removedEntityScratch = new();
    /// <summary>
    /// Set to 4 after each visibility pass and cleared on reset. While it is nonzero,
    /// SynchronizePresentation runs the visibility pass even when the camera has barely moved.
    /// </summary>
    private int _visibilityRefreshRemaining;
    /// <summary>
    /// Time waiting to be applied to offscreen views. UpdateEntityVisibility spends part of it and
    /// then sets it back to zero.
    /// </summary>
    private double _offscreenPresentationElapsed;
    private Vector2 _lastVisibilityCameraPosition;
    private AbilityEffectRegistry _combatEffects = null!;
    private AbilityEffectRenderer _abilityEffectRenderer = null!;
    private ProjectileViewRegistry _projectiles = null!;
    private static bool _danaSpawnCueSeen;
    private int _visibleCreatureCount;
    private int _eliteCount;
    private bool _bossAlive;
    /// <summary>
    /// Seconds accumulators, capped at 1 by UpdateRemoteCombatAudio and zeroed on solo-run changes
    /// and audio resets. The boss one gates its audio state against a 0.25 s threshold.
    /// </summary>
    private double _eliteAccumulator;
    private double _bossAliveAccumulator;
    private int _combatEffectPrewarmRemaining;
    private int _projectilePrewarmRemaining;
    private int _creaturePrewarmRemaining;
    private Rect2 _entityVisibilityRect;
    /// <summary>
    /// Round-robin start positions for the bounded cull passes, so each call resumes where the last
    /// one stopped instead of always rescanning the front of a pool.
    /// </summary>
    private int _creatureCullCursor;
    private int _projectileCullCursor;
    private int _abilityCullCursor;
    private double _visibleCreatureAccumulator;
    private DeathEffectRenderer _deathEffects = null!;
    private ActorMotionPresenter _playerMotion = null!;
    private ActorMotionPresenter _creatureMotion = null!;
    private ActorMotionPresenter _projectileMotion = null!;
    private ActorMotionPresenter _abilityMotion = null!;
    private TitleUnlockToast? _titleUnlockToast;
    /// <summary>
    /// Holds ulong.MaxValue minus the last applied geometry revision. A scene change sets it to 0
    /// so the next comparison starts fresh.
    /// </summary>
    private ulong _presentationGeometryHash;
    private int _audioImpactCount;
    private int _audioLaunchCount;
    /// <summary>
    /// Index of the most recently written slot in the _audioSources ring.
    /// </summary>
    private int _audioSourceCursor;

    /// <summary>
    /// Projects the server tick from the last world snapshot. Render time is converted to
    /// simulation ticks and divided by RenderInterpolationHz, capped by the buffer's maximum lead,
    /// and then reduced by the estimated one-way delay. For example, with the scaled elapsed time
    /// at 2 ticks, a cap of 13, a last tick of 500 and a one-way delay of 3 ticks, the result is
    /// 500 + 2 − 3 = 499.
    /// </summary>
    private float EstimatedAuthoritativeServerTick()
    {
        if (!_hasWorldSnapshot) return 0f;

        var elapsedTicks = (_clock.SimulationTicksPerSecond * _clock.RenderStateElapsedSeconds)
            / NetworkRuntime.GameClock.RenderInterpolationHz;
        // Without a snapshot buffer the cap falls back to 10 ticks plus the one-way estimate, so a
        // stalled stream cannot push the projection arbitrarily far ahead.
        var maximumProjectedTicks = _snapshots?.Snapshot.RenderClockMaximumLeadTicks
            ?? (10f + _estimatedOneWayTicks);
        var projectedTicks = Math.Min(elapsedTicks, maximumProjectedTicks);
        return _lastWorldSnapshotTick + projectedTicks - _estimatedOneWayTicks;
    }

    /// <summary>
    /// Same projection as EstimatedAuthoritativeServerTick but without dividing by
    /// RenderInterpolationHz. At 30 ticks per second and 0.1 s elapsed that is 3 ticks, so a last
    /// tick of 500 with a one-way delay of 2 gives 501, unless the cap is lower.
    /// </summary>
    private float EstimatedAuthoritativeTimelineTick()
    {
        if (!_hasWorldSnapshot) return 0f;

        var elapsedTicks = _clock.SimulationTicksPerSecond * _clock.RenderStateElapsedSeconds;
        var maximumProjectedTicks = _snapshots?.Snapshot.RenderClockMaximumLeadTicks
            ?? (10f + _estimatedOneWayTicks);
        return _lastWorldSnapshotTick + Math.Min(elapsedTicks, maximumProjectedTicks) - _estimatedOneWayTicks;
    }

    /// <summary>
    /// Stores the block flag, then pushes it to spell input and to the local player, either of
    /// which may be absent.
    /// </summary>
    public void SetGameplayInputBlocked(bool active)
    {
        _externalInputBlocked = active;
        if (_spellInput != null) _spellInput.ExternallyBlocked = active;
        _localPlayer?.SetInputBlocked(active);
        // The combat HUD turns on only when input is unblocked and spell input knows at least one
        // ability. With no spell input the lifted comparison is false, so the HUD stays off.
        _hud?.SetCombatActive(!active && _spellInput?.KnownAbilityCount > 0);
    }

    /// <summary>
    /// Switches solo mode. Only when the level accepts the change (a null level counts as refusal)
    /// does it throw away all run presentation: actors, effects, pooled views, counters, snapshot
    /// buffers and local bindings. The player count becomes 1 for a solo run and 0 otherwise.
    /// </summary>
    public void SetSoloRun(bool active)
    {
        if (_level?.SetSoloRun(active) != true) return;

        _pvpPhase = PvpPhaseKind.AwaitingStart;
        _pvpPlayerCount = active ? 1 : 0;
        _actors.Clear();
        _combat.ClearProvisionalEffects();
        ClearAbilityEffects();
        // Cursors are reset before the pools are emptied, so no cull cursor keeps an index from
        // the old pool sizes.
        ResetEntityPresentationTracking();
        _creatures.ReleaseAll();
        _projectiles.ReleaseAll();
        _deathEffects.Clear();
        _visibleCreatureCount = 0;
        _eliteCount = 0;
        _bossAlive = false;
        _eliteAccumulator = 0;
        _bossAliveAccumulator = 0;
        // The arena boundary is re-enabled both on entering and on leaving solo mode.
        _dungeonArena!.SetBoundaryActive(true);
        _localPlayer = null;
        _localPeerId = 0;
        _runId = 0;
        _networkSimulation.Reset();
        _snapshots.Reset();
        _rawSnapshots.Reset();
        // Set directly from the mode. Entering solo lets the tick estimators run without a world
        // snapshot; leaving solo makes them return 0 until one arrives.
        _hasWorldSnapshot = active;
        _runeEffects?.ClearAll();
        ClearBossIntro();
    }

    /// <summary>
    /// Acts on spell input only when the flag actually changes, and cancels any targeted input
    /// being aimed when blocking starts. The local player is told on every call.
    /// </summary>
    public void SetCombatActionInputBlocked(bool active)
    {
        if (_spellInput != null && _spellInput.ActionInputBlocked != active)
        {
            _spellInput.ActionInputBlocked = active;
            if (active) _spellInput.CancelTargetedInput();
        }
        _localPlayer?.SetActionInputBlocked(active);
    }

    /// <summary>
    /// Applies a server PvP phase. AwaitingStart wipes server-owned visuals and every network
    /// timing buffer. The first Starting message configures the simulation and snapshot buffer for
    /// the server tick rate. Active and Finished lock the node id range and size the arena. The
    /// level and the HUD status text are updated on every call.
    /// </summary>
    public void ApplyPvpPhase(PvpPhaseKind phase, int serverTickRate, int arenaSize, int playerCount)
    {
        if (phase == PvpPhaseKind.AwaitingStart)
        {
            RemoveServerOwnedPvpVisuals();
            _localPlayer = null;
            _localPeerId = 0;
            _runId = 0;
            _networkSimulation.Reset();
            _snapshots.Reset();
            _rawSnapshots.Reset();
            _hasWorldSnapshot = false;
            _lastWorldSnapshotTick = 0;
            _unknownSnapshotCount = 0;
        }

        // Computed before _pvpPhase is overwritten, so a repeated Starting message does not
        // configure the simulation and snapshot buffer a second time.
        var starting = phase == PvpPhaseKind.Starting && _pvpPhase != PvpPhaseKind.Starting;
        _pvpPhase = phase;
        _pvpPlayerCount = playerCount;
        if (starting)
        {
            _networkSimulation.Configure(serverTickRate);
            _snapshots.Configure(serverTickRate, NetworkRuntime.GameClock.MaximumBufferedSnapshots);
        }

        if (phase is PvpPhaseKind.Active or PvpPhaseKind.Finished)
        {
            // Locks the simulation root to the server-owned node id range once the duel is active
            // or finished.
            _simulationRoot!.LockNodeIdRange(NetworkEntityIdAllocator.ServerOwnedNodeIdRange);
            // Arena.MapSizePixels converts the arena size to pixels, and the result is truncated
            // to ushort.
            _dungeonArena!.ConfigureForPvp((ushort)Arena.MapSizePixels(arenaSize));
        }

        // The second argument is true only for Active and Finished, matching the arena setup
        // above.
        _level!.ConfigurePvp((ushort)arenaSize, phase is PvpPhaseKind.Active or PvpPhaseKind.Finished);
        _hud?.SetPvpStatus(phase switch
        {
            PvpPhaseKind.AwaitingStart => $"Arena Pending · {playerCount}/2",
            PvpPhaseKind.Starting => "Duel Starting",
            PvpPhaseKind.Active => $"Duel Live · {playerCount}/2",
            PvpPhaseKind.Finished => "Duel Finished",
            _ => phase.ToString(),
        });
    }

    /// <summary>
    /// Removes monsters, healing wells, portals and harvest nodes, but leaves players and any other
    /// actor kinds. Objectives are released from the arena before their view is queued, and each
    /// harvest node reports its action change with its last snapshot. Ids are collected first and
    /// removed from the registry after the loop.
    /// </summary>
    private void RemoveServerOwnedPvpVisuals()
    {
        _removedEntityScratch.Clear();
        foreach (var actor in _actors.Actors)
        {
            switch (actor)
            {
                case MonsterActorView monster:
                    monster.Queue();
                    _removedEntityScratch.Add(monster.EntityId);
                    break;
                case HealingWellActorView healingWell:
                    _dungeonArena!.ReleaseObjective(healingWell);
                    healingWell.Queue();
                    _removedEntityScratch.Add(healingWell.EntityId);
                    break;
                case DungeonPortalActorView portal:
                    _dungeonArena!.ReleaseObjective(portal);
                    portal.Queue();
                    _removedEntityScratch.Add(portal.EntityId);
                    break;
                case HarvestNodeActorView harvestNode:
                    harvestNode.Queue();
                    OnHarvestNodeActionChanged(harvestNode.Snapshot);
                    _removedEntityScratch.Add(harvestNode.EntityId);
                    break;
            }
        }

        foreach (var entityId in _removedEntityScratch)
            _actors.Remove(entityId);
    }

    /// <summary>
    /// Only a player view is returned. Healing wells and portals are also registered as arena
    /// objectives, harvest nodes are only added to the registry, and any other type creates
    /// nothing. Every non-player path returns null.
    /// </summary>
    public PlayerActorView? AddActorView(EntityType type, ulong entityId, string displayName)
    {
        switch (type)
        {
            case EntityType.Player:
                var actor = new PlayerActorView(entityId, displayName);
                // Boss movement locks are cleared on the new player's snapshot before it enters
                // the registry.
                actor.Snapshot.ClearBossMovementLocks();
                _actors.AddPlayer(actor);
                return actor;
            case EntityType.HealingWell:
                var healingWell = new HealingWellActorView(entityId, displayName);
                _actors.Add(healingWell);
                _dungeonArena!.RegisterObjective(healingWell);
                return null;
            case EntityType.DungeonPortal:
                var dungeonPortal = new DungeonPortalActorView(entityId, displayName);
                _actors.Add(dungeonPortal);
                _dungeonArena!.RegisterObjective(dungeonPortal);
                return null;
            case EntityType.HarvestNode:
                var resourceNode = new HarvestNodeActorView(entityId, displayName);
                _actors.Add(resourceNode);
                return null;
        }

        return null;
    }

    /// <summary>
    /// Finds the first player with the given id, chooses its start position, applies a snapshot
    /// built from that position with fixed remaining fields, and finishes its catch-up; a missing
    /// id does nothing. In town, the peer that matches this client becomes the local player. It
    /// then gets run context, panels, origin provider and movement predictor bound, and solo mode
    /// is switched on.
    /// </summary>
    public void NotifyPlayerJoined(long peerId, ushort runId, uint playerId)
    {
        foreach (var player in _actors.Players)
        {
            if (player.PlayerId != playerId) continue;
            var position = new Vector2(player.X, player.Y);
            if (_townView != null)
            {
                if (peerId == _client.PeerId)
                {
                    _localPlayer = player;
                    _localPeerId = peerId;
                    _runId = runId;
                    var roomBounds = _townView.RoomBounds(_world);
                    // A position outside the town room is snapped to the room centre.
                    if (!roomBounds.HasPoint(position))
                        position = roomBounds.GetCenter();
                    _simulationRoot!.SetActorRunContext(runId);
                    _inventoryPanel.SetController(_localPlayer);
                    _characterStatsPanel.SetController(_localPlayer);
                    // In town, the spell input's origin provider always returns Vector2.Zero.
                    _spellInput?.SetOriginProvider(static () => Vector2.Zero);
                    _combat.BindMovementPredictor(new LocalMovementPredictor(_world, _localPlayer, 0));
                    _pvpPhase = PvpPhaseKind.Active;
                    _pvpPlayerCount = 1;
                    _level?.SetSoloRun(true);
                }
            }
            else
            {
                // Outside town the position is remapped around the map-centre focus. Its offset
                // from the centre is rotated by the angle of (−q, −q), where q is a quarter of the
                // map width in pixels. The result is then scaled by that vector's length divided
                // by the length of the raw position.
                var offset = new Vector2(-Arena.MapSize * Arena.TilePixels * 0.25f,
                    -Arena.MapSize * Arena.TilePixels * 0.25f);
                var focus = new Vector2(Arena.MapSize * Arena.TilePixels * 0.5f,
                    Arena.MapSize * Arena.TilePixels * 0.5f);
                // With a 1000-pixel map, (600, 500) has offset (100, 0) from the centre. It is
                // rotated by −135° to about (−70.7, −70.7) and scaled by 353.6 / 781 ≈ 0.453,
                // ending near (468, 468).
                position = focus + (position - focus).Rotated(offset.Angle()) * (offset.Length() / position.Length());
            }
            player.ApplySnapshot(new EntitySnapshot(
                player.EntityId, EntityType.Player, runId, playerId, 0,
                position.X, position.Y, 0, 0, 0, 100, 100, 0, true),
                NetworkRuntime.GameClock.KnownSnapshotReserve);
            player.FinishCatchUp();
            return;
        }
    }

    /// <summary>
    /// Removes every player view with the id. When that is the local player, the local bindings are
    /// cleared and the player count drops to 1.
    /// </summary>
    public void RemovePlayer(uint playerId)
    {
        foreach (var player in _actors.Players)
        {
            if (player.PlayerId != playerId) continue;
            if (player == _localPlayer)
            {
                _localPlayer = null;
                _localPeerId = 0;
                _pvpPlayerCount = 1;
            }
            player.Queue();
            _actors.Remove(player.EntityId);
        }
    }

    /// <summary>
    /// The primary ability is never handled here, so callers always get false.
    /// </summary>
    public bool TryPrimaryAbility() => false;

    /// <summary>
    /// Rune reaction keys take priority. Otherwise slot 0 maps to binding bit 12 and slot n to bit
    /// n−1, so slot 3 gives mask 4 and slot 0 gives 4096. The input is consumed without casting
    /// when either rule below holds; any other input goes to the rune spell handler.
    /// </summary>
    public bool TryAbility(byte slot)
    {
        if (_runeEffects?.TryHandleKey((uint)slot) == true) return true;

        var localBindingIndex = slot == 0 ? 12u : (uint)slot - 1;
        var localBindingMask = 1u << (int)localBindingIndex;
        // True when rune spells are loaded, their current mask holds every rune in the mask built
        // from RuneIds.Arn, RuneIds.I and RuneIds.C, and some activation-space rune is equipped.
        var cataclysmSuppressed = _spellInput?.RuneSpells?.Count > 0
            && (_spellInput!.RuneSpells.CurrentMask & RuneIds.Mask(RuneIds.Arn, RuneIds.I, RuneIds.C)) == RuneIds.Mask(RuneIds.Arn, RuneIds.I, RuneIds.C)
            && (_localEquippedRuneMask & RuneIds.ActivationSpaceMask) != 0;
        // The second rule needs three things: the slot's bit among the equipped runes, every rune
        // of the four-rune Cor mask equipped, and an activation-space rune equipped.
        if (cataclysmSuppressed
            || (localBindingMask != ushort.MaxValue
                && (_localEquippedRuneMask & localBindingMask) != 0
                && (_localEquippedRuneMask & RuneIds.Mask(RuneIds.Cor, RuneIds.I, RuneIds.C, RuneIds.F)) == RuneIds.Mask(RuneIds.Cor, RuneIds.I, RuneIds.C, RuneIds.F)
                && (_localEquippedRuneMask & RuneIds.ActivationSpaceMask) != 0))
            return true;
        // Falls back to the rune spell handler at the world tick rate; returns false when there is
        // no spell input or no rune spell set.
        return _spellInput?.RuneSpells?.HandleSlot(slot, _world.TickRate) == true;
    }

    /// <summary>
    /// Whether the panel is opening is decided before the flip, so the other panels close even when
    /// the inventory cannot open for lack of a local player.
    /// </summary>
    public void ToggleInventory()
    {
        if (_inventoryPanel == null) return;
        var opening = !_inventoryPanel.Visible;
        _inventoryPanel.Visible = !_inventoryPanel.Visible && _localPlayer != null;
        if (opening)
        {
            _characterStatsPanel.Visible = false;
            _editorPanel!.Visible = false;
        }
        // SetPressedNoSignal keeps the button state in step without emitting the button's toggled
        // signal.
        _hud?.InventoryButton.SetPressedNoSignal(_inventoryPanel.Visible);
    }

    /// <summary>
    /// Only the editor panel counts as transient. Returns true when it was open and has now been
    /// closed, which lets the cancel handler stop there.
    /// </summary>
    public bool CloseTransientPanel()
    {
        if (_editorPanel?.Visible != true) return false;
        _editorPanel.Close();
        _hud?.EditorButton.SetPressedNoSignal(false);
        return true;
    }

    /// <summary>
    /// Rebuilds the relevance rectangle around the camera focus, brings offscreen views up to date,
    /// and then culls those that fall outside it.
    /// </summary>
    private void UpdateEntityVisibility(
        float relevanceRadiusWorld,
        bool includeCreatures = true,
        bool includeProjectiles = true,
        bool includeAbilities = true)
    {
        // The focus falls back from the camera to the local player, and then to the map's far
        // corner at (MapSize − 1) tiles on each axis.
        var focus = _camera?.FocalPoint
            ?? _localPlayer?.RenderPosition
            ?? new Vector2((Arena.MapSize - 1) * Arena.TilePixels, (Arena.MapSize - 1) * Arena.TilePixels);
        // The radius is rounded up, so 300.4 gives a 602-unit square centred on the focus.
        var radius = Mathf.Ceil(relevanceRadiusWorld);
        var relevanceRect = new Rect2(
            focus.X - radius,
            focus.Y - radius,
            radius * 2f,
            radius * 2f);
        // Clipped to the arena while the arena is shown.
        if (_dungeonArena?.Visible == true)
            relevanceRect = relevanceRect.Intersection(_dungeonArena.ArenaRect);
        // The stored rect and the presence region use the clipped rect, before any widening below.
        _entityVisibilityRect = relevanceRect;
        UpdateEntityPresenceRegion(relevanceRect);
        // If any actor's render position has a coordinate at or beyond
        // BoundaryWallSignalAboveVisualUnits, the rect used for culling is widened once to take in
        // the arena's visible rect.
        for (var index = _actors.EntityCount - 1; index >= 0; index--)
        {
            var actor = _actors.Actors[index];
            var visualMagnitude = Mathf.Max(
                Mathf.Abs(actor.RenderPosition.X),
                Mathf.Abs(actor.RenderPosition.Y));
            if (visualMagnitude >= Arena.BoundaryWallSignalAboveVisualUnits)
            {
                relevanceRect = relevanceRect.Merge(_dungeonArena!.VisibleRect);
                break;
            }
        }
        // Creature views advance by the pending offscreen time, capped at 1/60 s.
        if (includeCreatures)
            AdvanceCreatureViews(Mathf.Min((float)_offscreenPresentationElapsed, 1f / 60f));
        var simulationStepSeconds = 1d / _world.TickRate;
        // Projectiles and abilities advance by one whole simulation step, and only once at least
        // that much time has built up. At 30 ticks per second the step is about 0.033 s, so 0.02 s
        // of pending time advances neither.
        var advanceProjectiles = includeProjectiles && _offscreenPresentationElapsed >= simulationStepSeconds;
        var advanceAbilities = includeAbilities && _offscreenPresentationElapsed >= simulationStepSeconds;
        if (advanceProjectiles)
            AdvanceProjectileViews(simulationStepSeconds);
        if (advanceAbilities)
            AdvanceAbilityEffects(simulationStepSeconds);
        // Cleared whether or not anything advanced, so pending time below one step is dropped
        // rather than carried into the next pass.
        _offscreenPresentationElapsed = 0d;
        if (includeCreatures)
            CullCreatures(relevanceRect);
        if (includeProjectiles)
            CullProjectiles(relevanceRect);
        // Ability culling is skipped while the combat system has no active effects.
        if (includeAbilities && _combat.ActiveCount > 0)
            CullAbilities(relevanceRect);
        // Keeps the pass running on later refreshes even after the camera stops.
        _visibilityRefreshRemaining = 4;
    }

    /// <summary>
    /// Returns the cull cursors to the start of their pools and cancels any pending visibility
    /// refreshes.
    /// </summary>
    private void ResetEntityPresentationTracking()
    {
        _visibilityRefreshRemaining = 0;
        _creatureCullCursor = 0;
        _projectileCullCursor = 0;
        _abilityCullCursor = 0;
    }

    /// <summary>
    /// Godot delivers input here only after GUI controls have not consumed it. While the editor is
    /// capturing a shortcut, nothing is handled. Cancel closes the editor if it is open and
    /// otherwise shows the mouse. The run start, run reset and inventory shortcuts are checked
    /// next, in that order.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (_editorPanel?.IsCapturingShortcut == true) return;
        var local = _localPlayer;

        if (@event.IsActionPressed("ui_cancel"))
        {
            if (CloseTransientPanel()) return;
            Input.MouseMode = Input.MouseModeEnum.Visible;
            return;
        }
        if (@event.IsActionPressed("start_run")) { StartSession(); return; }
        if (@event.IsActionPressed("editor_reset_run")) { StopSession(); return; }
        // The B check needs a fresh key press and ignores auto-repeat echoes, as do the O and T
        // checks below.
        if (@event.IsActionPressed("toggle_inventory")
            || @event.IsActionPressed("stat_inventory")
            || (@event is InputEventKey { Pressed: true, Echo: false, KeyLabel: Key.B })) { ToggleInventory(); return; }
        if (local != null)
        {
            var menuShortcut = @event is InputEventKey { Pressed: true, Echo: false, KeyLabel: Key.O };
            // T flips the character stats panel, while O leaves stats as they are. Whenever stats
            // end up visible, the inventory and editor are hidden. O also always hides the
            // inventory and toggles the editor when stats are hidden. Either key closes the HUD
            // menu panel.
            if (menuShortcut || @event is InputEventKey { Pressed: true, Echo: false, KeyLabel: Key.T })
            {
                if (!menuShortcut) _characterStatsPanel!.Visible = !_characterStatsPanel.Visible;
                if (menuShortcut || _characterStatsPanel!.Visible) _inventoryPanel!.Visible = false;
                if (_characterStatsPanel!.Visible)
                {
                    _editorPanel!.Visible = false;
                }
                else if (menuShortcut)
                {
                    // The editor can only open while a local player exists, and opening it hides
                    // the stats panel.
                    _editorPanel!.Visible = _localPlayer != null && !_editorPanel.Visible;
                    if (_editorPanel.Visible) _characterStatsPanel!.Visible = false;
                }
                if (_hud != null) _hud.MenuPanel.Visible = false;
                return;
            }
        }

        if (local == null) return;
        if (InputExclusion.Blocks(this, @event)) return;
    }

    /// <summary>
    /// A local player whose settings are explicitly unbound gets a warning and stops here. A null
    /// local player passes this check, because the lifted comparison is false. With run and peer
    /// ids set, the server is told the player is ready, and the editor then opens whether or not
    /// that message was sent.
    /// </summary>
    public void InteractWithTownPortal()
    {
        if (_localPlayer?.BoundEditorSettings == false)
        {
            _hud?.ShowWarning(GameText.TownDungeonSettingsRequired, duration: 3f);
            return;
        }

        if (_runId != 0 && _localPeerId != 0)
        {
            _client.SendTownDungeonReady(_localPeerId, _runId);
            _hud?.ShowWarning("Preparing dungeon...");
        }
        OpenDungeonEditor();
    }

    /// <summary>
    /// Shows the editor only when the local player has bound settings. Opening it hides the other
    /// panels and submits the current selection, and the HUD button mirrors the result.
    /// </summary>
    public void OpenDungeonEditor()
    {
        if (_editorPanel == null) return;

        _editorPanel.Visible = _localPlayer?.BoundEditorSettings == true;
        if (_editorPanel.Visible)
        {
            _inventoryPanel!.Visible = false;
            _characterStatsPanel.Visible = false;
            SubmitEditorSelection();
        }

        _hud?.EditorButton.SetPressedNoSignal(_editorPanel.Visible);
    }

    /// <summary>
    /// The party dungeon draft is cancelled only when the caller asks for it.
    /// </summary>
    private void CancelPendingDungeonPreparation(bool cancelPartyDraft)
    {
        if (cancelPartyDraft) _player.CancelPartyDungeonDraft();
    }

    /// <summary>
    /// Needs bound settings, a run id and a peer id. A first request resets the edit sequence to 0
    /// and clears any pending mutation kind; later requests keep the sequence already reached.
    /// </summary>
    public void RequestBotDungeonStart()
    {
        if (_localPlayer is not { BoundEditorSettings: true }
            || _runId == 0
            || _localPeerId == 0) return;
        if (!_botDungeonStartPending)
        {
            _editorSequence = 0;
            _editorPendingKind = EditorTransportKind;
        }

        _botDungeonStartPending = true;
        TrySendPendingBotDungeonStart();
    }

    /// <summary>
    /// Steers the local player toward the PvP portal only while the duel is awaiting start or
    /// starting; in other phases movement input is set to zero.
    /// </summary>
    private void MoveBotTowardPvpPortal()
    {
        var local = _localPlayer;
        if (local == null) return;
        if (_pvpPhase is not (PvpPhaseKind.AwaitingStart or PvpPhaseKind.Starting))
        {
            local.SetMovementInput(Vector2.Zero, combinedInput: false);
            return;
        }

        var now = _clock.Now;
        // Sessions are paired by id modulo half the session count, with a minimum of 1. With 10
        // sessions, session id 13 gives pair index 13 % 5 = 3.
        var pairIndex = _sessionId % (uint)Math.Max(1, _playerSessions.Count / 2);
        // Bring-up is true when the session's list index divided by PvpPlayersPerRun is 0, that
        // is, when it falls in the first group.
        var bringup = Math.Min(2, _playerSessions.IndexOf(_sessionId) / ServerLimits.PvpPlayersPerRun) == 0;
        var lateralOffset = bringup
            ? ((pairIndex % 18u) - 8.5f) * 4f
            : ((((uint)_townLineIndex * 5u + (pairIndex % 4u)) % 6u) - 2.5f) * Arena.TilePixels;
        // Without a town view the target is 95% of the way across the map and halfway down,
        // shifted by the lateral offset.
        var target = _townView?.PvpPortalPosition(lateralOffset)
            ?? new Vector2(Arena.MapSize * Arena.TilePixels * 0.95f, Arena.MapSize * Arena.TilePixels * 0.5f + lateralOffset);
        // Within 8 units of the target the bot stops with zero input.
        const float deadZone = 8f;
        var position = local.RenderPosition;
        var direction = target - position;
        if (direction.Length() <= deadZone)
        {
            local.SetMovementInput(Vector2.Zero, combinedInput: false);
            return;
        }

        // Movement and facing both use the unit direction, so the input strength does not depend
        // on distance.
        var normalized = direction.Normalized();
        local.SetMovementInput(normalized, combinedInput: false);
        local.SetFacing(normalized);
        return;
    }

    /// <summary>
    /// Continues only with a pending request and a stage level for DungeonStageSlot.I inside the
    /// StageLevel range. It subscribes OnBotDungeonStartSettingsState to editor state events. It
    /// then either submits the editor selection while the sequence is still 0, or sends the edit
    /// with the current sequence.
    /// </summary>
    private void TrySendPendingBotDungeonStart()
    {
        if (!_botDungeonStartPending) return;
        if (_local?.StageLevelAt(DungeonStageSlot.I) is not (>= StageLevel.Minimum and <= StageLevel.Maximum)) return;
        _client.DungeonEditorState += OnBotDungeonStartSettingsState;
        if (_editorSequence == 0)
        {
            SubmitEditorSelection();
            return;
        }

        _client.SendDungeonEditorEdit(_localPeerId, _runId, _editorSequence);
        // The sequence advances by 2 per send; checked arithmetic throws OverflowException instead
        // of wrapping.
        _editorSequence = checked(_editorSequence + 2);
    }

    /// <summary>
    /// Does nothing without a local player or values. Otherwise it rebuilds the local editor state
    /// from the HUD's status, profile and crafted-item selections plus the restored values, then
    /// hands the HUD the result of Clone().
    /// </summary>
    private void RestorePreviousEditorSettings(EditorValues? values)
    {
        if (_local is not { } local || values is not { } restored) return;
        local.ReplaceEditorState((DungeonEditorBlueprintStatus)_hud!.EditorStatus.Selected,
            (byte)_hud.EditorProfile.Selected, (PlayerProduct)_hud.EditorCraftedItem.Selected, restored);
        _hud.Editor = local.EditorValues.Clone();
    }
    /// <summary>
    /// Sends at most one pending monster edit for DungeonStageSlot.I, then marks nothing as
    /// pending. The modifier byte is the pending kind minus 3, so kind 5 sends 2. Inside checked, a
    /// kind below 3 or above 258 throws OverflowException.
    /// </summary>
    private void DrainPendingEditorMutations()
    {
        if (_editorPendingKind == EditorTransportKind || _local == null || _localPeerId == 0) return;
        var edit = new DungeonEditorEditMessage(DungeonStageSlot.I,
            DungeonEditorProperty.Monster,
            _local.EditorValues[DungeonStageSlot.I].Monster.Value, _editorSequence,
            DungeonCreatureKind.Monster);
        _client.SendDungeonEditorModifierEdit(_localPeerId, _runId, edit, checked((byte)(_editorPendingKind - 3)));
        _editorPendingKind = EditorTransportKind;
    }

    /// <summary>
    /// Reads the monster potency percent for the stage and kind from fresh editor values, with the
    /// stage modifier reset to default. This gives the value before any modifier applies.
    /// </summary>
    private static int EditorBaseline(DungeonStageSlot stage, DungeonCreatureKind kind)
    {
        var values = new EditorValues();
        values[stage].Modifier = default;
        return values.Current(stage, DungeonEditorProperty.MonsterPotencyPercent, kind);
    }

    /// <summary>
    /// Fixed cost per modifier, for example Elite 6 and Standard 2; any modifier not listed has no
    /// cost and yields null.
    /// </summary>
    private static int? ModifierCost(DungeonStageModifier modifier) => modifier switch
    {
        DungeonStageModifier.Elite => 6, DungeonStageModifier.Swarm => 4, DungeonStageModifier.Guarded => 4,
        DungeonStageModifier.BloodSurge => 4,
        DungeonStageModifier.Arcane => 3, DungeonStageModifier.Stone => 3, DungeonStageModifier.Standard => 2,
        _ => null,
    };

    /// <summary>
    /// Works like EditorBaseline, but reads the elite bonus percent with Health selected as the
    /// elite stat.
    /// </summary>
    private static int EditorEliteBaseline(DungeonStageSlot stage, DungeonCreatureKind kind)
    {
        var values = new EditorValues();
        values[stage].EliteStat = EliteStat.Health;
        return values.Current(stage, DungeonEditorProperty.EliteBonusPercent, kind);
    }

    /// <summary>
    /// The HUD editor takes the local player's values, or keeps its own when there is no local
    /// player, and its profile status is set to Saved. Every player view gets the mode, and
    /// enabling also sets each player's wealth to 999999. Optimistic item pickups and provisional
    /// effects are discarded, and runes are requested when enabling inside a run.
    /// </summary>
    public void SetDeveloperMode(bool enabled)
    {
        _hud?.Editor.SetNoSignal(_localPlayer?.EditorValues ?? _hud.Editor);
        _hud?.EditorProfile.Status.SetSelected((byte)DungeonEditorBlueprintStatus.Saved);

        foreach (var actor in _actors.Players)
        {
            actor.SetDeveloperMode(enabled);
            if (enabled) actor.Snapshot.Wealth = 999999;
        }

        foreach (var actor in _actors.Items)
            actor.SetOptimisticallyCollected(false);
        _combat.ClearProvisionalEffects();

        if (enabled && _runId != 0 && _localPeerId != 0)
            RequestDeveloperRunes();
    }

    /// <summary>
    /// Runs only when runes are disabled or developer mode is on. Input is unblocked first. Then a
    /// use-item request is sent whose id is 0xFF00 ORed with RuneIds.Yuu when runes are disabled,
    /// and with RuneIds.Will otherwise.
    /// </summary>
    public void RequestDeveloperRunes()
    {
        if (!UserProfileStore.RunesAreDisabled && !UserProfileStore.DeveloperMode) return;
        SetGameplayInputBlocked(false);
        _client.SendUseItem(_localPeerId, _runId,
            0xFF00u | (UserProfileStore.RunesAreDisabled ? RuneIds.Yuu : RuneIds.Will));
    }

    /// <summary>
    /// Outside bot mode, a player without bound settings is sent to the editor instead; otherwise
    /// starting only lifts the gameplay input block.
    /// </summary>
    public void StartSession()
    {
        if (!_botMode && _localPlayer is not { BoundEditorSettings: true })
        {
            OpenDungeonEditor();
            return;
        }

        SetGameplayInputBlocked(false);
    }

    /// <summary>
    /// Needs bound settings, a run id and a peer id. Any party dungeon draft is cancelled before
    /// the return to town is requested.
    /// </summary>
    public void StopSession()
    {
        if (_localPlayer?.BoundEditorSettings != true || _runId == 0 || _localPeerId == 0) return;
        CancelPendingDungeonPreparation(true);
        _client.SendTownPortalReturn(_localPeerId, _runId);
    }

    /// <summary>
    /// Inspects at most 64 creature views per call, wrapping from the last index to 0, and releases
    /// any that are dying or outside the relevance rect. After a release the index steps back, so
    /// the same slot is checked again. With 10 active views and the cursor at 9, the first view
    /// inspected is index 0.
    /// </summary>
    private void CullCreatures(Rect2 relevanceRect)
    {
        var index = _creatureCullCursor;
        for (var inspected = 0; inspected < 64 && _creatures.ActiveCount > 0; inspected++)
        {
            // Because of the pre-increment, the view at the saved cursor is not checked again at
            // the start of the next call.
            if (++index >= _creatures.ActiveCount) index = 0;

            var creature = _creatures.At(index);
            if (creature.Dying || !relevanceRect.HasPoint(creature.RenderPosition))
            {
                ReleaseCreature(creature);
                index--;
            }
        }

        // The cursor is reset when the pool empties, so it never points past the end of a later,
        // smaller pool.
        _creatureCullCursor = _creatures.ActiveCount == 0 ? 0 : index;
    }

    private void CreateDeathEffectView(Vector2 position, CreatureKind kind) => _deathEffects.Create(position, kind);

    private void OnDeathEffectFinished(DeathEffectView effect) => _deathEffects.Release(effect);

    /// <summary>
    /// The same bounded round-robin as CullCreatures. A projectile is released when it is outside
    /// the rect or its state is not ActiveOrWindingDown.
    /// </summary>
    private void CullProjectiles(Rect2 relevanceRect)
    {
        var index = _projectileCullCursor;
        for (var inspected = 0; inspected < 64 && _projectiles.ActiveCount > 0; inspected++)
        {
            if (++index >= _projectiles.ActiveCount) index = 0;

            var projectile = _projectiles.At(index);
            var active = projectile.State == ProjectilePresenceState.ActiveOrWindingDown;
            if (!active || !relevanceRect.HasPoint(projectile.RenderPosition))
            {
                ReleaseProjectile(projectile);
                index--;
            }
        }

        _projectileCullCursor = _projectiles.ActiveCount == 0 ? 0 : index;
    }

    /// <summary>
    /// Callback handed to the effect pool. The motion presenter forgets the effect before the pool
    /// takes it back, and then the active count is refreshed.
    /// </summary>
    private void OnCombatEffectFinished(ProvisionalCombatEffect effect)
    {
        _abilityMotion.AbilityReleased(effect.EffectId);
        _combatEffects.Release(effect);
        UpdateActiveCombatEffectCount();
    }

    /// <summary>
    /// Clears ability motion and every pooled combat effect; the pool may still be null at this
    /// point.
    /// </summary>
    private void ClearActiveCombatEffects()
    {
        _abilityMotion.ReleaseAllAbilities();
        _combatEffects?.ReleaseAll();
        UpdateActiveCombatEffectCount();
    }

    /// <summary>
    /// Forwards the snapshot to the first altar found and ignores any others.
    /// </summary>
    private void OnCreatureActionChanged(CreatureActionSnapshot snapshot)
    {
        foreach (var actor in _actors.Actors)
        {
            if (actor is AltarSiteActorView altar)
            {
                altar.ApplyActionSnapshot(snapshot);
                break;
            }
        }
    }

    /// <summary>
    /// Turns a resolved ability into presentation. It picks a rendered origin and opens a
    /// prediction tick for abilities with no server source. It then creates or replaces a combat
    /// effect, decorates it per ability, and refreshes the active count.
    /// </summary>
    private void OnAbilityEffectResolved(AbilityId ability, uint sourceEntityId, Vector2 origin, Vector2 direction, bool aimed, byte tier, ushort attackingShapeMask = 0, byte primaryTarget = 0, byte deathAction = 0, uint updatesEffectInstanceId = 0, uint actionSourceEntityId = 0)
    {
        if (_combatEffects == null) return;
        // The spawn dispatcher is registered before any view for this ability is created.
        if (ability == AbilityId.DanaCorruptionLiquidDischargeExplosion)
            Ramifications.DanaSpawnDispatcher.EnsureRegistered();

        // Origin preference runs in this order: the source entity's render position, then the
        // action source's. For an aimed event whose origin has a coordinate beyond ±10000, it uses
        // the position of the player whose PlayerId equals the client's PeerId; otherwise it keeps
        // the given origin. An aimed origin of (20000, 0) therefore snaps to that player.
        var renderedOrigin = sourceEntityId != 0
            ? _actors.Actors.FirstOrDefault(actor => actor.EntityId == sourceEntityId)?.RenderPosition ?? origin
            : actionSourceEntityId != 0
                ? _actors.Actors.FirstOrDefault(actor => actor.EntityId == actionSourceEntityId)?.RenderPosition ?? origin
            : aimed && (Mathf.Abs(origin.X) > 10000f || Mathf.Abs(origin.Y) > 10000f)
                ? _actors.Players.FirstOrDefault(actor => actor.PlayerId == _client.PeerId)?.RenderPosition ?? origin
                : origin;
        // A nonzero source marks the attack as started by the server; shape assignment further
        // down can also set this flag.
        var serverAttackStartedThisTick = sourceEntityId != 0;
        var predictionTickStarted = !serverAttackStartedThisTick;
        // The prediction tick opened here is closed in the finally block, including after the
        // early return below.
        if (!serverAttackStartedThisTick)
            _combat.BeginPredictionTick();
        try
        {
            ApplyServerAbilityAnimationState(ability, sourceEntityId, actionSourceEntityId);
            // Providence creates an effect at the given origin. Unless the local player cast it,
            // it also creates a second copy at the local player's position. Each copy spawns a
            // projectile, and the method returns before the general path.
            if (ability == AbilityId.ProvidenceCirclesMandorlaThenVesica)
            {
                var localOrigin = _localPlayer?.RenderPosition ?? origin;
                var remote = _combatEffects.Create(ability,
                    new ProvisionalCombatEffect(AbilityKind.Buff, origin, direction),
                    OnCombatEffectFinished);
                remote.SourceEntityId = sourceEntityId;
                // With no local player the comparison is against null and is true, so the local
                // copy is made as well.
                var local = sourceEntityId != _localPlayer?.EntityId
                    ? _combatEffects.Create(ability,
                        new ProvisionalCombatEffect(AbilityKind.Buff, localOrigin, direction),
                        OnCombatEffectFinished)
                    : null;
                foreach (var presentation in new[] { remote, local })
                {
                    if (presentation == null) continue;
                    presentation.ClearAttackingShapeMask();
                    presentation.ClearShowcasePrimaryTarget();
                    // A zero direction plays toward Vector2.Right. Otherwise the direction is
                    // rotated by its facing rotation and then scaled by 1000 for the projectile
                    // velocity.
                    var playbackDirection = presentation.Direction.LengthSquared() == 0
                        ? Vector2.Right
                        : presentation.Direction.Rotated(AttackLayerTransform.FacingRotationRadians(presentation.Direction));
                    // Range comes from the ability's RangeTiles, and smiteShaftArmed is set only
                    // when the primary-target byte equals this ability's id.
                    _projectiles.Create(AbilityId.ProvidenceCirclesMandorlaThenVesica, presentation.SourceEntityId,
                        presentation.RenderPosition, playbackDirection * 1000f, tier,
                        (int)Ability.Get(ability).RangeTiles,
                        smiteShaftArmed: primaryTarget == (byte)AbilityId.ProvidenceCirclesMandorlaThenVesica);
                }
                _playerMotion.ApplyAbilityEffect(TryGetLocalActorPresentation(ability, sourceEntityId, actionSourceEntityId),
                    _rawSnapshots.Snapshot, _client.LocalPlayerSessionId,
                    (int)Ability.Get(ability).DurationTicks);
                return;
            }

            // Wind slash becomes a Buff only when the local player's prediction says it can arm
            // and a shield anchor is set; otherwise it is Round. Every other ability uses its
            // table kind.
            var effectKind = ability == AbilityId.CarionCorpseHarvestWindSlash
                ? _localPlayer?.Predict.ProvisionalEffects.CarionCorpseHarvestCanArm == true
                    && clientWindSlashShieldAnchor != Vector2.Zero
                    ? AbilityKind.Buff
                    : AbilityKind.Round
                : Ability.Get(ability).Kind;
            ImpactProfile? playbackImpactProfile = ImpactProfile.FromWire(deathAction);
            ImpactFamily? playbackImpactFamily = ImpactFamily.FromWire((byte)ability);
            // The primary-target byte is read as an ability id and kept only for the three
            // multi-target abilities listed.
            AbilityId? playbackMultiTargetAbility = (AbilityId)primaryTarget is AbilityId.SynCeoPhotonDisruptorLance
                or AbilityId.CarionCorpseHarvestVitalGraspBind
                or AbilityId.CopalchiBladeOfStarlessMethRageRing
                ? (AbilityId)primaryTarget
                : null;
            // The incoming direction is kept only for VitalGraspBind and RageRing targets;
            // otherwise it starts as zero.
            var renderedDirection = playbackMultiTargetAbility is
                AbilityId.CarionCorpseHarvestVitalGraspBind or AbilityId.CopalchiBladeOfStarlessMethRageRing
                ? direction : Vector2.Zero;
            // The overlay exists only when a RageRing target decorates a different ability. Its
            // state comes from the low two bits of the shape mask, a value from 0 to 3.
            DanaCopalchiEffect? copalchiOverlay = playbackMultiTargetAbility is AbilityId.CopalchiBladeOfStarlessMethRageRing
                && ability != AbilityId.CopalchiBladeOfStarlessMethRageRing
                    ? new DanaCopalchiEffect((DanaCopalchiState)(attackingShapeMask & 0x3)) : null;
            // Armed needs one of those two targets and bit 0 of the shape mask.
            var playbackCarionCorpseHarvestArmed = playbackMultiTargetAbility is AbilityId.CarionCorpseHarvestVitalGraspBind or AbilityId.CopalchiBladeOfStarlessMethRageRing
                && (attackingShapeMask & 1) != 0;
            // To update an existing effect, it is looked up by instance id among the current
            // effects; an id of 0 means a new effect.
            var updatingPresentation = updatesEffectInstanceId == 0
                ? default
                : _combatEffects.Snapshot().FirstOrDefault(effect => effect.InstanceId == updatesEffectInstanceId);
            // An update id of 0 creates a fresh effect with the ability's duration. Otherwise the
            // existing effect is replaced with the new kind, origin and direction.
            var effect = updatesEffectInstanceId == 0
                ? _combatEffects.Create(ability, new ProvisionalCombatEffect(effectKind, renderedOrigin, direction),
                Ability.Get(ability).DurationTicks, OnCombatEffectFinished)
                : _combatEffects.ReplaceProjectedWindRepulseWithOverfiresReceiptAura(updatesEffectInstanceId,
                    effectKind, renderedOrigin, direction, Ability.Get(ability).DurationTicks);
            // Effects of the listed abilities turn with the caster's facing.
            if (effect != null && ability is AbilityId.InflictDamage or AbilityId.CarionCorpseHarvestWindSlash
                or AbilityId.DurakVolleyOfArrows or AbilityId.DanaQuakeninDesprendeArrows
                or AbilityId.MeinAntiDesprendeOfPirates or AbilityId.ProzRechargeBolt
                or AbilityId.CopalchiEdarCopalchiHarnessedQualityStunLaser
                or AbilityId.ArnFeebleUncontrolledWindCone
                or AbilityId.RodentThrowOfCopalchi or AbilityId.RodentThrowOfCampfire)
                effect.RotateWithCastFacing();
            // The origin is overwritten with the rendered origin whether the effect was created or
            // replaced.
            if (effect != null) effect.Origin = renderedOrigin;
            if (effect != null && ability is AbilityId.CopalchiBladeOfStarlessMethRageRing && actionSourceEntityId != 0)
                effect.SourceEntityId = actionSourceEntityId;
            if (ability == AbilityId.CarionCorpseHarvestWindSlash)
                effect?.SetArm(playbackCarionCorpseHarvestArmed);
            if (playbackImpactProfile != null && effect != null)
                effect.ImpactProfile = playbackImpactProfile.Value;
            if (ability == AbilityId.DanaQuakeninDesprendeArrows)
                effect?.AssignArrows(copies: 1, offset: 0, fanIndex: 0, localPlayer: true);
            // Lance gets the raw shape mask and primary target, and counts as aimed when the
            // direction is nonzero. The other two targets only decorate a different ability. For
            // them the shape mask is cleared, and the profile and family are set only when the
            // decoded family matches the expected wire family, otherwise both are null. A nonzero
            // mask assigns a showcase shape and marks the attack as server-started.
            if (playbackMultiTargetAbility != null && effect != null)
            {
                effect.ClearShowcasePrimaryTarget();
                if (playbackMultiTargetAbility == AbilityId.SynCeoPhotonDisruptorLance)
                {
                    effect.SetAttackingShapeMask(attackingShapeMask);
                    effect.SetShowcasePrimaryTarget(playbackMultiTargetAbility.Value, aimed: direction != Vector2.Zero);
                }
                else if (ability != playbackMultiTargetAbility)
                {
                    effect.ClearAttackingShapeMask();
                    var playbackProfile = playbackMultiTargetAbility is AbilityId.CarionCorpseHarvestVitalGraspBind or AbilityId.CopalchiBladeOfStarlessMethRageRing
                        ? playbackImpactProfile ?? CombatDefaults.DefaultImpactProfile : default;
                    var playbackFamily = playbackMultiTargetAbility == AbilityId.CarionCorpseHarvestVitalGraspBind
                        ? ImpactFamilyWire.CarionCorpseHarvestVitalGraspBind
                        : ImpactFamilyWire.CopalchiBladeOfStarlessMethRageRing;
                    effect.SetImpactProfileAndFamily(
                        playbackImpactFamily?.Wire == playbackFamily ? playbackProfile : null,
                        playbackImpactFamily?.Wire == playbackFamily ? playbackFamily : null);
                    effect.SetShowcasePrimaryTarget(playbackMultiTargetAbility.Value, aimed: direction != Vector2.Zero);
                    if (playbackMultiTargetAbility is AbilityId.CarionCorpseHarvestVitalGraspBind
                        or AbilityId.CopalchiBladeOfStarlessMethRageRing
                        && attackingShapeMask != 0)
                    {
                        effect.AssignShowcaseShape(attackingShapeMask);
                        serverAttackStartedThisTick = true;
                    }
                    if (playbackMultiTargetAbility == AbilityId.CarionCorpseHarvestVitalGraspBind && deathAction != 0)
                        effect.SetDeathAction(deathAction);
                }
            }
            effect?.SetUpdateEffectInstanceId(updatesEffectInstanceId);
            // For the three Copalchi slash abilities with a known variant and a decoded family,
            // the variant is copied under the key ulong.MaxValue − EffectId. Effect 5, for
            // example, is stored at ulong.MaxValue − 5.
            if (ability is AbilityId.CopalchiBladeOfStarlessMethMeleeFlurry
                    or AbilityId.CopalchiBladeOfStarlessMethArcSweep
                    or AbilityId.CopalchiBladeOfStarlessMethRageRing
                && effect != null
                && slashEffectVariant.TryGetValue(effect.EffectId, out var psionicVariant)
                && playbackImpactFamily is not null)
                copalchiPsionicDisciplineVariants[ulong.MaxValue - effect.EffectId] = psionicVariant;
            if (ability == AbilityId.DurakChargeOfIndefatigableArrow)
                copalchiOverlay?.SetTarget(direction);
            // Long-lived auras cast by the local player are recorded as predicted.
            if (effect?.IsLongLivedAura == true && sourceEntityId == _localPlayer?.EntityId)
                predictedAuraEffects.Add(effect.EffectId);
            // Solace keeps one held effect per (source, ability) pair. A previous Buff is chained
            // to the new effect before the new one takes its place in the map.
            if (ability == AbilityId.SolaceMinorDevastatingRecovery)
            {
                effect?.SetSourceEntityId(actionSourceEntityId);
                if (heldShieldEffects.TryGetValue((sourceEntityId, ability), out var heldShield)
                    && heldShield.Kind == AbilityKind.Buff)
                    heldShield.ChainTo(effect!);
                heldShieldEffects[(sourceEntityId, ability)] = effect!;
            }
            // The general block runs only for ability ids from InflictDamage to HoardBecomeRabbit,
            // and only for newly created effects.
            if (effect != null
                && (byte)ability is >= (byte)AbilityId.InflictDamage and <= (byte)AbilityId.HoardBecomeRabbit
                && updatingPresentation == null)
            {
                var playbackDirection = effect.Direction;
                if (aimed && ability == AbilityId.Ray) renderedDirection = playbackDirection;
                var localOrigin = _localPlayer?.RenderPosition ?? Vector2.Zero;
                // The balance vector uses the effect's direction, falling back to the local
                // player's facing and then to Vector2.Right.
                var xBalance = ScienceLaboratory.ArtXze.BalanceVector(origin, localOrigin,
                    Vector2.Zero != playbackDirection
                        ? playbackDirection
                        : _localPlayer?.Snapshot.FacingDirection() ?? Vector2.Right,
                    renderedDirection);
                ushort shapeMask = 0;
                // For the local player's own casts, the first attacking-style request for this
                // session supplies a shape mask only when its entity id matches the source. A
                // nonzero mask uses that style.
                if (sourceEntityId == _localPlayer?.EntityId)
                {
                    var requester = _client.PlayerAttackingStyles.FirstOrDefault(request => request.PlayerId == _client.LocalPlayerSessionId);
                    shapeMask = sourceEntityId == requester?.EntityId ? requester.ShapeMask : (ushort)0;
                    if (shapeMask != 0) _localPlayer!.UseAttackingStyle(requester!.StyleId);
                    serverAttackStartedThisTick |= shapeMask != 0;
                    // During self-destruct casting, the shape is assigned immediately and the last
                    // queued client ability effect is removed.
                    if (_localPlayer?.BruteSelfDestructCasting == true && shapeMask != 0)
                    {
                        effect.AssignShowcaseShape(shapeMask);
                        serverAttackStartedThisTick = true;
                        _client.AbilityEffects.RemoveAt(_client.AbilityEffects.Count - 1);
                    }
                }
                // When the mask resolved from the balance vector has no Arn, the local shape mask
                // is read again from the style requests, this time without the entity check, and
                // assigned if it is nonzero.
                var datagramUnknownArn = Ruleset.ArtUnknown.ResolveMask(xBalance).Arn > 0;
                if (sourceEntityId == _localPlayer?.EntityId && !datagramUnknownArn)
                {
                    shapeMask = _client.PlayerAttackingStyles.FirstOrDefault(request => request.PlayerId == _client.LocalPlayerSessionId)?.ShapeMask ?? 0;
                    if (shapeMask != 0)
                    {
                        effect.AssignShowcaseShape(shapeMask);
                        serverAttackStartedThisTick = true;
                    }
                }
                // Style requests are cleared after each local cast, so a request applies to one
                // effect only.
                if (sourceEntityId == _localPlayer?.EntityId)
                    _client.PlayerAttackingStyles.Clear();
                // A wind slash whose id matches the shield anchor effect is converted into a
                // shield at the anchor, with its expiry time.
                if (ability == AbilityId.CarionCorpseHarvestWindSlash
                    && effect.EffectId == (ulong)clientWindSlashShieldAnchorEffect
                    && clientWindSlashShieldAnchor != Vector2.Zero)
                    _combatEffects.ConvertWindSlashToShield(effect, clientWindSlashShieldAnchor,
                        clientWindSlashShieldExpiresAtMs);
                // When render playback reports an effect family, the HUD is asked for an
                // augmentation from that family and the local player's wealth remainder. It is
                // anchored 5 units to the right of the local player for the player's own aimed
                // casts, and at the rendered origin otherwise.
                var effectFamily = _game.Render.PlayAbilityEffect(effect.EffectId, ability);
                if (effectFamily is not null)
                {
                    var aimedRequest = sourceEntityId == _localPlayer?.EntityId && aimed;
                    var used = _hud!.RequestMouthAugmentation(TorlaRia.Shared.Tuning.MouthAugmentation.FamilyFor(effectFamily.Value, _localPlayer!.Snapshot.WealthRemainder),
                        aimedRequest
                            ? _localPlayer.RenderPosition + Vector2.Right * AimAugmentationMouthClearance
                            : renderedOrigin);
                    // A granted augmentation records the tick and the effect id, and remembers the
                    // effect's family for later lookup.
                    if (used)
                    {
                        _lastMouthAugmentedEffectTick = _world.CurrentTick;
                        _lastMouthAugmentationAwardEffectId = effect.EffectId;
                        predictedMouthAugmentationEffects.Add(effect.EffectId);
                        mouthAugmentationEffectFamilies[effect.EffectId] = effectFamily.Value;
                    }
                    // Any played family updates the last outgoing magic tick and clears its
                    // target, whether or not augmentation was granted.
                    lastOutgoingMagicEffectTick = _world.CurrentTick;
                    lastOutgoingMagicTargetEntityId = null;
                }
                // Solace recurring shield chains to the primary overlay and then clears it; any
                // other ability chains to the overlay's secondary. Both turn the overlay toward
                // the rendered direction.
                if (copalchiOverlay != null)
                {
                    var opposite = ability == AbilityId.SolaceRecurringShieldThenEarthShield;
                    effect.ChainTo(opposite ? copalchiOverlay : copalchiOverlay.Secondary);
                    copalchiOverlay.SetTarget(renderedDirection);
                    if (opposite) copalchiOverlay.Clear();
                }
            }

            UpdateActiveCombatEffectCount();
        }
        finally
        {
            // Matches the BeginPredictionTick above; casts with a server source never opened one.
            if (predictionTickStarted)
                _combat.EndPredictionTick();
        }
    }

    /// <summary>
    /// Thin wrapper, so audio calls in this class share one entry point to OnAudioOutput.
    /// </summary>
    private void PlayAudio(Node node, string cue, AudioSurface surface, string variant)
    {
        this.OnAudioOutput(node, cue, surface, variant);
    }

    private void ActivatePendingCreatureViews()
    {
        // Spawn naturally after its brief emergence animation; telegraph has already
        // occupied the pre-activation window.
        for (var index = _creatures.ActiveCount - 1; index >= 0; index--)
        {
            // Views that are already activated or still counting down are skipped, so each view
            // activates and plays its cue once.
            var creature = _creatures.At(index);
            if (creature.HasActivated || creature.Snapshot.ActivationTicksRemaining > 0) continue;
            creature.Activate();
            this.OnAudioOutput(creature, "dungeon_creature_spawn", AudioSurface.Dungeon, creature.SoundVariant);
        }
    }

    /// <summary>
    /// Creature types are deferred while 32 or more creature views are active. Any existing view
    /// for the id is removed, and a catch-up entry with 64 retries is queued. Otherwise a pooled
    /// view is created at the spawn origin and registered; non-creature types do nothing here.
    /// </summary>
    private void AddActorView(EntityType type, ulong entityId, string displayName, Vector2 creatureSpawnOrigin)
    {
        const int MaximumSpawnRetries = 64;
        // The is pattern binds tighter than &&, so the 32-view cap applies to all five creature
        // types, not only the last one.
        if (type is EntityType.Npc or EntityType.Monster or EntityType.Boss or EntityType.WanderingBoss
            or EntityType.IllusionaryDisaster && _creatures.ActiveCount >= 32)
        {
            RemoveEntityView(entityId);
            if (AddEntityCatchup(type, entityId, displayName) is { } queued)
            {
                queued.RetryRemaining = MaximumSpawnRetries;
                pendingEntitySpawns.Add(queued);
            }
            return;
        }
        switch (type)
        {
            case EntityType.Npc:
                var npc = _creatures.CreateForServerSnapshot(creatureSpawnOrigin);
                npc.Configure(entityId, CreatureKind.Npc, displayName);
                npc.TriggerSpawnRenderer();
                _actors.Add(npc);
                this.OnAudioOutput(npc, "dungeon_creature_spawn", AudioSurface.Dungeon, npc.SoundVariant);
                return;
            case EntityType.Monster:
                var monster = _creatures.CreateForServerSnapshot(creatureSpawnOrigin);
                monster.Configure(entityId, CreatureKind.Monster, displayName);
                monster.TriggerSpawnRenderer();
                _actors.Add(monster);
                this.OnAudioOutput(monster, "dungeon_creature_spawn", AudioSurface.Dungeon, monster.SoundVariant);
                return;
            // Boss views are configured with the extra true flag, and so are wandering bosses
            // below.
            case EntityType.Boss:
                var boss = _creatures.CreateForServerSnapshot(creatureSpawnOrigin);
                boss.Configure(entityId, CreatureKind.Boss, displayName, true);
                boss.TriggerSpawnRenderer();
                _actors.Add(boss);
                this.OnAudioOutput(boss, "dungeon_creature_spawn", AudioSurface.Dungeon, boss.SoundVariant);
                return;
            // Wandering bosses get the spawn cue but no spawn renderer; illusionary disasters get
            // neither.
            case EntityType.WanderingBoss:
                var wanderingBoss = _creatures.CreateForServerSnapshot(creatureSpawnOrigin);
                wanderingBoss.Configure(entityId, CreatureKind.WanderingBoss, displayName, true);
                _actors.Add(wanderingBoss);
                this.OnAudioOutput(wanderingBoss, "dungeon_creature_spawn", AudioSurface.Dungeon, wanderingBoss.SoundVariant);
                return;
            case EntityType.IllusionaryDisaster:
                var illusionary = _creatures.CreateForServerSnapshot(creatureSpawnOrigin);
                illusionary.Configure(entityId, CreatureKind.IllusionaryDisaster, displayName);
                _actors.Add(illusionary);
                return;
        }
    }

    /// <summary>
    /// Detects town and dungeon switches first. In the dungeon it only updates the bot position and
    /// the HUD identity fields, then returns. In town it binds the local player view, camera, HUD
    /// and UpStone, refreshes entity visibility when needed, and rebuilds the rune render entities.
    /// </summary>
    private void SynchronizePresentation()
    {
        _dungeonArena!.Refresh();
        // The visibility radius is the smallest of three values: the camera's visible radius
        // against the arena, the maximum focal distance, and the required radius plus 128. With
        // 900, 700 and 512 that is min(900, 700, 640) = 640.
        var boundaryRadius = Mathf.Min(Mathf.Min(
            _camera!.ViewportVisibleWorldRadiusAgainstArenaBoundary,
            GameCamera.MaximumFocalDistanceFromArenaCenter),
            Arena.RequiredVisibilityRadiusWorldUnits + 128f);
        var observerPosition = _camera.FocalPoint;
        // A switch is detected when the town view's visibility disagrees with the world's town
        // flag. The collision revision, geometry hash, boss intro and combat effects are then
        // reset.
        var sceneChanged = _townView!.Visible != _world.IsTown;
        if (sceneChanged)
        {
            _collisionMirror!.ResetRevision();
            _townView.Visible = _world.IsTown;
            _dungeonArena!.Visible = !_world.IsTown;
            if (_redPortal != null) _redPortal.Visible = !_world.IsTown;
            _presentationGeometryHash = 0;
            ClearBossIntro();
            ClearActiveCombatEffects();
        }
        if (!_world.IsTown)
        {
            // In the dungeon the HUD shows the registry's local player, with 0 for every field
            // when there is none.
            var botPosition = _playerMotion.RenderedPosition(_rawSnapshots.Snapshot, _client.LocalPlayerSessionId);
            _actors.SetBotPosition(botPosition);
            // Bot mode represents the operator/viewer instead of the 2D character body.
            if (_hud != null) _hud.LocalSpeechAnchor = botPosition;
            _hud?.PresentSpeechBubbles();
            var botActor = _actors.LocalPlayer;
            var botRank = botActor?.Snapshot.Level ?? (byte)0;
            var botTitleIndex = botActor?.RenderedTitleIndex ?? 0;
            var botClassIndex = botActor?.RenderedSelectedClassIndex ?? 0;
            var botStatusMask = botActor == null ? (ushort)0 : botActor.RenderedStatusMask;
            // Blood decal capacity follows the status mask.
            _bloodDecals!.Limit = BloodDecalLimitFor(botStatusMask);
            _hud!.BotStatusMask = botStatusMask;
            _hud.BotRank = botRank;
            _hud.BotTitleIndex = botTitleIndex;
            _hud.BotClassIndex = botClassIndex;
            return;
        }

        // Town is a fixed, non-combat shell; only the player and collider mirror retain dynamic presentation.
        var player = _localPlayer;

        if (player != null)
        {
            _simulationRoot!.ActorRunContext = _runId;
            player.LayerVisible = !_world.IsTown;
            player.World = _world;
            var playerPosition = _playerMotion.RenderedPosition(_rawSnapshots.Snapshot, _client.LocalPlayerSessionId);
            player.RenderPosition = playerPosition;
            var statusMask = player.RenderedStatusMask;
            _bloodDecals!.Limit = BloodDecalLimitFor(statusMask);
            // Fan arrow rotation is the negated creature value rotation, forced to 0 when the
            // level is 0.
            var fanLevel = player.RenderedReward(RewardDimension.BounceArrows);
            var fanRotation = fanLevel == 0 ? 0f : -player.CreatureValueRotationRadians;
            _combatEffects?.UpdateFanArrows(fanLevel, fanRotation);
            _hud!.FanArrowLevel = fanLevel;
            _hud.FanArrowRotationRadians = fanRotation;

            // Camera bounds are twice the radius on each axis, capped by the world size in pixels.
            // Radius 640 gives 1280, but a world 1000 pixels wide caps the width at 1000.
            _camera.SetBoundsDiameter(Mathf.Min(boundaryRadius * 2f, _world.Width * Arena.TilePixels),
                Mathf.Min(boundaryRadius * 2f, _world.Height * Arena.TilePixels));
            // Focus is requested before Advance, so this camera step uses it.
            var cameraFocalPoint = _playerMotion.RenderedCameraFocus(_rawSnapshots.Snapshot, _client.LocalPlayerSessionId);
            _camera.RequestFocusForRenderedFrame(cameraFocalPoint);
            _camera.Advance();
            _actors.SetPlayerPosition(playerPosition);
            // Within 24 units of the guide point the speech anchor moves to the guide; otherwise
            // it sits 5 tiles above the player.
            _hud!.LocalSpeechAnchor = _world.IsTown && playerPosition.DistanceSquaredTo(_townView.PointAboveHeritageGuide()) <= 24f * 24f
                ? _playerMotion.TownGuideSpeechAnchor()
                : player.GlobalPosition - new Vector2(0f, 5f * Arena.TilePixels);
            _hud.PresentSpeechBubbles();

            var rank = player.RenderedLevel;
            var titleIndex = player.RenderedTitleIndex;
            _pvpPlayerCount = 1;

            var tutorialReveal = player.RenderedTutorialReveal;
            // Nearness to UpStone uses squared distance, so 24 units is compared as 576.
            UpStone.UpdateAfterPresentationSynchronization(
                newlyPlaced: false,
                localPlayerIsNearby: player.RenderPosition.DistanceSquaredTo(
                    new Vector2(_world.UpStone.X, _world.UpStone.Y)) <= 24f * 24f,
                activating: false);
            // Geometry is rebuilt only when the stored value differs from ulong.MaxValue minus the
            // current revision.
            if (!_world.IsTown && ulong.MaxValue - UpStone.RevisionFor(_world, tutorialReveal) != _presentationGeometryHash)
            {
                _presentationGeometryHash = ulong.MaxValue - UpStone.RevisionFor(_world, tutorialReveal);
                _dungeonArena!.SetGeometry(_world.ReconstructCollisionMap(), _world.Width);
                _dungeonArena.SetUpStone(UpStone.PositionIfPlaced(_world, tutorialReveal), active: false);
            }
            _hud!.BotStatusMask = statusMask;
            _hud.BotRank = rank;
            _hud.BotTitleIndex = titleIndex;
            _hud.BotClassIndex = player.RenderedSelectedClassIndex;
        }

        // View visibility is reapplied from the town flag on every call.
        _townView!.Visible = _world.IsTown;
        _dungeonArena!.Visible = !_world.IsTown;
        _simulationRoot!.SimulationLayerVisible = !_world.IsTown;
        if (_redPortal != null) _redPortal.Visible = !_world.IsTown;
        if (_world.IsTown)
        {
            if (player != null) _actors.SetBotPosition(player.RenderPosition);
            if (_hud != null) _hud.LocalSpeechAnchor = _playerMotion.TownGuideSpeechAnchor();
            _hud?.PresentSpeechBubbles();
        }
        // The pass is skipped on a call that switched scenes. Otherwise it runs while refreshes
        // remain, or when the camera has moved more than 32 units since the previous call; a
        // 40-unit move gives 1600 > 1024.
        if (!sceneChanged)
        {
            var cameraVisibilityChange = _lastVisibilityCameraPosition.DistanceSquaredTo(observerPosition);
            var entityVisibilityChanged = _visibilityRefreshRemaining > 0
                || cameraVisibilityChange > 32f * 32f;
            // Stored on every call without a scene switch, so the movement test measures motion
            // since that call, not since the last pass.
            _lastVisibilityCameraPosition = observerPosition;
            if (entityVisibilityChanged)
            {
                // Creatures are included in town, or when the red portal layer is not showing.
                var creaturesVisible = _world.IsTown || _redPortal?.LayerVisible != true;
                // Projectile and ability relevance are both min(max(radius, max focal distance),
                // required radius).
                var projectileRelevance = Mathf.Min(
                    Mathf.Max(boundaryRadius, GameCamera.MaximumFocalDistanceFromArenaCenter),
                    Arena.RequiredVisibilityRadiusWorldUnits);
                var abilityRelevance = projectileRelevance;
                UpdateEntityVisibility(
                    boundaryRadius,
                    includeCreatures: creaturesVisible,
                    includeProjectiles: ViewportSelectiveCuller.ShouldAdvanceProjectiles(cameraVisibilityChange, projectileRelevance),
                    includeAbilities: ViewportSelectiveCuller.ShouldAdvanceAbilities(cameraVisibilityChange, abilityRelevance, _combat.ActiveCount));
            }
        }
        // The rune render list is rebuilt from scratch from every actor on each call, so removed
        // actors drop out.
        _renderRuneEntities.Clear();
        var rune08ModeActive = Runes.Rune08ActivationState.Shared.ModeIsActive;
        var selectedRune08Entity = Runes.Rune08ActivationState.Shared.SelectedEntityId;
        for (var index = _actors.EntityCount - 1; index >= 0; index--)
        {
            var actor = _actors.Actors[index];
            // Active overfires visibility makes an actor visible on every bit; otherwise its
            // critical mask applies.
            ulong visibleMask = actor.Snapshot.OverfiresVisibilityActive
                ? ulong.MaxValue
                : actor.Snapshot.OverfiresCriticalVisibilityMask;
            if (Runes.Rune08ActivationState.Participates(visibleMask, Runes.Rune08ActivationState.ScreenTargetable(actor.Snapshot)))
                _renderRuneEntities.Add(new RuneRenderEntity(actor.EntityId,
                    actor.Position, actor.RenderPosition, visibleMask,
                    Runes.Rune08ActivationState.RecentlySelected(selectedRune08Entity, actor.EntityId), actor.Snapshot.DirectionX != 0f ||
                    actor.Snapshot.DirectionY != 0f, actor.Snapshot.CreatureTier, actor.Snapshot.CreatureKind));
        }
        KindnessRune.Configure(_renderRuneEntities, _truthsKnown, _localPlayer?.EntityId ?? 0, new Vector2(_world.UpStone.X, _world.UpStone.Y));
        _runeEffects.Configure(_renderRuneEntities, _actors.EntityCount, _truthsKnown, _simulationRoot, _localPlayer?.EntityId ?? 0, rune08ModeActive);
        // The UpStone tutorial counts as complete once the highest known rune is nonzero.
        var resultRune = RuneAuthorityRow.HighestKnownRune(_truthsKnown);
        UpStone.UpdateAfterPresentationSynchronization(
            tutorialComplete: resultRune != 0,
            newlyPlaced: false,
            localPlayerIsNearby: UpStone.LocalPlayerIsNearby(_world, _localPlayer?.RenderPosition ?? Vector2.Zero),
            activating: Runes.Rune02ActivationState.Shared.Active,
            tutorialStep: UpStone.TutorialStep(_truthsKnown, _world),
            resultRune: resultRune);
        _bloodDecals!.ObserveEntityCount(_actors.EntityCount);
    }

    /// <summary>
    /// Actors whose death presentation has a nonzero consumed start tick are freed and removed from
    /// the registry. The walk runs from the end, so removing the current entry does not disturb the
    /// actors still to be visited.
    /// </summary>
    private void SynchronizeActorDeathPresentation()
    {
        for (var index = _actors.EntityCount - 1; index >= 0; index--)
        {
            if (_actors.Actors[index] is not ILocalDeathPresentationInvalidatable actor
                || actor.DeathPresentationConsumedStartTick == 0) continue;
            actor.QueueFree();
            // Remove takes an entity id, so the interface is cast back to EntityActorView.
            _actors.Remove(((EntityActorView)actor).EntityId);
        }
    }

    /// <summary>
    /// Ring of recent audio sources. A new source id advances the cursor, wrapping modulo the ring
    /// length (7 → 0 with 8 slots), and resets that slot's persistence ticks. The same source
    /// repeating just updates the current slot.
    /// </summary>
    private void RememberAudioSource(uint sourceEntityId, Vector2 position)
    {
        if (sourceEntityId != _audioSources[_audioSourceCursor].EntityId)
        {
            _audioSourceCursor = (_audioSourceCursor + 1) % _audioSources.Length;
            _audioSources[_audioSourceCursor].PhysicsTicks = AudioSourcePersistenceTicks;
        }
        _audioSources[_audioSourceCursor].EntityId = sourceEntityId;
        _audioSources[_audioSourceCursor].Position = position;
    }

    /// <summary>
    /// Stops every active remote creature cue, empties the map, readies the first action of each
    /// remote state, and zeros the accumulators and counters. The ring is replaced with 8 fresh
    /// slots and the cursor returns to 0.
    /// </summary>
    private void ResetAudioPresentation()
    {
        foreach (var state in _remoteCreatureAudio.Values) state.ActiveCue?.Stop();
        _remoteCreatureAudio.Clear();
        foreach (var state in _remoteAudioStates) state.Actions[0].SetReady();
        _eliteAccumulator = 0;
        _bossAliveAccumulator = 0;
        _audioImpactCount = _audioLaunchCount = 0;
        _audioSources = new AudioSourceMemory[8];
        _audioSourceCursor = 0;
    }

    /// <summary>
    /// Advances per-creature audio pacing, walking creatures from the end of the pool. Bosses,
    /// combat creature kinds and all other kinds each follow their own rule.
    /// </summary>
    private void UpdateRemoteCombatAudio(double delta)
    {
        // Accumulators grow by delta and stop at 1 s. At 0.016 s per call, the boss accumulator
        // passes 0.25 after 16 calls.
        _eliteAccumulator = Mathf.Min(_eliteAccumulator + delta, 1f);
        _bossAliveAccumulator = Mathf.Min(_bossAliveAccumulator + delta, 1f);
        for (var index = _creatures.ActiveCount - 1; index >= 0; index--)
        {
            var actor = _creatures.At(index);
            var entityId = actor.EntityId;
            var kind = actor.CreatureKind;
            if (kind == CreatureKind.Boss)
            {
                // A boss counts as alerted while the accumulator is below 0.25.
                actor.SetAlertedBossMovementState(_bossAliveAccumulator < 0.25);
                // Until its state exists, the loop cue plays on every call, and the state is
                // created only once the accumulator reaches 0.25.
                if (!_remoteCreatureAudio.TryGetValue(entityId, out var bossState))
                {
                    if (_bossAliveAccumulator >= 0.25)
                        _remoteCreatureAudio.Add(entityId, new RemoteCreatureAudioState(entityId, actor.Position));
                    PlayAudio(actor, "boss_arrival_loop", AudioSurface.Boss, "Boss");
                    continue;
                }
                bossState.Position = actor.Position;
                // While the dwell is still running nothing plays; once it ends, the loop plays
                // when the action starts.
                if (bossState.Actions[0].AdvanceDwell(delta)) {}
                else if (bossState.Actions[0].TryStart()) PlayAudio(actor, "boss_arrival_loop", AudioSurface.Boss, "Boss");
                continue;
            }

            if (kind is CreatureKind.Monster or CreatureKind.Elite or CreatureKind.MinorBoss or CreatureKind.Mandatory)
            {
                // The tier is clamped to 1..9, so tier 0 counts as depth 1 and tier 12 as depth 9.
                var eliteDepth = Mathf.Clamp((int)actor.Snapshot.CreatureTier, 1, 9);
                if (!_remoteCreatureAudio.TryGetValue(entityId, out var eliteState))
                {
                    eliteState = new RemoteCreatureAudioState(entityId, actor.Position, eliteDepth);
                    _remoteCreatureAudio.Add(entityId, eliteState);
                }
                else if (eliteState.ArrivalDepth != eliteDepth)
                {
                    // A depth change corrects the state and plays the tempered cue, using the
                    // arrival cue number as the variant, then advances the sound variant.
                    eliteState.CorrectDepth(eliteDepth);
                    PlayAudio(actor, "player_stat_tempered", AudioSurface.Dungeon, ((int)eliteState.ArrivalCue).ToString());
                    actor.AdvanceSoundVariant();
                }
                eliteState.Position = actor.Position;
                if (eliteState.Actions[0].AdvanceDwell(delta)) {}
                else if (eliteState.Actions[0].TryStart())
                {
                    PlayAudio(actor, eliteState.CurrentArrivalCue(), AudioSurface.Dungeon, ((int)eliteState.ArrivalCue).ToString());
                    actor.AdvanceSoundVariant();
                }
                continue;
            }

            // Other kinds need a state whose entity id matches and whose arrival cue equals the
            // creature kind; without one the creature is skipped.
            RemoteCreatureAudioState? creatureState = null;
            foreach (var state in _remoteAudioStates)
            {
                if (state.EntityId != entityId || state.ArrivalCue != kind) continue;
                creatureState = state; break;
            }
            if (creatureState == null) continue;
            creatureState.Position = actor.Position;
            // The spawn dwell counts down by delta to 0 before any spawn cue can play.
            if (creatureState.SpawnDwellRemaining > 0)
            {
                creatureState.SpawnDwellRemaining = Mathf.Max(0d, creatureState.SpawnDwellRemaining - delta);
                continue;
            }
            // The spawn cue plays only when an action is active and has no time remaining. NPCs
            // use the arn cue while the missed Dana spawn list is non-empty.
            if (creatureState.Actions[0].ActiveIndex < 0 || creatureState.Actions[0].ActiveRemaining > 0d) continue;
            PlayAudio(actor,
                kind == CreatureKind.Npc && _townDanaSpawnMissed is { Count: > 0 }
                    ? "dungeon_creature_spawn_arn" : "dungeon_creature_spawn", AudioSurface.Dungeon, actor.SoundVariant);
        }
    }
}
