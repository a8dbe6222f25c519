/*
 * Predicts the local player's movement and abilities every physics tick and reconciles that
 * prediction with server data. _PhysicsProcess first applies any queued snapshot through
 * Reconcile. It then reads move and aim input, handles ability intents, and records an
 * InputCommand in a bounded history that it also publishes through InputProduced. Last, it moves
 * the player by normal movement or by a predicted dash. Reconcile adopts the server position,
 * drops acknowledged commands and replays the rest, then turns the visible jump into a decaying
 * presentation offset. Ability presses go through TryAbility, which predicts cooldown, mana, beam
 * and dash state until ApplyAbilityResolved or snapshot cooldowns settle them.
 */
using System;
using System.Collections.Generic;
using EvreLor.UI;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using Godot;

namespace EvreLor.Gameplay;

public partial class LocalPlayerController : Node2D
{
    /// <summary>
    /// Minimum cursor distance from the presented player before a new aim direction is taken;
    /// closer cursor positions keep the previous aim.
    /// </summary>
    private const float AimDeadZonePixels = 10.0f;
    /// <summary>
    /// Fixed step used when replaying commands in Reconcile and when converting AckAgeTicks to
    /// seconds; the live tick uses the engine delta instead.
    /// </summary>
    private const float SimulationDeltaSeconds = 1.0f / 60.0f;
    /// <summary>
    /// Corrections shorter than this are dropped, and the decaying offset is zeroed once it shrinks
    /// below this length.
    /// </summary>
    private const float CorrectionIgnorePixels = 0.5f;
    /// <summary>
    /// Corrections longer than this are not smoothed: the offset is discarded, so the player
    /// visibly snaps to the reconciled position.
    /// </summary>
    private const float CorrectionSnapPixels = 192.0f;

    /// <summary>
    /// Only snapshots carrying this peer id are queued by ApplySnapshot.
    /// </summary>
    private readonly long _peerId;
    /// <summary>
    /// Bot mode replaces keyboard and mouse with time-driven circular movement and aim, skips mouse
    /// polling in TryAbility, and fires the primary on a fixed tick pattern.
    /// </summary>
    private readonly bool _botMode;
    /// <summary>
    /// Pairs a snapshot with the server tick it was received for, so both can be applied together
    /// later.
    /// </summary>
    private readonly record struct PendingPlayerSnapshot(uint ServerTick, PlayerSnapshot Snapshot);
    /// <summary>
    /// Holds only the most recent snapshot; it is applied at the start of the next physics tick, so
    /// reconciliation runs at a point consistent with the simulation step.
    /// </summary>
    private PendingPlayerSnapshot? _pendingSnapshot;

    /// <summary>
    /// Numbers InputCommands; pre-incremented once per physics tick, so the first command is 1.
    /// AckAgeTicks compares it with LastAck.
    /// </summary>
    private uint _sequence;
    /// <summary>
    /// Local tick counter advanced once per physics tick; predicted cooldowns, primary buffering,
    /// beam release retries and dash timing are all measured on it.
    /// </summary>
    private uint _clientTick;
    /// <summary>
    /// Numbering for AbilityCommands, separate from input sequences; resolved messages and snapshot
    /// sequences are compared against it.
    /// </summary>
    private uint _abilitySequence;
    private Facing4 _facing;
    /// <summary>
    /// Visual-only offset from the simulated position to where the player was drawn before a
    /// correction; it decays toward zero each tick, so corrections ease in instead of teleporting.
    /// </summary>
    private Vector2 _correctionWorldOffset;
    /// <summary>
    /// Half-life of the correction decay; ApplyPresentationCorrection picks it by correction size.
    /// </summary>
    private float _correctionHalfLifeSeconds = 0.09f;
    /// <summary>
    /// Previous and current samples of position and correction offset, taken at consecutive physics
    /// ticks and lerped in PresentationWorldPosition.
    /// </summary>
    private Vector2 _previousPhysicsWorldPosition;
    private Vector2 _currentPhysicsWorldPosition;
    private Vector2 _previousPhysicsCorrectionOffset;
    private Vector2 _currentPhysicsCorrectionOffset;
    private bool _physicsPresentationInitialized;
    /// <summary>
    /// Set by ResetForRun and SetRegion so the next Reconcile adopts the server position outright,
    /// without replay or smoothing.
    /// </summary>
    private bool _forceAuthoritativePosition;
    /// <summary>
    /// Client-side mana estimate: drains while a beam is predicted, regenerates toward Mana, and is
    /// rebuilt as Mana minus pending costs whenever server data arrives.
    /// </summary>
    private float _predictedMana = 100.0f;
    private bool _hasResolvedAbilitySequence;
    /// <summary>
    /// Tick of the newest combat data applied; Reconcile ignores combat fields from snapshots older
    /// than this, so a late snapshot cannot undo a newer resolved message.
    /// </summary>
    private bool _hasCombatServerTick;
    private uint _lastCombatServerTick;
    /// <summary>
    /// Last seen state of the secondary action; PollSecondaryAbility turns changes of it into beam
    /// press and release commands.
    /// </summary>
    private bool _secondaryPhysicalHeld;
    private bool _predictedBeamActive;
    /// <summary>
    /// A beam release has been sent but not yet confirmed; it is resent no earlier than
    /// _nextBeamReleaseRetryClientTick.
    /// </summary>
    private bool _beamReleasePending;
    private uint _nextBeamReleaseRetryClientTick;
    /// <summary>
    /// Predicted dash; while it applies to a command's tick, it replaces normal movement for that
    /// command.
    /// </summary>
    private LocalDashPredictionState? _dashPrediction;
    private bool _primaryHeld;
    /// <summary>
    /// Client tick until which a failed primary press keeps being retried; zero means no buffered
    /// press.
    /// </summary>
    private uint _primaryBufferedUntilClientTick;
    private bool _gameplayInputBlocked;
    private bool _combatActionInputBlocked;
    private DungeonGeometryDefinition _geometry = TownDefinition.Default.Geometry;
    /// <summary>
    /// Commands not yet acknowledged by the server, replayed after each reconcile; capped at 256
    /// with the oldest dropped.
    /// </summary>
    private readonly List<InputCommand> _inputHistory = new(256);
    /// <summary>
    /// One state per ability, indexed by AbilityCatalog.ToIndex.
    /// </summary>
    private readonly LocalAbilityState[] _abilities = new LocalAbilityState[AbilityCatalog.AbilityCount];
    /// <summary>
    /// _aim is the aim sent in input commands; _liveAim is the latest polled direction, used for
    /// ability direction and VisualAim.
    /// </summary>
    private NetVector2 _aim = new(0.0f, 1.0f);
    private NetVector2 _liveAim = new(0.0f, 1.0f);

