/*
 * Sets up window scaling against the 1280x720 reference canvas, and switches between fullscreen
 * and a centered windowed mode sized by FitWindowedSize.
 */
using Godot;

namespace EvreLor.Presentation;

internal static class ClientWindowPresentation
{
    public static void Configure(Window window)
    {
        window.ContentScaleSize = new Vector2I(ClientPresentationConfig.ReferenceViewportWidth, ClientPresentationConfig.ReferenceViewportHeight);
        window.ContentScaleMode = Window.ContentScaleModeEnum.CanvasItems;
        window.ContentScaleAspect = Window.ContentScaleAspectEnum.Keep;
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Enabled);
    }
    public static Vector2I FitWindowedSize(Vector2I usableSize)
    {
        // The tighter axis sets the scale, capped at 1 so the window never exceeds 1600x900; e.g.
        // usable 1200x900 gives min(0.75, 1) = 0.75, so 1200x675.
        float scale = Mathf.Min(1f, Mathf.Min(
            usableSize.X / (float)ClientPresentationConfig.WindowedSize.X,
            usableSize.Y / (float)ClientPresentationConfig.WindowedSize.Y));
        // Max(1, ...) keeps each side at least one pixel even for a zero usable size.
        return new Vector2I(
            Mathf.Max(1, Mathf.FloorToInt(ClientPresentationConfig.WindowedSize.X * scale)),
            Mathf.Max(1, Mathf.FloorToInt(ClientPresentationConfig.WindowedSize.Y * scale)));
    }
    public static void ToggleFullscreen(Window window)
    {
        Window.ModeEnum mode = window.Mode; bool fullscreen = mode is Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen;
        if (!fullscreen) { window.Mode = Window.ModeEnum.Fullscreen; return; }
        // Leaving fullscreen also restores the window border.
        window.Mode = Window.ModeEnum.Windowed; window.Borderless = false;
        Rect2I usable = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
        window.Size = FitWindowedSize(usable.Size);
        // Centers the window in the usable area using integer division of the leftover space.
        window.Position = usable.Position + (usable.Size - window.Size) / 2;
    }
}
