/*
 * Builds six small procedural hardware pieces and places them along a polyline of points: a metal
 * loop and a plastic tab at each end, plus two plastic sliders between the ends. Ensure builds the
 * meshes and materials once, in static fields that every instance shares. Create then makes one
 * persistent root GameObject with a child renderer for each piece. Pose is called with the point
 * array; it rescales the pieces when the width changes and orients each one along the local
 * direction of the path. Create must run before Pose, otherwise Pose only hides the hardware.
 */
using MelonLoader;
using UnityEngine;
using System.Collections.Generic;

namespace Sling;

internal class SlingHardware
{
    /// <summary>
    /// Width at which the pieces have scale 1; Pose divides the requested width by this.
    /// </summary>
    internal const float BaseWidth = 0.035f;
    /// <summary>
    /// Fractions of the point index range where the two sliders sit; At turns them into indices,
    /// e.g. with 10 points 9*0.28+0.5 rounds down to index 3.
    /// </summary>
    internal const float SliderAt = 0.28f, RearSliderAt = 0.905f;

    /// <summary>
    /// Shared by all instances and built once by Ensure; Destroy removes only the per-instance
    /// GameObjects, never these.
    /// </summary>
    static Mesh _loop, _tab, _slider;
    static Material _metal, _plastic;

    /// <summary>
    /// Calling this again after the root exists only changes the layer, so it is safe to call
    /// repeatedly with the same instance.
    /// </summary>
    internal void Create(string name, int layer)
    {
        if (_root != null) { SetLayer(layer); return; }
        Ensure();
        _root = new GameObject(name);
        Object.DontDestroyOnLoad(_root); _root.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // The metal loops and sliders discard their renderers; only the two tab renderers are kept
        // so SetStrap can retint them later.
        _front = Piece("FrontLoop", _loop, _metal, out _);
        _rear = Piece("RearLoop", _loop, _metal, out _);
        _frontTab = Piece("FrontTab", _tab, _plastic, out _frontTabR);
        _rearTab = Piece("RearTab", _tab, _plastic, out _rearTabR);
        _glide = Piece("Slider", _slider, _plastic, out _);
        _rearGlide = Piece("RearSlider", _slider, _plastic, out _);
        SetLayer(layer);
    }

    /// <summary>
    /// A null material is ignored, and before Create the tab renderers are still null, so nothing
    /// changes.
    /// </summary>
    internal void SetStrap(Material strap)
    {
        if (strap == null) return;
        if (_frontTabR != null) _frontTabR.sharedMaterial = strap;
        if (_rearTabR != null) _rearTabR.sharedMaterial = strap;
    }

    /// <summary>
    /// Only direct children are relayered, which covers every piece because Piece parents each one
    /// straight to the root.
    /// </summary>
    void SetLayer(int layer)
    {
        _root.layer = layer;
        for (int i = 0; i < _root.transform.childCount; i++)
            _root.transform.GetChild(i).gameObject.layer = layer;
    }

    /// <summary>
    /// Requires _root to be set; with worldPositionStays false the piece starts at the root's
    /// origin, and Place later sets its world pose.
    /// </summary>
    Transform Piece(string name, Mesh mesh, Material mat, out MeshRenderer r)
    {
        var g = new GameObject(name);
        g.transform.SetParent(_root.transform, false);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        r = g.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return g.transform;
    }

    internal void SetActive(bool on) { if (_root != null && _root.activeSelf != on) _root.SetActive(on); }

    /// <summary>
    /// The field is cleared at once so a later Create builds a fresh root.
    /// </summary>
    internal void Destroy() { if (_root != null) Object.Destroy(_root); _root = null; }

