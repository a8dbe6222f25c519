using TorlaRia.Shared.Gameplay;
using Godot;

namespace EvreLor.UI;

internal sealed partial class DungeonRuneIdentity : HBoxContainer
{
    private readonly RuneKind _rune;
    private readonly Godot.Color _accent;
    public event System.Action? Activated;

    public DungeonRuneIdentity(RuneKind rune, Godot.Color accent)
    {
        _rune = rune;
        _accent = accent;
        // Stop makes this control receive mouse clicks and keep them from reaching controls behind
        // it, so _GuiInput sees them.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        TooltipText = RuneDefinition.For(rune).DisplayName;
        AddThemeConstantOverride("separation", 7);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only a left-button press counts; releases and other buttons return without being
        // consumed.
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
            return;
        Activated?.Invoke();
        // Marks the click as handled so parent controls do not also react to it.
        AcceptEvent();
    }

    /// <summary>
    /// Builds the tooltip from the stored rune and accent rather than from forText.
    /// </summary>
    public override Control? _MakeCustomTooltip(string forText) =>
        InventoryTooltip.CreateRune(RuneDefinition.For(_rune), 1, _accent);
}
