using System.IO;
using System.Linq;
using Xunit;

namespace IxvaVel.Tests;

public class NightVisionTests
{
    const string Toggle = "set IxvaVel/Night Vision/Night Vision ";

    static int Layers(Host.GameHost game) =>
        game.Do("scene Headset/IxvaVel_NightVision/IxvaVel_NightVision_Layer").Split('\n').Count(l => l.StartsWith("[Scene]"));

    // The job: an empty hand at the forehead plus grip puts green layers under the head camera, gained from the light.
    [Fact]
    public void ForeheadGripPutsGainedLayersUnderTheHeadCamera()
    {
        using var game = Play.Start();
        game.Do("light 0.5");
        game.Do("pose left 0 1.72 0.1");
        var on = game.Do("input left grip 1") + game.Do("frames 2");
        Assert.Contains("Night vision on: brightening with Universal Render Pipeline/Particles/Unlit (Particles), light here 0.5000, gain x1.3", on);
        Assert.True(Layers(game) >= 2);
        game.Do("input left grip 0");
        game.Do("frames 60");
        game.Do("input left grip 1");
        game.Do("frames 2");
        Assert.Equal(0, Layers(game));
    }

    // The gesture needs an empty hand near the forehead and the setting on.
    [Fact]
    public void GestureNeedsAnEmptyHandAtTheForeheadAndTheSetting()
    {
        using var game = Play.Start();
        void Squeeze() { game.Do("input right grip 1"); game.Do("frames 2"); game.Do("input right grip 0"); game.Do("frames 60"); }
        game.Do("pose right 0 1.2 0.4");
        Squeeze();
        game.Do("pose right 0 1.72 0.1");
        game.Do("gun right");
        Squeeze();
        Assert.DoesNotContain("Night vision on", game.Output);
        game.Do("level");
        game.Do("set IxvaVel/Night Vision/Forehead + Grip Toggles false");
        game.Do("pose right 0 1.72 0.1");
        Squeeze();
        Assert.DoesNotContain("Night vision on", game.Output);
        game.Do("set IxvaVel/Night Vision/Forehead + Grip Toggles true");
        Squeeze();
        Assert.Contains("Night vision on", game.Output);
    }

    // Pitch black floods the map with even light (its lightmap taken over) at a fixed gain, and light gives it back.
    [Fact]
    public void PitchBlackFloodsTheMapUntilTheLightComesBack()
    {
        using var game = Play.Start();
        game.Do("light 0.002");
        var dark = game.Do(Toggle + "true") + game.Do("frames 2");
        Assert.Contains("even light on (pitch black)", dark);
        Assert.Contains("gain x6.4", dark);
        game.Do("light 0.3");
        Assert.Contains("even light off", game.Do("wait 0.5"));
        game.Do("set IxvaVel/Night Vision/Light Up Pitch Black Maps false");
        game.Do("light 0");
        Assert.DoesNotContain("even light on", game.Do("wait 0.5"));
    }

    // The picture is off while the AC-130's guns or the C-RAM's camera are looked through, and back after.
    [Fact]
    public void OffWhileGunningTheAc130OrOnTheCramCamera()
    {
        using var game = Play.Start();
        game.Do(Toggle + "true");
        game.Do("frames 2");
        game.Do("press IxvaVel/C-RAM/Place C-RAM In Front Of Me");
        game.Do("press IxvaVel/C-RAM/Get On Nearest C-RAM");
        game.Do("frames 5");
        Assert.Equal(0, Layers(game));
        game.Do("press IxvaVel/C-RAM/Get Off (or hold Y)");
        game.Do("frames 5");
        Assert.True(Layers(game) >= 2);
        game.Do("press IxvaVel/AC-130/Spawn AC-130");
        game.Do("frames 5");
        game.Do("press IxvaVel/AC-130/Gunner View");
        game.Do("frames 5");
        Assert.Equal(0, Layers(game));
    }

    // The settings are saved and the next start wears what was chosen; an unreadable model falls back to Dual.
    [Fact]
    public void SettingsLastAcrossAStart()
    {
        string dir;
        using (var game = Play.Start())
        {
            dir = game.GameDir;
            game.Do(Toggle + "true");
            game.Do("set IxvaVel/Night Vision/Goggles Quad");
            game.Do("set IxvaVel/Night Vision/Brightness 2");
        }
        using (var again = Play.Start("--game", dir))
        {
            var menu = again.Do("menu IxvaVel/Night Vision");
            Assert.Contains("Night Vision = True", menu);
            Assert.Contains("Brightness = 2", menu);
            Assert.Contains("picture in picture (Quad)", again.Do("frames 2"));
        }
        var cfg = Path.Combine(dir, "UserData", "MelonPreferences.cfg");
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("\"Quad\"", "\"Octo\""));
        using var third = Play.Start("--game", dir);
        Assert.Contains("picture in picture (Dual)", third.Do("frames 2"));
    }

    // Fusion: a friend's goggles come down on their rig as seen by the other player.
    [Fact]
    public void FriendsGogglesShowOnTheirRig()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            host.Do(Toggle + "true");
            Play.Both(host, joiner, 700);
            var seen = joiner.Do("scene Goggles_Hinge");
            Assert.Contains("[RigManager (Blank)]/Avatar/Hips/Spine/Chest/UpperChest/Neck/Head/IxvaVel_NightVision_Goggles", seen);
            Assert.Contains(", 3.1", seen);
            Assert.DoesNotContain("Goggles", host.Do("scene Goggles_Hinge"));
        }
    }

    // Timeline (recorder 241): the clone flips its goggles down and up again as the player did.
    [Fact]
    public void ReplayFlipsGogglesOnTheClone()
    {
        using var game = Play.Start();
        game.Do(Toggle + "true");
        game.Do("timeline record");
        game.Do("frames 30");
        game.Do(Toggle + "false");
        game.Do("frames 60");
        game.Do("timeline stop");
        game.Do("timeline play");
        game.Do("frames 10");
        Assert.Contains("[Timeline] Clone", game.Do("scene Goggles_Hinge"));
        game.Do("frames 60");
        Assert.Contains("[Timeline] Clone", game.Do("scene Hips"));
        Assert.DoesNotContain("Goggles", game.Do("scene Goggles_Hinge"));
    }
}
