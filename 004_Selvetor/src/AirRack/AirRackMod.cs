using System;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;
using Selvetor;

namespace AirRack;

// Slide a gun back and forth in the air and it racks, without a hand on the slide.
//
// We watch for the hand jabbing forward or flicking the muzzle, then rack for it over a few frames:
// grab the slide (SlideGrabbed), drag it back (UpdateSlidePercentage + SlidePull), let it run home
// (SlideRelease), and if nothing loaded, force the slide through (Chamber) and finally Charge().

public class AirRackMod : SelvetorModule
{
    public override string Name => "Air Racking";

    internal static MelonLogger.Instance Log;
    private static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<bool> Enabled, OnlyWhenNeeded, Jab, Flick, Pistols;
    internal static MelonPreferences_Entry<float> Sensitivity;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _prefs = MelonPreferences.CreateCategory("AirRacking");
        Enabled = _prefs.CreateEntry("Enabled", true, "Air racking on");
        OnlyWhenNeeded = _prefs.CreateEntry("OnlyWhenNeeded", true, "Only rack guns that need it");
        Jab = _prefs.CreateEntry("Jab", true, "Rack by jabbing the gun forward");
        Flick = _prefs.CreateEntry("Flick", true, "Rack by flicking the muzzle up or down");
        Sensitivity = _prefs.CreateEntry("Sensitivity", 1f, "Higher = a softer motion racks");
        Pistols = _prefs.CreateEntry("Pistols", false,
            "Air rack pistols too (off: pistols only rack with a hand on the slide)");

