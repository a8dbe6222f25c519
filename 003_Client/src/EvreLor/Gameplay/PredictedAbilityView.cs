/*
 * Draws a local-only preview of a predicted ability cast on a Godot Node2D. The view is built from
 * an AbilityCommand and resolves its visual, body texture and nova radius through the catalogs.
 * Each frame it advances its life by a clamped, paced delta, follows the live caster or
 * beam-muzzle samplers, fades once resolved, and asks for a redraw. Drawing either shows one cell
 * of the body texture strip, when a texture loaded, or falls back to arcs, lines and rune helpers
 * chosen by visual id. The Finished event is raised when the life reaches the active duration or
 * on DismissImmediately, and the node then queues itself for deletion.
 */
using System;
using Godot;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace EvreLor.Gameplay;

/// <summary>Draw-based signature rune and burst-fragment visuals.</summary>
internal static class AbilityPresentationDrawing
{
    /// <summary>
    /// Color is a struct, so setting A here changes only the copy that is returned and leaves the
    /// caller's colour alone; Ink(red, 0.5f) gives red at alpha 0.5.
    /// </summary>
    internal static Color Ink(Color color, float alpha)
    {
        color.A = alpha;
        return color;
    }

    public static void NovaRune(CanvasItem canvas, AbilityVisualDefinition visual, float radius,
        float progress, float fade, bool burst)
    {
        // Only visual ids 201, 210, 216 and 227 get a nova rune; any other id returns without
        // drawing.
        if (visual.VisualId is not (201 or 210 or 216 or 227)) return;
        // A burst uses a fixed 0.84 alpha; otherwise alpha climbs from 0.22 to 0.47 with progress,
        // so fade 1 at progress 0.5 gives 0.345.
        Color ink = Ink(visual.SecondaryColor, fade * (burst ? 0.84f : 0.22f + progress * 0.25f));
        // Fraction of the radius where each mark is centred: during a burst it moves out from 0.35
        // to 0.83 as progress goes from 0 to 1, otherwise it stays at 0.42.
        float inner = burst ? 0.35f + progress * 0.48f : 0.42f;
        // 201 gets six marks; 210 and 216 get four.
        int spokes = visual.VisualId == 201 ? 6 : 4;
        // 227 draws three arcs instead of spoke marks and returns before the spoke loop.
        if (visual.VisualId == 227)
        {
            for (int i = 0; i < 3; i++)
            {
                // Arc starts are a third of a turn apart, offset by -π/2 so the first starts
                // straight up, since Godot's y axis points down.
                float start = i * Mathf.Tau / 3f - Mathf.Pi / 2f;
                // During a burst the arcs pull inward from 0.57 to 0.29 of the radius as progress
                // reaches 1.
                float arcRadius = radius * (burst ? 0.57f - progress * 0.28f : 0.5f);
                canvas.DrawArc(Vector2.Zero, arcRadius, start, start + 1.18f, 14, ink, 1.6f, true);
                Vector2 head = Vector2.FromAngle(start + 1.18f);
                // A short line from each arc's end, turned 0.18 rad and pulled 9 units inward,
                // puts a tick on the arc's tip.
                canvas.DrawLine(head * arcRadius, head.Rotated(0.18f) * (arcRadius - 9f), ink, 1.6f, true);
            }
            return;
        }
        for (int i = 0; i < spokes; i++)
        {
            // Marks are spaced evenly around the circle, the first pointing straight up.
            Vector2 outward = Vector2.FromAngle(i * Mathf.Tau / spokes - Mathf.Pi / 2f);
            Vector2 tangent = outward.Orthogonal();
            // Each mark is centred on the circle of radius × inner, with tangent used for its
            // width and bends.
            Vector2 center = outward * radius * inner;
            if (visual.VisualId == 201)
            {
                // A burst lengthens the spoke from 11 to 18 while its half width narrows from 3.5
                // to 2.1.
                float spokeLength = burst ? 11f + progress * 7f : 12f;
                float halfWidth = burst ? 3.5f * (1f - progress * 0.4f) : 2.7f;
                // Four points make a diamond: back end, one side, front tip, other side, filled
                // with the primary colour at 0.68 of the line alpha.
                canvas.DrawColoredPolygon(new[] { center - outward * spokeLength, center + tangent * halfWidth,
                    center + outward * spokeLength, center - tangent * halfWidth },
                    Ink(visual.PrimaryColor, ink.A * 0.68f));
                canvas.DrawLine(center - outward * spokeLength * 0.5f, center + outward * spokeLength, ink, 1.25f, true);
            }
            else if (visual.VisualId is 216 or 221)
            {
                // The bend point sits 10 units out and 6 to the side, so the two segments form a
                // kinked stroke from 10 inward to 24 outward.
                Vector2 bendPoint = center + outward * 10f + tangent * 6f;
                canvas.DrawLine(center - outward * 10f, bendPoint, ink, 1.4f, true);
                canvas.DrawLine(bendPoint, center + outward * 24f - tangent * 3f, ink, 1.4f, true);
                if (visual.VisualId == 221)
                    canvas.DrawArc(center + outward * 24f - tangent * 3f, 3f, 0f, Mathf.Tau, 10, ink, 1f, true);
            }
            else
            {
                // Given the early return and the 227 branch, only 210 reaches this two-segment
                // stroke.
                Vector2 pivot = center + tangent * 5f;
                canvas.DrawLine(center - outward * 10f, pivot, ink, 1.8f, true);
                canvas.DrawLine(pivot, center + outward * 17f - tangent * 3f, ink, 1.25f, true);
            }
        }
    }

