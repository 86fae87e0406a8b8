/*
 * Parses the embedded binary model in order: a 4-character tag, then a material table built from
 * optional texture names, then parts. Each part has vertices, normals, UVs and submeshes whose
 * triangle lists pick materials by index. Each part becomes a Unity mesh with 32-bit indices. The
 * part named "Body" goes to Body and every other part to Props. EnsureLoaded must run before
 * either is read, and it rebuilds everything if Body's mesh has been lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AC130
{
	/// <summary>
	/// Loads the C-130 model from the embedded c130.bin resource: one body part plus
	/// the other parts, each a mesh with one material per submesh.
	/// </summary>
	internal static class C130Asset
	{
		internal class Part
		{
			public string Name;
			public Vector3 Origin;
			public Mesh Mesh;
			public Material[] Materials; // one per submesh
		}

		internal static Part Body;
		internal static readonly List<Part> Props = new List<Part>();
		private static bool _loaded;

		internal static void EnsureLoaded()
		{
			// A destroyed Unity mesh compares equal to null, which triggers a full reload.
			if (_loaded && Body?.Mesh != null) return;
			// Props are cleared first so that a reload does not add duplicates.
			Props.Clear();
			using (var r = new BinaryReader(new MemoryStream(Resource("c130.bin"))))
			{
				if (new string(r.ReadChars(4)) != "AC13") throw new Exception("bad C-130 model data");
				int nm = r.ReadInt32();
				var mats = new Material[nm];
				for (int i = 0; i < nm; i++)
				{
					// Each name length is one byte, so names are at most 255 characters. A zero
					// length gives an empty name and a plain grey material.
					int len = r.ReadByte();
					mats[i] = MakeMaterial(new string(r.ReadChars(len)));
				}
				int np = r.ReadInt32();
				for (int pi = 0; pi < np; pi++)
				{
					var part = new Part { Name = new string(r.ReadChars(r.ReadByte())) };
					part.Origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
					int nv = r.ReadInt32();
					// The three arrays run in parallel, with one entry per vertex.
					var vs = new Vector3[nv]; var ns = new Vector3[nv]; var uvs = new Vector2[nv];
					for (int i = 0; i < nv; i++)
					{
						vs[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
						ns[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
						uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
					}
					int nsm = r.ReadInt32();
					var secmat = new int[nsm];
					var secs = new int[nsm][];
					for (int s = 0; s < nsm; s++)
					{
						secmat[s] = r.ReadInt32();
						int ntr = r.ReadInt32();
						// The count is the number of indices, three per triangle.
						var tris = new int[ntr];
						for (int t = 0; t < ntr; t++) tris[t] = r.ReadInt32();
						secs[s] = tris;
					}
					// 32-bit indices allow more than 65535 vertices. DontUnloadUnusedAsset keeps
					// the mesh when unused assets are unloaded.
					var mesh = new Mesh { name = "C130_" + part.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.DontUnloadUnusedAsset };
					mesh.vertices = vs; mesh.normals = ns; mesh.uv = uvs;
					mesh.subMeshCount = nsm;
					part.Materials = new Material[nsm];
					for (int s = 0; s < nsm; s++)
					{
						mesh.SetTriangles(secs[s], s);
						// Out-of-range material indices are clamped. For example, index 7 with 5
						// materials uses material 4.
						part.Materials[s] = mats[Mathf.Clamp(secmat[s], 0, nm - 1)];
					}
					mesh.RecalculateBounds();
					part.Mesh = mesh;
					// If a second part is named "Body", it replaces the first.
					if (part.Name == "Body") Body = part; else Props.Add(part);
				}
			}
			// This is set only after a full parse, so a throw leaves it false and the next call
			// tries again.
			_loaded = true;
		}

		/// <summary>Builds a URP Lit material, textured from the embedded file or plain grey when there is none</summary>
		private static Material MakeMaterial(string textureFile)
		{
			var m = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit")) { hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true };
			if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.25f);
			if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
			if (string.IsNullOrEmpty(textureFile))
			{
				if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.5f, 0.52f, 0.55f));
				return m;
			}
			// The 2x2 size is a placeholder that LoadImage replaces with the image's real size.
			var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = textureFile, hideFlags = HideFlags.DontUnloadUnusedAsset };
			ImageConversion.LoadImage(tex, Resource(textureFile));
			tex.wrapMode = TextureWrapMode.Repeat;
			tex.filterMode = FilterMode.Trilinear;
			tex.anisoLevel = 2;
			// Builds mipmaps and drops the CPU-side copy of the pixels.
			tex.Apply(true, true);
			if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
			if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
			if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
			return m;
		}

		private static byte[] Resource(string name)
		{
			// Resource names are prefixed with "AC130.", and a missing resource throws.
			using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AC130." + name)
				?? throw new Exception("missing embedded " + name))
			{
				var b = new byte[s.Length];
				int read = 0;
				while (read < b.Length) read += s.Read(b, read, b.Length - read);
				return b;
			}
		}
	}
}
