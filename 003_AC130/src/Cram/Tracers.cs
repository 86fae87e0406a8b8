using UnityEngine;

namespace Cram
{
	// Tracer rounds and the airburst flash: two pooled objects for ALL Cram guns
	// instead of one particle object per round.
	//   * Tracers: a single camera-facing ribbon mesh (two crossed quads per
	//     round) holding up to 160 rounds in flight. Rounds travel at 1100 m/s.
	//   * Airburst: 8 flash quads from a pool; each grows and disappears after
	//     0.14 s.
	internal static class Tracers
	{
		private const int Max = 160;
		private const float Speed = 1100f;   // flight speed once in the air
		/// <summary>
		/// At 1100 m/s, 16 m is about 1/70 s of flight.
		/// </summary>
		private const float Length = 16f;    // ribbon length (~1/70 s of travel)
		private const float Width = 0.3f;    // half-thickness

		private static int _next;
		private static Mesh _mesh;
		private static GameObject _go;
		private static Vector3[] _verts;
		private static Material _mat;

		private struct Round
		{
			public Vector3 From;
			public Vector3 Dir;
			public float Dist;
			public float Max;
			public bool Live;
		}

		private static readonly Round[] _rounds = new Round[Max];

		internal static void Fire(Vector3 from, Vector3 dir, float maxDist)
		{
			Ensure();
			// The pool is a ring: a 161st round overwrites the oldest slot whether or not it is
			// still live.
			_rounds[_next] = new Round
			{
				From = from, Dir = dir.normalized, Dist = 0f,
				Max = maxDist,
				Live = true,
			};
			_next = (_next + 1) % Max;
		}

		internal static void Update(float dt)
		{
			UpdateBursts(dt);
			if (_mesh == null) return;
			var head = BoneLib.Player.Head;
			Vector3 cam = head != null ? head.position : Vector3.zero;

			bool anyLive = false;
			for (int i = 0; i < Max; i++)
			{
				ref var r = ref _rounds[i];
				// Each round owns 8 vertices: 4 for the camera-facing quad, 4 for the
				// perpendicular one.
				int v = i * (4 + 4);  // ribbon faces + cross faces
				if (!r.Live)
				{
					// Dead rounds collapse to the origin so their triangles have zero area and
					// draw nothing.
					for (int k = 0; k < 4 + 4; k++) _verts[v + k] = Vector3.zero;
					continue;
				}
				r.Dist += Speed * dt;
				// A round dies only once its tail has passed maxDist, so the ribbon shrinks into
				// the end point rather than vanishing.
				if (r.Dist - Length >= r.Max)
				{
					r.Live = false;
					for (int k = 0; k < 4 + 4; k++) _verts[v + k] = Vector3.zero;
					continue;
				}
				anyLive = true;
				// Tail is clamped at the muzzle and head at maxDist, so the ribbon grows out of
				// the gun and never overshoots.
				Vector3 a = r.From + r.Dir * Mathf.Max(0f, r.Dist - Length);
				Vector3 b = r.From + r.Dir * Mathf.Min(r.Dist, r.Max);
				Vector3 mid = (a + b) * 0.5f;
				Vector3 side = Vector3.Cross(r.Dir, cam - mid);
				// When the camera lies on the flight line the cross product is near zero; world up
				// stands in so normalizing doesn't yield a zero vector.
				if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(r.Dir, Vector3.up);
				side = side.normalized * Width;   // first ribbon, face to camera
				Vector3 side2 = Vector3.Cross(r.Dir, side).normalized * Width;
				_verts[v + 0] = a - side;
				_verts[v + 1] = a + side;
				_verts[v + 2] = b + side;
				_verts[v + 3] = b - side;
				_verts[v + 4] = a - side2;        // second ribbon, perpendicular,
				_verts[v + 5] = a + side2;        // so the round stays visible
				_verts[v + 6] = b + side2;        // looking straight down its
				_verts[v + 7] = b - side2;        // own flight line
			}

			// The object is disabled when nothing flies, so no mesh upload or draw happens while
			// idle.
			_go.SetActive(anyLive);
			if (!anyLive) return;
			_mesh.vertices = _verts;
			// Vertices move every frame; without fresh bounds the mesh may be culled while rounds
			// are visible.
			_mesh.RecalculateBounds();
		}

