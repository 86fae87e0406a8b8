/*
 * Runs a list of sub-mods inside one MelonLoader mod and forwards each MelonLoader callback to
 * them, catching and reporting each module's exceptions so one failing module leaves the rest
 * running. Startup turns off every copy of the dll but the first registered one, starts CrashGuard
 * and patches, checks dependency versions and hooks level loads. It then builds the modules in
 * Create order, skipping any whose name matches another registered melon or that CrashGuard has
 * turned off. CrashGuard.Stage is called with a module's key before that module is built and
 * before its start and late-start calls. Late start builds the BoneMenu page, and every five
 * seconds the update puts its button back if it is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selvetor;

/// <summary>
/// All of the small mods in one dll. Each one still runs on its own:
/// errors land in its menu page and in the log.
/// </summary>
public class IxvaVel : MelonLoader.MelonMod
{
    /// <summary>
    /// Shared logger, null until OnInitializeMelon runs; Sounds and the modules write through it.
    /// </summary>
    internal static MelonLoader.MelonLogger.Instance Log;
    /// <summary>
    /// Only modules that were built without throwing, in Create order; Run calls them in this
    /// order.
    /// </summary>
    private readonly List<SelvetorModule> _modules = new();
    /// <summary>
    /// Names of modules skipped because a separate melon with the same name is registered; listed
    /// in the late-start notification.
    /// </summary>
    private readonly List<string> _oldDlls = new();
    /// <summary>
    /// Set on every copy but the first registered one; every callback except OnApplicationQuit then
    /// returns at once.
    /// </summary>
    private bool _disabled;
    /// <summary>
    /// Modules that have already reported a per-frame error, so each reports at most one per
    /// session.
    /// </summary>
    private readonly HashSet<SelvetorModule> _warned = new();
    private static bool _fusion;
    /// <summary>
    /// Real-time deadline for the next menu-button check; it starts at 0, so the first OnUpdate
    /// runs the check.
    /// </summary>
    private float _nextMenuCheck;

    // What these were made against.
    private const string BuiltForFusion = "1.14.2";
    private const string BuiltForTimeline = "0.5.2";

    /// Every module, in the order their menu pages are made.
    private static IEnumerable<(Func<SelvetorModule> make, string name)> Create() => new (Func<SelvetorModule>, string)[]
    {
        (() => new Sling.SlingMod(), "Sling"),
        (() => new FpvDrone.DroneMod(), "FPV Drones"),
        (() => new Grapple.GrappleMod(), "Grapple"),
        (() => new TimelineClones.ClonesMod(), "Timeline Clones"),
        (() => new QuestGraphics.QuestGraphicsMod(), "Quest Graphics+"),
        (() => new GunJam.GunJamMod(), "Gun Jamming"),
        (() => new AC130.AC130Mod(), "AC-130"),
        (() => new Heli.HeliMod(), "Helicopter"),
        (() => new Cram.CramMod(), "C-RAM"),
        (() => new MenuManager.MenuManagerMod(), "Menu Manager"),
    };

    /// <summary>
    /// Each name in Create is matched exactly against registered melon names and used in the
    /// "module:" CrashGuard keys, so renaming one changes both.
    /// </summary>
    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;

        // Two copies of this dll make everything load twice.
        var copies = MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons
            .Where(m => m.Info.Name == "IxvaVel").ToList();
        // The list includes this copy and the first registered copy wins: with copies A and B, B
        // turns itself off here while A goes on and reports the duplicate below.
        if (copies.Count > 1 && copies[0] != this)
        {
            _disabled = true;
            Log.Warning("Another copy of IxvaVel is installed: this copy stays off. Delete one of them from Mods.");
            return;
        }
        if (copies.Count > 1)
            Diagnostics.Report("Install", "IxvaVel is installed twice. Delete one copy of IxvaVel.dll from Mods (check your mod manager too).");

        CrashGuard.Start(Info.Version);
        Patches.Init(HarmonyInstance);
        Diagnostics.CheckStartup(this);
        // Checked once at startup; it decides whether the Fusion relay calls in OnUpdate and on
        // level load run at all.
        _fusion = MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
        CheckVersion("LabFusion", BuiltForFusion, "Fusion",
            "Multiplayer sync may break. Everyone should use the same LabFusion.");
        CheckVersion("Timeline", BuiltForTimeline, "Timeline",
            "Timeline features may break.");
        // If subscribing throws, the error is reported and startup goes on without level-load
        // handling.
        try
        {
            // A level just loaded: diagnostics first, then the Fusion relay.
            BoneLib.Hooking.OnLevelLoaded += _ =>
            {
                Diagnostics.OnLevelLoaded();
                if (_fusion) FusionLevelLoaded();
            };
        }
        catch (Exception e)
        {
            Diagnostics.Report("BoneLib", "Couldn't hook level loading (BoneLib version?): " + e.Message);
        }

        // The old mods are separate dlls. If they are installed too, skip their
        // side here, otherwise everything would run twice. Delete the old dlls.
        var registered = new HashSet<string>(MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons
            .Where(m => m != this).Select(m => m.Info.Name));

        foreach (var (make, name) in Create())
        {
            // In safe mode no module is built; Run then loops over an empty list.
            if (CrashGuard.SafeMode.Value)
                break;
            if (CrashGuard.SkipGraphics && name == "Quest Graphics+")
                continue;
            if (registered.Contains(name))
            {
                _oldDlls.Add(name);
                Log.Warning($"The old separate \"{name}\" mod is installed: IxvaVel skips its copy. Delete the old DLL from Mods.");
                Diagnostics.Report("Conflict", $"Old \"{name}\" mod is installed alongside IxvaVel. Delete its DLL from Mods.");
                continue;
            }
            // Same key that Stage is given just below, which ties a crash during construction to
            // this module.
            if (CrashGuard.IsOff("module:" + name))
            {
                Log.Warning($"{name} is off: the game crashed while it was starting last time.");
                continue;
            }
            try
            {
                CrashGuard.Stage("module:" + name); // if the game dies here, this module is why
                var m = make();
                // A module whose own Name differs from its list name is checked again under the
                // key Run stages it with, and is dropped if that key is off.
                if (m.Name != name && CrashGuard.IsOff("module:" + m.Name))
                    continue;
                // The bracket layout makes the log prefix read "[IxvaVel] [Name]".
                m.LoggerInstance = new MelonLoader.MelonLogger.Instance($"IxvaVel] [{m.Name}");
                // Every module shares this mod's single Harmony instance.
                m.HarmonyInstance = HarmonyInstance;
                _modules.Add(m);
            }
            catch (Exception e)
            {
                // A module that throws while being built is left out; the loop goes on with the
                // next one.
                Log.Error($"Couldn't create {name}: {e}");
                Diagnostics.Report(name, "Couldn't load: " + e.Message);
            }
        }
        Run(m => m.OnInitializeMelon(), "start");
        // Once all modules have started, the stage moves off the last module so a later crash is
        // not blamed on it.
        CrashGuard.Stage("starting");
    }

    /// <summary>
    /// Reports only when the melon is installed and its version string differs; a missing melon or
    /// an exception gives no report.
    /// </summary>
    private static void CheckVersion(string melon, string builtFor, string label, string effect)
    {
        try
        {
            var other = MelonLoader.MelonTypeBase<MelonLoader.MelonMod>.RegisteredMelons
                .FirstOrDefault(x => x.Info.Name == melon);
            if (other != null && other.Info.Version != builtFor)
                Diagnostics.Report(label,
                    $"{melon} {other.Info.Version} is installed; IxvaVel was made for {builtFor}. {effect}");
        }
        catch { }
    }

    private static void FusionUpdate() => SafeRelay.Update();
    private static void FusionLevelLoaded() => SafeRelay.OnLevelLoaded();

    /// <summary>
    /// If no IxvaVel page could be made, module pages go straight onto the BoneMenu root.
    /// </summary>
    internal static BoneLib.BoneMenu.Page Menu => _menu ?? BoneLib.BoneMenu.Page.Root;
    /// <summary>
    /// Null until CreateMenu succeeds; Menu then falls back to the BoneMenu root.
    /// </summary>
    private static BoneLib.BoneMenu.Page _menu;

    public override void OnLateInitializeMelon()
    {
        if (_disabled) return;
        // The page is made before the modules' late start, so any module reading Menu then gets
        // the IxvaVel page rather than the root.
        CreateMenu();
        Run(m => m.OnLateInitializeMelon(), "late start");
        CrashGuard.Stage("loading");
        Diagnostics.CreatePage(Menu);
        try
        {
            Menu.CreateBool("Safe Mode (next launch)", new Color(1, 0.5f, 0.3f),
                CrashGuard.SafeMode.Value, CrashGuard.SetSafeMode);
            // The turn-back-on button is only shown when something is actually off or safe mode is
            // set.
            if (CrashGuard.AnyOff || CrashGuard.SafeMode.Value)
                Menu.CreateFunction("Turn Everything Back On (next launch)", new Color(0.5f, 1, 0.5f),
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
                    PopupLength = 8f,
                    ShowTitleOnPopup = true,
                });
            }
            catch { }
        }
    }

    /// <summary>One "IxvaVel" folder holds every module's page.</summary>
    private static void CreateMenu()
    {
        var yellow = new Color(1f, 0.85f, 0.2f);
        var failed = false;
        try
        {
            _menu = BoneLib.BoneMenu.Page.Root.CreatePage("IxvaVel", yellow);
        }
        catch (Exception e)
        {
            failed = true;
            Log.Warning("Menu (normal way) failed: " + e.Message);
            Diagnostics.Report("BoneLib", $"Couldn't make the IxvaVel menu button ({e.GetType().Name}). Update BoneLib to {Diagnostics.MinBoneLib}+.");
        }
        // When CreatePage throws, the fallback looks for any CreatePage overload whose first two
        // parameters are a string and a Color.
        if (failed)
        {
            try // older BoneLib: reach CreatePage through reflection
            {
                var create = typeof(BoneLib.BoneMenu.Page).GetMethods()
                    .FirstOrDefault(x => x.Name == "CreatePage"
                        && x.GetParameters().Length >= 2
                        && x.GetParameters()[0].ParameterType == typeof(string)
                        && x.GetParameters()[1].ParameterType == typeof(Color));
                if (create != null)
                {
                    // Further parameters get their declared default, or null if they have none, so
                    // a third parameter with default 10 becomes 10.
                    var args = create.GetParameters()
                        .Select((p, i) => i == 0 ? (object)"IxvaVel" : i == 1 ? yellow
                            : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                    // If no overload matched or the result is not a Page, _menu stays null and the
                    // pages go on the root.
                    _menu = create.Invoke(BoneLib.BoneMenu.Page.Root, args) as BoneLib.BoneMenu.Page;
                }
            }
            catch (Exception e)
            {
                Log.Warning("Menu (simple way) failed, mod pages go on the main menu: " + e.Message);
                Diagnostics.Report("BoneLib", "The IxvaVel button couldn't be made; the mod pages are on the main BoneMenu instead.");
            }
        }
    }

    /// <summary>If another mod (menu managers do this) removed the button, put it back.</summary>
    private static void EnsureMenuButton()
    {
        // With no page of its own there is no button to restore.
        if (_menu == null) return;
        try
        {
            var root = BoneLib.BoneMenu.Page.Root;
            // The button counts as present if a page link named "IxvaVel" is on the root or on any
            // of its index pages.
            var pages = new System.Collections.Generic.List<BoneLib.BoneMenu.Page> { root };
            pages.AddRange(root.IndexPages);
            foreach (var p in pages)
                foreach (var e in p.Elements)
                    if (e is BoneLib.BoneMenu.PageLinkElement && e.ElementName == "IxvaVel")
                        return; // still there
            root.CreatePageLink(_menu);
            Diagnostics.Report("Menu", "The IxvaVel button was removed by another mod (a menu manager?). It has been put back.");
        }
        catch { }
    }

    public override void OnUpdate()
    {
        if (_disabled) return;
        // Fusion relay errors are swallowed without a report, unlike module errors.
        if (_fusion) { try { FusionUpdate(); } catch { } }
        Run(m => m.OnUpdate());
        try { NavLights.Tick(); } catch { }
        try { Patches.Update(); } catch { }
        try { Diagnostics.Update(); } catch { }
        try { CrashGuard.Update(); } catch { }
        // Uses real time, so the check still runs when the game's time scale is 0; at 12.3 s the
        // next check is at 17.3 s.
        if (Time.realtimeSinceStartup >= _nextMenuCheck)
        {
            _nextMenuCheck = Time.realtimeSinceStartup + 5f;
            EnsureMenuButton();
        }
    }

    public override void OnFixedUpdate()
    {
        if (!_disabled) Run(m => m.OnFixedUpdate());
    }

    public override void OnApplicationQuit()
    {
        // Runs even on a turned-off copy.
        try { CrashGuard.CleanExit(); } catch { }
    }

    public override void OnLateUpdate()
    {
        if (!_disabled) Run(m => m.OnLateUpdate());
    }

    /// <summary>
    /// With "what" set (start phases), every failure is logged and reported and the module is
    /// staged first; without it (per-frame), only a module's first failure is reported, and the
    /// module stays in the list and keeps being called.
    /// </summary>
    private void Run(Action<SelvetorModule> call, string what = null)
    {
        foreach (var m in _modules)
        {
            if (what != null) CrashGuard.Stage("module:" + m.Name); // a crash during start or late-start blames this module
            try { call(m); }
            catch (Exception e)
            {
                if (what != null)
                {
                    Log.Error($"{m.Name} failed to {what}: {e}");
                    Diagnostics.Report(m.Name, $"Failed to {what}: {e.GetType().Name}: {e.Message}");
                }
                else if (_warned.Add(m)) // warn once, then keep quiet
                {
                    Log.Error($"{m.Name} error: {e}");
                    Diagnostics.Report(m.Name, "Error while playing: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }
    }
}
