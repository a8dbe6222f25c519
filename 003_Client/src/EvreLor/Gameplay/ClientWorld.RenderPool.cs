/*
 * Decides which entity views are presented and spreads that work over frames. Pending creatures
 * are activated a few per call. UpdateEntityVisibility does a full pass when its timer runs out or
 * the camera moves far enough, and also rebuilds the rect that the budgeted Cull methods reuse.
 * Those methods walk cull-order lists round-robin with stored cursors, and RemoveCullView keeps
 * the cursors valid. Offscreen views are advanced in batches of at least 0.1 seconds.
 */
using System.Linq;
using TorlaRia.Shared.Protocol;
using EvreLor.Presentation;
using Godot;

namespace EvreLor.Gameplay;

public partial class ClientWorld
{
	/// <summary>
	/// An entry becomes a view only if none exists for that id, its baseline is a Creature, and the
	/// id is not suppressed; otherwise it is dropped. Buffered snapshots are replayed in order and
	/// their count is subtracted from the total. AdvancePresentation(0) then places the view before
	/// its first frame.
	/// </summary>
	private void ActivatePendingCreatureViews(int budget)
	{
		if (_actors == null)
			return;

		while (budget-- > 0 && _pendingCreatureViews.Count > 0)
		{
			var pending = _pendingCreatureViews.Dequeue();
			_pendingCreatureViewIds.Remove(pending.EntityId);
			if (!_creatures.ContainsKey(pending.EntityId)
				&& _baselines.TryGetValue(pending.EntityId, out var baseline)
				&& baseline.Kind == EntityKind.Creature
				&& !_suppressedEntityIds.Contains(pending.EntityId))
			{
				var view = AcquireCreature(baseline, pending.ServerTick);
				_creatures.Add(pending.EntityId, view);
				if (_unknownSnapshots.Remove(pending.EntityId, out var buffered))
				{
					_unknownSnapshotCount -= buffered.Count;
					foreach (var snapshot in buffered)
						view.PushSnapshot(snapshot.ServerTick, snapshot.Snapshot);
				}
				view.AdvancePresentation(0d);
			}
		}
	}

	/// <summary>
	/// With no camera or nothing tracked, the counters are reset and the pass is skipped.
	/// </summary>
	private void UpdateEntityVisibility(double delta)
	{
		if (_camera == null || (
			_creatureCullOrder.Count == 0
			&& _projectileCullOrder.Count == 0
			&& _abilityCullOrder.Count == 0))
		{
			_visibleCreatureCount = 0;
			_eliteCount = 0;
			_bossAlive = false;
			return;
		}

		_visibilityRefreshRemaining -= Math.Max(0d, delta);
		Vector2 center = _camera.Position;
		// The squared distance is compared with the squared threshold, which avoids a square root.
		// The infinite position set by the reset method makes the first call a full pass.
		bool cameraAdvanced = !_lastVisibilityCameraPosition.IsFinite()
			|| center.DistanceSquaredTo(_lastVisibilityCameraPosition) >= ClientPresentationConfig.EntityCullCameraMoveThreshold * ClientPresentationConfig.EntityCullCameraMoveThreshold;
		if (_visibilityRefreshRemaining > 0d && !cameraAdvanced)
			return;
		_visibilityRefreshRemaining = ClientPresentationConfig.EntityCullRefreshSeconds;
		_lastVisibilityCameraPosition = center;
		Vector2 viewport = GetViewport().GetVisibleRect().Size;
		Vector2 zoom = new(MathF.Max(0.001f, _camera.Zoom.X), MathF.Max(0.001f, _camera.Zoom.Y));
		Vector2 half = viewport / zoom * 0.5f;
		const float margin = ClientPresentationConfig.EntityCullMargin;
		_entityVisibilityRect = new Rect2(center - half - Vector2.One * margin, half * 2f + Vector2.One * margin * 2f);

		_visibleCreatureCount = 0;
		_eliteCount = 0;
		_bossAlive = false;
		// Elite and boss totals count all tracked creatures, visible or not. Each creature's test
		// rect is grown by its own radius.
		foreach (var creature in _creatureCullOrder)
		{
			bool visible = _entityVisibilityRect.Grow(creature.PresentationRadius).HasPoint(creature.GlobalPosition);
			creature.SetPresentationVisible(visible);
			creature.SetViewerDistance(center.DistanceTo(creature.GlobalPosition));
			if (visible)
				_visibleCreatureCount++;
			if (creature.IsElite)
				_eliteCount++;
			if (creature.IsBoss)
				_bossAlive = true;
		}
		foreach (var projectile in _projectileCullOrder)
		{
			projectile.SetPresentationVisible(_entityVisibilityRect.Grow(projectile.PresentationRadius).HasPoint(projectile.GlobalPosition));
			projectile.SetViewerDistance(center.DistanceTo(projectile.GlobalPosition));
		}
		foreach (var effect in _abilityCullOrder)
		{
			effect.SetPresentationVisible(_entityVisibilityRect.Grow(effect.PresentationRadius).HasPoint(effect.GlobalPosition));
			effect.SetViewerDistance(center.DistanceTo(effect.GlobalPosition));
		}
	}

