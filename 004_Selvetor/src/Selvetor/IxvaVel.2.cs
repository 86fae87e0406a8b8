using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;

namespace Selvetor
{
    /// <summary>
    /// IxvaVel. Holds all the module mods inside one mod, so the player downloads
    /// one file instead of many. Every module works on its own: one module crashing won't
    /// stop the rest. Works with BoneMenu (from BoneLib).
    /// </summary>
    public class IxvaVel : MelonMod
    {
        internal static MelonLogger.Instance Log;

        // set when another copy of IxvaVel is running: those play and this one stays quiet
        bool _disabled, _incomplete;
        static bool _fusion;

        /// <summary>One factory per module, paired with the name of its old separate mod</summary>
        static IEnumerable<(Func<SelvetorModule> Create, string Name)> Create()
        {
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
            yield return (() => new MenuManager.MenuManagerMod(), "Menu Manager");
        }

        /// <summary>
        /// Runs before OnInitializeMelon of any mod, so duplicates are stopped before they start
        /// anything.
        /// </summary>
        public override void OnEarlyInitializeMelon()
        {
            Log = LoggerInstance;
            // stop own duplicates now so their own early start doesn't run after ours
            try { Dedupe.Run(this); } catch (Exception e) { Log.Warning("Duplicate check failed: " + e.Message); }
        }

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;

            // Step uses Log, which has to be set first. It only logs and never throws.
            Step("start (MelonLoader " + SafeMlVersion() + ", " + (IsQuest() ? "Quest" : "PC") + ")");

            // stop own duplicates again, in case the early pass didn't catch
            try { Dedupe.Run(this); } catch { }
            // This copy lost the duplicate check, so it sets _disabled and returns before the
            // crash guard, patches or modules start. Every later callback checks _disabled and
            // does nothing.
            if (Dedupe.SelfOutdated)
            {
                _disabled = true;
                Log.Warning("Another copy of IxvaVel runs instead of this one (see the problem panel).");
                return;
            }
            // hide an outdated copy: one copy, and the right one
            foreach (var m in RegisteredMelons.Where(m => m != this && m.Info.Name == "IxvaVel").ToList())
            {
                try { m.Unregister("replaced by IxvaVel " + Info.Version); } catch { }
            }

            Step("crash guard");
            CrashGuard.Start(Info.Version);
            foreach (string problem in SideParts.Check())
            {
                _incomplete = true;
                Log.Error(problem);
                Diagnostics.Report("Install", problem + " IxvaVel stays off until then.");
            }

            Patches.Init(HarmonyInstance);
            Diagnostics.CheckStartup(this);

            // Checked once at start. FusionUpdate and FusionLevelLoaded only run when LabFusion
            // was registered at this point.
            _fusion = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");

            CheckVersion("LabFusion", BuiltForFusion, "Fusion",
                         "Multiplayer sync may break. Everyone should use the same LabFusion.");
            CheckVersion("Timeline", BuiltForTimeline, "Timeline",
                         "Timeline features may break.");

            // keep track of the level loads so the map that comes right before a crash is written down.
            // OnLevelLoaded means the level is loaded and the player is in it.
            try
            {
                // Both handlers are in one try, so a BoneLib without these events loses both hooks
                // and gets a single report.
                BoneLib.Hooking.OnLevelLoading += info =>
                {
                    Step($"loading level: {info.title} ({info.barcode})");
                    CrashGuard.NoteLevel("loading map " + info.title);
                };
                BoneLib.Hooking.OnLevelLoaded += info =>
                {
                    Step($"level loaded: {info.title} ({info.barcode})");
                    CrashGuard.NoteLevel("in map " + info.title);
                    Diagnostics.OnLevelLoaded();
                    // level changes end the match and its hooks
                    if (_fusion) FusionLevelLoaded();
                };
            }
            catch (Exception e) { Diagnostics.Report("BoneLib", "Couldn't hook level loading (BoneLib version?): " + e.Message); }

