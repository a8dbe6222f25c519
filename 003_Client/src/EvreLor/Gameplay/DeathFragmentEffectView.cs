/*
 * Plays a pooled, one-shot death effect: a sprite breaks into textured shards, blood droplets fly
 * out, dust puffs rise, and for a player a small crystal is thrown. Activate resets all state and
 * then seeds every particle from the request's seed, so the same request always gives the same
 * burst. It also hands matching splats to the decal layer. Each frame, _Process moves the
 * particles with exponential drag and a simple lift-and-bounce model. _Draw then renders them from
 * the same shared age clock. When the age reaches the chosen duration, the view raises Finished so
 * a pool can call Deactivate and reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>
/// One-shot, pooled death presentation. It owns fixed-size Voronoi shards and blood droplets.
/// </summary>
public partial class DeathFragmentEffectView : Node2D
{
    /// <summary>
    /// The initial capacities match the largest counts Activate can build: 12 shards, 22 droplets
    /// and 7 dust puffs.
    /// </summary>
    private readonly List<Fragment> _fragments = new(12);
    private readonly List<Droplet> _droplets = new(22);
    private readonly List<DustPuff> _dust = new(7);
    private Texture2D? _texture;
    private float _age;
    private float _duration;
    private float _compression;
    private bool _active;
    private bool _partial;
    private bool _playerStone;
    private float _impactPower;
    private float _effectScale;
    /// <summary>
    /// Screen-up expressed in this node's rotated local space, so heights and highlights still
    /// point up on screen whatever the texture rotation is.
    /// </summary>
    private Vector2 _screenUp;
    private Vector2 _stoneOffset;
    private Vector2 _stoneVelocity;
    private float _stoneRotation;
    private Color _bloodDark = new(0.38f, 0.015f, 0.025f, 1f);
    private Color _bloodBright = new(0.72f, 0.025f, 0.035f, 1f);

    /// <summary>
    /// Raised once per activation, from _Process, on the frame the age first reaches _duration.
    /// </summary>
    public event Action<DeathFragmentEffectView>? Finished;

    /// <summary>
    /// Calls ResetState first, so a pooled instance never keeps particles from an earlier run.
    /// Visibility and processing are only turned back on after the particles are built.
    /// </summary>
    public void Activate(DeathPresentationRequest request, BloodDecalLayer decals)
    {
        ResetState();
        _active = true;
        _texture = request.Texture;
        Position = request.Position;
        Rotation = request.TextureRotation;
        _partial = request.Partial;
        _playerStone = request.Player && !request.Partial;
        // A partial request always uses 0.35. Otherwise any profile not listed, Crushing included,
        // gets the strongest value, 1.3. This power later scales shard lift, droplet speed and
        // dust distance.
        _impactPower = request.Partial ? 0.35f : request.Profile switch
        {
            DeathImpactProfile.Standard => 0.65f,
            DeathImpactProfile.Directional => 0.9f,
            DeathImpactProfile.Explosive => 1.1f,
            _ => 1.3f
        };
        // Ties droplet and dust size to the sprite size. For example, a 60x80 size has length 100,
        // and 100/68 gives 1.47, which is inside the clamp range.
        _effectScale = Math.Clamp(request.Size.Length() / 68f, 0.7f, 1.8f);
        // Uses the negative texture rotation because Rotation is set to the same angle just above,
        // so this vector points up on screen.
        _screenUp = Vector2.Up.Rotated(-request.TextureRotation);
        (_bloodDark, _bloodBright) = BloodPalette(request.VisualId, request.Player);
        // The brief squash before release lasts 0.075 s for a full Crushing death and 0.025 s in
        // every other case.
        _compression = request.Profile == DeathImpactProfile.Crushing && !request.Partial ? 0.075f : 0.025f;
        _duration = request.Partial ? 1.65f : request.Profile switch
        {
            DeathImpactProfile.Standard => 3.1f,
            DeathImpactProfile.Directional => 3.45f,
            DeathImpactProfile.Explosive => 3.9f,
            _ => 4.35f
        };

        int fragmentCount = request.Partial ? 3 : request.Profile switch
        {
            DeathImpactProfile.Standard => 6,
            DeathImpactProfile.Directional => 8,
            DeathImpactProfile.Explosive => 10,
            _ => 12
        };
        // Bosses use at most 10 shards, so the 12 of the strongest profile drops to 10.
        if (request.Boss) fragmentCount = Math.Min(fragmentCount, 10);
        BuildFragments(request, fragmentCount);
        BuildBlood(request);
        decals.AddSplats(request.Position, request.Profile, request.Seed, request.Partial,
            request.Boss, request.VisualId, _bloodDark, _bloodBright, request.Direction);

        Visible = true;
        ProcessMode = ProcessModeEnum.Inherit;
        QueueRedraw();
    }

    public void Deactivate()
    {
        ResetState();
        Visible = false;
        ProcessMode = ProcessModeEnum.Disabled;
    }

    public override void _Process(double delta)
    {
        if (!_active) return;
        // Clamps the step to the range 0 to 0.05 s, so a long frame hitch cannot throw particles
        // too far in one update.
        float dt = MathF.Min(0.05f, MathF.Max(0f, (float)delta));
        _age += dt;
        // During compression the shards stay still, and _Draw only scales them.
        bool compressing = _age < _compression;

        for (int i = 0; i < _fragments.Count; i++)
        {
            // Fragment is a struct, so it is changed as a copy and written back to the list
            // further down.
            var f = _fragments[i];
            if (!compressing)
            {
                f.Offset += f.Velocity * dt;
                // This is frame-rate independent drag: the velocity shrinks by a factor of
                // e^(-Drag) per second.
                f.Velocity *= MathF.Exp(-f.Drag * dt);
                f.Rotation += f.AngularVelocity * dt;
                f.AngularVelocity *= MathF.Exp(-3.1f * dt);
                // Shards start at height 0 with a positive lift velocity, so this branch runs from
                // the first frame. It stops once both values settle at zero.
                if (f.Height > 0f || f.LiftVelocity > 0f)
                {
                    f.Height += f.LiftVelocity * dt;
                    f.LiftVelocity -= 420f * dt;
                    if (f.Height <= 0f)
                    {
                        f.Height = 0f;
                        // On the first landing the shard bounces up at 20% of its landing speed.
                        // On the second landing it stays down.
                        f.LiftVelocity = f.Bounced ? 0f : -f.LiftVelocity * 0.2f;
                        f.Bounced = true;
                        f.Velocity *= 0.7f;
                        f.AngularVelocity *= 0.48f;
                    }
                }
                // Snaps speeds under 1.5 units/s (since 1.5 squared is 2.25) to zero, so resting
                // shards stop creeping.
                if (f.Velocity.LengthSquared() < 2.25f) f.Velocity = Vector2.Zero;
            }
            _fragments[i] = f;
        }

        for (int i = 0; i < _droplets.Count; i++)
        {
            var drop = _droplets[i];
            // Delayed spatter droplets stay at the origin until the age passes their delay.
            if (_age >= drop.Delay)
            {
                drop.Offset += drop.Velocity * dt;
                drop.Velocity *= MathF.Exp(-4.2f * dt);
                _droplets[i] = drop;
            }
        }

        if (_playerStone && !compressing)
        {
            _stoneOffset += _stoneVelocity * dt;
            _stoneVelocity *= MathF.Exp(-2.4f * dt);
            _stoneRotation += dt * 7.5f;
        }

        QueueRedraw();
        // The effect ends by age, not by whether the particles have come to rest.
        if (_age < _duration) return;
        _active = false;
        Finished?.Invoke(this);
    }

    public override void _Draw()
    {
        if (!_active || _texture is null) return;
        // Time since the compression ended. The fade-out, dust and drying tint are all timed from
        // this value.
        float release = MathF.Max(0f, _age - _compression);
        // Alpha stays at 1 until the release time reaches 76% of the duration, then eases toward 0
        // over the last 24% of the duration.
        float alpha = 1f - SmoothStep((release - _duration * 0.76f) / (_duration * 0.24f));
        float compressionScale = _age < _compression
            ? 1f - MathF.Sin((_age / _compression) * MathF.PI) * 0.11f : 1f;
        DrawImpactDust(release);

        foreach (var fragment in _fragments)
        {
            // The foreach gives a copy of the struct, but DrawPoints is a shared array. Writing
            // into it reuses the stored buffer without allocating.
            Vector2 origin = fragment.Origin * compressionScale + fragment.Offset;
            for (int i = 0; i < fragment.DrawPoints.Length; i++)
                fragment.DrawPoints[i] = fragment.Points[i].Rotated(fragment.Rotation) * compressionScale + origin;
            // A dark shadow polygon is drawn at ground level first. Its alpha rises from 0.12 by
            // up to 0.13 as the height reaches 25.
            DrawColoredPolygon(fragment.DrawPoints, new Color(0.04f, 0.025f, 0.045f,
                (0.12f + Math.Clamp(fragment.Height / 25f, 0f, 0.13f)) * alpha), fragment.Uvs, _texture);
            for (int i = 0; i < fragment.DrawPoints.Length; i++)
                fragment.DrawPoints[i] += _screenUp * fragment.Height;
            // Between 0.55 s and 1.35 s after release, the shards tint slightly darker and less
            // green and blue, and stay that way.
            float dry = SmoothStep((release - 0.55f) / 0.8f);
            var tint = new Color(1f - dry * 0.18f, 1f - dry * 0.25f, 1f - dry * 0.25f, alpha);
            DrawColoredPolygon(fragment.DrawPoints, tint, fragment.Uvs, _texture);
        }

        foreach (var drop in _droplets)
        {
            if (_age < drop.Delay) continue;
            float phase = _age - drop.Delay;
            // Each droplet is fully opaque for 0.25 s after its delay, then fades out over the
            // next 0.52 s.
            float dropAlpha = 1f - SmoothStep((phase - 0.25f) / 0.52f);
            // The streak behind a droplet grows with its speed, at 0.038 per unit/s, but never
            // exceeds 3.8 times its radius. It shrinks as drag slows the droplet.
            Vector2 trail = drop.Velocity.Normalized() *
                Math.Min(drop.Radius * 3.8f, drop.Velocity.Length() * 0.038f);
            DrawLine(drop.Offset - trail, drop.Offset,
                new Color(_bloodDark, dropAlpha * 0.86f), drop.Radius * 1.35f, true);
            DrawCircle(drop.Offset, drop.Radius, new Color(_bloodDark, dropAlpha * 0.88f));
            DrawCircle(drop.Offset + _screenUp * drop.Radius * 0.22f, drop.Radius * 0.55f,
                new Color(_bloodBright, dropAlpha * 0.76f));
        }

        if (_playerStone)
        {
            // The crystal is a fixed five-point outline, spun by _stoneRotation and carried by
            // _stoneOffset.
            var crystal = new Vector2[]
            {
                new(0f, -6f), new(4.8f, -1f), new(2.5f, 5f),
                new(-3.8f, 4f), new(-5f, -1.5f)
            };
            for (int i = 0; i < crystal.Length; i++)
                crystal[i] = crystal[i].Rotated(_stoneRotation) + _stoneOffset;
            DrawColoredPolygon(crystal, new Color(0.45f, 0.94f, 1f, alpha));
            // Repeats the first point at the end so the outline closes.
            DrawPolyline([.. crystal, crystal[0]],
                new Color(0.08f, 0.56f, 0.72f, alpha), 1.2f, true);
        }
    }

    private void DrawImpactDust(float releaseAge)
    {
        foreach (var puff in _dust)
        {
            // Each puff is visible for 0.58 s, starting at its own delay after release.
            float age = releaseAge - puff.Delay;
            if (age < 0f || age > 0.58f) continue;
            // The alpha follows a half sine, so each puff fades in and then fades out.
            float alpha = MathF.Sin(Math.Clamp(age / 0.58f, 0f, 1f) * MathF.PI);
            // The distance eases out from 3 units toward 3 + Distance as the puff ages.
            Vector2 point = puff.Direction * (3f + (1f - MathF.Exp(-age * 5f)) * puff.Distance);
            float radius = puff.Size * (0.55f + age * 1.2f);
            // Dust uses the blood dark colour mixed 73% toward a fixed colour, so it carries a
            // slight tint from the palette.
            Color dust = _bloodDark.Lerp(new Color("887b6b"), 0.73f);
            DrawCircle(point, radius * 1.4f, new Color(dust, alpha * 0.055f));
            DrawCircle(point, radius, new Color(dust, alpha * 0.10f));
        }
    }

    private void BuildFragments(DeathPresentationRequest request, int count)
    {
        // XORing the seed with a different constant than BuildBlood uses gives the shards and the
        // blood separate, repeatable random streams.
        var random = new DeterministicRandom(request.Seed ^ 0xA341316Cu);
        // For bosses the shattered rectangle is larger than the request size. The UVs below are
        // still computed against request.Size.
        Vector2 half = request.Size * (request.Boss ? 0.62f : 0.5f);
        Vector2 localDirection = request.Direction.Rotated(-request.TextureRotation);
        Vector2 radial = localDirection.LengthSquared() > 0.001f
            ? localDirection.Normalized() : Vector2.FromAngle(random.NextFloat() * MathF.PI * 2f);
        if (request.Partial)
        {
            BuildPartialFragments(request, half, radial, ref random);
            return;
        }
        var sites = BuildShardSites(count, half, ref random);
        float texturePixels = MathF.Max(1f, request.Size.X * request.Size.Y);
        for (int siteIndex = 0; siteIndex < sites.Count; siteIndex++)
        {
            var polygon = new List<Vector2>
            {
                new(-half.X, -half.Y), new(half.X, -half.Y),
                new(half.X, half.Y), new(-half.X, half.Y)
            };
            // Each shard's cell starts as the full rectangle and is cut by the bisector against
            // every other site. This is O(n²) work, which stays small with at most 12 sites.
            // Clipping stops once the polygon falls below 3 points.
            for (int neighbor = 0; neighbor < sites.Count && polygon.Count >= 3; neighbor++)
            {
                if (neighbor == siteIndex) continue;
                ClipToVoronoiCell(polygon, sites[siteIndex], sites[neighbor]);
            }
            if (polygon.Count < 3) continue;
            var (origin, area) = PolygonCentroidAndArea(polygon);
            // A shard whose centroid sits at the centre uses the impact direction as its outward
            // direction.
            Vector2 outward = origin.LengthSquared() > 0.001f ? origin.Normalized() : radial;
            // Directional deaths push shards mostly along the hit direction. Other profiles push
            // them mostly outward from the centre, with a small random sideways bias.
            Vector2 burst = request.Profile == DeathImpactProfile.Directional
                ? (radial * 0.8f + outward * 0.2f).Normalized()
                : (outward + radial.Rotated((random.NextFloat() - 0.5f) * 1.4f) * 0.12f).Normalized();
            float force = request.Partial ? 34f : request.Profile switch
            {
                DeathImpactProfile.Standard => 62f,
                DeathImpactProfile.Directional => 98f,
                DeathImpactProfile.Explosive => 126f,
                _ => 158f
            };
            float sizeFactor = Math.Clamp(area / texturePixels, 0.025f, 0.35f);
            // Smaller-than-average shards fly faster. With 6 shards, a shard covering 1/6 of the
            // area gets sqrt(1) = 1. One covering 1/12 gets sqrt(2) ≈ 1.41, clamped to 1.34.
            float sizeForce = Math.Clamp(MathF.Sqrt((1f / count) / sizeFactor), 0.72f, 1.34f);
            float shardForce = force * sizeForce * (0.82f + random.NextFloat() * 0.32f);

            var local = new Vector2[polygon.Count];
            var uvs = new Vector2[polygon.Count];
            for (int i = 0; i < polygon.Count; i++)
            {
                local[i] = polygon[i] - origin;
                // Maps -half..half onto 0..1, so each polygon samples the matching part of the
                // texture.
                uvs[i] = new Vector2(0.5f + polygon[i].X / request.Size.X,
                    0.5f + polygon[i].Y / request.Size.Y);
            }
            // Arguments in order: local points, UVs, draw buffer, origin, zero offset, launch
            // velocity, zero rotation, spin, drag 2.15–2.9, zero height, lift scaled by impact
            // power and shard size.
            _fragments.Add(new Fragment(local, uvs, new Vector2[local.Length], origin, Vector2.Zero,
                burst.Rotated((random.NextFloat() - 0.5f) * 0.34f) * shardForce,
                0f, (random.NextFloat() - 0.5f) * 6.2f * sizeForce, 2.15f + random.NextFloat() * 0.75f,
                0f, (32f + random.NextFloat() * 30f) * _impactPower * sizeForce));
        }
    }

    private void BuildPartialFragments(DeathPresentationRequest request, Vector2 half,
        Vector2 direction, ref DeterministicRandom random)
    {
        // A partial death chips off three small pentagons placed on an ellipse at 46% of the half
        // extents.
        for (int i = 0; i < 3; i++)
        {
            Vector2 center = Vector2.FromAngle(random.NextFloat() * MathF.PI * 2f);
            var origin = new Vector2(center.X * half.X * 0.46f, center.Y * half.Y * 0.46f);
            float width = 5f + random.NextFloat() * 4f, height = 5f + random.NextFloat() * 4f;
            var points = new[]
            {
                origin + new Vector2(-width * 0.58f, -height * 0.12f),
                origin + new Vector2(-width * 0.18f, -height * 0.58f),
                origin + new Vector2(width * 0.55f, -height * 0.3f),
                origin + new Vector2(width * 0.48f, height * 0.42f),
                origin + new Vector2(-width * 0.3f, height * 0.58f)
            };
            var local = new Vector2[points.Length];
            var uvs = new Vector2[points.Length];
            for (int j = 0; j < points.Length; j++)
            {
                // Keeps chip corners inside the sprite rectangle, so their UVs stay in 0..1.
                points[j] = new Vector2(Math.Clamp(points[j].X, -half.X, half.X),
                    Math.Clamp(points[j].Y, -half.Y, half.Y));
                local[j] = points[j] - origin;
                uvs[j] = new Vector2(0.5f + points[j].X / request.Size.X,
                    0.5f + points[j].Y / request.Size.Y);
            }
            Vector2 impulse = (center * 0.82f + direction * 0.18f).Normalized();
            // Partial chips use a fixed drag of 4.8 and a smaller lift of 18–33, so they settle
            // sooner than full shards.
            _fragments.Add(new Fragment(local, uvs, new Vector2[local.Length],
                origin, Vector2.Zero, impulse * (28f + random.NextFloat() * 18f), 0f,
                (random.NextFloat() - 0.5f) * 4.2f, 4.8f, 0f, 18f + random.NextFloat() * 15f));
        }
    }

    /// <summary>
    /// Places sites on a jittered grid, so the cells come out roughly even. For example, 6 sites on
    /// a square give aspect 1, 3 columns and 2 rows. For 12 sites with aspect 2 there are ceil(sqrt
    /// 24) = 5 columns and 3 rows, with only two sites in the last row.
    /// </summary>
    private static List<Vector2> BuildShardSites(int count, Vector2 half, ref DeterministicRandom random)
    {
        float aspect = MathF.Max(0.55f, half.X * 2f / MathF.Max(1f, half.Y * 2f));
        int columns = Math.Max(2, (int)MathF.Ceiling(MathF.Sqrt(count * aspect)));
        int rows = Math.Max(2, (int)MathF.Ceiling(count / (float)columns));
        var sites = new List<Vector2>(count);
        for (int i = 0; i < count; i++)
        {
            int col = i % columns, row = i / columns;
            float cellWidth = half.X * 2f / columns, cellHeight = half.Y * 2f / rows;
            // Jitter moves each site by up to ±29% of its cell from the cell centre.
            float x = -half.X + (col + 0.5f) * cellWidth
                + (random.NextFloat() - 0.5f) * cellWidth * 0.58f;
            float y = -half.Y + (row + 0.5f) * cellHeight
                + (random.NextFloat() - 0.5f) * cellHeight * 0.58f;
            sites.Add(new Vector2(x, y));
        }
        return sites;
    }

    /// <summary>
    /// Sutherland–Hodgman clipping against the perpendicular bisector of site and other. A point p
    /// is kept when p·(other−site) ≤ (|other|² − |site|²)/2, which is exactly when p is no farther
    /// from site than from other. The polygon must not be empty.
    /// </summary>
    private static void ClipToVoronoiCell(List<Vector2> polygon, Vector2 site, Vector2 other)
    {
        Vector2 normal = other - site;
        float offset = (other.LengthSquared() - site.LengthSquared()) * 0.5f;
        var source = polygon.ToArray();
        polygon.Clear();
        Vector2 previous = source[^1];
        float previousDistance = previous.Dot(normal) - offset;
        foreach (var current in source)
        {
            float currentDistance = current.Dot(normal) - offset;
            bool previousInside = previousDistance <= 0f;
            bool currentInside = currentDistance <= 0f;
            if (previousInside != currentInside)
            {
                float denominator = previousDistance - currentDistance;
                if (MathF.Abs(denominator) > 0.00001f)
                    polygon.Add(previous.Lerp(current, previousDistance / denominator));
            }
            if (currentInside) polygon.Add(current);
            previous = current;
            previousDistance = currentDistance;
        }
    }

    /// <summary>
    /// Shoelace formula. The summed cross products give twice the signed area, so dividing by 3×sum
    /// equals the usual division by 6A. The returned area is always positive.
    /// </summary>
    private static (Vector2 Centroid, float Area) PolygonCentroidAndArea(IReadOnlyList<Vector2> polygon)
    {
        float signedArea = 0f;
        Vector2 centroid = Vector2.Zero;
        for (int i = 0; i < polygon.Count; i++)
        {
            Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
            float cross = a.X * b.Y - b.X * a.Y;
            signedArea += cross;
            centroid += (a + b) * cross;
        }
        if (MathF.Abs(signedArea) < 0.0001f)
            return (polygon.Aggregate(Vector2.Zero, (sum, point) => sum + point) / polygon.Count, 1f);
        centroid /= 3f * signedArea;
        return (centroid, MathF.Abs(signedArea) * 0.5f);
    }

    private void BuildBlood(DeathPresentationRequest request)
    {
        var random = new DeterministicRandom(request.Seed ^ 0xC8013EA4u);
        int count = request.Partial ? 7 : request.Profile switch
        {
            DeathImpactProfile.Standard => 8,
            DeathImpactProfile.Directional => 12,
            DeathImpactProfile.Explosive => 17,
            _ => 22
        };
        // A visual's scale can raise the count, but never above 22. For example, 22 × 1.45 rounds
        // to 32 and is clamped to 22.
        count = Math.Clamp((int)MathF.Round(count * BloodAmountScale(request.VisualId)), 1, 22);
        if (request.Boss) count = Math.Min(18, count);
        Vector2 localDirection = request.Direction.Rotated(-request.TextureRotation);
        Vector2 radial = localDirection.LengthSquared() > 0.001f
            ? localDirection.Normalized() : Vector2.Right;
        for (int i = 0; i < count; i++)
        {
            Vector2 dir = request.Profile == DeathImpactProfile.Directional
                ? radial.Rotated((random.NextFloat() - 0.5f) * 1.05f)
                : Vector2.FromAngle(random.NextFloat() * MathF.PI * 2f);
            bool spatter = request.Profile is DeathImpactProfile.Explosive or DeathImpactProfile.Crushing;
            // In Explosive and Crushing deaths, the last third of the droplets wait 0.13 s. With
            // 17 droplets, 17*2/3 is 11 in integer maths, so droplets 11–16 are delayed.
            spatter = spatter && i >= count * 2 / 3;
            // Launch speed is 36–141 units/s, raised by impact power. The radius is 0.9–2.55,
            // scaled by the effect size up to 1.25.
            _droplets.Add(new Droplet(Vector2.Zero, dir * (36f + random.NextFloat() * 105f)
                * (0.7f + _impactPower * 0.38f), (0.9f + random.NextFloat() * 1.65f)
                * MathF.Min(1.25f, _effectScale), spatter ? 0.13f : 0f));
        }
        if (!request.Partial)
        {
            for (int i = 0; i < 7; i++)
            {
                _dust.Add(new DustPuff(Vector2.FromAngle(random.NextFloat() * MathF.PI * 2f),
                    (13f + random.NextFloat() * 16f) * _impactPower,
                    (4f + random.NextFloat() * 5f) * _effectScale,
                    random.NextFloat() * 0.075f));
            }
        }
        // Only a full player death throws the crystal, which starts a little below the centre.
        if (!_playerStone) return;
        _stoneOffset = new Vector2(0f, 7f);
        _stoneVelocity = Vector2.FromAngle(random.NextFloat() * MathF.PI * 2f) * 105f;
    }

    /// <summary>
    /// Restores every field to the same values the field initializers give, and clears the node
    /// transform. Activate relies on this before setting new values.
    /// </summary>
    private void ResetState()
    {
        _fragments.Clear();
        _droplets.Clear();
        _dust.Clear();
        _texture = null;
        _age = 0f;
        _duration = 0f;
        _compression = 0f;
        _active = false;
        _partial = false;
        _playerStone = false;
        _impactPower = 0f;
        _effectScale = 1f;
        _screenUp = Vector2.Up;
        _stoneOffset = Vector2.Zero;
        _stoneVelocity = Vector2.Zero;
        _stoneRotation = 0f;
        _bloodDark = new Color(0.38f, 0.015f, 0.025f, 1f);
        _bloodBright = new Color(0.72f, 0.025f, 0.035f, 1f);
        Position = Vector2.Zero;
        Rotation = 0f;
    }

    /// <summary>
    /// Cubic ease 3v² − 2v³ on the input clamped to 0..1, so callers can pass unbounded time
    /// ratios.
    /// </summary>
    private static float SmoothStep(float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        return value * value * (3f - 2f * value);
    }

    /// <summary>
    /// Multiplies the base droplet count for specific catalog visuals. Any other visual gets 1.
    /// </summary>
    private static float BloodAmountScale(ushort visualId) => visualId switch
    {
        EclipseTempleContentCatalog.CrescentHunterVisualId => 0.95f,
        EclipseTempleContentCatalog.NightBulwarkVisualId => 1.2f,
        EclipseTempleContentCatalog.VeilSpitterVisualId => 1.1f,
        EclipseTempleContentCatalog.EclipseWeaverVisualId => 0.85f,
        EclipseTempleContentCatalog.TwilightCantorVisualId => 1.05f,
        EclipseTempleContentCatalog.ThresholdWardenVisualId => 1.3f,
        EclipseTempleContentCatalog.HollowSunSovereignVisualId => 1.45f,
        _ => 1f
    };

    /// <summary>
    /// Picks the dark and bright colours for the blood, droplets, dust tint and decals by visual
    /// id.
    /// </summary>
    private static (Color Dark, Color Bright) BloodPalette(ushort visualId, bool player)
        => visualId switch
        {
            EclipseTempleContentCatalog.CrescentHunterVisualId => (new Color("151a43"), new Color("536db3")),
            EclipseTempleContentCatalog.NightBulwarkVisualId => (new Color("12172e"), new Color("40547e")),
            EclipseTempleContentCatalog.VeilSpitterVisualId => (new Color("102f3f"), new Color("45aeb7")),
            EclipseTempleContentCatalog.EclipseWeaverVisualId => (new Color("24184a"), new Color("7963bb")),
            EclipseTempleContentCatalog.TwilightCantorVisualId => (new Color("163743"), new Color("6fc4bc")),
            EclipseTempleContentCatalog.ThresholdWardenVisualId => (new Color("2b2143"), new Color("a08870")),
            EclipseTempleContentCatalog.HollowSunSovereignVisualId => (new Color("100d25"), new Color("7160a4")),
            _ => player ? (new Color("610817"), new Color("b81929"))
                : (new Color("610817"), new Color("b81929"))
        };

    /// <summary>
    /// A mutable record struct. _Process copies it out of the list and stores it back. Points are
    /// relative to Origin, and Offset is the accumulated movement.
    /// </summary>
    private record struct Fragment(
        Vector2[] Points, Vector2[] Uvs, Vector2[] DrawPoints, Vector2 Origin,
        Vector2 Offset, Vector2 Velocity, float Rotation, float AngularVelocity,
        float Drag, float Height, float LiftVelocity, bool Bounced = false);

    /// <summary>
    /// Delay is measured against the full age, including the compression time.
    /// </summary>
    private record struct Droplet(Vector2 Offset, Vector2 Velocity, float Radius, float Delay);
    /// <summary>
    /// Puffs never change after they are built. Only their age-based look is computed in
    /// DrawImpactDust.
    /// </summary>
    private readonly record struct DustPuff(Vector2 Direction, float Distance,
        float Size, float Delay);
}
