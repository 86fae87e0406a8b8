// Stand-in for the game (the start): the player's weight. Joints on the rig's bodies that hold on to the world (or to
// a kinematic body) carry the rig: it hangs from them, falling until a locked joint's point or a limited joint's reach
// stops it, and let go it falls on to the floor. A push on the pelvis body moves the rig; the floor stops it.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Host
{
    internal static partial class World
    {
        const float PelvisDrag = 2f;
        static bool _falling;

        static void Carry(RigManager rm)
        {
            var p = rm.physicsRig;
            var body = p.torso.rbPelvis;
            var joints = p.GetComponentsInChildren<ConfigurableJoint>();
            bool hanging = false;
            foreach (var j in joints) hanging |= Holds(j);
            var v = body.velocity;
            if (!hanging && !_falling && v.sqrMagnitude < 1e-6f) return;
            Follow(rm);

            float dt = Time.deltaTime;
            float feet = p.centerOfPressure.position.y;
            float ground = Physics.Raycast(p.m_pelvis.position, Vector3.down, out var hit, 50f, 1) ? hit.point.y : float.NegativeInfinity;
            _falling = (hanging || _falling) && feet > ground + 0.01f;
            if (_falling) v += Physics.gravity * dt;
            var shift = v * dt;
            if (feet + shift.y < ground) { shift.y = ground - feet; v.y = Mathf.Max(v.y, 0f); }
            for (int pass = 0; pass < 3; pass++)
                foreach (var j in joints)
                {
                    if (!Holds(j)) continue;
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
            body.velocity = v;
        }

        static bool Holds(ConfigurableJoint j)
            => j != null && j.xMotion != ConfigurableJointMotion.Free && (j.connectedBody == null || j.connectedBody.isKinematic);
    }
}
