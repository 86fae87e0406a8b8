// Stand-in for UnityEngine (engine): Ray and Rect.
namespace UnityEngine
{
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        /// <summary>
        /// Get-only here, while in Unity origin and direction can be set.
        /// </summary>
        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }
}
