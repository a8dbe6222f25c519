/*
 * Turns a bot or editor intent into outgoing dungeon-editor commands, and separately steers a bot
 * across town to the PvP portal. Mutations become one SetValue command: either a fixed preset
 * value, or the current value moved by a per-property step, clamped to a range and checked against
 * creature capacities. SendEditor is the single exit. While a command is pending, later requests
 * wait in the mutation queue or in the single queued action until DrainPendingEditorMutations
 * runs. No work is done while the editor state is null.
 */
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using EvreLor.UI;
using Godot;
using System;
using System.Linq;
using SharedGameplay = TorlaRia.Shared.Gameplay;

namespace EvreLor.Gameplay;

public partial class ClientWorld : Node2D
{
    /// <summary>
    /// Bot mode only, in town: steers the local player through the southern gate toward
    /// the PvP portal by setting the agent move override.
    /// Returns true once the bot is within interaction reach.
    /// </summary>
    public bool MoveBotTowardPvpPortal()
    {
        // Outside bot mode, without a local player, or outside town, the method leaves the move
        // override untouched and reports false.
        if (!_botMode || _localPlayer == null || _dungeonState.Phase != DungeonPhase.Town) return false;
        var playerPosition = _localPlayer.WorldPosition;
        // Waypoints: face the gate, step through it, then head for the portal.
        var townGrid = SharedGameplay.TownDefinition.Default.Geometry.Grid;
        // Fixed grid cells are converted to world-space centres on the town grid, so the waypoints
        // follow that grid's geometry.
        var gateFaceWaypoint = townGrid.CellCenter(new GridCell(36, 29));
        var gateEntryWaypoint = townGrid.CellCenter(new GridCell(34, 23));
        // Picks the first unfinished leg. The player first heads to the gate face until within 24
        // px of its Y, then to the gate entry until within 24 px of its X, and only then to the
        // portal. For example, a player below the gate face by 100 px on Y targets the gate face,
        // whatever its X.
        var waypoint = playerPosition.Y > gateFaceWaypoint.Y + 24f
            ? gateFaceWaypoint
            : playerPosition.X > gateEntryWaypoint.X + 24f
                ? gateEntryWaypoint : SharedGameplay.TownDefinition.Default.PvpPortalPosition;
        var toWaypoint = waypoint - playerPosition;
        // Arrival is measured to the portal itself, not to the current waypoint.
        var toPortal = SharedGameplay.TownDefinition.Default.PvpPortalPosition - playerPosition;
        const float InteractionArrivalRadiusPx = 108.00001f;
        var reached = toPortal.Length <= InteractionArrivalRadiusPx;
        // The override stops the player on arrival, or when almost on the waypoint (squared
        // distance under 1), so that a near-zero vector is never normalized.
        _localPlayer.AgentMoveOverride = reached || toWaypoint.LengthSquared < 1f
            ? NetVector2.Zero : toWaypoint.Normalized();
        return reached;
    }

    private void TrySendPendingBotDungeonStart()
    {
        // If this bails out, the pending flag stays set, so a later call retries once the editor
        // state exists and no command is in flight.
        if (!_botDungeonStartPending || _editorState == null || _editorCommandPending) return;
        _botDungeonStartPending = false;
        // The flag is cleared and input unblocked before sending, so a failed precondition on a
        // later pass cannot send StartTest twice.
        _externalInputBlocked = false;
        SendEditor(DungeonEditorCommandKind.StartTest);
        GD.Print($"BOT_DUNGEON_START_SENT revision={_editorState.Revision}");
    }

