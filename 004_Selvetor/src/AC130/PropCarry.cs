using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace AC130;

/// <summary>
/// Keeps loose items lying inside a plane's cabin moving with it, as Carry does for the player:
/// Find picks them up after the planes step, Apply moves and turns them by the plane's motion.
/// </summary>
internal static class PropCarry
{
    private static readonly List<(Plane Plane, Rigidbody Body)> _items = new();
    private static Il2CppReferenceArray<Collider> _hits;

    internal static void Clear() => _items.Clear();

    internal static void Find()
    {
        _items.Clear();
        if (!AC130Mod.CarryItems.Value) return;
        _hits ??= new Il2CppReferenceArray<Collider>(128);
        Vector3 mid = (PlaneModel.CabinMin + PlaneModel.CabinMax) * 0.5f;
        Vector3 half = (PlaneModel.CabinMax - PlaneModel.CabinMin) * 0.5f;
        foreach (Plane p in Planes.All)
        {
            // Tested against last step's pose, where the items lay before the plane moved.
            int n = Physics.OverlapBoxNonAlloc(p.PrevPos + p.PrevRot * mid, half, _hits, p.PrevRot, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _hits[i];
                Rigidbody rb = c != null ? c.attachedRigidbody : null;
                if (rb == null || rb.isKinematic || Planes.IsPlanePart(c)) continue;
                if (rb.GetComponentInParent<RigManager>() != null || Has(rb)) continue;
                _items.Add((p, rb));
            }
        }
    }

    private static bool Has(Rigidbody rb)
    {
        foreach (var item in _items)
            if (item.Body == rb) return true;
        return false;
    }

    internal static void Apply(float dt)
    {
        foreach (var (p, rb) in _items)
        {
            if (rb == null || p.Root == null) continue;
            Quaternion turn = p.Rot * Quaternion.Inverse(p.PrevRot);
            rb.position = p.Pos + turn * (rb.position - p.PrevPos);
            rb.rotation = turn * rb.rotation;
        }
    }
}
