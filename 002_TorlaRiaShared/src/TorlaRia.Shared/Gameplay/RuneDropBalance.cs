/*
 * Constant numbers for rune drop quality and slot odds: a base quality percent, increments for
 * difficulty, elites, bosses and full conditions, caps on counted elites and bonuses, a 98 percent
 * ceiling and weights per met requirement.
 */
namespace TorlaRia.Shared.Gameplay;

public static class RuneDropBalance
{
    public const int ExpandedCapLevel = 5;
    public const int EarlyCap = 3;
    public const int LateCap = 6;
    public const double BaseQualityPercent = 45;
    public const double DifficultyPercentCoefficient = 0.4;
    public const double EliteQualityPercent = 0.25;
    public const int MaximumCountedElites = 40;
    public const double BossQualityPercent = 8;
    public const double FullConditionQualityPercent = 4;
    public const int MaximumFullConditionBonuses = 3;
    public const double MaximumQualityPercent = 98;
    /// <summary>
    /// Multipliers fall from 0.85 to 0.25 across slots two to six; no first-slot multiplier is
    /// declared here.
    /// </summary>
    public const double SecondSlotMultiplier = 0.85;
    public const double ThirdSlotMultiplier = 0.60;
    public const double FourthSlotMultiplier = 0.55;
    public const double FifthSlotMultiplier = 0.40;
    public const double SixthSlotMultiplier = 0.25;
    public const int FullBaseWeight = 100;
    public const int FullWeightPerRequirement = 50;
    public const int PartialWeightPerRequirement = 8;
}
