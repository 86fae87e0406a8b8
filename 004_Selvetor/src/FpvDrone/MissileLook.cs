using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Selvetor;

namespace FpvDrone;

// The Misc Explosive Devices missile look, copied from their crate's meshes. It becomes
// a child of whatever missile root is building, each copy sharing the crate's materials.
internal static class MissileLook
{
    /// <summary>
    /// Spawnable barcode of the crate whose missile meshes are copied; asked for through
    /// CrateAsset.Load.
    /// </summary>
    internal const string Barcode = "BaBaCorp.MiscExplosiveDevices.Spawnable.MiniMissile";
    /// <summary>
    /// _saidNoPack keeps the "not installed" message to one per session, while _loading stops a
    /// second request while one is pending.
    /// </summary>
    private static bool _loading, _saidNoPack;

    private static readonly List<Piece> _pieces = new();
    /// <summary>
    /// A part's placement in drone space: local position, rotation and scale under the built
    /// parent, plus the crate's own mesh and materials.
    /// </summary>
    private struct Piece { public Mesh Mesh; public Material[] Mats; public Vector3 Pos, Scale; public Quaternion Rot; }

    // Length along the missile's axis and half its thickest cross-section, as copied.
    internal static float Length = MissileModel.DefaultLength, Radius = MissileModel.DefaultRadius;

    internal static bool Loading => _loading;
    internal static bool Ready
    {
        get
        {
            // An empty list means nothing copied yet or the last copy failed, so callers keep the
            // built-in look.
            if (_pieces.Count == 0) return false;
            foreach (var piece in _pieces)
                if (piece.Mesh == null) { _pieces.Clear(); return false; }   // a scene change wiped the meshes
            return true;
        }
    }

    internal static void OnLevelLoaded() { _pieces.Clear(); _loading = false; }

    // Ask for the crate unless it is already loading or copied.
    internal static void Want()
    {
        if (_loading || Ready) return;
        try
        {
            // A false return means the crate couldn't be asked for, and the pack is then treated
            // as not installed.
            _loading = CrateAsset.Load(Barcode, OnLoaded);
            if (!_loading && !_saidNoPack)
            {
                _saidNoPack = true;
                DroneMod.Log.Msg("Misc Explosive Devices' Mini Missile isn't installed: the missile uses the built-in look");
            }
        }
        catch (Exception e) { _loading = false; DroneMod.Log.Warning("Mini Missile look: " + e.Message); }
    }

    private static void OnLoaded(GameObject go)
    {
        // Cleared before the null check so a failed load lets Want ask again.
        _loading = false;
        if (go == null) return;
        try { Copy(go); DroneMod.Log.Msg($"Mini Missile look copied from Misc Explosive Devices ({_pieces.Count} parts, {Length:0.00} m long)"); }
        catch (Exception e) { _pieces.Clear(); DroneMod.Log.Warning("Couldn't copy the Mini Missile look: " + e.Message); }
    }

