/*
 * Draws every tracer round as streaks in one shared dynamic mesh and shows short flashes where
 * rounds burst. Fire lazily builds the mesh and GameObject, then writes each round into a ring of
 * 160 slots, so a new round overwrites the oldest. Update runs at most once per frame, first
 * ageing the burst flashes, then moving each live round and rewriting its eight vertices as two
 * crossed quads. Dead slots are collapsed to zero, and the object is only switched on while some
 * round is live. Burst reuses a pool of eight quads in turn, and Clear kills all rounds and hides
 * every flash.
 */
using BoneLib;
using Flyby;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Cram;

static class Tracers
{
    /// <summary>
    /// Ring size: the 161st round fired reuses slot 0.
    /// </summary>
    const int Max = 160;
    /// <summary>
    /// World units per second, added to Dist each frame; at 60 fps that is about 18.3 units per
    /// frame.
    /// </summary>
    const float Speed = 1100f;
    /// <summary>
    /// How far the tail trails behind the head of the streak.
    /// </summary>
    const float Length = 16f;
    /// <summary>
    /// Half width: vertices sit at ±Width, so each quad is 0.6 across.
    /// </summary>
    const float Width = 0.3f;

    struct Round { public Vector3 From, Dir; public float Dist, Max; public bool Live; }
    static readonly Round[] _rounds = new Round[Max];
    static int _next;
    static Mesh _mesh;
    static GameObject _go;
    static Il2CppStructArray<Vector3> _verts;
    static bool _wasAny;
    static Material _mat;
    static int _lastFrame = -1;

    internal static void Fire(Vector3 from, Vector3 dir, float maxDist)
    {
        Ensure();
        // Dir is normalized so that Dist and Max are in world units along the ray.
        _rounds[_next] = new Round { From = from, Dir = dir.normalized, Dist = 0f, Max = maxDist, Live = true };
        FlybyMod.Shot(from, dir, maxDist, Speed, Kind.Heavy);
        _next = (_next + 1) % Max;
    }

    internal static void Update(float dt)
    {
        // Both C-RAM and helicopter modules call this; only the first call in a frame advances.
        if (Time.frameCount == _lastFrame) return;
        _lastFrame = Time.frameCount;
        UpdateBursts(dt);
        // The mesh only exists after the first Fire, but bursts above are aged anyway.
        if (_mesh == null) return;
        var head = Player.Head;
        var camPos = head != null ? head.position : Vector3.zero;
        bool any = false;
        for (int i = 0; i < Max; i++)
        {
            ref Round r = ref _rounds[i];
            // Each slot owns 8 vertices, 4 for each of its two quads.
            int v = i * 8;
            // Dead slots collapse to the origin, so their triangles have no area and draw nothing.
            if (!r.Live) { for (int k = 0; k < 8; k++) _verts[v + k] = Vector3.zero; continue; }
            r.Dist += Speed * dt;
            // The round retires once its tail passes Max; with Max 100 that is when Dist reaches
            // 116.
            if (r.Dist - Length >= r.Max) { r.Live = false; for (int k = 0; k < 8; k++) _verts[v + k] = Vector3.zero; continue; }
            any = true;
            // Tail and head are clamped to [0, Max], so the streak grows out of From and shrinks
            // into the end point; at Dist 10, a is From and b is 10 units out.
            var a = r.From + r.Dir * Mathf.Max(0f, r.Dist - Length);
            var b = r.From + r.Dir * Mathf.Min(r.Dist, r.Max);
            // Perpendicular to both the streak and the line to the viewer, so the first quad faces
            // the camera.
            var billboard = Vector3.Cross(r.Dir, camPos - (a + b) * 0.5f);
            // When the streak points almost straight at the viewer the cross product vanishes, so
            // world up is used instead.
            if (billboard.sqrMagnitude < 1e-6f) billboard = Vector3.Cross(r.Dir, Vector3.up);
            billboard = billboard.normalized * Width;
            // The second quad is at right angles to the first, so the streak still shows width
            // when seen edge-on.
            var perp = Vector3.Cross(r.Dir, billboard).normalized * Width;
            _verts[v + 0] = a - billboard;  _verts[v + 1] = a + billboard; _verts[v + 2] = b + billboard; _verts[v + 3] = b - billboard;
            _verts[v + 4] = a - perp;       _verts[v + 5] = a + perp;      _verts[v + 6] = b + perp;      _verts[v + 7] = b - perp;
        }
        // The GameObject is toggled only when liveness changes, not on every frame.
        if (any != _wasAny) { _go.SetActive(any); _wasAny = any; }
        if (!any) return;
        _mesh.vertices = _verts;
    }

