/*
 * Builds decorative settlement scenery for Godot: a tree canopy that fades when visible actors
 * stand near it, leaf motes drawn around some trees, and an animated campfire. Each view adds
 * elapsed time to its own age in _Process and derives sway, flicker and particle positions from
 * that age plus a phase taken from its index, so neighbouring instances don't move in step. The
 * tree draws its shadow and flecks once but changes canopy alpha every frame, while the motes and
 * the fire limit QueueRedraw to fixed rates. When a texture is null, the views draw simple shapes
 * instead.
 */
using Godot;
using System;

namespace EvreLor.Gameplay;

public partial class TownTreeView : Node2D
{
    private readonly Texture2D? _texture;
    private readonly float _phase;
    private double _age;
    private Node2D? _canopy;
    private float _proximityTimer;
    private float _canopyOpacity = 0.97f;
    private float _desiredOpacity = 0.97f;

    public TownTreeView(Texture2D? texture, int index)
    {
        _texture = texture;
        // The phase is spaced by index, so index 3 gives 2.19. _Ready later divides by 0.73 to get
        // the index back.
        _phase = index * 0.73f;
    }

    public override void _Ready()
    {
        // The sprite is scaled to fit 164 by 164 units whatever the texture size, and MathF.Max
        // avoids dividing by a zero dimension. The starting alpha of 0.97 matches _canopyOpacity.
        _canopy = _texture is null
            ? new FallbackTownCanopy()
            : new Sprite2D
            {
                Texture = _texture,
                Material = new ShaderMaterial { Shader = CanopyEdgeShader },
                Scale = new Vector2(164f / MathF.Max(1f, _texture.GetWidth()),
                    164f / MathF.Max(1f, _texture.GetHeight())),
                Modulate = new Color(0.84f + 0.02f * MathF.Sin(_phase), 0.88f, 0.80f + 0.02f * MathF.Cos(_phase), 0.97f),
            };
        AddChild(_canopy);
        // Z index 1 draws the canopy above the shadow and flecks that this node draws in _Draw.
        _canopy.ZIndex = 1;
        // This recovers the index from the phase, so 2.19 / 0.73 rounds to 3 and 3 % 3 is 0. Trees
        // with index 0, 3, 6 and so on get motes, and the rounding absorbs float error.
        if ((int)MathF.Round(_phase / 0.73f) % 3 == 0)
            AddChild(new TownLeafMotesView(_phase) { Name = "CanopyLeaves", ZIndex = -1 });
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _age += delta;
        if (_canopy is null) return;
        _canopy.Rotation = MathF.Sin((float)_age * 0.5f + _phase) * 0.006f;
        // The sibling scan runs once every 0.12 seconds rather than every frame. Each scan resets
        // the target to full opacity, and the closest visible actor then lowers it.
        _proximityTimer -= (float)delta;
        if (_proximityTimer <= 0f)
        {
            _proximityTimer = 0.12f;
            _desiredOpacity = 0.97f;
            foreach (var node in GetParent().GetChildren())
            {
                if (node is not TopDownActorView actor || !actor.Visible) continue;
                float distance = GlobalPosition.DistanceTo(actor.GlobalPosition);
                // Proximity is 0 beyond 126 units and reaches 1 at 80 units or closer. For
                // example, a distance of 103 gives 23 / 46 = 0.5, so the target becomes 0.97 -
                // 0.175 = 0.795. The lowest possible target is 0.62.
                float proximity = Mathf.Clamp((126f - distance) / 46f, 0f, 1f);
                _desiredOpacity = MathF.Min(_desiredOpacity, 0.97f - 0.35f * proximity);
            }
        }
        // The factor 1 - e^(-10·delta) makes the fade independent of frame rate. At 60 fps it
        // closes about 15% of the remaining gap each frame.
        _canopyOpacity = Mathf.Lerp(_canopyOpacity,
            _desiredOpacity, 1f - MathF.Exp(-(float)delta * 10f));
        // Only the alpha is replaced, so the tint set in _Ready is kept.
        var colour = _canopy.Modulate;
        colour.A = _canopyOpacity;
        _canopy.Modulate = colour;
    }

