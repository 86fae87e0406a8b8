using UnityEngine;
using Selvetor;

// A strap let go from a gun: a rope held by the gun at both ends, stepped with
// Verlet under gravity and kept off the ground below it.
namespace Sling {
    internal class StrapDrop {
        internal readonly Transform Gun;
        internal readonly float Time;
        internal readonly int N;
        internal readonly Vector3[] Pos, Prev;
        readonly Vector3 _front, _rear;
        readonly float _seg;
        float _nextGround = 0f, _groundY = float.MinValue;

        internal StrapDrop(Transform gun, Vector3 frontLocal, Vector3 rearLocal,
                           Vector3[] pts, int n, float playhead) {
            Gun = gun; Time = playhead; N = n;
            Pos = new Vector3[n]; Prev = new Vector3[n];
            float len = 0f;
            for (int i = 0; i < n; i++) {
                Pos[i] = Prev[i] = pts[i];
                if (i > 0) len += Vector3.Distance(pts[i], pts[i - 1]);
            }
            // Rest length per segment is the average gap of the captured points, e.g. 5 points
            // spanning 0.4 m give 0.1 m. The 0.005 floor keeps a bunched-up rope from having zero
            // length. pts must hold at least n points.
            _seg = Mathf.Max(len / (n - 1), 0.005f);
            _front = frontLocal;
            _rear  = rearLocal;
        }

        // The inner points carry their velocity and fall under gravity; the two
        // ends stay on the gun.
        internal void Step(float dt) {
            // Caps the step at 1/30 s, so a long frame cannot push a large gravity term (which
            // scales with dt squared) into the rope.
            dt = Mathf.Clamp(dt, 0f, 1f / 30f);
            if (dt <= 0f || Gun == null) return;

            // The ground is raycast at most every 0.15 s and reused in between.
            if (UnityEngine.Time.time >= _nextGround) {
                _nextGround = UnityEngine.Time.time + 0.15f;
                _groundY = Ground();
            }
            Vector3 grav = Physics.gravity * (dt * dt);

            for (int i = 1; i < N - 1; i++) {
                // Verlet: velocity is the last move, scaled by 0.98 each step.
                Vector3 v = (Pos[i] - Prev[i]) * 0.98f; // a little drag
                Prev[i] = Pos[i];
                Pos[i] += v + grav;
            }

            // Pin the two ends to the gun itself, so the rope still hangs from the
            // sling however the gun turns between frames.
            Pos[0]      = Prev[0]     = Gun.TransformPoint(_front);
            Pos[N - 1]  = Prev[N - 1] = Gun.TransformPoint(_rear);

            float floor = _groundY + 0.012f;
            // Ten relaxation passes. The ends are pinned, so a segment touching an end moves only
            // its inner point, by the full correction.
            for (int k = 0; k < 10; k++) {
                for (int i = 0; i < N - 1; i++) {
                    Vector3 d = Pos[i + 1] - Pos[i];
                    float dist = d.magnitude;
                    if (dist < 1e-6f) continue;
                    Vector3 c = d * ((dist - _seg) / dist);
                    bool first = i == 0, last = i + 1 == N - 1;
                    // A two-point rope is pinned at both ends and has nothing to move.
                    if (first && last) continue;
                    if      (first) Pos[i + 1] -= c;
                    else if (last)  Pos[i] += c;
                    else { Pos[i] += c * 0.5f; Pos[i + 1] -= c * 0.5f; }
                }
                // float.MinValue means no ground was found, so the rope falls freely.
                if (_groundY > float.MinValue)
                    for (int i = 1; i < N - 1; i++)
                        if (Pos[i].y < floor) {
                            Pos[i].y = floor;
                            // Prev sits on the floor and halfway to Pos across it. This removes
                            // vertical velocity and halves sliding, which acts as friction.
                            Prev[i] = new Vector3(Mathf.Lerp(Prev[i].x, Pos[i].x, 0.5f), floor,
                                                    Mathf.Lerp(Prev[i].z, Pos[i].z, 0.5f));
                        }
            }
            // Any point gone non-finite is reset to the gun with no velocity.
            for (int i = 0; i < N; i++)
                if (!Safe.Finite(Pos[i])) { Pos[i] = Prev[i] = Gun.position; }
        }

        static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> _hits;

        /// <summary>
        /// Nearest hit below a point 0.3 m above the gun, within 6 m, skipping the gun's own
        /// colliders. Returns float.MinValue on no hit or on any exception.
        /// </summary>
        float Ground() {
            try {
                // One buffer of 8 hits shared by all drops. Hits past the eighth are not seen.
                if (_hits == null) _hits = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(8);
                int n = Physics.RaycastNonAlloc(
                    Gun.position + Vector3.up * 0.3f, Vector3.down, _hits, 6f,
                    ~(1 << 2), // every layer but Ignore Raycast
                    QueryTriggerInteraction.Ignore);
                float best = float.MaxValue, y = float.MinValue;
                for (int i = 0; i < n && i < _hits.Length; i++) {
                    var hit = _hits[i];
                    var c = hit.collider;
                    if (c == null || c.transform.IsChildOf(Gun)) continue;
                    if (hit.distance < best) { best = hit.distance; y = hit.point.y; }
                }
                return y;
            } catch { return float.MinValue; }
        }

        // Distance from the point to the object's root, or to the nearest bounds of
        // an enabled renderer or solid collider under it, whichever is closer.
        internal static float Distance(GameObject obj, Vector3 p) {
            float best = Vector3.Distance(obj.transform.position, p);
            foreach (var r in obj.GetComponentsInChildren<Renderer>()) {
                if (r == null || !r.enabled) continue;
                best = Mathf.Min(best, Vector3.Distance(r.bounds.ClosestPoint(p), p));
            }
            foreach (var c in obj.GetComponentsInChildren<Collider>()) {
                if (c == null || !c.enabled || c.isTrigger) continue;
                best = Mathf.Min(best, Vector3.Distance(c.bounds.ClosestPoint(p), p));
            }
            return best;
        }

    }
}