    public static void BeamRune(CanvasItem canvas, AbilityVisualDefinition visual, Vector2 direction,
        float length, float age, float fade, float stacks)
    {
        // Beams shorter than 12 units draw no rune at all.
        if (length < 12f) return;
        Vector2 side = direction.Orthogonal();
        Color ink = Ink(visual.SecondaryColor, fade * 0.7f);
        // A small arc of radius 4.8 at the origin faces along the beam, spanning 1.1 rad to each
        // side.
        canvas.DrawArc(Vector2.Zero, 4.8f, direction.Angle() - 1.1f, direction.Angle() + 1.1f, 10,
            Ink(visual.PrimaryColor, fade * 0.65f), 1.3f, true);
        if (visual.VisualId is 203 or 208 or 214)
        {
            // For 203 the mark count grows with stacks, and the cast truncates: stacks 1.4 gives 1
            // + (int)2.8 = 3 marks; 208 and 214 get 2.
            int marks = visual.VisualId == 203 ? 1 + (int)(stacks * 2f) : 2;
            for (int i = 0; i < marks; i++)
            {
                // Marks sit at 15, 28, 41… units along the beam, capped at 5 short of its end;
                // with length 30 the second mark lands at 25, not 28.
                Vector2 anchor = direction * Mathf.Min(length - 5f, 15f + i * 13f);
                float halfWidth = visual.VisualId == 214 ? 3.2f : 4.4f;
                // The two lines meet at the forward point, making a chevron that points along the
                // beam.
                canvas.DrawLine(anchor - direction * 3f - side * halfWidth, anchor + direction * 3f, ink, 1f, true);
                canvas.DrawLine(anchor + direction * 3f, anchor - direction * 3f + side * halfWidth, ink, 1f, true);
            }
        }
        if (visual.VisualId == 224)
            for (int i = 0; i < 2; i++)
            {
                // Travel runs from 0 to 1 at 0.85 cycles per unit of age, and the two dashes are
                // half a cycle apart.
                float travel = (age * 0.85f + i * 0.5f) % 1f;
                // Using 1 - travel makes each dash start at the beam's far end and move back
                // toward the origin.
                Vector2 position = direction * length * (1f - travel);
                canvas.DrawLine(position, position + direction * 7f,
                    Ink(visual.SecondaryColor, fade * 0.58f), 1.8f, true);
            }
    }

