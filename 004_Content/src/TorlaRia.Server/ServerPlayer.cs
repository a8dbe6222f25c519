/*
 * Keeps server-side movement state for one peer: it buffers client input commands, applies at most
 * one per simulation tick, and moves a collision circle through the dungeon grid. AcceptInput and
 * AcceptInputs keep only the newest command above the last applied sequence. Simulate then makes
 * it the active input, updates aim and facing, and holds that move for a bounded number of ticks
 * with fading strength. Death, disconnection, teleporting and geometry changes clear velocity and
 * buffered input. CreateSnapshot merges this state with combat data.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using Godot;
using System;
using System.Collections.Generic;

namespace TorlaRia.Server;

public partial class ServerPlayer : Node2D
{
	/// <summary>
	/// Hold windows in ticks: a move stays at full strength for FullInputHoldTicks, then fades
	/// linearly until the hold ends.
	/// </summary>
	private const uint DefaultInputHoldTicks = 15;
	private const uint MaxInputHoldTicks = 18;
	private const uint FullInputHoldTicks = 10;

	private DungeonGeometryDefinition _geometry;
	private InputCommand _pendingInput;
	private bool _hasPendingInput;
	private bool _hasActiveInput;
	private uint _holdUntilTick;
	private uint _activeInputStartedTick;
	private InputCommand _activeInput = new(0, 0, NetVector2.Zero, new NetVector2(0.0f, 1.0f));
	private uint _inputHoldTicks = DefaultInputHoldTicks;

	public NetVector2 Aim { get; private set; } = new(0.0f, 1.0f);
	public Facing4 Facing { get; private set; }
	public uint LastProcessedInputSequence { get; private set; }
	public uint LastAimInputTick { get; private set; }
	public NetVector2 Velocity { get; private set; }
	public bool TransportConnected { get; private set; } = true;

	public ServerPlayer(long peerId, DungeonGeometryDefinition geometry)
	{
		PeerId = peerId;
		_geometry = geometry;
	}

	public long PeerId { get; }
	public string GeometryHash => _geometry.ContentHash;

	public void SetInputHoldTicks(uint ticks)
	{
		// For example, 10 becomes 15 and 30 becomes 18, so the fade in Simulate always spans at
		// least 5 ticks.
		_inputHoldTicks = Math.Clamp(ticks, DefaultInputHoldTicks, MaxInputHoldTicks);
	}

	public void SetConnected(bool connected)
	{
		TransportConnected = connected;
		if (connected)
		{
			// A resumed client numbers its inputs from 1 again.
			LastProcessedInputSequence = 0;
			return;
		}

		Velocity = NetVector2.Zero;
		_hasPendingInput = false;
		_hasActiveInput = false;
	}

	public void AcceptInputs(IReadOnlyList<InputCommand> commands)
	{
		foreach (var raw in commands)
		{
			var sanitized = InputValidator.Sanitize(raw, Aim);
			// Inputs at or below the last applied sequence are dropped. Among the rest only the
			// newest is kept, so between two ticks later commands replace earlier ones.
			if (!SequenceMath.IsNewer(sanitized.Sequence, LastProcessedInputSequence))
			{
				continue;
			}

			if (!_hasPendingInput || SequenceMath.IsNewer(sanitized.Sequence, _pendingInput.Sequence))
			{
				_pendingInput = sanitized;
				_hasPendingInput = true;
			}
		}
	}

	public void AcceptInput(InputCommand raw)
	{
		var sanitized = InputValidator.Sanitize(raw, Aim);
		if (!SequenceMath.IsNewer(sanitized.Sequence, LastProcessedInputSequence))
		{
			return;
		}

		if (!_hasPendingInput || SequenceMath.IsNewer(sanitized.Sequence, _pendingInput.Sequence))
		{
			_pendingInput = sanitized;
			_hasPendingInput = true;
		}
	}

	public void Simulate(float delta, bool isAlive, uint serverTick, bool allowMovement = true, float movementSpeedMultiplier = 1.0f)
	{
		if (!isAlive || !TransportConnected)
		{
			Velocity = NetVector2.Zero;
			_hasPendingInput = false;
			_hasActiveInput = false;
			return;
		}

		// The buffered command is applied once here. Its sequence becomes
		// LastProcessedInputSequence only when applied, not when received.
		if (_hasPendingInput)
		{
			_activeInput = _pendingInput;
			_hasPendingInput = false;
			_hasActiveInput = true;
			_activeInputStartedTick = serverTick;
			_holdUntilTick = serverTick + _inputHoldTicks;

			Aim = _activeInput.Aim;
			LastAimInputTick = serverTick;
			Facing = MovementModel.ResolveFacing(Facing, Aim);
			LastProcessedInputSequence = _activeInput.Sequence;
		}

		// Comparing the signed difference keeps this check correct when the tick counter wraps
		// around.
		var hasHeldInput = _hasActiveInput && unchecked((int)(serverTick - _holdUntilTick)) < 0;
		var heldTicks = serverTick - _activeInputStartedTick;
		var decayTicks = Math.Max(1u, _inputHoldTicks - FullInputHoldTicks);
		// With a hold of 15 the fade takes 5 ticks: held ticks 0 to 10 give scale 1, 12 gives
		// (15-12)/5 = 0.6, and from 15 on hasHeldInput is false.
		var normalizedHoldScale = heldTicks <= FullInputHoldTicks
			? 1.0f
			: Math.Clamp((float)(_inputHoldTicks - Math.Min(heldTicks, _inputHoldTicks)) / decayTicks, 0.0f, 1.0f);
		var move = hasHeldInput && allowMovement ? _activeInput.Move * normalizedHoldScale : NetVector2.Zero;
		if (!allowMovement)
		{
			Velocity = NetVector2.Zero;
		}

		// Multipliers near 1 reuse the default config. Lower ones scale speed, acceleration and
		// deceleration together, and the collision radius stays at its default.
		var movementConfig = movementSpeedMultiplier >= 0.999f
			? MovementConfig.Default
			: MovementConfig.Default with
			{
				MaxSpeed = MovementConfig.Default.MaxSpeed * movementSpeedMultiplier,
				Acceleration = MovementConfig.Default.Acceleration * movementSpeedMultiplier,
				Deceleration = MovementConfig.Default.Deceleration * movementSpeedMultiplier
			};

		Velocity = MovementModel.ComputeVelocity(Velocity, move, delta, movementConfig);

		var startPosition = ToNet(GlobalPosition);
		var target = startPosition + Velocity * delta;
		// The desired step is resolved against the grid, so the player ends at a position that
		// GridCollision allows.
		var collisionResult = GridCollision.MoveCircle(
			_geometry,
			startPosition,
			target,
			MovementConfig.Default.CollisionRadius);

		GlobalPosition = ToGodot(collisionResult);
	}

	public void Teleport(NetVector2 position)
	{
		// Snaps to the nearest walkable spot for the player's radius and drops input, so a stale
		// move is not replayed after the jump.
		GlobalPosition = ToGodot(_geometry.FindNearestWalkable(position, MovementConfig.Default.CollisionRadius));
		ClearMovementInput();
	}

	public void SetGeometry(DungeonGeometryDefinition geometry)
	{
		_geometry = geometry;
		// Re-snaps the current position into the new geometry.
		GlobalPosition = ToGodot(_geometry.FindNearestWalkable(ToNet(GlobalPosition), MovementConfig.Default.CollisionRadius));
		ClearMovementInput();
	}

	public void ClearMovementInput()
	{
		Velocity = NetVector2.Zero;
		_hasPendingInput = false;
		_hasActiveInput = false;
		_holdUntilTick = 0;
		_activeInputStartedTick = 0;
	}

	public PlayerSnapshot CreateSnapshot(Core.PlayerCombatSnapshot combat)
	{
		return new PlayerSnapshot(
			PeerId,
			ToNet(GlobalPosition),
			Velocity,
			Aim,
			Facing,
			LastProcessedInputSequence,
			combat.Health,
			combat.MaxHealth,
			combat.Mana,
			combat.MaxMana,
			combat.IsAlive,
			combat.RespawnAtTick,
			combat.ResolvedAbilitySequence,
			combat.Cooldowns,
			combat.StatusFlags,
			combat.ShieldEndsAtTick,
			combat.UltimateEndsAtTick,
			combat.DashEndsAtTick,
			combat.ActiveBeamEntityId,
			combat.InvulnerableUntilTick);
	}

	private static NetVector2 ToNet(Vector2 value)
	{
		return new NetVector2(value.X, value.Y);
	}

	private static Vector2 ToGodot(NetVector2 value)
	{
		return new Vector2(value.X, value.Y);
	}
}
