// Stand-in for UnityEngine (engine): meshes hold their vertex and index data; mesh filters.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        Vector4[] _tangents = new Vector4[0];
        List<int[]> _subs = new List<int[]> { new int[0] };

        static T[] Copy<T>(Il2CppArrayBase<T> a) => a == null ? new T[0] : (T[])((T[])a).Clone();

        public Il2CppStructArray<Vector3> vertices { get => Copy<Vector3>(_vertices); set { _vertices = Copy(value); RecalculateBounds(); } }
        public Il2CppStructArray<Vector3> normals { get => Copy<Vector3>(_normals); set => _normals = Copy(value); }
        public Il2CppStructArray<Vector2> uv { get => Copy<Vector2>(_uv); set => _uv = Copy(value); }
        public Il2CppStructArray<Color> colors { get => Copy<Color>(_colors); set => _colors = Copy(value); }
        public Il2CppStructArray<Color32> colors32 { get => Array.ConvertAll(_colors, c => (Color32)c); set => _colors = Array.ConvertAll(Copy(value), c => (Color)c); }
        public Il2CppStructArray<Vector4> tangents { get => Copy<Vector4>(_tangents); set => _tangents = Copy(value); }
        public Il2CppStructArray<BoneWeight> boneWeights { get; set; } = new BoneWeight[0];
        public Il2CppStructArray<Matrix4x4> bindposes { get; set; } = new Matrix4x4[0];
        /// <summary>
        /// The index format is only stored: no vertex count is ever checked against it, whereas in
        /// Unity a mesh with the 16-bit format cannot index more than 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        // All submeshes' indices one after another; setting them leaves a single submesh.
        public Il2CppStructArray<int> triangles
        {
            get => _subs.SelectMany(s => s).ToArray();
            set { _subs = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(new int[0]); if (value < _subs.Count) _subs.RemoveRange(Math.Max(0, value), _subs.Count - Math.Max(0, value)); }
        }
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds)
        {
            var t = Copy(triangles);
            if (submesh < 0 || submesh >= _subs.Count) throw new ArgumentException($"Mesh '{name}': submesh {submesh} out of range (count {_subs.Count})");
            if (t.Length % 3 != 0) throw new ArgumentException($"Mesh '{name}': triangle index count must be a multiple of 3");
            foreach (var i in t) if (i < 0 || i >= _vertices.Length) throw new ArgumentException($"Mesh '{name}': index {i} out of bounds (vertex count {_vertices.Length})");
            _subs[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }
        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])_subs[submesh].Clone();

        public void Clear() => Clear(true);
        /// <summary>
        /// The keepVertexLayout argument is ignored; every array and all submeshes are reset alike
        /// either way.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _uv = new Vector2[0]; _colors = new Color[0]; _tangents = new Vector4[0];
            _subs = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Both calls do nothing here. In Unity, UploadMeshData(true) frees the CPU copy so the
        /// mesh arrays can no longer be read from script; in this stub they stay readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the area-weighted sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[s[i + 1]] - _vertices[s[i]], _vertices[s[i + 2]] - _vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>
        /// Tangents of the sources are not carried over and the Clear call empties this mesh's own,
        /// so the result has none, unlike Unity, which combines tangents as well.
        /// </summary>
        public void CombineMeshes(Il2CppStructArray<CombineInstance> combine, bool mergeSubMeshes, bool useMatrices)
        {
            var parts = ((CombineInstance[])combine).Where(c => c.mesh != null).ToArray();
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var col = new List<Color>();
            var subs = new List<int[]>();
            bool hasN = parts.Any(p => p.mesh._normals.Length > 0), hasUv = parts.Any(p => p.mesh._uv.Length > 0), hasCol = parts.Any(p => p.mesh._colors.Length > 0);
            foreach (var p in parts)
            {
                var m = p.mesh; int baseIndex = v.Count;
                var mat = useMatrices ? p.transform : Matrix4x4.identity;
                for (int i = 0; i < m._vertices.Length; i++)
                {
                    v.Add(mat.MultiplyPoint3x4(m._vertices[i]));
                    if (hasN) n.Add(i < m._normals.Length ? mat.MultiplyVector(m._normals[i]).normalized : Vector3.zero);
                    if (hasUv) uv.Add(i < m._uv.Length ? m._uv[i] : Vector2.zero);
                    if (hasCol) col.Add(i < m._colors.Length ? m._colors[i] : Color.white);
                }
                var sub = p.subMeshIndex >= 0 && p.subMeshIndex < m._subs.Count ? m._subs[p.subMeshIndex] : new int[0];
                subs.Add(sub.Select(i => i + baseIndex).ToArray());
            }
            Clear();
            _vertices = v.ToArray(); _normals = n.ToArray(); _uv = uv.ToArray(); _colors = col.ToArray();
            _subs = mergeSubMeshes || subs.Count == 0 ? new List<int[]> { subs.SelectMany(s => s).ToArray() } : subs;
            RecalculateBounds();
        }

        // The engine's built-in shapes, as their bounding corners (unit size, centred).
        internal static Mesh Primitive(PrimitiveType type)
        {
            var h = type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f) : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f) : Vector3.one * 0.5f;
            var m = new Mesh { name = type.ToString() };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = Vector3.Scale(h, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            m.vertices = v;
            return m;
        }
    }

    public class MeshFilter : Component
    {
        Mesh _shared;
        public Mesh sharedMesh { get => _shared; set => _shared = value; }
    }
}
