/*
 * Runs placeable C-RAM guns: menu actions place, board or remove them, and every frame the local
 * operator's controller drives the boarded gun while all live guns animate and fire. Rounds come
 * back through Hit, which picks the nearest struck scenery, helicopter, plane or drone and applies
 * its effect. With LabFusion loaded, guns live in one dictionary keyed by owner and id; the
 * operated gun is sent 15 times a second and idle owned guns once a second, and remote updates
 * arrive through OnRemoteState and OnRemoteRemove. An operator byte of 255 means nobody is on a
 * gun throughout.
 */
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;
using Selvetor;
using Component = UnityEngine.Component;
using InputDevice = UnityEngine.XR.InputDevice;
using InputDevices = UnityEngine.XR.InputDevices;
using Transform = UnityEngine.Transform;

namespace Cram;

/// <summary>
///     A placeable C-RAM gun. Walk onto the operator spot behind it to get on, aim with
///     the right controller, fire with the right trigger, toggle the gun camera with A
///     and hold Y to get off. Rounds are tested against helicopters, planes and drones.
///     With LabFusion present the guns are synced between players.
/// </summary>
public class CramMod : SelvetorModule
{
    /// <summary>
    /// Longest distance a round is tested over; also the scenery raycast length and the starting
    /// value Hit shortens.
    /// </summary>
    internal const float Range = 1800f;
    /// <summary>
    /// After ten counted rounds on one plane it is reported as hit; counts live in _planeHits.
    /// </summary>
    internal const int   PlaneHitsToDown = 10;      // planes have no HP in the mod
    /// <summary>
    /// Damage handed to HeliMod.Damage for each round that strikes a helicopter.
    /// </summary>
    internal const float HeliDamagePerRound = 9f;
    /// <summary>
    /// Fuse radii are distances from the closest point on a target's body segment (or drone centre)
    /// within which a passing round counts as a strike.
    /// </summary>
    internal const float HeliFuse = 4.5f;           // metres
    internal const float PlaneFuse = 7f;            // metres
    internal const float DroneFuse = 2.5f;          // metres

    internal static MelonLogger.Instance Log;
    private static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<float> Volume;
    internal static MelonPreferences_Entry<bool> CameraOnGetOn;

    public override string Name => "C-RAM";

    /// <summary>
    /// The gun the local player is on, or null; UpdateOperator clears it once its Root is
    /// destroyed.
    /// </summary>
    internal static Cram Operating { get; private set; }

    /// <summary>
    /// A byte, so after 255 placements it wraps to 0 and ids repeat.
    /// </summary>
    private static byte _nextId;
    /// <summary>
    /// Keyed by owner * 256 + id, so owner 3 with id 5 gives 773; holds local and remote guns, and
    /// replays are kept apart in Replays.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<int, Cram> Crams = new();
    internal static readonly System.Collections.Generic.List<Cram> Replays = new();
    private static readonly System.Collections.Generic.List<Cram> _all = new();
    /// <summary>
    /// False without LabFusion; the helpers below also read false or 0 if reaching CramNet throws.
    /// </summary>
    internal static bool Online => _fusion && NetOnline();
    internal static byte LocalId => _fusion ? NetLocalId() : (byte)0;

    private static bool NetOnline()
    {
        try { return CramNet.Online; }
        catch { return false; }
    }

    private static byte NetLocalId()
    {
        try { return CramNet.LocalId; }
        catch { return 0; }
    }