            // Other mods are gathered from the registered list and also from every loaded
            // assembly, because a mod can be loaded without being registered. Copies named
            // IxvaVel are left out so they aren't taken for old separate mods.
            var other = new HashSet<string>(RegisteredMelons.Where(m => m != this).Select(m => m.Info.Name));
            try
            {
                foreach (var asm in MelonAssembly.LoadedAssemblies)
                    foreach (var mm in asm.LoadedMelons)
                        if (mm != this && mm.Info.Name != "IxvaVel") other.Add(mm.Info.Name);
            }
            catch { }
            Log.Msg($"Other mods MelonLoader loaded ({other.Count}): {string.Join(", ", other)}");

            // found copies that were not meant to run
            foreach (string d in Dedupe.Problems) Diagnostics.Report("Install", d);

            foreach (var (create, name) in Create())
            {
                // Safe mode stops all modules from being created. The lifecycle calls still run,
                // but only over the modules made before the break, which is none.
                if (CrashGuard.SafeMode.Value) break;
                // One missing side part keeps every module off, not just the one that needs it.
                if (_incomplete) break;
                // the old separate mod is installed: leave that module to it
                if (other.Contains(name))
                {
                    _oldDlls.Add(name);
                    Log.Warning($"The old separate \"{name}\" mod is installed: IxvaVel skips its copy. Delete the old DLL from Mods.");
                    Diagnostics.Report("Conflict", "Old \"" + name + "\" mod is installed alongside IxvaVel. Delete its DLL from Mods.");
                    continue;
                }
                if (CrashGuard.IsOff("module:" + name))
                {
                    Log.Warning($"{name} is off: the game crashed while it was starting last time.");
                    continue;
                }
                try
                {
                    // The stage is set before create() runs, so a hard crash during construction
                    // is pinned on this module and IsOff turns it off on the next launch.
                    CrashGuard.Stage("module:" + name);
                    Step("create " + name);
                    var module = create();
                    // a module can turn itself off (when a newer version of the mod is running)
                    if (module.Name != name && CrashGuard.IsOff("module:" + module.Name)) continue;
                    // The name is put between the brackets of the logger, so output reads like
                    // "[IxvaVel] [Sling]".
                    module.LoggerInstance = new MelonLogger.Instance("IxvaVel] [" + module.Name);
                    // Every module shares the single Harmony instance of this mod, so it is given
                    // one id.
                    module.HarmonyInstance = HarmonyInstance;
                    _modules.Add(module);
                }
                catch (Exception e)
                {
                    Log.Error($"Couldn't create {name}: {e}");
                    Diagnostics.Report(name, "Couldn't load: " + e.Message);
                }
            }

            Run(m => m.OnInitializeMelon(), "start");
            CrashGuard.Stage("starting");
            Step("started");
        }

        // "built for" versions of the dependencies
        const string BuiltForFusion = "1.14.2";
        const string BuiltForTimeline = "0.5.2";

        /// <summary>If a dependency is a different version than the one IxvaVel was built for,
        /// say so instead of crashing: mods usually still run close to their version.</summary>
        static void CheckVersion(string melon, string builtFor, string label, string effect)
        {
            try
            {
                var m = RegisteredMelons.FirstOrDefault(x => x.Info.Name == melon);
                // Compared as exact strings, so "1.14.2" and "1.14.3" both count as a mismatch. A
                // missing dependency gives no report.
                if (m != null && m.Info.Version != builtFor)
                    Diagnostics.Report(label,
                        $"{melon} {m.Info.Version} is installed; IxvaVel was made for {builtFor}. {effect}");
            }
            catch { }
        }

        internal static void Step(string what) { try { Log?.Msg("[startup] " + what); } catch { } }
        static string SafeMlVersion()
        {
            try { return MelonLoader.BuildInfo.Version; } catch { return "?"; }
        }
        static bool IsQuest()
        {
            try { return UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android; }
            catch { return false; }
        }

