/*
 * Runs a set of game feature modules inside one MelonLoader mod. It creates each module, passes
 * MelonLoader's lifecycle and frame callbacks on to it, and keeps one module's exceptions away
 * from the others. Startup checks for other copies of itself, for missing side parts and for
 * separately installed versions of each feature. It skips any module that collides with one of
 * those or that CrashGuard reports as off. Late initialization builds the BoneMenu page that
 * module pages go under, and a check after each level load restores its button if it disappeared.
 * The _disabled flag, set during startup, stops the late-start and per-frame callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Selvetor
{
    public class IxvaVel : MelonLoader.MelonMod
    {
        /// <summary>
        /// Assigned in both early and normal initialization; Step uses a null-conditional call, so
        /// logging before the first assignment does nothing.
        /// </summary>
        internal static MelonLoader.MelonLogger.Instance Log;
        internal const string Title = "IxvaVel";
        internal const string Version = "2.31.0";

        /// <summary>
        /// Holds only the modules that were constructed without throwing, in Create order, which is
        /// also the order Run calls them.
        /// </summary>
        private readonly List<SelvetorModule> _modules = new List<SelvetorModule>();
        /// <summary>
        /// Labels of features whose separate mod was found; they are listed in a popup during late
        /// initialization.
        /// </summary>
        private readonly List<string> _oldDlls = new List<string>();
        /// <summary>
        /// Modules that already reported a frame-time error; HashSet.Add returns false for repeats,
        /// so each module reports at most one.
        /// </summary>
        private readonly HashSet<SelvetorModule> _warned = new HashSet<SelvetorModule>();
        /// <summary>
        /// _disabled is set when Dedupe marks this copy outdated, and _incomplete when
        /// SideParts.Check yields a missing part, which stops module creation.
        /// </summary>
        private bool _disabled, _incomplete;
        private static bool _fusion;
        /// <summary>
        /// Real time at which EnsureMenuButton should run; 0 until a level loads, and -1 once the
        /// check has run.
        /// </summary>
        private float _nextMenuCheck;
        /// <summary>
        /// Compared with the installed version by exact string equality, so any difference, older
        /// or newer, is reported.
        /// </summary>
        private const string BuiltForFusion = "1.14.2";
        private const string BuiltForTimeline = "0.5.2";

        // Modules in the order their settings pages appear
        private static System.Collections.Generic.IEnumerable<(Func<SelvetorModule> make, string melon)> Create()
        {
            // Each label is matched against other mods' names and forms the "module:" crash-guard
            // key; constructors run lazily, only when the loop reaches them.
            yield return (() => new Sling.SlingMod(), "Sling");
            yield return (() => new FpvDrone.DroneMod(), "FPV Drones");
            yield return (() => new Grapple.GrappleMod(), "Grapple");
            yield return (() => new TimelineClones.ClonesMod(), "Timeline Clones");
            yield return (() => new GunJam.GunJamMod(), "Gun Jamming");
            yield return (() => new AC130.AC130Mod(), "AC-130");
            yield return (() => new Heli.HeliMod(), "Helicopter");
            yield return (() => new Cram.CramMod(), "C-RAM");
            yield return (() => new NoNpcs.NoNpcsMod(), "No NPCs");
            yield return (() => new AirRack.AirRackMod(), "Air Racking");
            yield return (() => new RagdollReload.RagdollReloadMod(), "Selvetor Ragdoll Reload");
            yield return (() => new Flyby.FlybyMod(), "Bullet Flyby");
            yield return (() => new NightVision.NightVisionMod(), "Night Vision");
            yield return (() => new Crouch.KneelMod(), "Crouch Pose");
            yield return (() => new Nuke.NukeMod(), "Nuke Phone");
            yield return (() => new PlayerGore.PlayerGoreMod(), "Player Gore");
            yield return (() => new LensFx.LensFxMod(), "Lens FX");
            yield return (() => new Weather.WeatherSyncMod(), "Weather Sync");
            yield return (() => new TacLight.TacLightMod(), "Tactical Light");
            yield return (() => new MenuManager.MenuManagerMod(), "Menu Manager");
        }

        public override void OnEarlyInitializeMelon()
        {
            Log = LoggerInstance;
            // Dedupe.Run is called again in OnInitializeMelon, so a failure here only logs a
            // warning.
            try { Dedupe.Run(this); } catch (Exception e) { Log.Warning("Duplicate check failed: " + e.Message); }
        }

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            Step("start (MelonLoader " + SafeMlVersion() + ", " + (IsQuest() ? "Quest" : "PC") + ")");
            try { Dedupe.Run(this); } catch { }
            if (Dedupe.SelfOutdated)
            {
                _disabled = true;
                Log.Warning("Another copy of IxvaVel runs instead of this one (see the problem panel).");
                return;
            }
            // ToList copies the matching melons before any Unregister call, and each unregister
            // failure is ignored.
            foreach (var m in MelonMod.RegisteredMelons.Where(m => m != this && m.Info.Name == Title).ToList())
                try { m.Unregister("replaced by IxvaVel " + Info.Version); } catch { }
            Step("crash guard");
            CrashGuard.Start(Info.Version);
            // Every missing part sets _incomplete, which breaks the module loop before any module
            // is created, while patches and diagnostics still start.
            foreach (var miss in SideParts.Check())
            {
                _incomplete = true;
                Log.Error(miss);
                Diagnostics.Report("Install", miss + " IxvaVel stays off until then.");
            }
            Patches.Init(HarmonyInstance);
            Diagnostics.CheckStartup(this);
            // Decided once, here; it gates FusionUpdate and FusionLevelLoaded for the whole
            // session.
            _fusion = MelonMod.RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            CheckVersion("LabFusion", BuiltForFusion, "Fusion", "Multiplayer sync may break. Everyone should use the same LabFusion.");
            CheckVersion("Timeline", BuiltForTimeline, "Timeline", "Timeline features may break.");
            try
            {
                // If subscribing throws, only a report is made, and the delayed menu check is
                // never scheduled because _nextMenuCheck is set only in the loaded handler.
                Hooking.OnLevelLoading += info => { Step($"loading level: {info.title} ({info.barcode})"); CrashGuard.NoteLevel("loading map " + info.title); };
                Hooking.OnLevelLoaded += info =>
                {
                    Step($"level loaded: {info.title} ({info.barcode})");
                    CrashGuard.NoteLevel("in map " + info.title);
                    Diagnostics.OnLevelLoaded();
                    // For example, a level loaded at 120.0 seconds triggers the check on the first
                    // OnUpdate at or after 124.0.
                    _nextMenuCheck = Time.realtimeSinceStartup + 4f;
                    if (_fusion) FusionLevelLoaded();
                };
            }
            catch (Exception e) { Diagnostics.Report("BoneLib", "Couldn't hook level loading (BoneLib version?): " + e.Message); }

            // Collects the names of the other registered melons plus the melons from loaded
            // assemblies, skipping this mod and same-titled copies; the set collapses duplicates.
            var other = new HashSet<string>(MelonMod.RegisteredMelons
                .Where(m => m != this).Select(m => m.Info.Name));
            try
            {
                foreach (var asm in MelonAssembly.LoadedAssemblies)
                    foreach (var mm in asm.LoadedMelons)
                        if (mm != this && mm.Info.Name != Title) other.Add(mm.Info.Name);
            }
            catch { }
            Log.Msg($"Other mods MelonLoader loaded ({other.Count}): {string.Join(", ", other)}");

            foreach (var p in Dedupe.Problems) Diagnostics.Report("Install", p);

            // Safe mode and _incomplete end the loop entirely, while a conflict or a crash-guard
            // entry skips only that feature.
            foreach (var item in Create())
            {
                if (CrashGuard.SafeMode.Value) break;
                var make = item.make;
                var melon = item.melon;
                if (_incomplete) break;
                // For example, if a mod named "Grapple" is loaded, GrappleMod is never constructed
                // and "Grapple" joins _oldDlls.
                if (other.Contains(melon))
                {   // a separate mod is also installed: never run two copies
                    _oldDlls.Add(melon);
                    Log.Warning("The old separate \"" + melon + "\" mod is installed: IxvaVel skips its copy. Delete the old DLL from Mods.");
                    Diagnostics.Report("Conflict", "Old \"" + melon + "\" mod is installed alongside IxvaVel. Delete its DLL from Mods.");
                    continue;
                }
                if (CrashGuard.IsOff("module:" + melon))
                { Log.Warning(melon + " is off: the game crashed while it was starting last time."); continue; }
                try
                {
                    // The stage is marked before construction, so a crash inside the constructor
                    // falls under this module's key.
                    CrashGuard.Stage("module:" + melon);
                    Step("create " + melon);
                    var m = make();
                    // When a module's own Name differs from its label, it is also checked under
                    // that key and dropped silently if off.
                    if (m.Name != melon && CrashGuard.IsOff("module:" + m.Name)) continue;
                    // MelonLoader brackets the logger name, so each line is tagged as "[IxvaVel]
                    // [Name]".
                    m.LoggerInstance = new MelonLoader.MelonLogger.Instance("IxvaVel] [" + m.Name);
                    // Every module shares the host's single Harmony instance.
                    m.HarmonyInstance = HarmonyInstance;
                    _modules.Add(m);
                }
                catch (Exception e) { Log.Error($"Couldn't create {melon}: {e}"); Diagnostics.Report(melon, "Couldn't load: " + e.Message); }
            }

            // A label makes Run mark a stage and report every failure; a module that throws here
            // stays in _modules and still receives frame callbacks.
            Run(m => m.OnInitializeMelon(), "start");
            CrashGuard.Stage("starting");
            Step("started");
        }

        /// <summary>
        /// Reports only when the mod is installed with a different version; an absent mod or any
        /// exception produces nothing.
        /// </summary>
        private static void CheckVersion(string melon, string builtFor, string label, string effect)
        {
            try
            {
                var m = MelonMod.RegisteredMelons.FirstOrDefault(x => x.Info.Name == melon);
                if (m != null && m.Info.Version != builtFor)
                    Diagnostics.Report(label, $"{melon} {m.Info.Version} is installed; IxvaVel was made for {builtFor}. {effect}");
            }
            catch { }
        }

        internal static void Step(string what) { try { Log?.Msg("[startup] " + what); } catch { } }
        private static string SafeMlVersion() { try { return MelonLoader.BuildInfo.Version; } catch { return "?"; } }
        private static bool IsQuest() { try { return Application.platform == RuntimePlatform.Android; } catch { return false; } }

        private static void FusionUpdate() => SafeRelay.Update();
        private static void FusionLevelLoaded() => SafeRelay.OnLevelLoaded();

        // "IxvaVel" main menu button; module pages go under it
        private static Page _menu;
        /// <summary>
        /// When no own page exists, this returns Page.Root, so module pages land on the main
        /// BoneMenu.
        /// </summary>
        internal static Page Menu => _menu ?? Page.Root;

        public override void OnLateInitializeMelon()
        {
            if (_disabled) return;
            Step("menu");
            // Runs before the modules' late start, so Menu already points at the IxvaVel page when
            // modules add their pages.
            CreateMenu();
            Run(m => m.OnLateInitializeMelon(), "late start");
            CrashGuard.Stage("loading");
            Step("ready");
            Diagnostics.CreatePage(Menu);
            try
            {
                Menu.CreateBool("Safe Mode (next launch)", new Color(1f, 0.5f, 0.3f), CrashGuard.SafeMode.Value, CrashGuard.SetSafeMode);
                // The re-enable button appears only when something is switched off or safe mode is
                // on.
                if (CrashGuard.AnyOff || CrashGuard.SafeMode.Value)
                    Menu.CreateFunction("Turn Everything Back On (next launch)", Color.Lerp(Color.white, Color.green, 0.5f), CrashGuard.TurnEverythingBackOn);
            }
            catch { }
            if (_oldDlls.Count > 0)
            {
                try
                {
                    Notifier.Send(new Notification
                    {
                        Title = Title,
                        Message = "Old mods still installed: " + string.Join(", ", _oldDlls) + ". Delete their DLLs from Mods.",
                        PopupLength = 8f, ShowTitleOnPopup = true
                    });
                }
                catch { }
            }
        }

        private static void CreateMenu()
        {
            Color color = new Color(1f, 0.85f, 0.2f);
            // Returns on success; any exception falls through to the reflection attempt below.
            try { _menu = Page.Root.CreatePage(Title, color, 0); return; }
            catch (Exception e)
            {
                Log.Warning("Menu (normal way) failed: " + e.Message);
                Diagnostics.Report("BoneLib", $"Couldn't make the IxvaVel menu button ({e.GetType().Name}). Update BoneLib to {Diagnostics.MinBoneLib}+.");
            }
            // fall back to finding CreatePage by its parameter types and invoking it
            try
            {
                // Takes the first public CreatePage whose first two parameters are string and
                // Color, whatever parameters follow.
                var cp = typeof(Page).GetMethods().FirstOrDefault(x => x.Name == "CreatePage"
                    && x.GetParameters().Length >= 2 && x.GetParameters()[0].ParameterType == typeof(string)
                    && x.GetParameters()[1].ParameterType == typeof(Color));
                if (cp != null)
                {
                    // Title and color fill the first two slots, each later parameter gets its
                    // declared default, and a parameter without a default gets null.
                    var args = cp.GetParameters().Select((p, i) =>
                        i == 0 ? (object)Title : i == 1 ? (object)color : (p.HasDefaultValue ? p.DefaultValue : null)).ToArray();
                    // A result that isn't a Page, or no matching method, leaves _menu null with no
                    // further report.
                    _menu = cp.Invoke(Page.Root, args) as Page;
                }
            }
            catch (Exception e2)
            {
                Log.Warning("Menu (simple way) failed, mod pages go on the main menu: " + e2.Message);
                Diagnostics.Report("BoneLib", "The IxvaVel button couldn't be made; the mod pages are on the main BoneMenu instead.");
            }
        }

        // some mods rebuild the main page; put the button back if it vanished
        private static void EnsureMenuButton()
        {
            // With no page of its own there is nothing to restore.
            if (_menu == null) return;
            try
            {
                var root = Page.Root;
                var pages = new List<Page> { root };
                pages.AddRange(root.IndexPages);
                foreach (var p in pages)
                    foreach (var e in p.Elements)
                        if (e is PageLinkElement pl && pl.ElementName == Title) return;
                // Links the same Page object again, so the module pages under it stay intact.
                root.CreatePageLink(_menu);
                Diagnostics.Report("Menu", "The IxvaVel button was removed by another mod (a menu manager?). It has been put back.");
            }
            catch { }
        }

        public override void OnUpdate()
        {
            if (_disabled) return;
            if (_fusion) try { FusionUpdate(); } catch { }
            // A null label makes errors report once per module through _warned, with no stage
            // marking.
            Run(m => m.OnUpdate(), null);
            try { NavLights.Tick(); } catch { }
            try { Patches.Update(); } catch { }
            try { Diagnostics.Update(); } catch { }
            try { CrashGuard.Update(); } catch { }
            try { MenuSafe.Update(); } catch { }
            if (_nextMenuCheck > 0 && Time.realtimeSinceStartup >= _nextMenuCheck)
            {
                // Resetting to -1 makes the check run once per level load.
                _nextMenuCheck = -1f;
                EnsureMenuButton();
            }
        }

        public override void OnFixedUpdate()
        {
            if (!_disabled) Run(m => m.OnFixedUpdate(), null);
        }

        public override void OnApplicationQuit()
        {
            // Runs even when _disabled is set.
            try { CrashGuard.CleanExit(); } catch { }
        }

        public override void OnLateUpdate()
        {
            if (!_disabled) Run(m => m.OnLateUpdate(), null);
        }

        // exception in one module never stops the rest or Unity
        private void Run(Action<SelvetorModule> call, string what)
        {
            foreach (var m in _modules)
            {
                // Per-frame calls pass null, so they neither mark stages nor write startup lines.
                if (what != null) { CrashGuard.Stage("module:" + m.Name); Step(what + " " + m.Name); }
                try { call(m); }
                catch (Exception e)
                {
                    // For example, a module that throws in OnUpdate every frame reports only its
                    // first error for the rest of the session, even if later ones differ in type.
                    if (what != null) { Log.Error($"{m.Name} failed to {what}: {e}"); Diagnostics.Report(m.Name, $"Failed to {what}: {e.GetType().Name}: {e.Message}"); }
                    else if (_warned.Add(m)) { Log.Error($"{m.Name} error: {e}"); Diagnostics.Report(m.Name, "Error while playing: " + e.GetType().Name + ": " + e.Message); }
                }
            }
        }
    }

    /// <summary>
    /// Base for every feature module, with the same hooks as MelonMod; the host sets LoggerInstance
    /// and HarmonyInstance after construction, so both are unset inside a constructor.
    /// </summary>
    public abstract class SelvetorModule
    {
        /// <summary>
        /// Used for the crash-guard key, the log tag and diagnostics reports, and may differ from
        /// the label in Create.
        /// </summary>
        public abstract string Name { get; }
        public MelonLoader.MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public static IReadOnlyList<MelonLoader.MelonBase> RegisteredMelons => MelonLoader.MelonBase.RegisteredMelons;
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }
}
