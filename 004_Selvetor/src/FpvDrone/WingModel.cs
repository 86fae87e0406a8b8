using UnityEngine;

namespace FpvDrone;

// Generates the flying-wing drone's meshes at runtime (+Z is forward, +Y is up): the body uses
// a dark material for sub-mesh 0 and a grey one for sub-mesh 1; the propeller is a separate mesh.
internal static class WingModel
{
    // Camera lens position near the nose tip.
    internal static readonly Vector3 CameraLens = new Vector3(0f, 0.06f, 1.98f);

    /// <summary>
    /// Propeller hub position at the tail; Build places the spinning blades here, behind the motor
    /// stub at z -1.62 to -1.7.
    /// </summary>
    internal static readonly Vector3 PropHub = new Vector3(0f, 0.02f, -1.72f);

    private static Mesh _body;
    private static Mesh _prop;
    private static Material _black;
    private static Material _grey;

    /// <summary>
    /// Creates the body and a propeller child, and adds the propeller hub to <paramref name="props"/>.
    /// </summary>
    internal static void Build(Transform root, System.Collections.Generic.List<Transform> props)
    {
        // Meshes and materials are built once and shared by every drone; later calls only add new
        // GameObjects.
        Ensure();

        // Body in one renderer with two matte materials.
        var bodyObj = new GameObject("Wing_Body");
        bodyObj.transform.SetParent(root, false);
        bodyObj.AddComponent<MeshFilter>().sharedMesh = _body;
        var bodyRend = bodyObj.AddComponent<MeshRenderer>();
        // Order matters: slot 0 draws sub-mesh 0 (dark) and slot 1 draws sub-mesh 1 (grey).
        bodyRend.sharedMaterials = new[] { _black, _grey };
        bodyRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        bodyRend.receiveShadows = false;

        // Propeller hub at the rear, with the blades as a child.
        var hub = new GameObject("Prop0").transform;
        hub.SetParent(root, false);
        hub.localPosition = PropHub;
        var blades = new GameObject("Blades");
        blades.transform.SetParent(hub, false);
        blades.AddComponent<MeshFilter>().sharedMesh = _prop;
        var propRend = blades.AddComponent<MeshRenderer>();
        propRend.sharedMaterial = _black;
        propRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        propRend.receiveShadows = false;
        // The caller spins the hub transform, so the blades turn with it while keeping their own
        // local layout.
        props.Add(hub);
    }

    private static void Ensure()
    {
        // The materials are built last, so a non-null _black means both meshes already exist.
        if (_body != null && _black != null) return;

        var b = new Builder();
        // One flat arrowhead prism.
        var outline = new[]
        {
            new Vector2(0f, 1.05f),
            new Vector2(1.25f, -1.32f), new Vector2(-1.25f, -1.32f)
        };
        // Wing slab 9 cm thick centred on y = 0; the three-point outline spans 2.5 m tip to tip.
        b.Prism(outline, -0.045f, 0.045f, 0);
        // Winglet fins on each side at the rear.
        b.Box(new Vector3(-0.72f, 0f, -1.38f), new Vector3(0.75f, 0.03f, 0.12f), 1);
        b.Box(new Vector3(0.72f, 0f, -1.38f), new Vector3(0.75f, 0.03f, 0.12f), 1);
        // Fuselage tube and nose cone.
        b.Tube(new Vector3(0f, 0.04f, -1.3f), new Vector3(0f, 0.04f, 1.45f), 0.14f, 10, 0);
        b.Cone(new Vector3(0f, 0.04f, 1.45f), new Vector3(0f, 0.04f, 2f), 0.14f, 0.05f, 10, 0);
        b.Tube(new Vector3(0f, 0.04f, 1.15f), new Vector3(0f, 0.04f, 1.2f), 0.145f, 10, 1); // ring
        // Tail cap box on the rear of the fuselage.
        b.Box(new Vector3(0f, 0.04f, -1.45f), new Vector3(0.30f, 0.24f, 0.32f), 1);
        // Dorsal fin.
        b.Box(new Vector3(0f, 0.2f, -1.4f), new Vector3(0.16f, 0.08f, 0.2f), 0);
        // Exposed rotor motor stub just behind the hub.
        b.Tube(new Vector3(0f, 0.02f, -1.62f), new Vector3(0f, 0.02f, -1.7f), 0.06f, 8, 1);
        // Landing skids: two slabs near the wingtips.
        foreach (float sx in new float[] { -1f, 1f })
        {
            // Each skid is centred near a wingtip, 1.23 m out, and is shifted only along X.
            float x = sx * 1.23f;
            b.Prism(new[]
            {
                new Vector2(-0.03f, -0.9000001f), new Vector2(0.03f, -0.9000001f),
                new Vector2(0.03f, -1.4000001f), new Vector2(-0.03f, -1.4000001f)
            }, -0.32f, 0.26f, 0, offsetX: x);
        }
        // Thin strip along the top of the fuselage.
        b.Box(new Vector3(0f, 0.19f, 0.2f), new Vector3(0.03f, 0.02f, 1.9f), 1);
        // Two small posts either side of the fuselage.
        b.Box(new Vector3(0.28f, 0.08f, 0.1f), new Vector3(0.012f, 0.12f, 0.012f), 1);
        b.Box(new Vector3(-0.28f, 0.08f, 0.1f), new Vector3(0.012f, 0.12f, 0.012f), 1);
        _body = b.ToMesh("Wing_Body");

        // Two-blade prop, a separate mesh so it can spin.
        var pb = new Builder();
        // Hub block, with the blades overlapping it.
        pb.Box(new Vector3(0f, 0f, 0f), new Vector3(0.06f, 0.06f, 0.06f), 0);
        // The two blades point opposite ways along Y and are twisted 18 degrees in opposite
        // directions, giving each a pitch.
        pb.Box(new Vector3(0f,  0.20f, 0f), new Vector3(0.055f, 0.36f, 0.012f), 0, Quaternion.Euler(0f, 18f, 0f));
        pb.Box(new Vector3(0f, -0.20f, 0f), new Vector3(0.055f, 0.36f, 0.012f), 0, Quaternion.Euler(0f, -18f, 0f));
        _prop = pb.ToMesh("Wing_Prop");

        _black = Mat(new Color(0.07f, 0.07f, 0.075f), 0.25f);
        _grey = Mat(new Color(0.22f, 0.22f, 0.23f), 0.3f);
    }

