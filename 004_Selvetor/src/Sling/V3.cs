/*
 * Holds three-float vectors and the arithmetic, products, distances and clamped interpolation that
 * the sling maths needs, computed with System.Math instead of Unity's helpers. The implicit
 * conversions let any Vector3 go in and any result go back out without casts.
 */
using System;
using UnityEngine;

namespace Sling
{
    // Small mutable vector the strap and rope maths run on; converts freely to and from Vector3.
    internal struct V3
    {
        public float x, y, z;

        public V3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator Vector3(V3 v) => new Vector3(v.x, v.y, v.z);
        public static implicit operator V3(Vector3 v) => new V3(v.x, v.y, v.z);

        public static V3 Up => new V3(0f, 1f, 0f);
        public static V3 Right => new V3(1f, 0f, 0f);
        public static V3 Forward => new V3(0f, 0f, 1f);

        public static V3 operator +(V3 a, V3 b) => new V3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static V3 operator -(V3 a) => new V3(-a.x, -a.y, -a.z);
        public static V3 operator +(V3 a) => a;
        public static V3 operator *(V3 a, float k) => new V3(a.x * k, a.y * k, a.z * k);
        public static V3 operator /(V3 a, float k) => new V3(a.x / k, a.y / k, a.z / k);

        public float SqrMagnitude => x * x + y * y + z * z;
        public float Magnitude => (float)Math.Sqrt(SqrMagnitude);

        public V3 Normalized
        {
            get
            {
                float m = Magnitude;
                // A length at or below 1e-5 gives the zero vector instead of dividing by almost
                // nothing. For example, (3,4,0) has magnitude 5 and becomes (0.6,0.8,0).
                return m > 1e-5f ? this / m : default;
            }
        }

        public static float Dot(V3 a, V3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        /// <summary>
        /// This is the component form of a × b. Cross(Right, Up) gives (0,0,1), which is Forward.
        /// </summary>
        public static V3 Cross(V3 a, V3 b) => new V3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(V3 a, V3 b) => (a - b).Magnitude;
        public static float SqrDistance(V3 a, V3 b) => (a - b).SqrMagnitude;
        public static V3 Min(V3 a, V3 b) => new V3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static V3 Max(V3 a, V3 b) => new V3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        /// <summary>
        /// t is clamped to [0,1], so Lerp never extrapolates: t = 1.5 returns b and t = -1 returns
        /// a.
        /// </summary>
        public static V3 Lerp(V3 a, V3 b, float t) => a + (b - a) * Clamp01(t);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// A NaN v fails both comparisons and comes back unchanged.
        /// </summary>
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
    }
}
