/*
 * Defines, for each rune, the dungeon-editor conditions that make it droppable, and checks them
 * against a list of editor values. A static table holds one row per rune, with one to three
 * requirements in each row. For maps a rune to its row by subtracting one from its enum value.
 * CountMet runs each requirement of that row through IsMet, which scans the editor values for the
 * entry with the same stage, property and creature kind. The Count, Step and Mod helpers build the
 * three requirement shapes the table uses: a creature-count threshold, a numeric property
 * threshold and a stage modifier flag.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Shared.Gameplay;

/// <summary>One evolving-dungeon editor condition that makes a rune droppable.</summary>
public readonly record struct DungeonRuneRequirement(
    string Text,
    DungeonStageSlot Stage,
    DungeonEditorProperty Property,
    DungeonCreatureKind Creature,
    int Minimum,
    DungeonStageModifier Modifier = DungeonStageModifier.None)
{
    /// <summary>Whether the editor values meet the condition; a modifier condition reads the stage's modifier bits.</summary>
    public bool IsMet(IReadOnlyList<DungeonEditorValue> values)
    {
        // Linear scan in which the first value whose stage, property and creature kind all match
        // decides the result, so a later duplicate entry for the same key is ignored. Requirements
        // that are not creature counts carry DungeonCreatureKind.None, so the matching value must
        // carry None as its creature kind too.
        foreach (DungeonEditorValue value in values)
        {
            if (value.Stage == Stage && value.Property == Property && value.CreatureKind == Creature)
            {
                // Threshold requirements pass when the value reaches Minimum: with Minimum 1, a
                // value of 0 fails and 1 or more passes. Modifier requirements treat the value as
                // a bit set and pass when it shares any bit with Modifier; Minimum is not read in
                // that case.
                return Modifier == DungeonStageModifier.None ? value.Value >= Minimum : (value.Value & (int)Modifier) != 0;
            }
        }

        // An empty list, or one with no entry for this stage, property and creature kind, counts
        // as not met.
        return false;
    }
}

/// <summary>
/// Rune drop requirements, indexed by rune: the server turns them into drop weights,
/// the client lists them in the dungeon editor.
/// </summary>
public static class DungeonRuneRequirements
{
    /// <summary>
    /// Short aliases that keep the table rows readable; they are compile-time constants equal to
    /// the enum members.
    /// </summary>
    private const DungeonStageSlot One = DungeonStageSlot.StageOne;
    private const DungeonStageSlot Two = DungeonStageSlot.StageTwo;
    private const DungeonStageSlot Three = DungeonStageSlot.StageThree;

    // Row n belongs to RuneKind n + 1.
    private static readonly DungeonRuneRequirement[][] Table =
    {
        new[] { Step(One, DungeonEditorProperty.HazardDamagePercent, 1, "Aşama 1 · Çevresel hasarı en az bir kademe artır") },
        new[] { Mod(One, DungeonStageModifier.Fortify, "Aşama 1 · Dayanıklılık Zırhını etkinleştir") },
        new[] { Step(Two, DungeonEditorProperty.HazardFrequencyPercent, 1, "Aşama 2 · Tehlike sıklığını en az bir kademe artır") },
        new[] { Mod(One, DungeonStageModifier.AggressiveAttacks, "Aşama 1 · Agresif Saldırıyı etkinleştir") },
        new[] { Mod(Two, DungeonStageModifier.Frenzy, "Aşama 2 · Hasar Çılgınlığını etkinleştir") },
        new[] { Mod(Three, DungeonStageModifier.Haste, "Aşama 3 · Hız Baskısını etkinleştir") },
        new[] { Count(One, DungeonCreatureKind.RangedSpitter, 14, "Aşama 1 · Menzilli yaratık sayısını 14'e çıkar"), Mod(Two, DungeonStageModifier.AggressiveAttacks, "Aşama 2 · Agresif Saldırıyı etkinleştir") },
        new[] { Count(One, DungeonCreatureKind.RangedSpitter, 14, "Aşama 1 · Menzilli yaratık sayısını 14'e çıkar"), Step(Three, DungeonEditorProperty.HazardFrequencyPercent, 1, "Aşama 3 · Tehlike sıklığını en az bir kademe artır") },
        new[] { Count(One, DungeonCreatureKind.HeavyBrute, 24, "Aşama 1 · Ağır yaratık sayısını 24'e çıkar"), Step(Two, DungeonEditorProperty.HazardDamagePercent, 1, "Aşama 2 · Çevresel hasarı en az bir kademe artır") },
        new[] { Mod(Two, DungeonStageModifier.Frenzy, "Aşama 2 · Hasar Çılgınlığını etkinleştir"), Count(Three, DungeonCreatureKind.HeavyBrute, 30, "Aşama 3 · Ağır yaratık sayısını 30'a çıkar") },
        new[] { Count(Two, DungeonCreatureKind.RangedSpitter, 14, "Aşama 2 · Menzilli yaratık sayısını 14'e çıkar"), Mod(Three, DungeonStageModifier.AggressiveAttacks, "Aşama 3 · Agresif Saldırıyı etkinleştir") },
        new[] { Mod(One, DungeonStageModifier.Haste, "Aşama 1 · Hız Baskısını etkinleştir"), Mod(Three, DungeonStageModifier.Frenzy, "Aşama 3 · Hasar Çılgınlığını etkinleştir") },
        new[] { Count(One, DungeonCreatureKind.FastHunter, 36, "Aşama 1 · Hızlı avcı sayısını 36'ya çıkar"), Mod(Two, DungeonStageModifier.AggressiveAttacks, "Aşama 2 · Agresif Saldırıyı etkinleştir"), Mod(Three, DungeonStageModifier.Haste, "Aşama 3 · Hız Baskısını etkinleştir") },
        new[] { Count(One, DungeonCreatureKind.RangedSpitter, 14, "Aşama 1 · Menzilli yaratık sayısını 14'e çıkar"), Step(Two, DungeonEditorProperty.HazardFrequencyPercent, 1, "Aşama 2 · Tehlike sıklığını en az bir kademe artır"), Mod(Three, DungeonStageModifier.Fortify, "Aşama 3 · Dayanıklılık Zırhını etkinleştir") },
        new[] { Count(One, DungeonCreatureKind.HeavyBrute, 24, "Aşama 1 · Ağır yaratık sayısını 24'e çıkar"), Step(Two, DungeonEditorProperty.HazardDamagePercent, 1, "Aşama 2 · Çevresel hasarı en az bir kademe artır"), Mod(Three, DungeonStageModifier.Frenzy, "Aşama 3 · Hasar Çılgınlığını etkinleştir") },
        new[] { Step(One, DungeonEditorProperty.HazardDamagePercent, 1, "Aşama 1 · Çevresel hasarı en az bir kademe artır"), Mod(Two, DungeonStageModifier.AggressiveAttacks, "Aşama 2 · Agresif Saldırıyı etkinleştir"), Step(Three, DungeonEditorProperty.HazardFrequencyPercent, 1, "Aşama 3 · Tehlike sıklığını en az bir kademe artır") },
        new[] { Count(One, DungeonCreatureKind.FastHunter, 36, "Aşama 1 · Hızlı avcı sayısını 36'ya çıkar"), Mod(Two, DungeonStageModifier.Haste, "Aşama 2 · Hız Baskısını etkinleştir"), Mod(Three, DungeonStageModifier.AggressiveAttacks, "Aşama 3 · Agresif Saldırıyı etkinleştir") },
        new[] { Mod(One, DungeonStageModifier.Haste, "Aşama 1 · Hız Baskısını etkinleştir"), Mod(Two, DungeonStageModifier.Frenzy, "Aşama 2 · Hasar Çılgınlığını etkinleştir"), Step(Three, DungeonEditorProperty.HazardDamagePercent, 1, "Aşama 3 · Çevresel hasarı en az bir kademe artır") },
        new[] { Count(One, DungeonCreatureKind.ArcaneMage, 12, "Aşama 1 · Büyücü sayısını 12'ye çıkar"), Step(Two, DungeonEditorProperty.SpecialSkillPercent, 1, "Aşama 2 · Yan skill oranını en az bir kademe artır"), Mod(Three, DungeonStageModifier.Haste, "Aşama 3 · Hız Baskısını etkinleştir") },
        new[] { Count(One, DungeonCreatureKind.SupportShaman, 10, "Aşama 1 · Şaman sayısını 10'a çıkar"), Step(Two, DungeonEditorProperty.HealDropReductionPercent, 1, "Aşama 2 · İyileşme azaltmayı en az bir kademe artır"), Mod(Three, DungeonStageModifier.Fortify, "Aşama 3 · Dayanıklılık Zırhını etkinleştir") },
        new[] { Step(One, DungeonEditorProperty.ElitePercent, 10, "Aşama 1 · Elit oranını en az %10 yap"), Count(Two, DungeonCreatureKind.ArcaneMage, 12, "Aşama 2 · Büyücü sayısını 12'ye çıkar"), Step(Three, DungeonEditorProperty.SpecialSkillPercent, 1, "Aşama 3 · Yan skill oranını en az bir kademe artır") },
        new[] { Step(One, DungeonEditorProperty.SpecialSkillPercent, 1, "Aşama 1 · Yan skill oranını en az bir kademe artır"), Step(Two, DungeonEditorProperty.ElitePercent, 10, "Aşama 2 · Elit oranını en az %10 yap"), Step(Three, DungeonEditorProperty.HazardDamagePercent, 1, "Aşama 3 · Son aşama hasarını en az bir kademe artır") },
        new[] { Step(One, DungeonEditorProperty.HealDropReductionPercent, 1, "Aşama 1 · İyileşme azaltmayı en az bir kademe artır"), Count(Two, DungeonCreatureKind.FastHunter, 36, "Aşama 2 · Hızlı avcı sayısını 36'ya çıkar"), Step(Three, DungeonEditorProperty.ElitePercent, 10, "Aşama 3 · Elit oranını en az %10 yap") },
        new[] { Count(One, DungeonCreatureKind.SupportShaman, 10, "Aşama 1 · Şaman sayısını 10'a çıkar"), Step(Two, DungeonEditorProperty.ElitePercent, 10, "Aşama 2 · Elit oranını en az %10 yap"), Step(Three, DungeonEditorProperty.SpecialSkillPercent, 1, "Aşama 3 · Yan skill oranını en az bir kademe artır") },
        new[] { Count(One, DungeonCreatureKind.FastHunter, 36, "Aşama 1 · En az 36 Hızlı avcı"), Mod(Two, DungeonStageModifier.Haste, "Aşama 2 · Hız Baskısını etkinleştir"), Count(Three, DungeonCreatureKind.ArcaneMage, 14, "Aşama 3 · Büyücü sayısını 14'e çıkar") },
        new[] { Mod(One, DungeonStageModifier.Haste, "Aşama 1 · Hız Baskısını etkinleştir"), Count(Two, DungeonCreatureKind.FastHunter, 36, "Aşama 2 · Hızlı avcı sayısını 36'ya çıkar"), Mod(Three, DungeonStageModifier.AggressiveAttacks, "Aşama 3 · Agresif Saldırıyı etkinleştir") },
        new[] { Count(One, DungeonCreatureKind.ArcaneMage, 12, "Aşama 1 · Büyücü sayısını 12'ye çıkar"), Step(Two, DungeonEditorProperty.ElitePercent, 10, "Aşama 2 · Elit oranını en az %10 yap"), Step(Three, DungeonEditorProperty.SpecialSkillPercent, 1, "Aşama 3 · Yan skill oranını en az bir kademe artır") },
        new[] { Count(One, DungeonCreatureKind.RangedSpitter, 14, "Aşama 1 · Menzilli yaratık sayısını 14'e çıkar"), Count(Two, DungeonCreatureKind.ArcaneMage, 14, "Aşama 2 · Büyücü sayısını 14'e çıkar"), Step(Three, DungeonEditorProperty.HazardDamagePercent, 1, "Aşama 3 · Son aşama hasarını en az bir kademe artır") },
        new[] { Step(One, DungeonEditorProperty.SpecialSkillPercent, 1, "Aşama 1 · Yan skill oranını en az bir kademe artır"), Step(Two, DungeonEditorProperty.HazardDamagePercent, 1, "Aşama 2 · Çevresel hasarı en az bir kademe artır"), Step(Three, DungeonEditorProperty.ElitePercent, 10, "Aşama 3 · Elit oranını en az %10 yap") },
        new[] { Count(One, DungeonCreatureKind.FastHunter, 36, "Aşama 1 · Hızlı avcı sayısını 36'ya çıkar"), Count(Two, DungeonCreatureKind.RangedSpitter, 14, "Aşama 2 · Menzilli yaratık sayısını 14'e çıkar"), Count(Three, DungeonCreatureKind.ArcaneMage, 14, "Aşama 3 · Büyücü sayısını 14'e çıkar") },
        new[] { Count(One, DungeonCreatureKind.HeavyBrute, 24, "Aşama 1 · Ağır yaratık sayısını 24'e çıkar"), Mod(Two, DungeonStageModifier.Fortify, "Aşama 2 · Dayanıklılık Zırhını etkinleştir"), Step(Three, DungeonEditorProperty.HazardFrequencyPercent, 1, "Aşama 3 · Tehlike sıklığını en az bir kademe artır") },
        new[] { Mod(One, DungeonStageModifier.Haste, "Aşama 1 · Hız Baskısını etkinleştir"), Count(Two, DungeonCreatureKind.SupportShaman, 10, "Aşama 2 · Şaman sayısını 10'a çıkar"), Mod(Three, DungeonStageModifier.Frenzy, "Aşama 3 · Hasar Çılgınlığını etkinleştir") },
    };

    /// <summary>Requirements of <paramref name="rune"/>; none for <see cref="RuneKind.None"/>.</summary>
    public static IReadOnlyList<DungeonRuneRequirement> For(RuneKind rune) =>
        rune is >= RuneKind.IceNova and <= RuneKind.BlinkStep ? Table[(int)rune - 1] : Array.Empty<DungeonRuneRequirement>();

    /// <summary>
    /// Number of the rune's requirements that the editor values satisfy, from 0 up to the length of
    /// its row. A rune outside the IceNova..BlinkStep range yields 0 because For returns an empty
    /// list. Example: a row with a creature count of 14 and a modifier, where only the modifier bit
    /// is set and the count is 10, gives 1.
    /// </summary>
    public static int CountMet(RuneKind rune, IReadOnlyList<DungeonEditorValue> values) =>
        For(rune).Count(requirement => requirement.IsMet(values));

    /// <summary>
    /// Creature-count condition that reads the CreatureCount property for one creature kind and
    /// passes at or above minimum, e.g. 14 ranged creatures on stage one.
    /// </summary>
    private static DungeonRuneRequirement Count(DungeonStageSlot stage, DungeonCreatureKind creature, int minimum, string text) =>
        new(text, stage, DungeonEditorProperty.CreatureCount, creature, minimum);

    /// <summary>
    /// Numeric property condition with no creature kind. The table passes 1 for most properties and
    /// 10 for ElitePercent.
    /// </summary>
    private static DungeonRuneRequirement Step(DungeonStageSlot stage, DungeonEditorProperty property, int minimum, string text) =>
        new(text, stage, property, DungeonCreatureKind.None, minimum);

    /// <summary>
    /// Modifier condition on the StageModifiers property. Minimum is fixed at 1, but IsMet ignores
    /// it whenever the modifier is not None and tests the modifier bit instead.
    /// </summary>
    private static DungeonRuneRequirement Mod(DungeonStageSlot stage, DungeonStageModifier modifier, string text) =>
        new(text, stage, DungeonEditorProperty.StageModifiers, DungeonCreatureKind.None, 1, modifier);
}
