/*
 * `Ride` teleports a player's physics rig and remap rigs together and finds where the rig's weight
 * is. `Safe` rejects non-finite or huge values and prepares methods ahead of their first call.
 * `SideParts` checks that the listed assemblies exist in UserLibs and match this assembly's
 * version, returning the problems as messages for the player.
 */
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader.Utils;
using UnityEngine;

namespace Selvetor
{
    // Moves a player's body: the physics rig and every remap rig.
    internal static class Ride
    {
        /// <summary>
        /// `by` becomes the position of a `SimpleTransform`, rotated by `yaw` degrees about Y. Bad
        /// input, such as a NaN yaw or a missing physics rig, makes the call do nothing.
        /// </summary>
        internal static void Move(RigManager rm, Vector3 by, float yaw = 0f)
        {
            if (rm == null || rm.physicsRig == null || !Safe.Finite(by) || !float.IsFinite(yaw)) return;
            SimpleTransform to = SimpleTransform.Create(by, Quaternion.Euler(0f, yaw, 0f));

            rm.physicsRig.Teleport(to, false);

            Il2CppReferenceArray<Rig> remaps = rm.remapRigs;
            if (remaps == null) return;
            for (int a = 0; a < remaps.Length; a++)
            {
                // The physics rig may also be listed among the remaps; skipping it keeps it from
                // being teleported twice.
                if (remaps[a] != null && remaps[a] != rm.physicsRig) remaps[a].Teleport(to, false);
            }
        }

        // Where a rig's weight is.
        internal static Vector3 Feet(RigManager rm)
        {
            // The caller must pass a rig manager with a physics rig; nothing is checked here.
            // Without a center of pressure, the physics rig's own position is used.
            Transform cop = rm.physicsRig.centerOfPressure;
            return cop != null ? cop.position : rm.physicsRig.transform.position;
        }
    }

    // Checks on values passed to the game, and ahead-of-time compilation.
    internal static class Safe
    {
        internal static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

        internal static bool Finite(Vector3 v)
        {
            // Also rejects vectors of length 1e5 or more: (1e5,0,0) has a squared length of
            // exactly 1e10, which fails the `<` test.
            return Finite(v.x) && Finite(v.y) && Finite(v.z) && v.sqrMagnitude < 1.0e10f;
        }

        // Compiles every method of the given types, and of their nested types,
        // before it is first called.
        internal static void Prepare(params System.Type[] types)
        {
            foreach (System.Type t in types)
            {
                foreach (System.Reflection.MethodInfo m in t.GetMethods(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Abstract and open generic methods can't be prepared. A failure on one method
                    // doesn't stop the rest.
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle); }
                    catch { }
                }
                // Recurses into nested types. `DeclaredOnly` keeps inherited members from being
                // prepared again for every subclass.
                Prepare(t.GetNestedTypes(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.DeclaredOnly));
            }
        }
    }

    // Assemblies that ship as their own files in UserLibs.
    //
    // Checks the files are present and built with the same version as this one.
    internal static class SideParts
    {
        internal static readonly string[] Names = { "IxvaVel.Fusion", "IxvaVel.Timeline" };

        internal static System.Collections.Generic.List<string> Check()
        {
            var missing = new System.Collections.Generic.List<string>();
            string userLibs;
            // If the UserLibs path can't be read, the empty list is returned, which reads as no
            // problems.
            try { userLibs = MelonEnvironment.UserLibsDirectory; }
            catch { return missing; }

            foreach (string name in Names)
            {
                if (!System.IO.File.Exists(System.IO.Path.Combine(userLibs, name + ".dll")))
                    missing.Add("UserLibs/" + name + ".dll is missing. Copy the UserLibs folder from the IxvaVel zip into your BONELAB folder (next to Mods).");
            }
            // Versions are compared only when every file is present; otherwise only the
            // missing-file messages come back.
            if (missing.Count > 0) return missing;

            System.Version mine = typeof(SideParts).Assembly.GetName().Version;
            Compare(missing, "IxvaVel.Fusion", mine, FusionVersion);
            Compare(missing, "IxvaVel.Timeline", mine, TimelineVersion);
            return missing;
        }

        static void Compare(System.Collections.Generic.List<string> problems, string name, System.Version mine, System.Func<System.Version> theirs)
        {
            System.Version found = null;
            // A lookup that throws leaves `found` null, which never equals `mine` and is reported
            // as "old".
            try { found = theirs(); } catch { }
            // `Version` compares by value, so equal version numbers from different objects match.
            if (found != mine)
            {
                problems.Add("UserLibs/" + name + ".dll is from a different version ("
                    + (found != null ? found.ToString() : "old") + "; IxvaVel is " + mine
                    + "). Copy BOTH folders (Mods and UserLibs) from the same IxvaVel zip.");
            }
        }

        static System.Version FusionVersion()
        {
            // The version of whichever assembly defines `Heli.HeliNet`.
            return typeof(Heli.HeliNet).Assembly.GetName().Version;
        }

        static System.Version TimelineVersion()
        {
            return typeof(TimelineClones.TimelineAccess).Assembly.GetName().Version;
        }
    }
}
