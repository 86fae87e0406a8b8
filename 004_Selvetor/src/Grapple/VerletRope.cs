using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Grapple;

// A Verlet rope in world space: constant-length links, gravity, a fixed head at the muzzle
// plus up to three external pins along it, and collision with world geometry that ignores
// the owning player's rig. No colliders are built, so it costs a few raycasts per step.
internal class VerletRope
{
    /// <summary>
    /// MaxPoints sizes every per-point array, so Count is never allowed to exceed it.
    /// </summary>
    internal const int MaxPoints = 24;
    private const int Iterations = 6;
    private const float TargetSpacing = 0.6f;   // metres of rope per point

    private readonly Vector3[] _prev = new Vector3[MaxPoints];
    private readonly bool[] _pinned = new bool[MaxPoints];
    private readonly bool[] _resting = new bool[MaxPoints];
    internal readonly Vector3[] P = new Vector3[MaxPoints];
    internal int Count { get; private set; }
    internal float Segment { get; private set; }
    internal float Length => Segment * (Count - 1);
    internal bool Alive { get; private set; }
    private const float Radius = 0.02f;
    private const float Damping = 0.99f;
    private RigManagerFilter _ignore;
    private int _parity;

    internal void Build(Vector3 anchor, Vector3 towards, float length, RigManagerFilter ignore)
    {
        _ignore = ignore;
        // Enough links for a comfortable segment, capped so the solve stays cheap; the
        // segment length is scaled so the links add up to the requested length.
        Count = Mathf.Clamp(Mathf.CeilToInt(length / TargetSpacing) + 1, 8, MaxPoints);
        // For example, 6 m gives ceil(10)+1 = 11 points at 0.6 m each, while 2 m gives 5, which is
        // raised to 8 points at about 0.286 m each.
        Segment = length / (Count - 1);
        Vector3 dir = towards - anchor;
        // A target at the anchor falls back to straight down; otherwise every point would start
        // stacked on the anchor.
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
        // Previous equals current, so the rope starts with no velocity.
        for (int i = 0; i < Count; i++) { P[i] = _prev[i] = anchor + dir * (Segment * i); }
        Alive = true;
    }

    internal void Destroy()
    {
        Alive = false;
    }

    internal void Step(float dt, Vector3 anchor, Pin a, Pin b, Pin c)
    {
        if (!Alive) { return; }
        // Pin 0 is always at the muzzle; each active external pin is mapped to a link.
        for (int i = 0; i < Count; i++) { _pinned[i] = false; }
        _pinned[0] = true;
        int pinA = PinIndex(a), pinB = PinIndex(b), pinC = PinIndex(c);
        // Gravity is applied as a per-step Verlet displacement: at dt 0.02 it is about 0.0039 m
        // downward per step.
        var gravity = Physics.gravity * (dt * dt);
        for (int i = 1; i < Count; i++)
        {
            if (i == pinA || i == pinB || i == pinC) { continue; }
            // The velocity is whatever the last move implied, with 1% taken off each step.
            Vector3 vel = (P[i] - _prev[i]) * Damping;
            _prev[i] = P[i];
            P[i] += vel + gravity;
        }
        for (int iter = 0; iter < Iterations; iter++)
        {
            P[0] = anchor;
            Place(pinA, a); Place(pinB, b); Place(pinC, c);
            for (int i = 0; i < Count - 1; i++)
            {
                Vector3 d = P[i + 1] - P[i];
                float dist = d.magnitude;
                // Only stretched links are pulled in and slack links are left alone, so the rope
                // can bunch but never stretch. The small-distance check also avoids dividing by
                // zero.
                if (dist <= Segment || dist < 1e-6f) { continue; }
                bool aFixed = IsFixed(i, pinA, pinB, pinC);
                bool bFixed = IsFixed(i + 1, pinA, pinB, pinC);
                // A link between two fixed points is left as it is, even when it is overstretched.
                if (aFixed && bFixed) { continue; }
                // The whole excess length lies along the link; a fixed end passes all of it to the
                // free end, otherwise each end takes half.
                Vector3 corr = d * ((dist - Segment) / dist);
                if (aFixed) { P[i + 1] -= corr; }
                else if (bFixed) { P[i] += corr; }
                else { P[i] += corr * 0.5f; P[i + 1] -= corr * 0.5f; }
            }
        }
        // Re-asserted so the step always ends with every fixed point exactly on its target.
        P[0] = anchor;
        Place(pinA, a); Place(pinB, b); Place(pinC, c);

        // Collision, alternating half of the free links each frame so the cost is halved.
        // The owning rig is excluded so the wire never snags on its own body.
        _parity ^= 1;
        for (int i = 1; i < Count; i++)
        {
            if ((i & 1) != _parity) { continue; }
            // A fixed point never counts as resting.
            if (IsFixed(i, pinA, pinB, pinC)) { _resting[i] = false; continue; }
            // A still point keeps its previous verdict.
            if ((P[i] - _prev[i]).sqrMagnitude < 1e-6f) { continue; }
            _resting[i] = false;
            // A cast along the point's whole move, not just the point: a fast link would
            // otherwise pass through thin geometry between two frames.
            if (Physics.Linecast(_prev[i], P[i], out RaycastHit hit, ~4, QueryTriggerInteraction.Ignore)
                && !_ignore.IsPlayer(hit.collider))
            {
                // The point sits Radius off the surface, and resetting its previous position
                // removes its velocity into the hit.
                P[i] = hit.point + hit.normal * Radius;
                _prev[i] = P[i];
                // A point in contact with something is marked resting.
                _resting[i] = true;
            }
        }
    }

    // Clamped to the rope's links, so a pin can never land on the muzzle or past the end.
    private int PinIndex(Pin pin)
        => pin.Active ? Mathf.Clamp(Mathf.RoundToInt(pin.Along / Segment), 1, Count - 1) : -1;

    private void Place(int index, Pin pin)
    {
        // An inactive pin has index -1 and is skipped; PinIndex never returns 0, so the muzzle
        // point is left alone.
        if (index > 0) { P[index] = pin.Position; _prev[index] = pin.Position; }
    }

    private static bool IsFixed(int i, int a, int b, int c)
        => i == 0 || i == a || i == b || i == c;

    // An external pin, Along metres of rope from the muzzle.
    internal struct Pin
    {
        public bool Active;
        public float Along;
        public Vector3 Position;
    }

    // The squared distance to the nearest point on the wire, and how far along it that is.
    // Links with both ends resting are skipped.
    internal float Closest(Vector3 p, out float along)
        => Closest(p, out along, out _);

    // As above, but also reports where the wire sits.
    internal float Closest(Vector3 p, out float along, out Vector3 point)
    {
        // With fewer than two points no link is tested, so this returns float.MaxValue with along
        // at 0 and point at p.
        along = 0f;
        point = p;
        float best = float.MaxValue;
        for (int i = 0; i < Count - 1; i++)
        {
            if (_resting[i] && _resting[i + 1]) { continue; }
            Vector3 a = P[i];
            Vector3 ab = P[i + 1] - a;
            // A zero-length link is measured from its start point.
            float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 q = a + ab * t;
            float d = (q - p).sqrMagnitude;
            if (d < best)
            {
                best = d;
                // For example, link 3 at t 0.5 with a 0.6 m segment is 2.1 m along.
                along = (i + t) * Segment;
                point = q;
            }
        }
        return best;
    }
}