		// Builds the shared ribbon mesh once: two quads per round, each drawn
		// with both windings so it shows from either side.
		private static void Ensure()
		{
			if (_mesh != null && _go != null) return;

			_verts = new Vector3[Max * 8];
			var uv = new Vector2[Max * 8];
			// 24 indices per round: 2 quads × 2 triangles × 2 windings × 3 indices.
			var tris = new int[Max * 24];
			for (int i = 0; i < Max; i++)
			{
				int v = i * 8;
				int t = i * 24;
				for (int q = 0; q < 2; q++)
				{
					int qv = v + q * 4;
					uv[qv + 0] = new Vector2(0f, 0f);
					uv[qv + 1] = new Vector2(1f, 0f);
					uv[qv + 2] = new Vector2(1f, 1f);
					uv[qv + 3] = new Vector2(0f, 1f);
					int qt = t + q * 12;
					tris[qt + 0] = qv;
					tris[qt + 1] = qv + 1;
					tris[qt + 2] = qv + 2;
					tris[qt + 3] = qv;
					tris[qt + 4] = qv + 2;
					tris[qt + 5] = qv + 3;
					// The same triangles again in reverse order, so the quad shows with back-face
					// culling on.
					tris[qt + 6] = qv;
					tris[qt + 7] = qv + 2;
					tris[qt + 8] = qv + 1;
					tris[qt + 9] = qv;
					tris[qt + 10] = qv + 3;
					tris[qt + 11] = qv + 2;
				}
			}

			_mesh = new Mesh
			{
				name = "Cram_Tracers",
				hideFlags = HideFlags.DontUnloadUnusedAsset,
			};
			// Marks the mesh for frequent vertex updates.
			_mesh.MarkDynamic();
			_mesh.vertices = _verts;
			_mesh.uv = uv;
			_mesh.triangles = tris;

			_go = new GameObject("Cram_Tracers");
			UnityEngine.Object.DontDestroyOnLoad(_go);
			_go.AddComponent<MeshFilter>().sharedMesh = _mesh;
			var mr = _go.AddComponent<MeshRenderer>();
			_mat = CramAsset.FxMaterial("fx_tracer.png", 3100);
			mr.sharedMaterial = _mat;
			mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			mr.receiveShadows = false;
		}

		// ---------------------------------------------------------------
		// Airburst: a pool of 8 flash quads, not a per-burst particle tree.
		// Each lives 0.14 s, turned to face the camera with a fixed roll per
		// pool slot.
		// ---------------------------------------------------------------
		private const int Bursts = 8;
		private static int _nextBurst;

		internal static void Burst(Vector3 at)
		{
			// Pool is built on the first burst; slot 0 stands for the whole pool.
			if (_burst[0] == null)
			{
				var spriteMat = CramAsset.FxMaterial("fx_flash_front.png", 3120);
				for (int i = 0; i < Bursts; i++)
				{
					var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
					// The primitive's collider is removed so flashes don't block or catch physics.
					UnityEngine.Object.Destroy(go.GetComponent<Collider>());
					go.name = "Cram_Airburst";
					UnityEngine.Object.DontDestroyOnLoad(go);
					var mr = go.GetComponent<MeshRenderer>();
					mr.sharedMaterial = spriteMat;
					mr.shadowCastingMode =
						UnityEngine.Rendering.ShadowCastingMode.Off;
					go.SetActive(false);
					_burst[i] = go.transform;
					// An age beyond the 0.14 s life marks the slot as spent.
					_burstAge[i] = 99f;
				}
			}
			// With 8 slots, a ninth overlapping burst restarts the oldest flash.
			var t = _burst[_nextBurst];
			_burstAge[_nextBurst] = 0f;
			_nextBurst = (_nextBurst + 1) % Bursts;
			t.position = at;
			t.gameObject.SetActive(true);
		}

		private static readonly Transform[] _burst = new Transform[Bursts];
		private static readonly float[] _burstAge = new float[Bursts];

		private static void UpdateBursts(float dt)
		{
			if (_burst[0] == null) return;
			var head = BoneLib.Player.Head;
			for (int i = 0; i < Bursts; i++)
			{
				var t = _burst[i];
				if (t == null || !t.gameObject.activeSelf) continue;
				_burstAge[i] += dt;
				if (_burstAge[i] > 0.14f)
				{
					t.gameObject.SetActive(false);
					continue;
				}
				// The flash grows linearly from 1.5 to 4 over its life.
				float w = Mathf.Lerp(1.5f, 4f, _burstAge[i] / 0.14f);
				t.localScale = new Vector3(w, w, w);
				if (head != null)
				{
					// Each slot gets a different roll (47° apart) so overlapping flashes don't
					// look identical.
					t.rotation = Quaternion.LookRotation(t.position - head.position)
						* Quaternion.Euler(0f, 0f, i * 47f);
				}
			}
		}

		internal static void Clear()
		{
			// Vertices are not cleared here; the next Update zeroes them for dead rounds.
			for (int i = 0; i < Max; i++) _rounds[i].Live = false;
			for (int i = 0; i < Bursts; i++)
			{
				if (_burst[i] != null) _burst[i].gameObject.SetActive(false);
			}
		}
	}
}
