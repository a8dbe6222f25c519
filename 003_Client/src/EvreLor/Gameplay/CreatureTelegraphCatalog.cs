namespace EvreLor.Gameplay;
public enum CreatureWindupKind : byte
{
    /// <summary>Basic melee/tongue attack; used for short-range cone telegraphs.</summary>
    Basic = 0,
    /// <summary>Charged or support ability; used for a circular charge/channel wind-up.</summary>
    Special = 1,
    /// <summary>Straight-line dash or ranged lane attack.</summary>
    Grapple = 2
}
/// <summary>
/// Dimensions are half-values where named so: the dash lane is 12 wide, the grapple lane 18, and
/// the cone spans about 80 degrees.
/// </summary>
public static class CreatureTelegraphCatalog
{
    public const float ConeReach = 150.0f;
    /// <summary>The runtime's 40 degrees, expressed as radians for rendering.</summary>
    public const float ConeHalfAngleRadians = 0.698f;
    public const float DashLaneLength = 166.0f;
    public const float DashLaneHalfWidth = 6.0f;
    public const float ChannelRingOffset = 16.0f;
    public const float GrappleLaneLength = 520.0f;
    public const float GrappleLaneHalfWidth = 9.0f;
}
