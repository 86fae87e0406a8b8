using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Grapple;

// Draws a rope as one mesh: a tube of 5 sides, running along an already-smoothed
// centre line, with the texture scrolled so its fibres track the distance travelled.
internal class RopeRenderer
{
	internal const int MaxInput = 24;

	private const int Sides = 5;
	private const int MaxRings = 40; // smoothed line keeps the silhouette round
	private const float Radius = 0.011f;

	private static Texture2D _tex;
	private static readonly System.Collections.Generic.Dictionary<RopeColor, Material> _mats = new();

	private MeshRenderer _renderer;
	/// <summary>
	/// Starts at a value outside the named colours so the first SetColor in Create always assigns a
	/// material.
	/// </summary>
	private RopeColor _color = (RopeColor)255;
	private GameObject _go;
	private Mesh _mesh;
	private Il2CppStructArray<Vector3> _verts, _normals;
	private Il2CppStructArray<Vector2> _uvs;
	private readonly Vector3[] _smooth = new Vector3[MaxRings];

	internal void Create(string name)
	{
		if (_go != null) return;
		_go = new GameObject(name);
		Object.DontDestroyOnLoad(_go);
		_mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
		_mesh.MarkDynamic();
		_go.AddComponent<MeshFilter>().sharedMesh = _mesh;
		_renderer = _go.AddComponent<MeshRenderer>();
		SetColor(RopeColor.Natural);
		_renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		_renderer.receiveShadows = false;

		// Each ring repeats its first vertex as a seam vertex so the U coordinate can run 0..1
		// without wrapping: 40 rings of 6 give 240 vertices.
		var verts = MaxRings * (Sides + 1);
		_verts = new Il2CppStructArray<Vector3>(verts);
		_normals = new Il2CppStructArray<Vector3>(verts);
		_uvs = new Il2CppStructArray<Vector2>(verts);

		// Two triangles per side between neighbouring rings: 39 gaps times 5 sides times 6 indices
		// is 1170 indices.
		var tris = new int[(MaxRings - 1) * Sides * 6];
		int t = 0;
		for (int i = 0; i < MaxRings - 1; i++)
		{
			for (int j = 0; j < Sides; j++)
			{
				int a = i * (Sides + 1) + j, b = a + Sides + 1;
				tris[t++] = a; tris[t++] = a + 1; tris[t++] = b;
				tris[t++] = a + 1; tris[t++] = b + 1; tris[t++] = b;
			}
		}
		_mesh.vertices = _verts;
		_mesh.uv = _uvs;
		_mesh.triangles = tris;
		_go.SetActive(false);
	}

	// One cached material per colour, shared by every rope of that colour.
	internal void SetColor(RopeColor color)
	{
		// Skips the lookup when the colour is unchanged; before Create the renderer is null and
		// the call does nothing.
		if (_renderer == null || color == _color) return;
		_color = color;
		_renderer.sharedMaterial = Material(color);
	}

	internal static Color Tint(RopeColor c) => c switch
	{
		RopeColor.Red => new Color(0.75f, 0.10f, 0.08f),
		RopeColor.Blue => new Color(0.12f, 0.30f, 0.85f),
		RopeColor.Green => new Color(0.18f, 0.55f, 0.18f),
		RopeColor.Black => new Color(0.09f, 0.09f, 0.10f),
		RopeColor.White => new Color(0.92f, 0.92f, 0.90f),
		RopeColor.Orange => new Color(0.95f, 0.45f, 0.06f),
		RopeColor.Yellow => new Color(0.95f, 0.82f, 0.12f),
		RopeColor.Purple => new Color(0.48f, 0.18f, 0.72f),
		RopeColor.Pink => new Color(0.95f, 0.45f, 0.70f),
		_ => new Color(0.66f, 0.53f, 0.35f)
	};

	internal void Hide()
	{
		if (_go != null) _go.SetActive(false);
	}

	internal void Destroy()
	{
		if (_go != null) Object.Destroy(_go);
		_go = null;
		if (_mesh != null) Object.Destroy(_mesh);
		_mesh = null;
	}

