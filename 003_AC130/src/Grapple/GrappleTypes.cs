/*
 * Enums for which hand holds the grapple, or Off, and for the rope colour.
 */
namespace Grapple;

public enum GrappleHand : int { Off = 0, Left = 1, Right = 2 }

public enum RopeColor : byte
{
    Natural = 0,
    Red = 1,
    Blue = 2,
    Green = 3,
    Black = 4,
    White = 5,
    Orange = 6,
    Yellow = 7,
    Purple = 8,
    Pink = 9,
}
