/*
 * PolyTrack keeps recorded frames of variable-length point lists in four parallel lists and plays
 * them back by time, interpolating between neighbouring frames that have equal point counts.
 * SlingHardware builds three metal pieces (front loop, rear loop, slider) under one persistent
 * root object and moves them each frame onto points of the strap. The box meshes and the metal
 * material are static and shared by every instance; Ensure builds them once, on the first Create.
 * Create must run before Pose has anything to place, and Pose hides the pieces whenever fewer than
 * three points are given.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sling;

/// <summary>Keyframe track with a variable point count per frame (Times/Starts/Counts/Points
/// columnar lists); Sample(t, buf) is allocation-free per frame.</summary>
internal class PolyTrack
{
    /// <summary>
    /// One entry per keyframe in Times, Starts and Counts: Starts holds the index in Points of that
    /// frame's first point. Sample's binary search relies on Times ascending.
    /// </summary>
    internal readonly List<float> Times = new();
    internal readonly List<int> Starts = new();
    internal readonly List<byte> Counts = new();
    internal readonly List<Vector3> Points = new();

    internal int FrameCount => Times.Count;

    internal void Add(float time, Vector3[] pts, int count)
    {
        // A run of empty frames keeps only its first, so a gap costs one keyframe stamped with the
        // time it began.
        if (count == 0 && Counts.Count > 0 && Counts[^1] == 0)
        {
            return; // consecutive empty keyframes collapse into one
        }

        Times.Add(time);
        Starts.Add(Points.Count);
        Counts.Add((byte)count);
        for (int i = 0; i < count; i++)
            Points.Add(pts[i]);
    }

    internal void Clear()
    {
        Times.Clear();
        Starts.Clear();
        Counts.Clear();
        Points.Clear();
    }

    /// <summary>
    /// Returns how many points were written to into. It returns 0 before the first keyframe, on an
    /// empty frame, or when t is more than 0.25 s past the last keyframe.
    /// </summary>
    internal int Sample(float t, Vector3[] into)
    {
        int n = Times.Count;
        if (n == 0 || t < Times[0])
            return 0;

        // Finds the last keyframe whose time is at most t. Rounding mid up lets i = mid always
        // make progress. Example with Times {0, 1, 2} and t = 1.5: mid 1 passes, so i = 1; mid 2
        // fails, so hi = 1; the result is i = 1.
        int i = 0;
        int hi = n - 1;
        while (i < hi)
        {
            int mid = (i + hi + 1) / 2;
            if (Times[mid] <= t)
                i = mid;
            else
                hi = mid - 1;
        }

        // Points beyond the caller's buffer are dropped.
        int count = Mathf.Min(Counts[i], into.Length);
        if (count == 0)
            return 0;
        if (i == n - 1 && t - Times[i] > 0.25f)
            return 0; // more than a quarter second past the last keyframe: nothing to show

        // Blend with the next keyframe when both have the same point count; across a count
        // change hold the current frame.
        int s0 = Starts[i];
        bool blend = i + 1 < n && Counts[i + 1] == Counts[i];
        // Example: frames at 1 s and 2 s with t = 1.5 give w = 0.5, so each output point is the
        // midpoint of its pair.
        float w = blend ? Mathf.InverseLerp(Times[i], Times[i + 1], t) : 0f;
        int s1 = blend ? Starts[i + 1] : s0;
        for (int k = 0; k < count; k++)
            into[k] = Vector3.Lerp(Points[s0 + k], Points[s1 + k], w);
        return count;
    }

    /// <summary>
    /// Counts 4 bytes up front, 5 per frame (a float time and a byte count) and 12 per point (three
    /// floats); Starts is not counted.
    /// </summary>
    internal int ByteSize => 4 + Times.Count * 5 + Points.Count * 12;
}

/// <summary>Metal hardware of one sling: front and rear loops and a slider, shadowless, posed
/// each frame along the strap's points.</summary>
internal class SlingHardware
{
    /// <summary>
    /// Pose scales each piece's x by width / BaseWidth, the strap width the meshes are built for.
    /// SliderAt is the slider's fraction of the way along the strap points.
    /// </summary>
    internal const float BaseWidth = 0.035f;
    internal const float SliderAt = 0.28f;

    private static Mesh? _loop;
    private static Mesh? _slider;
    private static Material? _metal;

    private Transform? _front;
    private Transform? _rear;
    private Transform? _glide;
    private GameObject? _root;

    /// <summary>
    /// When the root already exists, only the layer is refreshed. Otherwise the root survives scene
    /// loads.
    /// </summary>
    internal void Create(string name, int layer)
    {
        if (_root != null)
        {
            SetLayer(layer);
            return;
        }
        Ensure();
        _root = new GameObject(name);
        Object.DontDestroyOnLoad(_root);
        _root.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _front = Piece("FrontLoop", _loop!);
        _rear = Piece("RearLoop", _loop!);
        _glide = Piece("Slider", _slider!);
        SetLayer(layer);
    }

    /// <summary>
    /// Only direct children are changed, which is where Piece puts every part.
    /// </summary>
    private void SetLayer(int layer)
    {
        _root!.layer = layer;
        for (int i = 0; i < _root.transform.childCount; i++)
            _root.transform.GetChild(i).gameObject.layer = layer;
    }

    private Transform Piece(string name, Mesh mesh)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root!.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _metal;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go.transform;
    }

    internal void SetActive(bool on)
    {
        if (_root != null && _root.activeSelf != on)
            _root.SetActive(on);
    }

    internal void Destroy()
    {
        if (_root != null)
            Object.Destroy(_root);
        _root = null;
    }

    /// <summary>
    /// face receives the point index and the piece's forward direction and returns the wanted up
    /// direction.
    /// </summary>
    internal void Pose(Vector3[] pts, int count, float width, System.Func<int, Vector3, Vector3> face)
    {
        if (_root == null || count < 3)
        {
            SetActive(false);
            return;
        }
        SetActive(true);
        float s = width / BaseWidth;
        Place(_front!, pts, count, 0, s, face, true);
        Place(_rear!, pts, count, count - 1, s, face, false);
        // Example: count 10 gives round(9 × 0.28 = 2.52) = 3. The clamp to 1..count-2 keeps the
        // slider off both end points, which the loops occupy.
        Place(_glide!, pts, count, Mathf.Clamp(Mathf.RoundToInt((count - 1) * SliderAt), 1, count - 2), s, face, true);
    }

    private static void Place(Transform t, Vector3[] pts, int count, int i, float s,
        System.Func<int, Vector3, Vector3> face, bool alongFromFront)
    {
        // Forward comes from the two neighbouring points, falling back to one side at either end.
        var along = pts[Mathf.Min(i + 1, count - 1)] - pts[Mathf.Max(i - 1, 0)];
        if (along.sqrMagnitude < 1e-10f)
            along = Vector3.forward;
        along.Normalize();
        // The rear loop is flipped so it faces back along the strap.
        if (!alongFromFront)
            along = -along;

        var faceDir = face(i, along);
        // The part of faceDir lying along forward is removed so LookRotation gets a perpendicular
        // up. When face points along the strap, the cross product supplies one.
        faceDir -= along * Vector3.Dot(faceDir, along);
        if (faceDir.sqrMagnitude < 1e-8f)
            faceDir = Vector3.Cross(along, Vector3.right);

        t.SetPositionAndRotation(pts[i], Quaternion.LookRotation(along, faceDir));
        // Width scales x; y and z never shrink below the authored gauge.
        t.localScale = new Vector3(s, Mathf.Max(1f, s * 0.6f), Mathf.Max(1f, s * 0.6f));
    }

    // — AUTHORED MESHES — built from boxes at the 3.5 cm base width, +Z along the strap.
    // Loop: a 4.8 cm rectangular frame with a mounting stud behind it and a strap tab in front.
    // Slider: a closed rectangular buckle with a centre bar.
    private class Builder
    {
        private readonly List<Vector3> _v = new();
        private readonly List<Vector3> _n = new();
        private readonly List<int> _t = new();

        internal void Box(Vector3 c, Vector3 size)
        {
            var h = size * 0.5f;
            // Six outward-facing flat-shaded quads.
            Face(c, new Vector3(h.x, 0f, 0f), new Vector3(0f, h.y, 0f), new Vector3(0f, 0f, h.z));
            Face(c, new Vector3(-h.x, 0f, 0f), new Vector3(0f, 0f, h.z), new Vector3(0f, h.y, 0f));
            Face(c, new Vector3(0f, h.y, 0f), new Vector3(0f, 0f, h.z), new Vector3(h.x, 0f, 0f));
            Face(c, new Vector3(0f, -h.y, 0f), new Vector3(h.x, 0f, 0f), new Vector3(0f, 0f, h.z));
            Face(c, new Vector3(0f, 0f, h.z), new Vector3(h.x, 0f, 0f), new Vector3(0f, h.y, 0f));
            Face(c, new Vector3(0f, 0f, -h.z), new Vector3(0f, h.y, 0f), new Vector3(h.x, 0f, 0f));
        }

        private void Face(Vector3 c, Vector3 n, Vector3 a, Vector3 b)
        {
            // Each face gets four vertices of its own, so normals are not shared across edges and
            // the box keeps hard corners. The two triangles are 0-1-2 and 0-2-3.
            int i = _v.Count;
            var o = c + n;
            var normal = n.normalized;
            _v.Add(o - a - b);
            _v.Add(o + a - b);
            _v.Add(o + a + b);
            _v.Add(o - a + b);
            for (int k = 0; k < 4; k++)
                _n.Add(normal);

            _t.Add(i);
            _t.Add(i + 1);
            _t.Add(i + 2);
            _t.Add(i);
            _t.Add(i + 2);
            _t.Add(i + 3);
        }

        internal Mesh Mesh(string name)
        {
            // No UVs are set. Bounds are recalculated because the vertices are assigned directly.
            var m = new Mesh();
            m.name = name;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.vertices = new Il2CppStructArray<Vector3>(_v.ToArray());
            m.normals = new Il2CppStructArray<Vector3>(_n.ToArray());
            m.triangles = new Il2CppStructArray<int>(_t.ToArray());
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>
    /// Builds everything again if any one of the three is missing.
    /// </summary>
    private static void Ensure()
    {
        if (_metal != null && _loop != null && _slider != null)
            return;

        // Tries the PBR-workflow Lit shader name first and falls back to plain Lit.
        _metal = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                              ?? Shader.Find("Universal Render Pipeline/Lit"));
        _metal.name = "Sling_Metal";
        _metal.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Each property is set only when the shader has it.
        if (_metal.HasProperty("_BaseColor"))
            _metal.SetColor("_BaseColor", new Color(0.13f, 0.13f, 0.14f));
        if (_metal.HasProperty("_Metallic"))
            _metal.SetFloat("_Metallic", 0.7f);
        if (_metal.HasProperty("_Smoothness"))
            _metal.SetFloat("_Smoothness", 0.55f);

        var loop = new Builder();
        // lr is the loop's inner half-width. Side bars 3.5 mm thick sit outside it, so the outer
        // width is 2 × 0.0205 + 0.007 = 0.048 m. wr is the depth from the back bar to the front
        // bar.
        float lr = 0.0205f;
        float wr = 0.02f;
        loop.Box(new Vector3(0f, 0f, 0f), new Vector3(lr * 2f + 0.007f, 0.0035f, 0.0035f));
        loop.Box(new Vector3(0f, 0f, wr), new Vector3(lr * 2f + 0.007f, 0.0035f, 0.0035f));
        loop.Box(new Vector3(-lr - 0.00175f, 0f, wr * 0.5f), new Vector3(0.0035f, 0.0035f, wr));
        loop.Box(new Vector3(lr + 0.00175f, 0f, wr * 0.5f), new Vector3(0.0035f, 0.0035f, wr));
        // The stud is centred 8 mm behind the back bar and is 14 mm long.
        loop.Box(new Vector3(0f, 0f, -0.008f), new Vector3(0.008f, 0.008f, 0.014f));
        // The tab is centred at z = 0.042 with a length of 0.04, so it spans 0.022 to 0.062. That
        // starts just past the front bar's outer face at 0.02175. It sits 4 mm low and is just
        // narrower than the 3.5 cm base width.
        loop.Box(new Vector3(0f, -0.004f, wr + 0.022f), new Vector3(0.0343f, 0.0025f, 0.04f));
        _loop = loop.Mesh("Sling_Loop");

        var slider = new Builder();
        // The top and bottom bars sit at ±5.5 mm. The side bars span the full 14.5 mm height, and
        // every bar is 13 mm deep along the strap. The centre bar is thinner and only 4.55 mm
        // deep.
        float sr = 0.0205f;
        float hs = 0.0055f;
        float ws = 0.013f;
        slider.Box(new Vector3(0f, hs, 0f), new Vector3(sr * 2f + 0.007f, 0.0035f, ws));
        slider.Box(new Vector3(0f, -hs, 0f), new Vector3(sr * 2f + 0.007f, 0.0035f, ws));
        slider.Box(new Vector3(-sr - 0.00175f, 0f, 0f), new Vector3(0.0035f, hs * 2f + 0.0035f, ws));
        slider.Box(new Vector3(sr + 0.00175f, 0f, 0f), new Vector3(0.0035f, hs * 2f + 0.0035f, ws));
        slider.Box(new Vector3(0f, 0f, 0f), new Vector3(sr * 2f, 0.0028f, ws * 0.35f));
        _slider = slider.Mesh("Sling_Slider");
    }
}
