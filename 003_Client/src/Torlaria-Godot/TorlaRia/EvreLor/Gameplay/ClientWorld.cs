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
        if (!_botMode || _localPlayer == null || _dungeonState.Phase != DungeonPhase.Town) return false;
        var playerPosition = _localPlayer.WorldPosition;
        // Waypoints: face the gate, step through it, then head for the portal.
        var townGrid = SharedGameplay.TownDefinition.Default.Geometry.Grid;
        var gateFaceWaypoint = townGrid.CellCenter(new GridCell(36, 29));
        var gateEntryWaypoint = townGrid.CellCenter(new GridCell(34, 23));
        var waypoint = playerPosition.Y > gateFaceWaypoint.Y + 24f
            ? gateFaceWaypoint
            : playerPosition.X > gateEntryWaypoint.X + 24f
                ? gateEntryWaypoint : SharedGameplay.TownDefinition.Default.PvpPortalPosition;
        var toWaypoint = waypoint - playerPosition;
        var toPortal = SharedGameplay.TownDefinition.Default.PvpPortalPosition - playerPosition;
        const float InteractionArrivalRadiusPx = 108.00001f;
        var reached = toPortal.Length <= InteractionArrivalRadiusPx;
        _localPlayer.AgentMoveOverride = reached || toWaypoint.LengthSquared < 1f
            ? NetVector2.Zero : toWaypoint.Normalized();
        return reached;
    }

    private void TrySendPendingBotDungeonStart()
    {
        if (!_botDungeonStartPending || _editorState == null || _editorCommandPending) return;
        _botDungeonStartPending = false;
        _externalInputBlocked = false;
        SendEditor(DungeonEditorCommandKind.StartDungeon);
        GD.Print($"BOT_DUNGEON_START_SENT revision={_editorState.Revision}");
    }

    private void SendEditor(DungeonEditorCommandKind kind, DungeonEditorValue value = default)
    {
        if (_editorState == null) return;
        if (_editorCommandPending)
        {
            if (kind != DungeonEditorCommandKind.SetStageValue && _editorPendingKind == DungeonEditorCommandKind.SetStageValue)
            {
                // While a value change is in flight, another command is held and
                // sent once that change resolves.
                _queuedEditorAction ??= (kind, value);
                _editorPanel?.ShowNotice("Ayarlar uygulanıyor; isteğin ardından işlenecek.");
            }
            else if (kind != DungeonEditorCommandKind.SetStageValue)
            {
                _editorPanel?.ShowNotice("İstek işleniyor; sunucu yanıtı bekleniyor.");
            }
            return;
        }
        var message = new DungeonEditorCommandMessage(++_editorSequence, _editorState.Revision,
            kind, value);
        _editorPendingKind = kind;
        _editorFence.Begin(message.Sequence);
        DungeonEditorCommandProduced?.Invoke(message);
    }

    private void RestorePreviousEditorSettings()
    {
        if (_editorState == null) return;
        var kind = _editorState.DungeonLevel == 1 && _editorState.EffectivePreviousValues.Count == 0
            ? DungeonEditorCommandKind.ResetDefaults : DungeonEditorCommandKind.ResetPrevious;
        SendEditor(kind);
    }

    private void DrainPendingEditorMutations()
    {
        while (_pendingEditorMutations.Count > 0 && !_editorCommandPending && _editorState != null)
            SendEditorMutation(_pendingEditorMutations.Dequeue());
        if (_editorState == null) _pendingEditorMutations.Clear();
        if (!_editorCommandPending && _editorState != null && _queuedEditorAction is { } action)
        {
            _queuedEditorAction = null;
            SendEditor(action.Kind, action.Value);
        }
    }

    private void QueueEditorMutation(DungeonEditorMutation mutation)
    {
        if (_editorState == null) return;
        if (_editorCommandPending) _pendingEditorMutations.Enqueue(mutation);
        else SendEditorMutation(mutation);
    }

    private void SendEditorMutation(DungeonEditorMutation mutation)
    {
        if (_editorState == null) return;
        var stage = (DungeonStageSlot)mutation.StageIndex;
        if (TryMidpointShortcut(mutation.Kind, out var midpointProperty,
            out var midpoint, out var belowMidpoint))
        {
            SendEditor(DungeonEditorCommandKind.SetStageValue,
                new DungeonEditorValue(stage, 0, default, midpointProperty,
                    mutation.Delta < 0 ? belowMidpoint : midpoint));
            return;
        }
        var (property, creature) = mutation.Kind switch
        {
            DungeonEditorMutationKind.FastCreature =>
                (DungeonEditorProperty.Count, DungeonCreatureKind.FastSkirmisher),
            DungeonEditorMutationKind.HeavyCreature =>
                (DungeonEditorProperty.Count, DungeonCreatureKind.HeavyAttacker),
            DungeonEditorMutationKind.RangedCreature =>
                (DungeonEditorProperty.Count, DungeonCreatureKind.RangedShooter),
            DungeonEditorMutationKind.MageCreature =>
                (DungeonEditorProperty.Count, DungeonCreatureKind.Mage),
            DungeonEditorMutationKind.ShamanCreature =>
                (DungeonEditorProperty.Count, DungeonCreatureKind.Shaman),
            DungeonEditorMutationKind.Speed =>
                (DungeonEditorProperty.MovementSpeed, DungeonCreatureKind.CommonAttacker),
            DungeonEditorMutationKind.Vitality =>
                (DungeonEditorProperty.Health, DungeonCreatureKind.CommonAttacker),
            DungeonEditorMutationKind.Damage =>
                (DungeonEditorProperty.AttackDamage, DungeonCreatureKind.CommonAttacker),
            DungeonEditorMutationKind.AttackFrequency =>
                (DungeonEditorProperty.AttackFrequency, DungeonCreatureKind.CommonAttacker),
            DungeonEditorMutationKind.HazardFrequency =>
                (DungeonEditorProperty.HazardFrequency, DungeonCreatureKind.CommonAttacker),
            DungeonEditorMutationKind.HazardDamage =>
                (DungeonEditorProperty.HazardDamage, DungeonCreatureKind.CommonAttacker),
            DungeonEditorMutationKind.Elite =>
                (DungeonEditorProperty.EliteOffense, DungeonCreatureKind.CommonAttacker),
            DungeonEditorMutationKind.SideSkill =>
                (DungeonEditorProperty.SideSkillMultiplier, DungeonCreatureKind.CommonAttacker),
            DungeonEditorMutationKind.HealDropReduction =>
                (DungeonEditorProperty.HealDropReduction, DungeonCreatureKind.CommonAttacker),
            _ => (DungeonEditorProperty.None, DungeonCreatureKind.CommonAttacker)
        };
        if (property == DungeonEditorProperty.None) return;
        var current = _editorState.Values.FirstOrDefault(value => value.Stage == stage &&
            value.Property == property && value.CreatureKind == creature);
        var step = property switch
        {
            DungeonEditorProperty.Count => 1,
            DungeonEditorProperty.MovementSpeed or DungeonEditorProperty.AttackFrequency or
            DungeonEditorProperty.EliteOffense => 5,
            DungeonEditorProperty.HazardFrequency or DungeonEditorProperty.HazardDamage => 15,
            DungeonEditorProperty.SideSkillMultiplier or DungeonEditorProperty.HealDropReduction => 20,
            _ => 10
        };
        var maximum = property switch
        {
            DungeonEditorProperty.Count => creature is DungeonCreatureKind.RangedShooter or
                DungeonCreatureKind.Mage or DungeonCreatureKind.Shaman ? 100 : 120,
            DungeonEditorProperty.MovementSpeed or DungeonEditorProperty.AttackFrequency or
            DungeonEditorProperty.EliteOffense => 40,
            DungeonEditorProperty.Health => 60,
            DungeonEditorProperty.AttackDamage => 45,
            DungeonEditorProperty.HazardFrequency or DungeonEditorProperty.HazardDamage => 45,
            DungeonEditorProperty.SideSkillMultiplier or DungeonEditorProperty.HealDropReduction => 100,
            _ => 0
        };
        var minimum = property == DungeonEditorProperty.Count ? EditorBaseline(stage, creature) : 0;
        var desired = Math.Clamp(mutation.AbsoluteValue ?? current.Value + mutation.Delta * step,
            minimum, maximum);
        if (desired == current.Value) return;
        if (property == DungeonEditorProperty.Count)
        {
            if (_editorState.Values.Where(value => value.Stage == stage &&
                value.Property == DungeonEditorProperty.Count).Sum(value => value.Value) -
                current.Value + desired > StageCreatureCapacity) return;
            if (_editorState.TotalCreatures - current.Value + desired > RunCreatureCapacity) return;
        }
        SendEditor(DungeonEditorCommandKind.SetStageValue, new DungeonEditorValue(stage, 0,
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
            DungeonEditorMutationKind.Haste => (DungeonEditorProperty.MovementSpeed, 20, 10),
            DungeonEditorMutationKind.Fortify => (DungeonEditorProperty.Health, 30, 15),
            DungeonEditorMutationKind.Frenzy => (DungeonEditorProperty.AttackDamage, 30, 15),
            DungeonEditorMutationKind.Aggression => (DungeonEditorProperty.AttackFrequency, 20, 10),
            _ => (DungeonEditorProperty.None, 0, 0)
        };
        return property != DungeonEditorProperty.None;
    }

    /// <summary>
    /// Minimum creature counts per stage; a count cannot be lowered below these.
    /// </summary>
    private static int EditorBaseline(DungeonStageSlot stage, DungeonCreatureKind creature) =>
        (stage, creature) switch
        {
            (DungeonStageSlot.First, DungeonCreatureKind.FastSkirmisher) => 30,
            (DungeonStageSlot.First, DungeonCreatureKind.HeavyAttacker) => 20,
            (DungeonStageSlot.First, DungeonCreatureKind.RangedShooter) => 10,
            (DungeonStageSlot.Second, DungeonCreatureKind.FastSkirmisher) => 30,
            (DungeonStageSlot.Second, DungeonCreatureKind.HeavyAttacker) => 20,
            (DungeonStageSlot.Second, DungeonCreatureKind.RangedShooter) => 10,
            (DungeonStageSlot.Third, DungeonCreatureKind.FastSkirmisher) => 42,
            (DungeonStageSlot.Third, DungeonCreatureKind.HeavyAttacker) => 26,
            (DungeonStageSlot.Third, DungeonCreatureKind.RangedShooter) => 22,
            (DungeonStageSlot.First, DungeonCreatureKind.Mage) => 8,
            (DungeonStageSlot.First, DungeonCreatureKind.Shaman) => 6,
            (DungeonStageSlot.Second, DungeonCreatureKind.Mage) => 8,
            (DungeonStageSlot.Second, DungeonCreatureKind.Shaman) => 6,
            (DungeonStageSlot.Third, DungeonCreatureKind.Mage) => 12,
            (DungeonStageSlot.Third, DungeonCreatureKind.Shaman) => 10,
            _ => 0
        };

    private static int ModifierCost(DungeonEditorMutationKind kind) =>
        kind is DungeonEditorMutationKind.HealDropReduction or DungeonEditorMutationKind.SideSkill
            or DungeonEditorMutationKind.Elite ? 2 : 3;
}
