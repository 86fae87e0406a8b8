using HarmonyLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Sling
{
    /// <summary>Which side of the body the sling hangs from.</summary>
    public enum BodySide
    {
        /// <summary>
        /// Side the sling hangs from.
        /// </summary>
        Right,
        Left,
    }

    /// <summary>Where the gun is worn relative to the body.</summary>
    public enum WearPosition
    {
        /// <summary>
        /// Where the slung gun rests on the body.
        /// </summary>
        Shoulder,
        Chest,
        Stomach,
        Side,
    }

    /// <summary>Which sling is worn.</summary>
    public enum SlingStyle
    {
        /// <summary>
        /// Sling appearance choices.
        /// </summary>
        Leather,
        GreenAndBlack,
        OliveGreen,
        Black,
        CoyoteTan,
    }

    /// <summary>
    /// One weapon's world-space points.
    /// </summary>
    internal struct GunPoints
    {
        /// <summary>
        /// Front and rear points of the weapon in world space, which sling attachment relies on.
        /// </summary>
        public Vector3 Front;
        public Vector3 Rear;

        /// <summary>Whether the weapon is a long gun.</summary>
        public bool LongGun;
    }
}
