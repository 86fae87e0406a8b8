using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

// Jams are rolled on the pack's random numbers (UnityEngine.Random); the tests make each roll certain through the
// pack's own rates: Jam Rate 5 x 25 % per shot once hot, Double Feed 100 %, and a Rate of 250 from the preferences
// file for the 0.4 % dud roll. Shots one frame apart heat the gun; the third can jam, the fourth surely does.
public class GunJamTests
{
    const string Jam = "IxvaVel/Gun Jamming/";

    static string Run(GameHost game, params string[] commands) => string.Concat(commands.Select(game.Do));

    // Frames run in both games (their messages cross in real time) until the first game's command shows, or stops
    // showing, the text.
    static bool Shows(GameHost game, GameHost other, string command, string what, bool shown = true)
    {
        for (int i = 0; i < 200; i++, System.Threading.Thread.Sleep(5))
        {
            Play.Both(other, game, 2);
            if (game.Do(command).Contains(what) == shown) return true;
        }
        return false;
    }

    static int Count(string said, string what) => Regex.Matches(said, Regex.Escape(what)).Count;

    // Certain jams of the given kinds only; the gun in the right hand; the game's hooks in place (they go in one at
    // a time from 8 s after the level loads).
    static void Arm(GameHost game, params string[] off)
    {
        Run(game, "set " + Jam + "Jam Rate (x) 5", "set " + Jam + "Pistol Rapid-Fire % 25");
        foreach (var type in off) game.Do("set " + Jam + "Jam Types/" + type + " false");
        Run(game, "gun right", "wait 15");
    }

    [Fact]
    public void RapidFireStovepipesTheGunWhichThenClicksUntilTheSlideIsRacked()
    {
        using var game = Play.Start();
        Run(game, "set " + Jam + "Jam Types/Jam Popup true");
        Arm(game, "Dud", "Failure To Feed");
        var shots = game.Do("fire right 4");
        Assert.Contains("[Notification] Stovepipe - rack the slide", shots);
        Assert.Contains("Pistol/ShellSpawn/Jam_Case @ (0.25, 1.18, 0.40)", game.Do("scene Jam_"));
        var jammed = Run(game, "wait 1", "fire right 3");
        Assert.Equal(3, Count(jammed, "[Host] click"));
        Run(game, "rack right");
        Assert.DoesNotContain("Pistol/ShellSpawn/Jam_", game.Do("scene Jam_"));
        Assert.Contains("[Host] bang", game.Do("fire right"));
        Run(game, "set " + Jam + "Enabled false", "wait 1");
        Assert.Equal(6, Count(game.Do("fire right 6"), "[Host] bang"));
    }

    [Fact]
    public void SlowFireStaysCoolAndTheJamTypesFollowTheirSwitches()
    {
        using var game = Play.Start();
        Arm(game, "Dud", "Stovepipe");
        for (int i = 0; i < 6; i++) Assert.Contains("[Host] bang", Run(game, "fire right", "wait 0.8"));
        Assert.Contains("Pistol/ShellSpawn/Jam_Round", Run(game, "fire right 4", "scene Jam_"));
        Assert.DoesNotContain("[Notification]", game.Output);
        Run(game, "wait 1", "rack right", "set " + Jam + "Double Feed % (rack loaded) 100", "wait 1", "rack right");
        Assert.Equal(2, Count(game.Do("scene Jam_"), "Pistol/ShellSpawn/Jam_Round"));
        Assert.Contains("[Host] click", game.Do("fire right"));
    }

    [Fact]
    public void AMarginalRoundDudsAndSettingsFromThePreferencesFileAreUsedAsTheyAre()
    {
        string dir = Directory.CreateTempSubdirectory("gunjam-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "UserData"));
        File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), "[GunJamming]\nRate = 250\nPopup = true\nStovepipe = false\nFailureToFeed = false\n");
        using (var game = Play.Start("--game", dir))
        {
            Assert.Contains("Jam Rate (x) = 250", game.Do("menu " + Jam.TrimEnd('/')));
            Run(game, "gun right", "wait 15");
            Assert.Contains("[Host] bang", game.Do("fire right"));
            var dud = Run(game, "wait 1", "fire right");
            Assert.Contains("[Notification] Dud - rack the slide", dud);
            Assert.Contains("[Host] click", dud);
            Run(game, "rack right", "set " + Jam + "Jam Types/Double Feed false");
            Assert.Contains("[Host] bang", game.Do("fire right"));
        }
        using var again = Play.Start("--game", dir);
        Assert.Contains("Double Feed = False", again.Do("menu " + Jam + "Jam Types"));
    }

    [Fact]
    public void AJamShowsOnTheOtherPlayersCopyOfTheGun()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 400);
            Arm(host, "Dud", "Failure To Feed");
            Assert.True(Shows(joiner, host, "scene Pistol", "[Scene] Pistol @"), "the gun is copied to the other player");
            host.Do("fire right 4");
            Assert.True(Shows(joiner, host, "scene Jam_", "Pistol/ShellSpawn/Jam_Case"), "the stovepipe shows on the copy");
            host.Do("rack right");
            Assert.True(Shows(joiner, host, "scene Jam_", "Pistol/ShellSpawn/Jam_", false), "the rack clears the copy");
        }
    }

    [Fact]
    public void TimelineReplaysTheJamOnTheReplayedGunUntilItsRack()
    {
        using var game = Play.Start();
        Arm(game, "Dud", "Stovepipe");
        Run(game, "timeline record", "wait 0.5", "fire right 4", "wait 1", "rack right", "wait 1", "timeline stop", "timeline play", "wait 1");
        Assert.Contains("Pistol [Timeline]/ShellSpawn/Jam_Round", game.Do("scene Jam_"));
        Run(game, "wait 1");
        Assert.DoesNotContain("Pistol [Timeline]/ShellSpawn/Jam_", game.Do("scene Jam_"));
    }
}
