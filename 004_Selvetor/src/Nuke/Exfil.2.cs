/*
 * Runs an air rescue in which a plane flies in toward the player before an impact, trails a
 * simulated rope from its ramp, hooks the player's physics rig, drags it around the blast point,
 * and then lets go with a parachute. Begin sets up the static state and must return true before
 * FixedStep does anything. FixedStep advances flight, rope and the dragged body on each physics
 * step, by phase: Approach, then Hooked, then Released, then None. Update draws the rope at up to
 * 30 Hz, sets the wind volume and ends the damage protection. All state is static, so only one
 * rescue exists at a time.
 */
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using V3 = Sling.V3;

namespace Nuke
{
    internal static class Exfil
    {
        /// <summary>
        /// After a release, the plane keeps flying for this many seconds before FixedStep calls
        /// Clear.
        /// </summary>
        internal const float LeadTime = 14f;

        private const float PickupBefore = 5f;     // enter here this many seconds before impact
        private const float RopeLength = 28f;      // m - how far the spool/hook hang
        private const float AboveYou = 30f;        // m above the player
        private const float ApproachSpeed = 36f;   // m/s inbound
        private const float CruiseSpeed = 46f;     // m/s while orbiting the crater
        /// <summary>
        /// The fraction of velocity removed per second is AirDrag times speed, so drag grows with
        /// the square of speed: at 40 m/s that is 0.12 per second, a loss of 4.8 m/s².
        /// </summary>
        private const float AirDrag = 0.003f;      // m/s2 per m/s while you hang
        private const int AllMask = Physics.DefaultRaycastLayers;

        /// <summary>
        /// Stays true after the phase returns to None, for as long as Protect(true) is still in
        /// effect.
        /// </summary>
        internal static bool Busy { get { return _phase != Phase.None || _protected; } }
        internal static bool Hooked { get { return _phase == Phase.Hooked; } }
        internal static bool Coming { get { return _phase == Phase.Approach; } }
        /// <summary>
        /// Written only by Fly during Approach, when the plane is within 150 m horizontally; Hook
        /// and Clear reset it.
        /// </summary>
        internal static bool Near { get; private set; }

        /// <summary>
        /// Returns false, with zero or identity outputs, when no rescue is running or the plane
        /// object is gone; end is the rope's last point, which is the hook during Approach and the
        /// player's chest while Hooked.
        /// </summary>
        internal static bool State(out Vector3 pos, out Quaternion rot, out Vector3 end)
        {
            bool on = _phase != Phase.None && _plane != null && (UnityEngine.Object)_plane.Root != (UnityEngine.Object)null;
            pos = on ? _plane.Pos : Vector3.zero;
            rot = on ? _plane.Rot : Quaternion.identity;
            end = on ? _rope[N - 1] : Vector3.zero;
            return on;
        }