    // Copies every shown mesh of the crate's object, turned so the missile lies along z.
    private static void Copy(GameObject go)
    {
        _pieces.Clear();
        var root = go.transform;

        // Every renderer on a higher LOD of any LODGroup is left out: only LOD0 is the look.
        var hide = new HashSet<nint>();
        foreach (var lod in go.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lod.GetLODs();
            // Index 0 is skipped, so LOD0's renderers stay in and every lower-detail copy is
            // dropped.
            for (var i = 1; i < ((Il2CppArrayBase<LOD>)lods).Length; i++)
                foreach (var r in ((Il2CppArrayBase<LOD>)lods)[i].renderers)
                    if (r != null) hide.Add(r.Pointer);
        }

        var list = new List<(Mesh mesh, Material[] mats, Matrix4x4 m)>();

        // Every part is brought into the crate root's space.
        var world2part = root.worldToLocalMatrix;

        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null || !mr.enabled || !Shown(mr.transform, root) || hide.Contains(mr.Pointer)) continue;
            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            list.Add((mf.sharedMesh, Mats(mr), world2part * mr.transform.localToWorldMatrix));
        }
        foreach (var sr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (sr == null || !sr.enabled || !Shown(sr.transform, root) || sr.sharedMesh == null || hide.Contains(sr.Pointer)) continue;
            list.Add((sr.sharedMesh, Mats(sr), world2part * sr.transform.localToWorldMatrix));
        }
        // No visible mesh leaves _pieces empty and Length and Radius unchanged.
        if (list.Count == 0) return;

        // the bounds of all parts; their longest side is the missile's axis
        Bounds b = default; bool hasBounds = false;
        foreach (var part in list)
        {
            var mb = part.mesh.bounds;
            // All eight corners of each mesh's local box are carried through the part matrix, so
            // rotated parts still widen the bounds correctly.
            for (var n = 0; n < 8; n++)
            {
                var corner = mb.center + Vector3.Scale(mb.extents,
                    new Vector3((n & 1) == 0 ? -1 : 1, (n & 2) == 0 ? -1 : 1, (n & 4) == 0 ? -1 : 1));
                var c = part.m.MultiplyPoint3x4(corner);
                if (!hasBounds) { b = new Bounds(c, Vector3.zero); hasBounds = true; }
                else b.Encapsulate(c);
            }
        }
        var size = b.size;
        // Ties go to the earlier axis: a box of 0.1 × 0.9 × 0.9 picks y.
        var axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        var localAxis = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;

        var sign = NoseSign(go, root, b, localAxis, size[axis]);

        // drone space: the axis along z, the nose at +z, the centre of the bounds at the origin
        var turn = global::UnityEngine.Quaternion.FromToRotation(localAxis * sign, Vector3.forward);
        // Turns first, then moves the turned centre of the bounds to the origin.
        var turn4 = Matrix4x4.TRS(-(turn * b.center), turn, Vector3.one);

        foreach (var part in list)
        {
            var pm = turn4 * part.m;
            Vector3 z = pm.GetColumn(2), y = pm.GetColumn(1);
            // A zero-scale axis would give LookRotation no direction, so such parts are dropped.
            if (z.sqrMagnitude < 1e-10f || y.sqrMagnitude < 1e-10f) continue;   // collapsed along an axis
            _pieces.Add(new Piece
            {
                Mesh = part.mesh, Mats = part.mats, Pos = pm.GetColumn(3),
                Rot = global::UnityEngine.Quaternion.LookRotation(z, y),
                Scale = new(((Vector3)pm.GetColumn(0)).magnitude, y.magnitude, z.magnitude)
            });
        }

        Length = size[axis];
        // The two sides across the axis: for axis x they are y and z, for y they are x and z, for
        // z they are x and y.
        var thick = axis == 0 ? size.y : size.x;
        var across = axis == 2 ? size.y : size.z;
        // Half the thicker cross side, kept within 3 to 40 cm; a side of 0.12 gives 0.06.
        Radius = Mathf.Clamp(Mathf.Max(thick, across) * 0.5f, 0.030f, 0.4f);
    }

    // Whether the renderer would be seen: false when it or any parent up to the root is
    // switched off.
    private static bool Shown(Transform t, Transform root)
    {
        for (var p = t; p != null; p = p.parent)
        {
            if (!p.gameObject.activeSelf) return false;
            // Parents above the root are not checked, so a crate that is itself switched off still
            // copies.
            if (p == root) break;
        }
        return true;
    }

    // Which way along the axis the nose points: the push of a ConstantForce if the crate
    // has one; failing that, particle systems sit at the tail; failing both, +axis.
    private static float NoseSign(GameObject go, Transform root, Bounds b, Vector3 axis, float length)
    {
        try
        {
            foreach (var cf in go.GetComponentsInChildren<ConstantForce>(true))
            {
                if (cf == null) continue;
                // relativeForce is turned into world space and added to the world-space force,
                // giving the total push.
                var f = cf.transform.TransformDirection(cf.relativeForce) + cf.force;  // a ConstantForce may use its own space
                if (f.sqrMagnitude < 1e-6f) continue;
                var v = root.InverseTransformDirection(f);
                var d = Vector3.Dot(v.normalized, axis);
                // Only a push within about 60° of the axis decides; sideways pushes are passed
                // over.
                if (Mathf.Abs(d) > 0.5f) return Mathf.Sign(d);
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                var d = Vector3.Dot(root.InverseTransformPoint(ps.transform.position) - b.center, axis);
                // An emitter must sit more than a fifth of the length from the centre; the nose
                // then lies on the opposite side.
                if (Mathf.Abs(d) > length * 0.2f) return -Mathf.Sign(d);
            }
        }
        catch { }
        return 1f;
    }

    // Builds the copied parts under the root, turned around when flip is set. False when
    // nothing was copied; the caller then keeps its built-in look.
    internal static bool Build(Transform root, bool flip)
    {
        if (!Ready) return false;
        var parent = new GameObject("MiniMissile_MiscExplosiveDevices").transform;
        parent.SetParent(root, false);
        // A half turn about y puts the nose at -z.
        if (flip) parent.localRotation = global::UnityEngine.Quaternion.Euler(0f, 180f, 0f);
        foreach (var piece in _pieces)
        {
            var go = new GameObject("Part");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = piece.Pos;
            go.transform.localRotation = piece.Rot;
            go.transform.localScale = piece.Scale;
            go.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = piece.Mats;
            // Copies cast no shadows, whatever the crate's renderers did.
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }
        return true;
    }

    private static Material[] Mats(Renderer r)
    {
        var shared = r.sharedMaterials;
        // A copy of the material array, so each piece keeps its own array that later changes to
        // the renderer don't reach.
        var mats = new Material[shared != null ? shared.Length : 0];
        for (var i = 0; i < mats.Length; i++) mats[i] = shared[i];
        return mats;
    }
}
