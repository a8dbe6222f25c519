/*
 * Builds and draws the client's view of the arena for the current dungeon kind, stage and shared
 * geometry. ApplyDungeon and SetGeometry store their input and, when the node is in the tree,
 * rebuild the child nodes: ambient light, floor, eclipse or Pvp decorations, torches and
 * campfires. Otherwise _Ready performs the first build from whatever was stored. _Draw paints wall
 * footings, rubble, wall blocks and the optional debug grid on top of those children. ApplyDungeon
 * only sets a target ambient colour, which _Process eases toward each frame. The debug grid is
 * toggled by an input action or by SetDebugGridVisible, each of which queues a redraw.
 */
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Simulation;
using TorlaRia.Shared.Gameplay;
using System.Linq;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>
/// Draws the authoritative arena boundaries and optional grid debug overlay.
/// Wall cells are authored shared data; debug cells come directly from WorldGridConfig.
/// </summary>
public partial class ArenaView : Node2D
{
    bool _debugGridVisible;
    DungeonGeometryDefinition _geometry = DungeonGeometryDefinition.Default;
    /// <summary>
    /// Set copy of the blocked cells, used for the neighbour checks in DrawWallCell. SetGeometry
    /// refreshes it together with _geometry so the two stay in step.
    /// </summary>
    HashSet<GridCell> _wallCells = DungeonGeometryDefinition.Default.BlockedCells.ToHashSet();
    /// <summary>
    /// Fixed rubble positions. A cell's index in this array seeds its stone shapes, and cells
    /// outside the current grid are skipped when drawing.
    /// </summary>
    static readonly GridCell[] RubbleCells =
    [
        new(9, 9), new(21, 11), new(39, 9), new(51, 12), new(16, 20), new(31, 22),
        new(44, 19), new(53, 27), new(11, 31), new(26, 30), new(38, 32), new(49, 35)
    ];
    /// <summary>
    /// Torch cells for every kind except Pvp, which computes corner cells, and Target, which places
    /// no torches.
    /// </summary>
    static readonly GridCell[] TorchCells =
    [
        new(16, 12), new(28, 14), new(35, 16), new(43, 14),
        new(12, 23), new(22, 26), new(34, 25), new(47, 23)
    ];
    /// <summary>
    /// Campfires are placed only for the Evolving dungeon kind.
    /// </summary>
    static readonly GridCell[] CampfireCells =
    [
        new(28, 19), new(39, 21), new(20, 28), new(45, 28)
    ];
    /// <summary>
    /// Null until the first BuildGeometryPresentation, so _Process does nothing before then.
    /// </summary>
    CanvasModulate? _ambientLight;
    Color _targetAmbient = StageAmbient(TorlaRia.Shared.Protocol.DungeonStageSlot.Base);
    TorlaRia.Shared.Protocol.DungeonKind _dungeonKind;

    public void ApplyDungeon(TorlaRia.Shared.Protocol.DungeonKind kind, TorlaRia.Shared.Protocol.DungeonStageSlot stage)
    {
        // Compared before assignment, so only a change of kind triggers a rebuild. A change of
        // stage alone only moves the target colour.
        bool changedDungeon = _dungeonKind != kind;
        _dungeonKind = kind;
        _targetAmbient = kind switch
        {
            TorlaRia.Shared.Protocol.DungeonKind.Target => TargetDungeonAmbient(stage),
            TorlaRia.Shared.Protocol.DungeonKind.Pvp => new Color("b7c2c1"),
            _ => StageAmbient(stage)
        };
        // Outside the tree the rebuild is skipped, and _Ready later builds from the stored kind.
        if (changedDungeon && IsInsideTree()) BuildGeometryPresentation();
    }

