/*
 * Distinguishes two town dungeon portal kinds, stored as one byte.
 */
namespace EvreLor.Gameplay;

public enum TownDungeonPortalKind : byte
{
    Evolving = 0,
    Target = 1
}
