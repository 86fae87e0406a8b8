/*
 * Unpacks an embedded, deflate-compressed model blob into named helicopter parts, each holding a
 * Unity mesh, per-submesh materials, a pivot origin and a rotation axis, and keeps them in a
 * shared dictionary keyed by part name. EnsureLoaded drives everything: it reads the texture table
 * first, building one material per entry through MakeMaterial, then reads each part and maps its
 * submesh texture indices onto those materials. While reading the part named Body it also builds a
 * separate collision mesh with the cockpit volume cut out. Resource supplies the raw bytes for the
 * model blob and for every texture file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Heli;

internal static class HeliAsset
{
    /// <summary>
    /// One rigid piece of the model; the cockpit test adds Origin to vertex positions, so vertices
    /// are stored relative to it.
    /// </summary>
    internal sealed class Part
    {
        public string Name;
        public Vector3 Origin;
        public Vector3 Axis; // unit rotation axis (Z for rotors) or zero
        public Mesh Mesh;
        public Material[] Materials;
    }

    /// <summary>
    /// Filled by EnsureLoaded; a later part with a duplicate name replaces the earlier entry.
    /// </summary>
    internal static readonly Dictionary<string, Part> Parts = new();

    // Cockpit interior bounds (local, metres). Body triangles whose centroid falls inside
    // are excluded from the collision mesh, so the cabin stays open.
    private static readonly Vector3 CockpitMin = new(-1.5f, 0.92f, 4.20f);
    private static readonly Vector3 CockpitMax = new(1.5f, 2.70f, 7.10f);
    /// <summary>
    /// Null until a part named Body has been read; it shares the Body vertex array but holds only
    /// the kept triangles, in a single submesh.
    /// </summary>
    internal static Mesh BodyCollision;

    /// <summary>
    /// Returns at once when a Body part with a mesh already exists; otherwise the dictionary is
    /// cleared and the whole blob is parsed again. Throws if the resource is missing or the header
    /// does not match.
    /// </summary>
    internal static void EnsureLoaded()
    {
        if (Parts.TryGetValue("Body", out Part b) && b.Mesh != null)
        {
            return;
        }

        Parts.Clear();
        using var ds = new DeflateStream(new MemoryStream(Resource("heli.bin")), CompressionMode.Decompress);
        var ms = new MemoryStream();
        ds.CopyTo(ms);
        ms.Position = 0;
        using var r = new BinaryReader(ms);
        string magic = new(r.ReadChars(4));
        if (magic != "HEL1")
        {
            throw new Exception("bad helicopter model data");
        }

        int texCount = r.ReadInt32();
        Material[] texMats = new Material[texCount];
        for (int i = 0; i < texCount; i++)
        {
            // Each name is a length byte followed by that many characters; an empty name yields an
            // untextured material.
            texMats[i] = MakeMaterial(new string(r.ReadChars(r.ReadByte())));
        }

        int nParts = r.ReadInt32();
        for (int p = 0; p < nParts; p++)
        {
            // Part record: length-prefixed name, then origin and axis as three floats each, then a
            // vertex count and, per vertex, interleaved position, normal and UV.
            var part = new Part
            {
                Name = new string(r.ReadChars(r.ReadByte())),
                Origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                Axis = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())
            };
            int vc = r.ReadInt32();
            var verts = new Vector3[vc];
            var norms = new Vector3[vc];
            var uvs = new Vector2[vc];
            for (int v = 0; v < vc; v++)
            {
                verts[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                norms[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
            }

            int subs = r.ReadInt32();
            // 32-bit indices allow more than 65535 vertices per part, and DontUnloadUnusedAsset
            // keeps the mesh alive when no scene object references it.
            var mesh = new Mesh
            {
                name = "Heli_" + part.Name,
                indexFormat = IndexFormat.UInt32,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.uv = uvs;
            mesh.subMeshCount = subs;
            part.Materials = new Material[subs];
            for (int s = 0; s < subs; s++)
            {
                // Each submesh is a texture index, then an index count and that many vertex
                // indices.
                int ti = r.ReadInt32();
                int ic = r.ReadInt32();
                var idx = new int[ic];
                for (int k = 0; k < ic; k++)
                {
                    idx[k] = r.ReadInt32();
                }

                mesh.SetTriangles(idx, s);
                // Out-of-range texture indices are pinned to the table: with 3 textures, index 7
                // uses entry 2 and -1 uses entry 0.
                part.Materials[s] = texMats[Mathf.Clamp(ti, 0, texCount - 1)];
            }

            mesh.RecalculateBounds();
            part.Mesh = mesh;
            Parts[part.Name] = part;

            if (part.Name == "Body")
            {
                var keep = new List<int>();
                for (int s = 0; s < subs; s++)
                {
                    Il2CppStructArray<int> tri = mesh.GetTriangles(s);
                    // Stepping by three under the k + 2 bound reads only complete triangles.
                    for (int k = 0; k + 2 < tri.Length; k += 3)
                    {
                        // Adding Origin moves the centroid into the frame of the cockpit bounds. A
                        // centroid of (0, 1.5, 5.0) lies inside and is dropped, while (0, 0.5,
                        // 5.0) is below CockpitMin.y and kept.
                        Vector3 c = (verts[tri[k]] + verts[tri[k + 1]] + verts[tri[k + 2]]) / 3f + part.Origin;
                        bool inside = c.x > CockpitMin.x && c.x < CockpitMax.x
                                      && c.y > CockpitMin.y && c.y < CockpitMax.y
                                      && c.z > CockpitMin.z && c.z < CockpitMax.z;
                        if (!inside)
                        {
                            keep.Add(tri[k]);
                            keep.Add(tri[k + 1]);
                            keep.Add(tri[k + 2]);
                        }
                    }
                }

                var cm = new Mesh
                {
                    name = "Heli_BodyCollision",
                    indexFormat = IndexFormat.UInt32,
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                BodyCollision = cm;
                // Vertices used only by cockpit triangles stay in the array; only the index list
                // shrinks.
                BodyCollision.vertices = verts;
                BodyCollision.SetTriangles(keep.ToArray(), 0);
                BodyCollision.RecalculateBounds();
            }
        }
    }

    /// <summary>
    /// Builds a URP Lit material with fixed smoothness and metallic values, preferring the PBR
    /// Workflow variant when that shader exists. Each property is set only if the shader has it.
    /// </summary>
    private static Material MakeMaterial(string textureFile)
    {
        var shader = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit");
        var m = new Material(shader)
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            enableInstancing = true
        };
        if (m.HasProperty("_Smoothness"))
        {
            m.SetFloat("_Smoothness", 0.3f);
        }
        if (m.HasProperty("_Metallic"))
        {
            m.SetFloat("_Metallic", 0.1f);
        }

        // An empty texture name gives a flat dark grey material.
        if (string.IsNullOrEmpty(textureFile))
        {
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", new Color(0.18f, 0.19f, 0.20f));
            }
            return m;
        }

        try
        {
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = textureFile,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(Resource(textureFile)), false);
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 2;
            // Regenerates mipmaps for the loaded image and releases the CPU-side copy, so the
            // pixels can't be read or edited afterwards.
            tex.Apply(true, true);
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", Color.white);
            }
            // Setting both _BaseMap and _MainTex covers shaders that sample either name.
            if (m.HasProperty("_BaseMap"))
            {
                m.SetTexture("_BaseMap", tex);
            }
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
            }
        }
        catch (Exception ex)
        {
            // A failed texture is logged, and the material is still returned without it.
            HeliMod.Log.Warning($"Texture {textureFile}: {ex.Message}");
        }

        return m;
    }

    /// <summary>
    /// Embedded resource names carry a "Heli." prefix.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Heli." + name) ?? throw new Exception("missing embedded " + name);
        var b = new byte[s.Length];
        int read = 0;
        // Stream.Read may return fewer bytes than asked for, so reading repeats until the buffer
        // is full.
        while (read < b.Length)
        {
            read += s.Read(b, read, b.Length - read);
        }

        return b;
    }
}
