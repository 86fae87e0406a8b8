/*
 * Checks IxvaVel's startup, install and duplicate checks, crash guard, problem panel, menu
 * handling and several small modules. Each test launches a host through Play.Start with options
 * that fake installed mods (--melon with a name, a version and a file name among its fields),
 * leave out a side library (--omit), copy one into Mods (--mods-copy), or reuse a game directory
 * (--game). Results come from the host's Output log and from replies to menu, scene, wait and
 * frames commands. Tests that reuse a directory rely on the order of launches, because markers and
 * preferences left by one launch steer the next.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class CoreTests
{
    /// <summary>
    /// Gives each test a fresh directory, so no crash marker or saved preference leaks in from
    /// another test.
    /// </summary>
    static string NewGameDir() => Directory.CreateTempSubdirectory("core-").FullName;

    /// <summary>
    /// Returns capture group 1 of every match, so each pattern passed in needs exactly one group.
    /// </summary>
    static string[] Lines(string log, string pattern) => Regex.Matches(log, pattern).Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void StartupStartsEveryModuleInOrderWithItsOwnLogTagAndBuildsTheMenu()
    {
        using var game = Play.Start();
        var log = game.Output;
        var created = Lines(log, @"\[startup\] create (.+)");
        Assert.Equal(20, created.Length);
        // The lookahead skips start lines whose name begins with "(". The pattern cannot match
        // "late start" lines, because "late" follows the tag there.
        Assert.Equal(20, Lines(log, @"\[startup\] start (?!\()(.+)").Length);
        Assert.Equal(20, Lines(log, @"\[startup\] late start (.+)").Length);
        // Checks phase order: creation comes before any module starts, and the whole start phase
        // ends with "[startup] started" before late starts begin.
        Assert.True(log.IndexOf("create Menu Manager") < log.IndexOf("start Sling") && log.IndexOf("[startup] started") < log.IndexOf("late start Sling"));
        Assert.Contains("[IxvaVel] [Ragdoll Reload] Ragdoll Reload ready", log);
        Assert.Contains("No problems found", game.Do("menu IxvaVel/Problems"));
    }

    [Fact]
    public void AnOldSeparateModWithAModulesNameTurnsThatModuleOff()
    {
        // A separate mod named Sling must keep only the Sling module from being created; other
        // modules such as FPV Drones still start. The conflict appears in the notification and on
        // the Problems page, and Sling's menu entry is gone.
        using var game = Play.Start("--melon", "Sling:1.0.0:selrobex:Sling.dll");
        var log = game.Output;
        Assert.DoesNotContain("create Sling", log);
        Assert.Contains("create FPV Drones", log);
        Assert.Contains("[Notification] IxvaVel: Old mods still installed: Sling.", log);
        Assert.Contains("[Conflict] Old \"Sling\" mod is installed", game.Do("menu IxvaVel/Problems"));
        Assert.DoesNotContain("Sling >", game.Do("menu IxvaVel"));
    }

    [Fact]
    public void DedupeRunsTheNewestCopyAndReportsTheOthersAndSidePartsInMods()
    {
        // With an older 1.0.0 copy installed, this 2.31.0 copy unregisters it and runs. A copy of
        // IxvaVel.Fusion in Mods is reported as misplaced.
        using var game = Play.Start("--melon", "IxvaVel:1.0.0:selrobex:IxvaVel_old.dll", "--mods-copy", "IxvaVel.Fusion");
        Assert.Contains("Melon unregistered: IxvaVel (replaced by IxvaVel 2.31.0)", game.Output);
        Assert.Contains("create Sling", game.Output);
        var problems = game.Do("menu IxvaVel/Problems");
        Assert.Contains("IxvaVel is installed 2 times (IxvaVel.dll v2.31.0, IxvaVel_old.dll v1.0.0). Only IxvaVel.dll v2.31.0 runs.", problems);
        Assert.Contains("IxvaVel.Fusion.dll is in Mods, but it belongs in UserLibs.", problems);
    }

    [Fact]
    public void DedupeLeavesThisCopyOffWhenANewerOneIsInstalled()
    {
        // A 9.9.9 copy is newer than this one, so this copy must create no module, unregister
        // nothing (not even the 1.0.0 copy) and add no menu button.
        using var game = Play.Start("--melon", "IxvaVel:9.9.9:selrobex:IxvaVel_new.dll", "--melon", "IxvaVel:1.0.0:selrobex:IxvaVel_old.dll");
        Assert.Contains("Another copy of IxvaVel runs instead of this one", game.Output);
        Assert.DoesNotContain("[startup] create", game.Output);
        Assert.DoesNotContain("Melon unregistered", game.Output);
        Assert.DoesNotContain("IxvaVel >", game.Do("menu"));
    }

    [Fact]
    public void AMissingSidePartCreatesNoModuleAndShowsASevereInstallProblem()
    {
        // One missing side library stops every module, not just the ones that use it. The problem
        // counts as severe, so the panel appears after one frame.
        using var game = Play.Start("--omit", "IxvaVel.Timeline");
        Assert.DoesNotContain("[startup] create", game.Output);
        Assert.Contains("[Install] UserLibs/IxvaVel.Timeline.dll is missing.", game.Do("menu IxvaVel/Problems"));
        Assert.Contains("[Scene] IxvaVel_Problems", game.Do("frames 1") + game.Do("scene IxvaVel_Problems"));
    }

    [Fact]
    public void CrashGuardReportsAnUncleanSessionTurnsOffTheBlamedHookAndTurnsItBackOnFromTheMenu()
    {
        string dir = NewGameDir();
        // This first host is never disposed, so the next launch finds an unclean session. It is
        // reported as Last Session, not as a crash.
        var played = Play.Start("--game", dir);
        played.Do("wait 25");                       // a good launch, then the game dies without quitting
        var crashed = Play.Start("--game", dir);
        Assert.Contains("PROBLEM [Last Session]", crashed.Output);
        Assert.DoesNotContain("PROBLEM [Crash]", crashed.Output);
        // The second launch is abandoned 8.2 s in, while hooks are going in. The test expects the
        // guard to blame the last hook reported ready.
        var hook = Lines(crashed.Do("wait 8.2"), @"Hook ready: (\S+)").Last();   // dies while hooks go in

        using (var next = Play.Start("--game", dir))
        {
            Assert.Contains($"PROBLEM [Crash] The game crashed last time while IxvaVel was starting \"game hook {hook}\"", next.Output);
            Assert.Contains($"Hook \"{hook}\" is off", next.Output);
            // The button takes effect on the next launch, where the hook must come back within 12
            // s.
            next.Do("press IxvaVel/Turn Everything Back On (next launch)");
        }
        using var back = Play.Start("--game", dir);
        Assert.DoesNotContain("is off", back.Output);
        Assert.Contains("Hook ready: " + hook, back.Do("wait 12"));
    }

    [Fact]
    public void CrashGuardBlamesTheStartingModuleAndGoesSafeAfterTwoUnblamedLoadingCrashes()
    {
        string dir = NewGameDir();
        Directory.CreateDirectory(Path.Combine(dir, "UserData", "IxvaVel"));
        // The marker is written by hand: a first line, then "module:<Name>" naming the module that
        // was starting. The blamed module is still created, under its longer create label, but not
        // started, and the modules after it still load.
        File.WriteAllText(Path.Combine(dir, "UserData", "IxvaVel", "loading.marker"), "2024-01-01\nmodule:Ragdoll Reload\n");
        var blamed = Play.Start("--game", dir);  // its Create label differs from its Name: skipped without a word
        Assert.Contains("create Selvetor Ragdoll Reload", blamed.Output);
        Assert.DoesNotContain("start Ragdoll Reload", blamed.Output);
        Assert.Contains("create Menu Manager", blamed.Output);

        // A second abandoned launch with nothing to blame makes two loading crashes in a row. The
        // launch after that enters safe mode and creates no module.
        Play.Start("--game", dir);                  // dies while loading, nothing to blame
        using (var safe = Play.Start("--game", dir))
        {
            Assert.Contains("PROBLEM [Safe Mode] The game crashed while loading twice in a row", safe.Output);
            Assert.DoesNotContain("[startup] create", safe.Output);
            Assert.Contains("Safe Mode (next launch) = True", safe.Do("menu IxvaVel"));
            safe.Do("press IxvaVel/Turn Everything Back On (next launch)");
        }
        using var back = Play.Start("--game", dir);
        // After the reset, Ragdoll Reload starts again, so the button cleared the earlier blame as
        // well as safe mode.
        Assert.Contains("start Ragdoll Reload", back.Output);
    }

    [Fact]
    public void ASevereProblemShowsThePanelInFrontOfTheHeadAndItFollowsTheHead()
    {
        using var game = Play.Start("--omit", "IxvaVel.Fusion");
        game.Do("frames 1");
        // The panel opens 1.3 in front of the head at head height. After a 90-degree head turn and
        // 2 s, it has moved to x 1.30, so it follows the head.
        Assert.Contains("[Scene] IxvaVel_Problems @ (0.00, 1.64, 1.30)", game.Do("scene IxvaVel_Problems"));
        game.Do("pose head 0 1.64 0 0 90 0");
        game.Do("wait 2");
        Assert.Contains("[Scene] IxvaVel_Problems @ (1.30, 1.64, 0.00)", game.Do("scene IxvaVel_Problems"));
        game.Do("wait 19");
        // 19 s later the panel has closed by itself and the scene listing is empty.
        Assert.Equal("", game.Do("scene IxvaVel_Problems"));
    }

    [Fact]
    public void APlainProblemIsOnlyListedUntilThePanelIsAskedFor()
    {
        // An old Sling mod is a plain problem: five frames pass without a panel until it is asked
        // for from the menu.
        using var game = Play.Start("--melon", "Sling:1.0.0:selrobex:Sling.dll");
        game.Do("frames 5");
        Assert.Equal("", game.Do("scene IxvaVel_Problems"));
        game.Do("press IxvaVel/Problems/Show problem panel again");
        game.Do("frames 1");
        Assert.Contains("[Scene] IxvaVel_Problems", game.Do("scene IxvaVel_Problems"));
    }

    [Fact]
    public void TheIxvaVelButtonIsPutBackFourSecondsAfterALevelLoad()
    {
        using var game = Play.Start();
        // unlink removes the IxvaVel button. After a level load it is still missing at 3.9 s and
        // must be back, with a message, within the next 0.2 s.
        game.Do("unlink IxvaVel");
        game.Do("level Next");
        Assert.DoesNotContain("IxvaVel >", game.Do("wait 3.9") + game.Do("menu"));
        Assert.Contains("[Menu] The IxvaVel button was removed by another mod", game.Do("wait 0.2"));
        Assert.Contains("IxvaVel >", game.Do("menu"));
    }

    [Fact]
    public void QueuedHooksGoInOneByOneInALevelAndBlockWalkingAndJammedShots()
    {
        using var game = Play.Start();
        // Jam Rate 5 and 25% rapid-fire jams make three quick shots likely to jam, which queues
        // the gun-fire hook. Spawning a drone queues more hooks.
        game.Do("set IxvaVel/Gun Jamming/Jam Rate (x) 5");
        game.Do("set IxvaVel/Gun Jamming/Pistol Rapid-Fire % 25");
        game.Do("gun right");
        game.Do("fire right 3");                    // a rapid-fire jam: the gun-fire hook is wanted now
        game.Do("press IxvaVel/FPV Drones/Spawn FPV Drone");
        // No hook is ready before 7.9 s, exactly one is ready in the next 0.4 s, and the rest
        // follow within 6 s, so hooks go in one at a time.
        Assert.DoesNotContain("Hook ready", game.Do("wait 7.9"));
        Assert.Single(Lines(game.Do("wait 0.4"), @"Hook ready: (\S+)"));
        var hooks = game.Do("wait 6");
        Assert.Contains("Hook ready: walk-block", hooks);
        Assert.Contains("Hook ready: gun-fire", hooks);

        Assert.Contains("[Host] click", game.Do("fire right"));
        game.Do("input left stick 0 1");
        game.Do("frames 90");
        // With the stick pushed forward for 90 frames, the rig stays at the origin while the drone
        // is out. After the drone is despawned, the same input moves it.
        Assert.Contains("[RigManager (Blank)] @ (0.00, 0.00, 0.00)", game.Do("scene Blank)]"));
        game.Do("press IxvaVel/FPV Drones/Despawn Drone");
        game.Do("frames 90");
        Assert.DoesNotContain("[RigManager (Blank)] @ (0.00, 0.00, 0.00)", game.Do("scene Blank)]"));
    }

    [Fact]
    public void MenuManagerHidesAModsLinkAcrossARestartAndShowsItAgain()
    {
        string dir = NewGameDir();
        using (var game = Play.Start("--game", dir))
        {
            // modpage adds a page for a mod, and the 5 s wait lets Menu Manager list it before it
            // is hidden.
            game.Do("modpage Spider Mod");
            game.Do("wait 5");
            game.Do("press IxvaVel/Menu Manager/Shown Mods (tap to hide)/Spider Mod");
            Assert.DoesNotContain("[Menu]   Spider Mod >", game.Do("menu"));
        }
        using var again = Play.Start("--game", dir);
        again.Do("modpage Spider Mod");
        again.Do("wait 5");
        var root = again.Do("menu");
        Assert.DoesNotContain("[Menu]   Spider Mod >", root);
        Assert.Contains("Hidden Mods (1)", root);
        again.Do("press IxvaVel/Menu Manager/Hidden Mods/Show Spider Mod");
        Assert.Contains("[Menu]   Spider Mod >", again.Do("menu"));
        // Showing the mod again must write an empty Hidden preference to disk.
        Assert.Contains("Hidden = \"\"", File.ReadAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg")));
    }

    [Fact]
    public void NoNpcsRemovesNpcsNowAndFromTheMapButOnlyForTheLobbyHost()
    {
        using (var game = Play.Start())
        {
            game.Do("npc 0 0 3");
            game.Do("npc 1 0 3");
            // With no lobby, both spawned NPCs are removed. With map removal on, a newly spawned
            // NPC is gone within 1.1 s.
            Assert.Contains("Removed 2 NPC(s)", game.Do("press IxvaVel/No NPCs/Remove NPCs Now"));
            game.Do("set IxvaVel/No NPCs/Remove Map NPCs True");
            game.Do("npc 0 0 5");
            game.Do("wait 1.1");
            Assert.Equal("", game.Do("scene NPC (Host)"));
        }
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            joiner.Do("npc 0 0 3");
            // A joiner removes nothing and its NPC stays; only the host's press removes one.
            Assert.Contains("Removed 0 NPC(s)", joiner.Do("press IxvaVel/No NPCs/Remove NPCs Now"));
            Assert.NotEqual("", joiner.Do("scene NPC (Host)"));
            host.Do("npc 0 0 3");
            Assert.Contains("Removed 1 NPC(s)", host.Do("press IxvaVel/No NPCs/Remove NPCs Now"));
        }
    }

    [Fact]
    public void RagdollReloadPutsAHeldMagazineInTheHeldGunOnlyWhileRagdolled()
    {
        using var game = Play.Start();
        game.Do("gun right");
        game.Do("eject right");
        game.Do("mag left");
        // The magazine is released from the gun first and held in the left hand at the magwell.
        // For 30 frames while standing, nothing happens.
        game.Do("pose left 0.21 1.03 0.30");        // the magazine's plug at the gun's magwell
        Assert.DoesNotContain("Magazine put into", game.Do("frames 30"));
        game.Do("ragdoll");
        // The magazine goes in only after the player ragdolls, and the scene then lists it under
        // the pistol's AmmoSocket.
        Assert.Contains("[Ragdoll Reload] Magazine put into Pistol while ragdolled", game.Do("frames 30"));
        Assert.Contains("Pistol/AmmoSocket/Magazine (pistol)", game.Do("scene AmmoSocket/Magazine"));
    }

    /// <summary>
    /// Moves the right hand 0.05 forward in one frame, then runs 60 frames and returns that log so
    /// callers can look for Air Racking lines.
    /// </summary>
    static string Jab(GameHost game)
    {
        game.Do("pose right 0.25 1.1 0.35");
        game.Do("frames 1");
        game.Do("pose right 0.25 1.1 0.40");
        return game.Do("frames 60");
    }

    [Fact]
    public void AirRackingRacksTheHeldGunOnAJabAndOnAWristFlick()
    {
        using var game = Play.Start();
        game.Do("set IxvaVel/Air Racking/Air Rack Pistols True");
        // Only When Needed is turned off so a fully loaded gun is racked too. The jab then cycles
        // a round, and ammo drops from 14 to 13.
        game.Do("set IxvaVel/Air Racking/Only When Needed False");
        game.Do("gun right");
        game.Do("frames 5");
        Assert.Contains("jab racked Pistol: before [slide RETURNED, chamber UNSPENT, ammo 14] after [slide RETURNED, chamber UNSPENT, ammo 13]", Jab(game));
        // A flick is a one-frame pitch of -20 on the hand before it returns.
        game.Do("pose right 0.25 1.1 0.40 -20 0 0");
        game.Do("frames 1");
        game.Do("pose right 0.25 1.1 0.40");
        Assert.Contains("flick racked Pistol", game.Do("frames 60"));
    }

    [Fact]
    public void AirRackingLeavesPistolsAndLoadedGunsAlone()
    {
        using var game = Play.Start();
        game.Do("gun right");
        game.Do("frames 5");
        // Air racking of pistols is off by default, so a jab logs nothing.
        Assert.DoesNotContain("Air Racking", Jab(game));
        game.Do("set IxvaVel/Air Racking/Air Rack Pistols True");
        Assert.Contains("already loaded (slide RETURNED, chamber UNSPENT, ammo 14), not racked (Only When Needed)", Jab(game));
        // Fifteen shots fire the 14 in the magazine plus the chambered round, leaving the slide
        // LOCKED, which lets Only When Needed allow a rack.
        game.Do("fire right 15");
        game.Do("wait 0.5");
        Assert.Contains("jab racked Pistol: before [slide LOCKED", Jab(game));
    }
}