    public static void MeteorRune(CanvasItem canvas, AbilityVisualDefinition visual, Vector2 center,
        float body, float opacity)
    {
        // Only ids 205, 211, 217, 222 and 229 draw a meteor rune.
        if (visual.VisualId is not (205 or 211 or 217 or 222 or 229)) return;
        Color ink = Ink(visual.SecondaryColor, opacity * 0.82f);
        // fall points at -0.7 rad, up and to the right on screen; graze is perpendicular to it.
        Vector2 fall = Vector2.FromAngle(-0.7f), graze = fall.Orthogonal();
        if (visual.VisualId is 211 or 217)
        {
            // 211 and 217 get a cross of two strokes sized by body.
            canvas.DrawLine(center - fall * body * 0.4f, center + fall * body * 0.53f, ink, 1.7f, true);
            canvas.DrawLine(center - graze * body * 0.35f, center + graze * body * 0.35f, ink, 1.5f, true);
            // 217 adds a partial ring from 0.3 to 2.2 rad.
            if (visual.VisualId == 217)
                canvas.DrawArc(center, body * 0.45f, 0.3f, 2.2f, 12, ink, 1.2f, true);
        }
        else
        {
            // 205, 222 and 229 get a stroke bent through a point pushed 0.1 body along graze.
            canvas.DrawLine(center - fall * body * 0.6f, center + graze * body * 0.1f, ink, 1.4f, true);
            canvas.DrawLine(center + graze * body * 0.1f, center + fall * body * 0.55f, ink, 1.4f, true);
            // 229 adds a vertical stroke above and left of the centre, 0.6 body long.
            if (visual.VisualId == 229)
                canvas.DrawLine(center + new Vector2(-body * 0.55f, -body * 0.7f),
                    center + new Vector2(-body * 0.55f, -body * 1.3f),
                    Ink(visual.PrimaryColor, opacity * 0.48f), 2f, true);
        }
    }

    /// <summary>Bounded, view-owned burst fragments; never gameplay, pooled projectile, or physics state.</summary>
    public static void BurstFragments(CanvasItem canvas, AbilityVisualDefinition visual,
        float radius, float progress, int count)
    {
        // Quadratic fade: progress 0.5 gives 0.25, and past progress 0.9 the fade is under 0.01,
        // so nothing is drawn.
        float fade = (1f - progress) * (1f - progress);
        if (fade < 0.01f) return;
        // Ease-out expansion: progress 0.5 already gives 0.75 of the spread.
        float expandProgress = 1f - MathF.Pow(1f - progress, 2f);
        for (int i = 0; i < count; i++)
        {
            // Each fragment's angle steps by a fixed 2.39996 rad from 0.35, so neighbouring
            // indices are spread around the circle instead of bunched together.
            Vector2 outward = Vector2.FromAngle(i * 2.39996f + 0.35f);
            Vector2 tangent = outward.Orthogonal();
            // Fragments start at 0.24 of the radius and spread to 0.70 (even index) or 0.82 (odd
            // index).
            Vector2 center = outward * radius * (0.24f + expandProgress * (0.46f + (i % 2) * 0.12f));
            // Base lengths of 2.2, 2.9 or 3.6 by index mod 3 shrink to half as progress reaches 1;
            // a count of zero or less draws nothing.
            float length = (2.2f + (i % 3) * 0.7f) * (1f - progress * 0.5f);
            canvas.DrawColoredPolygon(new[] { center - outward * length, center + tangent * length * 0.6f,
                center + outward * length * 1.7f, center - tangent * length * 0.6f },
                Ink(visual.PrimaryColor, fade * 0.82f));
            canvas.DrawLine(center, center + outward * length * 1.5f,
                Ink(visual.SecondaryColor, fade * 0.72f), 1f, true);
        }
    }
}

/// <summary>
/// Timing of a predicted cast: its body art plays once over the active duration, each
/// strip cell blending over <see cref="ClientFrames.BlendSubdivisions"/> sub-frames.
/// </summary>
internal static class GnAnimationClock
{
    /// <summary>
    /// Sets both the point where the view finishes and the denominator of draw progress.
    /// </summary>
    public const float ActiveDurationSeconds = 0.6f;
    /// <summary>Length the art was authored for; equal to the active duration, so it plays unscaled.</summary>
    public const float GnDurationSeconds = 0.6f;
    /// <summary>
    /// 8 cells × 4 blend steps gives 32 sub-frames across the active duration.
    /// </summary>
    public const int SubFrameSteps = 8 * ClientFrames.BlendSubdivisions;

    /// <summary>
    /// With both durations at 0.6 this returns seconds unchanged; only a difference between them
    /// would scale time.
    /// </summary>
    public static float Advance(float seconds) => seconds * GnDurationSeconds / ActiveDurationSeconds;

    /// <summary>
    /// Index of the last strip cell, never below 0, so strips of 0 or 1 frames both give 0.
    /// </summary>
    public static int LastComposableCell(int sourceFrames) => Math.Max(0, sourceFrames - 1);

