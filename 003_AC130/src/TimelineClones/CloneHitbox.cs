/*
 * Forwards physics collisions of a clone's bone collider to its CloneBody, logging a warning
 * rather than letting a failed hit escape the physics callback.
 */
using System;
using UnityEngine;

namespace TimelineClones
{
    public class CloneHitbox : MonoBehaviour
    {
        internal CloneBody Body;
        internal Transform Bone;
        internal Rigidbody Rb;
        internal Collider Col;

        public CloneHitbox(IntPtr ptr) : base(ptr) { }

        public void OnCollisionEnter(Collision collision)
        {
            try { Body?.OnCollision(this, collision); }
            catch (Exception e) { ClonesMod.Log.Warning("Clone hit failed: " + e.Message); }
        }
    }
}
