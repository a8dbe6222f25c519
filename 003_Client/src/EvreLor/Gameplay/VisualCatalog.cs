/*
 * Maps numeric visual ids to client-side render data: creature appearance definitions, ability
 * effect definitions, expected attack wind-up durations, and the textures behind them. Each
 * definition lookup is a switch over constant ids with a catch-all arm, so an unknown id yields a
 * generic definition instead of throwing; the texture lookups return null instead. Combat-event
 * ability ids are first turned into visual ids by CombatEventAbility, either through its own table
 * or through the shared AbilityCatalog. All texture loading funnels through TryLoadPath, which
 * fills one static cache keyed by resource path, so PreloadVisual can warm that cache before play
 * and later lookups reuse the same Texture2D objects.
 */
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Gameplay;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>
/// Holds no instance state; the only mutable state is the private texture cache at the bottom of
/// the class. The static fields are initialized before any member is first used, so the cache
/// declared after the methods is ready when TryLoadPath first runs.
/// </summary>
public static class VisualCatalog
{
    /// <summary>
    /// Ability visual ids exposed through GameplayPreloadVisualIds for warming the texture cache
    /// via PreloadVisual. Not every id here has texture paths in Ability: 201, for instance, has
    /// three empty paths, so preloading it loads nothing, while 1004 has one non-empty path and
    /// caches exactly one texture. Adding an id whose Ability arm is the fallback also loads
    /// nothing, because the fallback's paths are all empty.
    /// </summary>
    private static readonly ushort[] PreloadVisualIds =
    {
        100, 101, 110, 111, 112, 113, 114,
        201, 204, 205, 206,
        1004, 1005, 1006, 1008, 1012, 1016, 1017, 1021, 1022,
        1100, 1101, 1102, 1103, 1104, 1105, 1106, 1107, 1108, 1109
    };