    private void SendEditor(DungeonEditorCommandKind kind, DungeonEditorValue value = default)
    {
        if (_editorState == null) return;
        // Only one command is in flight at a time. A non-SetValue request arriving behind a
        // pending SetValue is kept in the one-slot queue, where ??= keeps the first such request
        // and drops later ones. Behind any other pending command it only gets a notice, and a
        // SetValue arriving while busy is dropped silently.
        if (_editorCommandPending)
        {
            if (kind != DungeonEditorCommandKind.SetValue && _editorPendingKind == DungeonEditorCommandKind.SetValue)
            {
                // While a value change is in flight, another command is held and
                // sent once that change resolves.
                _queuedEditorAction ??= (kind, value);
                _editorPanel?.ShowNotice("Ayarlar uygulanıyor; isteğin ardından işlenecek.");
            }
            else if (kind != DungeonEditorCommandKind.SetValue)
            {
                _editorPanel?.ShowNotice("İstek işleniyor; sunucu yanıtı bekleniyor.");
            }
            return;
        }
        // Each command takes the next sequence number and carries the editor revision it was built
        // against. The sequence is handed to the fence before the message is raised to
        // subscribers.
        var message = new DungeonEditorCommandMessage(++_editorSequence, _editorState.Revision,
            kind, value);
        _editorPendingKind = kind;
        _editorFence.Begin(message.Sequence);
        DungeonEditorCommandProduced?.Invoke(message);
    }

    private void RestorePreviousEditorSettings()
    {
        if (_editorState == null) return;
        // Both branches of the conditional pick RestorePreviousSettings, so the level and
        // previous-value checks do not change what is sent.
        var kind = _editorState.DungeonLevel == 1 && _editorState.EffectivePreviousValues.Count == 0
            ? DungeonEditorCommandKind.RestorePreviousSettings : DungeonEditorCommandKind.RestorePreviousSettings;
        SendEditor(kind);
    }

    private void DrainPendingEditorMutations()
    {
        // Queued mutations are sent in arrival order. The loop stops as soon as a command is
        // pending, and the rest stay queued for a later drain.
        while (_pendingEditorMutations.Count > 0 && !_editorCommandPending && _editorState != null)
            SendEditorMutation(_pendingEditorMutations.Dequeue());
        // Without editor state, queued mutations can never be sent, so they are discarded.
        if (_editorState == null) _pendingEditorMutations.Clear();
        // The held non-SetValue action goes out only after the mutation queue could be sent
        // without a command becoming pending.
        if (!_editorCommandPending && _editorState != null && _queuedEditorAction is { } action)
        {
            _queuedEditorAction = null;
            SendEditor(action.Kind, action.Value);
        }
    }

    private void QueueEditorMutation(DungeonEditorMutation mutation)
    {
        if (_editorState == null) return;
        // Mutations are buffered rather than dropped while busy, unlike direct SetValue calls to
        // SendEditor.
        if (_editorCommandPending) _pendingEditorMutations.Enqueue(mutation);
        else SendEditorMutation(mutation);
    }

