/*
 * Manages pooled views for combat effects, projectiles, creatures and death fragments, and routes
 * combat audio cues. Prewarm methods create views a few per call under a budget; acquire methods
 * take a pooled view or make one, register it in an active collection and, for creatures and
 * projectiles, in a cull-order list; release and finish handlers do the reverse. Each pool has a
 * cap, and views over the cap lose their event handlers and are freed. The audio methods filter
 * hit, dash, ground-resolve and exit events, and each one that plays goes through PlayAudio, which
 * keys the sound by run id, cue and identity.
 */
namespace EvreLor.Gameplay;

using TorlaRia.Shared.Protocol;
using Godot;

public partial class ClientWorld
{
	/// <summary>
	/// Builds at most budget views per call while prewarm work remains. For example, budget 3 with
	/// 5 remaining creates three views and leaves 2. Returns early when _actors is null because
	/// every new view is parented under it.
	/// </summary>
	private void PrewarmCombatEffects(int budget)
	{
		if (_actors == null)
			return;

		while (budget-- > 0 && _combatEffectPrewarmRemaining > 0)
		{
			_combatEffectPrewarmRemaining--;
			var view = CreateCombatEffectView();
			_combatEffectPool.Enqueue(view);
		}
	}

	/// <summary>
	/// Subscribing Finished is what later sends the view back to the pool through
	/// OnCombatEffectFinished. This is also the fallback when the pool is empty, and it has no null
	/// check on _actors.
	/// </summary>
	private CombatEffectView CreateCombatEffectView()
	{
		var view = new CombatEffectView(_renderClock) { Name = "CombatEffect" };
		view.Finished += OnCombatEffectFinished;
		_actors.AddChild(view);
		return view;
	}

	private void PrewarmProjectiles(int budget)
	{
		if (_actors == null)
			return;
		while (budget-- > 0 && _projectilePrewarmRemaining > 0)
		{
			_projectilePrewarmRemaining--;
			_projectilePool.Enqueue(CreateProjectileView());
		}
	}

	private void PrewarmCreatures(int budget)
	{
		if (_actors == null) return;
		while (budget-- > 0 && _creaturePrewarmRemaining > 0)
		{
			_creaturePrewarmRemaining--;
			_creaturePool.Enqueue(CreateCreatureView());
		}
	}

	/// <summary>
	/// ReleaseCreature detaches these same three handlers before freeing, so any handler added here
	/// must also be removed there.
	/// </summary>
	private NetworkEntityView CreateCreatureView()
	{
		var view = new NetworkEntityView(_renderClock) { Name = "CreaturePool" };
		view.Finished += OnCreatureFinished;
		view.DeathFallbackRequested += OnCreatureDeathFallback;
		view.PresentedActionChanged += OnCreatureActionChanged;
		_actors.AddChild(view);
		return view;
	}

	/// <summary>
	/// The view is added to both the active set and the cull order before Activate, so
	/// UpdateEntityVisibility and CullCreatures can see it.
	/// </summary>
	private NetworkEntityView AcquireCreature(EntityBaseline baseline, uint serverTick)
	{
		var view = _creaturePool.Count > 0 ? _creaturePool.Dequeue() : CreateCreatureView();
		_activeCreatureViews.Add(view);
		_creatureCullOrder.Add(view);
		view.Activate(baseline, serverTick);
		return view;
	}

	/// <summary>
	/// The failed Remove turns a second release of the same view into a no-op. Up to 128
	/// deactivated views are kept; above that the view is detached from its handlers and freed.
	/// </summary>
	private void ReleaseCreature(NetworkEntityView view)
	{
		if (!_activeCreatureViews.Remove(view))
			return;

		// Adjusts the round-robin cursor so the CullCreatures sweep does not skip a creature when
		// an earlier entry is removed.
		RemoveCullView(_creatureCullOrder, view, ref _creatureCullCursor);
		view.Deactivate();
		if (_creaturePool.Count < 128)
		{
			_creaturePool.Enqueue(view);
			return;
		}

		view.Finished -= OnCreatureFinished;
		view.DeathFallbackRequested -= OnCreatureDeathFallback;
		view.PresentedActionChanged -= OnCreatureActionChanged;
		view.QueueFree();
	}