    /// <summary>
    /// Falls back to the plain URP Lit shader when the PBR-workflow variant isn't found; properties
    /// are set only if the shader has them.
    /// </summary>
    private static Material Mat(Color c, float smooth)
    {
        var m = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit"))
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            enableInstancing = true
        };
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        return m;
    }

    // ---------------- mesh builder ----------------

    private class Builder
    {
        private readonly System.Collections.Generic.List<Vector3> _v = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// One triangle list for each sub-mesh; ToMesh always writes exactly two sub-meshes.
        /// </summary>
        private readonly System.Collections.Generic.List<int>[] _t =
        {
            new System.Collections.Generic.List<int>(),
            new System.Collections.Generic.List<int>()
        };

        private void Tri(int sub, Vector3 a, Vector3 b, Vector3 c)
        {
            // Every triangle gets its own three vertices with nothing shared, so
            // RecalculateNormals gives flat, faceted shading.
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c);
            _t[sub].Add(i); _t[sub].Add(i + 1); _t[sub].Add(i + 2);
        }

        private void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Tri(sub, a, b, c);
            Tri(sub, a, c, d);
        }

        /// <summary>Extrudes a convex XZ outline between two heights (both caps included).</summary>
        internal void Prism(Vector2[] outline, float y0, float y1, int sub, float offsetX = 0f)
        {
            // Outline x maps to world X and outline y maps to world Z; offsetX shifts the whole
            // prism sideways.
            Vector3 P(int i, float y) => new Vector3(outline[i].x + offsetX, y, outline[i].y);
            int n = outline.Length;
            for (int i = 1; i < n - 1; i++) // fans assume a convex outline
            {
                Tri(sub, P(0, y1), P(i, y1), P(i + 1, y1)); // top cap
                // The bottom cap reverses the winding so it faces down.
                Tri(sub, P(0, y0), P(i + 1, y0), P(i, y0)); // bottom cap
            }
            for (int i = 0; i < n; i++)
            {
                // Wraps so the last side joins back to the first point; three points give three
                // side quads.
                int j = (i + 1) % n;
                Quad(sub, P(i, y0), P(j, y0), P(j, y1), P(i, y1));
            }
        }

        internal void Box(Vector3 c, Vector3 size, int sub, Quaternion? rot = null)
        {
            var q = rot ?? Quaternion.identity;
            var h = size * 0.5f;
            // Corners are rotated about the box centre c, not about the origin.
            Vector3 V(float x, float y, float z) => c + q * new Vector3(x * h.x, y * h.y, z * h.z);
            Quad(sub, V(-1, 1, -1), V(-1, 1, 1), V(1, 1, 1), V(1, 1, -1)); // top
            Quad(sub, V(-1, -1, -1), V(1, -1, -1), V(1, -1, 1), V(-1, -1, 1)); // bottom
            Quad(sub, V(-1, -1, 1), V(1, -1, 1), V(1, 1, 1), V(-1, 1, 1)); // front
            Quad(sub, V(-1, -1, -1), V(-1, 1, -1), V(1, 1, -1), V(1, -1, -1)); // back
            Quad(sub, V(1, -1, -1), V(1, 1, -1), V(1, 1, 1), V(1, -1, 1)); // right
            Quad(sub, V(-1, -1, -1), V(-1, -1, 1), V(-1, 1, 1), V(-1, 1, -1)); // left
        }

        internal void Tube(Vector3 a, Vector3 b, float r, int sides, int sub)
        {
            Cone(a, b, r, r, sides, sub);
        }

        /// <summary>
        /// The circle lies in the local XY plane, so it is only a true cross-section when a to b
        /// runs along Z, as every call here does.
        /// </summary>
        internal void Cone(Vector3 a, Vector3 b, float ra, float rb, int sides, int sub)
        {
            for (int i = 0; i < sides; i++)
            {
                float t0 = i / (float)sides * Mathf.PI * 2f;
                float t1 = (i + 1) / (float)sides * Mathf.PI * 2f;
                var p0 = new Vector3(Mathf.Cos(t0), Mathf.Sin(t0), 0f);
                var p1 = new Vector3(Mathf.Cos(t1), Mathf.Sin(t1), 0f);
                Quad(sub, a + p0 * ra, a + p1 * ra, b + p1 * rb, b + p0 * rb);
                // end caps
                Tri(sub, a, a + p1 * ra, a + p0 * ra);
                // A tip of radius 0.001 or less gets no cap, as it would only add degenerate
                // triangles.
                if (rb > 0.001f) Tri(sub, b, b + p0 * rb, b + p1 * rb);
            }
        }

        internal Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.vertices = _v.ToArray();
            m.subMeshCount = 2;
            m.SetTriangles(_t[0].ToArray(), 0);
            m.SetTriangles(_t[1].ToArray(), 1);
            // Normals and bounds are computed after both sub-meshes are set, so they cover every
            // triangle.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
