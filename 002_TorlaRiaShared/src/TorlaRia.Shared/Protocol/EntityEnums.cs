/*
 * Codes for damage and entity kinds, plus ushort bit sets of creature and player statuses.
 */
using System;

namespace TorlaRia.Shared.Protocol;

public enum DamageKind : byte
{
    Normal = 0,
    DamageOverTime = 1,
    Beam = 2,
    Melee = 3,
}

public enum EntityKind : byte
{
    Creature = 1,
    Projectile = 2,
    GroundArea = 3,
    Beam = 4,
    RuneDrop = 5,
}

/// <summary>
/// Each status owns one bit, so several combine in one ushort; bits 0 through 11 are used, leaving
/// four free.
/// </summary>
[Flags]
public enum EntityStatusFlags : ushort
{
    None = 0,
    DamageOverTime = 1 << 0,
    Slowed = 1 << 1,
    Marked = 1 << 2,
    Vulnerable = 1 << 3,
    Focused = 1 << 4,
    Sparked = 1 << 5,
    Empowered = 1 << 6,
    Elite = 1 << 7,
    Boss = 1 << 8,
    GuardTelegraph = 1 << 9,
    Guarding = 1 << 10,
    Stunned = 1 << 11,
}

/// <summary>
/// Player statuses occupy bits 0 through 8 of their own ushort.
/// </summary>
[Flags]
public enum PlayerStatusFlags : ushort
{
    None = 0,
    Shielded = 1 << 0,
    InfernoVolley = 1 << 1,
    Dashing = 1 << 2,
    ChannelingBeam = 1 << 3,
    Slowed = 1 << 4,
    Downed = 1 << 5,
    Pulled = 1 << 6,
    SpawnProtected = 1 << 7,
    HeavySlowed = 1 << 8,
}
