using UnityEngine;

namespace TimelineClones;

internal static class CloneBreak
{
    /// <summary>A world rotation seen from the local controller rig, so turning the rig is no turn of the hand.</summary>
    internal static Quaternion InRig(Quaternion world)
    {
        var rig = BoneLib.Player.ControllerRig;
        return rig != null ? Quaternion.Inverse(rig.transform.rotation) * world : world;
    }
}
