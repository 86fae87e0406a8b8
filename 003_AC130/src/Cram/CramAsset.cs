/*
 * Loads the C-RAM model from an embedded, deflate-compressed resource into the static Parts table,
 * with one mesh and one material array per named part. It also re-measures Muzzle from the Gun
 * part's front vertices. EnsureLoaded must run before Parts is read; it reloads only when Floor is
 * absent or its mesh has been destroyed. Fx and FxMaterial load effect textures from the same
 * embedded resources, cache them, and wrap them in unlit materials for Cram's flash quads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cram
{
    // The embedded model, as loaded, with its materials on it.
    internal static class CramAsset
    {
        internal class Part
        {
            public string Name;
            /// <summary>
            /// This is the part's pivot in model space; Cram.Build places each part's transform
            /// there.
            /// </summary>
            public Vector3 Origin;
            public Mesh Mesh;
            public Material[] Materials;
        }

        internal static readonly Dictionary<string, Part> Parts = new();

        // Where rounds start, in the gun's space; re-measured from the gun
        // mesh on load.
        internal static Vector3 Muzzle = new(0f, 0.2f, 1.8f);

        /// <summary>
        /// A destroyed mesh compares equal to null in Unity, which triggers a full reload.
        /// </summary>
        internal static void EnsureLoaded()
        {
            if (Parts.TryGetValue("Floor", out var floor) && floor.Mesh != null) return;
            // Old entries are dropped before rebuilding so no stale part survives a reload.
            Parts.Clear();
            using var wrapped = new System.IO.Compression.DeflateStream(
                new System.IO.MemoryStream(Resource("cram.bin")),
                System.IO.Compression.CompressionMode.Decompress);
            // The data is decompressed fully into memory, and the reader then parses it from the
            // start.
            var raw = new System.IO.MemoryStream();
            wrapped.CopyTo(raw);
            raw.Position = 0;

            using var r = new System.IO.BinaryReader(raw);
            if (new string(r.ReadChars(4)) != "CRM1") throw new System.Exception("bad C-RAM model data");

            // The layout is magic, material count, then one byte-length-prefixed texture name per
            // material.
            int nMat = r.ReadInt32();
            var mats = new Material[nMat];
            for (int i = 0; i < nMat; i++)
                mats[i] = MakeMaterial(new string(r.ReadChars(r.ReadByte())));

            int nPart = r.ReadInt32();
            for (int p = 0; p < nPart; p++)
            {
                // Each part holds a name, an origin, a vertex count, then position, normal and uv
                // for every vertex.
                var part = new Part { Name = new string(r.ReadChars(r.ReadByte())) };
                part.Origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                int nv = r.ReadInt32();
                var v = new Vector3[nv]; var n = new Vector3[nv]; var uv = new Vector2[nv];
                for (int i = 0; i < nv; i++)
                {
                    v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                // Each submesh gives a material index, an index count, then triangle indices.
                int nsub = r.ReadInt32();
                // 32-bit indices allow more than 65535 vertices per part.
                var mesh = new Mesh { name = "Cram_" + part.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                                      hideFlags = HideFlags.DontUnloadUnusedAsset };
                mesh.vertices = v; mesh.normals = n; mesh.uv = uv;
                mesh.subMeshCount = nsub;
                part.Materials = new Material[nsub];
                for (int s = 0; s < nsub; s++)
                {
                    int mi = r.ReadInt32();
                    int ni = r.ReadInt32();
                    var idx = new int[ni];
                    for (int t = 0; t < ni; t++) idx[t] = r.ReadInt32();
                    mesh.SetTriangles(idx, s);
                    // Out-of-range indices clamp; with 3 materials, index 7 uses material 2 and -1
                    // uses material 0.
                    part.Materials[s] = mats[Mathf.Clamp(mi, 0, nMat - 1)];
                }
                // The bounds feed the floor BoxCollider in Cram.Build.
                mesh.RecalculateBounds();
                part.Mesh = mesh;
                // A later part with the same name replaces the earlier one.
                Parts[part.Name] = part;

                // The muzzle: the middle of the gun's front face, at the +Z end.
                if (part.Name == "Gun")
                {
                    float zmax = float.MinValue;
                    foreach (var vtx in v) zmax = Mathf.Max(zmax, vtx.z);
                    var sum = Vector3.zero; int cnt = 0;
                    // Vertices within 0.08 of the front-most z are averaged in x and y; front
                    // vertices at y 0.1 and 0.3 with zmax 1.9 give y 0.2 and z 1.95.
                    foreach (var vtx in v) if (vtx.z > zmax - 0.08f) { sum += vtx; cnt++; }
                    if (cnt > 0) Muzzle = new Vector3(sum.x / cnt, sum.y / cnt, zmax + 0.05f);
                }
            }
        }

        // Textures embedded in this DLL, by filename (as Cram.<file>).
        static readonly Dictionary<string, Texture2D> _fx = new();

        internal static Texture2D Fx(string file)
        {
            // A cached texture is reused unless it has been destroyed.
            if (_fx.TryGetValue(file, out var t) && t != null) return t;
            // The 2×2 size is only a start, because LoadImage resizes the texture to the image.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                { name = file, hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.wrapMode = TextureWrapMode.Clamp;
            ImageConversion.LoadImage(t, Resource(file), false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // Apply builds mipmaps and marks the texture non-readable, which drops its CPU copy.
            t.Apply(true, true);
            _fx[file] = t;
            return t;
        }

        // Unlit material for an effect texture.
        internal static Material FxMaterial(string file, int queue)
        {
            // Each call makes a new material but shares the cached texture; queue sets its draw
            // order.
            var m = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default")
                                 ?? Shader.Find("Universal Render Pipeline/Unlit"))
                { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = queue };
            var t = Fx(file);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            return m;
        }

        /// <summary>
        /// Builds a lit material for a model texture; an empty name gives flat grey, and a load
        /// error is logged and leaves the material untextured.
        /// </summary>
        private static Material MakeMaterial(string textureFile)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                                 ?? Shader.Find("Universal Render Pipeline/Lit"))
                        { hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true };
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.2f);

            if (string.IsNullOrEmpty(textureFile))
            {
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.55f, 0.57f, 0.52f));
                return m;
            }
            try
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                            { name = textureFile, hideFlags = HideFlags.DontUnloadUnusedAsset };
                ImageConversion.LoadImage(tex, Resource(textureFile), false);
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 2;
                tex.Apply(true, true);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            }
            catch (System.Exception e) { CramMod.Log.Warning("Texture " + textureFile + ": " + e.Message); }
            return m;
        }

        /// <summary>
        /// Embedded resources are named with the "Cram." prefix, and a missing one throws; the loop
        /// repeats because Read may return fewer bytes than asked for.
        /// </summary>
        private static byte[] Resource(string name)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using var s = asm.GetManifestResourceStream("Cram." + name) ?? throw new System.Exception("missing embedded " + name);
            var data = new byte[s.Length];
            int got = 0;
            while (got < data.Length) got += s.Read(data, got, data.Length - got);
            return data;
        }
    }
}
