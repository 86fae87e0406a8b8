/*
 * Builds the visual airframe for each drone type under a given parent and spins its propellers.
 * Quad types share meshes and materials that are decoded once from the embedded drone.bin into two
 * static caches, and each later Build only creates GameObjects that reference them. The wing and
 * missile types take their geometry from WingModel and MissileModel instead. Each build also
 * creates a camera pivot as a sibling of the model under the same parent, placed by hand at the
 * lens point times the model's scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FpvDrone
{
    // The quad airframe: body (plus warhead on the war drone), props, lights and a
    // camera mount. Mesh data is embedded as drone.bin. Everything here is visual only.
    internal class DroneModel
    {
        internal GameObject    Root;
        /// <summary>
        /// Sibling of Root rather than its child, so Root's scale does not reach it; each build
        /// path scales its offset explicitly.
        /// </summary>
        internal Transform     CameraMount;
        /// <summary>
        /// Spin pivots in the order the prop parts were read from drone.bin, which pairs each one
        /// with SpinDir by index; the wing build fills this list through WingModel instead.
        /// </summary>
        internal readonly List<Transform> Props = new List<Transform>();

        /// <summary>
        /// Set only by BuildWing; switches SpinProps to the single-axis pusher path.
        /// </summary>
        private bool _pusher;

        // Overall build scale.
        private const float ModelScale = 0.55f;

        // Lens position in model space.
        private static readonly Vector3 CameraLens = new Vector3(0f, 0.01f, 0.19f);

        // CW/CCW alternation for arm-local spin axes.
        private static readonly float[] SpinDir = { 1f, -1f, -1f, 1f };

        private class Part
        {
            public string          Name;
            public Vector3         Origin;     // model space == rotor shaft position
            public Mesh            Mesh;       // shared, never destroyed
            public Material[]      Materials;  // shared
        }
        /// <summary>
        /// Non-prop parts keyed by name; Build expects "Body", plus "Warhead" for the war drone, or
        /// the indexer throws.
        /// </summary>
        private static readonly Dictionary<string, Part> _parts = new Dictionary<string, Part>();
        private static readonly List<Part>               _props = new List<Part>();

        /// <summary>
        /// Entry point for every drone type. The wing and the missile take their own paths and
        /// never touch drone.bin; the quad types load the shared meshes once and then only add
        /// GameObjects that reference them.
        /// </summary>
        internal static DroneModel Build(DroneType type, Transform parent, float scale)
        {
            if (type == DroneType.Wing) return BuildWing(parent, scale);
            if (type == DroneType.Missile) return BuildMissile(parent, scale);
            EnsureLoaded();
            var m = new DroneModel();
            m.Root = new GameObject(type == DroneType.War ? "FPV_WarDrone_Model"
                                                          : "FPV_Drone_Model");
            m.Root.transform.SetParent(parent, false);
            // Root carries scale times ModelScale: scale 2 gives a local scale of 1.1, and the
            // lens then sits at (0, 0.011, 0.209).
            m.Root.transform.localScale = Vector3.one * (scale * ModelScale);

            m.Add(_parts["Body"], m.Root.transform);
            if (type == DroneType.War) m.Add(_parts["Warhead"], m.Root.transform);

            foreach (var pd in _props)
            {
                // Pivot at the shaft so spinning turns the blade, not re-centres it.
                var pivot = new GameObject(pd.Name).transform;
                pivot.SetParent(m.Root.transform, false);
                pivot.localPosition = pd.Origin;
                // The mesh sits at the pivot's origin, since Add only applies Origin when the
                // parent is Root.
                m.Add(pd, pivot).transform.localPosition = Vector3.zero;
                m.Props.Add(pivot);
            }

            var cam = new GameObject("FpvCameraPivot").transform;
            // Parented to the caller's transform, not Root, so the lens offset is multiplied by
            // the same factor Root uses.
            cam.SetParent(parent, false);
            cam.localPosition = CameraLens * (scale * ModelScale);
            m.CameraMount = cam;
            AddLights(m, 0.016f);
            return m;
        }

        private static DroneModel BuildWing(Transform parent, float scale)
        {
            const float visualSpan = 1.8f;      // metres at scale 1
            // A scale of 1.8 gives f = 1 and the wing at its authored size; 0.9 gives f = 0.5.
            float f = scale / visualSpan;       // model units are authored in metres

            var m = new DroneModel { _pusher = true };
            m.Root = new GameObject("FPV_Wing_Model");
            m.Root.transform.SetParent(parent, false);
            m.Root.transform.localScale = Vector3.one * f;
            WingModel.Build(m.Root.transform, m.Props);

            var cam = new GameObject("FpvCameraPivot").transform;
            cam.SetParent(parent, false);
            cam.localPosition = WingModel.CameraLens * f;
            m.CameraMount = cam;
            AddLights(m, 0.03f * f);
            return m;
        }

        private static DroneModel BuildMissile(Transform parent, float scale)
        {
            var m = new DroneModel();
            m.Root = new GameObject("FPV_Missile_Model");
            m.Root.transform.SetParent(parent, false);
            m.Root.transform.localScale = Vector3.one * scale;
            // No props: the camera sits at the sensor point MissileModel returns, scaled by hand
            // like the other mounts.
            var cam = new GameObject("FpvCameraPivot").transform;
            cam.SetParent(parent, false);
            cam.localPosition = MissileModel.Build(m.Root.transform) * scale;
            m.CameraMount = cam;
            return m;
        }

        private static void AddLights(DroneModel m, float size)
        {
            // Lighting is optional: any exception is logged as a warning and the model is returned
            // without lights instead of failing the build.
            try { Selvetor.NavLights.Attach(m.Root.transform, size); }
            catch (Exception e) { DroneMod.Log.Warning("Drone lights: " + e.Message); }
        }

        private GameObject Add(Part p, Transform parent)
        {
            var go = new GameObject(p.Name + "_Mesh");
            go.transform.SetParent(parent, false);
            // Parts attached to Root need their model-space offset; parts under a prop pivot
            // already get it from the pivot.
            if (parent == Root.transform) go.transform.localPosition = p.Origin;
            // sharedMesh and sharedMaterials point at the cached assets, so the drone creates no
            // asset of its own that would need destroying.
            go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = p.Materials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows    = false;
            return go;
        }

        internal void SpinProps(float throttle01, float dt)
        {
            // Degrees for this frame: Lerp gives 900 deg/s at idle and 4000 at full throttle, so
            // throttle 0.5 with dt 0.02 gives 2450 * 0.02 = 49 degrees.
            float rate = Mathf.Lerp(900f, 4000f, throttle01) * dt;
            if (_pusher)
            {
                // One pusher rotor: it leans with the flight attitude, so it spins about
                // its own local axis.
                foreach (var pivot in Props) pivot.Rotate(0f, 0f, rate * 1.5f, Space.Self);
                return;
            }
            for (int i = 0; i < Props.Count; i++)
                Props[i].Rotate(0f, rate * SpinDir[i % 4], 0f, Space.Self);
        }

        // ---- asset loading (once, shared by every drone) --------------------

        private static void EnsureLoaded()
        {
            // Reloads when Body is absent or its mesh compares equal to null, which under Unity's
            // overloaded equality also covers a destroyed mesh.
            if (_parts.TryGetValue("Body", out var probe) && probe.Mesh != null) return;
            _parts.Clear();
            _props.Clear();

            byte[] data = Resource("drone.bin");
            // drone.bin is a raw Deflate stream and is fully inflated into memory before parsing.
            using (var ds = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                ds.CopyTo(ms);
                ms.Position = 0;
                using (var br = new BinaryReader(ms))
                {
                    // Layout: the "DRN1" tag, a material table, then the parts, each with its
                    // name, origin, vertex data and submeshes.
                    if (new string(br.ReadChars(4)) != "DRN1") throw new Exception("bad drone model data");
                    int nMat = br.ReadInt32();
                    var mats = new Material[nMat];
                    // Each material entry is a texture name prefixed by a one-byte length; an
                    // empty name yields an untextured material.
                    for (int i = 0; i < nMat; i++) mats[i] = MakeMaterial(new string(br.ReadChars(br.ReadByte())));

                    int nPart = br.ReadInt32();
                    for (int i = 0; i < nPart; i++)
                    {
                        var p = new Part { Name = new string(br.ReadChars(br.ReadByte())) };
                        p.Origin = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        int nv = br.ReadInt32();
                        var verts = new Vector3[nv]; var norms = new Vector3[nv]; var uvs = new Vector2[nv];
                        for (int v = 0; v < nv; v++)
                        {
                            verts[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            norms[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            uvs[v]   = new Vector2(br.ReadSingle(), br.ReadSingle());
                        }
                        int nSub = br.ReadInt32();
                        // 32-bit indices allow parts with more than 65535 vertices;
                        // DontUnloadUnusedAsset stops Unity's unused-asset cleanup from freeing a
                        // mesh the static cache still holds.
                        var mesh = new Mesh { name = "Drone_" + p.Name,
                                              indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                                              hideFlags = HideFlags.DontUnloadUnusedAsset };
                        mesh.vertices = verts; mesh.normals = norms; mesh.uv = uvs;
                        mesh.subMeshCount = nSub;
                        p.Materials = new Material[nSub];
                        for (int s = 0; s < nSub; s++)
                        {
                            // Each submesh is a material index followed by a length-prefixed list
                            // of triangle indices.
                            int midx = br.ReadInt32(); int nt = br.ReadInt32();
                            var tris = new int[nt];
                            for (int t = 0; t < nt; t++) tris[t] = br.ReadInt32();
                            mesh.SetTriangles(tris, s);
                            // Out-of-range indices are pinned to the table: with 3 materials,
                            // index 7 uses material 2 and -1 uses material 0.
                            p.Materials[s] = mats[Mathf.Clamp(midx, 0, nMat - 1)];
                        }
                        mesh.RecalculateBounds();
                        p.Mesh = mesh;
                        if (p.Name.StartsWith("Prop")) _props.Add(p); else _parts[p.Name] = p;
                    }
                }
            }
        }

        // Untextured materials are dark grey; otherwise the embedded texture is used.
        private static Material MakeMaterial(string textureFile)
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                     ?? Shader.Find("Universal Render Pipeline/Lit")
                     ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            var m = new Material(sh) { hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true };
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
            if (m.HasProperty("_Metallic"))   m.SetFloat("_Metallic", 0f);
            if (string.IsNullOrEmpty(textureFile))
            {
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(0.12f, 0.12f, 0.13f));
                return m;
            }
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                { name = textureFile, hideFlags = HideFlags.DontUnloadUnusedAsset };
            ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(Resource(textureFile)), false);
            tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 2;
            // Apply(true, true) rebuilds the mipmaps and then drops the CPU copy, leaving the
            // texture non-readable.
            tex.Apply(true, true);
            // A white base colour leaves the texture unchanged, and both _BaseMap and _MainTex are
            // set so whichever property the shader has picks it up.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_BaseMap"))   m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex"))   m.SetTexture("_MainTex", tex);
            return m;
        }

        private static byte[] Resource(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FpvDrone." + name)
                           ?? throw new Exception("missing embedded " + name))
            {
                var b = new byte[s.Length];
                // Stream.Read may return fewer bytes than requested, so it loops until the buffer
                // is full.
                for (int n = 0; n < b.Length;) n += s.Read(b, n, b.Length - n);
                return b;
            }
        }
    }
}
