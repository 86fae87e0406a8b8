// Stand-in for UnityEngine (engine): textures that hold their pixels, render textures, and PNG loading.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    // Pixels are stored row by row from the bottom row up, as the engine does.
    public class Texture : Object
    {
        internal Color32[] Px = new Color32[0];
        internal int W, H;

        public int width => W;
        public int height => H;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void Alloc(int w, int h) { W = w; H = h; Px = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mip chain and linear arguments are ignored, so every texture keeps Color32
        /// pixels whatever format Unity would store it in.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Alloc(width, height);
        }

        static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; Array.Fill(_white.Px, new Color32(255, 255, 255, 255)); }
                return _white;
            }
        }

        public Il2CppStructArray<Color32> GetPixels32() => (Color32[])Px.Clone();

        public void SetPixels32(Il2CppStructArray<Color32> colors) => SetPixels32(colors, 0);
        public void SetPixels32(Il2CppStructArray<Color32> colors, int miplevel)
        {
            var c = (Color32[])colors;
            if (c.Length != Px.Length) throw new ArgumentException($"Texture '{name}': SetPixels32 needs {Px.Length} pixels, got {c.Length}");
            Array.Copy(c, Px, c.Length);
        }

        // Mipmaps and the GPU copy don't exist here; the pixels stay readable.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height) { Alloc(width, height); return true; }

        // Copies from the active render texture; the source rectangle is in its pixels, bottom-left origin.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active;
            // With no active render texture nothing is copied, whereas Unity reads from the screen
            // in that case.
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    // Pixels that fall outside either texture are skipped silently, where Unity
                    // reports an out-of-bounds read.
                    if (sx < src.W && sy < src.H && dx < W && dy < H) Px[dy * W + dx] = src.Px[sy * src.W + sx];
                }
        }

        // Raw data in the RGBA32 layout: four bytes a pixel.
        public void LoadRawTextureData(IntPtr data, int size)
        {
            var b = new byte[size];
            Marshal.Copy(data, b, 0, size);
            LoadRawTextureData(b);
        }
        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            var b = (byte[])data;
            if (b.Length < Px.Length * 4) throw new ArgumentException($"Texture '{name}': not enough data for LoadRawTextureData");
            for (int i = 0; i < Px.Length; i++) Px[i] = new Color32(b[i * 4], b[i * 4 + 1], b[i * 4 + 2], b[i * 4 + 3]);
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Alloc(width, height);
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        internal bool Created;
        public bool Create() => Created = true;
        public void Release() => Created = false;

        /// <summary>
        /// Each call makes a new render texture, whereas Unity pools temporaries and may hand back
        /// a released one of the same size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); Destroy(temp); } }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            Color32[] px; int w, h;
            // Only PNG is decoded here, so JPG data returns false, unlike Unity, which loads both.
            try { (px, w, h) = Png.Decode(data); }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is EndOfStreamException) { return false; }
            tex.Reinitialize(w, h);
            Array.Copy(px, tex.Px, px.Length);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    // 8-bit PNG: grey, grey+alpha, RGB, RGBA and palette; not interlaced.
    static class Png
    {
        static int BE(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

        internal static (Color32[] px, int w, int h) Decode(byte[] d)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) throw new InvalidDataException("not a PNG");
            int w = 0, h = 0, type = 0, pos = 8;
            byte[] plte = null, trns = null;
            var idat = new MemoryStream();
            while (pos + 8 <= d.Length)
            {
                int len = BE(d, pos);
                string kind = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                int at = pos + 8;
                if (kind == "IHDR")
                {
                    w = BE(d, at); h = BE(d, at + 4); type = d[at + 9];
                    if (d[at + 8] != 8 || d[at + 12] != 0 || type == 1 || type == 5 || type > 6) throw new InvalidDataException("unsupported PNG");
                }
                else if (kind == "PLTE") plte = d[at..(at + len)];
                else if (kind == "tRNS") trns = d[at..(at + len)];
                else if (kind == "IDAT") idat.Write(d, at, len);
                else if (kind == "IEND") break;
                pos = at + len + 4;
            }
            if (w <= 0 || h <= 0) throw new InvalidDataException("no image header");
            int bpp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 }, stride = w * bpp;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);
            var cur = new byte[stride]; var prev = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[y * (stride + 1) + 1 + i], a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    cur[i] = (byte)(x + f switch
                    {
                        0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2,
                        4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                        _ => throw new InvalidDataException("bad PNG filter"),
                    });
                }
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int o = x * bpp;
                    px[row + x] = type switch
                    {
                        0 => new Color32(cur[o], cur[o], cur[o], 255),
                        2 => new Color32(cur[o], cur[o + 1], cur[o + 2], 255),
                        3 => new Color32(plte[cur[o] * 3], plte[cur[o] * 3 + 1], plte[cur[o] * 3 + 2], trns != null && cur[o] < trns.Length ? trns[cur[o]] : (byte)255),
                        4 => new Color32(cur[o], cur[o], cur[o], cur[o + 1]),
                        _ => new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]),
                    };
                }
                (cur, prev) = (prev, cur);
            }
            return (px, w, h);
        }
    }
}