    internal void Pose(V3[] pts, int count, float width, System.Func<int, V3, V3> face)
    {
        // Fewer than 3 points leaves no interior index for the sliders (At clamps to 1..count-2),
        // so the hardware is hidden instead.
        if (_root == null || count < 3) { SetActive(false); return; }
        SetActive(true);
        float s = width / BaseWidth;
        // Scales are reapplied only when the width changes; _scaleSet starts at -1 so the first
        // call always applies them.
        if (s != _scaleSet)
        {
            _scaleSet = s;
            // The other two axes grow at 60% of the width ratio but never drop below 1: width 0.07
            // gives s=2 and g=1.2, width 0.035 gives s=1 and g=1.
            float g = s * 0.6f > 1f ? s * 0.6f : 1f;
            var scale = new Vector3(s, g, g);
            _front.localScale = _rear.localScale = scale;
            _frontTab.localScale = _rearTab.localScale = scale;
            _glide.localScale = _rearGlide.localScale = scale;
        }
        Place(_front, pts, count, 0, face, true);
        Place(_frontTab, pts, count, 0, face, true);
        // The rear pieces sit on the last point and face backwards along the path, so they mirror
        // the front ones.
        Place(_rear, pts, count, count - 1, face, false);
        Place(_rearTab, pts, count, count - 1, face, false);
        Place(_glide, pts, count, At(SliderAt, count), face, true);
        Place(_rearGlide, pts, count, At(RearSliderAt, count), face, true);
    }

    static int At(float fraction, int count)
    {
        // Rounds to the nearest index and then clamps to 1..count-2; with 10 points RearSliderAt
        // gives 8.645, truncated to 8, which equals count-2.
        int i = (int)((count - 1) * fraction + 0.5f);
        return i < 1 ? 1 : i > count - 2 ? count - 2 : i;
    }

    static void Place(Transform t, V3[] pts, int count, int i, System.Func<int, V3, V3> face, bool alongFromFront)
    {
        // Direction comes from a central difference of the neighbouring points; at either end it
        // falls back to a one-sided difference.
        V3 fwd = pts[(i + 1 < count) ? i + 1 : count - 1] - pts[i > 0 ? i - 1 : 0];
        // Coincident neighbours give an almost zero vector, so a fixed forward direction replaces
        // it before normalizing.
        fwd = fwd.SqrMagnitude < 1e-10f ? V3.Forward : fwd.Normalized;
        if (!alongFromFront) fwd = -fwd;
        V3 up = face(i, fwd);
        // Removes the part of the face hint that lies along fwd (fwd is unit length here), so the
        // up vector given to LookRotation is perpendicular to it.
        up = up - fwd * V3.Dot(up, fwd);
        // If the hint was parallel to fwd, nothing is left after the projection, so a vector
        // perpendicular to fwd is made from a cross product instead.
        if (up.SqrMagnitude < 1e-8f) up = V3.Cross(fwd, V3.Right);
        t.SetPositionAndRotation(pts[i], Quaternion.LookRotation(fwd, up));
    }

    static void Ensure()
    {
        // Returns early only when all five assets exist; otherwise all of them are rebuilt.
        if (_metal != null && _plastic != null && _loop != null && _tab != null && _slider != null) return;
        // Falls back to the plain URP Lit shader when the first one is not found.
        Shader s = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit");
        _metal = Mat(s, "Sling_Metal", new Color(0.055f, 0.055f, 0.060f), 0.6f, 0.50f);
        _plastic = Mat(s, "Sling_Plastic", new Color(0.030f, 0.030f, 0.033f), 0f, 0.32f);

        // inner is the loop length minus the 0.0032 bar thickness passed to RoundFrame below.
        const float length = 0.02f, inner = length - 0.0032f;
        var b = new Builder();
        b.RoundFrame(new Vector3(0f, 0f, length * 0.5f), Quaternion.Euler(-90f, 0f, 0f), 0.041f, inner, 0.0032f, 0.0032f, 0.004f, 4);
        b.Cylinder(new Vector3(0f, 0f, -0.012f), Quaternion.identity, 0.0068f, 0.011f, 14);   // axle
        b.Cylinder(new Vector3(0f, 0f, -0.0185f), Quaternion.identity, 0.0052f, 0.002f, 14);  // cap
        b.Cylinder(new Vector3(0f, 0.0072f, -0.0125f), Quaternion.Euler(90f, 0f, 0f), 0.0029f, 0.003f, 10); // pivot stem
        b.Box(new Vector3(0f, 0f, -0.004f), new Vector3(0.006f, 0.004f, 0.007f));
        _loop = b.Mesh("Sling_Loop");

        // Every vertex of the tab mesh gets this single UV, so a strap material applied to it
        // samples one spot of its texture.
        var t = new Builder { Uv = new Vector2(40 / 256f, 0.2f) };
        const float tabW = 0.0343f, tabH = 0.004f;
        t.Box(new Vector3(0f, -tabH, length + 0.022f), new Vector3(tabW, 0.0025f, 0.040f));
        _tab = t.Mesh("Sling_Tab");

        var sl = new Builder();
        const float sOuter = 0.039f, sWall = 0.0095f, sDepth = 0.014f, sLip = 0.0034f;
        sl.RoundFrame(Vector3.zero, Quaternion.identity, sOuter, sWall, sLip, sDepth, 0.0028f, 4);
        sl.Box(Vector3.zero, new Vector3(sOuter + 0.001f, 0.0028f, sDepth * 0.55f));
        _slider = sl.Mesh("Sling_Slider");
    }

