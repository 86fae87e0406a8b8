/*
 * Attaches a strap to a gun the local player grabs and keeps it updated each frame. A grab event
 * checks the gun through GunAnalyzer, and SlingGun caches the rig, gun, host and body, then gives
 * chest, pelvis and avatar scale to the shared SlingRope. Later support-hand grabs steer the
 * strap's front clip. OnLateUpdate validates the cached state, handles the A/X pin toggle and
 * ticks the rope, while OnFixedUpdate pulls a released gun toward the body. OnUpdate snapshots the
 * strap for LabFusion peers and Timeline when those were found at late init, and a menu page edits
 * the saved preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Sling
{
    public class SlingMod : Selvetor.SelvetorModule
    {
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// Preference entries are assigned in OnInitializeMelon and are null before that, so
        /// CurrentStyle, CurrentWear and CurrentSide must not be read earlier.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled, WearOnGrab, GunHangs, PistolsToo;
        internal static MelonPreferences_Entry<string> Style, Wear, Side;
        internal static MelonPreferences_Entry<float> WidthCm, LengthCm, MaxLengthCm, Stretchiness;

        /// <summary>
        /// One strap serves every path here, so only one gun is slung at a time, and SlingGun
        /// reattaches this same instance to each new gun.
        /// </summary>
        private static readonly SlingRope _rope = new SlingRope();

        // Clips the player pinned with A/X - they stay put until you unlock them
        // with the same button. Keyed by gun instance id; never saved to disk.
        private static readonly Dictionary<int, Vector3> _lockedFronts = new Dictionary<int, Vector3>();
        /// <summary>
        /// _rig is the RigManager the strap was built for; StillValid compares it with
        /// Player.RigManager to notice a respawn or new level.
        /// </summary>
        private static RigManager _rig;
        private static Gun _gun;
        private static Rigidbody _gunBody;
        private static InteractableHost _gunHost;
        private static Hand _supportHand;
        /// <summary>
        /// Holds the previous frame's A/X state so UpdateFrontClip acts only on the press edge, not
        /// on every frame the button is down.
        /// </summary>
        private static bool _lastFaceButton;
        /// <summary>
        /// Palm position in gun-host space last used to place the front; an x of float.MaxValue
        /// marks it unset so the next FollowSupportHand always re-reads.
        /// </summary>
        private static Vector3 _lastPalmLocal;

        /// <summary>
        /// Set in OnLateInitializeMelon and cleared when registration or a Timeline tick throws,
        /// which turns that integration off for the rest of the session.
        /// </summary>
        private static bool FusionLoaded;
        private static bool TimelineLoaded;
        /// <summary>
        /// _nextNet is the Time.time before which SyncToFriends skips sending; _sentActive records
        /// whether peers were last told the strap exists.
        /// </summary>
        private static float _nextNet;
        private static bool _sentActive;
        /// <summary>
        /// _snap receives the rope snapshot each frame, and _netPts holds the 12 resampled points
        /// that go over the network.
        /// </summary>
        private static readonly Vector3[] _snap = new Vector3[24];
        private static readonly Vector3[] _netPts = new Vector3[12];

        public override string Name => "Sling";

        /// <summary>
        /// Enum views of the string preferences; a stored value that fails to parse falls back to
        /// the default given here instead of throwing.
        /// </summary>
        internal static SlingStyle CurrentStyle => Parse(Style.Value, SlingStyle.GreenAndBlack);
        internal static WearPosition CurrentWear => Parse(Wear.Value, WearPosition.Shoulder);
        internal static BodySide CurrentSide => Parse(Side.Value, BodySide.Right);

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("Sling");
            Enabled = _prefs.CreateEntry("Enabled", true, "Sling enabled");
            Style = _prefs.CreateEntry("Style", "GreenAndBlack", "Texture style");
            Wear = _prefs.CreateEntry("Wear", "Shoulder", "Where the sling sits when worn");
            Side = _prefs.CreateEntry("Shoulder", "Right", "Body side for Shoulder/Side wear");
            WidthCm = _prefs.CreateEntry("WidthCm", 3.5f, "Strap width (cm)");
            LengthCm = _prefs.CreateEntry("LengthCm", 130f, "Sling length (cm)");
            MaxLengthCm = _prefs.CreateEntry("MaxLengthCm", 145f, "Longest the strap can ever stretch to (cm)");
            Stretchiness = _prefs.CreateEntry("Stretchiness", 0.4f, "0 = stiff, 1 = very stretchy");
            WearOnGrab = _prefs.CreateEntry("WearOnGrab", true, "Sling is on your body when you grab a gun");
            GunHangs = _prefs.CreateEntry("GunHangs", true, "Dropped gun hangs on the sling");
            PistolsToo = _prefs.CreateEntry("PistolsToo", false, "Also put slings on pistols");

            // A length still at the old 115 default moves to the new 130 default.
            if (Mathf.Approximately(LengthCm.Value, 115f)) LengthCm.Value = 130f;

            // A level load discards the local strap and every remote player's strap, so neither
            // carries into the new scene.
            Hooking.OnLevelLoaded += _ =>
            {
                Unsling(); RemoteSlings.Clear();
            };
            Hooking.OnGripAttached += OnGripAttached;
            Hooking.OnGripDetached += OnGripDetached;
            Hooking.OnSwitchAvatarPostfix += OnAvatarSwitched;
        }

        public override void OnLateInitializeMelon()
        {
            // LabFusion is detected by its registered melon name; if handler registration throws,
            // sync stays off.
            FusionLoaded = MelonBase.RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
            {
                try { SlingNet.Register(); }
                catch (Exception e) { FusionLoaded = false; Log.Warning("Fusion sync unavailable: " + e.Message); }
            }
            // Timeline is detected by assembly name rather than as a registered melon.
            TimelineLoaded = AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => a.GetName().Name == "Timeline");
            if (TimelineLoaded)
            {
                try { SlingTimeline.Register(); }
                catch (Exception e)
                {
                    TimelineLoaded = false;
                    Selvetor.Diagnostics.Report("Sling", "Timeline support couldn't start (Timeline version mismatch?): " + e.Message);
                    Log.Warning("Timeline support unavailable: " + e.Message);
                }
            }
            CreateMenu();
        }

        // Snapshot of the worn strap in world space.
        internal static int StrapSnapshot(Vector3[] into) => _rope.Snapshot(into);

        /// <summary>
        /// Remote straps advance first, then the local strap is snapshotted once and the same count
        /// feeds both sync and Timeline; a count under 2 is treated as no strap.
        /// </summary>
        public override void OnUpdate()
        {
            RemoteSlings.Update(Time.deltaTime);

            int count = _rope.Snapshot(_snap);
            if (FusionLoaded)
            {
                // A sync failure is only logged and sync stays on, whereas a Timeline failure
                // turns Timeline support off.
                try { SyncToFriends(count); }
                catch (Exception e) { Log.Warning("Sling sync failed: " + e.Message); }
            }
            if (TimelineLoaded)
            {
                try { SlingTimeline.Tick(count >= 2); }
                catch (Exception e) { TimelineLoaded = false; Log.Warning("Timeline support disabled: " + e.Message); }
            }
        }

        // Sends the strap shape to other players about 15 times a second, and one
        // reliable "gone" message once the strap is no longer there.
        private static void SyncToFriends(int count)
        {
            // When the strap disappears, one reliable inactive message goes out and _sentActive
            // stops it repeating; nothing is sent while the strap stays gone.
            if (count < 2) { if (_sentActive) { SendNet(false, 0, true); _sentActive = false; } return; }
            if (Time.time < _nextNet) return;
            // Throttle: the next send is allowed 1/15 s later.
            _nextNet = Time.time + 1f / 15f;
            int n = 12;
            // Resamples the snapshot to 12 evenly spaced points including both ends; for count 24
            // the indices are round(i*23/11): 0, 2, 4, 6, 8, 10, 13, 15, 17, 19, 21, 23.
            for (int i = 0; i < n; i++) _netPts[i] = _snap[Mathf.RoundToInt(i * (count - 1) / (float)(n - 1))];
            SendNet(true, n, false);
            _sentActive = true;
        }

        /// <summary>
        /// Style and width always come from the current preferences; the inactive message passes n
        /// = 0, so no points are copied.
        /// </summary>
        private static void SendNet(bool active, int n, bool reliable) =>
            SlingNet.Send(active, CurrentStyle, WidthCm.Value, _netPts, n, reliable);

        /// <summary>
        /// Shows a short popup; if BoneLib's notifier throws, the text is written to the log
        /// instead.
        /// </summary>
        internal static void Notify(string message)
        {
            try
            {
                BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
                {
                    Title = "Sling",
                    Message = message,
                    PopupLength = 1.5f,
                    ShowTitleOnPopup = true,
                    Type = BoneLib.Notifications.NotificationType.Information
                });
            }
            catch { Log.Msg(message); }
        }

        /// <summary>
        /// Only the local player's own left or right hand counts, and a null hand is rejected.
        /// </summary>
        private static bool IsLocalHand(Hand hand) =>
            hand != null && (hand == Player.LeftHand || hand == Player.RightHand);

        /// <summary>
        /// A grab on a new gun slings it if GunAnalyzer finds attachment points and it is a long
        /// gun or pistols are allowed; any non-trigger grip on the slung gun then becomes the
        /// support hand that steers the front clip.
        /// </summary>
        private static void OnGripAttached(Grip grip, Hand hand)
        {
            try
            {
                if (!Enabled.Value || grip == null || !IsLocalHand(hand)) return;
                var gun = grip.GetComponentInParent<Gun>();
                if (gun == null) return;
                // Only grips that belong to this gun's own host count.
                if (grip.GetComponentInParent<InteractableHost>() != gun.host) return;

                // Regrabbing the gun that is already slung skips analysis, so the current strap,
                // worn state and front are kept.
                if (gun != _gun)
                {
                    if (!GunAnalyzer.TryGet(gun, out var slingPts)) return;
                    if (!slingPts.LongGun && !PistolsToo.Value) return;
                    SlingGun(gun, slingPts, WearOnGrab.Value);
                }
                // Not an else-if: the grab that slings a gun can also be its support grip.
                if (grip != gun.triggerGrip)
                {
                    _supportHand = hand;
                    _lastFaceButton = true;   // don't count the same press the grab may have been
                    // This sentinel makes FollowSupportHand place the front right away instead of
                    // waiting for the palm to move.
                    _lastPalmLocal = new Vector3(float.MaxValue, 0f, 0f);
                    FollowSupportHand();
                }
            }
            catch (Exception e) { Log.Error("Sling grab handling failed: " + e); }
        }

        /// <summary>
        /// Only releasing the support hand clears it; releasing the trigger grip leaves the strap
        /// alone, and OnFixedUpdate then hangs the gun.
        /// </summary>
        private static void OnGripDetached(Grip grip, Hand hand)
        {
            if (hand != null && hand == _supportHand) _supportHand = null;
        }

        /// <summary>
        /// Returns without changing anything if the rig lacks a chest or the gun lacks a host, so
        /// any previously slung gun stays as it was.
        /// </summary>
        private static void SlingGun(Gun gun, GunPoints points, bool worn)
        {
            var rm = Player.RigManager;
            if (rm == null || rm.physicsRig == null || rm.physicsRig.m_chest == null || gun.host == null) return;

            _rig = rm;
            _gun = gun;
            _gunHost = gun.host;
            _gunBody = gun.host.Rb;
            _supportHand = null;

            // Pinned with A/X? Then that's the strap's front from the first frame,
            // not just after its next toggle.
            Vector3 front = _lockedFronts.TryGetValue(gun.GetInstanceID(), out var pinned)
                ? pinned : points.Front;

            // Scale and back depth fit the strap's body anchors to the avatar; GetAvatarScale
            // computes both.
            float scale = GetAvatarScale(rm.avatar, out float backDepth);
            _rope.SetBody(rm.physicsRig.m_chest, rm.physicsRig.m_pelvis, scale, backDepth);
            _rope.AttachToGun(_gunHost.transform, front, points.Rear, worn);
        }

        /// <summary>
        /// Clears the cached gun references and detaches the rope; _rig and the pinned fronts in
        /// _lockedFronts are kept.
        /// </summary>
        private static void Unsling()
        {
            _gun = null;
            _gunHost = null;
            _gunBody = null;
            _supportHand = null;
            _rope.Detach();
        }

        // Respawn / avatar swap rebuilt the rig, so the cached chest and every
        // scaled anchor is stale. Only re-sling if the switch was the player's
        // own rig - remote players' avatar swaps go through the same hook.
        private static void OnAvatarSwitched(Avatar avatar)
        {
            if (_gun == null || avatar == null || Player.RigManager == null) return;
            if (avatar.GetComponentInParent<RigManager>() != Player.RigManager) return;
            Refit();
        }

        private static bool FrontLocked => _gun != null && _lockedFronts.ContainsKey(_gun.GetInstanceID());

        // A/X on the support hand's controller pins or frees the front clip.
        private static void UpdateFrontClip()
        {
            if (_supportHand == null || _gun == null) return;
            if (_supportHand.m_CurrentAttachedGO == null) { _supportHand = null; return; }

            var ctrl = _supportHand == Player.LeftHand ? Player.LeftController : Player.RightController;
            bool face = ctrl != null && ctrl._aButton;

            if (face && !_lastFaceButton)
            {
                int id = _gun.GetInstanceID();
                if (_lockedFronts.Remove(id))
                {
                    Notify("Front clip unlocked - it follows your hand");
                    _lastPalmLocal = new Vector3(float.MaxValue, 0f, 0f); // force a re-read on the next frame
                }
                else
                {
                    // Pins the rope's current front, so the clip freezes where the hand last put
                    // it.
                    _lockedFronts[id] = _rope.FrontLocal;
                    Notify("Front clip locked");
                }
            }
            _lastFaceButton = face;

            if (!FrontLocked) FollowSupportHand();
        }

        // While not pinned, the front clip follows the support hand's palm.
        private static void FollowSupportHand()
        {
            if (FrontLocked || _supportHand == null) return;

            var palm = _supportHand.palmPositionTransform != null
                ? _supportHand.palmPositionTransform : _supportHand.transform;
            var palmLocal = _gunHost.transform.InverseTransformPoint(palm.position);
            if ((palmLocal - _lastPalmLocal).sqrMagnitude < 0.0001f) return;
            _lastPalmLocal = palmLocal;

            // If GunAnalyzer can't map the hand to a front point, the front stays where it was.
            if (GunAnalyzer.TryFrontFromHand(_gun, _supportHand, out var front)) _rope.SetFront(front);
        }

        /// <summary>
        /// Does nothing when nothing is slung; otherwise an invalid state or any exception removes
        /// the sling rather than failing again every frame.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (_gun == null && !_rope.Active) return;
            try
            {
                if (!StillValid()) { Unsling(); return; }
                UpdateFrontClip();
                _rope.Tick(Time.deltaTime);
            }
            catch (Exception e) { Log.Error("Sling update failed, removing it: " + e); Unsling(); }
        }

        public override void OnFixedUpdate()
        {
            // Forces apply only with the setting on, a cached body and a strap that is both active
            // and worn.
            if (!GunHangs.Value || _gunBody == null || !_rope.Active || !_rope.Worn) return;
            try
            {
                // The gun is no longer being held: pull it toward the body and
                // damp its swing so it hangs against thighs like a normal
                // slung weapon would.
                if (_gunHost != null && !_gunHost.IsAttached) _rope.ApplyGunForces(_gunBody);
            }
            catch (Exception e) { Log.Error("Sling physics failed, removing it: " + e); Unsling(); }
        }

        /// <summary>
        /// The sling is dropped when disabled, when the rig changed, when the gun is inactive, or
        /// when the gun is farther from the rope's body point than 4 m if worn or 30 m if not;
        /// distances are compared squared, e.g. against 16 in the worn case.
        /// </summary>
        private static bool StillValid()
        {
            if (!Enabled.Value || _gun == null || _gunHost == null) return false;
            var rm = Player.RigManager;
            if (rm == null || _rig != rm) return false;               // new level or respawn
            if (!_gun.gameObject.activeInHierarchy) return false;      // turned off / picked away
            float slingLimit = _rope.Worn ? 4f : 30f;
            return (_gunHost.transform.position - _rope.BodyPoint).sqrMagnitude < slingLimit * slingLimit;
        }

        /// <summary>
        /// Scale is avatar height over 1.76 m, e.g. a 1.32 m avatar gives 0.75; back depth is the
        /// avatar's chest ellipse depth when above 1 cm, else 0.11 m times scale. Scale is clamped
        /// to 0.25–4 and back depth to 3–35% of scale, so 0.75 allows 0.0225–0.2625.
        /// </summary>
        private static float GetAvatarScale(Avatar avatar, out float backDepth)
        {
            float scale = 1f;
            backDepth = 0.11f; // ~ an adult chest ellipse's negative-Z half-axis
            if (avatar != null)
            {
                if (avatar.height > 0.1f) scale = avatar.height / 1.76f;     // SLZ standard adult height
                if (avatar.ChestEllipseNegZ > 0.01f) backDepth = avatar.ChestEllipseNegZ;
                else backDepth *= scale;
            }
            scale = Mathf.Clamp(scale, 0.25f, 4f);
            backDepth = Mathf.Clamp(backDepth, 0.03f * scale, 0.35f * scale);
            return scale;
        }

        /// <summary>
        /// Writes preferences to disk immediately after each menu change.
        /// </summary>
        private static void Save() => _prefs.SaveToFile(false);

        // Re-settle the strap after a length / width / avatar change.
        private static void Refit()
        {
            if (_gun == null || !GunAnalyzer.TryGet(_gun, out var points)) return;
            var keepFront = _rope.FrontLocal;
            bool worn = _rope.Worn;
            SlingGun(_gun, points, worn);
            _rope.SetFront(keepFront);
        }

        /// <summary>
        /// Each menu callback writes its preference and saves; length, max length and width also
        /// refit the live strap, wear and side re-put it on only if already worn, and stretchiness
        /// only saves.
        /// </summary>
        private static void CreateMenu()
        {
            var page = Selvetor.IxvaVel.Menu.CreatePage("Sling", new Color(0.45f, 0.62f, 0.30f));
            page.CreateBool("Enabled", Color.white, Enabled.Value, v =>
            {
                Enabled.Value = v; Save(); if (!v) Unsling();
            });
            page.CreateEnum("Wear Position", Color.white, CurrentWear, v =>
            {
                Wear.Value = v.ToString(); Save();
                if (_rope.Worn) _rope.PutOn();
            });
            page.CreateEnum("Side (L/R)", Color.white, CurrentSide, v =>
            {
                Side.Value = v.ToString(); Save();
                if (_rope.Worn) _rope.PutOn();
            });
            page.CreateFunction("Put Sling On", Color.green, () => _rope.PutOn());
            page.CreateFunction("Take Sling Off", Color.yellow, () => _rope.TakeOff());
            page.CreateFunction("Unlock Front Clip", Color.white, () =>
            {
                if (_gun != null && _lockedFronts.Remove(_gun.GetInstanceID()))
                    Notify("Front clip unlocked - it follows your hand");
            });
            page.CreateFunction("Unsling Current Gun", Color.red, Unsling);
            page.CreateEnum("Texture", Color.white, CurrentStyle, v =>
            {
                Style.Value = v.ToString(); Save(); _rope.SetStyle(CurrentStyle);
            });
            // Float entries take a start value, step, minimum and maximum: length moves in 5 cm
            // steps across 30–180.
            page.CreateFloat("Sling Length (cm)", Color.white, LengthCm.Value, 5f, 30, 180, v =>
            {
                LengthCm.Value = v; Save(); Refit();
            });
            page.CreateFloat("Max Stretch Length (cm)", Color.white, MaxLengthCm.Value, 5f, 30, 250, v =>
            {
                MaxLengthCm.Value = v; Save(); Refit();
            });
            page.CreateFloat("Stretchiness", Color.white, Stretchiness.Value, 0.1f, 0, 1, v =>
            {
                Stretchiness.Value = v; Save();
            });
            page.CreateFloat("Strap Width (cm)", Color.white, WidthCm.Value, 0.5f, 2, 8, v =>
            {
                WidthCm.Value = v; Save(); Refit();
            });
            page.CreateBool("Wear On Grab", Color.white, WearOnGrab.Value, v => { WearOnGrab.Value = v; Save(); });
            page.CreateBool("Gun Hangs On Sling", Color.white, GunHangs.Value, v => { GunHangs.Value = v; Save(); });
            page.CreateBool("Pistols Too", Color.white, PistolsToo.Value, v => { PistolsToo.Value = v; Save(); });
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here, so a stored value must match the member name
        /// exactly.
        /// </summary>
        private static T Parse<T>(string value, T fallback) where T : struct =>
            Enum.TryParse(value, out T result) ? result : fallback;
    }
}
