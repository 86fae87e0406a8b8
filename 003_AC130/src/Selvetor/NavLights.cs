using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selvetor;

/// <summary>
/// Navigation lights on the gun.
///
/// Spheres on the gun's own tips, each with a bigger see-through one for the glow: red on
/// one side, green on the other, white at the lowest Z, a blinking red beacon on top and a
/// white strobe on the bottom. They share one sphere mesh and a handful of plain materials.
///
/// The tips come from the mesh: X extremes for the sides, highest vertex for the beacon,
/// lowest for the strobe, the last two moved to the middle between the sides. For a mesh
/// handed in directly they're worked out once and cached.
/// </summary>
internal static class NavLights
{
    private static Material _red, _green, _white, _beacon, _strobe;
    private static Material _haloRed, _haloGreen, _haloWhite, _haloBeacon, _haloStrobe;
    private static Mesh _sphere;
    private static int _lastFrame = -1;
    private static bool _beaconOn, _strobeOn;

    // Per mesh, as tips relative to the model root: My(min X), MxX(max X), MinZ, MaxY, MinY.
    private static readonly Dictionary<int, (Vector3 My, Vector3 MxX, Vector3 MinZ, Vector3 MaxY, Vector3 MinY)> _cache = new();

    /// <summary>Lights up one gun from all the meshes under its root.</summary>
    internal static void Attach(Transform root, float size)
    {
        var pts = new List<Vector3>();
        // Every child mesh is brought into root space so the tips span the whole gun, not one
        // part.
        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>())
        {
            Mesh m = mf.sharedMesh;
            if (m == null)
                continue;
            // Reading vertices copies the whole array out of the engine, so it is read once per
            // mesh.
            Il2CppStructArray<Vector3> verts = m.vertices;
            Matrix4x4 toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            for (int i = 0; i < verts.Length; i++)
                pts.Add(toRoot.MultiplyPoint3x4(verts[i]));
        }
        // No vertices at all means no lights, since Tips needs at least one point.
        if (pts.Count > 0)
            Attach(root, Tips(pts), size);
    }

    /// <summary>Or from one mesh plus its offset from the root, cached per mesh.</summary>
    internal static void Attach(Transform root, Mesh mesh, Vector3 offset, float size)
    {
        if (mesh == null)
            return;
        int key = mesh.GetInstanceID();
        if (!_cache.TryGetValue(key, out var t))
        {
            Il2CppStructArray<Vector3> verts = mesh.vertices;
            var pts = new List<Vector3>(verts.Length);
            foreach (Vector3 v in verts)
                pts.Add(v + offset);
            _cache[key] = t = Tips(pts);
        }
        Attach(root, t, size);
    }

    private static (Vector3 My, Vector3 MxX, Vector3 MinZ, Vector3 MaxY, Vector3 MinY) Tips(List<Vector3> pts)
    {
        // Starting from the first point handles a single-point mesh, where every tip is that
        // point.
        Vector3 mix = pts[0], mxx = pts[0], miz = pts[0], may = pts[0], miy = pts[0];
        foreach (Vector3 p in pts)
        {
            if (p.x < mix.x) mix = p;
            if (p.x > mxx.x) mxx = p;
            if (p.z < miz.z) miz = p;
            if (p.y > may.y) may = p;
            if (p.y < miy.y) miy = p;
        }
        float cx = (mix.x + mxx.x) * 0.5f;
        may.x = cx;     // the tip, but in the middle, or both lights sit on one side
        miy.x = cx;
        return (mix, mxx, miz, may, miy);
    }

    private static void Attach(Transform root, (Vector3 My, Vector3 MxX, Vector3 MinZ, Vector3 MaxY, Vector3 MinY) t, float size)
    {
        Ensure();
        var go = new GameObject("NavLights");
        Transform parent = go.transform;
        parent.SetParent(root, false);

        // The lights are children of root, so size is divided by root's X scale to come out as
        // size in world units; a near-zero scale falls back to size itself.
        float inv = root.lossyScale.x > 0.0001f ? size / root.lossyScale.x : size;

        Light(parent, t.My, _red, _haloRed, inv);
        Light(parent, t.MxX, _green, _haloGreen, inv);
        Light(parent, t.MinZ, _white, _haloWhite, inv);
        // The beacon and strobe sit just above and below the body, not inside it.
        Light(parent, t.MaxY + Vector3.up * (inv * 0.4f), _beacon, _haloBeacon, inv);
        Light(parent, t.MinY - Vector3.up * (inv * 0.4f), _strobe, _haloStrobe, inv);
    }

    private static void Light(Transform parent, Vector3 at, Material core, Material halo, float size)
    {
        Ball(parent, at, core, size);
        // The halo is 3.5 times the core; with core 0.02 the halo is 0.07 across.
        Ball(parent, at, halo, size * 3.5f);
    }

    private static void Ball(Transform parent, Vector3 at, Material mat, float size)
    {
        var go = new GameObject("Light");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<MeshFilter>().sharedMesh = _sphere;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;     // lights cast no shadows
        r.receiveShadows = false;
    }

    /// <summary>
    /// May be called by any number of guns: the work is done at most once per frame, so all
    /// the lights blink to the same rhythm.
    /// </summary>
    internal static void Tick()
    {
        // Returns until Ensure has made the materials, so a gun ticking before any lights exist
        // does no work.
        if (_beacon == null || Time.frameCount == _lastFrame)
            return;
        _lastFrame = Time.frameCount;

        float t = Time.time;
        // On for the first 0.18 s of each 1.1 s cycle, about 16% of the time.
        bool beaconOn = t % 1.1f < 0.18f;      // beacon: one short flash every 1.1 s
        float ph = t % 1.6f;
        // Two 0.05 s flashes per 1.6 s cycle, at 0 to 0.05 s and 0.15 to 0.2 s.
        bool strobeOn = ph < 0.05f || (ph > 0.15f && ph < 0.2f);   // strobe: double flash

        // Colors change only when a state flips, not every frame, and the change reaches every gun
        // since materials are shared.
        if (beaconOn != _beaconOn)
        {
            _beaconOn = beaconOn;
            Set(_beacon, beaconOn ? new Color(1f, 0.1f, 0.05f, 1f) : new Color(0.25f, 0f, 0f, 0.6f));
            Set(_haloBeacon, beaconOn ? new Color(1f, 0.1f, 0.05f, 0.3f) : Color.clear);
        }
        if (strobeOn != _strobeOn)
        {
            _strobeOn = strobeOn;
            Set(_strobe, strobeOn ? Color.white : new Color(0.3f, 0.3f, 0.3f, 0.6f));
            Set(_haloStrobe, strobeOn ? new Color(1f, 1f, 1f, 0.35f) : Color.clear);
        }
    }

    private static void Ensure()
    {
        // Both are checked, since the sphere mesh and materials can be destroyed apart on a level
        // load.
        if (_red != null && _sphere != null)
            return;

        GameObject tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        _sphere = tmp.GetComponent<MeshFilter>().sharedMesh;
        // Only the primitive's shared mesh is kept; the temporary object is thrown away.
        UnityEngine.Object.Destroy(tmp);

        _red = Mat(new Color(1f, 0.08f, 0.05f, 1f));       // min X: red
        _green = Mat(new Color(0.1f, 1f, 0.2f, 1f));       // max X: green
        _white = Mat(Color.white);                         // min Z: white
        _beacon = Mat(new Color(0.25f, 0f, 0f, 0.6f));     // beacon: bright only on flash
        _strobe = Mat(new Color(0.3f, 0.3f, 0.3f, 0.6f));  // strobe: bright only on flash
        _haloRed = Mat(new Color(1f, 0.08f, 0.05f, 0.22f));
        _haloGreen = Mat(new Color(0.1f, 1f, 0.2f, 0.22f));
        _haloWhite = Mat(new Color(1f, 1f, 1f, 0.18f));
        _haloBeacon = Mat(Color.clear);
        _haloStrobe = Mat(Color.clear);
        // Matches the dim starting colors so the next Tick flips to on correctly.
        _beaconOn = _strobeOn = false;
    }

    private static Material Mat(Color c)
    {
        Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
        // Queue 3060 draws after opaque geometry so the see-through halos blend over the gun.
        var m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 3060 };
        Set(m, c);
        return m;
    }

    private static void Set(Material m, Color c)
    {
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
    }
}
