/*
 * Simulates an aircraft pickup of the player, one physics tick at a time. Begin or Follow creates
 * the plane, hangs a straight rope under its ramp and enters Approach. FixedStep then flies or
 * follows the plane, runs the rope, and, by phase, checks for pickup, tows the rig, or waits
 * before tearing down. Update runs per frame: it draws the rope at about 30 Hz, sets the wind
 * volume and lifts invincibility once its end condition is met. All state is static and shared by
 * these paths, so a new Begin clears the previous rescue, and Clear or ResetAll undoes everything.
 */
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Nuke;

/// <summary>
/// Rescue: the AC-130 comes back for the player. It flies in toward the player, settles at
/// a height above them, and a rope hangs from its ramp while an anchor is placed beside the
/// player. If the anchor is clipped (or there is none) when the plane arrives, the player is
/// hooked and towed on the rope until a release time, then let go with a parachute. If it
/// isn't clipped, the plane flies on without them.
/// While hooked, and for up to 90s after a release (or until the chute has opened and
/// closed again), the player's health is set to invincible so the ride can't kill them.
/// Follow drives the plane along a given pose instead of flying it.
/// </summary>
internal static class Exfil
{
    /// <summary>
    /// Approach leads to Hooked or straight to Released (through Miss or a release during
    /// approach); Clear returns to None from any phase.
    /// </summary>
    private enum Phase { None, Approach, Hooked, Released }

    /// <summary>
    /// Seconds the plane keeps flying after a release or miss before FixedStep calls Clear.
    /// </summary>
    internal const float LeadTime = 14f;
    /// <summary>
    /// Pickup is timed for this many seconds before _impactAt; CheckHook forces the decision 2.5 s
    /// after that point.
    /// </summary>
    private const float PickupBefore = 5f;
    private const float RopeLength = 28f;                 // carabiner hangs this far below the plane
    private const float AboveYou = 30f;                   // hover height above the body
    private const float ApproachSpeed = 36f;
    /// <summary>
    /// After pickup the speed eases toward this at 2.5 per second, so going from 36 to 46 takes 4
    /// s.
    /// </summary>
    private const float CruiseSpeed = 46f;
    /// <summary>
    /// Drag grows with speed squared: at 40 units/s the body loses 0.003 × 40 = 12% of its velocity
    /// per second.
    /// </summary>
    private const float AirDrag = 0.003f;
    /// <summary>
    /// Rope point count: 15 segments of 28 / 15 ≈ 1.87 units each.
    /// </summary>
    private const int N = 16;

    private static Phase _phase;
    private static AC130.Plane? _plane;                   // position driven by replay pose
    /// <summary>
    /// _gz is the orbit centre. _body and _bodyVel are the simulated towed body that the rig is
    /// teleported to follow.
    /// </summary>
    private static Sling.V3 _pos, _heading, _gz, _body, _bodyVel;
    private static float _speed, _bank;
    /// <summary>
    /// Times are in Time.time seconds. _floorY is the lowest altitude the plane may fly at.
    /// </summary>
    private static float _floorY, _impactAt, _hookedAt, _releaseAt, _releasedAt;
    private static float _orbitR, _orbitAlt, _protectUntil, _nextDraw;
    /// <summary>
    /// Current and previous Verlet positions; index 0 sits at the ramp.
    /// </summary>
    private static readonly Sling.V3[] _rope = new Sling.V3[N];
    private static readonly Sling.V3[] _ropePrev = new Sling.V3[N];
    /// <summary>
    /// Reused buffer, so drawing does not allocate a new array each time.
    /// </summary>
    private static readonly Vector3[] _draw = new Vector3[N];
    /// <summary>
    /// WorldMask also clears the layers of the rig's own colliders, so Drag's linecasts do not hit
    /// the player.
    /// </summary>
    private static int _mask = -5;                        // everything but the Ignore Raycast layer