    public override void _Draw()
    {
        // Two flattened, offset translucent circles form the ground shadow. The transform is reset
        // before the flecks are drawn.
        DrawSetTransform(new Vector2(13f, 16f), -0.12f, new Vector2(1.34f, 0.42f));
        DrawCircle(Vector2.Zero, 51f, new Color(0.02f, 0.05f, 0.04f, 0.09f));
        DrawSetTransform(new Vector2(5f, 8f), 0f, new Vector2(1.02f, 0.72f));
        DrawCircle(Vector2.Zero, 52f, new Color(0.02f, 0.05f, 0.04f, 0.20f));
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        for (int i = 0; i < 9; i++)
        {
            // Stepping by about 2.4 radians (the golden angle) spreads the nine flecks around the
            // canopy without clustering, on rings of radius 58 to 82.
            float angle = i * 2.39996f + _phase;
            Vector2 center = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (58f + (i % 4) * 8f);
            Vector2 dir = new Vector2(MathF.Cos(angle + 0.7f), MathF.Sin(angle + 0.7f));
            Vector2 side = new(-dir.Y, dir.X);
            DrawColoredPolygon(new[] { center - dir * 3.5f, center + side * 1.6f,
                center + dir * 3.5f, center - side * 1.6f },
                new Color(0.43f, 0.43f + (i % 3) * 0.02f, 0.26f, 0.28f));
        }
    }

    /// <summary>
    /// A single static shader is shared by every textured canopy. It blends texels whose four
    /// neighbours are mostly transparent toward a dark green, and it fades texels that are nearly
    /// transparent.
    /// </summary>
    private static readonly Shader CanopyEdgeShader = new()
    {
        Code = """
shader_type canvas_item;
varying vec4 sprite_tint;
void vertex() { sprite_tint = COLOR; }
void fragment() {
    vec4 texel = texture(TEXTURE, UV);
    vec2 step_uv = TEXTURE_PIXEL_SIZE;
    float inside = min(min(texture(TEXTURE, UV + vec2(step_uv.x, 0.0)).a,
                           texture(TEXTURE, UV - vec2(step_uv.x, 0.0)).a),
                       min(texture(TEXTURE, UV + vec2(0.0, step_uv.y)).a,
                           texture(TEXTURE, UV - vec2(0.0, step_uv.y)).a));
    // A soft foliage-coloured edge removes the pale alpha fringe of
    // the original cutout without adding a hard halo or changing it.
    float edge = 1.0 - smoothstep(0.12, 0.90, inside);
    texel.rgb = mix(texel.rgb, vec3(0.15, 0.22, 0.15), edge * 0.88);
    texel.a *= smoothstep(0.01, 0.32, texel.a);
    COLOR = texel * sprite_tint;
}
"""
    };

    private sealed partial class FallbackTownCanopy : Node2D
    {
        public override void _Ready() => QueueRedraw();
        public override void _Draw()
        {
            DrawCircle(Vector2.Zero, 47f, new Color("365941"));
            DrawCircle(new Vector2(-18f, -6f), 30f, new Color("55754d"));
            DrawCircle(new Vector2(19f, 7f), 27f, new Color("75895a"));
        }
    }
}

/// <summary>Drifting leaf motes, redrawn at a reduced rate.</summary>
public partial class TownLeafMotesView : Node2D
{
    /// <summary>
    /// The motes redraw 12 times a second. _age still grows every frame, so each redraw places the
    /// motes at their current positions.
    /// </summary>
    private const float RedrawInterval = 1f / 12f;
    private readonly float _phase;
    private double _age;
    private float _redrawElapsed;

