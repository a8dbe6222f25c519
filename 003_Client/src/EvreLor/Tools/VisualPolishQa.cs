/*
 * Builds a frozen visual QA sheet from command-line user arguments, writes the viewport to a PNG,
 * and quits. _Ready reads the arguments, fixes the window at 1280×900, resets the shared render
 * clock, and runs either the combat builder or the character builder. Each builder creates views,
 * steps each one by a fixed amount, then disables its processing so the frame stays still. Text is
 * queued in a list and painted in _Draw over a flat background. _Process saves the image on its
 * eighth call. With no screenshot path it never saves or quits.
 */
using System.Collections.Generic;
using EvreLor.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.Tools;

/// <summary>Headless-safe captured render QA; repository-owned camera never is used.</summary>
public partial class VisualPolishQa : Node2D
{
    /// <summary>
    /// Stays null unless --qa-screenshot is given; a null or whitespace value turns off capture and
    /// exit.
    /// </summary>
    string _screenshot;
    string _mode = "character";
    bool _impact;
    int _frames;
    /// <summary>
    /// Every view pre-increments this, so the first entity gets 5001 and each later one gets a
    /// distinct id.
    /// </summary>
    uint _nextId = 5000;
    /// <summary>
    /// One clock is shared by every network view, so they all read the same presentation time.
    /// </summary>
    readonly NetworkRenderClock _clock = new();
    /// <summary>
    /// Label calls only queue text here; _Draw paints it.
    /// </summary>
    readonly List<(Vector2 Position, string Text)> _labels = [];

    public override void _Ready()
    {
        // Registers the action only when it is missing, so later lookups of it find an entry.
        if (!InputMap.HasAction("toggle_net_debug")) InputMap.AddAction("toggle_net_debug");
        // The screenshot path has surrounding quotes trimmed. Any mode other than "combat",
        // including the default, builds the character sheet.
        foreach (var argument in OS.GetCmdlineUserArgs())
            if (argument.StartsWith("--qa-screenshot=")) _screenshot = argument["--qa-screenshot=".Length..].Trim('"');
            else if (argument.StartsWith("--qa-mode=")) _mode = argument["--qa-mode=".Length..];
            else if (argument == "--qa-impact") _impact = true;
        // The fixed size matches the 1280×900 background in _Draw and the hard-coded layout
        // coordinates.
        GetWindow().Mode = Window.ModeEnum.Windowed;
        GetWindow().Size = new(1280, 900);
        GetWindow().ContentScaleSize = new(1280, 900);
        // The clock is reset and advanced by zero before any view is built, so all views start
        // from the same clock state.
        _clock.Reset(40);
        _clock.Advance(0);
        if (_mode == "combat") BuildCombat(); else BuildCharacter();
    }

