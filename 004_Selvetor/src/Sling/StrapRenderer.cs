/*
 * Keeps one dynamic world-space mesh per sling and rewrites its vertices on every Draw. Create
 * allocates fixed-size buffers and the triangle list once. Draw fills the first StrapV vertices
 * with a view-facing strip along the points and the next 2·PadPts with a wider pad strip resampled
 * over part of the strap, then passes the points to a SlingHardware instance. Materials are shared
 * per style through a static cache, and Create must run before Draw, which otherwise only hides.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppArr = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>;
using Il2CppArrUV = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector2>;
using Rt = UnityEngine.Rendering;

namespace Sling;

// Builds and owns the sling mesh: a camera-facing strap ribbon plus a wider
// pad section along part of its length.
internal class StrapRenderer
{
    internal const int MaxPoints = 24;
    private const int PadPts = 12;
    /// <summary>
    /// Vertex layout: strap points occupy (left, right) pairs in 0..StrapV-1, and the pad pairs
    /// follow from StrapV.
    /// </summary>
    private const int StrapV = MaxPoints * 2;
    private const int AllV = StrapV + PadPts * 2;
    private const float PadFromT = 0.4347826f;
    private const float PadToT = 0.8695652f;
    /// <summary>
    /// Shared by every StrapRenderer; Destroy never releases these.
    /// </summary>
    private static readonly Dictionary<SlingStyle, Material> _mats = new();

    private GameObject _go;
    private Mesh _mesh;
    private MeshRenderer _renderer;
    private Il2CppArr _verts, _normals;
    private Il2CppStructArray<Vector4> _tangents;
    private readonly V3[] _p = new V3[MaxPoints];
    private V3 _cam;
    private Func<int, V3, V3> _face;
    private readonly SlingHardware _hardware = new();
    private Material _mat;
    /// <summary>
    /// Eye transform shared by all renderers, looked up again on any Draw that finds it missing.
    /// </summary>
    private static Transform _eyes;
    private Il2CppArrUV _uvCache;

    internal void Create(string name)
    {
        if (_go != null) return;
        _go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(_go);
        _mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        _mesh.MarkDynamic();
        _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _renderer = _go.AddComponent<MeshRenderer>();
        _renderer.shadowCastingMode = Rt.ShadowCastingMode.Off;
        _renderer.receiveShadows = false;

        // Vertices are in world space: the rope moves with the rider, not
        // the mesh object, so we leave it at identity.
        _verts = new Il2CppStructArray<Vector3>(AllV);
        _normals = new Il2CppStructArray<Vector3>(AllV);
        _tangents = new Il2CppStructArray<Vector4>(AllV);
        var uv = new Vector2[AllV];
        // Twelve indices per segment, two triangles each way: (24 − 1 + 12 − 1) × 12 = 408
        // indices.
        var tris = new int[(MaxPoints - 1) * 12 + (PadPts - 1) * 12];
        int k = 0;
        for (int i = 0; i < MaxPoints - 1; i++) Ribbon(tris, ref k, i * 2);
        for (int i = 0; i < PadPts - 1; i++) Ribbon(tris, ref k, StrapV + i * 2);
        // The zeroed vertices are assigned before the triangles, because Unity rejects triangle
        // indices beyond the current vertex count.
        _mesh.vertices = _verts;
        _mesh.uv = uv;
        _mesh.triangles = tris;
        // Stays hidden until the first Draw with enough points.
        _go.SetActive(false);
        _hardware.Create(name + "_Hardware", 0);
        _hardware.SetActive(false);
    }

    internal void Hide()
    {
        if (_go != null) _go.SetActive(false);
        _hardware.SetActive(false);
    }

    // two triangles between ribbon point i and i+1
    private static void Ribbon(int[] tris, ref int k, int a)
    {
        int b = a + 2;
        tris[k++] = a; tris[k++] = b; tris[k++] = a + 1;
        tris[k++] = a + 1; tris[k++] = b; tris[k++] = b + 1;
        // back faces too
        tris[k++] = a; tris[k++] = a + 1; tris[k++] = b;
        tris[k++] = a + 1; tris[k++] = b + 1; tris[k++] = b;
    }

    internal void Destroy()
    {
        if (_go != null) UnityEngine.Object.Destroy(_go);
        _go = null;
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        _mesh = null;
        // Clearing _mat makes Draw reassign the material to a renderer built by a later Create.
        _mat = null;
        _hardware.Destroy();
    }

    // points 0..count-1 in world space
    // widthMeters: the strap's width across; the pad is drawn wider.
    internal void Draw(Vector3[] pts, int count, SlingStyle style, float widthMeters)
    {
        // Draw needs a prior Create and at least two points.
        if (_go == null || count < 2) { Hide(); return; }
        if (!_go.activeSelf) _go.SetActive(true);
        var mat = Mat(style);
        if (mat != _mat) { _mat = mat; _renderer.sharedMaterial = mat; _hardware.SetStrap(mat); }
        if (count > MaxPoints) count = MaxPoints;
        for (int i = 0; i < count; i++) _p[i] = (V3)pts[i];
        if (_eyes == null) _eyes = SlingRope.FindEyes();
        // Without an eye transform, the strip faces a point one unit above the first point.
        V3 eyes = _eyes != null ? (V3)_eyes.position : _p[0] + V3.Up;

        float half = widthMeters * 0.5f;
        float v = 0f; // texture runs along the strap length
        var uv = _uvCache ?? (_uvCache = new Il2CppStructArray<Vector2>(AllV));
        Vector2 t = default;
        for (int i = 0; i < MaxPoints; i++)
        {
            // Slots past count repeat the last point, collapsing their quads to zero area; with
            // count = 5, slots 5–23 all use point 4 and the tangent from point 3 to 4.
            int a = i < count ? i : count - 1; // dup into unused slots
            V3 p = _p[a];
            // The tangent is a central difference, one-sided at either end.
            V3 tan = _p[a + 1 < count ? a + 1 : count - 1] - _p[a > 0 ? a - 1 : 0];
            V3 toEye = eyes - p;
            // Side is perpendicular to both the strap and the view line, so the strip faces the
            // eye; a degenerate cross product falls back to world right.
            V3 side = V3.Cross(tan, toEye);
            side = side.SqrMagnitude > 1e-10f ? side.Normalized * half : V3.Right * half;
            // v grows by 1 per four strap widths of length: with width 0.04, a 0.08 segment adds
            // 0.5, and the Repeat wrap tiles the texture.
            if (i > 0 && i < count) v += V3.Distance(_p[a], _p[a - 1]) / (widthMeters * 4f);
            int w = i * 2;
            _verts[w] = (Vector3)(p - side);
            _verts[w + 1] = (Vector3)(p + side);
            V3 fwd = toEye.SqrMagnitude > 1e-8f ? toEye.Normalized : V3.Up;
            _normals[w] = _normals[w + 1] = (Vector3)fwd;
            V3 tg = side.Normalized; // tangent .w = +1: texture not mirrored
            _tangents[w] = _tangents[w + 1] = new Vector4(tg.x, tg.y, tg.z, 1f);
            t.x = SlingTextures.WebU0; t.y = v; uv[w] = t;
            t.x = SlingTextures.WebU1; uv[w + 1] = t;
        }

        // ---- pad ----
        float pv = 0f;
        V3 prev = default;
        const float span = PadToT - PadFromT;
        for (int i = 0; i < PadPts; i++)
        {
            float w = i / (float)(PadPts - 1);
            // Maps pad sample w into the point index range: with count = 10, w = 0 gives ft ≈ 3.91
            // (91% of the way from point 3 to 4) and w = 1 gives ft ≈ 7.83.
            float ft = (count - 1) * (PadFromT + span * w);
            int i0 = (int)ft, i1 = i0 + 1 < count ? i0 + 1 : count - 1;
            V3 center = V3.Lerp(_p[i0], _p[i1], ft - i0);
            // When the sample lands on the last point, i1 equals i0, so the tangent uses the
            // previous point instead.
            V3 tan = _p[i1] - _p[i0 > 0 && i1 == i0 ? i0 - 1 : i0];
            V3 fwd = eyes - center;
            V3 fn = fwd.SqrMagnitude > 1e-8f ? fwd.Normalized : V3.Up;
            V3 side = V3.Cross(tan, fwd);
            side = side.SqrMagnitude > 1e-10f ? side.Normalized : V3.Right;
            // The half-width is at least 1.05 times the strap's, widened along the pad by
            // SlingRope.PadShape.
            float hw = half * (1.05f + 0.5500001f * SlingRope.PadShape(w));
            // Nudged 0.0015 toward the eye so the pad lies in front of the strap it overlaps.
            center += fn * 0.0015f;
            // Pad v repeats every 6.4 widths of length, a tile 1.6 times longer than the strap's.
            if (i > 0) pv += V3.Distance(center, prev) / (widthMeters * 1.6f * 4f);
            prev = center;
            int j = StrapV + i * 2;
            _verts[j] = (Vector3)(center - side * hw);
            _verts[j + 1] = (Vector3)(center + side * hw);
            _normals[j] = _normals[j + 1] = (Vector3)fn;
            _tangents[j] = _tangents[j + 1] = new Vector4(side.x, side.y, side.z, 1f);
            t.x = SlingTextures.PadU0; t.y = pv; uv[j] = t;
            t.x = SlingTextures.PadU1; uv[j + 1] = t;
        }
        _mesh.vertices = _verts;
        _mesh.normals = _normals;
        _mesh.tangents = _tangents;
        _mesh.uv = uv;
        _mesh.RecalculateBounds();
        // The cached _face callback is created once and reads _cam and _p when called, so it
        // yields the vector from point i to this draw's eye position.
        _cam = eyes;
        _hardware.Pose(_p, count, widthMeters, _face ??= (i, _) => _cam - _p[i]);
    }

    private static Material Mat(SlingStyle style)
    {
        if (_mats.TryGetValue(style, out var keep) && keep != null) return keep;
        // Falls back to the plain Lit shader when the first name is not found.
        var shader = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                  ?? Shader.Find("Universal Render Pipeline/Lit");
        var m = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        SlingTextures.Apply(m, style);
        _mats[style] = m;
        return m;
    }
}
