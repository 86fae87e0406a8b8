using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Selvetor;

namespace GunJam
{
    /// <summary>
    /// Pistols and rifles occasionally jam while you're firing them. Rack the slide to clear it.
    ///  - Dud: the next round doesn't fire, rack to clear.
    ///  - Stovepipe: spent round stuck up in the slide, can't fire.
    ///  - Failure to feed: next round won't chamber, can't fire.
    ///  - Double feed: racking a gun that still has a round chambered pulls a second round in on top of it.
    /// </summary>
    public class GunJamMod : SelvetorModule
    {
        public override string Name { get { return "Gun Jamming"; } }
        internal static MelonLogger.Instance Log;

        private static MelonPreferences_Category _prefs;
        internal static MelonPreferences_Entry<bool> Enabled, DoubleFeedOn, StovepipeOn, FtfOn, DudOn, Popup;
        internal static MelonPreferences_Entry<float> Rate, PistolRate, RifleRate, DoubleFeedChance;

        /// <summary>
        /// Each flag is cleared if its add-on fails, so every later call skips it.
        /// </summary>
        private static bool FusionLoaded, TimelineLoaded;
        /// <summary>
        /// Set once any jam or dud is flagged. Nothing here sets it back to false.
        /// </summary>
        private static bool _problemYet;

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
            // State is keyed by instance id, so a new level drops every gun and remote jam from
            // the previous one.
            BoneLib.Hooking.OnLevelLoaded += level => { _guns.Clear(); _remoteStuck.Clear(); };
            Selvetor.Patches.BeforeGunFire(BeforeFire, () => _problemYet);
            BoneLib.Hooking.OnPostFireGun += AfterFireEvent;
            // The pull is a prefix so BeforeRack reads cartridgeState before the pull changes it.
            // The return is a postfix so the double-feed roll sees the gun after the slide is
            // back.
            Patch("CompleteSlidePull", typeof(GunSlidePullPatch), true);
            Patch("CompleteSlideReturn", typeof(GunSlideReturnPatch), false);
        }

        private static void AfterFireEvent(Gun gun)
        {
            // Exceptions are swallowed so a jam error never reaches the fire event.
            try { AfterFire(gun); } catch { }
        }

        private void Patch(string method, Type holder, bool prefix)
        {
            MethodInfo m = AccessTools.Method(typeof(Gun), method);
            if (prefix) Selvetor.Patches.Prefix("gunjam-" + method, m, holder, "Prefix", () => Enabled.Value);
            else Selvetor.Patches.Postfix("gunjam-" + method, m, holder, "Postfix", () => Enabled.Value);
        }

        public override void OnLateInitializeMelon()
        {
            // Add-ons are found by melon name. If registration throws, the mod falls back to
            // running without that add-on.
            FusionLoaded = SelvetorModule.RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
                try { JamNet.Register(); }
                catch (Exception e) { FusionLoaded = false; Log.Warning("Fusion sync unavailable: " + e.Message); }
            TimelineLoaded = SelvetorModule.RegisteredMelons.Any(m => m.Info.Name == "Timeline");
            if (TimelineLoaded)
                try { JamTimeline.Register(); }
                catch (Exception e) { TimelineLoaded = false; Diagnostics.Report("GunJam", "Timeline support couldn't start (Timeline version mismatch?): " + e.Message); Log.Warning("Timeline support unavailable: " + e.Message); }
            CreateMenu();
        }

        public override void OnUpdate()
        {
            if (!TimelineLoaded) return;
            // The first exception turns Timeline support off for the rest of the session.
            try { JamTimeline.Tick(); }
            catch (Exception e) { TimelineLoaded = false; Log.Warning("Timeline support disabled: " + e.Message); }
        }

        /// <summary>This machine's own jam just changed; sends it out over Fusion and records it for Timeline when those are loaded.</summary>
        private static void Changed(Gun gun, JamType type)
        {
            if (type != JamType.None) _problemYet = true;
            if (FusionLoaded)
                try { JamNet.Send(gun, type); }
                catch (Exception e) { Log.Warning("Jam sync failed: " + e.Message); }
            if (TimelineLoaded)
                try { JamTimeline.Record(gun, type); }
                catch (Exception e) { Log.Warning("Jam recording failed: " + e.Message); }
        }

        /// <summary>A remote player's gun jammed or cleared. Its stuck meshes are kept per gun.</summary>
        internal static void ShowRemoteJam(Gun gun, JamType type)
        {
            int id = gun.GetInstanceID();
            if (!_remoteStuck.TryGetValue(id, out List<GameObject> stuck)) _remoteStuck[id] = stuck = new List<GameObject>();
            // None only removes the meshes, and the list stays in the dictionary for later jams.
            if (type == JamType.None) { Visuals.Release(gun, stuck); return; }
            ShowVisual(gun, type, stuck);
        }