	private DeathFragmentEffectView CreateDeathEffectView()
	{
		var view = new DeathFragmentEffectView { Name = "DeathFragments" };
		view.Finished += OnDeathEffectFinished;
		_actors.AddChild(view);
		return view;
	}

	/// <summary>
	/// The request is dropped, not queued, when there is no decal target, when the position is
	/// outside the padded camera rect, or when 24 effects are already running.
	/// </summary>
	private void ShowDeathEffect(DeathPresentationRequest request)
	{
		if (_bloodDecals is null || !IsCombatEffectVisible(new NetVector2(request.Position.X, request.Position.Y)))
			return;
		if (_activeDeathEffects.Count >= 24)
			return;
		var view = _deathEffectPool.Count > 0 ? _deathEffectPool.Dequeue() : CreateDeathEffectView();
		_activeDeathEffects.Add(view);
		view.Activate(request, _bloodDecals);
	}

	private void OnDeathEffectFinished(DeathFragmentEffectView view)
	{
		if (!_activeDeathEffects.Remove(view))
			return;
		view.Deactivate();
		// Keeps up to 32 idle death effects; extra ones are unsubscribed and freed.
		if (_deathEffectPool.Count < 32)
		{
			_deathEffectPool.Enqueue(view);
			return;
		}

		view.Finished -= OnDeathEffectFinished;
		view.QueueFree();
	}

	private void ReleaseAllCreatures()
	{
		// Iterates a copy because ReleaseCreature removes from _activeCreatureViews inside the
		// loop.
		foreach (var view in _activeCreatureViews.ToArray())
			ReleaseCreature(view);
	}

	private NetworkProjectileView CreateProjectileView()
	{
		var view = new NetworkProjectileView(_renderClock) { Name = "ProjectilePool" };
		view.Finished += OnProjectileFinished;
		_actors.AddChild(view);
		return view;
	}

	private NetworkProjectileView AcquirePredictedProjectile(NetVector2 origin, NetVector2 aim, ushort abilityId, ushort visualId, uint sequence)
	{
		var view = _projectilePool.Count > 0 ? _projectilePool.Dequeue() : CreateProjectileView();
		_activeProjectileViews.Add(view);
		_projectileCullOrder.Add(view);
		// Predicted projectiles start from the client's own origin and aim, and they carry the
		// prediction sequence.
		view.ActivatePredicted(origin, aim, abilityId, visualId);
		view.PredictionSequence = sequence;
		return view;
	}

	private NetworkProjectileView AcquireBaselineProjectile(EntityBaseline baseline, uint serverTick, NetVector2? presentationOrigin = null)
	{
		var view = _projectilePool.Count > 0 ? _projectilePool.Dequeue() : CreateProjectileView();
		_activeProjectileViews.Add(view);
		_projectileCullOrder.Add(view);
		view.ActivateBaseline(baseline, serverTick, presentationOrigin);
		return view;
	}

	private void ReleaseProjectile(NetworkProjectileView view)
	{
		if (!_activeProjectileViews.Remove(view))
			return;
		RemoveCullView(_projectileCullOrder, view, ref _projectileCullCursor);
		view.Deactivate();
		// The projectile pool keeps up to 192 views.
		if (_projectilePool.Count < 192)
		{
			_projectilePool.Enqueue(view);
			return;
		}

		view.Finished -= OnProjectileFinished;
		view.QueueFree();
	}

	private void ReleaseAllProjectiles()
	{
		foreach (var view in _activeProjectileViews.ToArray())
			ReleaseProjectile(view);
	}

	/// <summary>
	/// EstimatedLocal events are limited by MaxEstimatedLocalCombatEffects and all others by
	/// MaxRemoteCombatEffects. Events over the limit or off screen are discarded.
	/// </summary>
	private void AcquireCombatEffect(CombatEventMessage message, PresentationTimeline timeline)
	{
		int limit = timeline == PresentationTimeline.EstimatedLocal
			? MaxEstimatedLocalCombatEffects
			: MaxRemoteCombatEffects;
		if (_activeCombatEffects.Count >= limit || !IsCombatEffectVisible(message.TargetPosition))
			return;
		var view = _combatEffectPool.Count > 0 ? _combatEffectPool.Dequeue() : CreateCombatEffectView();
		_activeCombatEffects.Add(view);
		view.Activate(message, timeline);
	}

