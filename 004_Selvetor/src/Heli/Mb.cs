/*
 * Builds procedural meshes. Every shape appends its vertices to one shared list and its triangle
 * indices to the list of the submesh it names, so indices are absolute positions in that shared
 * list. Loft stitches rings of equal length into quads and can close the ends with fan caps. Tube
 * and Box work out rings or corners and feed them through the same quad helpers. Build copies
 * whatever has been added so far into a Unity Mesh, so shapes added afterwards are not in the mesh
 * it returns.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Heli
{
    internal sealed class Mb
    {
        private readonly List<Vector3> _v = new List<Vector3>();
        /// <summary>
        /// One index list per submesh; every submesh number passed in must lie between 0 and
        /// submeshes-1.
        /// </summary>
        private readonly List<int>[] _t;
        internal Mb(int submeshes)
        {
            _t = new List<int>[submeshes];
            for (int s = 0; s < submeshes; s++) _t[s] = new List<int>();
        }

        /// <summary>
        /// Returns the new vertex's index in the shared list.
        /// </summary>
        private int Add(Vector3 p) { _v.Add(p); return _v.Count - 1; }

        private void Tri(int s, int a, int b, int c)
        {
            List<int> tris = _t[s];
            tris.Add(a); tris.Add(b); tris.Add(c);
        }

        /// <summary>
        /// Splits the quad along the a–c diagonal, and both triangles keep the quad's winding.
        /// </summary>
        private void Quad(int s, int a, int b, int c, int d)
        {
            Tri(s, a, b, c);
            Tri(s, a, c, d);
        }

        /// <summary>
        /// Joins consecutive rings of the same segment count into a tube/box/silhouette wall.
        /// <paramref name="sub"/> picks the submesh from the quad's centre; a negative result leaves
        /// that quad out. Caps close the ends when asked and take <paramref name="capSub"/>.
        /// </summary>
        internal void Loft(IList<Vector3[]> rings, Func<Vector3, int> sub, bool capStart, bool capEnd, int capSub, bool insideOut = false)
        {
            // Every ring must have the same count n as the first. Point i of ring r ends up at
            // index first + r*n + i.
            int n = rings[0].Length;
            int first = _v.Count;
            foreach (Vector3[] ring in rings)
                foreach (Vector3 p in ring) _v.Add(p);

            for (int r = 0; r + 1 < rings.Count; r++)
                for (int i = 0; i < n; i++)
                {
                    // Wraps the last segment back to point 0: with n = 4, i = 3 gives j = 0.
                    int j = (i + 1) % n;
                    int a0 = first + r * n + i, a1 = first + r * n + j;
                    int b0 = first + (r + 1) * n + j, b1 = first + (r + 1) * n + i;
                    // The quad's submesh is chosen from the midpoint of its a0–b0 diagonal.
                    int s = sub((_v[a0] + _v[b0]) * 0.5f);
                    if (s < 0) continue;
                    // The reversed corner order flips the winding, so the face points the other
                    // way.
                    if (insideOut) Quad(s, a0, b1, b0, a1);
                    else Quad(s, a0, a1, b0, b1);
                }

            if (capStart) Cap(first, n, capSub, false);
            if (capEnd) Cap(first + (rings.Count - 1) * n, n, capSub, true);
        }

        /// <summary>
        /// Fans triangles from an added centroid vertex. The start and end caps use opposite
        /// windings, so they face away from each other.
        /// </summary>
        private void Cap(int start, int n, int s, bool facingOn)
        {
            Vector3 ctr = Vector3.zero;
            for (int i = 0; i < n; i++) ctr += _v[start + i];
            int c = Add(ctr / n);
            for (int i = 0; i < n; i++)
            {
                int a = start + i, b = start + (i + 1) % n;
                if (facingOn) Tri(s, c, a, b); else Tri(s, c, b, a);
            }
        }

        /// <summary>Tube along a local-space path, with parallel-transported frames so it doesn't twist.</summary>
        internal void Tube(int s, IList<Vector3> pts, float r, int seg)
        {
            List<Vector3[]> rings = new List<Vector3[]>();
            Vector3 prev = Vector3.zero;
            for (int p = 0; p < pts.Count; p++)
            {
                // Ends use a one-sided difference and inner points a central difference, so at
                // least two points are needed.
                Vector3 fwd = p == 0 ? pts[1] - pts[0]
                            : p == pts.Count - 1 ? pts[p] - pts[p - 1]
                            : pts[p + 1] - pts[p - 1];
                fwd.Normalize();
                // The first frame avoids crossing with a near-parallel up axis. Later frames
                // project the previous one onto the new plane, so the rings don't spin about the
                // path.
                if (p == 0) prev = Vector3.Cross(fwd, Mathf.Abs(fwd.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                else prev = Vector3.ProjectOnPlane(prev, fwd).normalized;
                Vector3 side = Vector3.Cross(fwd, prev);
                Vector3[] ring = new Vector3[seg];
                for (int i = 0; i < seg; i++)
                {
                    // With seg = 8, the points are spaced 45 degrees apart.
                    float a = i * Mathf.PI * 2f / seg;
                    ring[i] = pts[p] + (prev * Mathf.Cos(a) + side * Mathf.Sin(a)) * r;
                }
                rings.Add(ring);
            }
            Loft(rings, _ => s, true, true, s);
        }

        /// <summary>A box in its own frame, each face with its own four corners so the normals stay flat.</summary>
        internal void Box(int s, Vector3 c, Vector3 size, UnityEngine.Quaternion rot)
        {
            Vector3 h = size * 0.5f;
            Vector3 x = new Vector3(h.x, 0f, 0f);
            Vector3 y = new Vector3(0f, h.y, 0f);
            Vector3 z = new Vector3(0f, 0f, h.z);
            // In each call, n offsets the face from the centre, and u and v span its corners at
            // ±u±v.
            Face(s, c, rot, z, y, x);
            Face(s, c, rot, -z, x, y);
            Face(s, c, rot, x, z, y);
            Face(s, c, rot, -x, y, z);
            Face(s, c, rot, y, x, z);
            Face(s, c, rot, -y, z, x);
        }

        private void Face(int s, Vector3 c, UnityEngine.Quaternion rot, Vector3 n, Vector3 u, Vector3 v)
        {
            Vector3 ctr = c + rot * n;
            int a = Add(ctr + rot * (-u - v));
            int b = Add(ctr + rot * (-u + v));
            int d = Add(ctr + rot * (u + v));
            int e = Add(ctr + rot * (u - v));
            Quad(s, a, b, d, e);
        }

        internal Mesh Build(string name)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            // 16-bit indices top out at 65535 vertices.
            if (_v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.vertices = _v.ToArray();
            m.subMeshCount = _t.Length;
            for (int s = 0; s < _t.Length; s++) m.SetTriangles(_t[s].ToArray(), s);
            // Vertices shared by lofted quads get averaged normals, while Box's separate corners
            // keep their faces flat.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
