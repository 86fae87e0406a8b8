using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selvetor;

// Classic aircraft position lights added by runtime geometry analysis: red on the port wingtip,
// green on the starboard wingtip, white on the tail, plus a red anti-collision beacon on the top
// of the fuselage and a white strobe on the underside. Each is a little emissive ball with a
// larger translucent glow sphere so it reads as a light source.
internal static class NavLights
{
    static Material _red, _green, _white, _beacon, _strobe;
    static Material _haloRed, _haloGreen, _haloWhite, _haloBeacon, _haloStrobe;
    static Mesh _sphere;
    static int _lastFrame = -1;
    static bool _beaconOn, _strobeOn;
    /// <summary>
    /// Light positions are stored per mesh instance id. The cached positions are in the mesh's own
    /// space plus the offset.
    /// </summary>
    static readonly Dictionary<int, (Vector3 portTip, Vector3 stbdTip, Vector3 tail, Vector3 top, Vector3 bottom)> _cache = new();

    // Find the outline from all meshes under the root and mount lights there.
    internal static void Attach(Transform root, float size)
    {
        var pts = new List<Vector3>();
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
        {
            var m = mf.sharedMesh;
            if (m == null) continue;
            var verts = m.vertices;
            // Vertices are brought into the root's local space, because the light holder is
            // parented to the root.
            var toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            for (int i = 0; i < verts.Length; i++) pts.Add(toRoot.MultiplyPoint3x4(verts[i]));
        }
        // With no vertices there is nothing to measure and no lights are added.
        if (pts.Count > 0) Attach(root, Tips(pts), size);
    }

    // Same thing from a single mesh's raw vertices shifted by an offset; the outline is cached per mesh.
    internal static void Attach(Transform root, Mesh mesh, Vector3 offset, float size)
    {
        if (mesh == null) return;
        int id = mesh.GetInstanceID();
        // Later calls with the same mesh reuse the stored points and do not read the vertices
        // again.
        if (!_cache.TryGetValue(id, out var t))
        {
            var verts = mesh.vertices;
            var pts = new List<Vector3>(verts.Length);
            foreach (var v in verts) pts.Add(v + offset);
            _cache[id] = t = Tips(pts);
        }
        Attach(root, t, size);
    }

    static (Vector3, Vector3, Vector3, Vector3, Vector3) Tips(List<Vector3> pts)
    {
        // Seeding from pts[0] needs at least one point; an empty list throws.
        Vector3 pt = pts[0], st = pts[0], tl = pts[0], top = pts[0], bot = pts[0];
        foreach (var v in pts)
        {
            // Axes are taken as port at -x, starboard at +x, tail at -z and top at +y.
            if (v.x < pt.x) pt = v;
            if (v.x > st.x) st = v;
            if (v.z < tl.z) tl = v;
            if (v.y > top.y) top = v;
            if (v.y < bot.y) bot = v;
        }
        // Centre top/bottom between the wingtips so the beacon and strobe sit on the centreline.
        float mid = (pt.x + st.x) * 0.5f;
        top.x = mid;
        bot.x = mid;
        return (pt, st, tl, top, bot);
    }

    static void Attach(Transform root, (Vector3 portTip, Vector3 stbdTip, Vector3 tail, Vector3 top, Vector3 bottom) t, float size)
    {
        Ensure();

        var holder = new GameObject("NavLights").transform;
        holder.SetParent(root, false);

        // size is in world units; divide out the root's scale so the lights keep their world size.
        float parent = root.lossyScale.x; // assume uniform-ish baked scale on the root
        // A size of 0.2 under a root scale of 2 becomes 0.1 in local units.
        float s = parent > 0.0001f ? size / parent : size;

        Light(holder, t.portTip, _red, _haloRed, s);
        Light(holder, t.stbdTip, _green, _haloGreen, s);
        Light(holder, t.tail, _white, _haloWhite, s);
        // The beacon and strobe are pushed 0.4 of the ball size off the hull so they are not
        // buried in it.
        Light(holder, t.top + Vector3.up * s * 0.4f, _beacon, _haloBeacon, s);
        Light(holder, t.bottom - Vector3.up * s * 0.4f, _strobe, _haloStrobe, s);
    }