        internal static bool Begin(Vector3 gz, float impactAt, float unit)
        {
            // Tears down any earlier rescue first, so a player who is still hooked is released
            // with a chute before the new run starts.
            Clear();
            var rm = BoneLib.Player.RigManager;
            var head = BoneLib.Player.Head;
            if ((UnityEngine.Object)rm == (UnityEngine.Object)null || (UnityEngine.Object)rm.physicsRig == (UnityEngine.Object)null
                || (UnityEngine.Object)((Rig)rm.physicsRig).m_pelvis == (UnityEngine.Object)null || (UnityEngine.Object)head == (UnityEngine.Object)null)
                return false;
            // If creating the plane throws, Begin returns false with the phase left at None, so
            // FixedStep stays idle.
            try { _plane = AC130.Plane.Create(AC130.Plane.Kind.Replay, 253); }
            catch (Exception e) { NukeMod.Log.Warning("AC-130 rescue unavailable: " + e.Message); _plane = null; return false; }
            _gz = gz;
            _impactAt = impactAt;
            V3 me = Me();
            // Flattens the view direction to the horizontal plane; when looking almost straight up
            // or down, the horizontal part is too short to normalize, so world forward is used.
            V3 fwd = head.forward; fwd.y = 0f; fwd = fwd.SqrMagnitude > 0.01f ? fwd.Normalized : V3.Forward;
            // Spawns the plane as far out as it covers at ApproachSpeed before the pickup moment,
            // with at least 4 s (144 m); for an impact 20 s away, 36 × 15 = 540 m.
            float dist = ApproachSpeed * Math.Max(impactAt - PickupBefore - UnityEngine.Time.time, 4f);
            _floorY = SafeHeight(me, fwd, dist);
            _pos = me + fwd * dist; _pos.y = _floorY;
            // The plane starts ahead of where the player looks and flies back toward them.
            _heading = -fwd;
            _speed = ApproachSpeed;
            _bank = 0f;
            // A wide orbit, so the turns aren't sharp.
            _orbitR = V3.Clamp(1.7f * unit, 140f, 320f);
            // Height of the orbit above ground zero; a unit of 100 puts it 70 m up.
            _orbitAlt = gz.y + V3.Clamp(0.7f * unit, 60f, 150f);
            PoseNow();
            _plane.Step(0f); _plane.Step(0f);   // settle the pose before reading the ramp
            V3 ramp = _plane.World(Ramp);
            // Lays the rope straight down from the ramp, in evenly spaced points; setting the
            // previous positions equal gives every point zero starting velocity in the Verlet
            // step.
            for (int i = 0; i < N; i++) _rope[i] = _ropePrev[i] = ramp - V3.Up * (i * RopeLength / (N - 1));
            // The renderer is created once and reused by later rescues; Clear only hides it.
            if (_ropeDraw == null)
            {
                _ropeDraw = new Grapple.RopeRenderer();
                _ropeDraw.Create("Nuke_ExfilRope");
                _ropeDraw.SetColor(Grapple.RopeColor.Black);
            }
            _hook = HookModel();
            // Built after the rig check above, so Drag's linecast can skip the player's own body
            // layers.
            _mask = WorldMask(rm);
            _phase = Phase.Approach;
            return true;
        }

        /// <summary>
        /// Any exception releases the player with a chute and tears the rescue down.
        /// </summary>
        internal static void FixedStep(float dt)
        {
            if (_phase == Phase.None) return;
            try
            {
                // If the plane object was destroyed elsewhere, the rescue is cleared.
                if (_plane == null || (UnityEngine.Object)_plane.Root == (UnityEngine.Object)null) { Clear(); return; }
                Fly(dt);
                // Read after Fly, so the rope is anchored to this step's plane pose.
                V3 spool = _plane.World(Ramp);
                switch (_phase)
                {
                    case Phase.Approach:
                        SimRope(spool, dt, false, default(V3));
                        CheckHook();
                        break;
                    case Phase.Hooked:
                        Drag(spool, dt);
                        // Dragging may have been abandoned (invalid motion)
                        if (_phase == Phase.Hooked) SimRope(spool, dt, true, Chest());
                        // _releaseAt was set by Hook to 20 s after the impact.
                        if (UnityEngine.Time.time >= _releaseAt) Release(true);
                        break;
                    case Phase.Released:
                        SimRope(spool, dt, false, default(V3));
                        if (UnityEngine.Time.time - _releasedAt > LeadTime) Clear();
                        break;
                }
            }
            catch (Exception e) { NukeMod.Log.Warning("Rescue step failed: " + e.Message); Release(true); Clear(); }
        }