    /// <summary>
    /// Defaults that apply until the first snapshot or resolved message overwrites them.
    /// </summary>
    public ushort Health { get; private set; } = 130;
    public ushort MaxHealth { get; private set; } = 130;
    public ushort Mana { get; private set; } = 100;
    public ushort MaxMana { get; private set; } = 100;
    public bool IsAlive { get; private set; } = true;

    /// <summary>
    /// Sets the node's process and physics priorities, which Godot uses to order callbacks (lower
    /// values run first), and creates one state object per ability slot.
    /// </summary>
    public LocalPlayerController(long peerId, bool botMode)
    {
        _peerId = peerId;
        _botMode = botMode;
        ProcessPriority = 90;
        ProcessPhysicsPriority = 100;
        for (var index = 0; index < _abilities.Length; index++)
        {
            _abilities[index] = new LocalAbilityState();
        }
    }

    /// <summary>
    /// For every command TryAbility accepts, AbilityPredicted is raised before AbilityProduced.
    /// </summary>
    public event Action<InputCommand>? InputProduced;
    public event Action<AbilityCommand>? AbilityProduced;
    public event Action<AbilityCommand>? AbilityPredicted;

    /// <summary>
    /// When set, these take precedence over bot and human input in ReadMoveInput and ReadAimInput.
    /// </summary>
    public NetVector2? AgentMoveOverride { get; set; }
    public NetVector2? AgentAimTarget { get; set; }
    /// <summary>
    /// Sequence of the last input the server reports as processed, taken from snapshots.
    /// </summary>
    public uint LastAck { get; private set; }
    public float LastCorrectionMagnitude { get; private set; }
    public NetVector2 WorldPosition => ToNet(GlobalPosition);
    /// <summary>
    /// Before the first physics tick this is the raw position plus the offset; after that, position
    /// and offset are lerped between the last two physics samples by the engine's interpolation
    /// fraction. Example: at fraction 0.25 the result is three quarters of the previous sample plus
    /// a quarter of the current one.
    /// </summary>
    public NetVector2 PresentationWorldPosition
    {
        get
        {
            if (!_physicsPresentationInitialized)
            {
                return WorldPosition + ToNet(_correctionWorldOffset);
            }

            var alpha = Math.Clamp((float)Engine.GetPhysicsInterpolationFraction(), 0.0f, 1.0f);
            var position = _previousPhysicsWorldPosition.Lerp(_currentPhysicsWorldPosition, alpha);
            var correction = _previousPhysicsCorrectionOffset.Lerp(_currentPhysicsCorrectionOffset, alpha);
            return ToNet(position + correction);
        }
    }
    public NetVector2 WorldVelocity { get; private set; }
    public NetVector2 Aim => _aim;
    /// <summary>
    /// Falls back to _aim when the live aim is zero or non-finite.
    /// </summary>
    public NetVector2 VisualAim => _liveAim.IsFinite && _liveAim.LengthSquared > 0.0001f
        ? _liveAim
        : _aim;
    public Facing4 Facing => _facing;
    public NetVector2 CorrectionWorldOffset => ToNet(_correctionWorldOffset);
    public NetVector2 PresentationCorrectionWorldOffset => NetVector2.Zero;
    public int PendingInputCount => _inputHistory.Count;
    public float LastMoveMagnitude { get; private set; }
    public NetVector2 LastRawScreenInput { get; private set; }
    public NetVector2 LastMappedMove { get; private set; }
    public NetVector2 LastSlideCollisionNormal { get; private set; }
    /// <summary>
    /// Unsigned subtraction keeps this correct across wraparound; for example, _sequence 120 and
    /// LastAck 114 give 6 ticks, about 0.1 s.
    /// </summary>
    public uint AckAgeTicks => _sequence - LastAck;
    public float AckAgeSeconds => AckAgeTicks * SimulationDeltaSeconds;
    public float ArenaEdgeDistance => _geometry.Arena.DistanceToPlayableEdge(WorldPosition, MovementConfig.Default.CollisionRadius);
    /// <summary>
    /// The small epsilon stops float drift from showing one point less; for example, 49.9995
    /// displays as 50. The result is clamped to the range from 0 to MaxMana.
    /// </summary>
    public ushort DisplayMana => (ushort)Math.Clamp((int)MathF.Floor(_predictedMana + 0.001f), 0, MaxMana);

    public uint RespawnAtTick { get; private set; }
    public uint ResolvedAbilitySequence { get; private set; }
    public uint LastServerTick { get; private set; }
    public PlayerStatusFlags StatusFlags { get; private set; }
    public uint ShieldEndsAtTick { get; private set; }
    public uint UltimateEndsAtTick { get; private set; }
    public uint DashEndsAtTick { get; private set; }
    public uint ActiveBeamEntityId { get; private set; }
    public bool IsBeamPresentationActive => _predictedBeamActive;
    /// <summary>
    /// True while the predicted dash covers the current client tick or while the server reports
    /// Dashing.
    /// </summary>
    public bool IsDashPresentationActive => _dashPrediction?.AppliesAt(_clientTick) == true
        || StatusFlags.HasFlag(PlayerStatusFlags.Dashing);
    public PlayerStatusFlags PresentationStatusFlags => IsDashPresentationActive
        ? StatusFlags | PlayerStatusFlags.Dashing
        : StatusFlags;
    public bool CombatEnabled { get; private set; }

    public uint CooldownRemainingTicks => GetCooldownRemainingTicks(AbilityCatalog.PrimaryId);

    /// <summary>
    /// Zero while alive or once the server tick reaches RespawnAtTick; for example, LastServerTick
    /// 1000 and RespawnAtTick 1180 give 180.
    /// </summary>
    public uint RespawnRemainingTicks => !IsAlive && !IsAtOrAfter(LastServerTick, RespawnAtTick)
        ? RespawnAtTick - LastServerTick
        : 0;

