/*
 * Keeps a dungeon player's rune inventory and timed combat status, and sets up the fields that
 * describe a creature. Rune operations change the bag and the equipped slots together and bump
 * InventoryRevision on every change that succeeds. A failed rune operation returns false and
 * leaves the bag as it was. Status effects are stored as end ticks, where zero means inactive, and
 * are checked through IsAtOrAfter against the current server tick. Burn, spark and mark can be
 * captured from one player and copied onto another. Restore and ClearTransientAbilities return a
 * player to a neutral state through the Clear* helpers.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    private sealed partial class PlayerState
    {
        /// <summary>
        /// Combines one rune from each slot into a result chosen by RuneCrafting.Classify. All
        /// changes are made on a copy of the bag, so the real bag is only overwritten once the
        /// result has a place. When both slots are the same, two runes come from that one stack.
        /// </summary>
        public bool CombineRunes(byte sourceSlot, byte targetSlot, uint rerollSeed)
        {
            if (sourceSlot >= _runeBag.Length || targetSlot >= _runeBag.Length) return false;
            var source = _runeBag[sourceSlot];
            var target = _runeBag[targetSlot];
            // Combining a slot with itself takes two runes from one stack, so the stack needs at
            // least two.
            if (sourceSlot == targetSlot && source.Count < 2) return false;
            var outcome = RuneCrafting.Classify(source, target);
            if (outcome == RuneCrafting.Outcome.Refused) return false;
            // TierUp keeps the source kind at level 2. Hybrid puts the lower kind byte first and
            // the higher one as SecondaryKind, so the order of the two slots does not change the
            // result. Any other outcome picks a random kind from Mix32(rerollSeed) % (memberCount
            // - 1) + 1, which never yields byte 0. For example, with five RuneKind members the
            // value is mix % 4 + 1, so it falls in 1 to 4.
            var result = outcome switch
            {
                RuneCrafting.Outcome.TierUp => new RuneStack(source.Kind, 2),
                RuneCrafting.Outcome.Hybrid => new RuneStack(
                    (RuneKind)Math.Min((byte)source.Kind, (byte)target.Kind), 1,
                    SecondaryKind: (RuneKind)Math.Max((byte)source.Kind, (byte)target.Kind)),
                _ => new RuneStack((RuneKind)((byte)(Mix32(rerollSeed) % (uint)(Enum.GetValues<RuneKind>().Length - 1) + 1))),
            };
            // Both inputs are consumed before the result is placed. A slot that consuming empties
            // can therefore take the result, even when the bag had no free slot before.
            var projected = (RuneStack[])_runeBag.Clone();
            Consume(projected, sourceSlot);
            Consume(projected, targetSlot);
            var destination = -1;
            // First pass: add to an existing stack with the same kind, secondary kind and level
            // that is below 255. Second pass: use the first empty slot.
            for (var index = 0; index < projected.Length; index++)
            {
                var stack = projected[index];
                if (stack.IsEmpty || stack.Kind != result.Kind || stack.SecondaryKind != result.SecondaryKind ||
                    stack.Level != result.Level || stack.Count == byte.MaxValue) continue;
                projected[index] = stack with { Count = (byte)(stack.Count + 1) };
                destination = index;
                break;
            }
            if (destination < 0)
                for (var index = 0; index < projected.Length; index++)
                    if (projected[index].IsEmpty)
                    {
                        projected[index] = result;
                        destination = index;
                        break;
                    }
            // No matching stack with room and no empty slot means the combine is refused, and the
            // projected copy is thrown away.
            if (destination < 0) return false;
            projected.CopyTo(_runeBag, 0);
            InventoryRevision++;
            return true;

            // Takes one rune from the slot and resets it to the default, empty stack when it held
            // only one.
            static void Consume(RuneStack[] bag, byte slot) =>
                bag[slot] = bag[slot].Count > 1 ? bag[slot] with { Count = (byte)(bag[slot].Count - 1) } : default;
        }

        /// <summary>
        /// Moves one rune from a bag slot into the ability slot it belongs to. This only works if
        /// the rune's definition names that ability and the ability has no rune yet.
        /// </summary>
        public bool EquipRune(ushort abilityId, byte bagSlot)
        {
            if (bagSlot >= _runeBag.Length || _runeBag[bagSlot].Count == 0 ||
                RuneDefinition.For(_runeBag[bagSlot].Kind).AbilityId != abilityId) return false;
            // Ability IDs start at 1 and map to bit (abilityId - 1), because subtraction binds
            // tighter than the shift. Ability 1 is bit 0, ability 3 is 0b100.
            var mask = (ushort)(1 << abilityId - 1);
            if ((EquippedRuneMask & mask) != 0) return false;
            var stack = _runeBag[bagSlot];
            _runeBag[bagSlot] = stack.Count == 1 ? default : stack with { Count = (byte)(stack.Count - 1) };
            EquippedRuneMask |= mask;
            // Only kind, secondary kind and level are stored for an equipped rune, because it
            // always holds exactly one.
            _equippedRunes[AbilityCatalog.ToIndex(abilityId)] = new(stack.Kind, stack.SecondaryKind, stack.Level);
            InventoryRevision++;
            // Magic stats depend on the equipped runes, so they are recomputed after each equip
            // and each unequip.
            RecalculateMagicStats();
            return true;
        }

        /// <summary>
        /// Merges the source into the target when both stacks are identical. Otherwise the two
        /// slots swap, which is also how a rune moves into an empty slot.
        /// </summary>
        public bool MoveRune(byte sourceSlot, byte targetSlot)
        {
            if (sourceSlot >= _runeBag.Length || targetSlot >= _runeBag.Length || sourceSlot == targetSlot ||
                _runeBag[sourceSlot].IsEmpty) return false;
            var source = _runeBag[sourceSlot];
            var target = _runeBag[targetSlot];
            if (!target.IsEmpty && source.Kind == target.Kind && source.Level == target.Level &&
                source.SecondaryKind == target.SecondaryKind)
            {
                // Moves only as many runes as fit under 255. A source of 10 onto a target of 250
                // moves 5 and leaves 5 behind. A full target moves 0, and the call is refused.
                var moved = Math.Min(source.Count, byte.MaxValue - target.Count);
                if (moved == 0) return false;
                _runeBag[targetSlot] = target with { Count = (byte)(target.Count + moved) };
                _runeBag[sourceSlot] = source.Count == moved ? default : source with { Count = (byte)(source.Count - moved) };
            }
            else (_runeBag[sourceSlot], _runeBag[targetSlot]) = (target, source);
            InventoryRevision++;
            return true;
        }

        /// <summary>
        /// Returns the equipped rune for an ability to the bag. If the bag has no room, the call
        /// fails and the rune stays equipped, mask bit included.
        /// </summary>
        public bool UnequipRune(ushort abilityId)
        {
            var mask = (ushort)(1 << abilityId - 1);
            if ((EquippedRuneMask & mask) == 0) return false;
            var equipped = _equippedRunes[AbilityCatalog.ToIndex(abilityId)];
            if (equipped.IsEmpty) return false;
            // Stacking onto a matching stack that is not full comes first, so no empty slot is
            // used when the rune can join a stack.
            for (var index = 0; index < _runeBag.Length; index++)
            {
                var stack = _runeBag[index];
                if (stack.Kind != equipped.Kind || stack.SecondaryKind != equipped.SecondaryKind ||
                    stack.Level != equipped.Level || stack.Count == byte.MaxValue) continue;
                _runeBag[index] = stack with { Count = (byte)(stack.Count + 1) };
                EquippedRuneMask &= (ushort)~mask;
                _equippedRunes[AbilityCatalog.ToIndex(abilityId)] = default;
                InventoryRevision++;
                RecalculateMagicStats();
                return true;
            }
            for (var index = 0; index < _runeBag.Length; index++)
                if (_runeBag[index].IsEmpty)
                {
                    // Rebuilds a stack with count 1 from the stored kind, level and secondary
                    // kind.
                    _runeBag[index] = new(equipped.Kind, equipped.Level, 1, equipped.SecondaryKind);
                    EquippedRuneMask &= (ushort)~mask;
                    _equippedRunes[AbilityCatalog.ToIndex(abilityId)] = default;
                    InventoryRevision++;
                    RecalculateMagicStats();
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Each flag is set while its field is nonzero or true. The current tick is not checked
        /// here, so an expired timer still shows until something resets it to zero.
        /// </summary>
        public PlayerStatusFlags StatusFlags => (ShieldEndsAtTick == 0 ? 0 : PlayerStatusFlags.Shielded) |
            (UltimateCastEntityId == 0 ? 0 : PlayerStatusFlags.InfernoVolley) | (IsDashing ? PlayerStatusFlags.Dashing : 0) |
            (ActiveBeamEntityId == 0 ? 0 : PlayerStatusFlags.ChannelingBeam) | (SlowEndsAtTick == 0 ? 0 : PlayerStatusFlags.Slowed) |
            (HeavySlowEndsAtTick == 0 ? 0 : PlayerStatusFlags.HeavySlowed) | (IsDowned ? PlayerStatusFlags.Downed : 0) |
            (PulledUntilTick == 0 ? 0 : PlayerStatusFlags.Pulled) |
            (InvulnerableUntilTick == 0 ? 0 : PlayerStatusFlags.SpawnProtected);

        /// <summary>
        /// The shield counts until serverTick reaches ShieldEndsAtTick, so the end tick itself is
        /// not shielded.
        /// </summary>
        public bool IsShieldedAt(uint serverTick) => ShieldEndsAtTick != 0 && !IsAtOrAfter(serverTick, ShieldEndsAtTick);

        public void ClearUltimate()
        {
            // Resets every ultimate field, including the rune and hunter variants and the hunter
            // critical stacks, so the next cast starts fresh.
            UltimateCastEntityId = UltimateEndsAtTick = NextUltimateShotTick = 0;
            UltimateShotsFired = 0;
            UltimateSeed = 0;
            UltimateInitialOrigin = NetVector2.Zero;
            UltimateInitialTargetEntityId = 0;
            UltimateInitialTargetPosition = NetVector2.Zero;
            UltimateRuneActive = false;
            UltimateHunterActive = false;
            HunterCriticalStacks = 0;
        }

        /// <summary>
        /// Ends every short-lived ability and control effect. The dash speed multiplier goes back
        /// to 1, which means normal speed.
        /// </summary>
        public void ClearTransientAbilities()
        {
            ShieldEndsAtTick = 0;
            ShieldRuneActive = false;
            ShieldPulseWardActive = false;
            ShieldFromAlly = false;
            ShieldBulwarkActive = false;
            DashSpeedMultiplier = 1f;
            SlowImmuneUntilTick = NextBossTrailDamageTick = 0;
            RetaliationStacks = 0;
            SiphonPulses = 0;
            ClearUltimate();
            DashRemaining = 0f;
            DashEndsAtTick = SlowEndsAtTick = HeavySlowEndsAtTick = PulledUntilTick = 0;
            HardControlImmuneUntilTick = 0;
            Impulse = NetVector2.Zero;
            ClearDamageOverTime();
            ClearMark();
            ClearFocus();
            ClearSpark();
            ClearVulnerability();
        }

        public bool IsSlowImmuneAt(uint serverTick) => SlowImmuneUntilTick != 0 && !IsAtOrAfter(serverTick, SlowImmuneUntilTick);

        /// <summary>
        /// While slow immunity lasts, the slow is ignored. A new slow only replaces the old one if
        /// it ends later, so a short slow cannot cut a longer one short.
        /// </summary>
        public void ApplySlow(uint serverTick, uint durationTicks)
        {
            if (IsSlowImmuneAt(serverTick)) return;
            var end = serverTick + durationTicks;
            if (SlowEndsAtTick == 0 || (end != SlowEndsAtTick && IsAtOrAfter(end, SlowEndsAtTick)))
                SlowEndsAtTick = end;
        }

        public void ApplyHeavySlow(uint serverTick, uint durationTicks)
        {
            if (IsSlowImmuneAt(serverTick)) return;
            var end = serverTick + durationTicks;
            // Like ApplySlow, but a new end equal to the current one is also written. The result
            // is the same either way.
            if (HeavySlowEndsAtTick == 0 || IsAtOrAfter(end, HeavySlowEndsAtTick)) HeavySlowEndsAtTick = end;
        }

        /// <summary>
        /// Caps the pull at HardControlMaxTicks. It then starts an immunity window at the end of
        /// the pull, so any hard control applied during the pull or the window is ignored.
        /// </summary>
        public void ApplyHardControl(uint serverTick, uint durationTicks)
        {
            if (HardControlImmuneUntilTick != 0 && !IsAtOrAfter(serverTick, HardControlImmuneUntilTick)) return;
            var duration = Math.Min(PvpBalanceConfig.HardControlMaxTicks, durationTicks);
            PulledUntilTick = serverTick + duration;
            HardControlImmuneUntilTick = PulledUntilTick + PvpBalanceConfig.HardControlImmunityTicks;
        }

        public bool IsDamageOverTimeAt(uint serverTick) =>
            DamageOverTimeEndsAtTick != 0 && !IsAtOrAfter(serverTick, DamageOverTimeEndsAtTick);

        /// <summary>
        /// The first application sets the first damage tick 30 ticks ahead. A reapplication keeps
        /// that schedule and refreshes the end to 150 ticks after the current tick. The strongest
        /// damage is kept, while the source becomes the latest caster. For example, applying 6 and
        /// then 3 leaves 6 per tick.
        /// </summary>
        public void ApplyDamageOverTime(uint sourceEntityId, long sourcePeerId, uint serverTick, ushort damage = 4)
        {
            if (DamageOverTimeEndsAtTick == 0)
                NextDamageOverTimeTick = serverTick + 30u;
            DamageOverTimeSourceEntityId = sourceEntityId;
            DamageOverTimeSourcePeerId = sourcePeerId;
            DamageOverTimeDamage = Math.Max(DamageOverTimeDamage, damage);
            DamageOverTimeEndsAtTick = serverTick + 150u;
        }

        public void ClearDamageOverTime()
        {
            DamageOverTimeSourceEntityId = 0;
            DamageOverTimeSourcePeerId = 0;
            DamageOverTimeEndsAtTick = 0;
            NextDamageOverTimeTick = 0;
            // Resetting damage to the default of 4 means the Math.Max in ApplyDamageOverTime never
            // lowers a fresh burn below 4.
            DamageOverTimeDamage = 4;
        }

        /// <summary>
        /// Captures one effect that can spread, in order of priority. An active burn comes first,
        /// then a spark owned by ownerPeerId, then that owner's mark. Without any of them it
        /// returns an empty payload.
        /// </summary>
        public TimedRunePayload CaptureContagion(uint tick, long ownerPeerId)
        {
            if (!IsDamageOverTimeAt(tick) || IsAtOrAfter(tick, DamageOverTimeEndsAtTick))
            {
                if (IsSparkedFor(ownerPeerId, tick))
                    return new(RuneEffectKind.ContagionSpark, SparkEndsAtTick, 0, 0, 0, 0, SparkPotency);
                return IsMarkedFor(ownerPeerId, tick)
                    ? new(RuneEffectKind.ContagionMark, MarkEndsAtTick, 0, 0, 0, 0, MarkPotency)
                    : new();
            }
            // The burn payload copies its end tick, next damage tick and original source, so
            // whoever receives it keeps the same timing and attribution.
            return new(RuneEffectKind.ContagionBurn, DamageOverTimeEndsAtTick, NextDamageOverTimeTick,
                DamageOverTimeDamage, DamageOverTimeSourceEntityId, DamageOverTimeSourcePeerId);
        }

        public bool Carries(RuneEffectKind kind, long ownerPeerId, uint tick) => kind switch
        {
            RuneEffectKind.ContagionBurn => IsDamageOverTimeAt(tick),
            RuneEffectKind.ContagionSpark => IsSparkedFor(ownerPeerId, tick),
            RuneEffectKind.ContagionMark => IsMarkedFor(ownerPeerId, tick),
            _ => false,
        };

        /// <summary>
        /// Writes a captured effect onto this player and replaces whatever the player already had.
        /// A burn keeps its original source. A spark or mark becomes owned by spreadingPeerId, so
        /// the owner checks in IsSparkedFor and IsMarkedFor then match the spreader. Other kinds
        /// are ignored.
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
                    break;
                case RuneEffectKind.ContagionSpark:
                    SparkEndsAtTick = payload.EndsAtTick;
                    SparkPotency = payload.Potency;
                    SparkOwnerPeerId = spreadingPeerId;
                    break;
                case RuneEffectKind.ContagionMark:
                    MarkEndsAtTick = payload.EndsAtTick;
                    MarkPotency = payload.Potency;
                    MarkOwnerPeerId = spreadingPeerId;
                    break;
            }
        }

        /// <summary>
        /// A mark counts only for the peer that owns it, so another peer's mark gives this owner
        /// nothing.
        /// </summary>
        public bool IsMarkedFor(long ownerPeerId, uint serverTick) =>
            MarkOwnerPeerId == ownerPeerId && MarkEndsAtTick != 0 && !IsAtOrAfter(serverTick, MarkEndsAtTick);

        /// <summary>
        /// Replaces any existing mark, owner included. RuneCrafting.ScaleTicks scales the duration
        /// by potency.
        /// </summary>
        public void ApplyMark(long ownerPeerId, uint tick, float potency = 1f)
        {
            MarkOwnerPeerId = ownerPeerId;
            MarkPotency = potency;
            MarkEndsAtTick = tick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.MarkDurationTicks, potency);
        }

        public void ClearMark() { MarkOwnerPeerId = MarkEndsAtTick = 0; }
        /// <summary>
        /// PvP uses the maximum health and mana from the balance config. PvE returns to the
        /// player's own MaxHealth and MaxMana.
        /// </summary>
        public void ConfigurePvp(PvpTeam team)
        {
            Team = team;
            MaxHealthValue = PvpBalanceConfig.MaxHealth;
            MaxManaValue = PvpBalanceConfig.MaxMana;
        }

        public void ConfigurePve()
        {
            Team = PvpTeam.None;
            MaxHealthValue = MaxHealth;
            MaxManaValue = MaxMana;
        }

        /// <summary>
        /// Focus only counts once the owner has built up FocusStacksRequired stacks and they have
        /// not expired.
        /// </summary>
        public bool HasFocus(long ownerPeerId, uint serverTick)
        {
            return FocusOwnerPeerId == ownerPeerId && FocusStacks >= RuneLevelOneConfig.FocusStacksRequired && FocusEndsAtTick != 0 &&
                !IsAtOrAfter(serverTick, FocusEndsAtTick);
        }

        public void ApplyFocus(long ownerPeerId, uint tick, float potency = 1f)
        {
            // Stacks start over when another peer applies focus or the previous focus has expired.
            // If FocusStacksRequired is 3, three hits from one owner grant focus. Later hits keep
            // it at 3 and refresh the timer.
            if (FocusOwnerPeerId != ownerPeerId || IsAtOrAfter(tick, FocusEndsAtTick)) FocusStacks = 0;
            FocusOwnerPeerId = ownerPeerId;
            FocusPotency = potency;
            FocusEndsAtTick = tick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.FocusDurationTicks, potency);
            FocusStacks = (byte)Math.Min(RuneLevelOneConfig.FocusStacksRequired, FocusStacks + 1);
        }

        public void ClearFocus() { FocusOwnerPeerId = FocusEndsAtTick = 0; FocusStacks = 0; }

        public bool IsSparkedFor(long ownerPeerId, uint serverTick) =>
            SparkOwnerPeerId == ownerPeerId && SparkEndsAtTick != 0 && !IsAtOrAfter(serverTick, SparkEndsAtTick);

        public void ApplySpark(long ownerPeerId, uint tick, float potency = 1f)
        {
            SparkOwnerPeerId = ownerPeerId;
            SparkPotency = potency;
            SparkEndsAtTick = tick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.SparkDurationTicks, potency);
        }

        public void ClearSpark() { SparkOwnerPeerId = SparkEndsAtTick = 0; }

        public bool IsVulnerableTo(long ownerPeerId, uint serverTick) =>
            VulnerableOwnerPeerId == ownerPeerId && VulnerableEndsAtTick != 0 && !IsAtOrAfter(serverTick, VulnerableEndsAtTick);

        /// <summary>
        /// Replaces any existing vulnerability. By default it lasts RiftVulnerabilityTicks, scaled
        /// by potency.
        /// </summary>
        public void ApplyVulnerability(long ownerPeerId, uint tick, float potency = 1f, uint durationTicks = RuneLevelOneConfig.RiftVulnerabilityTicks)
        {
            VulnerableOwnerPeerId = ownerPeerId;
            VulnerabilityPotency = potency;
            VulnerableEndsAtTick = tick + RuneCrafting.ScaleTicks(durationTicks, potency);
        }

        public void ClearVulnerability() { VulnerableOwnerPeerId = VulnerableEndsAtTick = 0; }

        /// <summary>
        /// Brings the player back at spawn with full health and mana, clears death, downed and
        /// disconnect timers, and ends beams and transient effects. Cooldowns are cleared unless
        /// preserveCooldowns is set.
        /// </summary>
        public void Restore(uint serverTick, bool protect, bool preserveCooldowns = false)
        {
            Health = MaxHealthValue;
            HealthRegenerationProgress = 0;
            ManaFixed = MaxManaFixed;
            IsAlive = true;
            IsDowned = false;
            DownedUntilTick = 0;
            DisconnectedAtTick = 0;
            RespawnAtTick = 0;
            if (!preserveCooldowns) Array.Clear(_cooldownEndTicks);
            ActiveBeamEntityId = NextBeamPulseTick = 0;
            ClearTransientAbilities();
            Position = SpawnPosition;
            // Spawn protection uses the PvE length when the player has no team and the PvP length
            // otherwise. With protect false it is zero, which also clears the SpawnProtected flag.
            InvulnerableUntilTick = protect ? serverTick + (Team == PvpTeam.None ? SpawnProtectionTicks : PvpBalanceConfig.SpawnProtectionTicks) : 0;
        }

        /// <summary>
        /// Bundles the player's current combat state, including status flags and ability timers,
        /// into one PlayerCombatSnapshot.
        /// </summary>
        public PlayerCombatSnapshot Snapshot() => new(PeerId, Position, Health, MaxHealthValue, ManaRounded,
            MaxManaValue, IsAlive, RespawnAtTick, ResolvedAbilitySequence, Cooldowns, StatusFlags,
            ShieldEndsAtTick, UltimateEndsAtTick, DashEndsAtTick, ActiveBeamEntityId, InvulnerableUntilTick);
    }

    /// <summary>
    /// Records the state of a revive when it starts: the request sequence, the peer being revived,
    /// the tick, and the reviver's position and health at that moment.
    /// </summary>
    private readonly record struct ReviveAttempt(uint Sequence, long TargetPeerId, uint StartedAtTick, NetVector2 ActorStart,
        ushort ActorHealth);

    private sealed partial class CreatureState
    {
        /// <summary>
        /// Backing field for Impulse, which the setter keeps at zero for ThresholdWarden creatures.
        /// </summary>
        private NetVector2 _impulse;
        private uint _stunEndsAtTick;
        private uint _slowEndsAtTick;

        /// <summary>
        /// A creature starts at full health, at the position of its spawn slot.
        /// </summary>
        public CreatureState(uint entityId, SpawnSlotDefinition slot, CreatureDefinition definition,
            EditableModifierFlags stageModifiers, CreatureRank rank, ushort maxHealth, ushort damage,
            uint spawnedAtTick, bool hasSignatureSkill, uint signatureCadenceShift)
        {
            EntityId = entityId; Slot = slot; Definition = definition; StageModifiers = stageModifiers;
            Rank = rank; MaxHealth = maxHealth; Health = maxHealth; Damage = damage;
            SpawnedAtTick = spawnedAtTick; HasSignatureSkill = hasSignatureSkill;
            SignatureCadenceShift = signatureCadenceShift; Position = slot.Position;
        }

        public uint EntityId { get; }
        public SpawnSlotDefinition Slot { get; }
        public CreatureDefinition Definition { get; }
        public EditableModifierFlags StageModifiers { get; }
        public CreatureRank Rank { get; }
        public uint SpawnedAtTick { get; }
        public bool HasSignatureSkill { get; }
        public uint SignatureCadenceShift { get; }
        public ushort MaxHealth { get; }
        public ushort Health { get; set; }
        public ushort Damage { get; }
        /// <summary>
        /// Starts at 0.4.
        /// </summary>
        public float GuardDamageTaken { get; set; } = 0.4f;
        /// <summary>
        /// Starts with room for 16 warning IDs.
        /// </summary>
        public List<uint> BossDashWarningIds { get; } = new(16);
        public NetVector2 Position { get; set; }
        public NetVector2 Velocity { get; set; }
        public NetVector2 DesiredVelocity { get; set; }
        public NetVector2 MotionVelocity { get; set; }
        public NetVector2 Impulse
        {
            get => _impulse;
            // ThresholdWarden creatures ignore every impulse, so knockback and pulls never move
            // them.
            set => _impulse = Slot.Archetype == CreatureArchetype.ThresholdWarden ? NetVector2.Zero : value;
        }
        public uint NextFormationTick { get; set; }
        public uint MovePhaseEndsAtTick { get; set; }
        public bool MoveHolding { get; set; }
        public uint FormationSeed { get; set; }
        public NetVector2 StandDirection { get; set; }
        public float PreferredStandDistance { get; set; }
        public Facing8 Facing { get; set; }
        public int SolverIndex { get; set; }
        public int StuckTicks { get; set; }
        public uint YieldUntilTick { get; set; }
        public NetVector2 YieldDirection { get; set; }
        public CreatureAiState State { get; set; }
        public long TargetPeerId { get; set; }
        public uint NextAttackTick { get; set; }
        public uint ActionTick { get; set; }
        public uint NextThinkTick { get; set; }
        public uint NextPathTick { get; set; }
        /// <summary>
        /// Potency starts at 1 and damage over time at 4, the same neutral values PlayerState uses.
        /// </summary>
        public ushort DamageOverTimeDamage { get; private set; } = 4;
        public float MarkPotency { get; private set; } = 1f;
        public float SparkPotency { get; private set; } = 1f;
        public float FocusPotency { get; private set; } = 1f;
        public float VulnerabilityPotency { get; private set; } = 1f;
    }
}
