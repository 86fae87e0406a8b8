/*
 * Reads a deflate-compressed binary model from an embedded resource and builds Unity meshes and
 * materials, one Part per named record, stored in Parts by name. EnsureLoaded does all the work in
 * one pass: it checks a four-character tag, reads a shared material table, then each part's pivot,
 * axis, vertices and per-submesh triangle lists, pointing every submesh at a material from that
 * table. While reading the part named "Body" it also builds BodyCollision by dropping every
 * triangle whose centre falls inside a fixed cockpit box. MakeMaterial and Resource are helpers
 * that only EnsureLoaded calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace Heli;

/// <summary>The helicopter model, kept outside the DLL as a compressed asset.
/// Each part knows its hinge axis and origin so rotor, tail and blade-fold
/// animations move the right bits.</summary>
internal static class HeliAsset
{
    /// <summary>
    /// One named piece of the model; its Mesh vertices are stored relative to Origin, so the Origin
    /// must be added back to place them in model space.
    /// </summary>
    internal class Part
    {
        public string Name;
        public Vector3 Origin, Axis;
        public Mesh Mesh;
        public Material[] Materials;
    }

    /// <summary>
    /// Filled only by EnsureLoaded and keyed by part name; a later part with a duplicate name
    /// replaces the earlier entry.
    /// </summary>
    internal static readonly Dictionary<string, Part> Parts = new();

    /// <summary>The airframe with the cockpit's converted side and door clothing
    /// removed, so the shell is watertight in there without hiding whatever is
    /// already behind the windows.</summary>
    internal static Mesh BodyCollision;

    /// <summary>
    /// Axis-aligned box in model space, in the same units as the vertex data plus the part origin.
    /// A triangle whose centre lies strictly inside it is left out of BodyCollision.
    /// </summary>
    private static readonly Vector3 CockpitMin = new(-1.5f, 0.92f, 4.2f), CockpitMax = new(1.5f, 2.7f, 7.1f);

    /// <summary>
    /// Safe to call repeatedly: it rebuilds everything only when the Body mesh is missing or Unity
    /// has destroyed it, since a destroyed Mesh compares equal to null.
    /// </summary>
    internal static void EnsureLoaded()
    {
        if (Parts.TryGetValue("Body", out var probe) && probe.Mesh != null) return;
        // Clears any partial or stale parts so a rebuild never mixes old and new meshes.
        Parts.Clear();

        using (var deflate = new DeflateStream(new MemoryStream(Resource("heli.bin")), CompressionMode.Decompress))
        {
            // The data is copied into a seekable stream first, because BinaryReader works on a
            // fully decompressed buffer instead of the deflate stream.
            var decompressed = new MemoryStream();
            deflate.CopyTo(decompressed);
            decompressed.Position = 0;
            using var r = new BinaryReader(decompressed);

            string magic = new string(r.ReadChars(4));
            if (magic != "HEL1") throw new Exception("bad helicopter model data");

            // Materials are built once and shared by every part that points at the same index.
            int materialCount = r.ReadInt32();
            var materials = new Material[materialCount];
            for (int i = 0; i < materialCount; i++)
                materials[i] = MakeMaterial(new string(r.ReadChars(r.ReadByte())));

            int partCount = r.ReadInt32();
            for (int p = 0; p < partCount; p++)
            {
                // Strings are stored as a length byte followed by that many characters, so a name
                // is at most 255 characters.
                var part = new Part { Name = new string(r.ReadChars(r.ReadByte())) };
                part.Origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                part.Axis = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

                int vertexCount = r.ReadInt32();
                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uv = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new(r.ReadSingle(), r.ReadSingle());
                }

                int submeshCount = r.ReadInt32();
                // 32-bit indices let one part exceed 65535 vertices. DontUnloadUnusedAsset keeps
                // the mesh alive when unused assets are unloaded, so the Parts cache stays valid.
                var mesh = new Mesh
                {
                    name = "Heli_" + part.Name,
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                    vertices = vertices,
                    normals = normals,
                    uv = uv,
                    subMeshCount = submeshCount,
                };
                part.Materials = new Material[submeshCount];
                for (int s = 0; s < submeshCount; s++)
                {
                    int material = r.ReadInt32();
                    int indexCount = r.ReadInt32();
                    var indices = new int[indexCount];
                    for (int i = 0; i < indexCount; i++) indices[i] = r.ReadInt32();
                    mesh.SetTriangles(indices, s);
                    // An out-of-range material index is clamped instead of throwing. For example,
                    // index 7 with three materials uses material 2.
                    part.Materials[s] = materials[Mathf.Clamp(material, 0, materialCount - 1)];
                }
                mesh.RecalculateBounds();
                part.Mesh = mesh;
                Parts[part.Name] = part;

                // Reads back the triangles that were just assigned, so BodyCollision shares the
                // Body's vertex array and only drops faces.
                if (part.Name == "Body")
                {
                    var keep = new List<int>();
                    for (int sm = 0; sm < submeshCount; sm++)
                    {
                        var indices = mesh.GetTriangles(sm);
                        // The t + 2 bound ignores a trailing incomplete triangle.
                        for (int t = 0; t + 2 < indices.Length; t += 3)
                        {
                            // Centroid in model space. For example, a triangle centred at (0, 1.5,
                            // 5) with a zero origin lies inside the box and is dropped, while one
                            // at (0, 1.5, 8) is kept.
                            var centre = (vertices[indices[t]] + vertices[indices[t + 1]] + vertices[indices[t + 2]]) / 3f + part.Origin;
                            bool inCockpit = centre.x > CockpitMin.x && centre.x < CockpitMax.x
                                          && centre.y > CockpitMin.y && centre.y < CockpitMax.y
                                          && centre.z > CockpitMin.z && centre.z < CockpitMax.z;
                            if (inCockpit) continue;
                            keep.Add(indices[t]);
                            keep.Add(indices[t + 1]);
                            keep.Add(indices[t + 2]);
                        }
                    }
                    // All kept triangles go into a single submesh with no normals or UVs, since
                    // this mesh is only used for collision.
                    BodyCollision = new Mesh { name = "Heli_BodyCollision", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.DontUnloadUnusedAsset };
                    BodyCollision.vertices = vertices;
                    BodyCollision.SetTriangles(keep.ToArray(), 0);
                    BodyCollision.RecalculateBounds();
                }
            }
        }
    }

    private static Material MakeMaterial(string textureFile)
    {
        // Falls back to the plain URP Lit shader when the PBR-workflow variant is not found.
        var shader = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit");
        var material = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true };
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.3f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.1f);

        // An empty texture name gives an untextured dark grey material.
        if (string.IsNullOrEmpty(textureFile))
        {
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", new Color(0.18f, 0.19f, 0.20f));
            return material;
        }
        try
        {
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = textureFile, hideFlags = HideFlags.DontUnloadUnusedAsset };
            ImageConversion.LoadImage(texture, Resource(textureFile), false);
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 2;
            // Uploads with mipmaps and then makes the texture non-readable, which frees its
            // CPU-side copy.
            texture.Apply(true, true);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        }
        catch (Exception e) { HeliMod.Log.Warning("Texture " + textureFile + ": " + e.Message); }
        return material;
    }

    /// <summary>
    /// Embedded resources are looked up as "Heli." plus the file name. The loop repeats Read until
    /// the whole buffer is filled, because one Read may return fewer bytes than asked.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Heli." + name)
            ?? throw new Exception("missing embedded " + name);
        var data = new byte[s.Length];
        int read = 0;
        while (read < data.Length) read += s.Read(data, read, data.Length - read);
        return data;
    }
}