        /// <summary>Check on the play-together side, so this file works without it too.</summary>
        static void FusionUpdate() { SafeRelay.Update(); }
        static void FusionLevelLoaded() { SafeRelay.OnLevelLoaded(); }

        /// <summary>The page where all the IxvaVel options live, when the button was made</summary>
        internal static BoneLib.BoneMenu.Page Menu => _menu ?? BoneLib.BoneMenu.Page.Root;
        static BoneLib.BoneMenu.Page _menu;

        public override void OnLateInitializeMelon()
        {
            if (_disabled) return;
            Step("menu");
            CreateMenu();
            Run(m => m.OnLateInitializeMelon(), "late start");
            // The stage moves on from "starting" only after every module's late start has run. A
            // crash between the two stays pinned on the module that was running.
            CrashGuard.Stage("loading");
            Step("ready");
            Diagnostics.CreatePage(Menu);
            try
            {
                Menu.CreateBool("Safe Mode (next launch)", new UnityEngine.Color(1f, 0.5f, 0.3f),
                                CrashGuard.SafeMode.Value, CrashGuard.SetSafeMode);
                if (CrashGuard.AnyOff || CrashGuard.SafeMode.Value)
                    Menu.CreateFunction("Turn Everything Back On (next launch)", UnityEngine.Color.Lerp(UnityEngine.Color.white, UnityEngine.Color.green, 0.5f),
                                        CrashGuard.TurnEverythingBackOn);
            }
            catch { }

            if (_oldDlls.Count > 0)
            {
                try
                {
                    BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
                    {
                        Title = "IxvaVel",
                        Message = "Old mods still installed: " + string.Join(", ", _oldDlls) + ". Delete their DLLs from Mods.",
                        PopupLength = 8,
                        ShowTitleOnPopup = true
                    });
                }
                catch { }
            }
        }

        /// <summary>One button for everything: the options are one click deeper. If the normal
        /// CreatePage call fails, the matching CreatePage overload is looked up and called instead.</summary>
        static void CreateMenu()
        {
            var color = new UnityEngine.Color(1f, 0.85f, 0.2f);
            try
            {
                _menu = BoneLib.BoneMenu.Page.Root.CreatePage("IxvaVel", color);
                return;
            }
            catch (Exception e) { Log.Warning("Menu (normal way) failed: " + e.Message); Diagnostics.Report("BoneLib", $"Couldn't make the IxvaVel menu button ({e.GetType().Name}). Update BoneLib to {Diagnostics.MinBoneLib}+."); }

            // same page, made with whatever CreatePage this BoneLib has (the calls differ between BoneLib versions)
            try
            {
                // Picks the first CreatePage whose first two parameters are (string, Color). Each
                // later parameter gets its default value, or null when it has none. For example, a
                // third parameter that defaults to 0 is passed 0.
                var cp = typeof(BoneLib.BoneMenu.Page).GetMethods()
                         .FirstOrDefault(x => x.Name == "CreatePage" && x.GetParameters().Length >= 2
                                              && x.GetParameters()[0].ParameterType == typeof(string)
                                              && x.GetParameters()[1].ParameterType == typeof(UnityEngine.Color));
                if (cp != null)
                {
                    var args = cp.GetParameters().Select((p, i) =>
                        i == 0 ? (object)"IxvaVel" : i == 1 ? (object)color
                        : (p.HasDefaultValue ? p.DefaultValue : null)).ToArray();
                    // The "as" cast leaves _menu null if the call returns something other than a
                    // Page, and Menu then falls back to Root.
                    _menu = cp.Invoke(BoneLib.BoneMenu.Page.Root, args) as BoneLib.BoneMenu.Page;
                    return;
                }
            }
            catch (Exception e) { Log.Warning("Menu (simple way) failed, mod pages go on the main menu: " + e.Message); Diagnostics.Report("BoneLib", "The IxvaVel button couldn't be made; the mod pages are on the main BoneMenu instead."); }
        }

        // another mod (a menu manager) can pull our button off the menu. So it's put back
        // once in a while
        static void EnsureMenuButton()
        {
            // With no page of our own the options are on Root itself, so there is no link to
            // restore.
            if (_menu == null) return;
            try
            {
                var root = BoneLib.BoneMenu.Page.Root;
                var pages = new List<BoneLib.BoneMenu.Page> { root };
                // Looks at the root and its index pages, since the root can spread its links over
                // several index pages. The check is by element name only, so any link named
                // "IxvaVel" counts.
                pages.AddRange(root.IndexPages);
                foreach (var p in pages)
                    foreach (var e in p.Elements)
                        if (e is BoneLib.BoneMenu.PageLinkElement l && l.ElementName == "IxvaVel")
                            return;
                root.CreatePageLink(_menu);
                Diagnostics.Report("Menu", "The IxvaVel button was removed by another mod (a menu manager?). It has been put back.");
            }
            catch { }
        }

        float _nextMenuCheck;

        public override void OnUpdate()
        {
            if (_disabled) return;
            if (_fusion) { try { FusionUpdate(); } catch { } }
            // Run without a label, so it neither sets a crash stage nor logs a step. This keeps
            // the per-frame calls cheap.
            Run(m => m.OnUpdate());
            try { NavLights.Tick(); } catch { }
            try { Patches.Update(); } catch { }
            try { Diagnostics.Update(); } catch { }
            try { CrashGuard.Update(); } catch { }
            // realtimeSinceStartup keeps going while the game is paused, so the button check runs
            // about every 5 seconds of real time. _nextMenuCheck starts at 0, so the first check
            // runs on the first frame.
            if (UnityEngine.Time.realtimeSinceStartup >= _nextMenuCheck)
            {
                _nextMenuCheck = UnityEngine.Time.realtimeSinceStartup + 5f;
                EnsureMenuButton();
            }
        }
        public override void OnFixedUpdate() { if (!_disabled) Run(m => m.OnFixedUpdate()); }

        /// <summary>The game really closed: this session doesn't count as a crash</summary>
        public override void OnApplicationQuit()
        {
            // Marks a clean quit. Without this call the crash guard would count this session as a
            // crash.
            try { CrashGuard.CleanExit(); } catch { }
        }
        public override void OnLateUpdate() { if (!_disabled) Run(m => m.OnLateUpdate()); }

        /// <summary>Runs the same thing on every module. If one of them errors it is noted as a crash
        /// of that module, so the rest keep running.</summary>
        void Run(Action<SelvetorModule> call, string what = null)
        {
            foreach (var m in _modules)
            {
                // A labelled call sets the crash stage to this module before it runs, so a hard
                // crash in its start is tied to it by name.
                if (what != null) { CrashGuard.Stage("module:" + m.Name); Step(what + " " + m.Name); }
                try { call(m); }
                catch (Exception e)
                {
                    if (what != null) { Log.Error($"{m.Name} failed to {what}: {e}"); Diagnostics.Report(m.Name, $"Failed to {what}: {e.GetType().Name}: {e.Message}"); }
                    else if (_warned.Add(m)) { Log.Error($"{m.Name} error: {e}"); Diagnostics.Report(m.Name, "Error while playing: " + e.GetType().Name + ": " + e.Message); }
                }
            }
        }

        readonly List<SelvetorModule> _modules = new List<SelvetorModule>();
        readonly List<string> _oldDlls = new List<string>();
        readonly HashSet<SelvetorModule> _warned = new HashSet<SelvetorModule>();
    }

    /// <summary>Base for a module. IxvaVel starts one of these per mod and calls the same
    /// methods as MelonBase (OnInitializeMelon, OnUpdate...).</summary>
    public abstract class SelvetorModule
    {
        public abstract string Name { get; }
        public MelonLoader.MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public static System.Collections.Generic.IReadOnlyList<MelonLoader.MelonBase> RegisteredMelons => MelonLoader.MelonBase.RegisteredMelons;

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }
}