	/// <summary>
	/// Elapsed time builds up until it reaches 0.1 s, and then each offscreen view advances by the
	/// whole amount. For example, three 0.04 s frames give a single 0.12 s advance. Views are
	/// gathered into scratch lists first, so the active collections are not being iterated while
	/// advancing runs.
	/// </summary>
	private void AdvanceOffscreenPresentation(double delta)
	{
		_offscreenPresentationElapsed += Math.Max(0d, delta);
		if (_offscreenPresentationElapsed < 0.1d)
			return;

		double advance = _offscreenPresentationElapsed;
		_offscreenPresentationElapsed = 0d;
		_offscreenCreatureScratch.Clear();
		_offscreenProjectileScratch.Clear();
		_offscreenAbilityScratch.Clear();
		foreach (var view in _activeCreatureViews)
		{
			if (!view.PresentationVisible)
				_offscreenCreatureScratch.Add(view);
		}
		foreach (var view in _activeProjectileViews)
		{
			if (!view.PresentationVisible)
				_offscreenProjectileScratch.Add(view);
		}
		foreach (var view in _abilityCullOrder)
		{
			if (!view.PresentationVisible)
				_offscreenAbilityScratch.Add(view);
		}
		foreach (var view in _offscreenCreatureScratch)
			view.AdvancePresentation(advance);
		foreach (var view in _offscreenProjectileScratch)
			view.AdvancePresentation(advance);
		foreach (var view in _offscreenAbilityScratch)
			view.AdvancePresentation(advance);
	}

	/// <summary>
	/// Handles up to budget creatures per call from the cursor. When the cursor passes the end, it
	/// wraps and publishes the counts from the finished sweep, then restarts the accumulators. It
	/// uses the rect from the last UpdateEntityVisibility.
	/// </summary>
	private void CullCreatures(int budget, Vector2 cameraPosition)
	{
		while (budget-- > 0 && _creatureCullOrder.Count > 0)
		{
			if (_creatureCullCursor >= _creatureCullOrder.Count)
			{
				_creatureCullCursor = 0;
				_visibleCreatureCount = _visibleCreatureAccumulator;
				_visibleCreatureAccumulator = 0;
				_eliteCount = _eliteAccumulator;
				_eliteAccumulator = 0;
				_bossAlive = _bossAliveAccumulator;
				_bossAliveAccumulator = false;
			}
			var creature = _creatureCullOrder[_creatureCullCursor++];
			bool visible = _entityVisibilityRect.Grow(creature.PresentationRadius)
				.HasPoint(creature.GlobalPosition);
			creature.SetPresentationVisible(visible);
			creature.SetViewerDistance(cameraPosition.DistanceTo(creature.GlobalPosition));
			if (visible)
				_visibleCreatureAccumulator++;
			if (creature.IsElite)
				_eliteAccumulator++;
			if (creature.IsBoss)
				_bossAliveAccumulator = true;
		}
	}

	/// <summary>
	/// Same round-robin as creatures, but with no counts and no viewer distance.
	/// </summary>
	private void CullProjectiles(int budget)
	{
		while (budget-- > 0 && _projectileCullOrder.Count > 0)
		{
			if (_projectileCullCursor >= _projectileCullOrder.Count)
				_projectileCullCursor = 0;
			var projectile = _projectileCullOrder[_projectileCullCursor++];
			projectile.SetPresentationVisible(_entityVisibilityRect.Grow(projectile.PresentationRadius).HasPoint(projectile.GlobalPosition));
		}
	}

	private void CullAbilities(int budget)
	{
		while (budget-- > 0 && _abilityCullOrder.Count > 0)
		{
			if (_abilityCullCursor >= _abilityCullOrder.Count)
				_abilityCullCursor = 0;
			var effect = _abilityCullOrder[_abilityCullCursor++];
			effect.SetPresentationVisible(_entityVisibilityRect.Grow(effect.PresentationRadius).HasPoint(effect.GlobalPosition));
		}
	}

	/// <summary>
	/// Removing an entry before the cursor shifts later items left, so the cursor is decremented to
	/// keep the same next item. Example: [A,B,C,D] with cursor 2 (C); removing A gives [B,C,D] and
	/// cursor 1, which is still C. The clamp keeps the cursor within 0..Count.
	/// </summary>
	private static void RemoveCullView<T>(List<T> views, T view, ref int cursor) where T : class
	{
		int index = views.IndexOf(view);
		if (index < 0)
			return;
		views.RemoveAt(index);
		if (index < cursor)
			cursor--;
		cursor = Math.Clamp(cursor, 0, views.Count);
	}

	private void ResetEntityPresentationTracking()
	{
		_creatureCullOrder.Clear();
		_projectileCullOrder.Clear();
		_abilityCullOrder.Clear();
		_offscreenCreatureScratch.Clear();
		_offscreenProjectileScratch.Clear();
		_offscreenAbilityScratch.Clear();
		_creatureCullCursor = 0;
		_projectileCullCursor = 0;
		_abilityCullCursor = 0;
		_visibilityRefreshRemaining = 0d;
		_offscreenPresentationElapsed = 0d;
		// An infinite position makes IsFinite false, which forces a full visibility pass on the
		// next update.
		_lastVisibilityCameraPosition = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
		_visibleCreatureCount = 0;
		_visibleCreatureAccumulator = 0;
		_eliteCount = 0;
		_eliteAccumulator = 0;
		_bossAlive = false;
		_bossAliveAccumulator = false;
	}
}