        // ---------- flying ----------
        private static void Fly(float dt)
        {
            // Where the spool (the hook's attachment point) is heading.
            V3 goalHeading = _heading;
            // During Approach, the plane homes in on the player horizontally until it is within 90
            // m, then holds its heading so it passes over them.
            float altGoal;
            if (_phase == Phase.Approach)
            {
                // Basic aircraft navigation: keep closing on the player, at a safe height.
                V3 me = Me();
                V3 to = me - _pos; to.y = 0f;
                float d = to.Magnitude;
                Near = d < 150f;
                if (d > 90f) goalHeading = to / d;
                // Flies 30 m above the player, or higher if SafeHeight found taller terrain along
                // the route.
                altGoal = Math.Max(_floorY, me.y + AboveYou);
            }
            else
            {
                if (_phase == Phase.Hooked)
                {
                    // The spool banks around the crater while they hang, so the
                    // rope draws them away from the blast rather than straight up.
                    V3 radial = _pos - _gz;
                    // Aims at a point on the orbit circle 0.45 rad further around ground zero than
                    // the plane's current angle, so it keeps circling at _orbitR.
                    float a = (float)Math.Atan2(radial.z, radial.x) + 0.45f;       // ~26 degrees ahead
                    V3 around = _gz + new V3((float)Math.Cos(a), 0f, (float)Math.Sin(a)) * _orbitR - _pos;
                    around.y = 0f;
                    if (around.SqrMagnitude > 1f) goalHeading = around.Normalized;
                }
                // A steady orbit at a safe height; climbs away once released.
                altGoal = Math.Max(_orbitAlt, _floorY + 20f) + (_phase == Phase.Released ? 80f : 0f);
                // Eases toward cruise speed at 2.5 m/s², so going from 36 to 46 m/s takes 4 s.
                _speed = Mathf.MoveTowards(_speed, CruiseSpeed, 2.5f * dt);
            }

            // Caps the turn rate at 20 degrees per second; the clamped value then sets how far the
            // wings bank.
            float turn = V3.Clamp(SignedYaw(_heading, goalHeading), -20f * dt, 20f * dt);
            _heading = Yaw(_heading, turn);

            // Bank into the turn.
            _bank = V3.Lerp(_bank, V3.Clamp(-turn / Math.Max(dt, 1e-4f) * 1.4f, -35f, 35f), 1.5f * dt);

            // The climb rate follows the altitude error: 50 m below the goal gives 20, capped at a
            // 9 m/s climb, and descents are limited to 5 m/s.
            float vy = V3.Clamp((altGoal - _pos.y) * 0.4f, -5f, 9f);

            _pos += _heading * (_speed * dt) + V3.Up * (vy * dt);
            PoseNow(vy);

            _plane.Step(dt);
        }

        /// <summary>
        /// The pitch is the negated climb angle because Unity's positive X rotation tips the nose
        /// down: climbing at 9 m/s and flying at 36 m/s gives about -14 degrees, nose up.
        /// </summary>
        private static void PoseNow(float climb = 0f)
        {
            // Nose slightly up while climbing, level-ish in cruise; banked into the turn.
            float pitch = -(float)(Math.Atan2(climb, Math.Max(_speed, 1f)) * 180.0 / Math.PI);
            _plane.ReplayPos = _pos;
            _plane.ReplayRot = Quaternion.LookRotation(_heading, Vector3.up) * Quaternion.Euler(pitch, 0f, _bank);
        }

        // ---------- hooking ----------
        private static void CheckHook()
        {
            V3 me = Me();
            V3 to = me - _pos; to.y = 0f;
            // The hook end has come within 9 m of the pelvis.
            bool under = V3.Distance(_rope[N - 1], me) < 9f;
            // The plane is past the player: they lie more than 8 m behind it along its heading and
            // within 60 m horizontally.
            bool passed = V3.Dot(to, _heading) < -8f && to.Magnitude < 60f;
            // With a PickupBefore of 5 s, this fires 2.5 s before impact.
            bool noImpact = UnityEngine.Time.time > _impactAt - PickupBefore + 2.5f;   // time's nearly up: hook them anyway
            if (under || passed || noImpact) Hook();
        }

        /// <summary>
        /// From here on, the player's motion comes from Drag's own point-mass simulation, which
        /// starts at the pelvis with zero velocity.
        /// </summary>
        private static void Hook()
        {
            RigManager rm = BoneLib.Player.RigManager;
            if ((UnityEngine.Object)rm == (UnityEngine.Object)null || (UnityEngine.Object)rm.physicsRig == (UnityEngine.Object)null) { Clear(); return; }
            _phase = Phase.Hooked;
            Near = false;
            _hookedAt = UnityEngine.Time.time;
            // If the impact time has already passed, the 20 s count starts from now.
            _releaseAt = Math.Max(_impactAt, UnityEngine.Time.time) + 20f;
            _body = Me();
            _bodyVel = default(V3);
            // The rigidbodies are cached once so that SetSpeed can move the whole ragdoll on every
            // step.
            try { _rigBodies = ((UnityEngine.Component)rm.physicsRig).GetComponentsInChildren<Rigidbody>(); }
            catch { _rigBodies = null; }          // keep it null, SetSpeed skips it
            try { AC130.Parachute.Remove(); } catch { }
            Protect(true);
            // The hook is hidden because the rope end is pinned to the chest while hooked.
            if (_hook != (UnityEngine.Object)null) _hook.SetActive(false);
            NukeAudio.OneShot(NukeAudio.Clank(), Chest(), NukeMod.Volume.Value, 0.6f, 3f, 0f, false);
            StartWind();
            NukeMod.Notify("Hooked - hang on!");
        }

