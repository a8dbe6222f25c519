/*
 * Presentation side of the client world: turns the local player's equipped runes into visual ids,
 * unregisters predicted and networked effect, projectile and creature views when they finish,
 * switches the scene between town and dungeon, copies local and remote player state onto actor
 * views each frame with downed and death effects, and shows pooled rune reaction views culled
 * against the camera. Views are registered in dictionaries keyed by prediction sequence or entity
 * id, and removal checks reference identity so a newer view stored under the same key stays
 * registered. Tick estimates add a one-way latency, derived from the reported RTT, to the render
 * clock's server tick.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.Gameplay;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace EvreLor.Gameplay
{
	public partial class ClientWorld : Node2D
    {
        /// <summary>
        /// Finds the equipped slot for the ability that owns this rune kind and matches either the
        /// slot's primary or secondary kind. An index outside the equipped array, including a
        /// negative one, yields false.
        /// </summary>
        private bool HasLocalRune(RuneKind kind)
        {
            int runeIndex = AbilityCatalog.ToIndex(RuneDefinition.For(kind).AbilityId);
            if (runeIndex < 0 || runeIndex >= _localEquippedRunes.Length)
            {
                return false;
            }
            EquippedRune equipped = _localEquippedRunes[runeIndex];
            return equipped.Kind == kind || equipped.SecondaryKind == kind;
        }

        /// <summary>
        /// Each ability checks its runes in a fixed order and the first equipped match wins, so
        /// when a slot holds two listed kinds the one checked earlier picks the visual. Abilities
        /// not listed, or with none of their listed runes equipped, return null.
        /// </summary>
        private ushort? RuneVisualFor(ushort abilityId)
        {
            switch (abilityId)
            {
                case AbilityCatalog.ShieldId:
                    if (HasLocalRune(RuneKind.Aegis)) return 202;
                    if (HasLocalRune(RuneKind.PulseWard)) return 209;
                    if (HasLocalRune(RuneKind.RetaliationCore)) return 215;
                    if (HasLocalRune(RuneKind.WardBloom)) return 220;
                    if (HasLocalRune(RuneKind.Bulwark)) return 231;
                    break;
                case AbilityCatalog.FireNovaId:
                    if (HasLocalRune(RuneKind.IceNova)) return 201;
                    if (HasLocalRune(RuneKind.VolcanicNova)) return 210;
                    if (HasLocalRune(RuneKind.SparkNova)) return 216;
                    if (HasLocalRune(RuneKind.VortexNova)) return 227;
                    break;
                case AbilityCatalog.InfernoVolleyId:
                    if (HasLocalRune(RuneKind.Inferno)) return 205;
                    if (HasLocalRune(RuneKind.SunLance)) return 211;
                    if (HasLocalRune(RuneKind.HunterStar)) return 217;
                    if (HasLocalRune(RuneKind.EmberStorm)) return 229;
                    break;
                case AbilityCatalog.FlameDashId:
                    if (HasLocalRune(RuneKind.Dash)) return 206;
                    if (HasLocalRune(RuneKind.EmberTrail)) return 212;
                    if (HasLocalRune(RuneKind.RiftStone)) return 218;
                    if (HasLocalRune(RuneKind.TempestDash)) return 223;
                    if (HasLocalRune(RuneKind.ZephyrStep)) return 226;
                    if (HasLocalRune(RuneKind.BlinkStep)) return 232;
                    break;
                case AbilityCatalog.ArcaneBeamId:
                    if (HasLocalRune(RuneKind.Beam)) return 203;
                    if (HasLocalRune(RuneKind.PrismBeam)) return 208;
                    if (HasLocalRune(RuneKind.FocusPrism)) return 214;
                    if (HasLocalRune(RuneKind.SiphonBeam)) return 224;
                    if (HasLocalRune(RuneKind.TridentBeam)) return 230;
                    break;
                case AbilityCatalog.PrimaryId:
                    if (HasLocalRune(RuneKind.Primary)) return 204;
                    if (HasLocalRune(RuneKind.PiercingSpark)) return 207;
                    if (HasLocalRune(RuneKind.Markstone)) return 213;
                    if (HasLocalRune(RuneKind.SeekerBolt)) return 225;
                    if (HasLocalRune(RuneKind.FrostBolt)) return 219;
                    if (HasLocalRune(RuneKind.Contagion)) return 228;
                    break;
            }
            return null;
        }

        private void OnPredictedEffectFinished(PredictedAbilityView view)
        {
            // The handler is detached first so the view cannot report to this world again after it
            // leaves the registries.
            view.Finished -= OnPredictedEffectFinished;
            // Only drop the entry if it still points at this view; a newer prediction may already
            // own the same sequence number.
            if (_predictedEffects.TryGetValue(view.Sequence, out PredictedAbilityView? activeView) && ReferenceEquals(activeView, view))
            {
                _predictedEffects.Remove(view.Sequence);
            }
            // A bound entity id of zero means the view was never registered by entity, so that
            // lookup is skipped.
            if (view.BoundEntityId != 0 && _predictedEffectEntities.TryGetValue(view.BoundEntityId, out PredictedAbilityView? boundView) && ReferenceEquals(boundView, view))
            {
                _predictedEffectEntities.Remove(view.BoundEntityId);
            }
            _activePredictedEffects.Remove(view);
        }

        private void OnAbilityEffectFinished(NetworkAbilityEffectView view)
        {
            UnregisterAbilityEffect(view);
        }

        /// <summary>
        /// Detaches both event handlers, stops remote beam audio for beam views, and removes the
        /// map entry only when it still refers to this view. The cull cursor is passed by reference
        /// so the removal can adjust it; the view itself is not freed here.
        /// </summary>
        private void UnregisterAbilityEffect(NetworkAbilityEffectView view)
        {
            view.Finished -= OnAbilityEffectFinished;
            view.Resolved -= OnAbilityEffectResolved;
            if (view.Kind == EntityKind.Beam)
            {
                _combatAudio?.StopRemoteBeam(view.EntityId);
            }
            if (_abilityEntities.TryGetValue(view.EntityId, out NetworkAbilityEffectView? active) && ReferenceEquals(active, view))
            {
                _abilityEntities.Remove(view.EntityId);
            }
            RemoveCullView(_abilityCullOrder, view, ref _abilityCullCursor);
        }

        private void ClearAbilityEffects()
        {
            // Snapshot the union of registered and cull-ordered views before clearing, with
            // Distinct so a view present in both is handled once.
            NetworkAbilityEffectView[] views = _abilityEntities.Values.Concat(_abilityCullOrder).Distinct().ToArray();
            _abilityEntities.Clear();
            _abilityCullOrder.Clear();
            _offscreenAbilityScratch.Clear();
            _abilityCullCursor = 0;
            foreach (NetworkAbilityEffectView view in views)
            {
                // Views freed elsewhere are skipped, since touching their events or state would
                // fail.
                if (!GodotObject.IsInstanceValid(view))
                {
                    continue;
                }
                view.Finished -= OnAbilityEffectFinished;
                view.Resolved -= OnAbilityEffectResolved;
                if (view.Kind == EntityKind.Beam)
                    _combatAudio?.StopRemoteBeam(view.EntityId);
                // Only queue a free once; a view already queued is left alone.
                if (!view.IsQueuedForDeletion())
                    view.QueueFree();
            }
        }

        /// <summary>
        /// A projectile may be registered under three keys: predicted by sequence, predicted by
        /// entity id, and authoritative by entity id. A zero sequence or id means that key was
        /// never used, and each removal requires the stored view to be this one. The view is
        /// released whatever was found.
        /// </summary>
        private void OnProjectileFinished(NetworkProjectileView view)
        {
            if (view.PredictionSequence != 0
                && _predictedAbilities.TryGetValue(view.PredictionSequence, out NetworkProjectileView? predicted)
                && ReferenceEquals(predicted, view))
            {
                _predictedAbilities.Remove(view.PredictionSequence);
            }
            if (view.EntityId != 0
                && _predictedProjectiles.TryGetValue(view.EntityId, out NetworkProjectileView? predictedProjectile)
                && ReferenceEquals(predictedProjectile, view))
            {
                _predictedProjectiles.Remove(view.EntityId);
            }
            if (view.EntityId != 0
                && _projectiles.TryGetValue(view.EntityId, out NetworkProjectileView? projectile)
                && ReferenceEquals(projectile, view))
            {
                _projectiles.Remove(view.EntityId);
            }
            ReleaseProjectile(view);
        }

        private void OnCreatureFinished(NetworkEntityView view)
        {
            // Removal is skipped when another view has already taken this entity id; the finished
            // view is still released.
            if (view.EntityId != 0
                && _creatures.TryGetValue(view.EntityId, out NetworkEntityView? current)
                && ReferenceEquals(current, view))
            {
                _creatures.Remove(view.EntityId);
            }
            ReleaseCreature(view);
        }

        private void OnCreatureDeathFallback(NetworkEntityView view)
        {
            // The set records each fragmented entity id, so a repeated fallback for the same
            // creature returns here and the effect plays once.
            if (!_fragmentedEntityIds.Add(view.EntityId))
            {
                return;
            }
            // With no death texture the burst is skipped, but the view still begins its fragment
            // death.
            Texture2D? texture = view.DeathTexture;
            if (texture is not null)
            {
                ShowDeathEffect(
                    new DeathPresentationRequest(
                    texture,
                    view.Position,
                    view.DeathTextureSize,
                    DeathImpactProfile.Standard,
                    view.EntityId,
                    Vector2.Zero,
                    Partial: false,
                    Boss: view.IsBoss,
                    false,
                    TextureRotation: view.DeathTextureRotation,
                    VisualId: view.VisualId));
            }
            view.BeginFragmentDeath();
        }

        private Node2D? ResolveImpactTarget(uint targetEntityId)
        {
            if (targetEntityId == 0)
            {
                return null;
            }
            // The high bit marks a player entity id, matching PlayerEntityId; the low 31 bits are
            // the peer id, so 0x80000005 resolves to peer 5's actor view. Any other id is looked
            // up among creatures, and a miss returns null.
            if ((targetEntityId & 0x80000000u) != 0)
            {
                long peerId = targetEntityId & 0x7FFFFFFFu;
                return _actorViews.GetValueOrDefault(peerId);
            }
            return _creatures.GetValueOrDefault(targetEntityId);
        }

        /// <summary>
        /// Counts as local when the projectile runs on the estimated timeline, is still predicted,
        /// or has a route tombstone whose expiry in engine milliseconds has not passed yet. Id zero
        /// is never a source.
        /// </summary>
        private bool IsLocalProjectileSource(uint entityId)
        {
            if (entityId == 0)
            {
                return false;
            }
            return (_projectiles.TryGetValue(entityId, out NetworkProjectileView? projectile) && projectile.UsesEstimatedTimeline)
                || _predictedProjectiles.ContainsKey(entityId)
                || (_localProjectileRouteTombstones.TryGetValue(entityId, out ulong expiry) && expiry > Time.GetTicksMsec());
        }

        /// <summary>
        /// Negative inputs are clamped to zero. Half the RTT is converted to 60 Hz ticks, rounded
        /// and capped at 12: 100 ms RTT gives 50 ms, which is 3 ticks, while 500 ms would give 15
        /// and is capped to 12.
        /// </summary>
        private void UpdateNetworkTiming(double estimatedRttMsec, double jitterMsec = 0)
        {
            _networkRttMsec = Math.Max(0, estimatedRttMsec);
            _networkJitterMsec = Math.Max(0, jitterMsec);
            // The server's RTT estimator reports the full path RTT. Keep a diagnostic copy for timing
            // headroom calculations, but spend packet/render budget only on the one direction that creates
            // this client's remote-view latency.
            _estimatedOneWayTicks = (uint)Math.Clamp(Math.Round(_networkRttMsec * 0.5 * 60.0 / 1000), 0, 12);
        }

        /// <summary>
        /// Takes the front entry of the first non-empty queue in dictionary enumeration order and
        /// keeps the total counter in step. Returns false only when every queue is empty.
        /// </summary>
        private bool TryDropOldestUnknownSnapshot()
        {
            foreach (Queue<BufferedEntitySnapshot> queue in _unknownSnapshots.Values)
            {
                if (queue.TryDequeue(out _))
                {
                    _unknownSnapshotCount--;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Render clock's estimated server tick sequence plus the one-way latency, used for timers
        /// the server decides.
        /// </summary>
        private uint EstimatedAuthoritativeServerTick() => _renderClock.EstimatedServerTickSequence + _estimatedOneWayTicks;

        private double EstimatedAuthoritativeTimelineTick() => _renderClock.EstimatedServerTick + _estimatedOneWayTicks;

        private void ForwardInput(InputCommand command) => InputProduced?.Invoke(command);

        /// <summary>
        /// Stamps the tick the player was viewing when the ability fired, floored to a whole tick
        /// (123.7 becomes 123); before the render clock has a positive tick the stamp is 0.
        /// </summary>
        private void ForwardAbility(AbilityCommand command)
        {
            uint viewTick = _renderClock.RenderTick > 0
                ? (uint)Math.Floor(_renderClock.RenderTick)
                : 0;
            AbilityProduced?.Invoke(command with { ViewServerTick = viewTick });
        }

        /// <summary>
        /// The inventory panel is told the region on every call, before the early return. The rest
        /// runs only when the phase or the geometry content hash changes, so repeated calls for the
        /// same region do not rebuild the collision mirror or snap the camera.
        /// </summary>
        private void SwitchRegion(DungeonPhase phase)
        {
            bool town = phase == DungeonPhase.Town;
            _inventoryPanel?.SetRegion(town);
            DungeonGeometryDefinition geometry = phase == DungeonPhase.Town
                ? TownDefinition.Default.Geometry
                : ActiveDungeonGeometry();
            if (_presentationPhase == phase && _presentationGeometryHash == geometry.ContentHash)
            {
                return;
            }
            _presentationGeometryHash = geometry.ContentHash;
            // True when entering a non-town phase from town or from no phase yet; the pattern test
            // binds before the &&.
            bool leavingTown = _presentationPhase is null or DungeonPhase.Town
                && phase != DungeonPhase.Town;
            _presentationPhase = phase;
            if (_dungeonArena is not null)
            {
                ResetLightingFade(_dungeonArena);
                if (leavingTown)
                    _dungeonArena.SetDebugGridVisible(false);
                _dungeonArena.Visible = !town;
                // Hidden scenes are also disabled so their nodes stop processing while out of
                // view.
                _dungeonArena.ProcessMode = town
                    ? ProcessModeEnum.Disabled
                    : ProcessModeEnum.Inherit;
            }
            if (_townView is not null)
            {
                ResetLightingFade(_townView);
                _townView.Visible = town;
                _townView.ProcessMode = town
                    ? ProcessModeEnum.Inherit
                    : ProcessModeEnum.Disabled;
            }
            // Town decorations follow the town view's visibility and processing state.
            foreach (CanvasItem decoration in _townDecorations)
            {
                ResetLightingFade(decoration);
                decoration.Visible = town;
                decoration.ProcessMode = town
                    ? ProcessModeEnum.Inherit
                    : ProcessModeEnum.Disabled;
            }
            DungeonGeometryDefinition simulationGeometry = town
                ? TownDefinition.Default.Geometry
                : ActiveDungeonGeometry();
            // The local player gets the active-dungeon flag only in the Active phase, not in other
            // dungeon phases.
            _localPlayer?.SetRegion(simulationGeometry, !town && phase == DungeonPhase.Active);
            if (_simulationRoot is not null)
            {
                // The collision mirror is rebuilt for each region change; the old one is queued
                // for freeing before its replacement is added.
                _collisionMirror?.QueueFree();
                _collisionMirror = new ArenaCollisionView(simulationGeometry)
                {
                    Name = town ? "TownCollisionMirror" : "DungeonCollisionMirror"
                };
                _simulationRoot.AddChild(_collisionMirror);
            }
            _camera?.SetPresentationArena(simulationGeometry.Arena, town);
            // Snapping avoids the camera gliding across the gap between the old and new arena.
            _camera?.SnapToTarget();
        }

        private DungeonGeometryDefinition ActiveDungeonGeometry()
        {
            // Non-PvP dungeons use the default layout.
            if (_dungeonState.DungeonKind != DungeonKind.Pvp)
            {
                return DungeonGeometryDefinition.Default;
            }
            // A member count of 2 or 4 recorded from team data takes precedence; otherwise the
            // live player count is used. More than two players selects the team arena, so three
            // players with no team data get the team layout and two get the duel.
            int playerCount = _pvpPlayerCount is 2 or 4 ? _pvpPlayerCount : _players.Count;
            return playerCount > 2 ? PvpArenaDefinition.Team : PvpArenaDefinition.Duel;
        }

        public void ApplyPvpTeams(IReadOnlyList<PvpMemberState> members)
        {
            // Names are applied first so they are cached even for players whose actor views don't
            // exist yet.
            ApplyPlayerNames(members.Select(member => (member.PlayerId, member.DisplayName)));
            if (members.Count is 2 or 4)
            {
                _pvpPlayerCount = members.Count;
            }
            // Only actor views that already exist are tinted here; any team other than red or blue
            // gets white.
            foreach (PvpMemberState member in members)
            {
                if (_actorViews.TryGetValue(member.PlayerId, out TopDownActorView? actor))
                {
                    actor.Modulate = member.Team switch
                    {
                        PvpTeam.Red => new Color("ff8b8b"),
                        PvpTeam.Blue => new Color("78c7ff"),
                        _ => Colors.White
                    };
                }
            }
        }

        /// <summary>
        /// Depth-first walk over the whole subtree, resetting every lightweight light it finds, the
        /// root included.
        /// </summary>
        private static void ResetLightingFade(Node root)
        {
            if (root is LightweightEnvironmentLight2D light)
            {
                light.ResetFade();
            }
            foreach (Node child in root.GetChildren())
            {
                ResetLightingFade(child);
            }
        }

        /// <summary>
        /// Does nothing when the actor container is missing or the peer already has a view. Cached
        /// display names and titles are applied at creation, so a view made after that data arrived
        /// still shows it.
        /// </summary>
        private void AddActorView(long peerId, Color color)
        {
            if (_actors is null || _actorViews.ContainsKey(peerId))
            {
                return;
            }
            TopDownActorView actor = new(peerId, color, peerId == _localPeerId)
            {
                Name = $"ActorView_{peerId}"
            };
            if (_playerDisplayNames.TryGetValue(peerId, out string? displayName))
            {
                actor.SetDisplayName(displayName);
            }
            if (_playerDallevexTitles.TryGetValue(peerId, out bool dallevexTitle))
            {
                actor.SetDallevexSlayerTitle(dallevexTitle);
            }
            _actorViews.Add(peerId, actor);
            _actors.AddChild(actor, true);
        }

        private void ApplyPlayerNames(IEnumerable<(long PlayerId, string DisplayName)> names)
        {
            // Id zero and blank names are skipped. Trimmed names are cached for views created
            // later and pushed to any view that already exists.
            foreach ((long playerId, string displayName) in names)
            {
                if (playerId == 0 || string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }
                string normalized = displayName.Trim();
                _playerDisplayNames[playerId] = normalized;
                if (_actorViews.TryGetValue(playerId, out TopDownActorView? actor))
                {
                    actor.SetDisplayName(normalized);
                }
            }
        }

        /// <summary>
        /// Actor views are updated from each player controller; peers without a view are skipped,
        /// and remote players are skipped until their first state arrives. Only the local player
        /// drives the camera target.
        /// </summary>
        private void SynchronizePresentation()
        {
            foreach ((long peerId, Node2D player) in _players)
            {
                if (!_actorViews.TryGetValue(peerId, out TopDownActorView? actor))
                {
                    continue;
                }
                if (player is LocalPlayerController local)
                {
                    // In the Failed phase downed status is ignored, so the actor goes through the
                    // death path instead of staying downed.
                    bool downed = local.StatusFlags.HasFlag(PlayerStatusFlags.Downed)
                        && _dungeonState.Phase != DungeonPhase.Failed;
                    SynchronizeActorDeathPresentation(peerId, actor, local.IsAlive, downed);
                    actor.Visible = local.IsAlive || downed;
                    // Render the locally held deterministic position, not the newest spatial segment.
                    // Remote snapshots may intentionally be a few ticks behind on the receiving client.
                    NetVector2 actorPosition = local.PresentationWorldPosition;
                    actor.ApplyWorldState(
                        actorPosition,
                        local.WorldVelocity,
                        local.VisualAim,
                        NetVector2.Zero);
                    // Local ability timers are compared against the estimated authoritative tick,
                    // matching the locally predicted state.
                    actor.ApplyAbilityState(
                        local.PresentationStatusFlags,
                        local.ShieldEndsAtTick,
                        local.UltimateEndsAtTick,
                        local.DashEndsAtTick,
                        EstimatedAuthoritativeServerTick());
                    actor.SetVitals(local.Health, local.MaxHealth);
                    actor.SetTownCampfireOpacity(TownActorOpacity(actorPosition));
                    _camera?.SetTarget(actorPosition, local.WorldVelocity);
                }
                else if (player is RemotePlayerController remote && remote.HasState)
                {
                    bool downed = remote.StatusFlags.HasFlag(PlayerStatusFlags.Downed)
                        && _dungeonState.Phase != DungeonPhase.Failed;
                    SynchronizeActorDeathPresentation(peerId, actor, remote.Alive, downed);
                    actor.Visible = remote.Alive || downed;
                    actor.ApplyWorldState(
                        remote.WorldPosition,
                        remote.WorldVelocity,
                        remote.Aim,
                        NetVector2.Zero);
                    // Remote state is rendered delayed, so its timers are compared against the
                    // estimated server tick minus the render delay.
                    actor.ApplyAbilityState(
                        remote.StatusFlags,
                        remote.ShieldEndsAtTick,
                        remote.UltimateEndsAtTick,
                        remote.DashEndsAtTick,
                        _renderClock.EstimatedServerTickSequence - (uint)_renderClock.DelayTicks);
                    actor.SetVitals(remote.Health, remote.MaxHealth);
                    actor.SetTownCampfireOpacity(TownActorOpacity(remote.WorldPosition));
                }
            }
        }

        /// <summary>
        /// Handles three cases: downed, alive, and dead. Becoming downed records a synthetic lethal
        /// event for the peer and plays a partial death burst; a later death consumes that event to
        /// play the full burst once; coming back alive clears the downed or death look and forgets
        /// the event.
        /// </summary>
        private void SynchronizeActorDeathPresentation(
            long peerId,
            TopDownActorView actor,
            bool alive,
            bool downed)
        {
            if (downed)
            {
                // The burst and event are created only on the transition into downed; later frames
                // only restate the flag.
                if (!actor.IsDownedPresentation)
                {
                    // The event id mixes the player's entity id with the current tick, so separate
                    // downings of the same player get different ids.
                    uint downedEventId = PlayerEntityId(peerId) ^ EstimatedAuthoritativeServerTick();
                    CombatEventMessage lethal = new(
                        downedEventId,
                        EstimatedAuthoritativeServerTick(),
                        0,
                        PlayerEntityId(peerId),
                        1,
                        DamageKind.Normal,
                        new NetVector2(actor.Position.X, actor.Position.Y),
                        0,
                        true,
                        CombatEventFlags.None);
                    _playerLethalEvents[peerId] = lethal;
                    Texture2D? texture = VisualCatalog.TryLoadPlayerTexture();
                    if (texture is not null)
                    {
                        ShowDeathEffect(
                        new DeathPresentationRequest(
                            texture,
                            actor.Position,
                            new Vector2(50, 48),
                            DeathImpactProfile.Standard,
                            downedEventId,
                            Vector2.Zero,
                            Partial: true,
                            TextureRotation: actor.DeathTextureRotation));
                    }
                }
                actor.SetDownedPresentation(true);
                return;
            }
            if (alive)
            {
                // Holds while the last applied world snapshot is strictly older than the lethal
                // event's tick in wrapping sequence order.
                if (_playerLethalEvents.TryGetValue(peerId, out CombatEventMessage lethal)
                    && _lastWorldSnapshotTick != lethal.ServerTick
                    && !SequenceMath.IsNewer(_lastWorldSnapshotTick, lethal.ServerTick))
                {
                    // A short UDP tail can deliver recovery before the bounded lethal
                    // event. Recovery remains authoritative, but the newer event owns
                    // the brief defeat presentation until its own snapshot is visible.
                    return;
                }
                if (actor.IsDownedPresentation || actor.IsFullDeathPresentation)
                {
                    actor.SetDownedPresentation(false);
                }
                _playerLethalEvents.Remove(peerId);
                return;
            }
            // A full death needs a prior downed look and a stored lethal event; Remove consumes
            // the event, so the full burst plays once per downing.
            if (!actor.IsDownedPresentation
                || !_playerLethalEvents.Remove(peerId, out CombatEventMessage lethalEvent))
            {
                return;
            }
            Texture2D? deathTexture = VisualCatalog.TryLoadPlayerTexture();
            if (deathTexture is not null)
            {
                ShowDeathEffect(
                    new DeathPresentationRequest(
                        deathTexture,
                        actor.Position,
                        new Vector2(50, 48),
                        CombatEventFlagExtensions.DeathImpact(lethalEvent.Flags),
                        lethalEvent.EventId ^ 0xD1E5,
                        Vector2.Zero,
                        Partial: false,
                        TextureRotation: actor.DeathTextureRotation));
            }
            actor.BeginFullDeathPresentation();
        }

        /// <summary>
        /// Outside town actors are fully opaque. In town the distance to the nearest campfire is
        /// scaled by 48 and passed through smoothstep into a 0.66 to 1.0 range: at a campfire 0.66,
        /// at 24 units factor 0.5 gives 0.83, at 48 or more 1.0. With no campfires the distance
        /// stays at MaxValue and opacity is 1.0.
        /// </summary>
        private float TownActorOpacity(NetVector2 position)
        {
            if (_dungeonState.Phase != DungeonPhase.Town)
                return 1.0f;
            float nearest = float.MaxValue;
            foreach (NetVector2 campfire in TownDefinition.Default.CampfirePositions)
                nearest = Mathf.Min(nearest, (position - campfire).Length);
            float factor = Math.Clamp(nearest / 48.0f, 0.0f, 1.0f);
            return 0.66f + 0.34f * factor * factor * (3.0f - 2.0f * factor);
        }

        /// <summary>
        /// Returns null unless the local player is alive with the beam presentation active and has
        /// a finite aim longer than 0.01. The muzzle sits at the presentation position pushed out
        /// along the normalized aim.
        /// </summary>
        private NetworkAbilityEffectView.BeamMuzzlePose? LocalBeamMuzzle()
        {
            if (_localPlayer is null || !_localPlayer.IsAlive || !_localPlayer.IsBeamPresentationActive)
                return null;
            NetVector2 aim = _localPlayer.VisualAim;
            if (!aim.IsFinite || aim.LengthSquared <= 0.0001f)
                return null;
            Vector2 direction = new Vector2(aim.X, aim.Y).Normalized();
            return new NetworkAbilityEffectView.BeamMuzzlePose(
                ToGodot(_localPlayer.PresentationWorldPosition) + direction * ArcaneBeamAbilityConfig.MuzzleOffset, direction);
        }

        private NetVector2 LocalPresentationOrigin()
        {
            return _localPlayer is null
                ? NetVector2.Zero
                : _localPlayer.PresentationWorldPosition;
        }

        /// <summary>
        /// Unsigned modulo keeps the index inside the palette even for a negative peer id.
        /// </summary>
        private static Color ColorFor(long peerId)
            => PlayerColors[(int)((ulong)peerId % (ulong)PlayerColors.Length)];

        /// <summary>
        /// Sets the high bit that ResolveImpactTarget uses to recognize players.
        /// </summary>
        private static uint PlayerEntityId(long peerId)
            => 0x80000000u | (uint)peerId;

        private static Vector2 ToGodot(NetVector2 value) => new(value.X, value.Y);

        public int ActiveRuneReactionCount => _activeRuneEffects.Count;
        /// <summary>
        /// Counts every reaction activated; the shown code only ever increments it.
        /// </summary>
        public int PresentedRuneReactionCount { get; private set; }

        /// <summary>
        /// Batches from another run, or arriving before the actor container exists, are ignored.
        /// Event ids are deduplicated through a set paired with a FIFO history of 4096 ids, so the
        /// oldest ids are forgotten and could be accepted again. An id is marked seen before any
        /// filter below, so a filtered event is not reconsidered if resent.
        /// </summary>
        public void ApplyRuneEffects(RuneEffectBatch batch)
        {
            if (batch.RunId != _runId || _actors is null)
                return;
            foreach (RuneEffectEvent effect in batch.Events)
            {
                if (!_seenRuneEffects.Add(effect.EventId))
                    continue;
                _runeEffectHistory.Enqueue(effect.EventId);
                // Trims the history back to 4096 entries, removing the oldest ids from the set as
                // well.
                while (_runeEffectHistory.Count > 4096)
                    _seenRuneEffects.Remove(_runeEffectHistory.Dequeue());
                if (effect.Kind == RuneEffectKind.Dash)
                    continue; // Authoritative sprite, fade, and cue already own this presentation.
                if (effect.Kind == RuneEffectKind.Push
                    && effect.AbilityId is AbilityCatalog.FireNovaId or AbilityCatalog.InfernoVolleyId
                    && effect.PrimaryRune != RuneKind.TempestDash
                    && effect.SecondaryRune != RuneKind.TempestDash)
                    continue; // Fixed active-wind presentation owns this predicted Primary/Secondary read.
                // Keep bounded catch-up and expire reaction views on the authoritative clock.
                // A remote fast-forward frame can be hundreds of milliseconds long, but valid
                // pickup/status reactions must still appear after the snapshot arrives.
                if (_renderClock.EstimatedServerTick - _renderClock.Unwrap(effect.ServerTick) > 180)
                    continue;
                if (!IsRuneEffectVisible(effect))
                    continue;
                // At 96 active reactions a new one appears only if an active Dash reaction can be
                // finished to make room; otherwise the event is dropped.
                if (_activeRuneEffects.Count >= 96)
                {
                    RuneReactionView? expendable = _activeRuneEffects.FirstOrDefault(
                        view => view.Effect?.Kind == RuneEffectKind.Dash);
                    if (expendable is null)
                        continue;
                    FinishRuneEffect(expendable);
                }
                // Finished views are reused from the pool before new nodes are created.
                RuneReactionView view = _runeEffectPool.Count > 0
                    ? _runeEffectPool.Dequeue()
                    : CreateRuneReaction();
                // Once 16 or more reactions are already active, new ones use reduced detail.
                view.ReducedDetail = _activeRuneEffects.Count >= 16;
                _activeRuneEffects.Add(view);
                view.Activate(effect, _renderClock);
                PresentedRuneReactionCount++;
            }
        }

        /// <summary>
        /// With no camera everything counts as visible. The visible world rectangle is the viewport
        /// size divided by zoom, centered on the camera, and grown by a 160 unit margin; a 1280x720
        /// viewport at zoom 2 gives half extents of 320x180. The effect's bounds span source and
        /// target, grown by its radius or at least 24, and a touching edge counts as overlap.
        /// </summary>
        private bool IsRuneEffectVisible(RuneEffectEvent effect)
        {
            if (_camera is null) return true;
            Vector2 zoom = _camera.Zoom;
            Vector2 halfExtents = GetViewportRect().Size / new Vector2(
                Math.Max(0.001f, zoom.X),
                Math.Max(0.001f, zoom.Y)) * 0.5f;
            Rect2 visible = new(_camera.GlobalPosition - halfExtents, halfExtents * 2.0f);
            Rect2 cullBounds = visible.Grow(160f);
            Vector2 source = new(effect.SourcePosition.X, effect.SourcePosition.Y);
            Vector2 target = new(effect.TargetPosition.X, effect.TargetPosition.Y);
            Rect2 effectBounds = new Rect2(source, Vector2.Zero)
                .Expand(target)
                .Grow(Math.Max(24f, effect.Radius));
            return cullBounds.Intersects(effectBounds, true);
        }

        /// <summary>
        /// Requires the actor container, which ApplyRuneEffects checks first. The Finished handler
        /// is attached once at creation and kept while the view sits in the pool, so reuse does not
        /// subscribe again.
        /// </summary>
        private RuneReactionView CreateRuneReaction()
        {
            RuneReactionView view = new();
            _actors!.AddChild(view);
            view.Finished += FinishRuneEffect;
            return view;
        }

        private void FinishRuneEffect(RuneReactionView view)
        {
            // Remove fails for a view that isn't active, so finishing the same view twice, such as
            // eviction followed by its own Finished event, does nothing the second time.
            if (!_activeRuneEffects.Remove(view)) return;
            view.Visible = false;
            view.SetProcess(false);
            // Hidden, paused views are kept for reuse up to 96; any beyond that are freed.
            if (_runeEffectPool.Count < 96)
                _runeEffectPool.Enqueue(view);
            else
                view.QueueFree();
        }
    }
}