    // Rope attachment point in the plane's local space.
    private static readonly Vector3 Ramp = new Vector3(0f, -1f, -10.3f);
    /// <summary>
    /// Teleport offsets use no rotation, so the rig is moved but not turned.
    /// </summary>
    private static readonly Quaternion NoTurn = Quaternion.identity;

    private static Grapple.RopeRenderer? _ropeDraw;
    private static GameObject? _hook;
    private static GameObject? _windGo;
    private static AudioSource? _wind;
    private static bool _protected, _sawChute;
    /// <summary>
    /// Saved health mode, which Protect(false) restores.
    /// </summary>
    private static Il2CppSLZ.Marrow.Health.HealthMode _prevMode;
    /// <summary>
    /// Rig rigidbodies whose velocities are overwritten while towing; null turns SetSpeed off.
    /// </summary>
    private static Rigidbody[]? _rigBodies;
    // Follow mode: the plane stands where the given pose says.
    private static bool _follow;
    private static Vector3 _followPos;
    private static Quaternion _followRot = Quaternion.identity;

    /// <summary>
    /// Stays true after Clear for as long as invincibility is still on.
    /// </summary>
    internal static bool Busy => _phase != Phase.None || _protected;
    internal static bool Hooked => _phase == Phase.Hooked;
    internal static bool Coming => _phase == Phase.Approach;
    /// <summary>
    /// Set by Fly during approach when the target is within 150 horizontal units; cleared on hook,
    /// miss and Clear.
    /// </summary>
    internal static bool Near { get; private set; }

    internal static bool State(out Vector3 pos, out Quaternion rot, out Vector3 end)
    {
        // Reports nothing in follow mode, because there the pose comes from the caller.
        bool ok = _phase != Phase.None && !_follow && _plane != null && _plane.Root != null;
        pos = ok ? _plane!.Pos : Vector3.zero;
        rot = ok ? _plane!.Rot : Quaternion.identity;
        // The last index is the rope's free end.
        end = ok ? (Vector3)_rope[N - 1] : Vector3.zero;
        return ok;
    }

    /// <summary>Returns false when there's no rig or the plane can't be created.</summary>
    internal static bool Begin(Vector3 gz, float impactAt, float unit)
    {
        // Clearing first means a second Begin replaces any running plane, rope and anchor.
        Clear();
        var rm = BoneLib.Player.RigManager;
        var headXf = BoneLib.Player.Head;
        if (rm == null || rm.physicsRig == null || rm.physicsRig.m_pelvis == null || headXf == null) return false;

        // If the plane cannot be created, the failure is logged and false is returned before any
        // state is set.
        try { _plane = AC130.Plane.Create(AC130.Plane.Kind.Replay, 253); }
        catch (Exception e) { NukeMod.Log.Warning($"AC-130 rescue unavailable: {e.Message}"); _plane = null; return false; }

        _gz = gz; _impactAt = impactAt;
        var me = Me();
        Sling.V3 fwd = headXf.forward;
        fwd.y = 0f;
        // Looking almost straight up or down leaves under 0.01 of horizontal length, so world
        // forward is used instead.
        fwd = fwd.SqrMagnitude > 0.01f ? fwd.Normalized : Sling.V3.Forward;

        // Start far enough out to reach the player around the pickup time.
        float travel = ApproachSpeed * Math.Max(impactAt - PickupBefore - Time.time, 4f);
        // With impact 30 s away, travel is 36 × (30 − 5) = 900 units; with under 9 s left it still
        // starts 36 × 4 = 144 units out. SafeHeight then picks a floor over that path.
        _floorY = SafeHeight(me, fwd, travel);
        _pos = me + fwd * travel; _pos.y = _floorY;
        // The plane starts ahead of where the player is looking and faces back toward them.
        _heading = -fwd;
        _speed = ApproachSpeed; _bank = 0f;
        // Both scale with unit within clamps: unit 100 gives a radius of 170 and an altitude of
        // gz.y + 70.
        _orbitR = Sling.V3.Clamp(1.7f * unit, 140f, 320f);
        _orbitAlt = gz.y + Sling.V3.Clamp(0.7f * unit, 60f, 150f);
        PoseNow();
        // The plane is stepped at the new pose before its ramp point is read to lay out the rope.
        _plane.Step(0f); _plane.Step(0f);

        Sling.V3 clip = _plane.World(Ramp);
        // The rope starts hanging straight down with its points spaced one segment apart; prev
        // equals current, so it starts at rest.
        for (int i = 0; i < N; i++) _rope[i] = _ropePrev[i] = clip - Sling.V3.Up * (i * RopeLength / (N - 1f));
        // The renderer is made once and reused across rescues; Clear only hides it.
        if (_ropeDraw == null) { _ropeDraw = new Grapple.RopeRenderer(); _ropeDraw.Create("Nuke_ExfilRope"); }
        _ropeDraw.SetColor(Grapple.RopeColor.Orange);
        _hook = null;
        // While this anchor is out, Target aims at it instead of the pelvis.
        Anchor.Place(me + fwd * 2.2f);
        NukeMod.Notify("Extraction anchor down: clip a carabiner onto your chest");
        _mask = WorldMask(rm);
        _phase = Phase.Approach;
        return true;
    }

