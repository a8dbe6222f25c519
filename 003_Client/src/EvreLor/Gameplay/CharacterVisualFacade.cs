/*
 * Builds a character's on-screen look as a Node2D that owns a ground shadow and a top-down shape,
 * and forwards motion, palette, rune, dash, cast and death updates to the shape. The shadow is
 * touched only by correction offsets and death state, so it stays under the character while the
 * shape animates.
 */
using Godot;
using TorlaRia.Shared.Protocol;

namespace EvreLor.Gameplay;

public partial class CharacterVisualFacade : Node2D
{
    /// <summary>
    /// Stored and reported through Mode; nothing in this class branches on it.
    /// </summary>
    private readonly CharacterVisualMode _mode;
    private readonly GroundShadow2D _groundShadow;
    private readonly TopDownCharacterVisual _topDown;

    public CharacterVisualFacade(
        Color playerColor,
        CharacterVisualMode mode = CharacterVisualMode.TopDownShape)
    {
        _mode = mode;
        _groundShadow = new GroundShadow2D
        {
            Name = "GroundShadow",
            Position = Presentation.ClientPresentationConfig.GroundShadowOffset,
            Scale = Vector2.One,
        };
        _topDown = new TopDownCharacterVisual(playerColor)
        {
            Name = "TopDownShape",
        };
        // The shadow is added first so Godot draws the shape above it.
        AddChild(_groundShadow);
        AddChild(_topDown);
    }

    public CharacterVisualMode Mode => _mode;

    /// <summary>
    /// Adds a half turn to the shape's rotation, e.g. rotation 0 gives pi.
    /// </summary>
    public float TextureRotation => _topDown.Rotation + Mathf.Pi;

    public bool IsLocalActor
    {
        set => _topDown.IsLocalActor = value;
    }

    public void SetMotion(NetVector2 worldVelocity, NetVector2 worldAim, Facing4 facing, float presentationDistance) =>
        _topDown.SetMotion(worldVelocity, worldAim, facing, presentationDistance);

    public void SetCorrectionOffset(Vector2 worldOffset, bool hardCorrection)
    {
        // A hard correction leaves the ground shadow at its base offset.
        _groundShadow.Position = Presentation.ClientPresentationConfig.GroundShadowOffset +
                                 (hardCorrection ? Vector2.Zero : worldOffset);
        // The shape always gets the offset; with a soft correction of (4, 0), the shadow also
        // moves 4 units right of its base.
        _topDown.SetCorrectionOffset(worldOffset, hardCorrection);
    }

    public void SetManaStonePalette(Color edge, Color facet, Color core) =>
        _topDown.SetManaStonePalette(edge, facet, core);

    public void SetEquippedRuneMask(ushort mask) => _topDown.SetEquippedRuneMask(mask);

    public void SetDashPresentation(bool active) => _topDown.SetDashPresentation(active);

    public void SetDeathPresentation(bool downed, bool fullDeath)
    {
        _topDown.SetDeathPresentation(downed, fullDeath);
        // A full death hides the shadow. Otherwise it is drawn at 45% alpha while downed and fully
        // opaque when not.
        _groundShadow.Visible = !fullDeath;
        _groundShadow.Modulate = new Color(1f, 1f, 1f, downed ? 0.45f : 1f);
    }

    public void NotifyPrimaryCast() => _topDown.NotifyPrimaryCast();
}
