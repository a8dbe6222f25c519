/*
 * Holds the state the dungeon simulation keeps for creatures, ground hazards, projectiles, meteor
 * strikes, rune ground areas and beams, and turns each into a SimulationEntitySnapshot for the
 * protocol. Timed effects are stored as absolute end ticks, with 0 meaning none. Apply methods and
 * setters write these ticks, and the query methods compare them against the current server tick. A
 * creature's burn, spark or mark can be captured as a TimedRunePayload and handed to another
 * creature through ReceiveContagion. Snapshots reuse shared fields, so a beam sends its rune
 * stacks in the AI state field and a hazard sends its direction in the velocity field.
 */
using System;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    private sealed partial class CreatureState
    {
        public NetVector2 SteeringDirection { get; set; }
        public NetVector2 EncircleDirection { get; set; }
        public bool CachedHasLineOfSight { get; set; }
        public uint NextDashTick { get; set; }
        public uint NextGrappleTick { get; set; }
        public uint DashEndsAtTick { get; set; }
        public uint AttackCount { get; set; }
        public byte CadencePhase { get; set; }

        /// <summary>
        /// For a control-immune archetype the setter stores 0 whatever is assigned. The stun
        /// therefore never starts, and the Stunned snapshot flag stays off.
        /// </summary>
        public uint StunEndsAtTick
        {
            get => _stunEndsAtTick;
            set => _stunEndsAtTick = IsControlImmune(Slot.Archetype) ? 0u : value;
        }

        public CreaturePendingAttack PendingAttack { get; set; }
        public NetVector2 PendingAttackDirection { get; set; }
        public NetVector2 PendingAttackGroundTarget { get; set; }
        public NetVector2 LineDashDirection { get; set; }
        public NetVector2 WardenDodgeDirection { get; set; }
        public uint NextWardenDodgeTick { get; set; }
        public bool LineDashHasHit { get; set; }
        public uint NextRageTick { get; set; }
        public uint NextBlinkTick { get; set; }
        public uint BlinkMeleeEndsAtTick { get; set; }
        public uint RageDashCount { get; set; }
        public bool IsRageDash { get; set; }
        public bool BossNeedsRotationAttack { get; set; }
        public long BossTrackedPeerId { get; set; }
        public uint BossTargetSampleTick { get; set; }
        public NetVector2 BossTargetSamplePosition { get; set; }
        public NetVector2 BossTargetVelocity { get; set; }
        public float BossDashDistance { get; set; }
        public NetVector2 LastRageTrailPosition { get; set; }
        public uint NextHealTick { get; set; }
        public uint NextBuffTick { get; set; }
        public uint SupportRecoveryEndsAtTick { get; set; }
        public uint EmpoweredEndsAtTick { get; set; }
        public uint GuardTelegraphEndsAtTick { get; set; }
        public uint GuardEndsAtTick { get; set; }

        public float Radius => Definition.Radius;
        /// <summary>
        /// A guard protects only after its telegraph has finished and before GuardEndsAtTick. While
        /// the telegraph runs, IsGuardTelegraphedAt is true and this is false. A
        /// GuardTelegraphEndsAtTick of 0 means there was no telegraph, so the guard applies at
        /// once.
        /// </summary>
        public bool IsGuardedAt(uint serverTick) => GuardEndsAtTick != 0u && !IsAtOrAfter(serverTick, GuardEndsAtTick) &&
            (GuardTelegraphEndsAtTick == 0u || IsAtOrAfter(serverTick, GuardTelegraphEndsAtTick));
        public bool IsGuardTelegraphedAt(uint serverTick) => GuardTelegraphEndsAtTick != 0u && !IsAtOrAfter(serverTick, GuardTelegraphEndsAtTick);
        /// <summary>
        /// Burn, slow, mark, focus, spark and vulnerability each store an end tick where 0 means
        /// inactive. Snapshot sets a status flag whenever the tick is nonzero, so a flag stays on
        /// until its Clear method or setter puts the tick back to 0.
        /// </summary>
        public uint DamageOverTimeSourceEntityId { get; private set; }
        public long DamageOverTimeSourcePeerId { get; private set; }
        public uint DamageOverTimeEndsAtTick { get; private set; }
        public uint NextDamageOverTimeTick { get; set; }
        /// <summary>
        /// This works the same as StunEndsAtTick: a control-immune archetype always keeps 0, so it
        /// is never slowed.
        /// </summary>
        public uint SlowEndsAtTick
        {
            get => _slowEndsAtTick;
            set => _slowEndsAtTick = IsControlImmune(Slot.Archetype) ? 0u : value;
        }
        public uint MarkEndsAtTick { get; private set; }
        public long MarkOwnerPeerId { get; private set; }
        public uint FocusEndsAtTick { get; private set; }
        public long FocusOwnerPeerId { get; private set; }
        public byte FocusStacks { get; private set; }
        public uint SparkEndsAtTick { get; private set; }
        public long SparkOwnerPeerId { get; private set; }
        public uint VulnerableEndsAtTick { get; private set; }
        public long VulnerableOwnerPeerId { get; private set; }

        /// <summary>
        /// The uint difference is cast to int so the comparison still holds if the tick counter
        /// wraps. The end tick itself counts as burning. For example, with the end at 500, tick 500
        /// gives 0 and returns true, and tick 501 gives 1 and returns false.
        /// </summary>
        public bool IsDamageOverTimeAt(uint serverTick) =>
            DamageOverTimeEndsAtTick != 0u && (int)(serverTick - DamageOverTimeEndsAtTick) <= 0;

        /// <summary>
        /// Reapplying refreshes the duration to a full DamageOverTimeDurationTicks from serverTick
        /// rather than adding to what is left. The damage keeps the larger of the stored and new
        /// values, so a weaker reapplication never lowers it. The source entity and peer are
        /// replaced by the latest caller, so credit goes to whoever applied the burn most recently.
        /// </summary>
        public void ApplyDamageOverTime(uint sourceEntityId, long sourcePeerId, uint serverTick, ushort damage = FireNovaAbilityConfig.DamageOverTimeDamage)
        {
            // The first pulse is scheduled only when no end tick is stored. A refresh keeps the
            // running pulse timing, so each reapplication does not push the next hit back.
            if (DamageOverTimeEndsAtTick == 0u)
                NextDamageOverTimeTick = serverTick + FireNovaAbilityConfig.DamageOverTimeTickIntervalTicks;

            DamageOverTimeSourceEntityId = sourceEntityId;
            DamageOverTimeSourcePeerId = sourcePeerId;
            DamageOverTimeDamage = Math.Max(DamageOverTimeDamage, damage);
            DamageOverTimeEndsAtTick = serverTick + FireNovaAbilityConfig.DamageOverTimeDurationTicks;
        }

        /// <summary>
        /// Resets the damage to the default, so the next ApplyDamageOverTime starts its max
        /// comparison from that value rather than from an earlier stronger burn.
        /// </summary>
        public void ClearDamageOverTime()
        {
            DamageOverTimeSourceEntityId = 0u;
            DamageOverTimeSourcePeerId = 0L;
            DamageOverTimeEndsAtTick = 0u;
            NextDamageOverTimeTick = 0u;
            DamageOverTimeDamage = FireNovaAbilityConfig.DamageOverTimeDamage;
        }

        /// <summary>
        /// Checks in priority order: an active burn first, then spark, then mark. Only the first
        /// match is captured. If none holds, it returns the default payload, and ReceiveContagion
        /// ignores that payload's kind. The payload copies the existing end tick, so spreading an
        /// effect never extends it.
        /// </summary>
        public TimedRunePayload CaptureContagion(uint tick, long ownerPeerId)
        {
            // IsDamageOverTimeAt counts the end tick itself as burning. The added IsAtOrAfter test
            // against the same tick must also pass before a burn can be captured.
            if (IsDamageOverTimeAt(tick) && !IsAtOrAfter(tick, DamageOverTimeEndsAtTick))
                return new TimedRunePayload(RuneEffectKind.ContagionBurn, DamageOverTimeEndsAtTick, NextDamageOverTimeTick, DamageOverTimeDamage, DamageOverTimeSourceEntityId, DamageOverTimeSourcePeerId, 1f);
            if (IsSparkedFor(ownerPeerId, tick))
                return new TimedRunePayload(RuneEffectKind.ContagionSpark, SparkEndsAtTick, 0u, 0, 0u, 0L, SparkPotency);
            return IsMarkedFor(ownerPeerId, tick) ? new TimedRunePayload(RuneEffectKind.ContagionMark, MarkEndsAtTick, 0u, 0, 0u, 0L, MarkPotency) : default;
        }

        /// <summary>
        /// Matches the three contagion kinds CaptureContagion can produce. Any other kind returns
        /// false.
        /// </summary>
        public bool Carries(RuneEffectKind kind, long ownerPeerId, uint tick) => kind switch
        {
            RuneEffectKind.ContagionBurn => IsDamageOverTimeAt(tick),
            RuneEffectKind.ContagionSpark => IsSparkedFor(ownerPeerId, tick),
            RuneEffectKind.ContagionMark => IsMarkedFor(ownerPeerId, tick),
            _ => false,
        };

        /// <summary>
        /// A burn is copied whole, including its original source. A spark or mark instead becomes
        /// owned by spreadingPeerId. Any other kind, including the default payload, leaves the
        /// creature unchanged.
        /// </summary>
        public void ReceiveContagion(TimedRunePayload payload, long spreadingPeerId)
        {
            switch (payload.Kind)
            {
                case RuneEffectKind.ContagionBurn:
                    DamageOverTimeEndsAtTick = payload.EndsAtTick;
                    NextDamageOverTimeTick = payload.NextTick;
                    DamageOverTimeDamage = payload.Damage;
                    DamageOverTimeSourceEntityId = payload.SourceEntityId;
                    DamageOverTimeSourcePeerId = payload.SourcePeerId;
                    return;
                case RuneEffectKind.ContagionSpark:
                    SparkEndsAtTick = payload.EndsAtTick;
                    SparkPotency = payload.Potency;
                    SparkOwnerPeerId = spreadingPeerId;
                    return;
                case RuneEffectKind.ContagionMark:
                    MarkEndsAtTick = payload.EndsAtTick;
                    MarkPotency = payload.Potency;
                    MarkOwnerPeerId = spreadingPeerId;
                    return;
            }
        }

        /// <summary>
        /// Overwrites any existing mark outright. The duration is MarkDurationTicks scaled by
        /// potency through RuneCrafting.ScaleTicks and counted from tick.
        /// </summary>
        public void ApplyMark(long ownerPeerId, uint tick, float potency = 1f)
        {
            MarkOwnerPeerId = ownerPeerId;
            MarkPotency = potency;
            MarkEndsAtTick = tick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.MarkDurationTicks, potency);
        }

        public bool IsMarkedFor(long ownerPeerId, uint tick) => MarkEndsAtTick != 0u && !IsAtOrAfter(tick, MarkEndsAtTick);

        public void ClearMark()
        {
            MarkOwnerPeerId = 0L;
            MarkEndsAtTick = 0u;
        }

        /// <summary>
        /// Stacks start again from zero when a different peer applies focus or the previous focus
        /// has run out. Each call then adds one, capped at FocusStacksRequired. For example, if
        /// that value were 3: three applications by one peer reach 3, a fourth stays at 3, and one
        /// by another peer drops it to 1.
        /// </summary>
        public void ApplyFocus(long ownerPeerId, uint tick, float potency = 1f)
        {
            if (FocusOwnerPeerId != ownerPeerId || IsAtOrAfter(tick, FocusEndsAtTick))
                FocusStacks = 0;
            FocusOwnerPeerId = ownerPeerId;
            FocusPotency = potency;
            FocusEndsAtTick = tick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.FocusDurationTicks, potency);
            FocusStacks = (byte)Math.Min(RuneLevelOneConfig.FocusStacksRequired, FocusStacks + 1);
        }

        /// <summary>
        /// True only once the full stack count is reached and the focus end tick has not passed.
        /// Fewer stacks give false even while the focus is still running.
        /// </summary>
        public bool HasFocus(long ownerPeerId, uint tick) => FocusStacks >= RuneLevelOneConfig.FocusStacksRequired && !IsAtOrAfter(tick, FocusEndsAtTick);

        public void ClearFocus()
        {
            FocusOwnerPeerId = 0L;
            FocusEndsAtTick = 0u;
            FocusStacks = 0;
        }

        /// <summary>
        /// Overwrites any existing spark. The duration is SparkDurationTicks scaled by potency and
        /// counted from tick.
        /// </summary>
        public void ApplySpark(long ownerPeerId, uint tick, float potency = 1f)
        {
            SparkOwnerPeerId = ownerPeerId;
            SparkPotency = potency;
            SparkEndsAtTick = tick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.SparkDurationTicks, potency);
        }

        public bool IsSparkedFor(long ownerPeerId, uint tick) => SparkEndsAtTick != 0u && !IsAtOrAfter(tick, SparkEndsAtTick);

        public void ClearSpark()
        {
            SparkOwnerPeerId = 0L;
            SparkEndsAtTick = 0u;
        }

        /// <summary>
        /// Callers may pass their own base duration; it is scaled by potency just like the other
        /// rune effects.
        /// </summary>
        public void ApplyVulnerability(long ownerPeerId, uint tick, float potency = 1f, uint durationTicks = 210u)
        {
            VulnerableOwnerPeerId = ownerPeerId;
            VulnerabilityPotency = potency;
            VulnerableEndsAtTick = tick + RuneCrafting.ScaleTicks(durationTicks, potency);
        }

        public bool IsVulnerableTo(long ownerPeerId, uint tick) =>
            VulnerableEndsAtTick != 0u && !IsAtOrAfter(tick, VulnerableEndsAtTick);

        /// <summary>
        /// Builds the network view of the creature. The status flags come only from which end ticks
        /// are nonzero. A single timer slot carries the first nonzero end tick in this order: burn,
        /// focus, spark, mark, vulnerability, and otherwise the empowered tick, which may be 0.
        /// </summary>
        public SimulationEntitySnapshot Snapshot()
        {
            return new SimulationEntitySnapshot(
                EntityId,
                EntityKind.Creature,
                Slot.Archetype,
                Definition.VisualId,
                Position,
                Velocity,
                Health,
                MaxHealth,
                State == CreatureAiState.Windup
                    ? PendingAttack == CreaturePendingAttack.HunterLineDash ? (Slot.Archetype == CreatureArchetype.ThresholdWarden ? CreatureAiState.GrappleWindup : CreatureAiState.SpecialWindup)
                    : PendingAttack == CreaturePendingAttack.BruteConeSlam ? CreatureAiState.SpecialWindup
                    : PendingAttack is CreaturePendingAttack.BruteGrapple or CreaturePendingAttack.TargetBossPull ? CreatureAiState.GrappleWindup
                    : PendingAttack == CreaturePendingAttack.ShamanChannelHeal ? CreatureAiState.SpecialWindup
                    : PendingAttack is CreaturePendingAttack.TargetBossFlameBarrage or CreaturePendingAttack.TargetBossBurningGround or CreaturePendingAttack.TargetBossMeteorRain or CreaturePendingAttack.TargetBossRing or CreaturePendingAttack.TargetBossDash or CreaturePendingAttack.TargetBossRageDash or CreaturePendingAttack.TargetBossNovaBarrage or CreaturePendingAttack.TargetBossBlink ? CreatureAiState.SpecialWindup
                    : CreatureAiState.Windup
                    : State,
                Radius,
                Facing,
                0u,
                0,
                0u,
                0u,
                (Rank == CreatureRank.Elite ? EntityStatusFlags.Elite : EntityStatusFlags.None) |
                (Rank == CreatureRank.Boss ? EntityStatusFlags.Boss : EntityStatusFlags.None) |
                (DamageOverTimeEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.DamageOverTime) |
                (SlowEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.Slowed) |
                (StunEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.Stunned) |
                (MarkEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.Marked) |
                (VulnerableEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.Vulnerable) |
                (FocusEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.Focused) |
                (SparkEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.Sparked) |
                (EmpoweredEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.Empowered) |
                (GuardTelegraphEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.GuardTelegraph) |
                (GuardEndsAtTick == 0u ? EntityStatusFlags.None : EntityStatusFlags.Guarding),
                DamageOverTimeEndsAtTick != 0u
                    ? DamageOverTimeEndsAtTick
                    : FocusEndsAtTick != 0u ? FocusEndsAtTick
                    : SparkEndsAtTick != 0u ? SparkEndsAtTick
                    : MarkEndsAtTick != 0u ? MarkEndsAtTick
                    : VulnerableEndsAtTick != 0u ? VulnerableEndsAtTick
                    : EmpoweredEndsAtTick,
                FocusStacks);
        }
    }

    /// <summary>
    /// A timed ground effect. It is created at SpawnTick, resolves at ResolveTick, and lasts until
    /// EndTick. HasResolved and HasAppliedOneShot hold progress flags, and NextPulseTick drives
    /// repeated hits.
    /// </summary>
    private sealed class EnvironmentalHazardState
    {
        public EnvironmentalHazardState(
            uint entityId,
            EnvironmentalHazardKind kind,
            NetVector2 position,
            float radius,
            ushort damage,
            uint spawnTick,
            uint resolveTick,
            uint endTick,
            uint slowTicks = 0u,
            ushort visualId = 0,
            bool isAmbient = false,
            NetVector2 direction = default,
            long trackedPeerId = 0L)
        {
            TrackedPeerId = trackedPeerId;
            Direction = direction;
            IsAmbient = isAmbient;
            SlowTicks = slowTicks;
            EntityId = entityId;
            Kind = kind;
            Position = position;
            Radius = radius;
            Damage = damage;
            SpawnTick = spawnTick;
            ResolveTick = resolveTick;
            EndTick = endTick;
            // The first pulse is due at the moment the hazard resolves. Later pulses follow
            // PulseIntervalTicks.
            NextPulseTick = resolveTick;
            VisualIdOverride = visualId;
        }

        public uint EntityId { get; }
        public EnvironmentalHazardKind Kind { get; }
        public NetVector2 Direction { get; }
        public bool IsAmbient { get; }
        public long TrackedPeerId { get; }
        public NetVector2 Position { get; set; }
        public float Radius { get; }
        public ushort Damage { get; }
        public uint SpawnTick { get; }
        public uint ResolveTick { get; }
        public uint EndTick { get; }
        private ushort VisualIdOverride { get; }
        public uint SlowTicks { get; }
        public bool HasResolved { get; set; }
        public bool HasAppliedOneShot { get; set; }
        public uint NextPulseTick { get; set; }
        /// <summary>
        /// Rage trail visuals use the trail hit interval, and BurningGround uses the burning pulse
        /// interval. Every other hazard gets uint.MaxValue, which in practice means it does not
        /// pulse again. The check uses VisualId, so an override visual can turn trail pulsing on
        /// for any kind.
        /// </summary>
        public uint PulseIntervalTicks =>
            VisualId is EclipseTempleContentCatalog.RageFlameTrailVisualId or EclipseTempleContentCatalog.RageVenomTrailVisualId ? EclipseTempleBossConfig.TrailHitIntervalTicks : Kind == EnvironmentalHazardKind.BurningGround ? EvolvingDungeonCatalog.BurningPulseIntervalTicks : uint.MaxValue;

        /// <summary>
        /// A nonzero override always wins. Otherwise each kind maps to its own fixed visual id, and
        /// unlisted kinds fall back to the last entry.
        /// </summary>
        public ushort VisualId => VisualIdOverride != 0 ? VisualIdOverride : (ushort)(Kind switch
        {
            EnvironmentalHazardKind.HealthOrb => 1040,
            EnvironmentalHazardKind.Explosion => 1004,
            EnvironmentalHazardKind.BurningGround => 1005,
            EnvironmentalHazardKind.VenomFissure => 1006,
            EnvironmentalHazardKind.MageNova => 1012,
            EnvironmentalHazardKind.ShamanHeal => 1021,
            EnvironmentalHazardKind.SpitterAcidPool => 1013,
            EnvironmentalHazardKind.BossDeathBlast => 1014,
            EnvironmentalHazardKind.BossRingSlam => 1015,
            EnvironmentalHazardKind.TargetBossMeteor => 1016,
            _ => 1022,
        });

        /// <summary>
        /// The hazard reports its visual id as its ability id as well, so both snapshot fields
        /// carry the same value.
        /// </summary>
        public ushort AbilityId => VisualId;

        /// <summary>
        /// The velocity slot carries Direction. The state shows Windup until HasResolved is set and
        /// Attack after that. ResolveTick and Radius are also sent in the trailing fields.
        /// </summary>
        public SimulationEntitySnapshot Snapshot()
        {
            return new SimulationEntitySnapshot(
                EntityId,
                EntityKind.GroundArea,
                default,
                VisualId,
                Position,
                Direction,
                0,
                0,
                HasResolved ? CreatureAiState.Attack : CreatureAiState.Windup,
                Radius,
                default,
                0u,
                AbilityId,
                SpawnTick,
                EndTick,
                EntityStatusFlags.None,
                ResolveTick,
                Radius);
        }
    }

    private sealed class ProjectileState
    {
        public ProjectileState(
            uint entityId,
            long ownerId,
            bool isPlayerOwned,
            NetVector2 position,
            NetVector2 velocity,
            float remainingRange,
            float radius,
            ushort damage,
            ushort visualId,
            ushort abilityId,
            uint spawnTick,
            MagicDamageCategory damageCategory,
            bool canCrit,
            uint slowTicks = 0u,
            bool appliesRuneTimedDamage = false,
            int piercesRemaining = 0,
            int criticalChanceBonus = 0,
            float pullSpeed = 0f,
            float homingStrength = 0f)
        {
            PullSpeed = pullSpeed;
            HomingStrength = homingStrength;
            EntityId = entityId;
            OwnerId = ownerId;
            IsPlayerOwned = isPlayerOwned;
            Position = position;
            Velocity = velocity;
            RemainingRange = remainingRange;
            Radius = radius;
            Damage = damage;
            VisualId = visualId;
            AbilityId = abilityId;
            SpawnTick = spawnTick;
            DamageCategory = damageCategory;
            CanCrit = canCrit;
            SlowTicks = slowTicks;
            AppliesRuneTimedDamage = appliesRuneTimedDamage;
            CriticalChanceBonus = criticalChanceBonus;
            PiercesRemaining = piercesRemaining;
            // The lifetime is fixed once here from the starting range and speed. For example, a
            // range of 12 at speed 8 gives ceil(1.5 × 60) = 90, so EndTick is SpawnTick + 90. A
            // speed at or below 0.001 gives EndTick = SpawnTick. Later changes to Velocity or
            // RemainingRange do not move it.
            EndTick = velocity.Length > 0.001f
                ? spawnTick + (uint)MathF.Ceiling(remainingRange / velocity.Length * 60f)
                : spawnTick;
        }

        public uint EntityId { get; }
        public long OwnerId { get; }
        public bool IsPlayerOwned { get; }
        public NetVector2 Position { get; set; }
        public NetVector2 Velocity { get; set; }
        public float HomingStrength { get; }
        public float RemainingRange { get; set; }
        public float Radius { get; }
        public ushort Damage { get; set; }
        public ushort VisualId { get; }
        public ushort AbilityId { get; }
        public uint SpawnTick { get; }
        public uint EndTick { get; }
        public MagicDamageCategory DamageCategory { get; }
        public bool CanCrit { get; }
        public uint SlowTicks { get; }
        public bool AppliesRuneTimedDamage { get; }
        public int CriticalChanceBonus { get; }
        public float PullSpeed { get; }
        public int PiercesRemaining { get; set; }
        public bool HasReflected { get; set; }
        /// <summary>
        /// Only two hit ids are remembered. Zero marks an empty slot.
        /// </summary>
        private uint _firstHitEntityId;
        private uint _secondHitEntityId;
        /// <summary>
        /// Id 0 is never reported as hit, whatever the slots hold.
        /// </summary>
        public bool HasHit(uint entityId) => entityId != 0u && (entityId == _firstHitEntityId || entityId == _secondHitEntityId);
        /// <summary>
        /// The first hit fills the first slot. Every later hit with a different id overwrites the
        /// second slot. For example, hits on 5, 7 and then 9 leave 5 and 9, so HasHit(7) becomes
        /// false again.
        /// </summary>
        public void RecordHit(uint entityId)
        {
            if (_firstHitEntityId == 0u)
            {
                _firstHitEntityId = entityId;
                return;
            }

            if (_firstHitEntityId != entityId)
                _secondHitEntityId = entityId;
        }
        /// <summary>
        /// For player projectiles the owner's peer id is mapped through PlayerEntityId. For
        /// creature projectiles OwnerId already holds the entity id and is narrowed to uint.
        /// </summary>
        public uint OwnerEntityId => IsPlayerOwned ? PlayerEntityId(OwnerId) : (uint)OwnerId;

        /// <summary>
        /// The facing is derived from the current velocity and falls back to Right when it gives no
        /// direction. EndTick goes to clients as the end of the projectile's lifetime.
        /// </summary>
        public SimulationEntitySnapshot Snapshot()
        {
            return new SimulationEntitySnapshot(
                EntityId,
                EntityKind.Projectile,
                default,
                VisualId,
                Position,
                Velocity,
                0,
                0,
                CreatureAiState.Attack,
                Radius,
                Facing8Math.FromDirection(Velocity, Facing8.Right),
                OwnerEntityId,
                AbilityId,
                SpawnTick,
                EndTick);
        }
    }

    /// <summary>
    /// A delayed impact whose fields are all fixed at construction. Its snapshot shows a windup
    /// ground area that runs from SpawnTick to ImpactTick.
    /// </summary>
    private sealed class MeteorStrikeState
    {
        public MeteorStrikeState(
            uint entityId,
            long ownerPeerId,
            NetVector2 position,
            float radius,
            ushort damage,
            ushort visualId,
            uint spawnTick,
            uint impactTick,
            bool appliesRuneTimedDamage,
            int criticalChanceBonus)
        {
            EntityId = entityId;
            OwnerPeerId = ownerPeerId;
            Position = position;
            Radius = radius;
            Damage = damage;
            VisualId = visualId;
            SpawnTick = spawnTick;
            ImpactTick = impactTick;
            AppliesRuneTimedDamage = appliesRuneTimedDamage;
            CriticalChanceBonus = criticalChanceBonus;
        }

        public uint EntityId { get; }
        public long OwnerPeerId { get; }
        public NetVector2 Position { get; }
        public float Radius { get; }
        public ushort Damage { get; }
        public ushort VisualId { get; }
        public uint SpawnTick { get; }
        public uint ImpactTick { get; }
        public bool AppliesRuneTimedDamage { get; }
        public int CriticalChanceBonus { get; }

        /// <summary>
        /// Always reported as an InfernoVolley ground area owned by the player entity of
        /// OwnerPeerId.
        /// </summary>
        public SimulationEntitySnapshot Snapshot()
        {
            return new SimulationEntitySnapshot(
                EntityId,
                EntityKind.GroundArea,
                default,
                VisualId,
                Position,
                NetVector2.Zero,
                0,
                0,
                CreatureAiState.Windup,
                Radius,
                Facing8.Right,
                PlayerEntityId(OwnerPeerId),
                AbilityCatalog.InfernoVolleyId,
                SpawnTick,
                ImpactTick);
        }
    }

    /// <summary>
    /// A delayed nova area placed by a player. Its rune flags select the visual it shows, and
    /// Potency travels with it.
    /// </summary>
    private sealed class GroundAreaState
    {
        public GroundAreaState(
            uint entityId,
            long ownerPeerId,
            NetVector2 position,
            uint spawnTick,
            uint resolveAtTick,
            bool isIceRune,
            bool isVolcanicRune,
            bool isSparkRune,
            bool isChainRune = false,
            bool isVortexRune = false,
            float potency = 1f)
        {
            EntityId = entityId;
            OwnerPeerId = ownerPeerId;
            Position = position;
            SpawnTick = spawnTick;
            ResolveAtTick = resolveAtTick;
            IsIceRune = isIceRune;
            IsVolcanicRune = isVolcanicRune;
            IsSparkRune = isSparkRune;
            IsChainRune = isChainRune;
            IsVortexRune = isVortexRune;
            Potency = potency;
        }

        public uint EntityId { get; }
        public long OwnerPeerId { get; }
        public NetVector2 Position { get; }
        public uint SpawnTick { get; }
        public uint ResolveAtTick { get; }
        public bool IsIceRune { get; }
        public bool IsVolcanicRune { get; }
        public bool IsSparkRune { get; }
        public bool IsChainRune { get; }
        public bool IsVortexRune { get; }
        public float Potency { get; }
        /// <summary>
        /// When several rune flags are set, the visual follows a fixed priority: vortex, ice,
        /// volcanic, spark, chain, then the plain FireNova visual. The radius comes from NovaRadius
        /// applied to this area, and the windup ends at ResolveAtTick.
        /// </summary>
        public SimulationEntitySnapshot Snapshot()
        {
            return new SimulationEntitySnapshot(EntityId, EntityKind.GroundArea, default,
                IsVortexRune ? (ushort)227 : IsIceRune ? (ushort)201 : IsVolcanicRune ? (ushort)210 : IsSparkRune ? (ushort)216 : IsChainRune ? (ushort)221 : AbilityCatalog.FireNova.VisualId,
                Position, NetVector2.Zero, 0, 0, CreatureAiState.Windup, NovaRadius(this),
                Facing8.Right, PlayerEntityId(OwnerPeerId), AbilityCatalog.FireNovaId, SpawnTick, ResolveAtTick);
        }
    }

    /// <summary>
    /// A player's beam. Position, Direction, Extent and TargetEntityId can change after creation.
    /// The historical position and direction are fixed at the values it was created with.
    /// </summary>
    private sealed class BeamState
    {
        public BeamState(uint entityId, long ownerPeerId, NetVector2 position, NetVector2 direction, uint spawnTick, bool runeActive, bool prismRuneActive, bool focusRuneActive, bool siphonRuneActive = false, bool tridentRuneActive = false, uint historicalAcquisitionTick = 0u)
        {
            SiphonRuneActive = siphonRuneActive;
            TridentRuneActive = tridentRuneActive;
            EntityId = entityId;
            OwnerPeerId = ownerPeerId;
            Position = position;
            Direction = direction;
            HistoricalPosition = position;
            HistoricalDirection = direction;
            HistoricalAcquisitionTick = historicalAcquisitionTick;
            SpawnTick = spawnTick;
            // Extent starts at the full beam range. It is a settable property, and the snapshot
            // sends its current value.
            Extent = ArcaneBeamAbilityConfig.Range;
            RuneActive = runeActive;
            PrismRuneActive = prismRuneActive;
            FocusRuneActive = focusRuneActive;
        }

        public uint EntityId { get; }
        public long OwnerPeerId { get; }
        public NetVector2 Position { get; set; }
        public NetVector2 HistoricalPosition { get; }
        public NetVector2 HistoricalDirection { get; }
        public uint HistoricalAcquisitionTick { get; set; }
        public NetVector2 Direction { get; set; }
        public uint SpawnTick { get; }
        public float Extent { get; set; }
        public uint TargetEntityId { get; set; }
        public byte RuneStacks { get; set; }
        public bool RuneActive { get; }
        public bool PrismRuneActive { get; }
        public bool SiphonRuneActive { get; }
        public bool TridentRuneActive { get; }
        public bool FocusRuneActive { get; }

        /// <summary>
        /// The visual follows a fixed priority when several rune flags are set: rune, prism, focus,
        /// siphon, trident, then the base ArcaneBeam visual. RuneStacks is cast into the AI state
        /// field, because the snapshot has no separate field for stacks.
        /// </summary>
        public SimulationEntitySnapshot Snapshot()
        {
            return new SimulationEntitySnapshot(
                EntityId,
                EntityKind.Beam,
                default,
                RuneActive
                    ? (ushort)203
                    : PrismRuneActive
                    ? (ushort)208
                    : FocusRuneActive
                    ? (ushort)214
                    : SiphonRuneActive
                    ? (ushort)224
                    : TridentRuneActive
                        ? (ushort)230
                        : AbilityCatalog.ArcaneBeam.VisualId,
                Position,
                Direction,
                0,
                0,
                (CreatureAiState)RuneStacks,
                ArcaneBeamAbilityConfig.Radius,
                Facing8Math.FromDirection(Direction, Facing8.Right),
                PlayerEntityId(OwnerPeerId),
                AbilityCatalog.ArcaneBeamId,
                SpawnTick,
                0u,
                EntityStatusFlags.None,
                0u,
                Extent);
        }
    }
}