        /// <summary>Clears whatever's in <paramref name="stuck"/> and puts <paramref name="type"/>'s mesh on the gun.</summary>
        internal static void ShowVisual(Gun gun, JamType type, List<GameObject> stuck)
        {
            // Destroyed Unity objects compare equal to null, so those are skipped.
            foreach (GameObject g in stuck) if (g != null) UnityEngine.Object.Destroy(g);
            stuck.Clear();
            // Dud and None add no mesh.
            switch (type)
            {
                case JamType.Stovepipe: Visuals.Stovepipe(gun, stuck); break;
                case JamType.FailureToFeed: Visuals.FailureToFeed(gun, stuck); break;
                case JamType.DoubleFeed: Visuals.DoubleFeed(gun, stuck); break;
            }
        }

        /// <summary>Jamming only happens on a gun the local player is holding.</summary>
        private static bool IsLocalHeld(Gun gun)
        {
            if (gun == null || gun.host == null) return false;
            return Held(Player.LeftHand, gun) || Held(Player.RightHand, gun);
        }

        private static bool Held(Hand hand, Gun gun)
        {
            // The hand may hold a child grip object, so the Gun is looked up in its parents.
            return hand != null && hand.m_CurrentAttachedGO != null
                && hand.m_CurrentAttachedGO.GetComponentInParent<Gun>() == gun;
        }

        /// <summary>Pistol or rifle: a fire point well ahead of the trigger grip, or more than one extra grip, counts as a rifle.</summary>
        internal static bool IsRifle(Gun gun)
        {
            try
            {
                // A fire point more than 0.26 units from the trigger grip counts as a rifle.
                if (gun.firePointTransform != null && gun.triggerGrip != null &&
                    Vector3.Distance(gun.firePointTransform.position, gun.triggerGrip.transform.position) > 0.26f)
                    return true;
                // Any exception below makes the gun count as a pistol.
                return gun.otherGrips != null && gun.otherGrips.Count > 1;
            }
            catch { return false; }
        }

        private static GunState State(Gun gun)
        {
            int id = gun.GetInstanceID();
            if (!_guns.TryGetValue(id, out GunState s)) _guns[id] = s = new GunState();
            return s;
        }

        // Read-only check for the few patches elsewhere that need to know the gun is currently jammed, without knowing how jams are tracked internally.
        internal static bool IsJammed(Gun gun)
        {
            return gun != null && _guns.TryGetValue(gun.GetInstanceID(), out GunState s) && s.Jam != JamType.None;
        }

        /// <summary>Prefix on Gun.Fire. false = skip the shot entirely.</summary>
        internal static bool BeforeFire(Gun gun)
        {
            if (!Enabled.Value || !IsLocalHeld(gun)) return true;
            GunState s = State(gun);

            // A jammed gun refuses every shot until a rack clears it.
            if (s.Jam != JamType.None) return false;

            if (s.NextIsDud)
            {
                // The flag is used up on this attempt even when Dud is off or no unspent round is
                // chambered. In those cases it simply lapses.
                s.NextIsDud = false;
                if (DudOn.Value && gun.cartridgeState == Gun.CartridgeStates.UNSPENT)
                {
                    s.Jam = JamType.Dud;
                    Changed(gun, s.Jam);
                    Announce("Dud - rack the slide");
                    return false;
                }
            }
            return true;
        }

