/*
 * Builds a read-only row for one equipped rune socket. It looks up the socket's rune definition
 * and takes an accent color from the definition's ability id. It then lays out a bordered panel
 * with four lines: the rune name(s), the ability binding, an effect description and a stat bonus
 * line. All content is set in the constructor and never refreshed.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.UI;

internal sealed partial class CharacterRuneRow : PanelContainer
{
    private readonly EquippedRune _socket;
    private readonly Color _accent;

    public CharacterRuneRow(string abilityName, string key, EquippedRune socket)
    {
        _socket = socket;
        var definition = RuneDefinition.For(socket.Kind);
        // This one accent is darkened for the border, lightened by 0.2 for the title and by 0.08
        // for the stat line, so sockets of the same ability share a hue.
        _accent = InventoryTooltip.RuneAccent(definition.AbilityId);
        // The panel stops the mouse while every child label uses Ignore, so hovering anywhere on
        // the row shows the primary rune's name as its tooltip.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Help;
        TooltipText = definition.DisplayName;
        AddThemeStyleboxOverride("panel", RuneInventoryPanel.CreateSurface(
            new Color("101e2e"), _accent.Darkened(.48f), 9, 1, 0));
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 11);
        margin.AddThemeConstantOverride("margin_right", 11);
        margin.AddThemeConstantOverride("margin_top", 9);
        margin.AddThemeConstantOverride("margin_bottom", 9);
        AddChild(margin);
        var vertical = new VBoxContainer();
        vertical.AddThemeConstantOverride("separation", 3);
        margin.AddChild(vertical);
        var top = new HBoxContainer();
        // A SecondaryKind of 0 means no second rune is slotted; otherwise both names are joined,
        // as in "A + B".
        var runeLabel = socket.SecondaryKind == 0
            ? definition.DisplayName
            : definition.DisplayName + " + " + RuneDefinition.For(socket.SecondaryKind).DisplayName;
        var title = new Label { Text = runeLabel, SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        title.AddThemeFontSizeOverride("font_size", 11);
        title.AddThemeColorOverride("font_color", _accent.Lightened(.2f));
        top.AddChild(title);
        var binding = new Label { Text = abilityName + " · " + key, MouseFilter = MouseFilterEnum.Ignore };
        binding.AddThemeFontSizeOverride("font_size", 8);
        binding.AddThemeColorOverride("font_color", new Color("8fa6b8"));
        top.AddChild(binding);
        vertical.AddChild(top);
        // The effect text wraps and shows at most 2 lines for a single rune or 4 when a secondary
        // rune is present, with overflow trimmed to an ellipsis.
        var effect = new Label
        {
            Text = "ÖZEL ETKİ · " + RuneDescriptions.For(socket),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MaxLinesVisible = socket.SecondaryKind == 0 ? 2 : 4,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        effect.AddThemeFontSizeOverride("font_size", 9);
        effect.AddThemeColorOverride("font_color", new Color("b9cad7"));
        vertical.AddChild(effect);
        // Bonuses come from this socket alone, and this line wraps with no line cap.
        var stats = new Label { Text = "GENEL PASİF · " + InventoryTooltip.StatBonusText(RuneLoadoutStats.ForSocket(socket)), AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
        stats.AddThemeFontSizeOverride("font_size", 9);
        stats.AddThemeColorOverride("font_color", _accent.Lightened(.08f));
        vertical.AddChild(stats);
    }
}