    static void Ensure()
    {
        // If either the mesh or the object is missing, both are built anew.
        if (_mesh != null && _go != null) return;
        _verts = new Il2CppStructArray<Vector3>(Max * 8);
        var uv = new Vector2[Max * 8];
        var tris = new int[Max * 8 * 3 * 2];
        for (int r = 0; r < Max; r++)
        {
            int v = r * 8, t = r * 24;
            for (int q = 0; q < 2; q++)
            {
                int b = v + q * 4;
                uv[b] = new Vector2(0f, 0f); uv[b+1] = new Vector2(1f, 0f); uv[b+2] = new Vector2(1f, 1f); uv[b+3] = new Vector2(0f, 1f);
                int ti = t + q * 12;
                // Each quad gets a front pair of triangles and a reversed back pair, so it shows
                // from both sides.
                tris[ti+0] = b; tris[ti+1] = b+1; tris[ti+2] = b+2; tris[ti+3] = b; tris[ti+4] = b+2; tris[ti+5] = b+3;
                tris[ti+6] = b; tris[ti+7] = b+2; tris[ti+8] = b+1; tris[ti+9] = b; tris[ti+10] = b+3; tris[ti+11] = b+2;
            }
        }
        _mesh = new Mesh { name = "Cram_Tracers", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _mesh.MarkDynamic();
        _mesh.vertices = _verts;
        _mesh.uv = uv;
        _mesh.triangles = tris;
        // Vertices are in world space and move every frame, so huge fixed bounds keep the mesh
        // from being culled.
        _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 20000f);
        _go = new GameObject("Cram_Tracers");
        UnityEngine.Object.DontDestroyOnLoad(_go);
        var mf = _go.AddComponent<MeshFilter>();
        mf.sharedMesh = _mesh;
        var mr = _go.AddComponent<MeshRenderer>();
        _mat = CramAsset.FxMaterial("fx_tracer.png", 3100);
        mr.sharedMaterial = _mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    // Short camera-facing flashes where a round bursts, reused in turn.
    const int Bursts = 8;
    static readonly Transform[] _burst = new Transform[Bursts];
    static readonly float[] _burstAge = new float[Bursts];
    internal static void Burst(Vector3 at)
    {
        // The pool is built on the first burst.
        if (_burst[0] == null)
        {
            var mat = CramAsset.FxMaterial("fx_flash_front.png", 3120);
            for (int i = 0; i < Bursts; i++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The collider is removed so the flash quad has no physics.
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.name = "Cram_Airburst";
                UnityEngine.Object.DontDestroyOnLoad(go);
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                go.SetActive(false);
                _burst[i] = go.transform;
                // An age past the 0.14 s lifetime marks the slot as idle.
                _burstAge[i] = 99f;
            }
        }
        // Slots are taken in turn, so a ninth burst restarts the oldest flash.
        var t = _burst[_nextBurst];
        _burstAge[_nextBurst] = 0f;
        _nextBurst = (_nextBurst + 1) % Bursts;
        t.position = at;
        t.gameObject.SetActive(true);
    }
    static int _nextBurst;

    static void UpdateBursts(float dt)
    {
        if (_burst[0] == null) return;
        var head = Player.Head;
        for (int i = 0; i < Bursts; i++)
        {
            var t = _burst[i];
            if (t == null || !t.gameObject.activeSelf) continue;
            _burstAge[i] += dt;
            if (_burstAge[i] > 0.14f) { t.gameObject.SetActive(false); continue; }
            // Scale grows linearly from 1.5 to 4 over the lifetime; at age 0.07, k is 0.5 and s is
            // 2.75.
            float k = _burstAge[i] / 0.14f;
            float s = Mathf.Lerp(1.5f, 4f, k);
            t.localScale = new Vector3(s, s, s);
            // Points the quad's forward axis away from the head, which shows a Unity quad's
            // visible side to the player, and each slot is rolled by a further 47° so overlapping
            // flashes differ.
            if (head != null) t.rotation = Quaternion.LookRotation(t.position - head.position) * Quaternion.Euler(0f, 0f, i * 47f);
        }
    }

    internal static void Clear()
    {
        // Dead rounds are zeroed and the object is hidden on the next Update.
        for (int i = 0; i < Max; i++) _rounds[i].Live = false;
        for (int i = 0; i < Bursts; i++) if (_burst[i] != null) _burst[i].gameObject.SetActive(false);
    }
}
