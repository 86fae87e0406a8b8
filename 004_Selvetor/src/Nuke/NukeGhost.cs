/*
 * Mirrors other players' nuke launches and AC-130 exfil flights locally, driven by network
 * messages. NukeRemote keeps one NukeGhost per sender byte. It creates a ghost on the first active
 * exfil update, passes each update into Set, and ticks every ghost from Update. A ghost not heard
 * from for more than 3 s is hidden and dropped. Each ghost eases a replay-mode plane toward the
 * last received pose and simulates a 12-point rope from the plane's ramp to the received end
 * point. Only one remote countdown is held at a time: a new launch overwrites it, and only an
 * abort from that launch's owner cancels it.
 */
using AC130;
using Grapple;
using UnityEngine;

namespace Nuke
{
    /// <summary>A visual-only copy of another player's AC-130 and its rope,
    /// driven by their network updates.</summary>
    internal class NukeGhost
    {
        /// <summary>
        /// Rope point count; the 12 points make 11 segments, which is why N - 1 appears in the lerp
        /// and the segment length.
        /// </summary>
        const int N = 12;
        /// <summary>
        /// Local offset on the plane, turned into a world point by _plane.World, where the rope's
        /// top end is pinned.
        /// </summary>
        static readonly Vector3 Ramp = new Vector3(0f, -1f, -10.3f);

        AC130.Plane _plane;
        RopeRenderer _rope;
        /// <summary>
        /// Current and previous rope positions for Verlet integration; each point's velocity is
        /// implied by their difference.
        /// </summary>
        readonly Sling.V3[] _p = new Sling.V3[N];
        readonly Sling.V3[] _prev = new Sling.V3[N];
        /// <summary>
        /// Reused buffer for converting to Vector3 for the renderer, so drawing allocates nothing
        /// per frame.
        /// </summary>
        readonly Vector3[] _draw = new Vector3[N];
        /// <summary>
        /// Latest network target; Update eases the plane toward these values rather than jumping to
        /// them.
        /// </summary>
        Vector3 _pos, _end;
        Quaternion _rot = Quaternion.identity;
        float _nextDraw;
        /// <summary>
        /// Set since the last Hide; Update does nothing until the first Set arrives.
        /// </summary>
        bool _has;

        /// <summary>
        /// Time of the last Set; NukeRemote drops the ghost once this is more than 3 s old.
        /// </summary>
        internal float LastSeen;
        /// <summary>
        /// False before the first Create, after Hide, or once the plane's Root is gone; any of
        /// these makes the next Set create a new plane.
        /// </summary>
        internal bool Shown => _plane != null && _plane.Root != null;

        /// <summary>
        /// If creation throws, the ghost returns with no plane and _has unchanged, so the next Set
        /// tries again.
        /// </summary>
        internal void Set(Vector3 pos, Quaternion rot, Vector3 end, bool snap)
        {
            LastSeen = Time.time;
            if (!Shown)
            {
                // A replay-driven body, positioned from the remote updates.
                try { _plane = AC130.Plane.Create(AC130.Plane.Kind.Replay, 252); }
                catch { _plane = null; return; }
                // A new plane has to start at the received pose; without the snap, the rope would
                // be laid from wherever the fresh plane first sits.
                snap = true;
            }

            if (snap || !_has)
            {
                // Settle it in place so the first frame isn't a spin or a teleport.
                _plane.ReplayPos = pos;
                _plane.ReplayRot = rot;
                // The ramp point is read from the plane after these zero-length steps, so the rope
                // starts where the snapped plane now is.
                _plane.Step(0f);
                _plane.Step(0f);
                var ramp = (Sling.V3)_plane.World(Ramp);
                // Lays the rope straight from ramp to end with prev equal to current, so it starts
                // with zero velocity: i=0 sits at the ramp, i=11 at the end, i=5 at 5/11 of the
                // way.
                for (int i = 0; i < N; i++)
                    _p[i] = _prev[i] = Sling.V3.Lerp(ramp, (Sling.V3)end, i / (float)(N - 1));
            }

            // Targets are stored even on a snap, so the following Updates ease toward the same
            // pose and the plane holds still.
            _pos = pos;
            _rot = rot;
            _end = end;
            _has = true;
        }

        internal void Update(float dt)
        {
            if (!Shown || !_has) return;

            const float follow = 10f;
            // Frame-rate-independent smoothing: at 60 fps, t = 1 - e^(-10/60) ≈ 0.15 of the
            // remaining gap per frame, and about 63% of the gap closes every 0.1 s whatever the
            // frame rate.
            float t = 1f - Mathf.Exp(-follow * dt);
            _plane.ReplayPos = Vector3.Lerp(_plane.Pos, _pos, t);
            _plane.ReplayRot = Quaternion.Slerp(_plane.Rot, _rot, t);

            _plane.Step(dt);
            _plane.Frame(dt);

            // The rope is stepped and drawn at about 30 Hz, always with a fixed 1/30 s step, while
            // the plane moves every frame.
            if (Time.time < _nextDraw) return;
            _nextDraw = Time.time + 1f / 30f;

            Rope((Sling.V3)_plane.World(Ramp), (Sling.V3)_end, 1f / 30f);
            // The renderer is created lazily and only hidden by Hide, so a ghost reuses it after
            // reappearing.
            if (_rope == null)
            {
                _rope = new RopeRenderer();
                _rope.Create("Nuke_GhostRope");
                _rope.SetColor(RopeColor.Black);
            }
            for (int i = 0; i < N; i++) _draw[i] = (Vector3)_p[i];
            _rope.Draw(_draw, N);
        }

