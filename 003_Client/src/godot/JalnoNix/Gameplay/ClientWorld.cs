using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.UI;

namespace EvreLor.Gameplay;

[global::Godot.ScriptPath("res://Scripts/Gameplay/ClientWorld.cs")]
public partial class ClientWorld : Node2D
{
    private sealed partial class DungeonRuneConditions
    {
        internal IReadOnlyList<DungeonRuneRequirementView> DungeonRuneRequirements(RuneKind rune)
        {
            return rune switch
            {
                RuneKind.DepthsHaste => new[] { Requirement("Aşama 1 · Çevresel hasarı en az bir kademe artır", StageValue(DungeonStageSlot.One, DungeonEditorProperty.EnvironmentalDamage, DungeonCreatureKind.None) > 0) },
                RuneKind.DepthsWard => new[] { Requirement("Aşama 1 · Dayanıklılık Zırhını etkinleştir", Modifier(DungeonStageSlot.One, DungeonStageModifier.Reinforced)) },
                RuneKind.SpireHazard => new[] { Requirement("Aşama 2 · Tehlike sıklığını en az bir kademe artır", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.HazardFrequency, DungeonCreatureKind.None) > 0) },
                RuneKind.DepthsFury => new[] { Requirement("Aşama 1 · Agresif Saldırıyı etkinleştir", Modifier(DungeonStageSlot.One, DungeonStageModifier.Aggressive)) },
                RuneKind.SpireFury => new[] { Requirement("Aşama 2 · Hasar Çılgınlığını etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.Frenzy)) },
                RuneKind.TowerOfTwilightPace => new[] { Requirement("Aşama 3 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.HastenedOffense)) },
                RuneKind.DepthsMortalExposure => new[] { Requirement("Aşama 1 · Menzilli yaratık sayısını 14'e çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Ranged) >= 14), Requirement("Aşama 2 · Agresif Saldırıyı etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.Aggressive)) },
                RuneKind.DepthsFrostedEdge => new[] { Requirement("Aşama 1 · Menzilli yaratık sayısını 14'e çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Ranged) >= 14), Requirement("Aşama 3 · Tehlike sıklığını en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.HazardFrequency, DungeonCreatureKind.None) > 0) },
                RuneKind.DepthsWrath => new[] { Requirement("Aşama 1 · Ağır yaratık sayısını 24'e çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Heavy) >= 24), Requirement("Aşama 2 · Çevresel hasarı en az bir kademe artır", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.EnvironmentalDamage, DungeonCreatureKind.None) > 0) },
                RuneKind.SpireWrathAscendant => new[] { Requirement("Aşama 2 · Hasar Çılgınlığını etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.Frenzy)), Requirement("Aşama 3 · Ağır yaratık sayısını 30'a çıkar", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Heavy) >= 30) },
                RuneKind.SpireFrostTwilight => new[] { Requirement("Aşama 2 · Menzilli yaratık sayısını 14'e çıkar", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Ranged) >= 14), Requirement("Aşama 3 · Agresif Saldırıyı etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.Aggressive)) },
                RuneKind.SpireSwiftnessResolve => new[] { Requirement("Aşama 1 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.One, DungeonStageModifier.HastenedOffense)), Requirement("Aşama 3 · Hasar Çılgınlığını etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.Frenzy)) },
                RuneKind.SpireSwiftFrost => new[]
                {
                    Requirement("Aşama 1 · Hızlı avcı sayısını 36'ya çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Fast) >= 36),
                    Requirement("Aşama 2 · Agresif Saldırıyı etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.Aggressive)),
                    Requirement("Aşama 3 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.HastenedOffense))
                },
                RuneKind.TowerOfTwilightStalwart => new[] { Requirement("Aşama 1 · Menzilli yaratık sayısını 14'e çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Ranged) >= 14), Requirement("Aşama 2 · Tehlike sıklığını en az bir kademe artır", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.HazardFrequency, DungeonCreatureKind.None) > 0), Requirement("Aşama 3 · Dayanıklılık Zırhını etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.Reinforced)) },
                RuneKind.TowerOfTwilightWrath => new[] { Requirement("Aşama 1 · Ağır yaratık sayısını 24'e çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Heavy) >= 24), Requirement("Aşama 2 · Çevresel hasarı en az bir kademe artır", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.EnvironmentalDamage, DungeonCreatureKind.None) > 0), Requirement("Aşama 3 · Hasar Çılgınlığını etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.Frenzy)) },
                RuneKind.EmberSurge => new[] { Requirement("Aşama 1 · Çevresel hasarı en az bir kademe artır", StageValue(DungeonStageSlot.One, DungeonEditorProperty.EnvironmentalDamage, DungeonCreatureKind.None) > 0), Requirement("Aşama 2 · Agresif Saldırıyı etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.Aggressive)), Requirement("Aşama 3 · Tehlike sıklığını en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.HazardFrequency, DungeonCreatureKind.None) > 0) },
                RuneKind.TowerOfTwilightHarriers => new[] { Requirement("Aşama 1 · Hızlı avcı sayısını 36'ya çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Fast) >= 36), Requirement("Aşama 2 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.HastenedOffense)), Requirement("Aşama 3 · Agresif Saldırıyı etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.Aggressive)) },
                RuneKind.TowerOfTwilightSwiftResolve => new[] { Requirement("Aşama 1 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.One, DungeonStageModifier.HastenedOffense)), Requirement("Aşama 2 · Hasar Çılgınlığını etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.Frenzy)), Requirement("Aşama 3 · Çevresel hasarı en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.EnvironmentalDamage, DungeonCreatureKind.None) > 0) },
                RuneKind.TowerOfTwilightSorcery => new[] { Requirement("Aşama 1 · Büyücü sayısını 12'ye çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Sorcerous) >= 12), Requirement("Aşama 2 · Yan skill oranını en az bir kademe artır", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.SecondarySkillRateFrames, DungeonCreatureKind.None) > 0), Requirement("Aşama 3 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.HastenedOffense)) },
                RuneKind.TowerOfTwilightHarmony => new[] { Requirement("Aşama 1 · Şaman sayısını 10'a çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Chanting) >= 10), Requirement("Aşama 2 · İyileşme azaltmayı en az bir kademe artır", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.HealingReductionFrames, DungeonCreatureKind.None) > 0), Requirement("Aşama 3 · Dayanıklılık Zırhını etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.Reinforced)) },
                RuneKind.TowerOfTwilightEliteOmen => new[] { Requirement("Aşama 1 · Elit oranını en az %10 yap", StageValue(DungeonStageSlot.One, DungeonEditorProperty.EliteChance, DungeonCreatureKind.None) >= 10), Requirement("Aşama 2 · Büyücü sayısını 12'ye çıkar", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Sorcerous) >= 12), Requirement("Aşama 3 · Yan skill oranını en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.SecondarySkillRateFrames, DungeonCreatureKind.None) > 0) },
                RuneKind.TowerOfTwilightOccult => new[] { Requirement("Aşama 1 · Yan skill oranını en az bir kademe artır", StageValue(DungeonStageSlot.One, DungeonEditorProperty.SecondarySkillRateFrames, DungeonCreatureKind.None) > 0), Requirement("Aşama 2 · Elit oranını en az %10 yap", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.EliteChance, DungeonCreatureKind.None) >= 10), Requirement("Aşama 3 · Son aşama hasarını en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.EnvironmentalDamage, DungeonCreatureKind.None) > 0) },
                RuneKind.TowerOfTwilightSilence => new[] { Requirement("Aşama 1 · İyileşme azaltmayı en az bir kademe artır", StageValue(DungeonStageSlot.One, DungeonEditorProperty.HealingReductionFrames, DungeonCreatureKind.None) > 0), Requirement("Aşama 2 · Hızlı avcı sayısını 36'ya çıkar", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Fast) >= 36), Requirement("Aşama 3 · Elit oranını en az %10 yap", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.EliteChance, DungeonCreatureKind.None) >= 10) },
                RuneKind.TowerOfTwilightSpell => new[] { Requirement("Aşama 1 · Şaman sayısını 10'a çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Chanting) >= 10), Requirement("Aşama 2 · Elit oranını en az %10 yap", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.EliteChance, DungeonCreatureKind.None) >= 10), Requirement("Aşama 3 · Yan skill oranını en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.SecondarySkillRateFrames, DungeonCreatureKind.None) > 0) },
                RuneKind.TowerOfTwilightRenewal => new[] { Requirement("Aşama 1 · En az 36 Hızlı avcı", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Fast) >= 36), Requirement("Aşama 2 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.HastenedOffense)), Requirement("Aşama 3 · Büyücü sayısını 14'e çıkar", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Sorcerous) >= 14) },
                RuneKind.TowerOfTwilightInsight => new[] { Requirement("Aşama 1 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.One, DungeonStageModifier.HastenedOffense)), Requirement("Aşama 2 · Hızlı avcı sayısını 36'ya çıkar", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Fast) >= 36), Requirement("Aşama 3 · Agresif Saldırıyı etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.Aggressive)) },
                RuneKind.TowerOfTwilightFocus => new[] { Requirement("Aşama 1 · Büyücü sayısını 12'ye çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Sorcerous) >= 12), Requirement("Aşama 2 · Elit oranını en az %10 yap", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.EliteChance, DungeonCreatureKind.None) >= 10), Requirement("Aşama 3 · Yan skill oranını en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.SecondarySkillRateFrames, DungeonCreatureKind.None) > 0) },
                RuneKind.TowerOfTwilightCandor => new[] { Requirement("Aşama 1 · Menzilli yaratık sayısını 14'e çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Ranged) >= 14), Requirement("Aşama 2 · Büyücü sayısını 14'e çıkar", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Sorcerous) >= 14), Requirement("Aşama 3 · Son aşama hasarını en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.EnvironmentalDamage, DungeonCreatureKind.None) > 0) },
                RuneKind.TowerOfTwilightSplendor => new[] { Requirement("Aşama 1 · Yan skill oranını en az bir kademe artır", StageValue(DungeonStageSlot.One, DungeonEditorProperty.SecondarySkillRateFrames, DungeonCreatureKind.None) > 0), Requirement("Aşama 2 · Çevresel hasarı en az bir kademe artır", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.EnvironmentalDamage, DungeonCreatureKind.None) > 0), Requirement("Aşama 3 · Elit oranını en az %10 yap", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.EliteChance, DungeonCreatureKind.None) >= 10) },
                RuneKind.TowerOfTwilightRage => new[] { Requirement("Aşama 1 · Hızlı avcı sayısını 36'ya çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Fast) >= 36), Requirement("Aşama 2 · Menzilli yaratık sayısını 14'e çıkar", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Ranged) >= 14), Requirement("Aşama 3 · Büyücü sayısını 14'e çıkar", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Sorcerous) >= 14) },
                RuneKind.TowerOfTwilightAegis => new[] { Requirement("Aşama 1 · Ağır yaratık sayısını 24'e çıkar", StageValue(DungeonStageSlot.One, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Heavy) >= 24), Requirement("Aşama 2 · Dayanıklılık Zırhını etkinleştir", Modifier(DungeonStageSlot.Two, DungeonStageModifier.Reinforced)), Requirement("Aşama 3 · Tehlike sıklığını en az bir kademe artır", StageValue(DungeonStageSlot.Three, DungeonEditorProperty.HazardFrequency, DungeonCreatureKind.None) > 0) },
                RuneKind.TowerOfTwilightWarCry => new[] { Requirement("Aşama 1 · Hız Baskısını etkinleştir", Modifier(DungeonStageSlot.One, DungeonStageModifier.HastenedOffense)), Requirement("Aşama 2 · Şaman sayısını 10'a çıkar", StageValue(DungeonStageSlot.Two, DungeonEditorProperty.CreatureCount, DungeonCreatureKind.Chanting) >= 10), Requirement("Aşama 3 · Hasar Çılgınlığını etkinleştir", Modifier(DungeonStageSlot.Three, DungeonStageModifier.Frenzy)) },
                _ => Array.Empty<DungeonRuneRequirementView>()
            };
        }

        internal DungeonRuneConditionView ToDungeonRuneCondition(DungeonRuneEligibility item)
        {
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
            return (flags & (int)modifier) != 0;
        }
    }
}