        /// <summary>
        /// Integrates one point under gravity and drag, pulls it back toward rope length, stops it
        /// at walls, then shifts the rig by the gap from the real pelvis. If the rig is missing, it
        /// releases without a chute.
        /// </summary>
        private static void Drag(V3 anchor, float dt)
        {
            RigManager rm = BoneLib.Player.RigManager;
            if ((UnityEngine.Object)rm == (UnityEngine.Object)null || (UnityEngine.Object)rm.physicsRig == (UnityEngine.Object)null
                || (UnityEngine.Object)((Rig)rm.physicsRig).m_pelvis == (UnityEngine.Object)null) { Release(false); return; }

            V3 vel = _bodyVel + (V3)Physics.gravity * dt;
            vel -= vel * (AirDrag * vel.Magnitude * dt);                 // drag builds as they speed up

            V3 next = _body + vel * dt;
            V3 rope = next - anchor;
            float dist = rope.Magnitude;

            if (dist > RopeLength)
            {
                // The pull speed ramps from 15 to 70 m/s over 1.5 s, so the player
                // isn't snapped to the end of the rope in one fixed step.
                V3 goal = anchor + rope * (RopeLength / dist);
                // pay is the largest velocity change per second toward the rope-length point; with
                // dt 0.02 and pay 15, that is at most 0.3 m/s per step.
                float pay = V3.Lerp(15f, 70f, (UnityEngine.Time.time - _hookedAt) / 1.5f);
                V3 step = goal - _body;
                V3 vStep = step / dt;
                V3 dv = vStep - vel;
                float cap = pay * dt;
                if (dv.Magnitude > cap) dv *= cap / dv.Magnitude;
                vel += dv;
                next = _body + vel * dt;
                rope = next - anchor;
                dist = rope.Magnitude;
                // Hard limit on how far the rope can stretch.
                float cap2 = RopeLength * 1.8f;
                // The limit is 28 × 1.8 = 50.4 m; velocity is recomputed so it matches the clamped
                // move.
                if (dist > cap2) { next = anchor + rope * (cap2 / dist); vel = (next - _body) / dt; }
            }

            // Don't tunnel through a building on the way up.
            RaycastHit hit;
            if (Physics.Linecast(_body, next, out hit, _mask, QueryTriggerInteraction.Ignore))
            {
                V3 n = hit.normal;
                // Stops 0.9 m off the hit surface and removes only the velocity going into it, so
                // the body slides along walls.
                next = (V3)hit.point + n * 0.9f;
                float into = V3.Dot(vel, n);
                if (into < 0f) vel -= n * into;
            }

            _bodyVel = vel;
            // The delta is measured against the real pelvis rather than _body, so the rig is moved
            // onto the simulated point even if physics pushed it off course.
            V3 delta = next - Me();
            _body = next;
            Displace(rm, delta);
        }

        /// <summary>
        /// Teleports the physics rig by delta, then every other remap rig by the same step, so they
        /// stay together.
        /// </summary>
        private static void Displace(RigManager rm, Vector3 delta)
        {
            if (!Selvetor.Safe.Finite(delta)) return;   // never put NaN into the torso transform
            SimpleTransform step = SimpleTransform.Create(delta, NoTurn);
            rm.physicsRig.Teleport(step, false);
            Il2CppReferenceArray<Rig> rigs = rm.remapRigs;
            if (rigs != null)
            {
                for (int i = 0; i < rigs.Length; i++)
                {
                    Rig rig = rigs[i];
                    if ((UnityEngine.Object)rig != (UnityEngine.Object)null && (UnityEngine.Object)rig != (UnityEngine.Object)rm.physicsRig) rig.Teleport(step, false);
                }
            }
            // Carry the whole ragdoll along at the body's speed.
            SetSpeed(_bodyVel);
        }

