// Stand-in for the game (the start): the player's physics body leads: the rig goes where a ride moved it, and with
// nothing under its feet it falls (Weight.cs takes it down to what is below).
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Host
{
    internal static partial class World
    {
        static void Body(RigManager rm)
        {
            var p = rm.physicsRig;
            var t = p.transform;
            if (t.localPosition != Vector3.zero || t.localRotation != Quaternion.identity)
            {
                var (at, turn) = (t.position, t.rotation);
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                rm.transform.SetPositionAndRotation(at, turn);
            }
            if (!_falling && !Physics.Raycast(p.centerOfPressure.position + Vector3.up * 0.1f, Vector3.down, 0.2f, 1)) _falling = true;
        }
    }
}
