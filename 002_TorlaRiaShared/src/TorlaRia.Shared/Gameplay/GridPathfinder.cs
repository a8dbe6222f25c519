using System;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Service de pathfinding sur une carte modélisée en <see cref="WorldGridConfig"/>
/// (source unique de vérité : pas de navmesh, pas d'objets Godot ici).
/// </summary>
public static class GridPathfinder
{
    /// <summary>
    /// Première étape intermédiaire (centre monde de la cellule) d'un A* à 4 voisins à
    /// coût uniforme (heuristique de Manhattan) entre la cellule de
    /// <paramref name="start"/> et la cellule praticable la plus proche de
    /// <paramref name="goal"/>. Renvoie <paramref name="start"/> si aucun chemin n'existe.
    /// </summary>
    public static NetVector2 FindNextWaypoint(
        DungeonGeometryDefinition geometry,
        NetVector2 start,
        NetVector2 goal,
        float radius)
    {
        // Allocates a fresh workspace on every call, so nothing is carried over between calls.
        return FindNextWaypoint(geometry, start, goal, radius, new GridPathWorkspace());
    }

    /// <summary>
    /// Variante réutilisable du pathfinding, le workspace amorti les buffers de cellules
    /// entre les appels.
    /// </summary>
    public static NetVector2 FindNextWaypoint(
        DungeonGeometryDefinition geometry,
        NetVector2 start,
        NetVector2 goal,
        float radius,
        GridPathWorkspace workspace)
    {
        // If the start is off the grid, the start is returned unchanged, which means no movement.
        if (!geometry.Grid.TryWorldToCell(start, out var startCell))
        {
            return start;
        }

        // The goal is first snapped to a walkable point. If that point is off the grid, it is
        // returned as is, without any search.
        var nearestGoal = geometry.FindNearestWalkable(goal, radius);
        if (!geometry.Grid.TryWorldToCell(nearestGoal, out var goalCell))
        {
            return nearestGoal;
        }

        // When both ends share a cell, this returns the snapped goal itself rather than the cell
        // centre.
        if (startCell == goalCell)
        {
            return nearestGoal;
        }

        // Must run before each search on a reused workspace, or costs left from the previous call
        // would prune neighbours.
        workspace.Reset();
        var frontier = workspace.Frontier;
        var cameFrom = workspace.CameFrom;
        var costSoFar = workspace.Cost;

        costSoFar[startCell] = 0;
        frontier.Enqueue(startCell, 0);

        while (frontier.TryDequeue(out var currentCell, out _))
        {
            if (currentCell == goalCell)
            {
                break;
            }

            foreach (var direction in Neighbors)
            {
                var neighbor = new GridCell(currentCell.X + direction.X, currentCell.Y + direction.Y);
                if (!geometry.Grid.Contains(neighbor)
                    || !geometry.IsWalkable(geometry.Grid.CellCenter(neighbor), radius))
                {
                    continue;
                }

                var newCost = costSoFar[currentCell] + 1;
                // Only a strictly lower cost replaces a known entry. On equal costs, the first
                // predecessor found is kept.
                if (costSoFar.TryGetValue(neighbor, out var known) && known <= newCost)
                {
                    continue;
                }

                costSoFar[neighbor] = newCost;
                cameFrom[neighbor] = currentCell;
                var estimated = newCost + Manhattan(neighbor, goalCell);
                frontier.Enqueue(neighbor, estimated);
            }
        }

        // The goal was never reached, so the caller stays at the start.
        if (!cameFrom.ContainsKey(goalCell))
        {
            return start;
        }

        // Walks back from the goal until the predecessor is the start. For start→A→B→goal this
        // yields A; for a goal next to the start it yields the goal.
        var step = goalCell;
        while (cameFrom.TryGetValue(step, out var previous) && previous != startCell)
        {
            step = previous;
        }

        return geometry.Grid.CellCenter(step);
    }

    private static int Manhattan(GridCell left, GridCell right)
    {
        return Math.Abs(left.X - right.X) + Math.Abs(left.Y - right.Y);
    }

    /// <summary>
    /// This order decides which predecessor wins when path costs tie.
    /// </summary>
    private static readonly GridCell[] Neighbors =
    {
        new(1, 0),
        new(-1, 0),
        new(0, 1),
        new(0, -1)
    };
}
