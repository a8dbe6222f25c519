/*
 * A reward is any kind from NormalDamage through ComboDamage inclusive, capped at five stacks.
 */
namespace TorlaRia.Shared.Gameplay;

public static class FinalDungeonRewardCatalog
{
    public const byte MaxStacksPerReward = 5;

    public static bool IsReward(FinalRewardKind kind) =>
        kind >= FinalRewardKind.NormalDamage && kind <= FinalRewardKind.ComboDamage;
}