	internal void Draw(Vector3[] pts, int count)
	{
		if (_go == null || count < 2)
		{
			Hide();
			return;
		}
		_go.SetActive(true);

		// Smooth the polyline: a chain of 24 points reads as a string of beads,
		// so subdivide with a Catmull-Rom curve.
		int perSpan = Mathf.Max(1, (MaxRings - 1) / (count - 1));
		int n = 0;
		// The cap on n keeps room for the final point written after the loop, so n never exceeds
		// 40.
		for (int s = 0; s < count - 1 && n < MaxRings - 1; s++)
		{
			var p0 = pts[Mathf.Max(s - 1, 0)];
			var p1 = pts[s];
			var p2 = pts[s + 1];
			// End spans reuse the first or last point as the missing neighbour, which keeps the
			// curve passing through both ends.
			var p3 = pts[Mathf.Min(s + 2, count - 1)];
			for (int k = 0; k < perSpan && n < MaxRings - 1; k++)
				_smooth[n++] = CatmullRom(p0, p1, p2, p3, (float)k / perSpan);
		}
		_smooth[n++] = pts[count - 1];

		// Parallel-transport the frame along the curve so the tube never spins.
		float v = 0f;
		var prevNormal = Vector3.up;
		// Rings past n repeat the last smoothed point, so the unused tail of the mesh collapses to
		// zero-length tube at the rope's end.
		for (int i = 0; i < MaxRings; i++)
		{
			int k = Mathf.Min(i, n - 1);
			var centre = _smooth[k];
			// Central difference of neighbours; at the ends it falls back to a one-sided
			// difference.
			var tangent = _smooth[Mathf.Min(k + 1, n - 1)] - _smooth[Mathf.Max(k - 1, 0)];
			if (tangent.sqrMagnitude < 1e-10f) tangent = Vector3.forward;
			tangent.Normalize();

			// Orthonormal frame around the tangent, falling back to a fixed axis
			// where the previous normal runs along the tangent.
			var normal = Vector3.Cross(tangent, Vector3.Cross(prevNormal, tangent));
			if (normal.sqrMagnitude < 1e-8f)
				normal = Vector3.Cross(tangent, Vector3.right);
			normal.Normalize();
			// The previous ring's normal seeds the next frame, which is what stops the
			// cross-section from twisting between rings.
			prevNormal = normal;
			var bi = Vector3.Cross(tangent, normal);

			if (i > 0 && i < n)
				v += Vector3.Distance(_smooth[k], _smooth[k - 1]) / (2f * Mathf.PI * Radius) * 0.5f;

			for (int j = 0; j <= Sides; j++)
			{
				float a = j / (float)Sides * Mathf.PI * 2f;
				var dir = normal * Mathf.Cos(a) + bi * Mathf.Sin(a);
				int vi = i * (Sides + 1) + j;
				_verts[vi] = centre + dir * Radius;
				_normals[vi] = dir;
				_uvs[vi] = new Vector2(j / (float)Sides, v);
			}
		}
		_mesh.vertices = _verts;
		_mesh.normals = _normals;
		_mesh.uv = _uvs;
		_mesh.RecalculateBounds();
	}

	private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
	{
		float t2 = t * t, t3 = t2 * t;
		return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
	}

	// A plain strand texture, shared by every rope, with REPEAT tiling; each
	// colour gets its own tinted URP material.
	private static Material Material(RopeColor color)
	{
		// A cached entry whose material has since been destroyed compares equal to null and is
		// rebuilt.
		if (_mats.TryGetValue(color, out var mat) && mat != null) return mat;

		if (_tex == null)
		{
			var texels = new Color32[64 * 64];
			for (int y = 0; y < 64; y++)
			for (int x = 0; x < 64; x++)
			{
				// Strands twist and drift; square waves read as a barcode against the walls.
				float strand = Mathf.Repeat((x + y) / 64f * 3f, 1f);
				float shade = Mathf.SmoothStep(0f, 1f, Mathf.Abs(strand - 0.5f) * 2f); // 0 in the fibre, 1 in the grooves
				// Small per-texel brightness variation of 0 to 0.12 added to the 0.92 base.
				float jitter = ((x * 7 + y * 13) % 5) * 0.03f;
				byte g = (byte)Mathf.Clamp(255f * (1f - shade * 0.5f) * (0.92f + jitter), 0, 255);
				texels[y * 64 + x] = new Color32(g, g, g, 255);
			}
			_tex = new Texture2D(64, 64, TextureFormat.RGBA32, true)
			{
				wrapMode = TextureWrapMode.Repeat,
				filterMode = FilterMode.Bilinear,
				hideFlags = HideFlags.DontUnloadUnusedAsset
			};
			_tex.SetPixels32(texels);
			// Builds mip maps and makes the texture non-readable, freeing its CPU copy;
			// SetPixels32 cannot be called on it again.
			_tex.Apply(true, true);
		}

		// Falls back to the plain URP Lit shader when the first name is not found.
		mat = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
			?? Shader.Find("Universal Render Pipeline/Lit"))
		{ hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true };

		void Set(string prop, UnityEngine.Texture tex)
		{
			if (mat.HasProperty(prop)) mat.SetTexture(prop, tex);
		}
		var tint = Tint(color);
		// Both URP and legacy property names are set so either shader variant picks up the tint
		// and texture.
		if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
		if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
		Set("_BaseMap", _tex);
		Set("_MainTex", _tex);
		// Manila is dry, dyed cordage: matte, with just enough gloss to catch a light.
		if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.15f);

		return _mats[color] = mat;
	}
}
