/*
 * Holds per-player state and lag-history buffers for the dungeon simulation. Record structs
 * describe timed rune effects and past poses of players and creatures. LagHistoryFrame keeps one
 * recorded tick's poses in fixed-size arrays plus an entity-id index. PlayerState keeps a player's
 * timers as absolute server ticks, health, fixed-point mana, per-ability cooldowns and a rune bag
 * with per-ability sockets; array slots are found through AbilityCatalog.ToIndex. Inventory
 * changes raise InventoryRevision, and restoring or clearing the sockets recomputes
 * MagicDamageStats from the stored base stats.
 */
namespace TorlaRia.Server.Core;

using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Data for one timed rune effect; EndsAtTick is an absolute server tick, and the optional
    /// fields default to zero, with a neutral potency multiplier of 1.
    /// </summary>
    private readonly record struct TimedRunePayload(
        RuneEffectKind Kind,
        uint EndsAtTick,
        uint NextTick = 0,
        ushort Damage = 0,
        uint SourceEntityId = 0,
        long SourcePeerId = 0,
        float Potency = 1f);

    /// <summary>
    /// One player's recorded position and alive flag at a history tick, identified by PeerId.
    /// </summary>
    private readonly record struct HistoricalPlayerPose(
        long PeerId,
        NetVector2 Position,
        bool IsAlive);

    /// <summary>
    /// One creature's recorded position, radius and alive flag at a history tick, identified by
    /// EntityId.
    /// </summary>
    private readonly record struct HistoricalCreaturePose(
        uint EntityId,
        NetVector2 Position,
        float Radius,
        bool IsAlive);

    /// <summary>
    /// Reusable buffer for one recorded tick; the arrays are allocated once at fixed capacity, and
    /// only the first PlayerCount and CreatureCount entries hold data for the current tick.
    /// </summary>
    private sealed class LagHistoryFrame
    {
        public uint Tick;
        public uint RunId;
        public int PlayerCount;
        public int CreatureCount;
        public readonly HistoricalPlayerPose[] Players = new HistoricalPlayerPose[ProtocolConstants.MaxPlayers];
        /// <summary>
        /// Creature capacity is a fixed 600 entries, and CreatureIndex is presized to the same
        /// count.
        /// </summary>
        public readonly HistoricalCreaturePose[] Creatures = new HistoricalCreaturePose[600];
        /// <summary>
        /// Maps a creature entity id to its slot in Creatures.
        /// </summary>
        public readonly Dictionary<uint, int> CreatureIndex = new(600);

        /// <summary>
        /// Resets the counters and the index but leaves old structs in the arrays; with both counts
        /// at zero, those stale entries fall outside the data for the tick.
        /// </summary>
        public void Clear()
        {
            Tick = 0;
            RunId = 0;
            PlayerCount = 0;
            CreatureCount = 0;
            CreatureIndex.Clear();
        }
    }

    private sealed partial class PlayerState
    {
        /// <summary>
        /// Starting values for MaxHealthValue and MaxManaValue.
        /// </summary>
        public const ushort MaxHealth = 130;
        public const ushort MaxMana = 100;
        /// <summary>
        /// Used here only as the initial capacity of PendingAbilities.
        /// </summary>
        public const int MaxPendingAbilities = 32;
        /// <summary>
        /// Absolute end tick of each ability's cooldown, stored by catalog index.
        /// </summary>
        private readonly uint[] _cooldownEndTicks = new uint[AbilityCatalog.AbilityCount];
        private readonly RuneStack[] _runeBag = new RuneStack[ProtocolConstants.RuneInventorySlotCount];
        private readonly EquippedRune[] _equippedRunes = new EquippedRune[AbilityCatalog.AbilityCount];
        /// <summary>
        /// Base stats before rune bonuses, kept sanitized so each recalculation starts from the
        /// same clean input.
        /// </summary>
        private MagicDamageStats _baseMagicDamageStats = MagicDamageStats.Neutral;

        /// <summary>
        /// Position starts at the spawn point and aim points along +Y; the remaining initial state
        /// is set by Restore.
        /// </summary>
        public PlayerState(long peerId, NetVector2 spawnPosition)
        {
            PeerId = peerId;
            SpawnPosition = spawnPosition;
            Position = spawnPosition;
            Aim = new(0f, 1f);
            Restore(0u, false, false);
        }

        public long PeerId { get; }
        public NetVector2 SpawnPosition { get; set; }
        public NetVector2 Position { get; set; }
        public NetVector2 Aim { get; set; }
        public uint LastAimInputTick { get; set; }
        public ushort Health { get; set; }
        public int HealthRegenerationProgress { get; set; }
        /// <summary>
        /// Mana in fixed-point units, AbilityCatalog.ManaScale units per whole point.
        /// </summary>
        public int ManaFixed { get; set; }
        public int MaxManaFixed => MaxManaValue * AbilityCatalog.ManaScale;
        /// <summary>
        /// Adding 300 units before integer division rounds up values within 300 units below a whole
        /// point. Negative mana truncates toward zero and clamps to 0. The clamp to MaxManaValue
        /// keeps the checked ushort cast in range.
        /// </summary>
        public ushort ManaRounded => checked((ushort)Math.Clamp((ManaFixed + 300) / AbilityCatalog.ManaScale, 0, MaxManaValue));
        public ushort MaxHealthValue { get; private set; } = MaxHealth;
        public ushort MaxManaValue { get; private set; } = MaxMana;
        public MagicDamageStats MagicDamageStats { get; private set; } = MagicDamageStats.Neutral;
        /// <summary>
        /// Starts at 1 and rises on each inventory change.
        /// </summary>
        public uint InventoryRevision { get; private set; } = 1u;
        public PvpTeam Team { get; private set; }
        public bool IsConnected { get; set; } = true;
        public bool IsAlive { get; set; }
        public bool IsDowned { get; set; }
        public uint DownedUntilTick { get; set; }
        public uint DisconnectedAtTick { get; set; }
        public uint RespawnAtTick { get; set; }
        public bool HasAbilitySequence { get; set; }
        public uint ResolvedAbilitySequence { get; set; }
        public uint InvulnerableUntilTick { get; set; }
        public uint ShieldEndsAtTick { get; set; }
        public byte SiphonPulses { get; set; }
        public bool ShieldRuneActive { get; set; }
        public bool ShieldPulseWardActive { get; set; }
        public bool ShieldBulwarkActive { get; set; }
        public uint SlowImmuneUntilTick { get; set; }
        public uint NextBossTrailDamageTick { get; set; }
        public uint UltimateCastEntityId { get; set; }
        public uint UltimateEndsAtTick { get; set; }
        public uint NextUltimateShotTick { get; set; }
        public byte UltimateShotsFired { get; set; }
        public uint UltimateSeed { get; set; }
        public NetVector2 UltimateInitialOrigin { get; set; }
        public uint UltimateInitialTargetEntityId { get; set; }
        public NetVector2 UltimateInitialTargetPosition { get; set; }
        public NetVector2 DashDirection { get; set; }
        public float DashRemaining { get; set; }
        public uint DashEndsAtTick { get; set; }
        public float DashSpeedMultiplier { get; set; } = 1f;
        public uint SlowEndsAtTick { get; set; }
        public uint HeavySlowEndsAtTick { get; set; }
        public uint HardControlImmuneUntilTick { get; set; }
        public ushort DamageOverTimeDamage { get; private set; } = 4;
        public uint DamageOverTimeEndsAtTick { get; private set; }
        public uint NextDamageOverTimeTick { get; set; }
        public long DamageOverTimeSourcePeerId { get; private set; }
        public uint DamageOverTimeSourceEntityId { get; private set; }
        public long MarkOwnerPeerId { get; private set; }
        public uint MarkEndsAtTick { get; private set; }
        public long FocusOwnerPeerId { get; private set; }
        public uint FocusEndsAtTick { get; private set; }
        public byte FocusStacks { get; private set; }
        public long SparkOwnerPeerId { get; private set; }
        public uint SparkEndsAtTick { get; private set; }
        public uint ActiveBeamEntityId { get; set; }
        public uint NextBeamPulseTick { get; set; }
        public byte BeamRuneStacks { get; set; }
        public bool UltimateRuneActive { get; set; }
        public bool UltimateHunterActive { get; set; }
        public byte HunterCriticalStacks { get; set; }
        public byte RetaliationStacks { get; set; }
        public ushort EquippedRuneMask { get; private set; }
        public NetVector2 Impulse { get; set; }
        public uint PulledUntilTick { get; set; }
        public Queue<AbilityCommand> PendingAbilities { get; } = new(MaxPendingAbilities);
        /// <summary>
        /// Treats tiny leftover float distances as a finished dash.
        /// </summary>
        public bool IsDashing => DashRemaining > 0.001f;

        /// <summary>Grants a follow-up shield whose duration scales with the dash socket's potency. A longer already-active shield is never shortened.</summary>
        public void ActivateDashRuneShield(uint serverTick)
        {
            // New end tick is now plus the base rune-shield duration scaled by the Flame Dash
            // socket's potency.
            var requested = serverTick + RuneCrafting.ScaleTicks(FlameDashAbilityConfig.RuneShieldDurationTicks, SocketPotency(AbilityCatalog.FlameDashId));
            // While a shield is up, an end tick earlier than the current one is rejected, so a
            // longer shield is kept.
            if (IsShieldedAt(serverTick) && !DungeonSimulation.IsAtOrAfter(requested, ShieldEndsAtTick)) return;
            ShieldEndsAtTick = requested;
            // Marks the shield as rune-backed only when a Dash rune is socketed.
            ShieldRuneActive = HasRune(RuneKind.Dash);
            ShieldPulseWardActive = false;
        }

        /// <summary>Converts an accepted allied pulse into a short damage shield. Stronger overlapping shields are preserved.</summary>
        public void ApplyAllyShield(uint serverTick)
        {
            // Ally shields use a fixed duration with no potency scaling.
            var requested = serverTick + ShieldAbilityConfig.AllyDurationTicks;
            // Same rule as the dash shield: a longer shield that is already active wins.
            if (IsShieldedAt(serverTick) && !DungeonSimulation.IsAtOrAfter(requested, ShieldEndsAtTick)) return;
            ShieldEndsAtTick = requested;
            ShieldRuneActive = false;
            ShieldPulseWardActive = false;
            ShieldFromAlly = true;
        }
        /// <summary>Set when the current shield was granted by an ally.</summary>
        public bool ShieldFromAlly { get; set; }
        public float MarkPotency { get; private set; } = 1f;
        public float FocusPotency { get; private set; } = 1f;
        public float SparkPotency { get; private set; } = 1f;
        public long VulnerableOwnerPeerId { get; private set; }
        public uint VulnerableEndsAtTick { get; private set; }
        public float VulnerabilityPotency { get; private set; } = 1f;
        /// <summary>
        /// Ability ids with no catalog index report 0 as their cooldown end.
        /// </summary>
        public uint CooldownFor(ushort abilityId)
        {
            var index = AbilityCatalog.ToIndex(abilityId);
            return index < 0 ? 0u : _cooldownEndTicks[index];
        }

        public void SetCooldown(ushort abilityId, uint endTick)
        {
            var index = AbilityCatalog.ToIndex(abilityId);
            // Unknown ability ids are ignored.
            if (index >= 0) _cooldownEndTicks[index] = endTick;
        }

        /// <summary>
        /// Packs cooldown slots 0 through 5 in catalog index order.
        /// </summary>
        public AbilityCooldownSnapshot Cooldowns => new(
            _cooldownEndTicks[0],
            _cooldownEndTicks[1],
            _cooldownEndTicks[2],
            _cooldownEndTicks[3],
            _cooldownEndTicks[4],
            _cooldownEndTicks[5]);

        /// <summary>Returns whether a rune occupies a node, including the second rune in a gold socket.</summary>
        public bool HasRune(RuneKind kind)
        {
            // A rune can only sit in the socket of the ability its definition names, so only that
            // one socket is checked.
            var abilityIndex = AbilityCatalog.ToIndex(RuneDefinition.For(kind).AbilityId);
            if (abilityIndex < 0) return false;
            var socket = _equippedRunes[abilityIndex];
            return socket.Kind == kind || socket.SecondaryKind == kind;
        }

        /// <summary>Returns 0 when the rune is not socketed, 0.8 in a socket shared with a second rune, otherwise 1.0, or 1.35 from level 2.</summary>
        public float RunePotency(RuneKind kind)
        {
            var abilityIndex = AbilityCatalog.ToIndex(RuneDefinition.For(kind).AbilityId);
            if (abilityIndex < 0) return 0f;
            var socket = _equippedRunes[abilityIndex];
            if (socket.Kind != kind && socket.SecondaryKind != kind) return 0f;
            // The two-rune check comes before the level check, so a shared socket gives
            // HybridPotency whatever its level.
            if (socket.SecondaryKind != RuneKind.None) return RuneCrafting.HybridPotency;
            return socket.Level >= 2 ? RuneCrafting.TierTwoPotency : 1f;
        }

        public EquippedRune Socket(ushort abilityId) => _equippedRunes[AbilityCatalog.ToIndex(abilityId)];

        /// <summary>Returns the potency multiplier of an ability's socket; an empty socket gives 1.0.</summary>
        public float SocketPotency(ushort abilityId)
        {
            // Unlike RunePotency, this ignores rune kind; any occupied socket scales the ability.
            var index = AbilityCatalog.ToIndex(abilityId);
            if (index < 0) return 1f;
            var socket = _equippedRunes[index];
            if (socket.IsEmpty) return 1f;
            if (socket.SecondaryKind != RuneKind.None) return RuneCrafting.HybridPotency;
            return socket.Level >= 2 ? RuneCrafting.TierTwoPotency : 1f;
        }

        /// <summary>Sets the base stats, then recalculates them with equipped-rune bonuses.</summary>
        public void SetBaseMagicDamageStats(MagicDamageStats stats)
        {
            _baseMagicDamageStats = stats.Sanitized();
            RecalculateMagicStats();
        }

        private void RecalculateMagicStats()
        {
            // Stats are rebuilt from the sockets and the base stats rather than adjusted step by
            // step, so repeated calls give the same result.
            MagicDamageStats = RuneLoadoutStats.Calculate(_equippedRunes, _baseMagicDamageStats);
        }

        /// <summary>Returns a copy of the player's rune storage and loadout.</summary>
        public PlayerInventorySnapshot InventorySnapshot() => new(
            InventoryRevision,
            _runeBag.ToArray(),
            EquippedRuneMask,
            _equippedRunes.ToArray());

        /// <summary>Restores persisted rune storage, equipped slots, and the equipped-rune mask.</summary>
        public void RestoreInventory(PlayerInventorySnapshot snapshot)
        {
            // Clearing first leaves empty any slot the snapshot does not cover; a longer snapshot
            // is cut to fit the arrays.
            Array.Clear(_runeBag);
            Array.Clear(_equippedRunes);
            for (var index = 0; index < Math.Min(_runeBag.Length, snapshot.Bag.Count); index++) _runeBag[index] = snapshot.Bag[index];
            for (var index = 0; index < Math.Min(_equippedRunes.Length, snapshot.EquippedRunes.Count); index++) _equippedRunes[index] = snapshot.EquippedRunes[index];
            EquippedRuneMask = snapshot.EquippedRuneMask;
            // Sets the revision one past the persisted value, for example 7 becomes 8. At
            // uint.MaxValue the sum wraps to 0, and Math.Max turns it into 1.
            InventoryRevision = Math.Max(1u, snapshot.Revision + 1u);
            RecalculateMagicStats();
        }
        /// <summary>Removes all rune items and sockets and bumps the inventory revision.</summary>
        public void ClearRuneInventory()
        {
            Array.Clear(_runeBag);
            Array.Clear(_equippedRunes);
            EquippedRuneMask = 0;
            // On wraparound the revision skips 0 and goes back to 1.
            InventoryRevision += 1;
            if (InventoryRevision == 0) InventoryRevision = 1;
            RecalculateMagicStats();
        }

        /// <summary>Adds one rune to bounded storage, reusing a pure level-1 stack when possible.</summary>
        public void GrantRune(RuneKind kind)
        {
            // First pass: add to a pure level-1 stack of the same kind. Stacks already at 255 are
            // skipped, so the checked increment cannot overflow.
            for (var index = 0; index < _runeBag.Length; index++)
            {
                var stack = _runeBag[index];
                if (stack.Kind != kind || !stack.IsPure || stack.Level != 1 || stack.Count == byte.MaxValue) continue;
                _runeBag[index] = stack with { Count = checked((byte)(stack.Count + 1)) };
                InventoryRevision++;
                return;
            }
            // Second pass: start a new stack in the first empty slot. If the bag has no room, the
            // method returns without changing the bag or the revision.
            for (var index = 0; index < _runeBag.Length; index++)
            {
                if (!_runeBag[index].IsEmpty) continue;
                _runeBag[index] = new RuneStack(kind, 1, 1);
                InventoryRevision++;
                return;
            }
        }
    }
}
