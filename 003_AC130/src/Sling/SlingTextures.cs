using UnityEngine;

namespace Sling
{
    /// <summary>Procedural sling textures. The look presets shipped with the
    /// mod -- cream webbing, leather, green and black, olive drab webbing,
    /// black webbing -- built once per style as RGBA pixel data and cached.</summary>
    internal static class SlingTextures
    {
        /// <summary>
        /// Keyed by style; a cached texture that Unity has since destroyed compares equal to null
        /// and is rebuilt.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<SlingStyle, Texture2D> _cache = new System.Collections.Generic.Dictionary<SlingStyle, Texture2D>();
        private const int Width = 64;
        private const int Height = 256;

        /// <summary>How glossy each preset's surface is. Leather reads best
        /// glossy; the webbing presets read best matte.</summary>
        internal static float Smoothness(SlingStyle style) { return style == SlingStyle.Leather ? 0.40f : 0.12f; }

        internal static Texture2D Get(SlingStyle style)
        {
            if (_cache.TryGetValue(style, out var cached) && cached != null) return cached;
            var pixels = new Color32[Width * Height];
            for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
            {
                // Sample at texel centres, so u and v run from 0.5/Width up to just under 1, never
                // exactly 0 or 1.
                float u = (x + 0.5f) / Width, v = (y + 0.5f) / Height;
                pixels[y * Width + x] = style switch
                {
                    SlingStyle.Leather => Leather(x, y, u, v),
                    SlingStyle.GreenAndBlack => GreenAndBlack(x, y, u),
                    SlingStyle.OliveGreen => Webbing(x, y, u, new Color(0.29f, 0.33f, 0.19f)),
                    SlingStyle.Black => Webbing(x, y, u, new Color(0.07f, 0.07f, 0.075f)),
                    _ => Webbing(x, y, u, new Color(0.55f, 0.45f, 0.30f)),
                };
            }
            // Mipmaps on, so the repeating strap pattern stays stable at a distance.
            var tex = new Texture2D(Width, Height, TextureFormat.RGBA32, true);
            tex.name = "Sling_" + style;
            // Repeat wrap is needed because the ribbon's V coordinate grows with strap length and
            // runs past 1.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 2;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.SetPixels32(pixels);
            // updateMipmaps=true bakes the mip chain out of the still-resident
            // source pixels; makeNoLongerReadable=true then frees that CPU-side
            // copy.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            _cache[style] = tex;
            return tex;
        }

        /// <summary>Brownish mottled leather: broad grain, darkened edges and
        /// a dashed stitch line just inside each edge. Cheap value noise
        /// seeded per texel.</summary>
        private static Color32 Leather(int x, int y, float u, float v)
        {
            var c = new Color(0.36f, 0.20f, 0.10f);
            // Broad grain plus fine grain.
            float grain = Noise(x / 3, y / 3) * 0.6f + Noise(x, y) * 0.4f;
            // Grain is 0..1, so brightness ranges from 0.82 to 1.12 of the base colour.
            c *= 0.82f + grain * 0.3f;
            // Darker border band at each edge.
            float edge = Mathf.Min(u, 1f - u);
            // Multiplier rises from 0.6 at the very edge to about 0.92 at edge 0.08, so the band
            // fades in and has no hard seam.
            if (edge < 0.08f) c *= 0.6f + edge * 4f;
            // Dashed stitch line running the full length just inside each edge.
            if ((Mathf.Abs(u - 0.14f) < 0.025f || Mathf.Abs(u - 0.86f) < 0.025f) && y % 16 < 9)
                c = new Color(0.78f, 0.70f, 0.52f);
            return Finish(c);
        }

        /// <summary>Olive strap field with black panels along both edges and
        /// a black stripe down the middle.</summary>
        private static Color32 GreenAndBlack(int x, int y, float u)
        {
            var olive = new Color(0.27f, 0.32f, 0.17f);
            var black = new Color(0.05f, 0.05f, 0.05f);
            bool panel = u < 0.16f || u > 0.84f || Mathf.Abs(u - 0.5f) < 0.07f;
            return Webbing(x, y, u, panel ? black : olive);
        }

        /// <summary>Plain nylon webbing: a faint checker weave and darker
        /// selvedge edges.</summary>
        private static Color32 Webbing(int x, int y, float u, Color baseColor)
        {
            // A 2x2-texel checker alternates 1.06 and 0.92, with up to plus or minus 0.04 of noise
            // added.
            float weave = ((x / 2 + y / 2) % 2 == 0 ? 1.06f : 0.92f) + (Noise(x, y) - 0.5f) * 0.08f;
            if (u < 0.05f || u > 0.95f) weave *= 0.75f;
            return Finish(baseColor * weave);
        }

        private static Color32 Finish(Color c)
        {
            // Forces the strap fully opaque whatever the colour arithmetic left in alpha.
            c.a = 1f;
            return c;
        }

        private static float Noise(int x, int y)
        {
            // Coordinates wrap at the texture size, so Leather's x/3 and y/3 inputs also stay in
            // range.
            int n = (x % Width) * 374761393 + (y % Height) * 668265263;
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            // Dividing the unsigned hash by 2^32 maps it into [0, 1).
            return ((uint)(n ^ (int)((uint)n >> 16))) / 4294967296f;
        }
    }
}
