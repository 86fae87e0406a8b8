/*
 * Sling enums for side, style and wear position, plus a gun's front and rear points and a long-gun
 * flag.
 */
using UnityEngine;

namespace Sling;

public enum BodySide : int { Right = 0, Left = 1 }
public enum SlingStyle { Leather, GreenAndBlack, OliveGreen, Black, CoyoteTan }
public enum WearPosition { Shoulder, Chest, Stomach, Side }

internal struct GunPoints
{
    public Vector3 Front;
    public Vector3 Rear;
    public bool LongGun;
}