    /// <summary>Top-left of the strip cell shown at <paramref name="subFrame"/>, drawn centred on <paramref name="offset"/>.</summary>
    public static Vector2 ComposeFrame(AbilityVisualDefinition visual, Texture2D texture, Vector2 offset, Rect2 area,
        float scale, Color tint, float fade, bool loop, int sourceFrames, Texture2D? trace = null, int subFrame = 0)
    {
        // Only returns a position and issues no draw call; a frame count of zero or less counts as
        // one cell.
        int frames = Math.Max(1, sourceFrames);
        int cell = subFrame / ClientFrames.BlendSubdivisions;
        // Sub-frame 9 gives cell 2; with 8 frames, cell 10 clamps to 7 when not looping and wraps
        // to 2 when looping.
        cell = loop ? cell % frames : Math.Min(cell, frames - 1);
        Vector2 cellSize = new(area.Size.X / frames, area.Size.Y);
        // For an 800×100 strip of 8 frames at scale 1 and offset zero, cell 2 yields (200,0) -
        // (50,50) = (150,-50).
        return area.Position + new Vector2(cellSize.X * cell, 0f) + offset - cellSize * scale * 0.5f;
    }

    /// <summary>Draws the first strip cell centred on <paramref name="offset"/>, tinted and faded.</summary>
    public static void DrawMechanism(CanvasItem canvas, AbilityVisualDefinition visual, Texture2D texture, Vector2 offset,
        Rect2 area, float scale, Color tint, float fade, bool loop, int sourceFrames)
    {
        // Cell width is the strip width over the frame count, with zero or negative counts treated
        // as one.
        Vector2 cellSize = new(area.Size.X / Math.Max(1, sourceFrames), area.Size.Y);
        // The destination is the scaled cell centred on offset; the source is the cell at
        // area.Position, tinted halfway to white at fade alpha.
        canvas.DrawTextureRectRegion(texture, new Rect2(offset - cellSize * scale * 0.5f, cellSize * scale),
            new Rect2(area.Position, cellSize), AbilityPresentationDrawing.Ink(tint.Lerp(Colors.White, 0.5f), fade));
    }
}

internal static class ClientFrames
{
    /// <summary>
    /// Each strip cell is split into four sub-frames for blend timing.
    /// </summary>
    public const int BlendSubdivisions = 4;
}

/// <summary>Frame pacing shared by local presentation: a hitch never skips a whole cast.</summary>
internal static class SimulationClock
{
    /// <summary>
    /// Negative deltas become 0 and long frames are capped at 0.1 s, so a 0.5 s hitch advances only
    /// 0.1 s and a 0.6 s cast needs at least six frames.
    /// </summary>
    public static double Advance(double delta) => Math.Clamp(delta, 0d, 0.1d);
}

/// <summary>Canvas rendering choices for predicted casts: straight-alpha art on one canvas layer.</summary>
internal static class EfreetCanvasMaterialPolicy
{
    /// <summary>
    /// _Draw reads these values: false here makes androidTrace false, and a count of 1 selects its
    /// single-cell branch.
    /// </summary>
    public static bool UsesPremultipliedPreviewTexture() => false;
    public static int PreviewLayerCount() => 1;
    public static Texture2D AndroidTraceBodyTexture(Texture2D texture) => texture;
}

/// <summary>
/// The sine runs at 12 rad/s, so SelfModulate swings between white and 1.25× white about every 0.52
/// s.
/// </summary>
internal static class ClientRenderPalette
{
    /// <summary>A soft brightness pulse that marks a cast as local prediction.</summary>
    public static void ApplyGalleryPulse(CanvasItem canvas) =>
        canvas.SelfModulate = Colors.White.Lerp(new Color(1.25f, 1.25f, 1.25f), 0.5f + 0.5f * MathF.Sin(Time.GetTicksMsec() / 1000f * 12f));
}

