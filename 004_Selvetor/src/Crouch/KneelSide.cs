/*
 * Names the two knee sides a kneel can use, right or left.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Pool;

namespace Crouch
{
    public enum KneelSide { RightKnee, LeftKnee }
}
