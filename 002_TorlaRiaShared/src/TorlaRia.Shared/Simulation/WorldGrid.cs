/*
 * Maps world positions to square grid cells and back, using an origin, a cell size and counts of
 * columns and rows.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Shared.Simulation;

public readonly record struct GridCell(int X, int Y);

/// <summary>Square-cell world grid; cell (0,0) starts at <see cref="Origin"/>.</summary>
public readonly record struct WorldGridConfig(NetVector2 Origin, float CellSize, int Columns, int Rows)
{
    /// <summary>Town grid (walls up to cell 73,43).</summary>
    public static WorldGridConfig Default { get; } = new(NetVector2.Zero, 64f, 80, 48);

    /// <summary>Dungeon grid (encounter groups up to column 52, row 30).</summary>
    public static WorldGridConfig DungeonDefault { get; } = new(NetVector2.Zero, 64f, 56, 34);

    public float Width => Columns * CellSize;
    public float Height => Rows * CellSize;
    public NetVector2 Max => Origin + new NetVector2(Width, Height);

    public bool Contains(GridCell cell) => cell.X >= 0 && cell.Y >= 0 && cell.X < Columns && cell.Y < Rows;

    public bool TryWorldToCell(NetVector2 position, out GridCell cell)
    {
        if (!position.IsFinite)
        {
            cell = default;
            return false;
        }

        // Uses floor, not truncation, so positions just left of or above the origin land in cell
        // -1 and fail Contains. For example, (130, -1) with size 64 gives (2, -1) and false. The
        // cell is still written on failure, so a caller can pass it to Clamp.
        cell = new GridCell(
            (int)MathF.Floor((position.X - Origin.X) / CellSize),
            (int)MathF.Floor((position.Y - Origin.Y) / CellSize));
        return Contains(cell);
    }

    /// <summary>
    /// With Columns or Rows of 0 the upper bound becomes -1, which Math.Clamp rejects with an
    /// exception.
    /// </summary>
    public GridCell Clamp(GridCell cell) => new(Math.Clamp(cell.X, 0, Columns - 1), Math.Clamp(cell.Y, 0, Rows - 1));

    /// <summary>
    /// Center of a cell; for example, (2, 3) with origin zero and size 64 gives (160, 224).
    /// </summary>
    public NetVector2 CellCenter(GridCell cell) =>
        Origin + new NetVector2((cell.X + 0.5f) * CellSize, (cell.Y + 0.5f) * CellSize);
}
