/*
 * Two facing enums: four cardinal directions, and eight directions numbered clockwise from Down.
 */
namespace TorlaRia.Shared.Protocol;

public enum Facing4 : byte
{
    Down = 0,
    Left = 1,
    Right = 2,
    Up = 3,
}

public enum Facing8 : byte
{
    Down = 0,
    DownLeft = 1,
    Left = 2,
    UpLeft = 3,
    Up = 4,
    UpRight = 5,
    Right = 6,
    DownRight = 7,
}
