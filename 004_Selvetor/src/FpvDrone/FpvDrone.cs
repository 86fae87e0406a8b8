using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;

namespace FpvDrone
{
    /// <summary>
    /// Video feed quality for the drone camera.
    /// </summary>
    public enum VideoQuality { Low, Medium, High }

    /// <summary>Weapon the drone carries.</summary>
    public enum WarBlast : byte { Grenade, Missile, BigDamage, MicroNuke }
    /// <summary>
    /// Angle self-levels, Acro holds rates, Travel uses the movement fields of DroneInput.
    /// </summary>
    public enum FlightMode { Angle, Acro, Travel }
    public enum MoveStickSide { Right, Left }

    /// <summary>How the missile drone is steered once it is airborne.</summary>
    public enum MissileSteering
    {
        /// <summary>Steered with the sticks.</summary>
        Sticks,

        /// <summary>Steered with the right controller.</summary>
        RightController,
    }

    /// <summary>The drone types.</summary>
    public enum DroneType : byte
    {
        /// <summary>
        /// Explicit values fix each type's byte, so reordering cannot change what a stored value
        /// means.
        /// </summary>
        Normal  = 0,
        War     = 1,
        Wing    = 2,
        Missile = 3,
    }

    /// <summary>One frame of drone control input.</summary>
    internal struct DroneInput
    {
        public float Throttle;
        public float Roll;
        public float Pitch;
        public float Yaw;
        /// <summary>
        /// When set, MoveF, MoveS, Climb and Turn are used instead of the stick axes.
        /// </summary>
        public bool Travel;
        public float MoveF;
        public float MoveS;
        public float Climb;
        public float Turn;
    }
}