    void BuildCharacter()
    {
        Label(new(40, 54), "YOSUN MUHAFIZI · DOĞRUDAN ÜSTTEN GÖRÜNÜM");
        Label(new(40, 86), "Organik kabuk, küçük mana taşı · üretimdeki çizim ve efektler");
        // Large 5× reference figure aiming up, used for close inspection of detail.
        AddCharacter(new(235, 295), Vector2.Up, 5.0f);
        Label(new(100, 470), "Kabuk ayrıntısı · 5×");
        var inspectionDirections = new[] { Vector2.Up, Vector2.Right, Vector2.Down, Vector2.Left };
        for (var direction = 0; direction < inspectionDirections.Length; direction++)
        {
            // Columns sit at x 620, 765, 910 and 1055. The top row is game size and the row below
            // is 2×.
            AddCharacter(new(620 + direction * 145, 230), inspectionDirections[direction], 1.0f);
            AddCharacter(new(620 + direction * 145, 340), inspectionDirections[direction], 2.0f);
        }
        Label(new(566, 157), "Dört yön · oyun boyutu / 2×");
        AddActor(new(630, 505), PlayerStatusFlags.Shielded, 1.6f);
        AddActor(new(855, 505), PlayerStatusFlags.Dashing, 1.6f);
        AddActor(new(1080, 505), PlayerStatusFlags.InfernoVolley, 1.6f);
        Label(new(589, 584), "Kalkan");
        Label(new(820, 584), "Atılma");
        Label(new(1028, 584), "Kor");
        // Temel mana, zemin, gölge, kabuk, vücut ve plaka birlikte mevcut düşman proportion'ıyla gösterilir.
        Label(new(40, 667), "Mevcut yaratıklarla aynı sahnede · 1,5×");
        AddCharacter(new(175, 760), Vector2.Up, 1.50f);
        // Creature ids 1 to 5 are placed at x 350 to 1050 in steps of 175, beside the reference
        // character at x 175.
        for (ushort id = 1; id <= 5; id++) AddCreature(new(175 + id * 175, 760), id, 1.50f);
    }
    void BuildCombat()
    {
        Label(new(30, 38), _impact ? "YETENEKLER · TEMAS VE PATLAMA" : "YETENEKLER · TEMEL VE TAŞ BİÇİMLERİ");
        var names = new[] { "Atış", "Işın", "Kalkan", "Nova", "Meteor", "Atılma" };
        // Each row holds visual ids per column, and the column index picks the render path in
        // AddAbility. A zero is an empty cell and is skipped.
        var grid = new ushort[][] {
            [100,114,110,111,112,113], [204,203,202,201,205,206], [207,208,209,210,211,212],
            [213,214,215,216,217,218], [219,224,220,221,222,223], [225,230,231,227,229,226], [228,0,0,0,0,232]
        };
        for (var c = 0; c < 6; c++) Label(new(40 + c * 207, 70), names[c]);
        for (var r = 0; r < grid.Length; r++) for (var c = 0; c < 6; c++)
        {
            var id = grid[r][c]; if (id == 0) continue;
            // For example, row 1, column 2 is centred at (112 + 414, 116 + 89) = (526, 205).
            var position = new Vector2(112 + c * 207, 116 + r * 89);
            Label(position + new Vector2(-77, 34), id.ToString());
            AddAbility(position, id, c);
        }
        Label(new(30, 743), "Yaratık atışları ve vuruş şiddetine göre parçalanma");
        var projectiles = new ushort[] { 101, 1003, 1007, 1010, 1011, 1100, 1101, 1102 };
        for (var i = 0; i < projectiles.Length; i++)
        {
            var position = new Vector2(60 + i * 72, 810);
            // Id 101 is drawn with ability id 1001; every other id uses itself as its ability id.
            AddProjectile(position, projectiles[i], projectiles[i] == 101 ? (ushort)1001 : projectiles[i], 1.30f);
            Label(position + new Vector2(-23, 60), projectiles[i].ToString());
        }
        // Decals must stay below both body and effect.
        var decalLayer = new BloodDecalLayer { ZIndex = 0 };
        AddChild(decalLayer);
        for (var i = 0; i < 4; i++)
        {
            var position = new Vector2(710 + i * 150, 815);
            // ZIndex 1 places the fragments above the decal layer at 0.
            var fragments = new DeathFragmentEffectView { ZIndex = 1 };
            AddChild(fragments);
            // A profile specified by its own network value, independently of enemy kind/scale.
            fragments.Activate(new DeathPresentationRequest(VisualCatalog.TryLoadCreatureTexture(2),
                position, new Vector2(60, 56), (DeathImpactProfile)(byte)i, (uint)(333 + i),
                Vector2.Right, false, false, false, 0f, 2), decalLayer);
            // Nine manual steps of 1/60 s, followed by disabling processing, freeze the fragments
            // partway through the animation.
            for (var frame = 0; frame < 9; frame++) fragments._Process(1.0 / 60.0);
            fragments.ProcessMode = ProcessModeEnum.Disabled;
            Label(position + new Vector2(-45, 61), new[] { "Hafif", "Yönlü", "Patlama", "Ezilme" }[i]);
        }
        // The decal layer is frozen only after all four profiles have been activated into it.
        decalLayer.ProcessMode = ProcessModeEnum.Disabled;
    }

    void AddAbility(Vector2 position, ushort id, int column)
    {
        var visual = VisualCatalog.Ability(id);
        // Column 0 is drawn as a projectile and does not use the effect path below.
        if (column == 0) { AddProjectile(position, id, visual.AbilityId, 1.25f); return; }
        // Columns 2 and 5 are drawn as a predicted self-cast on the player, not as a world effect.
        bool selfTarget = column == 2 || column == 5;
        if (selfTarget)
        {
            // Only the shield column adds a shielded actor. The rune mask is applied for every id
            // except 110.
            if (column == 2) AddActor(position, PlayerStatusFlags.Shielded, 0.88f, id != 110);
            var command = new AbilityCommand(++_nextId, 1, visual.AbilityId, AbilityCommandPhase.Press, new(1, 0), NetVector2.Zero);
            var predicted = new PredictedAbilityView(command, NetVector2.Zero, visualIdOverride: id);
            var stage = new Node2D { Position = position, ProcessMode = ProcessModeEnum.Disabled };
            AddChild(stage); stage.AddChild(predicted);
            // One 0.13 s step; the stage is disabled, so the view is never processed again.
            predicted._Process(0.13);
            return;
        }
        // Column 1 uses the Beam kind, a −70 px x-offset and a snapshot value of 138. Columns 3
        // and 4 use GroundArea, and column 4 takes 44 instead of 65.
        var meteor = column == 1;
        var baseline = new EntityBaseline(++_nextId, meteor ? EntityKind.Beam : EntityKind.GroundArea,
            0, id, NetVector2.Zero, 0, 36, 1, visual.AbilityId,
            1, column == 4 ? 44u : 65u, new(1, 0));
        var effect = new NetworkAbilityEffectView(baseline, 1, _clock) { ZIndex = 0 };
        var stage2 = new Node2D { Position = position + (meteor ? new Vector2(-70, 0) : Vector2.Zero), ProcessMode = ProcessModeEnum.Disabled };
        AddChild(stage2); stage2.AddChild(effect);
        effect.PushSnapshot(1, new(baseline.EntityId, baseline.Kind, NetVector2.Zero, new(1, 0), 0, 3, Facing8.Left,
            EntityStatusFlags.None, 0, meteor ? 138 : 36));
        // The snapshot must be pushed before advancing, so the 0.18 s step has state to present.
        effect.AdvancePresentation(0.18);
        if (_impact && !meteor)
        {
            effect.ScheduleExit(new(baseline.EntityId, 1, EntityExitReason.Detonated, NetVector2.Zero, NetVector2.Zero));
            effect.AdvancePresentation(0);
            effect.AdvancePresentation(0.065);
        }
    }

