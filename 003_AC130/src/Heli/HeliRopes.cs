// Two ropes hanging from the helicopter. Their points are simulated
// each step, and they also register as climbable ropes.
using AC130;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Selvetor;

namespace Heli
{
    internal class HeliRopes
    {
        /// <summary>
        /// Verlet state for one rope. P holds the current points and Prev the previous ones, so
        /// velocity is their difference. Out marks a rope that is deployed and registered for
        /// climbing.
        /// </summary>
        private class Line
        {
            public Grapple.RopeRenderer Draw;
            public HeliClimbRope Climb;
            public bool Out;
            public readonly Vector3[] P = new Vector3[N];
            public readonly Vector3[] Prev = new Vector3[N];
        }

        /// <summary>
        /// Local-space attachment points, turned into world positions every update through
        /// _heli.World.
        /// </summary>
        private static readonly Vector3[] Anchors =
        {
            new Vector3(-1.5f, 2.35f, 2.6f),
            new Vector3(1.5f, 2.35f, 2.6f),
        };

        private const int N = 12;
        private const float Length = 20f;
        /// <summary>
        /// Rest length per segment: 20 / 11 ≈ 1.82 m.
        /// </summary>
        private const float Seg = Length / (N - 1);
        /// <summary>
        /// The simulation advances in fixed 30 Hz steps.
        /// </summary>
        private const float Step = 1f / 30f;

        private readonly Heli _heli;
        private readonly Line[] _lines = { new Line(), new Line() };
        private float _acc;
        private int _parity;

        internal HeliRopes(Heli heli) { _heli = heli; }

        internal void Update(float dt, bool down)
        {
            if (!down)
            {
                foreach (Line l in _lines)
                {
                    if (l.Out) { Retract(l); }
                }
                // Clears leftover time so that a later deployment starts from zero.
                _acc = 0f;
                return;
            }

            _acc += dt;
            bool step = _acc >= Step;
            if (step)
            {
                // At most one step runs per call, and leftover time is capped at one step. For
                // example, with dt = 0.1: _acc becomes 0.1, a step runs, and _acc becomes
                // min(0.0667, 0.0333) = 0.0333. Slow frames therefore slow the rope down instead
                // of piling up steps.
                _acc = Mathf.Min(_acc - Step, Step);
                // Flips every step, so the ground check alternates between odd and even points.
                _parity ^= 1;
            }

            for (int i = 0; i < 2; i++)
            {
                Line l = _lines[i];
                Vector3 anchor = _heli.World(Anchors[i]);
                if (!l.Out)
                {
                    Deploy(l, anchor, i);
                    // A rope that has just deployed is simulated at once, so the renderer and the
                    // climb rope get points in the same frame.
                    step = true;
                }
                // Between steps the rope is neither redrawn nor updated, so it keeps its last
                // simulated shape.
                if (!step) { continue; }

                Simulate(l, anchor, Step, _parity);
                l.Draw.Draw(l.P, N);
                l.Climb.Set(l.P);
            }
        }

        private void Deploy(Line l, Vector3 anchor, int side)
        {
            for (int i = 0; i < N; i++)
            {
                // Points start bunched, 5 cm lower and 3 cm further out per index, so the whole
                // rope begins within about 0.55 m of the anchor and falls out to full length. Side
                // 0 leans along -right and side 1 along +right.
                l.P[i] = l.Prev[i] = anchor + Vector3.down * (i * 0.05f) + _heli.T.right * ((side == 0 ? -1f : 1f) * i * 0.03f);
            }
            if (l.Draw == null)
            {
                l.Draw = new Grapple.RopeRenderer();
                l.Draw.Create("Heli_Rope_" + side);
                l.Draw.SetColor(Grapple.RopeColor.Black);
            }
            if (l.Climb == null) { l.Climb = new HeliClimbRope(_heli); }
            // Registered on each deployment and removed again in Retract.
            Grapple.ClimbRegistry.Add(l.Climb);
            l.Out = true;
        }

        private static void Retract(Line l)
        {
            l.Out = false;
            if (l.Draw != null) { l.Draw.Hide(); }
            if (l.Climb != null)
            {
                l.Climb.Visible = false;
                Grapple.ClimbRegistry.Remove(l.Climb);
            }
        }

