/*
 * Names six creature body shapes, each stored in one byte.
 */
namespace EvreLor.Gameplay;
public enum CreatureBodyShape : byte
{
    Hunter = 0,
    Brute = 1,
    Spitter = 2,
    Mage = 3,
    Shaman = 4,
    Boss = 5
}