    public override void _PhysicsProcess(double delta)
    {
        // The first tick seeds both samples; later ticks shift the current sample to previous
        // before this tick produces a new current one.
        if (!_physicsPresentationInitialized)
        {
            _previousPhysicsWorldPosition = GlobalPosition;
            _currentPhysicsWorldPosition = GlobalPosition;
            _previousPhysicsCorrectionOffset = _correctionWorldOffset;
            _currentPhysicsCorrectionOffset = _correctionWorldOffset;
            _physicsPresentationInitialized = true;
        }
        else
        {
            _previousPhysicsWorldPosition = _currentPhysicsWorldPosition;
            _previousPhysicsCorrectionOffset = _currentPhysicsCorrectionOffset;
        }

        // The queued snapshot is applied before new input is read, so replay and the new command
        // both build on the authoritative state.
        if (_pendingSnapshot is { } pending)
        {
            Reconcile(pending.ServerTick, pending.Snapshot);
            _pendingSnapshot = null;
        }

        _clientTick++;
        // While dead or blocked, movement is zero, but a command is still produced, so the
        // sequence keeps advancing.
        var rawInput = IsAlive && !_gameplayInputBlocked ? ReadMoveInput() : NetVector2.Zero;
        LastMappedMove = rawInput;
        LastMoveMagnitude = rawInput.Length;
        _liveAim = ReadAimInput();
        _aim = _liveAim;
        _facing = MovementModel.ResolveFacing(_facing, _aim, AimDeadZonePixels);
        // While input is blocked, a held beam is released once, so the server does not keep
        // channeling it.
        if (_gameplayInputBlocked)
        {
            if (_secondaryPhysicalHeld)
            {
                _secondaryPhysicalHeld = false;
                TryAbility(AbilityCatalog.ArcaneBeamId, AbilityCommandPhase.Release);
            }
        }
        else
        {
            PollSecondaryAbility();
        }

        RetryBeamReleaseIfNeeded();
        ProcessPrimaryIntent();

        // Bots fire the primary when the tick count modulo 90 equals 15, which is once every 90
        // ticks, or 1.5 s at 60 ticks per second.
        if (_botMode && CombatEnabled && IsAlive && _clientTick % 90u == 15u)
        {
            TryPrimaryAbility();
        }

        var command = new InputCommand(++_sequence, _clientTick, rawInput, _aim);
        _inputHistory.Add(command);
        // Bounds the history; if acks stall, only the newest 256 commands are kept for replay.
        if (_inputHistory.Count > 256)
        {
            _inputHistory.RemoveAt(0);
        }

        InputProduced?.Invoke(command);

        // Downed players do not move. An applying dash step replaces normal movement for this
        // tick.
        if (!StatusFlags.HasFlag(PlayerStatusFlags.Downed)
            && !SimulatePredictedDash(command.ClientTick))
        {
            SimulateCommand(command, (float)delta);
        }

        // Frame-rate-independent decay: alpha = 1 − 2^(−delta/halfLife). With a half-life of 0.09
        // s and a delta of 1/60, alpha is about 0.12, so the offset halves every 0.09 s.
        var alpha = 1.0f - MathF.Exp(-MathF.Log(2.0f)
            / MathF.Max(0.001f, _correctionHalfLifeSeconds)
            * (float)delta);
        _correctionWorldOffset = _correctionWorldOffset.Lerp(Vector2.Zero, alpha);
        if (_correctionWorldOffset.LengthSquared() < CorrectionIgnorePixels * CorrectionIgnorePixels)
        {
            _correctionWorldOffset = Vector2.Zero;
        }

        // The current samples are taken after movement, so interpolation runs from the last tick's
        // result to this one.
        _currentPhysicsWorldPosition = GlobalPosition;
        _currentPhysicsCorrectionOffset = _correctionWorldOffset;

        // Mana drains at 16 per second while a beam is predicted (about 0.27 per 1/60 s tick) and
        // otherwise regenerates at 8 per second, up to the server's Mana.
        if (_predictedBeamActive && IsAlive)
        {
            _predictedMana = MathF.Max(0.0f, _predictedMana - 16.0f * (float)delta);
        }
        else if (_predictedMana < Mana)
        {
            _predictedMana = MathF.Min(Mana, _predictedMana + 8.0f * (float)delta);
        }
    }

    /// <summary>
    /// Zeroing velocity on block means that movement resumes from rest when input is unblocked.
    /// </summary>
    public void SetGameplayInputBlocked(bool blocked)
    {
        _gameplayInputBlocked = blocked;
        if (blocked)
        {
            WorldVelocity = NetVector2.Zero;
        }
    }

    /// <summary>
    /// Blocking combat actions also drops any held or buffered primary, so it does not fire on
    /// unblock.
    /// </summary>
    public void SetCombatActionInputBlocked(bool blocked)
    {
        _combatActionInputBlocked = blocked;
        if (blocked)
        {
            ClearPrimaryIntent();
        }
    }

    /// <summary>
    /// If the press fails, it is buffered for 6 ticks; a failure at client tick 100 is retried by
    /// ProcessPrimaryIntent each tick through tick 106.
    /// </summary>
    public bool RequestPrimaryPress()
    {
        _primaryHeld = true;
        if (TryPrimaryAbility())
        {
            _primaryBufferedUntilClientTick = 0;
            return true;
        }

        _primaryBufferedUntilClientTick = _clientTick + 6u;
        return false;
    }

    /// <summary>
    /// On release, a buffer is cleared only when SequenceMath.IsNewer reports the current tick as
    /// past the buffer end; an unexpired buffered press still fires.
    /// </summary>
    public void SetPrimaryHeld(bool held)
    {
        _primaryHeld = held;
        if (!held
            && _primaryBufferedUntilClientTick != 0
            && SequenceMath.IsNewer(_clientTick, _primaryBufferedUntilClientTick))
        {
            _primaryBufferedUntilClientTick = 0;
        }
    }

    public void CancelPrimaryIntent()
    {
        ClearPrimaryIntent();
    }

    /// <summary>
    /// Only queues the snapshot; it is applied on the next physics tick, and a newer call before
    /// then replaces it.
    /// </summary>
    public void ApplySnapshot(uint serverTick, PlayerSnapshot snapshot)
    {
        if (snapshot.PeerId != _peerId)
        {
            return;
        }

        _pendingSnapshot = new PendingPlayerSnapshot(serverTick, snapshot);
    }