	/// <summary>
	/// Returns true when there is no camera. Otherwise it takes the camera rect in world units
	/// (viewport / zoom, with zoom clamped to at least 0.001) and pads it by 160 on each side.
	/// Example: viewport 1920x1080 at zoom 2 gives a half size of 480x270, so the rect starts at
	/// camera minus (640,430) and is 1280x860.
	/// </summary>
	private bool IsCombatEffectVisible(NetVector2 worldPosition)
	{
		if (_camera == null)
			return true;
		var viewportSize = GetViewport().GetVisibleRect().Size;
		Vector2 zoom = new(MathF.Max(0.001f, _camera.Zoom.X), MathF.Max(0.001f, _camera.Zoom.Y));
		Vector2 halfSize = viewportSize / zoom * 0.5f;
		Vector2 point = new(worldPosition.X, worldPosition.Y);
		var visibleRect = new Rect2(_camera.Position - halfSize - Vector2.One * 160f, halfSize * 2f + Vector2.One * 160f * 2f);
		return visibleRect.HasPoint(point);
	}

	/// <summary>
	/// Returns the view to a pool capped at 256. The result of Remove is not checked.
	/// </summary>
	private void OnCombatEffectFinished(CombatEffectView view)
	{
		_activeCombatEffects.Remove(view);
		if (_combatEffectPool.Count < 256)
		{
			_combatEffectPool.Enqueue(view);
			return;
		}

		view.Finished -= OnCombatEffectFinished;
		view.QueueFree();
	}

	/// <summary>
	/// Rune effects are cleared first. Each active view is then deactivated and pooled or freed
	/// under the same 256 cap.
	/// </summary>
	private void ClearActiveCombatEffects()
	{
		ClearRuneEffects();
		foreach (var view in _activeCombatEffects.ToArray())
		{
			view.Deactivate();
			_activeCombatEffects.Remove(view);
			if (_combatEffectPool.Count < 256)
				_combatEffectPool.Enqueue(view);
			else
			{
				view.Finished -= OnCombatEffectFinished;
				view.QueueFree();
			}
		}
	}

	/// <summary>
	/// Only direct hits on the local player's entity make sound, excluding damage over time and
	/// ability 1016. For projectile or ground-area sources the owner is looked up, so creature rank
	/// and kind come from whoever fired. Only the two creature cues are played; any other cue from
	/// Hit is ignored.
	/// </summary>
	private void PresentCombatAudio(CombatEventMessage message)
	{
		if (message.DamageKind is DamageKind.DamageOverTime)
			return;
		if (message.TargetEntityId != PlayerEntityId(_localPeerId))
			return;
		if (message.AbilityId == 1016)
			return;
		var source = AudioSource(message.SourceEntityId);
		if (source.Kind is EntityKind.Projectile or EntityKind.GroundArea)
			source = AudioSource(source.OwnerEntityId);
		var cue = EvreLor.Audio.CombatAudioRouting.Hit(message.AbilityId, message.DamageKind, true,
			source.Kind == EntityKind.Creature && source.RankKnown, source.Ranked);
		if (cue == EvreLor.Audio.CombatAudioCue.CreatureRanged)
			PlayAudio(EvreLor.Audio.CombatAudioCue.CreatureRanged, message.EventId, ToGodot(message.TargetPosition), Time.GetTicksMsec() / 1000d, ranked: true);
		else if (cue == EvreLor.Audio.CombatAudioCue.CreatureMelee)
			PlayAudio(EvreLor.Audio.CombatAudioCue.CreatureMelee, message.EventId, ToGodot(message.TargetPosition), Time.GetTicksMsec() / 1000d, normalCreature: true);
	}