        /// <summary>
        /// Slack is 3%: with the ramp 22 m from the end, each of the 11 segments aims for 2 m ×
        /// 1.03 = 2.06 m, so the rope sags slightly.
        /// </summary>
        void Rope(Sling.V3 a, Sling.V3 b, float dt)
        {
            float seg = Sling.V3.Distance(a, b) / (N - 1) * 1.03f;
            // Gravity as one step's displacement: 9.81 × (1/30)² ≈ 0.011 m downward.
            var g = new Sling.V3(0f, -9.81f * dt * dt, 0f);
            for (int i = 1; i < N - 1; i++)
            {
                var x = _p[i];
                // Keeps 90% of the implied velocity each step as damping; the endpoints are
                // skipped because they are pinned.
                _p[i] = x + (x - _prev[i]) * 0.9f + g;
                _prev[i] = x;
            }
            // Six relaxation passes; each pass pulls every segment part-way back toward seg.
            for (int k = 0; k < 6; k++)
            {
                _p[0] = a;
                _p[N - 1] = b;
                for (int i = 0; i < N - 1; i++)
                {
                    var d = _p[i + 1] - _p[i];
                    float len = d.Magnitude;
                    // Coincident points have no direction to correct along, and dividing by len
                    // would blow up.
                    if (len < 1e-5f) continue;
                    // Half the length error along the segment, applied to each free end: a 2.5 m
                    // segment with seg 2.06 moves each free point 0.22 m toward the other. Next to
                    // a pinned end only the free point moves, so half the error remains there
                    // until later passes.
                    var c = d * ((len - seg) / len * 0.5f);
                    if (i > 0) _p[i] += c;
                    if (i + 1 < N - 1) _p[i + 1] -= c;
                }
            }
            _p[0] = a;
            _p[N - 1] = b;
        }

        /// <summary>
        /// Plane destruction errors are swallowed; clearing _has makes the next Set snap.
        /// </summary>
        internal void Hide()
        {
            if (_plane != null) { try { _plane.Destroy(); } catch { } _plane = null; }
            _rope?.Hide();
            _has = false;
        }
    }

    /// <summary>Every other player's countdown and exfil, as ghosts.</summary>
    static class NukeRemote
    {
        /// <summary>
        /// State for the one remote countdown; a new OnLaunch overwrites it whoever sent it.
        /// </summary>
        static bool _armed;
        static Vector3 _gz;
        static float _impactAt, _radius;
        static byte _owner;

        static readonly System.Collections.Generic.Dictionary<byte, NukeGhost> _ghosts =
            new System.Collections.Generic.Dictionary<byte, NukeGhost>();
        /// <summary>
        /// Reused list of expired owners, because the dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        static readonly System.Collections.Generic.List<byte> _stale =
            new System.Collections.Generic.List<byte>();

        /// <summary>
        /// Keeps NukeMod's per-frame update running while a remote countdown or any ghost exists.
        /// </summary>
        internal static bool Busy => _armed || _ghosts.Count > 0;

        internal static void OnLaunch(byte owner, Vector3 gz, float secondsLeft, float radius)
        {
            _owner = owner;
            _gz = gz;
            // Turns the sender's remaining seconds into a local Time.time deadline.
            _impactAt = Time.time + secondsLeft;
            _radius = radius;
            _armed = true;
            NukeFx.Arm(gz);
        }

        internal static void OnAbort(byte owner)
        {
            // An abort is ignored unless a remote launch is armed and it comes from that launch's
            // owner.
            if (!_armed || owner != _owner) return;
            _armed = false;
            NukeFx.ClearArmed();
        }

        internal static void OnExfil(byte owner, bool active, Vector3 pos, Quaternion rot, Vector3 end)
        {
            if (!active)
            {
                if (_ghosts.TryGetValue(owner, out var old)) { old.Hide(); _ghosts.Remove(owner); }
                return;
            }
            // A new ghost has no plane, so its first Set forces a snap even though false is
            // passed.
            if (!_ghosts.TryGetValue(owner, out var g)) _ghosts[owner] = g = new NukeGhost();
            g.Set(pos, rot, end, false);
        }

        /// <summary>Ticks another player's countdown up to its detonation, and the ghosts.</summary>
        internal static void Update(float dt)
        {
            if (_armed)
            {
                // Tick the countdown effects here too.
                float left = _impactAt - Time.time;
                NukeFx.Countdown(left);
                if (left <= 0f)
                {
                    // Disarmed before the effects, so a remote launch detonates only once.
                    _armed = false;
                    NukeFx.Detonate(_gz, _radius, false);
                    NukeMod.Damage(_gz, _radius);
                }
            }

            if (_ghosts.Count == 0) return;
            _stale.Clear();
            foreach (var kv in _ghosts)
            {
                // Flights are sent 10 times a second, so 3 s is about 30 missed updates.
                if (Time.time - kv.Value.LastSeen > 3f)
                {
                    // Gone without saying so - don't float rope and a body forever.
                    kv.Value.Hide();
                    _stale.Add(kv.Key);
                    continue;
                }
                kv.Value.Update(dt);
            }
            foreach (byte id in _stale) _ghosts.Remove(id);
        }

        /// <summary>
        /// Called from NukeMod.ResetAll on level load.
        /// </summary>
        internal static void Clear()
        {
            _armed = false;
            foreach (var g in _ghosts.Values) g.Hide();
            _ghosts.Clear();
        }
    }
}