    /// <summary>
    /// Each property is set only if the shader has it, so the colour reaches whichever of
    /// _BaseColor or _Color the found shader uses.
    /// </summary>
    static Material Mat(Shader shader, string name, Color c, float metallic, float smooth)
    {
        var m = new Material(shader); m.name = name; m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        return m;
    }

    /// <summary>
    /// Collects vertex, normal and UV lists that grow in step, plus triangle indices into them;
    /// each shape adds its own vertices, so faces do not share normals.
    /// </summary>
    class Builder
    {
        readonly List<Vector3> _v = new List<Vector3>(), _n = new List<Vector3>();
        readonly List<int> _t = new List<int>();
        readonly List<Vector2> _uv = new List<Vector2>();
        internal Vector2 Uv;

        internal void Box(Vector3 c, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Face(c, new Vector3(h.x, 0, 0), new Vector3(0, h.y, 0), new Vector3(0, 0, h.z));
            Face(c, new Vector3(-h.x, 0, 0), new Vector3(0, 0, h.z), new Vector3(0, h.y, 0));
            Face(c, new Vector3(0, h.y, 0), new Vector3(0, 0, h.z), new Vector3(h.x, 0, 0));
            Face(c, new Vector3(0, -h.y, 0), new Vector3(h.x, 0, 0), new Vector3(0, 0, h.z));
            Face(c, new Vector3(0, 0, h.z), new Vector3(h.x, 0, 0), new Vector3(0, h.y, 0));
            Face(c, new Vector3(0, 0, -h.z), new Vector3(0, h.y, 0), new Vector3(h.x, 0, 0));
        }

        /// <summary>
        /// n is both the offset from the centre to the face and the face normal; a and b are the
        /// half-extents spanning the face.
        /// </summary>
        void Face(Vector3 c, Vector3 n, Vector3 a, Vector3 b)
        {
            Vector3 p = c + n;
            Quad(p - a - b, p + a - b, p + a + b, p - a + b, n.normalized);
        }

        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
            for (int k = 0; k < 4; k++) { _n.Add(n); _uv.Add(Uv); }
            // The winding is picked by comparing the quad's geometric normal with n, so callers
            // may list the corners in either rotational order and the front face still points
            // along n.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0f) { _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); _t.Add(i); _t.Add(i + 2); _t.Add(i + 3); }
            else { _t.Add(i); _t.Add(i + 2); _t.Add(i + 1); _t.Add(i); _t.Add(i + 3); _t.Add(i + 2); }
        }