        /// <summary>
        /// An identity rotation, so the teleport only translates.
        /// </summary>
        private static readonly Quaternion NoTurn = Quaternion.identity;

        private static void SetSpeed(V3 v)
        {
            // Does nothing after Release has dropped the cache, or if gathering the bodies failed.
            if (_rigBodies == null) return;
            UnityEngine.Vector3 vv = v;                  // construct the real Vector3 once
            if (!Selvetor.Safe.Finite(vv)) return;        // one bad value freezes every limb
            foreach (Rigidbody b in _rigBodies)
                if ((UnityEngine.Object)b != (UnityEngine.Object)null && !b.isKinematic) b.velocity = vv;
        }

        // ---------- the line ----------
        private static void SimRope(V3 anchor, float dt, bool pinned, V3 end)
        {
            // A Verlet rope: each point's velocity is its current position minus its previous one,
            // and gravity is added as g·dt². Each segment is 28/15, about 1.87 m.
            float seg = RopeLength / (N - 1);
            V3 g = (V3)Physics.gravity * (dt * dt);
            for (int i = 1; i < N; i++)
            {
                V3 c = _rope[i], p = _ropePrev[i];
                V3 vel = c - p;
                float speed = vel.Magnitude / dt;
                // The damping fraction grows with speed, and the free end is damped less; a point
                // moving 50 m/s with dt 0.02 keeps 99.4% of its velocity on the inner points. A
                // fraction of 1 or more stops the point.
                float kept = (i == N - 1 ? 0.0015f : 0.006f) * speed * dt;
                vel *= kept < 1f ? 1f - kept : 0f;
                _ropePrev[i] = c; _rope[i] = c + vel + g;
            }
            // Eight relaxation passes, re-pinning the anchor and the pinned end on each pass so
            // the corrections cannot drift them.
            for (int k = 0; k < 8; k++)
            {
                _rope[0] = anchor;
                if (pinned) _rope[N - 1] = end;
                for (int i = 0; i < N - 1; i++)
                {
                    V3 d = _rope[i + 1] - _rope[i];
                    float dist = d.Magnitude;
                    if (dist < 1e-5f) continue;
                    // The shift that brings these two points back to exactly seg apart.
                    V3 corr = d * ((dist - seg) / dist);
                    bool first = i == 0, last = pinned && i + 1 == N - 1;
                    if (first && last) continue;
                    // The anchor cannot move, so its neighbour takes the whole correction; the
                    // same applies to a pinned last point.
                    if (first) _rope[i + 1] -= corr;
                    else if (last) _rope[i] += corr;
                    else { _rope[i] += corr * 0.5f; _rope[i + 1] -= corr * 0.5f; }
                }
            }
            // Re-pins after the final pass, whose corrections may have moved the ends.
            _rope[0] = anchor;
            if (pinned) _rope[N - 1] = end;
        }

        /// <summary>
        /// From Hooked, starts a 90 s protection window, stops the wind, slows the ragdoll to a
        /// quarter of its carried speed and drops the body cache. From Approach, it only changes
        /// the phase. In any other phase it does nothing.
        /// </summary>
        internal static void Release(bool chute)
        {
            if (_phase == Phase.Hooked)
            {
                _phase = Phase.Released;
                _releasedAt = UnityEngine.Time.time;
                _protectUntil = UnityEngine.Time.time + 90f;   // long enough to glide down
                _sawChute = false;
                StopWind();
                SetSpeed(_bodyVel * 0.25f);
                _rigBodies = null;
                if (chute)
                {
                    try { AC130.Parachute.DeployNow(); }
                    catch (Exception e) { NukeMod.Log.Warning("Parachute: " + e.Message); }
                    NukeMod.Notify("Rope released - your chute's open. Look where you want to glide");
                }
            }
            else if (_phase == Phase.Approach)
            {
                _phase = Phase.Released;
                _releasedAt = UnityEngine.Time.time;
            }
        }

