// Stand-in for the game (the start): the player's physics body: the rig goes where a ride moved it, falls when
// nothing holds it up and lands on what is below its feet.
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Host
{
    internal static partial class World
    {
        static readonly Il2CppStructArray<RaycastHit> _below = new Il2CppStructArray<RaycastHit>(32);

        static void Body(RigManager rm)
        {
            var p = rm.physicsRig;
            var t = p.transform;
            // The controller rig follows the physics rig wherever something displaced it.
            if (t.localPosition != Vector3.zero || t.localRotation != Quaternion.identity)
            {
                var (at, turn) = (t.position, t.rotation);
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                rm.transform.SetPositionAndRotation(at, turn);
            }
            // In the air the pelvis body moves under gravity and forces; the rig moves with it.
            var pelvis = p.torso.rbPelvis;
            if (pelvis == null) return;
            var drop = pelvis.isKinematic ? Vector3.zero : pelvis.velocity * Time.fixedDeltaTime;
            rm.transform.position += drop;
            var feet = p.centerOfPressure.position;
            float above = 0.5f - Mathf.Min(drop.y, 0f), ground = float.NegativeInfinity;
            int n = Physics.RaycastNonAlloc(feet + Vector3.up * above, Vector3.down, _below, above + 0.05f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (_below[i].collider.GetComponentInParent<RigManager>() != rm) ground = Mathf.Max(ground, _below[i].point.y);
            bool standing = ground > float.NegativeInfinity && feet.y <= ground + 0.05f;
            if (standing)
            {
                rm.transform.position += Vector3.up * (ground - feet.y);
                pelvis.velocity = Vector3.zero;
            }
            pelvis.isKinematic = standing;
            pelvis.useGravity = !standing;
        }
    }
}