	/// <summary>
	/// A dash cue plays only for a visible, non-elite, non-boss creature with VisualId 1 changing
	/// action from 9 to 2 while a local player exists. The lane runs from the creature along its
	/// velocity for DashLaneLength and must pass within 180 of the player. The identity puts the
	/// entity id in the upper 32 bits and the action sequence in the lower bits, so each dash gets
	/// its own key.
	/// </summary>
	private void OnCreatureActionChanged(NetworkEntityView view, byte previous, byte current)
	{
		if (!view.Visible)
			return;
		if (view.VisualId != 1 || view.IsElite || view.IsBoss)
			return;
		if (previous != 9 || current != 2 || _localPlayer is null)
			return;
		var player = ToGodot(_localPlayer.PresentationWorldPosition);
		var direction = view.VelocityDirection;
		if (direction.LengthSquared() < 0.001f)
			return;
		var segmentEnd = view.Position + direction * CreatureTelegraphCatalog.DashLaneLength;
		if (!EvreLor.Audio.CombatAudioPolicy.CorridorThreatens(
			view.Position.X, view.Position.Y, segmentEnd.X, segmentEnd.Y, player.X, player.Y, 180f))
			return;
		PlayAudio(EvreLor.Audio.CombatAudioCue.CreatureDash,
			((ulong)view.EntityId << 32) | view.AudioActionSequence, view.Position, Time.GetTicksMsec() / 1000d,
			normalCreature: true);
	}

	private void OnAbilityEffectResolved(NetworkAbilityEffectView view)
	{
		var cue = EvreLor.Audio.CombatAudioRouting.GroundResolve(view.VisualId);
		if (cue is { } resolved)
			PlayAudio(resolved, view.EntityId, view.Position, Time.GetTicksMsec() / 1000d);
	}

	private void PresentEntityExitAudio(EntityBaseline baseline, EntityExit exit)
	{
		// Beam audio is ended on every exit reason. The local owner's beam uses EndLocalBeamEntity
		// and others use StopRemoteBeam.
		if (baseline.Kind == EntityKind.Beam)
		{
			if (baseline.OwnerEntityId == PlayerEntityId(_localPeerId))
				_combatAudio?.EndLocalBeamEntity(baseline.EntityId);
			else
				_combatAudio?.StopRemoteBeam(baseline.EntityId);
		}
		// A terminal cue exists only for Detonated exits for which routing returns a cue.
		if (exit.Reason != EntityExitReason.Detonated
			|| EvreLor.Audio.CombatAudioRouting.Terminal(baseline.AbilityId, exit.Reason) is not { } cue)
			return;
		PlayAudio(cue, baseline.EntityId, ToGodot(exit.FinalPosition), Time.GetTicksMsec() / 1000d,
			remotePlayer: baseline.OwnerEntityId != PlayerEntityId(_localPeerId));
	}

	/// <summary>
	/// Does nothing without an audio system. The listener is the local player's presented position,
	/// or the sound's own position when there is no local player. Remote sounds use the
	/// RemotePlayer family, priority 60 and a last argument of -7. A ranked sound takes
	/// MaxEstimatedLocalCombatEffects as its priority.
	/// </summary>
	private void PlayAudio(EvreLor.Audio.CombatAudioCue cue, ulong identity, Vector2 position,
		double now, bool normalCreature = false, bool remotePlayer = false, bool ranked = false)
	{
		if (_combatAudio == null) return;
		var definition = EvreLor.Audio.CombatAudioCatalog.Get(cue);
		var listener = _localPlayer == null ? position : ToGodot(_localPlayer.PresentationWorldPosition);
		_combatAudio.Play(new EvreLor.Audio.CombatAudioRequest(
			new EvreLor.Audio.CombatAudioKey(_runId, cue, identity), cue,
			remotePlayer ? EvreLor.Audio.CombatAudioFamily.RemotePlayer : definition.Family,
			position.X, position.Y, ranked ? MaxEstimatedLocalCombatEffects : remotePlayer ? 60 : definition.Priority,
			normalCreature, 96f, cue is EvreLor.Audio.CombatAudioCue.CreatureMelee
				or EvreLor.Audio.CombatAudioCue.PlayerDash, remotePlayer ? -7f : 0f), listener, now);
	}
}
