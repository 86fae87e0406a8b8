/*
 * Simulates a loose strap as a chain of verlet nodes whose two ends are pinned to local points on
 * a gun. The constructor copies the starting points and fixes the segment length from their
 * spacing. Step then moves the middle nodes under gravity, re-pins the ends, enforces segment
 * lengths over ten passes, and rests nodes on a ground height that Ground refreshes by raycast
 * every 0.15 s. Distance is a separate helper that measures how close a point is to an object's
 * visible or solid bounds.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Sling;

// A loose strap hanging between two attachment points on a gun, simulated as
// verlet nodes that settle on the ground found under the gun.
internal class StrapDrop
{
    internal readonly Transform Gun;
    internal readonly float Time;
    internal readonly int N;
    internal readonly Vector3[] Pos;
    internal readonly Vector3[] Prev;
    readonly Vector3 _front, _rear;
    readonly float _seg;
    float _nextGround;
    float _groundY = float.MinValue;
    static Il2CppStructArray<RaycastHit> _hits;

    internal StrapDrop(Transform gun, Vector3 frontLocal, Vector3 rearLocal, Vector3[] pts, int n, float playhead)
    {
        Gun = gun;
        Time = playhead;
        N = n;
        Pos = new Vector3[n];
        Prev = new Vector3[n];
        float len = 0;
        for (int i = 0; i < n; i++)
        {
            Pos[i] = Prev[i] = pts[i];
            if (i > 0) len += Vector3.Distance(pts[i], pts[i - 1]);
        }
        // The rest length is the average spacing of the starting points, with a floor of 0.005;
        // three points 0.1 apart give 0.1. At least two points are expected.
        _seg = Mathf.Max(len / (n - 1), 0.005f);
        _front = frontLocal;
        _rear = rearLocal;
    }

    internal void Step(float dt)
    {
        // Frame steps are capped at 1/30 s, so one long frame can't throw the nodes far.
        dt = Mathf.Clamp(dt, 0, 1f / 30);
        if (dt <= 0 || Gun == null) return;
        if (UnityEngine.Time.time >= _nextGround)
        {
            _nextGround = UnityEngine.Time.time + 0.15f;
            _groundY = Ground();
        }
        // verlet with Unity gravity on the middle nodes
        Vector3 grav = Physics.gravity * (dt * dt);
        for (int i = 1; i < N - 1; i++)
        {
            // The 0.98 factor damps the carried velocity each step.
            Vector3 vel = (Pos[i] - Prev[i]) * 0.98f;
            Prev[i] = Pos[i];
            Pos[i] += vel + grav;
        }
        // the ends ride the gun's two attachment points
        Pos[0] = Prev[0] = Gun.TransformPoint(_front);
        Pos[N - 1] = Prev[N - 1] = Gun.TransformPoint(_rear);
        float y = _groundY + 0.012f;
        for (int it = 0; it < 10; it++)
        {
            for (int i = 0; i < N - 1; i++)
            {   // stretch back to the strap's fixed segment length
                Vector3 d = Pos[i + 1] - Pos[i];
                float len = d.magnitude;
                if (len < 1e-6f) continue;
                // corr is the amount by which the segment is longer (positive) or shorter than the
                // rest length. A pinned end never moves, so its free neighbour takes the whole
                // correction, and two free nodes split it. A two-node strap has nothing to move.
                Vector3 corr = d * ((len - _seg) / len);
                bool a = i == 0, b = i + 1 == N - 1;
                if (a && b) continue;
                if (a) Pos[i + 1] -= corr;
                else if (b) Pos[i] += corr;
                else { Pos[i] += corr * 0.5f; Pos[i + 1] -= corr * 0.5f; }
            }
            // float.MinValue means no ground was found, so the floor step is skipped.
            if (_groundY <= float.MinValue + 1) continue;
            for (int i = 1; i < N - 1; i++)
            {   // bottom of the swing lifts onto the floor, losing its speed there
                if (Pos[i].y >= y) continue;
                Pos[i].y = y;
                // Setting Prev's y equal to Pos's y removes vertical speed. Moving Prev's x and z
                // halfway toward Pos halves horizontal speed, acting as friction.
                Prev[i] = new Vector3(Mathf.Lerp(Prev[i].x, Pos[i].x, 0.5f), y,
                                      Mathf.Lerp(Prev[i].z, Pos[i].z, 0.5f));
            }
        }
        for (int i = 0; i < N; i++)
            if (!Selvetor.Safe.Finite(Pos[i])) Pos[i] = Prev[i] = Gun.position;
    }

    float Ground()
    {
        try
        {
            if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(8);
            // The ray is cast from 0.3 above the gun and goes down 6 units, skipping layer 2
            // (Unity's Ignore Raycast layer) and triggers. Hits go into a shared 8-slot buffer.
            int n = Physics.RaycastNonAlloc(Gun.position + Vector3.up * 0.3f, Vector3.down, _hits,
                                            6f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float best = float.MaxValue, top = float.MinValue;
            for (int i = 0; i < n && i < _hits.Length; i++)
            {
                RaycastHit h = _hits[i];
                var col = h.collider;
                // RaycastNonAlloc hits come back unordered, so the code keeps the nearest hit that
                // isn't part of the gun itself.
                if (col == null || col.transform.IsChildOf(Gun) || h.distance >= best) continue;
                best = h.distance;
                top = h.point.y;
            }
            return top;
        }
        catch { return float.MinValue; }
    }

    internal static float Distance(GameObject obj, Vector3 p)
    {   // closest visible mesh + real collider on the thing
        // Starts from the pivot distance, then takes the smallest distance to any enabled
        // renderer's bounds or enabled non-trigger collider's bounds. These are axis-aligned
        // boxes, so a point inside one gives 0.
        float d = Vector3.Distance(obj.transform.position, p);
        foreach (var r in obj.GetComponentsInChildren<Renderer>())
            if (r != null && r.enabled) d = Mathf.Min(d, Vector3.Distance(r.bounds.ClosestPoint(p), p));
        foreach (var c in obj.GetComponentsInChildren<Collider>())
            if (c != null && c.enabled && !c.isTrigger)
                d = Mathf.Min(d, Vector3.Distance(c.bounds.ClosestPoint(p), p));
        return d;
    }
}