        /// <summary>
        /// Builds a rounded-rectangle ring. Each corner arc is centred radius inside the inner
        /// rectangle, so the inner surface sits at radius from those centres and the outer surface
        /// at radius+bar.
        /// </summary>
        internal void RoundFrame(Vector3 c, Quaternion rot, float innerW, float innerH, float bar, float depth, float radius, int seg)
        {
            Vector3 P(Vector2 center, Vector2 nrm, float y, float z) => c + rot * new Vector3(center.x + nrm.x * y, center.y + nrm.y * y, z);
            float hw = innerW * 0.5f, hh = innerH * 0.5f;
            // Clamped to 95% of the smaller half-extent so the arc centres never cross over.
            radius = Mathf.Min(radius, Mathf.Min(hw, hh) * 0.95f);
            var arcs = new List<(Vector2 center, Vector2 nrm)>();
            Vector2[] corners = { new Vector2(hw - radius, hh - radius), new Vector2(-hw + radius, hh - radius),
                                  new Vector2(-hw + radius, -hh + radius), new Vector2(hw - radius, -hh + radius) };
            // Each corner adds seg+1 samples; the last sample of one corner and the first of the
            // next share a direction, so the quad between them forms a straight side (seg=4 gives
            // 20 samples and 20 segments, 4 of them straight).
            for (int k = 0; k < 4; k++)
                for (int i = 0; i <= seg; i++)
                {
                    float a = (k * 90f + i * 90f / seg) * Mathf.Deg2Rad;
                    var nrm = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    arcs.Add((corners[k], nrm));
                }
            float z = depth * 0.5f;
            for (int i = 0; i < arcs.Count; i++)
            {
                var (c0, n0) = arcs[i];
                var (c1, n1) = arcs[(i + 1) % arcs.Count];
                // The averaged direction makes the outer normal of each segment point midway
                // between its two ends; on straight sides both are equal.
                Vector2 mid = (n0 + n1).normalized;
                Vector3 outN = rot * new Vector3(mid.x, mid.y, 0f);
                float inA = radius, outA = radius + bar;
                Quad(P(c0, n0, outA, -z), P(c1, n1, outA, -z), P(c1, n1, outA, z), P(c0, n0, outA, z), outN);      // outer
                Quad(P(c0, n0, inA, -z), P(c0, n0, inA, z), P(c1, n1, inA, z), P(c1, n1, inA, -z), -outN);           // inner
                Quad(P(c0, n0, inA, z), P(c0, n0, outA, z), P(c1, n1, outA, z), P(c1, n1, inA, z), rot * Vector3.forward);  // front
                Quad(P(c0, n0, inA, -z), P(c1, n1, inA, -z), P(c1, n1, outA, -z), P(c0, n0, outA, -z), rot * Vector3.back); // back
            }
        }

        /// <summary>
        /// Each side adds one wall quad with radial per-vertex normals for smooth shading, plus two
        /// cap triangles with their own flat-normal vertices.
        /// </summary>
        internal void Cylinder(Vector3 c, Quaternion rot, float radius, float length, int sides)
        {
            float z = length * 0.5f;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                var o0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f);
                var o1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f);
                int q = _v.Count;
                _v.Add(c + rot * (o0 * radius + new Vector3(0, 0, -z)));
                _v.Add(c + rot * (o1 * radius + new Vector3(0, 0, -z)));
                _v.Add(c + rot * (o1 * radius + new Vector3(0, 0, z)));
                _v.Add(c + rot * (o0 * radius + new Vector3(0, 0, z)));
                _n.Add(rot * o0); _n.Add(rot * o1); _n.Add(rot * o1); _n.Add(rot * o0);
                for (int k = 0; k < 4; k++) _uv.Add(Uv);
                _t.Add(q); _t.Add(q + 1); _t.Add(q + 2); _t.Add(q); _t.Add(q + 2); _t.Add(q + 3);
                foreach (float cap in new float[] { -z, z })
                {
                    int f = _v.Count;
                    Vector3 capN = rot * new Vector3(0f, 0f, Mathf.Sign(cap));
                    _v.Add(c + rot * new Vector3(0, 0, cap));
                    _v.Add(c + rot * (o0 * radius + new Vector3(0, 0, cap)));
                    _v.Add(c + rot * (o1 * radius + new Vector3(0, 0, cap)));
                    _n.Add(capN); _n.Add(capN); _n.Add(capN);
                    _uv.Add(Uv); _uv.Add(Uv); _uv.Add(Uv);
                    // The winding is flipped for the negative cap so both caps face outward along
                    // their signed normals.
                    if (cap > 0f) { _t.Add(f); _t.Add(f + 1); _t.Add(f + 2); }
                    else { _t.Add(f); _t.Add(f + 2); _t.Add(f + 1); }
                }
            }
        }

        /// <summary>
        /// Normals come from the builder and only the bounds are recalculated.
        /// </summary>
        internal Mesh Mesh(string name)
        {
            var m = new Mesh(); m.name = name; m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.vertices = _v.ToArray(); m.normals = _n.ToArray(); m.uv = _uv.ToArray(); m.triangles = _t.ToArray();
            m.RecalculateBounds();
            return m;
        }
    }

    Transform _front, _rear, _frontTab, _rearTab, _glide, _rearGlide;
    MeshRenderer _frontTabR, _rearTabR;
    GameObject _root;
    /// <summary>
    /// -1 is a value that no real scale matches on the first call.
    /// </summary>
    float _scaleSet = -1f;
}
