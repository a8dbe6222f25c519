/*
 * A Camera2D that follows a target supplied through SetTarget, leading along its velocity and
 * easing toward it each frame, then clamping its center so the view stays inside the active arena
 * plus padding. SetTarget only stores values; _Process applies them. SnapToTarget and
 * ResetToArenaCenter jump without easing, and changing the arena clears _initialized so the next
 * update snaps.
 */
using System;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using Godot;

namespace EvreLor.Presentation;

public partial class TopDownCameraRig : Camera2D
{
    private NetVector2 _targetWorldPosition = ArenaConfig.Default.Center;
    private NetVector2 _targetWorldVelocity;
    private Vector2 _smoothedPosition;
    private Vector2 _lookAhead;
    private bool _initialized;
    private ArenaConfig _activeArena = ArenaConfig.Default;

    public override void _Ready()
    {
        Name = "TopDownCamera";
        Enabled = true;
        Zoom = Vector2.One * ClientPresentationConfig.CameraZoom;
        PositionSmoothingEnabled = false;
        // Priority 110 makes this run after nodes with lower priority values in the same frame.
        ProcessPriority = 110;
        SnapToTarget();
    }

    public override void _Process(double delta) => UpdateCamera((float)delta, false);

    public void SetTarget(NetVector2 worldPosition, NetVector2 worldVelocity)
    {
        // A non-finite position is ignored and the last one kept; a non-finite velocity becomes
        // zero.
        if (worldPosition.IsFinite) _targetWorldPosition = worldPosition;
        _targetWorldVelocity = worldVelocity.IsFinite ? worldVelocity : NetVector2.Zero;
    }

    public void SnapToTarget() { _initialized = false; UpdateCamera(0f, true); }
    public void ResetToArenaCenter(){ _targetWorldPosition=_activeArena.Center; _targetWorldVelocity=NetVector2.Zero; _lookAhead=Vector2.Zero; SnapToTarget(); }
    public void SetTownPresentation(bool inTown)=>SetPresentationArena(inTown?TownDefinition.Default.Geometry.Arena:DungeonGeometryDefinition.Default.Arena,inTown);
    public void SetPresentationArena(ArenaConfig arena,bool inTown){Zoom=Vector2.One*(inTown?ClientPresentationConfig.TownCameraZoom:ClientPresentationConfig.CameraZoom);_activeArena=arena;_initialized=false;}

    private void UpdateCamera(float delta, bool snap)
    {
        Vector2 target = new(_targetWorldPosition.X, _targetWorldPosition.Y);
        Vector2 velocity = new(_targetWorldVelocity.X, _targetWorldVelocity.Y);
        // The lead is a fixed 32 pixels in the direction of motion whatever the speed; the
        // threshold avoids normalizing near-zero velocities.
        Vector2 desiredLookAhead = (velocity.LengthSquared() > 0.0001f ? velocity.Normalized() : Vector2.Zero)
            * ClientPresentationConfig.CameraLookAheadDistance;
        // Exponential blend that is independent of frame rate; at delta 1/60 this gives 1 -
        // exp(-0.1) ≈ 0.095 per frame.
        float leadT = snap ? 1f : 1f - Mathf.Exp(-ClientPresentationConfig.CameraLookAheadResponse * delta);
        _lookAhead = _lookAhead.Lerp(desiredLookAhead, leadT);
        Vector2 desired = target + ClientPresentationConfig.CameraBaseOffset + _lookAhead;
        if (!_initialized || snap)
        {
            _smoothedPosition = desired;
            _initialized = true;
        }
        else
        {
            // At speed 8 and delta 1/60, each frame covers about 12.5% of the remaining distance.
            float smoothingT = 1f - Mathf.Exp(-ClientPresentationConfig.CameraSmoothingSpeed * delta);
            _smoothedPosition = _smoothedPosition.Lerp(desired, smoothingT);
        }

        // Only the output is clamped, so _smoothedPosition keeps easing freely toward the target.
        Position = ClampCameraCenter(_smoothedPosition);
    }

    private Vector2 ClampCameraCenter(Vector2 desired)
    {
        ArenaConfig arena = _activeArena;
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        // The floor prevents division by zero.
        Vector2 zoom = new(Mathf.Max(Zoom.X, 0.001f), Mathf.Max(Zoom.Y, 0.001f));
        // Visible world size is the viewport divided by zoom; e.g. 1280x720 at zoom 0.9 gives a
        // half view of about 711x400.
        Vector2 halfWorldView = viewportSize / zoom * 0.5f;
        Vector2 min = new Vector2(arena.Min.X, arena.Min.Y)
            - ClientPresentationConfig.CameraActorSafetyPadding + halfWorldView;
        Vector2 max = new Vector2(arena.Max.X, arena.Max.Y)
            + ClientPresentationConfig.CameraActorSafetyPadding - halfWorldView;
        Vector2 arenaCenter = new(arena.Center.X, arena.Center.Y);
        // If the padded arena is narrower than the view on an axis, that axis centers on the
        // arena.
        float x = min.X > max.X ? arenaCenter.X : Math.Clamp(desired.X, min.X, max.X);
        float y = min.Y > max.Y ? arenaCenter.Y : Math.Clamp(desired.Y, min.Y, max.Y);
        return new Vector2(x, y);
    }
}