    /// <summary>
    /// The server tick advances even for stale messages. Results whose sequence is older than the
    /// last resolved one are then ignored, so out-of-order replies cannot roll state back.
    /// </summary>
    public void ApplyAbilityResolved(AbilityResolvedMessage message, uint estimatedServerTick)
    {
        AdvanceServerTick(estimatedServerTick);
        if (message.ResolvedAtServerTick == LastServerTick
            || SequenceMath.IsNewer(message.ResolvedAtServerTick, LastServerTick))
        {
            LastServerTick = message.ResolvedAtServerTick;
        }

        if (_hasResolvedAbilitySequence
            && !SequenceMath.IsNewerOrEqual(message.Sequence, ResolvedAbilitySequence))
        {
            return;
        }

        _hasCombatServerTick = true;
        _lastCombatServerTick = message.ResolvedAtServerTick;
        _hasResolvedAbilitySequence = true;
        ResolvedAbilitySequence = message.Sequence;
        Mana = message.Mana;

        // The server cooldown is converted to the client clock; for example, LastServerTick 500
        // and CooldownEndTick 530 give an end 30 ticks after the current client tick.
        var abilityIndex = AbilityCatalog.ToIndex(message.AbilityId);
        if (abilityIndex >= 0)
        {
            var ability = _abilities[abilityIndex];
            if (ability.HasPending && message.Sequence == ability.PendingSequence)
            {
                ability.HasPending = false;
                ability.PendingManaCost = 0;
            }

            ability.AuthoritativeCooldownEndTick = message.CooldownEndTick;
            var cooldownTicks = IsAtOrAfter(LastServerTick, message.CooldownEndTick)
                ? 0
                : message.CooldownEndTick - LastServerTick;
            ability.PredictedCooldownEndClientTick = _clientTick + cooldownTicks;
        }

        if (message.AbilityId == AbilityCatalog.ArcaneBeamId)
        {
            // A release that was accepted, or that the server reports as NotActive or Dead,
            // settles the pending release; any other result schedules a resend 6 ticks later.
            if (message.Phase == AbilityCommandPhase.Release)
            {
                _predictedBeamActive = false;
                StatusFlags &= ~PlayerStatusFlags.ChannelingBeam;
                ActiveBeamEntityId = 0;
                if (message.Result is AbilityResult.Accepted or AbilityResult.NotActive or AbilityResult.Dead)
                {
                    _beamReleasePending = false;
                }
                else
                {
                    _nextBeamReleaseRetryClientTick = _clientTick + 6u;
                }
            }
            else if (message.Result != AbilityResult.Accepted)
            {
                _predictedBeamActive = false;
                StatusFlags &= ~PlayerStatusFlags.ChannelingBeam;
                ActiveBeamEntityId = 0;
            }
            else
            {
                _predictedBeamActive = true;
                StatusFlags |= PlayerStatusFlags.ChannelingBeam;
                ActiveBeamEntityId = message.CastEntityId;
            }
        }


        // Timed statuses start at the server's resolve tick, so their end ticks are on the server
        // clock used by RemainingServerTicks.
        if (message.Result == AbilityResult.Accepted
            && message.Phase == AbilityCommandPhase.Press)
        {
            if (message.AbilityId == AbilityCatalog.ShieldId)
            {
                StatusFlags |= PlayerStatusFlags.Shielded;
                ShieldEndsAtTick = message.ResolvedAtServerTick + ShieldAbilityConfig.DurationTicks;
            }
            else if (message.AbilityId == AbilityCatalog.InfernoVolleyId)
            {
                StatusFlags |= PlayerStatusFlags.InfernoVolley;
                UltimateEndsAtTick = message.ResolvedAtServerTick + InfernoVolleyAbilityConfig.DurationTicks;
            }
            else if (message.AbilityId == AbilityCatalog.FlameDashId)
            {
                StatusFlags |= PlayerStatusFlags.Dashing;
                DashEndsAtTick = message.ResolvedAtServerTick + FlameDashAbilityConfig.DurationTicks;
                RebaseAcceptedDash(message);
            }
        }

        // A rejected dash puts the player back at the nearest walkable point to the server's
        // position, with smoothing.
        if (message.AbilityId == AbilityCatalog.FlameDashId
            && message.Result != AbilityResult.Accepted)
        {
            RejectPredictedDash(message.PlayerPosition);
            StatusFlags &= ~PlayerStatusFlags.Dashing;
            DashEndsAtTick = 0;
        }

        RecalculatePredictedMana();
    }

    /// <summary>
    /// Abilities reset so that their cooldowns end at the current tick, which makes them
    /// immediately usable. The next snapshot places the player without replay.
    /// </summary>
    public void ResetForRun()
    {
        _pendingSnapshot = null;
        _inputHistory.Clear();
        _correctionWorldOffset = Vector2.Zero;
        ResetPhysicsPresentationSamples();
        foreach (var ability in _abilities)
        {
            ability.Reset(_clientTick);
        }

        _secondaryPhysicalHeld = false;
        _predictedBeamActive = false;
        _beamReleasePending = false;
        _nextBeamReleaseRetryClientTick = 0;
        _dashPrediction = null;
        ClearPrimaryIntent();
        _predictedMana = MaxMana;
        Health = MaxHealth;
        Mana = MaxMana;
        IsAlive = true;
        RespawnAtTick = 0;
        StatusFlags = PlayerStatusFlags.None;
        ShieldEndsAtTick = 0;
        UltimateEndsAtTick = 0;
        DashEndsAtTick = 0;
        ActiveBeamEntityId = 0;
        _hasCombatServerTick = false;
        _forceAuthoritativePosition = true;
    }

    /// <summary>
    /// The server tick only moves forward; equal or wraparound-newer ticks are accepted, and older
    /// ones are ignored.
    /// </summary>
    public void AdvanceServerTick(uint serverTick)
    {
        if (serverTick == LastServerTick || SequenceMath.IsNewer(serverTick, LastServerTick))
        {
            LastServerTick = serverTick;
        }
    }

    public bool TryPrimaryAbility()
    {
        return TryAbility(AbilityCatalog.PrimaryId, AbilityCommandPhase.Press);
    }

