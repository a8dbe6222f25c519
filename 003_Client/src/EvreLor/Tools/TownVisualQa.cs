/*
 * Builds a town scene from command-line switches, optionally adds the party and dungeon HUDs, the
 * rune inventory and the character panel filled with fixed sample data, then saves one screenshot
 * and quits. _Ready reads the user arguments into fields, adds the town, its decoration layer and
 * a camera aimed by the focus switch, and builds each requested panel. _Process waits for 40
 * frames, then writes the viewport image to the screenshot path and exits with code 0, or 1 when
 * capture or saving fails.
 */
using System;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.Gameplay;
using EvreLor.UI;
using Godot;

namespace EvreLor.Tools;

/// <summary>
/// Capture driver for town visual review.
/// Writes a viewport screenshot to the path given with --qa-screenshot=res://relative/path.png.
/// </summary>
public partial class TownVisualQa : Node2D
{
    /// <summary>
    /// Path taken from --qa-screenshot; null or blank makes the run quit with code 0 without
    /// capturing.
    /// </summary>
    private string _screenshotPath;
    private bool _showRuneInventory;
    private bool _showCharacterStats;
    private bool _showCharacterStones;
    private bool _showEmptyCharacter;
    private bool _showHud;
    /// <summary>
    /// Lowercased --qa-focus value; null keeps the default wider view.
    /// </summary>
    private string _focus;
    /// <summary>
    /// Count of _Process calls, checked against 40 before capturing.
    /// </summary>
    private int _frames;

