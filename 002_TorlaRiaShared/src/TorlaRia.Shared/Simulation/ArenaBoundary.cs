namespace TorlaRia.Shared.Simulation;

public enum ArenaBoundarySide
{
    Top,
    Bottom,
    Left,
    Right
}