    /// <summary>
    /// Release commands bypass the blocked and Pulled checks, so a channel can still be ended.
    /// Pressing another ability while a beam is active counts as a local beam release and skips
    /// that ability's pending, cooldown and mana checks.
    /// </summary>
    public bool TryAbility(ushort abilityId, AbilityCommandPhase phase = AbilityCommandPhase.Press)
    {
        if (!CombatEnabled
            || (_combatActionInputBlocked && phase != AbilityCommandPhase.Release)
            || (StatusFlags.HasFlag(PlayerStatusFlags.Pulled) && phase != AbilityCommandPhase.Release))
        {
            return false;
        }

        if (!AbilityCatalog.TryGet(abilityId, out var definition))
        {
            return false;
        }

        var abilityIndex = AbilityCatalog.ToIndex(abilityId);
        var ability = _abilities[abilityIndex];
        var hasLocalBeamRelease = phase == AbilityCommandPhase.Press
            && abilityId != AbilityCatalog.ArcaneBeamId
            && (_predictedBeamActive || StatusFlags.HasFlag(PlayerStatusFlags.ChannelingBeam));
        if (phase == AbilityCommandPhase.Press
            && (!IsAlive
                || (!hasLocalBeamRelease
                    && (ability.HasPending
                        || !IsAtOrAfter(_clientTick, ability.PredictedCooldownEndClientTick)
                        || _predictedMana + 0.001f < definition.ManaCost))))
        {
            return false;
        }

        // A second beam press while the beam is predicted active is rejected.
        if (abilityId == AbilityCatalog.ArcaneBeamId
            && phase == AbilityCommandPhase.Press
            && _predictedBeamActive)
        {
            return false;
        }


        // The aim is re-polled here so the command uses the cursor position at the moment of the
        // press, not the one from the last tick.
        if (!_botMode)
        {
            var polledAim = ReadAimInput();
            if (polledAim.IsFinite && polledAim.LengthSquared > 0.0001f)
            {
                _liveAim = polledAim;
            }
        }

        // Falls back to _aim when the live aim is zero; this also covers bot mode, where no
        // re-poll happens.
        var direction = _liveAim.LengthSquared > 0.0001f ? _liveAim.Normalized() : _aim;
        var targetPosition = ResolveTargetPosition(definition, direction);
        var command = new AbilityCommand(++_abilitySequence, _clientTick, abilityId, phase, direction, targetPosition);
        // Marks the release as unconfirmed and schedules RetryBeamReleaseIfNeeded to resend it 6
        // ticks later unless a response settles it first.
        if (abilityId == AbilityCatalog.ArcaneBeamId && phase == AbilityCommandPhase.Release)
        {
            _beamReleasePending = true;
            _nextBeamReleaseRetryClientTick = _clientTick + 6u;
            _predictedBeamActive = false;
        }
        // A press is predicted optimistically: it is marked pending with its mana cost, and its
        // cooldown ends at the current tick plus the ability's cooldown until the server answers.
        if (phase == AbilityCommandPhase.Press)
        {
            if (hasLocalBeamRelease)
            {
                _predictedBeamActive = false;
                _beamReleasePending = false;
                StatusFlags &= ~PlayerStatusFlags.ChannelingBeam;
                ActiveBeamEntityId = 0;
            }
            ability.HasPending = true;
            ability.PendingSequence = command.Sequence;
            ability.PendingManaCost = definition.ManaCost;
            ability.PredictedCooldownEndClientTick = _clientTick + definition.CooldownTicks;
            if (abilityId == AbilityCatalog.ArcaneBeamId)
            {
                _predictedBeamActive = true;
            }
            // The dash starts from the current position on this tick; DashEndsAtTick is estimated
            // until the server's resolve tick rebases it.
            if (abilityId == AbilityCatalog.FlameDashId)
            {
                _dashPrediction = new LocalDashPredictionState(
                    command.Sequence,
                    direction,
                    WorldPosition,
                    _clientTick,
                    AcceptedAtServerTick: 0,
                    Terminated: false);
                StatusFlags |= PlayerStatusFlags.Dashing;
                DashEndsAtTick = Math.Max(LastServerTick, _clientTick) + FlameDashAbilityConfig.DurationTicks;
            }

            RecalculatePredictedMana();
        }

        AbilityPredicted?.Invoke(command);
        AbilityProduced?.Invoke(command);
        return true;
    }

    /// <summary>
    /// Writes one HUD entry per ability at its catalog index and throws if the buffer is too small;
    /// the key and name labels are fixed here.
    /// </summary>
    public void FillAbilityHudStates(AbilityHudState[] destination)
    {
        if (destination.Length < AbilityCatalog.AbilityCount)
        {
            throw new ArgumentException("Ability HUD state buffer is too small.", nameof(destination));
        }

        FillHud(destination, AbilityCatalog.Primary, "LMB", "BOLT", 0, 0, false);
        FillHud(
            destination,
            AbilityCatalog.Shield,
            "Q",
            "KALKAN",
            RemainingServerTicks(ShieldEndsAtTick),
            ShieldAbilityConfig.DurationTicks,
            StatusFlags.HasFlag(PlayerStatusFlags.Shielded));
        FillHud(destination, AbilityCatalog.FireNova, "E", "NOVA", 0, 0, false);
        FillHud(
            destination,
            AbilityCatalog.InfernoVolley,
            "R",
            "ULTİ",
            RemainingServerTicks(UltimateEndsAtTick),
            InfernoVolleyAbilityConfig.DurationTicks,
            StatusFlags.HasFlag(PlayerStatusFlags.InfernoVolley));
        FillHud(
            destination,
            AbilityCatalog.FlameDash,
            "SPACE",
            "ATILIM",
            RemainingServerTicks(DashEndsAtTick),
            FlameDashAbilityConfig.DurationTicks,
            StatusFlags.HasFlag(PlayerStatusFlags.Dashing));
        FillHud(
            destination,
            AbilityCatalog.ArcaneBeam,
            "RMB",
            "LAZER",
            0,
            0,
            _predictedBeamActive || StatusFlags.HasFlag(PlayerStatusFlags.ChannelingBeam));
    }

    /// <summary>
    /// An active state is shown only if it is open-ended (duration zero, as for the beam) or still
    /// has ticks left, and it shows at least 1 tick. The beam is usable with any mana; other
    /// abilities need their full cost.
    /// </summary>
    private void FillHud(
        AbilityHudState[] destination,
        SharedAbilityDefinition definition,
        string key,
        string name,
        uint activeRemaining,
        uint activeDuration,
        bool active)
    {
        var abilityIndex = AbilityCatalog.ToIndex(definition.Id);
        var ability = _abilities[abilityIndex];
        var activeIsDisplayable = active && (activeDuration == 0 || activeRemaining > 0);
        destination[abilityIndex] = new AbilityHudState(
            definition.Id,
            key,
            name,
            definition.ManaCost,
            GetCooldownRemainingTicks(definition.Id),
            definition.CooldownTicks,
            activeIsDisplayable ? Math.Max(1u, activeRemaining) : 0,
            activeDuration,
            definition.Id == AbilityCatalog.ArcaneBeamId && activeIsDisplayable,
            ability.HasPending,
            IsAlive && CombatEnabled,
            definition.Id == AbilityCatalog.ArcaneBeamId ? DisplayMana > 0 : DisplayMana >= definition.ManaCost);
    }

    /// <summary>
    /// Changing region clears velocity and history and forces the next snapshot to place the player
    /// directly. Disabling combat also drops beam, dash and primary intent.
    /// </summary>
    public void SetRegion(DungeonGeometryDefinition geometry, bool combatEnabled)
    {
        _geometry = geometry;
        CombatEnabled = combatEnabled;
        if (!combatEnabled)
        {
            _secondaryPhysicalHeld = false;
            _predictedBeamActive = false;
            _beamReleasePending = false;
            _dashPrediction = null;
            ClearPrimaryIntent();
        }

        WorldVelocity = NetVector2.Zero;
        _inputHistory.Clear();
        _forceAuthoritativePosition = true;
    }

