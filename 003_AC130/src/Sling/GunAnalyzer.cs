using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Sling;

/// <summary>Per-weapon sling anchors in the host's local frame (analysis runs in the fire point's
/// frame, metres, muzzle = +Z): Front at the forward-most support grip, or a quarter of the gun's
/// length behind the muzzle when there is none; Rear at the bottom of the gun's rear end; LongGun
/// when a support grip exists or the gun is longer than 42 cm.</summary>
internal static class GunAnalyzer
{
    // Per gun instance: the anchor points and the colliders used for surface snapping.
    private static readonly Dictionary<int, GunPoints> _cache = new();
    /// <summary>
    /// Collider lists per gun instance, refreshed on every Analyze; SnapToGun reads them, so they
    /// must be stored before the front anchor is snapped.
    /// </summary>
    private static readonly Dictionary<int, Collider[]> _colliders = new();

    /// <summary>
    /// Shared scratch buffer of box corners in the fire point's frame; cleared at the start of each
    /// analysis, so analyses must not overlap.
    /// </summary>
    private static readonly List<Vector3> _corners = new(256);

    internal static bool TryGet(Gun gun, out GunPoints points)
    {
        int id = gun.GetInstanceID();
        // Results are kept for the life of the process by instance id; a gun whose colliders or
        // grips change keeps its first anchors.
        if (_cache.TryGetValue(id, out points))
            return true;
        // A failed analysis is not cached, so it is retried on the next call.
        if (!Analyze(gun, out points))
            return false;
        _cache[id] = points;
        return true;
    }

    private static bool Analyze(Gun gun, out GunPoints points)
    {
        points = default;
        var host = gun.host;
        var fire = gun.firePointTransform;
        if (host == null || fire == null)
            return false;

        var root = host.transform;
        var body = host.Rb;

        _corners.Clear();
        foreach (var col in host.GetComponentsInChildren<Collider>(false))
        {
            if (col == null || col.isTrigger)
                continue;
            // Colliders on other rigidbodies, such as detached parts, would skew the outline; with
            // no host body every solid collider counts.
            if (body != null && col.attachedRigidbody != body)
                continue;
            AddCorners(col, fire);
        }
        // With no solid collider there is no shape to measure, so no anchors are produced.
        if (_corners.Count == 0)
            return false;

        // Rear end = rearmost corner; bottom = mean height of the corners within 3 cm of it.
        float tip = float.MaxValue;
        // Behind the muzzle z is negative, so the minimum z is the rear end; for example a stock
        // end at -0.70 gives tip = -0.70.
        foreach (var c in _corners)
            tip = Mathf.Min(tip, c.z);
        float bottom = 0f;
        int n = 0;
        foreach (var c in _corners)
            if (c.z < tip + 0.03f)
            {
                bottom += c.y;
                n++;
            }
        bottom = n > 0 ? bottom / n : 0f;

        // Placed 2 cm forward of the rear end so the anchor sits on the stock rather than past it.
        var rear = new Vector3(0f, bottom, tip + 0.02f);
        // Without a trigger grip the trigger is assumed at 60% of the rear distance, e.g. tip
        // -0.70 gives -0.42.
        float triggerZ = gun.triggerGrip != null
            ? fire.InverseTransformPoint(gun.triggerGrip.transform.position).z
            : tip * 0.6f;

        bool haveSupport = false;
        var support = Vector3.zero;
        foreach (var grip in host.GetComponentsInChildren<Grip>(true))
        {
            if (grip == null || grip == gun.triggerGrip)
                continue;
            // Only grips that belong to this host.
            if (grip.GetComponentInParent<InteractableHost>() != host)
                continue;
            var p = fire.InverseTransformPoint(grip.transform.position);
            // Only a hold in front of the trigger and behind the muzzle counts as the support grip.
            if (!IsSupportGrip(p, triggerZ, out var snapSupport))
                continue;
            // The forward-most qualifying grip wins, which is the one with the largest z.
            if (!haveSupport || snapSupport.z > support.z)
            {
                support = snapSupport;
                haveSupport = true;
            }
        }

        // No support grip: 3 cm low, a quarter of the gun's length behind the muzzle.
        float span = -tip;
        if (!haveSupport)
            support = new Vector3(0f, -0.03f, tip + span * 0.75f);

        // Must run before SnapToGun on the next line, which reads this entry.
        _colliders[gun.GetInstanceID()] = BodyColliders(host);

        points.Front = root.InverseTransformPoint(SnapToGun(gun, fire.TransformPoint(support)));
        // The rear anchor is not snapped to the surface.
        points.Rear = root.InverseTransformPoint(fire.TransformPoint(rear));
        points.LongGun = haveSupport || span > 0.42f;
        return true;
    }

    /// <summary>The host's solid colliders on its own rigidbody (all of them when it has none).</summary>
    private static Collider[] BodyColliders(InteractableHost host)
    {
        var list = new List<Collider>();
        var body = host.Rb;
        foreach (var col in host.GetComponentsInChildren<Collider>(false))
        {
            if (col == null || col.isTrigger)
                continue;
            if (body != null && col.attachedRigidbody != body)
                continue;
            list.Add(col);
        }
        return list.ToArray();
    }

