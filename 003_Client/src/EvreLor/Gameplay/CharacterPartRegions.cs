/*
 * Holds fixed regions of the character sheet as static values, each paired with a pivot and a draw
 * scale.
 */
using Godot;

namespace EvreLor.Gameplay;

public static class CharacterPartRegions
{
    /// <summary>
    /// The body and eye parts pivot at their region's centre, e.g. a 213x217 region gives (106.5,
    /// 108.5).
    /// </summary>
    public static readonly CharacterPart BodyFront = new(new Rect2(113, 575, 213, 217), new Vector2(106.5f, 108.5f), 0.45f);
    public static readonly CharacterPart EyeWhite = new(new Rect2(671, 623, 137, 138), new Vector2(68.5f, 69f), 0.45f);
    public static readonly CharacterPart Iris = new(new Rect2(893, 640, 85, 108), new Vector2(42.5f, 54f), 0.45f);
    public static readonly CharacterPart LidFront = new(new Rect2(1061, 647, 137, 98), new Vector2(68.5f, 49f), 0.45f);
    /// <summary>
    /// Limb pivots sit off-centre near the region's top, e.g. (64, 21) inside an 83x119 region.
    /// </summary>
    public static readonly CharacterPart UpperArm = new(new Rect2(250, 839, 83, 119), new Vector2(64f, 21f), 0.27f);
    public static readonly CharacterPart Forearm = new(new Rect2(424, 847, 59, 114), new Vector2(40f, 15f), 0.27f);
    public static readonly CharacterPart Hand = new(new Rect2(612, 855, 65, 110), new Vector2(32.5f, 14f), 0.27f);
    /// <summary>
    /// Legs use the smallest scale, 0.22, against 0.27 for arms and 0.45 for the body and eye
    /// parts.
    /// </summary>
    public static readonly CharacterPart UpperLeg = new(new Rect2(830, 820, 56, 147), new Vector2(28f, 21f), 0.22f);
    public static readonly CharacterPart LowerLeg = new(new Rect2(1014, 825, 53, 139), new Vector2(27f, 20f), 0.22f);
    /// <summary>
    /// The shoe's pivot (31, 17) lies left of centre in its 115x70 region.
    /// </summary>
    public static readonly CharacterPart Shoe = new(new Rect2(1165, 902, 115, 70), new Vector2(31f, 17f), 0.31f);
}

/// <summary>One atlas region of the character sheet, its pivot inside the region and its draw scale.</summary>
public readonly record struct CharacterPart(Rect2 Region, Vector2 Pivot, float Scale);
