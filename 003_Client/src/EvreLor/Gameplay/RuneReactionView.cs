/*
 * Plays a short visual of about 0.66 seconds for one server-reported rune effect event. Activate
 * stores the event and the shared render clock, places the node at the source and hides it.
 * _Process waits until the render tick reaches the event's unwrapped server tick, then advances
 * elapsed time and requests redraws. _Draw paints a growing path toward the target for targeted
 * kinds, then an impact burst. When time runs out the node hides itself, stops processing and
 * raises Finished, after which the same instance can be given a new event through Activate.
 */
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>Compact local visualisation of server-produced Rune outcomes; gameplay is never decided here.</summary>
public partial class RuneReactionView : Node2D
{
    /// <summary>
    /// Shared by all instances and keyed by file name; a null result is cached too, so a missing
    /// asset is looked up only once.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Textures = new();
    private RuneEffectEvent? _effect;
    private NetworkRenderClock? _clock;
    private float _elapsed;
    private float _redrawElapsed;
    private bool _started;
    private Texture2D? _texture;
    /// <summary>
    /// Offset from the node's Position to the target, because drawing uses local coordinates.
    /// </summary>
    private Vector2 _end;
    /// <summary>
    /// Reused point buffers so drawing allocates nothing: 15 points at full detail, 5 in reduced
    /// detail.
    /// </summary>
    private readonly Vector2[] _path = new Vector2[15];
    private readonly Vector2[] _simplePath = new Vector2[5];
    public bool ReducedDetail { get; set; }

    public RuneReactionView()
    {
        // Unshaded so scene lighting does not tint the effect colours.
        Material = new CanvasItemMaterial { LightMode = CanvasItemMaterial.LightModeEnum.Unshaded };
    }

    public RuneEffectEvent? Effect => _effect;
    public event Action<RuneReactionView>? Finished;

    public void Activate(RuneEffectEvent effect, NetworkRenderClock clock)
    {
        _effect = effect; _clock = clock; _elapsed = 0; _redrawElapsed = 0; _started = false;
        Position = ToGodot(effect.SourcePosition);
        _end = ToGodot(effect.TargetPosition) - Position;
        // Only ComboConsume, and an Explosion with Inferno as either rune, get a texture; every
        // other event is drawn with shapes alone.
        _texture = effect.Kind == RuneEffectKind.ComboConsume || (effect.Kind == RuneEffectKind.Explosion && (effect.PrimaryRune == RuneKind.Inferno || effect.SecondaryRune == RuneKind.Inferno)) ? LoadTexture(TextureName(effect)) : null;
        Visible = false; ZIndex = 18; SetProcess(true); // scheduled start, not early preview
    }

