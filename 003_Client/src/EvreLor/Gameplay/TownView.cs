/*
 * Renders the town's static floor on a Node2D: ground, two roads, walls with carved borders and
 * ornaments, and fixed shrub and stone props, all in one _Draw pass from the shared town
 * definition. _Ready loads the optional textures and queues the first redraw; _Draw then picks a
 * textured or a procedural path for each element depending on which textures loaded. _Process
 * grows _floorBounds whenever the camera shows area outside it, so the painted floor only ever
 * expands. Every pseudo-random detail comes from hashes of grid or loop indices, so repeated
 * redraws produce the same picture. AttachAnimatedDecorations is separate: it creates tree,
 * campfire, lantern and portal nodes under a caller-supplied root and hands them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.Gameplay;

public partial class TownView : Node2D
{
    private readonly TownDefinition _town = TownDefinition.Default;
    /// <summary>
    /// Set of wall cells for constant-time neighbour lookups; the wall drawing and engraving
    /// methods use it to decide which edges are exposed and which borders should join.
    /// </summary>
    private readonly HashSet<TorlaRia.Shared.Simulation.GridCell> _wallCells = TownDefinition.Default.WallCells.ToHashSet();
    /// <summary>
    /// World-space rectangle that the floor fill covers; it starts empty and is only ever merged
    /// larger, by _Process and _Draw.
    /// </summary>
    private Rect2 _floorBounds;
    private Texture2D? _groundTexture;
    private Texture2D? _roadTexture;
    private Texture2D? _wallTexture;
    private Texture2D? _grassTexture;
    private Texture2D? _stoneTexture;

    /// <summary>
    /// Fixed shrub positions in grid cells, mirrored around column 40 (9 pairs with 71, 18 with 62,
    /// 31 with 49), so the props sit symmetrically across the town.
    /// </summary>
    private static readonly TorlaRia.Shared.Simulation.GridCell[] ShrubCells =
    [
        new(9, 15), new(18, 7), new(25, 11), new(55, 11), new(62, 7), new(71, 15),
        new(9, 29), new(16, 38), new(27, 34), new(53, 34), new(64, 38), new(71, 29),
        new(31, 20), new(49, 20), new(35, 28), new(45, 28)
    ];

    /// <summary>
    /// Fixed stone cluster cells, mirrored around column 40 in the same way as the shrubs (14 pairs
    /// with 66, 36 with 44).
    /// </summary>
    private static readonly TorlaRia.Shared.Simulation.GridCell[] StoneCells =
    [
        new(14, 18), new(23, 24), new(32, 9), new(48, 9), new(57, 24), new(66, 18),
        new(19, 33), new(36, 37), new(44, 37), new(61, 33)
    ];

    public override void _Process(double delta)
    {
        // The inverse canvas transform turns the viewport rectangle into the world area currently
        // on screen.
        var visible = GetCanvasTransform().AffineInverse() * GetViewportRect();
        if (_floorBounds.Encloses(visible))
            return;
        // Grows by a 64 px margin beyond the visible area so small camera moves stay inside the
        // bounds and do not trigger a redraw every frame.
        _floorBounds = _floorBounds.Merge(visible.Grow(64));
        QueueRedraw();
    }

    public override void _Ready()
    {
        // A strongly negative ZIndex keeps the floor beneath the actors and decorations.
        ZIndex = -90;
        TextureFilter = TextureFilterEnum.Nearest;
        // Repeat must be on, because the ground, road and wall textures are sampled with
        // world-space source rectangles far larger than the texture itself.
        TextureRepeat = TextureRepeatEnum.Enabled;
        _groundTexture = LoadTexture("res://Assets/Town/DallevexTownV1/town_ground_moss_v2.png");
        _roadTexture = LoadTexture("res://Assets/Town/DallevexTownV1/town_road_stone_v2.png");
        _wallTexture = LoadTexture("res://Assets/Town/DallevexTownV1/town_wall_motif_v2.png");
        _grassTexture = LoadTexture("res://Assets/Town/DallevexTownV1/town_grass_patch_v2.png");
        _stoneTexture = LoadTexture("res://Assets/Town/DallevexTownV1/town_stone_cluster_v2.png");
        // CanvasModulate tints everything on this canvas, not just this node, giving the whole
        // town scene one ambient colour.
        AddChild(new CanvasModulate { Name = "TownAmbientLight", Color = new Color("ccd7cc") });
        QueueRedraw();
    }

    /// <summary>
    /// Creates one node for each tree cell, campfire and lantern, plus the three portals, all as
    /// children of actorRoot, and returns them so the caller can keep track of them. Each call
    /// creates a fresh set, so calling it twice duplicates the decorations.
    /// </summary>
    public IReadOnlyList<CanvasItem> AttachAnimatedDecorations(Node2D actorRoot)
    {
        var created = new List<CanvasItem>();
        var treeTexture = LoadTexture("res://Assets/Town/DallevexTownV1/town_tree_simple_v3.png");
        var campfireTexture = LoadTexture("res://Assets/Environment/TopDownV2/campfire_v2.png");
        var lanternTexture = LoadTexture("res://Assets/Town/DallevexTownV1/town_lantern_v2.png");
        for (var i = 0; i < _town.TreeCells.Count; i++)
        {
            // Trees are placed by grid cell centre, whereas campfires, lanterns and portals use
            // world positions taken directly from the definition.
            var position = ToGodot(_town.Geometry.Grid.CellCenter(_town.TreeCells[i]));
            var tree = new TownTreeView(treeTexture, i) { Name = $"TownTree_{i}", Position = position };
            // The second argument makes Godot use a readable unique name if one is already taken
            // under actorRoot.
            actorRoot.AddChild(tree, true);
            created.Add(tree);
        }

        for (var i = 0; i < _town.CampfirePositions.Count; i++)
        {
            var fire = new TownCampfireView(campfireTexture, i)
            {
                Name = $"TownCampfire_{i}",
                Position = ToGodot(_town.CampfirePositions[i]),
                ZIndex = -1
            };
            actorRoot.AddChild(fire, true);
            created.Add(fire);
        }

        for (var i = 0; i < _town.LanternPositions.Count; i++)
        {
            var lantern = new TownLanternView(lanternTexture, i)
            {
                Name = $"TownLantern_{i}",
                Position = ToGodot(_town.LanternPositions[i])
            };
            actorRoot.AddChild(lantern, true);
            created.Add(lantern);
        }

        // The three portals share ZIndex -4 so they stay below nodes at the default layer within
        // actorRoot.
        var portal = new TownPortalView(LoadTexture("res://Assets/Town/DallevexTownV1/town_portal_energy_v1.png"))
        {
            Name = "CentralDungeonTeleport",
            Position = ToGodot(_town.PortalPosition),
            ZIndex = -4
        };
        actorRoot.AddChild(portal, true);
        created.Add(portal);

        var targetPortal = new TownDungeonPortalView(
            TownDungeonPortalKind.Target,
            LoadTexture("res://Assets/Environment/EclipseTempleV1/portal_tutulma_v1.png"))
        {
            Name = "TargetDungeonPortal",
            Position = ToGodot(_town.TargetPortalPosition),
            ZIndex = -4
        };
        actorRoot.AddChild(targetPortal, true);
        created.Add(targetPortal);

        var pvpPortal = new TownPvpPortalView(
            LoadTexture("res://Assets/Town/DallevexTownV1/town_pvp_portal_v2.png"))
        {
            Name = "PvpArenaPortal",
            Position = ToGodot(_town.PvpPortalPosition),
            ZIndex = -4
        };
        actorRoot.AddChild(pvpPortal, true);
        created.Add(pvpPortal);
        return created;
    }

    public override void _Draw()
    {
        var grid = _town.Geometry.Grid;
        var regular = new Rect2(grid.Origin.X, grid.Origin.Y, grid.Width, grid.Height);
        // An empty rectangle sits at the origin, and merging with it would pull the world origin
        // into the floor area, so the first draw replaces it with the grid rectangle plus margin.
        if (_floorBounds.Size == Vector2.Zero)
            _floorBounds = regular.Grow(64);
        // Ensures the whole grid plus a 64 px margin is always covered, even after _Process has
        // grown the bounds somewhere else.
        _floorBounds = _floorBounds.Merge(regular.Grow(64));
        DrawRect(_floorBounds, new Color("293832"), true);
        if (_groundTexture is not null)
        {
            // Using _floorBounds as both destination and source samples the texture in world
            // coordinates; with repeat enabled this tiles it seamlessly and keeps it anchored to
            // the world as the bounds grow.
            DrawTextureRectRegion(
                _groundTexture,
                _floorBounds,
                _floorBounds,
                new Color(0.82f, 0.88f, 0.82f, 0.68f));
        }
        else
        {
            DrawSeamlessGroundMaterial(grid);
        }
        // Roads are drawn before the walls so walls overlap them where they cross.
        DrawRoad(ToGodot(_town.SpawnPosition(2)), ToGodot(_town.PlazaCenter), 142);
        // A straight horizontal road 3000 px long through the plaza centre; its texture region is
        // plaza.X-1500 to plaza.X+1500 and plaza.Y-54 to plaza.Y+54.
        DrawRoad(ToGodot(_town.PlazaCenter) + new Vector2(-1500, 0), ToGodot(_town.PlazaCenter) + new Vector2(1500, 0), 108);
        // All wall blocks are drawn before any engraving so no neighbouring block's fill covers a
        // border that extends into it.
        foreach (var cell in _town.WallCells)
            DrawWallCell(grid, cell);
        foreach (var cell in _town.WallCells)
            DrawWallEngraving(ToGodot(grid.CellCenter(cell)), cell);
        // Grass tufts only replace the texture; shrubs and stones are drawn either way.
        if (_groundTexture is null)
            DrawGroundDetails(grid);
        DrawGroundProps(grid);
    }

    private void DrawRoad(Vector2 from, Vector2 to, float width)
    {
        // Three stacked lines, the widest and darkest first, give each road a dark outer edge 9 px
        // wide and a mid band 5 px wide on each side around the core.
        DrawLine(from, to, new Color("303a34"), width + 18, true);
        DrawLine(from, to, new Color("4e5147"), width + 10, true);
        DrawLine(from, to, new Color("646254"), width, true);
        if (_roadTexture is not null)
        {
            // The texture overlay is an axis-aligned box along whichever axis the road mostly
            // runs; a diagonal road gets a box centred on from's cross coordinate, so the texture
            // covers only part of it.
            var region = MathF.Abs(to.X - from.X) >= MathF.Abs(to.Y - from.Y)
                ? new Rect2(MathF.Min(from.X, to.X), from.Y - width * 0.5f, MathF.Abs(to.X - from.X), width)
                : new Rect2(from.X - width * 0.5f, MathF.Min(from.Y, to.Y), width, MathF.Abs(to.Y - from.Y));
            DrawTextureRectRegion(_roadTexture, region, new Rect2(region.Position, region.Size), new Color(0.86f, 0.85f, 0.76f, 0.62f));
        }
        DrawRoadWeathering(from, to, width);
    }

    private void DrawRoadWeathering(Vector2 from, Vector2 to, float width)
    {
        var delta = to - from;
        // Weathering marks are placed every 58 px from 28 px in, stopping 24 px before the end;
        // for the 3000 px plaza road that is 51 steps, the last at 2928.
        var length = from.DistanceTo(to);
        // Guards the division below against zero-length roads.
        if (length < 1)
            return;
        var direction = delta / length;
        var normal = new Vector2(-direction.Y, direction.X);
        for (var distance = 28f; distance < length - 24f; distance += 58f)
        {
            // Combines the step index and the start point into a per-step hash; the int
            // multiplications wrap, which is harmless here because only the low bits are used.
            var seed = (int)(distance / 58f) * 83492791 + (int)from.X * 19349663 + (int)from.Y * 73856093;
            for (var side = -1; side <= 1; side += 2)
            {
                // Places one mark just inside each road edge, 2 px in from the edge.
                var center = from + direction * distance + normal * (width * 0.5f - 2f) * side;
                // Half-length ranges from 16 to 23 px, depending on three bits of the hash.
                var cornerLength = 16f + ((seed >> 4) & 7);
                DrawLine(center - direction * cornerLength, center + direction * cornerLength, new Color(0.52f, 0.52f, 0.42f, 0.20f), 3, true);
                DrawLine(center + direction * (cornerLength + 2), center + direction * (cornerLength + 3) - normal * side * 5, new Color(0.15f, 0.20f, 0.16f, 0.30f), 1.4f, true);
                // The unsigned shift tests bits 1–2 for one side and bits 3–4 for the other, so
                // each side gets a leaf in about a quarter of steps, chosen independently.
                if (((seed >>> (side + 2)) & 3) == 0)
                {
                    var leaf = center + normal * side * 6;
                    DrawLine(leaf - direction * 5, leaf + direction * 7, new Color(0.25f, 0.36f, 0.24f, 0.26f), 3, true);
                    DrawLine(leaf, leaf + normal * side * 4 + direction * 3, new Color(0.45f, 0.51f, 0.32f, 0.28f), 1, true);
                }
            }
            // Roughly one step in eight also gets a small stone outline, offset across the road by
            // -15 to 16 px.
            if ((seed & 7) == 2)
            {
                var stone = from + direction * distance + normal * (((seed >> 8) & 31) - 15);
                Span<Vector2> points = [stone - direction * 10, stone + normal * 3, stone + direction * 7 - normal * 2];
                DrawPolyline(points, new Color(0.24f, 0.27f, 0.21f, 0.20f), 1, true);
            }
        }
    }

    private void DrawWallCell(TorlaRia.Shared.Simulation.WorldGridConfig grid, TorlaRia.Shared.Simulation.GridCell cell)
    {
        var center = ToGodot(grid.CellCenter(cell));
        // A 66 px square centred on the cell, so blocks in a run overlap their neighbours slightly
        // and leave no seams.
        var rect = new Rect2(center - new Vector2(33, 33), new Vector2(66, 66));
        DrawRect(rect, new Color("526058"), true);
        if (_wallTexture is not null)
            DrawTextureRectRegion(_wallTexture, rect, new Rect2(rect.Position, rect.Size), new Color(0.96f, 1f, 0.96f, 0.58f));
        // Edges are drawn only where the neighbouring cell is not a wall, so a run of blocks reads
        // as one mass: a light top rim and darker left, bottom and right shadows.
        if (!_wallCells.Contains(new TorlaRia.Shared.Simulation.GridCell(cell.X, cell.Y - 1)))
        {
            DrawLine(rect.Position + new Vector2(0, 1), new Vector2(rect.End.X, rect.Position.Y + 1), new Color(0.76f, 0.78f, 0.69f, 0.30f), 1.5f, true);
        }
        if (!_wallCells.Contains(new TorlaRia.Shared.Simulation.GridCell(cell.X - 1, cell.Y)))
        {
            DrawLine(rect.Position, new Vector2(rect.Position.X, rect.End.Y), new Color(0.12f, 0.18f, 0.16f, 0.62f), 2.5f, true);
        }
        if (!_wallCells.Contains(new TorlaRia.Shared.Simulation.GridCell(cell.X, cell.Y + 1)))
            DrawLine(new Vector2(rect.Position.X, rect.End.Y), rect.End, new Color(0.08f, 0.13f, 0.12f, 0.65f), 3.5f, true);
        if (!_wallCells.Contains(new TorlaRia.Shared.Simulation.GridCell(cell.X + 1, cell.Y)))
            DrawLine(new Vector2(rect.End.X, rect.Position.Y), rect.End, new Color(0.10f, 0.16f, 0.14f, 0.62f), 3, true);
    }

    private void DrawWallEngraving(Vector2 center, TorlaRia.Shared.Simulation.GridCell cell)
    {
        bool Has(int dx, int dy) => _wallCells.Contains(new TorlaRia.Shared.Simulation.GridCell(cell.X + dx, cell.Y + dy));
        var top = Has(0, -1);
        var right = Has(1, 0);
        var bottom = Has(0, 1);
        var left = Has(-1, 0);

        // Borders are inset 24 px but extend to 32 px toward wall neighbours, so borders on
        // adjacent cells meet and form one continuous groove.
        if (!top)
            CarveWallBorder([center + new Vector2(left ? -32 : -24, -24), center + new Vector2(right ? 32 : 24, -24)]);
        if (!bottom)
            CarveWallBorder([center + new Vector2(left ? -32 : -24, 24), center + new Vector2(right ? 32 : 24, 24)]);
        if (!left)
            CarveWallBorder([center + new Vector2(-24, top ? -32 : -24), center + new Vector2(-24, bottom ? 32 : 24)]);
        if (!right)
            CarveWallBorder([center + new Vector2(24, top ? -32 : -24), center + new Vector2(24, bottom ? 32 : 24)]);

        // For an inner corner (walls on both orthogonal sides but not on the diagonal), an
        // L-shaped notch completes the border around the concave corner.
        foreach (var sx in new[] { -1, 1 })
            foreach (var sy in new[] { -1, 1 })
                if (Has(sx, 0) && Has(0, sy) && !Has(sx, sy))
                    CarveWallBorder([center + new Vector2(sx * 32, sy * 24), center + new Vector2(sx * 24, sy * 24), center + new Vector2(sx * 24, sy * 32)]);

        // Despite its name, this counts the wall neighbours present (0–4), not the exposed sides.
        var exposedOnlyRight = (top ? 1 : 0) + (right ? 1 : 0) + (bottom ? 1 : 0) + (left ? 1 : 0);
        var horizontalFace = right || left;
        // True only for straight runs, with exactly two neighbours facing each other across the
        // cell.
        var archivalPlaque = exposedOnlyRight == 2 && ((right && left) || (top && bottom));
        // Along a straight run only every third cell, by X for horizontal runs and Y for vertical
        // ones, gets the centre ornament; the rest keep just their borders.
        if (archivalPlaque && ((horizontalFace ? cell.X : cell.Y) % 3) != 0)
            return;
        // The ornament faces along the run: horizontal if any left or right neighbour exists,
        // otherwise vertical; isolated cells and vertical-only cells use vertical.
        var axis = horizontalFace ? Vector2.Right : Vector2.Down;
        foreach (var side in new[] { 1f, -1f })
        {
            CarveWallLeaf(center - axis * 8 * side, axis, 7, 4.2f);
        }
        // Junctions, corners and isolated blocks get a second leaf pair across the first, forming
        // a four-leaf motif; straight-run plaques keep two leaves.
        if (!archivalPlaque)
        {
            var secondaryAxis = new Vector2(-axis.Y, axis.X);
            foreach (var side in new[] { 1f, -1f })
                CarveWallLeaf(center - secondaryAxis * 8 * side, secondaryAxis, 7, 4.2f);
        }
        // Closed small diamond at the centre, its last point repeating the first.
        CarveWallStroke([
            center + new Vector2(0, -3),
            center + new Vector2(3, 0),
            center + new Vector2(0, 3),
            center + new Vector2(-3, 0),
            center + new Vector2(0, -3)
        ]);
    }

    private void CarveWallBorder(Vector2[] points)
    {
        // A wide mid-tone stroke, a thin dark core, and then a faint light copy shifted
        // down-right, which reads as a lit lip on the groove.
        DrawPolyline(points, new Color("334239"), 5.5f, true);
        DrawPolyline(points, new Color("1a2b23"), 2.8f, true);
        var shifted = new Vector2[points.Length];
        for (var i = 0; i < points.Length; i++)
            shifted[i] = points[i] + new Vector2(0.8f, 1.3f);
        DrawPolyline(shifted, new Color(0.57f, 0.63f, 0.49f, 0.27f), 0.9f, true);
    }

    private void CarveWallLeaf(Vector2 center, Vector2 axis, float length, float width)
    {
        var across = new Vector2(-axis.Y, axis.X);
        // 25 samples over a full turn give 24 segments; the last sample lands on the start angle.
        var points = new Vector2[25];
        for (var p = 0; p < points.Length; p++)
        {
            var angle = Mathf.Tau * p / (points.Length - 1);
            var lobe = MathF.Sin(angle);
            var forward = MathF.Cos(angle) * length;
            // The signed square of the sine keeps the sides rounded but pinches both ends to
            // points, giving a lens shape 2*length long and 2*width wide.
            var outward = lobe * MathF.Abs(lobe) * width;
            points[p] = center + axis * forward + across * outward;
        }
        // Forces an exact close, since the sample at Tau may differ slightly from the first in
        // floating point.
        points[^1] = points[0];
        // The fill uses the 24 distinct points, without the duplicate closing point.
        DrawColoredPolygon(points[..^1], new Color(0.25f, 0.32f, 0.26f, 0.22f));
        CarveWallStroke(points);
    }

    private void CarveWallStroke(Vector2[] points)
    {
        // The light offset copy is drawn first so the dark stroke sits on top, the same lit-groove
        // effect as CarveWallBorder at a finer scale.
        var shifted = new Vector2[points.Length];
        for (var i = 0; i < points.Length; i++)
            shifted[i] = points[i] + new Vector2(0.65f, 0.9f);
        DrawPolyline(shifted, new Color(0.68f, 0.71f, 0.59f, 0.25f), 1, true);
        DrawPolyline(points, new Color(0.13f, 0.20f, 0.16f, 0.43f), 1.25f, true);
    }
    /// <summary>
    /// Procedural fallback used only when the ground texture is missing; it skips the outer ring of
    /// cells and about a quarter of the others (hash low bits zero).
    /// </summary>
    private void DrawSeamlessGroundMaterial(TorlaRia.Shared.Simulation.WorldGridConfig grid)
    {
        for (var y = 1; y < grid.Rows - 1; y++)
        for (var x = 1; x < grid.Columns - 1; x++)
        {
            var seed = x * 73856093 ^ y * 19349663;
            if ((seed & 3) == 0) continue;
            var center = ToGodot(grid.CellCenter(new TorlaRia.Shared.Simulation.GridCell(x, y)));
            for (var layer = 0; layer < 2; layer++)
            {
                var value = seed ^ layer * 83492791;
                // Masking with 51 keeps bits 0,1,4,5, so each offset is one of 16 values between
                // -25 and 26 px around the cell centre.
                var offset = new Vector2(((value >> 4) & 51) - 25, ((value >> 10) & 51) - 25);
                var point = center + offset;
                var color = (value & 1) == 0 ? new Color(0.16f, 0.25f, 0.20f, 0.11f) : new Color(0.43f, 0.42f, 0.32f, 0.07f);
                // Stroke length is 3 to 9 px horizontally, with a vertical lean of -2, -1, 2 or 3
                // px, from the masks 6 and 5.
                var tilt = new Vector2(3 + ((value >> 18) & 6), ((value >> 22) & 5) - 2);
                DrawLine(point - tilt * .5f, point + tilt * .5f, color, 2 + ((value >> 25) & 2), true);
                if ((value & 7) == 1)
                    DrawLine(point + new Vector2(-4, 2), point + new Vector2(5, -1), new Color(0.52f, 0.56f, 0.43f, 0.12f), 1, true);
            }
        }
    }

    /// <summary>
    /// Sparse grass tufts on every fourth column and third row, away from the grid edges, also used
    /// only without a ground texture.
    /// </summary>
    private void DrawGroundDetails(TorlaRia.Shared.Simulation.WorldGridConfig grid)
    {
        for (var y = 7; y < grid.Rows - 5; y += 3)
        for (var x = 8; x < grid.Columns - 7; x += 4)
        {
            var hash = x * 73856093 ^ y * 19349663;
            if ((hash & 3) == 0) continue;
            var center = ToGodot(grid.CellCenter(new TorlaRia.Shared.Simulation.GridCell(x, y)));
            // Shifts each tuft by -7 to 8 px so the regular sampling grid is less visible.
            var offset = new Vector2(((hash >> 4) & 15) - 7, ((hash >> 9) & 15) - 7);
            var color = (hash & 1) == 0 ? new Color(0.27f, 0.40f, 0.28f, 0.28f) : new Color(0.48f, 0.45f, 0.32f, 0.16f);
            DrawLine(center + offset, center + offset + new Vector2(1, -6), color, 1, true);
            DrawLine(center + offset + new Vector2(3, 1), center + offset + new Vector2(5, -4), color, 1, true);
        }
    }

    private void DrawGroundProps(TorlaRia.Shared.Simulation.WorldGridConfig grid)
    {
        foreach (var (cell, index) in ShrubCells.Select((cell, index) => (cell, index)))
        {
            var center = ToGodot(grid.CellCenter(cell));
            // Seeds depend only on the prop's index, so each prop looks the same on every redraw.
            var seed = index * 83492791 + 19349663;
            DrawBushPatch(center, seed);
            // Indices 1, 4, 7, 10 and 13 get blooms, 5 of the 16 shrubs.
            if (index % 3 == 1)
            {
                for (var bloom = 0; bloom < 3; bloom++)
                {
                    var point = center + new Vector2(-10 + bloom * 9, 10 + (bloom & 1) * 4);
                    DrawCircle(point, 1.8f, new Color(0.69f, 0.63f, 0.39f, 0.54f));
                    DrawCircle(point + new Vector2(-0.5f, -0.5f), 0.7f, new Color(0.9f, 0.79f, 0.53f, 0.56f));
                }
            }
        }
        foreach (var (cell, index) in StoneCells.Select((cell, index) => (cell, index)))
        {
            var center = ToGodot(grid.CellCenter(cell));
            var seed = index * 73856093 + 83492791;
            DrawStoneCluster(center, seed);
        }
    }

    private void DrawBushPatch(Vector2 center, int seed)
    {
        if (_grassTexture is not null)
        {
            // Tilts the sprite by at most about ±0.09 radians.
            var angle = (((seed >> 8) & 15) - 7.5f) * .012f;
            DrawSetTransform(center, angle, Vector2.One);
            DrawTextureRect(_grassTexture, new Rect2(-22, -17, 44, 34), false, new Color(0.9f, 0.96f, 0.88f, 0.94f));
            // The draw transform persists for later draw calls, so it is reset before returning.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            return;
        }

        // A scaled circle makes a flattened shadow ellipse offset down-right.
        DrawSetTransform(center + new Vector2(4, 5), 0, new Vector2(1.08f, 0.62f));
        DrawCircle(Vector2.Zero, 18, new Color(0.02f, 0.06f, 0.04f, 0.16f));
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);

        Color[] greenTones = [new Color("304838"), new Color("3b543e"), new Color("465e43")];
        for (var i = 0; i < 5; i++)
        {
            var bits = seed ^ i * 19349663;
            var offset = new Vector2((bits >> 4) & 17, (bits >> 9) & 13) - new Vector2(8, 6);
            // Radius is 8 or 12; the unsigned shift keeps the colour index non-negative even when
            // the hash is negative.
            DrawCircle(center + offset, 8 + ((bits >> 15) & 4), greenTones[(int)((uint)bits >> 19) % greenTones.Length]);
        }
        DrawLine(center + new Vector2(-8, 1), center + new Vector2(8, -3), new Color(0.55f, 0.64f, 0.47f, 0.16f), 1, true);
    }

    private void DrawStoneCluster(Vector2 center, int seed)
    {
        if (_stoneTexture is not null)
        {
            // Tilts the sprite by at most about ±0.105 radians.
            var angle = (((seed >> 9) & 15) - 7.5f) * .014f;
            DrawSetTransform(center, angle, Vector2.One);
            DrawTextureRect(_stoneTexture, new Rect2(-21, -16, 42, 32), false, new Color(0.9f, 0.92f, 0.86f, 0.96f));
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            return;
        }

        DrawSetTransform(center + new Vector2(3, 4), 0, new Vector2(1.0f, 0.62f));
        DrawCircle(Vector2.Zero, 13, new Color(0.02f, 0.05f, 0.04f, 0.14f));
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        // Fallback draws three hexagons of radius 5 to 8 with a slight hashed rotation; the first
        // is a lighter tone than the other two.
        for (var i = 0; i < 3; i++)
        {
            var bits = seed ^ i * 83492791;
            var offset = new Vector2((bits >> 4) & 17, (bits >> 9) & 13) - new Vector2(8, 6);
            var radius = 5 + ((bits >> 15) & 3);
            var points = new Vector2[6];
            for (var p = 0; p < points.Length; p++)
            {
                var angle = Mathf.Tau * p / points.Length + (bits & 7) * .07f;
                points[p] = center + offset + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }
            DrawColoredPolygon(points, i == 0 ? new Color("596158") : new Color("4a554e"));
            DrawLine(points[3], points[5], new Color(0.72f, 0.72f, 0.62f, 0.18f), 1, true);
        }
    }

    /// <summary>
    /// Returns null for a missing asset instead of failing, which is what switches each draw method
    /// to its procedural fallback.
    /// </summary>
    private static Texture2D? LoadTexture(string path) => ResourceLoader.Exists(path, "Texture2D") ? GD.Load<Texture2D>(path) : null;
    private static Vector2 ToGodot(NetVector2 value) => new(value.X, value.Y);
}
