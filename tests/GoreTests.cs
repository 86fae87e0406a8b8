/*
 * Drives the player gore features through scripted host commands and checks what each game logs:
 * heads shot off, limbs cut, torn or twisted off, bones broken from the menu, by falls or by
 * grips, and limbs put back or regrown. Two-player tests start a lobby, run the joiner's setup
 * commands, let both games settle for 450 frames, then act in the host's game and poll the
 * joiner's log with Until. Single-player tests start one game and read the answers straight from
 * the text each command returns. Menu paths are built from the Page and Bones prefixes.
 */
using System.IO;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class GoreTests
{
    /// <summary>
    /// Both prefixes end in a slash so a setting or button name can be appended directly; the
    /// saved-settings test trims that slash off again to name the menu page.
    /// </summary>
    const string Page = "IxvaVel/Player Gore/", Bones = Page + "Broken Bones/";

    /// <summary>
    /// Commands run in the order given, each one finishing before the next starts, so a pose always
    /// comes before the input or swing that depends on it.
    /// </summary>
    static void Do(GameHost game, params string[] commands)
    {
        foreach (var c in commands) game.Do(c);
    }

    // Two players whose sync has settled. In the host's game the joiner (player 1) stands at (2, 0, 3), facing +z,
    // arms out: the left forearm runs from x 1.55 to 1.3 at height 1.43, the right one from 2.45 to 2.7.
    static (GameHost host, GameHost joiner) Lobby(params string[] joinerFirst)
    {
        var (host, joiner) = Play.Lobby();
        // The joiner's setup commands run before the settle frames, so a setting such as gore on
        // players being off is already in place before the host acts.
        Do(joiner, joinerFirst);
        Play.Both(host, joiner, 450);
        return (host, joiner);
    }

    // Frames in both games until the text shows in the game's log (messages cross the lobby in real time).
    static void Until(GameHost host, GameHost joiner, GameHost game, string text)
    {
        // Runs one frame of both games at a time, for at most 300 rounds, and stops as soon as the
        // text shows; the assert afterwards turns a timeout into a failure that names the missing
        // text.
        for (int i = 0; i < 300 && !game.Output.Contains(text); i++) Play.Both(host, joiner, 1);
        Assert.Contains(text, game.Output);
    }

    // A knife swung through the joiner's left or right forearm at 5 m/s, once blades may cut again (0.35 s).
    static void Slash(GameHost host, float x) => Do(host, "frames 32", "knife right", $"pose right {x} 1.43 2.5", $"swing right {x} 1.43 3.0");

    [Fact]
    public void ShotsTakeAnotherPlayersHeadOverFusionAndKillThem()
    {
        var (host, joiner) = Lobby();
        using (host) using (joiner)
        {
            // The gun is aimed at x 2 and height 1.63, the joiner's head, and fired once; after 10
            // more frames the head must still be on.
            Do(host, "pose right 2 1.63 2", "gun right", "fire right");
            Play.Both(host, joiner, 10);
            Assert.DoesNotContain("lost Head", joiner.Output);
            host.Do("fire right");
            // The second shot takes the head off, and the host logs it within that same command,
            // while the joiner only learns of it once the message crosses the lobby.
            Assert.Contains("Player 1 lost Head; piece: yes", host.Output);
            Until(host, joiner, joiner, "Player 1 (you) lost Head; piece: yes");
            // Losing the head leaves the joiner dead in the joiner's own game.
            Assert.Contains("dead", joiner.Do("health"));
            Play.Both(host, joiner, 500);
            // The joiner did confirm this loss, so after 500 more frames the host must not have
            // reported an unconfirmed cut.
            Assert.DoesNotContain("didn't confirm", host.Output);
            // A second after the loss the host also logs where the head piece is, each coordinate
            // with two decimal places.
            Assert.Matches(@"Player 1's head, a second later: .* piece at \(-?\d+\.\d\d, -?\d+\.\d\d, -?\d+\.\d\d\) moving", host.Output);
        }
    }

    [Fact]
    public void ACutThatIsNeverConfirmedIsReportedOnce()
    {
        // With gore on players off in the joiner's game, the joiner never confirms any cut the
        // host makes.
        var (host, joiner) = Lobby("set " + Page + "Gore On Players false");
        using (host) using (joiner)
        {
            // Each forearm is cut once, and each cut is followed by 500 frames so its confirmation
            // can time out.
            Slash(host, 1.45f);
            Play.Both(host, joiner, 500);
            Slash(host, 2.55f);
            Play.Both(host, joiner, 500);
            Assert.DoesNotContain("lost", joiner.Output);
            // Two cuts went unconfirmed, yet the host reports the failure only once.
            Assert.Single(Regex.Matches(host.Output, "Player 1 didn't confirm a cut"));
        }
    }

    [Fact]
    public void BladesTearsAndTwistsCutAndBreakAnotherPlayersLimbs()
    {
        var (host, joiner) = Lobby();
        using (host) using (joiner)
        {
            Slash(host, 1.45f);
            Until(host, joiner, joiner, "Player 1 (you) lost LeftLowerArm");
            // With the left grip held, the left hand is dragged along the left arm from x 1.65 out
            // to 1.1, and the joiner reports losing the left upper arm.
            Do(host, "pose left 1.65 1.43 2.9", "input left grip 1", "frames 2", "swing left 1.1 1.43 2.9");
            Until(host, joiner, joiner, "Player 1 (you) lost LeftUpperArm");
            // The grip is let go, the hand is moved to the right forearm at x 2.5 and grips again,
            // then the hand is turned 60 degrees on the pose's third angle; the joiner logs a
            // broken right forearm rather than a lost one.
            Do(host, "input left grip 0", "pose left 2.5 1.43 2.95", "frames 2", "input left grip 1", "frames 2", "pose left 2.5 1.43 2.95 0 0 60", "frames 2");
            Until(host, joiner, joiner, "You broke your RightLowerArm");
        }
    }

    [Fact]
    public void BreakItOnNearestPlayerBreaksTheirBone()
    {
        var (host, joiner) = Lobby();
        using (host) using (joiner)
        {
            // With RightLeg chosen as the bone, the nearest-player button breaks the joiner's
            // right lower leg, and the broken leg then puts the joiner down.
            Do(host, "set " + Bones + "Bone RightLeg", "press " + Bones + "Break It On Nearest Player");
            Until(host, joiner, joiner, "You broke your RightLowerLeg");
            Until(host, joiner, joiner, "Leg off: going down");
        }
    }

    [Fact]
    public void LimbsComeBackWhenPutBackOrAfterRegrowSeconds()
    {
        var (host, joiner) = Lobby();
        using (host) using (joiner)
        {
            Slash(host, 2.55f);
            Until(host, joiner, joiner, "lost RightLowerArm");
            // The button answers at once in the joiner's own game, while the host only hears of it
            // through the lobby.
            joiner.Do("press " + Page + "Put My Limbs Back");
            Assert.Contains("Player 1 is whole again", joiner.Output);
            Until(host, joiner, host, "Player 1 is whole again");
            Slash(host, 2.55f);
            // The joiner's log keeps the first loss message, so the second cut is only seen once
            // the text matches twice.
            for (int i = 0; i < 300 && Regex.Matches(joiner.Output, "lost RightLowerArm").Count < 2; i++) Play.Both(host, joiner, 1);
            Assert.Equal(2, Regex.Matches(joiner.Output, "lost RightLowerArm").Count);
            // The limbs come back between 29 and 31 seconds after the second loss was seen.
            Assert.DoesNotContain("grew back", joiner.Do("wait 29"));
            Assert.Contains("Your limbs grew back", joiner.Do("wait 2"));
        }
    }

    [Fact]
    public void ABrokenHandDropsWhatItHoldsAndABrokenLegPutsYouDownUntilHealed()
    {
        using var game = Play.Start();
        // The pistol goes into the left hand, which is posed low, and its height there is
        // recorded.
        Do(game, "gun left", "pose left -0.5 1 0.5", "frames 2");
        float held = ClonesTests.Y(game, "Pistol");
        Assert.Contains("You broke your LeftLowerArm", game.Do("press " + Bones + "Break It On Me"));
        // Pressing again while the bone is already broken reports no new break.
        Assert.DoesNotContain("You broke", game.Do("press " + Bones + "Break It On Me"));
        Do(game, "frames 2", "pose left -0.5 1.4 0.5", "frames 2");
        // Raising the broken hand to 1.4 leaves the pistol at the recorded height, so the broken
        // hand no longer carries it.
        Assert.Equal(held, ClonesTests.Y(game, "Pistol"));
        game.Do("press " + Bones + "Heal My Bones");
        // Once the bones are healed, the same bone can break again.
        Assert.Contains("You broke your LeftLowerArm", game.Do("press " + Bones + "Break It On Me"));
        Do(game, "set " + Bones + "Bone LeftLeg", "press " + Bones + "Break It On Me");
        // The break to the left leg brings the player down within the very next frame.
        Assert.Contains("Leg off: going down", game.Do("frames 1"));
    }

    [Fact]
    public void APieceHeldByOnePlayerMovesForTheOther()
    {
        var (host, joiner) = Lobby();
        using (host) using (joiner)
        {
            Slash(host, 1.45f);
            Until(host, joiner, joiner, "lost LeftLowerArm");
            // The scene command reports the piece's position, and the regex captures its three
            // coordinates as text to pass straight into a pose.
            var at = Regex.Match(host.Do("scene Gore_LeftLowerArm"), @"Gore_LeftLowerArm @ \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)").Groups;
            // Empties the right hand, moves it onto the piece, grabs it and carries it to (0, 1,
            // 1).
            Do(host, "drop right", $"pose right {at[1]} {at[2]} {at[3]}", "grab right", "pose right 0 1 1");
            float held = ClonesTests.Y(host, "Gore_LeftLowerArm");
            // Waits until the joiner's copy of the piece reaches exactly the height the host sees;
            // the range check then shows it was lifted off the floor.
            for (int i = 0; i < 300 && ClonesTests.Y(joiner, "Gore_LeftLowerArm") != held; i++) Play.Both(host, joiner, 1);
            Assert.Equal(held, ClonesTests.Y(joiner, "Gore_LeftLowerArm"));
            Assert.InRange(ClonesTests.Y(joiner, "Gore_LeftLowerArm"), 0.7f, 1f);
        }
    }

    [Fact]
    public void AHardLandingBreaksAFootAndPutsYouDown()
    {
        using var game = Play.Start();
        // A drop from 8 m with falls set not to break bones breaks nothing; the same drop with the
        // setting on breaks the left lower leg and puts the player down.
        Do(game, "set " + Bones + "Falls Break My Bones false", "teleport 0 8 0", "frames 200");
        Assert.DoesNotContain("You broke", game.Output);
        Do(game, "set " + Bones + "Falls Break My Bones true", "teleport 0 8 0", "frames 200");
        Assert.Contains("You broke your LeftLowerLeg", game.Output);
        Assert.Contains("Leg off: going down", game.Output);
    }

    [Fact]
    public void PlayerGoreSettingsAreSaved()
    {
        // A fresh temporary game folder is shared by two games started one after the other, so the
        // second can only see the settings if the first saved them.
        string dir = Directory.CreateTempSubdirectory("gore-").FullName;
        using (var game = Play.Start("--game", dir))
            Do(game, "set " + Page + "Shots To Blow Head Off 5", "set " + Bones + "Heal After (seconds) 120", "set " + Bones + "Bone RightArm");
        using (var game = Play.Start("--game", dir))
        {
            var menu = game.Do("menu " + Page.TrimEnd('/'));
            Assert.Contains("Shots To Blow Head Off = 5", menu);
            Assert.Contains("Heal After (seconds) = 120", menu);
            Assert.Contains("Bone = RightArm", menu);
        }
    }
}
