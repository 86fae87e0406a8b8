/*
 * Draws a fake lens flare and a layer of grime and scratches on quads parented to the headset
 * camera. Tick reads the settings, builds everything lazily through Ensure and then drives two
 * paths that share static state. The flare path rescans the scene's lights on a timer, fades each
 * light's visibility with raycasts, picks the strongest reading, smooths it and positions the
 * flare parts along a line through the view centre. The grime path re-bakes a multiply texture
 * from a seeded dirt map only when the dirt amount changes. A faint additive glint of the same
 * dirt is scaled by the flare's current strength.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace LensFx;

/// <summary>Fake lens flare plus scratches and grime over wearable night vision. Both are
/// drawn on quads parented to the headset camera, on top of the finished image.</summary>
internal static class Overlay
{
    /// <summary>
    /// Circle parts use the ringed disc mesh; Glow and Streak both use the soft glow mesh, and a
    /// Streak is also stretched into a thin bar and turned to lie along the flare line.
    /// </summary>
    private enum Look { Circle, Glow, Streak }

    /// Smallest distance of the grime quad from the eye.
    private const float Relief = 0.06f;

    /// Distance to the flare card.
    private const float FlareDepth = 1.2f;

    /// <summary>
    /// TexSize is the side of the square dirt and grime textures (Bake recovers it from the pixel
    /// count), and MaxLights caps how many point and spot lights a scan keeps.
    /// </summary>
    private const int TexSize = 256, MaxLights = 16;

    /// Seconds between rescans of the scene's lights.
    private const float ScanEvery = 2f;

    /// <summary>
    /// A tracked light with Seen, a 0..1 visibility that CheckSight fades toward the raycast result
    /// and Consider multiplies into the reading.
    /// </summary>
    private class Source
    {
        public Light L;
        public float Seen;
    }
    /// <summary>
    /// _sources holds the nearest point and spot lights from the last Scan; _sun holds the
    /// brightest directional light, or null.
    /// </summary>
    private static readonly List<Source> _sources = new List<Source>();
    private static Source _sun;

    /// <summary>
    /// Drops references to the previous scene's lights; with _nextScan at 0 the next UpdateFlare
    /// rescans at once.
    /// </summary>
    internal static void OnLevelLoaded()
    {
        _sources.Clear();
        _sun = null;
        _nextScan = 0f;
    }

    private static GameObject _holder;
    private static Renderer _grime, _glint;
    private static Mesh _quad, _burstMesh, _circleMesh, _glowMesh;
    private static Material _grimeMat, _glintMat, _burstMat;
    private static Texture2D _grimeTex, _glintTex;

    /// <summary>One element of the arrangement: position along the line from the source's
    /// image through the view centre (T), offset across that line (X), size as a fraction
    /// of the flare card's distance (S), shape, and colour at full strength.</summary>
    private static readonly (float T, float X, float S, Look Look, Color C)[] Elements =
    {
        (0.4f, 0f, 0.085f, Look.Circle, new Color(0.30f, 0.15f, 0.04f)),
        (0.72f, -0.52f, 0.06f, Look.Circle, new Color(0.27f, 0.12f, 0.03f)),
        (0.79f, -0.75f, 0.05f, Look.Circle, new Color(0.24f, 0.11f, 0.03f)),
        (1.04f, -1.4f, 0.055f, Look.Circle, new Color(0.20f, 0.09f, 0.025f)),
        (-0.2f, 0.25f, 0.16f, Look.Circle, new Color(0.11f, 0.05f, 0.015f)),
        (-0.45f, 0f, 0.016f, Look.Glow, new Color(0.75f, 0.65f, 0.2f)),
        (-0.66f, 0f, 0.06f, Look.Circle, new Color(0.30f, 0.14f, 0.04f)),
        (-0.98f, 0f, 0.04f, Look.Glow, new Color(0.45f, 1.0f, 0.85f)),
        (-1.45f, 0f, 0.62f, Look.Streak, new Color(0.38f, 0.16f, 0.05f)),   // big amber hazy rectangle
        (-2.1f, -0.15f, 0.42f, Look.Glow, new Color(0.30f, 0.07f, 0.02f)),  // faint backflare
    };

    /// <summary>
    /// One material per element, so each part can carry its own colour through _BaseColor; they are
    /// kept across rebuilds.
    /// </summary>
    private static readonly Material[] _partMats = new Material[Elements.Length];

    /// the dirt amount the grime texture was last baked for
    private static float _grimeFor = -1;

    /// Builds on first use: the headset camera and a URP unlit shader have to exist.
    private static bool Ensure()
    {
        // The holder hangs off the camera, so it reads as missing again once that camera is
        // destroyed, and everything is rebuilt.
        if (_holder) return true;
        var cam = NightVision.Intensifier.FindHeadCamera();
        if (!cam) return false;
        var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit (Particles)")
                     ?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
                     ?? Shader.Find("Universal Render Pipeline/Unlit");
        // Until a camera and one of the three shaders are found this returns false and Tick skips
        // the frame.
        if (!shader) return false;

        _holder = new GameObject("IxvaVel_LensFx");
        _holder.transform.SetParent(cam.transform, false);
        // The quad sits just past the near plane. It is at least Relief and at least 1.5 times the
        // clip distance, so it is never clipped.
        float near = Mathf.Max(Relief, cam.nearClipPlane * 1.5f);
        // The quad is wider than five times its distance on each side; at near 0.06 it is (0.3 +
        // 0.03) × 2 = 0.66 wide, which covers about 80° either side of centre.
        float size = (near * 5 + 0.03f) * 2;

        // The dirt map, quad and glint texture outlive rebuilds and are made only once.
        if (_dirt == null) _dirt = DirtMap();
        if (_quad is null) _quad = Quad();
        // The glint texture is the raw dirt with no amount applied; the amount is added later
        // through the glint colour in Tick.
        if (!_glintTex)
        {
            // brightness follows the dirt, through the tube's shading curve
            var px = new Color32[TexSize * TexSize];
            for (int i = 0; i < px.Length; i++)
            {
                byte v = Byte(_dirt[i]);
                px[i] = new Color32(v, v, v, 255);
            }
            _glintTex = Bake(px);
        }
        // Materials are rebuilt when missing or when a different shader is found.
        if (!_grimeMat || _grimeMat.shader != shader)
        {
            // DstColor/SrcColor blending gives src·dst + dst·src = 2·src·dst, a doubled multiply:
            // a grime texel of 0.5 leaves the image unchanged and 0.25 halves it. The queue draws
            // it after the overlay queue, with the glint (+101) and flare parts (+102) on top.
            _grimeMat = Blended(shader, BlendMode.DstColor, BlendMode.SrcColor, (int)RenderQueue.Overlay + 100, null);
            _glintMat = Blended(shader, BlendMode.One, BlendMode.One, (int)RenderQueue.Overlay + 101, _glintTex);
        }
        // Forces UpdateGrime to bake and assign a texture again, which a freshly made grime
        // material lacks.
        _grimeFor = -1;
        _grime = Layer(_quad, _grimeMat, new Vector3(0, 0, near), size);
        _glint = Layer(_quad, _glintMat, new Vector3(0, 0, near), size);
        // Tick turns the glint on only while dirt is on and the flare is visible.
        _glint.enabled = false;
        BuildFlare(shader);
        return true;
    }

    /// <summary>
    /// Adds a child quad of the holder at the given local position, scaled in x and y only.
    /// </summary>
    private static Renderer Layer(Mesh mesh, Material mat, Vector3 at, float size)
    {
        var go = new GameObject("IxvaVel_LensFx_Layer");
        go.transform.SetParent(_holder.transform, false);
        go.transform.localPosition = at;
        go.transform.localScale = new Vector3(size, size, 1);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return mr;
    }

    /// <summary>
    /// Sets up the URP transparent surface properties by hand: blend factors, no depth write and no
    /// culling, so the quad draws from either side over everything before it.
    /// </summary>
    private static Material Blended(Shader shader, BlendMode src, BlendMode dst, int queue, Texture tex)
    {
        var mat = new Material(shader) { name = "IxvaVel_LensFx", hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = queue };
        mat.SetFloat("_SrcBlend", (float)src);
        mat.SetFloat("_DstBlend", (float)dst);
        mat.SetFloat("_ZWrite", 0);
        mat.SetFloat("_Cull", (float)CullMode.Off);
        if (mat.HasProperty("_Surface"))
            mat.SetFloat("_Surface", 1f); // 1 = Transparent
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        if (tex != null) mat.SetTexture("_BaseMap", tex);
        mat.SetColor("_BaseColor", Color.white);
        return mat;
    }

    /// <summary>
    /// A unit square centred on the origin whose UVs span the whole texture, with normals pointing
    /// back toward the camera.
    /// </summary>
    private static Mesh Quad()
    {
        var mesh = new Mesh { name = "IxvaVel_LensFx_Quad", hideFlags = HideFlags.DontUnloadUnusedAsset };
        mesh.vertices = new Il2CppStructArray<Vector3>(new[]
        {
            new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
            new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0),
        });
        mesh.normals = new Il2CppStructArray<Vector3>(new[]
        {
            Vector3.back, Vector3.back, Vector3.back, Vector3.back,
        });
        mesh.uv = new Il2CppStructArray<Vector2>(new[]
        {
            new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
        });
        mesh.colors = new Il2CppStructArray<Color>(new[] { Color.white, Color.white, Color.white, Color.white });
        mesh.triangles = new Il2CppStructArray<int>(new[] { 0, 2, 1, 0, 3, 2 });
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Builds the flare card: one part per element, plus the starburst at the
    /// source. Everything starts hidden.</summary>
    private static void BuildFlare(Shader shader)
    {
        // Meshes are built once. The disc brightens toward a rim at 0.9 and then drops to black at
        // its edge, while the glow fades from a white centre.
        _burstMesh ??= BurstMesh();
        _circleMesh ??= Radial("Circle", null,
            (0f, Grey(0.55f)), (0.70f, Grey(0.6f)), (0.9f, Grey(0.85f)), (0.97f, Grey(0.5f)), (1f, Color.black));
        _glowMesh ??= Radial("Glow", null,
            (0f, Color.white), (0.2f, Grey(0.55f)), (0.45f, Grey(0.2f)), (0.7f, Grey(0.05f)), (1f, Color.black));

        _flareRoot = new GameObject("IxvaVel_LensFx_Flare");
        _flareRoot.transform.SetParent(_holder.transform, false);
        _flareRoot.transform.localPosition = new Vector3(0, 0, FlareDepth);
        // New transforms are made on every rebuild, but the part materials are reused.
        _parts = new Transform[Elements.Length];
        for (int i = 0; i < Elements.Length; i++)
        {
            _partMats[i] ??= Blended(shader, BlendMode.One, BlendMode.One, (int)RenderQueue.Overlay + 102, Texture2D.whiteTexture);
            _parts[i] = FlarePart(Elements[i].Look == Look.Circle ? _circleMesh : _glowMesh, _partMats[i]);
            // The mesh radius is 1, so the scale is the radius; the first Circle gets 0.085 × 1.2
            // = 0.102.
            float s = Elements[i].S * FlareDepth;
            // A Streak is stretched only along x, for example 0.62 × 1.2 = 0.744 long but only
            // 0.03 × 1.2 = 0.036 thick.
            _parts[i].localScale = Elements[i].Look == Look.Streak ? new Vector3(s, StreakWidth * 1.2f, 1) : new Vector3(s, s, 1);
        }
        _burstMat ??= Blended(shader, BlendMode.One, BlendMode.One, (int)RenderQueue.Overlay + 102, Texture2D.whiteTexture);
        _burst = FlarePart(_burstMesh, _burstMat);
        _burst.localScale = new Vector3(BurstSize * FlareDepth, BurstSize * FlareDepth, 1);
        // Starts hidden; Draw shows it once a source lies ahead.
        _flareRoot.SetActive(false);
    }

    /// <summary>
    /// Adds a mesh part at the flare root's origin; Draw moves it later.
    /// </summary>
    private static Transform FlarePart(Mesh mesh, Material mat)
    {
        var go = new GameObject("IxvaVel_LensFx_FlarePart");
        go.transform.SetParent(_flareRoot.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go.transform;
    }

    private static Color Grey(float v) => new Color(v, v, v, 1);

    /// <summary>An orange starburst: a radial glow with 46 seeded rays laid over it, each
    /// a bright core fanning out to a dark tip.</summary>
    private static Mesh BurstMesh()
    {
        var verts = new List<(Vector3, Color)>();
        var rng = new System.Random(4127);
        float R() => (float)rng.NextDouble();
        for (int i = 0; i < 46; i++)
        {
            float angle = R() * 6.2832f;
            // The product of two randoms biases reach short: from 0.22 up to 1, mostly near the
            // low end.
            float reach = 0.22f + 0.78f * R() * R();
            float half = 0.006f + R() * 0.012f;
            // Longer rays are dimmed by up to 40%, giving a brightness from 0.5 to 1 times (1 −
            // 0.4 × reach).
            float amber = (0.5f + 0.5f * R()) * (1f - reach * 0.4f);
            float cx = MathF.Cos(angle), cy = MathF.Sin(angle);
            var c = new Color(1 * amber, 0.62f * amber, 0.22f * amber, 1);
            var shade = new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, 1);
            var centre = new Vector3(0, 0, 0);
            var mid = new Vector3(cx * reach * 0.3f, cy * reach * 0.3f, 0);
            var tip = new Vector3(cx * reach, cy * reach, 0);
            // a and b lie on either side of mid, offset along the perpendicular (−sin, cos) by the
            // half width.
            var a = new Vector3(mid.x - cy * half, mid.y + cx * half, 0);
            var b = new Vector3(mid.x + cy * half, mid.y - cx * half, 0);
            verts.Add((centre, c));
            verts.Add((a, Color.black));
            verts.Add((mid, shade));
            verts.Add((centre, c));
            verts.Add((mid, shade));
            verts.Add((b, Color.black));
            verts.Add((mid, shade));
            verts.Add((a, Color.black));
            verts.Add((tip, Color.black));
            verts.Add((mid, shade));
            verts.Add((tip, Color.black));
            verts.Add((b, Color.black));
        }
        // The ray triangles are appended after the ringed glow, which runs from near white at the
        // centre through orange to black at radius 1.
        return Radial("Burst", verts,
            (0f, new Color(1f, 0.98f, 0.85f)),
            (0.06f, new Color(1f, 0.95f, 0.7f)),
            (0.1f, new Color(1f, 0.72f, 0.3f)),
            (0.16f, new Color(0.85f, 0.42f, 0.10f)),
            (0.3f, new Color(0.45f, 0.19f, 0.04f)),
            (0.55f, new Color(0.18f, 0.07f, 0.015f)),
            (0.8f, new Color(0.05f, 0.018f, 0.004f)),
            (1f, Color.black));
    }

    /// <summary>
    /// Builds a disc from concentric rings of 32 vertices, ring k's vertex i at index k·32 + i,
    /// joining each pair of neighbouring rings with two triangles per segment. A ring of radius 0
    /// collapses to the centre point. For example, 5 rings give 160 vertices and 256 triangles.
    /// </summary>
    private static Mesh Radial(string name, List<(Vector3 p, Color c)> extra, params (float r, Color c)[] rings)
    {
        var verts = new List<Vector3>();
        var cols = new List<Color>();
        var tris = new List<int>();
        const int Steps = 32;
        for (int ring = 0; ring < rings.Length; ring++)
            for (int i = 0; i < Steps; i++)
            {
                float a = i * Mathf.PI * 2 / Steps;
                float r = rings[ring].r;
                verts.Add(new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, 0));
                cols.Add(rings[ring].c);
            }
        for (int ring = 0; ring + 1 < rings.Length; ring++)
            for (int i = 0; i < Steps; i++)
            {
                // Wraps the last segment back to vertex 0, closing the ring.
                int j = (i + 1) % Steps;
                int a = ring * Steps + i, b = ring * Steps + j, c = a + Steps, d = b + Steps;
                tris.Add(a); tris.Add(d); tris.Add(b);
                tris.Add(a); tris.Add(c); tris.Add(d);
            }
        // Extra vertices become unindexed triangles, each three in a row, so their count must be a
        // multiple of three; BurstMesh adds 12 per ray.
        if (extra != null)
            foreach (var e in extra)
            {
                tris.Add(verts.Count);
                verts.Add(e.p);
                cols.Add(e.c);
            }
        var mesh = new Mesh { name = "IxvaVel_LensFx_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        mesh.vertices = new Il2CppStructArray<Vector3>(verts.ToArray());
        mesh.colors = new Il2CppStructArray<Color>(cols.ToArray());
        // All UVs are zero; with a plain white texture the look comes from the vertex colours.
        mesh.uv = new Il2CppStructArray<Vector2>(new Vector2[verts.Count]);
        mesh.triangles = new Il2CppStructArray<int>(tris.ToArray());
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    private static void UpdateGrime()
    {
        // Re-bakes only when the clamped amount changes by 0.001 or more, so each call is normally
        // a single comparison.
        float amt = Mathf.Clamp(LensFxMod.DirtAmount.Value, 0.25f, 2f);
        if (Mathf.Abs(amt - _grimeFor) < 0.001f) return;
        _grimeFor = amt;
        var px = new Color32[TexSize * TexSize];
        for (int i = 0; i < px.Length; i++)
        {
            // multiply layer: 0.5 is inert, darker and slightly warmer where dirty
            float d = 0.5f * (1f - Clamp01(_dirt[i] * amt) * 0.72f);
            px[i] = new Color32(Byte(d), Byte(d * 0.97f), Byte(d * 0.9f), 255);
        }
        // Frees the previous texture so repeated changes do not pile up textures.
        if (_grimeTex) UnityEngine.Object.Destroy(_grimeTex);
        _grimeTex = Bake(px);
        _grimeMat.SetTexture("_BaseMap", _grimeTex);
    }

    private static byte[] _bytes;

    /// A grey as the tube keeps it: mapped through the tube's own shading curve.
    private static byte Byte(float linear)
    {
        if (_bytes == null)
        {
            _bytes = new byte[256];
            for (int i = 0; i < 256; i++) _bytes[i] = (byte)(255f * NightVision.Intensifier.Shade(i / 255f) + 0.5f);
        }
        return _bytes[(int)(Clamp01(linear) * 255f + 0.5f)];
    }

    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    private static Texture2D Bake(Color32[] px)
    {
        // The side is the square root of the pixel count, 65536 giving 256.
        int n = (int)Mathf.Sqrt(px.Length);
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tex.SetPixels32(px);
        // No mipmaps; the second argument frees the CPU-side copy, so the pixels cannot be read
        // back afterwards.
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>Seeded procedural grime: soft patches of condensation, arcs of scratches,
    /// small grease rings, curved streaks and fine stipple, heavier toward the edges.
    /// 0 is clean.</summary>
    private static float[] DirtMap()
    {
        // The fixed seed makes the same dirt every run. Values only accumulate and can exceed 1;
        // UpdateGrime clamps them after scaling.
        var rng = new System.Random(8123);
        // UpdateGrime indexes it by TexSize·TexSize.
        var d = new float[TexSize * TexSize];
        float R() => (float)rng.NextDouble();
        void Add(int x, int y, float v)
        {
            // Drops writes that fall outside the texture, so shapes near the border are simply cut
            // off.
            if (x >= 0 && y >= 0 && x < TexSize && y < TexSize) d[y * TexSize + x] += v;
        }
        // Adds a rotated ellipse whose weight falls off as (1 − r²)², jittered to 60–100% per
        // texel. It scans the square of half-width max(rx, ry) around the centre.
        void Soft(float cx, float cy, float rx, float ry, float angle, float amount)
        {
            float reach = MathF.Max(rx, ry), cs = MathF.Cos(angle), sn = MathF.Sin(angle);
            for (int y = (int)(cy - reach); y <= cy + reach; y++)
                for (int x = (int)(cx - reach); x <= cx + reach; x++)
                {
                    float u = ((x - cx) * cs + (y - cy) * sn) / rx, v = (-(x - cx) * sn + (y - cy) * cs) / ry;
                    float f = 1 - (u * u + v * v);
                    if (f > 0) Add(x, y, amount * f * f * (0.6f + 0.4f * R()));
                }
        }
        for (int i = 0; i < 26; i++) // dust: small patches of soft condensation
            Soft(R() * TexSize, R() * TexSize, 12 + R() * 42, 6 + R() * 18, R() * 6.28f, 0.05f + R() * 0.11f);
        for (int n = 0; n < 3; n++) // scratches: nested arcs
        {
            float sx = R() * TexSize, sy = R() * TexSize;
            // Nine arcs, with radii from 3 to 21.4 in steps of 2.3, each spanning 3.6 radians from
            // angle 2.5 and squashed to 0.8 in x. The angle step 1.2/reach keeps texels about 1.2
            // apart on any radius.
            for (float reach = 3f; reach < 22f; reach += 2.3f)
                for (float a = 0; a < 3.6f; a += 1.2f / reach)
                    Add((int)(sx + MathF.Cos(a + 2.5f) * reach * 0.8f), (int)(sy + MathF.Sin(a + 2.5f) * reach), 0.13f);
        }
        for (int ring = 0; ring < 16; ring++) // small grease rings
        {
            float lx = R() * TexSize, ly = R() * TexSize, radius = 2 + R() * 7;
            // The angle step 0.7/radius puts texels about 0.7 apart whatever the ring's size.
            for (float r = 0; r < 6.28f; r += 0.7f / radius)
                Add((int)(lx + MathF.Cos(r) * radius), (int)(ly + MathF.Sin(r) * radius), 0.3f);
        }
        // streaks: curved ribbons of grease, twelve of them
        for (int n = 0; n < 12; n++)
        {
            float px = R() * TexSize, py = R() * TexSize;
            float head = R() * 6.28f, len = 25 + R() * 90, bend = (R() - 0.5f) * 0.012f;
            // Walks one texel per step for 25 to 115 steps, turning the heading by the same small
            // bend (at most 0.006 radians) each step, so every streak is a gentle curve.
            for (float s = 0; s < len; s++)
            {
                Add((int)px, (int)py, 0.32f);
                px += MathF.Cos(head);
                py += MathF.Sin(head);
                head += bend;
            }
        }
        // stipple the condensation: noise to average across, not structure to see
        for (int i = 0; i < 900; i++)
        {
            // R()·R() biases radii small, from 0.6 up to 3.2 texels.
            float r = 0.6f + R() * R() * 2.6f;
            Soft(R() * TexSize, R() * TexSize, r, r, 0, 0.5f + R() * 0.5f);
        }
        for (int y = 0; y < TexSize; y++)
            for (int x = 0; x < TexSize; x++)
            {
                // Maps texel coordinates onto −1..1.
                float vx = x / 255f * 2 - 1, vy = y / 255f * 2 - 1;
                // A vignette: the centre keeps 0.6 of its dirt, the edge midpoints and corners
                // 1.2, since the squared radius is clamped at 1.
                d[y * TexSize + x] *= 0.6f + 0.6f * Clamp01(vx * vx + vy * vy);
            }
        return d;
    }

    /// <summary>
    /// The raw dirt map, made once and shared by the glint texture and each grime bake.
    /// </summary>
    private static float[] _dirt;

    private static GameObject _flareRoot;
    private static Transform _burst;
    private static Transform[] _parts;
    /// <summary>
    /// _nextScan is the game time of the next Scan; _shown is the smoothed flare reading.
    /// </summary>
    private static float _nextScan, _shown;
    /// <summary>
    /// The last world direction with a reading, kept so the flare can fade out in place.
    /// </summary>
    private static Vector3 _lastDir;
    /// <summary>
    /// Round-robin index into _sources for CheckSight.
    /// </summary>
    private static int _nextCheck;

    internal static void Tick()
    {
        bool flareOn = LensFxMod.Flare.Value, dirtOn = LensFxMod.Dirt.Value;
        // With both effects off, deactivating the holder hides everything and keeps the built
        // objects for later.
        if (!flareOn && !dirtOn)
        {
            if (_holder && _holder.activeSelf) _holder.SetActive(false);
            return;
        }
        var head = BoneLib.Player.Head;
        if (!head || !Ensure()) return;
        if (!_holder.activeSelf) _holder.SetActive(true);

        float flareK = 0f;
        if (flareOn) flareK = UpdateFlare(head);
        else if (_flareRoot.activeSelf) _flareRoot.SetActive(false);

        if (_grime.enabled != dirtOn) _grime.enabled = dirtOn;
        if (dirtOn) UpdateGrime();
        bool glintOn = dirtOn && flareK > 0.02f;
        if (_glint.enabled != glintOn) _glint.enabled = glintOn;
        if (glintOn)
        {
            // the dirt lights up faintly while the flare shows
            float s = Mathf.Min(flareK, 1f) * 0.25f * Mathf.Clamp(LensFxMod.DirtAmount.Value, 0.25f, 2f);
            _glintMat.SetColor("_BaseColor", new Color(s, s, s, 1));
        }
    }

    /// <summary>Anchors the flare on the strongest visible light. The last direction is
    /// kept while the flare fades out.</summary>
    private static float UpdateFlare(Transform head)
    {
        if (Time.time >= _nextScan) Scan(head.position);
        CheckSight(head.position);
        // The holder's parent is the headset camera, used as the view for Facing and for the local
        // direction Draw needs.
        var parent = _holder.transform.parent;
        var dir = Vector3.zero;
        float reading = 0f;
        foreach (var s in _sources) Consider(s, head.position, parent, ref dir, ref reading);
        if (_sun != null) Consider(_sun, head.position, parent, ref dir, ref reading);
        // Without any reading, _lastDir keeps the previous direction so the fading flare stays
        // put.
        if (reading > 0f) _lastDir = dir.normalized;
        // It rises fast, halfway toward the reading each call (0 → 0.4 → 0.6 for a reading of
        // 0.8), and falls at 3 per second, so 0.6 fades out in 0.2 s.
        _shown = reading > _shown ? Mathf.Lerp(_shown, reading, 0.5f) : Mathf.MoveTowards(_shown, reading, Time.deltaTime * 3);
        float flareK = _shown * Mathf.Clamp(LensFxMod.FlareStrength.Value, 0.25f, 3f);
        if (flareK <= 0.01f)
        {
            if (_flareRoot.activeSelf) _flareRoot.SetActive(false);
            return 0f;
        }

        Draw(parent.InverseTransformDirection(_lastDir), flareK);
        return flareK;
    }

    /// How near the view centre the direction `to` lies: 0 off to the side, 1 straight ahead.
    private static float Facing(Vector3 to, Transform cam)
    {
        // Dot 0.97 is about 14° off centre and 0.55 about 57°: full strength inside the first,
        // none beyond the second, eased between.
        return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.55f, 0.97f, Vector3.Dot(cam.forward, to.normalized)));
    }

    /// Takes the source as the best so far if its reading is higher: intensity, falloff
    /// with distance, the spot cone, line of sight and how near the view centre it is.
    private static void Consider(Source s, Vector3 from, Transform cam, ref Vector3 best, ref float bestI)
    {
        var l = s.L;
        if (l == null || !l.isActiveAndEnabled || s.Seen <= 0f) return;
        Vector3 dir;
        float i;
        if (l.type == LightType.Directional)
        {
            // A directional light shines along its forward, so the direction to it is the reverse.
            dir = -l.transform.forward;
            i = Mathf.Clamp01(l.intensity * 0.4f);
        }
        else
        {
            dir = l.transform.position - from;
            float d = dir.magnitude;
            if (d >= l.range * 2f) return;
            // The reading falls linearly to zero at twice the range: range 10 at distance 5 keeps
            // 0.75, so intensity 2 gives 0.8 × 0.75 = 0.6.
            i = Mathf.Clamp01(l.intensity * 0.4f) * (1f - d / (l.range * 2f));
            // Skips a spot light when the viewer lies outside its cone, judged by the angle
            // between its forward and the light-to-viewer direction.
            if (l.type == LightType.Spot && Vector3.Angle(l.transform.forward, -dir) > l.spotAngle * 0.5f) return;
        }
        i *= s.Seen * Facing(dir, cam);
        // A strict comparison keeps the earlier source on ties, and the sun, considered last, wins
        // only when strictly brighter.
        if (i <= bestI) return;
        bestI = i;
        best = dir;
    }

    /// Collects the brightest directional light and the nearest point and spot lights.
    private static void Scan(Vector3 from)
    {
        // Schedules the next scan first, then rebuilds both lists while keeping each surviving
        // light's Seen value.
        _nextScan = Time.time + ScanEvery;
        var old = new List<Source>(_sources);
        var oldSun = _sun;
        _sources.Clear();
        _sun = null;
        var near = new List<Light>();
        foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
        {
            if (l == null || !l.isActiveAndEnabled) continue;
            if (l.type == LightType.Directional)
            {
                // A sun that is new or changed starts fully seen; new point and spot lights start
                // unseen and fade in through CheckSight.
                if (_sun == null || l.intensity > _sun.L.intensity) _sun = new Source { L = l, Seen = oldSun != null && oldSun.L == l ? oldSun.Seen : 1f };
            }
            else if (l.type == LightType.Point || l.type == LightType.Spot) near.Add(l);
        }
        // Sorted by squared distance from the head, then only the MaxLights nearest are kept.
        near.Sort((a, b) => (a.transform.position - from).sqrMagnitude.CompareTo((b.transform.position - from).sqrMagnitude));
        for (int i = 0; i < near.Count && i < MaxLights; i++) _sources.Add(new Source { L = near[i], Seen = old.Find(s => s.L == near[i])?.Seen ?? 0f });
    }

    private static void CheckSight(Vector3 from)
    {
        float rate = Time.deltaTime * 6;
        // two a frame, so every source is rechecked within a few frames
        for (int k = 0; k < 2 && _sources.Count > 0; k++)
        {
            // The modulo also keeps the index in range after a rescan shrinks the list.
            _nextCheck = (_nextCheck + 1) % _sources.Count;
            var s = _sources[_nextCheck];
            if (s.L == null) continue;
            var d = s.L.transform.position - from;
            // The ray starts 0.3 from the head and ends 0.1 short of the light, so colliders at
            // either end do not block it. Mask ~4 excludes layer 2, and triggers are ignored.
            bool seen = !Physics.Raycast(from + d.normalized * 0.3f, d.normalized,
                Mathf.Max(0, d.magnitude - 0.4f), ~4, QueryTriggerInteraction.Ignore);
            // Each source is visited only every Count/2 frames, so the step is scaled by Count/2.
            // With 16 sources, one visit every 8 frames moves 6 × dt × 8, the same pace as 6 per
            // second checked every frame.
            s.Seen = Mathf.MoveTowards(s.Seen, seen ? 1f : 0f, rate * _sources.Count * 0.5f);
        }
        if (_sun?.L != null)
        {
            // The sun is tested every frame with a 500-unit ray toward it, fading at 6 per second.
            bool seen = !Physics.Raycast(from, -_sun.L.transform.forward, 500f, ~4, QueryTriggerInteraction.Ignore);
            _sun.Seen = Mathf.MoveTowards(_sun.Seen, seen ? 1f : 0f, rate);
        }
    }

    /// <summary>Places the burst where the direction to the source meets the flare card,
    /// and the parts along the line from there through the view centre.</summary>
    private static void Draw(Vector3 dir, float strength)
    {
        // A source behind the view or nearly side-on (local z below 0.05) cannot be projected onto
        // the card, so the flare hides.
        if (dir.z < 0.05f)
        {
            if (_flareRoot.activeSelf) _flareRoot.SetActive(false);
            return;
        }
        if (!_flareRoot.activeSelf) _flareRoot.SetActive(true);
        // Projects onto the card at FlareDepth: a direction of (0.3, 0.1, 0.95) lands at (0.379,
        // 0.126).
        float px = dir.x / dir.z * FlareDepth, py = dir.y / dir.z * FlareDepth;
        _burst.localPosition = new Vector3(px, py, 0);
        _burstMat.SetColor("_BaseColor", new Color(strength, strength, strength, 1));
        for (int i = 0; i < Elements.Length; i++)
        {
            var e = Elements[i];
            // Each part sits at T·p plus X times p turned 90° (−py, px): T 1 is on the source, 0
            // at the view centre, and negative values lie on the far side.
            _parts[i].localPosition = new Vector3(px * e.T - py * e.X, py * e.T + px * e.X, 0);
            if (e.Look == Look.Streak) _parts[i].localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(py, px) * Mathf.Rad2Deg);
            // The strength can exceed 1, up to 3 times the shown reading, which brightens the
            // additive parts further.
            _partMats[i].SetColor("_BaseColor", new Color(e.C.r * strength, e.C.g * strength, e.C.b * strength, 1));
        }
    }

    /// <summary>
    /// StreakWidth sets a streak's thickness before the 1.2 factor; BurstSize is the burst's radius
    /// as a fraction of the card distance.
    /// </summary>
    private const float
        StreakWidth = 0.03f,
        BurstSize = 0.42f;
}
