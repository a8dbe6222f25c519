namespace EvreLor.UI;

/// <summary>Stable symbolic mutation identifiers exposed by the restart/check actions.</summary>
public enum DungeonEditorMutationKind : byte
{
    FastCreature = 0, HeavyCreature = 1, RangedCreature = 2, MageCreature = 3, ShamanCreature = 4,
    Speed = 5, Vitality = 6, Damage = 7, HazardFrequency = 8, HazardDamage = 9,
    AttackFrequency = 10, Haste = 11, Fortify = 12, Frenzy = 13, Aggression = 14,
    Elite = 15, SideSkill = 16, HealDropReduction = 17,
}
