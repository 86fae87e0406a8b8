using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Nuke;

/// <summary>The physical Timed Nuke.  When the installed Misc Explosive Devices pack supplies its bomb, <see cref="Build"/> copies that prefab's
/// visible parts, laid along the forward axis and scaled to <see cref="BombLength"/>.  Without the pack, Build comes back null.</summary>
internal static class NukeLook
{
    internal const string BombBarcode = "BaBaCorp.MiscExplosiveDevices.Spawnable.TimedNuke";
    internal const string BlastBarcode = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionTimedNuke";

    /// <summary>The copy's longest axis, in metres.</summary>
    const float BombLength = 4.5f;

    static bool _loading;

    /// <summary>The copied parts, each with its placement relative to the copy's root.</summary>
    static readonly List<(Mesh Mesh, Il2CppReferenceArray<Material> Materials, Vector3 Position, Quaternion Rotation, Vector3 Scale)> _pieces = new();

    internal static bool Ready
    {
        get
        {
            if (_pieces.Count == 0) return false;
            // A mesh destroyed with a level compares equal to null. Clearing the list makes the
            // next Want start a fresh load.
            foreach (var piece in _pieces) if (piece.Mesh == null) { _pieces.Clear(); return false; }
            return true;
        }
    }

    /// <summary>Whether the installed content carries the given crate.</summary>
    internal static bool HasPack(string barcode)
    {
        try { return FpvDrone.Explosions.CrateExists(barcode); }
        catch { return false; }
    }

    /// <summary>The prefab can go away with a level, so the copy is dropped and taken again on demand.</summary>
    internal static void OnLevelLoaded()
    {
        _pieces.Clear();
        _loading = false;
    }

    internal static void Want()
    {
        // This keeps a second load from starting while one is still pending.
        if (_loading || Ready == true) return;
        try { _loading = Selvetor.CrateAsset.Load(BombBarcode, OnLoaded); }
        catch (Exception e) { _loading = false; NukeMod.Log.Warning($"Timed Nuke look: {e.Message}"); }
    }

    static void OnLoaded(GameObject go)
    {
        // The flag is reset before the null check, so a load that fails can be tried again.
        _loading = false;
        if (go == null) return;
        try { Copy(go); }
        catch (Exception e) { _pieces.Clear(); NukeMod.Log.Warning($"Couldn't copy the Timed Nuke look: {e.Message}"); }
    }

    /// <summary>Takes the visual parts of the bomb.  Renderers of the lower LOD levels are skipped, since every LOD level lists the parts once more.
    /// The bounds of all parts give the longest axis, which is turned onto forward; the copy is centred on those bounds and scaled to
    /// <see cref="BombLength"/>.</summary>
    static void Copy(GameObject go)
    {
        _pieces.Clear();
        var lowerLods = new HashSet<IntPtr>();

        foreach (var lod in go.GetComponentsInChildren<LODGroup>(true))
        {
            var all = lod.GetLODs();
            // Index 0 is the most detailed LOD level and is kept. Renderers listed in every higher
            // level are collected here so that each part is copied only once.
            for (int l = 1; l < all.Length; l++)
                foreach (var renderer in all[l].renderers)
                    if (renderer != null) lowerLods.Add(renderer.Pointer);
        }
        var root = go.transform.worldToLocalMatrix;
        var found = new List<(Mesh Mesh, Il2CppReferenceArray<Material> Materials, Matrix4x4 Local)>();
        foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer == null || !renderer.enabled || lowerLods.Contains(renderer.Pointer)) continue;
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;
            // Placement is taken relative to the prefab root, so wherever the loaded prefab sits
            // in the world does not affect the copy.
            found.Add((filter.sharedMesh, renderer.sharedMaterials, root * renderer.transform.localToWorldMatrix));
        }
        if (found.Count == 0) return;

        var box = default(Bounds); var any = false;
        foreach (var piece in found)
        {
            var bounds = piece.Mesh.bounds;
            // The bits of c pick the sign on each axis, giving the mesh bounds' eight corners.
            // Transforming the corners, not the centre and extents, keeps rotated parts' true
            // reach in the box.
            for (int c = 0; c < 8; c++)
            {
                var point = piece.Local.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3(((c & 1) == 0 ? -1f : 1f), ((c & 2) == 0 ? -1f : 1f), ((c & 4) == 0 ? -1f : 1f))));
                if (!any) { box = new Bounds(point, Vector3.zero); any = true; }
                else box.Encapsulate(point);
            }
        }
        var size = box.size;
        // On ties, x wins over y and y over z.
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        Vector3 nose = axis switch { 0 => Vector3.right, 1 => Vector3.up, _ => Vector3.forward };
        // If the longest side is 1.5 m, trim is 4.5 / 1.5 = 3. The 0.05 floor keeps a flat or
        // empty box from dividing by zero.
        float trim = BombLength / Mathf.Max(size[axis], 0.05f);
        var turn = Quaternion.FromToRotation(nose, Vector3.forward);
        // The box centre is turned and scaled along with the parts and then subtracted, so the
        // copy ends up centred on its root.
        var measure = Matrix4x4.TRS(-(turn * box.center) * trim, turn, Vector3.one * trim);

        foreach (var (mesh, materials, local) in found)
        {
            var trimmed = measure * local;
            var forward = (Vector3)trimmed.GetColumn(2);
            var up = (Vector3)trimmed.GetColumn(1);
            // A part whose transform collapsed an axis cannot be placed and is left out.
            if (forward.sqrMagnitude < 1e-10f || up.sqrMagnitude < 1e-10f) continue;
            // Column 3 holds the position, columns 2 and 1 give the facing and up, and the column
            // lengths give the scale. Any shear in the matrix is not kept.
            _pieces.Add((mesh, materials, (Vector3)trimmed.GetColumn(3), Quaternion.LookRotation(forward, up),
                new Vector3(((Vector3)trimmed.GetColumn(0)).magnitude, up.magnitude, forward.magnitude)));
        }
        NukeMod.Log.Msg($"Timed Nuke look copied from Misc Explosive Devices ({_pieces.Count} parts)");
    }

    /// <summary>The copied bomb as a standalone visual, or null when the copy is not ready yet; in that case loading the prefab is started.</summary>
    internal static GameObject Build()
    {
        if (!Ready) { Want(); return null; }
        var visual = new GameObject("Nuke_TimedNuke");
        foreach (var piece in _pieces)
        {
            var part = new GameObject("Part");
            // Passing false keeps the stored values as local ones under the visual.
            part.transform.SetParent(visual.transform, false);
            part.transform.localPosition = piece.Position;
            part.transform.localRotation = piece.Rotation;
            part.transform.localScale = piece.Scale;
            part.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = piece.Materials;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
        return visual;
    }
}
