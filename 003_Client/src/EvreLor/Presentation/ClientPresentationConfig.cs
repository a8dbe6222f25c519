using Godot;

namespace EvreLor.Presentation;

internal static class ClientPresentationConfig
{
    /// <summary>Fixed design canvas; all screen chrome is authored in this coordinate space.</summary>
    public const int ReferenceViewportWidth = 1280;
    public const int ReferenceViewportHeight = 720;

    /// <summary>16:9 logical windowed size before physical DPI scaling.</summary>
    public static readonly Vector2I WindowedSize = new(1600, 900);

    /// <summary>Camera zoom in the dungeon and in town.</summary>
    public const float CameraZoom = 0.9f;
    public const float TownCameraZoom = 0.7f;

    /// <summary>Fixed offset from the followed target's position.</summary>
    public static readonly Vector2 CameraBaseOffset = new(0f, -12f);
    /// <summary>
    /// Rate per second in the camera's 1 - exp(-rate * delta) smoothing, which keeps it independent
    /// of frame rate. At 60 fps, 8 closes about 12.5% of the remaining gap each frame.
    /// </summary>
    public const float CameraSmoothingSpeed = 8f;

    /// <summary>Lead in world pixels along the direction of motion.</summary>
    public const float CameraLookAheadDistance = 32f;
    public const float CameraLookAheadResponse = 6f;
    /// <summary>View-derived entity cull margin and its refresh cadence.</summary>
    public const float EntityCullMargin = 192f;
    public const float EntityCullRefreshSeconds = 0.1f;
    public const float EntityCullCameraMoveThreshold = 32f;
    /// <summary>
    /// Lets the camera clamp reach this many world pixels past each arena edge.
    /// </summary>
    public static readonly Vector2 CameraActorSafetyPadding = new(32f, 32f);

    public const float CharacterRuntimeScale = 0.454f;
    public const float CharacterQaPreviewScale = 0.9f;
    public const float GroundShadowScale = 1f;
    public static readonly Vector2 GroundShadowOffset = new(0f, 9f);
}
