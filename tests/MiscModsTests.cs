using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class MiscModsTests
{
    // Weather Sync without Quest Day Night: one log line, nothing else.
    [Fact]
    public void WeatherSyncWithoutQuestDayNightSaysSoOnce()
    {
        using var game = Play.Start();
        game.Do("frames 30");
        Assert.Single(Regex.Matches(game.Output, @"\[Weather Sync\]").Cast<Match>());
        Assert.Contains("[Weather Sync] Quest Day Night 2.1 or newer isn't installed: no weather to share", game.Output);
    }

    // Weather Sync: the lobby host's Quest Day Night weather and lightning reach the joiner (over its own weather);
    // the joiner's own lightning goes nowhere, and its own weather comes back once the host has been silent 3 s.
    [Fact]
    public void LobbyHostsWeatherAndLightningReachTheJoiner()
    {
        var (host, joiner) = Play.Lobby("--questdaynight");
        using (host) using (joiner)
        {
            host.Do("weather 0.8 0.5 0 0 0 0 3 4");
            joiner.Do("weather 0.1 0.1");
            Play.Both(host, joiner, 450);
            Assert.Contains("[Host] weather 0.8 0.5 0 0 0 0 3 4 0 0 0 0", joiner.Do("weather"));
            Assert.Contains("Showing the lobby host's weather and tornado", joiner.Output);
            Assert.Contains("Sending your weather and tornado to the lobby (you're the host)", host.Output);
            host.Do("lightning 12 -7 5");
            Play.Both(host, joiner, 3);
            Assert.Contains("[Quest Day Night] lightning at 12, -7 (seed 5)", joiner.Output);
            joiner.Do("lightning 1 1 1");
            Play.Both(host, joiner, 3);
            Assert.DoesNotContain("lightning at 1, 1", host.Output);
            joiner.Do("wait 4");
            Assert.Contains("[Host] weather 0.1 0.1 ", joiner.Do("weather"));
        }
    }

    // Timeline (recorder 245): the weather and lightning recorded replay over the melon's own, which comes back after.
    [Fact]
    public void ReplayedWeatherAndLightningOverrideTheOwnUntilTheEnd()
    {
        using var game = Play.Start("--questdaynight");
        game.Do("weather 0.5 0 0 0 0 0 1 1");
        game.Do("timeline record");
        game.Do("frames 45");
        game.Do("weather 0.5 0 0 0 0 0 5 5");
        game.Do("lightning 3 4 9");
        game.Do("frames 45");
        game.Do("timeline stop");
        game.Do("weather 0.2 0.2");
        game.Do("timeline play");
        game.Do("frames 10");
        Assert.Contains("[Host] weather 0.5 0 0 0 0 0 1 1 0 0 0 0", game.Do("weather"));
        Assert.Contains("[Quest Day Night] lightning at 3, 4 (seed 9)", game.Do("frames 60"));
        Assert.Contains("[Host] weather 0.5 0 0 0 0 0 5 5 0 0 0 0", game.Do("weather"));
        game.Do("frames 30");
        Assert.Contains("[Host] weather 0.2 0.2 0 0 0 0 5 5 0 0 0 0", game.Do("weather"));
    }

    // Bullet Flyby: a replayed shot (someone else's gun) passing your head 200 m downrange cracks when the round gets
    // there (0.5 s at the pistol's 400 m/s, less the sound's lead), not when it is fired; your own shots never do.
    [Fact]
    public void ReplayedShotCracksPastYourHeadOnArrival()
    {
        using var game = Play.Start();
        game.Do("gun right");
        game.Do("timeline record");
        game.Do("frames 30");
        game.Do("fire right");
        game.Do("frames 200");
        game.Do("timeline stop");
        game.Do("wait 25");
        Assert.DoesNotContain("Flyby:", game.Output);
        var muzzle = game.Do("scene Pistol/FirePoint");
        var m = Regex.Match(muzzle, @"@ \((\S+), (\S+), (\S+)\)");
        game.Do($"pose head {m.Groups[1].Value} {m.Groups[2].Value} 200");
        game.Do("timeline play");
        Assert.DoesNotContain("Flyby:", game.Do("frames 45"));
        Assert.Contains("[Bullet Flyby] Flyby: Pistol, passed 0.0 m from your head (1 so far)", game.Do("frames 30"));
        Assert.Contains("Selvetor_BulletFlyby/Voice", game.Do("scene Selvetor_BulletFlyby"));
    }

    // Test Flyby plays the crack past an ear; off, it says why.
    [Fact]
    public void TestFlybyPlaysUnlessOff()
    {
        using var game = Play.Start();
        Assert.Contains("Test flyby: listen for it past your", game.Do("press IxvaVel/Bullet Flyby/Test Flyby (Rifle)"));
        Assert.Contains("Flyby: Rifle, passed 0.8 m from your head", game.Do("frames 10"));
        game.Do("set IxvaVel/Bullet Flyby/Enabled false");
        Assert.Contains("Test flyby couldn't start (is Bullet Flyby enabled?)", game.Do("press IxvaVel/Bullet Flyby/Test Flyby (AC-130)"));
    }

    // Crouch Pose: crouching with the right stick takes a knee through the hook on the leg solver: the right foot
    // back on its toes, the left planted in front.
    [Fact]
    public void StickCrouchTakesAKnee()
    {
        using var game = Play.Start();
        Assert.Contains("The leg hook hasn't run yet", game.Do("press IxvaVel/Crouch Pose/Show Leg Info"));
        game.Do("wait 12");
        game.Do("input right stick 0 -1");
        game.Do("frames 90");
        Assert.Contains("Leg info: Crouch 100 %, kneel 100 %, speed 0.0 m/s. Rigs: RemapRig", game.Do("press IxvaVel/Crouch Pose/Show Leg Info"));
        var back = Play.At(game, "RemapRig/FootRt");
        var front = Play.At(game, "RemapRig/FootLf");
        Assert.True(back[2] < -0.15f && back[1] > 0.15f);
        Assert.True(front[2] > 0.15f);
    }

    // The kneel follows the chosen knee, fades out while walking crouched, and stays out when off.
    [Fact]
    public void KneelTakesTheChosenKneeAndLetsGoWhenWalkingOrOff()
    {
        using var game = Play.Start();
        game.Do("set IxvaVel/Crouch Pose/Kneel On LeftKnee");
        game.Do("wait 12");
        game.Do("input right stick 0 -1");
        game.Do("frames 90");
        Assert.True(Play.At(game, "RemapRig/FootLf")[2] < -0.15f);
        game.Do("input left stick 0 0.5");
        game.Do("frames 60");
        Assert.Contains("kneel 0 %", game.Do("press IxvaVel/Crouch Pose/Show Leg Info"));
        game.Do("input left stick 0 0");
        game.Do("set IxvaVel/Crouch Pose/Enabled false");
        game.Do("frames 90");
        Assert.True(System.Math.Abs(Play.At(game, "RemapRig/FootLf")[1] - 0.08f) < 0.01f);
    }

    static int Count(string scene, string path) => scene.Split('\n').Count(l => l.StartsWith("[Scene] " + path + " @"));

    // Lens FX: a lamp ahead flares in the lens (its burst where the lamp's image falls), a face ahead is pixelated
    // over the head, and looking away takes both off; the dirty lens keeps its layer up on its own.
    [Fact]
    public void FlareAndPixelatedFacesFollowWhatYouSee()
    {
        using var game = Play.Start();
        game.Do("lamp 1 2 6");
        game.Do("npc 0 0 3");
        game.Do("set IxvaVel/Lens FX/Lens Flare true");
        game.Do("set IxvaVel/Lens FX/Pixelate Faces true");
        game.Do("frames 30");
        const string Flare = "[RigManager (Blank)]/ControllerRig/Headset/IxvaVel_LensFx/IxvaVel_LensFx_Flare";
        Assert.Contains(Flare + "/IxvaVel_LensFx_FlarePart @ (0.20, 1.71, 1.20)", game.Do("scene LensFx_Flare"));
        Assert.Equal(1, Count(game.Do("scene IxvaVel_Face"), "NPC (Host)/Avatar/Hips/Spine/Chest/UpperChest/Neck/Head/IxvaVel_Face"));
        game.Do("pose head 0 1.64 0 0 180 0");
        game.Do("frames 60");
        Assert.Equal(0, Count(game.Do("scene LensFx_Flare"), Flare));
        Assert.Equal(0, Count(game.Do("scene IxvaVel_Face"), "NPC (Host)/Avatar/Hips/Spine/Chest/UpperChest/Neck/Head/IxvaVel_Face"));
        game.Do("set IxvaVel/Lens FX/Lens Flare false");
        game.Do("set IxvaVel/Lens FX/Dirty Lens true");
        game.Do("frames 2");
        Assert.Equal(2, Count(game.Do("scene IxvaVel_LensFx"), "[RigManager (Blank)]/ControllerRig/Headset/IxvaVel_LensFx/IxvaVel_LensFx_Layer"));
        game.Do("set IxvaVel/Lens FX/Dirty Lens false");
        game.Do("frames 2");
        Assert.DoesNotContain("IxvaVel_LensFx", game.Do("scene IxvaVel_LensFx"));
    }

    static void PlaceUnderTheBarrel(GameHost game)
    {
        game.Do("press IxvaVel/Tactical Light/Place On Held Gun (Pointer)");
        game.Do("pose left 0.23 0.95 0.44 -90 0 0");
        game.Do("frames 3");
        game.Do("input left trigger 1");
        game.Do("frames 3");
        game.Do("input left trigger 0");
        game.Do("frames 30");
    }

    // Tactical Light: the pointer places the unit where it hits the held gun; the spot is saved for that kind of gun,
    // so every gun of the kind carries it, also after a restart.
    [Fact]
    public void PointerPlacesTheLightOnEveryGunOfTheKind()
    {
        string dir;
        using (var game = Play.Start())
        {
            dir = game.GameDir;
            game.Do("gun right");
            PlaceUnderTheBarrel(game);
            Assert.Contains("Placed. Grab the light with your free hand to switch it off and on", game.Output);
            Assert.Contains("[Scene] Pistol/IxvaVel_TacLight @ (0.23, 1.12, 0.44)", game.Do("scene Pistol/IxvaVel_TacLight"));
            Assert.Equal(3, Count(game.Do("scene TacLightFx"), "IxvaVel_TacLightFx"));
            game.Do("gun left");
            game.Do("frames 30");
            Assert.Equal(2, Count(game.Do("scene Pistol/IxvaVel_TacLight"), "Pistol/IxvaVel_TacLight"));
        }
        Assert.Contains("Spots = \"Host.Spawnable.Pistol|0|", System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "UserData", "MelonPreferences.cfg")));
        using var again = Play.Start("--game", dir);
        again.Do("gun right");
        again.Do("frames 30");
        Assert.Equal(1, Count(again.Do("scene Pistol/IxvaVel_TacLight"), "Pistol/IxvaVel_TacLight"));
    }

    // The grip at the light, or the menu, switches it off and on.
    [Fact]
    public void GripAtTheLightOrTheMenuSwitchesIt()
    {
        using var game = Play.Start();
        game.Do("gun right");
        PlaceUnderTheBarrel(game);
        game.Do("pose left 0.23 1.1 0.48");
        game.Do("input left grip 1");
        game.Do("frames 2");
        Assert.Equal(0, Count(game.Do("scene TacLightFx"), "IxvaVel_TacLightFx"));
        game.Do("input left grip 0");
        game.Do("frames 2");
        game.Do("input left grip 1");
        game.Do("frames 2");
        Assert.Equal(3, Count(game.Do("scene TacLightFx"), "IxvaVel_TacLightFx"));
        game.Do("set IxvaVel/Tactical Light/On (or grab the light) false");
        game.Do("frames 2");
        Assert.Equal(0, Count(game.Do("scene TacLightFx"), "IxvaVel_TacLightFx"));
        game.Do("set IxvaVel/Tactical Light/On (or grab the light) true");
        game.Do("frames 2");
        Assert.Equal(3, Count(game.Do("scene TacLightFx"), "IxvaVel_TacLightFx"));
    }

    // Placing needs a held gun and a pointer on it, a second press cancels, and Remove takes the kind's light off.
    [Fact]
    public void PlacingAndRemovingNeedAGunAndAHit()
    {
        using var game = Play.Start();
        Assert.Contains("Hold the gun first", game.Do("press IxvaVel/Tactical Light/Place On Held Gun (Pointer)"));
        game.Do("gun right");
        game.Do("press IxvaVel/Tactical Light/Place On Held Gun (Pointer)");
        Assert.Contains("Placing cancelled", game.Do("press IxvaVel/Tactical Light/Place On Held Gun (Pointer)"));
        game.Do("press IxvaVel/Tactical Light/Place On Held Gun (Pointer)");
        game.Do("pose left -0.5 1.1 0.4");
        game.Do("frames 2");
        game.Do("input left trigger 1");
        Assert.Contains("Point the laser at the gun itself", game.Do("frames 2"));
        game.Do("input left trigger 0");
        game.Do("pose left 0.23 0.95 0.44 -90 0 0");
        game.Do("frames 2");
        game.Do("input left trigger 1");
        Assert.Contains("Placed.", game.Do("frames 2"));
        Assert.Contains("Removed from this kind of gun", game.Do("press IxvaVel/Tactical Light/Remove From Held Gun's Kind"));
        game.Do("frames 30");
        Assert.DoesNotContain("IxvaVel_TacLight", game.Do("scene Pistol/IxvaVel_TacLight"));
        Assert.Contains("This kind of gun has no light on it", game.Do("press IxvaVel/Tactical Light/Remove From Held Gun's Kind"));
    }
}