/// <summary>
/// Local-only presentation of a predicted ability cast. It never rewrites the shared body/colors.
/// </summary>
public partial class PredictedAbilityView : Node2D
{
    /// <summary>
    /// The command gives the ability id, sequence, aim and target for the view's whole life.
    /// </summary>
    private readonly AbilityCommand _command;
    private readonly AbilityVisualDefinition _visual;
    /// <summary>
    /// Paced seconds since creation; the view finishes when this reaches the active duration.
    /// </summary>
    private float _life;
    /// <summary>
    /// Alpha multiplier for every draw, 1 until Resolve or DismissImmediately lowers it.
    /// </summary>
    private float _fade = 1f;
    /// <summary>
    /// Set by Resolve; only after that does _fade decay each frame.
    /// </summary>
    private bool _resolved;
    /// <summary>
    /// Null when the catalog has no body texture, which sends _Draw to its procedural branch.
    /// </summary>
    private readonly Texture2D? _bodyTexture;
    /// <summary>
    /// Final radius the nova ring grows to as progress goes from 0 to 1.
    /// </summary>
    private readonly float _novaRadius;
    /// <summary>Optional per-frame muzzle read from the live network beam view so an in-flight
    /// beam keeps drawing from the channeling projectile face instead of the caster's chest.</summary>
    private Func<NetworkAbilityEffectView.BeamMuzzlePose?>? _liveBeamMuzzle;
    /// <summary>Optional per-frame caster position keeps predicted cast marks attached to the caster.
    /// A null sampler falls back to the snapshotted cast-time position.</summary>
    private Func<NetVector2>? _liveOrigin;
    /// <summary>
    /// Unit aim direction, replaced by the live muzzle's direction while that sampler returns a
    /// pose.
    /// </summary>
    private Vector2 _beamDirection;

    public PredictedAbilityView(AbilityCommand command, NetVector2 origin,
        Func<NetworkAbilityEffectView.BeamMuzzlePose?>? liveBeamMuzzle = null,
        Func<NetVector2>? liveOrigin = null, ushort? visualIdOverride = null)
    {
        _command = command;
        _liveBeamMuzzle = liveBeamMuzzle;
        _liveOrigin = liveOrigin;
        // An explicit override wins; otherwise the ability's catalog visual is used, and an
        // unknown ability falls back to id 0.
        ushort visualId = visualIdOverride
            ?? (AbilityCatalog.TryGet(command.AbilityId, out SharedAbilityDefinition definition)
                ? definition.VisualId : (ushort)0);
        _visual = VisualCatalog.Ability(visualId);
        _bodyTexture = VisualCatalog.TryLoadBodyTexture(visualId);
        // 201, 210 and 227 use their rune radii; every other id takes the fire nova radius.
        _novaRadius = visualId switch
        {
            201 => RuneLevelOneConfig.IceNovaRadius,
            210 => RuneLevelOneConfig.VolcanicNovaRadius,
            227 => RuneLevelOneConfig.VortexRadius,
            _ => FireNovaAbilityConfig.Radius
        };
        // Fire nova sits at its target point, the arcane beam at the origin pushed along Aim by
        // the muzzle offset, and anything else at the origin.
        Position = command.AbilityId == AbilityCatalog.FireNovaId ? new Vector2(command.TargetPosition.X, command.TargetPosition.Y)
            : command.AbilityId == AbilityCatalog.ArcaneBeamId ? new Vector2(origin.X + command.Aim.X * ArcaneBeamAbilityConfig.MuzzleOffset, origin.Y + command.Aim.Y * ArcaneBeamAbilityConfig.MuzzleOffset)
            : new Vector2(origin.X, origin.Y);
        _beamDirection = new Vector2(command.Aim.X, command.Aim.Y).Normalized();
    }

    /// <summary>
    /// Raised when the life ends in _Process or from DismissImmediately, in each case just before
    /// QueueFree.
    /// </summary>
    public event Action<PredictedAbilityView>? Finished;
    /// <summary>
    /// Stays 0 until BindEntity sets it.
    /// </summary>
    public uint BoundEntityId { get; private set; }
    public uint Sequence => _command.Sequence;
    public ushort AbilityId => _command.AbilityId;

    public void BindEntity(uint entityId) => BoundEntityId = entityId;

    /// <summary>
    /// Dropping both samplers stops all following, so the view stays where it was last placed.
    /// </summary>
    public void Resolve(bool accepted)
    {
        _resolved = true;
        _liveBeamMuzzle = null;
        _liveOrigin = null;
        // A rejected cast starts at most at 0.55 fade; at 4 per second that reaches 0 in about
        // 0.14 s, against 0.25 s from full fade.
        if (!accepted) _fade = Mathf.Min(_fade, 0.55f);
    }

    public void DismissImmediately()
    {
        // Raise Finished once before the node is released.
        if (IsQueuedForDeletion()) return;
        // Zero fade makes any draw that still happens before release invisible.
        _fade = 0f;
        Finished?.Invoke(this);
        QueueFree();
    }

