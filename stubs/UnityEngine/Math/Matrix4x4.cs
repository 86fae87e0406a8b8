// Stand-in for UnityEngine (engine): Matrix4x4 (column-major, mRowColumn).
using System;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        private Vector4 Row(int r) => r switch
        {
            0 => new(m00, m01, m02, m03),
            1 => new(m10, m11, m12, m13),
            2 => new(m20, m21, m22, m23),
            _ => new(m30, m31, m32, m33)
        };

        public Vector4 GetColumn(int i) => i switch
        {
            0 => new(m00, m10, m20, m30),
            1 => new(m01, m11, m21, m31),
            2 => new(m02, m12, m22, m32),
            3 => new(m03, m13, m23, m33),
            _ => throw new IndexOutOfRangeException("Invalid column index!")
        };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 c0 = q * new Vector3(s.x, 0f, 0f), c1 = q * new Vector3(0f, s.y, 0f), c2 = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = c0.x, m10 = c0.y, m20 = c0.z,
                m01 = c1.x, m11 = c1.y, m21 = c1.z,
                m02 = c2.x, m12 = c2.y, m22 = c2.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f
            };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>
        /// The point transform adds the translation and this line then takes it away again, so with
        /// a large translation the result can differ by float rounding from Unity's MultiplyVector,
        /// which uses only the 3x3 part.
        /// </summary>
        public Vector3 MultiplyVector(Vector3 v) => MultiplyPoint3x4(v) - new Vector3(m03, m13, m23);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Vector4 r0 = a.Row(0), r1 = a.Row(1), r2 = a.Row(2), r3 = a.Row(3);
            Vector4 c0 = b.GetColumn(0), c1 = b.GetColumn(1), c2 = b.GetColumn(2), c3 = b.GetColumn(3);
            return new Matrix4x4
            {
                m00 = Dot(r0, c0), m01 = Dot(r0, c1), m02 = Dot(r0, c2), m03 = Dot(r0, c3),
                m10 = Dot(r1, c0), m11 = Dot(r1, c1), m12 = Dot(r1, c2), m13 = Dot(r1, c3),
                m20 = Dot(r2, c0), m21 = Dot(r2, c1), m22 = Dot(r2, c2), m23 = Dot(r2, c3),
                m30 = Dot(r3, c0), m31 = Dot(r3, c1), m32 = Dot(r3, c2), m33 = Dot(r3, c3)
            };
        }

        // Gauss-Jordan with partial pivoting; a singular matrix gives the zero matrix, as in Unity.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int r = 0; r < 4; r++)
                {
                    Vector4 row = Row(r);
                    a[r, 0] = row.x; a[r, 1] = row.y; a[r, 2] = row.z; a[r, 3] = row.w; a[r, 4 + r] = 1.0;
                }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-12) return default;
                    for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
                    double d = a[c, c];
                    for (int k = 0; k < 8; k++) a[c, k] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c || a[r, c] == 0.0) continue;
                        double f = a[r, c];
                        for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                    }
                }
                float At(int r, int c) => (float)a[r, 4 + c];
                return new Matrix4x4
                {
                    m00 = At(0, 0), m01 = At(0, 1), m02 = At(0, 2), m03 = At(0, 3),
                    m10 = At(1, 0), m11 = At(1, 1), m12 = At(1, 2), m13 = At(1, 3),
                    m20 = At(2, 0), m21 = At(2, 1), m22 = At(2, 2), m23 = At(2, 3),
                    m30 = At(3, 0), m31 = At(3, 1), m32 = At(3, 2), m33 = At(3, 3)
                };
            }
        }

        private static float Dot(Vector4 a, Vector4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    }
}