    void AddProjectile(Vector2 position, ushort id, ushort abilityId, float scale)
    {
        var baseline = new EntityBaseline(++_nextId, EntityKind.Projectile, 0, id, NetVector2.Zero,
            0, 7, 1, abilityId, 1, 400,
            new(320, 0));
        var view = new NetworkProjectileView(baseline, 1, _clock);
        var stage = new Node2D { Position = position, Scale = Vector2.One * scale, ProcessMode = ProcessModeEnum.Disabled };
        AddChild(stage); stage.AddChild(view);
        view.AdvancePresentation(0.12);
        // Resets the view to its stage origin after the 0.12 s advance, so the sprite stays
        // centred in its cell.
        view.Position = Vector2.Zero;
        if (_impact)
        {
            // In impact mode, each projectile exits as a hit with direction (−1, 0), then is
            // stepped 0 and then 0.06 s.
            view.ScheduleExit(new(baseline.EntityId, 1, EntityExitReason.HitEntity, NetVector2.Zero, new(-1, 0)));
            view.AdvancePresentation(0);
            view.AdvancePresentation(0.06);
        }
    }

    void AddActor(Vector2 position, PlayerStatusFlags flags, float scale = 1.6f, bool rune = false)
    {
        var view = new TopDownActorView(++_nextId, new Color("70dabf"), true) { Scale = Vector2.One * scale, ProcessMode = ProcessModeEnum.Disabled };
        AddChild(view);
        // Combat sheets hide the overhead plate so it does not overlap the ability cells.
        if (_mode == "combat") view.GetNode<Node2D>("PlayerOverheadPlate").Visible = false;
        // Sets the rune mask when the caller passes rune: true.
        if (rune) view.SetEquippedRuneMask(63);
        view.ApplyWorldState(new(position.X, position.Y), new(260, 0), new(1, 0), NetVector2.Zero);
        view.ApplyAbilityState(flags, 600, 600, 600, 40);
        // The actor is stepped 0.3 s. Its shape node then gets its own 1 s step, since processing
        // is disabled.
        view._Process(0.3);
        view.GetNode<TopDownCharacterVisual>("CharacterVisual/TopDownShape")._Process(1);
    }

    void AddCharacter(Vector2 position, Vector2 aim, float scale)
    {
        var stage = new Node2D { Position = position, Scale = Vector2.One * scale, ProcessMode = ProcessModeEnum.Disabled };
        AddChild(stage);
        var visual = new TopDownCharacterVisual(new Color("70dabf")) { IsLocalActor = true };
        stage.AddChild(visual);
        visual.SetMotion(NetVector2.Zero, new(aim.X, aim.Y), Facing4.Up, 0);
        visual._Process(1); // one bounded pose update
    }

    void AddCreature(Vector2 position, ushort id, float scale)
    {
        // The creature id is used both as a byte and as the visual id, and the radius comes from
        // the catalog. The view is placed by its baseline position, not by a parent stage.
        var view = new NetworkEntityView(new(++_nextId, EntityKind.Creature, (byte)id, id,
            new(position.X, position.Y), 100, VisualCatalog.Creature(id).BaseRadius, 0, 0, 1, 0, NetVector2.Zero),
            1, _clock) { Scale = Vector2.One * scale, ProcessMode = ProcessModeEnum.Disabled };
        AddChild(view);
    }

    void Label(Vector2 position, string text) => _labels.Add((position, text));
    public override void _Draw()
    {
        // The rectangle covers the whole 1280×900 window, so the capture has an opaque background.
        DrawRect(new(0, 0, 1280, 900), new Color("18262e"));
        foreach (var item in _labels)
            DrawString(ThemeDB.FallbackFont, item.Position, item.Text, HorizontalAlignment.Left, -1, 17, new Color("bdcfcf"));
    }
    public override void _Process(double delta)
    {
        // Calls 1 to 7 return early, giving the scene time to render; the capture happens on the
        // eighth call.
        if (++_frames < 8 || string.IsNullOrWhiteSpace(_screenshot)) return;
        using var image = GetViewport().GetTexture().GetImage();
        // Creates the folder for the globalized absolute path. SavePng still receives the path
        // exactly as given.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(ProjectSettings.GlobalizePath(_screenshot)))!);
        var result = image.SavePng(_screenshot);
        GD.Print($"VISUAL_POLISH_QA mode={_mode} impact={_impact} path={_screenshot} error={result}");
        // Exits with 0 when the PNG saved and 1 on any other error.
        GetTree().Quit(result == Error.Ok ? 0 : 1);
    }
}
