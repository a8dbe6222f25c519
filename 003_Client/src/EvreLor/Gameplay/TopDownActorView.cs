/*
 * Renders one networked player as a top-down Godot node. A CharacterVisualFacade child draws the
 * body and a PlayerOverheadPlate child shows name and vitals, while this node's own _Draw paints
 * ability overlays around them. Callers push state in: ApplyWorldState sets position, facing,
 * motion and a sorting depth key, and ApplyAbilityState stores status flags and end ticks that
 * DrawAbilityEffects later compares with the display tick. Redraws are queued when stored state
 * changes, and every frame while an animated flag is set. The downed and full-death modes hide all
 * ability overlays and overwrite the stored flags.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using Godot;

namespace EvreLor.Gameplay;

public partial class TopDownActorView : Node2D
{
    /// <summary>
    /// While any of these flags is set, _Process queues a redraw every frame so overlays driven by
    /// _effectAge keep moving.
    /// </summary>
    private const PlayerStatusFlags AnimatedVisualFlags =
        PlayerStatusFlags.Shielded |
        PlayerStatusFlags.InfernoVolley |
        PlayerStatusFlags.Dashing |
        PlayerStatusFlags.SpawnProtected;

    private readonly CharacterVisualFacade _visual;
    private readonly PlayerOverheadPlate _overheadPlate;
    private Facing4 _presentationFacing;
    private bool _debugColliderVisible;

    private PlayerStatusFlags _statusFlags;
    private ushort _equippedRuneMask;
    private uint _shieldEndsAtTick;
    private uint _ultimateEndsAtTick;
    private uint _dashEndsAtTick;
    private uint _displayTick;
    private Vector2 _worldVelocity;
    /// <summary>
    /// Starts pointing down so the dash overlay has a direction before any usable aim arrives.
    /// </summary>
    private Vector2 _worldAim = Vector2.Down;
    /// <summary>
    /// Seconds accumulated in _Process and never reset; phases the ember, orbit and pulse
    /// animations.
    /// </summary>
    private float _effectAge;
    private Vector2 _lastPresentationPosition;
    private bool _hasPresentationPosition;
    private readonly Texture2D? _shieldTexture;
    private readonly Texture2D? _dashTexture;
    private bool _downedPresentation;
    private bool _fullDeathPresentation;

    /// <summary>
    /// Local shape pointing along +X; after the canvas is rotated to the travel direction, the
    /// negative-X points trail behind the actor.
    /// </summary>
    private static readonly Vector2[] DashWake =
    {
        new(-89, 0), new(-40, -8), new(-8, -5), new(4, 0), new(-8, 5), new(-40, 8)
    };
    /// <summary>
    /// Diamond that is taller than it is wide; it is scaled by (3, 4.2) for each shield rune facet.
    /// </summary>
    private static readonly Vector2[] RuneFacet =
    {
        new(0, -1), new(0.6f, 0), new(0, 1), new(-0.6f, 0)
    };

    public TopDownActorView(long peerId, Color playerColor, bool isLocal = false)
    {
        PeerId = peerId;
        _visual = new CharacterVisualFacade(playerColor, CharacterVisualMode.TopDownShape)
        {
            Name = "CharacterVisual",
            IsLocalActor = isLocal
        };
        _overheadPlate = new PlayerOverheadPlate { Name = "PlayerOverheadPlate" };
        // Either texture may come back null, and the draw code then skips only the textured layer.
        _shieldTexture = VisualCatalog.TryLoadBodyTexture(AbilityCatalog.Shield.VisualId);
        _dashTexture = VisualCatalog.TryLoadBodyTexture(AbilityCatalog.FlameDash.VisualId);
        AddChild(_visual);
        AddChild(_overheadPlate);
    }

    public long PeerId { get; }
    public float DepthKey { get; private set; }
    public bool IsDownedPresentation => _downedPresentation;
    public bool IsFullDeathPresentation => _fullDeathPresentation;
    public float DeathTextureRotation => _visual.TextureRotation;

    public override void _Process(double delta)
    {
        _effectAge += (float)delta;
        if ((_statusFlags & AnimatedVisualFlags) != 0)
            QueueRedraw();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!@event.IsActionPressed("toggle_net_debug")) return;
        _debugColliderVisible = !_debugColliderVisible;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawAbilityEffects();
        if (!_debugColliderVisible)
            return;

        // Debug ring at the shared collision radius, drawn with 48 segments.
        DrawArc(
            Vector2.Zero,
            MovementConfig.Default.CollisionRadius,
            0f,
            Mathf.Tau,
            48,
            new Color(1f, 0.48f, 0.28f, 0.86f),
            1.25f,
            true);
    }

    public void ApplyWorldState(NetVector2 worldPosition, NetVector2 worldVelocity, NetVector2 worldAim, NetVector2 correctionWorldOffset)
    {
        var position = new Vector2(worldPosition.X, worldPosition.Y);
        // Distance moved since the previous update feeds the visual's motion; the first call
        // reports 0 because there is no earlier position to measure from.
        float cumulativeDisplacement = _hasPresentationPosition
            ? position.DistanceTo(_lastPresentationPosition)
            : 0f;
        _lastPresentationPosition = position;
        _hasPresentationPosition = true;
        Position = position;
        _visual.SetCorrectionOffset(new Vector2(correctionWorldOffset.X, correctionWorldOffset.Y), false);
        // Facing is resolved from the previous presentation facing and the new aim, so it carries
        // over between updates.
        _presentationFacing = MovementModel.ResolveFacing(_presentationFacing, worldAim, 10f);
        _visual.SetMotion(worldVelocity, worldAim, _presentationFacing, cumulativeDisplacement);
        _worldVelocity = new Vector2(worldVelocity.X, worldVelocity.Y);
        // Only a finite aim with squared length above 0.0001 (length above 0.01) replaces the
        // stored aim; otherwise the last good direction stays.
        if (worldAim.IsFinite && worldAim.LengthSquared > 0.0001f)
            _worldAim = new Vector2(worldAim.X, worldAim.Y).Normalized();
        // Includes the correction offset so depth sorting follows where the body is drawn, not the
        // raw position.
        DepthKey = worldPosition.Y + correctionWorldOffset.Y;
    }

    public void ApplyAbilityState(PlayerStatusFlags statusFlags, uint shieldEndsAtTick, uint ultimateEndsAtTick, uint dashEndsAtTick, uint displayTick)
    {
        // displayTick is left out of the comparison, so an advancing tick alone queues no redraw;
        // expiry shows on the next per-frame redraw, which every tick-limited flag already
        // triggers through _Process.
        bool stateChanged =
            _statusFlags != statusFlags ||
            _shieldEndsAtTick != shieldEndsAtTick ||
            _ultimateEndsAtTick != ultimateEndsAtTick ||
            _dashEndsAtTick != dashEndsAtTick;
        _statusFlags = statusFlags;
        _shieldEndsAtTick = shieldEndsAtTick;
        _ultimateEndsAtTick = ultimateEndsAtTick;
        _dashEndsAtTick = dashEndsAtTick;
        _displayTick = displayTick;
        // Uses the same expiry test as the dash overlay, so body and trail stop together.
        _visual.SetDashPresentation(statusFlags.HasFlag(PlayerStatusFlags.Dashing) && !Reached(displayTick, dashEndsAtTick));
        if (stateChanged) QueueRedraw();
    }

    public void NotifyPrimaryCast() => _visual.NotifyPrimaryCast();

    public void SetTownCampfireOpacity(float opacity)
    {
        // Clamped to 0.55–1, so 0.3 becomes 0.55; the 0.002 tolerance avoids reassigning Modulate
        // for tiny changes.
        float clamped = Mathf.Clamp(opacity, 0.55f, 1f);
        if (Mathf.Abs(Modulate.A - clamped) > 0.002f)
            Modulate = new Color(1f, 1f, 1f, clamped);
    }

    public void SetEquippedRuneMask(ushort mask)
    {
        // Compared before storing so a redraw is queued only when the rune set actually changes.
        if (_equippedRuneMask != mask)
            QueueRedraw();
        _equippedRuneMask = mask;
        _visual.SetEquippedRuneMask(mask);
    }

    private void DrawAbilityEffects()
    {
        // Death states suppress every overlay, including spawn protection.
        if (_downedPresentation || _fullDeathPresentation) return;
        if (_statusFlags.HasFlag(PlayerStatusFlags.Dashing) && !Reached(_displayTick, _dashEndsAtTick))
        {
            // Velocity gives the direction only when its length exceeds 1; slower movement falls
            // back to the stored aim.
            var direction = _worldVelocity.LengthSquared() > 1f ? _worldVelocity.Normalized() : _worldAim;
            // Rotates the canvas so +X follows the direction; the reset after this block keeps the
            // shield and volley drawing unrotated.
            DrawSetTransform(Vector2.Zero, direction.Angle());
            if (_dashTexture is not null)
                DrawTextureRect(_dashTexture, new Rect2(-108f, -28f, 132f, 56f), false,
                    new Color(1f, 1f, 1f, 0.55f));
            DrawColoredPolygon(DashWake, new Color(0.94f, 0.35f, 0.12f, 0.13f));
            DrawLine(new Vector2(-67, -3), new Vector2(-15, -2), new Color(1f, 0.73f, 0.36f, 0.43f), 1.5f, true);
            DrawLine(new Vector2(-52, 5), new Vector2(-24, 3), new Color(1f, 0.45f, 0.18f, 0.36f), 1.2f, true);
            if (HasEquippedRune(AbilityCatalog.FlameDashId))
            {
                // Cycles 0..1 seven times per second; at age 0.1 the phase is 0.7, placing the
                // ember at x = -52 with alpha 0.21.
                float ember = (_effectAge * 7f) % 1f;
                DrawCircle(new Vector2(-38 - ember * 20, -6), 1.9f, new Color(1f, 0.91f, 0.61f, 0.7f * (1f - ember)));
                DrawLine(new Vector2(-42, 7), new Vector2(-61, 9), new Color(1f, 0.87f, 0.56f, 0.44f), 1.1f, true);
            }
            DrawSetTransform(Vector2.Zero, 0f);
        }
        if (_statusFlags.HasFlag(PlayerStatusFlags.Shielded) && !Reached(_displayTick, _shieldEndsAtTick))
        {
            // Brightness eases from 1 down to 0.6 over the final 18 ticks; with 9 ticks left it is
            // 0.6 + 0.4 × 0.5 = 0.8.
            float intensity = 0.6f + 0.4f * Mathf.Clamp((_shieldEndsAtTick - _displayTick) / 18f, 0f, 1f);
            if (_shieldTexture is not null)
                DrawTextureRect(_shieldTexture, new Rect2(-36f, -36f, 72f, 72f), false,
                    new Color(1f, 1f, 1f, 0.56f * intensity));
            DrawArc(Vector2.Zero, 29f, 0, Mathf.Tau, 40, new Color(0.48f, 0.88f, 1f, 0.66f * intensity), 1.7f, true);
            DrawArc(Vector2.Zero, 28.2f, 3.72f, 4.83f, 14, new Color(0.83f, 0.98f, 1f, 0.72f * intensity), 1f, true);
            if (HasEquippedRune(AbilityCatalog.ShieldId))
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three facets 120 degrees apart starting at the top, each set on radius 29
                    // and turned so its long axis lies along the radius.
                    float angle = -Mathf.Pi / 2 + i * Mathf.Tau / 3;
                    DrawSetTransform(Vector2.FromAngle(angle) * 29f, angle + Mathf.Pi / 2, new Vector2(3f, 4.2f));
                    DrawColoredPolygon(RuneFacet, new Color(0.82f, 0.97f, 1f, 0.83f * intensity));
                }
                DrawSetTransform(Vector2.Zero, 0f);
            }
        }
        if (_statusFlags.HasFlag(PlayerStatusFlags.InfernoVolley) && !Reached(_displayTick, _ultimateEndsAtTick))
        {
            // 0.9 radians per second, so one orbit takes about 7 seconds.
            float spin = _effectAge * 0.9f;
            var dot = Vector2.FromAngle(spin) * 34f;
            // Trailing arc covers the 0.36 radians just behind the orbiting dot.
            DrawArc(Vector2.Zero, 34f, spin - 0.36f, spin, 9, new Color(1f, 0.31f, 0.09f, 0.33f), 2f, true);
            DrawCircle(dot, 5.8f, new Color(1f, 0.28f, 0.08f, 0.12f));
            DrawCircle(dot, 3.6f, new Color(1f, 0.48f, 0.14f, 0.86f));
            DrawCircle(dot + new Vector2(-0.7f, -0.8f), 1.45f, new Color(1f, 0.91f, 0.63f, 0.93f));
            if (HasEquippedRune(AbilityCatalog.InfernoVolleyId))
            {
                DrawCircle(Vector2.FromAngle(spin - 0.24f) * 34f, 1.6f, new Color(1f, 0.78f, 0.35f, 0.72f));
                DrawCircle(Vector2.FromAngle(spin - 0.42f) * 34f, 1f, new Color(1f, 0.52f, 0.18f, 0.47f));
            }
        }
        // No tick check here: the ring shows while the flag is set, its alpha pulsing between 0.35
        // and 0.49.
        if (_statusFlags.HasFlag(PlayerStatusFlags.SpawnProtected))
        {
            float alpha = 0.42f + Mathf.Sin(_effectAge * 3.8f) * 0.07f;
            DrawArc(Vector2.Zero, 33f, 0, Mathf.Tau, 42, new Color(0.82f, 0.96f, 1f, alpha), 2.4f, true);
            DrawCircle(Vector2.Zero, 27f, new Color(0.55f, 0.86f, 1f, 0.07f));
        }
    }

    /// <summary>
    /// Ability id n maps to bit n-1, so id 1 tests the lowest bit.
    /// </summary>
    private bool HasEquippedRune(ushort abilityId) => (_equippedRuneMask & (1 << (abilityId - 1))) != 0;

    /// <summary>
    /// A target of 0 counts as already reached. Otherwise the wrapped difference is read as signed,
    /// so comparisons hold across uint overflow: current 5 against target 4294967290 gives 11,
    /// which counts as reached.
    /// </summary>
    private static bool Reached(uint current, uint target) => target == 0 || (int)(current - target) >= 0;

    public void SetDisplayName(string displayName) => _overheadPlate.SetDisplayName(displayName);
    public void SetDallevexSlayerTitle(bool earned) => _overheadPlate.SetDallevexSlayerTitle(earned);
    public void SetOverheadPresentationScale(float scale) => _overheadPlate.Scale = Vector2.One * scale;
    public void SetVitals(ushort health, ushort maxHealth) => _overheadPlate.SetVitals(health, maxHealth);

    public void SetDownedPresentation(bool downed)
    {
        // Returns early only when already in the requested downed state; coming out of full death
        // always proceeds.
        if (_downedPresentation == downed && !_fullDeathPresentation) return;
        _downedPresentation = downed;
        _fullDeathPresentation = false;
        _visual.SetDeathPresentation(downed, false);
        if (downed)
        {
            // Replacing the flags with Downed clears every animated flag, so per-frame redraws
            // stop until ApplyAbilityState stores new flags.
            _statusFlags = PlayerStatusFlags.Downed;
            QueueRedraw();
        }
    }

    public void BeginFullDeathPresentation()
    {
        _downedPresentation = false;
        _fullDeathPresentation = true;
        // Clearing the flags also stops per-frame redraws while the death presentation plays.
        _statusFlags = PlayerStatusFlags.None;
        _visual.SetDeathPresentation(false, true);
        QueueRedraw();
    }
}
