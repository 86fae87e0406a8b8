using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;

namespace Grapple
{
    /// <summary>
    /// Rope tint choices; Natural leaves the rope its own color.
    /// </summary>
    public enum RopeColor : byte
    {
        Natural,
        Red,
        Blue,
        Green,
        Black,
        White,
        Orange,
        Yellow,
        Purple,
        Pink,
    }

    /// <summary>
    /// Off turns the grapple off rather than choosing a hand.
    /// </summary>
    public enum GrappleHand
    {
        /// <summary>Disabled.</summary>
        Off,

        /// <summary>The grapple is fired from the left hand.</summary>
        Left,

        /// <summary>The grapple is fired from the right hand.</summary>
        Right,
    }
}
