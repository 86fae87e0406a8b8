// Stand-in for the game (the start): what holds the player up. Joints on the rig's bodies that hold on to the world
// (or to a kinematic body) carry the rig: a locked one keeps its anchor on its point, a limited one within its reach.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Host
{
    internal static partial class World
    {
        static void Carry(RigManager rm)
        {
            var p = rm.physicsRig;
            var joints = p.GetComponentsInChildren<ConfigurableJoint>();
            if (joints.Length == 0) return;
            Follow(rm);
            var body = p.torso.rbPelvis;
            var v = body.velocity;
            var shift = Vector3.zero;
            for (int pass = 0; pass < 3; pass++)
                foreach (var j in joints)
                {
                    if (j == null || j.xMotion == ConfigurableJointMotion.Free || (j.connectedBody != null && !j.connectedBody.isKinematic)) continue;
                    var at = j.transform.TransformPoint(j.anchor) + shift;
                    var to = j.connectedBody != null ? j.connectedBody.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
                    var d = to - at;
                    if (j.xMotion == ConfigurableJointMotion.Locked) { shift += d; v = Vector3.zero; continue; }
                    float over = d.magnitude - j.linearLimit.limit;
                    if (over <= 0f) continue;
                    var n = d.normalized;
                    shift += n * over;
                    v -= n * Mathf.Min(Vector3.Dot(v, n), 0f);
                }
            rm.transform.position += shift;
            if (!body.isKinematic) body.velocity = v;
        }
    }
}
