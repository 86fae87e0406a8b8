/*
 * Builds the gunship model from an embedded binary. It checks a header, reads a material table
 * (each entry optionally textured from another embedded image), then reads parts with vertex,
 * normal and UV arrays and per-submesh triangle lists. The part named "Body" becomes Body and all
 * others go to Props. EnsureLoaded reads everything again whenever the body mesh is gone, clearing
 * Props first so parts aren't duplicated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AC130;

/// <summary>
/// C-130 model data, read from an embedded binary into materials and meshes:
/// the body plus the other parts.
/// </summary>
internal static class C130Asset
{
    internal class Part
    {
        public string Name;
        public Vector3 Origin;
        public Mesh Mesh;
        /// <summary>
        /// Indexed by submesh, so Materials[s] draws submesh s.
        /// </summary>
        public Material[] Materials; // one per submesh
    }

    internal static Part Body;
    internal static readonly List<Part> Props = new();

    private static bool _loaded;

    internal static void EnsureLoaded()
    {
        // Rebuild when a level change destroyed the baked meshes behind us.
        if (_loaded && Body?.Mesh != null) return;
        // Cleared before reading so a rebuild after a level change replaces, rather than appends
        // to, the previous parts.
        Props.Clear();

        byte[] data = Resource("c130.bin");
        using BinaryReader r = new(new MemoryStream(data));

        // A wrong header throws before any mesh is built, leaving _loaded unchanged.
        if (new string(r.ReadChars(4)) != "AC13") throw new Exception("bad C-130 model data");

        // ---- materials ----
        int matCount = r.ReadInt32();
        Material[] mats = new Material[matCount];
        for (int i = 0; i < matCount; i++)
        {
            // The name length is a single byte, so names are at most 255 characters; a zero length
            // gives an untextured material.
            string texFile = new(r.ReadChars(r.ReadByte()));
            mats[i] = MakeMaterial(texFile);
        }

        // ---- parts ----
        int partCount = r.ReadInt32();
        for (int p = 0; p < partCount; p++)
        {
            Part part = new() { Name = new string(r.ReadChars(r.ReadByte())) };
            part.Origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

            // Each vertex is eight floats in order: position, normal, then UV.
            int n = r.ReadInt32();
            Vector3[] verts = new Vector3[n], norms = new Vector3[n];
            Vector2[] uvs = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                norms[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            }

            int subCount = r.ReadInt32();
            int[] matIdx = new int[subCount];
            int[][] subTris = new int[subCount][];
            for (int s = 0; s < subCount; s++)
            {
                matIdx[s] = r.ReadInt32();
                int idxCount = r.ReadInt32();
                int[] tris = new int[idxCount];
                for (int i = 0; i < idxCount; i++) tris[i] = r.ReadInt32();
                subTris[s] = tris;
            }

            Mesh mesh = new()
            {
                name = "C130_" + part.Name,
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = uvs;
            mesh.subMeshCount = subCount;
            part.Materials = new Material[subCount];
            for (int s = 0; s < subCount; s++)
            {
                mesh.SetTriangles(subTris[s], s);
                // Out-of-range indices are clamped, e.g. index 7 with five materials uses material
                // 4, and a negative index uses material 0.
                part.Materials[s] = mats[Mathf.Clamp(matIdx[s], 0, matCount - 1)];
            }
            mesh.RecalculateBounds();
            part.Mesh = mesh;

            if (part.Name == "Body") Body = part;
            else Props.Add(part);
        }

        _loaded = true;
    }

    /// <summary>
    /// URP Lit material: textured with an embedded image when one is named, a plain tint otherwise.
    /// </summary>
    private static Material MakeMaterial(string textureFile)
    {
        // Falls back to the plain Lit shader when the first one isn't found.
        Shader shader = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
            ?? Shader.Find("Universal Render Pipeline/Lit");

        var mat = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        mat.enableInstancing = true;

        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.25f);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);

        if (string.IsNullOrEmpty(textureFile))
        {
            // No texture: plain flat tint.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(0.5f, 0.52f, 0.55f));
            return mat;
        }

        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the image.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
        {
            name = textureFile,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        ImageConversion.LoadImage(tex, Resource(textureFile), markNonReadable: false);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 2;
        // Mipmaps are built, then the CPU-side copy is released since the image is only read on
        // the GPU.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);

        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);  // texture is the whole color
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
        // Both property names are set so the texture shows whichever one the shader uses.
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
        return mat;
    }

    /// <summary>Reads an embedded mod resource into memory.</summary>
    private static byte[] Resource(string name)
    {
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AC130." + name)
            ?? throw new Exception("missing embedded " + name);
        byte[] data = new byte[s.Length];
        int read = 0;
        // Loops because a single Read may return fewer bytes than asked.
        while (read < data.Length)
            read += s.Read(data, read, data.Length - read);
        return data;
    }
}
