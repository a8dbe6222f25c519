/*
 * Declares two byte-backed enums nested in the simulation class, one naming the attacks a creature
 * can have pending and one naming the kinds of environmental hazard.
 */
using TorlaRia.Shared.Protocol;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    private enum CreaturePendingAttack : byte { Basic, MageBolt, MageIce, MageNova, BruteConeSlam, HunterLineDash, SpitterGroundBurst, ShamanChannelHeal, SwiftGuard, BruteGrapple,
        BossRingSlam, TargetBossFlameBarrage, TargetBossBurningGround, TargetBossMeteorRain, TargetBossRing, TargetBossPull, TargetBossDash,
        TargetBossRageDash, TargetBossNovaBarrage, TargetBossBlink }
    /// <summary>
    /// A separate type from CreaturePendingAttack, so shared member names such as MageNova and
    /// BossRingSlam do not share values; Explosion is 0 here.
    /// </summary>
    private enum EnvironmentalHazardKind : byte { Explosion, BurningGround, VenomFissure, MageNova, ShamanHeal, ShamanBuff, SpitterAcidPool, BossDeathBlast, BossRingSlam, TargetBossMeteor, HealthOrb }
}