    public TownLeafMotesView(float phase) => _phase = phase;

    public override void _Process(double delta)
    {
        _age += delta;
        _redrawElapsed += (float)delta;
        if (_redrawElapsed < RedrawInterval) return;
        // The modulo keeps the time left over past the interval, so the average rate stays near 12
        // redraws a second.
        _redrawElapsed %= RedrawInterval;
        QueueRedraw();
    }

    public override void _Draw()
    {
        for (int i = 0; i < 3; i++)
        {
            // t runs from 0 to 1 and then wraps, moving each mote down and to the right. Because
            // alpha is sin(t·π), the mote is invisible at the moment it jumps back.
            float t = ((float)_age * 0.075f + i * 0.31f + _phase) % 1f;
            var origin = new Vector2(-54f + i * 42f + t * 27f,
                -42f + i * 17f + t * 87f + MathF.Sin(t * 8f + _phase) * 7f);
            float angle = t * 5f + i;
            var forward = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            var side = new Vector2(-forward.Y, forward.X);
            float alpha = MathF.Sin(t * MathF.PI) * 0.42f;
            DrawColoredPolygon(new[] { origin - forward * 2.7f, origin + side * 1.2f,
                origin + forward * 2.7f, origin - side * 1.2f }, new Color(0.65f, 0.64f, 0.38f, alpha));
        }
    }
}

/// <summary>Animated campfire with a warm light, pulsing glow and rising sparks.</summary>
public partial class TownCampfireView : Node2D
{
    private const float RedrawInterval = 1f / 30f;
    private readonly Texture2D? _texture;
    private readonly float _phase;
    private double _age;
    private float _redrawElapsed;

    public TownCampfireView(Texture2D? texture, int index)
    {
        _texture = texture;
        _phase = index * 1.37f;
    }

    public override void _Ready()
    {
        float phase = _phase;
        AddChild(new LightweightEnvironmentLight2D(new Color("ff9a4a"), 182f, 0.48f, 0.11f, phase)
        {
            Name = "WarmLight",
            Position = new Vector2(0f, -4f),
        });
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _age += delta;
        _redrawElapsed += (float)delta;
        if (_redrawElapsed < RedrawInterval) return;
        _redrawElapsed %= RedrawInterval;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The pulse swings between 0.73 and 0.97 and scales both glow circles and the fallback
        // flames.
        float pulse = 0.85f + MathF.Sin((float)_age * 7f + _phase) * 0.12f;
        DrawCircle(Vector2.Zero, 42f * pulse, new Color(1f, 0.35f, 0.08f, 0.035f));
        DrawCircle(Vector2.Zero, 27f * pulse, new Color(1f, 0.55f, 0.12f, 0.055f));
        if (_texture is not null)
            DrawTextureRect(_texture, new Rect2(-43f, -43f, 86f, 86f), false,
                new Color(1f, 0.94f + pulse * 0.04f, 0.90f, 0.98f));
        else
        {
            DrawLine(new Vector2(-17f, 10f), new Vector2(17f, -5f), new Color("5b3a29"), 8f, true);
            DrawLine(new Vector2(-16f, -5f), new Vector2(17f, 10f), new Color("68432e"), 8f, true);
            DrawCircle(new Vector2(0f, -6f), 12f * pulse, new Color("f36a32"));
            DrawCircle(new Vector2(1f, -10f), 7f * pulse, new Color("ffc857"));
        }
        for (int i = 0; i < 3; i++)
        {
            // Each spark rises 30 units while shrinking to zero radius, then wraps back to the
            // base when t returns to 0. Each spark also has a slightly different speed.
            float t = ((float)_age * (0.52f + i * 0.08f) + i * 0.31f + _phase) % 1f;
            DrawCircle(new Vector2(MathF.Sin(t * 9f + i) * 8f, -15f - t * 30f), 1.8f * (1f - t), new Color("ffbf58"));
        }
    }
}