    internal static void FixedStep(float dt)
    {
        // Nothing runs until Begin or Follow has set a phase.
        if (_phase == Phase.None) return;
        try
        {
            // If the plane object has gone, the whole rescue is torn down.
            if (_plane == null || _plane.Root == null) { Clear(); return; }
            if (_follow) FollowPose(dt);
            else Fly(dt);
            Sling.V3 clip = _plane.World(Ramp);
            switch (_phase)
            {
                // The rope swings free until CheckHook decides between hook and miss.
                case Phase.Approach: SimRope(clip, dt, false, default); CheckHook(); break;
                case Phase.Hooked:
                    // The body moves first, so the rope is pinned to the chest's new position in
                    // the same tick.
                    Drag(clip, dt);
                    // Drag may have released the body already.
                    if (_phase == Phase.Hooked) SimRope(clip, dt, true, Chest());
                    // _releaseAt is 20 s after impact, set in Hook.
                    if (Time.time >= _releaseAt) Release(chute: true);
                    break;
                case Phase.Released: SimRope(clip, dt, false, default); if (Time.time - _releasedAt > LeadTime) Clear(); break;
                default: break;
            }
        }
        catch (Exception e) { NukeMod.Log.Warning($"Rescue step failed: {e.Message}"); Release(chute: true); Clear(); }
    }

    private static void Fly(float dt)
    {
        Sling.V3 want = _heading;
        float wantAlt;
        if (_phase == Phase.Approach)
        {
            Sling.V3 me = Target(); Sling.V3 d = me - _pos; d.y = 0f;
            float dist = d.Magnitude;
            Near = dist < 150f;
            // Inside 90 units the plane keeps its last heading, so it flies straight over the
            // target instead of circling it.
            if (dist > 90f) want = d / dist;                        // head straight for the target
            // The plane holds 30 above the target, but never below the floor SafeHeight found.
            wantAlt = Math.Max(_floorY, me.y + AboveYou);
        }
        else
        {
            // High orbit over the town, climbing clear after the release.
            if (_phase == Phase.Hooked)
            {
                // While harnessed, steer toward a point ahead on the orbit circle.
                Sling.V3 rel = _pos - _gz; float onCircle = (float)Math.Atan2(rel.z, rel.x) + 0.45f;
                // Aims 0.45 rad (about 26°) ahead of the plane's current angle around _gz, which
                // keeps it circling at radius _orbitR.
                Sling.V3 goal = _gz + new Sling.V3((float)Math.Cos(onCircle), 0f, (float)Math.Sin(onCircle)) * _orbitR;
                Sling.V3 d = goal - _pos; d.y = 0f;
                if (d.SqrMagnitude > 1f) want = d.Normalized;
            }
            // For example, an orbit altitude of 130 over a floor of 50 gives 130, and 210 after
            // release.
            wantAlt = Math.Max(_orbitAlt, _floorY + 20f) + (_phase == Phase.Released ? 80f : 0f);
            _speed = Mathf.MoveTowards(_speed, CruiseSpeed, 2.5f * dt);
        }
        // Turn rate is limited to 20° per second.
        float yaw = Sling.V3.Clamp(SignedYaw(_heading, want), -20f * dt, 20f * dt);
        _heading = Yaw(_heading, yaw);
        // Bank follows the yaw rate × 1.4, capped at ±35° and eased in at 1.5 per second; a full
        // 20°/s turn aims for 28° of bank.
        _bank = Sling.V3.Lerp(_bank, Sling.V3.Clamp(-yaw / Math.Max(dt, 1e-4f) * 1.4f, -35f, 35f), 1.5f * dt);
        // Climb rate is 0.4 per unit of height error, limited to 5 down and 9 up per second; 50
        // units low gives 20, which is capped to 9.
        float climb = Sling.V3.Clamp((wantAlt - _pos.y) * 0.4f, -5f, 9f);
        _pos += _heading * (_speed * dt) + Sling.V3.Up * (climb * dt);
        PoseNow(climb);
        _plane.Step(dt);
    }

