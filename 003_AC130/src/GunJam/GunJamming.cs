/*
 * Simulates firearm malfunctions on guns in the local player's hands by hooking four points of a
 * gun's cycle: before a shot, after a real shot, the start of a slide rack and the slide's return.
 * Each gun gets a state record, created on first use and keyed by its instance ID, which holds the
 * current jam, a heat value that rises per shot and decays over time, the spawned jam visuals, and
 * whether a live round was chambered when a rack began. A jam swallows every later shot until the
 * slide is pulled, which clears the jam and zeroes the heat. Each jam change goes to Fusion sync
 * and Timeline recording when those were found and registered at late init, and jams from other
 * players arrive through ShowRemoteJam. Preferences are created at init and edited through a menu
 * page that saves on every change.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using GunJam;
using HarmonyLib;
using MelonLoader;
using Selvetor;
using UnityEngine;

namespace GunJam
{
    /// <summary>
    /// Every member is static except the lifecycle overrides, Name and Patch, so the patch classes
    /// at the end can call straight into it.
    /// </summary>
    public class GunJamMod : SelvetorModule
    {
        /// <summary>
        /// Set from LoggerInstance in OnInitializeMelon; the static code below uses it for
        /// warnings.
        /// </summary>
        internal static MelonLogger.Instance Log;
        /// <summary>
        /// Kept so Save can write the whole category back after a menu edit.
        /// </summary>
        private static MelonPreferences_Category _prefs;

        /// <summary>
        /// Master switch checked first by all four hook handlers; when off, guns fire normally, but
        /// existing jam state is left as it is.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled;
        /// <summary>
        /// Per-type toggles plus the popup switch; with both Stovepipe and FailureToFeed off, a
        /// successful heat roll does nothing.
        /// </summary>
        internal static MelonPreferences_Entry<bool> DoubleFeedOn, StovepipeOn, FtfOn, DudOn, Popup;

        /// <summary>
        /// Multiplies every Roll percentage; values below zero count as zero, so zero disables all
        /// random jams.
        /// </summary>
        internal static MelonPreferences_Entry<float> Rate;          // overall multiplier
        /// <summary>
        /// Percent, further scaled by heat in AfterFire; see the worked example there.
        /// </summary>
        internal static MelonPreferences_Entry<float> PistolRate;    // per-shot chance once heated
        internal static MelonPreferences_Entry<float> RifleRate;
        /// <summary>
        /// Percent, scaled only by Rate.
        /// </summary>
        internal static MelonPreferences_Entry<float> DoubleFeedChance; // on a rack, loaded chamber

        // per-gun jam state; heat builds per shot and decays over time.
        private class GunState
        {
            /// <summary>
            /// None lets shots through; any other value makes BeforeFire swallow every shot until
            /// BeforeRack resets it.
            /// </summary>
            public JamType Jam;
            /// <summary>
            /// Decaying shot counter: each real shot adds 1 after halving the old value once for
            /// every 0.7 s since LastShot.
            /// </summary>
            public float Heat;
            /// <summary>
            /// Time.time of the last real shot; because it starts at 0, the first shot finds the
            /// old heat fully decayed.
            /// </summary>
            public float LastShot;
            /// <summary>
            /// Objects spawned by Visuals for the current jam, released through Visuals.Release on
            /// the next rack.
            /// </summary>
            public readonly List<GameObject> Stuck = new();
            /// <summary>
            /// Written by the slide-pull prefix and read by the return postfix, carrying whether an
            /// unspent round was chambered across the rack.
            /// </summary>
            public bool ChamberedBeforeRack;
        }

        /// <summary>
        /// Keyed by GetInstanceID; entries are made on first use and are dropped only by the
        /// level-load handler.
        /// </summary>
        private static readonly Dictionary<int, GunState> _guns = new();

        // stuck visuals shown for other players' jams.
        private static readonly Dictionary<int, List<GameObject>> _remoteStuck = new();

        public override string Name => "Gun Jamming";

        /// <summary>
        /// True only when LabFusion is loaded and JamNet registered without throwing; Changed
        /// checks it before sending.
        /// </summary>
        private static bool FusionLoaded;
        /// <summary>
        /// Same for Timeline; an exception from its Tick also switches it off from then on.
        /// </summary>
        private static bool TimelineLoaded;

        /// <summary>
        /// Creates the preference entries before anything reads them, then sets up the level-load
        /// reset and the four gun hooks.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;

            _prefs = MelonPreferences.CreateCategory("GunJamming");
            Enabled = _prefs.CreateEntry("Enabled", true, "Gun jamming on");
            Rate = _prefs.CreateEntry("Rate", 1f, "Overall jam rate multiplier");
            PistolRate = _prefs.CreateEntry("PistolRate", 3f, "Pistol rapid-fire jam chance per shot (%)");
            RifleRate = _prefs.CreateEntry("RifleRate", 2f, "Rifle rapid-fire jam chance per shot (%)");
            DoubleFeedChance = _prefs.CreateEntry("DoubleFeedChance", 35f, "Chance (%) racking a loaded gun double-feeds");
            DoubleFeedOn = _prefs.CreateEntry("DoubleFeed", true, "Double feeds");
            StovepipeOn = _prefs.CreateEntry("Stovepipe", true, "Stovepipes");
            FtfOn = _prefs.CreateEntry("FailureToFeed", true, "Failures to feed");
            DudOn = _prefs.CreateEntry("Dud", true, "Duds");
            Popup = _prefs.CreateEntry("Popup", false, "Show a popup when a gun jams");

            // The previous level's guns are gone, so both state tables start empty for the new
            // level.
            Hooking.OnLevelLoaded += _ =>
            {
                _guns.Clear();
                _remoteStuck.Clear();
            };
            // The pre-fire check goes through the shared Patches hook; a false return from
            // BeforeFire cancels the shot.
            Patches.BeforeGunFire(BeforeFire);
            Patch("OnFire", typeof(GunOnFirePatch));
            // Slide pull is a prefix so BeforeRack reads the chamber before the original method
            // runs; the other two run after theirs.
            Patch("CompleteSlidePull", typeof(GunSlidePullPatch), prefix: true);
            Patch("CompleteSlideReturn", typeof(GunSlideReturnPatch));
        }

        /// <summary>
        /// Looks up the named method on Marrow's Gun and registers the holder's static Prefix or
        /// Postfix under the id "gunjam-" plus the method name.
        /// </summary>
        private void Patch(string method, System.Type holder, bool prefix = false)
        {
            var target = AccessTools.Method(typeof(Il2CppSLZ.Marrow.Gun), method);
            if (prefix) Patches.Prefix("gunjam-" + method, target, holder, "Prefix");
            else Patches.Postfix("gunjam-" + method, target, holder, "Postfix");
        }

        // everything else has initialized by now, Fusion included.
        public override void OnLateInitializeMelon()
        {
            // LabFusion is detected by registered melon name; if handler registration throws, sync
            // is switched off instead of failing init.
            FusionLoaded = System.Linq.Enumerable.Any(RegisteredMelons, m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
            {
                try { JamNet.Register(); }
                catch (System.Exception e) { FusionLoaded = false; Log.Warning("Fusion sync unavailable: " + e.Message); }
            }
            // Timeline is detected by loaded assembly name, with the same switch-off on a failed
            // Register.
            TimelineLoaded = System.AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Timeline");
            if (TimelineLoaded)
            {
                try { JamTimeline.Register(); }
                catch (System.Exception e)
                {
                    TimelineLoaded = false;
                    Diagnostics.Report("GunJam", "Timeline support couldn't start (Timeline version mismatch?): " + e.Message);
                    Log.Warning("Timeline support unavailable: " + e.Message);
                }
            }
            // The menu is built last, after the optional integrations are settled.
            CreateMenu();
        }

        /// <summary>
        /// Drives Timeline's take tracking every frame; it does nothing without Timeline.
        /// </summary>
        public override void OnUpdate()
        {
            if (!TimelineLoaded) return;
            try { JamTimeline.Tick(); }
            catch (System.Exception e) { TimelineLoaded = false; Log.Warning("Timeline support disabled: " + e.Message); }
        }

        /// <summary>
        /// Forwards a jam change, including JamType.None for a cleared gun, to each available
        /// integration; a failure in one is logged and does not block the other or the caller.
        /// </summary>
        private static void Changed(Il2CppSLZ.Marrow.Gun gun, JamType type)
        {
            if (FusionLoaded)
            {
                try { JamNet.Send(gun, type); }
                catch (System.Exception e) { Log.Warning("Jam sync failed: " + e.Message); }
            }
            if (TimelineLoaded)
            {
                try { JamTimeline.Record(gun, type); }
                catch (System.Exception e) { Log.Warning("Jam recording failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Remote visuals live in _remoteStuck, apart from local GunState, so a report from another
        /// player never blocks local firing.
        /// </summary>
        internal static void ShowRemoteJam(Il2CppSLZ.Marrow.Gun gun, JamType type)
        {
            var key = gun.GetInstanceID();
            if (!_remoteStuck.TryGetValue(key, out var stuck)) _remoteStuck[key] = stuck = new List<GameObject>();
            if (type == JamType.None) Visuals.Release(gun, stuck);
            else ShowVisual(gun, type, stuck);
        }

        /// <summary>
        /// Destroys whatever the list already holds before spawning, so repeated reports for one
        /// gun replace visuals rather than stack them; Dud and None spawn nothing here.
        /// </summary>
        internal static void ShowVisual(Il2CppSLZ.Marrow.Gun gun, JamType type, List<GameObject> stuck)
        {
            foreach (var o in stuck) if (o != null) Object.Destroy(o);
            stuck.Clear();
            switch (type)
            {
                case JamType.Stovepipe: Visuals.Stovepipe(gun, stuck); break;
                case JamType.FailureToFeed: Visuals.FailureToFeed(gun, stuck); break;
                case JamType.DoubleFeed: Visuals.DoubleFeed(gun, stuck); break;
            }
        }

        /// <summary>
        /// True only when a local hand's attached object has this gun in its parent chain, so
        /// remote or dropped guns never roll jams.
        /// </summary>
        private static bool IsLocalHeld(Il2CppSLZ.Marrow.Gun gun)
        {
            if (gun == null || gun.host == null) return false;
            return Held(Player.LeftHand, gun) || Held(Player.RightHand, gun);
        }

        private static bool Held(Il2CppSLZ.Marrow.Hand hand, Il2CppSLZ.Marrow.Gun gun)
            => hand != null && hand.m_CurrentAttachedGO != null
               && hand.m_CurrentAttachedGO.GetComponentInParent<Il2CppSLZ.Marrow.Gun>() == gun;

        /// <summary>
        /// Classifies by size: a fire point more than 0.26 units from the trigger grip, or more
        /// than one extra grip, counts as a rifle; any exception falls back to pistol.
        /// </summary>
        internal static bool IsRifle(Il2CppSLZ.Marrow.Gun gun)
        {
            try
            {
                if (gun.firePointTransform != null && gun.triggerGrip != null &&
                    Vector3.Distance(gun.firePointTransform.position, gun.triggerGrip.transform.position) > 0.26f)
                    return true;
                return gun.otherGrips != null && gun.otherGrips.Count > 1;
            }
            catch { return false; }
        }
        private static GunState State(Il2CppSLZ.Marrow.Gun gun)
        {
            var key = gun.GetInstanceID();
            if (!_guns.TryGetValue(key, out var s)) _guns[key] = s = new GunState();
            return s;
        }

        /// <summary>
        /// Reads state without creating it, so a gun never seen counts as not jammed.
        /// </summary>
        internal static bool IsJammed(Il2CppSLZ.Marrow.Gun gun)
            => gun != null && _guns.TryGetValue(gun.GetInstanceID(), out var s) && s.Jam != JamType.None;

        // Runs before the gun fires. Returning false swallows the shot entirely,
        // which is how a jam or a dud stops the gun from firing.
        internal static bool BeforeFire(Il2CppSLZ.Marrow.Gun gun)
        {
            // Guns not in a local hand, or any gun while jamming is off, fire normally.
            if (!Enabled.Value || !IsLocalHeld(gun)) return true;
            var s = State(gun);
            // Already jammed: swallow the shot without rolling again.
            if (s.Jam != JamType.None) return false;

            // dud: the round simply doesn't fire.
            if (DudOn.Value && gun.cartridgeState == Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT
                && Roll(0.4f))
            {
                // Roll takes a percent, so with Rate 1 an unspent round is a dud 0.4% of the time,
                // independent of heat.
                s.Jam = JamType.Dud;
                Changed(gun, s.Jam);
                Announce("Dud - rack the slide");
                return false;
            }
            return true;
        }

        // Postfix on Gun.OnFire, after a real shot.
        internal static void AfterFire(Il2CppSLZ.Marrow.Gun gun)
        {
            // Same local-hand gate as BeforeFire, so heat only builds on guns the local player
            // holds.
            if (!Enabled.Value || !IsLocalHeld(gun)) return;
            var s = State(gun);
            float now = Time.time;

            // heat: goes up per shot, bleeds off with a half-life.
            s.Heat = s.Heat * Mathf.Pow(0.5f, (now - s.LastShot) / 0.7f) + 1f;
            s.LastShot = now;
            // Firing every 0.2 s from cold gives heat of about 1, 1.82, 2.49 and 3.05, so the
            // first three shots never roll and the fourth is the first to; steady 0.2 s fire
            // levels off near 5.6.
            if (s.Jam != JamType.None || s.Heat < 2.5f) return;

            // the hotter the gun from rapid fire, the likelier it jams.
            float chance = (IsRifle(gun) ? RifleRate.Value : PistolRate.Value)
                           * Mathf.Clamp(s.Heat - 1.5f, 0f, 6f) * 0.5f;
            // Continuing the example, a pistol at PistolRate 3 and heat 3.05 gets 3 × 1.55 × 0.5 ≈
            // 2.3% before Rate; the clamp caps the heat factor at 3.
            if (!Roll(chance)) return;

            // With both types on, 60% stovepipe and 40% failure to feed; with only one on, always
            // that one; with neither, the successful roll is dropped.
            if (StovepipeOn.Value && (!FtfOn.Value || Random.value < 0.6f))
            {
                s.Jam = JamType.Stovepipe;
                Visuals.Stovepipe(gun, s.Stuck);
                Changed(gun, s.Jam);
                Announce("Stovepipe - rack the slide");
            }
            else if (FtfOn.Value)
            {
                s.Jam = JamType.FailureToFeed;
                Visuals.FailureToFeed(gun, s.Stuck);
                Changed(gun, s.Jam);
                Announce("Failure to feed - rack the slide");
            }
        }

        // Prefix on CompleteSlidePull: let go of whatever's stuck on the way back.
        internal static void BeforeRack(Il2CppSLZ.Marrow.Gun gun)
        {
            if (!Enabled.Value || !IsLocalHeld(gun)) return;
            var s = State(gun);
            // Racking a jammed gun clears it: visuals are released, heat is zeroed so the next
            // shots start cold, and None is broadcast, returning before the chamber is recorded.
            if (s.Jam != JamType.None) { Visuals.Release(gun, s.Stuck); s.Jam = JamType.None; s.Heat = 0f; Changed(gun, JamType.None); return; }
            // Read in the prefix so the value reflects the chamber before the slide moves.
            s.ChamberedBeforeRack = gun.cartridgeState == Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT;
        }

        // Postfix after the gun returns: a loaded chamber + a rack = the
        // chance to feed a second round on top of it.
        internal static void AfterRackReturn(Il2CppSLZ.Marrow.Gun gun)
        {
            if (!Enabled.Value || !IsLocalHeld(gun)) return;
            var s = State(gun);
            // The flag is consumed only past this gate, when a rack with a chambered round reaches
            // the roll.
            if (!s.ChamberedBeforeRack || !DoubleFeedOn.Value || s.Jam != JamType.None) return;
            s.ChamberedBeforeRack = false;
            // A double feed also needs AmmoCount above zero; with DoubleFeedChance 35 and Rate 1,
            // about one loaded rack in three jams.
            if (gun.AmmoCount() <= 0 || !Roll(DoubleFeedChance.Value)) return;

            s.Jam = JamType.DoubleFeed;
            Visuals.DoubleFeed(gun, s.Stuck);
            Changed(gun, s.Jam);
            Announce("Double feed - rack the slide");
        }

        /// <summary>
        /// Random.value is in [0,1], so it is compared on a 0–100 scale: Roll(35) with Rate 2
        /// passes about 70% of the time, and Rate 0 fails every roll.
        /// </summary>
        private static bool Roll(float percent)
            => Random.value * 100f < percent * Mathf.Max(Rate.Value, 0f);

        /// <summary>
        /// Popup errors are swallowed so a notification problem never interrupts firing.
        /// </summary>
        private static void Announce(string msg)
        {
            if (!Popup.Value) return;
            try { Notifier.Send(new Notification { Title = (NotificationText)"Jam", Message = (NotificationText)msg, PopupLength = 1.5f, ShowTitleOnPopup = false }); }
            catch { }
        }

        /// <summary>
        /// Writes the category to disk; every menu callback calls it.
        /// </summary>
        private static void Save() => _prefs.SaveToFile(false);

        /// <summary>
        /// Slider bounds: Rate 0–5 in 0.25 steps, per-shot rates 0–25% in 0.5 steps, double feed
        /// 0–100% in 5 steps.
        /// </summary>
        private static void CreateMenu()
        {
            Page root = IxvaVel.Menu.CreatePage("Gun Jamming", new Color(0.85f, 0.6f, 0.2f));
            root.CreateBool("Enabled", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); });
            root.CreateFloat("Jam Rate (x)", Color.white, Rate.Value, 0.25f, 0f, 5f, v => { Rate.Value = v; Save(); });
            root.CreateFloat("Pistol Rapid-Fire %", Color.white, PistolRate.Value, 0.5f, 0f, 25f, v => { PistolRate.Value = v; Save(); });
            root.CreateFloat("Rifle Rapid-Fire %", Color.white, RifleRate.Value, 0.5f, 0f, 25f, v => { RifleRate.Value = v; Save(); });
            root.CreateFloat("Double Feed % (rack loaded)", Color.white, DoubleFeedChance.Value, 5f, 0f, 100f, v => { DoubleFeedChance.Value = v; Save(); });

            Page types = root.CreatePage("Jam Types", Color.white);
            types.CreateBool("Double Feed", Color.white, DoubleFeedOn.Value, v => { DoubleFeedOn.Value = v; Save(); });
            types.CreateBool("Stovepipe", Color.white, StovepipeOn.Value, v => { StovepipeOn.Value = v; Save(); });
            types.CreateBool("Failure To Feed", Color.white, FtfOn.Value, v => { FtfOn.Value = v; Save(); });
            types.CreateBool("Dud", Color.white, DudOn.Value, v => { DudOn.Value = v; Save(); });
            types.CreateBool("Jam Popup", Color.white, Popup.Value, v => { Popup.Value = v; Save(); });
        }
    }

    /// <summary>
    /// If BeforeFire throws, the shot is allowed, so an error never locks a gun.
    /// </summary>
    internal static class GunFirePatch
    {
        static bool Prefix(Il2CppSLZ.Marrow.Gun __instance)
        {
            try { return GunJamMod.BeforeFire(__instance); }
            catch { return true; }
        }
    }

    /// <summary>
    /// This wrapper and the two below swallow exceptions so a failing handler never breaks the
    /// gun's own method.
    /// </summary>
    internal static class GunOnFirePatch
    {
        static void Postfix(Il2CppSLZ.Marrow.Gun __instance)
        {
            try { GunJamMod.AfterFire(__instance); } catch { }
        }
    }

    internal static class GunSlidePullPatch
    {
        static void Prefix(Il2CppSLZ.Marrow.Gun __instance)
        {
            try { GunJamMod.BeforeRack(__instance); } catch { }
        }
    }
    internal static class GunSlideReturnPatch
    {
        static void Postfix(Il2CppSLZ.Marrow.Gun __instance)
        {
            try { GunJamMod.AfterRackReturn(__instance); } catch { }
        }
    }

}
