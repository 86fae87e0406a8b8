using UnityEngine;

namespace Grapple
{
    // What a climb grabs. Each kind of rope answers these questions, so the
    // grapple doesn't care which rope it's riding.
    internal abstract class ClimbRope
    {
        internal abstract bool Alive { get; }
        internal abstract Vector3 Anchor { get; }
        internal abstract float Length { get; }
        // Squared distance from p to the nearest point on the rope, and where.
        internal abstract float Closest(Vector3 p, out Vector3 point);

        // Rope ends that can move; none by default.
        internal virtual Rigidbody AnchorRb { get { return null; } }
        internal virtual Transform AnchorT { get { return null; } }
    }

    // A climbable rope given as a list of points.
    internal class PolylineRope : ClimbRope
    {
        internal readonly Vector3[] Points;
        internal int Count;
        internal bool Visible;

        private float _length;

        internal PolylineRope(int capacity) { Points = new Vector3[capacity]; }

        /// <summary>
        /// A segment needs at least two points; Anchor and Closest are only meaningful then.
        /// </summary>
        internal override bool Alive { get { return Visible && Count >= 2; } }
        internal override Vector3 Anchor { get { return Points[0]; } }
        internal override float Length { get { return _length; } }

        internal void Set(Vector3[] pts, int count)
        {
            // Extra input points beyond capacity are dropped silently.
            Count = Mathf.Min(count, Points.Length);
            _length = 0f;
            for (int i = 0; i < Count; i++)
            {
                Points[i] = pts[i];
                if (i > 0) _length += Vector3.Distance(Points[i - 1], Points[i]);
            }
            // The floor keeps the length at least 0.5 even for a single point or coincident
            // points.
            _length = Mathf.Max(_length, 0.5f);
        }

        internal override float Closest(Vector3 p, out Vector3 point)
        {
            point = p;
            // With fewer than two points, the result is float.MaxValue and point stays p.
            float best = float.MaxValue;
            for (int i = 0; i < Count - 1; i++)
            {
                Vector3 a = Points[i];
                Vector3 d = Points[i + 1] - a;
                // Projects p onto the segment, clamped to its ends; a near-zero-length segment
                // uses its start point.
                float t = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
                Vector3 q = a + d * t;
                float d2 = (q - p).sqrMagnitude;
                if (d2 < best) { best = d2; point = q; }
            }
            return best;
        }
    }

    internal static class ClimbRegistry
    {
        internal static readonly System.Collections.Generic.List<ClimbRope> Ropes =
            new System.Collections.Generic.List<ClimbRope>();

        /// <summary>
        /// Adding the same rope twice is ignored.
        /// </summary>
        internal static void Add(ClimbRope rope) { if (!Ropes.Contains(rope)) Ropes.Add(rope); }
        internal static void Remove(ClimbRope rope) { Ropes.Remove(rope); }
    }
}
