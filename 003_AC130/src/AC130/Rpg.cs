/*
 * Puts an RPG launcher built from collider-less primitives in the right controller, aims it at
 * planes and helicopters to build a timed lock, and flies homing missiles each frame. Update is
 * the per-frame entry: Aim runs only while a launcher exists and the gunner view is off, then Fly
 * moves every missile, so missiles keep flying after unequipping. Lock state is held in static
 * fields: the current candidate plane or helicopter and the seconds of steady aim on it. Locked
 * and LockedHeli expose that candidate once the timer reaches LockTime. BuildLauncher must run
 * before Aim, because it creates the sight material and the beeper that Aim uses.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using static AC130.Controls;

namespace AC130
{
    // Handheld RPG for shooting the gunship down. Lining the aim up with a flying plane or helicopter
    // locks on; the right trigger launches a missile that homes on the locked target.
    internal static class Rpg
    {
        internal static bool Equipped => _launcher != null;

        /// <summary>
        /// Pos and Dir are the simulated state; the transform only mirrors them. Mine decides
        /// whether a hit deals damage.
        /// </summary>
        private class Missile
        {
            public GameObject Go;
            public Vector3 Pos, Dir;
            public Plane Target;
            public Heli.Heli HeliTarget;
            public bool Mine;
            /// <summary>
            /// Age drives the Life timeout and the 0.3 s window in which the ridden plane or
            /// helicopter can't be hit.
            /// </summary>
            public float Age;
        }

        private const float LockTime = 1.2f;        // seconds of sustained aim before the lock holds
        private const float LockCone = 14f;         // degrees off boresight to count as locking
        private const float LockRange = 1500f;
        private const float MissileSpeed = 190f;
        private const float TurnRate = 110f;        // deg/s
        private const float Fuse = 7f;
        /// <summary>
        /// Seconds after launch at which a missile detonates wherever it is.
        /// </summary>
        private const float Life = 14f;

        private static readonly List<Missile> _missiles = new();
        private static GameObject _launcher;
        private static Material _sightMat;
        private static bool _lastTrigger = true;    // so equipping with the trigger held can't fire
        /// <summary>
        /// Lazily allocated and reused by every line-of-sight check; RaycastNonAlloc reports at
        /// most 16 hits into it.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> _hits;

        private static AudioSource _beeper;
        /// <summary>
        /// Yields the candidate only after 1.2 s of steady aim, because Aim resets the timer
        /// whenever the candidate changes.
        /// </summary>
        internal static Plane Locked => _lockProgress >= LockTime ? _candidate : null;
        internal static Heli.Heli LockedHeli => _lockProgress >= LockTime ? _candHeli : null;
        private static bool HasCandidate { get { return _candidate != null || _candHeli != null; } }
        private static Vector3 HeliCenter(Heli.Heli h)
        {
            return h.World(new Vector3(0f, 1.8f, 0.5f));
        }
        private static Plane _candidate;
        private static Heli.Heli _candHeli;
        private static float _lockProgress;
        private static float _nextBeep;

        /// <summary>
        /// Passing false always unequips. Passing true while already equipped does nothing, so the
        /// launcher is never built twice.
        /// </summary>
        internal static void SetEquipped(bool on)
        {
            if (!on) { Unequip(); return; }
            if (_launcher != null) return;
            var hand = Player.RightController;
            if (hand == null) { AC130Mod.Notify("No hand to hold the RPG"); return; }
            _launcher = BuildLauncher();
            // worldPositionStays is false, so the local pose below is relative to the controller.
            _launcher.transform.SetParent(hand.transform, false);
            _launcher.transform.localPosition = new Vector3(0f, 0.04f, 0.05f);
            _launcher.transform.localRotation = Quaternion.identity;
            _lastTrigger = true;
            AC130Mod.Notify("RPG ready: point at an AC-130 to lock, right trigger to fire");
        }

        /// <summary>
        /// The beeper is a component on the launcher root and is destroyed with it. Missiles
        /// already in flight are left alone.
        /// </summary>
        private static void Unequip()
        {
            if (_launcher != null) Object.Destroy(_launcher);
            _launcher = null;
            _candidate = null;
            _candHeli = null;
            _lockProgress = 0f;
        }

        internal static void Update(float dt)
        {
            // While the gunner view is active, aiming is skipped and any lock tone is stopped.
            if (_launcher != null && !Gunner.Active) Aim(dt);
            else if (_beeper != null && _beeper.isPlaying) _beeper.Stop();
            Fly(dt);
        }

        private static void Aim(float dt)
        {
            // Sight along the barrel: the launcher points down its own forward axis.
            var t = _launcher.transform;
            // Sight rays and missiles start 0.6 m ahead along the barrel rather than at the hand.
            var origin = t.position + t.forward * 0.6f;
            var fwd = t.forward;

            Plane best = null;
            // Starting at LockCone admits only targets within 14 degrees. The helicopter loop
            // continues from the best plane angle, so a helicopter wins only if it is strictly
            // nearer boresight: a plane at 8 degrees loses to a helicopter at 5 degrees, and best
            // is then cleared.
            float bestAng = LockCone;
            foreach (var p in Planes.All)
            {
                if (p.Type == Plane.Kind.Replay || p.Crashing || p == Carry.Riding) continue;
                // Planes are aimed at 2 m above Pos and count only between 15 m and 1500 m away.
                var to = (p.Pos + Vector3.up * 2f) - origin;
                var dist = to.magnitude;
                if (dist > LockRange || dist < 15f) continue;
                float a = Vector3.Angle(fwd, to);
                // The raycast runs only for a target that already beats the best angle, which
                // avoids casting for every aircraft.
                if (a < bestAng && Clear(origin, to / dist, dist)) { bestAng = a; best = p; }
            }
            Heli.Heli bestHeli = null;
            foreach (var h in Heli.HeliMod.Helis.Values)
            {
                if (h.Root == null || h.Crashing || h.Type == Heli.Heli.Kind.Replay || h == Heli.HeliMod.Riding) continue;
                var to = HeliCenter(h) - origin;
                var dist = to.magnitude;
                if (dist > LockRange || dist < 12f) continue;
                float a = Vector3.Angle(fwd, to);
                if (a < bestAng && Clear(origin, to / dist, dist, h)) { bestAng = a; bestHeli = h; best = null; }
            }

            // Any change of candidate, including losing it, restarts the timer, so a lock needs
            // 1.2 s on one target without a break.
            if (best != _candidate || bestHeli != _candHeli) { _candidate = best; _candHeli = bestHeli; _lockProgress = 0f; }
            if (HasCandidate) _lockProgress += dt;

            bool locked = Locked != null || LockedHeli != null;
            // Red means no candidate, yellow means the lock is building and green means locked.
            // Both colour properties are tried because either fallback shader may be in use.
            var col = !HasCandidate ? new Color(0.8f, 0.1f, 0.1f) : locked ? new Color(0.1f, 1f, 0.2f) : new Color(1f, 0.8f, 0.1f);
            if (_sightMat.HasProperty("_BaseColor")) _sightMat.SetColor("_BaseColor", col);
            if (_sightMat.HasProperty("_Color")) _sightMat.SetColor("_Color", col);

            // Solid tone while locked; lock lost -> stop the tone and beep faster as the lock builds.
            if (locked)
            {
                // Restarts the tone only when it is stopped or another clip is loaded, so calling
                // this every frame doesn't retrigger it.
                if (_beeper.clip != PlaneAudio.LockTone() || !_beeper.isPlaying)
                {
                    _beeper.clip = PlaneAudio.LockTone();
                    _beeper.loop = true;
                    _beeper.Play();
                }
            }
            else
            {
                // A looping source means the lock tone was playing. Stopping only then avoids
                // cutting off one-shot beeps.
                if (_beeper.loop) { _beeper.Stop(); _beeper.loop = false; }
                if (HasCandidate && Time.time >= _nextBeep)
                {
                    // The beep interval shrinks from 0.35 s to 0.1 s as the lock builds; at 0.6 s
                    // of progress, t = 0.5 and the interval is 0.225 s.
                    _nextBeep = Time.time + Mathf.Lerp(0.35f, 0.1f, _lockProgress / LockTime);
                    _beeper.PlayOneShot(PlaneAudio.Beep(), 0.8f);
                }
            }

            // Fire on the trigger press, only while the hand holds nothing else.
            bool trig = Right.Trigger;
            var hand = Player.RightHand;
            // A missing hand counts as free.
            bool barrelFree = hand == null || hand.m_CurrentAttachedGO == null;
            // Fires only on the press edge, not while the trigger is held.
            if (trig && !_lastTrigger && barrelFree)
            {
                // The lock is read before the timer is reset. Firing without a lock passes null
                // targets, so the missile flies straight along fwd.
                var locked2 = Locked;
                var lh = LockedHeli;
                Launch(origin, fwd, locked2, true, lh);
                AC130Mod.OnRpgFired(origin, fwd, locked2, lh);
                // The candidate is kept, but the next shot needs a fresh 1.2 s lock.
                _lockProgress = 0f;
            }
            _lastTrigger = trig;
        }

        // True if nothing solid stands between the launcher and the target - a lock through a
        // wall is useless.
        private static bool Clear(Vector3 origin, Vector3 dir, float dist, Heli.Heli target = null)
        {
            if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(16);
            // The ray stops short of the target, by 6 m for helicopters and 20 m for planes, so
            // hits on or near the target itself don't block it. Layer 2 and trigger colliders are
            // excluded.
            int count = Physics.RaycastNonAlloc(origin, dir, _hits, Mathf.Max(dist - (target != null ? 6f : 20f), 0.1f), ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var c = _hits[i].collider;
                // Parts of any plane, parts of the targeted helicopter and the player's rig are
                // skipped. Hits are not sorted, so any other collider fails the check.
                if (c == null || Planes.IsPlanePart(c)) continue;
                if (target != null && target.IsPart(c)) continue;
                if (c.GetComponentInParent<RigManager>() != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the missile visual and registers it with Fly. Launch is internal, and the mine
        /// flag decides whether its hits deal damage; Aim passes true.
        /// </summary>
        internal static void Launch(Vector3 origin, Vector3 dir, Plane target, bool mine, Heli.Heli heliTarget = null)
        {
            var go = new GameObject("AC130_Rpg");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(dir);
            // The cylinder is turned 90 degrees about X so its length runs along forward, with the
            // nose sphere at +0.45 and crossed fins at -0.4.
            Part(go.transform, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.11f, 0.45f, 0.11f), Quaternion.Euler(90f, 0f, 0f), Olive());
            Part(go.transform, PrimitiveType.Sphere, new Vector3(0f, 0f, 0.45f), new Vector3(0.11f, 0.11f, 0.2f), Quaternion.identity, Black());
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0f, -0.4f), new Vector3(0.32f, 0.01f, 0.12f), Quaternion.identity, Black());
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0f, -0.4f), new Vector3(0.01f, 0.32f, 0.12f), Quaternion.identity, Black());

            // The plume: a growing smoke tail behind the missile so its approach is visible.
            var trail = go.AddComponent<TrailRenderer>();
            // The trail widens from 0.5 m to 2.5 m over 2.5 s while its alpha fades to zero.
            trail.time = 2.5f;
            trail.startWidth = 0.5f;
            trail.endWidth = 2.5f;
            trail.minVertexDistance = 2f;
            trail.sharedMaterial = White();
            trail.startColor = new Color(1f, 1f, 1f, 0.8f);
            trail.endColor = new Color(0.6f, 0.6f, 0.6f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            PlaneAudio.PlayAt(PlaneAudio.Launch(), origin, 1f, 0.8f, 6f);
            _missiles.Add(new Missile { Go = go, Pos = origin, Dir = dir.normalized, Target = target, HeliTarget = heliTarget, Mine = mine });
        }

        private static void Fly(float dt)
        {
            // Iterating backwards lets RemoveAt run without skipping the next missile.
            for (int i = _missiles.Count - 1; i >= 0; i--)
            {
                var m = _missiles[i];
                // A missile whose object no longer exists is dropped without exploding.
                if (m.Go == null) { _missiles.RemoveAt(i); continue; }
                m.Age += dt;
                // A plane whose root is gone or that is Hidden is forgotten. A crashing plane
                // stays referenced but is no longer steered toward.
                if (m.Target != null && (m.Target.Root == null || m.Target.Hidden)) m.Target = null;
                if (m.Target != null && !m.Target.Crashing)
                {
                    var point = m.Target.Pos + Vector3.up * 2f;
                    // Leads the target by the straight-line time of flight; at 380 m that is 2 s,
                    // so the aim point moves by Velocity times 2.
                    float flight = Vector3.Distance(m.Pos, point) / MissileSpeed;
                    point += m.Target.Velocity * flight;
                    var want = (point - m.Pos).normalized;
                    // A max magnitude delta of 0 keeps Dir a unit vector. The turn is capped at
                    // 110 degrees per second, which is 2.2 degrees in a 0.02 s frame.
                    m.Dir = Vector3.RotateTowards(m.Dir, want, TurnRate * Mathf.Deg2Rad * dt, 0f);
                }
                if (m.HeliTarget != null && (m.HeliTarget.Root == null || m.HeliTarget.Crashing))
                    m.HeliTarget = null;
                if (m.HeliTarget != null)
                {
                    var point = HeliCenter(m.HeliTarget);
                    point += m.HeliTarget.Vel * (Vector3.Distance(m.Pos, point) / MissileSpeed);
                    // Helicopters get 1.3 times the turn rate, which is 143 degrees per second.
                    m.Dir = Vector3.RotateTowards(m.Dir, (point - m.Pos).normalized,
                        TurnRate * 1.3f * Mathf.Deg2Rad * dt, 0f);
                }

                // The missile moves 190 m/s times dt, so 3.8 m in a 0.02 s frame.
                var step = MissileSpeed * dt;
                var next = m.Pos + m.Dir * step;

                bool boom = m.Age > Life;
                Plane hit = null;
                foreach (var p in Planes.All)
                {
                    if (p.Type == Plane.Kind.Replay || p.Crashing) continue;
                    // The plane in Carry.Riding can't be hit during the first 0.3 s after launch.
                    if (m.Age < 0.3f && p == Carry.Riding) continue;
                    var nose = p.Pos + p.Forward * 12f + Vector3.up * 2f;
                    var tail = p.Pos - p.Forward * 14f + Vector3.up * 2f;
                    // Each plane is treated as a capsule with radius 7 m, running from 12 m ahead
                    // to 14 m behind. Sweeping the whole step against it stops fast missiles from
                    // passing through. Any plane can be hit, not only the locked target.
                    if (SegmentDistance(m.Pos, next, nose, tail) < 7f) { hit = p; boom = true; break; }
                }
                Heli.Heli hitHeli = null;
                // Helicopters are checked only if nothing has set off the missile yet; each is a
                // 3.5 m capsule running from 4 m ahead to 5 m behind its centre.
                if (!boom)
                {
                    foreach (var h in Heli.HeliMod.Helis.Values)
                    {
                        if (h.Root == null || h.Crashing || h.Type == Heli.Heli.Kind.Replay) continue;
                        if (m.Age < 0.3f && h == Heli.HeliMod.Riding) continue;
                        var c = HeliCenter(h);
                        if (SegmentDistance(m.Pos, next, c + h.T.forward * 4f, c - h.T.forward * 5f) < 3.5f)
                        { hitHeli = h; boom = true; break; }
                    }
                }
                // World geometry along this step detonates the missile at the exact hit point.
                if (!boom && Weapons.Cast(m.Pos, m.Dir, step, out var rh)) { next = rh.point; boom = true; }

                m.Pos = next;
                m.Go.transform.SetPositionAndRotation(next, Quaternion.LookRotation(m.Dir));

                if (boom)
                {
                    // The explosion always spawns, but hit callbacks and the 200 helicopter damage
                    // apply only to missiles launched with mine set.
                    Explosions.Spawn(false, next);
                    if (hit != null && m.Mine) AC130Mod.OnPlaneHit(hit);
                    if (hitHeli != null && m.Mine) Heli.HeliMod.Damage(hitHeli, 200f);
                    // The object is destroyed 0.05 s later, but the missile leaves the list at
                    // once, so it never detonates twice.
                    Object.Destroy(m.Go, 0.05f);
                    _missiles.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns the closest distance between segments ab and cd. It solves for s on ab, derives
        /// t on cd from s, then recomputes s from the clamped t. For a=(0,0,0), b=(10,0,0),
        /// c=(5,3,-1) and d=(5,3,1), s = t = 0.5 and the result is 3.
        /// </summary>
        private static float SegmentDistance(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var u = b - a; var v = d - c; var w = a - c;
            float A = Vector3.Dot(u, u), B = Vector3.Dot(u, v), C = Vector3.Dot(v, v);
            float D = Vector3.Dot(u, w), E = Vector3.Dot(v, w);
            float den = A * C - B * B;
            // A zero-length ab, such as when dt is 0, or parallel segments (den near 0) start s at
            // 0 to avoid dividing by zero.
            float s = A < 1e-6f ? 0f : den > 1e-6f ? Mathf.Clamp01((B * E - C * D) / den) : 0f;
            float t = C < 1e-6f ? 0f : Mathf.Clamp01((B * s + E) / C);
            s = A < 1e-6f ? 0f : Mathf.Clamp01((B * t - D) / A);
            return Vector3.Distance(a + u * s, c + v * t);
        }

        /// <summary>
        /// This parameterless overload destroys every missile and unequips; it is separate from the
        /// line-of-sight Clear.
        /// </summary>
        internal static void Clear()
        {
            foreach (var m in _missiles) if (m.Go != null) Object.Destroy(m.Go);
            _missiles.Clear();
            Unequip();
        }

        // A tube with a sight, grip and trigger - enough to read as an RPG in the hand.
        private static GameObject BuildLauncher()
        {
            var root = new GameObject("AC130_RpgLauncher");
            var t = root.transform;
            Part(t, PrimitiveType.Cylinder, new Vector3(0f, 0.09f, 0.10f), new Vector3(0.11f, 0.55f, 0.11f), Quaternion.Euler(90f, 0f, 0f), Olive());   // tube
            Part(t, PrimitiveType.Cylinder, new Vector3(0f, 0.09f, 0.66f), new Vector3(0.14f, 0.04f, 0.14f), Quaternion.Euler(90f, 0f, 0f), Black());   // muzzle ring
            Part(t, PrimitiveType.Cylinder, new Vector3(0f, 0.09f, -0.46f), new Vector3(0.15f, 0.05f, 0.15f), Quaternion.Euler(90f, 0f, 0f), Black());  // rear vent
            Part(t, PrimitiveType.Cube, new Vector3(-0.08f, 0.13f, 0.12f), new Vector3(0.05f, 0.06f, 0.12f), Quaternion.identity, Black());            // sight block
            Part(t, PrimitiveType.Cube, new Vector3(0f, 0.01f, 0.02f), new Vector3(0.035f, 0.10f, 0.05f), Quaternion.Euler(-15f, 0f, 0f), Black());    // grip
            Part(t, PrimitiveType.Cube, new Vector3(0f, 0.02f, 0.2f), new Vector3(0.03f, 0.08f, 0.04f), Quaternion.identity, Black());                 // trigger
            // The lens gets no shared material here; it is given the tintable sight material
            // below.
            var lens = Part(t, PrimitiveType.Cube, new Vector3(-0.08f, 0.13f, 0.05f), new Vector3(0.04f, 0.04f, 0.01f), Quaternion.identity, null);
            // Each call makes a new sight material. DontUnloadUnusedAsset keeps Unity from
            // unloading it as an unused asset.
            _sightMat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("UI/Default")) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            lens.GetComponent<MeshRenderer>().sharedMaterial = _sightMat;

            // Lock beeper.
            _beeper = root.AddComponent<AudioSource>();
            // A mostly 2D blend keeps the beeps clearly audible at the hand.
            _beeper.spatialBlend = 0.3f;
            _beeper.volume = 0.6f;
            return root;
        }

        /// <summary>
        /// The collider is destroyed so the pieces don't block physics or the line-of-sight
        /// raycasts; Destroy takes effect at the end of the frame. A null material leaves the
        /// primitive's default one.
        /// </summary>
        private static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Quaternion rot, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            var mr = go.GetComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Each colour material is created on first use and then shared by every launcher and
        /// missile.
        /// </summary>
        private static Material Olive() { return _olive ??= PlaneModel.Mat(new Color(0.30f, 0.34f, 0.20f)); }
        private static Material Black() { return _black ??= PlaneModel.Mat(new Color(0.06f, 0.06f, 0.06f)); }

        private static Material _olive, _black, _white;

        /// <summary>
        /// One cached material is shared by all missile trails, whose tint comes from startColor
        /// and endColor.
        /// </summary>
        private static Material White()
        {
            if (_white != null) return _white;
            var s = UnityEngine.Shader.Find("UI/Default") ?? UnityEngine.Shader.Find("Sprites/Default");
            _white = new Material(s) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            return _white;
        }
    }
}