    private static void PoseNow(float climb = 0f)
    {
        // Pitch is the climb angle against forward speed: climbing 9 at speed 36 gives about −14°,
        // which is nose up in Unity's X rotation.
        float pitch = -(float)(Math.Atan2(climb, Math.Max(_speed, 1f)) * 180.0 / Math.PI);
        _plane!.ReplayPos = _pos;
        _plane.ReplayRot = Quaternion.LookRotation(_heading, Vector3.up) * Quaternion.Euler(pitch, 0f, _bank);
    }

    private static void CheckHook()
    {
        // Decide once the rope end reaches the target, the plane has passed it, or time is up.
        Sling.V3 me = Target();
        Sling.V3 toMe = me - _pos; toMe.y = 0f;
        bool swallowed = Sling.V3.Distance(_rope[N - 1], me) < 9f;         // rope end reached the player/anchor
        // The target counts as passed once it is more than 8 units behind the plane along its
        // heading and within 60 units horizontally.
        bool passed = Sling.V3.Dot(toMe, _heading) < -8f && toMe.Magnitude < 60f;
        bool recall = Time.time > _impactAt - PickupBefore + 2.5f;
        if (!(swallowed || passed || recall)) return;
        // Without an anchor out, the player is hooked anyway; only an anchor that is out but not
        // clipped leads to a miss.
        if (Anchor.Clipped || !Anchor.Out) Hook();
        else Miss();
    }

    private static void Hook()
    {
        var rm = BoneLib.Player.RigManager;
        if (rm == null || rm.physicsRig == null) { Clear(); return; }
        _phase = Phase.Hooked;
        Anchor.Snagged = true;
        Near = false;
        _hookedAt = Time.time;
        // The tow lasts until 20 s after impact, or 20 s from now if impact has already passed.
        _releaseAt = Math.Max(_impactAt, Time.time) + 20f;
        // The towed body starts at the pelvis, at rest.
        _body = Me(); _bodyVel = default;
        // If this fails, _rigBodies stays null and SetSpeed does nothing.
        try { _rigBodies = rm.physicsRig.GetComponentsInChildren<Rigidbody>(); } catch { _rigBodies = null; }
        // Any open parachute is removed before towing starts.
        try { AC130.Parachute.Remove(); } catch { }
        Protect(true);
        if (_hook != null) _hook.SetActive(false);
        NukeAudio.OneShot(NukeAudio.Clank(), Chest(), NukeMod.Volume.Value, 0.6f, 3f);
        StartWind();
        NukeMod.Notify("Hooked - hang on!");
    }

