/*
 * End-to-end tests drive a running game host through text commands and check the sling by reading
 * back notifications, the drawn bounds of named objects and object positions. Slung starts a game
 * with the pistol option on and a gun already in the right hand, so most tests begin from a worn
 * strap. Run keeps the output of several commands in their order, so one Contains check can cover
 * a whole sequence. Two tests reuse one temporary game directory across two sessions to check what
 * survives a restart.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

// The host's pistol is no long gun, so most tests turn on "Pistols Too". Held in the right hand at rest, its
// automatic clip points sit at (0.23, 1.13, 0.46) (front) and (0.23, 1.13, 0.32) (rear).
public class SlingTests
{
    /// <summary>
    /// Menu path prefix; each setting or button label is appended directly, so the trailing slash
    /// must stay.
    /// </summary>
    const string Sling = "IxvaVel/Sling/";

    /// <summary>
    /// Commands run in the given order and their outputs are joined with no separator, so the
    /// result is only fit for substring checks.
    /// </summary>
    static string Run(GameHost game, params string[] commands) => string.Concat(commands.Select(game.Do));

    /// <summary>
    /// Invariant culture so a decimal point in host output parses the same under any machine
    /// locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // min x y z, max x y z of what is drawn under that name.
    static float[] Bounds(GameHost game, string name)
    {
        // The reply must hold the name, three numbers, '..', and three more; the name is escaped
        // so any regex characters in it match literally.
        var m = Regex.Match(game.Do("bounds " + name), Regex.Escape(name) + @" (\S+) (\S+) (\S+) \.\. (\S+) (\S+) (\S+)");
        // Returns null rather than throwing when the pattern is absent, which tests use to assert
        // nothing is drawn. Index 0 is min x, 1 min y, 4 max y and 5 max z.
        return m.Success ? Enumerable.Range(1, 6).Select(i => F(m.Groups[i].Value)).ToArray() : null;
    }

    static GameHost Slung(params string[] flags)
    {
        var game = Play.Start(flags);
        // The pistol option is set before the grab, so the grab already counts the pistol; two
        // frames follow before anything is measured.
        Run(game, "set " + Sling + "Pistols Too true", "gun right", "frames 2");
        return game;
    }

    [Fact]
    public void GrabbingAGunPutsOnAStrapWornFromTheGunToTheShoulderAndARifleOnlyDefaultSkipsPistols()
    {
        // Without the pistol option a pistol grab draws no strap, which is the rifle-only default.
        using (var plain = Play.Start())
        {
            Run(plain, "gun right", "frames 2");
            Assert.Null(Bounds(plain, "Sling_Strap"));
        }
        using var game = Slung();
        var strap = Bounds(game, "Sling_Strap");
        // Max z past 0.45 means the strap reaches the front clip at z 0.46, and max y between 1.38
        // and 1.45 puts its top at shoulder height.
        Assert.True(strap[5] > 0.45f && strap[4] > 1.38f && strap[4] < 1.45f, "from the front clip up to the shoulder");
        Assert.Equal(new[] { 0.23f, 1.13f, 0.46f }, Play.At(game, "Sling_Hardware/FrontLoop"));
        // Switching side must move the strap's min x by more than 0.1.
        Run(game, "set " + Sling + "Side (L/R) Left", "wait 1");
        Assert.True(Bounds(game, "Sling_Strap")[0] > strap[0] + 0.1f, "worn from the other shoulder");
        Run(game, "set " + Sling + "Enabled false");
        Assert.Null(Bounds(game, "Sling_Strap"));
    }

    [Fact]
    public void OffTheBodyTheStrapHangsFromTheGunAndRestsOnWhatIsBelow()
    {
        using var game = Play.Start();
        // With Wear On Grab off the strap is not worn; min y held between 0.56 and 0.62 checks
        // that it stops on the placed block.
        Run(game, "block 0.23 0.5 0.4 0.4 0.2 0.4", "set " + Sling + "Pistols Too true", "set " + Sling + "Wear On Grab false", "gun right", "wait 1");
        Assert.InRange(Bounds(game, "Sling_Strap")[1], 0.56f, 0.62f);
        Run(game, "press " + Sling + "Put Sling On", "wait 1");
        Assert.True(Bounds(game, "Sling_Strap")[4] > 1.2f, "put on, it reaches up to the body");
    }

    [Fact]
    public void TheFrontClipFollowsTheSupportHandUntilAFaceButtonLocksIt()
    {
        using var game = Slung();
        // The hand at z 0.37 puts the front clip at 0.42, and at 0.43 it gives 0.48: the clip
        // follows the hand with a 0.05 offset in z.
        Run(game, "pose left 0.21 1.15 0.37", "grab left", "frames 3");
        Assert.Equal(0.42f, Play.At(game, "FrontLoop")[2]);
        Run(game, "pose left 0.21 1.15 0.43", "frames 3");
        Assert.Equal(0.48f, Play.At(game, "FrontLoop")[2]);
        // Once locked, moving the hand back to 0.37 leaves the clip at 0.48, until Unlock Front
        // Clip makes it follow again at 0.42.
        Assert.Contains("[Notification] Sling: Front clip locked", Run(game, "input left a 1", "frames 2", "input left a 0"));
        Run(game, "pose left 0.21 1.15 0.37", "frames 3");
        Assert.Equal(0.48f, Play.At(game, "FrontLoop")[2]);
        Run(game, "press " + Sling + "Unlock Front Clip", "frames 3");
        Assert.Equal(0.42f, Play.At(game, "FrontLoop")[2]);
    }

    [Fact]
    public void AnEmptyHandPullsTheStrapOffAndLetsItGoAtTheBodyToPutItOn()
    {
        using var game = Slung();
        // Gripping near the shoulder alone does not take the sling off; it comes off only after
        // the hand pulls out to z 0.9, and goes back on when released near the body at z 0.1.
        Assert.DoesNotContain("Sling off", Run(game, "pose left -0.1 1.36 -0.02", "frames 2", "input left grip 1", "frames 2"));
        Assert.Contains("[Notification] Sling: Sling off", Run(game, "pose left -0.1 1.3 0.9", "frames 5"));
        Assert.Contains("[Notification] Sling: Sling on", Run(game, "pose left -0.1 1.3 0.1", "frames 5", "input left grip 0", "frames 2"));
    }

    [Fact]
    public void ADroppedGunHangsOnTheSlingAndFallsAwayWithoutIt()
    {
        using (var game = Slung())
        {
            // With hanging on, the dropped pistol must settle between y 0.6 and 1.4 and the strap
            // must still be drawn.
            Run(game, "drop right", "wait 3");
            var gun = Play.At(game, "Pistol");
            Assert.True(gun[1] > 0.6f && gun[1] < 1.4f, "hanging from the shoulder");
            Assert.NotNull(Bounds(game, "Sling_Strap"));
        }
        using var loose = Slung();
        // With hanging off the gun ends below y 0.3; the strap is checked only after a left stick
        // input and three more seconds.
        Run(loose, "set " + Sling + "Gun Hangs On Sling false", "drop right", "wait 3");
        Assert.True(Play.At(loose, "Pistol")[1] < 0.3f, "the gun fell to the floor");
        Run(loose, "input left stick 0 1", "wait 3");
        Assert.Null(Bounds(loose, "Sling_Strap"));
    }

    [Fact]
    public void LaserPlacedClipPointsAreUsedAndSavedUntilReset()
    {
        // A fresh temporary directory passed with --game lets the second session read what the
        // first one saved.
        string dir = Directory.CreateTempSubdirectory("sling-").FullName;
        using (var game = Slung("--game", dir))
        {
            // Unslinging first leaves no gun held, so starting placement is refused.
            Assert.Contains("Grab the gun first", Run(game, "press " + Sling + "Unsling Current Gun", "press " + Sling + "Place Clip Points (Laser)"));
            Run(game, "gun right", "frames 2", "press " + Sling + "Place Clip Points (Laser)", "pose left -0.2 1.15 0.7 0 90 0", "frames 2");
            // A press at z 0.7 misses the gun and is rejected; the next presses at z 0.34 and 0.44
            // set the rear and front points, as the loop positions below show.
            Assert.Contains("Point the laser at the gun itself", Run(game, "input left trigger 1", "frames 2", "input left trigger 0", "frames 2"));
            Run(game, "pose left -0.2 1.15 0.34 0 90 0", "frames 2", "input left trigger 1", "frames 2", "input left trigger 0", "frames 2");
            var saved = Run(game, "pose left -0.2 1.15 0.44 0 90 0", "frames 2", "input left trigger 1", "frames 2", "input left trigger 0", "frames 2");
            Assert.Contains("Clip points saved for Pistol", saved);
            Assert.Equal(new[] { 0.22f, 1.15f, 0.44f }, Play.At(game, "FrontLoop"));
            Assert.Equal(new[] { 0.22f, 1.15f, 0.34f }, Play.At(game, "RearLoop"));
        }
        // A new session on the same directory keeps the placed front point; reset returns it to
        // the automatic 0.46, and a second reset reports there is nothing to undo.
        using var again = Slung("--game", dir);
        Assert.Equal(new[] { 0.22f, 1.15f, 0.44f }, Play.At(again, "FrontLoop"));
        Assert.Contains("back to automatic for Pistol", again.Do("press " + Sling + "Reset Clip Points"));
        Run(again, "frames 2");
        Assert.Equal(new[] { 0.23f, 1.13f, 0.46f }, Play.At(again, "FrontLoop"));
        Assert.Contains("uses the automatic clip points already", again.Do("press " + Sling + "Reset Clip Points"));
    }

    [Fact]
    public void SwitchingToATallerAvatarRefitsTheStrapAndSettingsComeBackAfterARestart()
    {
        string dir = Directory.CreateTempSubdirectory("sling-").FullName;
        using (var game = Slung("--game", dir))
        {
            float top = Bounds(game, "Sling_Strap")[4];
            Run(game, "avatar 2.2", "frames 2");
            // Switching to a 2.2 avatar must raise the strap's top by 0.04 to 0.08.
            Assert.InRange(Bounds(game, "Sling_Strap")[4] - top, 0.04f, 0.08f);
            Run(game, "set " + Sling + "Texture Black", "set " + Sling + "Sling Length (cm) 100", "set " + Sling + "Wear Position Chest");
        }
        // Started without Slung, so Pistols Too = True in this menu can only come from what the
        // first session saved.
        using var again = Play.Start("--game", dir);
        var menu = again.Do("menu " + Sling.TrimEnd('/'));
        foreach (var shown in new[] { "Texture = Black", "Sling Length (cm) = 100", "Wear Position = Chest", "Pistols Too = True" })
            Assert.Contains(shown, menu);
    }

    [Fact]
    public void FriendsSeeTheStrap()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 400);
            Run(host, "set " + Sling + "Pistols Too true", "gun right");
            float[] strap = null;
            // Both games are stepped together up to 200 rounds, 5 ms apart, until the host's strap
            // is drawn on the joiner under the remote name.
            for (int i = 0; i < 200 && strap == null; i++, System.Threading.Thread.Sleep(5))
            {
                Play.Both(host, joiner, 2);
                strap = Bounds(joiner, "Sling_Remote_0");
            }
            Assert.True(strap != null && strap[5] > 0.4f && strap[4] > 1.35f, "the friend's strap runs from the gun up to the shoulder");
            host.Do("press " + Sling + "Unsling Current Gun");
            // The same poll waits for the remote strap to vanish; if it never does, strap stays
            // non-null and the assertion fails.
            for (int i = 0; i < 200 && strap != null; i++, System.Threading.Thread.Sleep(5))
            {
                Play.Both(host, joiner, 2);
                strap = Bounds(joiner, "Sling_Remote_0");
            }
            Assert.Null(strap);
        }
    }

    [Fact]
    public void TimelineDrawsTheStrapOnTheReplayedGunAndHangsItFromTheGunADeadCloneDropped()
    {
        using var game = Slung();
        Run(game, "wait 10", "timeline record", "wait 3", "timeline stop", "timeline play", "wait 0.8");
        // game.Output holds the whole log, so this line may have been written during any earlier
        // command.
        Assert.Contains("the replayed sling is on Pistol [Timeline]", game.Output);
        Assert.True(Bounds(game, "Timeline_SlingStrap")[4] > 1.38f, "replayed from the gun up to the shoulder");
        var dropped = Run(game, "pose right 0 1.7 1.2 0 180 0", "frames 2", "fire right", "wait 1");
        Assert.Contains("Pistol [Timeline] was dropped by a dead clone; its sling hangs from it now", dropped);
        var gun = Play.At(game, "Pistol [Timeline]");
        var strap = Bounds(game, "Timeline_SlingStrap");
        // The gun below y 0.3 and the strap's top within 0.6 of it show the strap went down with
        // the dropped gun.
        Assert.True(gun[1] < 0.3f && strap[4] < gun[1] + 0.6f, "the strap went down with the dropped gun");
    }
}
