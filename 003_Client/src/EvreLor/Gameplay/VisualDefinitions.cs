using Godot;

namespace EvreLor.Gameplay;

/// <summary>Presentation of one ability visual id: procedural keys, colours and optional art.</summary>
public readonly record struct AbilityVisualDefinition(
    ushort VisualId,
    ushort AbilityId,
    string BodyKey,
    string TrailKey,
    string MotionKey,
    Color PrimaryColor,
    Color SecondaryColor,
    string IconTexturePath,
    string BodyTexturePath,
    string ImpactTexturePath);

/// <summary>
/// Presentation of one creature visual id. BaseRadius is the drawn body, TextureRadius the
/// half size of its art and CollisionRadius the body used when the baseline carries none.
/// </summary>
public readonly record struct CreatureVisualDefinition(
    ushort VisualId,
    CreatureBodyShape Shape,
    Color Body,
    Color Accent,
    Color Shadow,
    float BaseRadius,
    float TextureRadius,
    string ArtKey,
    float CollisionRadius);