    private static void Drag(Sling.V3 anchor, float dt)
    {
        var rm = BoneLib.Player.RigManager;
        if (rm == null || rm.physicsRig == null || rm.physicsRig.m_pelvis == null) { Release(chute: false); return; }

        // Semi-implicit Euler step: gravity and drag change the velocity first, and the new
        // velocity moves the body.
        Sling.V3 v = _bodyVel + (Sling.V3)Physics.gravity * dt;
        v -= v * (AirDrag * v.Magnitude * dt);
        Sling.V3 target = _body + v * dt;

        // Past the rope length the body is pulled back, gently at first and harder over time,
        // and never farther out than a hard limit.
        Sling.V3 off = target - anchor;
        float len = off.Magnitude;
        if (len > RopeLength)
        {
            Sling.V3 want = anchor + off * (RopeLength / len);
            // The pull limit is 15 at hook time and reaches 70 at 1.5 s, so the rope takes up its
            // slack gently at first.
            float reel = Sling.V3.Lerp(15f, 70f, (Time.time - _hookedAt) / 1.5f);
            // dv is the velocity change that would put the body exactly at rope length this tick;
            // capping it at reel × dt makes the rope act like a spring. At 70 with dt 0.02, the
            // cap is 1.4 per tick.
            Sling.V3 dv = (want - _body) / dt - v;
            float cap = reel * dt, dm = dv.Magnitude;
            if (dm > cap) dv *= cap / dm;
            v += dv;
            target = _body + v * dt;
            off = target - anchor; len = off.Magnitude;
            const float Hard = 1.8f * RopeLength;
            // Hard limit of 50.4 units: beyond it the position is snapped, and the velocity is
            // recomputed from the snapped move.
            if (len > Hard) { target = anchor + off * (Hard / len); v = (target - _body) / dt; }
        }
        // The world still blocks them.
        if (Physics.Linecast(_body, target, out RaycastHit hit, _mask, QueryTriggerInteraction.Ignore))
        {
            Sling.V3 n = hit.normal;
            target = (Sling.V3)hit.point + n * 0.9f;
            float into = Sling.V3.Dot(v, n);
            if (into < 0f) v -= n * into;
        }
        _bodyVel = v;
        // The offset is measured from the real pelvis, not from _body, so any drift between the
        // rig and the simulated body is corrected every tick.
        Sling.V3 delta = target - Me();
        _body = target;
        Displace(rm, delta);
    }

    private static void Displace(RigManager rm, Vector3 delta)
    {
        // A non-finite offset is skipped, so NaN never reaches Teleport.
        if (!Selvetor.Safe.Finite(delta)) return;
        SimpleTransform st = SimpleTransform.Create(delta, NoTurn);
        // The physics rig and every other remap rig are moved by the same offset.
        rm.physicsRig.Teleport(st);
        var remap = rm.remapRigs;
        if (remap != null)
            for (int i = 0; i < remap.Length; i++)
                if (remap[i] != null && remap[i] != rm.physicsRig) remap[i].Teleport(st);
        SetSpeed(_bodyVel);                                         // rig bodies move with the rope body
    }

    private static void SetSpeed(Sling.V3 v)
    {
        Vector3 vec = v;
        if (_rigBodies == null || !Selvetor.Safe.Finite(vec)) return;
        // Only non-kinematic bodies get the velocity.
        foreach (var b in _rigBodies) if (b != null && !b.isKinematic) b.velocity = vec;
    }

