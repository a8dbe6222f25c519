/*
 * Keeps a bounded list of blood splats for a room and draws them all from one node. AddSplats
 * turns one death impact into a few seeded splats, each with a ragged contour and small satellite
 * drops, and evicts the oldest splats first when the total would pass 64. Processing runs only
 * while splats exist. _Process ages the splats, removes expired ones and requests a redraw. _Draw
 * fades each splat in after its delay and out near the end of its duration. A seeded random source
 * makes the same seed produce the same shapes.
 */
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>
/// Persistent per-room blood ledger. One node owns every active droplet, giving the
/// pool a single bounded, pause-aware update and draw pass instead of hundreds of
/// independently processed particles.
/// </summary>
public partial class BloodDecalLayer : Node2D
{
    private const int MaxSplats = 64;
    private readonly List<Splat> _splats = new(MaxSplats);

    /// <summary>
    /// Processing stays off until the first splats are added.
    /// </summary>
    public override void _Ready() => SetProcess(false);

    public void Clear()
    {
        // Clearing also stops processing and redraws so the old splats disappear at once.
        _splats.Clear();
        SetProcess(false);
        QueueRedraw();
    }

    public void AddSplats(
        Vector2 worldPosition,
        DeathImpactProfile profile,
        uint seed,
        bool partial,
        bool boss,
        ushort visualId,
        Color dark,
        Color bright,
        Vector2 impactDirection = default)
    {
        // Profiles other than the three named ones start at 5 splats. For example, Explosive with
        // a blood scale of 1.45 gives round(5.8) = 6, and a boss is then capped at 5.
        int count = profile switch
        {
            DeathImpactProfile.Standard => 2,
            DeathImpactProfile.Directional => 3,
            DeathImpactProfile.Explosive => 4,
            _ => 5
        };
        if (partial) count = 2;
        count = Math.Clamp(
            (int)MathF.Round(count * BloodAmountScale(visualId)), 1, 6);
        if (boss) count = Math.Min(count, 5);
        // The seed is XORed with a fixed constant before use, so equal seeds still give identical
        // splats.
        var rng = new DeterministicRandom(seed ^ 0x9E3779B9u);
        // An impact direction that is nearly zero falls back to pointing right, so Normalized is
        // never called on a zero vector.
        var direction = impactDirection.LengthSquared() > 0.001f
            ? impactDirection.Normalized() : Vector2.Right;

        // Upstream corpses are compact actors. Preserve dramatic silhouette impacts,
        // but keep the dead body as the readable focus and leave a restrained pool.
        float spreadScale = partial ? 0.48f : profile switch
        {
            DeathImpactProfile.Standard => 0.8f,
            DeathImpactProfile.Directional => 1.05f,
            DeathImpactProfile.Explosive => 1.22f,
            _ => 1.32f
        };
        while (_splats.Count + count > MaxSplats) _splats.RemoveAt(0);

        // Eviction above always ends, because at most 6 splats are added and the limit is 64.
        for (int i = 0; i < count; i++)
        {
            Vector2 outward = Vector2.FromAngle(rng.NextFloat() * MathF.PI * 2f);
            if (profile == DeathImpactProfile.Directional)
                outward = (direction * 0.85f + outward * 0.45f).Normalized();
            // The distance is 4 to 28 units before spreadScale is applied, so partial splats
            // (0.48) stay within about 13 units.
            Vector2 offset = outward * (4f + rng.NextFloat() * 24f) * spreadScale;
            float radius = (4f + rng.NextFloat() * 8f) *
                (partial ? 0.62f : 1f);
            var vertices = new Vector2[11];
            for (int v = 0; v < vertices.Length; v++)
            {
                float angle = MathF.PI * 2f * v / vertices.Length;
                // Eleven evenly spaced points, each at 74–103% of the radius, give a ragged
                // outline.
                vertices[v] = Vector2.FromAngle(angle) * radius *
                    (0.74f + rng.NextFloat() * 0.29f);
            }
            // This makes three to six drops, placed 0.48 to 1.63 radii from the centre and sized
            // 0.10 to 0.35 radii, all in the splat's local space.
            int childCount = 3 + (int)(rng.NextFloat() * 4f);
            var children = new Vector2[childCount];
            var childSizes = new float[childCount];
            for (int c = 0; c < childCount; c++)
            {
                float angle = rng.NextFloat() * MathF.PI * 2f;
                children[c] = Vector2.FromAngle(angle) *
                    radius * (0.48f + rng.NextFloat() * 1.15f);
                childSizes[c] = radius * (0.10f + rng.NextFloat() * 0.25f);
            }
            // Each splat lasts 8 to 14 seconds. Its delay grows with distance from the centre, so
            // a splat 20 units out appears after 0.145 s.
            _splats.Add(new Splat(
                worldPosition + offset,
                radius,
                8f + rng.NextFloat() * 6f,
                profile == DeathImpactProfile.Directional ? direction.Angle() : rng.NextFloat() * MathF.PI * 2f,
                vertices, children, childSizes,
                dark, bright,
                profile == DeathImpactProfile.Directional ? 1.48f : 1.16f,
                0.045f + offset.Length() / 200f));
        }
        SetProcess(true);
        QueueRedraw();
    }

