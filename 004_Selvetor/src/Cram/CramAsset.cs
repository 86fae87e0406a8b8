/*
 * Loads the C-RAM model from an embedded, deflate-compressed resource into shared meshes and
 * materials, and builds the textures and materials used for effects. EnsureLoaded reads a material
 * table, then parts, each with an origin, vertex arrays and submeshes, and stores the parts by
 * name in Parts. Loading the part named "Gun" also recomputes Muzzle from that mesh's vertices. Fx
 * caches textures by file name, while FxMaterial and MakeMaterial build a new material on each
 * call. Resource reads an embedded resource fully into a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cram
{
    // The C-RAM model, loaded from embedded data so the mod is one DLL.
    internal static class CramAsset
    {
        internal class Part
        {
            public string Name;
            public Vector3 Origin;
            public Mesh Mesh;
            public Material[] Materials;
        }
        internal static readonly Dictionary<string, Part> Parts = new();

        // Nose of the barrel, mesh-local. Tracers launch from here. Recomputed from
        // the gun mesh when the model loads.
        internal static Vector3 Muzzle = new(0f, 0.2f, 1.8f);

        internal static void EnsureLoaded()
        {
            // Only a Floor part with a live mesh counts as loaded; anything less clears Parts and
            // rebuilds everything from scratch.
            if (Parts.TryGetValue("Floor", out var f) && f.Mesh != null) return;
            Parts.Clear();
            byte[] raw = Resource("cram.bin");
            // Raw deflate stream without a gzip header.
            using var deflate = new DeflateStream(new MemoryStream(raw), CompressionMode.Decompress);
            var ms = new MemoryStream();
            deflate.CopyTo(ms);
            ms.Position = 0;
            using var d = new BinaryReader(ms);
            if (new string(d.ReadChars(4)) != "CRM1") throw new Exception("bad C-RAM model data");
            // After the four-character tag comes the material count, then each material as a
            // texture file name preceded by a length byte, so no name can be longer than 255
            // characters.
            int matCount = d.ReadInt32();
            var mats = new Material[matCount];
            for (int i = 0; i < matCount; i++)
                mats[i] = MakeMaterial(new string(d.ReadChars(d.ReadByte())));

            int partCount = d.ReadInt32();
            for (int p = 0; p < partCount; p++)
            {
                var part = new Part { Name = new string(d.ReadChars(d.ReadByte())) };
                part.Origin = new Vector3(d.ReadSingle(), d.ReadSingle(), d.ReadSingle());
                int v = d.ReadInt32();
                var verts = new Vector3[v]; var norms = new Vector3[v]; var uvs = new Vector2[v];
                // Each vertex is stored as eight floats: position, normal, then UV.
                for (int i = 0; i < v; i++) { verts[i] = new Vector3(d.ReadSingle(), d.ReadSingle(), d.ReadSingle()); norms[i] = new Vector3(d.ReadSingle(), d.ReadSingle(), d.ReadSingle()); uvs[i] = new Vector2(d.ReadSingle(), d.ReadSingle()); }
                int subs = d.ReadInt32();
                // 32-bit indices let a single part have more than 65,535 vertices.
                var msh = new Mesh { name = "Cram_" + part.Name, indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.DontUnloadUnusedAsset };
                msh.vertices = verts; msh.normals = norms; msh.uv = uvs;
                msh.subMeshCount = subs;
                part.Materials = new Material[subs];
                for (int s = 0; s < subs; s++)
                {
                    int mi = d.ReadInt32();
                    int n = d.ReadInt32();
                    var tris = new int[n];
                    for (int i = 0; i < n; i++) tris[i] = d.ReadInt32();
                    msh.SetTriangles(tris, s);
                    // An out-of-range material index is clamped into the table: with three
                    // materials, index 7 uses mats[2] and -1 uses mats[0].
                    part.Materials[s] = mats[Mathf.Clamp(mi, 0, matCount - 1)];
                }
                msh.RecalculateBounds();
                part.Mesh = msh;
                // A part whose name repeats an earlier one replaces it.
                Parts[part.Name] = part;
                if (part.Name == "Gun")
                {
                    // Muzzle = front face of the barrel. Assumes +Z is forward, as a
                    // turret turns about its own Y.
                    float mz = float.MinValue;
                    foreach (var x in verts) mz = Mathf.Max(mz, x.z);
                    Vector3 sum = Vector3.zero;
                    int n2 = 0;
                    // Every vertex within 0.08 of the frontmost Z is averaged for X and Y. If the
                    // front is at z 1.9, a vertex at 1.85 counts and one at 1.8 does not, and
                    // Muzzle ends up at z 1.95, just ahead of the barrel face.
                    foreach (var x in verts) if (x.z > mz - 0.08f) { sum += x; n2++; }
                    if (n2 > 0) Muzzle = new Vector3(sum.x / n2, sum.y / n2, mz + 0.05f);
                }
            }
        }

        static readonly Dictionary<string, Texture2D> _fx = new();
        internal static Texture2D Fx(string file)
        {
            // A texture that Unity has destroyed compares equal to null, so it is loaded again and
            // the cache entry is overwritten.
            if (_fx.TryGetValue(file, out var ex) && ex != null) return ex;
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = file, hideFlags = HideFlags.DontUnloadUnusedAsset, wrapMode = TextureWrapMode.Clamp };
            // LoadImage replaces the 2x2 placeholder with the image's real size and contents.
            ImageConversion.LoadImage(t, Resource(file), false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // Builds mipmaps, then marks the texture non-readable, so its pixels can no longer be
            // read back on the CPU.
            t.Apply(true, true);
            _fx[file] = t;
            return t;
        }

        internal static Material FxMaterial(string file, int queue)
        {
            // Tries three shaders in turn and takes the first one found. Each call creates a new
            // material, but all materials for the same file share the cached texture.
            var m = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default")
                    ?? Shader.Find("Universal Render Pipeline/Unlit"))
            { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = queue };
            Texture2D t = Fx(file);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            return m;
        }

        static Material MakeMaterial(string textureFile)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                    ?? Shader.Find("Universal Render Pipeline/Lit"))
            { hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true };
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.2f);
            // When there is no texture name, the material gets a flat grey tint and no texture.
            if (string.IsNullOrEmpty(textureFile))
            {
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.55f, 0.57f, 0.52f));
                return m;
            }
            try
            {
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = textureFile, hideFlags = HideFlags.DontUnloadUnusedAsset };
                ImageConversion.LoadImage(t, Resource(textureFile), false);
                t.filterMode = FilterMode.Trilinear; t.anisoLevel = 2;
                t.Apply(true, true);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
            }
            catch (Exception e) { CramMod.Log.Warning($"Texture {textureFile}: {e.Message}"); }
            return m;
        }

        /// <summary>
        /// Resources are looked up under "Cram." plus the file name; a missing one throws.
        /// </summary>
        static byte[] Resource(string name)
        {
            using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cram." + name)
                ?? throw new Exception("missing embedded " + name);
            var b = new byte[s.Length];
            int at = 0;
            while (at < b.Length) at += s.Read(b, at, b.Length - at);
            return b;
        }
    }
}
