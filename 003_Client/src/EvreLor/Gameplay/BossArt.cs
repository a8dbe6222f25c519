/*
 * Crops transparent padding off textures by wrapping their non-empty pixel bounds in an
 * AtlasTexture, caching one crop per source texture.
 */
using Godot;
using System.Collections.Generic;

namespace EvreLor.Gameplay;

internal static class BossArt
{
    private static readonly Dictionary<Texture2D, Texture2D> Crops = [];

    internal static Texture2D CropPadding(Texture2D texture)
    {
        if (texture is null) return null;
        if (Crops.TryGetValue(texture, out Texture2D cached)) return cached;
        using Image image = texture.GetImage();
        if (image.IsCompressed()) image.Decompress();
        Rect2I used = image.GetUsedRect();
        // Fully transparent images have an empty used rect, so they are returned uncropped and
        // never cached.
        if (used.Size.X <= 0 || used.Size.Y <= 0) return texture;
        AtlasTexture crop = new()
        {
            Atlas = texture,
            Region = new Rect2(used.Position, used.Size),
            FilterClip = true
        };
        Crops[texture] = crop;
        return crop;
    }
}