        Hooking.OnLevelLoaded += _ =>
        {
            // Instance ids and racks belong to the old scene's guns, and the stored wrist poses
            // would make a false jump on the first frame.
            _guns.Clear(); _racks.Clear();
            _leftMotion.Has = _rightMotion.Has = false;
        };
        // remember when each gun fired, so the recoil isn't read as a racking motion
        Hooking.OnPostFireGun += g => OnShot(g);
    }

    public override void OnLateInitializeMelon()
    {
        var page = IxvaVel.Menu.CreatePage("Air Racking", new Color(0.55f, 0.8f, 1f));
        page.CreateBool("Enabled", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); });
        page.CreateBool("Only When Needed", Color.white, OnlyWhenNeeded.Value, v => { OnlyWhenNeeded.Value = v; Save(); });
        page.CreateBool("Jab Forward", Color.white, Jab.Value, v => { Jab.Value = v; Save(); });
        page.CreateBool("Wrist Flick", Color.white, Flick.Value, v => { Flick.Value = v; Save(); });
        page.CreateFloat("Sensitivity", Color.white, Sensitivity.Value, 0.1f, 0.5f, 2f, v => { Sensitivity.Value = v; Save(); });
        page.CreateBool("Air Rack Pistols", Color.white, Pistols.Value, v => { Pistols.Value = v; Save(); });
    }

    private static void Save() => _prefs.SaveToFile(false);

    // ---------------------------------------------------------------- memory

    private class GunInfo { public float NextRack, LastShot = -10f; }
    /// <summary>
    /// Only guns that have already been held get a shot time. A gun fired before its first gesture
    /// still starts at -10, so it is never blocked.
    /// </summary>
    private static bool OnShot(Gun gun)
    {
        if (gun != null && _guns.TryGetValue(gun.GetInstanceID(), out var g)) g.LastShot = Time.time;
        return true;   // never veto
    }

    private class Motion
    {
        public bool Has, FromDevice;
        public Vector3 Pos;
        public Quaternion Rot;
        public float PeakFwd;
        public float JabSeenAt = -1;
    }
    // per hand: the last wrist pose and the jab in progress
    private static readonly Motion _leftMotion = new(), _rightMotion = new();

    private static readonly System.Collections.Generic.Dictionary<int, GunInfo> _guns = new();

    // ---------------------------------------------------------- watching hands

    // Polled once a frame: the controller pose is read directly, the XR device pose is the fallback
    // for hands without a controller transform
    public override void OnUpdate()
    {
        // This runs before the Enabled check, so a rack already started still finishes and
        // releases the slide after the mod is switched off.
        if (_racks.Count > 0) RunRacks();     // even switched off - finish what's half done
        if (!Enabled.Value || Player.RigManager == null) return;

        try { Watch(Player.LeftHand, true, _leftMotion); } catch (Exception e) { Error("left hand", e); }
        try { Watch(Player.RightHand, false, _rightMotion); } catch (Exception e) { Error("right hand", e); }
    }

    private static float _nextError;
    private static void Error(string where, Exception e)
    {
        // A failure that repeats every frame is logged at most once per 5 seconds.
        if (Time.time < _nextError) return;
        _nextError = Time.time + 5f;
        Log.Warning($"Air racking ({where}): {e.Message}");
    }

    private static bool TrackedPose(Hand hand, bool left, out Vector3 pos, out Quaternion rot,
                                    out Quaternion toWorld, out bool fromDevice)
    {
        pos = Vector3.zero; rot = Quaternion.identity; fromDevice = false;
        Transform rig = null;
        // A failure while finding the rig is ignored and leaves rig null, so the raw world pose is
        // used instead.
        try { var crig = Player.ControllerRig; if (crig != null) rig = crig.vrRoot != null ? crig.vrRoot : crig.transform; }
        catch { }
        toWorld = rig != null ? rig.rotation : Quaternion.identity;

        var ctrl = hand != null && hand.Controller != null ? hand.Controller.transform : null;
        if (ctrl != null)
        {
            // the wrist, relative to the body: reading it in world space would count walking forward and
            // turning around the same as the hand jabbing. The rig's scale isn't applied (distances only)
            if (rig == null) { pos = ctrl.position; rot = ctrl.rotation; return true; }
            pos = Quaternion.Inverse(rig.rotation) * (ctrl.position - rig.position);
            rot = Quaternion.Inverse(rig.rotation) * ctrl.rotation;
            return true;
        }

        try
        {
            var dev = InputDevices.GetDeviceAtXRNode(left ? XRNode.LeftHand : XRNode.RightHand);
            if (dev.isValid && dev.TryGetFeatureValue(CommonUsages.devicePosition, out pos)
                            && dev.TryGetFeatureValue(CommonUsages.deviceRotation, out rot))
            {
                // Device poses are taken as they come, with no rig offset removed; only the rig's
                // scale is applied.
                if (rig != null) pos = Vector3.Scale(pos, rig.lossyScale);  // device positions are in the scaled world
                fromDevice = true;
                return true;
            }
        }
        catch { }
        return false;
    }

    private static void Watch(Hand hand, bool left, Motion m)
    {
        if (hand == null || !TrackedPose(hand, left, out var pos, out var rot, out var toWorld, out var dev))
        { m.Has = false; return; }

        // The last pose only counts when it came from the same source: a controller pose is
        // body-relative and a device pose is not, so a switch between them would read as a huge
        // one-frame jump.
        bool had = m.Has && m.FromDevice == dev;
        var prevPos = m.Pos; var prevRot = m.Rot;
        m.Pos = pos; m.Rot = rot; m.Has = true; m.FromDevice = dev;

        // the gun this hand is holding, if any
        var gun = hand.m_CurrentAttachedGO != null ? hand.m_CurrentAttachedGO.GetComponentInParent<Gun>() : null;
        if (gun == null || (!Pistols.Value && IsPistol(gun)))
        { m.JabSeenAt = -1; m.PeakFwd = 0; return; }

        float dt = Time.deltaTime;
        // The first tracked frame only records the pose. A near-zero frame time would blow the
        // speeds up, so that frame is skipped too.
        if (!had || dt < 0.0005f) return;
        int gid = gun.GetInstanceID();
        if (!_guns.TryGetValue(gid, out var info)) _guns[gid] = info = new GunInfo();

        var fire = gun.firePointTransform != null ? gun.firePointTransform : gun.transform;
        // Clamped to 0.25..4 whatever the stored value is; the thresholds below are divided by it,
        // so at 2 a jab needs only 0.9 m/s and a flick 5.5 rad/s.
        float sens = Mathf.Clamp(Sensitivity.Value, 0.25f, 4f);
        string gesture = null;

        // jab: a hard thrust along the muzzle starts it, and it counts once the speed has dropped well
        // below the stroke's own peak - unless that takes too long
        if (Jab.Value)
        {
            // The delta is in rig space, so toWorld turns it back into world space before it is
            // compared with the world-space muzzle direction.
            float fwd = Vector3.Dot(toWorld * ((pos - prevPos) / dt), fire.forward);
            // The peak only grows during the fast part of the stroke. JabSeenAt tracks the last
            // fast frame, so the window counts from the end of the thrust, not its start.
            if (fwd > JabSpeed / sens) { m.JabSeenAt = Time.time; m.PeakFwd = Mathf.Max(m.PeakFwd, fwd); }
            else if (m.JabSeenAt > 0)
            {
                if (Time.time - m.JabSeenAt > JabWindow) { m.JabSeenAt = -1; m.PeakFwd = 0; }
                // judge the release against the stroke's own peak - an absolute mark rejects every jab harder than it
                else if (fwd < m.PeakFwd * 0.35f) gesture = "jab";
            }
        }

        // flick: the wrist turning fast about the gun's sideways axis (muzzle up or down)
        if (gesture == null && Flick.Value)
        {
            ((rot * Quaternion.Inverse(prevRot))).ToAngleAxis(out float deg, out var axis);
            // ToAngleAxis gives 0..360, so 350 degrees becomes -10 here. The sign is lost by the
            // Abs below anyway.
            if (deg > 180f) deg -= 360f;     // the short way around the axis
            // An identity delta can give a NaN or infinite axis, which would poison the dot
            // product.
            bool sane = !float.IsNaN(axis.x) && !float.IsInfinity(axis.x)
                        && Mathf.Abs(deg) > 0.01f;
            // Angle in radians over the frame time gives rad/s. Only the part about fire.right
            // counts, so twisting about the barrel does not rack.
            float rate = Mathf.Abs(Vector3.Dot(toWorld * axis * (deg * Mathf.Deg2Rad / dt), fire.right));
            if (sane && rate > FlickRate / sens) gesture = "flick";
        }
        if (gesture == null) return;

        // The gesture is used up even if cooldown or a recent shot blocks the rack, so one stroke
        // never fires twice.
        m.JabSeenAt = -1f;
        m.PeakFwd = 0f;

        if (Time.time < info.NextRack || Time.time - info.LastShot < AfterShot) return;
        // The cooldown starts before the Only When Needed check, so a gesture on a loaded gun
        // still holds off racking for 0.45 s.
        info.NextRack = Time.time + Cooldown;

        if (OnlyWhenNeeded.Value && !NeedsRack(gun))
        {
            Log.Msg($"{gesture} on {gun.name}: already loaded ({State(gun)}), not racked (Only When Needed)");
            return;
        }

        Start(gun, gesture);
    }

    private const float JabSpeed = 1.8f;       // m/s, along the muzzle
    private const float JabWindow = 0.3f;      // release must come this soon after the last fast frame
    private const float FlickRate = 11f;       // rad/s about the gun's sideways axis
    private const float Cooldown = 0.45f;
    private const float StepTime = 0.02f;      // ~50 Hz
    private const float AfterShot = 0.3f;      // no racking this soon after a shot

    private static readonly System.Collections.Generic.List<Rack> _racks = new();

    private class Rack { public Gun Gun; public int Step; public float Next; public string How, Before; }

    internal static bool IsPistol(Gun gun)
    {
        try
        {
            // short from grip to muzzle, and not fully automatic
            if (gun.firePointTransform == null || gun.triggerGrip == null) return false;
            // This is 0.26 m from the fire point to the trigger grip. Anything longer counts as a
            // long gun.
            if (Vector3.Distance(gun.firePointTransform.position, gun.triggerGrip.transform.position) > 0.26f) return false;
            return gun.fireMode != Gun.FireMode.AUTOMATIC;
        }
        catch { return false; }
    }

    internal static bool NeedsRack(Gun gun)
    {
        if (gun == null) return false;
        // The order matters: a locked slide or a jam racks even with a live round chambered,
        // because those checks come before the UNSPENT check.
        if (gun.slideState == Gun.SlideStates.LOCKED) return true;             // open
        if (GunJam.GunJamMod.IsJammed(gun)) return true;                        // jammed - rack it clear
        if (gun.cartridgeState == Gun.CartridgeStates.UNSPENT) return false;    // chambered
        if (gun.cartridgeState == Gun.CartridgeStates.SPENT) return true;       // spent case in it
        return gun.AmmoCount() > 0;                                             // empty, ammo in it
    }

    /// <summary>
    /// True when the chamber holds no live round but ammo is still in the gun.
    /// </summary>
    private static bool Unfed(Gun g) => g.cartridgeState != Gun.CartridgeStates.UNSPENT && g.AmmoCount() > 0;

    private static string State(Gun g)
    {
        try { return $"slide {g.slideState}, chamber {g.cartridgeState}, ammo {g.AmmoCount()}"; }
        catch { return "?"; }
    }

    // ------------------------------------------------------------- the racking

    // One rack per gun at a time: a second one would walk the slide back again and strip another round.
    internal static void Start(Gun gun, string how = "auto")
    {
        if (gun == null) return;
        foreach (var r in _racks) if (r.Gun == gun) return;          // already on it
        // ...and not while the player has a hand on the slide
        try { if (gun._isSlideGrabbed) return; } catch { }
        _racks.Add(new Rack { Gun = gun, Step = 0, Next = 0f, How = how, Before = State(gun) });
    }

    // each rack advances one step every StepTime, so the slide moves over several frames
    private static void RunRacks()
    {
        // The loop runs backwards so that RemoveAt does not skip the next rack.
        for (int i = _racks.Count - 1; i >= 0; i--)
        {
            var r = _racks[i];
            // A destroyed gun compares equal to null through Unity's overload, so its rack is
            // dropped.
            if (r.Gun == null) { _racks.RemoveAt(i); continue; }
            if (Time.time < r.Next) continue;
            r.Next = Time.time + StepTime;

            bool done;
            try { done = Step(r); }
            catch (Exception e)
            {
                Log.Warning($"Air rack step {r.Step} failed on {r.Gun.name}: {e.Message}");
                // After a step throws, the slide is let go and forced through so that the gun is
                // not left half-racked or held.
                try { r.Gun.SlideGrabbedReleased(); } catch { }
                Chamber(r.Gun);
                done = true;
            }
            if (done) _racks.RemoveAt(i);
        }
    }

    private static bool Step(Rack r)
    {
        var g = r.Gun;
        // Step is post-incremented, so a throwing step is never retried. Steps 0-5 each take one
        // tick of at least StepTime; step 4 waits 0.2 s before step 5.
        switch (r.Step++)
        {
            case 0:
                g.SlideGrabbed();                       // catch
                g.UpdateSlidePercentage(0.4f);          // drag it back...
                return false;
            case 1:
                g.UpdateSlidePercentage(0.8f);
                return false;
            case 2:
                g.UpdateSlidePercentage(1f);            // ...all the way
                g.SlidePull();                          // counts the pull; hand still on it
                return false;
            case 3:
                g.UpdateSlidePercentage(0.5f);          // close it over the new round
                return false;
            case 4:
                g.UpdateSlidePercentage(0f);            // and let it run home
                g.SlideRelease();                       // hand still on it
                g.SlideGrabbedReleased();               // off the slide
                r.Next = Time.time + 0.2f;              // settle, then look
                return false;
            case 5:
                // After the drag this is checked once. Chamber forces the full cycle, and the
                // final step charges only if the gun is still unfed.
                if (Unfed(g) || g.slideState == Gun.SlideStates.LOCKED || GunJam.GunJamMod.IsJammed(g))
                {
                    // nothing loaded, still open or still jammed: force the slide through
                    Chamber(g);
                }
                return false;
            default:
                if (Unfed(g))
                {
                    try { g.Charge(); }
                    catch (Exception e) { Log.Warning($"Charge failed: {e.Message}"); }
                }
                Log.Msg($"{r.How} racked {g.name}: before [{r.Before}] after [{State(g)}]");
                return true;
        }
    }

    // Run the slide through a full pull and return in one go.
    private static void Chamber(Gun g)
    {
        try
        {
            if (g == null) return;
            g.CompleteSlidePull();
            g.CompleteSlideReturn();
        }
        catch (Exception ex) { Log.Warning($"Couldn't chamber: {ex.Message}"); }
    }
}