    /// <summary>
    /// Adopts the server state, replays unacknowledged inputs on top of it, and hides the visible
    /// jump with a decaying offset.
    /// </summary>
    private void Reconcile(uint serverTick, PlayerSnapshot snapshot)
    {
        var regionReset = _forceAuthoritativePosition;
        // The drawn position is captured before overwriting, so the correction can be measured
        // against what the player actually saw.
        var previousPresentationPosition = ToGodot(PresentationWorldPosition);
        GlobalPosition = ToGodot(snapshot.Position);
        WorldVelocity = snapshot.Velocity;
        _aim = snapshot.Aim;
        _facing = snapshot.Facing;
        LastAck = snapshot.LastProcessedInputSequence;
        AdvanceServerTick(serverTick);
        // Combat fields are taken only from snapshots at or after the last applied combat tick, so
        // an older snapshot cannot override a newer resolved ability.
        if (!_hasCombatServerTick
            || serverTick == _lastCombatServerTick
            || SequenceMath.IsNewer(serverTick, _lastCombatServerTick))
        {
            _hasCombatServerTick = true;
            _lastCombatServerTick = serverTick;
            Health = snapshot.Health;
            MaxHealth = snapshot.MaxHealth;
            Mana = snapshot.Mana;
            MaxMana = snapshot.MaxMana;
            IsAlive = snapshot.IsAlive;
            RespawnAtTick = snapshot.RespawnAtTick;
            StatusFlags = snapshot.StatusFlags;
            ShieldEndsAtTick = snapshot.ShieldEndsAtTick;
            UltimateEndsAtTick = snapshot.UltimateEndsAtTick;
            DashEndsAtTick = snapshot.DashEndsAtTick;
            ActiveBeamEntityId = snapshot.ActiveBeamEntityId;
            // The beam stays predicted if the server reports channeling, or if a beam press is
            // still pending while the button is held.
            _predictedBeamActive = StatusFlags.HasFlag(PlayerStatusFlags.ChannelingBeam)
                || (_abilities[AbilityCatalog.ToIndex(AbilityCatalog.ArcaneBeamId)].HasPending && _secondaryPhysicalHeld);
            _hasResolvedAbilitySequence |= snapshot.ResolvedAbilitySequence != 0;
            if (!_hasResolvedAbilitySequence || SequenceMath.IsNewerOrEqual(snapshot.ResolvedAbilitySequence, ResolvedAbilitySequence))
            {
                ResolvedAbilitySequence = snapshot.ResolvedAbilitySequence;
            }

            ApplyCooldownSnapshot(snapshot.Cooldowns, snapshot.ResolvedAbilitySequence);
            RecalculatePredictedMana();
        }

        // Drops every command the server has processed; only newer ones remain for replay.
        _inputHistory.RemoveAll(command => !SequenceMath.IsNewer(command.Sequence, LastAck));
        // A downed snapshot clears history, so nothing is replayed.
        var deathSnapshot = StatusFlags.HasFlag(PlayerStatusFlags.Downed);
        if (deathSnapshot)
        {
            _inputHistory.Clear();
        }

        // Replays the remaining commands at the fixed step, using the predicted dash where it
        // applies, to rebuild the present position from the server's.
        if (!regionReset && !deathSnapshot && IsAlive)
        {
            foreach (var command in _inputHistory)
            {
                if (!SimulatePredictedDash(command.ClientTick))
                {
                    SimulateCommand(command, SimulationDeltaSeconds);
                }
            }
        }

        // On a region reset the server position is shown as is, with no offset, and interpolation
        // restarts from it.
        if (regionReset)
        {
            _inputHistory.Clear();
            _correctionWorldOffset = Vector2.Zero;
            LastCorrectionMagnitude = 0.0f;
            _forceAuthoritativePosition = false;
            ResetPhysicsPresentationSamples();
            return;
        }

        // The offset is the old drawn position minus the replayed one; drawn at (100,50) and
        // replayed at (104,50) gives (−4,0), so the sprite starts where it was and eases over.
        var replayTarget = previousPresentationPosition;
        var replayedPosition = GlobalPosition;
        var correction = replayTarget - replayedPosition;
        ApplyPresentationCorrection(correction);
    }

    /// <summary>
    /// Covers ability ids 1 through 6. An ability whose pending press is newer than the resolved
    /// sequence is skipped, so its optimistic cooldown survives until the server catches up.
    /// </summary>
    private void ApplyCooldownSnapshot(AbilityCooldownSnapshot snapshot, uint resolvedSequence)
    {
        for (ushort abilityId = 1; abilityId <= 6; abilityId++)
        {
            var ability = _abilities[AbilityCatalog.ToIndex(abilityId)];
            if (ability.HasPending && !SequenceMath.IsNewerOrEqual(resolvedSequence, ability.PendingSequence))
            {
                continue;
            }

            if (ability.HasPending)
            {
                ability.HasPending = false;
                ability.PendingManaCost = 0;
            }

            ability.AuthoritativeCooldownEndTick = snapshot.For(abilityId);
            var remainingTicks = RemainingServerTicks(ability.AuthoritativeCooldownEndTick);
            ability.PredictedCooldownEndClientTick = _clientTick + remainingTicks;
        }
    }

    /// <summary>
    /// Server mana minus the cost of every pending press, clamped; for example, Mana 100 with a
    /// pending cost of 30 gives 70.
    /// </summary>
    private void RecalculatePredictedMana()
    {
        var projectedMana = (float)Mana;
        foreach (var ability in _abilities)
        {
            if (ability.HasPending)
            {
                projectedMana -= ability.PendingManaCost;
            }
        }

        _predictedMana = Math.Clamp(projectedMana, 0.0f, MaxMana);
    }

    /// <summary>
    /// Per-ability prediction state: the predicted cooldown end on the client clock, the server's
    /// end tick, and an optional pending press with its sequence and cost.
    /// </summary>
    private sealed class LocalAbilityState
    {
        public uint PredictedCooldownEndClientTick;
        public uint AuthoritativeCooldownEndTick;
        public bool HasPending;
        public uint PendingSequence;
        public ushort PendingManaCost;

        /// <summary>
        /// Setting the predicted end to the given tick makes the ability ready immediately.
        /// </summary>
        public void Reset(uint clientTick)
        {
            PredictedCooldownEndClientTick = clientTick;
            AuthoritativeCooldownEndTick = 0;
            HasPending = false;
            PendingSequence = 0;
            PendingManaCost = 0;
        }
    }

    /// <summary>
    /// Measured on the client clock; unknown abilities and expired cooldowns return 0, and the
    /// comparison is wraparound-aware.
    /// </summary>
    private uint GetCooldownRemainingTicks(ushort abilityId)
    {
        var abilityIndex = AbilityCatalog.ToIndex(abilityId);
        if (abilityIndex < 0)
        {
            return 0;
        }

        var endTick = _abilities[abilityIndex].PredictedCooldownEndClientTick;
        return !IsAtOrAfter(_clientTick, endTick) ? endTick - _clientTick : 0u;
    }

