/*
 * Kinds of gun jam, with None meaning the gun works.
 */
namespace GunJam;

public enum JamType : int
{
    None = 0,
    DoubleFeed = 1,
    Stovepipe = 2,
    FailureToFeed = 3,
    Dud = 4,
}