    /// <summary>Nearest body-collider surface point to a world point, pulled slightly in toward the
    /// fire point's axis; the point itself when it already lies inside the gun.</summary>
    private static Vector3 SnapToGun(Gun gun, Vector3 world)
    {
        if (!_colliders.TryGetValue(gun.GetInstanceID(), out var cols) || cols.Length == 0)
            return world;

        // ClosestPoint needs a convex mesh; non-convex mesh colliders fall back to their bounds.
        var best = world;
        float bestSqr = float.MaxValue;
        foreach (var col in cols)
        {
            if (col == null)
                continue;
            var mesh = col.TryCast<MeshCollider>();
            // Unity's ClosestPoint needs a convex mesh collider, so the bounds stand in for
            // non-convex ones.
            var p = mesh != null && !mesh.convex ? col.bounds.ClosestPoint(world) : col.ClosestPoint(world);
            float sqr = (p - world).sqrMagnitude;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = p;
            }
        }
        // A point already inside or on a collider comes back unchanged, so it is returned without
        // the inward nudge.
        if (bestSqr < 1e-8f)
            return world;

        // Move 4 mm from the surface toward the fire point's axis at the same depth.
        var f = gun.firePointTransform.InverseTransformPoint(best);
        var muzzleward = gun.firePointTransform.TransformPoint(new Vector3(0f, 0f, f.z));
        // If best already lies on the axis, the normalized zero vector leaves it unmoved.
        return best + (muzzleward - best).normalized * 0.004f;
    }

    /// <summary>Front anchor from a hand holding the gun: the palm snapped to the support-grip line
    /// and onto the gun's surface, in the host's local frame; false when the hand is not in the
    /// support-grip band.</summary>
    internal static bool TryFrontFromHand(Gun gun, Hand hand, out Vector3 rootLocal)
    {
        rootLocal = default;
        var host = gun.host;
        var fire = gun.firePointTransform;
        if (host == null || fire == null || hand == null)
            return false;
        var palm = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;

        float triggerZ = gun.triggerGrip != null
            ? fire.InverseTransformPoint(gun.triggerGrip.transform.position).z
            : float.MinValue;
        if (!IsSupportGrip(fire.InverseTransformPoint(palm.position), triggerZ, out var snapped))
            return false;

        rootLocal = host.transform.InverseTransformPoint(SnapToGun(gun, fire.TransformPoint(snapped)));
        return true;
    }

    /// <summary>A hold counts as a support grip when it is at least 6 cm in front of the trigger,
    /// at least 2 cm behind the muzzle, below 4 cm and within 10 cm of the centre line; it is
    /// snapped to the centre line, its height clamped to -8..1 cm and moved 2 cm forward.</summary>
    private static bool IsSupportGrip(Vector3 p, float triggerZ, out Vector3 snapped)
    {
        // The snapped point is computed even when the test fails; callers ignore it then.
        snapped = new Vector3(0f, Mathf.Clamp(p.y, -0.08f, 0.01f), p.z + 0.02f);
        return p.z > triggerZ + 0.06f && p.z < -0.02f && p.y < 0.04f && Mathf.Abs(p.x) < 0.1f;
    }

    private static void AddCorners(Collider col, Transform frame)
    {
        var t = col.transform;
        Vector3 center;
        Vector3 half;
        if (col.TryCast<BoxCollider>() is { } box)
        {
            center = box.center;
            half = box.size * 0.5f;
        }
        else if (col.TryCast<SphereCollider>() is { } sphere)
        {
            center = sphere.center;
            half = Vector3.one * sphere.radius;
        }
        else if (col.TryCast<CapsuleCollider>() is { } capsule)
        {
            center = capsule.center;
            float r = capsule.radius;
            // The half-length never drops below the radius, so a capsule shorter than its diameter
            // is treated as a sphere.
            float along = Mathf.Max(capsule.height * 0.5f, r);
            half = capsule.direction switch
            {
                0 => new Vector3(along, r, r),
                1 => new Vector3(r, along, r),
                _ => new Vector3(r, r, along),
            };
        }
        else if (col.TryCast<MeshCollider>() is { sharedMesh: not null } mesh)
        {
            var b = mesh.sharedMesh.bounds;
            center = b.center;
            half = b.extents;
        }
        else
        {
            // Any other collider: corners of its world-space bounds.
            var b = col.bounds;
            // World bounds are axis-aligned, so these corners can overstate a rotated collider.
            for (int i = 0; i < 8; i++)
                _corners.Add(frame.InverseTransformPoint(b.center + Vector3.Scale(b.extents, Corner(i))));
            return;
        }
        for (int i = 0; i < 8; i++)
            _corners.Add(frame.InverseTransformPoint(t.TransformPoint(center + Vector3.Scale(half, Corner(i)))));
    }

    private static Vector3 Corner(int i) =>
        new((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
}
