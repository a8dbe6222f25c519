/*
 * Maps each CombatAudioCue to a newly built CombatAudioDefinition with a WAV path, a
 * CombatAudioFamily and three further values whose meaning is set by CombatAudioDefinition's
 * constructor. A fresh definition is created on every call.
 */
using System;

namespace EvreLor.Audio;

/// <summary>Single location for combat sound wiring.</summary>
public static class CombatAudioCatalog
{
    /// <summary>
    /// The paths below spell out this prefix as literals instead of building on Root, so changing
    /// Root alone does not move them.
    /// </summary>
    public const string Root = "res://Assets/Audio/CombatV1/";

    /// <summary>
    /// PlayerMeteor and BossMeteor share meteor_impact.wav but differ in family and values.
    /// RuneMove is the one entry whose last argument is true. Any value outside the listed cues,
    /// such as an int cast to the enum, throws ArgumentOutOfRangeException.
    /// </summary>
    public static CombatAudioDefinition Get(CombatAudioCue cue) => cue switch
    {
        CombatAudioCue.PlayerPrimary => new("res://Assets/Audio/CombatV1/player_primary.wav", CombatAudioFamily.LocalPrimary, 70, 3, false),
        CombatAudioCue.PlayerBeam    => new("res://Assets/Audio/CombatV1/player_beam_loop.wav", CombatAudioFamily.LocalBeam, 95, 1, false),
        CombatAudioCue.PlayerMeteor  => new("res://Assets/Audio/CombatV1/meteor_impact.wav", CombatAudioFamily.LocalAbility, 85, 4, false),
        CombatAudioCue.PlayerNova    => new("res://Assets/Audio/CombatV1/player_nova.wav", CombatAudioFamily.LocalAbility, 82, 4, false),
        CombatAudioCue.PlayerDash    => new("res://Assets/Audio/CombatV1/player_dash.wav", CombatAudioFamily.LocalAbility, 78, 4, false),
        CombatAudioCue.RuneMove      => new("res://Assets/Audio/CombatV1/rune_move.wav", CombatAudioFamily.UI, 65, 2, true),
        CombatAudioCue.HealResolve   => new("res://Assets/Audio/CombatV1/creature_heal.wav", CombatAudioFamily.Heal, 62, 2, false),
        CombatAudioCue.CreatureMelee => new("res://Assets/Audio/CombatV1/creature_melee.wav", CombatAudioFamily.Melee, 35, 3, false),
        CombatAudioCue.CreatureRanged=> new("res://Assets/Audio/CombatV1/creature_ranged.wav", CombatAudioFamily.Ranged, 38, 4, false),
        CombatAudioCue.CreatureDash  => new("res://Assets/Audio/CombatV1/creature_dash.wav", CombatAudioFamily.CreatureDash, 45, 2, false),
        CombatAudioCue.BossMeteor    => new("res://Assets/Audio/CombatV1/meteor_impact.wav", CombatAudioFamily.BossMeteor, 100, 5, false),
        _ => throw new ArgumentOutOfRangeException(nameof(cue))
    };
}
