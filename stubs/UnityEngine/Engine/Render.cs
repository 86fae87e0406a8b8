// Stand-in for UnityEngine (engine): shaders, materials, renderers, cameras, lights, LODs and render settings.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }

    public struct LightBakingOutput
    {
        public LightmapBakeType lightmapBakeType;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a name with no shader behind it. This stub always
            // returns a Shader with that name, and it caches it so the same name returns the same
            // object.
            lock (_found) { if (!_found.TryGetValue(name, out var s) || s == null) _found[name] = s = new Shader { name = name }; return s; }
        }

        public static int PropertyToID(string name)
        {
            lock (_ids) { if (!_ids.TryGetValue(name, out var id)) _ids[name] = id = _ids.Count; return id; }
        }
    }

    // Values per property id; a material keeps its values in one too.
    public class MaterialPropertyBlock : Il2CppSystem.Object
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        internal T Get<T>(int id, T unset) => Values.TryGetValue(id, out var v) && v is T t ? t : unset;

        public void Clear() => Values.Clear();
        internal void CopyTo(MaterialPropertyBlock dest) { foreach (var kv in Values) dest.Values[kv.Key] = kv.Value; }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => Values[id] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => Values[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => Values[id] = value;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get(id, Color.white);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
    }

    public class Material : Object
    {
        readonly MaterialPropertyBlock _p = new MaterialPropertyBlock();
        readonly HashSet<string> _keywords = new HashSet<string>();
        int _queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            source._p.CopyTo(_p);
            _keywords.UnionWith(source._keywords);
            _queue = source._queue;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// With no queue set, this stub reads Geometry, whereas Unity reports the shader's own
        /// queue.
        /// </summary>
        public int renderQueue { get => _queue >= 0 ? _queue : (int)RenderQueue.Geometry; set => _queue = value; }
        public bool enableInstancing { get; set; }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get { var v = ST("_MainTex"); return new Vector2(v.x, v.y); } set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get { var v = ST("_MainTex"); return new Vector2(v.z, v.w); } set => SetTextureOffset("_MainTex", value); }

        // Shaders here have no source to read their property list from: every shader takes any property.
        public bool HasProperty(string name) => shader != null;

        public void SetFloat(string name, float value) => _p.SetFloat(name, value);
        public void SetInt(string name, int value) => _p.SetInt(name, value);
        public void SetColor(string name, Color value) => _p.SetColor(name, value);
        public void SetColor(int id, Color value) => _p.SetColor(id, value);
        public void SetTexture(string name, Texture value) => _p.SetTexture(name, value);
        public Color GetColor(string name) => _p.GetColor(name);
        public Texture GetTexture(string name) => _p.GetTexture(name);

        // Scale and offset live in the texture's "_ST" vector (scale xy, offset zw).
        Vector4 ST(string name) => _p.Get(Shader.PropertyToID(name + "_ST"), new Color(1f, 1f, 0f, 0f));
        void ST(string name, Vector4 v) => _p.SetColor(name + "_ST", v);
        public void SetTextureScale(string name, Vector2 s) { var v = ST(name); ST(name, new Vector4(s.x, s.y, v.z, v.w)); }
        public void SetTextureOffset(string name, Vector2 o) { var v = ST(name); ST(name, new Vector4(v.x, v.y, o.x, o.y)); }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; } }
        public Il2CppReferenceArray<Material> sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])((Material[])value).Clone(); }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { _block.Clear(); properties?.CopyTo(_block); }

        // Bounds in the renderer's own space; empty when there is nothing to draw.
        internal virtual Bounds? LocalBox => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
        internal virtual bool WorldSpace => false;

        public Bounds bounds
        {
            get
            {
                var box = LocalBox;
                if (box == null) return new Bounds(transform.position, Vector3.zero);
                var b = box.Value;
                if (WorldSpace) return b;
                var m = transform.localToWorldMatrix;
                var w = new Bounds(m.MultiplyPoint3x4(b.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    w.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return w;
            }
        }

        internal override object CopyForClone()
        {
            var c = (Renderer)base.CopyForClone();
            c._mats = (Material[])_mats.Clone();
            c._block = new MaterialPropertyBlock();
            _block.CopyTo(c._block);
            return c;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public SkinQuality quality { get; set; }
        internal override Bounds? LocalBox => sharedMesh?.bounds;

        // The mesh as the bones pose it now, in this renderer's space.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var v = (Vector3[])sharedMesh.vertices;
            var w = (BoneWeight[])sharedMesh.boneWeights;
            var bind = (Matrix4x4[])sharedMesh.bindposes;
            var b = (Transform[])bones;
            if (w.Length == v.Length && bind.Length == b.Length && b.Length > 0)
            {
                var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                for (int i = 0; i < v.Length; i++)
                {
                    var bw = w[i]; var p = Vector3.zero;
                    (int k, float f)[] parts = { (bw.boneIndex0, bw.weight0), (bw.boneIndex1, bw.weight1), (bw.boneIndex2, bw.weight2), (bw.boneIndex3, bw.weight3) };
                    foreach (var (k, f) in parts) if (f > 0 && b[k] != null) p += (b[k].localToWorldMatrix * bind[k]).MultiplyPoint3x4(v[i]) * f;
                    v[i] = toLocal.MultiplyPoint3x4(p);
                }
            }
            // Only positions and triangles reach the baked mesh here, while Unity's BakeMesh also
            // writes normals and the mesh's other vertex data.
            mesh.vertices = v;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[0];

        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }

        public void SetPosition(int index, Vector3 position) => _points[index] = position;

        internal override bool WorldSpace => useWorldSpace;
        internal override Bounds? LocalBox
        {
            get
            {
                if (_points.Length == 0) return null;
                var b = new Bounds(_points[0], Vector3.zero);
                foreach (var p in _points) b.Encapsulate(p);
                return b;
            }
        }
        internal override object CopyForClone() { var c = (LineRenderer)base.CopyForClone(); c._points = (Vector3[])_points.Clone(); return c; }
    }

    // The trail's points are not simulated; it holds its settings.
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public class Camera : Behaviour
    {
        // The camera the game tags MainCamera (the player's head), set by whoever builds the rig.
        internal static Camera Main;
        public static Camera main => Main != null && Main.isActiveAndEnabled ? Main : null;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        float[] _cull = new float[32];
        public Il2CppStructArray<float> layerCullDistances { get => (float[])_cull.Clone(); set { var v = (float[])value; if (v.Length != 32) throw new ArgumentException("Array needs to contain exactly 32 floats for layerCullDistances."); _cull = (float[])v.Clone(); } }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public class LOD : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<Renderer> renderers;
    }

    public class LODGroup : Component
    {
        internal LOD[] Lods = new LOD[0];
        internal int Forced = -1;
        public Il2CppReferenceArray<LOD> GetLODs() => Lods.Select(l => new LOD { renderers = l.renderers }).ToArray();
        public void ForceLOD(int index) => Forced = index;
    }

    public class LightmapData : Il2CppSystem.Object
    {
        public Texture2D lightmapColor { get; set; }
    }

    public static class LightmapSettings
    {
        static LightmapData[] _maps = new LightmapData[0];
        public static Il2CppReferenceArray<LightmapData> lightmaps { get => (LightmapData[])_maps.Clone(); set => _maps = ((LightmapData[])value ?? new LightmapData[0]).ToArray(); }
    }

    public static class LightProbes
    {
        // The level's ambient light; there are no baked probes to blend, so every point gets it.
        internal static SphericalHarmonicsL2 Ambient;
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe) => probe = Ambient;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int masterTextureLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        /// <summary>
        /// This value is fixed to Linear here, whereas Unity reports the color space the project is
        /// set to.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class Graphics
    {
        // Copies the source pixels into the destination, sampled to its size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            var d = dest ?? RenderTexture.active;
            if (source == null || d == null || source.W == 0 || source.H == 0) return;
            // Each destination pixel takes the nearest source pixel by integer division, with no
            // filtering and no material, where Unity draws through a shader. For example, copying
            // a 4x4 source into 2x2, destination x 1 reads source x 1*4/2 = 2.
            for (int y = 0; y < d.H; y++)
                for (int x = 0; x < d.W; x++)
                    d.Px[y * d.W + x] = source.Px[(y * source.H / d.H) * source.W + x * source.W / d.W];
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            var t = RenderTexture.active;
            // clearDepth is ignored because this stub keeps no depth buffer, whereas Unity clears
            // depth as well when asked. Only the active texture's pixels are filled.
            if (clearColor && t != null) Array.Fill(t.Px, (Color32)backgroundColor);
        }
    }
}
