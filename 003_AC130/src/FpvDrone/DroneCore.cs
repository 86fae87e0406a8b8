/*
 * Shared drone data: a four-axis control input, plus enums for drone type, flight mode, video
 * quality and blast kind.
 */
namespace FpvDrone;

internal struct DroneInput
{
    public float Throttle;
    public float Roll;
    public float Pitch;
    public float Yaw;
}

public enum DroneType : byte { Normal = 0, War = 1, Wing = 2 }

public enum FlightMode : int { Angle = 0, Acro = 1 }

public enum VideoQuality : int { Low = 0, Medium = 1, High = 2 }

public enum WarBlast : byte { Grenade = 0, Missile = 1, BigDamage = 2, MicroNuke = 3 }