    private void SendEditorMutation(DungeonEditorMutation mutation)
    {
        if (_editorState == null) return;
        // The stage index is cast straight to the slot enum, with no range check here.
        var stage = (DungeonStageSlot)mutation.StageIndex;
        // Preset kinds bypass step and clamp logic entirely. For example, Haste with Delta -1
        // sends SpeedPercent 10, and with any other delta it sends 20.
        if (TryMidpointShortcut(mutation.Kind, out var midpointProperty,
            out var midpoint, out var belowMidpoint))
        {
            SendEditor(DungeonEditorCommandKind.SetValue,
                new DungeonEditorValue(stage, 0, default, midpointProperty,
                    mutation.Delta < 0 ? belowMidpoint : midpoint));
            return;
        }
        // Creature kinds map to CreatureCount for one specific creature; modifier kinds map to
        // stage-wide percentages with creature None. Unknown kinds become None and are ignored
        // just below.
        var (property, creature) = mutation.Kind switch
        {
            DungeonEditorMutationKind.FastCreature =>
                (DungeonEditorProperty.CreatureCount, DungeonCreatureKind.FastHunter),
            DungeonEditorMutationKind.HeavyCreature =>
                (DungeonEditorProperty.CreatureCount, DungeonCreatureKind.HeavyBrute),
            DungeonEditorMutationKind.RangedCreature =>
                (DungeonEditorProperty.CreatureCount, DungeonCreatureKind.RangedSpitter),
            DungeonEditorMutationKind.MageCreature =>
                (DungeonEditorProperty.CreatureCount, DungeonCreatureKind.ArcaneMage),
            DungeonEditorMutationKind.ShamanCreature =>
                (DungeonEditorProperty.CreatureCount, DungeonCreatureKind.SupportShaman),
            DungeonEditorMutationKind.Speed =>
                (DungeonEditorProperty.SpeedPercent, DungeonCreatureKind.None),
            DungeonEditorMutationKind.Vitality =>
                (DungeonEditorProperty.MaxHealthPercent, DungeonCreatureKind.None),
            DungeonEditorMutationKind.Damage =>
                (DungeonEditorProperty.DamagePercent, DungeonCreatureKind.None),
            DungeonEditorMutationKind.AttackFrequency =>
                (DungeonEditorProperty.AttackFrequencyPercent, DungeonCreatureKind.None),
            DungeonEditorMutationKind.HazardFrequency =>
                (DungeonEditorProperty.HazardFrequencyPercent, DungeonCreatureKind.None),
            DungeonEditorMutationKind.HazardDamage =>
                (DungeonEditorProperty.HazardDamagePercent, DungeonCreatureKind.None),
            DungeonEditorMutationKind.Elite =>
                (DungeonEditorProperty.ElitePercent, DungeonCreatureKind.None),
            DungeonEditorMutationKind.SideSkill =>
                (DungeonEditorProperty.SpecialSkillPercent, DungeonCreatureKind.None),
            DungeonEditorMutationKind.HealDropReduction =>
                (DungeonEditorProperty.HealDropReductionPercent, DungeonCreatureKind.None),
            _ => (DungeonEditorProperty.None, DungeonCreatureKind.None)
        };
        if (property == DungeonEditorProperty.None) return;
        // The current entry is matched on stage, property and creature together.
        var current = _editorState.Values.FirstOrDefault(value => value.Stage == stage &&
            value.Property == property && value.CreatureKind == creature);
        // Step is what one unit of Delta moves the value by.
        var step = property switch
        {
            DungeonEditorProperty.CreatureCount => 1,
            DungeonEditorProperty.ElitePercent => 5,
            DungeonEditorProperty.SpeedPercent or DungeonEditorProperty.AttackFrequencyPercent => 10,
            DungeonEditorProperty.MaxHealthPercent or DungeonEditorProperty.DamagePercent or
            DungeonEditorProperty.HazardFrequencyPercent or DungeonEditorProperty.HazardDamagePercent => 15,
            DungeonEditorProperty.SpecialSkillPercent or DungeonEditorProperty.HealDropReductionPercent => 20,
            _ => 10
        };
        // Ranged, mage and shaman counts cap at 100 and other creature counts at 120. The
        // percentage caps range from 40 to 100.
        var maximum = property switch
        {
            DungeonEditorProperty.CreatureCount => creature is DungeonCreatureKind.RangedSpitter or
                DungeonCreatureKind.ArcaneMage or DungeonCreatureKind.SupportShaman ? 100 : 120,
            DungeonEditorProperty.SpeedPercent or DungeonEditorProperty.AttackFrequencyPercent or
            DungeonEditorProperty.ElitePercent => 40,
            DungeonEditorProperty.MaxHealthPercent => 60,
            DungeonEditorProperty.DamagePercent => 45,
            DungeonEditorProperty.HazardFrequencyPercent or DungeonEditorProperty.HazardDamagePercent => 45,
            DungeonEditorProperty.SpecialSkillPercent or DungeonEditorProperty.HealDropReductionPercent => 100,
            _ => 0
        };
        // Creature counts cannot drop below the stage baseline, while percentages floor at 0.
        var minimum = property == DungeonEditorProperty.CreatureCount ? EditorBaseline(stage, creature) : 0;
        // An absolute value replaces the step arithmetic but is still clamped. For example,
        // StageOne FastHunter at 30 with Delta -1 gives 29, which clamps back to 30. That equals
        // the current value, so nothing is sent.
        var desired = Math.Clamp(mutation.AbsoluteValue ?? current.Value + mutation.Delta * step,
            minimum, maximum);
        if (desired == current.Value) return;
        if (property == DungeonEditorProperty.CreatureCount)
        {
            // Both capacity checks swap the old count for the new one in the totals. A change that
            // would exceed the stage or the whole-run limit is rejected silently.
            if (_editorState.Values.Where(value => value.Stage == stage &&
                value.Property == DungeonEditorProperty.CreatureCount).Sum(value => value.Value) -
                current.Value + desired > StageCreatureCapacity) return;
            if (_editorState.TotalCreatures - current.Value + desired > RunCreatureCapacity) return;
        }
        // Only the chosen property and creature are sent, as an absolute value rather than a
        // delta.
        SendEditor(DungeonEditorCommandKind.SetValue, new DungeonEditorValue(stage, 0,
            creature, property, desired));
    }

