/*
 * Drives a scripted game host through text commands to check how replayed timeline clones react to
 * vehicles, shots, blasts, melee, grabs and settings. Each test starts from Clone, then sends
 * pose, fire, swing, set and press commands. It reads results back from scene listings and from
 * the height of named objects. Settings are changed by writing to menu paths under Page, so the
 * tests depend on those exact labels. The tests treat a hips height of 0.94 as a standing clone
 * and any lower value as a fallen one.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class ClonesTests
{
    /// <summary>
    /// Menu path prefix for the clone settings. For example, Page + "Blood" names "IxvaVel/Timeline
    /// Clones/Blood".
    /// </summary>
    const string Page = "IxvaVel/Timeline Clones/";

    // A take of the player standing at the origin, played back: the clone stands there, the player 2 m behind it.
    // The pack's hooks go in once the level has settled (about 13 s).
    static GameHost Clone(params string[] first)
    {
        // The commands in first run after the settle wait and before recording, so something like
        // "gun right" is already held in the take and the clone replays holding it. The closing
        // "frames 60" gives playback time to place the clone.
        var game = Play.Start();
        foreach (var c in first.Prepend("wait 13").Concat(new[] { "timeline record", "frames 600", "timeline stop", "pose head 0 1.64 -2", "timeline play", "frames 60" }))
            game.Do(c);
        return game;
    }

    /// <summary>
    /// Returns index 1 of the position from Play.At. If the path is absent, the test fails with the
    /// path in its message instead of failing on a null.
    /// </summary>
    internal static float Y(GameHost game, string path)
    {
        var at = Play.At(game, path);
        Assert.True(at != null, path + " is not in the scene");
        return at[1];
    }

    static void Do(GameHost game, params string[] commands)
    {
        foreach (var c in commands) game.Do(c);
    }

    /// <summary>
    /// Returns the host's text listing of scene objects matching the filter, which the tests search
    /// with Contains or DoesNotContain.
    /// </summary>
    static string Scene(GameHost game, string filter) => game.Do("scene " + filter);

    [Fact]
    public void ReplayedPlayersGetHitboxesThatVehiclesPassThrough()
    {
        using var game = Clone();
        // Counts one match per listed line of the form "CloneHitbox_<name> @", so exactly 11
        // hitboxes must exist.
        Assert.Equal(11, Regex.Matches(Scene(game, "CloneHitbox_"), @"CloneHitbox_\w+ @").Count);
        Do(game, "atv 0 0.5 -1.5 8", "frames 45");
        Assert.DoesNotContain("BloodSplat", Scene(game, "Blood"));
        // The first ATV run leaves no blood because cars pass through by default. The same run
        // with that setting off must splat.
        Do(game, "set " + Page + "Cars Pass Through false", "atv 0 0.5 -1.5 8", "frames 45");
        Assert.Contains("BloodSplat", Scene(game, "Blood"));
        // One frame is enough for turning the page off to remove every hitbox.
        Do(game, "set " + Page + "Enabled false", "frames 1");
        Assert.DoesNotContain("CloneHitbox", Scene(game, "CloneHitbox"));
    }

    [Fact]
    public void ShotsHurtByBodyPartAndADeadCloneDropsItsGun()
    {
        using var game = Clone("gun right");
        // Two shots at 1.29 leave the clone standing at 0.94. One shot at 1.66 drops the hips
        // below 0.8, and the gun must fall more than 0.2 from its height before that shot.
        Do(game, "pose right 0 1.29 -1.5", "fire right 2", "frames 10");
        Assert.Equal(0.94f, Y(game, "Clone 1/Hips"), 2);
        float gun = Y(game, "Pistol [Timeline]");
        Do(game, "pose right 0 1.66 -1.5", "fire right", "frames 20");
        Assert.True(Y(game, "Clone 1/Hips") < 0.8f);
        Assert.True(Y(game, "Pistol [Timeline]") < gun - 0.2f);
    }

    [Fact]
    public void ABlastKillsAndThrowsAClone()
    {
        using var game = Clone();
        // Spawns a war drone, lets it settle for 70 frames, holds the trigger for 3 frames, then
        // allows 10 frames for the blast to lift the hips above 2.
        Do(game, "press IxvaVel/FPV Drones/Spawn War Drone", "frames 70", "input right trigger 1", "frames 3", "input right trigger 0", "frames 10");
        Assert.True(Y(game, "Clone 1/Hips") > 2f);
    }

    [Fact]
    public void HeldThingsAndFistsHurtClonesOnlyWithMeleeOn()
    {
        using var game = Clone();
        // Melee is still off here, yet a knife swing from z -0.7 to -0.2 must leave a scar.
        Do(game, "knife right", "pose right 0.05 1.32 -0.7", "swing right 0.05 1.32 -0.2", "frames 10");
        Assert.Contains("CloneScar", Scene(game, "CloneScar"));
        Do(game, "set " + Page + "Fist & Melee Combat/Fist & Melee Combat true", "set " + Page + "Fist & Melee Combat/Punches To Ragdoll 2",
            "set " + Page + "Fist & Melee Combat/Melee Hits To Ragdoll 2", "pose right 0.05 1.02 -0.7", "swing right 0.05 1.02 -0.2", "frames 10");
        // With two hits needed to ragdoll, the first hit, at 1.02, must leave the clone standing.
        Assert.Equal(0.94f, Y(game, "Clone 1/Hips"), 2);
        Do(game, "pose left -0.1 1.32 -0.6", "swing left -0.1 1.32 -0.1", "frames 10");
        // After the second hit, a left-hand swing with nothing held, the clone must be down.
        Assert.True(Y(game, "Clone 1/Hips") < 0.9f);
    }

    [Fact]
    public void TheGripGrabsAStandingCloneOnlyWhenBothSettingsAllowIt()
    {
        using var game = Clone();
        // One grab written as a single string and split into commands so it can be reused: grip
        // for 10 frames, then release. It runs three times, once for each settings state.
        string grab = "pose right 0.3 1.43 -0.1|input right grip 1|frames 10|input right grip 0|frames 1";
        Do(game, grab.Split('|'));
        Do(game, "set " + Page + "Grab Standing Clones Too true", "set " + Page + "Drag Ragdolled Clones false");
        Do(game, grab.Split('|'));
        // Standing grabs are allowed but dragging is off, so the clone must stay up.
        Assert.Equal(0.94f, Y(game, "Clone 1/Hips"), 2);
        Do(game, "set " + Page + "Drag Ragdolled Clones true");
        Do(game, grab.Split('|'));
        Assert.True(Y(game, "Clone 1/Hips") < 0.9f);
    }

    [Fact]
    public void StiffnessPageIsSavedAndAllFloppyResetsIt()
    {
        // No clone is needed because only saved preferences are checked. The file is read right
        // after each set, so every change must already be written to disk.
        using var game = Play.Start();
        string cfg = Path.Combine(game.GameDir, "UserData", "MelonPreferences.cfg");
        Do(game, "set " + Page + "Ragdoll Stiffness/Whole Body % 100", "set " + Page + "Ragdoll Stiffness/Left Leg % 30");
        Assert.Contains("StiffWholeBody = 100", File.ReadAllText(cfg));
        Assert.Contains("StiffLeftLeg = 30", File.ReadAllText(cfg));
        game.Do("press " + Page + "Ragdoll Stiffness/All Floppy (reset)");
        Assert.Contains("StiffWholeBody = 0", File.ReadAllText(cfg));
        Assert.Contains("StiffLeftLeg = 0", File.ReadAllText(cfg));
    }

    [Fact]
    public void HitsLeaveScarsAlwaysAndSplatsOnlyWithBloodOnUntilCleared()
    {
        using var game = Clone();
        // With blood off, a shot at 1.29 must leave a scar but no splat.
        Do(game, "gun right", "set " + Page + "Blood false", "pose right 0 1.29 -1.5", "fire right", "frames 5");
        Assert.Contains("CloneScar", Scene(game, "CloneScar"));
        Assert.DoesNotContain("BloodSplat", Scene(game, "BloodSplat"));
        Do(game, "set " + Page + "Blood true", "fire right");
        Assert.Contains("BloodSplat", Scene(game, "BloodSplat"));
        // The pattern needs a Droplets count that does not start with 0, and a Mist count of at
        // least 1.
        Assert.Matches(@"Droplets: [1-9]\d*\n.*Mist: [1-9]", game.Do("particles TimelineClones_Blood"));
        game.Do("press " + Page + "Clear Blood");
        Assert.DoesNotContain("BloodSplat", Scene(game, "BloodSplat"));
        Assert.Matches(@"Droplets: 0\n.*Mist: 0", game.Do("particles TimelineClones_Blood"));
        // Clear Blood removes splats and particles but keeps scars.
        Assert.Contains("CloneScar", Scene(game, "CloneScar"));
    }

    [Fact]
    public void TimelineRecordsAndReplaysAKilledClonesRagdollAndItsBlood()
    {
        using var game = Clone();
        // A second take is recorded. The gun is drawn only now, so it is not in the first take.
        // The shot comes 45 frames into the take, followed by 90 more frames. Blood is cleared
        // before replay, so any splat seen later must come from playback.
        Do(game, "gun right", "pose right 0 1.66 -1.5", "timeline record", "frames 45", "fire right", "frames 90", "timeline stop",
            "press " + Page + "Clear Blood", "timeline play", "frames 20");
        // At 20 frames into replay, before the recorded shot, the clone is still standing and
        // there is no blood.
        Assert.Equal(0.94f, Y(game, "Clone 1/Hips"), 2);
        Assert.DoesNotContain("BloodSplat", Scene(game, "BloodSplat"));
        game.Do("frames 100");
        Assert.True(Y(game, "Clone 1/Hips") < 0.8f);
        Assert.Contains("BloodSplat", Scene(game, "BloodSplat"));
    }
}