    private static float BloodAmountScale(ushort visualId) => visualId switch
    {
        EclipseTempleContentCatalog.CrescentHunterVisualId => 0.95f,
        EclipseTempleContentCatalog.NightBulwarkVisualId => 1.20f,
        EclipseTempleContentCatalog.VeilSpitterVisualId => 1.10f,
        EclipseTempleContentCatalog.EclipseWeaverVisualId => 0.85f,
        EclipseTempleContentCatalog.TwilightCantorVisualId => 1.05f,
        EclipseTempleContentCatalog.ThresholdWardenVisualId => 1.30f,
        EclipseTempleContentCatalog.HollowSunSovereignVisualId => 1.45f,
        _ => 1.00f
    };

    public override void _Process(double delta)
    {
        // The loop walks backwards so RemoveAt does not skip the next entry. Splat is a struct, so
        // the aged copy has to be written back.
        for (int i = _splats.Count - 1; i >= 0; i--)
        {
            var splat = _splats[i];
            splat.Age += (float)delta;
            if (splat.Age >= splat.Duration) _splats.RemoveAt(i);
            else _splats[i] = splat;
        }
        QueueRedraw();
        // Once the list is empty, processing stays off until AddSplats runs again.
        if (_splats.Count == 0) SetProcess(false);
    }

    public override void _Draw()
    {
        foreach (var splat in _splats)
        {
            if (splat.Age < splat.Delay) continue;
            // life stays at 1 until 72% of Duration, then falls linearly to 0. With a Duration of
            // 10, the splat fades between 7.2 and 10 seconds.
            float life = 1f - Math.Clamp((splat.Age - splat.Duration * 0.72f) / (splat.Duration * 0.28f), 0f, 1f);
            // reveal grows from 0.78 to 1 over the first 0.12 seconds after the delay, so the
            // splat swells into place.
            float reveal = 0.78f + 0.22f * Math.Clamp((splat.Age - splat.Delay) / 0.12f, 0f, 1f);
            var scale = new Vector2(splat.Stretch, 0.86f) * reveal;
            // A darker rim is drawn 8% larger under the main fill. This transform stays set for
            // the arc and the satellites, which use local coordinates.
            DrawSetTransform(splat.Position, splat.Rotation, scale * 1.08f);
            DrawColoredPolygon(splat.Contour,
                new Color(splat.Dark.Darkened(0.55f), 0.36f * life));
            DrawSetTransform(splat.Position, splat.Rotation, scale);
            DrawColoredPolygon(splat.Contour,
                new Color(splat.Dark, 0.63f * life));
            // The highlight dims over about the first 2.2 seconds down to 28% strength, then holds
            // there.
            float specularLife = 1f - Math.Clamp(splat.Age / 3.0f, 0f, 0.72f);
            DrawArc(new Vector2(-splat.Radius * 0.12f, -splat.Radius * 0.07f),
                splat.Radius * 0.47f, 3.6f, 4.55f, 6,
                new Color(splat.Bright, 0.29f * specularLife * life), 0.8f);

            for (int i = 0; i < splat.Satellites.Length; i++)
            {
                DrawCircle(splat.Satellites[i], splat.SatelliteSizes[i] * 1.18f,
                    new Color(splat.Dark.Darkened(0.55f), 0.40f * life));
                DrawCircle(splat.Satellites[i], splat.SatelliteSizes[i],
                    new Color(splat.Dark, 0.58f * life));
            }
        }
        // The transform is reset to identity after the per-splat transforms.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    private record struct Splat(
        Vector2 Position,
        float Radius,
        float Duration,
        float Rotation,
        Vector2[] Contour,
        Vector2[] Satellites,
        float[] SatelliteSizes,
        Color Dark,
        Color Bright,
        float Stretch,
        float Delay,
        float Age = 0f);
}

internal struct DeterministicRandom(uint seed)
{
    private uint _state = seed == 0 ? 0x6D2B79F5u : seed;
    public float NextFloat()
    {
        _state ^= _state << 13;
        _state ^= _state >> 17;
        _state ^= _state << 5;
        return (_state & 0x00FFFFFFu) / 16777216f;
    }
}
