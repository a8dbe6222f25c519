using TorlaRia.Shared;

namespace EvreLor.Audio;

/// <summary>
/// Stable combat cue identifiers. These names are intentionally separate from
/// ability IDs so a future server ability can opt into an existing cue without
/// carrying a sound reference over the wire.
/// </summary>
public enum CombatAudioCue : byte
{
    /// <summary>
    /// These values index arrays of length 11 in CombatAudioDirector, so a new cue needs larger
    /// arrays.
    /// </summary>
    PlayerPrimary = 0,
    PlayerBeam = 1,
    PlayerMeteor = 2,
    PlayerNova = 3,
    PlayerDash = 4,
    RuneMove = 5,
    HealResolve = 6,
    CreatureMelee = 7,
    CreatureRanged = 8,
    CreatureDash = 9,
    BossMeteor = 10,
}

/// <summary>
/// Priority families for the active voice allocator. The player-owned families
/// are deliberately higher than other room players and ambient creatures.
/// </summary>
public enum CombatAudioFamily : byte
{
    /// <summary>
    /// The policy compares families only for equality when enforcing limits. Ranking uses the
    /// request's Priority.
    /// </summary>
    BossMeteor = 0,
    LocalBeam = 1,
    LocalAbility = 2,
    LocalPrimary = 3,
    RemotePlayer = 4,
    Heal = 5,
    CreatureDash = 6,
    Melee = 7,
    Ranged = 8,
    UI = 9,
}

/// <summary>Logical identity of one combat sound: run, cue and the event that caused it.</summary>
public readonly record struct CombatAudioKey(uint RunId, CombatAudioCue Cue, ulong Identity);

/// <summary>One queued world sound request.</summary>
public readonly record struct CombatAudioRequest(
    CombatAudioKey Key,
    CombatAudioCue Cue,
    CombatAudioFamily Family,
    float X,
    float Y,
    int Priority,
    bool NormalCreature,
    float CohortRadius,
    bool LocalCentered,
    float AdditionalGainDb);

/// <summary>Result of the voice policy; <c>default</c> means rejected.</summary>
public readonly record struct CombatAudioAdmission(bool Accepted, CombatAudioKey Replaced, float GainDb, int Slot);

/// <summary>Asset path and voice budget of one cue.</summary>
public readonly record struct CombatAudioDefinition(string Path, CombatAudioFamily Family, int Priority, int FamilyLimit, bool Ui);