    public override void _Ready()
    {
        // Matching ignores case, unknown arguments are skipped, and a repeated switch overwrites
        // the earlier value.
        foreach (string argument in OS.GetCmdlineUserArgs())
        {
            if (argument.StartsWith("--qa-screenshot=", StringComparison.OrdinalIgnoreCase))
            {
                _screenshotPath = argument["--qa-screenshot=".Length..].Trim('"');
            }
            else if (string.Equals(argument, "--qa-inventory", StringComparison.OrdinalIgnoreCase))
            {
                _showRuneInventory = true;
            }
            else if (string.Equals(argument, "--qa-character", StringComparison.OrdinalIgnoreCase))
            {
                _showCharacterStats = true;
            }
            else if (string.Equals(argument, "--qa-character-stones", StringComparison.OrdinalIgnoreCase))
            {
                // The stones view is reached through the character panel, so this switch also
                // turns that panel on.
                _showCharacterStats = true;
                _showCharacterStones = true;
            }
            else if (string.Equals(argument, "--qa-character-empty", StringComparison.OrdinalIgnoreCase))
            {
                // The empty variant also needs the character panel; it only skips filling the
                // equipped runes.
                _showCharacterStats = true;
                _showEmptyCharacter = true;
            }
            else if (string.Equals(argument, "--qa-hud", StringComparison.OrdinalIgnoreCase))
            {
                _showHud = true;
            }
            else if (argument.StartsWith("--qa-focus=", StringComparison.OrdinalIgnoreCase))
            {
                _focus = argument["--qa-focus=".Length..].Trim('"').ToLowerInvariant();
            }
        }

        var town = new TownView { Name = "Town" };
        AddChild(town);
        var decorLayer = new Node2D { Name = "TownDecor", YSortEnabled = true };
        AddChild(decorLayer);
        // Decorations go into their own Y-sorted layer so they sort by vertical position.
        town.AttachAnimatedDecorations(decorLayer);
        // "pvp" and "target" centre on their portals; any other value, including none, looks 330
        // units above the fountain.
        NetVector2 focusPosition = _focus switch
        {
            "pvp" => TownDefinition.Default.PvpPortalPosition,
            "target" => TownDefinition.Default.TargetPortalPosition,
            _ => TownDefinition.Default.FountainPosition + new NetVector2(0f, -330f)
        };
        // With no focus the zoom is 0.7 to show more of the town; any given focus, even an unknown
        // one, uses zoom 1.
        var camera = new Camera2D
        {
            Name = "TownQaCamera",
            Enabled = true,
            Position = new Vector2(focusPosition.X, focusPosition.Y),
            Zoom = Vector2.One * (_focus is null ? 0.7f : 1f)
        };
        AddChild(camera);
        if (_showHud)
        {
            // Every member reports full 130 of 130 vitals, and the second delegate always returns
            // 13.0.
            var hud = new PartyHud(
                static _ => new PartyMemberVitals(130, 130, true),
                static () => 13.0)
            {
                Name = "PartyHudQa"
            };
            // Unhandled input is turned off so the HUD does not react to keys while the capture
            // runs.
            hud.SetProcessUnhandledInput(false);
            AddChild(hud);
            hud.SetTown(true);
            hud.SetOffline(true);
            // A single-member party whose only member is the leader, in the town phase.
            hud.Apply(
                new PartyStateMessage(
                    1,
                    1,
                    [new PartyMemberState(1, "Dallevex", false, true, 0, 0, PartyMemberFlags.Leader, false)],
                    0,
                    PartyPhase.Town,
                    string.Empty),
                1);

            var dungeonHud = new DungeonHud { Name = "DungeonHudQa" };
            AddChild(dungeonHud);
            dungeonHud.UpdatePlayer(130, 130, 100, 100, 0, 0);
            dungeonHud.UpdateDungeon(new DungeonStateMessage(
                1,
                DungeonPhase.Active,
                0,
                0,
                0,
                0,
                default(DungeonKind),
                DungeonAttemptKind.Progression,
                default(DungeonStageSlot),
                1,
                DungeonCompletionReason.None,
                0,
                0,
                0));
        }
        if (_showRuneInventory)
        {
            var runes = new RuneInventoryPanel { Name = "RuneInventoryQa" };
            AddChild(runes);
            // Sized to the full slot count; only the first six slots are filled and the rest stay
            // unset.
            var stacks = new RuneStack[ProtocolConstants.RuneInventorySlotCount];
            for (int index = 0; index < 6; index++)
            {
                // Kinds are enum values 1 to 6 in slot order; the first stack gets 3 as its last
                // argument, the others 1.
                stacks[index] = new RuneStack((RuneKind)(index + 1), 1, index == 0 ? (byte)3 : (byte)1);
            }
            runes.Apply(new InventoryStateMessage(1, new PlayerInventorySnapshot(
                1,
                stacks,
                63,
                [
                    new EquippedRune(RuneKind.Primary, RuneKind.None, 1),
                    new EquippedRune(RuneKind.Aegis, RuneKind.None, 1),
                    new EquippedRune(RuneKind.IceNova, RuneKind.None, 1),
                    new EquippedRune(RuneKind.Inferno, RuneKind.None, 1),
                    new EquippedRune(RuneKind.Dash, RuneKind.None, 1),
                    new EquippedRune(RuneKind.Beam, RuneKind.None, 1)
                ])), true);
            // Developer mode is set before Toggle is called once on the panel.
            runes.SetDeveloperMode(true);
            runes.Toggle();
        }
        if (_showCharacterStats)
        {
            var character = new CharacterStatsPanel { Name = "CharacterStatsQa" };
            AddChild(character);
            // Indexed by ability; with --qa-character-empty every entry keeps its default value.
            var equippedRunes = new EquippedRune[AbilityCatalog.AbilityCount];
            if (!_showEmptyCharacter)
            {
                equippedRunes[AbilityCatalog.ToIndex(AbilityCatalog.PrimaryId)] = new EquippedRune(RuneKind.Primary, RuneKind.None, 1);
                equippedRunes[AbilityCatalog.ToIndex(AbilityCatalog.ArcaneBeamId)] = new EquippedRune(RuneKind.PrismBeam, RuneKind.SiphonBeam, 1);
                equippedRunes[AbilityCatalog.ToIndex(AbilityCatalog.ShieldId)] = new EquippedRune(RuneKind.PulseWard, RuneKind.None, 2);
                equippedRunes[AbilityCatalog.ToIndex(AbilityCatalog.FireNovaId)] = new EquippedRune(RuneKind.SparkNova, RuneKind.None, 1);
                equippedRunes[AbilityCatalog.ToIndex(AbilityCatalog.InfernoVolleyId)] = new EquippedRune(RuneKind.SunLance, RuneKind.None, 1);
            }
            character.Apply(new PlayerInventorySnapshot(1, [], 31, equippedRunes));
            character.UpdateVitals(118, 130, 74, 100);
            character.Toggle();
            if (_showCharacterStones)
            {
                // Emits Pressed on the stones button, searched for by name through all
                // descendants; if it is not found, the call is skipped.
                character.FindChild("CharacterStonesButton", true, false)?.EmitSignal(BaseButton.SignalName.Pressed);
            }
        }
    }

    public override void _Process(double delta)
    {
        // Returns on calls 1 to 39, so the capture runs on the 40th call.
        if (++_frames < 40)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(_screenshotPath))
        {
            GetTree().Quit(0);
            return;
        }

        string folder = System.IO.Path.GetDirectoryName(ProjectSettings.GlobalizePath(_screenshotPath));
        if (!string.IsNullOrWhiteSpace(folder))
        {
            System.IO.Directory.CreateDirectory(folder);
        }
        // The image is disposed at the end of the method; a null texture or image ends the run
        // with an error.
        using var image = GetViewport().GetTexture()?.GetImage();
        if (image is null)
        {
            GD.PushError("TOWN_QA_CAPTURE_FAILED viewport texture is unavailable; run visual QA with a rendering device, not the headless dummy renderer.");
            GetTree().Quit(1);
            return;
        }
        Error error = image.SavePng(_screenshotPath);
        if (error != Error.Ok)
        {
            GD.PushError($"TOWN_QA_CAPTURE_FAILED path={_screenshotPath} error={error}");
        }
        else
        {
            GD.Print($"TOWN_QA_CAPTURE_READY path={_screenshotPath} size={image.GetWidth()}x{image.GetHeight()}");
        }
        // Exit code 0 only when the PNG was written, 1 otherwise, so a calling script can check
        // the result.
        GetTree().Quit(error == Error.Ok ? 0 : 1);
    }
}