        // ---------- frame ----------
        internal static void Update(float dt)
        {
            // The plane gets its per-frame update in every phase, as long as it exists.
            if (_plane != null && (UnityEngine.Object)_plane.Root != (UnityEngine.Object)null) _plane.Frame(dt);

            if (_phase != Phase.None && _ropeDraw != null && UnityEngine.Time.time >= _nextDraw)
            {
                // Limits drawing to 30 times a second, copying the points into the Vector3 buffer
                // the renderer takes.
                _nextDraw = UnityEngine.Time.time + 1f / 30f;
                for (int i = 0; i < N; i++) _draw[i] = _rope[i];
                _ropeDraw.Draw(_draw, N);
                if ((UnityEngine.Object)_hook != (UnityEngine.Object)null && _hook.activeSelf) _hook.transform.position = _draw[N - 1];
            }

            if (_wind != (UnityEngine.Object)null)
                _wind.volume = Hooked ? V3.Clamp01(_bodyVel.Magnitude / 40f) * 0.6f * NukeMod.Volume.Value : 0f;

            // A non-zero _releasedAt marks that a release has happened; ResetAll sets it back to
            // zero.
            if (_protected && _phase != Phase.Hooked && _releasedAt > 0f)
            {
                // They've hit the ground, or they're under a chute and down, or time's up.
                bool chute; try { chute = AC130.Parachute.Visible; } catch { chute = false; }
                if (chute) _sawChute = true;
                // Protection ends after 90 s, or once a chute has been seen and is no longer
                // visible.
                if (UnityEngine.Time.time > _protectUntil || (_sawChute && !chute)) Protect(false);
            }
        }

        // ---------- helpers ----------
        private static V3 Me()
        {
            var pr = BoneLib.Player.RigManager != (UnityEngine.Object)null ? BoneLib.Player.RigManager.physicsRig : null;
            // Returns the zero vector when the pelvis is missing.
            return (pr != (UnityEngine.Object)null && (UnityEngine.Object)((Rig)pr).m_pelvis != (UnityEngine.Object)null) ? (V3)((Rig)pr).m_pelvis.position : new V3();
        }

        private static V3 Chest()
        {
            var pr = BoneLib.Player.RigManager != (UnityEngine.Object)null ? BoneLib.Player.RigManager.physicsRig : null;
            // Falls back to the pelvis when there is no chest.
            return (pr != (UnityEngine.Object)null && (UnityEngine.Object)((Rig)pr).m_chest != (UnityEngine.Object)null) ? (V3)((Rig)pr).m_chest.position : Me();
        }

        // A safe height: well above them, and clear of whatever's along the way.
        private static float SafeHeight(V3 me, V3 fwd, float dist)
        {
            // Samples 10 points along the route and casts down from 300 m above the player over
            // 600 m, staying 22 m over the highest hit but never more than 140 m above the player;
            // a rooftop 50 m up gives 72 m.
            float alt = me.y + AboveYou;
            for (int i = 1; i <= 10; i++)
            {
                V3 p = me + fwd * (dist * i / 10f);
                RaycastHit hit;
                if (Physics.Raycast(new V3(p.x, me.y + 300f, p.z), Vector3.down, out hit, 600f, AllMask, QueryTriggerInteraction.Ignore))
                    alt = Math.Max(alt, hit.point.y + 22f);
            }
            return Math.Min(alt, me.y + 140f);
        }

        private static int WorldMask(RigManager rm)
        {
            int mask = AllMask;
            try
            {
                Collider[] cs = ((UnityEngine.Component)rm.physicsRig).GetComponentsInChildren<Collider>();
                // Removes each layer used by the rig's colliders; if anything throws, the full
                // mask is kept.
                for (int i = 0; i < cs.Length; i++) mask &= ~(1 << cs[i].gameObject.layer);
            }
            catch { }
            return mask;
        }

        private static float SignedYaw(V3 a, V3 b)
        {
            // Returns the signed angle about Y, in degrees, from a to b; positive means clockwise
            // seen from above, so Yaw(a, SignedYaw(a, b)) points along b.
            return (float)(Math.Atan2(a.z * b.x - a.x * b.z, a.x * b.x + a.z * b.z) * 180.0 / Math.PI);
        }

        private static V3 Yaw(V3 v, float degrees)
        {
            double r = degrees * Math.PI / 180.0;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new V3(v.x * c + v.z * s, v.y, -v.x * s + v.z * c);
        }