    /// <summary>Shared Verlet rope: pinned at the plane, either free-ended or pinned at
    /// <paramref name="end"/> (while the player hangs on it).</summary>
    private static void SimRope(Sling.V3 anchor, float dt, bool pinned, Sling.V3 end)
    {
        float seg = RopeLength / (N - 1);
        Sling.V3 grav = (Sling.V3)Physics.gravity * (dt * dt);
        for (int i = 1; i < N; i++)
        {
            Sling.V3 p = _rope[i], prev = _ropePrev[i];
            Sling.V3 v = p - prev;
            // The dt terms cancel, leaving 0.006 × the step length, or 0.0015 at the free end; a
            // point moving 0.5 per step loses 0.3%.
            float drag = (i == N - 1 ? 0.0015f : 0.006f) * (v.Magnitude / dt) * dt;
            // Drag of 1 or more stops the point rather than reversing it.
            v *= drag < 1f ? 1f - drag : 0f;
            _ropePrev[i] = p;
            // Verlet step: next position = position + (position − previous) + g·dt².
            _rope[i] = p + v + grav;
        }
        // Eight relaxation passes pull each segment back toward its length, re-pinning the ends on
        // every pass.
        for (int pass = 0; pass < 8; pass++)
        {
            _rope[0] = anchor;
            if (pinned) _rope[N - 1] = end;
            for (int i = 0; i < N - 1; i++)
            {
                Sling.V3 d = _rope[i + 1] - _rope[i];
                float dist = d.Magnitude;
                if (dist < 1e-5f) continue;
                // corr is the distance between the pair beyond one segment. A fixed end takes none
                // of it, and two free points split it evenly.
                Sling.V3 corr = d * ((dist - seg) / dist);
                bool aFixed = i == 0, bFixed = pinned && i + 1 == N - 1;
                if (aFixed && bFixed) continue;
                if (aFixed) _rope[i + 1] -= corr;
                else if (bFixed) _rope[i] += corr;
                else { _rope[i] += corr * 0.5f; _rope[i + 1] -= corr * 0.5f; }
            }
        }
        // The ends are pinned again after the passes, so they sit exactly on the anchor and the
        // chest.
        _rope[0] = anchor;
        if (pinned) _rope[N - 1] = end;
    }

    internal static void Release(bool chute)
    {
        // The anchor is unclipped in every phase, including None and Released.
        Anchor.Unclip();
        if (_phase == Phase.Hooked)
        {
            _phase = Phase.Released;
            _releasedAt = Time.time;
            // Protection can last up to 90 s after release; Update may end it sooner.
            _protectUntil = Time.time + 90f;
            _sawChute = false;
            StopWind();
            // The player keeps a quarter of the tow velocity when let go.
            SetSpeed(_bodyVel * 0.25f);
            // Dropping the cached bodies stops any later SetSpeed from touching the rig.
            _rigBodies = null;
            if (chute)
            {
                try { AC130.Parachute.DeployNow(); } catch (Exception e) { NukeMod.Log.Warning($"Parachute: {e.Message}"); }
                NukeMod.Notify("Rope released - your chute's open. Look where you want to glide");
            }
        }
        else if (_phase == Phase.Approach) { _phase = Phase.Released; _releasedAt = Time.time; }
    }

    internal static void Update(float dt)
    {
        Anchor.Update();
        if (_plane != null && _plane.Root != null) _plane.Frame(dt);
        if (_phase != Phase.None && _ropeDraw != null && Time.time >= _nextDraw)
        {
            // Drawing is limited to 30 times per second; the rope is copied into the Vector3
            // buffer the renderer takes.
            _nextDraw = Time.time + 1f / 30f;
            for (int i = 0; i < N; i++) _draw[i] = _rope[i];
            _ropeDraw.Draw(_draw, N);
            if (_hook != null && _hook.activeSelf) _hook.transform.position = _draw[N - 1];
        }
        if (_wind != null)
            _wind.volume = Hooked ? Sling.V3.Clamp01(_bodyVel.Magnitude / 40f) * 0.6f * NukeMod.Volume.Value : 0f;
        // Protection ends when its time runs out or once the chute has opened and closed again.
        if (_protected && _phase != Phase.Hooked && _releasedAt > 0f)
        {
            bool chute = false; try { chute = AC130.Parachute.Visible; } catch { }
            if (chute) _sawChute = true;
            // Protection ends after 90 s, or as soon as the chute has been seen open and then
            // gone.
            if (Time.time > _protectUntil || (_sawChute && !chute)) Protect(false);
        }
    }

