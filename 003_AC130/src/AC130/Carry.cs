using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using BoneLib;

namespace AC130;

/// <summary>
/// Keeps a player who's standing inside a plane's cabin moving with it: every physics step we
/// compare your position to where the plane was and carry you by the same motion, your rotation included.
/// </summary>
internal static class Carry
{
    internal static Plane Riding { get; private set; }

    private static bool _warned;

    internal static void FixedStep()
    {
        // Reset every step so Riding is null whenever the player is in no cabin.
        Riding = null;
        RigManager rm = Player.RigManager;
        if (rm == null || rm.physicsRig == null) return;

        Transform cop = rm.physicsRig.centerOfPressure;
        Vector3 feet = cop != null
            ? cop.position + Vector3.up * 0.4f
            : rm.physicsRig.transform.position;

        Plane found = null;
        foreach (Plane p in Planes.All)
        {
            // Tested against last step's pose, because the player was standing there before the
            // plane moved.
            Vector3 local = Quaternion.Inverse(p.PrevRot) * (feet - p.PrevPos);
            if (local.x > PlaneModel.CabinMin.x && local.x < PlaneModel.CabinMax.x &&
                local.y > PlaneModel.CabinMin.y && local.y < PlaneModel.CabinMax.y &&
                local.z > PlaneModel.CabinMin.z && local.z < PlaneModel.CabinMax.z)
            { found = p; break; }
        }
        if (found == null) return;
        Riding = found;

        Quaternion turn = found.Rot * Quaternion.Inverse(found.PrevRot);
        // A jump over 20 m in one step counts as a teleport, not motion, so riders aren't flung
        // with it; Riding still reports the plane.
        if ((found.Pos - found.PrevPos).sqrMagnitude > 20f * 20f) return;  // a real warp, not a frame of motion

        // Whole-body, so ragdolling or crouching on the deck still rides.
        try
        {
            Shift(rm.physicsRig, found, turn);
            var remaps = rm.remapRigs;
            if (remaps != null)
                for (int i = 0; i < remaps.Length; i++)
                    if (remaps[i] != null && remaps[i] != rm.physicsRig)
                        Shift(remaps[i], found, turn);
        }
        catch (System.Exception ex)
        {
            // Warns only once so a repeating failure doesn't flood the log each physics step.
            if (!_warned) { _warned = true; AC130Mod.Log.Warning($"Carry failed: {ex.Message}"); }
        }
    }

    private static void Shift(Rig rig, Plane plane, Quaternion turn)
    {
        Transform cop = rig.centerOfPressure;
        Vector3 foot = cop != null ? cop.position : rig.transform.position;
        // Carries the foot point rigidly: rotate it about the old plane position, then move it by
        // the plane's translation.
        Vector3 delta = plane.Pos + turn * (foot - plane.PrevPos) - foot;
        // Only yaw is carried, so the rider stays upright while the plane banks.
        float yaw = Mathf.DeltaAngle(plane.PrevRot.eulerAngles.y, plane.Rot.eulerAngles.y);
        rig.Teleport(SimpleTransform.Create(delta, Quaternion.Euler(0f, yaw, 0f)), false);
    }

    /// <summary>Teleports the player to <paramref name="localPoint"/> inside a plane's cabin, facing forward.</summary>
    internal static void TeleportInto(Plane plane, Vector3 localPoint)
    {
        RigManager rm = Player.RigManager;
        if (rm == null || plane?.Root == null) return;
        rm.Teleport(plane.World(localPoint), plane.Forward, true);
    }
}
