using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;
using static Sling.SlingMod;
namespace Sling;
/// <summary>
/// Estimates strap contact points from each gun's collider cloud, one analysis per
/// gun. Everything is measured in the gun's fire point frame (+z toward the muzzle).
/// </summary>
internal static class GunAnalyzer
{
    private static readonly Dictionary<int, GunPoints> _cache = new Dictionary<int, GunPoints>();
    private static readonly Dictionary<int, Collider[]> _colliders = new Dictionary<int, Collider[]>();
    private static readonly List<Vector3> _corners = new List<Vector3>(256);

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
        Transform root = host.transform;
        Rigidbody rb = host.Rb;

        _corners.Clear();
        foreach (Collider col in host.GetComponentsInChildren<Collider>(false))
        {
            if (col == null || col.isTrigger) continue;
            // Only shapes on the gun's own rigidbody count, so attached parts like magazines don't
            // stretch the extent.
            if (rb != null && col.attachedRigidbody != rb) continue;
            AddCorners(col, frame);
        }
        if (_corners.Count == 0) return false;

        // Smallest z among all corners. The rear point and length are built from this extreme, so
        // the code takes it as the stock end.
        float muzzleZ = float.MaxValue;
        foreach (Vector3 c in _corners) muzzleZ = Mathf.Min(muzzleZ, c.z);

        float sumY = 0f;
        int nY = 0;
        foreach (Vector3 c in _corners)
        {
            // Corners within 3 cm of the muzzle end are averaged to give the bore height used for
            // the rear point.
            if (c.z < muzzleZ + 0.03f) { sumY += c.y; nY++; }
        }
        float muzzleY = nY > 0 ? sumY / nY : 0f;

        // 2 cm in from that end, on the centre line.
        var rearLocal = new Vector3(0f, muzzleY, muzzleZ + 0.02f);
        // Without a trigger grip, trigger depth is guessed at 60% of muzzleZ. For example, muzzleZ
        // = -0.5 gives -0.3.
        float triggerZ = gun.triggerGrip != null ? frame.InverseTransformPoint(gun.triggerGrip.transform.position).z : muzzleZ * 0.6f;

        // The foremost support grip ahead of the trigger becomes the front clip point.
        bool longGun = false;
        var frontLocal = Vector3.zero;
        foreach (Grip grip in host.GetComponentsInChildren<Grip>(true))
        {
            if (grip == null || grip == gun.triggerGrip) continue;
            if (grip.GetComponentInParent<InteractableHost>() != host) continue;
            if (!IsSupportGrip(frame.InverseTransformPoint(grip.transform.position), triggerZ, out Vector3 snapped)) continue;
            // Keeps the grip with the largest z; the first accepted grip always wins, because
            // longGun is still false then.
            if (!longGun || snapped.z > frontLocal.z) { frontLocal = snapped; longGun = true; }
        }

        // Positive whenever the gun body lies behind the fire point, since muzzleZ is then
        // negative.
        float length = -muzzleZ;
        // No support grip found: front sits 75% of the way from that end toward the fire point, 3
        // cm low. For example, length 0.6 gives z = -0.6 + 0.45 = -0.15.
        if (!longGun) frontLocal = new Vector3(0f, -0.03f, muzzleZ + length * 0.75f);

