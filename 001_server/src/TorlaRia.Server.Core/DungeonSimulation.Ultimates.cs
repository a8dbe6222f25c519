/*
 * Runs three timed effects for each server tick: ultimate meteor volleys, their delayed blasts,
 * and channelled beam pulses, each split into a PvP player path and a creature path.
 * SimulateUltimateVolleys spawns MeteorStrikeState entries in _meteorStrikes with a future impact
 * tick. SimulateMeteorStrikes later removes the landed ones and hands each to ApplyUltimateBlast.
 * SimulateBeams re-aims and wall-clips every active beam on each tick, but deals damage only when
 * the caster's pulse tick is due. The scratch collections _creatureSpatialCandidates and
 * _landedMeteorIds are reused between calls, and ties are broken by peer or entity id so that
 * results do not depend on collection order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
	/// <summary>
	/// Hits up to ChainNovaExtraTargets living enemy players whose centres lie within areaRadius
	/// plus a fixed 21-unit margin of the area. Targets are taken nearest first, with ties going to
	/// the lower PeerId. Every target takes the same reduced nova damage and gets a Push rune
	/// effect drawn from the area to the target.
	/// </summary>
	private void ApplyPvpChainNovaArcs(DungeonSimulation.GroundAreaState area, float areaRadius, uint serverTick, DungeonSimulation.PlayerState owner)
	{
		// Damage is rounded and floored at 1, so a small multiplier can never produce a zero hit;
		// for example, 30 * 0.5 gives 15, and 1 * 0.1 gives 1.
		ushort damage = (ushort)System.Math.Max(1f, System.MathF.Round(NovaInitialDamage(area) * RuneLevelOneConfig.ChainNovaDamageMultiplier));
		// ToArray fixes the target list before the loop body runs, so the damage dealt inside the
		// loop cannot change which players this call picks.
		foreach (DungeonSimulation.PlayerState target in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(_players.Values, (DungeonSimulation.PlayerState value) => value.IsAlive && value.Team != owner.Team && (value.Position - area.Position).LengthSquared <= (areaRadius + 21f) * (areaRadius + 21f)), (DungeonSimulation.PlayerState value) => (value.Position - area.Position).LengthSquared), (DungeonSimulation.PlayerState value) => value.PeerId), RuneLevelOneConfig.ChainNovaExtraTargets)))
		{
			DamagePlayer(target, area.EntityId, damage, serverTick, 3, DamageKind.Normal, owner.PeerId, new TorlaRia.Shared.Gameplay.MagicDamageRequest(damage, TorlaRia.Shared.Gameplay.MagicDamageCategory.DamageOverTime, true, true, false));
			EmitRuneEffect(owner, AbilityCatalog.FireNovaId, RuneEffectKind.Push, area.EntityId, PlayerEntityId(target.PeerId), area.Position, target.Position, serverTick);
		}
	}

	/// <summary>
	/// For each living player with an active ultimate, this fires at most one meteor per tick until
	/// the shot count for the player's rune is used up. The ultimate is cleared once
	/// UltimateEndsAtTick is reached.
	/// </summary>
	private void SimulateUltimateVolleys(uint serverTick)
	{
		// The players are walked in a prepared order, so the ids from NextAbilityEntityId are
		// handed out to players in that same order on every run.
		PreparePlayerOrder(_playerOrder, false);
		foreach (DungeonSimulation.PlayerState player in _playerOrder)
		{
			if (!player.IsAlive || player.UltimateCastEntityId == 0)
			{
				continue;
			}
			// Expiry is checked before any firing, so no shot is fired on or after the end tick.
			if (IsAtOrAfter(serverTick, player.UltimateEndsAtTick))
			{
				player.ClearUltimate();
				continue;
			}
			bool empoweredMeteor = player.HasRune(RuneKind.SunLance);
			bool usesThreadedPath = player.HasRune(RuneKind.Inferno);
			bool hunterCritical = player.HasRune(RuneKind.HunterStar);
			bool thousandHitRune = player.HasRune(RuneKind.MeteorFall);
			bool intenseCombustion = player.HasRune(RuneKind.EmberStorm);
			// Runes take priority in a fixed order: MeteorFall, then SunLance, then Inferno, then
			// the base volley. A player who has both SunLance and Inferno uses the SunLance count.
			byte shotCount = thousandHitRune ? RuneLevelOneConfig.MeteorFallShotCount : (empoweredMeteor ? RuneLevelOneConfig.SunLanceShotCount : (usesThreadedPath ? RuneLevelOneConfig.InfernoShotCount : InfernoVolleyAbilityConfig.ShotCount));
			// The interval follows the same priority as the shot count. SunLance uses a fixed 60
			// ticks instead of a config value.
			uint interval = thousandHitRune ? RuneLevelOneConfig.MeteorFallShotIntervalTicks : (empoweredMeteor ? 60 : (usesThreadedPath ? RuneLevelOneConfig.InfernoShotIntervalTicks : InfernoVolleyAbilityConfig.ShotIntervalTicks));
			// NextUltimateShotTick moves forward from its own previous value and not from
			// serverTick. A player who falls behind therefore catches up at one shot per tick and
			// never fires several shots at once.
			if (player.UltimateShotsFired >= shotCount || !IsAtOrAfter(serverTick, player.NextUltimateShotTick))
			{
				continue;
			}
			// Post-increment: shotIndex is the number of shots fired before this one, so the first
			// shot has index 0.
			byte shotIndex = player.UltimateShotsFired++;
			player.NextUltimateShotTick += interval;
			CreatureState target = null;
			PlayerState pvpTarget = null;
			NetVector2 targetPosition;
			// In PvP every shot picks the nearest visible enemy again. In PvE only the first shot
			// uses the locked target, and only while that creature is alive; it aims at the
			// position stored at cast time, not the creature's current position. Later shots pick
			// the nearest creature again.
			if (_dungeonKind == DungeonKind.Pvp)
			{
				pvpTarget = FindPvpUltimateTarget(player);
				targetPosition = pvpTarget?.Position ?? NetVector2.Zero;
			}
			else if (shotIndex == 0 && player.UltimateInitialTargetEntityId != 0 && _creatures.TryGetValue(player.UltimateInitialTargetEntityId, out var lockedTarget) && lockedTarget.State != CreatureAiState.Dead)
			{
				target = lockedTarget;
				targetPosition = player.UltimateInitialTargetPosition;
			}
			else
			{
				target = FindUltimateTarget(player.Position);
				targetPosition = target?.Position ?? NetVector2.Zero;
			}
			// The shot counter and schedule have already advanced at this point, so a shot that
			// finds no target is used up without spawning a meteor.
			if (target != null || pvpTarget != null)
			{
				// Mix32 hashes the seed XOR the shot index, and the result picks a hardpoint. A
				// given ultimate therefore always scatters its shots in the same pattern; for
				// example, a hash of 20 with 6 hardpoints selects index 2.
				int hardpointIndex = (int)(Mix32(player.UltimateSeed ^ shotIndex) % (uint)UltimateHardpoints.Length);
				// The impact point is moved by MeteorScatterRadius along the hardpoint direction
				// and then snapped to the nearest walkable spot within 21 units.
				NetVector2 impactPosition = CurrentGeometry.FindNearestWalkable(targetPosition + UltimateHardpoints[hardpointIndex].Normalized() * InfernoVolleyAbilityConfig.MeteorScatterRadius, 21f);
				float socketPotency = player.SocketPotency(AbilityCatalog.InfernoVolleyId);
				float impactRadius = (thousandHitRune ? RuneCrafting.ScaleLength(RuneLevelOneConfig.MeteorFallBlastRadius, socketPotency) : InfernoVolleyAbilityConfig.BlastRadius);
				// Each rune offers its own potency-scaled damage, and the largest value is kept;
				// they are not added together. For example, a base of 40 against a MeteorFall
				// value of 55 gives 55.
				ushort damage = InfernoVolleyAbilityConfig.Damage;
				if (thousandHitRune)
				{
					damage = Math.Max(damage, RuneCrafting.Scale(RuneLevelOneConfig.MeteorFallDamage, socketPotency));
				}
				if (empoweredMeteor)
				{
					damage = Math.Max(damage, RuneCrafting.Scale(RuneLevelOneConfig.SunLanceDamage, socketPotency));
				}
				if (usesThreadedPath)
				{
					damage = Math.Max(damage, RuneCrafting.Scale(RuneLevelOneConfig.InfernoProjectileDamage, socketPotency));
				}
				if (hunterCritical)
				{
					// HunterStar multiplies the chosen damage afterwards. With 3 stacks, 0.1 per
					// stack and a potency of 1, the factor is 1.3, so 50 becomes 65.
					damage = (ushort)System.MathF.Round(damage * (1f + player.HunterCriticalStacks * RuneLevelOneConfig.HunterDamagePerStackMultiplier * socketPotency));
				}
				uint meteorId = NextAbilityEntityId();
				// The meteor lands MeteorFallTicks after this tick. Its visual id follows the same
				// rune priority, with HunterStar and then EmberStorm added at the end. The
				// HunterStar critical bonus is rounded to an int, and it is 0 without that rune.
				_meteorStrikes.Add(meteorId, new DungeonSimulation.MeteorStrikeState(meteorId, player.PeerId, impactPosition, impactRadius, damage, thousandHitRune ? (ushort)222 : (empoweredMeteor ? (ushort)211 : (usesThreadedPath ? (ushort)205 : (hunterCritical ? (ushort)217 : (intenseCombustion ? (ushort)229 : AbilityCatalog.InfernoVolley.VisualId)))), serverTick, serverTick + InfernoVolleyAbilityConfig.MeteorFallTicks, player.HasRune(RuneKind.Inferno), hunterCritical ? ((int)System.MathF.Round(RuneLevelOneConfig.HunterCriticalChanceBonus * socketPotency)) : 0));
				// The runes in socket 4 are recorded against the meteor's entity id.
				_entityRunes[meteorId] = player.Socket(4);
				EmitRuneEffect(player, AbilityCatalog.InfernoVolleyId, RuneEffectKind.Cast, PlayerEntityId(player.PeerId), meteorId, player.Position, impactPosition, serverTick, impactRadius, InfernoVolleyAbilityConfig.MeteorFallTicks);
			}
		}
	}

	/// <summary>
	/// Detonates every meteor whose impact tick has been reached. The due ids are collected first
	/// and removed in a second pass, because removing entries from a Dictionary while enumerating
	/// it throws.
	/// </summary>
	private void SimulateMeteorStrikes(uint serverTick)
	{
		if (_meteorStrikes.Count == 0)
		{
			return;
		}
		_landedMeteorIds.Clear();
		foreach (System.Collections.Generic.KeyValuePair<uint, DungeonSimulation.MeteorStrikeState> entry in _meteorStrikes)
		{
			if (IsAtOrAfter(serverTick, entry.Value.ImpactTick))
			{
				_landedMeteorIds.Add(entry.Key);
			}
		}
		foreach (uint meteorId in _landedMeteorIds)
		{
			// The Detonated terminal event is queued before the blast runs, so it comes before any
			// damage events that the blast produces.
			if (_meteorStrikes.Remove(meteorId, out var removed))
			{
				_projectileTerminals.Enqueue(new ProjectileTerminalEvent(removed.EntityId, removed.OwnerPeerId, serverTick, EntityExitReason.Detonated, removed.Position, NetVector2.Zero, 0u));
				ApplyUltimateBlast(removed, serverTick);
			}
		}
		// The list is cleared after use so that no landed ids carry over to the next tick.
		_landedMeteorIds.Clear();
	}

	/// <summary>
	/// The owner can be absent from _players, in which case socket potency defaults to 1. The PvP
	/// branch runs only when the owner is present. A PvP meteor with no owner falls through to the
	/// creature path.
	/// </summary>
	private void ApplyUltimateBlast(DungeonSimulation.MeteorStrikeState meteor, uint serverTick)
	{
		DungeonSimulation.PlayerState owner = _players.GetValueOrDefault(meteor.OwnerPeerId);
		EmitRuneEffect(owner, AbilityCatalog.InfernoVolleyId, RuneEffectKind.Explosion, meteor.EntityId, 0u, meteor.Position, meteor.Position, serverTick, meteor.Radius);
		float socketPotency = owner?.SocketPotency(AbilityCatalog.InfernoVolleyId) ?? 1f;
		uint stunEndsAtTick = serverTick + InfernoVolleyAbilityConfig.StunTicks;
		// The core is a fraction of the blast radius. The edge damage is max(1, round(damage *
		// BlastDamageMultiplier)); for example, 60 * 0.5 gives 30.
		float coreRadius = meteor.Radius * InfernoVolleyAbilityConfig.MeteorCoreFraction;
		ushort edgeDamage = (ushort)System.Math.Max(1f, System.MathF.Round(meteor.Damage * InfernoVolleyAbilityConfig.BlastDamageMultiplier));
		if (_dungeonKind == DungeonKind.Pvp && owner != null)
		{
			// Targets are visited in PeerId order so that the damage order is the same on every
			// run.
			foreach (DungeonSimulation.PlayerState target in _players.Values.OrderBy((DungeonSimulation.PlayerState value) => value.PeerId))
			{
				if (!target.IsAlive || target.Team == owner.Team)
				{
					continue;
				}
				NetVector2 offset = target.Position - meteor.Position;
				// Players are tested with a fixed 21-unit margin, where the creature path below
				// uses each creature's own radius.
				float reach = meteor.Radius + 21f;
				if (!(offset.LengthSquared > reach * reach))
				{
					bool inCore = offset.LengthSquared <= (coreRadius + 21f) * (coreRadius + 21f);
					bool burning = inCore && target.IsDamageOverTimeAt(serverTick);
					// There are three tiers. A target on the edge takes edgeDamage. A target in
					// the core takes the full damage. A target in the core that is already burning
					// takes the larger of the full damage and the combo damage, which is the
					// Inferno-scaled value when the meteor carries rune timed damage.
					ushort damage = (inCore ? (burning ? System.Math.Max(meteor.Damage, meteor.AppliesRuneTimedDamage ? RuneCrafting.Scale(RuneLevelOneConfig.InfernoComboDamage, socketPotency) : InfernoVolleyAbilityConfig.DamageOverTimeComboDamage) : meteor.Damage) : edgeDamage);
					DamagePlayer(target, meteor.EntityId, damage, serverTick, 4, DamageKind.Normal, owner.PeerId, new TorlaRia.Shared.Gameplay.MagicDamageRequest(damage, burning ? TorlaRia.Shared.Gameplay.MagicDamageCategory.DamageOverTime : TorlaRia.Shared.Gameplay.MagicDamageCategory.Normal, true, burning, false, meteor.CriticalChanceBonus), suppressRuneTriggers: false, inCore ? DeathImpactProfile.Crushing : DeathImpactProfile.Standard);
					// A target killed by this hit gets no burns, control or push.
					if (!target.IsAlive)
					{
						continue;
					}
					if (inCore && meteor.AppliesRuneTimedDamage)
					{
						target.ApplyDamageOverTime(meteor.EntityId, meteor.OwnerPeerId, serverTick, RuneCrafting.Scale(RuneLevelOneConfig.InfernoDamageOverTime, socketPotency));
					}
					if (owner.HasRune(RuneKind.EmberStorm))
					{
						target.ApplyDamageOverTime(meteor.EntityId, meteor.OwnerPeerId, serverTick, RuneCrafting.Scale(RuneLevelOneConfig.EmberStormDamageOverTime, socketPotency));
						target.ApplyVulnerability(owner.PeerId, serverTick, socketPotency, RuneLevelOneConfig.EmberStormVulnerableTicks);
					}
					// PvP targets get 54 ticks of hard control, while creatures get StunTicks
					// below.
					target.ApplyHardControl(serverTick, 54u);
					// This guards Normalized against an offset of near-zero length when the target
					// stands exactly on the impact point.
					if (offset.LengthSquared > 0.01f)
					{
						// The push points away from the impact point and is scaled by both the PvP
						// displacement multiplier and the push-speed config.
						target.Impulse += offset.Normalized() * InfernoVolleyAbilityConfig.BlastPushDistance * PvpBalanceConfig.DisplacementMultiplier * RuneLevelOneConfig.PushSpeedPerPixel;
					}
				}
			}
			return;
		}
		// Creature path: a circle query narrows the candidates, and each one is then checked
		// exactly against the blast radius plus the creature's own radius.
		EnsureCreatureSpatialIndex();
		_creatureSpatial.QueryCircle(meteor.Position, meteor.Radius, _creatureSpatialCandidates);
		foreach (uint candidateId in _creatureSpatialCandidates)
		{
			if (!_creatures.TryGetValue(candidateId, out var creature) || creature.State == CreatureAiState.Dead)
			{
				continue;
			}
			float reach = meteor.Radius + creature.Radius;
			float distanceSquared = (creature.Position - meteor.Position).LengthSquared;
			if (distanceSquared > reach * reach)
			{
				continue;
			}
			bool inCore = distanceSquared <= (coreRadius + creature.Radius) * (coreRadius + creature.Radius);
			// Burning is read here without checking the core, but it only affects the amount and
			// flags when inCore is also true, so edge creatures always take edgeDamage.
			bool burning = creature.IsDamageOverTimeAt(serverTick);
			ushort amount = (inCore ? (burning ? System.Math.Max(meteor.Damage, meteor.AppliesRuneTimedDamage ? RuneCrafting.Scale(RuneLevelOneConfig.InfernoComboDamage, socketPotency) : InfernoVolleyAbilityConfig.DamageOverTimeComboDamage) : meteor.Damage) : edgeDamage);
			DamageCreature(creature, meteor.EntityId, amount, serverTick, 4, DamageKind.Normal, (inCore && burning) ? CombatEventFlags.AppliedDamageOverTime : CombatEventFlags.None, owner, new TorlaRia.Shared.Gameplay.MagicDamageRequest(amount, (inCore && burning) ? TorlaRia.Shared.Gameplay.MagicDamageCategory.DamageOverTime : TorlaRia.Shared.Gameplay.MagicDamageCategory.Normal, true, inCore && burning, false, meteor.CriticalChanceBonus), suppressRuneTriggers: false, inCore ? DeathImpactProfile.Crushing : DeathImpactProfile.Standard);
			if (creature.State == CreatureAiState.Dead)
			{
				continue;
			}
			// Assigns the stun end, replacing whatever stun end the creature already had.
			creature.StunEndsAtTick = stunEndsAtTick;
			if (inCore && meteor.AppliesRuneTimedDamage)
			{
				creature.ApplyDamageOverTime(meteor.EntityId, meteor.OwnerPeerId, serverTick, RuneCrafting.Scale(RuneLevelOneConfig.InfernoDamageOverTime, socketPotency));
			}
			// A null owner skips EmberStorm, because a null-conditional result compared with true
			// gives false.
			if (owner?.HasRune(RuneKind.EmberStorm) == true)
			{
				creature.ApplyDamageOverTime(meteor.EntityId, meteor.OwnerPeerId, serverTick, RuneCrafting.Scale(RuneLevelOneConfig.EmberStormDamageOverTime, socketPotency));
				creature.ApplyVulnerability(meteor.OwnerPeerId, serverTick, socketPotency, RuneLevelOneConfig.EmberStormVulnerableTicks);
			}
		}
		// After the damage, creatures only, and not players, get a radial impulse of strength 390
		// across the full blast radius.
		ApplyRadialImpulse(meteor.Position, meteor.Radius, 390f, includePlayers: false, serverTick);
	}

	/// <summary>
	/// Returns the nearest living creature in line of sight within 950 units, since 902500 is 950
	/// squared, or null if there is none. Distances that differ by no more than 0.0001 count as
	/// equal and go to the lower EntityId, so the order of the spatial query does not change the
	/// result.
	/// </summary>
	private DungeonSimulation.CreatureState FindUltimateTarget(NetVector2 origin)
	{
		DungeonSimulation.CreatureState best = null;
		float bestDistanceSquared = 902500f;
		EnsureCreatureSpatialIndex();
		_creatureSpatial.QueryCircle(origin, 950f, _creatureSpatialCandidates);
		foreach (uint candidateId in _creatureSpatialCandidates)
		{
			if (!_creatures.TryGetValue(candidateId, out var creature) || creature.State == CreatureAiState.Dead || !CurrentGeometry.HasLineOfSight(origin, creature.Position))
			{
				continue;
			}
			float distanceSquared = (creature.Position - origin).LengthSquared;
			// The candidate replaces the best when it is clearly closer, or when it is tied and
			// has a lower id. The best == null check lets a creature at exactly the 950 limit win
			// while no best exists yet.
			if (distanceSquared < bestDistanceSquared - 0.0001f || (System.MathF.Abs(distanceSquared - bestDistanceSquared) <= 0.0001f && (best == null || creature.EntityId < best.EntityId)))
			{
				best = creature;
				bestDistanceSquared = distanceSquared;
			}
		}
		return best;
	}

	/// <summary>
	/// Works like FindUltimateTarget, but for enemy players seen from the owner's position. It
	/// scans every player instead of a spatial index and breaks ties by the lower PeerId.
	/// </summary>
	private DungeonSimulation.PlayerState FindPvpUltimateTarget(DungeonSimulation.PlayerState owner)
	{
		DungeonSimulation.PlayerState best = null;
		float bestDistanceSquared = 902500f;
		foreach (DungeonSimulation.PlayerState candidate in _players.Values)
		{
			if (!candidate.IsAlive || candidate.Team == owner.Team || !CurrentGeometry.HasLineOfSight(owner.Position, candidate.Position))
			{
				continue;
			}
			float distanceSquared = (candidate.Position - owner.Position).LengthSquared;
			if (distanceSquared < bestDistanceSquared - 0.0001f || (System.MathF.Abs(distanceSquared - bestDistanceSquared) <= 0.0001f && (best == null || candidate.PeerId < best.PeerId)))
			{
				best = candidate;
				bestDistanceSquared = distanceSquared;
			}
		}
		return best;
	}

	private void SimulateBeams(uint serverTick)
	{
		// These receive out values from SegmentHitsCircle. Only creatureHitFraction is read
		// afterwards.
		float hitFraction = 0f;
		float creatureHitFraction = 0f;
		PreparePlayerOrder(_playerOrder, false);
		for (int i = 0; i < _playerOrder.Count; i++)
		{
			DungeonSimulation.PlayerState caster = _playerOrder[i];
			if (caster.ActiveBeamEntityId == 0)
			{
				continue;
			}
			// A dead caster, or one whose aim input is StaleAimTicks old, has the beam cancelled
			// before any mana is drained.
			if (!caster.IsAlive || Elapsed(caster.LastAimInputTick, serverTick) >= ArcaneBeamAbilityConfig.StaleAimTicks)
			{
				StopBeam(caster, serverTick, EntityExitReason.Cancelled);
				continue;
			}
			// Mana is fixed-point. When less than one tick's drain is left, it is set to zero and
			// the beam stops; the last partial amount is not spent.
			if (caster.ManaFixed < ArcaneBeamAbilityConfig.ManaDrainFixedPerTick)
			{
				caster.ManaFixed = 0;
				StopBeam(caster, serverTick, EntityExitReason.ManaDepleted);
				continue;
			}
			caster.ManaFixed -= ArcaneBeamAbilityConfig.ManaDrainFixedPerTick;
			// If the beam entity has gone, only the caster's reference to it is cleared.
			if (!_beams.TryGetValue(caster.ActiveBeamEntityId, out var beam))
			{
				caster.ActiveBeamEntityId = 0u;
				continue;
			}
			beam.Direction = caster.Aim;
			beam.Position = BeamMuzzlePosition(caster);
			NetVector2 beamEnd = beam.Position + beam.Direction * ArcaneBeamAbilityConfig.Range;
			// The beam extent is clipped at the first wall along the full range. For example, a
			// range of 600 with a hit fraction of 0.25 gives 150.
			float blockedFraction = TorlaRia.Shared.Gameplay.GridCollision.SegmentHitsBlocked(CurrentGeometry, beam.Position, beamEnd, ArcaneBeamAbilityConfig.Radius, out var wallFraction) ? wallFraction : 1f;
			beam.Extent = ArcaneBeamAbilityConfig.Range * blockedFraction;
			beam.TargetEntityId = 0u;
			// Between pulses only the direction, position and extent change; damage, runes and
			// stacks wait for NextBeamPulseTick.
			if (!IsAtOrAfter(serverTick, caster.NextBeamPulseTick))
			{
				continue;
			}
			bool rapidStacking = caster.HasRune(RuneKind.Beam);
			bool usesPrism = caster.HasRune(RuneKind.PrismBeam);
			bool appliesFocus = caster.HasRune(RuneKind.FocusPrism);
			bool hitTarget = false;
			CreatureState closestCreature = null;
			float closestFraction = float.MaxValue;
			float socketPotency = caster.SocketPotency(AbilityCatalog.ArcaneBeamId);
			// With the Beam rune, bonus damage is the caster's stacks divided by
			// BeamStacksPerBonusDamage, scaled by potency and rounded. Without the rune the base
			// pulse damage is used.
			ushort pulseDamage = (rapidStacking ? ((ushort)(ArcaneBeamAbilityConfig.PulseDamage + (int)System.MathF.Round(caster.BeamRuneStacks / RuneLevelOneConfig.BeamStacksPerBonusDamage * socketPotency))) : (ArcaneBeamAbilityConfig.PulseDamage));
			if (_dungeonKind == DungeonKind.Pvp)
			{
				// With TridentBeam, PvP casts the main direction plus two prongs rotated by plus
				// and minus the prong angle.
				NetVector2[] directions = (caster.HasRune(RuneKind.TridentBeam) ? new NetVector2[3]
				{
					beam.Direction,
					Rotate(beam.Direction, -RuneLevelOneConfig.TridentProngAngleRadians),
					Rotate(beam.Direction, RuneLevelOneConfig.TridentProngAngleRadians)
				} : new NetVector2[1] { beam.Direction });
				PlayerState firstPlayerHit = null;
				for (int j = 0; j < directions.Length; j++)
				{
					NetVector2 branchEnd = ClippedBeamEnd(beam.Position, directions[j]);
					if (j > 0)
					{
						EmitRuneEffect(caster, AbilityCatalog.ArcaneBeamId, RuneEffectKind.PrismBranch, beam.EntityId, 0u, beam.Position, branchEnd, serverTick, ArcaneBeamAbilityConfig.Radius);
					}
					// The main direction deals the pulse damage. Each prong deals that damage
					// times the prong multiplier, rounded and then scaled by potency.
					ushort branchDamage = ((j == 0) ? pulseDamage : RuneCrafting.Scale((int)System.MathF.Round(pulseDamage * RuneLevelOneConfig.TridentProngDamageMultiplier), socketPotency));
					// The beam goes through every enemy it touches, using a fixed 29-unit radius
					// and skipping invulnerable targets. Targets are sorted by distance from the
					// muzzle, so firstPlayerHit is the nearest one hit on the first direction that
					// hits anything. A player caught by two prongs is damaged twice.
					foreach (DungeonSimulation.PlayerState target in _players.Values.OrderBy((DungeonSimulation.PlayerState value) => (value.Position - beam.Position).LengthSquared).ThenBy((DungeonSimulation.PlayerState value) => value.PeerId))
					{
						if (target.IsAlive && target.Team != caster.Team && IsAtOrAfter(serverTick, target.InvulnerableUntilTick) && TorlaRia.Shared.Gameplay.GridCollision.SegmentHitsCircle(beam.Position, branchEnd, target.Position, 29f, out hitFraction))
						{
							hitTarget = true;
							firstPlayerHit = firstPlayerHit ?? target;
							if (appliesFocus)
							{
								target.ApplyFocus(caster.PeerId, serverTick, socketPotency);
							}
							DamagePlayer(target, beam.EntityId, branchDamage, serverTick, 6, DamageKind.Beam, caster.PeerId, new TorlaRia.Shared.Gameplay.MagicDamageRequest(branchDamage, TorlaRia.Shared.Gameplay.MagicDamageCategory.Normal, true, false, false));
						}
					}
				}
				if (usesPrism && firstPlayerHit != null)
				{
					ApplyPrismBranches(caster, beam, PlayerEntityId(firstPlayerHit.PeerId), firstPlayerHit.Position, pulseDamage, serverTick);
				}
				if (caster.HasRune(RuneKind.SiphonBeam))
				{
					// Siphon counts hit pulses in a row and resets on a miss. Every
					// SiphonBeamPulsesPerHeal hits it heals the caster; the HealReturn effect is
					// sent only when the caster is below full health.
					caster.SiphonPulses = (byte)(hitTarget ? (caster.SiphonPulses + 1) : 0);
					if (caster.SiphonPulses >= RuneLevelOneConfig.SiphonBeamPulsesPerHeal)
					{
						caster.SiphonPulses = 0;
						if (caster.Health < caster.MaxHealthValue)
						{
							EmitRuneEffect(caster, AbilityCatalog.ArcaneBeamId, RuneEffectKind.HealReturn, beam.EntityId, PlayerEntityId(caster.PeerId), beam.Position + beam.Direction * beam.Extent, caster.Position, serverTick);
						}
						HealPlayer(caster, RuneCrafting.Scale(RuneLevelOneConfig.SiphonBeamHeal, socketPotency));
					}
				}
				if (rapidStacking)
				{
					// Beam stacks grow by one per hit pulse up to BeamMaxStacks and drop to 0 on
					// any miss.
					caster.BeamRuneStacks = (byte)(hitTarget ? ((byte)Math.Min(RuneLevelOneConfig.BeamMaxStacks, caster.BeamRuneStacks + 1)) : 0);
				}
				beam.RuneStacks = ((byte)(rapidStacking ? caster.BeamRuneStacks : 0));
				// The historical acquisition tick is cleared after one pulse, so a stored
				// historical pose is used at most once.
				beam.HistoricalAcquisitionTick = 0u;
				caster.NextBeamPulseTick += ArcaneBeamAbilityConfig.PulseIntervalTicks;
				continue;
			}
			// historyFrame has to be assigned here because the && can skip TryGetHistoryFrame, and
			// C# definite-assignment rules would otherwise reject the reads below.
			DungeonSimulation.LagHistoryFrame historyFrame = _lagHistory[0];
			// When a history frame exists for the acquisition tick, the pulse traces from the
			// stored historical muzzle and direction, and creatures are tested at their recorded
			// poses.
			bool useHistory = beam.HistoricalAcquisitionTick != 0 && TryGetHistoryFrame(beam.HistoricalAcquisitionTick, serverTick, out historyFrame);
			NetVector2 traceStart = (useHistory ? beam.HistoricalPosition : beam.Position);
			NetVector2 traceDirection = (useHistory ? beam.HistoricalDirection : beam.Direction);
			NetVector2 traceEnd = traceStart + traceDirection * ArcaneBeamAbilityConfig.Range;
			float traceLimit = TorlaRia.Shared.Gameplay.GridCollision.SegmentHitsBlocked(CurrentGeometry, traceStart, traceEnd, ArcaneBeamAbilityConfig.Radius, out var traceFraction) ? traceFraction : 1f;
			if (useHistory)
			{
				// In the historical case every creature alive in the frame becomes a candidate,
				// with no spatial filtering.
				_creatureSpatialCandidates.Clear();
				for (int k = 0; k < historyFrame.CreatureCount; k++)
				{
					if (historyFrame.Creatures[k].IsAlive)
					{
						_creatureSpatialCandidates.Add(historyFrame.Creatures[k].EntityId);
					}
				}
			}
			else
			{
				EnsureCreatureSpatialIndex();
				_creatureSpatial.QuerySweptSegment(traceStart, traceEnd, ArcaneBeamAbilityConfig.Radius, _creatureSpatialCandidates);
			}
			foreach (uint candidateId in _creatureSpatialCandidates)
			{
				if (!_creatures.TryGetValue(candidateId, out var creature))
				{
					continue;
				}
				NetVector2 creaturePosition = creature.Position;
				float radius = creature.Radius;
				// A creature missing from the frame is tested at its current position and radius.
				if (useHistory && historyFrame.CreatureIndex.TryGetValue(candidateId, out var index))
				{
					HistoricalCreaturePose historicalCreaturePose = historyFrame.Creatures[index];
					creaturePosition = historicalCreaturePose.Position;
					radius = historicalCreaturePose.Radius;
				}
				// A creature counts as hit when the segment touches a circle of beam radius plus
				// creature radius, at or before the wall fraction within 1e-5. The main beam
				// damages every creature hit, not only the first.
				if (creature.State != CreatureAiState.Dead && TorlaRia.Shared.Gameplay.GridCollision.SegmentHitsCircle(traceStart, traceEnd, creaturePosition, ArcaneBeamAbilityConfig.Radius + radius, out creatureHitFraction) && (!(creatureHitFraction > traceLimit + 1E-05f)))
				{
					// Burning is read before the damage is applied, so this pulse's own hit cannot
					// set the flag.
					bool burning = creature.IsDamageOverTimeAt(serverTick);
					hitTarget = true;
					// The nearest hit by trace fraction wins, with equal fractions going to the
					// lower EntityId.
					if (creatureHitFraction < closestFraction || (creatureHitFraction == closestFraction && creature.EntityId < closestCreature?.EntityId))
					{
						closestCreature = creature;
						closestFraction = creatureHitFraction;
					}
					if (appliesFocus)
					{
						creature.ApplyFocus(caster.PeerId, serverTick, socketPotency);
					}
					DamageCreature(creature, beam.EntityId, pulseDamage, serverTick, 6, DamageKind.Beam, burning ? CombatEventFlags.AppliedDamageOverTime : CombatEventFlags.None, caster, new TorlaRia.Shared.Gameplay.MagicDamageRequest(pulseDamage, burning ? TorlaRia.Shared.Gameplay.MagicDamageCategory.DamageOverTime : TorlaRia.Shared.Gameplay.MagicDamageCategory.Normal, true, burning, false));
				}
			}
			// PvE prongs always use current creature positions, never the history frame.
			if (caster.HasRune(RuneKind.TridentBeam))
			{
				ushort branchDamage = RuneCrafting.Scale((int)System.MathF.Round(pulseDamage * RuneLevelOneConfig.TridentProngDamageMultiplier), socketPotency);
				// beamEnd is the unclipped end point, so this length is below 1 only when the aim
				// direction has near-zero length.
				if ((beamEnd - beam.Position).Length > 1f)
				{
					for (int side = 0; side < 2; side++)
					{
						float angle = (((side == 0) ? (-1f) : 1f) * RuneLevelOneConfig.TridentProngAngleRadians);
						float cos = System.MathF.Cos(angle);
						float sin = System.MathF.Sin(angle);
						// A standard 2D rotation of the aim by plus or minus the prong angle.
						NetVector2 branchDirection = new NetVector2(beam.Direction.X * cos - beam.Direction.Y * sin, beam.Direction.X * sin + beam.Direction.Y * cos);
						NetVector2 branchEnd = ClippedBeamEnd(beam.Position, branchDirection);
						EmitRuneEffect(caster, AbilityCatalog.ArcaneBeamId, RuneEffectKind.PrismBranch, beam.EntityId, 0u, beam.Position, branchEnd, serverTick, ArcaneBeamAbilityConfig.Radius);
						EnsureCreatureSpatialIndex();
						// This query refills the shared candidate list, which is safe because the
						// main beam loop has already finished with it.
						_creatureSpatial.QuerySweptSegment(beam.Position, branchEnd, ArcaneBeamAbilityConfig.Radius, _creatureSpatialCandidates);
						foreach (uint branchCandidateId in _creatureSpatialCandidates)
						{
							if (_creatures.TryGetValue(branchCandidateId, out var branchCreature) && branchCreature.State != CreatureAiState.Dead && TorlaRia.Shared.Gameplay.GridCollision.SegmentHitsCircle(beam.Position, branchEnd, branchCreature.Position, ArcaneBeamAbilityConfig.Radius + branchCreature.Radius, out hitFraction))
							{
								hitTarget = true;
								// A prong hit becomes closestCreature only when the main beam hit
								// nothing, and it is not necessarily the nearest creature.
								closestCreature = closestCreature ?? branchCreature;
								if (appliesFocus)
								{
									branchCreature.ApplyFocus(caster.PeerId, serverTick, socketPotency);
								}
								bool branchBurning = branchCreature.IsDamageOverTimeAt(serverTick);
								DamageCreature(branchCreature, beam.EntityId, branchDamage, serverTick, 6, DamageKind.Beam, branchBurning ? CombatEventFlags.AppliedDamageOverTime : CombatEventFlags.None, caster, new TorlaRia.Shared.Gameplay.MagicDamageRequest(branchDamage, branchBurning ? TorlaRia.Shared.Gameplay.MagicDamageCategory.DamageOverTime : TorlaRia.Shared.Gameplay.MagicDamageCategory.Normal, true, branchBurning, false));
							}
						}
					}
				}
			}
			if (usesPrism && closestCreature != null)
			{
				ApplyPrismBranches(caster, beam, closestCreature.EntityId, closestCreature.Position, pulseDamage, serverTick);
			}
			if (caster.HasRune(RuneKind.SiphonBeam))
			{
				caster.SiphonPulses = (byte)(hitTarget ? (caster.SiphonPulses + 1) : 0);
				if (caster.SiphonPulses >= RuneLevelOneConfig.SiphonBeamPulsesPerHeal)
				{
					caster.SiphonPulses = 0;
					if (caster.Health < caster.MaxHealthValue)
					{
						// The heal effect starts at the closest creature hit, or at the muzzle if
						// none was recorded.
						EmitRuneEffect(caster, AbilityCatalog.ArcaneBeamId, RuneEffectKind.HealReturn, beam.EntityId, PlayerEntityId(caster.PeerId), closestCreature?.Position ?? beam.Position, caster.Position, serverTick);
					}
					HealPlayer(caster, RuneCrafting.Scale(RuneLevelOneConfig.SiphonBeamHeal, socketPotency));
				}
			}
			if (rapidStacking)
			{
				caster.BeamRuneStacks = (byte)(hitTarget ? ((byte)Math.Min(RuneLevelOneConfig.BeamMaxStacks, caster.BeamRuneStacks + 1)) : 0);
			}
			beam.RuneStacks = ((byte)(rapidStacking ? caster.BeamRuneStacks : 0));
			beam.HistoricalAcquisitionTick = 0u;
			caster.NextBeamPulseTick += ArcaneBeamAbilityConfig.PulseIntervalTicks;
		}
	}

	/// <summary>
	/// Returns the point where a beam of full range from start first hits a wall, or the full-range
	/// end if nothing blocks it. For example, a hit fraction of 0.5 gives the midpoint.
	/// </summary>
	private NetVector2 ClippedBeamEnd(NetVector2 start, NetVector2 direction)
	{
		NetVector2 end = start + direction * ArcaneBeamAbilityConfig.Range;
		if (TorlaRia.Shared.Gameplay.GridCollision.SegmentHitsBlocked(CurrentGeometry, start, end, ArcaneBeamAbilityConfig.Radius, out var lowestFraction))
		{
			return start + (end - start) * lowestFraction;
		}
		return end;
	}
}
