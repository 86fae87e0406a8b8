// Stand-in for UnityEngine (engine): meshes hold their vertex and index data.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[] _triangles = new int[0];

        public Il2CppStructArray<Vector3> vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])((Vector3[])value).Clone(); RecalculateBounds(); } }
        public Il2CppStructArray<int> triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])((int[])value).Clone(); }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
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
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
}