    /// <summary>
    /// Preset shortcuts that set a stage property straight to its midpoint, or to the
    /// lower value when stepping down.
    /// </summary>
    private static bool TryMidpointShortcut(DungeonEditorMutationKind kind,
        out DungeonEditorProperty property, out int midpoint, out int belowMidpoint)
    {
        (property, midpoint, belowMidpoint) = kind switch
        {
            DungeonEditorMutationKind.Haste => (DungeonEditorProperty.SpeedPercent, 20, 10),
            DungeonEditorMutationKind.Fortify => (DungeonEditorProperty.MaxHealthPercent, 30, 15),
            DungeonEditorMutationKind.Frenzy => (DungeonEditorProperty.DamagePercent, 30, 15),
            DungeonEditorMutationKind.Aggression => (DungeonEditorProperty.AttackFrequencyPercent, 20, 10),
            _ => (DungeonEditorProperty.None, 0, 0)
        };
        // A kind without a preset reports false, and its out values are None, 0 and 0.
        return property != DungeonEditorProperty.None;
    }

    /// <summary>
    /// Minimum creature counts per stage; a count cannot be lowered below these.
    /// </summary>
    private static int EditorBaseline(DungeonStageSlot stage, DungeonCreatureKind creature) =>
        (stage, creature) switch
        {
            (DungeonStageSlot.StageOne, DungeonCreatureKind.FastHunter) => 30,
            (DungeonStageSlot.StageOne, DungeonCreatureKind.HeavyBrute) => 20,
            (DungeonStageSlot.StageOne, DungeonCreatureKind.RangedSpitter) => 10,
            (DungeonStageSlot.StageTwo, DungeonCreatureKind.FastHunter) => 30,
            (DungeonStageSlot.StageTwo, DungeonCreatureKind.HeavyBrute) => 20,
            (DungeonStageSlot.StageTwo, DungeonCreatureKind.RangedSpitter) => 10,
            (DungeonStageSlot.StageThree, DungeonCreatureKind.FastHunter) => 42,
            (DungeonStageSlot.StageThree, DungeonCreatureKind.HeavyBrute) => 26,
            (DungeonStageSlot.StageThree, DungeonCreatureKind.RangedSpitter) => 22,
            (DungeonStageSlot.StageOne, DungeonCreatureKind.ArcaneMage) => 8,
            (DungeonStageSlot.StageOne, DungeonCreatureKind.SupportShaman) => 6,
            (DungeonStageSlot.StageTwo, DungeonCreatureKind.ArcaneMage) => 8,
            (DungeonStageSlot.StageTwo, DungeonCreatureKind.SupportShaman) => 6,
            (DungeonStageSlot.StageThree, DungeonCreatureKind.ArcaneMage) => 12,
            (DungeonStageSlot.StageThree, DungeonCreatureKind.SupportShaman) => 10,
            _ => 0
        };

    /// <summary>
    /// HealDropReduction, SideSkill and Elite cost 2, and every other kind costs 3.
    /// </summary>
    private static int ModifierCost(DungeonEditorMutationKind kind) =>
        kind is DungeonEditorMutationKind.HealDropReduction or DungeonEditorMutationKind.SideSkill
            or DungeonEditorMutationKind.Elite ? 2 : 3;
}
