/*
 * Places, rides, aims and fires ground turrets, and optionally syncs them with other players
 * through LabFusion and with a timeline. Each frame OnUpdate samples the controllers, lets
 * UpdateOperator seat the player or move the aim, advances every live turret and its tracers, then
 * sends state and expires silent turrets when online. OnFixedUpdate separately keeps the rider's
 * rig on the operator spot. All of this shares the static Crams table, keyed by owner*256+id, and
 * the Operating turret. An Operator value of 255 means nobody is on a turret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AC130;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;
using Selvetor;
using FpvDrone;
using Heli;

namespace Cram;

// C-RAM turret you place on the ground and step onto. Aim with the right controller,
// right stick spins it 360, the right trigger fires. Multiplayer through LabFusion when
// present, fully local otherwise.
public class CramMod : SelvetorModule
{
    /// <summary>
    /// Range caps every hit test in metres; the three Fuse values are the miss distances at which a
    /// round still counts against a heli, plane or drone.
    /// </summary>
    internal const float Range = 1800f, HeliDamagePerRound = 9, HeliFuse = 4.5f, PlaneFuse = 7f, DroneFuse = 2.5f;
    internal const int PlaneHitsToDown = 10;

    internal static MelonLogger.Instance Log;
    /// <summary>
    /// Key is owner*256+id, so owner 3 with id 7 gives 775; both halves are bytes, so keys never
    /// collide.
    /// </summary>
    internal static readonly Dictionary<int, Cram> Crams = new();
    internal static readonly List<Cram> Replays = [];
    static readonly List<Cram> _all = [];
    static readonly List<int> _dead = [];
    /// <summary>
    /// Rounds that hit each plane, kept until the plane goes down or the level is cleared.
    /// </summary>
    static readonly Dictionary<AC130.Plane, int> _planeHits = new();
    /// <summary>
    /// Unscaled time of the last round that struck a target; the initial -10 makes it start out
    /// long past.
    /// </summary>
    internal static float LastHit = -10f;

    static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<float> Volume;
    internal static MelonPreferences_Entry<bool> CameraOnGetOn;
    static byte _nextId;

    public override string Name => "C-RAM";
    internal static Cram Operating { get; private set; }
    internal static bool Online => _fusion && NetOnline();

    /// <summary>
    /// The same list instance is cleared and refilled on every read, so a caller must finish with
    /// it before reading All again.
    /// </summary>
    internal static List<Cram> All
    {
        get
        {
            _all.Clear();
            foreach (var c in Crams.Values)
                if (c.Root != null) _all.Add(c);
            foreach (var r in Replays)
                if (r.Root != null) _all.Add(r);
            return _all;
        }
    }

    // LabFusion's full facade lives in a separate assembly, so anything here that names it
    // has to be reachable only when that assembly is actually loaded.
    static bool NetOnline()
    {
        try
        {
            return CramNet.Online;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Falls back to 0 when the call throws, matching the value used when LabFusion is absent.
    /// </summary>
    static byte NetLocalId()
    {
        try
        {
            return CramNet.LocalId;
        }
        catch
        {
            return 0;
        }
    }
    internal static byte LocalId => _fusion ? NetLocalId() : (byte)0;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _prefs = MelonPreferences.CreateCategory("CRAM");
        Volume = _prefs.CreateEntry("Volume", 0.8f, "Gun volume");
        CameraOnGetOn = _prefs.CreateEntry("CameraOnGetOn", true, "Look through the gun camera when you get on");
        Hooking.OnLevelLoaded += _ => Clear();
        Patches.BlockWalkingWhile(() => Operating != null);
        CrashGuard.Track("on the C-RAM", () => Operating != null);
    }

    public override void OnLateInitializeMelon()
    {
        // Optional mods are detected by their registered melon name; a failed Register turns the
        // feature off for the rest of the session instead of letting later calls throw.
        _fusion = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
        if (_fusion)
            try { CramNet.Register(); }
            catch (Exception e)
            {
                _fusion = false;
                Diagnostics.Report("C-RAM", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message);
            }
        _timeline = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
        if (_timeline)
            try { CramTimeline.Register(); }
            catch (Exception e)
            {
                _timeline = false;
                Diagnostics.Report("C-RAM", "Timeline support couldn't start: " + e.Message);
            }
        CreateMenu();
    }

    static void TickTimeline()
    {
        // Runs at most four times a second; the first exception disables timeline support for
        // good.
        if (!_timeline || Time.time < _nextTimeline) return;
        _nextTimeline = Time.time + 0.25f;
        try { CramTimeline.Tick(Crams.Count > 0); }
        catch (Exception e) { _timeline = false; Log.Warning("Timeline support disabled: " + e.Message); }
    }

    static bool _fusion, _timeline;
    static float _nextSend, _nextIdleSend, _nextTimeline, _noEnterUntil, _yHeld, _yawOffset;
    const float StickYawSpeed = 140f;

    // Keeps the rider on the deck: each fixed tick the physics rig (and the remap rigs, so they
    // agree) is shifted until its centre of pressure sits back over the operator spot, and snap
    // turning stays frozen for the whole ride.
    static bool _turnFrozen;
    /// <summary>
    /// Defaults only; the rig's real snap settings overwrite these at the first freeze.
    /// </summary>
    static float _snapDegrees = 30f;
    static int _snapPerFrame = 30;

    // While the gun camera is off, the offset between the right hand's tracked rotation and the
    // controller is recalibrated every frame; with the camera on, aim comes from the tracked
    // rotation through that offset.
    static bool _calibrated;
    static Quaternion _trackingToRig = Quaternion.identity;
    static bool _lastA;

    /// <summary>
    /// The early return on an unchanged state matters: freezing twice would save the zeroed values
    /// over the real ones, and unfreezing would then leave snap turning off.
    /// </summary>
    static void FreezeTurning(bool freeze)
    {
        if (freeze == _turnFrozen) return;
        _turnFrozen = freeze;
        try
        {
            var rig = BoneLib.Player.ControllerRig;
            if (rig == null) return;
            if (freeze)
            {
                _snapDegrees = rig.degreesPerSnap;
                _snapPerFrame = rig.snapDegreesPerFrame;
                rig.degreesPerSnap = 0f;
                rig.snapDegreesPerFrame = 0;
            }
            else
            {
                rig.degreesPerSnap = _snapDegrees;
                rig.snapDegreesPerFrame = _snapPerFrame;
            }
        }
        catch { }
    }

    static void UpdateOperator()
    {
        // A turret destroyed under the rider drops the riding state here, before anything uses it.
        if (Operating != null && Operating.Root == null) Operating = null;
        var rm = Player.RigManager;
        if (rm == null || rm.physicsRig == null) return;
        var cop = rm.physicsRig.centerOfPressure;
        Vector3 feet = cop != null ? cop.position : rm.physicsRig.transform.position;
        if (Operating == null && Time.time >= _noEnterUntil)
        {
            byte me = LocalId;
            foreach (var c in Crams.Values)
            {
                if (c.Root == null) continue;
                Vector3 off = feet - c.World(Cram.OperatorSpot);
                // The entry zone is a cylinder around the operator spot, 1.1 m in radius (1.21 is
                // 1.1 squared) and 1.2 m up or down.
                if (Mathf.Abs(off.y) > 1.2f || new Vector2(off.x, off.z).sqrMagnitude > 1.21f) continue;
                if (c.Operator != 255 && c.Operator != me)
                {
                    Notify("Someone else is on this C-RAM");
                    // The 3-second block stops the refusal notice from repeating on every frame
                    // the player stands there.
                    _noEnterUntil = Time.time + 3f;
                    break;
                }
                GetOn(c);
                break;
            }
        }
        var op = Operating;
        if (op == null) return;
        // Claiming the turret and zeroing SinceHeard every frame keeps Expire from freeing the
        // rider's own turret.
        op.Operator = LocalId;
        op.SinceHeard = 0;
        // Y must be held for more than 0.6 s; letting go resets the count, so short taps never add
        // up.
        _yHeld = AC130.Controls.Left.Secondary ? _yHeld + Time.deltaTime : 0;
        if (_yHeld > 0.6f) { GetOff(); return; }
        bool a = AC130.Controls.Right.Primary;
        // Only the press edge toggles the camera, so holding A switches it once.
        if (a && !_lastA)
        {
            if (CramCamera.Active) CramCamera.Off();
            else CramCamera.On(op);
        }
        _lastA = a;
        if (AimDirection(out var aim))
        {
            var flat = new Vector3(aim.x, 0, aim.z);
            float stick = AC130.Controls.Right.Stick.x;
            if (Mathf.Abs(stick) > 0.15f)
                _yawOffset = Mathf.Repeat(_yawOffset + stick * StickYawSpeed * Time.deltaTime, 360f);
            // Yaw is kept when the aim is almost straight up or down, where the horizontal heading
            // is undefined.
            if (flat.sqrMagnitude > 0.0001f)
                op.AimYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg + _yawOffset;
            // Clamping y before Asin keeps rounding error from producing NaN; pitch then stays
            // between -5 and 85 degrees.
            op.AimPitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg, -5f, 85f);
        }
        var hand = Player.RightHand;
        bool holding = hand != null && hand.m_CurrentAttachedGO != null;
        // The trigger fires only while the right hand holds nothing, so pulling it to grip or use
        // an item does not shoot.
        op.Firing = AC130.Controls.Right.Trigger && !holding;
    }

    /// <summary>
    /// Returns false only when the controller is needed but missing; forward then stays world
    /// forward.
    /// </summary>
    static bool AimDirection(out Vector3 forward)
    {
        forward = Vector3.forward;
        var c = Player.RightController;
        var rig = Player.ControllerRig;
        var cameraRotation = rig != null ? rig.transform.rotation : Quaternion.identity;
        bool freshTracking = false;
        Quaternion tracked = Quaternion.identity;
        try
        {
            var device = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            freshTracking = device.isValid && device.TryGetFeatureValue(CommonUsages.deviceRotation, out tracked);
        }
        catch { }
        if (!CramCamera.Active)
        {
            // Calibrate against the controller while the gun camera is off.
            if (c == null) return false;
            // The offset solves controller = rig * offset * tracked, so later tracked rotations
            // reproduce the controller's rotation even though the controller transform is not
            // read.
            if (freshTracking) { _trackingToRig = Quaternion.Inverse(cameraRotation) * c.transform.rotation * Quaternion.Inverse(tracked); _calibrated = true; }
            forward = c.transform.forward;
            return true;
        }
        if (freshTracking && _calibrated)
        {
            forward = cameraRotation * _trackingToRig * tracked * Vector3.forward;
            return true;
        }
        // Without fresh tracking or an earlier calibration the aim falls back to the controller.
        if (c == null) return false;
        forward = c.transform.forward;
        return true;
    }

    // ------------------------------------------------------------------ riding
    static void GetOn(Cram c)
    {
        // The stick yaw offset starts from zero on every ride.
        _yawOffset = 0;
        FreezeTurning(true);
        var rm = Player.RigManager;
        if (rm == null || c.Root == null) return;
        // Only one turret is ridden at a time; the previous one is freed and announced before the
        // switch.
        if (Operating != null && Operating != c) Free(Operating);
        Operating = c;
        _yHeld = 0;
        c.Operator = LocalId;
        // The player arrives on the operator spot facing along the turret's base yaw.
        rm.Teleport(c.World(Cram.OperatorSpot), Quaternion.Euler(0, c.Yaw, 0) * Vector3.forward, true);
        _lastA = true; // A might still be held; don't let it toggle the camera straight away
        // Calibrating right after the teleport lets the gun camera, if turned on next, aim by
        // tracking from the first frame.
        AimDirection(out var aimNow); // calibrate now
        if (CameraOnGetOn.Value) CramCamera.On(c);
        Notify("On the C-RAM: aim with your right controller, right stick spins it 360, RIGHT TRIGGER to fire. " +
               "A = gun camera. Hold Y to get off.");
    }

    static void GetOff()
    {
        FreezeTurning(false);
        var c = Operating;
        Operating = null;
        CramCamera.Off();
        // The 3-second block keeps the player from being seated again by UpdateOperator before
        // walking away.
        _noEnterUntil = Time.time + 3f;
        _yHeld = 0;
        if (c == null) return;
        Free(c);
        var rm = Player.RigManager;
        if (c.Root != null && rm != null)
            rm.Teleport(c.World(Cram.OperatorSpot + new Vector3(0, 0, -1.8f)), c.T.forward, false);
        Notify("Off the C-RAM");
    }

    // Nobody on the turret and not firing, and the lobby told so.
    static void Free(Cram c)
    {
        c.Firing = false;
        c.Operator = 255;
        if (Online) try { CramNet.SendState(c); } catch { }
    }

    static void HoldOnSpot()
    {
        var c = Operating;
        var rm = Player.RigManager;
        if (c == null || c.Root == null || rm == null || rm.physicsRig == null) return;
        var cop = rm.physicsRig.centerOfPressure;
        if (cop == null) return;
        Vector3 want = c.World(Cram.OperatorSpot), shift = want - cop.position;
        // A non-finite offset is never applied to the rig.
        if (!Safe.Finite(shift)) return;
        // Small vertical offsets are ignored; horizontal is the whole point.
        if (Mathf.Abs(shift.y) < 0.3f) shift.y = 0;
        // Shifts under 5 cm (0.0025 is 0.05 squared) are ignored; over 2 m (4 is 2 squared) the
        // rig is teleported back whole.
        if (shift.sqrMagnitude < 0.0025f) return;
        if (shift.sqrMagnitude > 4f) { rm.Teleport(want, c.T.forward, true); return; } // truly off: put back
        try
        {
            Shift(rm.physicsRig, shift);
            var remaps = rm.remapRigs;
            // Each remap rig gets the same offset as the physics rig; the physics rig is skipped
            // in the loop so it never moves twice.
            if (remaps != null) for (int i = 0; i < remaps.Length; i++)
                if (remaps[i] != null && remaps[i] != rm.physicsRig) Shift(remaps[i], shift);
        }
        catch { }
    }

    static void Shift(Rig rig, Vector3 by)
    {
        rig.Teleport(SimpleTransform.Create(by, Quaternion.identity), false);
    }

    // ------------------------------------------------------------------ hits
    // Hit test for the main gun tracer. Returns how far the ray travelled.
    // World geometry first, then heli bodies, then planes, then drones; the nearest hit wins.
    internal static float Hit(Cram from, Vector3 origin, Vector3 dir)
    {
        // Every later test only counts if closer than best, so a target can never win from behind
        // a nearer one.
        float best = Range;
        Heli.Heli hitHeli = null;
        AC130.Plane hitPlane = null;
        // These values record which drone won, for the reporting step after all tests.
        int fpvKind = 0; // 0 = none, 1 = the local drone, 2 = a remote one
        byte fpvOwner = 0, fpvId = 0;
        try
        {
            // Layer 2 is left out of the mask and trigger colliders are ignored, so the ray stops
            // only on solid geometry. The hit distance caps all of the later tests, so a target
            // behind a wall can never win. A plane's own hull is no wall: the plane test below scores it.
            if (Physics.Raycast(origin, dir, out var hit, Range, ~(1 << 2), QueryTriggerInteraction.Ignore) && !AC130.Planes.IsPlanePart(hit.collider))
            {
                best = hit.distance;
                foreach (var heli in HeliMod.Helis.Values)
                    if (heli.Root != null && heli.IsPart(hit.collider)) { hitHeli = heli; break; }
            }
            foreach (var heli in HeliMod.Helis.Values)
                if (heli.Root != null && !heli.Crashing && heli != hitHeli)
                {
                    Vector3 mid = heli.World(new Vector3(0, 1.8f, 0.5f));
                    if (RaySegment(origin, dir, best, mid + heli.T.forward * 5f, mid - heli.T.forward * 6f, HeliFuse, out float t))
                    { best = t; hitHeli = heli; hitPlane = null; }
                }
            foreach (var plane in AC130.Planes.All)
                if (plane.Type != AC130.Plane.Kind.Replay && !plane.Crashing)
                {
                    // A plane is a line from 12 m ahead to 14 m behind its position, 2 m up;
                    // replay planes and crashing ones are never targeted.
                    Vector3 hi = plane.Pos + plane.Forward * 12f + Vector3.up * 2f, lo = plane.Pos - plane.Forward * 14f + Vector3.up * 2f;
                    if (RaySegment(origin, dir, best, hi, lo, PlaneFuse, out float t))
                    { best = t; hitPlane = plane; hitHeli = null; }
                }
            // The drone sphere is never smaller than the drone fuse radius.
            if (DroneMod.TryGetLocalDrone(out var ldrone) && Shooting.RayHitsSphere(origin, dir, ldrone.Go.transform.position, Mathf.Max(Shooting.HitRadius(ldrone.Type, ldrone.Size), DroneFuse), out float dt) && dt < best)
            { best = dt; fpvKind = 1; hitPlane = null; hitHeli = null; }
            if (DroneMod.FusionLoaded && RemoteDrones.TryHitWithin(origin, dir, best, DroneFuse, out var ro, out var ri, out float rt))
            { best = rt; fpvKind = 2; fpvOwner = ro; fpvId = ri; hitPlane = null; hitHeli = null; }
            // Each winning test clears the earlier winners, so at most one target is acted on; the
            // burst marks the hit point.
            if (fpvKind != 0 || hitPlane != null || (hitHeli != null && !hitHeli.Crashing))
            { LastHit = Time.unscaledTime; Tracers.Burst(origin + dir * best); }
            if (fpvKind == 1) DroneMod.OnLocalDroneShot();
            else if (fpvKind == 2) DroneMod.SendShotHit(fpvOwner, fpvId);
            else if (hitHeli != null) HeliMod.Damage(hitHeli, HeliDamagePerRound);
            else if (hitPlane != null)
            {
                // A plane goes down on its tenth counted round: after nine stored hits the next
                // one calls OnPlaneHit and drops the count.
                _planeHits.TryGetValue(hitPlane, out int n);
                if (++n >= PlaneHitsToDown) { _planeHits.Remove(hitPlane); AC130.AC130Mod.OnPlaneHit(hitPlane); }
                else _planeHits[hitPlane] = n;
            }
        }
        catch (Exception e) { Log.Warning("Hit check failed: " + e.Message); }
        return best;
    }

    // Whether the ray passes within radius of the segment a-b before maxDist; t is how far
    // along the ray the nearest approach is.
    static bool RaySegment(Vector3 o, Vector3 dir, float maxDist, Vector3 a, Vector3 b, float radius, out float t)
    {
        // The ray direction is taken as unit length (uLen is fixed at 1), so s is a distance in
        // metres.
        Vector3 u = dir; float uLen = 1f, s;
        Vector3 v = b - a, w = o - a;
        float vv = Vector3.Dot(v, v), uv = Vector3.Dot(u, v), uw = Vector3.Dot(u, w), vw = Vector3.Dot(v, w);
        float den = uLen * vv - uv * uv;
        // First the closest segment point for the infinite lines, clamped to the segment; parallel
        // lines fall back to the start point.
        float tSeg = den > 1e-6f ? Mathf.Clamp01((uLen * vw - uv * uw) / den) : 0f;
        s = Mathf.Max(0f, Vector3.Dot(a + v * tSeg - o, u));
        // Re-projecting the ray point onto the segment corrects the clamped case, and s is kept at
        // zero or more so nothing behind the origin counts. Example: a ray from the origin along
        // +z and a segment from (3,0,10) to (-3,0,10) give tSeg 0.5 and s 10, distance 0, a hit at
        // 10.
        tSeg = vv > 1e-6f ? Mathf.Clamp01(Vector3.Dot(o + u * s - a, v) / vv) : 0f;
        s = Mathf.Max(0f, Vector3.Dot(a + v * tSeg - o, u));
        // t is set even on a miss, so callers must check the result first.
        t = s;
        if (s > maxDist) return false;
        Vector3 pOnRay = o + u * s, pOnSeg = a + v * tSeg;
        return (pOnRay - pOnSeg).sqrMagnitude < radius * radius;
    }

    // ------------------------------------------------------------------ misc
    static void Place()
    {
        var head = Player.Head;
        if (head == null) return;
        // Only local turrets are removed; remote ones stay.
        foreach (var old in Crams.Values.Where(x => x.Type == Cram.Kind.Local).ToList())
            Remove(old); // one of your own at a time
        Vector3 flat = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
        if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
        // The ground is searched 30 m straight down from a point 2 m above and ahead of the head,
        // far enough past the operator spot that the turret does not land on the player; a hit on
        // any player rig is refused.
        if (!Physics.Raycast(head.position + flat * (Mathf.Abs(Cram.OperatorSpot.z) + 1.4f) + Vector3.up * 2f,
                             Vector3.down, out var hit, 30f, ~(1 << 2), QueryTriggerInteraction.Ignore) ||
            hit.collider.GetComponentInParent<RigManager>() != null)
        {
            Notify("No ground in front of you to put it on"); return;
        }
        // The id is a byte and wraps from 255 back to 0.
        _nextId++;
        Cram c;
        try { c = Cram.Create(Cram.Kind.Local, LocalId, _nextId, hit.point, Quaternion.LookRotation(flat).eulerAngles.y); }
        catch (Exception e)
        {
            Log.Error("C-RAM placement failed: " + e);
            Diagnostics.Report("C-RAM", "Placing failed: " + e.GetType().Name + ": " + e.Message);
            Notify("C-RAM failed to place: " + e.Message);
            return;
        }
        Crams[c.Key] = c;
        // A new turret is announced at once rather than waiting for the next idle send.
        if (Online) try { CramNet.SendState(c); } catch { }
        Notify("C-RAM placed. Walk onto the green ring behind it to operate it.");
    }

    // Going through Remove also syncs the removal.
    internal static void RemoveAfterReplay(Cram c) => Remove(c);

    static void Remove(Cram c)
    {
        // Removing the ridden turret first puts the rider off and back on the ground.
        if (c == Operating) GetOff();
        if (Online) try { CramNet.SendRemove(c); } catch { }
        Crams.Remove(c.Key);
        c.Destroy();
    }

    static void RemoveMine()
    {
        // Offline every turret counts as the player's own; online only those with their owner id.
        var mine = Crams.Values.Where(x => !Online || x.Owner == LocalId).ToList();
        foreach (var c in mine) Remove(c);
        if (mine.Count == 0) Notify(Crams.Count > 0 ? "That C-RAM belongs to another player" : "No C-RAM to remove");
    }

    static Cram Nearest()
    {
        var head = Player.Head;
        Cram best = null;
        float bd = float.MaxValue;
        foreach (var c in Crams.Values)
        {
            if (c.Root == null || head == null) continue;
            // Squared distances compare the same as distances; with no head, nothing is chosen and
            // null is returned.
            float d = (c.Pos - head.position).sqrMagnitude;
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    internal static void OnRemoteState(byte owner, byte id, byte op, Vector3 pos, float baseYaw, float yaw, float pitch, bool firing)
    {
        int key = owner * 256 + id;
        // A stale echo of your own C-RAM from before a restart shouldn't spawn a duplicate.
        if (owner == LocalId && !Crams.ContainsKey(key)) return;
        if (!Crams.TryGetValue(key, out var c) || c.Root == null)
        { c = Cram.Create(Cram.Kind.Remote, owner, id, pos, baseYaw); c.Yaw = yaw; c.Pitch = pitch; Crams[key] = c; }
        // Never let a remote packet move the turret out from under the player riding it.
        if (c == Operating) return;
        c.SinceHeard = 0;
        c.Operator = op;
        c.AimYaw = yaw; c.AimPitch = pitch;
        // A packet with no operator never leaves a turret firing.
        c.Firing = firing && op != 255;
    }

    internal static void OnRemoteRemove(byte owner, byte id)
    {
        if (!Crams.TryGetValue(owner * 256 + id, out var c)) return;
        // Unlike GetOff and Remove this sends nothing back and does not move the rider, so a
        // removal from the network is not echoed.
        if (c == Operating)
        {
            Operating = null;
            CramCamera.Off();
            FreezeTurning(false);
            _noEnterUntil = Time.time + 3f;
        }
        Crams.Remove(c.Key);
        c.Destroy();
    }

    /// <summary>
    /// Runs once a second while online. Keys are collected first because Crams cannot change while
    /// it is being enumerated.
    /// </summary>
    static void Expire(byte me)
    {
        _dead.Clear();
        foreach (var pair in Crams)
        {
            var c = pair.Value;
            if (c.Root == null) { _dead.Add(pair.Key); continue; }
            // Another player's seat is freed after 1.5 s without news; a remote turret is dropped
            // after 8 s, unless the local player is riding it.
            if (c.Operator != 255 && c.Operator != me && c.SinceHeard > 1.5f)
            { c.Operator = 255; c.Firing = false; }
            // Remote turret that went quiet entirely, probably a disconnect without a goodbye.
            if (c.Type == Cram.Kind.Remote && c.SinceHeard > 8f && c != Operating)
                _dead.Add(pair.Key);
        }
        foreach (var key in _dead) { Crams[key].Destroy(); Crams.Remove(key); }
    }

    /// <summary>
    /// Runs on every level load, so nothing built in the previous level survives it.
    /// </summary>
    static void Clear()
    {
        foreach (var c in Crams.Values) c.Destroy();
        Crams.Clear();
        foreach (var r in Replays) r.Destroy();
        Replays.Clear();
        _planeHits.Clear();
        Operating = null;
        FreezeTurning(false);
        CramCamera.Off();
        Tracers.Clear();
    }

    static void CreateMenu()
    {
        var page = Selvetor.IxvaVel.Menu.CreatePage("C-RAM", new Color(0.75f, 0.7f, 0.45f), 0, true);
        page.CreateFunction("Place C-RAM In Front Of Me", Color.green, Place);
        page.CreateFunction("Get On Nearest C-RAM", new Color(0.6f, 1f, 0.6f), () =>
        {
            var c = Nearest();
            if (c == null) { Notify("No C-RAM - place one first"); return; }
            if (c.Operator != 255 && c.Operator != LocalId) { Notify("Someone else is on this C-RAM"); return; }
            // Clearing the block lets the menu seat the player straight after getting off or being
            // refused.
            _noEnterUntil = 0;
            GetOn(c);
        });
        page.CreateFunction("Get Off (or hold Y)", new Color(1f, 0.8f, 0.5f), () =>
        {
            if (Operating != null) GetOff();
        });
        page.CreateFunction("Remove My C-RAM", Color.yellow, RemoveMine);
        page.CreateBool("Gun Camera When You Get On", Color.white, CameraOnGetOn.Value, v =>
        {
            CameraOnGetOn.Value = v;
            // Both settings are written to the file as soon as they change.
            _prefs.SaveToFile(false);
        });
        page.CreateFloat("Gun Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v =>
        {
            Volume.Value = v;
            _prefs.SaveToFile(false);
        });
    }

    internal static void Notify(string message)
    {
        try
        {
            // When the popup cannot be shown the message goes to the log instead.
            Notifier.Send(new Notification { Title = "C-RAM", Message = message, PopupLength = 3f, ShowTitleOnPopup = true });
        }
        catch { Log.Msg(message); }
    }

    public override void OnFixedUpdate() => HoldOnSpot();

    public override void OnUpdate()
    {
        float dt = Time.deltaTime;
        // With no turrets only tracers and the timeline advance, so bursts still fade and the
        // timeline still hears there is nothing.
        if (Crams.Count == 0 && Replays.Count == 0) { Tracers.Update(dt); TickTimeline(); return; }
        AC130.Controls.Sample();
        UpdateOperator();
        float vol = Volume.Value;
        foreach (var c in All) c.Frame(dt, vol, c == Operating);
        Tracers.Update(dt);
        CramCamera.Tick(dt);
        if (Online)
        {
            byte me = LocalId;
            if (Time.time >= _nextSend)
            {
                // The ridden turret is sent 15 times a second.
                _nextSend = Time.time + 1f / 15f;
                if (Operating != null && Operating.Root != null)
                    try { CramNet.SendState(Operating); }
                    catch { } // never let a send kill a frame
            }
            if (Time.time >= _nextIdleSend)
            {
                // Turrets nobody is on still need keeping alive, or they time out for everyone.
                _nextIdleSend = Time.time + 1f;
                // Once a second, own idle turrets are resent so other players do not drop them
                // after 8 s of silence.
                foreach (var c in Crams.Values)
                    if (c.Root != null && c.Owner == me && c != Operating && c.Operator == 255)
                        try { CramNet.SendState(c); }
                        catch { }
                Expire(me);
            }
        }
        TickTimeline();
    }
}
