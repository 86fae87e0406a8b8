/*
 * Lists the kinds of gun jam. None is the first member, so it is the enum's default value.
 */
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Interaction;

namespace GunJam
{
    public enum JamType
    {
        None,
        DoubleFeed,
        Stovepipe,
        FailureToFeed,
        Dud
    }
}