    /// <summary>
    /// Returns a new definition on every call; nothing is cached. The Eclipse Temple arms use
    /// constants from the shared EclipseTempleContentCatalog, so they must be compile-time
    /// constants and may not repeat any other arm's value, including 1 to 6. The fallback arm keeps
    /// the caller's id but takes the Hunter shape and a neutral palette. Any id without an arm,
    /// such as 0 or 7, still gets a usable definition, so callers never need a null check.
    /// </summary>
    public static CreatureVisualDefinition Creature(ushort visualId) =>
        visualId switch
        {
            1 => new CreatureVisualDefinition(1, CreatureBodyShape.Hunter, new Color("#d85a63"), new Color("#ffd3a0"), new Color("#542b3d"), 18f, 22f, "creature_swift_hunter_round_v1", 24f),
            2 => new CreatureVisualDefinition(2, CreatureBodyShape.Brute, new Color("#9b7255"), new Color("#e0b38a"), new Color("#49362f"), 30f, 24f, "creature_heavy_brute_round_v1", 32f),
            3 => new CreatureVisualDefinition(3, CreatureBodyShape.Spitter, new Color("#5f9b82"), new Color("#d3f0a4"), new Color("#294e49"), 22f, 25f, "creature_ranged_spitter_round_v1", 27f),
            4 => new CreatureVisualDefinition(4, CreatureBodyShape.Mage, new Color("#343184"), new Color("#77e8ff"), new Color("#151638"), 25f, 28f, "creature_arcane_mage_v1", 25f),
            5 => new CreatureVisualDefinition(5, CreatureBodyShape.Shaman, new Color("#426f59"), new Color("#e3b44d"), new Color("#19362f"), 26f, 29f, "creature_support_shaman_v1", 26f),
            6 => new CreatureVisualDefinition(6, CreatureBodyShape.Boss, new Color("#87483d"), new Color("#e6ac60"), new Color("#231824"), 33f, 33f, "ember_sovereign_v2", 36f),
            EclipseTempleContentCatalog.CrescentHunterVisualId => new CreatureVisualDefinition(EclipseTempleContentCatalog.CrescentHunterVisualId, CreatureBodyShape.Hunter, new Color("#17295f"), new Color("#61edff"), new Color("#0b1029"), 21f, 25f, "creature_hilal_avcisi_v1", 24f),
            EclipseTempleContentCatalog.NightBulwarkVisualId => new CreatureVisualDefinition(EclipseTempleContentCatalog.NightBulwarkVisualId, CreatureBodyShape.Brute, new Color("#202943"), new Color("#63efff"), new Color("#0a1022"), 34f, 30f, "creature_gece_siperi_v1", 32f),
            EclipseTempleContentCatalog.VeilSpitterVisualId => new CreatureVisualDefinition(EclipseTempleContentCatalog.VeilSpitterVisualId, CreatureBodyShape.Spitter, new Color("#24465b"), new Color("#7ceeff"), new Color("#0c1a2d"), 25f, 29f, "creature_perde_tukurucusu_v1", 27f),
            EclipseTempleContentCatalog.EclipseWeaverVisualId => new CreatureVisualDefinition(EclipseTempleContentCatalog.EclipseWeaverVisualId, CreatureBodyShape.Mage, new Color("#182b73"), new Color("#73efff"), new Color("#090f32"), 29f, 31f, "creature_tutulma_dokuyucusu_v1", 25f),
            EclipseTempleContentCatalog.TwilightCantorVisualId => new CreatureVisualDefinition(EclipseTempleContentCatalog.TwilightCantorVisualId, CreatureBodyShape.Shaman, new Color("#1d4650"), new Color("#b6a0ff"), new Color("#091d2a"), 30f, 32f, "creature_alacakaranlik_ilahicisi_v1", 26f),
            EclipseTempleContentCatalog.ThresholdWardenVisualId => new CreatureVisualDefinition(EclipseTempleContentCatalog.ThresholdWardenVisualId, CreatureBodyShape.Brute, new Color("#17255f"), new Color("#ddbc68"), new Color("#090d27"), 30f, 32f, "creature_esik_muhafizi_v2", 29f),
            EclipseTempleContentCatalog.HollowSunSovereignVisualId => new CreatureVisualDefinition(EclipseTempleContentCatalog.HollowSunSovereignVisualId, CreatureBodyShape.Boss, new Color("#0d1538"), new Color("#d4b977"), new Color("#050718"), 33f, 33f, "hollow_sun_sovereign_v2", 36f),
            _ => new CreatureVisualDefinition(visualId, CreatureBodyShape.Hunter, new Color("#8d718d"), new Color("#dfcae4"), new Color("#412d46"), 26f, 28f, "creature_fallback_v2", 26f)
        };
    /// <summary>
    /// Returns the wind-up length in seconds that the client expects before an attack lands. Each
    /// rule converts a count at 60 per second into seconds. The checks run top to bottom and the
    /// first match returns, so an earlier rule overrides the per-id tables further down. Example: a
    /// creature with visual id 2 doing a Basic wind-up skips the first four checks and reaches the
    /// last table, which gives 22/60 ≈ 0.367 s.
    /// </summary>
    public static float ExpectedWindupSeconds(ushort visualId, CreatureWindupKind kind)
    {
        // The Threshold Warden is settled here for every kind, before the generic Grapple and
        // Special rules. Basic gives 24/60 = 0.4 s, Special gives 36/60 = 0.6 s, and every other
        // kind, Grapple included, gives 30/60 = 0.5 s. The inner switch yields an int, and
        // dividing by 60f makes the result a float.
        if (visualId == EclipseTempleContentCatalog.ThresholdWardenVisualId)
            return (kind switch { CreatureWindupKind.Basic => 24, CreatureWindupKind.Special => 36, _ => 30 }) / 60f;
        // Both boss visuals take their timing from the shared EclipseTempleBossConfig tick counts
        // rather than a local table. The enum kind whose underlying value is 0 uses
        // MeleeWindupTicks, and every other kind uses MinimumTelegraphTicks; either count is
        // divided by 60 to give seconds.
        if (visualId == 6 || visualId == EclipseTempleContentCatalog.HollowSunSovereignVisualId)
            return (kind == 0 ? EclipseTempleBossConfig.MeleeWindupTicks : EclipseTempleBossConfig.MinimumTelegraphTicks) / 60f;
        // Any remaining creature doing a Grapple wind-up waits the same 40/60 ≈ 0.667 s, whatever
        // its visual id.
        if (kind == CreatureWindupKind.Grapple) return 40f / 60f;
        // Special wind-ups are listed per id in seconds. Ids without an entry, such as 3 or the
        // fallback creature, use 20/60 ≈ 0.333 s.
        if (kind == CreatureWindupKind.Special)
            return visualId switch
            {
                1 => 0.50f,
                2 => 0.60f,
                5 => 0.80f,
                6 => 0.70f,
                EclipseTempleContentCatalog.CrescentHunterVisualId => 0.50f,
                EclipseTempleContentCatalog.NightBulwarkVisualId => 0.60f,
                EclipseTempleContentCatalog.TwilightCantorVisualId => 0.80f,
                EclipseTempleContentCatalog.ThresholdWardenVisualId => 0.90f,
                EclipseTempleContentCatalog.HollowSunSovereignVisualId => 0.70f,
                _ => 20f / 60f
            };
        // Every kind not handled above uses this per-id table. Ids 1, 3 and 4 give 14/60 ≈ 0.233
        // s, and any id without an entry gives 16/60 ≈ 0.267 s.
        return visualId switch
        {
            1 => 14f / 60f,
            2 => 22f / 60f,
            3 => 14f / 60f,
            4 => 14f / 60f,
            5 => 16f / 60f,
            6 => 26f / 60f,
            EclipseTempleContentCatalog.CrescentHunterVisualId => 14f / 60f,
            EclipseTempleContentCatalog.NightBulwarkVisualId => 22f / 60f,
            EclipseTempleContentCatalog.VeilSpitterVisualId => 14f / 60f,
            EclipseTempleContentCatalog.EclipseWeaverVisualId => 14f / 60f,
            EclipseTempleContentCatalog.TwilightCantorVisualId => 16f / 60f,
            EclipseTempleContentCatalog.ThresholdWardenVisualId => 24f / 60f,
            EclipseTempleContentCatalog.HollowSunSovereignVisualId => 22f / 60f,
            _ => 16f / 60f
        };
    }
    /// <summary>
    /// Builds a fresh ability definition for a visual id, with no caching. The last three string
    /// arguments are texture paths; an empty string there means no texture, because TryLoadPath
    /// returns null for blank paths without touching the cache. The second argument is a small
    /// number 0 to 6 for player-side ids and repeats the visual id for most dungeon and Eclipse
    /// Temple ids. The arms are all distinct constants, so their order does not affect which one
    /// matches. The last arm catches every other id, including 0, which CombatEventAbility uses as
    /// its not-found value.
    /// </summary>
    public static AbilityVisualDefinition Ability(ushort visualId) =>
        visualId switch
        {
            100 => new AbilityVisualDefinition(100, 1, "procedural_player_bolt", "procedural_cyan_trail", "bolt_flight_v2", new Color("#62e8ff"), new Color("#d9fbff")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_primary_lmb.png"
                , "res://Assets/Abilities/DallevexAbilityV1/icon_primary_lmb.png"
                , ""),
            101 => new AbilityVisualDefinition(101, 0, "enemy_spore_orb", "procedural_green_trail", "enemy_spore_flight_v1", new Color("#83d85a"), new Color("#d5ff9d")
                , "res://Assets/Abilities/EnemyAbilityV1/enemy_spore_orb_v1.png"
                , "res://Assets/Abilities/EnemyAbilityV1/enemy_spore_orb_v1.png"
                , ""),
            1002 => new AbilityVisualDefinition(1002, 0, "procedural_brute_shockwave", "procedural_wave", "brute_shockwave_v1", new Color("#f2b36b"), new Color("#fff0bd"), "", "", ""),
            1003 => new AbilityVisualDefinition(1003, 0, "enemy_slow_spore", "procedural_teal_trail", "slow_spore_flight_v1", new Color("#75e8b1"), new Color("#dcffca")
                , "res://Assets/Abilities/EnemyAbilityV1/enemy_spore_orb_v1.png"
                , "res://Assets/Abilities/EnemyAbilityV1/enemy_spore_orb_v1.png"
                , ""),
            1004 => new AbilityVisualDefinition(1004, 1004, "dungeon_warning_burst", "procedural_ember_ring", "dungeon_burst_v2", new Color("#ef7a3c"), new Color("#ffd27a"), "", "res://Assets/Abilities/DungeonHazardsV1/hazard_eruption_v1.png", ""),
            1005 => new AbilityVisualDefinition(1005, 1005, "dungeon_burning_ground", "procedural_low_flame", "dungeon_burning_ground_v2", new Color("#d95335"), new Color("#ffb44f"), "", "res://Assets/Abilities/DungeonHazardsV1/hazard_burning_ground_v1.png", ""),
            1006 => new AbilityVisualDefinition(1006, 1006, "dungeon_venom_fissure", "procedural_venom_cracks", "dungeon_venom_fissure_v2", new Color("#72b84c"), new Color("#c7ef72"), "", "res://Assets/Abilities/DungeonHazardsV1/hazard_venom_fissure_v1.png", ""),
            1007 => new AbilityVisualDefinition(1007, 1007, "dungeon_poison_orb", "procedural_poison_trail", "dungeon_poison_orb_v1", new Color("#76c84d"), new Color("#dcff8a"), "", "", ""),
            1008 => new AbilityVisualDefinition(1008, 1008, "dungeon_pursuit_burst", "procedural_lockon_ring", "dungeon_pursuit_burst_v1", new Color("#ff5b4b"), new Color("#ffe19a"), "", "res://Assets/Abilities/DungeonHazardsV1/hazard_eruption_v1.png", ""),
            1010 => new AbilityVisualDefinition(1010, 1010, "mage_arcane_bolt", "procedural_indigo_trail", "mage_bolt_v1", new Color("#8070ff"), new Color("#c8f4ff"), "", "", ""),
            1011 => new AbilityVisualDefinition(1011, 1011, "mage_ice_shard", "procedural_frost_trail", "mage_ice_shard_v1", new Color("#58cfff"), new Color("#e5fbff"), "", "", ""),
            1012 => new AbilityVisualDefinition(1012, 1012, "mage_ice_nova", "procedural_frost_ring", "mage_nova_v1", new Color("#586bdb"), new Color("#a8f1ff"), "", "res://Assets/Creatures/ArcaneSupportV1/mage_nova_v1.png", ""),
            1013 => new AbilityVisualDefinition(1013, 1013, "dungeon_spitter_acid", "procedural_acid_ring", "spitter_acid_v1", new Color("#72b84c"), new Color("#d3f0a4"), "", "", ""),
            1014 => new AbilityVisualDefinition(1014, 1014, "dungeon_boss_deathblast", "procedural_deathblast_ring", "boss_deathblast_v1", new Color("#8a4bb8"), new Color("#ffbf43"), "", "", ""),
            1015 => new AbilityVisualDefinition(1015, 1015, "dungeon_boss_ringslam", "procedural_ringslam_wave", "boss_ringslam_v1", new Color("#b3702f"), new Color("#ffd98a"), "", "", ""),
            1016 => new AbilityVisualDefinition(1016, 1016, "dungeon_boss_meteor", "procedural_meteor_fall", "boss_meteor_v1", new Color("#d95335"), new Color("#ffda70"), "", "res://Assets/Abilities/DungeonHazardsV1/hazard_eruption_v1.png", ""),
            1017 => new AbilityVisualDefinition(1017, 1017, "boss_infernal_dash", "procedural_infernal_dash_trail", "boss_dash_v1", new Color("#ff5b36"), new Color("#ffd66d"), "", "", ""),
            219 => new AbilityVisualDefinition(219, 1, "procedural_frost_bolt", "procedural_frost_trail", "frost_bolt_v1", new Color("#5fc9ff"), new Color("#dff4ff")
                , "res://Assets/Items/DallevexRuneV4/frost-bolt-v1.png"
                , "", ""),
            220 => new AbilityVisualDefinition(220, 2, "procedural_ward_bloom", "procedural_bloom_ring", "ward_bloom_v1", new Color("#7ee0a8"), new Color("#e6ffd9"), "res://Assets/Items/DallevexRuneV4/ward-bloom-v1.png", "", ""),
            221 => new AbilityVisualDefinition(221, 3, "procedural_chain_nova", "procedural_arc_link", "chain_nova_v1", new Color("#ffb347"), new Color("#fff0c2"), "res://Assets/Items/DallevexRuneV4/chain-nova-v1.png", "", ""),
            222 => new AbilityVisualDefinition(222, 4, "procedural_meteor_fall", "procedural_meteor_trail", "meteor_fall_v1", new Color("#d1552f"), new Color("#ffd08a"), "res://Assets/Items/DallevexRuneV4/meteor-fall-v1.png", "", ""),
            223 => new AbilityVisualDefinition(223, 5, "procedural_tempest_dash", "procedural_gust_smear", "tempest_dash_v1", new Color("#8fd7ff"), new Color("#f0fbff"), "res://Assets/Items/DallevexRuneV4/tempest-dash-v1.png", "", ""),
            224 => new AbilityVisualDefinition(224, 6, "procedural_siphon_beam", "procedural_siphon_trail", "siphon_beam_v1", new Color("#b972ff"), new Color("#e2ffd8"), "res://Assets/Items/DallevexRuneV4/siphon-beam-v1.png", "", ""),
            225 => new AbilityVisualDefinition(225, 1, "procedural_seeker_bolt", "procedural_seeker_trail", "seeker_bolt_v1", new Color("#ffd166"), new Color("#fff3cf"), "res://Assets/Items/DallevexRuneV4/seeker-bolt-v1.png", "", ""),
            226 => new AbilityVisualDefinition(226, 5, "procedural_zephyr_step", "procedural_zephyr_gust", "zephyr_step_v1", new Color("#9be8d8"), new Color("#f0fffb"), "res://Assets/Items/DallevexRuneV4/zephyr-step-v1.png", "", ""),
            227 => new AbilityVisualDefinition(227, 3, "procedural_vortex_nova", "procedural_vortex_funnel", "vortex_nova_v1", new Color("#7a5cff"), new Color("#cbb8ff"), "res://Assets/Items/DallevexRuneV4/vortex-nova-v1.png", "", ""),
            228 => new AbilityVisualDefinition(228, 1, "procedural_contagion", "procedural_spore_leap", "contagion_v1", new Color("#8fdf6a"), new Color("#e6ffcf"), "res://Assets/Items/DallevexRuneV4/contagion-v1.png", "", ""),
            229 => new AbilityVisualDefinition(229, 4, "procedural_ember_storm", "procedural_cinder_trail", "ember_storm_v1", new Color("#ff9d3b"), new Color("#fff0d0"), "res://Assets/Items/DallevexRuneV4/ember-storm-v1.png", "", ""),
            230 => new AbilityVisualDefinition(230, 6, "procedural_trident_beam", "procedural_trident_fork", "trident_beam_v1", new Color("#b96bff"), new Color("#efe0ff"), "res://Assets/Items/DallevexRuneV4/trident-beam-v1.png", "", ""),
            231 => new AbilityVisualDefinition(231, 2, "procedural_bulwark", "procedural_bulwark_facets", "bulwark_v1", new Color("#f5cf6e"), new Color("#fff2c9"), "res://Assets/Items/DallevexRuneV4/bulwark-v1.png", "", ""),
            232 => new AbilityVisualDefinition(232, 5, "procedural_blink_step", "procedural_blink_smear", "blink_step_v1", new Color("#7ec6ff"), new Color("#eaf6ff"), "res://Assets/Items/DallevexRuneV4/blink-step-v1.png", "", ""),
            1040 => new AbilityVisualDefinition(1040, 1040, "dungeon_health_orb", "procedural_vital_ring", "health_orb_v1", new Color("#5ce08a"), new Color("#d9ffe8"), "", "", ""),
            1032 => new AbilityVisualDefinition(1032, 1032, "brute_grapple_hook", "procedural_chain_trail", "brute_grapple_v1", new Color("#c8a06a"), new Color("#ffe3b4"), "", "", ""),
            1030 => new AbilityVisualDefinition(1030, 1030, "procedural_hunter_lunge", "procedural_ruby_trail", "hunter_lunge_v1", new Color("#d85a63"), new Color("#ffd3a0"), "", "", ""),
            1031 => new AbilityVisualDefinition(1031, 1031, "procedural_brute_cone", "procedural_wave", "brute_cone_v1", new Color("#f2b36b"), new Color("#fff0bd"), "", "", ""),
            1020 => new AbilityVisualDefinition(1020, 1020, "shaman_spirit_bolt", "procedural_teal_trail", "shaman_bolt_v1", new Color("#58ba8c"), new Color("#f0d782"), "", "", ""),
            1021 => new AbilityVisualDefinition(1021, 1021, "shaman_heal_pulse", "procedural_heal_ring", "shaman_heal_v1", new Color("#58d39b"), new Color("#d9ffb8"), "", "res://Assets/Creatures/ArcaneSupportV1/shaman_pulse_v1.png", ""),
            1022 => new AbilityVisualDefinition(1022, 1022, "shaman_empower_pulse", "procedural_empower_ring", "shaman_buff_v1", new Color("#42bda7"), new Color("#ffd36b"), "", "res://Assets/Creatures/ArcaneSupportV1/shaman_pulse_v1.png", ""),
            EclipseTempleContentCatalog.CrescentTrailVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.CrescentTrailVisualId, EclipseTempleContentCatalog.CrescentTrailVisualId, "eclipse_crescent_trail", "eclipse_crescent", "eclipse_crescent_v1", new Color("#64eaff"), new Color("#d8b96a"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_hilal_izi_v1.png", "res://Assets/Abilities/EclipseTempleV1/vfx_hilal_izi_v1.png"),
            EclipseTempleContentCatalog.ConeShockVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.ConeShockVisualId, EclipseTempleContentCatalog.ConeShockVisualId, "eclipse_cone_shock", "eclipse_wave", "eclipse_cone_v1", new Color("#66e8ff"), new Color("#c6a2ff"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_konik_sok_v1.png", "res://Assets/Abilities/EclipseTempleV1/vfx_konik_sok_v1.png"),
            EclipseTempleContentCatalog.VeilOrbVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.VeilOrbVisualId, EclipseTempleContentCatalog.VeilOrbVisualId, "eclipse_veil_orb", "eclipse_veil_trail", "eclipse_orb_v1", new Color("#9c83f2"), new Color("#78efff"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_perde_kuresi_v1.png", "res://Assets/Abilities/EclipseTempleV1/vfx_perde_kuresi_v1.png"),
            EclipseTempleContentCatalog.ShadowPoolVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.ShadowPoolVisualId, EclipseTempleContentCatalog.ShadowPoolVisualId, "eclipse_shadow_pool", "eclipse_low_mist", "eclipse_pool_v1", new Color("#292653"), new Color("#70e7ff"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_golge_havuzu_v1.png", ""),
            EclipseTempleContentCatalog.DoubleRingVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.DoubleRingVisualId, EclipseTempleContentCatalog.DoubleRingVisualId, "eclipse_double_ring", "eclipse_ring", "eclipse_rings_v1", new Color("#796bd7"), new Color("#73eaff"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_cift_halka_v1.png", ""),
            EclipseTempleContentCatalog.HealingSealVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.HealingSealVisualId, EclipseTempleContentCatalog.HealingSealVisualId, "eclipse_heal_seal", "eclipse_heal", "eclipse_heal_v1", new Color("#72e5e1"), new Color("#c3a1ff"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_iyilestirme_muhru_v1.png", ""),
            EclipseTempleContentCatalog.EmpowerVeilVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.EmpowerVeilVisualId, EclipseTempleContentCatalog.EmpowerVeilVisualId, "eclipse_empower_veil", "eclipse_curtain", "eclipse_buff_v1", new Color("#6ee8ff"), new Color("#d1b26b"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_guclendirme_perdesi_v1.png", ""),
            EclipseTempleContentCatalog.PullLaneVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.PullLaneVisualId, EclipseTempleContentCatalog.PullLaneVisualId, "eclipse_pull_lane", "eclipse_chain", "eclipse_pull_v1", new Color("#76eaff"), new Color("#d3b46b"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_cekis_seridi_v1.png", "res://Assets/Abilities/EclipseTempleV1/vfx_cekis_seridi_v1.png"),
            EclipseTempleContentCatalog.MeteorCoreVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.MeteorCoreVisualId, EclipseTempleContentCatalog.MeteorCoreVisualId, "eclipse_meteor_core", "eclipse_meteor", "eclipse_meteor_v1", new Color("#9a77ed"), new Color("#79edff"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_meteor_cekirdegi_v1.png", "res://Assets/Abilities/EclipseTempleV1/vfx_meteor_cekirdegi_v1.png"),
            EclipseTempleContentCatalog.RageDashWarningVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.RageDashWarningVisualId, EclipseTempleContentCatalog.RageDashWarningVisualId, "rage_fracture_warning", "none", "rage_lane", new Color("#ed5034"), new Color("#ffe1a0"), "", "", ""),
            EclipseTempleContentCatalog.RageFlameTrailVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.RageFlameTrailVisualId, EclipseTempleContentCatalog.RageFlameTrailVisualId, "rage_flame_fracture", "embers", "rage_fire", new Color("#b45b35"), new Color("#ffc078"), "", "res://Assets/Abilities/DungeonHazardsV1/hazard_burning_ground_v1.png", ""),
            EclipseTempleContentCatalog.RageVenomTrailVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.RageVenomTrailVisualId, EclipseTempleContentCatalog.RageVenomTrailVisualId, "rage_venom_fracture", "vapour", "rage_venom", new Color("#577742"), new Color("#afc77a"), "", "res://Assets/Abilities/DungeonHazardsV1/hazard_venom_fissure_v1.png", ""),
            EclipseTempleContentCatalog.DashWarningVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.DashWarningVisualId, EclipseTempleContentCatalog.DashWarningVisualId, "boss_dash_warning", "none", "dash_lane", new Color("#4f96bf"), new Color("#a9edff"), "", "", ""),
            EclipseTempleContentCatalog.BossNovaVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.BossNovaVisualId, EclipseTempleContentCatalog.BossNovaVisualId, "boss_nova_barrage", "arcane_ring", "nova_burst", new Color("#9c58db"), new Color("#e7c8ff"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_cift_halka_v1.png", ""),
            EclipseTempleContentCatalog.PressureVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.PressureVisualId, EclipseTempleContentCatalog.PressureVisualId, "overcrowding_tracking_blast", "eclipse_eruption", "pressure_blast", new Color("#9a65c7"), new Color("#efd0ff"), "", "res://Assets/Abilities/DungeonHazardsV1/hazard_eruption_v1.png", ""),
            EclipseTempleContentCatalog.BlinkVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.BlinkVisualId, EclipseTempleContentCatalog.BlinkVisualId, "boss_blink", "eclipse_fold", "blink", new Color("#7666c0"), new Color("#93dce8"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_cift_halka_v1.png", ""),
            EclipseTempleContentCatalog.BossCollapseVisualId => new AbilityVisualDefinition(EclipseTempleContentCatalog.BossCollapseVisualId, EclipseTempleContentCatalog.BossCollapseVisualId, "eclipse_boss_collapse", "eclipse_implosion", "eclipse_collapse_v1", new Color("#33265e"), new Color("#b99aff"), "", "res://Assets/Abilities/EclipseTempleV1/vfx_boss_cokusu_v1.png", "res://Assets/Abilities/EclipseTempleV1/vfx_boss_cokusu_v1.png")
            ,
            110 => new AbilityVisualDefinition(110, 2, "procedural_shield_ring", "procedural_shield_shimmer", "shield_loop_v1", new Color("#80dcff"), new Color("#e0f8ff")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_shield_q.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_shield_ring.png"
                , ""),
            111 => new AbilityVisualDefinition(111, 3, "procedural_fire_nova", "procedural_ember_trail", "fire_nova_v1", new Color("#ff8a35"), new Color("#ffd66d")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_fire_nova_e.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_nova_telegraph.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_nova_explosion.png"),
            112 => new AbilityVisualDefinition(112, 4, "procedural_inferno_fireball", "procedural_fire_trail", "inferno_fireball_v1", new Color("#ff4935"), new Color("#ffd052")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_inferno_volley_r.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_inferno_fireball.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_fire_impact.png"),
            113 => new AbilityVisualDefinition(113, 5, "procedural_flame_dash", "procedural_dash_smear", "flame_dash_v1", new Color("#ffbd4a"), new Color("#fff0a0")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_flame_dash_space.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_flame_dash_streak.png"
                , ""),
            114 => new AbilityVisualDefinition(114, 6, "procedural_arcane_beam", "procedural_beam_noise", "arcane_beam_v1", new Color("#b976ff"), new Color("#f0d8ff")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_arcane_beam_rmb.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_arcane_beam.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_arcane_contact.png"),
            201 => new AbilityVisualDefinition(201, 3, "procedural_ice_nova", "procedural_frost_ring", "ice_nova_v1", new Color("#63ddff"), new Color("#dffaff"), "", "", ""),
            202 => new AbilityVisualDefinition(202, 2, "procedural_aegis_shield", "procedural_aegis_shimmer", "aegis_shield_v1", new Color("#7ebcff"), new Color("#e8f6ff"), "", "", ""),
            203 => new AbilityVisualDefinition(203, 6, "procedural_rune_beam", "procedural_indigo_noise", "rune_beam_v1", new Color("#7655e9"), new Color("#e5d9ff"), "", "", ""),
            204 => new AbilityVisualDefinition(204, 1, "procedural_critical_bolt", "procedural_teal_trail", "critical_bolt_v1", new Color("#55f0df"), new Color("#effffb")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_primary_lmb.png"
                , "res://Assets/Abilities/DallevexAbilityV1/icon_primary_lmb.png"
                , ""),
            205 => new AbilityVisualDefinition(205, 4, "procedural_rune_inferno", "procedural_rune_fire_trail", "rune_inferno_v1", new Color("#ff6b39"), new Color("#fff0a1")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_inferno_volley_r.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_inferno_fireball.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_fire_impact.png"),
            206 => new AbilityVisualDefinition(206, 5, "procedural_rune_dash", "procedural_gold_dash_smear", "rune_dash_v1", new Color("#ffe071"), new Color("#fff8cd")
                , "res://Assets/Abilities/DallevexAbilityV1/icon_flame_dash_space.png"
                , "res://Assets/Abilities/DallevexAbilityV1/vfx_flame_dash_streak.png"
                , ""),
            207 => new AbilityVisualDefinition(207, 1, "procedural_piercing_spark", "procedural_cyan_trail", "piercing_spark_v1", new Color("#78ecff"), new Color("#f0ffff"), "", "", ""),
            208 => new AbilityVisualDefinition(208, 6, "procedural_prism_beam", "procedural_prism_noise", "prism_beam_v1", new Color("#d37eff"), new Color("#fff0ff"), "", "", ""),
            209 => new AbilityVisualDefinition(209, 2, "procedural_pulse_ward", "procedural_teal_shimmer", "pulse_ward_v1", new Color("#65e8ca"), new Color("#d5fff6"), "", "", ""),
            210 => new AbilityVisualDefinition(210, 3, "procedural_volcanic_nova", "procedural_molten_trail", "volcanic_nova_v1", new Color("#ff6d42"), new Color("#ffe079"), "", "", ""),
            211 => new AbilityVisualDefinition(211, 4, "procedural_sun_lance", "procedural_solar_trail", "sun_lance_v1", new Color("#ffd46a"), new Color("#fff8d0"), "", "", ""),
            212 => new AbilityVisualDefinition(212, 5, "procedural_ember_trail", "procedural_ember_smear", "ember_trail_v1", new Color("#ff984a"), new Color("#fff0a0"), "", "", ""),
            213 => new AbilityVisualDefinition(213, 1, "procedural_mark_bolt", "procedural_amber_trail", "mark_bolt_v1", new Color("#ffad50"), new Color("#ffd8a0")
                , "res://Assets/Items/DallevexRuneV3/markstone-v1.png"
                , "", ""),
            214 => new AbilityVisualDefinition(214, 6, "procedural_focus_beam", "procedural_indigo_noise", "focus_beam_v1", new Color("#546cff"), new Color("#a4edff")
                , "res://Assets/Items/DallevexRuneV3/focus-prism-v1.png"
                , "", ""),
            215 => new AbilityVisualDefinition(215, 2, "procedural_retaliation_shield", "procedural_teal_shimmer", "retaliation_shield_v1", new Color("#54d1b4"), new Color("#e4b56a")
                , "res://Assets/Items/DallevexRuneV3/retaliation-core-v1.png"
                , "", ""),
            216 => new AbilityVisualDefinition(216, 3, "procedural_spark_nova", "procedural_electric_trail", "spark_nova_v1", new Color("#8972ff"), new Color("#d9f4ff")
                , "res://Assets/Items/DallevexRuneV3/spark-nova-v1.png"
                , "", ""),
            217 => new AbilityVisualDefinition(217, 4, "procedural_hunter_star", "procedural_ruby_trail", "hunter_star_v1", new Color("#e75863"), new Color("#ffde8a")
                , "res://Assets/Items/DallevexRuneV3/hunter-star-v1.png"
                , "", ""),
            218 => new AbilityVisualDefinition(218, 5, "procedural_rift_dash", "procedural_lime_smear", "rift_dash_v1", new Color("#83c765"), new Color("#d2ff8e")
                , "res://Assets/Items/DallevexRuneV3/rift-stone-v1.png"
                , "", ""),
            115 => new AbilityVisualDefinition(115, 2, "procedural_reflected_shot", "procedural_aegis_trail", "aegis_reflect_v1", new Color("#93c9ff"), new Color("#f4fbff"), "", "", ""),
            _ => new AbilityVisualDefinition(visualId, 0, "procedural_unknown", "none", "fallback_v1", new Color("#dce8ff"), Colors.White, "", "", "")
        };
    /// <summary>
    /// Turns an ability id from a combat event into its visual definition. Ids listed in the switch
    /// map straight to a visual id and never consult AbilityCatalog. Every other id is looked up in
    /// the shared AbilityCatalog, and its VisualId is used. If the id is unknown there too, the
    /// result is the Ability fallback for id 0.
    /// </summary>
    public static AbilityVisualDefinition CombatEventAbility(ushort abilityId)
    {
        // Each case returns at once, so the default block runs only for ids not listed here.
        switch (abilityId)
        {
            // This is the one listed case where the event id and the visual id differ: event
            // ability 1001 is drawn with visual 101, the enemy spore orb. Every other listed
            // numeric case passes its own id to Ability unchanged.
            case 1001: return Ability(101);
            case 1002: return Ability(1002);
            case 1003: return Ability(1003);
            case 1004: return Ability(1004);
            case 1005: return Ability(1005);
            case 1006: return Ability(1006);
            case 1007: return Ability(1007);
            case 1008: return Ability(1008);
            case 1010: return Ability(1010);
            case 1011: return Ability(1011);
            case 1012: return Ability(1012);
            case 1013: return Ability(1013);
            case 1014: return Ability(1014);
            case 1015: return Ability(1015);
            case 1016: return Ability(1016);
            case 1017: return Ability(1017);
            case 1020: return Ability(1020);
            case 1021: return Ability(1021);
            case 1022: return Ability(1022);
            case 1030: return Ability(1030);
            case 1031: return Ability(1031);
            case 1032: return Ability(1032);
            // The Eclipse Temple ids are passed through unchanged, as the numeric cases above are.
            // Listing them here skips the AbilityCatalog lookup, so they resolve even if
            // AbilityCatalog does not know them. Because switch cases must be distinct constants,
            // these catalog values cannot collide with the numeric cases above.
            case EclipseTempleContentCatalog.CrescentTrailVisualId: return Ability(EclipseTempleContentCatalog.CrescentTrailVisualId);
            case EclipseTempleContentCatalog.ConeShockVisualId: return Ability(EclipseTempleContentCatalog.ConeShockVisualId);
            case EclipseTempleContentCatalog.VeilOrbVisualId: return Ability(EclipseTempleContentCatalog.VeilOrbVisualId);
            case EclipseTempleContentCatalog.ShadowPoolVisualId: return Ability(EclipseTempleContentCatalog.ShadowPoolVisualId);
            case EclipseTempleContentCatalog.DoubleRingVisualId: return Ability(EclipseTempleContentCatalog.DoubleRingVisualId);
            case EclipseTempleContentCatalog.HealingSealVisualId: return Ability(EclipseTempleContentCatalog.HealingSealVisualId);
            case EclipseTempleContentCatalog.EmpowerVeilVisualId: return Ability(EclipseTempleContentCatalog.EmpowerVeilVisualId);
            case EclipseTempleContentCatalog.PullLaneVisualId: return Ability(EclipseTempleContentCatalog.PullLaneVisualId);
            case EclipseTempleContentCatalog.MeteorCoreVisualId: return Ability(EclipseTempleContentCatalog.MeteorCoreVisualId);
            case EclipseTempleContentCatalog.BossCollapseVisualId: return Ability(EclipseTempleContentCatalog.BossCollapseVisualId);
            default:
            {
                // Holds the catalog entry; it is only read when TryGet reports success.
                SharedAbilityDefinition item = default;
                // Example: a player ability id that is not listed above but is found in
                // AbilityCatalog is drawn with whatever VisualId that entry carries. If that
                // VisualId has no arm in Ability, the result is still the generic fallback, not an
                // error.
                return AbilityCatalog.TryGet(abilityId, out item)
                    ? Ability(item.VisualId)
                    : Ability(0);
            }
        }
    }
    /// <summary>Fire abilities (nova, ultimate, dash) carry a bright core over their body art.</summary>
    public static bool AbilityExpectsEmissiveHotCore(ushort abilityId) => abilityId is AbilityCatalog.FireNovaId or AbilityCatalog.InfernoVolleyId or AbilityCatalog.FlameDashId;
    /// <summary>
    /// Goes through CombatEventAbility, so it takes the same id mapping and catalog lookup, and
    /// then reads the definition's secondary color. An ability id that resolves to nothing gets the
    /// color from Ability's fallback arm.
    /// </summary>
    public static Color AbilityHotCoreColor(ushort abilityId) => CombatEventAbility(abilityId).SecondaryColor;
    /// <summary>Cells in an ability's body art; every body texture of this catalog is a single image.</summary>
    public static int AbilitySourceFrameCount(ushort abilityId) => 1;
    /// <summary>
    /// Resolves the ability definition and loads its icon path. The result is null when the path is
    /// empty or no texture can be loaded there.
    /// </summary>
    public static Texture2D TryLoadTexture(ushort visualId) =>
        TryLoadPath(Ability(visualId).IconTexturePath);
    /// <summary>
    /// Same pattern as TryLoadTexture, but for the body texture path of the definition.
    /// </summary>
    public static Texture2D TryLoadBodyTexture(ushort visualId) =>
        TryLoadPath(Ability(visualId).BodyTexturePath);
    /// <summary>
    /// Same pattern again for the impact texture path; several definitions leave it empty, so null
    /// is a normal result here.
    /// </summary>
    public static Texture2D TryLoadImpactTexture(ushort visualId) =>
        TryLoadPath(Ability(visualId).ImpactTexturePath);
    /// <summary>
    /// Uses a fixed path that is independent of any ability id. It shares the same cache, so only
    /// the first call touches the disk.
    /// </summary>
    public static Texture2D TryLoadBurnTexture() =>
        TryLoadPath("res://Assets/Abilities/DallevexAbilityV1/vfx_burn_ember.png");
    /// <summary>
    /// Loads the sprite for a creature visual id. Ids 1 to 5 and the Eclipse Temple regular
    /// creatures load one file each. Id 6 and the Hollow Sun Sovereign go through the boss loader,
    /// and the Threshold Warden's image is passed through BossArt.CropPadding. Any other id returns
    /// null even though Creature gives such ids a fallback definition, so callers must handle a
    /// missing texture.
    /// </summary>
    public static Texture2D? TryLoadCreatureTexture(ushort visualId) =>
        visualId switch
        {
            1 => TryLoadPath("res://Assets/Creatures/RoundTopDownV1/swift_hunter_v1.png"),
            2 => TryLoadPath("res://Assets/Creatures/RoundTopDownV1/heavy_brute_v1.png"),
            3 => TryLoadPath("res://Assets/Creatures/RoundTopDownV1/ranged_spitter_v1.png"),
            4 => TryLoadPath("res://Assets/Creatures/ArcaneSupportV1/arcane_mage_v1.png"),
            5 => TryLoadPath("res://Assets/Creatures/ArcaneSupportV1/support_shaman_v1.png"),
            6 => TryLoadBossCreatureTexture(6),
            EclipseTempleContentCatalog.CrescentHunterVisualId => TryLoadPath("res://Assets/Creatures/EclipseTempleV1/creature_hilal_avcisi_v1.png"),
            EclipseTempleContentCatalog.NightBulwarkVisualId => TryLoadPath("res://Assets/Creatures/EclipseTempleV1/creature_gece_siperi_v1.png"),
            EclipseTempleContentCatalog.VeilSpitterVisualId => TryLoadPath("res://Assets/Creatures/EclipseTempleV1/creature_perde_tukurucusu_v1.png"),
            EclipseTempleContentCatalog.EclipseWeaverVisualId => TryLoadPath("res://Assets/Creatures/EclipseTempleV1/creature_tutulma_dokuyucusu_v1.png"),
            EclipseTempleContentCatalog.TwilightCantorVisualId => TryLoadPath("res://Assets/Creatures/EclipseTempleV1/creature_alacakaranlik_ilahicisi_v1.png"),
            EclipseTempleContentCatalog.ThresholdWardenVisualId => BossArt.CropPadding(TryLoadPath("res://Assets/Creatures/EclipseTempleV1/creature_esik_muhafizi_v2.png")),
            EclipseTempleContentCatalog.HollowSunSovereignVisualId => TryLoadBossCreatureTexture(EclipseTempleContentCatalog.HollowSunSovereignVisualId),
            _ => null
        };
    /// <summary>
    /// Loads redrawn boss art from one folder. It is public and also covers ids 1 to 5, which
    /// TryLoadCreatureTexture does not route here; that method sends only id 6 and the Hollow Sun
    /// Sovereign.
    /// </summary>
    public static Texture2D? TryLoadBossCreatureTexture(ushort visualId)
    {
        // An unknown id maps to an empty file name, which leaves the path as just the folder
        // prefix. That path is not blank, so TryLoadPath still checks for it and caches the
        // outcome under that folder path.
        string fileName = visualId switch
        {
            1 => "hunter_boss_v2.png",
            2 => "brute_boss_v2.png",
            3 => "spitter_boss_v2.png",
            4 => "mage_boss_v2.png",
            5 => "shaman_boss_v2.png",
            6 => "ember_sovereign_v2.png",
            EclipseTempleContentCatalog.HollowSunSovereignVisualId => "hollow_sun_sovereign_v2.png",
            _ => string.Empty
        };
        // Every result, null included, is passed through BossArt.CropPadding before it is
        // returned.
        return BossArt.CropPadding(TryLoadPath("res://Assets/Creatures/BossRedrawV2/" + fileName));
    }
    /// <summary>
    /// Loads a fixed path, cached like every other load in this class.
    /// </summary>
    public static Texture2D? TryLoadPlayerTexture() =>
        TryLoadPath("res://Assets/Characters/MossGuardianV1/player_moss_guardian_v1.png");
    /// <summary>
    /// Returns the same array instance typed as a read-only list; no copy is made on each access.
    /// </summary>
    public static IReadOnlyList<ushort> GameplayPreloadVisualIds => PreloadVisualIds;
    /// <summary>
    /// Warms the cache for one ability visual id by loading its icon, body and impact textures and
    /// discarding the results. Creature textures are not touched. Empty paths are skipped, and ids
    /// that were already loaded cost only dictionary lookups, so calling this again for the same id
    /// is cheap.
    /// </summary>
    public static void PreloadVisual(ushort visualId)
    {
        // Each of these three calls resolves Ability(visualId) again and builds a new definition;
        // only the textures are cached.
        TryLoadTexture(visualId);
        TryLoadBodyTexture(visualId);
        TryLoadImpactTexture(visualId);
    }
    /// <summary>
    /// Central loader with a simple memo. Blank paths return null at once. Otherwise it takes the
    /// cached entry if there is one, then tries the resource system, then a raw image file on disk.
    /// Whatever it gets, even null, is stored under the exact path string, so each path is probed
    /// at most once per run.
    /// </summary>
    private static Texture2D? TryLoadPath(string path)
    {
        // Blank paths return before the cache, so empty definition slots never add entries.
        if (string.IsNullOrWhiteSpace(path)) return null;
        // A cached null also counts as a hit, so a path that failed once returns null again
        // without another file check.
        if (TextureCache.TryGetValue(path, out Texture2D? cached)) return cached;

        // Stays null if neither branch below produces a texture, and that null is what gets
        // cached.
        Texture2D? texture = null;
        // Checks first for a resource Godot can load as a Texture2D, such as an imported image;
        // GD.Load then returns that resource.
        if (ResourceLoader.Exists(path, "Texture2D"))
        {
            texture = GD.Load<Texture2D>(path);
        }
        else if (Godot.FileAccess.FileExists(path))
        {
            // Fallback for a file that exists at the path but is not known to the resource system
            // as a texture. It decodes the raw image and wraps it in a new ImageTexture.
            var image = Image.LoadFromFile(path);
            // A null or empty image leaves texture null instead of producing a zero-size texture.
            if (image is not null && !image.IsEmpty())
                texture = ImageTexture.CreateFromImage(image);
        }
        // Storing the result even when it is null is what keeps failed paths from being probed
        // again.
        TextureCache[path] = texture;
        return texture;
    }
    /// <summary>
    /// Ordinal comparison means keys must match exactly, case included; two spellings of the same
    /// path become two separate entries. The dictionary is private and only written by TryLoadPath,
    /// and nothing removes entries, so loaded textures stay referenced for as long as the class is
    /// loaded.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> TextureCache = new(StringComparer.Ordinal);
}