        private static void Simulate(Line l, Vector3 anchor, float dt, int parity)
        {
            // Gravity as a per-step displacement g·dt²: 9.81 / 900 ≈ 0.011 m each step.
            Vector3 down = Vector3.down * (9.81f * dt * dt);
            for (int i = 1; i < N; i++)
            {
                Vector3 p = l.P[i];
                // Keeps 98.5% of the implied velocity each step as damping. Point 0 is skipped
                // because it is pinned to the anchor.
                Vector3 vel = (p - l.Prev[i]) * 0.985f;
                l.Prev[i] = p;
                l.P[i] = p + vel + down;
            }
            // Five relaxation passes pull the segments back toward length Seg. The anchor is
            // re-pinned before every pass.
            for (int k = 0; k < 5; k++)
            {
                l.P[0] = anchor;
                for (int i = 0; i < N - 1; i++)
                {
                    Vector3 d = l.P[i + 1] - l.P[i];
                    float dist = d.magnitude;
                    if (dist < 1e-5f) { continue; }
                    // Correction with length dist - Seg along the segment. For example, at dist
                    // 2.0 the segment is 0.18 m too long. The first segment moves only P[1],
                    // because the anchor is fixed. The other segments move each end by half.
                    Vector3 c = d * ((dist - Seg) / dist);
                    if (i == 0) { l.P[1] -= c; }
                    else
                    {
                        l.P[i] += c * 0.5f;
                        l.P[i + 1] -= c * 0.5f;
                    }
                }
            }
            l.P[0] = anchor;

            // Every other point is kept above the ground, alternating
            // from one step to the next.
            for (int i = 1 + parity; i < N; i += 2)
            {
                // Probes from 0.6 m above the point down to 0.05 m below it, on every layer except
                // layer 2. Only solid colliders without a rigidbody count as ground.
                if (Physics.Raycast(l.P[i] + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 0.65f, ~4, QueryTriggerInteraction.Ignore)
                    && !hit.collider.isTrigger
                    && hit.collider.attachedRigidbody == null)
                {
                    l.P[i].y = Mathf.Max(l.P[i].y, hit.point.y + 0.03f);
                    // Pulling Prev 60% toward the corrected point removes most of the implied
                    // velocity, so the point does not bounce off the ground.
                    l.Prev[i] = Vector3.Lerp(l.Prev[i], l.P[i], 0.6f);
                }
            }
        }

        /// <summary>
        /// Renderers are destroyed, while each climb rope object is only unregistered and kept.
        /// </summary>
        internal void Destroy()
        {
            foreach (Line l in _lines)
            {
                Retract(l);
                if (l.Draw != null) { l.Draw.Destroy(); }
                l.Draw = null;
            }
        }

        internal class HeliClimbRope : Grapple.ClimbRope
        {
            private readonly Heli _heli;
            internal bool Visible;
            private readonly Vector3[] _pts = new Vector3[N];
            /// <summary>
            /// Reported as 20 until Set has run for the first time.
            /// </summary>
            private float _len = 20f;

            internal HeliClimbRope(Heli heli) { _heli = heli; }

            internal void Set(Vector3[] pts)
            {
                _len = 0f;
                for (int i = 0; i < N; i++)
                {
                    _pts[i] = pts[i];
                    // Length is the sum of the current segment distances, not the rest length.
                    if (i > 0) { _len += Vector3.Distance(_pts[i - 1], _pts[i]); }
                }
                Visible = true;
            }

            /// <summary>
            /// Retract clears Visible, which makes the rope stop being Alive even while it is still
            /// referenced.
            /// </summary>
            internal override bool Alive => Visible && _heli.Root != null;
            internal override Vector3 Anchor => _pts[0];
            internal override Transform AnchorT => _heli.T;
            // The helicopter's own rigidbody, so the rope moves with it.
            internal override Rigidbody AnchorRb => _heli.Body;
            internal override float Length => Mathf.Max(_len, 0.5f);

            /// <summary>
            /// Projects p onto each segment with the parameter t clamped to the segment, and keeps
            /// the nearest projection. A zero-length segment uses its start point. The return value
            /// is the squared distance to that point.
            /// </summary>
            internal override float Closest(Vector3 p, out Vector3 point)
            {
                point = p;
                float best = float.MaxValue;
                for (int i = 0; i < N - 1; i++)
                {
                    Vector3 a = _pts[i];
                    Vector3 ab = _pts[i + 1] - a;
                    float sq = ab.sqrMagnitude;
                    float t = sq > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / sq) : 0f;
                    Vector3 q = a + ab * t;
                    float dist = (q - p).sqrMagnitude;
                    if (dist < best)
                    {
                        best = dist;
                        point = q;
                    }
                }
                return best;
            }
        }
    }
}
