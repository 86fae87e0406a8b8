/*
 * Gives the clones recorded by the Timeline mod physical bodies, keyed by avatar instance ID, and
 * keeps that dictionary in step with the scene. Preferences are created in OnInitializeMelon.
 * OnLateInitializeMelon then detects the Timeline assembly and builds the menu. Until that check
 * sets _timelineLoaded, every hook skips its Timeline work. OnUpdate runs ragdoll drag, fists and
 * recording every frame, and rescans clone avatars every half second. A gun-fire hook raycasts
 * each shot to find a CloneHitbox, and a level-load hook clears every cache.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.XR;
using Selvetor;
using MelonLoader;
using Il2CppInterop.Runtime;

namespace TimelineClones
{
    /// <summary>
    /// All state is static, so the hooks, the menu callbacks and the other classes that call
    /// CollectBodies or HasBodies share one set of bodies and settings.
    /// </summary>
    public class ClonesMod : SelvetorModule
    {
        public override string Name => "Timeline Clones";

        /// <summary>
        /// Assigned in OnInitializeMelon; any use before that finds it null.
        /// </summary>
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// Entries are read at each use rather than copied, so a menu change takes effect on the
        /// next frame or scan.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> Blood;
        internal static MelonPreferences_Entry<bool> StabSticking;
        internal static MelonPreferences_Entry<bool> CollideWithYou;
        internal static MelonPreferences_Entry<bool> IgnoreVehicles;
        internal static MelonPreferences_Entry<bool> OptimizeRendering;
        internal static MelonPreferences_Entry<bool> RagdollDrag;
        internal static MelonPreferences_Entry<bool> GrabStanding;
        internal static MelonPreferences_Entry<bool> MeleeCombat;
        internal static MelonPreferences_Entry<float> PunchesToKill;
        internal static MelonPreferences_Entry<float> MeleeHitsToKill;
        internal static MelonPreferences_Entry<float> BloodAmount;
        /// <summary>
        /// Stiffness values are percentages from 0 to 100, which the menu moves in steps of 10; all
        /// seven default to 0.
        /// </summary>
        internal static MelonPreferences_Entry<float> StiffWhole, StiffHead, StiffSpine,
            StiffLeftArm, StiffRightArm, StiffLeftLeg, StiffRightLeg;
        internal static MelonPreferences_Entry<bool> Gore, RegrowLimbs;
        internal static MelonPreferences_Entry<float> RegrowSeconds;

        /// <summary>
        /// Values can be null when CloneBody.Build returns null. The dead-body pass in the same
        /// scan removes such an entry, so Build is tried again half a second later.
        /// </summary>
        static readonly Dictionary<int, CloneBody> _bodies = new Dictionary<int, CloneBody>();

        // scan scratch, reused every tick
        static readonly List<Il2CppSLZ.VRMK.Avatar> _avatars = new List<Il2CppSLZ.VRMK.Avatar>();
        /// <summary>
        /// Parallel to _avatars: _ids[i] is the recorder id for _avatars[i], and both are filled by
        /// the same call.
        /// </summary>
        static readonly List<ushort> _ids = new List<ushort>();
        /// <summary>
        /// Rebuilt every frame from _bodies so the per-frame systems get a plain list.
        /// </summary>
        static readonly List<CloneBody> _live = new List<CloneBody>();
        /// <summary>
        /// Keys are gathered first and removed afterwards, because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        static readonly List<int> _dead = new List<int>();

        /// <summary>Live bodies, for the ragdoll hit/stab redirect.</summary>
        internal static void CollectBodies(List<CloneBody> into)
        {
            // The caller's list is emptied first. Bodies whose Avatar is already destroyed are
            // skipped even though they stay in _bodies until the next scan.
            into.Clear();
            foreach (var b in _bodies.Values)
                if (b != null && b.Avatar != null) into.Add(b);
        }

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("TimelineClones");
            Enabled = _prefs.CreateEntry("Enabled", true, "Give Timeline clones bodies");
            Blood = _prefs.CreateEntry("Blood", true, "Blood on hits");
            BloodAmount = _prefs.CreateEntry("BloodAmount", 1f, "Blood amount");
            StabSticking = _prefs.CreateEntry("StabSticking", true, "Knives stick into clones");
            CollideWithYou = _prefs.CreateEntry("CollideWithYou", false,
                "Clones physically block you");
            IgnoreVehicles = _prefs.CreateEntry("IgnoreVehicles", true, "Cars pass through clones");
            OptimizeRendering = _prefs.CreateEntry("OptimizeRendering", true,
                "Lighter clone rendering");
            RagdollDrag = _prefs.CreateEntry("RagdollDrag", true, "Grab and drag ragdolled clones");
            GrabStanding = _prefs.CreateEntry("GrabStanding", false,
                "Also grab clones that are standing (ragdolls them)");
            MeleeCombat = _prefs.CreateEntry("FistMeleeCombat", false,
                "Punches and melee hits can kill clones");
            PunchesToKill = _prefs.CreateEntry("PunchesToKill", 5f, "Punches to ragdoll a clone");
            MeleeHitsToKill = _prefs.CreateEntry("MeleeHitsToKill", 3f,
                "Melee hits to ragdoll a clone");
            StiffWhole = _prefs.CreateEntry("StiffWholeBody", 0f, "Ragdoll stiffness, whole body (0-100%)");
            StiffHead = _prefs.CreateEntry("StiffHead", 0f, "Ragdoll stiffness, head/neck (0-100%)");
            StiffSpine = _prefs.CreateEntry("StiffSpine", 0f, "Ragdoll stiffness, spine (0-100%)");
            StiffLeftArm = _prefs.CreateEntry("StiffLeftArm", 0f, "Ragdoll stiffness, left arm (0-100%)");
            StiffRightArm = _prefs.CreateEntry("StiffRightArm", 0f, "Ragdoll stiffness, right arm (0-100%)");
            StiffLeftLeg = _prefs.CreateEntry("StiffLeftLeg", 0f, "Ragdoll stiffness, left leg (0-100%)");
            StiffRightLeg = _prefs.CreateEntry("StiffRightLeg", 0f, "Ragdoll stiffness, right leg (0-100%)");
            Gore = _prefs.CreateEntry("Gore", true, "Limbs and heads can come off");
            RegrowLimbs = _prefs.CreateEntry("RegrowLimbs", true, "Lost limbs grow back");
            RegrowSeconds = _prefs.CreateEntry("RegrowSeconds", 30f, "Seconds until lost limbs grow back");
            // Registers CloneHitbox with IL2CPP so it can be looked up as a component, as
            // OnGunFired does with Il2CppType.Of<CloneHitbox>().
            ClassInjector.RegisterTypeInIl2Cpp<CloneHitbox>();

            Hooking.OnLevelLoaded += (_) =>
            {
                // Entries are dropped without Destroy, since the previous level's objects go away
                // with the level.
                _bodies.Clear();
                CloneBody.ResetLevelCaches();
                BloodFx.Clear();
                TimelineClones.RagdollDrag.Clear();
                // Only with Timeline present; RagdollTimeline and CloneGuns name Timeline's types,
                // so they can't be touched when the assembly is missing.
                if (_timelineLoaded) { RagdollTimeline.Clear(); ClearGuns(); }
            };
            Hooking.OnPostFireGun += OnGunFired;
        }

        /// <summary>
        /// False until OnLateInitializeMelon runs, so a level load or gun shot before then skips
        /// the Timeline parts.
        /// </summary>
        static bool _timelineLoaded;

        public override void OnLateInitializeMelon()
        {
            // Matches the exact simple assembly name "Timeline"; an assembly under any other name
            // counts as missing.
            _timelineLoaded = System.Linq.Enumerable.Any(
                System.AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name == "Timeline");
            if (!_timelineLoaded)
                Log.Warning("Timeline isn't installed — Timeline Clones does nothing without it.");
            else
            {
                // Both run in one try, so if Install throws, Register is skipped. _timelineLoaded
                // stays true, so OnUpdate still calls BloodTimeline.Tick.
                try { RagdollTimeline.Install(HarmonyInstance); BloodTimeline.Register(); }
                catch (System.Exception e) { Log.Warning("Ragdoll drag recording unavailable: " + e.Message); }
            }
            // The menu is built whether or not Timeline is present.
            CreateMenu();
        }

        /// <summary>
        /// Next scan times, in Time.time seconds.
        /// </summary>
        static float _nextScan, _nextVehicleScan;

        /// <summary>True exactly when OnUpdate runs the ragdoll drag for the clones' bodies.</summary>
        internal static bool HasBodies => _timelineLoaded && Enabled.Value && _bodies.Count > 0;

        /// <summary>A live blood event, recorded into the Timeline take.</summary>
        internal static void OnBlood(Vector3 point, Vector3 dir, Vector3 normal, float amount)
        {
            if (_timelineLoaded) BloodTimeline.Record(point, dir, normal, amount);
        }

        /// <summary>
        /// The drag, fists and recording part runs every frame. The avatar scan below runs at most
        /// every 0.5 s.
        /// </summary>
        public override void OnUpdate()
        {
            if (!_timelineLoaded) return;
            BloodTimeline.Tick();

            if (Enabled.Value && _bodies.Count > 0)
            {
                try
                {
                    _live.Clear();
                    // Unlike CollectBodies, this keeps bodies whose Avatar has been destroyed;
                    // they drop out at the next scan.
                    foreach (var b in _bodies.Values) if (b != null) _live.Add(b);
                    // Fully qualified because this class has a preference field with the same
                    // name.
                    TimelineClones.RagdollDrag.Update(_live);
                    CloneFists.Update(_live);
                    RagdollTimeline.Tick();
                }
                catch (System.Exception e) { Log.Warning("Ragdoll drag failed: " + e.Message); }
            }

            // Example: at Time.time 10.2 with _nextScan 10.5 this returns; at 10.5 the scan runs
            // and sets _nextScan to 11.0.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.5f;
            try
            {
                if (!Enabled.Value)
                {
                    // Disabling from the menu already removes bodies; this catches a value that
                    // changed some other way.
                    if (_bodies.Count > 0) RemoveAll();
                    return;
                }

                TimelineAccess.CollectCloneAvatars(_avatars, _ids);
                for (int i = 0; i < _avatars.Count; i++)
                {
                    var avatar = _avatars[i];
                    // Existing bodies are reused by instance ID, so Build runs only for avatars
                    // not seen before.
                    int key = avatar.GetInstanceID();
                    if (!_bodies.TryGetValue(key, out var body))
                    {
                        body = CloneBody.Build(avatar);
                        _bodies[key] = body;
                    }
                    // The recorder id is rewritten on every scan, so a body follows its avatar's
                    // current id.
                    if (body != null) body.RecorderId = _ids[i];
                }

                // drop bodies whose avatar is gone
                _dead.Clear();
                foreach (var kv in _bodies)
                    if (kv.Value == null || kv.Value.Avatar == null) _dead.Add(kv.Key);
                foreach (var k in _dead) _bodies.Remove(k);

                // A separate 3 s throttle: a body built between vehicle scans can wait up to 3
                // seconds before it ignores cars.
                if (IgnoreVehicles.Value && Time.time >= _nextVehicleScan && _bodies.Count > 0)
                {
                    _nextVehicleScan = Time.time + 3f;
                    ScanVehicles();
                }
            }
            catch (System.Exception e) { Log.Warning("Clone scan failed: " + e.Message); }
        }

        private static void ScanVehicles()
        {
            // Each seat's parent Rigidbody is passed to every body. Several seats on one car
            // repeat the call with the same Rigidbody.
            foreach (var seat in Object.FindObjectsOfType<Seat>())
            {
                var rb = seat != null ? seat.GetComponentInParent<Rigidbody>() : null;
                if (rb == null) continue;
                foreach (var c in _bodies.Values) c?.IgnoreVehicle(rb);
            }
        }

        private static void RemoveAll()
        {
            // Each body is destroyed before the dictionary is emptied; the next enabled scan
            // builds them again.
            foreach (var c in _bodies.Values) c?.Destroy();
            _bodies.Clear();
        }

        // Gun fires: raycast it and hit whatever is there. Only shots pay this.
        static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.RaycastHit> _hits;

        private static void OnGunFired(Gun gun)
        {
            if (!_timelineLoaded) return;
            if (!Enabled.Value || _bodies.Count == 0 || gun == null || gun.firePointTransform == null) return;
            try
            {
                var origin = gun.firePointTransform.position;
                var dir = gun.firePointTransform.forward;
                _hits ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(16);
                // Range 300 units. The mask leaves out layer 2, Unity's Ignore Raycast layer, and
                // triggers are ignored.
                int n = UnityEngine.Physics.RaycastNonAlloc(origin, dir, _hits, 300f, ~(1 << 2), QueryTriggerInteraction.Ignore);
                // RaycastNonAlloc does not sort its results, so the loop keeps the nearest hit.
                // Colliders under the firing gun are skipped so a shot is not stopped by the gun
                // itself.
                RaycastHit best = default;
                float bestT = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    var h = _hits[i];
                    if (h.collider == null || h.distance >= bestT) continue;
                    if (h.collider.GetComponentInParent<Gun>() == gun) continue;   // the gun itself
                    bestT = h.distance;
                    best = h;
                }
                // A default RaycastHit has a null collider, meaning nothing usable was hit.
                if (best.collider == null) return;

                // Only the nearest hit counts, so a wall in front of a clone stops the shot from
                // reaching it.
                var hb = best.collider.GetComponent(Il2CppType.Of<CloneHitbox>());
                var box = hb != null ? hb.TryCast<CloneHitbox>() : null;
                if (box == null) return;

                // Blood is sprayed at strength 1.3 before damage is applied at 1.
                BloodFx.Hit(best.point, dir, best.normal, 1.3f);
                CloneDamage.Shot(box, dir, best.point, 1f);
            }
            catch (System.Exception e) { Log.Warning("Shot check failed: " + e.Message); }
        }

        internal static void OnCloneDied(CloneBody body)
        {
            if (!_timelineLoaded) return;
            // Exceptions are logged and dropped so a failed weapon drop cannot break the death
            // handling that called this.
            try { DropGuns(body); } catch (System.Exception e) { Log.Warning("Dropping a dead clone's weapon failed: " + e.Message); }
        }

        internal static void OnCloneRevived(CloneBody body)
        {
            if (!_timelineLoaded) return;
            try { ReturnGuns(body); } catch (System.Exception e) { Log.Warning("Giving a clone its weapon back failed: " + e.Message); }
        }

        // ---- guns the clones are holding ----
        // When a clone dies, the weapon it had in hand becomes a loose object.
        // Kept in its own file — it patches Timeline's recorders.
        private static void DropGuns(CloneBody body) => CloneGuns.OnDeath(body);
        /// <summary>
        /// These wrappers are the only places this class names CloneGuns, and each caller checks
        /// _timelineLoaded first.
        /// </summary>
        private static void ReturnGuns(CloneBody body) => CloneGuns.OnRevive(body);
        private static void ClearGuns() => CloneGuns.Clear();

        /// <summary>
        /// Writes the category to file after every menu change.
        /// </summary>
        private static void Save() => _prefs.SaveToFile(false);

        private static void CreateMenu()
        {
            var page = Selvetor.IxvaVel.Menu.CreatePage("Timeline Clones", new Color(0.85f, 0.1f, 0.1f), 0, true);
            page.CreateBool("Enabled", Color.white, Enabled.Value, v =>
            {
                Enabled.Value = v; Save();
                // Turning off destroys the bodies at once instead of waiting for the next scan.
                if (!v) RemoveAll();
            });
            page.CreateBool("Blood", Color.white, Blood.Value, v => { Blood.Value = v; Save(); });
            // Slider from 0.25 to 3 in steps of 0.25.
            page.CreateFloat("Blood Amount", Color.white, BloodAmount.Value, 0.25f, 0.25f, 3f,
                v => { BloodAmount.Value = v; Save(); });
            page.CreateBool("Stab Sticking", Color.white, StabSticking.Value,
                v => { StabSticking.Value = v; Save(); });
            page.CreateBool("Clones Block You", Color.white, CollideWithYou.Value,
                v => { CollideWithYou.Value = v; Save(); RemoveAll(); });
            page.CreateBool("Cars Pass Through", Color.white, IgnoreVehicles.Value,
                v => { IgnoreVehicles.Value = v; Save(); });
            page.CreateBool("Optimize Clones", Color.white, OptimizeRendering.Value,
                v => { OptimizeRendering.Value = v; Save(); });
            page.CreateBool("Drag Ragdolled Clones", Color.white, RagdollDrag.Value,
                v => { RagdollDrag.Value = v; Save(); });
            page.CreateBool("Grab Standing Clones Too", Color.white, GrabStanding.Value,
                v => { GrabStanding.Value = v; Save(); });
            // wipes the clones' own blood — immediate, not a toggle
            page.CreateFunction("Clear Blood", Color.yellow, BloodFx.Clear);

            var melee = page.CreatePage("Fist & Melee Combat", new Color(1f, 0.35f, 0.35f), 0, true);
            melee.CreateBool("Fist & Melee Combat", Color.white, MeleeCombat.Value,
                v => { MeleeCombat.Value = v; Save(); });
            // Stored values are rounded to whole hits: 4.6 is saved as 5.
            melee.CreateFloat("Punches To Ragdoll", Color.white, PunchesToKill.Value, 1f, 1f, 20f,
                v => { PunchesToKill.Value = UnityEngine.Mathf.Round(v); Save(); });
            melee.CreateFloat("Melee Hits To Ragdoll", Color.white, MeleeHitsToKill.Value, 1f, 1f, 20f,
                v => { MeleeHitsToKill.Value = UnityEngine.Mathf.Round(v); Save(); });

            var stiff = page.CreatePage("Ragdoll Stiffness", new Color(1f, 0.6f, 0.2f), 0, true);
            // Each tuple pairs a menu label with its entry, and Stiff builds one slider per pair.
            foreach (var (n, e) in new[] {
                ("Whole Body %", StiffWhole), ("Head %", StiffHead), ("Spine %", StiffSpine),
                ("Left Arm %", StiffLeftArm), ("Right Arm %", StiffRightArm),
                ("Left Leg %", StiffLeftLeg), ("Right Leg %", StiffRightLeg)})
                Stiff(stiff, n, e);
            // Sets all seven values to 0, saves once, then refreshes stiffness once.
            stiff.CreateFunction("All Floppy (reset)", Color.yellow, () =>
            {
                foreach (var e in new[] { StiffWhole, StiffHead, StiffSpine, StiffLeftArm,
                    StiffRightArm, StiffLeftLeg, StiffRightLeg }) e.Value = 0f;
                Save(); TimelineClones.RagdollDrag.RefreshStiffness();
            });
        }

        /// <summary>
        /// Slider from 0 to 100 in steps of 10. Each change saves and refreshes stiffness, so
        /// clones already ragdolled pick up the new value.
        /// </summary>
        private static void Stiff(BoneLib.BoneMenu.Page page, string name,
                                  MelonPreferences_Entry<float> entry)
        {
            page.CreateFloat(name, Color.white, entry.Value, 10f, 0f, 100f,
                v => { entry.Value = v; Save(); TimelineClones.RagdollDrag.RefreshStiffness(); });
        }
    }
}
