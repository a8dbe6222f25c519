/*
 * Builds the view records the dungeon editor shows for one stage slot: modifier toggles, stepped
 * mutation sliders and creature allocation rows. Each method reads the slot's current values
 * through the shared arc object and the slot field, and derives step counts or costs with integer
 * division. Editing is allowed only while the blueprint is still in Draft status. Pending
 * recognises edits that target this slot's creature counts.
 */
using TorlaRia.Shared.Protocol;
using Godot;
using System;
using EvreLor.UI;

namespace EvreLor.Gameplay;

public partial class ClientWorld : Node2D
{
    private sealed partial class DungeonEditorMutationSlotArc
    {
        internal DungeonEditorModifierView CreateModifierView(DungeonEditorMutationKind kind, string name, DungeonStageModifier modifier)
        {
            // Each kind fixes a maximum, a step size and a per-step cost; kinds not listed fall
            // back to the attack-frequency property with Haste's numbers.
            var (current, maximum, step, baseCost) = kind switch
            {
                DungeonEditorMutationKind.Haste => (arc.aqu(slot, DungeonEditorProperty.HasteSteps, default), 20, 10, 2),
                DungeonEditorMutationKind.Fortify => (arc.aqu(slot, DungeonEditorProperty.FortifySteps, default), 30, 15, 2),
                DungeonEditorMutationKind.Frenzy => (arc.aqu(slot, DungeonEditorProperty.FrenzySteps, default), 30, 15, 3),
                _ => (arc.aqu(slot, DungeonEditorProperty.AttackFrequency, default), 20, 10, 2)
            };
            // Integer division counts only whole steps of shortfall: Fortify at current 0 gives 30
            // / 15 = 2 steps × 2 = 4 points on top of ModifierCost, while current 20 gives 10 / 15
            // = 0.
            var modifierCost = ModifierCost(kind) + Math.Max(0, maximum - current) / step * baseCost;
            // The action is offered only while the modifier is inactive and arc.aqw() returns
            // true.
            return new(kind, name, ard(modifier) ? "Aktif" : "Orta seviyeye getir", $"{modifierCost} puan", ard(modifier), !ard(modifier) && arc.aqw(), 0, 0, true, 0, 0, "", -1);
        }

        internal bool Pending(DungeonEditorValue value) => value.Stage == slot && value.Property == DungeonEditorProperty.CreatureCount;

        internal DungeonEditorModifierView ModifierView(DungeonEditorMutationKind kind, string name, int current, int maximum, int step, int cost, int modifierThresholdSteps = 0, string description = "")
        {
            bool draft = arc.state.Status == DungeonBlueprintStatus.Draft;
            // Both counts are clamped at zero, and step must be nonzero. With maximum 30, current
            // 15 and step 5, there are 3 reductions and 3 restorations left.
            var reductions = Math.Max(0, (maximum - current) / step);
            var restorations = Math.Max(0, current / step);
            var label = kind switch
            {
                DungeonEditorMutationKind.HazardFrequency or DungeonEditorMutationKind.HazardDamage => $"Temel +%{current} · {cost} puan / %{step}",
                DungeonEditorMutationKind.AttackFrequency => $"Bekleme -%{current} · {cost} puan / %{step}",
                DungeonEditorMutationKind.Elite => $"Elit %{current} · {cost} puan / %{step}",
                DungeonEditorMutationKind.SideSkill => $"Yan skill %{current} · {cost} puan / %{step}",
                DungeonEditorMutationKind.HealDropReduction => $"İyileşme -%{current} · {cost} puan / %{step}",
                _ => $"+%{current} · {cost} puan / %{step}"
            };
            // Clamped to 1, so a maximum smaller than step still yields one step.
            var steps = Math.Max(1, maximum / step);
            // Kinds without a mapping read DungeonEditorProperty.None.
            var property = kind switch
            {
                DungeonEditorMutationKind.Speed => DungeonEditorProperty.HasteSteps,
                DungeonEditorMutationKind.Vitality => DungeonEditorProperty.FortifySteps,
                DungeonEditorMutationKind.Damage => DungeonEditorProperty.FrenzySteps,
                DungeonEditorMutationKind.AttackFrequency => DungeonEditorProperty.AttackFrequency,
                DungeonEditorMutationKind.HazardFrequency => DungeonEditorProperty.HazardFrequency,
                DungeonEditorMutationKind.HazardDamage => DungeonEditorProperty.HazardDamage,
                DungeonEditorMutationKind.Elite => DungeonEditorProperty.EliteSteps,
                DungeonEditorMutationKind.SideSkill => DungeonEditorProperty.SideSkillSteps,
                DungeonEditorMutationKind.HealDropReduction => DungeonEditorProperty.HealDropReduction,
                _ => DungeonEditorProperty.None
            };
            var index = arc.aqv(slot, property, default);
            // A negative index from arc.aqv passes through as -1; otherwise it is converted to a
            // step number.
            return new(kind, name, label, "AYARLA", restorations > 0, draft && reductions > 0, restorations, reductions, false, steps, modifierThresholdSteps, description, index >= 0 ? index / step : -1);
        }

        internal DungeonStageAllocationEntryView AllocationView(DungeonEditorMutationKind kind, string name, string subtitle, string hex, DungeonCreatureKind creature, int maximum, int cost)
        {
            var current = arc.aqu(slot, DungeonEditorProperty.CreatureCount, creature);
            var baseline = EditorBaseline(slot, creature);
            // Adding a creature needs Draft status and room under the per-creature maximum, the
            // stage capacity and the run capacity. The flag before it marks counts raised above
            // the editor baseline.
            return new(kind, name, subtitle, hex, baseline, current, cost, current > baseline, arc.state.Status == DungeonBlueprintStatus.Draft && current < maximum && stagePopulation < StageCreatureCapacity && totalPopulation < RunCreatureCapacity, (ushort)creature, maximum, arc.aqv(slot, DungeonEditorProperty.CreatureCount, creature));
        }
    }
}