    public override void _Process(double delta)
    {
        if (!_started)
        {
            // The effect stays hidden until the render clock catches up with the event's tick, so
            // it appears in step with the interpolated world.
            if (_clock is null || _clock.RenderTick < _clock.Unwrap(_effect!.Value.ServerTick)) return;
            _started = true; Visible = true;
        }
        _elapsed += (float)delta;
        // This limit must match the duration constant in _Draw, or the fade and the lifetime drift
        // apart.
        if (_elapsed >= 0.66f)
        {
            SetProcess(false); Visible = false; Finished?.Invoke(this); return;
        }
        _redrawElapsed += (float)delta;
        // In reduced detail, redraws are capped near 30 per second; at 144 fps that means one
        // redraw every 5 frames (5/144 ≈ 0.035 s ≥ 1/30).
        if (!ReducedDetail || _redrawElapsed >= 1f / 30f)
        {
            _redrawElapsed = 0;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        if (!_started || _effect is not { } effect || effect.Kind == RuneEffectKind.Cast) return;
        // p runs from 0 to 1 over the lifetime; at p = 0.5, alpha = 0.5^1.4 ≈ 0.38.
        const float duration = 0.66f; float p = Math.Clamp(_elapsed / duration, 0, 1); float alpha = MathF.Pow(1 - p, 1.4f);
        Color color = EffectColor(effect), bright = color.Lerp(Colors.White, 0.78f);
        bool beam = effect.Kind is RuneEffectKind.PrismBranch or RuneEffectKind.ProjectilePierce or RuneEffectKind.ChainNova;
        bool target = effect.Kind is RuneEffectKind.PrismBranch or RuneEffectKind.ProjectilePierce or RuneEffectKind.ChainNova or RuneEffectKind.ComboConsume or RuneEffectKind.ContagionBurn or RuneEffectKind.ContagionMark or RuneEffectKind.ShieldRelease or RuneEffectKind.HealReturn or RuneEffectKind.ContagionSpark;

        if (target && _end.LengthSquared() > 1f)
        {
            Vector2 forward = _end.Normalized(), side = forward.Orthogonal(); float length = _end.Length();
            // The path grows toward the target over 0.16 s for beams and 0.10 s for other targeted
            // kinds.
            float beamProgress = Math.Clamp(_elapsed / (beam ? 0.16f : 0.10f), 0, 1);
            var route = ReducedDetail ? _simplePath : _path;
            route[0] = Vector2.Zero;
            for (int index = 1; index < route.Length; index++)
            {
                // Points are spread evenly along the path and scaled by progress, so the last
                // point sits at beamProgress of the full length.
                float along = index / (float)(route.Length - 1) * beamProgress;
                // Beams bow to one side chosen by the parity of EventId; other kinds wobble point
                // by point, seeded by EventId, so every redraw of the same event has the same
                // shape.
                float shape = beam ? MathF.Sin(along * MathF.PI) * 7f * ((effect.EventId & 1) == 0 ? 1 : -1) : MathF.Sin(along * MathF.PI) * MathF.Sin(index * 2.3f + effect.EventId) * 8f;
                route[index] = forward * length * along + side * shape;
            }
            if (!ReducedDetail) DrawPolyline(route, new Color(color, alpha * 0.12f), beam ? 5 : 8, true);
            DrawPolyline(route, new Color(color, alpha * 0.85f), beam ? 1.7f : 2.8f, true);
            if (!ReducedDetail && !beam) DrawPolyline(route, new Color(bright, alpha), 1.1f, true);
            if (beam) DrawCircle(route[^1], 2.8f, new Color(bright, alpha));
            for (int spore = 0; !ReducedDetail && !beam && spore < 3; spore++)
            {
                // Three spores loop from source to target, offset 0.19 apart and wrapping at 1,
                // with sizes alternating between 2.2 and 3.2.
                float travel = (p * 1.8f + spore * 0.19f) % 1; DrawCircle(_end * travel, 2.2f + spore % 2, new Color(bright, alpha * 0.8f));
            }
        }
        // Targeted effects show their impact only once the path has reached the target.
        if (target && _elapsed < (beam ? 0.16f : 0.10f)) return;

        // Targeted impacts are drawn at the target; all other impacts are drawn at the source.
        Vector2 center = target ? _end : Vector2.Zero;
        if (ReducedDetail)
        {
            DrawCircle(center, 3f, new Color(bright, alpha));
            return;
        }
        if (beam)
        {
            // After arrival, the beam's ring and motes spread outward over 0.22 s.
            float pierce = Math.Clamp((_elapsed - 0.16f) / 0.22f, 0, 1);
            for (int mote = 0; mote < 3; mote++)
            {
                Vector2 direction = Vector2.FromAngle(mote * MathF.Tau / 3 + 0.4f);
                DrawCircle(center + direction * (3 + pierce * 6), 2.2f * alpha, new Color(color, alpha));
            }
            DrawArc(center, 5 + pierce * 7, 0.2f, MathF.Tau - 0.4f, 16, new Color(color, alpha * 0.6f), 1.2f, true);
            DrawCircle(center, 2f * alpha, new Color(bright, alpha)); return;
        }
        // A positive server radius is clamped to 16–230; otherwise 30 is used. Targeted impacts
        // always use 29.
        float radius = effect.Radius > 0 ? Math.Clamp(effect.Radius, 16f, 230f) : 30f;
        if (target) radius = 29;
        if (effect.Kind == RuneEffectKind.Cast) radius = Math.Min(radius, 54f);
        // Scale eases from 0.32 to 1.0 by p = 0.625, then holds there.
        float scale = 0.32f + MathF.Sin(MathF.Min(p * 1.6f, 1) * MathF.PI * .5f) * .68f;
        if (_texture is not null)
        {
            // quad is half the texture's side length, 1.4 times the ring radius; only
            // ProjectilePierce and ChainNova tint the texture.
            float quad = radius * scale * 1.4f; Color aim = effect.Kind is RuneEffectKind.ProjectilePierce or RuneEffectKind.ChainNova ? color : Colors.White;
            DrawTextureRect(_texture, new Rect2(center - Vector2.One * quad, Vector2.One * quad * 2), false, new Color(aim, alpha * .94f));
        }
        DrawArc(center, radius * scale, 0, MathF.Tau, 48, new Color(color, alpha * .88f), 2.4f, true);
        DrawCircle(center, 5 * (1 - p), new Color(bright, alpha));
        RuneBodyDrawing.SecondaryAccent(this, effect.SecondaryRune, center, Vector2.Right, 7);
    }

    /// <summary>
    /// Five kinds have fixed colours; every other kind takes the primary colour of its primary
    /// rune's visual entry.
    /// </summary>
    private static Color EffectColor(RuneEffectEvent effect) => effect.Kind switch
    {
        RuneEffectKind.PrismBranch => new Color("ff8942"),
        RuneEffectKind.ProjectilePierce => new Color("ffc269"),
        RuneEffectKind.ChainNova => new Color("c69aff"),
        RuneEffectKind.ComboConsume => new Color("ffc66c"),
        RuneEffectKind.ShieldRelease => new Color("6ae9b2"),
        _ => VisualCatalog.Ability(RuneDefinition.For(effect.PrimaryRune).VisualId).PrimaryColor,
    };
    private static string TextureName(RuneEffectEvent effect) => effect.Kind switch
    {
        RuneEffectKind.PrismBranch or RuneEffectKind.Explosion => "ember-impact.png",
        RuneEffectKind.ProjectilePierce or RuneEffectKind.ChainNova => "contagion-spore.png",
        RuneEffectKind.ComboConsume or RuneEffectKind.ContagionBurn or RuneEffectKind.ContagionSpark => "arc-impact.png",
        RuneEffectKind.ShieldRelease or RuneEffectKind.ContagionMark or RuneEffectKind.Pull => "ward-impact.png",
        _ when effect.PrimaryRune is RuneKind.FocusPrism or RuneKind.PrismBeam => "crystal-impact.png",
        _ => "arcane-impact.png",
    };
    internal static Texture2D? LoadTexture(string name)
    {
        if (Textures.TryGetValue(name, out var cached)) return cached;
        // The texture is loaded only if the resource exists, so a missing file yields a cached
        // null instead of a load attempt.
        string path = "res://Assets/Abilities/RuneReactionsV1/" + name; var texture = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse) : null; Textures[name] = texture; return texture;
    }
    private static Vector2 ToGodot(NetVector2 value) => new(value.X, value.Y);
}
