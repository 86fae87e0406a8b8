using System.Collections.Generic;
using UnityEngine;

namespace TimelineClones;

internal static class CloneMelee
{
    /// <summary>
    /// The weapon body's own solid colliders, each with whether ClosestPoint works on it: a
    /// non-convex mesh collider only answers with its bounds.
    /// </summary>
    internal static List<(Collider col, bool convex)> WeaponColliders(Rigidbody weapon)
    {
        var list = new List<(Collider, bool)>();
        foreach (var c in weapon.GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger || c.attachedRigidbody != weapon) continue;
            var mesh = c.TryCast<MeshCollider>();
            list.Add((c, mesh == null || mesh.convex));
        }
        return list;
    }

    internal static Vector3 Closest(Collider col, bool convex, Vector3 point) =>
        convex ? col.ClosestPoint(point) : col.ClosestPointOnBounds(point);
}