    /// <summary>
    /// An end tick of 0 means not set and returns 0.
    /// </summary>
    private uint RemainingServerTicks(uint endTick)
    {
        return endTick != 0 && !IsAtOrAfter(LastServerTick, endTick)
            ? endTick - LastServerTick
            : 0u;
    }

    /// <summary>
    /// Non-ground abilities target one unit along the aim. Ground abilities target the cursor; Fire
    /// Nova is clamped to its cast range, so a cursor 300 px away with a range of 200 targets
    /// origin plus 200 along the direction. Other ground abilities use the full cursor distance.
    /// </summary>
    private NetVector2 ResolveTargetPosition(SharedAbilityDefinition definition, NetVector2 direction)
    {
        var origin = WorldPosition;
        if (definition.TargetMode != AbilityTargetMode.GroundPoint)
        {
            return origin + direction;
        }

        var mouse = ToNet(GetGlobalMousePosition());
        var delta = mouse - origin;
        var maximumRange = definition.Id == AbilityCatalog.FireNovaId ? FireNovaAbilityConfig.CastRange : delta.Length;
        if (!delta.IsFinite || delta.LengthSquared <= 0.0001f)
        {
            return origin;
        }

        return delta.Length <= maximumRange
            ? mouse
            : origin + delta.Normalized() * maximumRange;
    }

    /// <summary>
    /// Turns changes in the secondary action into beam press and release commands; focus in a
    /// LineEdit counts as released.
    /// </summary>
    private void PollSecondaryAbility()
    {
        if (_botMode || !CombatEnabled)
        {
            return;
        }

        var pressed = Input.IsActionPressed("secondary_ability")
            && GetViewport().GuiGetFocusOwner() is not LineEdit;
        if (pressed == _secondaryPhysicalHeld)
        {
            return;
        }

        _secondaryPhysicalHeld = pressed;
        if (pressed)
        {
            TryAbility(AbilityCatalog.ArcaneBeamId, AbilityCommandPhase.Press);
        }
        else
        {
            TryAbility(AbilityCatalog.ArcaneBeamId, AbilityCommandPhase.Release);
        }
    }

    /// <summary>
    /// Resends an unconfirmed beam release once the retry tick is reached, unless the button is
    /// held again; disabling combat abandons it.
    /// </summary>
    private void RetryBeamReleaseIfNeeded()
    {
        if (!CombatEnabled)
        {
            _beamReleasePending = false;
            return;
        }

        if (!_beamReleasePending
            || _secondaryPhysicalHeld
            || !IsAtOrAfter(_clientTick, _nextBeamReleaseRetryClientTick))
        {
            return;
        }

        TryAbility(AbilityCatalog.ArcaneBeamId, AbilityCommandPhase.Release);
    }

    /// <summary>
    /// Fires the primary each tick while it is held or buffered; any blocking condition clears the
    /// intent entirely.
    /// </summary>
    private void ProcessPrimaryIntent()
    {
        if (_botMode)
        {
            return;
        }

        if (_combatActionInputBlocked
            || StatusFlags.HasFlag(PlayerStatusFlags.Pulled)
            || !CombatEnabled
            || !IsAlive)
        {
            ClearPrimaryIntent();
            return;
        }

        // A buffer is live until SequenceMath.IsNewer reports the current tick as past its end;
        // zero means none.
        var bufferActive = _primaryBufferedUntilClientTick != 0
            && !SequenceMath.IsNewer(_clientTick, _primaryBufferedUntilClientTick);
        if (!_primaryHeld && !bufferActive)
        {
            _primaryBufferedUntilClientTick = 0;
            return;
        }

        if (TryPrimaryAbility())
        {
            _primaryBufferedUntilClientTick = 0;
        }
    }

    private void ClearPrimaryIntent()
    {
        _primaryHeld = false;
        _primaryBufferedUntilClientTick = 0;
    }

    /// <summary>
    /// Immutable dash prediction; the with-expressions in this class update its direction,
    /// acceptance tick or termination.
    /// </summary>
    private readonly record struct LocalDashPredictionState(
        uint Sequence,
        NetVector2 Direction,
        NetVector2 OptimisticStart,
        uint StartedAtClientTick,
        uint AcceptedAtServerTick,
        bool Terminated)
    {
        public uint Sequence { get; init; } = Sequence;
        public NetVector2 Direction { get; init; } = Direction;
        public NetVector2 OptimisticStart { get; init; } = OptimisticStart;
        public uint StartedAtClientTick { get; init; } = StartedAtClientTick;
        public uint AcceptedAtServerTick { get; init; } = AcceptedAtServerTick;
        public bool Terminated { get; init; } = Terminated;

        /// <summary>
        /// Applies from the start tick for DurationTicks ticks; the signed difference rejects ticks
        /// before the start, even across wraparound.
        /// </summary>
        public bool AppliesAt(uint clientTick)
        {
            return !Terminated
                && unchecked((int)(clientTick - StartedAtClientTick)) >= 0
                && clientTick - StartedAtClientTick < FlameDashAbilityConfig.DurationTicks;
        }
    }

    /// <summary>
    /// If the resolved dash matches the predicted one, the prediction keeps its start tick and
    /// origin and takes the server's direction. Otherwise a new prediction starts now from the
    /// server's reported position.
    /// </summary>
    private void RebaseAcceptedDash(AbilityResolvedMessage message)
    {
        if (_dashPrediction is { } existing
            && existing.Sequence == message.Sequence)
        {
            _dashPrediction = existing with
            {
                Direction = message.Direction.Normalized(),
                AcceptedAtServerTick = message.ResolvedAtServerTick
            };
            return;
        }

        _dashPrediction = new LocalDashPredictionState(
            message.Sequence,
            message.Direction.Normalized(),
            message.PlayerPosition,
            _clientTick,
            message.ResolvedAtServerTick,
            Terminated: false);
    }

    /// <summary>
    /// The offset is measured from the drawn position before the move, so the pull-back is
    /// smoothed; it is snapped if longer than CorrectionSnapPixels.
    /// </summary>
    private void RejectPredictedDash(NetVector2 authoritativePosition)
    {
        var previousPresentationPosition = GlobalPosition + _correctionWorldOffset;
        GlobalPosition = ToGodot(_geometry.FindNearestWalkable(
            authoritativePosition,
            MovementConfig.Default.CollisionRadius));
        _dashPrediction = null;
        ApplyPresentationCorrection(previousPresentationPosition - GlobalPosition);
        ResetPhysicsPresentationSamples();
    }

