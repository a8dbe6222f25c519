/*
 * Builds a standalone Godot scene from user command-line arguments, renders it for a fixed number
 * of frames, then optionally saves the viewport as a PNG and quits. `_Ready` parses the flags,
 * sizes the window and adds an arena view and camera. It then calls the showcase builders for
 * sample creatures and ground effects, actors, or a filled rune inventory panel. `_Process` counts
 * frames and, on the 40th, either quits straight away (no screenshot path) or captures and exits
 * with code 0 on success and 1 on failure.
 */
using System;
using Godot;
using TorlaRia.Shared.Gameplay;

namespace EvreLor.Tools;
using TorlaRia.Shared.Protocol;
using EvreLor.UI;

public partial class DungeonVisualQa : Node2D
{
    /// <summary>
    /// Stays null when no `--qa-screenshot=` argument is given, in which case `_Process` quits
    /// without writing a file.
    /// </summary>
    private string? _screenshotPath;
    private int _frames;
    private bool _target, _panel, _pvp, _actors;
    /// <summary>
    /// Set only when the value splits into exactly two positive integers, e.g. "1280x720" gives
    /// (1280, 720); "1280", "1280x0" or "ax720" leave it null.
    /// </summary>
    private Vector2I? _captureSize;

    public override void _Ready()
    {
        if (!InputMap.HasAction("toggle_net_debug")) InputMap.AddAction("toggle_net_debug", 0.2f);
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            // Prefixes and flags match case-insensitively, unrecognised arguments are ignored, and
            // a repeated value argument overwrites the earlier one.
            if (arg.StartsWith("--qa-screenshot=", StringComparison.OrdinalIgnoreCase))
                _screenshotPath = arg["--qa-screenshot=".Length..].Trim('"');
            else if (arg.StartsWith("--qa-size=", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = arg["--qa-size=".Length..].Split('x', StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h) && w > 0 && h > 0)
                    _captureSize = new Vector2I(w, h);
            }
            else if (arg.Equals("--qa-target", StringComparison.OrdinalIgnoreCase)) _target = true;
            else if (arg.Equals("--qa-panel", StringComparison.OrdinalIgnoreCase)) _panel = true;
            else if (arg.Equals("--qa-pvp", StringComparison.OrdinalIgnoreCase)) _pvp = true;
            else if (arg.Equals("--qa-actors", StringComparison.OrdinalIgnoreCase)) _actors = true;
        }
        // Windowed, bordered mode is set before the size so the requested dimensions apply to a
        // normal window.
        if (_captureSize is { } sz)
        {
            Window window = GetWindow();
            window.Mode = Window.ModeEnum.Windowed;
            window.Borderless = false;
            window.Size = sz;
        }
        // PvP wins over target, so `--qa-pvp` also suppresses the Target dungeon and the eclipse
        // showcase.
        if (_pvp) _target = false;
        var geometry = _pvp ? PvpArenaDefinition.Team : DungeonGeometryDefinition.Default;
        // PvP centres the camera on the arena grid; otherwise it uses the fixed point (1792,
        // 1152), which also becomes the actor showcase centre.
        var camera = _pvp
            ? new Vector2(geometry.Grid.Origin.X + geometry.Grid.Width * 0.5f, geometry.Grid.Origin.Y + geometry.Grid.Height * 0.5f)
            : new Vector2(1792, 1152);
        // With neither PvP nor target, the view gets no `SetGeometry` or `ApplyDungeon` call.
        var dungeon = new EvreLor.Gameplay.ArenaView { Name = "Dungeon" };
        if (_pvp)
        {
            dungeon.SetGeometry(geometry);
            dungeon.ApplyDungeon(DungeonKind.Pvp, DungeonStageSlot.Base);
        }
        else if (_target) dungeon.ApplyDungeon(DungeonKind.Target, DungeonStageSlot.Inferno);
        AddChild(dungeon);
        AddChild(new Camera2D { Name = "DungeonQaCamera", Enabled = true, Position = camera, Zoom = Vector2.One * 0.7f });
        if (_target) BuildEclipseShowcase();
        if (_actors) BuildActorShowcase(geometry, new NetVector2(camera.X, camera.Y));
        if (_panel) BuildInventory();
    }
    private void BuildActorShowcase(DungeonGeometryDefinition geometry, NetVector2 center)
    {
        // The player sits 320 units left and 20 down from the centre, moved to the nearest spot
        // walkable for the default collision radius.
        NetVector2 playerPosition = geometry.FindNearestWalkable(center + new NetVector2(-320, 20), TorlaRia.Shared.Simulation.MovementConfig.Default.CollisionRadius);
        var player = new EvreLor.Gameplay.TopDownActorView(1, new Color("80cbbb"), isLocal: true) { Name = "QaLocalPlayer" };
        AddChild(player);
        player.ApplyWorldState(playerPosition, NetVector2.Zero, new NetVector2(1f, 0.3f).Normalized(), NetVector2.Zero);
        player.SetDisplayName("Yolcu"); player.SetVitals(100, 100);
        // The clock is set to tick 1, the same tick every snapshot below is pushed with.
        var clock = new EvreLor.Gameplay.NetworkRenderClock(); clock.Reset(1); clock.Advance(0);
        var offsets = new[] { new NetVector2(-100, -290), new NetVector2(260, -180), new NetVector2(360, 120) };
        var radii = new[] { 24f, 32f, 27f };
        // Ids 1 to 3 index the offset and radius arrays through `id - 1` and give entity ids 8001
        // to 8003.
        for (ushort id = 1; id <= 3; id++)
        {
            int i = id - 1;
            NetVector2 position = geometry.FindNearestWalkable(center + offsets[i], radii[i]);
            var baseline = new EntityBaseline((uint)(8000 + id), TorlaRia.Shared.Protocol.EntityKind.Creature, (byte)id, id, position, 100, radii[i], 0, 0, 1, 0, NetVector2.Zero);
            EvreLor.Gameplay.NetworkEntityView view = new(baseline, 1, clock) { Name = $"QaOrdinaryCreature_{id}" };
            AddChild(view);
            view.PushSnapshot(1, new EntitySnapshot(baseline.EntityId, TorlaRia.Shared.Protocol.EntityKind.Creature, position, NetVector2.Zero, 100, 0, Facing8.Down, 0, 0, 0));
        }
    }
    private void BuildEclipseShowcase()
    {
        var clock = new EvreLor.Gameplay.NetworkRenderClock(); clock.Reset(1); clock.Advance(0);
        NetVector2 center = new(1792, 1050);
        float[] radii = { 24, 32, 27, 25, 26, 51, 46.8f };
        // Seven creatures, ids 7 to 13, are laid out in a row: `(index - 3) * 125` puts index 0 at
        // -375 and index 6 at +375 around the centre.
        for (ushort i = 7; i <= 13; i++)
        {
            int index = i - 7;
            NetVector2 position = center + new NetVector2((index - 3) * 125, 0);
            EntityBaseline baseline = new((uint)(9000 + i), TorlaRia.Shared.Protocol.EntityKind.Creature, (byte)i, i, position,
                100, radii[index], 0, 0, 1, 0, NetVector2.Zero);
            EvreLor.Gameplay.NetworkEntityView view = new(baseline, 1, clock) { Name = $"Creature_{i}" };
            AddChild(view);
            // Id 13 is flagged Boss, 12 Elite, the rest carry no status flags.
            EntityStatusFlags flags = i == 13 ? EntityStatusFlags.Boss : i == 12 ? EntityStatusFlags.Elite : 0;
            view.PushSnapshot(1, new EntitySnapshot(baseline.EntityId, TorlaRia.Shared.Protocol.EntityKind.Creature, position, NetVector2.Zero, 100, 0, Facing8.Right, flags, 0, 0));
        }
        // Ten ground effects, ids 1100 to 1109, sit 205 units below the creatures at x offsets
        // from -405 to +405 in steps of 90, with entity ids 11100 to 11109.
        for (ushort i = 1100; i <= 1109; i++)
        {
            int index = i - 1100;
            NetVector2 position = center + new NetVector2((index - 4.5f) * 90f, 205);
            EntityBaseline baseline = new((uint)(10000 + i), TorlaRia.Shared.Protocol.EntityKind.GroundArea, 0, i, position,
                0, 42, 0, i, 1, 600u, NetVector2.Zero);
            EvreLor.Gameplay.NetworkAbilityEffectView view = new(baseline, 1, clock) { Name = $"Vfx_{i}" };
            AddChild(view);
            view.PushSnapshot(1, new EntitySnapshot(baseline.EntityId, TorlaRia.Shared.Protocol.EntityKind.GroundArea,
                position, NetVector2.Zero, 0, 3, Facing8.Right, 0, 60, 42));
        }
    }

    private void BuildInventory()
    {
        var panel = new RuneInventoryPanel { Name = "RuneInventoryQa" };
        AddChild(panel);
        // Only the first three slots are filled; the rest keep their default value.
        var slots = new RuneStack[ProtocolConstants.RuneInventorySlotCount];
        slots[0] = new RuneStack(RuneKind.Inferno, 1, 3); slots[1] = new RuneStack(RuneKind.EmberStorm, 3, 1); slots[2] = new RuneStack(RuneKind.Beam, 2, 2);
        panel.Apply(new InventoryStateMessage(1, new PlayerInventorySnapshot(4, slots, 0, new EquippedRune[AbilityCatalog.AbilityCount])), inTown: true);
        panel.Toggle();
    }

    public override void _Process(double delta)
    {
        // The first 39 calls return early so the scene has rendered before the capture on the
        // 40th.
        if (++_frames < 40) return;
        if (string.IsNullOrWhiteSpace(_screenshotPath)) { GetTree().Quit(); return; }
        using Image? image = GetViewport().GetTexture()?.GetImage();
        if (image is null) { GD.PushError("DUNGEON_QA_CAPTURE_FAILED viewport texture is unavailable."); GetTree().Quit(1); return; }
        // The path is globalized only to find and create the parent directory; `SavePng` still
        // receives the path as given.
        string? parent = System.IO.Path.GetDirectoryName(ProjectSettings.GlobalizePath(_screenshotPath));
        if (!string.IsNullOrWhiteSpace(parent)) System.IO.Directory.CreateDirectory(parent);
        Error error = image.SavePng(_screenshotPath);
        if (error != Error.Ok) GD.PushError($"DUNGEON_QA_CAPTURE_FAILED path={_screenshotPath} error={error}");
        else GD.Print($"DUNGEON_QA_CAPTURE_READY path={_screenshotPath} size={image.GetWidth()}x{image.GetHeight()} target={_target} pvp={_pvp} actors={_actors} panel={_panel}");
        // The exit code mirrors the save result: 0 on success, 1 on failure.
        GetTree().Quit(error == Error.Ok ? 0 : 1);
    }
}