    // Drive the beacon/strobe. Runs at most once per frame and covers all instances.
    internal static void Tick()
    {
        // A null _beacon means Ensure has not run yet. The frame check lets many callers tick in
        // the same frame.
        if (_beacon == null || Time.frameCount == _lastFrame) return;
        _lastFrame = Time.frameCount;
        float t = Time.time;
        // ~1.1s red beacon pulse, faster white strobe.
        bool beaconOn = (t % 1.1f) < 0.18f;
        float sp = t % 1.6f;
        // Double flash: on at 0-0.05 s and again at 0.15-0.2 s of every 1.6 s.
        bool strobeOn = sp < 0.05f || (sp > 0.15f && sp < 0.2f);
        // Colours change only on a state flip. The materials are shared, so one change updates
        // every attached instance.
        if (beaconOn != _beaconOn)
        {
            _beaconOn = beaconOn;
            Set(_beacon, beaconOn ? new Color(1f, 0.1f, 0.05f, 1f) : new Color(0.25f, 0f, 0f, 0.6f));
            Set(_haloBeacon, beaconOn ? new Color(1f, 0.1f, 0.05f, 0.30f) : Color.clear);
        }
        if (strobeOn != _strobeOn)
        {
            _strobeOn = strobeOn;
            Set(_strobe, strobeOn ? Color.white : new Color(0.3f, 0.3f, 0.3f, 0.6f));
            Set(_haloStrobe, strobeOn ? new Color(1f, 1f, 1f, 0.35f) : Color.clear);
        }
    }

    // Core ball plus a larger translucent glow, at a local position.
    static void Light(Transform parent, Vector3 at, Material core, Material halo, float size)
    {
        Ball(parent, at, core, size);
        // The halo is 3.5 times the core's size.
        Ball(parent, at, halo, size * 3.5f);
    }

    static void Ball(Transform parent, Vector3 at, Material mat, float size)
    {
        var go = new GameObject("Light");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localScale = Vector3.one * size;
        var f = go.AddComponent<MeshFilter>();
        f.sharedMesh = _sphere;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    // Unlit emissive material so the lights show in the dark.
    static void Ensure()
    {
        // All meshes and materials are created together, so checking two of them is enough.
        if (_red != null && _sphere != null) return;
        var prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        _sphere = prim.GetComponent<MeshFilter>().sharedMesh;
        // Only the sphere mesh is kept. Destroying the primitive does not free its shared mesh.
        Object.Destroy(prim);
        _red = Mat(new Color(1f, 0.08f, 0.05f, 1f));
        _green = Mat(new Color(0.1f, 1f, 0.2f, 1f));
        _white = Mat(Color.white);
        _beacon = Mat(new Color(0.25f, 0f, 0f, 0.6f));
        _strobe = Mat(new Color(0.3f, 0.3f, 0.3f, 0.6f));
        _haloRed = Mat(new Color(1f, 0.08f, 0.05f, 0.22f));
        _haloGreen = Mat(new Color(0.1f, 1f, 0.2f, 0.22f));
        _haloWhite = Mat(new Color(1f, 1f, 1f, 0.18f));
        // Halos start clear; Tick turns them on during flashes.
        _haloBeacon = Mat(Color.clear);
        _haloStrobe = Mat(Color.clear);
        // These are reset to match the dim starting colours, so the first flash is detected as a
        // change.
        _beaconOn = _strobeOn = false;
    }

    static Material Mat(Color c)
    {
        var m = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"));
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // 3060 draws after the default transparent queue of 3000.
        m.renderQueue = 3060; // transparent, draws over the prop
        Set(m, c);
        return m;
    }

    static void Set(Material m, Color c)
    {
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
    }
}
