using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using UnityEngine.Rendering;
using Selvetor;
using Object = UnityEngine.Object;

namespace AC130;

// The C-130 gunship model: the hull and propeller meshes from the loaded asset, plus
// a few primitive extras. Colliders are optional, so the same builder serves both a
// physical plane and a display-only one.
//
// The hull ships as ONE mesh. Extras are engines, rails, racks, gantry and the
// console screen — all combined down to one mesh per material, so the model costs
// little more than the hull does.
internal class PlaneModel
{
    internal GameObject Root;
    private Transform _visual, _colliders;
    internal readonly List<Transform> Props = new();

    /// <summary>
    /// Local-space spot in the cabin.
    /// </summary>
    internal static readonly Vector3 SpawnPoint = new(0.6f, 0.15f, 0f);

    // Local-space box of the cabin interior, and the console screen inside it.
    internal static readonly Vector3 CabinMin = new(-2f, -1.3f, -10.5f);
    internal static readonly Vector3 CabinMax = new(2f, 3.9f, 6.3f);
    internal static readonly Vector3 ConsoleScreen = new(-1f, 1.35f, 5.33f);

    /// <summary>
    /// Shared across every model by colour, so two planes reuse the same materials.
    /// </summary>
    private static readonly Dictionary<Color, Material> _mats = new();

    internal static PlaneModel Build(bool withColliders, string name)
    {
        // Body and Props are read from the asset below, so it must be loaded before anything is
        // built.
        C130Asset.EnsureLoaded();
        var m = new PlaneModel();
        m.Root = new GameObject(name);
        m._visual = new GameObject("Visual").transform;
        m._visual.SetParent(m.Root.transform, false);
        if (withColliders)
        {
            m._colliders = new GameObject("Colliders").transform;
            m._colliders.SetParent(m.Root.transform, false);
        }

        m.BuildHull();
        m.BuildExtras();
        // Must run after both builders and before the colliders, while the primitives still hold
        // their final local transforms.
        m.Combine();
        if (withColliders) m.BuildColliders();
        return m;
    }

    // The body as one mesh, then one spinning pivot per propeller.
    private void BuildHull()
    {
        C130Asset.Part b = C130Asset.Body;
        var go = new GameObject("C130_Body");
        go.transform.SetParent(_visual, false);
        go.transform.localPosition = b.Origin;
        go.AddComponent<MeshFilter>().sharedMesh = b.Mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = b.Materials;
        r.shadowCastingMode = ShadowCastingMode.Off;
        // Running lights and strobes placed from the body mesh. Night silhouette,
        // nothing fancier.
        try { NavLights.Attach(_visual, b.Mesh, b.Origin, 0.7f); }
        catch (System.Exception e) { AC130Mod.Log.Warning("AC-130 lights: " + e.Message); }

        foreach (C130Asset.Part p in C130Asset.Props)
        {
            var pivot = new GameObject(p.Name).transform;
            // Pivots hang off Root rather than Visual, so Combine never takes them in and they
            // keep their own transforms to spin.
            pivot.SetParent(Root.transform, false);
            pivot.localPosition = p.Origin;
            var bl = new GameObject("Blades");
            bl.transform.SetParent(pivot, false);
            bl.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            var rr = bl.AddComponent<MeshRenderer>();
            rr.sharedMaterials = p.Materials;
            rr.shadowCastingMode = ShadowCastingMode.Off;
            // SpinProps turns these pivots.
            Props.Add(pivot);
        }
    }

