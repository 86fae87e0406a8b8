using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class NukeTests
{
    const string Page = "IxvaVel/Nuke Phone/";

    static void PressY(GameHost game)
    {
        game.Do("input left y 1");
        game.Do("frames 2");
        game.Do("input left y 0");
    }

    static void Launch(GameHost game)
    {
        game.Do("press " + Page + "Get Phone");
        game.Do("frames 2");
        PressY(game);
    }

    // Runs frames until the game prints the text (at most the given seconds); returns what it printed meanwhile.
    static string WaitFor(GameHost game, string text, float seconds)
    {
        var seen = "";
        for (int i = 0; i < seconds * 10 && !seen.Contains(text); i++) seen += game.Do("frames 9");
        Assert.Contains(text, seen);
        return seen;
    }

    // The world position of the first object whose path holds the filter.
    static float[] At(GameHost game, string filter)
    {
        var m = Regex.Match(game.Do("scene " + filter), @"@ \((\S+), (\S+), (\S+)\)");
        Assert.True(m.Success, filter + " is not in the scene");
        return new[] { 1, 2, 3 }.Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }

    static GameHost NoRescue(params string[] flags)
    {
        var game = Play.Start(flags);
        game.Do("set " + Page + "AC-130 Rescue false");
        game.Do("set " + Page + "Countdown (s) 15");
        return game;
    }

    // The job: the phone in the free hand, the launch (voice, countdown, falling bomb), and the blast that kills
    // you and the NPCs inside its radius and throws loose bodies outward.
    [Fact]
    public void PhoneLaunchesAndTheBlastKillsInsideTheRadius()
    {
        using var game = NoRescue();
        game.Do("npc 5 0 5");
        game.Do("npc 400 0 0");
        game.Do("prop 30 1 0");
        Assert.Contains("Phone in your left hand. Press Y to launch", game.Do("press " + Page + "Get Phone"));
        game.Do("frames 2");
        var phone = At(game, "Nuke_Phone");
        var palm = At(game, "Hand (left)/PalmPosition");
        Assert.True(System.Math.Abs(phone[0] - palm[0]) + System.Math.Abs(phone[2] - palm[2]) < 0.1f);
        PressY(game);
        game.Do("frames 5");
        Assert.Contains("Nuke_Voice", game.Do("scene Nuke_Voice"));
        WaitFor(game, "Nuke inbound - impact in 15 s", 10);
        Assert.DoesNotContain("Nuke_Phone", game.Do("scene Nuke_Phone"));
        game.Do("wait 11");
        var high = At(game, "Nuke_Bomb")[1];
        game.Do("wait 1");
        Assert.InRange(At(game, "Nuke_Bomb")[1], 1f, high - 1f);
        WaitFor(game, "Misc Explosive Devices not found", 5);
        game.Do("frames 5");
        Assert.Contains("Nuke_Blast", game.Do("scene Nuke_Blast"));
        Assert.Contains("Headset/Nuke_Flash", game.Do("scene Nuke_Flash"));
        Assert.Contains("Nuke_CloudPool/Nuke_Cloud", game.Do("scene Nuke_Cloud"));
        var health = game.Do("health");
        Assert.Contains("player health 0/100", health);
        Assert.Contains("NPC at (5, 0, 5): hp 0", health);
        Assert.Contains("NPC at (400, 0, 0): hp 100", health);
        Assert.True(At(game, "Prop")[0] > 31f);
    }
}