    private static void Miss()
    {
        // The plane flies on without the player.
        Anchor.Snagged = true;
        // No protection is turned on for a miss.
        _phase = Phase.Released; _releasedAt = Time.time; Near = false;
        NukeMod.Notify("You weren't clipped on - the plane left without you!");
    }

    // Who actually takes control of the player between Begin and release.
    internal static bool Owns => _phase != Phase.None && !_follow;
    internal static bool Following => _phase != Phase.None && _follow;

    /// <summary>
    /// Aims at the anchor while it is out, otherwise at the pelvis.
    /// </summary>
    private static Sling.V3 Target() => Anchor.Out ? (Sling.V3)Anchor.Pos : Me();

    // ---- Follow mode: the plane follows a given pose -----------------

    /// <summary>Stores the pose to follow; starts the plane only when nothing is running
    /// and the anchor is clipped.</summary>
    internal static void Follow(Vector3 pos, Quaternion rot, float impactAt)
    {
        // The pose is stored even when the plane does not start, so a running follow always uses
        // the latest pose.
        _followPos = pos; _followRot = rot;
        // Starts only from None and with a clipped anchor; no new anchor is placed.
        if (_phase != Phase.None || !Anchor.Clipped) return;
        var rm = BoneLib.Player.RigManager;
        if (rm == null || rm.physicsRig == null) return;
        try { _plane = AC130.Plane.Create(AC130.Plane.Kind.Replay, 253); }
        catch { _plane = null; return; }
        // _follow makes FixedStep use FollowPose; the Approach phase still runs CheckHook as
        // usual.
        _follow = true; _impactAt = impactAt;
        _plane.ReplayPos = pos; _plane.ReplayRot = rot;
        _plane.Step(0f); _plane.Step(0f);
        _pos = pos;
        Sling.V3 clip = _plane.World(Ramp);
        for (int i = 0; i < N; i++) _rope[i] = _ropePrev[i] = clip - Sling.V3.Up * (i * RopeLength / (N - 1f));
        if (_ropeDraw == null) { _ropeDraw = new Grapple.RopeRenderer(); _ropeDraw.Create("Nuke_ExfilRope"); }
        _ropeDraw.SetColor(Grapple.RopeColor.Orange);
        _mask = WorldMask(rm);
        _phase = Phase.Approach;
    }

    private static void FollowPose(float dt)
    {
        // With dt 0.02, k is 0.2, so each tick covers 20% of the remaining gap and smooths out
        // jumps in the given pose.
        float k = Mathf.Clamp01(dt * 10f);
        _plane!.ReplayPos = Vector3.Lerp(_plane.Pos, _followPos, k);
        _plane.ReplayRot = Quaternion.Slerp(_plane.Rot, _followRot, k);
        _plane.Step(dt);
        _pos = _plane.Pos;
        // The flattened heading feeds CheckHook's test for whether the plane has passed the
        // target.
        Sling.V3 f = _plane.Rot * Vector3.forward; f.y = 0f;
        if (f.SqrMagnitude > 0.01f) _heading = f.Normalized;
        _speed = CruiseSpeed;
    }

    private static Sling.V3 Me()
    {
        var rig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null;
        // Returns the zero vector when there is no rig or pelvis.
        return rig != null && rig.m_pelvis != null ? rig.m_pelvis.position : default;
    }

    private static Sling.V3 Chest()
    {
        var rig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null;
        // Falls back to the pelvis when there is no chest.
        return rig != null && rig.m_chest != null ? (Sling.V3)rig.m_chest.position : Me();
    }

