/*
 * Gives the player a hand-held launcher that locks onto aircraft and fires homing missiles.
 * SetEquipped builds the launcher in the right hand, from StingerAsset's embedded mesh or from
 * primitive parts if loading throws. Update runs Aim each frame while the launcher is held, and
 * runs Fly every frame regardless, so missiles already in the air keep flying after the launcher
 * is put away. Aim picks the aircraft nearest the launcher's forward axis, times the lock, colours
 * the sight, plays tones and fires on a fresh trigger press. Launch adds a Missile to a shared
 * list that Fly steers, tests for hits and removes, and Clear tears down both.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Heli;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AC130
{
    // Shoulder-fired Stinger. With the launcher in hand, point at an aircraft (within 14 degrees, on a clear
    // line) and the sight goes red, then yellow, then green. Hold it until it is solid green, then pull the
    // right trigger. The missile leads its target while it flies. Replays never lock.
    internal static class Rpg
    {
        /// <summary>
        /// Seconds one candidate must stay the best pick before it counts as locked; switching
        /// candidate restarts the count.
        /// </summary>
        private const float LockTime = 1.2f;
        /// <summary>
        /// Degrees off the launcher's forward axis; it is also the starting bound of the
        /// narrowest-angle search in Aim.
        /// </summary>
        private const float LockCone = 14f;
        private const float LockRange = 1500f;
        /// <summary>
        /// Metres per second; Fly also divides distance by it to estimate flight time for target
        /// lead.
        /// </summary>
        private const float MissileSpeed = 190f;
        private const float TurnRate = 110f;          // deg/s while seeking
        private const float Fuse = 7f;
        /// <summary>
        /// Seconds before an unhit missile detonates; at 190 m/s that is about 2660 m of flight.
        /// </summary>
        private const float Life = 14f;
        private const float Cooldown = 30f;           // seconds per loader

        /// <summary>
        /// Zero at start, so ReloadLeft reads zero and the first shot needs no wait.
        /// </summary>
        private static float _readyAt;                // when the loader has the next round in
        // "Reloaded" is announced once the clock runs out, even if nothing is watching the timer.
        private static float _lastReadyNote = -1f;

        private static GameObject _launcher;
        private static Material _sightMat;
        private static AudioSource _beeper;
        /// <summary>
        /// Best plane from the latest Aim pass; Aim leaves at most one of this and _candHeli set,
        /// because a winning helicopter clears the plane pick.
        /// </summary>
        private static Plane _candidate;
        private static Heli.Heli _candHeli;
        /// <summary>
        /// Non-null only once _lockProgress reaches LockTime; a shot fired earlier gets a null
        /// target and flies straight.
        /// </summary>
        internal static Plane Locked { get { return _lockProgress >= LockTime ? _candidate : null; } }
        internal static Heli.Heli LockedHeli { get { return _lockProgress >= LockTime ? _candHeli : null; } }
        private static bool HasCandidate { get { return _candidate != null || _candHeli != null; } }

        private static Vector3 HeliCenter(Heli.Heli h)
        {
            return h.World(new Vector3(0f, 1.8f, 0.5f));   // mid and high, so the cone covers the whole fuselage
        }
        /// <summary>
        /// Seconds the current candidate has been held; reset on a candidate change, on firing and
        /// on unequip.
        /// </summary>
        private static float _lockProgress;
        /// <summary>
        /// Time.time at which the next acquisition beep may play.
        /// </summary>
        private static float _nextBeep;
        /// <summary>
        /// Raycast buffer for Clear, created on first use and reused on later calls.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> _hits;
        internal static bool Equipped { get { return _launcher != null; } }

        /// <summary>
        /// Turning on does nothing when a launcher is already held, and fails with a notice when
        /// there is no right controller; the launcher is parented to the controller so it follows
        /// the hand.
        /// </summary>
        internal static void SetEquipped(bool on)
        {
            if (!on) { Unequip(); return; }
            if (_launcher != null) return;
            var hand = Player.RightController;
            if (hand == null) { AC130Mod.Notify("No hand to hold the RPG"); return; }
            _launcher = BuildLauncher();
            _launcher.transform.SetParent(hand.transform, false);
            _launcher.transform.localPosition = new Vector3(0f, 0.04f, 0.05f);
            _launcher.transform.localRotation = Quaternion.identity;
            float left = ReloadLeft;
            _lastTrigger = true;   // don't fire on the pickup press
            AC130Mod.Notify(
                left > 0 ? "Stinger reloading: " + Mathf.CeilToInt(left) + " s"
                         : "Stinger ready: point at an aircraft to lock, right trigger to fire");
        }

        /// <summary>
        /// Aiming runs only with a launcher in hand and Gunner.Active false; otherwise a playing
        /// tone is stopped so it does not keep looping.
        /// </summary>
        internal static void Update(float dt)
        {
            if (_launcher != null && !Gunner.Active) Aim(dt);
            else if (_beeper != null && _beeper.isPlaying) _beeper.Stop();
            Fly(dt);
        }

        /// <summary>
        /// Destroying the root also removes the model, the sight lamp and the beeper on it;
        /// clearing the candidates and progress makes a re-equip start a fresh lock.
        /// </summary>
        private static void Unequip()
        {
            if (_launcher != null) UnityEngine.Object.Destroy(_launcher);
            _launcher = null;
            _candidate = null;
            _candHeli = null;
            _lockProgress = 0f;
        }

        private static void Aim(float dt)
        {
            // The muzzle point comes from StingerAsset even when the fallback tube is shown, so
            // lock rays and missiles start from the same local point in both builds.
            var t = _launcher.transform;
            var origin = t.TransformPoint(StingerAsset.Muzzle);
            var dir = t.forward;

            // narrowest angle wins; a blocked target is skipped and the search goes on
            Plane best = null;
            // Starting at LockCone means nothing at 14 degrees or wider is picked; each later
            // candidate must beat the best angle so far.
            float bestAngle = LockCone;
            foreach (var p in Planes.All)
            {
                // Replays, crashing planes and the plane the player rides are never candidates.
                if (p.Type == Plane.Kind.Replay || p.Crashing || ReferenceEquals(p, Carry.Riding)) continue;
                // The point 2 m above the plane's position, the same point Fly homes on.
                var toP = (p.Pos + Vector3.up * 2f) - origin;
                float d = toP.magnitude;
                // Planes beyond 1500 m or closer than 15 m cannot be locked.
                if (d > LockRange || d < 15f) continue;
                float angle = Vector3.Angle(dir, toP);
                if (angle >= bestAngle) continue;
                // The occlusion ray is cast last, only for planes that already beat the best
                // angle.
                if (!Clear(origin, toP / d, d, null)) continue;
                bestAngle = angle;
                best = p;
            }
            // helicopters count as targets too, except the one being ridden
            Heli.Heli bestHeli = null;
            // Helicopters share bestAngle with the plane pass, so one must be strictly narrower
            // than the best plane to win; a plane at 10 degrees and a helicopter at 8 degrees
            // yields the helicopter.
            foreach (var hh in Heli.HeliMod.Helis.Values)
            {
                if (hh.Root == null || hh.Crashing || hh.Type == Heli.Heli.Kind.Replay) continue;
                if (ReferenceEquals(hh, Heli.HeliMod.Riding)) continue;
                var toH = HeliCenter(hh) - origin;
                float d = toH.magnitude;
                if (d > LockRange || d < 12f) continue;
                float angle = Vector3.Angle(dir, toH);
                if (angle >= bestAngle) continue;
                // Passing hh lets Clear skip the helicopter's own colliders and end its ray 6 m
                // short instead of 20 m.
                if (!Clear(origin, toH / d, d, hh)) continue;
                bestAngle = angle;
                bestHeli = hh;
                // A winning helicopter drops the plane pick, keeping at most one target.
                best = null;
            }
            // Any change, including to or from nothing, restarts the lock timer.
            if (!ReferenceEquals(best, _candidate) || !ReferenceEquals(bestHeli, _candHeli))
            {
                _candidate = best;
                _candHeli = bestHeli;
                _lockProgress = 0f;
            }
            // At 90 frames per second dt is about 0.011 s, so a steady aim locks after roughly 108
            // frames.
            if (HasCandidate) _lockProgress += dt;

            bool ready = Locked != null || LockedHeli != null;
            // Priority order: grey while reloading, red with nothing in the cone, green once
            // locked, yellow while a lock builds.
            Color sight = ReloadLeft > 0f ? new Color(0.35f, 0.35f, 0.35f)
                : !HasCandidate ? new Color(0.8f, 0.1f, 0.1f)
                : ready ? new Color(0.1f, 1f, 0.2f)
                : new Color(1f, 0.8f, 0.1f);
            // Both colour properties are tried so the lamp works whether the URP Unlit shader or
            // the UI/Default fallback was found.
            if (_sightMat.HasProperty("_BaseColor")) _sightMat.SetColor("_BaseColor", sight);
            if (_sightMat.HasProperty("_Color")) _sightMat.SetColor("_Color", sight);

            if (ready)
            {
                // solid-ish strobe while locked, like a Stinger's growl
                if (_beeper.clip != PlaneAudio.LockTone() || !_beeper.isPlaying)
                {
                    _beeper.clip = PlaneAudio.LockTone();
                    _beeper.loop = true;
                    _beeper.Play();
                }
            }
            else
            {
                // Only the looping lock tone is stopped; one-shot beeps finish on their own.
                if (_beeper.loop) { _beeper.Stop(); _beeper.loop = false; }
                if (HasCandidate && Time.time >= _nextBeep)
                {
                    // The interval shrinks as the lock builds, from 0.35 s at zero progress to 0.1
                    // s at full; 0.6 s into a 1.2 s lock gives 0.225 s.
                    _nextBeep = Time.time + Mathf.Lerp(0.35f, 0.1f, _lockProgress / LockTime);
                    _beeper.PlayOneShot(PlaneAudio.Beep(), 0.8f);
                }
            }

            // Firing needs a press edge: trigger held now and not held on the previous frame.
            bool trigger = Controls.Right.Trigger;
            var hand = Player.RightHand;
            bool empty = hand == null || hand.m_CurrentAttachedGO == null;   // only fires while the hand holds nothing else
            // announce "reloaded" once the clock expires, even with nobody watching it
            if (_lastReadyNote >= 0f && Time.time >= _readyAt)
            {
                // Resetting to -1 makes the notice play once per reload; the check lives in Aim,
                // so it waits for the first aimed frame after the cooldown ends.
                _lastReadyNote = -1f;
                AC130Mod.Notify("Stinger reloaded");
                _beeper.PlayOneShot(PlaneAudio.Beep(), 1f);
            }
            // A press during reload only reports the seconds left, rounded up, so 12.3 s shows as
            // 13.
            if (trigger && !_lastTrigger && empty && ReloadLeft > 0f)
                AC130Mod.Notify("Stinger reloading: " + Mathf.CeilToInt(ReloadLeft) + " s");
            if (trigger && !_lastTrigger && empty && ReloadLeft <= 0f)
            {
                // The cooldown starts at the shot, so the next round is ready 30 s later.
                _readyAt = Time.time + Cooldown;
                _lastReadyNote = Time.time;
                // Targets are read before _lockProgress is reset; with no lock both are null and
                // the missile flies straight along dir.
                var target = Locked;
                var heliTarget = LockedHeli;
                Launch(origin, dir, target, true, heliTarget);
                AC130Mod.OnRpgFired(origin, dir, target, heliTarget);
                _lockProgress = 0f;
            }
            // Stored on every frame, including refused ones, so a trigger held through the end of
            // a reload does not fire.
            _lastTrigger = trigger;
        }

        /// <summary>
        /// Clamped at zero; before any shot _readyAt is 0, so this reads 0.
        /// </summary>
        private static float ReloadLeft { get { return Mathf.Max(0f, _readyAt - Time.time); } }

        // a raycast clear of everything, plane colliders excepted (their wings would shield every shot)
        private static bool Clear(Vector3 origin, Vector3 dir, float dist, Heli.Heli target = null)
        {
            if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(16);
            // The ray ends short of the aim point, by 20 m for a plane and 6 m for a helicopter,
            // with a 0.1 m floor; mask ~4 queries every layer except layer 2, and trigger
            // colliders are skipped.
            var count = Physics.RaycastNonAlloc(
                origin, dir, _hits, Mathf.Max(dist - (target != null ? 6f : 20f), 0.1f), ~4,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var c = _hits[i].collider;
                // Plane colliders never block, and a helicopter's own parts are skipped only when
                // it is the target.
                if (c == null || Planes.IsPlanePart(c)) continue;
                if (target != null && target.IsPart(c)) continue;
                if (c.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() == null) return false;   // the player's own body never blocks
            }
            return true;
        }

        /// <summary>
        /// Internal so other code can spawn missiles; every missile steers and explodes, but only
        /// those with mine set report hits through OnPlaneHit and HeliMod.Damage, and null targets
        /// give an unguided missile.
        /// </summary>
        internal static void Launch(Vector3 origin, Vector3 dir, Plane target, bool mine, Heli.Heli heliTarget = null)
        {
            var go = new GameObject("AC130_Rpg");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(dir);

            // The body is built along local z from collider-free primitives: tube, nose sphere and
            // two crossed tail fins.
            Part(go.transform, PrimitiveType.Cylinder, Vector3.zero,
                new Vector3(0.11f, 0.45f, 0.11f), Quaternion.Euler(90f, 0f, 0f), Olive());
            Part(go.transform, PrimitiveType.Sphere, new Vector3(0f, 0f, 0.45f),
                new Vector3(0.11f, 0.11f, 0.2f), Quaternion.identity, Black());
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0f, -0.4f),
                new Vector3(0.32f, 0.01f, 0.12f), Quaternion.identity, Black());
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0f, -0.4f),
                new Vector3(0.01f, 0.32f, 0.12f), Quaternion.identity, Black());

            // The smoke trail widens from 0.5 m to 2.5 m and fades to transparent over 2.5 s.
            var trail = go.AddComponent<TrailRenderer>();
            trail.time = 2.5f;
            trail.startWidth = 0.5f;
            trail.endWidth = 2.5f;
            trail.minVertexDistance = 2f;
            trail.sharedMaterial = White();
            trail.startColor = new Color(1f, 1f, 1f, 0.8f);
            trail.endColor = new Color(0.6f, 0.6f, 0.6f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            PlaneAudio.PlayAt(PlaneAudio.Launch(), origin, 1f, 0.8f, 6f);

            // Dir is normalised because Fly moves a missile by Dir times the step length.
            _missiles.Add(new Missile { Go = go, Pos = origin, Dir = dir.normalized, Target = target, HeliTarget = heliTarget, Mine = mine });
        }

        private static GameObject BuildLauncher()
        {
            var root = new GameObject("AC130_RpgLauncher");
            var parent = root.transform;
            // If the embedded model throws, the error is logged and a two-piece primitive launcher
            // is built instead; the sight lamp and beeper are added either way.
            try { StingerAsset.Show(parent); }
            catch (Exception ex)
            {
                // fall back to a simple tube with a grip
                AC130Mod.Log.Warning("Stinger model failed, using the simple launcher: " + ex.Message);
                Part(parent, PrimitiveType.Cylinder, new Vector3(0f, 0.115f, -0.15f),
                    new Vector3(0.11f, 0.76f, 0.11f), Quaternion.Euler(90f, 0f, 0f), Olive());
                Part(parent, PrimitiveType.Cube, new Vector3(0f, 0.01f, 0.02f),
                    new Vector3(0.035f, 0.1f, 0.05f), Quaternion.Euler(-15f, 0f, 0f), Black());
            }
            // the sight lamp; unlit, so its colour reads in any light
            var eye = Part(parent, PrimitiveType.Cube, StingerAsset.Eyepiece,
                new Vector3(0.035f, 0.035f, 0.008f), Quaternion.identity, null);
            var unlit = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("UI/Default");
            // Each build makes a new sight material and stores it in _sightMat, which Aim
            // recolours every frame.
            _sightMat = new Material(unlit) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            eye.GetComponent<MeshRenderer>().sharedMaterial = _sightMat;

            // The beeper sits on the launcher root, so it follows the hand and is destroyed with
            // it.
            _beeper = root.AddComponent<AudioSource>();
            _beeper.spatialBlend = 0.3f;
            _beeper.volume = 0.6f;
            return root;
        }

        /// <summary>
        /// The collider is removed so launcher and missile parts add no collision and cannot block
        /// Clear's ray; a null material keeps the primitive's default one.
        /// </summary>
        private static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Quaternion rot, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            var r = go.GetComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Created on first use and shared by every launcher and missile.
        /// </summary>
        private static Material Olive() { return _olive ?? (_olive = PlaneModel.Mat(new Color(0.30f, 0.34f, 0.20f))); }
        private static Material Black() { return _black ?? (_black = PlaneModel.Mat(new Color(0.06f, 0.06f, 0.06f))); }

        /// <summary>
        /// Unlit material for the smoke trail, tinted by the trail's start and end colours.
        /// </summary>
        private static Material White()
        {
            if (_white != null) return _white;
            var unlit = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
            _white = new Material(unlit) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            return _white;
        }

        private static Material _white;
        private static Material _olive, _black;

        /// <summary>
        /// Missiles in flight; Launch appends, and Fly removes an entry on detonation or when its
        /// object is gone.
        /// </summary>
        private static readonly List<Missile> _missiles = new List<Missile>();

        /// <summary>
        /// Pos and Dir hold the simulated state; Go only mirrors them each frame.
        /// </summary>
        private class Missile
        {
            public GameObject Go;
            public Vector3 Pos, Dir;
            public Plane Target;
            public Heli.Heli HeliTarget;
            public bool Mine;
            /// <summary>
            /// Seconds since launch, driving the Life timeout and the 0.3 s self-clearance.
            /// </summary>
            public float Age;
        }

        /// <summary>
        /// Starts true so a trigger already held at startup does not count as a press.
        /// </summary>
        private static bool _lastTrigger = true;

        /// <summary>
        /// For each missile: drop it if its object was destroyed, steer toward a live target,
        /// advance one step, test that step against planes, then helicopters, then the world, and
        /// detonate on the first hit or after Life.
        /// </summary>
        private static void Fly(float dt)
        {
            // Iterating backwards lets RemoveAt drop the current entry without skipping the next
            // one.
            for (int i = _missiles.Count - 1; i >= 0; i--)
            {
                var m = _missiles[i];
                if (m.Go == null) { _missiles.RemoveAt(i); continue; }
                m.Age += dt;
                var target = m.Target;
                // A removed or hidden plane ends guidance for good; the missile continues on its
                // last heading.
                if (target != null && (target.Root == null || target.Hidden)) target = m.Target = null;
                // A crashing plane keeps its reference but is no longer steered toward.
                if (target != null && !target.Crashing)
                {
                    var aim = target.Pos + Vector3.up * 2f;
                    // Lead is flight time at missile speed; a plane 570 m away gives 3 s, so the
                    // aim point moves by three seconds of its velocity.
                    float lead = Vector3.Distance(m.Pos, aim) / MissileSpeed;
                    aim += target.Velocity * lead;                       // lead the target's flight
                    var want = (aim - m.Pos).normalized;
                    // The turn is capped at 110 degrees per second, about 1.2 degrees in an 11 ms
                    // frame; the final 0 keeps Dir's length.
                    m.Dir = Vector3.RotateTowards(m.Dir, want, TurnRate * Mathf.Deg2Rad * dt, 0f);
                }
                var heliTarget = m.HeliTarget;
                // A destroyed or crashing helicopter ends helicopter guidance permanently.
                if (heliTarget != null && (heliTarget.Root == null || heliTarget.Crashing)) heliTarget = m.HeliTarget = null;
                if (heliTarget != null)
                {
                    var aim = HeliCenter(heliTarget);
                    aim += heliTarget.Vel * (Vector3.Distance(m.Pos, aim) / MissileSpeed);   // helos turn slow, lead hard
                    // Helicopters are chased at 143 degrees per second, faster than planes.
                    m.Dir = Vector3.RotateTowards(m.Dir, (aim - m.Pos).normalized, 143f * Mathf.Deg2Rad * dt, 0f);
                }
                float step = MissileSpeed * dt;
                var next = m.Pos + m.Dir * step;

                // Past Life the missile detonates at the end of this step even without a hit.
                bool gone = m.Age > Life;
                // any aircraft; the one the shooter rides gets a moment of clearance
                Plane hit = null;
                foreach (var q in Planes.All)
                {
                    if (q.Type == Plane.Kind.Replay || q.Crashing) continue;
                    // For the first 0.3 s, about 57 m at 190 m/s, the ridden plane is ignored so a
                    // shot fired from it does not burst on launch.
                    if (m.Age < 0.3f && ReferenceEquals(q, Carry.Riding)) continue;
                    // The plane hit volume is a capsule from 12 m ahead to 14 m behind, 2 m up, 7
                    // m in radius; testing the whole step segment keeps fast missiles from
                    // slipping through between frames.
                    var ha = q.Pos + q.Forward * 12f + Vector3.up * 2f;
                    var hb = q.Pos - q.Forward * 14f + Vector3.up * 2f;
                    if (SegmentDistance(m.Pos, next, ha, hb) < 7f) { hit = q; gone = true; break; }
                }
                Heli.Heli heliHit = null;
                // Helicopters are tested only if no plane was hit and Life has not run out.
                if (!gone) foreach (var hh in Heli.HeliMod.Helis.Values)
                {
                    if (hh.Root == null || hh.Crashing || hh.Type == Heli.Heli.Kind.Replay) continue;
                    if (m.Age < 0.3f && ReferenceEquals(hh, Heli.HeliMod.Riding)) continue;
                    // the fuselage from nose to tail, with 3.5 m either side
                    var cc = HeliCenter(hh);
                    var ha = cc + hh.T.forward * 4f;
                    var hb = cc - hh.T.forward * 5f;
                    if (SegmentDistance(m.Pos, next, ha, hb) < 3.5f) { heliHit = hh; gone = true; break; }
                }
                RaycastHit hitInfo;
                // The world cast covers only this step's length; on a hit the missile stops at the
                // contact point.
                if (!gone && Weapons.Cast(m.Pos, m.Dir, step, out hitInfo)) { next = hitInfo.point; gone = true; }

                m.Pos = next;
                m.Go.transform.SetPositionAndRotation(next, Quaternion.LookRotation(m.Dir));
                if (gone)
                {
                    // An explosion spawns for every detonation, timeouts included.
                    Explosions.Spawn(false, next);
                    // only missiles fired here score the hit
                    if (hit != null && m.Mine) AC130Mod.OnPlaneHit(hit);
                    if (heliHit != null && m.Mine) Heli.HeliMod.Damage(heliHit, 200f);
                    // The object is destroyed after 0.05 s, while the list entry is removed at
                    // once.
                    UnityEngine.Object.Destroy(m.Go, 0.05f);
                    _missiles.RemoveAt(i);
                }
            }
        }

        // closest distance between two segments (Ericson)
        private static float SegmentDistance(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // s and t are parameters along ab and cd, clamped to [0,1]; a segment with squared
            // length under 1e-6 is treated as a point, and parallel segments start from s = 0. For
            // a=(0,0,0), b=(10,0,0), c=(5,3,-1), d=(5,3,1) this gives s=0.5, t=0.5 and distance 3.
            var dv = b - a;
            var e = d - c;
            var f = a - c;
            float A = Vector3.Dot(dv, dv), E = Vector3.Dot(e, e), F = Vector3.Dot(e, f);
            float s, t;
            float C = Vector3.Dot(dv, f);
            float B = Vector3.Dot(dv, e);
            float den = A * E - B * B;
            s = A < 1e-6f ? 0f : (den > 1e-6f ? Mathf.Clamp01((B * F - E * C) / den) : 0f);
            t = E < 1e-6f ? 0f : Mathf.Clamp01((B * s + F) / E);
            // s is recomputed from the clamped t, so a clamped t still gets its closest point on
            // ab.
            s = A < 1e-6f ? 0f : Mathf.Clamp01((B * t - C) / A);
            return Vector3.Distance(a + dv * s, c + e * t);
        }

        /// <summary>
        /// Every missile is destroyed without exploding, then the launcher is unequipped.
        /// </summary>
        internal static void Clear()
        {
            foreach (var m in _missiles)
                if (m.Go != null) UnityEngine.Object.Destroy(m.Go);
            _missiles.Clear();
            Unequip();
        }
    }

    // the launcher's model, loaded once from the embedded mesh data and shared
    internal static class StingerAsset
    {
        /// <summary>
        /// Cached after the first successful load; while null, the next Show loads again.
        /// </summary>
        private static Mesh _mesh;
        private static Material[] _materials;

        /// <summary>
        /// Launcher-local point where lock rays and missiles start.
        /// </summary>
        internal static readonly Vector3 Muzzle = new Vector3(0f, 0.115f, 0.62f);
        // the sight lamp's spot, left of the launch tube
        internal static readonly Vector3 Eyepiece = new Vector3(-0.09f, 0.25f, -0.07f);

        // one renderer for the whole model, one submesh per material
        internal static void Show(Transform parent)
        {
            // EnsureLoaded throws on bad or missing data, and then Show adds nothing;
            // BuildLauncher catches that.
            EnsureLoaded();
            var go = new GameObject("Stinger_Model");
            go.transform.SetParent(parent, false);
            // Mesh and materials are shared, so every launcher draws the same assets.
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = _materials;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Reads a deflate-compressed blob: the tag STG1, an int material count, per material a
        /// length byte and that many characters of texture name, an int vertex count, eight floats
        /// per vertex (position, normal, uv), an int submesh count, then per submesh a material
        /// index, an index count and the indices.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_mesh != null) return;
            // one mesh, one submesh per material
            using (var deflate = new System.IO.Compression.DeflateStream(
                       new System.IO.MemoryStream(Resource("stinger.bin")), System.IO.Compression.CompressionMode.Decompress))
            using (var mem = new System.IO.MemoryStream())
            {
                // The decompressed data is copied to memory first so BinaryReader reads from one
                // buffer.
                deflate.CopyTo(mem);
                mem.Position = 0;

                using (var r = new System.IO.BinaryReader(mem))
                {
                    // A wrong tag throws before anything is cached.
                    if (new string(r.ReadChars(4)) != "STG1") throw new Exception("bad Stinger model data");
                    int nmats = r.ReadInt32();
                    var mats = new Material[nmats];
                    for (int i = 0; i < nmats; i++) mats[i] = MakeMaterial(new string(r.ReadChars(r.ReadByte())));
                    int nv = r.ReadInt32();
                    var v = new Vector3[nv];
                    var n = new Vector3[nv];
                    var uv = new Vector2[nv];
                    for (int i = 0; i < nv; i++)
                    {
                        v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int nsm = r.ReadInt32();
                    // UInt16 indices limit the model to 65536 vertices.
                    var mesh = new Mesh { name = "Stinger", indexFormat = UnityEngine.Rendering.IndexFormat.UInt16, hideFlags = HideFlags.DontUnloadUnusedAsset };
                    mesh.vertices = v;
                    mesh.normals = n;
                    mesh.uv = uv;
                    mesh.subMeshCount = nsm;
                    _materials = new Material[nsm];
                    for (int s = 0; s < nsm; s++)
                    {
                        int mat = r.ReadInt32();
                        int count = r.ReadInt32();
                        int[] tris = new int[count];
                        for (int j = 0; j < count; j++) tris[j] = r.ReadInt32();
                        mesh.SetTriangles(tris, s);
                        // Out-of-range material indices are clamped, so index 7 with 3 materials
                        // uses material 2.
                        _materials[s] = mats[Mathf.Clamp(mat, 0, nmats - 1)];
                    }
                    mesh.RecalculateBounds();
                    // Passing true drops the CPU-side copy, so scripts can no longer read or edit
                    // the mesh.
                    mesh.UploadMeshData(true);
                    // Assigned last, so a throw partway through leaves _mesh null and the next
                    // Show retries.
                    _mesh = mesh;
                }
            }
        }

        /// <summary>
        /// An empty texture name gives a flat olive-grey material; otherwise the embedded image is
        /// loaded, and a failure is logged while the untextured material is still returned.
        /// </summary>
        private static Material MakeMaterial(string textureFile)
        {
            // instanced, since every launcher shares it
            var shader = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                ?? Shader.Find("Universal Render Pipeline/Lit");
            var mat = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            mat.enableInstancing = true;
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.3f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.15f);
            if (string.IsNullOrEmpty(textureFile))
            {
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(0.25f, 0.27f, 0.22f));
                return mat;
            }
            try
            {
                // LoadImage resizes the texture to match the decoded image.
                var texture = new Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true)
                    { name = textureFile, hideFlags = HideFlags.DontUnloadUnusedAsset };
                UnityEngine.ImageConversion.LoadImage(texture, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(Resource(textureFile)), false);
                texture.filterMode = FilterMode.Trilinear;
                // Mipmaps are rebuilt for trilinear filtering and the CPU copy is released.
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                // White base colour leaves the texture untinted.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", texture);
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", texture);
            }
            catch (Exception ex) { AC130Mod.Log.Warning("Stinger texture " + textureFile + ": " + ex.Message); }
            return mat;
        }

        /// <summary>
        /// Resource names are prefixed with "Stinger." and a missing one throws; the loop repeats
        /// Read because one call may return fewer bytes than requested.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Stinger." + name)
                   ?? throw new Exception("missing embedded " + name))
            {
                var b = new byte[s.Length];
                for (int got = 0; got < b.Length; ) got += s.Read(b, got, b.Length - got);
                return b;
            }
        }
    }
}
