/*
 * Turns the editor state the client receives into rune condition views: each requirement from the
 * shared table is checked against the state's values, and each eligibility item becomes a view
 * with its display name, requirements and percentages. StageModifierState holds one stage's
 * modifier bits and population counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.UI;

namespace EvreLor.Gameplay;

[global::Godot.ScriptPath("res://003_Client/src/EvreLor/Gameplay/ClientWorld.DungeonRuneConditions.cs")]
public partial class ClientWorld : Node2D
{
    private sealed partial class DungeonRuneConditions
    {
        private readonly DungeonEditorStateMessage _state;

        internal DungeonRuneConditions(DungeonEditorStateMessage state) => _state = state;

        // The requirement table is shared with the server, which turns it into drop weights.
        internal IReadOnlyList<DungeonRuneRequirementView> DungeonRuneRequirements(RuneKind rune)
        {
            // One view per requirement, in table order, each marked met or not against the current
            // state values.
            return TorlaRia.Shared.Gameplay.DungeonRuneRequirements.For(rune)
                .Select(requirement => Rune(requirement.Text, requirement.IsMet(_state.Values)))
                .ToArray();
        }

        internal DungeonRuneConditionView ToDungeonRuneCondition(DungeonRuneEligibility item)
        {
            // Percentages arrive in tenths; 125 becomes 12.5.
            return new DungeonRuneConditionView(item.Rune, RuneDefinition.For(item.Rune).DisplayName, DungeonRuneRequirements(item.Rune), item.RequirementsMet, item.RequirementsTotal, item.DropWeight, item.SelectionPercentTenths / 10f, item.FinalPercentTenths / 10f);
        }
    }

    private sealed partial class StageModifierState
    {
        public int flags;
        public DungeonStageSlot slot;
        public int stagePopulation;
        public ushort totalPopulation;
        public DungeonRuneConditions owner;

        internal bool HasModifier(DungeonStageModifier modifier)
        {
            // True when any bit of modifier is set in flags.
            return (flags & (int)modifier) != 0;
        }
    }
}