    // Detail a plane never needs as objects — combined later into one mesh per
    // material. Cylinders rotated onto their axis.
    private void BuildExtras()
    {
        // Gun barrels on the left side, at the gunner's muzzles.
        Cyl(new Vector3(-2.45f, 2f, 3.5f), new Vector3(0.12f, 0.45f, 0.12f), Black,
            Quaternion.Euler(0, 0, 90));
        Cyl(new Vector3(-2.45f, 2f, 0.5f), new Vector3(0.2f, 0.45f, 0.2f), Black,
            Quaternion.Euler(0, 0, 90));
        Cyl(new Vector3(-2.5f, 2f, -3f), new Vector3(0.36f, 0.5f, 0.36f), Black,
            Quaternion.Euler(0, 0, 90));
        // Floor rails.
        foreach (float x in new[] { -1f, -0.4f, 0.4f, 1f })
            Box(new Vector3(x, 0.01f, 0.3f), new Vector3(0.1f, 0.02f, 12f), Rail);
        // Racks along both sides.
        foreach (float s in new[] { -1f, 1f })
            Box(new Vector3(s * 1.55f, 2.9f, 0.3f), new Vector3(0.25f, 0.3f, 10f), Yellow);
        // Overhead gantry.
        Box(new Vector3(0f, 3.15f, 0.3f), new Vector3(0.6f, 0.15f, 11f), Dark);
        // Console block.
        Box(new Vector3(-1f, 0.55f, 5.75f), new Vector3(0.9f, 1.1f, 0.8f), Dark);
        // The screen itself — slightly emissive so the console reads as a console.
        Box(ConsoleScreen + new Vector3(0f, 0f, 0.02f), new Vector3(0.75f, 0.5f, 0.05f),
            Screen, Quaternion.Euler(-15f, 0f, 0f));
    }

    // The real hull as a mesh collider, plus simple boxes for the floor, ramp, side
    // walls, roof, front wall and console.
    private void BuildColliders()
    {
        var hull = new GameObject("Hull");
        hull.transform.SetParent(_colliders, false);
        hull.transform.localPosition = C130Asset.Body.Origin;
        var mc = hull.AddComponent<MeshCollider>();
        // Non-convex so players can stand inside the hull; Unity allows that only on kinematic or
        // static bodies.
        mc.convex = false;
        mc.sharedMesh = C130Asset.Body.Mesh;

        Col(new Vector3(0f, -0.2f, 0.3f), new Vector3(3.0f, 0.4f, 12.1f));
        // Ramp box behind the floor, tilted 7.6° about X.
        Col(new Vector3(0f, -0.5f, -7.95f), new Vector3(3.0f, 0.4f, 4.7f),
            Quaternion.Euler(-7.6f, 0f, 0f));
        Col(new Vector3(-2.15f, 1.7f, 0.3f), new Vector3(0.3f, 3.6f, 12.1f));
        Col(new Vector3(2.15f, 1.7f, 0.3f), new Vector3(0.3f, 3.6f, 12.1f));
        Col(new Vector3(0f, 3.95f, 0.3f), new Vector3(4.6f, 0.3f, 12.1f));
        Col(new Vector3(0f, 1.8f, 6.45f), new Vector3(4.6f, 3.8f, 0.3f));
        // Same box as the visual console block, so the console is solid.
        Col(new Vector3(-1f, 0.55f, 5.75f), new Vector3(0.9f, 1.1f, 0.8f));
    }

    private void Col(Vector3 pos, Vector3 size, Quaternion? rot = null)
    {
        var c = new GameObject("Collider");
        c.transform.SetParent(_colliders, false);
        c.transform.localPosition = pos;
        c.transform.localRotation = rot ?? Quaternion.identity;
        var box = c.AddComponent<BoxCollider>();
        box.size = size;
    }

    // Props spin about their own pivot's Z axis.
    internal void SpinProps(float dt)
    {
        foreach (var p in Props)
            if (p != null) p.Rotate(0f, 0f, 1300f * dt, Space.Self);
    }

    private void Box(Vector3 pos, Vector3 size, Color c, Quaternion? rot = null)
    {
        var b = Part(PrimitiveType.Cube, pos, size, c);
        if (rot != null) b.transform.localRotation = rot.Value;
    }

    private void Cyl(Vector3 pos, Vector3 scale, Color c, Quaternion rot)
    {
        var cy = Part(PrimitiveType.Cylinder, pos, scale, c);
        cy.transform.localRotation = rot;
    }