        // Stored before SnapToGun, which reads this cache.
        _colliders[gun.GetInstanceID()] = BodyColliders(host);
        points.Front = root.InverseTransformPoint(SnapToGun(gun, frame.TransformPoint(frontLocal)));
        points.Rear = root.InverseTransformPoint(frame.TransformPoint(rearLocal));
        // A gun counts as long when it has a support grip or is longer than 42 cm.
        points.LongGun = longGun || length > 0.42f;
        return true;
    }

    /// <summary> The gun's collision shapes for the placement laser, excluding triggers and parts on other rigidbodies. </summary>
    internal static Collider[] Colliders(Gun gun)
    {
        if (gun == null) return new Collider[0];
        int id = gun.GetInstanceID();
        if (!_colliders.TryGetValue(id, out Collider[] cols) && gun.host != null)
            _colliders[id] = cols = BodyColliders(gun.host);
        return cols ?? new Collider[0];
    }

    private static Collider[] BodyColliders(InteractableHost host)
    {
        var list = new List<Collider>();
        Rigidbody rb = host.Rb;
        foreach (Collider c in host.GetComponentsInChildren<Collider>(false))
            if (c != null && !c.isTrigger && (rb == null || c.attachedRigidbody == rb)) list.Add(c);
        return list.ToArray();
    }

    /// <summary> Moves a point onto the nearest collider surface, then slightly in toward the bore axis. </summary>
    private static Vector3 SnapToGun(Gun gun, Vector3 world)
    {
        if (!_colliders.TryGetValue(gun.GetInstanceID(), out Collider[] cols) || cols.Length == 0) return world;
        Vector3 surface = world;
        float best = float.MaxValue;
        foreach (Collider col in cols)
        {
            if (col == null) continue;
            // concave mesh colliders only support the bounds
            Vector3 c = col.TryCast<MeshCollider>()?.convex == false ? col.bounds.ClosestPoint(world) : col.ClosestPoint(world);
            float d = (c - world).sqrMagnitude;
            if (d < best) { best = d; surface = c; }
        }
        // Squared distance near zero (1e-8 is 0.1 mm) means the point already touches a collider,
        // so no inward nudge.
        if (best < 1e-8f) return world; // the point was already on a collider

        Transform frame = gun.firePointTransform;
        Vector3 local = frame.InverseTransformPoint(surface);
        Vector3 anchorWorld = frame.TransformPoint(new Vector3(0f, 0f, local.z)); // point on the bore axis at the same depth
        // 4 mm toward the bore axis at the same depth keeps the clip just inside the surface.
        return surface + (anchorWorld - surface).normalized * 0.004f;
    }

    /// <summary>
    /// Front clip point from where the free hand supports the gun; false if the hand is not on a support spot.
    /// Uses the palm transform when there is one.
    /// </summary>
    internal static bool TryFrontFromHand(Gun gun, Hand hand, out Vector3 rootLocal)
    {
        rootLocal = default;
        InteractableHost host = gun.host;
        Transform frame = gun.firePointTransform;
        if (host == null || frame == null || hand == null) return false;
        var palm = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;
        // No trigger grip means any depth passes the trigger test.
        float triggerZ = gun.triggerGrip != null ? frame.InverseTransformPoint(gun.triggerGrip.transform.position).z : float.MinValue;
        if (!IsSupportGrip(frame.InverseTransformPoint(palm.position), triggerZ, out Vector3 snapped)) return false;
        rootLocal = host.transform.InverseTransformPoint(SnapToGun(gun, frame.TransformPoint(snapped)));
        return true;
    }

    /// <summary> Where a strap can actually catch: ahead of the trigger, behind the muzzle, near the centre line and not above the bore. </summary>
    private static bool IsSupportGrip(Vector3 p, float triggerZ, out Vector3 snapped)
    {
        // Height is clamped to the range 8 cm below the bore up to 1 cm above it. The point moves
        // 2 cm toward the muzzle, and x is zeroed onto the centre line.
        snapped = new Vector3(0f, Mathf.Clamp(p.y, -0.08f, 0.01f), p.z + 0.02f);
        // Must be at least 6 cm ahead of the trigger and 2 cm behind the fire point.
        return p.z > triggerZ + 0.06f && p.z < -0.02f && p.y < 0.04f && Mathf.Abs(p.x) < 0.1f;
    }

    private static void AddCorners(Collider col, Transform frame)
    {
        Transform t = col.transform;
        Vector3 center, half;
        BoxCollider b = col.TryCast<BoxCollider>();
        SphereCollider s = b == null ? col.TryCast<SphereCollider>() : null;
        CapsuleCollider cap = b == null && s == null ? col.TryCast<CapsuleCollider>() : null;
        MeshCollider mesh = b == null && s == null && cap == null ? col.TryCast<MeshCollider>() : null;

        if (b != null)
        {
            center = b.center;
            half = b.size * 0.5f;
        }
        else if (s != null)
        {
            center = s.center;
            half = Vector3.one * s.radius;
        }
        else if (cap != null)
        {
            center = cap.center;
            float r = cap.radius;
            // A capsule is at least a sphere, so its reach along the axis never falls below its
            // radius.
            float reach = Mathf.Max(cap.height * 0.5f, r);
            half = cap.direction == 0 ? new Vector3(reach, r, r)
                : cap.direction == 1 ? new Vector3(r, reach, r)
                : new Vector3(r, r, reach);
        }
        else if (mesh != null && mesh.sharedMesh != null)
        {
            Bounds mb = mesh.sharedMesh.bounds;
            center = mb.center;
            half = mb.extents;
        }
        else
        {
            Bounds ab = col.bounds;
            // World-space AABB fallback. It is already in world space, so the collider transform
            // isn't applied again.
            for (int i = 0; i < 8; i++) _corners.Add(frame.InverseTransformPoint(ab.center + Vector3.Scale(ab.extents, Corner(i))));
            return;
        }

        for (int i = 0; i < 8; i++)
            _corners.Add(frame.InverseTransformPoint(t.TransformPoint(center + Vector3.Scale(half, Corner(i)))));
    }

    private static Vector3 Corner(int i) =>
        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
}