        /// <summary>Runs after a gun has fired (via BoneLib's OnPostFireGun).</summary>
        internal static void AfterFire(Gun gun)
        {
            if (!Enabled.Value || !IsLocalHeld(gun)) return;
            GunState s = State(gun);

            float now = Time.time;
            // Heat halves every 0.7 s without firing and gains 1 per shot. Shots 0.35 s apart go
            // 1, 1.71, 2.21, 2.56, so the fourth shot is the first that can jam.
            s.Heat = s.Heat * Mathf.Pow(0.5f, (now - s.LastShot) / 0.7f) + 1f;
            s.LastShot = now;

            // Marginal round -- flagged now, duds when someone tries to fire it.
            if (DudOn.Value && s.Jam == JamType.None && !s.NextIsDud && Roll(0.4f))
            {
                s.NextIsDud = true;
                _problemYet = true;
            }

            // Rapid-fire failure: the chance grows with heat once shots come quickly enough.
            if (s.Jam != JamType.None || s.Heat < 2.5f) return;
            // Example: a pistol at 3% with heat 2.5 gives 3 * 1 * 0.5 = 1.5%. The clamp caps it at
            // 9% once heat reaches 7.5. Roll then multiplies by Rate.
            float chance = (IsRifle(gun) ? RifleRate.Value : PistolRate.Value) * Mathf.Clamp(s.Heat - 1.5f, 0f, 6f) * 0.5f;
            if (!Roll(chance)) return;

            // Picked at the moment the jam actually happens, not rolled separately at type-select, so the weighting between in-slide jams and feed jams doesn't get muddled by a second independent roll.
            if (StovepipeOn.Value && (!FtfOn.Value || UnityEngine.Random.value < 0.6f))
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

        /// <summary>Clears a jam if there is one, or notes whether a round was already chambered for the double-feed roll after the slide comes back.</summary>
        internal static void BeforeRack(Gun gun)
        {
            if (!Enabled.Value || !IsLocalHeld(gun)) return;
            GunState s = State(gun);

            if (s.Jam != JamType.None)
            {
                Visuals.Release(gun, s.Stuck);
                s.Jam = JamType.None;
                // Heat resets so the gun starts cold after a clear.
                s.Heat = 0f;
                Changed(gun, JamType.None);
                // Returning here keeps a clearing rack from also setting up a double-feed roll.
                return;
            }

            // Noted for the double-feed roll when the slide returns.
            s.ChamberedBeforeRack = gun.cartridgeState == Gun.CartridgeStates.UNSPENT;
        }

        internal static void AfterRackReturn(Gun gun)
        {
            if (!Enabled.Value || !IsLocalHeld(gun)) return;
            GunState s = State(gun);
            if (!s.ChamberedBeforeRack || !DoubleFeedOn.Value || s.Jam != JamType.None) return;
            s.ChamberedBeforeRack = false;
            // A second round needs ammo left to pull from.
            if (gun.AmmoCount() > 0 && Roll(DoubleFeedChance.Value))
            {
                s.Jam = JamType.DoubleFeed;
                Visuals.DoubleFeed(gun, s.Stuck);
                Changed(gun, s.Jam);
                Announce("Double feed - rack the slide");
            }
        }

        /// <summary>
        /// Percent is 0–100, multiplied by Rate, and a negative Rate counts as 0. Example: 3% at
        /// Rate 2 gives 6%.
        /// </summary>
        private static bool Roll(float percent) => UnityEngine.Random.value * 100f < percent * Mathf.Max(Rate.Value, 0f);

        private static void Announce(string msg)
        {
            if (!Popup.Value) return;
            try { Notifier.Send(new Notification { Title = "Jam", Message = msg, PopupLength = 1.5f, ShowTitleOnPopup = false }); }
            catch { }
        }

        /// <summary>
        /// Every menu change is written to the preferences file straight away.
        /// </summary>
        private static void Save() => _prefs.SaveToFile(false);

        private static void CreateMenu()
        {
            Page page = Selvetor.IxvaVel.Menu.CreatePage("Gun Jamming", new Color(0.85f, 0.6f, 0.2f));
            page.CreateBool("Enabled", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); });
            // These menu bounds only limit the sliders. Values from the preferences file are used
            // as they are.
            page.CreateFloat("Jam Rate (x)", Color.white, Rate.Value, 0.25f, 0f, 5f, v => { Rate.Value = v; Save(); });
            page.CreateFloat("Pistol Rapid-Fire %", Color.white, PistolRate.Value, 0.5f, 0f, 25f, v => { PistolRate.Value = v; Save(); });
            page.CreateFloat("Rifle Rapid-Fire %", Color.white, RifleRate.Value, 0.5f, 0f, 25f, v => { RifleRate.Value = v; Save(); });
            page.CreateFloat("Double Feed % (rack loaded)", Color.white, DoubleFeedChance.Value, 5f, 0f, 100f, v => { DoubleFeedChance.Value = v; Save(); });
            Page fs = page.CreatePage("Jam Types", Color.white);
            fs.CreateBool("Double Feed", Color.white, DoubleFeedOn.Value, v => { DoubleFeedOn.Value = v; Save(); });
            fs.CreateBool("Stovepipe", Color.white, StovepipeOn.Value, v => { StovepipeOn.Value = v; Save(); });
            fs.CreateBool("Failure To Feed", Color.white, FtfOn.Value, v => { FtfOn.Value = v; Save(); });
            fs.CreateBool("Dud", Color.white, DudOn.Value, v => { DudOn.Value = v; Save(); });
            fs.CreateBool("Jam Popup", Color.white, Popup.Value, v => { Popup.Value = v; Save(); });
        }

        /// <summary>
        /// Local guns' jam state, keyed by GetInstanceID and emptied on level load.
        /// </summary>
        private static readonly Dictionary<int, GunState> _guns = new Dictionary<int, GunState>();

        // Stuck meshes shown on other players' guns, keyed by the gun's instance id.
        private static readonly Dictionary<int, List<GameObject>> _remoteStuck = new Dictionary<int, List<GameObject>>();

        private class GunState
        {
            public JamType Jam = JamType.None;
            /// <summary>
            /// LastShot is in Time.time seconds. Heat starts at 0, so a first shot always leaves it
            /// at 1.
            /// </summary>
            public float Heat, LastShot;
            public bool ChamberedBeforeRack, NextIsDud;
            public readonly List<GameObject> Stuck = new List<GameObject>();
        }
    }

    internal static class GunFirePatch
    {
        static bool Prefix(Gun __instance)
        {
            // If the jam logic throws, the shot is allowed.
            try { return GunJamMod.BeforeFire(__instance); } catch { return true; }
        }
    }

    internal static class GunSlidePullPatch
    {
        static void Prefix(Gun __instance)
        {
            try { GunJamMod.BeforeRack(__instance); } catch { }
        }
    }

    internal static class GunSlideReturnPatch
    {
        static void Postfix(Gun __instance)
        {
            try { GunJamMod.AfterRackReturn(__instance); } catch { }
        }
    }
}