        // A small weighted hook at the end of the line.
        private static GameObject HookModel()
        {
            // The collider is removed so the hook never touches the world or the player.
            GameObject h = GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);
            h.name = "Nuke_ExfilHook";
            Collider c0 = h.GetComponent<Collider>();
            if (c0 != (UnityEngine.Object)null) UnityEngine.Object.Destroy(c0);
            h.transform.localScale = new Vector3(0.45f, 0.45f, 0.45f);
            Material m = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default"));
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(1f, 0.45f, 0.05f, 1f));
            MeshRenderer mr = h.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return h;
        }

        private static void StartWind()
        {
            StopWind();
            // Kept alive across scene loads, so only StopWind destroys it.
            _windGo = new GameObject("Nuke_Wind");
            UnityEngine.Object.DontDestroyOnLoad(_windGo);
            _wind = NukeAudio.Source(_windGo, AC130.PlaneAudio.Wind(), 0f, 1f, 50f, true, false);
            _wind.volume = 0f;
            _wind.Play();
        }

        private static void StopWind()
        {
            if (_windGo != (UnityEngine.Object)null) UnityEngine.Object.Destroy(_windGo);
            _windGo = null;
            _wind = null;
        }

        // Stop the game's slam / heavy-landing damage while they're being carried.
        private static void Protect(bool on)
        {
            try
            {
                Health h = BoneLib.Player.RigManager != (UnityEngine.Object)null ? BoneLib.Player.RigManager.health : null;
                if (h == (UnityEngine.Object)null) { _protected = false; return; }
                // Saves the previous health mode only when protection actually switches on, so
                // repeated calls never overwrite it; the same saved mode is restored when
                // protection ends.
                if (on && !_protected) { _prevMode = h.healthMode; h.SetHealthMode((int)Health.HealthMode.Invincible); _protected = true; }
                else if (!on && _protected) { h.SetHealthMode((int)_prevMode); _protected = false; }
            }
            catch (Exception e) { _protected = false; NukeMod.Log.Warning("Rescue protection: " + e.Message); }
        }

        /// <summary>
        /// Releases a hooked player with a chute first, so the parachute and protection window
        /// still happen; protection itself is left for Update to end.
        /// </summary>
        internal static void Clear()
        {
            if (_phase == Phase.Hooked) Release(true);
            _phase = Phase.None;
            Near = false;
            if (_plane != null) { try { _plane.Destroy(); } catch { } _plane = null; }
            // The renderer is hidden, not destroyed, so Begin can reuse it.
            if (_ropeDraw != null) _ropeDraw.Hide();
            if (_hook != (UnityEngine.Object)null) UnityEngine.Object.Destroy(_hook);
            _hook = null;
            StopWind();
        }

        /// <summary>
        /// Setting the phase to None before Clear skips the chute release; protection then ends at
        /// once, and zeroing _releasedAt turns off Update's protection check.
        /// </summary>
        internal static void ResetAll()
        {
            _phase = Phase.None;
            Clear();
            Protect(false);
            _releasedAt = 0f;
        }

        private enum Phase { None, Approach, Hooked, Released }

        /// <summary>
        /// An offset in the plane's local space, turned into a world point with _plane.World.
        /// </summary>
        private static readonly Vector3 Ramp = new Vector3(0f, -1f, -10.3f);   // the ramp doors, relative to the plane

        private static int _mask = AllMask;        // what the dragged body can hit
        /// <summary>
        /// 16 points make 15 rope segments.
        /// </summary>
        private const int N = 16;
        private static readonly V3[] _rope = new V3[N], _ropePrev = new V3[N];
        /// <summary>
        /// A Vector3 copy of the rope, filled only when drawing.
        /// </summary>
        private static readonly Vector3[] _draw = new Vector3[N];

        private static Phase _phase;
        private static global::AC130.Plane _plane;
        private static V3 _pos, _heading, _gz, _body, _bodyVel;
        private static float _speed, _bank, _floorY;
        private static float _impactAt, _hookedAt, _releaseAt, _releasedAt;
        private static float _orbitR, _orbitAlt;
        private static float _protectUntil, _nextDraw;
        private static Grapple.RopeRenderer _ropeDraw;
        private static GameObject _hook;
        private static GameObject _windGo;
        private static AudioSource _wind;
        private static bool _protected, _sawChute;
        private static Health.HealthMode _prevMode;
        private static Rigidbody[] _rigBodies;
    }
}