    private GameObject Part(PrimitiveType type, Vector3 pos, Vector3 scale, Color c)
    {
        var go = GameObject.CreatePrimitive(type);
        // Destroy is deferred to end of frame, so the collider still exists while this model
        // finishes building.
        Object.Destroy(go.GetComponent<Collider>());   // combined meshes carry no collider
        go.transform.SetParent(_visual, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        var r = go.GetComponent<MeshRenderer>();
        var m = Mat(c);
        r.sharedMaterial = m;
        r.shadowCastingMode = ShadowCastingMode.Off;
        if (!_toCombine.TryGetValue(m, out var list))
            _toCombine[m] = list = new List<MeshFilter>();
        list.Add(go.GetComponent<MeshFilter>());
        return go;
    }

    // Join all the little pieces per material into one mesh each, then destroy them.
    private readonly Dictionary<Material, List<MeshFilter>> _toCombine = new();

    private void Combine()
    {
        // Baked into the visual's local space, so the combined mesh still sits right wherever Root
        // is later moved.
        Matrix4x4 toLocal = _visual.worldToLocalMatrix;
        foreach (KeyValuePair<Material, List<MeshFilter>> kv in _toCombine)
        {
            List<MeshFilter> filters = kv.Value;
            var combine = new Il2CppStructArray<CombineInstance>(filters.Count);
            for (int i = 0; i < filters.Count; i++)
            {
                combine[i] = new CombineInstance
                {
                    mesh = filters[i].sharedMesh,
                    transform = toLocal * filters[i].transform.localToWorldMatrix
                };
            }
            // 32-bit indices so a merged mesh is not held to the 65535-vertex limit of 16-bit
            // ones.
            var mesh = new Mesh { name = "AC130_Extras", indexFormat = IndexFormat.UInt32 };
            // Merges submeshes and applies each piece's matrix.
            mesh.CombineMeshes(combine, true, true);

            var go = new GameObject("Extras");
            go.transform.SetParent(_visual, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = kv.Key;
            r.shadowCastingMode = ShadowCastingMode.Off;
            foreach (MeshFilter f in filters) Object.Destroy(f.gameObject);
        }
        _toCombine.Clear();
    }

    internal static Material Mat(Color c)
    {
        // A cached material that Unity has destroyed is rebuilt instead of returned.
        if (_mats.TryGetValue(c, out Material m) && m != null) return m;
        // URP — the game is URP and its render path ignores Built-in shaders, which
        // is why the first version of this came out flat magenta.
        m = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                         ?? Shader.Find("Universal Render Pipeline/Lit"))
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            enableInstancing = true
        };
        // Property checks keep this from failing when the fallback shader lacks a property.
        if (m.HasProperty("_BaseColor"))
            m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.3f);
        // Only the screen colour glows; 1.5× pushes its emission above its base colour.
        if (c == Screen && m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * 1.5f);
        }

        _mats[c] = m;
        return m;
    }

    // The cabin interior — no collider. Lets a position be tested against the cabin
    // box in the plane's local space.
    internal static bool InsideCabin(Transform plane, Vector3 world)
    {
        Vector3 l = plane.InverseTransformPoint(world);
        // Strict bounds: a point exactly on the box face counts as outside.
        return l.x > CabinMin.x && l.x < CabinMax.x && l.y > CabinMin.y && l.y < CabinMax.y
            && l.z > CabinMin.z && l.z < CabinMax.z;
    }

    private static readonly Color Black = new(0.05f, 0.05f, 0.06f);
    private static readonly Color Dark = new(0.25f, 0.26f, 0.28f);
    private static readonly Color Rail = new(0.60f, 0.55f, 0.42f);
    private static readonly Color Yellow = new(0.85f, 0.70f, 0.15f);
    private static readonly Color Screen = new(0.6f, 0.95f, 0.75f);
}
