using Godot;
using TorlaRia.Shared.Protocol;

namespace EvreLor.Gameplay;

/// <summary>
/// What a pooled <see cref="DeathFragmentEffectView"/> shatters: the body texture at its
/// world position and size. Partial is the recoverable downed shatter, Boss the heavier
/// boss veil and Player the player's stone remains.
/// </summary>
public readonly record struct DeathPresentationRequest(
    Texture2D? Texture,
    Vector2 Position,
    Vector2 Size,
    DeathImpactProfile Profile,
    uint Seed,
    Vector2 Direction,
    bool Partial = false,
    bool Boss = false,
    bool Player = false,
    float TextureRotation = 0f,
    ushort VisualId = 0);
