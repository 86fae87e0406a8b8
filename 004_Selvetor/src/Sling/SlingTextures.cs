/*
 * Generates a 128×512 colour texture and a matching normal map for each sling style, caches both,
 * and binds them to materials. Make fills every pixel: columns 0–63 come from Webbing and 64–127
 * from Pad, either of which may defer to Leather, and all of them use Rib and Noise to produce a
 * colour and a height. The heights are then differentiated into the normal map. Get and Normal
 * build lazily, and Apply pushes the pair and the style's smoothness into a material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sling;

// Procedural textures for the sling. The left half of the texture is the
// webbing strap, the right half the pad.
internal static class SlingTextures
{
    private const int W = 128;
    private const int H = 512;
    private const int Half = 64;

    // UV bands of the webbing and pad halves
    internal const float WebU0 = 0.015625f;
    internal const float WebU1 = 0.484375f;
    internal const float PadU0 = 0.515625f;
    internal const float PadU1 = 0.984375f;

    /// <summary>
    /// Make fills both caches together, so a missing or destroyed entry in either one rebuilds the
    /// pair.
    /// </summary>
    private static readonly Dictionary<SlingStyle, Texture2D> _color = new();
    private static readonly Dictionary<SlingStyle, Texture2D> _normal = new();

    // leather: rich smooth brown. Green and black gets a striped core.
    private static Palette Colors(SlingStyle style) => style switch
    {
        SlingStyle.Leather => new Palette
        {
            Web = new Color(0.38f, 0.21f, 0.10f), Edge = new Color(0.24f, 0.13f, 0.06f),
            Stitch = new Color(0.84f, 0.74f, 0.54f),
            Pad = new Color(0.33f, 0.18f, 0.09f), Rim = new Color(0.22f, 0.12f, 0.06f),
            PadStitch = new Color(0.84f, 0.74f, 0.54f), Leather = true,
        },
        SlingStyle.GreenAndBlack => new Palette
        {
            Web = new Color(0.30f, 0.35f, 0.19f), Edge = new Color(0.06f, 0.06f, 0.06f),
            Stitch = new Color(0.40f, 0.45f, 0.27f),
            Stripe = new Color(0.06f, 0.06f, 0.06f), Stripes = true,
            Pad = new Color(0.075f, 0.075f, 0.075f), Rim = new Color(0.27f, 0.32f, 0.17f),
            PadStitch = new Color(0.40f, 0.45f, 0.27f),
        },
        SlingStyle.OliveGreen => new Palette
        {
            Web = new Color(0.35f, 0.38f, 0.26f), Edge = new Color(0.28f, 0.31f, 0.20f),
            Stitch = new Color(0.45f, 0.48f, 0.34f),
            Pad = new Color(0.33f, 0.36f, 0.24f), Rim = new Color(0.27f, 0.30f, 0.20f),
            PadStitch = new Color(0.44f, 0.47f, 0.33f),
        },
        SlingStyle.Black => new Palette
        {
            Web = new Color(0.115f, 0.115f, 0.12f), Edge = new Color(0.06f, 0.06f, 0.065f),
            Stitch = new Color(0.27f, 0.27f, 0.28f),
            Pad = new Color(0.105f, 0.105f, 0.11f), Rim = new Color(0.06f, 0.06f, 0.065f),
            PadStitch = new Color(0.27f, 0.27f, 0.28f),
        },
        // tan
        _ => new Palette
        {
            Web = new Color(0.60f, 0.50f, 0.34f), Edge = new Color(0.49f, 0.40f, 0.27f),
            Stitch = new Color(0.69f, 0.60f, 0.44f),
            Pad = new Color(0.56f, 0.46f, 0.31f), Rim = new Color(0.46f, 0.38f, 0.25f),
            PadStitch = new Color(0.68f, 0.59f, 0.43f),
        },
    };

    // how glossy the surface is; the default style gets the higher sheen
    internal static float Smoothness(SlingStyle style)
        => style != default(SlingStyle) ? 0.16f : 0.42f;

    internal static Texture2D Get(SlingStyle style)
    {
        // The == null test also catches textures Unity has destroyed; Make replaces both entries,
        // so the lookup after it always succeeds.
        if (!_color.TryGetValue(style, out var t) || t == null) Make(style);
        return _color[style];
    }

    internal static Texture2D Normal(SlingStyle style)
    {
        if (!_normal.TryGetValue(style, out var t) || t == null) Make(style);
        return _normal[style];
    }

    // Applies color and surface response to any URP Lit-compatible material.
    internal static void Apply(Material m, SlingStyle style)
    {
        if (m == null) return;
        var color = Get(style);
        // A white base colour leaves the texture untinted; both _BaseMap and _MainTex are set so
        // either property name picks it up, and any property the shader lacks is skipped.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", color);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", color);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Smoothness(style));
        if (m.HasProperty("_BumpMap"))
        {
            m.SetTexture("_BumpMap", Normal(style));
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
            // URP Lit samples _BumpMap only when this keyword is enabled.
            m.EnableKeyword("_NORMALMAP");
        }
    }

    private static void Make(SlingStyle style)
    {
        var pal = Colors(style);
        var px = new Color32[W * H];
        // Height per pixel, kept alongside the colour so the normal pass below can differentiate
        // it.
        var h = new float[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                Color c;
                float g;
                if (x < Half) Webbing(pal, x, y, out c, out g);
                else Pad(pal, x - Half, y, out c, out g);
                // Alpha is forced opaque; palette colours scaled above 1 are clamped by the
                // Color32 conversion.
                c.a = 1f;
                px[y * W + x] = c;
                h[y * W + x] = g;
            }
        var t = new Texture2D(W, H, TextureFormat.RGBA32, true)
        {
            name = "Sling_" + style,
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        t.SetPixels32(px);
        // Builds the mip chain, then marks the texture no longer readable so the CPU copy is
        // released.
        t.Apply(true, true);
        _color[style] = t;

        var n = new Color32[W * H];
        const float strength = 2.2f;
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Horizontal neighbours are clamped to the pixel's own half, so the strap/pad
                // boundary never produces a false slope; at x = 63 the right neighbour is 63
                // itself, not pad column 64.
                int x0 = x < Half ? 0 : Half, x1 = x < Half ? Half - 1 : W - 1;
                int xm = x > x0 ? x - 1 : x, xp = x < x1 ? x + 1 : x;
                // Vertical neighbours wrap, matching the Repeat wrap mode so the bumps tile along
                // the strap length.
                int ym = (y + H - 1) % H, yp = (y + 1) % H;
                float dx = (h[y * W + xm] - h[y * W + xp]) * strength;
                // The slope along v is halved. The normal (dx, dy, 1) is normalized and packed
                // from -1..1 into 0..255, so a flat pixel becomes (127, 127, 255).
                float dy = (h[ym * W + x] - h[yp * W + x]) * strength * 0.5f;
                float len = Mathf.Sqrt(dx * dx + dy * dy + 1f);
                n[y * W + x] = new Color32(
                    (byte)((dx / len * 0.5f + 0.5f) * 255),
                    (byte)((dy / len * 0.5f + 0.5f) * 255),
                    (byte)((1f / len * 0.5f + 0.5f) * 255), 255);
            }
        // The fifth argument marks the normal map as linear, so the encoded vectors get no sRGB
        // conversion.
        var nt = new Texture2D(W, H, TextureFormat.RGBA32, true, true)
        {
            name = "Sling_" + style + "_Normal",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        nt.SetPixels32(n);
        nt.Apply(true, true);
        _normal[style] = nt;
    }

    // webbing strap x in 0..63, mapped to UV 0.015625..0.484375
    private static void Webbing(in Palette pal, int x, int y, out Color c, out float h)
    {
        // Pixel centre mapped across the half: x = 0 gives u ≈ 0.008 and x = 63 gives u ≈ 0.992.
        float u = (x + 0.5f) / Half;
        float dEdge = Mathf.Min(u, 1f - u); // distance to nearest edge
        if (pal.Leather)
        {
            Leather(pal.Web, pal.Edge, pal.Stitch, x, y, u, 0.15f, out c, out h);
            return;
        }
        // woven webbing: ribbed edge, diagonal weave in the body
        if (dEdge < 0.085f)
        {
            // The edge rib covers columns 0–4 and 59–63 (dEdge < 0.085); Rib(y / 4) gives one
            // ridge every 4 rows, and height drops toward the outer edge.
            float rib = Rib(y / 4f);
            c = pal.Edge * (0.82f + 0.3f * rib);
            h = 0.62f + 0.22f * rib - (0.085f - dEdge) * 1.6f;
        }
        else
        {
            // The rib phase advances one period per 8 columns or 16 rows, which gives diagonal
            // ridges.
            float rib = Rib((x + y * 0.5f) / 8f);
            // two noise octaves: fine nap plus a gentle coarser mottle
            float nz = Noise(x, y) * 0.5f + Noise(x / 2, y / 3) * 0.5f;
            // Striped styles swap the core colour where |u - 0.5| < 0.075, which is columns 27–36.
            var core = pal.Stripes && Mathf.Abs(u - 0.5f) < 0.075f ? pal.Stripe : pal.Web;
            c = core * (0.72f + 0.42f * rib + (nz - 0.5f) * 0.12f);
            h = 0.25f + 0.55f * rib + (nz - 0.5f) * 0.1f;
            if (dEdge < 0.11f) h -= (0.11f - dEdge) * 6f; // sunken seam
        }
        // stitches: thread dashes down both inset lines
        if (Mathf.Abs(dEdge - 0.125f) < 0.022f && y % 16 < 10)
        {
            // The stitch test hits columns 7–8 and 55–56 (dEdge within 0.022 of 0.125), drawn 10
            // rows on and 6 off, and it overrides the colour and height set before it.
            c = pal.Stitch * (0.9f + 0.15f * Rib((y % 16) / 10f));
            h = 0.95f;
        }
    }

    // pad: x in 0..63, mapped to UV 0.515625..0.984375
    private static void Pad(in Palette pal, int x, int y, out Color c, out float h)
    {
        float u = (x + 0.5f) / Half;
        float dEdge = Mathf.Min(u, 1f - u);
        // Computed up front because the rim band below reuses it for both woven and leather pads.
        float nz = Noise(x, y) * 0.6f + Noise(x / 2, y / 2) * 0.4f;
        if (pal.Leather)
        {
            Leather(pal.Pad, pal.Rim, pal.PadStitch, x, y, u, 0.08f, out c, out h);
        }
        else
        {
            // woven pad: flat base with fine noise
            c = pal.Pad * (0.9f + (nz - 0.5f) * 0.14f);
            h = 0.5f + (nz - 0.5f) * 0.08f;
        }

        // Sunken band outline on woven pads.
        float lu = pal.Leather ? 9f : (u - 0.5f) / 0.3f; // along (u around 0.5)
        // lg is negative inside a rounded outline, zero on it and positive outside. lv uses y % W,
        // so the outline repeats every 128 rows along v.
        float lv = ((y % W) - 64f) / 52f; // across (v), -1..1
        float lg = Mathf.Max(Mathf.Abs(lu), Mathf.Abs(lv) * 0.9f + Mathf.Abs(lu) * 0.45f) - 1f;
        float dl = Mathf.Abs(lg);
        // Outside the outline but near the centre line, a bar forms whose edges at |lu| = 0.16 are
        // also sunk.
        bool spreadBar = !pal.Leather && lg > 0f && Mathf.Abs(lu) < 0.16f;
        if (!pal.Leather)
        {
            // shadow + sunken band
            if (dl < 0.07f || (spreadBar && Mathf.Abs(Mathf.Abs(lu) - 0.16f) < 0.07f))
            {
                // Within 0.07 of the outline or of a bar edge, the colour is darkened by about a
                // third and the height pushed down.
                c *= 0.68f;
                h -= 0.32f;
            }
            else if (lg < 0f)
            {
                // slightly raised inside the band
                c *= 1.08f;
                h += 0.22f * Mathf.Clamp01(-lg * 6f);
            }
        }
        // outer rim band
        if (dEdge < 0.1f)
        {
            // The rim overrides all earlier pad colour: ring rises from 0 at the edge to 1 at
            // dEdge = 0.1, so height goes from 0.35 up to 0.9.
            float ring = Mathf.Sin(dEdge / 0.1f * Mathf.PI * 0.5f);
            c = pal.Rim * (0.75f + 0.3f * ring + (nz - 0.5f) * 0.1f);
            h = 0.35f + 0.55f * ring;
        }
        // stitch ring
        if (Mathf.Abs(dEdge - 0.13f) < 0.022f && y % 16 < 10)
        {
            // The stitch ring covers dEdge 0.108–0.152, just inside the rim band, and is applied
            // last so it wins.
            c = pal.PadStitch * (0.9f + 0.15f * Rib((y % 16) / 10f));
            h = 0.95f;
        }
    }

    private static void Leather(Color baseColor, Color edgeColor, Color stitch,
        int x, int y, float u, float stitchAt,
        out Color c, out float h)
    {
        // The weights 0.55 + 0.25 + 0.2 sum to 1, so nz stays in 0..1 and the colour scales from
        // 0.8 to 1.12 of the base.
        float nz = Noise(x / 3, y / 3) * 0.55f + Noise(x, y) * 0.25f
                 + Noise(x / 7, y / 9) * 0.2f; // soft mottle
        c = baseColor * (0.8f + nz * 0.32f);
        h = 0.5f + (nz - 0.5f) * 0.25f;
        float dEdge = Mathf.Min(u, 1f - u);
        if (dEdge < 0.08f)
        {
            // dyed-through edge band
            c = Color.Lerp(edgeColor, c, dEdge / 0.08f);
            // The edge colour fades into the body over the outer 0.08 of the width while the
            // surface bevels down.
            h -= (0.08f - dEdge) * 3f;
        }
        // saddle stitch marks
        if (Mathf.Abs(dEdge - stitchAt) < 0.022f && y % 16 < 10)
        {
            c = stitch * (0.88f + 0.15f * nz);
            h = 0.85f;
        }
    }

    // smooth 0..1 cycle
    private static float Rib(float t)
    {
        // Only the fractional part is used, so Rib repeats with period 1: it is 0 at each integer
        // and 1 at each half.
        float s = Mathf.Sin((t - Mathf.Floor(t)) * Mathf.PI);
        return s * s;
    }

    // integer hash, 0..1, tileable across the wrap and both halves
    private static float Noise(int x, int y)
    {
        // Wrapping the inputs keeps the hash periodic in W and H, matching the texture size.
        x %= W; y %= H;
        uint n = (uint)(x * 374761393 + y * 668265263);
        n = (n ^ (n >> 13)) * 1274126177;
        // Dividing by the largest uint maps the hash to 0..1 inclusive.
        return (n ^ (n >> 16)) / 4294967295f;
    }

    private struct Palette
    {
        public Color Web, Edge, Stitch, Stripe, Pad, Rim, PadStitch;
        public bool Leather, Stripes;
    }
}
