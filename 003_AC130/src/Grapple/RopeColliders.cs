/*
 * Lays a chain of eight thin kinematic capsules along the rope polyline so physics objects can
 * touch the rope, while the capsules ignore the player's own colliders. Build creates the
 * capsules, Follow moves them onto the current points, and Destroy removes them together.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Grapple
{
    internal class RopeColliders
    {
        private const int Max = 8;
        private const float Radius = 0.015f;
        private GameObject _root;
        private readonly Rigidbody[] _rbs = new Rigidbody[Max];
        private readonly CapsuleCollider[] _caps = new CapsuleCollider[Max];
        private int _frame;

        internal void Build(Il2CppArrayBase<Collider> playerColliders)
        {
            Destroy();
            _root = new GameObject("Grapple_RopeColliders");
            for (int i = 0; i < Max; i++)
            {
                // Layer 2 is Unity's built-in Ignore Raycast layer.
                GameObject go = new GameObject("RopeCollider") { layer = 2 };
                go.transform.SetParent(_root.transform, false);
                Rigidbody rb = go.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.interpolation = RigidbodyInterpolation.None;
                CapsuleCollider cap = go.AddComponent<CapsuleCollider>();
                cap.radius = Radius;
                // Direction 1 is the Y axis, which Follow aligns with each segment.
                cap.direction = 1;
                cap.height = 0.1f;
                _rbs[i] = rb;
                _caps[i] = cap;

                if (playerColliders != null)
                    foreach (Collider pc in playerColliders)
                        if (pc != null)
                            Physics.IgnoreCollision(cap, pc, true);
            }
        }

        internal void Follow(Vector3[] pts, int count)
        {
            if (_root == null || count < 2)
                return;
            // The capsules move on every other call only.
            if (((++_frame) & 1) == 0)
                return;

            int seg = count - 1;
            for (int i = 0; i < Max; i++)
            {
                if (_rbs[i] == null)
                    continue;
                // Each capsule covers an equal share of the polyline's parameter range; with count
                // 3 (seg 2), capsule 0 spans 0 to 0.25 and capsule 7 spans 1.75 to 2.
                float fa = i / (float)Max * seg;
                float fb = (i + 1) / (float)Max * seg;
                Vector3 a = Sample(pts, count, fa);
                Vector3 b = Sample(pts, count, fb);
                Vector3 d = b - a;
                float len = d.magnitude;
                // The height includes both end caps so the capsule reaches the segment ends, with
                // a floor just above the diameter for very short segments.
                _caps[i].height = Mathf.Max(len + Radius * 2f, Radius * 2f + 0.0015f);
                _rbs[i].MovePosition((a + b) * 0.5f);
                if (len > 1e-4f)
                    _rbs[i].MoveRotation(Quaternion.FromToRotation(Vector3.up, d / len));
            }
        }

        private static Vector3 Sample(Vector3[] pts, int count, float f)
        {
            // Clamping to count - 2 lets f reach the last segment's end, which returns the final
            // point with weight 1.
            int i = Mathf.Clamp(Mathf.FloorToInt(f), 0, count - 2);
            return Vector3.Lerp(pts[i], pts[i + 1], f - i);
        }

        internal void Destroy()
        {
            if (_root != null)
                Object.Destroy(_root);
            _root = null;
        }
    }
}