    /// <summary>Local prediction has no replicated safety bound, so its view lifetime is kept
    /// well beyond the active authored animation duration.</summary>
    private float SafetyLife() => 3f + GnAnimationClock.ActiveDurationSeconds * 2f;

    public override void _Process(double delta)
    {
        // The pulse is set on this node every frame before timing runs.
        ClientRenderPalette.ApplyGalleryPulse(this);
        // Pace the local view by the same stable-time authority as its animation player, not raw delta.
        float paced = GnAnimationClock.Advance((float)SimulationClock.Advance(delta));
        // At a steady 60 fps, 0.0167 s per frame reaches 0.6 after about 36 frames.
        _life += paced;
        // The authored duration is authoritative for the end of the view.
        if (GnAnimationClock.ActiveDurationSeconds > 0f && _life >= GnAnimationClock.ActiveDurationSeconds)
        {
            // Listeners run before the node is queued for release, and returning skips the final
            // redraw.
            Finished?.Invoke(this);
            QueueFree();
            return;
        }
        // Once resolved, fade drops by 4 per paced second and stays at or above 0.
        if (_resolved) _fade = Mathf.Max(_fade - paced * 4f, 0f);
        // The beam follows the live caster plus the muzzle offset, fire nova keeps its target
        // position, and every other ability follows the caster directly.
        if (_command.AbilityId == AbilityCatalog.ArcaneBeamId)
        {
            if (_liveOrigin?.Invoke() is { } livePosition)
                Position = new Vector2(livePosition.X + _command.Aim.X * ArcaneBeamAbilityConfig.MuzzleOffset, livePosition.Y + _command.Aim.Y * ArcaneBeamAbilityConfig.MuzzleOffset);
        }
        else if (_command.AbilityId != AbilityCatalog.FireNovaId)
        {
            // Keep target/direction labels attached to the live predicted caster.
            if (_liveOrigin?.Invoke() is { } livePosition) Position = new Vector2(livePosition.X, livePosition.Y);
        }
        // The muzzle pose overrides the origin placement and also rotates the node; it applies
        // only before Resolve, which clears this sampler.
        if (_command.AbilityId == AbilityCatalog.ArcaneBeamId && _liveBeamMuzzle?.Invoke() is { } beamMuzzle)
        {
            // Keep the predicted bolt and the authoritative beam invariant.
            Position = beamMuzzle.Position;
            _beamDirection = beamMuzzle.Direction;
            Rotation = _beamDirection.Angle();
            // Fade is raised to at least the live beam's fade, so the prediction never looks
            // fainter than the beam it shadows.
            _fade = Mathf.Max(_fade, beamMuzzle.Fade);
        }
        // Requests _Draw for this frame with the updated life, fade and position.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Life 0.3 s gives progress 0.5; the clamp keeps ring radii and sub-frames within range.
        float progress = Mathf.Clamp(_life / GnAnimationClock.ActiveDurationSeconds, 0f, 1f);
        // A loaded body texture selects strip drawing; without one the switch below draws
        // procedural marks.
        bool active = _bodyTexture != null && GnAnimationClock.ActiveDurationSeconds > 0f;
        bool androidTrace = EfreetCanvasMaterialPolicy.UsesPremultipliedPreviewTexture()
            && VisualCatalog.AbilityExpectsEmissiveHotCore(_command.AbilityId);
        if (active)
        {
            // Scale applied to the strip cells on this canvas.
            const float renderScale = 0.19f; // authored full-quality VFX on a 640 px window
            // Lifts the body 92 units above the node's position.
            const float groundLift = 92f;
            Texture2D texture = _bodyTexture!;
            int layers = EfreetCanvasMaterialPolicy.PreviewLayerCount();
            int sourceFrames = VisualCatalog.AbilitySourceFrameCount(_command.AbilityId);
            // Progress 0.5 gives sub-frame 16, which is cell 4.
            int subFrame = (int)MathF.Floor(progress * GnAnimationClock.SubFrameSteps);
            int cell = subFrame / ClientFrames.BlendSubdivisions;
            if (layers >= 2)
            {
                Vector2 current = GnAnimationClock.ComposeFrame(_visual, texture, new Vector2(0f, -groundLift),
                    new Rect2(Vector2.Zero, texture.GetSize()), renderScale, _visual.PrimaryColor, _fade,
                    loop: false, sourceFrames);
                if (androidTrace)
                {
                    DrawCasterContactShadow(this, new Vector2(0f, -2f), 0.54f, _fade);
                    GnAnimationClock.ComposeFrame(_visual, texture, new Vector2(0f, -groundLift),
                        new Rect2(current, texture.GetSize() * renderScale), 1f,
                        VisualCatalog.AbilityHotCoreColor(_command.AbilityId), _fade * 0.72f, loop: false,
                        sourceFrames, EfreetCanvasMaterialPolicy.AndroidTraceBodyTexture(texture));
                }
                // The following sub-frame is composed only while the current cell is before the
                // strip's last.
                if (cell < GnAnimationClock.LastComposableCell(sourceFrames))
                {
                    Vector2 next = GnAnimationClock.ComposeFrame(_visual, texture, new Vector2(0f, -groundLift),
                        new Rect2(Vector2.Zero, texture.GetSize()), renderScale, _visual.PrimaryColor, _fade,
                        loop: false, sourceFrames, subFrame: subFrame + 1);
                    if (androidTrace)
                    {
                        DrawCasterContactShadow(this, new Vector2(0f, -2f), 0.54f, _fade);
                        GnAnimationClock.ComposeFrame(_visual, texture, new Vector2(0f, -groundLift),
                            new Rect2(next, texture.GetSize() * renderScale), 1f,
                            VisualCatalog.AbilityHotCoreColor(_command.AbilityId), _fade * 0.72f, loop: false,
                            sourceFrames, EfreetCanvasMaterialPolicy.AndroidTraceBodyTexture(texture),
                            subFrame: subFrame + 1);
                    }
                }
            }
            else
            {
                // Prediction keeps its ground baseline while retaining the blend timing.
                int frames = Math.Max(1, sourceFrames);
                // For an 800-wide strip of 8 frames, cell 4 starts at x = 400, clamped so it never
                // passes the last cell.
                Vector2 cellOrigin = new(texture.GetSize().X / frames * Math.Min(cell, frames - 1), 0f);
                // DrawMechanism draws the first cell of the area it is given, so starting the area
                // at cellOrigin shows the current cell.
                GnAnimationClock.DrawMechanism(this, _visual, texture,
                    new Vector2(0f, -groundLift), new Rect2(cellOrigin, texture.GetSize()),
                    renderScale, _visual.PrimaryColor, _fade, loop: false, sourceFrames);
            }
        }
        else
        {
        // Draw the ability on the caster so the body effect centers on the player.
        switch (_visual.VisualId)
        {
            // The rune and ring both grow with progress toward _novaRadius, the ring's colour
            // shifting from primary to secondary as it expands.
            case 201:
            case 210:
            case 227:
                // Contact chassis first, then the ring.
                AbilityPresentationDrawing.NovaRune(this, _visual,
                    _novaRadius * progress, progress, _fade, false);
                DrawArc(Vector2.Zero, _novaRadius * progress, 0, Mathf.Tau, 72,
                    _visual.PrimaryColor.Lerp(_visual.SecondaryColor, progress), 6f * _fade);
                // A fixed 18-unit disc at 0.36 fade marks the centre.
                DrawCircle(Vector2.Zero, 18f, AbilityPresentationDrawing.Ink(_visual.SecondaryColor, 0.36f * _fade));
                break;
            // 205 draws only the meteor rune, 34 units across, centred on the node.
            case 205:
                // Presentation only; the predicted marker stays caster-anchored.
                AbilityPresentationDrawing.MeteorRune(this, _visual, Vector2.Zero, 34f, _fade);
                return; // the Egregore body is the content; nothing is drawn on top.
            // A progress ring of radius 24 fills clockwise while a 280-unit line points along the
            // raw aim angle.
            case 114:
                DrawArc(Vector2.Zero, 24f, 0, Mathf.Tau * progress, 48,
                    _visual.PrimaryColor.Lerp(_visual.SecondaryColor, progress), 7f * _fade);
                DrawLine(Vector2.Zero, Vector2.FromAngle(Mathf.Atan2(_command.Aim.Y, _command.Aim.X)) * 280f,
                    AbilityPresentationDrawing.Ink(_visual.PrimaryColor, _fade), 12f, true);
                break;
            // The inner arcs rotate in opposite directions at 14 and 10 rad per unit of progress,
            // each covering 1.7π.
            case 111:
                // Spiral read: soft outer halo, then a counter-rotating pair of arcs.
                DrawCircle(Vector2.Zero, _novaRadius * progress, AbilityPresentationDrawing.Ink(_visual.SecondaryColor, 0.07f * _fade));
                DrawArc(Vector2.Zero, _novaRadius * progress, 0, Mathf.Tau, 96, AbilityPresentationDrawing.Ink(_visual.PrimaryColor, 0.42f * _fade), 4.5f);
                // The duration ratio is 1 while both clock constants are equal.
                DrawArc(Vector2.Zero, _novaRadius * 0.82f * progress, progress * (GnAnimationClock.ActiveDurationSeconds / GnAnimationClock.GnDurationSeconds) * 14f,
                    progress * (GnAnimationClock.ActiveDurationSeconds / GnAnimationClock.GnDurationSeconds) * 14f + Mathf.Pi * 1.7f, 48,
                    AbilityPresentationDrawing.Ink(_visual.SecondaryColor, 0.55f * _fade), 3f);
                DrawArc(Vector2.Zero, _novaRadius * 0.58f * progress, -progress * 10f, -progress * 10f + Mathf.Pi * 1.7f, 36,
                    AbilityPresentationDrawing.Ink(_visual.PrimaryColor, 0.45f * _fade), 2f);
                break;
            // A white vertical stroke above the node, then four crossbars whose width grows from
            // 54 to 184 as y goes from -52 to 50.
            case 112:
                DrawLine(new Vector2(0f, -170f), new Vector2(0f, -48f), AbilityPresentationDrawing.Ink(Colors.White, _fade), 10f, true);
                DrawCrossbar(-52f, 54f, AbilityPresentationDrawing.Ink(_visual.PrimaryColor, _fade));
                DrawCrossbar(-18f, 92f, AbilityPresentationDrawing.Ink(_visual.PrimaryColor, _fade));
                DrawCrossbar(16f, 130f, AbilityPresentationDrawing.Ink(_visual.PrimaryColor, _fade));
                DrawCrossbar(50f, 184f, AbilityPresentationDrawing.Ink(_visual.PrimaryColor, _fade));
                break;
            // 110 and 202 share a plain 34-unit ring; ids with no case here draw nothing.
            case 110:
            case 202:
                DrawArc(Vector2.Zero, 34f, 0, Mathf.Tau, 48, AbilityPresentationDrawing.Ink(_visual.PrimaryColor, _fade), 7f);
                break;
            // 113 draws a full-size contact shadow, a faint 30-unit ring and a short upward
            // stroke.
            case 113:
                // Contact halo, reinforce wash and upward mark.
                DrawCasterContactShadow(this, Vector2.Zero, 1f, _fade);
                DrawArc(Vector2.Zero, 30f, 0, Mathf.Tau, 40, AbilityPresentationDrawing.Ink(_visual.PrimaryColor, 0.3f * _fade), 5f);
                DrawLine(new Vector2(0f, -20f), new Vector2(0f, -52f), AbilityPresentationDrawing.Ink(_visual.SecondaryColor, _fade), 3f, true);
                break;
            // Two crossing diagonals, one in each visual colour.
            case 215:
                DrawLine(new Vector2(-22f, -48f), new Vector2(22f, 48f), AbilityPresentationDrawing.Ink(_visual.PrimaryColor, _fade), 7f);
                DrawLine(new Vector2(22f, -48f), new Vector2(-22f, 48f), AbilityPresentationDrawing.Ink(_visual.SecondaryColor, _fade), 7f);
                break;
        }
        }
    }

    /// <summary>
    /// Horizontal bar of the given width, centred on x = 0 at height y.
    /// </summary>
    private void DrawCrossbar(float y, float width, Color color) =>
        DrawLine(new Vector2(-width * 0.5f, y), new Vector2(width * 0.5f, y), color, 6f, true);

    private static void DrawCasterContactShadow(CanvasItem canvas, Vector2 center, float scale, float fade)
    {
        // Squashing y to 0.42 turns the 30-unit circle into a 30 × 12.6 ellipse at scale 1.
        canvas.DrawSetTransform(center, 0f, new Vector2(1f, 0.42f) * scale);
        canvas.DrawCircle(Vector2.Zero, 30f, new Color(0f, 0f, 0f, 0.28f * fade));
        // Resets to the identity transform so later draws on this canvas are not squashed.
        canvas.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }
}
