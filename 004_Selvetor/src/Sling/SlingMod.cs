/*
 * Attaches a strap between the local player's body and the gun they grab, and keeps it running
 * through the mod's frame hooks. Grip events choose the gun and its clip points: player-placed
 * points for its key come first, then a front locked on that instance, then the analyzed points.
 * These go, with chest and pelvis transforms, to one shared rope. Late update checks the gun is
 * still valid, lets the support hand slide the front clip and steps the rope, while fixed update
 * lets a dropped, worn gun hang from it. Each frame the strap is snapshotted for optional sync and
 * recording, and a menu page edits preferences that are saved at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;
using Selvetor;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;

namespace Sling
{
    /// <summary>
    /// All state is static, so there is one sling at a time; _gun, _gunHost and _gunBody are set
    /// together in SlingGun and cleared together in Unsling.
    /// </summary>
    public class SlingMod : SelvetorModule
    {
        internal static MelonLogger.Instance Log;

        private static readonly SlingRope _rope = new SlingRope();
        // Player-set front clips, per gun - kept even when no dot is given,
        // so putting it down and grabbing it again picks up where you left off
        private static readonly Dictionary<int, Vector3> _lockedFronts =
            new Dictionary<int, Vector3>();

        // Clip points placed on the gun with the laser, keyed by the gun's key
        private static readonly Dictionary<string, (Vector3 Front, Vector3 Rear)> _custom =
            new Dictionary<string, (Vector3, Vector3)>();
        // Key cache per gun instance
        private static readonly Dictionary<int, string> _keys = new Dictionary<int, string>();

        /// <summary>
        /// Filled from the rope in OnUpdate each frame; only the first count entries are current,
        /// and SyncToFriends resamples from them.
        /// </summary>
        private static readonly Vector3[] _snap = new Vector3[SlingRope.Points];

        private static MelonPreferences_Category _prefs;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<string> Style;
        internal static MelonPreferences_Entry<string> Wear;
        internal static MelonPreferences_Entry<string> Side;
        internal static MelonPreferences_Entry<float> WidthCm;
        internal static MelonPreferences_Entry<float> LengthCm;
        internal static MelonPreferences_Entry<float> MaxStretchPct;
        internal static MelonPreferences_Entry<string> ClipPoints;
        internal static MelonPreferences_Entry<float> Stretchiness;
        internal static MelonPreferences_Entry<bool> WearOnGrab;
        internal static MelonPreferences_Entry<bool> GunHangs;
        internal static MelonPreferences_Entry<bool> PistolsToo;

        /// <summary>
        /// Rig the sling was fitted to; StillValid drops the sling once Player.RigManager is a
        /// different object.
        /// </summary>
        private static RigManager _rig;
        private static Gun _gun;
        private static Rigidbody _gunBody;
        private static InteractableHost _gunHost;
        /// <summary>
        /// True while the slung gun's key has laser-placed points, which freezes the front clip
        /// through FrontLocked and UpdateFrontClip.
        /// </summary>
        private static bool _customNow;
        /// <summary>
        /// Hand whose palm the front clip follows; cleared on its release, when it holds nothing,
        /// and on every new sling.
        /// </summary>
        private static Hand _supportHand;
        /// <summary>
        /// Button state of the previous frame, so a lock toggles only on the press edge, not on
        /// every frame it is held.
        /// </summary>
        private static bool _lastFaceButton;
        /// <summary>
        /// Palm position in gun space at the last front update; float.MaxValue in x squares to
        /// infinity, so it forces the next FollowSupportHand to recompute.
        /// </summary>
        private static Vector3 _lastPalmLocal;
        /// <summary>
        /// Set in OnLateInitializeMelon from the loaded melons and cleared again if registration
        /// fails, so later frames skip that integration.
        /// </summary>
        private static bool FusionLoaded;
        private static bool TimelineLoaded;
        /// <summary>
        /// Time.time before which no new strap update is sent; _sentActive records whether the
        /// other end currently shows a strap, so the erase goes out only once.
        /// </summary>
        private static float _nextNet;
        private static bool _sentActive;

        public override string Name => "Sling";

        /// <summary>
        /// Parsed on every read, so an unknown or hand-edited preference value falls back to the
        /// default instead of throwing.
        /// </summary>
        internal static SlingStyle CurrentStyle => Parse(Style.Value, SlingStyle.GreenAndBlack);
        internal static WearPosition CurrentWear => Parse(Wear.Value, WearPosition.Shoulder);
        internal static BodySide CurrentSide => Parse(Side.Value, BodySide.Right);

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            CrashGuard.Track("sling on a gun", () => _rope.Active);
            _prefs = MelonPreferences.CreateCategory("Sling");
            Enabled = _prefs.CreateEntry("Enabled", true, "Sling enabled");
            Style = _prefs.CreateEntry("Style", "GreenAndBlack", "Texture style");
            Wear = _prefs.CreateEntry("Wear", "Shoulder", "Where the sling sits when worn");
            Side = _prefs.CreateEntry("Shoulder", "Right", "Body side for Shoulder/Side wear");
            WidthCm = _prefs.CreateEntry("WidthCm", 3.5f, "Strap width (cm)");
            LengthCm = _prefs.CreateEntry("LengthCm", 130f, "Sling length (cm)");
            MaxStretchPct = _prefs.CreateEntry("MaxStretchPct", 8f,
                "Most the strap can ever stretch past its length (%)");
            ClipPoints = _prefs.CreateEntry("ClipPoints", "", "Clip points placed with the laser, per kind of gun");
            // Runs right after the entry is created, because LoadClipPoints reads
            // ClipPoints.Value.
            LoadClipPoints();
            Stretchiness = _prefs.CreateEntry("Stretchiness", 0.4f, "0 = stiff, 1 = very stretchy");
            WearOnGrab = _prefs.CreateEntry("WearOnGrab", true, "Sling is on your body when you grab a gun");
            GunHangs = _prefs.CreateEntry("GunHangs", true, "Dropped gun hangs on the sling");
            PistolsToo = _prefs.CreateEntry("PistolsToo", false, "Also put slings on pistols");

            // The old default length of 115 cm moves up to the new default
            if (Mathf.Approximately(LengthCm.Value, 115f))
                LengthCm.Value = 130f;

            // A new level drops the sling and empties the key cache, whose instance IDs belong to
            // the previous level's objects.
            Hooking.OnLevelLoaded += _ => { Unsling(); RemoteSlings.Clear(); _keys.Clear(); if (TimelineLoaded) TimelineLevelLoaded(); };
            Hooking.OnGripAttached += OnGripAttached;
            Hooking.OnGripDetached += OnGripDetached;
            Hooking.OnSwitchAvatarPostfix += OnAvatarSwitched;
        }

        public override void OnLateInitializeMelon()
        {
            // Looked up by melon name; if registration throws, the flag is cleared so OnUpdate
            // never tries to sync.
            FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
            {
                try { SlingNet.Register(); }
                catch (Exception e)
                {
                    FusionLoaded = false;
                    Log.Warning("Fusion sync unavailable: " + e.Message);
                }
            }
            TimelineLoaded = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
            if (TimelineLoaded)
            {
                try { SlingTimeline.Register(); }
                catch (Exception e)
                {
                    // Timeline's API moved between versions - run without recording sling
                    TimelineLoaded = false;
                    Diagnostics.Report("Sling", "Timeline support couldn't start (Timeline version mismatch?): " + e.Message);
                    Log.Warning("Timeline support unavailable: " + e.Message);
                }
            }
            // Built last, after the preference entries it reads were created in OnInitializeMelon.
            CreateMenu();
        }

        /// <summary>
        /// Copies the current strap points into the caller's array and returns how many are valid,
        /// without handing out the rope.
        /// </summary>
        internal static int StrapSnapshot(Vector3[] into) => _rope.Snapshot(into);

        public override void OnUpdate()
        {
            RemoteSlings.Update(Time.deltaTime);
            // Fewer than 2 points means there is no strap to show: the sync turns that into an
            // erase and the recorder into false.
            int count = _rope.Snapshot(_snap);
            if (FusionLoaded)
            {
                // A sync error is only logged and tried again next frame, unlike the recorder
                // below, which is switched off after its first failure.
                try { SyncToFriends(count); }
                catch (Exception e) { Log.Warning("Sling sync failed: " + e.Message); }
            }
            if (TimelineLoaded)
            {
                try { SlingTimeline.Tick(count >= 2); }
                catch (Exception e)
                {
                    TimelineLoaded = false;
                    Log.Warning("Timeline support disabled: " + e.Message);
                }
            }
        }

        /// <summary>
        /// NoInlining keeps the SlingTimeline call in its own method, which is only compiled when
        /// the level hook calls it with TimelineLoaded set.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void TimelineLevelLoaded()
        {
            try { SlingTimeline.Clear(); }
            catch (Exception e) { Log.Warning("Timeline sling cleanup failed: " + e.Message); }
        }

        // Thin ~15 Hz feed of the strap to people in the same world.
        // The count is zero when the sling isn't worn, which erases it
        // at the other end too.
        private static void SyncToFriends(int count)
        {
            // When the strap disappears, one reliable inactive message goes out with n = 0, then
            // nothing until it comes back.
            if (count < 2)
            {
                if (_sentActive) { SendNet(false, 0, true); _sentActive = false; }
                return;
            }
            // Throttle: sends are spaced 1/15 s apart and go with reliable set to false, so a lost
            // one is replaced by the next.
            if (Time.time < _nextNet) return;
            _nextNet = Time.time + 1f / 15f;

            // Resample the strap to 12 evenly spaced points
            int n = RemoteSlings.MaxPoints;
            // Evenly spaced indices that always include the first and last point: with n = 12 and
            // count = 40, i = 1 gives round(39/11 ≈ 3.55) = 4 and i = 11 gives 39. With count
            // below n, points repeat.
            for (int i = 0; i < n; i++)
                _netPts[i] = _snap[Mathf.RoundToInt((float)i * (count - 1) / (n - 1))];
            SendNet(true, n, false);
            _sentActive = true;
        }

        /// <summary>
        /// One buffer reused for every send; only its first n entries are meaningful.
        /// </summary>
        private static readonly UnityEngine.Vector3[] _netPts = new UnityEngine.Vector3[RemoteSlings.MaxPoints];

        private static void SendNet(bool active, int n, bool reliable)
        {
            // Style and width are read at send time, so menu changes reach others with the next
            // update.
            SlingNet.Send(active, CurrentStyle, WidthCm.Value, _netPts, n, reliable);
        }

        // --- Grab / drop wiring -------------------------------------------------

        internal static void Notify(string message)
        {
            // If the notification throws, the message still reaches the log.
            try
            {
                Notifier.Send(new Notification
                {
                    Title = new NotificationText("Sling"),
                    Message = new NotificationText(message),
                    PopupLength = 1.5f,
                    ShowTitleOnPopup = true,
                    Type = NotificationType.Information
                });
            }
            catch { Log.Msg(message); }
        }

        /// <summary>
        /// Only the local player's two hands count; grabs by any other Hand are ignored.
        /// </summary>
        private static bool IsLocalHand(Hand hand) =>
            hand != null && (hand == Player.LeftHand || hand == Player.RightHand);

        private static void OnGripAttached(Grip grip, Hand hand)
        {
            // Every failure is caught and logged, so one bad gun can't break the grip hook.
            try
            {
                if (!Enabled.Value || grip == null || !IsLocalHand(hand)) return;

                var gun = grip.GetComponentInParent<Gun>();
                if (gun == null) return;
                // Must belong to the gun itself (not a magazine's grip)
                if (grip.GetComponentInParent<InteractableHost>() != gun.host) return;

                // A different gun replaces the current sling; grabbing the slung gun again skips
                // refitting and only updates the support hand.
                if (gun != _gun)
                {
                    // No sling for guns the analyzer can't read, nor for non-long guns unless
                    // PistolsToo is on.
                    if (!GunAnalyzer.TryGet(gun, out var points)) return;
                    if (!points.LongGun && !PistolsToo.Value) return;
                    SlingGun(gun, points, worn: WearOnGrab.Value);
                }

                // Anywhere on it but the trigger makes that hand the support hand,
                // which the front clip follows unless the gun has its own dots
                if (grip != gun.triggerGrip && !_customNow)
                {
                    _supportHand = hand;
                    // Starting as pressed means a face button already held at grab time isn't read
                    // as a press; the palm sentinel makes the follow run at once.
                    _lastFaceButton = true;
                    _lastPalmLocal = new Vector3(float.MaxValue, 0f, 0f);
                    FollowSupportHand();
                }
            }
            catch (Exception e)
            {
                Log.Error("Sling grab handling failed: " + e);
            }
        }

        private static void OnGripDetached(Grip grip, Hand hand)
        {
            // Only letting go with the support hand stops the follow; releasing the trigger hand
            // changes nothing.
            if (hand != null && hand == _supportHand) _supportHand = null;
        }

        private static void SlingGun(Gun gun, GunPoints points, bool worn)
        {
            var rig = Player.RigManager;
            // Without rig, physics rig, chest or gun host, nothing changes and any previous sling
            // stays as it was.
            if (rig == null || rig.physicsRig == null || rig.physicsRig.m_chest == null || gun.host == null) return;

            _rig = rig;
            _gun = gun;
            _gunHost = gun.host;
            _gunBody = gun.host.Rb;
            // Reset here; OnGripAttached sets it again after this returns when the grab wasn't on
            // the trigger.
            _supportHand = null;

            var front = points.Front;
            var rear = points.Rear;
            // Points the player picked for this kind of gun beat guessing
            _customNow = _custom.TryGetValue(GunKey(gun), out var chosen);
            if (_customNow) { front = chosen.Front; rear = chosen.Rear; }
            else if (_lockedFronts.TryGetValue(gun.GetInstanceID(), out var locked))
                front = locked;
            // Scale and back depth come from the current avatar, which is why Refit can reuse
            // SlingGun after an avatar switch.
            float scale = GetAvatarScale(rig.avatar, out float depth);
            _rope.SetBody(rig.physicsRig.m_chest.transform, rig.physicsRig.m_pelvis.transform, scale, depth);
            _rope.AttachToGun(_gunHost.transform, front, rear, worn);
        }

        private static void Unsling()
        {
            // Placement is tied to the slung gun, so it stops first.
            if (ClipPlacer.Active) ClipPlacer.Stop();
            _gun = null;
            _gunHost = null;
            _gunBody = null;
            _supportHand = null;
            // _rig and the key caches are kept; only the gun links and the rope go.
            _rope.Detach();
        }

        // Switching avatar can swap the chest/pelvis transforms - re-point to what's there now
        private static void OnAvatarSwitched(Il2CppSLZ.VRMK.Avatar avatar)
        {
            if (_gun == null || avatar == null || Player.RigManager == null) return;
            // Switches on other rigs are ignored, as is any switch while no gun is slung.
            if (avatar.GetComponentInParent<RigManager>() != Player.RigManager) return;
            Refit();
        }

        /// <summary>
        /// True when the front clip must stay put: the gun has laser points, or its instance ID
        /// holds a lock.
        /// </summary>
        private static bool FrontLocked =>
            _gun != null && (_customNow || _lockedFronts.ContainsKey(_gun.GetInstanceID()));

        // The clip closest to your hand slides along the gun to follow your hand -
        // unless you put a dot on the gun, or lock it with the face button
        private static void UpdateFrontClip()
        {
            if (_supportHand == null || _gun == null || _customNow) return;

            // A support hand that holds nothing any more is dropped, ending the follow until a new
            // non-trigger grab.
            if (_supportHand.m_CurrentAttachedGO == null) { _supportHand = null; return; }

            // A face button locks/unlocks the front clip - the fix when it
            // sits somewhere that tangles with your arm
            var controller = _supportHand == Player.LeftHand
                ? Player.LeftController : Player.RightController;
            bool faceNow = controller != null && controller._aButton;
            // Press edge only. Unlocking resets the palm sentinel so the clip jumps to the hand at
            // once; locking stores the rope's current front in gun space.
            if (faceNow && !_lastFaceButton)
            {
                int id = _gun.GetInstanceID();
                if (_lockedFronts.Remove(id))
                {
                    Notify("Front clip unlocked - it follows your hand");
                    _lastPalmLocal = new Vector3(float.MaxValue, 0f, 0f); // force a refresh
                }
                else
                {
                    _lockedFronts[id] = _rope.FrontLocal;
                    Notify("Front clip locked");
                }
            }
            _lastFaceButton = faceNow;

            if (!FrontLocked) FollowSupportHand();
        }

        private static void FollowSupportHand()
        {
            if (FrontLocked) return;
            if (_supportHand == null) return;
            var palm = _supportHand.palmPositionTransform != null
                ? _supportHand.palmPositionTransform : _supportHand.transform;
            // In the gun host's local space, so moving hand and gun together doesn't count as the
            // hand sliding.
            var local = _gunHost.transform.InverseTransformPoint(palm.position);
            // 0.0001 is 1 cm squared: the palm has to move at least 1 cm relative to the gun
            // before the front is recomputed.
            if ((local - _lastPalmLocal).sqrMagnitude < 0.0001f) return;
            _lastPalmLocal = local;
            // If no front is found for this hand, the clip stays where it was.
            if (GunAnalyzer.TryFrontFromHand(_gun, _supportHand, out var front))
                _rope.SetFront(front);
        }

        // --- Frame loop ---------------------------------------------------------

        public override void OnLateUpdate()
        {
            if (ClipPlacer.Active)
            {
                // Placement errors only stop placement; the sling itself carries on.
                try { ClipPlacer.Tick(); }
                catch (Exception e) { Log.Warning("Clip placement failed: " + e.Message); ClipPlacer.Stop(); }
            }
            if (_gun == null && !_rope.Active) return;
            try
            {
                // An invalid state or any exception removes the sling rather than leaving the
                // strap tied to a changed gun.
                if (!StillValid()) { Unsling(); return; }
                UpdateFrontClip();
                // The front clip moves before the rope is stepped, so this frame's tick uses it.
                _rope.Tick(Time.deltaTime);
            }
            catch (Exception e)
            {
                Log.Error("Sling update failed, removing it: " + e);
                Unsling();
            }
        }

        public override void OnFixedUpdate()
        {
            // Forces only for a worn, active rope with GunHangs on, and only in physics steps.
            if (!GunHangs.Value || _gunBody == null || !_rope.Active || !_rope.Worn) return;
            try
            {
                // Only when it's actually dropped - not held
                if (_gunHost != null && !_gunHost.IsAttached)
                    _rope.ApplyGunForces(_gunBody);
            }
            catch (Exception e)
            {
                Log.Error("Sling physics failed, removing it: " + e);
                Unsling();
            }
        }

        private static bool StillValid()
        {
            if (!Enabled.Value || _gun == null || _gunHost == null) return false;
            if (Player.RigManager == null || _rig != Player.RigManager) return false;
            if (!_gun.gameObject.activeInHierarchy) return false;

            // Drop the sling once the gun is too far from the body -
            // much sooner when it's worn
            float limit = _rope.Worn ? 4f : 30f;
            // Distances are compared squared: worn, the 4 m limit gives 16; otherwise 30 m gives
            // 900.
            return (_gunHost.transform.position - _rope.BodyPoint).sqrMagnitude < limit * limit;
        }

        // Shoulder mounts follow how tall the wearer is
        private static float GetAvatarScale(Il2CppSLZ.VRMK.Avatar avatar, out float backDepth)
        {
            // A 1.76 m avatar gives scale 1 and a 0.88 m one 0.5; a height of 0.1 or less keeps 1.
            float scale = 1f;
            backDepth = 0.11f;
            if (avatar != null)
            {
                if (avatar.height > 0.1f) scale = avatar.height / 1.76f;
                // Back depth from the avatar's chest ellipse, else the default scaled to its height
                backDepth = avatar.ChestEllipseNegZ > 0.01f ? avatar.ChestEllipseNegZ
                    : backDepth * scale;
            }
            // A 8.8 m avatar would give 5, clamped to 4; the depth is then kept within 3 to 35 cm
            // times the scale, e.g. 0.015 to 0.175 at scale 0.5.
            scale = Mathf.Clamp(scale, 0.25f, 4f);
            backDepth = Mathf.Clamp(backDepth, 0.03f * scale, 0.35f * scale);
            return scale;
        }

        /// <summary>
        /// Writes the preferences file; each menu callback calls it right after changing a value.
        /// </summary>
        private static void Save() => _prefs.SaveToFile(false);

        private static void Refit()
        {
            if (_gun == null || !GunAnalyzer.TryGet(_gun, out var points)) return;
            // Captured before SlingGun re-attaches, since SlingGun may apply a different front.
            var lockedFront = _rope.FrontLocal;
            bool wasWorn = _rope.Worn;
            SlingGun(_gun, points, worn: wasWorn);
            // Keep your chosen clip spot when the belt is refitted
            if (!_customNow) _rope.SetFront(lockedFront);
        }

        // Barcode when it has one, so the points are the same for every copy of
        // the gun - otherwise the scene object's name (minus the (Clone))
        private static string GunKey(Gun gun)
        {
            // Cached per instance, because finding the barcode searches the parent hierarchy.
            int id = gun.GetInstanceID();
            if (_keys.TryGetValue(id, out var cached)) return cached;
            string key = null;
            // Errors while reading the barcode are swallowed and the name fallback is used.
            try
            {
                var poolee = gun.GetComponentInParent<Poolee>();
                var crate = poolee != null ? poolee.SpawnableCrate : null;
                if (crate != null
                    && crate.Barcode != null
                    && !string.IsNullOrEmpty(crate.Barcode.ID))
                    key = crate.Barcode.ID;
            }
            catch { }
            if (key == null)
            {
                // "MyGun (Clone) [2]" is cut at " [" to "MyGun (Clone)", then "(Clone)" is removed
                // and trimmed, giving "MyGun".
                string name = gun.host != null ? gun.host.name : gun.name;
                int bracket = name.IndexOf(" [", StringComparison.Ordinal);
                if (bracket > 0) name = name.Substring(0, bracket);
                key = name.Replace("(Clone)", "").Trim();
            }
            // Keys are written to a preferences string - keep the separators out of them
            key = key.Replace('|', '_').Replace(';', '_');
            _keys[id] = key;
            return key;
        }

        internal static void SetCustomPoints(Gun gun, Vector3 front, Vector3 rear)
        {
            if (gun == null) return;
            string key = GunKey(gun);
            // Stored under the key, so every gun with the same key shares these points, and
            // written to preferences at once.
            _custom[key] = (front, rear);
            SaveClipPoints();
            // Clears this instance's lock, so a later reset to automatic points can't bring back
            // an old front.
            _lockedFronts.Remove(gun.GetInstanceID());
            // Only the slung gun refits now; other guns pick up the points when they are next
            // slung.
            if (gun == _gun)
            {
                Refit();
            }
            Notify("Clip points saved for " + Pretty(key));
        }

        private static void ResetCustomPoints()
        {
            if (_gun == null) { Notify("Grab the gun first"); return; }
            if (!_custom.Remove(GunKey(_gun)))
            { Notify("This gun uses the automatic clip points already"); return; }
            SaveClipPoints();
            _customNow = false;
            // Front goes to the automatic point before Refit, because Refit restores whatever
            // front the rope has; without this the old dot would remain.
            if (GunAnalyzer.TryGet(_gun, out var points)) _rope.SetFront(points.Front);
            Refit();
            Notify("Clip points back to automatic for " + Pretty(GunKey(_gun)));
        }

        // "Studio.Firearms.Spawnable.Rifle_Gun"
        // -> "Rifle_Gun", which is all anyone reads a barcode as
        private static string Pretty(string key)
        {
            // A key with no dot, or ending in one, is returned whole.
            int dot = key.LastIndexOf('.');
            return dot >= 0 && dot < key.Length - 1 ? key.Substring(dot + 1) : key;
        }

        private static void LoadClipPoints()
        {
            _custom.Clear();
            // Format is key|x,y,z|x,y,z with entries joined by ';'. An empty value splits into one
            // empty entry, which the check below skips.
            foreach (string entry in (ClipPoints.Value ?? "").Split(';'))
            {
                var parts = entry.Split('|');
                // Entries without exactly three parts or with an empty key are skipped, as are
                // those with an unreadable vector.
                if (parts.Length != 3 || parts[0].Length == 0) continue;
                if (TryVec(parts[1], out var front) && TryVec(parts[2], out var rear))
                    _custom[parts[0]] = (front, rear);
            }
        }

        private static void SaveClipPoints()
        {
            var sb = new StringBuilder();
            foreach (var kv in _custom)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('|').Append(Vec(kv.Value.Front)).Append('|').Append(Vec(kv.Value.Rear));
            }
            ClipPoints.Value = sb.ToString();
            Save();
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark so it never clashes with the commas; up
        /// to 5 decimals, e.g. (0.1, 0, -0.25) gives "0.1,0,-0.25".
        /// </summary>
        private static string Vec(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.#####},{1:0.#####},{2:0.#####}", v.x, v.y, v.z);

        /// <summary>
        /// Reverses Vec; any part that isn't a float makes the whole entry invalid.
        /// </summary>
        private static bool TryVec(string s, out Vector3 v)
        {
            v = default;
            var p = s.Split(',');
            if (p.Length != 3
                || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return false;
            v = new Vector3(x, y, z);
            return true;
        }

        // --- BoneMenu -----------------------------------------------------------

        // Join a shared Lab Selvetor page rather than making one of our own
        private static void CreateMenu()
        {
            var page = Selvetor.IxvaVel.Menu.CreatePage("Sling", new Color(0.45f, 0.62f, 0.30f));

            // Turning it off also removes the current sling at once.
            page.CreateBool("Enabled", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); if (!v) Unsling(); });
            // Changing wear position or side re-applies PutOn only while the strap is worn.
            page.CreateEnum("Wear Position", Color.white, CurrentWear, v => { Wear.Value = v.ToString(); Save(); if (_rope.Worn) _rope.PutOn(); });
            page.CreateEnum("Side (L/R)", Color.white, CurrentSide, v => { Side.Value = v.ToString(); Save(); if (_rope.Worn) _rope.PutOn(); });
            page.CreateFunction("Put Sling On", Color.green, () => _rope.PutOn());
            page.CreateFunction("Take Sling Off", Color.yellow, () => _rope.TakeOff());
            // The same button starts and cancels placement; starting needs a slung gun with an
            // active rope and begins from the rope's current clip points.
            page.CreateFunction("Place Clip Points (Laser)", Color.cyan, () =>
            {
                if (ClipPlacer.Active) { ClipPlacer.Stop(); Notify("Clip placement cancelled"); return; }
                if (_gun == null || !_rope.Active) { Notify("Grab the gun first (it needs its sling on)"); return; }
                ClipPlacer.Start(_gun, _rope.FrontLocal, _rope.RearLocal);
            });
            page.CreateFunction("Reset Clip Points", Color.white, ResetCustomPoints);
            // Only unlocks; locking is done with the face button while holding.
            page.CreateFunction("Unlock Front Clip", Color.white, () =>
            { if (_gun != null && _lockedFronts.Remove(_gun.GetInstanceID())) Notify("Front clip unlocked - it follows your hand"); });
            page.CreateFunction("Unsling Current Gun", Color.red, () => Unsling());

            page.CreateEnum("Texture", Color.white, CurrentStyle, v => { Style.Value = v.ToString(); Save(); _rope.SetStyle(CurrentStyle); });
            // Step 5 cm between 30 and 180; length, stretch, stretchiness and width changes all
            // refit the current sling.
            page.CreateFloat("Sling Length (cm)", Color.white, LengthCm.Value, 5f, 30f, 180f,
                v => { LengthCm.Value = v; Save(); Refit(); });
            page.CreateFloat("Max Stretch (%)", Color.white, MaxStretchPct.Value, 2f, 0f, 30f,
                v => { MaxStretchPct.Value = v; Save(); Refit(); });
            page.CreateFloat("Stretchiness", Color.white, Stretchiness.Value, 0.1f, 0f, 1f,
                v => { Stretchiness.Value = v; Save(); Refit(); });
            page.CreateFloat("Strap Width (cm)", Color.white, WidthCm.Value, 0.5f, 2f, 8f,
                v => { WidthCm.Value = v; Save(); Refit(); });
            // These only affect later grabs or physics steps, so no refit is needed.
            page.CreateBool("Wear On Grab", Color.white, WearOnGrab.Value, v => { WearOnGrab.Value = v; Save(); });
            page.CreateBool("Gun Hangs On Sling", Color.white, GunHangs.Value, v => { GunHangs.Value = v; Save(); });
            page.CreateBool("Pistols Too", Color.white, PistolsToo.Value, v => { PistolsToo.Value = v; Save(); });
        }

        /// <summary>
        /// Text that doesn't parse as a member of T falls back to the given default.
        /// </summary>
        private static T Parse<T>(string value, T fallback) where T : struct, Enum =>
            Enum.TryParse(value, out T result) ? result : fallback;
    }
}
