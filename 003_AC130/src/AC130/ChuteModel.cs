using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AC130
{
    /// <summary>
    /// The parachute, built in code: a curved rib canopy over risers gathering at two links below,
    /// with strands from the links down to the root.
    /// SetOpen scales the canopy from closed to fully open; SetPose places the root and turns it by yaw and roll.
    /// </summary>
    internal class ChuteModel
    {
        /// <summary>
        /// Cells sets both the number of buckle humps and the number of fabric tiles across the
        /// span; SpanSeg rows by ChordSeg columns form each skin grid.
        /// </summary>
        private const int Cells = 9, SpanSeg = 36, ChordSeg = 14;
        private const float Span = 7.6f, Chord = 2.9f, Thick = 0.42f, ArcRadius = 6.8f;
        private const float Height = 5.6f;

        private static Mesh _mesh;
        private static Material[] _mats;  // 0 nylon, 1 shock cord
        internal GameObject Root;
        private Transform _canopy;

        internal static ChuteModel Create(string name)
        {
            Build();
            var c = new ChuteModel { Root = new GameObject(name) };
            var go = new GameObject("Canopy");
            go.transform.SetParent(c.Root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = _mats;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            c._canopy = go.transform;
            c.SetOpen(0f);
            return c;
        }

        internal void SetOpen(float t)
        {
            if (_canopy == null) return;
            // Smoothstep easing expects t in 0..1, where 0.5 maps to 0.5 and both ends ease in and
            // out.
            float e = t * t * (3f - 2f * t);
            // height opens faster than the span
            _canopy.localScale = new Vector3(Mathf.Lerp(0.08f, 1f, e), Mathf.Lerp(0.15f, 1f, Mathf.Sqrt(e)), Mathf.Lerp(0.2f, 1f, e));
            // The root is hidden when nearly closed, because the minimum scale would still draw a
            // small canopy.
            Root.SetActive(t > 0.001f);
        }

        internal void SetPose(Vector3 harness, float yaw, float roll)
        {
            Root.transform.SetPositionAndRotation(harness, Quaternion.Euler(0f, yaw, roll));
        }

        internal void Destroy() { if (Root != null) UnityEngine.Object.Destroy(Root); Root = null; }

        /// <summary>
        /// The mesh and materials are built once and shared by every ChuteModel.
        /// </summary>
        private static void Build()
        {
            // upper and lower skins; cells get a sine membrane buckle that is zero at ridge/skirt/cell borders
            float Top(float f) => Thick * (1.25f * Mathf.Sqrt(f) * (1f - f) + 0.08f * (1f - f));
            float Bottom(float f) => -Thick * (0.35f * Mathf.Sqrt(f) * (1f - f) + 0.12f * (1f - f));
            Vector3 Surface(float across, float along, bool top)
            {
                // The first factor is the position within one cell, 0..1 from across in -1..1, so the
                // sine is zero at every cell border. The last factor zeroes the buckle at ridge
                // and skirt.
                float buckle = Mathf.Sin((across * 0.5f + 0.5f) * Cells % 1f * Mathf.PI) * 0.07f * (top ? 1f : -1f) * Mathf.Sin(along * Mathf.PI);
                float off = (top ? Top(along) : Bottom(along)) + buckle;
                // Span/2 of arc length over ArcRadius gives the bend angle; at across = 1 it is 3.8 /
                // 6.8 ≈ 0.56 rad, about 32 degrees.
                float angle = across * (0.5f * Span) / ArcRadius;
                float r = ArcRadius + off;
                float chordZ = Chord * (0.5f - along);
                // Subtracting ArcRadius puts the centre of the ridge at Height plus the skin
                // offset.
                return new Vector3(Mathf.Sin(angle) * r, Height + Mathf.Cos(angle) * r - ArcRadius, chordZ);
            }

            // A rebuild happens when a material was destroyed, not just when the mesh is missing.
            if (_mesh != null && _mats != null && _mats[0] != null) return;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var canopyTris = new List<int>();
            var cordTris = new List<int>();

            for (int top = 0; top < 2; top++)
            {
                bool up = top == 0;
                int start = v.Count;
                for (int r = 0; r <= SpanSeg; r++)
                {
                    // across runs from -1 at one span end to 1 at the other.
                    float across = r / (float)SpanSeg * 2f - 1f;
                    for (int c = 0; c <= ChordSeg; c++)
                    {
                        float along = c / (float)ChordSeg;
                        // The blend keeps 0, 0.5 and 1 fixed and crowds vertices toward the ridge
                        // and skirt, where the skins curve most.
                        along = along * along * (3f - 2f * along) * 0.6f + along * 0.4f;  // smoothstep blend toward linear
                        v.Add(Surface(across, along, up));
                        // tiles per cell across the span so the weave repeats match the geometry
                        uv.Add(new Vector2(r / (float)SpanSeg * Cells * 0.5f, along));
                    }
                }
                int width = ChordSeg + 1;
                for (int r = 0; r < SpanSeg; r++)
                    for (int c = 0; c < ChordSeg; c++)
                    {
                        // a is (r, c), b is the same column on the next span row, and d0 and d1
                        // are their chordwise neighbours.
                        int a = start + r * width + c, b = a + width, d0 = a + 1, d1 = b + 1;
                        // one winding for the upper skin, flipped for the underside
                        if (up) { canopyTris.Add(a); canopyTris.Add(b); canopyTris.Add(d0); canopyTris.Add(b); canopyTris.Add(d1); canopyTris.Add(d0); }
                        else { canopyTris.Add(a); canopyTris.Add(d0); canopyTris.Add(b); canopyTris.Add(b); canopyTris.Add(d0); canopyTris.Add(d1); }
                    }
            }

            // side closures: band from top to bottom skin at both span ends
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f;
                int start = v.Count;
                for (int c = 0; c <= ChordSeg; c++)
                {
                    float along = c / (float)ChordSeg;
                    // Each chord step adds a top and a bottom vertex, so the band vertices
                    // interleave top, bottom.
                    v.Add(Surface(side, along, true));    uv.Add(new Vector2(0.02f, along));
                    v.Add(Surface(side, along, false));   uv.Add(new Vector2(0.02f, along));
                }
                for (int c = 0; c < ChordSeg; c++)
                {
                    // In a top/bottom pair at column c, t0 is top and b0 is bottom; t1 and b1 are
                    // the pair at c + 1.
                    int t0 = start + c * 2, b0 = t0 + 1, t1 = t0 + 2, b1 = t0 + 3;
                    // The two ends get opposite windings so both closures face outward.
                    if (s == 0) { canopyTris.Add(t0); canopyTris.Add(b0); canopyTris.Add(t1); canopyTris.Add(b0); canopyTris.Add(b1); canopyTris.Add(t1); }
                    else { canopyTris.Add(t0); canopyTris.Add(t1); canopyTris.Add(b0); canopyTris.Add(b0); canopyTris.Add(t1); canopyTris.Add(b1); }
                }
            }

            // risers -> two links -> strands down to the root
            Vector3[] links = { new Vector3(-0.22f, 0.65f, -0.05f), new Vector3(0.22f, 0.65f, -0.05f) };
            // Ten risers with an odd divisor, so across is never 0 and each riser goes cleanly to the
            // left or right link.
            for (int r = 0; r <= 9; r++)
            {
                float across = r / (float)9 * 2f - 1f;
                Vector3 link = across < 0f ? links[0] : links[1];
                foreach (float along in new[] { 0.08f, 0.4f, 0.75f })
                    Strand(v, uv, cordTris, Surface(across, along, false), link, 0.012f);
            }
            Strand(v, uv, cordTris, links[0], new Vector3(-0.2f, 0.05f, 0f), 0.035f);
            Strand(v, uv, cordTris, links[1], new Vector3(0.2f, 0.05f, 0f), 0.035f);

            // 16-bit indices hold up to 65535 vertices. The mesh has 1110 skin, 60 closure and 256
            // strand vertices, 1426 in all.
            _mesh = new Mesh { name = "AC130_Parachute", indexFormat = IndexFormat.UInt16, hideFlags = HideFlags.DontUnloadUnusedAsset };
            _mesh.vertices = v.ToArray();
            _mesh.uv = uv.ToArray();
            _mesh.subMeshCount = 2;
            _mesh.SetTriangles(canopyTris.ToArray(), 0);
            _mesh.SetTriangles(cordTris.ToArray(), 1);
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();

            _mats = new[] { Fabric(), Cord() };
        }

        // a strand as two crossed quads from a to b, each w wide on either side
        private static void Strand(List<Vector3> v, List<Vector2> uv, List<int> tris, Vector3 a, Vector3 b, float w)
        {
            Vector3 fwd = (b - a).normalized;
            Vector3 side = Vector3.Cross(fwd, Vector3.right).normalized * w;
            // Crossing with right fails for strands along x, so forward is used instead.
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(fwd, Vector3.forward).normalized * w;
            // The second quad is perpendicular to the first, so the strand keeps width from any
            // view angle.
            Vector3 side2 = Vector3.Cross(fwd, side).normalized * w;
            foreach (Vector3 cross in new[] { side, side2 })
            {
                int i = v.Count;
                v.Add(a - cross); v.Add(a + cross); v.Add(b - cross); v.Add(b + cross);
                uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.up); uv.Add(Vector2.one);
                // both windings so each quad shows from either side
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i + 3);
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i + 3); tris.Add(i + 2);
            }
        }

        // canopy fabric: alternating olive/tan cells with dark seams, a darker band every 8 rows
        // and a little Perlin noise, double-sided
        private static Material Fabric()
        {
            const int w = 128, h = 32;
            var px = new Color32[w * h];
            Color olive = new Color(0.36f, 0.38f, 0.22f);
            Color tan = new Color(0.55f, 0.5f, 0.34f);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // u covers two cells per texture width, olive then tan. With the mesh UVs
                    // spanning 4.5 units, that gives nine alternating cells.
                    float u = x / (float)w * 2f;
                    Color col = u % 2f < 1f ? olive : tan;
                    // Pixels within 0.03 of a cell edge are darkened to form the seam.
                    if (Mathf.Min(u % 1f, 1f - u % 1f) < 0.03f) col *= 0.6f;
                    if (y % 8 == 0) col *= 0.88f;
                    float n = Mathf.PerlinNoise(x * 0.3f, y * 0.3f) * 0.08f;
                    px[y * w + x] = new Color(col.r + n, col.g + n, col.b + n);
                }
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "AC130_ChuteFabric", hideFlags = HideFlags.DontUnloadUnusedAsset };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.SetPixels32(px);
            // Generates mipmaps for trilinear filtering, then releases the CPU copy.
            tex.Apply(true, true);

            var mat = new Material(Lit()) { hideFlags = HideFlags.DontUnloadUnusedAsset, name = "AC130_ChuteFabric" };
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.15f);
            // Culling is off because the canopy underside is seen from the harness.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)CullMode.Off);
            return mat;
        }

        // shock cord: dark line, low sheen
        private static Material Cord()
        {
            var mat = new Material(Lit()) { hideFlags = HideFlags.DontUnloadUnusedAsset, name = "AC130_ChuteCord" };
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(0.2f, 0.21f, 0.16f));
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.1f);
            return mat;
        }

        /// <summary>
        /// Falls back to the plain URP Lit shader when the PBR-named variant is not found.
        /// </summary>
        private static Shader Lit() => Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit");
    }
}
