/*
 * Draws the arena's blocked grid cells, circle obstacles and grid bounds from a geometry
 * definition as an overlay that starts hidden and flips visibility each time toggle_net_debug is
 * pressed.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Simulation;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>
/// Mirror of the collision geometry the local player predicts against (GridCollision).
/// Hidden until the net debug toggle shows the blocked cells and circle obstacles.
/// </summary>
public partial class ArenaCollisionView : Node2D
{
    readonly DungeonGeometryDefinition _geometry;

    public ArenaCollisionView(DungeonGeometryDefinition geometry)
    {
        _geometry = geometry;
        Visible = false;
        // Draws above sibling nodes with a lower Z index.
        ZIndex = 40;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Without a toggle_net_debug action in the input map, input is ignored.
        if (!InputMap.HasAction("toggle_net_debug") || !@event.IsActionPressed("toggle_net_debug")) return;
        Visible = !Visible;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var grid = _geometry.Grid;
        var size = new Vector2(grid.CellSize, grid.CellSize);
        foreach (var cell in _geometry.BlockedCells)
        {
            // Each cell outline is a CellSize square centred on the cell's centre point.
            var center = grid.CellCenter(cell);
            DrawRect(new Rect2(new Vector2(center.X, center.Y) - size * .5f, size), new Color(1f, 0.48f, 0.28f, 0.55f), false, 1.25f);
        }
        foreach (var obstacle in _geometry.CircleObstacles)
            DrawArc(new Vector2(obstacle.Center.X, obstacle.Center.Y), obstacle.Radius, 0f, Mathf.Tau, 32,
                new Color(1f, 0.48f, 0.28f, 0.86f), 1.25f, true);
        // Outer frame of the whole grid, from Origin with the grid's Width and Height.
        DrawRect(new Rect2(grid.Origin.X, grid.Origin.Y, grid.Width, grid.Height), new Color(0.28f, 0.66f, 0.78f, 0.6f), false, 2f);
    }
}