    static Color StageAmbient(TorlaRia.Shared.Protocol.DungeonStageSlot stage) => stage switch
    {
        TorlaRia.Shared.Protocol.DungeonStageSlot.StageOne => new Color("c4a37f"),
        TorlaRia.Shared.Protocol.DungeonStageSlot.StageTwo => new Color("9298c6"),
        TorlaRia.Shared.Protocol.DungeonStageSlot.Inferno => new Color("c67f6b"),
        _ => new Color("aab8c4")
    };
    static Color TargetDungeonAmbient(TorlaRia.Shared.Protocol.DungeonStageSlot stage) => stage switch
    {
        TorlaRia.Shared.Protocol.DungeonStageSlot.StageOne => new Color("8799b9"),
        TorlaRia.Shared.Protocol.DungeonStageSlot.StageTwo => new Color("777aa7"),
        TorlaRia.Shared.Protocol.DungeonStageSlot.Inferno => new Color("6f668d"),
        _ => new Color("8d96b2")
    };
    /// <summary>
    /// The lerp weight is min(1, delta*3). At 60 fps (delta about 0.0167) each frame covers about
    /// 5% of the remaining gap, and any frame longer than a third of a second snaps straight to the
    /// target.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_ambientLight is null) return;
        // Entry lighting eases along client frame time; no combat state changes on either peer.
        _ambientLight.Color = _ambientLight.Color.Lerp(_targetAmbient, (float)Math.Min(1.0, delta * 3.0));
    }

    public override void _Ready()
    {
        // Negative z keeps the arena drawn behind canvas items at default z.
        ZIndex = -90;
        BuildGeometryPresentation();
    }
    public void SetGeometry(DungeonGeometryDefinition geometry)
    {
        // Geometries with equal ContentHash count as identical, so no rebuild happens even when
        // the instance differs.
        if (ReferenceEquals(_geometry, geometry) || _geometry.ContentHash == geometry.ContentHash) return;
        _geometry = geometry;
        _wallCells = geometry.BlockedCells.ToHashSet();
        if (IsInsideTree()) BuildGeometryPresentation();
    }

    void BuildGeometryPresentation()
    {
        // QueueFree removes the old children at the end of the frame, while the new children are
        // added at once.
        foreach (Node child in GetChildren()) child.QueueFree();
        // A rebuilt light starts at the target colour, so a rebuild jumps to the new ambient
        // instead of easing.
        _ambientLight = new CanvasModulate { Name = "DungeonAmbientLight", Color = _targetAmbient };
        AddChild(_ambientLight);
        var eclipse = _dungeonKind == TorlaRia.Shared.Protocol.DungeonKind.Target;
        // Target uses the eclipse floor texture. Other kinds use quiet stone and fall back to the
        // eclipse texture when it is missing, because ?? binds only inside the else branch. Both
        // can be missing, giving null.
        AddChild(new DungeonFloorView(
            _geometry.Grid,
            eclipse
                ? LoadTexture("res://Assets/Environment/EclipseTempleV1/zemin_mikro_doku_v1.png")
                : LoadTexture("res://Assets/Environment/QuietStoneV1/quiet_stone_floor_v1.png") ??
                  LoadTexture("res://Assets/Environment/EclipseTempleV1/zemin_mikro_doku_v1.png"),
            _dungeonKind) { Name = "DungeonFloor" });
        if (eclipse)
        {
            // Integer division picks the middle cell. For example, 60 columns and 40 rows give
            // cell (30, 20).
            var center = ToGodot(_geometry.Grid.CellCenter(new GridCell(_geometry.Grid.Columns / 2, _geometry.Grid.Rows / 2)));
            AddChild(new EclipseSealView { Name = "EclipseSeal", Position = center, ZIndex = -1 });
            AddEclipseDecoration("GoldInlay", "res://Assets/Environment/EclipseTempleV1/dekal_altin_tutulma_v1.png", new GridCell(18, 16), 250, -1);
            AddEclipseDecoration("BrokenClock", "res://Assets/Environment/EclipseTempleV1/dekor_kirik_tutulma_saati_v1.png", new GridCell(49, 31), 152, 0);
            AddEclipseDecoration("RitualBrazierA", "res://Assets/Environment/EclipseTempleV1/dekor_rituel_mangali_v1.png", new GridCell(14, 11), 92, 0);
            AddEclipseDecoration("RitualBrazierB", "res://Assets/Environment/EclipseTempleV1/dekor_rituel_mangali_v1.png", new GridCell(52, 35), 92, 0);
        }
        else if (_dungeonKind == TorlaRia.Shared.Protocol.DungeonKind.Pvp)
        {
            // Two inlays sit at 28% and 72% of the grid width, halfway down its height.
            for (var i = 0; i < 2; i++)
                AddChild(new DungeonWornInlayView(i) { Name = $"ArenaInlay_{i}", Position = new Vector2(_geometry.Grid.Origin.X + _geometry.Grid.Width * (i == 0 ? 0.28f : 0.72f), _geometry.Grid.Origin.Y + _geometry.Grid.Height * 0.5f), ZIndex = -1 });
        }
        var campfireTexture = eclipse ? null : LoadTexture("res://Assets/Environment/TopDownV2/campfire_v2.png");
        // Pvp torches sit near the four corners, inset to columns 5 and Columns-6 and rows 3 and
        // Rows-4. With 60 columns the right-hand torches use column 54.
        var torchCells = _dungeonKind == TorlaRia.Shared.Protocol.DungeonKind.Pvp
            ? new[] { new GridCell(5, 3), new GridCell(_geometry.Grid.Columns - 6, 3), new GridCell(5, _geometry.Grid.Rows - 4), new GridCell(_geometry.Grid.Columns - 6, _geometry.Grid.Rows - 4) }
            : TorchCells;
        // The !eclipse term in the loop condition gives Target dungeons no torches.
        for (var index = 0; !eclipse && index < torchCells.Length; index++)
        {
            // Torches are never placed on a blocked cell.
            if (_geometry.IsBlocked(torchCells[index])) continue;
            AddChild(new DungeonTorchView(index)
            {
                Name = $"DungeonTorch_{index}",
                Position = ToGodot(_geometry.Grid.CellCenter(torchCells[index])),
                ZIndex = 1
            });
        }
        for (var index = 0; _dungeonKind == TorlaRia.Shared.Protocol.DungeonKind.Evolving && index < CampfireCells.Length; index++)
        {
            if (_geometry.IsBlocked(CampfireCells[index])) continue;
            AddChild(new DungeonCampfireView(campfireTexture, index)
            {
                Name = $"DungeonCampfire_{index}",
                Position = ToGodot(_geometry.Grid.CellCenter(CampfireCells[index])),
                ZIndex = 1
            });
        }
        // Queues a redraw so _Draw repaints with the new geometry and kind.
        QueueRedraw();
    }

    void AddEclipseDecoration(string name, string path, GridCell cell, float size, int zIndex)
    {
        // A decoration is silently skipped when its cell lies outside the grid or its texture is
        // missing.
        if (!_geometry.Grid.Contains(cell) || LoadTexture(path) is not { } texture) return;
        // The scale turns any source size into a size-by-size pixel sprite. GoldInlay is drawn
        // more transparent than the other decorations.
        AddChild(new Sprite2D
        {
            Name = name,
            Texture = texture,
            Position = ToGodot(_geometry.Grid.CellCenter(cell)),
            Scale = new Vector2(size / texture.GetWidth(), size / texture.GetHeight()),
            ZIndex = zIndex,
            Modulate = new Color(1, 1, 1, name == "GoldInlay" ? 0.38f : 0.78f)
        });
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Hidden arenas ignore the toggle.
        if (!IsVisibleInTree()) return;
        // HasAction keeps input from querying an action that the project's InputMap doesn't
        // define.
        if (!InputMap.HasAction("toggle_net_debug") || !@event.IsActionPressed("toggle_net_debug")) return;
        SetDebugGridVisible(!_debugGridVisible);
    }

    public void SetDebugGridVisible(bool visible)
    {
        // Setting the same value again causes no redraw.
        if (_debugGridVisible == visible) return;
        _debugGridVisible = visible;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Layer order is footing (not for Target), then rubble, then wall blocks over both, then
        // the grid last.
        if (_dungeonKind != TorlaRia.Shared.Protocol.DungeonKind.Target) DrawWallFooting();
        foreach (var cell in RubbleCells)
            if (_geometry.Grid.Contains(cell)) DrawRubbleCell(cell);
        foreach (var cell in _geometry.BlockedCells) DrawWallCell(cell);
        if (!_debugGridVisible) return;

        var grid = _geometry.Grid;
        // Using <= yields Columns+1 lines, so the far edge is closed. Every fourth line is
        // brighter and thicker.
        for (var column = 0; column <= grid.Columns; column++)
        {
            var x = grid.Origin.X + column * grid.CellSize;
            DrawLine(new Vector2(x, grid.Origin.Y), new Vector2(x, grid.Max.Y),
                new Color(0.28f, 0.66f, 0.78f, column % 4 == 0 ? 0.48f : 0.18f),
                column % 4 == 0 ? 1.5f : 1f);
        }
        for (var row = 0; row <= grid.Rows; row++)
        {
            var y = grid.Origin.Y + row * grid.CellSize;
            DrawLine(new Vector2(grid.Origin.X, y), new Vector2(grid.Max.X, y),
                new Color(0.28f, 0.66f, 0.78f, row % 4 == 0 ? 0.48f : 0.18f),
                row % 4 == 0 ? 1.5f : 1f);
        }
    }

    void DrawWallFooting()
    {
        foreach (var cell in _geometry.BlockedCells)
        {
            // The seed is a fixed function of the cell's coordinates, so ivy placement stays the
            // same across redraws.
            var seed = cell.X * 83492791 ^ cell.Y * 19349663;
            var center = ToGodot(_geometry.Grid.CellCenter(cell));
            var half = _geometry.Grid.CellSize * .5f;
            for (var i = 0; i < 4; i++)
            {
                var direction = i switch { 0 => new GridCell(0, -1), 1 => new GridCell(1, 0), 2 => new GridCell(0, 1), _ => new GridCell(-1, 0) };
                // A footing is drawn only on sides that face an unblocked neighbour.
                if (_geometry.IsBlocked(new GridCell(cell.X + direction.X, cell.Y + direction.Y))) continue;
                var normal = new Vector2(direction.X, direction.Y);
                // The tangent is the normal turned 90 degrees. The footing line runs along the
                // cell edge 3 pixels outside it.
                var tangent = new Vector2(-normal.Y, normal.X);
                var outer = center + normal * (half + 3);
                DrawLine(outer - tangent * half, outer + tangent * half,
                    new Color(.025f, .040f, .045f, .14f), 12, true);
                // Ivy appears only when seed bits i and i+1 are both zero.
                if (((seed >> i) & 3) != 0) continue;
                // (seed>>9)&23 takes values 0–7 or 16–23, so the ivy shifts between -11 and 12
                // pixels along the edge.
                var ivy = outer + tangent * (((seed >> 9) & 23) - 11);
                DrawLine(ivy - tangent * 8, ivy + tangent * 12 + normal * 2,
                    new Color(.29f, .39f, .30f, .19f), 3f, true);
                DrawLine(ivy + normal * 4, ivy + tangent * 5 + normal * 7,
                    new Color(.40f, .47f, .33f, .15f), 1.5f, true);
            }
        }
    }

    void DrawRubbleCell(GridCell cell)
    {
        var center = ToGodot(_geometry.Grid.CellCenter(cell));
        // Only called with entries of RubbleCells, so the index is never negative here.
        var index = Array.IndexOf(RubbleCells, cell);
        var seed = index * 83_492_791 + 19_349_663;
        for (var i = 0; i < 3; i++)
        {
            var variant = seed ^ i * 73_856_093;
            // The low 10 bits spread the angle over a full turn, and i adds a third of a turn for
            // each stone.
            var angle = (variant & 1023) / 1023f * Mathf.Tau + i * Mathf.Tau / 3;
            var distance = 6 + i * 3.5f;
            var offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
            // Stone radius ranges from 3.5 to 6.5.
            var radius = 3.5f + ((variant >> 17) & 3);
            var points = new Vector2[6];
            var shadow = new Vector2[6];
            for (var p = 0; p < points.Length; p++)
            {
                // Each hexagon is rotated by 0 to 0.56 radians, depending on three seed bits.
                var a = p * Mathf.Tau / points.Length + ((variant >> 22) & 7) * .08f;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                points[p] = center + offset + d;
                shadow[p] = points[p] + new Vector2(2f, 2.5f);
            }
            DrawColoredPolygon(shadow, new Color(.02f, .04f, .06f, .20f));
            DrawColoredPolygon(points, i == 0 ? new Color("394650") : new Color("303d47"));
            DrawLine(points[3], points[5], new Color(.52f, .60f, .64f, .16f), 1f, true);
        }
    }

    void DrawWallCell(GridCell cell)
    {
        var center = ToGodot(_geometry.Grid.CellCenter(cell));
        // The body is a fixed 66-pixel square centred on the cell.
        var body = new Rect2(center - new Vector2(33, 33), new Vector2(66, 66));
        DrawRect(body, new Color("46535d"), true);

        // Each edge is drawn only where the neighbour isn't a wall, so adjacent walls merge into
        // one block. The top edge is lit and the others are shaded, with the bottom thickest.
        if (!_wallCells.Contains(new GridCell(cell.X, cell.Y - 1)))
            DrawLine(body.Position + new Vector2(0, 1),
                new Vector2(body.End.X, body.Position.Y + 1),
                new Color(0.66f, 0.73f, 0.77f, 0.26f), 2f);
        if (!_wallCells.Contains(new GridCell(cell.X - 1, cell.Y)))
            DrawLine(body.Position, new Vector2(body.Position.X, body.End.Y),
                new Color(0.10f, 0.14f, 0.18f, 0.46f), 3f);
        if (!_wallCells.Contains(new GridCell(cell.X, cell.Y + 1)))
            DrawLine(new Vector2(body.Position.X, body.End.Y), body.End,
                new Color(0.07f, 0.10f, 0.13f, 0.58f), 5f);
        if (!_wallCells.Contains(new GridCell(cell.X + 1, cell.Y)))
            DrawLine(new Vector2(body.End.X, body.Position.Y), body.End,
                new Color(0.08f, 0.12f, 0.15f, 0.50f), 4f);
        // This is the same seed formula as DrawWallFooting, so the stain and crack of a cell are
        // stable between frames.
        var seed = cell.X * 83_492_791 ^ cell.Y * 19_349_663;
        // (seed>>n)&19 takes values 0–3 or 16–19, offsetting the stain by -9 to 10 pixels on each
        // axis.
        var stain = center + new Vector2(((seed >> 5) & 19) - 9, ((seed >> 10) & 19) - 9);
        // Stain radius ranges from 13 to 20.
        DrawCircle(stain, 13 + (seed & 7), new Color(.18f, .23f, .27f, .10f));
        // A crack is drawn only when the two lowest seed bits are zero.
        if ((seed & 3) == 0)
        {
            var crack = body.Position + new Vector2(12 + ((seed >> 8) & 22), 43);
            DrawPolyline([crack, crack + new Vector2(7, -4), crack + new Vector2(13, 1)],
                new Color(.07f, .10f, .13f, .42f), 1.2f, true);
        }
    }

    /// <summary>
    /// Returns null for a missing resource, which lets callers fall back or skip.
    /// </summary>
    static Godot.Texture2D? LoadTexture(string path) =>
        ResourceLoader.Exists(path, "Texture2D") ? GD.Load<Godot.Texture2D>(path) : null;

    /// <summary>
    /// Shared coordinates map one-to-one onto Godot pixels, with no scaling.
    /// </summary>
    static Vector2 ToGodot(TorlaRia.Shared.Protocol.NetVector2 value) => new(value.X, value.Y);
}
