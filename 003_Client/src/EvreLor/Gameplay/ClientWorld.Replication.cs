/*
 * Applies replicated server messages for the current run to the client's presentation state.
 * Entity baselines create or adopt views for creatures, projectiles and ability effects. Snapshots
 * go straight to those views, or wait in a bounded per-entity buffer until a baseline arrives.
 * Exits record tombstones and suppression before views are scheduled to leave. Messages for other
 * run ids are dropped, while a newer dungeon state is parked until ApplyRunTransition clears
 * per-run state through EnsureRun and replays parked baselines. ApplyAbilityResolved matches local
 * predictions to server entity ids, and ExpireUnknownSnapshots and FinalizeDueEntityExits prune
 * buffers, suppressions and due exits by wall-clock milliseconds and render-clock ticks.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using EvreLor.Audio;
using EvreLor.UI;

namespace EvreLor.Gameplay;

public partial class ClientWorld
{
	/// <summary>
	/// This method does no run id check of its own; ApplyRunTransition only passes batches whose
	/// RunId matches the new run.
	/// </summary>
	private void ApplyCurrentRunEntityBaseline(EntityBaselineBatch batch)
	{
		foreach (EntityBaseline baseline in batch.Entities)
		{
			// An interest-leave exit that is older than this baseline means the entity came back
			// into interest. The tombstone, suppression and pending exit are cleared, and any exit
			// already scheduled on live views is cancelled so they stay. Killed exits, and
			// baselines not newer than the tombstone, fall through to the suppression check
			// instead.
			if (_exitTombstones.TryGetValue(baseline.EntityId, out EntityExit tombstone)
				&& tombstone.Reason == EntityExitReason.InterestLeave
				&& SequenceMath.IsNewer(batch.ServerTick, tombstone.ServerTick))
			{
				_pendingEntityExits.Remove(baseline.EntityId);
				_exitTombstones.Remove(baseline.EntityId);
				_suppressedEntityIds.Remove(baseline.EntityId);
				_suppressionExpiryMsec.Remove(baseline.EntityId);
				if (_creatures.TryGetValue(baseline.EntityId, out NetworkEntityView creatureView))
				{
					creatureView.CancelExit();
				}
				if (_projectiles.TryGetValue(baseline.EntityId, out NetworkProjectileView projectileView))
				{
					projectileView.CancelExit();
				}
				if (_abilityEntities.TryGetValue(baseline.EntityId, out NetworkAbilityEffectView abilityView))
				{
					abilityView.CancelExit();
				}
			}
			else if (_suppressedEntityIds.Contains(baseline.EntityId))
			{
				// Entities that exited and did not re-enter are ignored, so a late baseline cannot
				// bring back a removed view.
				continue;
			}

			// The baseline is stored even when _actors is null; views are only created once the
			// actor container exists.
			_baselines[baseline.EntityId] = baseline;
			if (_actors is not null)
			{
				if (baseline.Kind == EntityKind.Creature
					&& !_creatures.ContainsKey(baseline.EntityId))
				{
					// Creature views are not built here. HashSet.Add returns false for an id that
					// is already queued, so repeated baselines enqueue it only once, together with
					// the server tick it arrived on.
					if (_pendingCreatureViewIds.Add(baseline.EntityId))
					{
						_pendingCreatureViews.Enqueue(new PendingCreatureView(
							baseline.EntityId,
							batch.ServerTick));
					}
				}
				else
				{
					if (baseline.Kind == EntityKind.Projectile
						&& !_projectiles.ContainsKey(baseline.EntityId))
					{
						NetworkProjectileView view;
						// A local prediction that ApplyAbilityResolved already bound to this
						// entity id is adopted here, rather than spawning a second view for the
						// same projectile.
						if (_predictedProjectiles.Remove(baseline.EntityId, out NetworkProjectileView predictedView))
						{
							view = predictedView;
							view.AttachBaseline(baseline, batch.ServerTick, EstimatedAuthoritativeTimelineTick());
						}
						else
						{
							// The local player's primary shot, with no bound prediction, starts
							// from the local presentation origin so it lines up with where the
							// player is drawn.
							bool localPredictedSource = baseline.AbilityId == AbilityCatalog.PrimaryId
								&& baseline.OwnerEntityId == PlayerEntityId(_localPeerId);
							view = AcquireBaselineProjectile(
								baseline,
								batch.ServerTick,
								localPredictedSource ? LocalPresentationOrigin() : null);
						}
						_projectiles.Add(baseline.EntityId, view);
						// Audio is queued only here, when a projectile view is first added,
						// because the ContainsKey guard above skips repeated baselines.
						QueueProjectileAudio(baseline, batch.ServerTick);
					}
					else if (baseline.Kind is EntityKind.GroundArea or EntityKind.Beam)
					{
						if (!_abilityEntities.ContainsKey(baseline.EntityId))
						{
							// Only the local player's beams track LocalBeamMuzzle; all other beams
							// get no muzzle callback.
							Func<NetworkAbilityEffectView.BeamMuzzlePose?> beamMuzzle = baseline.Kind == EntityKind.Beam
								&& baseline.OwnerEntityId == PlayerEntityId(_localPeerId)
									? LocalBeamMuzzle
									: null;
							NetworkAbilityEffectView view = new(
								baseline,
								batch.ServerTick,
								_renderClock,
								beamMuzzle)
							{
								Name = $"AbilityEffect_{baseline.EntityId}",
							};
							view.Finished += OnAbilityEffectFinished;
							view.Resolved += OnAbilityEffectResolved;
							_abilityEntities.Add(baseline.EntityId, view);
							_abilityCullOrder.Add(view);
							_actors.AddChild(view);
							// Once the authoritative effect is in the tree, a predicted effect
							// that was bound to the same id is removed at once.
							if (_predictedEffectEntities.Remove(baseline.EntityId, out PredictedAbilityView predictedView))
							{
								predictedView.DismissImmediately();
							}
						}
					}

					// This is reached only for entities that are not a newly queued creature.
					// Snapshots that arrived before the view existed are replayed in arrival
					// order, and a queued creature keeps its buffer until its view exists.
					if (_unknownSnapshots.Remove(baseline.EntityId, out Queue<BufferedEntitySnapshot> snapshots))
					{
						// The global buffered count is kept in step with the per-entity queues it
						// limits.
						_unknownSnapshotCount -= snapshots.Count;
						foreach (BufferedEntitySnapshot snapshot in snapshots)
						{
							PushKnownSnapshot(snapshot.ServerTick, snapshot.Snapshot);
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Plays a ranged-launch cue only for an unranked ordinary creature whose rank is known. The
	/// shot must have non-zero velocity, be visible, and be at most 15 ticks old when received. Its
	/// 950-pixel path, widened to a 160-pixel corridor, must also threaten the local listener.
	/// </summary>
	private void PresentCreatureProjectileLaunch(EntityBaseline baseline, uint receivedAtServerTick)
	{
		AudioSourceInfo source = AudioSource(baseline.OwnerEntityId);
		if (_localPlayer is null
			|| source.Kind != EntityKind.Creature
			|| !source.RankKnown
			|| source.Ranked
			|| baseline.InitialVelocity.LengthSquared < 0.001f)
		{
			return;
		}
		// The IsNewer guard keeps the unsigned subtraction from wrapping. For example, received
		// 120 and spawned 100 gives an age of 20, which is over 15, so the cue is skipped.
		if (SequenceMath.IsNewer(receivedAtServerTick, baseline.SpawnTick)
			&& receivedAtServerTick - baseline.SpawnTick > 15)
		{
			return;
		}
		Vector2 launchPosition = ToGodot(baseline.Position);
		if (!IsCombatEffectVisible(baseline.Position))
		{
			return;
		}
		Vector2 launchDirection = ToGodot(baseline.InitialVelocity).Normalized();
		const float launchRange = 950f;
		Vector2 launchEndpoint = launchPosition + launchDirection * launchRange;
		Vector2 listenerPosition = ToGodot(_localPlayer.PresentationWorldPosition);
		const float corridorWidth = 160f;
		if (!CombatAudioPolicy.CorridorThreatens(
			launchPosition.X,
			launchPosition.Y,
			launchEndpoint.X,
			launchEndpoint.Y,
			listenerPosition.X,
			listenerPosition.Y,
			corridorWidth))
		{
			return;
		}
		// The owner id goes in the high 32 bits and the spawn tick in the low bits, so one
		// creature's launches on different ticks key separately. For example, owner 5 at tick 100
		// gives 0x0000000500000064.
		ulong sourceId = ((ulong)baseline.OwnerEntityId << 32) | baseline.SpawnTick;
		PlayAudio(
			CombatAudioCue.CreatureRanged,
			sourceId,
			launchPosition,
			Godot.Time.GetTicksMsec() / 1000.0,
			normalCreature: true,
			remotePlayer: false,
			ranked: false);
	}

	public void ApplyEntitySnapshot(
		EntitySnapshotBatch batch,
		ulong receivedAtMsec)
	{
		if (batch.RunId != _runId)
		{
			return;
		}
		// The render clock observes every current-run batch before any entity in it is filtered
		// out.
		_renderClock.Observe(batch.ServerTick, receivedAtMsec);
		foreach (EntitySnapshot snapshot in batch.Entities)
		{
			// A suppressed entity is skipped unless it has a pending exit and this batch is not
			// newer than that exit. This lets snapshots up to the exit tick keep feeding a view
			// that is still leaving.
			if (_suppressedEntityIds.Contains(snapshot.EntityId)
				&& (!_pendingEntityExits.TryGetValue(snapshot.EntityId, out EntityExit exit)
					|| SequenceMath.IsNewer(batch.ServerTick, exit.ServerTick)))
			{
				continue;
			}
			if (PushKnownSnapshot(batch.ServerTick, snapshot))
			{
				continue;
			}
			if (!_unknownSnapshots.TryGetValue(snapshot.EntityId, out Queue<BufferedEntitySnapshot> snapshots))
			{
				snapshots = new Queue<BufferedEntitySnapshot>();
				_unknownSnapshots.Add(snapshot.EntityId, snapshots);
			}
			// Each entity buffers at most 8 snapshots; the oldest are dropped first.
			while (snapshots.Count >= 8
				&& snapshots.TryDequeue(out _))
			{
				_unknownSnapshotCount--;
			}
			// Across all entities the buffer is held under 512, dropping the oldest until below
			// the limit or nothing more can be dropped.
			while (_unknownSnapshotCount >= 512 && TryDropOldestUnknownSnapshot())
			{
			}
			// Buffered lifetime is 4×RTT plus 2×jitter, clamped to 1000–2500 ms. For example, RTT
			// 150 with jitter 40 gives 680, raised to 1000; RTT 400 with jitter 100 gives 1800.
			ulong expiresAt = (ulong)Math.Clamp(
				(4.0 * _networkRttMsec) + (2.0 * _networkJitterMsec),
				1000.0,
				2500.0);
			snapshots.Enqueue(new BufferedEntitySnapshot(
				Godot.Time.GetTicksMsec() + expiresAt,
				batch.ServerTick,
				snapshot));
			_unknownSnapshotCount++;
		}
	}

	public void ApplyEntityExit(EntityExitBatch batch)
	{
		if (batch.RunId != _runId)
		{
			return;
		}
		foreach (EntityExit exit in batch.Exits)
		{
			// An exit is applied only if its tick is newer than the tombstone already held, so
			// duplicates and reordered older exits are skipped.
			if (_exitTombstones.TryGetValue(exit.EntityId, out EntityExit previous)
				&& !SequenceMath.IsNewer(exit.ServerTick, previous.ServerTick))
			{
				continue;
			}
			RememberAudioSource(exit.EntityId);
			// The baseline is kept so FinalizeDueEntityExits can still play exit audio after the
			// entity is gone. Once 2048 are held, further ones are discarded.
			if (_baselines.Remove(exit.EntityId, out EntityBaseline removedBaseline)
				&& _audioExitBaselines.Count < 2048)
			{
				_audioExitBaselines[exit.EntityId] = removedBaseline;
			}
			_pendingCreatureViewIds.Remove(exit.EntityId);
			if (_unknownSnapshots.Remove(exit.EntityId, out Queue<BufferedEntitySnapshot> snapshots))
			{
				_unknownSnapshotCount -= snapshots.Count;
			}
			_suppressedEntityIds.Add(exit.EntityId);
			// MaxValue keeps ExpireUnknownSnapshots from lifting this suppression until
			// FinalizeDueEntityExits replaces it with a real deadline.
			_suppressionExpiryMsec[exit.EntityId] = ulong.MaxValue;
			_pendingEntityExits[exit.EntityId] = exit;
			_exitTombstones[exit.EntityId] = exit;
			Node2D impactTarget = ResolveImpactTarget(exit.TargetEntityId);
			if ((_projectiles.TryGetValue(exit.EntityId, out NetworkProjectileView exitingProjectile)
					&& exitingProjectile.UsesEstimatedTimeline)
				|| _predictedProjectiles.ContainsKey(exit.EntityId))
			{
				// Projectiles on the estimated local timeline get a 500 ms route tombstone, which
				// ExpireUnknownSnapshots removes when due.
				_localProjectileRouteTombstones[exit.EntityId] = Godot.Time.GetTicksMsec() + 500;
			}
			// Every view holding this id is told about the exit; each view acts on it when its own
			// timeline reaches the exit tick.
			if (_creatures.TryGetValue(exit.EntityId, out NetworkEntityView creatureView))
			{
				creatureView.ScheduleExit(exit);
			}
			if (_projectiles.TryGetValue(exit.EntityId, out NetworkProjectileView projectileView))
			{
				projectileView.ScheduleExit(exit, impactTarget);
			}
			if (_predictedProjectiles.TryGetValue(exit.EntityId, out NetworkProjectileView predictedProjectileView))
			{
				predictedProjectileView.ScheduleExit(exit, impactTarget);
			}
			if (_abilityEntities.TryGetValue(exit.EntityId, out NetworkAbilityEffectView abilityView))
			{
				abilityView.ScheduleExit(exit);
			}
		}
	}
	public void ApplyAbilityResolved(
		AbilityResolvedMessage message,
		double estimatedRttMsec)
	{
		if (message.RunId != _runId)
		{
			return;
		}
		// Network timing is refreshed from the supplied RTT before any tick is estimated.
		UpdateNetworkTiming(estimatedRttMsec, 0);
		uint receivedEstimatedTick = EstimatedAuthoritativeServerTick();
		// The resolution tick is the later of the estimated current tick and the server's stated
		// tick, compared with wraparound.
		uint estimatedResolutionTick = receivedEstimatedTick;
		if (SequenceMath.IsNewer(message.ResolvedAtServerTick, receivedEstimatedTick))
		{
			estimatedResolutionTick = message.ResolvedAtServerTick;
		}
		_localPlayer?.ApplyAbilityResolved(message, estimatedResolutionTick);
		if (message.AbilityId == AbilityCatalog.ArcaneBeamId
			&& message.Phase == AbilityCommandPhase.Press)
		{
			_combatAudio?.ResolveLocalBeam(
				message.Sequence,
				message.CastEntityId,
				message.Result == AbilityResult.Accepted);
			// If the beam entity's exit has already been reached on the render clock, its beam
			// audio is ended right away.
			if (_exitTombstones.TryGetValue(message.CastEntityId, out EntityExit beamExit)
				&& _renderClock.RenderReached(beamExit.ServerTick))
			{
				_combatAudio?.EndLocalBeamEntity(message.CastEntityId);
			}
		}
		// An accepted shot with a real entity id either gives way to an existing authoritative
		// view, or is bound and filed under the entity id so the coming baseline adopts it. An
		// exit that was received first is applied to it immediately. A rejection or an id of zero
		// calls Reject.
		if (_predictedAbilities.Remove(message.Sequence, out NetworkProjectileView predictedProjectile))
		{
			if (message.Result == AbilityResult.Accepted
				&& message.CastEntityId != 0)
			{
				if (_projectiles.ContainsKey(message.CastEntityId))
				{
					predictedProjectile.DismissImmediately();
				}
				else
				{
					predictedProjectile.Bind(
						message,
						EstimatedAuthoritativeTimelineTick());
					_predictedProjectiles[message.CastEntityId] = predictedProjectile;
					if (_pendingEntityExits.TryGetValue(
							message.CastEntityId,
							out EntityExit exit))
					{
						predictedProjectile.ScheduleExit(
							exit,
							ResolveImpactTarget(exit.TargetEntityId));
					}
				}
			}
			else
			{
				predictedProjectile.Reject();
			}
		}
		if (_predictedEffects.Remove(message.Sequence, out PredictedAbilityView predictedEffect))
		{
			if (message.Result == AbilityResult.Accepted
				&& message.CastEntityId != 0)
			{
				if (_abilityEntities.ContainsKey(message.CastEntityId))
				{
					predictedEffect.DismissImmediately();
					return;
				}
				// Filed under the entity id so the baseline dismisses it, or
				// FinalizeDueEntityExits resolves it as a success.
				predictedEffect.BindEntity(message.CastEntityId);
				_predictedEffectEntities[message.CastEntityId] = predictedEffect;
			}
			else
			{
				predictedEffect.Resolve(
					message.Result == AbilityResult.Accepted);
			}
		}
	}
	/// <summary>
	/// While a run switch is pending, a state for the same run replaces the parked one and older
	/// runs are ignored. Otherwise, a different run id that is not newer than the current one is
	/// dropped, unless no run has started yet (_runId is 0). A newer run is parked, with input
	/// blocked and earlier parked baselines discarded.
	/// </summary>
	public void ApplyDungeonState(DungeonStateMessage state)
	{
		if (_pendingRunState is DungeonStateMessage pending)
		{
			if (state.RunId == pending.RunId)
			{
				_pendingRunState = state;
				return;
			}
			if (!SequenceMath.IsNewer(state.RunId, pending.RunId))
			{
				return;
			}
		}
		else if (_runId != 0
			&& state.RunId != _runId
			&& !SequenceMath.IsNewer(state.RunId, _runId))
		{
			return;
		}
		if (state.RunId != _runId)
		{
			_pendingRunBaselines.Clear();
			_pendingRunState = state;
			SetGameplayInputBlocked(true);
			SetCombatActionInputBlocked(true);
			return;
		}
		ApplyCurrentRunDungeonState(state);
	}

	/// <summary>
	/// EnsureRun must reset the old run before the state is applied and the parked baselines are
	/// replayed. Baselines for any other run are discarded.
	/// </summary>
	private void ApplyRunTransition(DungeonStateMessage state)
	{
		EnsureRun(state.RunId);
		_pendingRunState = null;
		ApplyCurrentRunDungeonState(state);
		foreach (EntityBaselineBatch batch in _pendingRunBaselines)
		{
			if (batch.RunId == state.RunId)
			{
				ApplyCurrentRunEntityBaseline(batch);
			}
		}
		_pendingRunBaselines.Clear();
	}

	private void ApplyCurrentRunDungeonState(DungeonStateMessage state)
	{
		_dungeonState = state;
		_dungeonArena?.SetGeometry(ActiveDungeonGeometry());
		// In Active, gameplay input is blocked only during a PvP match that has not reached its
		// result. Completed unblocks it, and other phases leave it unchanged.
		if (state.Phase == DungeonPhase.Active
			&& (_editorPanel?.IsOpen ?? false))
		{
			_editorPanel.Close();
		}
		if (state.Phase == DungeonPhase.Active)
		{
			bool pvpDuel = state.DungeonKind == DungeonKind.Pvp
				&& _pvpPhase != PvpPhase.Result;
			SetGameplayInputBlocked(pvpDuel);
		}
		else if (state.Phase == DungeonPhase.Completed)
		{
			SetGameplayInputBlocked(false);
		}
		SwitchRegion(state.Phase);
		// Combat actions are blocked outside Active and during an unresolved PvP match.
		SetCombatActionInputBlocked(
			state.Phase != DungeonPhase.Active
			|| (state.DungeonKind == DungeonKind.Pvp
				&& _pvpPhase != PvpPhase.Result));
		_dungeonArena?.ApplyDungeon(state.DungeonKind, state.Stage);
		_hud?.UpdateDungeon(state);
	}
	public void ApplyCombatEvents(CombatEventBatch batch)
	{
		if (batch.RunId != _runId)
		{
			return;
		}
		// Without an actor container, the whole batch is dropped, including its audio and death
		// presentation.
		if (_actors is null)
		{
			return;
		}
		foreach (CombatEventMessage message in batch.Events)
		{
			// Hits from the local player's own projectiles are timed on the estimated local
			// timeline; all other hits use the buffered remote one.
			PresentationTimeline timeline = IsLocalProjectileSource(
					message.SourceEntityId)
				? PresentationTimeline.EstimatedLocal
				: PresentationTimeline.BufferedRemote;
			if (_creatures.TryGetValue(message.TargetEntityId, out NetworkEntityView creature))
			{
				creature.ScheduleCombatEvent(message, timeline);
			}
			AcquireCombatEffect(message, timeline);
			QueueCombatAudio(message);
			if (message.TargetDied)
			{
				PresentLethalCombatEvent(message);
			}
		}
	}

	private void PresentLethalCombatEvent(CombatEventMessage message)
	{
		// Each lethal event is presented once, keyed by EventId.
		if (!_presentedDeathEvents.Add(message.EventId))
		{
			return;
		}
		Vector2 target = new(
			message.TargetPosition.X,
			message.TargetPosition.Y);
		Node2D impactSource = ResolveImpactTarget(message.SourceEntityId);
		// The impact points from the source node to the target, or is zero when the source cannot
		// be resolved.
		Vector2 impactDirection = impactSource is null
			? Vector2.Zero
			: target - impactSource.Position;
		// The high bit marks a player target, and the low 31 bits are the peer id. For example,
		// 0x80000007 is peer 7. The lethal event is recorded even when no view or texture is
		// available.
		if ((message.TargetEntityId & 0x80000000u) != 0)
		{
			long peerId = message.TargetEntityId & 0x7FFFFFFFu;
			_playerLethalEvents[peerId] = message;
			if (!_actorViews.TryGetValue(peerId, out TopDownActorView actorView))
			{
				return;
			}
			Texture2D texture = VisualCatalog.TryLoadPlayerTexture();
			if (texture is null)
			{
				return;
			}
			// Outside PvP, a player is shown as a partial downed shatter that can recover. In PvP,
			// the full death presentation is shown instead.
			bool shardRecovery = _dungeonState.DungeonKind
				!= DungeonKind.Pvp;
			actorView.SetDownedPresentation(shardRecovery);
			if (!shardRecovery)
			{
				actorView.BeginFullDeathPresentation();
			}
			ShowDeathEffect(new DeathPresentationRequest(
				texture,
				actorView.Position,
				new Vector2(50f, 48f),
				message.Flags.DeathImpact(),
				message.EventId,
				impactDirection,
				Partial: shardRecovery,
				Boss: false,
				Player: true,
				actorView.DeathTextureRotation));
			return;
		}
		if (!_creatures.TryGetValue(message.TargetEntityId, out NetworkEntityView creatureView)
			|| creatureView.DeathTexture is not Texture2D deathTexture)
		{
			return;
		}
		// Marking the creature fragmented makes its view skip the exit fade and the death
		// fallback.
		_fragmentedEntityIds.Add(message.TargetEntityId);
		ShowDeathEffect(new DeathPresentationRequest(
			deathTexture,
			creatureView.Position,
			creatureView.DeathTextureSize,
			message.Flags.DeathImpact(),
			message.EventId,
			impactDirection,
			Partial: false,
			Boss: creatureView.IsBoss,
			Player: false,
			creatureView.DeathTextureRotation,
			VisualId: creatureView.VisualId));
		creatureView.BeginFragmentDeath();
	}
	public bool TryPrimaryAbility()
	{
		return _localPlayer?.TryPrimaryAbility() ?? false;
	}

	public bool TryAbility(ushort abilityId)
	{
		// Ability input is refused while the inventory or character stats panel is visible;
		// TryPrimaryAbility has no such gate.
		return !InventoryVisible
			&& !CharacterStatsVisible
			&& (_localPlayer?.TryAbility(abilityId, AbilityCommandPhase.Press) ?? false);
	}

	public bool TryAbility(
		ushort abilityId,
		AbilityCommandPhase phase)
	{
		return !InventoryVisible
			&& !CharacterStatsVisible
			&& (_localPlayer?.TryAbility(abilityId, phase) ?? false);
	}

	public void ToggleInventory()
	{
		_characterStatsPanel?.Close();
		_inventoryPanel?.Toggle();
	}

	public bool CloseTransientPanel()
	{
		// The stats panel is closed first, and the inventory is tried only if the stats panel was
		// not open. Returns whether anything closed.
		if (_characterStatsPanel?.Close() == true)
		{
			return true;
		}
		return _inventoryPanel?.Close() ?? false;
	}

	public void SetAgentMove(NetVector2? move)
	{
		_agentMove = move;
		if (_localPlayer is not null)
		{
			_localPlayer.AgentMoveOverride = move;
		}
	}

	public void SetAgentAim(NetVector2? worldTarget)
	{
		_agentAim = worldTarget;
		if (_localPlayer is not null)
		{
			_localPlayer.AgentAimTarget = worldTarget;
		}
	}

	private void EnsureRun(uint runId)
	{
		// Does nothing for the current run. Otherwise every per-run collection is cleared, remote
		// players are removed and the local player is kept, and then the new run id is set.
		if (_runId == runId)
		{
			return;
		}
		ReleaseAllCreatures();
		ReleaseAllProjectiles();
		ClearAbilityEffects();
		ClearActiveCombatEffects();
		_creatures.Clear();
		_pendingCreatureViews.Clear();
		_pendingCreatureViewIds.Clear();
		_projectiles.Clear();
		ResetEntityPresentationTracking();
		_baselines.Clear();
		_unknownSnapshots.Clear();
		_unknownSnapshotCount = 0;
		_suppressedEntityIds.Clear();
		_suppressionExpiryMsec.Clear();
		_pendingEntityExits.Clear();
		_audioExitBaselines.Clear();
		ResetAudioPresentation();
		_exitTombstones.Clear();
		_localProjectileRouteTombstones.Clear();
		// Loops over a copy, so the loop is unaffected if finishing an effect changes
		// _activeDeathEffects.
		foreach (DeathFragmentEffectView effect in _activeDeathEffects.ToArray())
		{
			OnDeathEffectFinished(effect);
		}
		_presentedDeathEvents.Clear();
		_fragmentedEntityIds.Clear();
		_playerLethalEvents.Clear();
		_bloodDecals?.Clear();
		// Distinct ensures a view found in both dictionaries is freed only once.
		foreach (PredictedAbilityView predicted in _predictedEffects.Values
			.Concat(_predictedEffectEntities.Values)
			.Distinct())
		{
			predicted.QueueFree();
		}
		_predictedAbilities.Clear();
		_predictedProjectiles.Clear();
		_predictedEffects.Clear();
		_predictedEffectEntities.Clear();
		_activePredictedEffects.Clear();
		// Peer ids are collected before any RemovePlayer call, so _players is not enumerated while
		// players are removed.
		_peerIdScratch.Clear();
		foreach (long peerId in _players.Keys)
		{
			if (peerId != _localPeerId)
			{
				_peerIdScratch.Add(peerId);
			}
		}
		foreach (long peerId in _peerIdScratch)
		{
			RemovePlayer(peerId);
		}
		_runId = runId;
		_combatAudio?.Reset(runId);
		_hasWorldSnapshot = false;
		_lastWorldSnapshotTick = 0;
		_renderClock.Reset(0);
		_localPlayer?.ResetForRun();
	}

	private bool PushKnownSnapshot(
		uint serverTick,
		EntitySnapshot snapshot)
	{
		// Routes a snapshot to a view of its own kind; projectiles try the authoritative view
		// first, then a bound prediction. Returns false when no view exists, so the caller buffers
		// the snapshot.
		if (snapshot.Kind == EntityKind.Creature
			&& _creatures.TryGetValue(snapshot.EntityId, out NetworkEntityView creatureView))
		{
			creatureView.PushSnapshot(serverTick, snapshot);
			return true;
		}
		if (snapshot.Kind == EntityKind.Projectile
			&& _projectiles.TryGetValue(snapshot.EntityId, out NetworkProjectileView projectileView))
		{
			projectileView.PushSnapshot(
				serverTick,
				snapshot,
				EstimatedAuthoritativeTimelineTick());
			return true;
		}
		if (snapshot.Kind == EntityKind.Projectile
			&& _predictedProjectiles.TryGetValue(
				snapshot.EntityId,
				out NetworkProjectileView predictedView))
		{
			predictedView.PushSnapshot(
				serverTick,
				snapshot,
				EstimatedAuthoritativeTimelineTick());
			return true;
		}
		if ((snapshot.Kind == EntityKind.GroundArea
			 || snapshot.Kind == EntityKind.Beam)
			&& _abilityEntities.TryGetValue(snapshot.EntityId, out NetworkAbilityEffectView abilityView))
		{
			abilityView.PushSnapshot(serverTick, snapshot);
			return true;
		}
		return false;
	}

	private void ExpireUnknownSnapshots()
	{
		ulong nowMsec = Godot.Time.GetTicksMsec();
		_entityIdScratch.Clear();
		foreach (KeyValuePair<uint, Queue<BufferedEntitySnapshot>> item in _unknownSnapshots)
		{
			uint entityId = item.Key;
			Queue<BufferedEntitySnapshot> snapshots = item.Value;
			// Within each queue, expired entries are removed from the front until one is still
			// live; empty queues are then removed.
			while (snapshots.TryPeek(out BufferedEntitySnapshot pending)
				&& pending.ExpiresAtMsec <= nowMsec)
			{
				snapshots.Dequeue();
				_unknownSnapshotCount--;
			}
			if (snapshots.Count == 0)
			{
				_entityIdScratch.Add(entityId);
			}
		}
		foreach (uint entityId in _entityIdScratch)
		{
			_unknownSnapshots.Remove(entityId);
		}
		_entityIdScratch.Clear();
		foreach (KeyValuePair<uint, ulong> item in _suppressionExpiryMsec)
		{
			// Suppressions still at MaxValue wait for FinalizeDueEntityExits. A finite expiry that
			// has passed lifts the suppression together with the tombstone, after which a new
			// baseline is accepted again.
			if (item.Value != ulong.MaxValue && item.Value <= nowMsec)
			{
				_entityIdScratch.Add(item.Key);
			}
		}
		foreach (uint entityId in _entityIdScratch)
		{
			_suppressionExpiryMsec.Remove(entityId);
			_suppressedEntityIds.Remove(entityId);
			_exitTombstones.Remove(entityId);
		}
		_entityIdScratch.Clear();
		foreach (KeyValuePair<uint, ulong> item in _localProjectileRouteTombstones)
		{
			if (item.Value <= nowMsec)
			{
				_entityIdScratch.Add(item.Key);
			}
		}
		foreach (uint entityId in _entityIdScratch)
		{
			_localProjectileRouteTombstones.Remove(entityId);
		}
	}

	private void FinalizeDueEntityExits()
	{
		if (_pendingEntityExits.Count == 0)
		{
			return;
		}
		_entityIdScratch.Clear();
		foreach (KeyValuePair<uint, EntityExit> item in _pendingEntityExits)
		{
			// Predicted projectiles, and those on the estimated timeline, finish on the estimated
			// clock; every other entity waits for the render clock to reach its exit tick.
			bool ready = _predictedProjectiles.ContainsKey(item.Key)
				|| (_projectiles.TryGetValue(item.Key, out NetworkProjectileView projectileView)
					&& projectileView.UsesEstimatedTimeline)
					? _renderClock.EstimatedReached(item.Value.ServerTick)
					: _renderClock.RenderReached(item.Value.ServerTick);
			if (ready)
			{
				_entityIdScratch.Add(item.Key);
			}
		}
		// Suppression now lasts 500 ms past finalization, so late snapshots for the id are still
		// ignored for that long.
		ulong hideFromMsec = Godot.Time.GetTicksMsec() + 500;
		foreach (uint entityId in _entityIdScratch)
		{
			if (_pendingEntityExits.Remove(entityId, out EntityExit exit))
			{
				if (_audioExitBaselines.Remove(
					entityId,
					out EntityBaseline exitedBaseline))
				{
					PresentEntityExitAudio(exitedBaseline, exit);
				}
				_suppressionExpiryMsec[entityId] = hideFromMsec;
				// Only the dictionary entries are dropped here; each view ends through its own
				// scheduled exit.
				_creatures.Remove(entityId);
				_projectiles.Remove(entityId);
				_predictedProjectiles.Remove(entityId);
				_abilityEntities.Remove(entityId);
				if (_predictedEffectEntities.Remove(
					entityId,
					out PredictedAbilityView predicted))
				{
					predicted.Resolve(true);
				}
			}
		}
	}

	private void ShowPredictedAbility(AbilityCommand command)
	{
		if (_actors is null || _localPlayer is null)
		{
			return;
		}
		// The correction offset is added so the prediction starts where the player is actually
		// drawn.
		NetVector2 origin = _localPlayer.PresentationWorldPosition
			+ _localPlayer.PresentationCorrectionWorldOffset;
		Vector2 predictedSourcePosition = ToGodot(origin);
		double predictedStartedSeconds = Godot.Time.GetTicksMsec() / 1000.0;
		// Audio comes first. Any press other than the beam stops a running local beam; primary and
		// dash play one-shot cues keyed by command sequence; the beam starts on press and stops on
		// release.
		if (command.Phase == AbilityCommandPhase.Press
			&& command.AbilityId != AbilityCatalog.ArcaneBeamId)
		{
			_combatAudio?.StopLocalBeam(false);
		}
		if (command.Phase == AbilityCommandPhase.Press
			&& command.AbilityId == AbilityCatalog.PrimaryId)
		{
			PlayAudio(
				CombatAudioCue.PlayerPrimary,
				command.Sequence,
				predictedSourcePosition,
				predictedStartedSeconds,
				normalCreature: false,
				remotePlayer: false,
				ranked: false);
		}
		else if (command.Phase == AbilityCommandPhase.Press
				 && command.AbilityId == AbilityCatalog.FlameDashId)
		{
			PlayAudio(
				CombatAudioCue.PlayerDash,
				command.Sequence,
				predictedSourcePosition,
				predictedStartedSeconds,
				normalCreature: false,
				remotePlayer: false,
				ranked: false);
		}
		else if (command.Phase == AbilityCommandPhase.Press
				 && command.AbilityId == AbilityCatalog.ArcaneBeamId)
		{
			_combatAudio?.StartLocalBeam(new CombatAudioKey(
				_runId,
				CombatAudioCue.PlayerBeam,
				command.Sequence), predictedSourcePosition, predictedStartedSeconds);
		}
		else if (command.AbilityId == AbilityCatalog.ArcaneBeamId
				 && command.Phase == AbilityCommandPhase.Release)
		{
			_combatAudio?.StopLocalBeam(false);
		}
		if (command.Phase == AbilityCommandPhase.Press
			&& command.AbilityId != AbilityCatalog.ArcaneBeamId)
		{
			ResolvePredictedBeamEffects();
		}
		if (command.AbilityId == AbilityCatalog.PrimaryId
			&& command.Phase == AbilityCommandPhase.Press)
		{
			if (_actorViews.TryGetValue(_localPeerId, out TopDownActorView actorView))
			{
				actorView.NotifyPrimaryCast();
			}
			// No predicted projectile is made once 192 projectile views are active, though the
			// cast cue above still plays.
			if (_activeProjectileViews.Count >= 192)
			{
				return;
			}
			ushort visual = RuneVisualFor(command.AbilityId) ?? PrimaryAbilityConfig.VisualId;
			NetworkProjectileView predicted = AcquirePredictedProjectile(
				origin,
				command.Aim,
				command.AbilityId,
				visual,
				command.Sequence);
			// The projectile is keyed by command sequence, which ApplyAbilityResolved uses to
			// match it.
			_predictedAbilities[command.Sequence] = predicted;
			return;
		}
		if (command.AbilityId == AbilityCatalog.ArcaneBeamId
			&& command.Phase == AbilityCommandPhase.Release)
		{
			ResolvePredictedBeamEffects();
			return;
		}
		if (command.Phase != AbilityCommandPhase.Press)
		{
			return;
		}
		// At most 24 predicted effects are shown at once; extra presses get no effect view.
		if (_activePredictedEffects.Count >= 24)
		{
			return;
		}
		PredictedAbilityView predictedEffect = new(
			command,
			origin,
			command.AbilityId == AbilityCatalog.ArcaneBeamId
				? LocalBeamMuzzle
				: null,
			command.AbilityId == AbilityCatalog.FlameDashId
				? LocalPresentationOrigin
				: null,
			RuneVisualFor(command.AbilityId))
		{
			Name = $"PredictedAbility_{command.AbilityId}_{command.Sequence}",
		};
		predictedEffect.Finished += OnPredictedEffectFinished;
		_predictedEffects[command.Sequence] = predictedEffect;
		_activePredictedEffects.Add(predictedEffect);
		_actors.AddChild(predictedEffect);
	}

	private void ResolvePredictedBeamEffects()
	{
		// Beam predictions resolve as successes but stay in their dictionaries until they are
		// bound, finalized or finished.
		foreach (PredictedAbilityView view in _predictedEffects.Values)
		{
			if (view.AbilityId == AbilityCatalog.ArcaneBeamId)
			{
				view.Resolve(true);
			}
		}
		foreach (PredictedAbilityView view in _predictedEffectEntities.Values)
		{
			if (view.AbilityId == AbilityCatalog.ArcaneBeamId)
			{
				view.Resolve(true);
			}
		}
	}
}
