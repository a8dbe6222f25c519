namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Stable identities for Runas. Values here are stored by clients, so never reorder them.
/// </summary>
public enum RuneKind : byte
{
    /// <summary>
    /// Stored and sent as one byte. BlinkStep is the upper bound checked by the packet codec.
    /// </summary>
    None = 0,
    IceNova = 1,
    Aegis = 2,
    Beam = 3,
    Primary = 4,
    Inferno = 5,
    Dash = 6,
    PiercingSpark = 7,
    PrismBeam = 8,
    PulseWard = 9,
    VolcanicNova = 10,
    SunLance = 11,
    EmberTrail = 12,
    Markstone = 13,
    FocusPrism = 14,
    RetaliationCore = 15,
    SparkNova = 16,
    HunterStar = 17,
    RiftStone = 18,
    FrostBolt = 19,
    WardBloom = 20,
    ChainNova = 21,
    MeteorFall = 22,
    TempestDash = 23,
    SiphonBeam = 24,
    SeekerBolt = 25,
    ZephyrStep = 26,
    VortexNova = 27,
    Contagion = 28,
    EmberStorm = 29,
    TridentBeam = 30,
    Bulwark = 31,
    /// <summary>
    /// The codec's eligibility set uses bit (value - 1) of a 32-bit mask. A value above 32 would
    /// wrap the shift onto a lower bit and collide with an existing rune.
    /// </summary>
    BlinkStep = 32,
}

/// <summary>Runeboard role families supported by the Rune editor specifications.</summary>
public enum RuneRole : byte
{
    /// <summary>
    /// Starts at 1, so default(RuneRole) is not a named role.
    /// </summary>
    Control = 1,
    Sustain = 2,
    Burst = 3,
    Combo = 4,
    Critical = 5,
    Mobility = 6,
}
