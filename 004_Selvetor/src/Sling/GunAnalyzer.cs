using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Sling
{
    // Where the points sit is decided by geometry, not by which gun it is.
    internal static class GunAnalyzer
    {
        /// <summary>
        /// Analysis results are keyed by gun instance ID. A gun whose analysis fails is not cached
        /// and is tried again on the next call.
        /// </summary>
        private static readonly Dictionary<int, GunPoints> _cache = new Dictionary<int, GunPoints>();
        // Collider sets cached per gun for the clip placer's ray tests.
        private static readonly Dictionary<int, Collider[]> _colliders = new Dictionary<int, Collider[]>();
        /// <summary>
        /// Body box corners in the fire-point frame, where negative z lies behind the fire point.
        /// The list is cleared at the start of each analysis.
        /// </summary>
        private static readonly List<Vector3> _corners = new List<Vector3>(256);

        // False for a gun whose points it cannot place.
        internal static bool TryGet(Gun gun, out GunPoints points)
        {
            int id = gun.GetInstanceID();
            if (_cache.TryGetValue(id, out points)) return true;
            if (!Analyze(gun, out points)) return false;
            _cache[id] = points;
            return true;
        }

        private static bool Analyze(Gun gun, out GunPoints points)
        {
            points = default;
            InteractableHost host = gun.host;
            Transform frame = gun.firePointTransform;
            if (host == null || frame == null) return false;
            Transform hostT = host.transform;
            Rigidbody body = host.Rb;

            _corners.Clear();
            foreach (Collider col in host.GetComponentsInChildren<Collider>(false))
            {
                if (col == null || col.isTrigger) continue;
                // Only solid colliders on the host's rigidbody count; without a rigidbody, every
                // solid one counts.
                if (body != null && col.attachedRigidbody != body) continue;
                AddCorners(col, frame);
            }
            if (_corners.Count == 0) return false;

            // Rear: the end of the body farthest back from the fire point.
            float back = float.MaxValue;
            foreach (Vector3 c in _corners) back = Mathf.Min(back, c.z);

            // Average height of the body close to that end.
            float at = 0f;
            int at_n = 0;
            foreach (Vector3 c in _corners)
            {
                // Only corners within 3 cm of the back end count toward the height.
                if (c.z >= back + 0.03f) continue;
                at += c.y;
                at_n++;
            }
            float y = at_n > 0 ? at / at_n : 0f;

            // Example: back -0.70 puts the rear point at z -0.68, on the centre line.
            Vector3 rearLocal = new Vector3(0f, y, back + 0.02f);

            // Front: the foremost support grip ahead of the trigger, else a point
            // three quarters of the way forward along the body.
            float trigger = gun.triggerGrip != null
                ? frame.InverseTransformPoint(gun.triggerGrip.transform.position).z
                : back * 0.6f;

            bool any = false;
            Vector3 support = Vector3.zero;
            foreach (Grip g in host.GetComponentsInChildren<Grip>(true))
            {
                if (g == null || g == gun.triggerGrip || g.GetComponentInParent<InteractableHost>() != host) continue;
                if (!IsSupportGrip(frame.InverseTransformPoint(g.transform.position), trigger, out Vector3 local)) continue;
                // The largest z is the grip nearest the muzzle.
                if (!any || local.z > support.z)
                {
                    support = local;
                    any = true;
                }
            }

            float extent = -back;
            Vector3 frontLocal = any
                ? support
                : new Vector3(0f, -0.03f, back + extent * 0.75f);

            // This must be stored before SnapToGun, which reads the colliders from this cache.
            _colliders[gun.GetInstanceID()] = BodyColliders(host);
            points.Front = hostT.InverseTransformPoint(SnapToGun(gun, frame.TransformPoint(frontLocal)));
            points.Rear = hostT.InverseTransformPoint(frame.TransformPoint(rearLocal));
            // A long gun: the trigger sits well ahead of the butt, or the body is long.
            bool astride = trigger - back > 0.12f;
            points.LongGun = astride || extent > 0.42f
                || (any && extent > 0.3f);
            return true;
        }

        internal static Collider[] Colliders(Gun gun)
        {
            if (gun == null) return new Collider[0];
            int id = gun.GetInstanceID();
            // Without a host, nothing is cached and an empty array is returned.
            if (!_colliders.TryGetValue(id, out Collider[] cols) && gun.host != null)
                _colliders[id] = cols = BodyColliders(gun.host);
            return cols ?? new Collider[0];
        }

        private static Collider[] BodyColliders(InteractableHost host)
        {
            List<Collider> cols = new List<Collider>();
            // Solid colliders on the gun's own rigidbody only.
            Rigidbody body = host.Rb;
            foreach (Collider c in host.GetComponentsInChildren<Collider>(false))
                if (c != null && !c.isTrigger && (body == null || c.attachedRigidbody == body)) cols.Add(c);
            return cols.ToArray();
        }

        // Moves a world point onto the nearest body collider.
        private static Vector3 SnapToGun(Gun gun, Vector3 world)
        {
            if (!_colliders.TryGetValue(gun.GetInstanceID(), out Collider[] cols) || cols.Length == 0) return world;
            Vector3 grounded = world;
            float best = float.MaxValue;
            foreach (Collider col in cols)
            {
                if (col == null) continue;
                MeshCollider mesh = col.TryCast<MeshCollider>();
                // ClosestPoint does not work on a non-convex mesh; its bounds stand in.
                Vector3 c = mesh != null && !mesh.convex ? col.bounds.ClosestPoint(world) : col.ClosestPoint(world);
                float d = (c - world).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                grounded = c;
            }
            // A point within 0.1 mm of a collider, including one inside it, is returned unchanged.
            if (best < 0.00000001f) return world;

            // A point off the body is grounded on it, then sunk a little toward the barrel line.
            Transform frame = gun.firePointTransform;
            Vector3 local = frame.InverseTransformPoint(grounded);
            Vector3 body = frame.TransformPoint(new Vector3(0f, 0f, local.z));
            // The barrel-line point is at the same depth along the fire-point z axis, so the 4 mm
            // step is perpendicular to the barrel.
            return grounded + (body - grounded).normalized * 0.004f;
        }

        // The front clip point, root-local, from where the hand holds the gun;
        // false unless the hand is on a support grip spot.
        internal static bool TryFrontFromHand(Gun gun, Hand hand, out Vector3 rootLocal)
        {
            rootLocal = default;
            InteractableHost host = gun.host;
            Transform frame = gun.firePointTransform;
            if (host == null || frame == null || hand == null) return false;

            Transform palm = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;
            float trigger = gun.triggerGrip != null
                ? frame.InverseTransformPoint(gun.triggerGrip.transform.position).z
                : float.MinValue;
            if (!IsSupportGrip(frame.InverseTransformPoint(palm.position), trigger, out Vector3 local))
                return false;

            rootLocal = host.transform.InverseTransformPoint(SnapToGun(gun, frame.TransformPoint(local)));
            return true;
        }

        // A support grip point in the fire-point frame: ahead of the trigger, behind
        // the muzzle, low and near the centre line. Snapped is the clip point for it.
        private static bool IsSupportGrip(Vector3 p, float triggerZ, out Vector3 snapped)
        {
            // The clip point is on the centre line, 2 cm forward of p, with its height clamped to
            // [-0.08, 0.01]. Example: p (0.03, -0.12, -0.30) gives (0, -0.08, -0.28), and
            // qualifies if the trigger is behind -0.36.
            snapped = new Vector3(0f, Mathf.Clamp(p.y, -0.08f, 0.01f), p.z + 0.02f);
            return p.z > triggerZ + 0.06f && p.z < -0.02f && p.y < 0.04f
                && Mathf.Abs(p.x) < 0.1f;
        }

        private static void AddCorners(Collider col, Transform frame)
        {
            Transform t = col.transform;
            Vector3 center;
            Vector3 ext;
            BoxCollider box = col.TryCast<BoxCollider>();
            SphereCollider sphere = box == null ? col.TryCast<SphereCollider>() : null;
            CapsuleCollider capsule = box == null && sphere == null ? col.TryCast<CapsuleCollider>() : null;
            MeshCollider mesh = box == null && sphere == null && capsule == null ? col.TryCast<MeshCollider>() : null;
            if (box != null)
            {
                center = box.center;
                ext = box.size * 0.5f;
            }
            else if (sphere != null)
            {
                center = sphere.center;
                ext = Vector3.one * sphere.radius;
            }
            else if (capsule != null)
            {
                center = capsule.center;
                float r = capsule.radius;
                // Half the height along the axis, never less than the radius. Direction 0, 1 and 2
                // mean x, y and z.
                float len = Mathf.Max(capsule.height * 0.5f, r);
                ext = capsule.direction == 0 ? new Vector3(len, r, r)
                    : capsule.direction == 1 ? new Vector3(r, len, r)
                    : new Vector3(r, r, len);
            }
            else if (mesh != null && mesh.sharedMesh != null)
            {
                Bounds mb = mesh.sharedMesh.bounds;
                center = mb.center;
                ext = mb.extents;
            }
            else
            {
                // Mesh with no readable shared mesh, or an unknown shape: fall back to its
                // world AABB.
                Bounds b = col.bounds;
                for (int i = 0; i < 8; i++)
                    _corners.Add(frame.InverseTransformPoint(b.center + Vector3.Scale(b.extents, Corner(i))));
                return;
            }
            // The local box corners go through the collider's transform, so the box keeps its
            // rotation and scale instead of becoming world-aligned.
            for (int i = 0; i < 8; i++)
                _corners.Add(frame.InverseTransformPoint(t.TransformPoint(center + Vector3.Scale(ext, Corner(i)))));
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i pick the sign of x, y and z; i = 5 gives (+1, -1, +1).
        /// </summary>
        private static Vector3 Corner(int i) => new Vector3(
            (i & 1) == 0 ? -1f : 1f,
            (i & 2) == 0 ? -1f : 1f,
            (i & 4) == 0 ? -1f : 1f);
    }
}