    /// <summary>
    /// Shorter corrections ease slowly and longer ones quickly; for example, a 20 px correction
    /// gets a 0.06 s half-life, and anything over 96 px gets 0.02 s.
    /// </summary>
    private void ApplyPresentationCorrection(Vector2 correction)
    {
        LastCorrectionMagnitude = correction.Length();
        if (LastCorrectionMagnitude < CorrectionIgnorePixels)
        {
            _correctionWorldOffset = Vector2.Zero;
            return;
        }

        if (LastCorrectionMagnitude > CorrectionSnapPixels)
        {
            _correctionWorldOffset = Vector2.Zero;
            ResetPhysicsPresentationSamples();
            return;
        }

        _correctionHalfLifeSeconds = LastCorrectionMagnitude switch
        {
            <= 8.0f => 0.09f,
            <= 32.0f => 0.06f,
            <= 96.0f => 0.035f,
            _ => 0.02f
        };
        _correctionWorldOffset = correction;
    }

    /// <summary>
    /// Collapses both samples onto the current state, so interpolation does not draw a sweep across
    /// a teleport.
    /// </summary>
    private void ResetPhysicsPresentationSamples()
    {
        _previousPhysicsWorldPosition = GlobalPosition;
        _currentPhysicsWorldPosition = GlobalPosition;
        _previousPhysicsCorrectionOffset = _correctionWorldOffset;
        _currentPhysicsCorrectionOffset = _correctionWorldOffset;
        _physicsPresentationInitialized = true;
    }

    /// <summary>
    /// Each dash step moves a fixed 2000/60, about 33.3 px, regardless of delta. A step cut short
    /// by collision terminates the dash, and velocity is zeroed.
    /// </summary>
    private bool SimulatePredictedDash(uint commandClientTick)
    {
        if (_dashPrediction is not { } dash
            || !dash.AppliesAt(commandClientTick)
            || !IsAlive)
        {
            return false;
        }

        const float dashSpeedPixelsPerSecond = 2000.0f;
        var from = WorldPosition;
        var desired = from + dash.Direction * (dashSpeedPixelsPerSecond / 60.0f);
        var moved = GridCollision.MoveCircle(
            _geometry,
            from,
            desired,
            MovementConfig.Default.CollisionRadius);
        GlobalPosition = ToGodot(moved);
        WorldVelocity = NetVector2.Zero;
        if ((moved - desired).LengthSquared > 0.001f)
        {
            _dashPrediction = dash with { Terminated = true };
        }

        return true;
    }

    /// <summary>
    /// Status flags scale max speed, acceleration and deceleration alike; the collision radius
    /// stays the default.
    /// </summary>
    private void SimulateCommand(InputCommand command, float delta)
    {
        LastSlideCollisionNormal = NetVector2.Zero;
        if (!IsAlive)
        {
            WorldVelocity = NetVector2.Zero;
            return;
        }

        var statusSpeedMultiplier = MovementStatusConfig.SpeedMultiplier(StatusFlags);
        var config = MovementConfig.Default with
        {
            MaxSpeed = MovementConfig.Default.MaxSpeed * statusSpeedMultiplier,
            Acceleration = MovementConfig.Default.Acceleration * statusSpeedMultiplier,
            Deceleration = MovementConfig.Default.Deceleration * statusSpeedMultiplier
        };

        WorldVelocity = MovementModel.ComputeVelocity(WorldVelocity, command.Move, delta, config);
        var from = WorldPosition;
        var desired = from + WorldVelocity * delta;
        var moved = GridCollision.MoveCircle(
            _geometry,
            from,
            desired,
            MovementConfig.Default.CollisionRadius);
        // When collision shortens the move, the slide normal points from the resolved position
        // toward the blocked target.
        if ((moved - desired).LengthSquared > 0.01f)
        {
            var normal = desired - moved;
            LastSlideCollisionNormal = normal.LengthSquared > 0.0001f ? normal.Normalized() : NetVector2.Zero;
        }

        GlobalPosition = ToGodot(moved);
    }

    /// <summary>
    /// Precedence is agent override, then bot circle, then keyboard; typing in a LineEdit yields no
    /// movement. Every path is clamped to the unit range.
    /// </summary>
    private NetVector2 ReadMoveInput()
    {
        if (AgentMoveOverride is { } agentInput)
        {
            LastRawScreenInput = agentInput;
            return InputValidator.ClampUnit(agentInput);
        }

        if (_botMode)
        {
            // The bot walks a circle in input space with a period of 2π/0.65, about 9.7 s.
            var time = Time.GetTicksMsec() / 1000f;
            var bot = new NetVector2(MathF.Cos(time * 0.65f), MathF.Sin(time * 0.65f));
            LastRawScreenInput = bot;
            return InputValidator.ClampUnit(bot);
        }

        if (GetViewport().GuiGetFocusOwner() is LineEdit)
        {
            LastRawScreenInput = NetVector2.Zero;
            return NetVector2.Zero;
        }

        var actionVector = Input.GetVector("move_left", "move_right", "move_up", "move_down");
        LastRawScreenInput = ToNet(actionVector);
        return InputValidator.ClampUnit(LastRawScreenInput);
    }

    /// <summary>
    /// Aim is measured from the drawn position (simulation plus correction offset), so it matches
    /// what the player sees.
    /// </summary>
    private NetVector2 ReadAimInput()
    {
        if (AgentAimTarget is { } agentTarget)
        {
            var agentAim = agentTarget - ToNet(GlobalPosition + _correctionWorldOffset);
            return agentAim.LengthSquared > AimDeadZonePixels * AimDeadZonePixels
                ? agentAim.Normalized()
                : _aim;
        }

        if (_botMode)
        {
            var time = Time.GetTicksMsec() / 1000f;
            return new NetVector2(MathF.Cos(time), MathF.Sin(time)).Normalized();
        }

        var currentAim = ToNet(GetGlobalMousePosition()) - ToNet(GlobalPosition + _correctionWorldOffset);
        return currentAim.LengthSquared > AimDeadZonePixels * AimDeadZonePixels ? currentAim.Normalized() : _aim;
    }

    /// <summary>
    /// Wraparound-aware comparison: current 2 and target 0xFFFFFFFE differ by 4 as an unsigned
    /// value, so current counts as after the target.
    /// </summary>
    private static bool IsAtOrAfter(uint current, uint target)
    {
        return unchecked((int)(current - target) >= 0);
    }

    /// <summary>
    /// Converts between the shared protocol vector and Godot's Vector2.
    /// </summary>
    private static NetVector2 ToNet(Vector2 value) => new(value.X, value.Y);
    private static Vector2 ToGodot(NetVector2 value) => new(value.X, value.Y);
}