    private static bool _fusion;
    private static bool _timeline;
    private static float _nextSend;
    private static float _nextIdleSend;
    private static float _nextTimeline;
    /// <summary>
    /// Time before which walking onto a spot does not board a gun; set 3 s ahead after getting off
    /// or finding the gun taken.
    /// </summary>
    private static float _noEnterUntil;
    /// <summary>
    /// Seconds the Y button has been held while on a gun; reset to 0 on release.
    /// </summary>
    private static float _yHeld;
    /// <summary>
    /// A's state last frame, so the camera toggles only on a press, not every frame it is held.
    /// </summary>
    private static bool _lastA;
    private static bool _calibrated;
    /// <summary>
    /// Maps raw XR controller rotation into rig space; learnt in AimDirection while the gun camera
    /// is off.
    /// </summary>
    private static Quaternion _trackingToRig = Quaternion.identity;
    /// <summary>
    /// Scratch list for Expire, which cannot remove from Crams while enumerating it.
    /// </summary>
    private static readonly System.Collections.Generic.List<int> _dead = new();

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _prefs = MelonPreferences.CreateCategory("CRAM");
        Volume = _prefs.CreateEntry("Volume", 0.8f, "Gun volume");
        CameraOnGetOn = _prefs.CreateEntry("CameraOnGetOn", true, "Look through the gun camera when you get on");
        // Every level load destroys all guns and resets operator, camera and tracers.
        BoneLib.Hooking.OnLevelLoaded += _ => Clear();
        // The walking block reads Operating each time, so movement is blocked only while on a gun.
        Patches.BlockWalkingWhile(() => Operating != null);
    }

    public override void OnLateInitializeMelon()
    {
        // LabFusion is detected by melon name; if registering its messages throws, sync stays off
        // for the session.
        _fusion = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
        if (_fusion)
        {
            try { CramNet.Register(); }
            catch (System.Exception e)
            {
                _fusion = false;
                Diagnostics.Report("C-RAM", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message);
            }
        }

        // Timeline support is detected by assembly name and likewise switched off for good if its
        // registration throws.
        _timeline = System.AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Timeline");
        if (_timeline)
        {
            try { CramTimeline.Register(); }
            catch (System.Exception e)
            {
                _timeline = false;
                Diagnostics.Report("C-RAM", "Timeline support couldn't start: " + e.Message);
            }
        }

        CreateMenu();
    }

    // Every live C-RAM, placed or replayed.
    internal static System.Collections.Generic.List<Cram> All
    {
        // Refills one shared list on each read, so a caller must finish with it before reading All
        // again; guns whose Root is gone are left out.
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

    public override void OnFixedUpdate()
    {
        HoldOnSpot();
    }

    public override void OnUpdate()
    {
        float dt = Time.deltaTime;
        // With no guns, tracers still finish fading and the timeline still ticks, but controls and
        // sync are skipped.
        if (Crams.Count == 0 && Replays.Count == 0)
        {
            Tracers.Update(dt);
            TickTimeline();
            return;
        }

        AC130.Controls.Sample();
        UpdateOperator();
        float volume = Volume.Value;
        // Only the gun being operated locally gets true for its last argument.
        foreach (var c in All) c.Frame(dt, volume, c == Operating);
        Tracers.Update(dt);
        CramCamera.Tick(dt);

        if (Online)
        {
            byte me = LocalId;
            if (Time.time >= _nextSend)
            {
                // The operated gun is sent at most 15 times a second, unreliably; send failures
                // are swallowed.
                _nextSend = Time.time + 1f / 15f;
                if (Operating != null && Operating.Root != null)
                    try { CramNet.SendState(Operating); } catch { }
            }
            if (Time.time >= _nextIdleSend)
            {
                // Once a second, owned guns with nobody on them are re-announced so late joiners
                // and Expire on other peers still hear of them.
                _nextIdleSend = Time.time + 1f;
                foreach (var c in Crams.Values)
                    if (c.Root != null && c.Owner == me && c != Operating && c.Operator == 255)
                        try { CramNet.SendState(c); } catch { }
                Expire(me);
            }
        }
        TickTimeline();
    }

    private static void TickTimeline()
    {
        if (!_timeline || Time.time < _nextTimeline) return;
        // Polled every 0.25 s; an exception disables timeline support until the next start.
        _nextTimeline = Time.time + 0.25f;
        try { CramTimeline.Tick(Crams.Count > 0); }
        catch (System.Exception e)
        {
            _timeline = false;
            Log.Warning("Timeline support disabled: " + e.Message);
        }
    }

    // Operators that went quiet are let go; remote guns that went quiet are dropped.
    private static void Expire(byte me)
    {
        _dead.Clear();
        foreach (var kv in Crams)
        {
            var c = kv.Value;
            if (c.Root == null) { _dead.Add(kv.Key); continue; }
            // A remote operator unheard for over 1.5 s is dropped from the gun and its firing
            // stopped, so a lost player does not leave it shooting.
            if (c.Operator != 255 && c.Operator != me && c.SinceHeard > 1.5f)
            {
                c.Operator = 255;
                c.Firing = false;
            }
            // Remote guns unheard for over 8 s are destroyed, except one the local player is on;
            // idle owners resend every second, so this needs about eight missed sends.
            if (c.Type == Cram.Kind.Remote && c.SinceHeard > 8f && c != Operating)
                _dead.Add(kv.Key);
        }
        foreach (int key in _dead)
        {
            Crams[key].Destroy();
            Crams.Remove(key);
        }
    }

    private static void UpdateOperator()
    {
        // The gun may have been destroyed from elsewhere; without this the code below would drive
        // a dead gun.
        if (Operating != null && Operating.Root == null) Operating = null;

        var rm = BoneLib.Player.RigManager;
        if (rm == null || rm.physicsRig == null) return;
        Transform pressure = rm.physicsRig.centerOfPressure;
        // Position is taken from the physics rig's centre of pressure, falling back to the rig
        // transform.
        Vector3 feet = pressure != null ? pressure.position : rm.physicsRig.transform.position;

        // Stepping onto the operator spot gets you on.
        if (Operating == null && Time.time >= _noEnterUntil)
        {
            byte me = LocalId;
            foreach (var c in Crams.Values)
            {
                if (c.Root == null) continue;
                Vector3 off = feet - c.World(Cram.OperatorSpot);
                // The boarding zone is a cylinder around the operator spot: within 1.2 m
                // vertically and 1.1 m horizontally (1.21 = 1.1²).
                if (Mathf.Abs(off.y) > 1.2f) continue;
                if (new Vector2(off.x, off.z).sqrMagnitude > 1.21f) continue;
                // A gun someone else is on is refused; the 3 s lockout stops the notice repeating
                // every frame while standing there.
                if (c.Operator != 255 && c.Operator != me)
                {
                    Notify("Someone else is on this C-RAM");
                    _noEnterUntil = Time.time + 3f;
                    break;
                }
                GetOn(c);
                break;
            }
        }

        if (Operating == null) return;
        var cram = Operating;
        // Claimed again every frame and SinceHeard zeroed, so Expire never frees the local
        // player's own gun.
        cram.Operator = LocalId;
        cram.SinceHeard = 0f;

        _yHeld = AC130.Controls.Left.Secondary ? _yHeld + Time.deltaTime : 0f;
        // Holding left Y for more than 0.6 s gets off; a shorter press does nothing.
        if (_yHeld > 0.6f) { GetOff(); return; }

        bool a = AC130.Controls.Right.Primary;
        if (a && !_lastA)
        {
            if (CramCamera.Active) CramCamera.Off();
            else CramCamera.On(cram);
        }
        _lastA = a;

        if (AimDirection(out var aim))
        {
            // Yaw is kept unchanged when aiming nearly straight up or down (horizontal length
            // under 0.01), where atan2 would swing wildly.
            if (new Vector3(aim.x, 0f, aim.z).sqrMagnitude > 0.0001f)
                cram.AimYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            // Pitch is asin of the vertical component, limited to -5..85 degrees; aim (0, 0.5,
            // 0.866) gives pitch 30 and yaw 0.
            cram.AimPitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg, -5f, 85f);
        }

        var hand = BoneLib.Player.RightHand;
        bool holding = hand != null && hand.m_CurrentAttachedGO != null;
        // The trigger fires only with an empty right hand, so grabbing things does not shoot.
        cram.Firing = AC130.Controls.Right.Trigger && !holding;
    }

    // The right controller's pointing direction. While the gun camera is up the raw XR
    // rotation is used, mapped onto the rig with the offset learnt while it was down.
    private static bool AimDirection(out Vector3 forward)
    {
        forward = Vector3.forward;
        var controller = BoneLib.Player.RightController;
        var rig = BoneLib.Player.ControllerRig;
        Quaternion rigRot = rig != null ? rig.transform.rotation : Quaternion.identity;

        bool tracked = false;
        Quaternion raw = Quaternion.identity;
        try
        {
            InputDevice device = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            tracked = device.isValid && device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.deviceRotation, out raw);
        }
        catch { }

        if (!CramCamera.Active)
        {
            if (controller == null) return false;
            if (tracked)
            {
                // Solves rigRot * offset * raw = controller rotation for offset, so the camera
                // branch below reproduces the controller's aim from raw XR data.
                _trackingToRig = Quaternion.Inverse(rigRot) * controller.transform.rotation * Quaternion.Inverse(raw);
                _calibrated = true;
            }
            forward = controller.transform.forward;
            return true;
        }

        // The raw path is used only once an offset has been learnt; otherwise the controller
        // transform is used as when the camera is off.
        if (tracked && _calibrated)
        {
            forward = rigRot * _trackingToRig * raw * Vector3.forward;
            return true;
        }

        if (controller == null) return false;
        forward = controller.transform.forward;
        return true;
    }

    private static void GetOn(Cram c)
    {
        var rm = BoneLib.Player.RigManager;
        if (rm == null || c.Root == null) return;
        // Switching guns frees the old one first so peers do not see the local player on two.
        if (Operating != null && Operating != c) Free(Operating);
        Operating = c;
        _yHeld = 0f;
        c.Operator = LocalId;
        // Teleports onto the spot facing the gun's yaw.
        rm.Teleport(c.World(Cram.OperatorSpot), Quaternion.Euler(0f, c.Yaw, 0f) * Vector3.forward, true);
        // Treating A as already held stops an A press in progress from toggling the camera on the
        // first frame.
        _lastA = true;
        // Refreshes the calibration while the camera is still off, since it is not updated once
        // the camera is on.
        AimDirection(out _);
        if (CameraOnGetOn.Value) CramCamera.On(c);
        Notify("On the C-RAM: aim with your right controller, RIGHT TRIGGER to fire. A = gun camera on/off. Hold Y to get off.");
    }

    // Nobody on the turret and not firing, and the lobby told so.
    private static void Free(Cram c)
    {
        c.Firing = false;
        c.Operator = 255;
        if (Online) try { CramNet.SendState(c); } catch { }
    }

    private static void GetOff()
    {
        var c = Operating;
        Operating = null;
        CramCamera.Off();
        // The 3 s lockout and the move 1.8 m behind the spot (outside the 1.1 m zone) keep
        // UpdateOperator from boarding again at once.
        _noEnterUntil = Time.time + 3f;
        _yHeld = 0f;
        if (c == null) return;

        // Freed before moving so peers learn the gun is vacant.
        Free(c);

        var rm = BoneLib.Player.RigManager;
        if (c.Root != null && rm != null)
            rm.Teleport(c.World(Cram.OperatorSpot + new Vector3(0f, 0f, -1.8f)), c.T.forward, false);
        Notify("Off the C-RAM");
    }

    // Keeps the operator standing on the spot while on the gun.
    private static void HoldOnSpot()
    {
        var c = Operating;
        var rm = BoneLib.Player.RigManager;
        if (c == null || c.Root == null || rm == null || rm.physicsRig == null) return;
        Transform pressure = rm.physicsRig.centerOfPressure;
        if (pressure == null) return;

        Vector3 spot = c.World(Cram.OperatorSpot);
        Vector3 delta = spot - pressure.position;
        // Vertical drift under 0.3 m is ignored so steps and crouching are left alone.
        if (Mathf.Abs(delta.y) < 0.3f) delta.y = 0f;
        // No correction under 5 cm (0.0025 = 0.05²); beyond 2 m (4 = 2²) a full teleport is used
        // instead of nudging.
        if (delta.sqrMagnitude < 0.0025f) return;
        if (delta.sqrMagnitude > 4f)
        {
            rm.Teleport(spot, c.T.forward, true);
            return;
        }

        try
        {
            // The physics rig and every other remap rig get the same delta so they stay together;
            // failures are swallowed.
            Shift(rm.physicsRig, delta);
            var rigs = rm.remapRigs;
            if (rigs != null)
                for (int i = 0; i < rigs.Length; i++)
                    if (rigs[i] != null && rigs[i] != rm.physicsRig)
                        Shift(rigs[i], delta);
        }
        catch { }
    }

    private static void Shift(Rig rig, Vector3 by)
    {
        // Hands the offset, with no rotation, to the rig's Teleport.
        rig.Teleport(Il2CppSLZ.Marrow.Utilities.SimpleTransform.Create(by, Quaternion.identity), false);
    }

    // Last time a round struck something in the air.
    internal static float LastHit = -10f;

    // Planes have no health in the mod, so hits are counted per plane.
    private static readonly System.Collections.Generic.Dictionary<AC130.Plane, int> _planeHits = new();

    // One round from a C-RAM, tested against scenery, helicopters, planes and drones.
    // Returns the possibly shortened range.
    internal static float Hit(Cram from, Vector3 origin, Vector3 dir)
    {
        // Each later test passes best as its limit or compares against it, so the nearest target
        // found so far wins; drones are tested last and override heli or plane.
        float best = Range;
        Heli.Heli hit = null;                           // a helicopter, struck this round
        AC130.Plane hitPlane = null;                    // a plane, struck this round
        int kind = 0;                                   // 1 local drone, 2 remote drone
        byte shotOwner = 0, shotRid = 0;

        try
        {
            // Walls, hangars, landscape - or a helicopter's own collider.
            if (Physics.Raycast(origin, dir, out var hit0, Range, ~4,
                    QueryTriggerInteraction.Ignore))
            {
                best = hit0.distance;
                foreach (var heli in Heli.HeliMod.Helis.Values)
                    if (heli.Root != null && heli.IsPart(hit0.collider)) { hit = heli; break; }
            }

            // The airburst fuzes along each helicopter's body.
            foreach (var heli in Heli.HeliMod.Helis.Values)
            {
                // A helicopter already struck by the raycast, or one crashing, is not fuse-tested.
                if (heli.Root == null || heli.Crashing || heli == hit) continue;
                // The fuse segment runs from 5 m ahead to 6 m behind a point 1.8 m up and 0.5 m
                // forward in the helicopter's frame.
                Vector3 mid = heli.World(new Vector3(0f, 1.8f, 0.5f));
                if (RaySegment(origin, dir, best, mid + heli.T.forward * 5f, mid - heli.T.forward * 6f,
                        HeliFuse, out float tHeli))
                {
                    best = tHeli; hit = heli;
                }
            }

            // ...and along each plane's fuselage.
            foreach (var plane in AC130.Planes.All)
            {
                // Replayed and crashing planes are not targets; the fuselage segment spans 12 m
                // ahead to 14 m behind the plane's position, 2 m up.
                if (plane.Type == AC130.Plane.Kind.Replay || plane.Crashing) continue;
                Vector3 nose = plane.Pos + plane.Forward * 12f + Vector3.up * 2f;
                Vector3 tail = plane.Pos - plane.Forward * 14f + Vector3.up * 2f;
                if (RaySegment(origin, dir, best, nose, tail, PlaneFuse, out float tPlane))
                {
                    // A plane strike clears any helicopter, so at most one of hit and hitPlane is
                    // set.
                    best = tPlane; hitPlane = plane; hit = null;
                }
            }

            // Your own drone.
            if (FpvDrone.DroneMod.TryGetLocalDrone(out var drone)
                && FpvDrone.Shooting.RayHitsSphere(
                origin, dir, drone.Go.transform.position,
                Mathf.Max(FpvDrone.Shooting.HitRadius(drone.Type, drone.Size), DroneFuse),
                out var tDrone)
                && tDrone < best)
            {
                best = tDrone; kind = 1; hit = null; hitPlane = null;
            }

            // Remote drones: each peer owns its own.
            if (FpvDrone.DroneMod.FusionLoaded
                && FpvDrone.RemoteDrones.TryHitWithin(origin, dir, best, DroneFuse,
                    out var rOwner, out var rRid, out var rt))
            {
                // The owner and rid returned identify whose drone was struck; that peer is told
                // through SendShotHit.
                best = rt; kind = 2; shotOwner = rOwner; shotRid = rRid;
                hit = null; hitPlane = null;
            }

            // The airburst effect plays for any strike except on a helicopter already crashing.
            if (kind != 0 || hitPlane != null || (hit != null && !hit.Crashing))
            {
                LastHit = Time.unscaledTime;
                Tracers.Burst(origin + dir * best);
            }

            if (kind == 1)
                FpvDrone.DroneMod.OnLocalDroneShot();
            else if (kind == 2)
                FpvDrone.DroneMod.SendShotHit(shotOwner, shotRid);
            else if (hit != null)
                Heli.HeliMod.Damage(hit, HeliDamagePerRound);
            else if (hitPlane != null)
            {
                // Counts rounds per plane; the count going from 9 to 10 removes the entry and
                // reports the plane hit.
                _planeHits.TryGetValue(hitPlane, out int hits); hits++;
                if (hits >= PlaneHitsToDown)
                {
                    _planeHits.Remove(hitPlane);
                    AC130.AC130Mod.OnPlaneHit(hitPlane);
                }
                else _planeHits[hitPlane] = hits;
            }
        }
        catch (System.Exception e) { Log.Warning("Hit check failed: " + e.Message); }
        return best;
    }

    // closest approach of two segments; rejects over-distance or past fuse radius
    private static bool RaySegment(Vector3 o, Vector3 dir, float maxDist, Vector3 a, Vector3 b, float radius, out float t)
    {
        // Treats dir as unit length (num = 1 is its squared length). A first pass finds the
        // segment parameter from the closest-approach formula and the ray distance t, clamped to
        // the ray's start; a second pass re-projects that ray point onto the segment and
        // recomputes t.
        Vector3 pAxis = dir;
        Vector3 ab = b - a;
        Vector3 ap = o - a;
        float num = 1f;
        float num2 = Vector3.Dot(pAxis, ab);
        float num3 = Vector3.Dot(ab, ab);
        float num4 = Vector3.Dot(pAxis, ap);
        float num5 = Vector3.Dot(ab, ap);
        float num6 = num * num3 - num2 * num2;
        // Parallel lines make num6 zero, so the segment start is used; ray +z from origin against
        // a=(2,0,10), b=(2,0,20) gives t = 10 and a 2 m miss, inside the 4.5 m heli fuse.
        float num7 = ((num6 > 1E-06f) ? Mathf.Clamp01((num * num5 - num2 * num4) / num6) : 0f);
        t = Mathf.Max(0f, Vector3.Dot(a + ab * num7 - o, pAxis));
        num7 = ((num3 > 1E-06f) ? Mathf.Clamp01(Vector3.Dot(o + pAxis * t - a, ab) / num3) : 0f);
        t = Mathf.Max(0f, Vector3.Dot(a + ab * num7 - o, pAxis));
        // Closest approach beyond the current best distance is rejected so a farther target cannot
        // replace a nearer one.
        if (t > maxDist)
        {
            return false;
        }

        Vector3 vector = o + pAxis * t - (a + ab * num7);
        return vector.sqrMagnitude < radius * radius;
    }

    // The gun stands on the ground ahead of you; whoever places it may operate it.
    private static void Place()
    {
        Transform head = BoneLib.Player.Head;
        if (head == null) return;

        // Each player keeps one local gun; placing again removes the old one through Remove.
        foreach (var old in Crams.Values.Where(x => x.Type == Cram.Kind.Local).ToList())
            Remove(old);

        var fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
        // Looking straight up or down leaves no horizontal direction, so world forward is used.
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;

        // Ground is searched 30 m down from 2 m above a point ahead of the head by the spot's
        // depth plus 1.4 m; landing on a player rig counts as no ground.
        if (!Physics.Raycast(head.position + fwd * (Mathf.Abs(Cram.OperatorSpot.z) + 1.4f) + Vector3.up * 2f,
                Vector3.down, out var ground, 30f, ~4, QueryTriggerInteraction.Ignore)
            || ground.collider.GetComponentInParent<RigManager>() != null)
        { Notify("No ground in front of you to put it on"); return; }

        // The id is advanced before Create, so a failed placement still uses up an id.
        _nextId++;
        Cram cram;
        try { cram = Cram.Create(Cram.Kind.Local, LocalId, _nextId, ground.point, Quaternion.LookRotation(fwd).eulerAngles.y); }
        catch (System.Exception e)
        {
            Log.Error($"C-RAM placement failed: {e}");
            Diagnostics.Report("C-RAM", $"Placing failed: {e.GetType().Name}: {e.Message}");
            Notify($"C-RAM failed to place: {e.Message}"); return;
        }
        Crams[cram.Key] = cram;
        if (Online) try { CramNet.SendState(cram); } catch { }
        Notify("C-RAM placed. Walk onto the green ring behind it to operate it.");
    }

    // The operator is taken off first.
    private static void Remove(Cram c)
    {
        if (c == Operating) GetOff();
        if (Online) try { CramNet.SendRemove(c); } catch { }
        Crams.Remove(c.Key);
        c.Destroy();
    }

    private static void RemoveMine()
    {
        // Offline every gun counts as yours; online only those whose Owner is the local id.
        var mine = Crams.Values.Where(x => !Online || x.Owner == LocalId).ToList();
        foreach (var c in mine) Remove(c);
        if (mine.Count == 0) Notify(Crams.Count > 0 ? "That C-RAM belongs to another player" : "No C-RAM to remove");
    }

    private static Cram Nearest()
    {
        var head = BoneLib.Player.Head;
        Cram best = null; float bestD = float.MaxValue;
        foreach (var c in Crams.Values)
        {
            if (c.Root == null || head == null) continue;
            // Compares squared distances, which keeps the order without square roots; returns null
            // with no head or no live gun.
            float d = (c.Pos - head.position).sqrMagnitude;
            if (d < bestD) { bestD = d; best = c; }
        }
        return best;
    }

    // ---------------------------------------------------------------- net entry point

    internal static void OnRemoteState(byte owner, byte id, byte op, Vector3 pos,
        float baseYaw, float yaw, float pitch, bool firing)
    {
        // Same key layout as Crams, owner * 256 + id.
        int key = owner * 256 + id;
        byte me = LocalId;
        // A state for a gun of our own that we no longer hold is dropped, so a late packet cannot
        // recreate a removed gun.
        if (owner == me && !Crams.ContainsKey(key)) return;
        if (!Crams.TryGetValue(key, out var c) || c.Root == null)
        {
            // Missing or destroyed guns are created as Remote, starting at the sent aim.
            c = Cram.Create(Cram.Kind.Remote, owner, id, pos, baseYaw);
            c.Yaw = yaw; c.Pitch = pitch;
            Crams[key] = c;
        }
        // The local operator's aim and firing are not overwritten by peers.
        if (c == Operating) return;                     // I am the one operating it
        c.SinceHeard = 0f; c.Operator = op;
        // Firing is accepted only while an operator is on the gun.
        c.AimYaw = yaw; c.AimPitch = pitch; c.Firing = firing && op != 255;
    }

    internal static void OnRemoteRemove(byte owner, byte id)
    {
        if (!Crams.TryGetValue(owner * 256 + id, out var c)) return;
        // Being on a removed gun drops the player off without sending Free, since the gun is gone.
        if (c == Operating) { Operating = null; CramCamera.Off(); _noEnterUntil = Time.time + 3f; }
        Crams.Remove(c.Key);
        c.Destroy();
    }

    private static void Clear()
    {
        foreach (var c in Crams.Values) c.Destroy();
        Crams.Clear();
        foreach (var r in Replays) r.Destroy();
        Replays.Clear();
        _planeHits.Clear();
        Operating = null;
        CramCamera.Off();
        Tracers.Clear();
    }

    private static void CreateMenu()
    {
        var page = IxvaVel.Menu.CreatePage("C-RAM", new Color(0.75f, 0.7f, 0.45f), 0, true);
        page.CreateFunction("Place C-RAM In Front Of Me", Color.green, Place);
        page.CreateFunction("Get On Nearest C-RAM", new Color(0.6f, 1f, 0.6f), () =>
        {
            var c = Nearest();
            if (c == null) { Notify("No C-RAM - place one first"); return; }
            if (c.Operator != 255 && c.Operator != LocalId) { Notify("Someone else is on this C-RAM"); return; }
            // Clears any lockout so the menu can board right after getting off.
            _noEnterUntil = 0f;
            GetOn(c);
        });
        page.CreateFunction("Get Off (or hold Y)", new Color(1f, 0.8f, 0.5f), () => { if (Operating != null) GetOff(); });
        page.CreateFunction("Remove My C-RAM", Color.yellow, RemoveMine);
        page.CreateBool("Gun Camera When You Get On", Color.white, CameraOnGetOn.Value, v =>
        { CameraOnGetOn.Value = v; _prefs.SaveToFile(false); });
        page.CreateFloat("Gun Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v => { Volume.Value = v; _prefs.SaveToFile(false); });
    }

    internal static void Notify(string message)
    {
        try
        {
            Notifier.Send(new Notification
            {
                Title = "C-RAM", Message = message,
                PopupLength = 3f, ShowTitleOnPopup = true,
            });
        }
        catch { Log.Msg(message); }
    }
}