    private static float SafeHeight(Sling.V3 me, Sling.V3 fwd, float dist)
    {
        // Ten points along the path are raycast down from 300 above the player's height over 600
        // units. The floor ends up at least 22 above the highest hit and at least 30 above the
        // player, but never more than 140 above the player.
        float h = me.y + AboveYou;
        for (int i = 1; i <= 10; i++)
        {
            var p = me + fwd * (dist * i / 10f);
            if (Physics.Raycast(new Sling.V3(p.x, me.y + 300f, p.z), Vector3.down, out var hit, 600f, -5, QueryTriggerInteraction.Ignore))
                h = Math.Max(h, hit.point.y + 22f);
        }
        return Math.Min(h, me.y + 140f);   // cap the approach height
    }

    private static int WorldMask(RigManager rm)
    {
        int mask = -5;
        try
        {
            foreach (var col in rm.physicsRig.GetComponentsInChildren<Collider>())
                mask &= ~(1 << col.gameObject.layer);
        }
        catch { }
        return mask;
    }

    private static float SignedYaw(Sling.V3 a, Sling.V3 b) =>
        (float)(Math.Atan2(a.z * b.x - a.x * b.z, a.x * b.x + a.z * b.z) * 180.0 / Math.PI);

    private static Sling.V3 Yaw(Sling.V3 v, float degrees)
    {
        double rad = degrees * Math.PI / 180.0;
        float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
        // Rotates about the vertical axis: 90° turns (0,0,1) into (1,0,0), the same sign
        // convention as SignedYaw.
        return new Sling.V3(v.x * c + v.z * s, v.y, -v.x * s + v.z * c);
    }

    private static GameObject HookModel()
    {
        var cap = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        cap.name = "Nuke_ExfilHook";
        var col = cap.GetComponent<Collider>();
        if (col != null) Object.Destroy(col);
        cap.transform.localScale = new Vector3(0.45f, 0.45f, 0.45f);
        var mat = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default"));
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(1f, 0.45f, 0.05f, 1f));
        var mr = cap.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return cap;
    }

    private static void StartWind()
    {
        // Stopping first keeps a single wind source. It survives scene loads and starts silent,
        // and Update sets its volume.
        StopWind();
        _windGo = new GameObject("Nuke_Wind");
        UnityEngine.Object.DontDestroyOnLoad(_windGo);
        _wind = NukeAudio.Source(_windGo, AC130.PlaneAudio.Wind(), 0f, 1f, 50f, true);
        _wind.volume = 0f;
        _wind.Play();
    }

    private static void StopWind()
    {
        if (_windGo != null) Object.Destroy(_windGo);
        _windGo = null; _wind = null;
    }

    private static void Protect(bool on)
    {
        try
        {
            var hp = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.health : null;
            if (hp == null) { _protected = false; return; }
            // Only real on/off changes act, so a repeated on call does not overwrite the saved
            // mode with Invincible.
            if (on && !_protected) { _prevMode = hp.healthMode; hp.SetHealthMode((int)Il2CppSLZ.Marrow.Health.HealthMode.Invincible); _protected = true; }
            else if (!on && _protected) { hp.SetHealthMode((int)_prevMode); _protected = false; }
        }
        catch (Exception e) { _protected = false; NukeMod.Log.Warning($"Rescue protection: {e.Message}"); }
    }

    internal static void Clear()
    {
        // A hooked player is let go with a chute before anything is torn down. Protection is left
        // for Update to end.
        if (_phase == Phase.Hooked) Release(chute: true);
        _phase = Phase.None; Near = false;
        if (_plane != null) { try { _plane.Destroy(); } catch { } }
        _plane = null;
        _ropeDraw?.Hide();
        if (_hook != null) Object.Destroy(_hook);
        _hook = null;
        StopWind();
        // Clear does not call Protect(false), so Busy can stay true after it.
        Anchor.Remove();         // nobody is left to clip
        _follow = false;
    }

    internal static void ResetAll()
    {
        // Setting None first makes Clear skip Release, so no chute is deployed. Zeroing
        // _releasedAt afterwards keeps Update's protection check off until the next release.
        _phase = Phase.None;
        Clear();
        Protect(false);
        _releasedAt = 0f;
    }
}
