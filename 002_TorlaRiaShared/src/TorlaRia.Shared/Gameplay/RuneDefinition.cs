/*
 * Holds the fixed catalogue of pure runes and looks entries up by rune kind or by ability. Each
 * entry is built by the Rune helper, which sets the visual id to 200 plus the kind's byte value
 * and packs the single stat bonus passed by name into a MagicDamageStats. A dictionary keyed by
 * kind is built once from the array. Lookups that find nothing return one shared neutral fallback
 * rather than null. The public constants copy ultimate timing and damage values from the ability
 * and rune config classes into one type, and RoleName turns a role into its uppercase label.
 */
namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Catalogue entry for one pure rune: the ability it sockets into, its visual,
/// role, player-facing Turkish texts and the general passive bonus it grants.
/// </summary>
public sealed record RuneDefinition(
    RuneKind Kind,
    ushort AbilityId,
    ushort VisualId,
    RuneRole Role,
    string DisplayName,
    string EffectDescription,
    MagicDamageStats StatBonus)
{
    // Ultimate timings and damage shared by the hybrid ultimate description.
    // Strike intervals are the active window divided by the strike count.
    public const uint UltiActiveTicks = InfernoVolleyAbilityConfig.DurationTicks;
    public const uint UltiStrikeInterval = InfernoVolleyAbilityConfig.ShotIntervalTicks;
    public const uint InfernoDurationTicks = RuneLevelOneConfig.InfernoDurationTicks;
    public const uint InfernoInterval = RuneLevelOneConfig.InfernoShotIntervalTicks;
    public const uint MeteorStrikeInterval = RuneLevelOneConfig.MeteorFallShotIntervalTicks;
    /// <summary>
    /// Integer division: the window in ticks is split by the lance count and any remainder is
    /// dropped, so the last lance can land slightly before the window ends. Because this is a
    /// constant expression, a shot count of zero fails to compile.
    /// </summary>
    public const uint SunLanceInterval = UltiActiveTicks / RuneLevelOneConfig.SunLanceShotCount;
    /// <summary>
    /// The burn length reuses the fire nova's damage-over-time duration rather than a value from
    /// the inferno config.
    /// </summary>
    public const uint InfernoBurnTicks = FireNovaAbilityConfig.DamageOverTimeDurationTicks;
    public const ushort InfernoCenterDamage = RuneLevelOneConfig.InfernoProjectileDamage;
    public const ushort InfernoMinimumTargetDamage = RuneLevelOneConfig.InfernoComboDamage;
    public const ushort InfernoBurnDamage = RuneLevelOneConfig.InfernoDamageOverTime;
    public const ushort MeteorCenterDamage = RuneLevelOneConfig.MeteorFallDamage;
    public const ushort SunLanceCenterDamage = RuneLevelOneConfig.SunLanceDamage;
    public const float MeteorRadius = RuneLevelOneConfig.MeteorFallBlastRadius;
    public const float InfernoImpactRadius = InfernoVolleyAbilityConfig.BlastRadius;

    /// <summary>
    /// Returned in place of a missing entry: Kind None, ability 0, visual 0, the default role and
    /// neutral stats. Both For and TryForAbility hand back this same instance, so a Kind of None is
    /// how a caller tells a miss apart.
    /// </summary>
    private static readonly RuneDefinition Fallback =
        new(RuneKind.None, 0, 0, default, "Taş yok", "Bu yetenekte taş yok.", MagicDamageStats.Neutral);

    // Ordered by RuneKind value, so the first rune of each ability is its base rune.
    private static readonly RuneDefinition[] Catalogue =
    {
        Rune(RuneKind.IceNova, AbilityCatalog.FireNovaId, RuneRole.Control, "Nova Taşı", "Nova buz alanı açar; hasar verir ve düşmanları yavaşlatır.", normal: 5),
        Rune(RuneKind.Aegis, AbilityCatalog.ShieldId, RuneRole.Sustain, "Kalkan Taşı", "Kalkan hasarı %45 azaltır ve düşman mermilerini bir kez sektirir.", temporary: 6),
        Rune(RuneKind.Beam, AbilityCatalog.ArcaneBeamId, RuneRole.Burst, "Lazer Taşı", "İsabet eden lazer nabızları yük biriktirir ve hasarı güçlendirir.", normal: 6),
        Rune(RuneKind.Primary, AbilityCatalog.PrimaryId, RuneRole.Critical, "Temel Atış Taşı", "Temel atış zorunlu kritik vurur ve hedefi iter.", critDamage: 8),
        Rune(RuneKind.Inferno, AbilityCatalog.InfernoVolleyId, RuneRole.Combo, "Ulti Taşı", "Ulti 13 alev göktaşı yağdırır; yanan hedeflere ağır darbe ve yanma bırakır.", dot: 6),
        Rune(RuneKind.Dash, AbilityCatalog.FlameDashId, RuneRole.Sustain, "Atılım Taşı", "Atılım bitince bedelsiz bir Alev Kalkanı verir.", temporary: 4),
        Rune(RuneKind.PiercingSpark, AbilityCatalog.PrimaryId, RuneRole.Burst, "Delici Kıvılcım", "Temel atış 2 ek hedefi deler.", normal: 5),
        Rune(RuneKind.PrismBeam, AbilityCatalog.ArcaneBeamId, RuneRole.Burst, "Prizma Lazeri", "Lazer ilk temasından yakındaki iki hedefe prizma kolu ayırır.", normal: 5),
        Rune(RuneKind.PulseWard, AbilityCatalog.ShieldId, RuneRole.Control, "Koruyucu Nabız", "Kalkan açılırken çevreyi savurur, yavaşlatır ve Savunmasız yapar.", temporary: 4),
        Rune(RuneKind.VolcanicNova, AbilityCatalog.FireNovaId, RuneRole.Burst, "Volkan Novası", "Nova patlar, dışarı savurur ve yanma bırakır.", dot: 6),
        Rune(RuneKind.SunLance, AbilityCatalog.InfernoVolleyId, RuneRole.Burst, "Güneş Mızrağı", "Ulti gökten 7 güneş mızrağı indirir.", normal: 6),
        Rune(RuneKind.EmberTrail, AbilityCatalog.FlameDashId, RuneRole.Burst, "Kor İzi", "Atılım ardında yakıcı bir kor izi bırakır.", dot: 6),
        Rune(RuneKind.Markstone, AbilityCatalog.PrimaryId, RuneRole.Combo, "İşaret Taşı", "Temel atış İşaret bırakır; sonraki farklı yetenek combo hasarı verir.", combo: 6),
        Rune(RuneKind.FocusPrism, AbilityCatalog.ArcaneBeamId, RuneRole.Combo, "Odak Prizması", "Lazer Odak yükü biriktirir; sonraki Nova veya Ulti onu combo hasarına çevirir.", combo: 8),
        Rune(RuneKind.RetaliationCore, AbilityCatalog.ShieldId, RuneRole.Burst, "Misilleme Çekirdeği", "Engellenen isabetler yük verir; kalkan bitince yükler patlar.", temporary: 8),
        Rune(RuneKind.SparkNova, AbilityCatalog.FireNovaId, RuneRole.Critical, "Kıvılcım Novası", "Nova Kıvılcım bırakır; sonraki temel atış veya lazer kritik ihtimali kazanır.", critChance: 6),
        Rune(RuneKind.HunterStar, AbilityCatalog.InfernoVolleyId, RuneRole.Critical, "Avcı Yıldızı", "Ultinin kritik darbeleri sonraki göktaşlarını güçlendirir.", critChance: 5),
        Rune(RuneKind.RiftStone, AbilityCatalog.FlameDashId, RuneRole.Combo, "Yarık Taşı", "Atılımın geçtiği hedefler Savunmasız kalır ve fazla büyü hasarı alır.", combo: 5),
        Rune(RuneKind.FrostBolt, AbilityCatalog.PrimaryId, RuneRole.Control, "Buz Oku", "Temel atış hedefi yavaşlatır.", normal: 4),
        Rune(RuneKind.WardBloom, AbilityCatalog.ShieldId, RuneRole.Sustain, "Koruma Çiçeği", "Kalkan bitince azami canının bir kısmını geri verir.", normal: 4),
        Rune(RuneKind.ChainNova, AbilityCatalog.FireNovaId, RuneRole.Combo, "Zincir Novası", "Nova ilk darbesinde yakındaki 4 hedefe sıçrar.", combo: 6),
        Rune(RuneKind.MeteorFall, AbilityCatalog.InfernoVolleyId, RuneRole.Burst, "Göktaşı", "Ulti 5 ağır göktaşı indirir; her biri patlar ve savurur.", normal: 8),
        Rune(RuneKind.TempestDash, AbilityCatalog.FlameDashId, RuneRole.Control, "Fırtına Atılımı", "Atılım yolu yakınındaki yaratıkları dışarı savurur.", normal: 4),
        Rune(RuneKind.SiphonBeam, AbilityCatalog.ArcaneBeamId, RuneRole.Sustain, "Emici Lazer", "Hedefe değen her 4. lazer nabzı can verir.", normal: 4),
        Rune(RuneKind.SeekerBolt, AbilityCatalog.PrimaryId, RuneRole.Critical, "Güdümlü Atış", "Temel atış en yakın yaratığa doğru kıvrılır.", critChance: 4),
        Rune(RuneKind.ZephyrStep, AbilityCatalog.FlameDashId, RuneRole.Mobility, "Meltem Adımı", "Atılım mana harcamaz ve yavaşlatmaları temizler.", normal: 4),
        Rune(RuneKind.VortexNova, AbilityCatalog.FireNovaId, RuneRole.Control, "Girdap Novası", "Nova yaratıkları merkeze çeker ve yanma bırakır.", dot: 4),
        Rune(RuneKind.Contagion, AbilityCatalog.PrimaryId, RuneRole.Combo, "Salgın", "Temel atış salgın başlatır; etkiler yakındaki hedeflere yayılır.", dot: 6),
        Rune(RuneKind.EmberStorm, AbilityCatalog.InfernoVolleyId, RuneRole.Combo, "Kor Fırtınası", "Her göktaşı yanma ve Savunmasız uygular.", dot: 8),
        Rune(RuneKind.TridentBeam, AbilityCatalog.ArcaneBeamId, RuneRole.Combo, "Üç Uçlu Lazer", "Lazer üç kola ayrılır; her kol diğer lazer taşlarını tetikler.", combo: 4),
        Rune(RuneKind.Bulwark, AbilityCatalog.ShieldId, RuneRole.Control, "Siper", "Kalkan hasarı %65 azaltır; bitişte hedefleri iten bir halka yayar.", temporary: 6),
        Rune(RuneKind.BlinkStep, AbilityCatalog.FlameDashId, RuneRole.Mobility, "Uzun Atılım", "Atılım iki kat mesafeyi hızlıca geçer.", normal: 4),
    };

    /// <summary>
    /// Built once at type initialization. ToDictionary throws on a repeated Kind, so adding a
    /// second entry for an existing kind makes this type unusable.
    /// </summary>
    private static readonly Dictionary<RuneKind, RuneDefinition> ByKind = Catalogue.ToDictionary(rune => rune.Kind);

    /// <summary>Definition of <paramref name="kind"/>; unknown kinds (and <see cref="RuneKind.None"/>) get a neutral fallback whose Kind is None.</summary>
    public static RuneDefinition For(RuneKind kind) =>
        ByKind.TryGetValue(kind, out RuneDefinition? definition) ? definition : Fallback;

    /// <summary>Base (pure) rune of an ability slot; the neutral fallback when the ability has none.</summary>
    public static bool TryForAbility(ushort abilityId, out RuneDefinition definition)
    {
        // Scans in array order and stops at the first entry for the ability. For example,
        // PrimaryId resolves to the Primary entry, the first of the six primary-attack runes, not
        // to PiercingSpark or the later ones.
        foreach (RuneDefinition rune in Catalogue)
        {
            if (rune.AbilityId == abilityId)
            {
                definition = rune;
                return true;
            }
        }

        // No entry uses this ability id. The out value is still set, to the neutral fallback, so
        // callers can read it without checking the result.
        definition = Fallback;
        return false;
    }

    /// <summary>
    /// Any value outside the six listed roles, including an undefined enum value, falls back to the
    /// general label.
    /// </summary>
    public static string RoleName(RuneRole role) => role switch
    {
        RuneRole.Control => "KONTROL",
        RuneRole.Sustain => "DAYANIKLILIK",
        RuneRole.Burst => "PATLAMA",
        RuneRole.Combo => "COMBO",
        RuneRole.Critical => "KRİTİK",
        RuneRole.Mobility => "HAREKET",
        _ => "GENEL",
    };

    // Rune visuals are 200 + kind (VisualCatalog 201-232).
    private static RuneDefinition Rune(
        RuneKind kind, ushort abilityId, RuneRole role, string name, string effect,
        int normal = 0, int dot = 0, int critDamage = 0, int critChance = 0, int temporary = 0, int combo = 0) =>
        new(kind, abilityId, (ushort)(200 + (byte)kind), role, name, effect,
            new MagicDamageStats(normal, dot, critDamage, critChance, temporary, combo));
}
