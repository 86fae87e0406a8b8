/*
 * Checks the grapple hook through scripted controller input, in single games, a lobby and timeline
 * replays, and on the helicopter's ropes: firing, where the hook bites, the drawn rope, climbing,
 * sliding back, waist clipping, the range limit, the firing lock and saved settings. Positions
 * come from Play.At, and the rope's drawn extent comes from Bounds, which gives the minimum x, y
 * and z and then the maximum x, y and z. FireAtFloor and HangFromLedge set up the two rope shapes
 * most tests start from. A null result from either lookup means the object is not in the scene,
 * and that is how removal is checked.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class GrappleTests
{
    /// <summary>
    /// Scene paths of the live hook and of the player's head.
    /// </summary>
    const string Hook = "Grapple_Visuals/Hook", Head = "ControllerRig/Headset";

    /// <summary>
    /// Returns null when the bounds report does not match, for example when the named object is
    /// gone; tests rely on that to see that a rope was removed.
    /// </summary>
    static float[] Bounds(GameHost game, string name)
    {
        var m = Regex.Match(game.Do("bounds " + name), @"\[Bounds\] \S+ (\S+) (\S+) (\S+) \.\. (\S+) (\S+) (\S+)");
        return m.Success ? new[] { F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value), F(m.Groups[4].Value), F(m.Groups[5].Value), F(m.Groups[6].Value) } : null;
    }

    /// <summary>
    /// Parses with the invariant culture so the dot decimals in the host's text read the same under
    /// any machine locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Run(GameHost game, params string[] commands)
    {
        foreach (var c in commands) game.Do(c);
    }

    // The right hand aims down at the floor 2.17 m ahead (the host level starts with the player at the origin).
    static void FireAtFloor(GameHost game) => Run(game, "pose right 0.25 1.1 0.3 30 0 0", "wait 1", "input right trigger 1", "frames 3", "input right trigger 0");

    // A ledge ahead and above; the hook bites its face at about (0.23, 3.76, 3.5) and the right hand grips the rope.
    static void HangFromLedge(GameHost game) => Run(game, "block 0 4 4 4 1 1", "pose right 0.25 1.1 0.3 -40 0 0", "wait 1",
        "input right trigger 1", "frames 5", "input right trigger 0", "input right grip 1", "frames 2");

    [Fact]
    public void TriggerFiresTheHookWhichBitesWhereTheAimDotWasAndHoldingBReleasesIt()
    {
        using var game = Play.Start();
        // After a second of aiming 30 degrees down, the aim dot sits exactly where the hook will
        // land, at (0.23, 0, 2.17).
        Run(game, "pose right 0.25 1.1 0.3 30 0 0", "wait 1");
        Assert.Equal(new[] { 0.23f, 0f, 2.17f }, Play.At(game, "Grapple_Visuals/Sphere"));
        Run(game, "input right trigger 1", "frames 3", "input right trigger 0");
        Assert.Equal(new[] { 0.23f, 0f, 2.17f }, Play.At(game, Hook));
        var rope = Bounds(game, "Grapple_Rope");
        // Index 5 is the rope's largest z, index 2 its smallest z and index 4 its greatest height,
        // so the rope must reach the hit point, come back behind the palm and rise above hand
        // height.
        Assert.True(rope[5] >= 2.17f && rope[2] < 0.32f && rope[4] > 1.07f, "the rope runs from the hit past the palm");
        // Holding B for just over a second releases the hook, and afterwards neither the hook nor
        // the rope exists.
        Run(game, "input right b 1", "wait 1.1", "frames 10");
        Assert.Null(Play.At(game, Hook));
        Assert.Null(Bounds(game, "Grapple_Rope"));
    }

    [Fact]
    public void GrippingTheRopeHoldsThePlayerAClimbsAndTheTriggerSlidesBack()
    {
        using var game = Play.Start();
        HangFromLedge(game);
        float start = Play.At(game, Head)[1];
        // Holding A for one second climbs the head 1.7 to 2.1 m up the rope.
        Run(game, "input right a 1", "wait 1", "input right a 0", "frames 1");
        float climbed = Play.At(game, Head)[1];
        Assert.InRange(climbed - start, 1.7f, 2.1f);
        // Half a second of trigger while gripping slides the player 1.1 to 1.4 m back down.
        Run(game, "input right trigger 1", "wait 0.5", "input right trigger 0", "frames 1");
        Assert.InRange(climbed - Play.At(game, Head)[1], 1.1f, 1.4f);
        // Letting go of the grip drops the player to the floor, at the standing head height of
        // 1.64.
        Run(game, "input right grip 0", "wait 1.5");
        Assert.Equal(1.64f, Play.At(game, Head)[1]);
    }

    [Fact]
    public void WaistClipHoldsTheLetGoPlayerTheTriggerRappelsAndTheStickPushesOffTheWall()
    {
        using var game = Play.Start();
        HangFromLedge(game);
        // After 1.2 s of climbing, the left click clips the rope at the waist and the grip is let
        // go; 30 frames later the pelvis must still hang above 2.5 m.
        Run(game, "input right a 1", "wait 1.2", "input right a 0", "click left 1", "frames 2", "click left 0", "input right grip 0", "frames 30");
        var clipped = Play.At(game, "PhysicsRig/Pelvis");
        Assert.True(clipped[1] > 2.5f, "the waist clip holds the player up");
        // Half a second of trigger while clipped lowers the pelvis by 1 to 2 m.
        Run(game, "input right trigger 1", "wait 0.5", "input right trigger 0", "frames 2");
        var rappelled = Play.At(game, "PhysicsRig/Pelvis");
        Assert.InRange(clipped[1] - rappelled[1], 1f, 2f);
        // Pulling the left stick back for 30 frames moves the pelvis more than 0.5 m toward
        // smaller z, away from the ledge wall ahead.
        Run(game, "input left stick 0 -1", "frames 30", "input left stick 0 0");
        Assert.True(rappelled[2] - Play.At(game, "PhysicsRig/Pelvis")[2] > 0.5f, "pushed away from the wall");
    }

    [Fact]
    public void FriendsSeeTheRopeAndCanClimbIt()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            // The lobby runs 400 frames first, then the joiner builds the same ledge block in its
            // own game.
            Play.Both(host, joiner, 400);
            joiner.Do("block 0 4 4 4 1 1");
            HangFromLedge(host);
            float[] rope = null;
            // Remote state arrives in real time, so each frame also sleeps 5 ms; the loop stops
            // once the joiner's copy of the rope exists and reaches up to the ledge.
            for (int i = 0; i < 200 && (rope == null || rope[4] < 3.7f); i++, System.Threading.Thread.Sleep(5))
            {
                Play.Both(host, joiner, 1);
                rope = Bounds(joiner, "Grapple_RemoteRope_0");
            }
            Assert.True(rope != null && rope[5] > 3.4f && rope[2] < 0.32f && rope[1] < 1.07f, "the friend's rope is drawn from the hook past the palm");
            // The joiner grips the host's rope and climbs for half a second.
            Run(joiner, "input right grip 1", "frames 2", "input right a 1", "wait 0.5");
            // The joiner's own rig is built after the host's, which stands at (0, 0, 3).
            Assert.True(Play.At(joiner, Head, last: true)[1] > 2.2f, "the friend's rope holds the climbing player");
        }
    }

    [Fact]
    public void TimelineReplaysTheRopeAndTheReplayCanBeClimbed()
    {
        using var game = Play.Start();
        Run(game, "timeline record");
        FireAtFloor(game);
        // After recording, the live rope is released before playback, so only the replay can be
        // holding a hook.
        Run(game, "wait 2", "timeline stop", "press IxvaVel/Grapple/Release Grapple", "frames 10", "timeline play", "wait 1.2");
        Assert.Null(Play.At(game, Hook));
        // The replayed hook sits at the same hit point the live shot had.
        Assert.Equal(new[] { 0.23f, 0f, 2.17f }, Play.At(game, "Timeline_GrappleHook/Hook"));
        Assert.NotNull(Bounds(game, "Timeline_GrappleRope"));
        Run(game, "input right grip 1", "frames 2", "input right a 1", "wait 0.3");
        // The replayed rope is anchored on the floor, so climbing it pulls the head below its
        // standing height of 1.64.
        Assert.True(Play.At(game, Head)[1] < 1.5f, "the replayed rope holds the climbing player");
    }

    [Fact]
    public void HelicopterRopesAreClimbableWithTheGrappleOff()
    {
        using var game = Play.Start();
        // The grapple hand is off, yet the helicopter's lowered ropes can still be gripped and
        // climbed above 1.85 m.
        Run(game, "set IxvaVel/Grapple/Grapple Hand Off", "press IxvaVel/Helicopter/Spawn Helicopter", "frames 2", "press IxvaVel/Helicopter/Ropes Down / Up", "wait 3");
        Run(game, "pose head -1.3 1.64 16.2", "pose right -1.7 1.8 16.6", "input right grip 1", "frames 2", "input right a 1", "wait 0.3");
        Assert.True(Play.At(game, Head)[1] > 1.85f, "climbing the helicopter's rope");
    }

    [Fact]
    public void PastRangeTheHookComesBackAndAStrayTriggerDoesNotRetractAPlacedRopeUnlessUnlocked()
    {
        using var game = Play.Start();
        // With a 10 m range and a level aim, after 8 frames the hook is between 9 and 11.5 m out;
        // once the trigger is let go it returns and disappears.
        Run(game, "set IxvaVel/Grapple/Tuning/Max Range (m) 10", "pose right 0.25 1.1 0.3", "wait 1", "input right trigger 1", "frames 8");
        Assert.InRange(Play.At(game, Hook)[2], 9f, 11.5f);
        Run(game, "input right trigger 0", "frames 20");
        Assert.Null(Play.At(game, Hook));

        FireAtFloor(game);
        // Two B holds of 0.9 s and 0.5 s are each too short to release, so the rope stays placed.
        Run(game, "input right b 1", "wait 0.9", "input right b 0", "frames 1", "input right b 1", "wait 0.5", "input right b 0");
        // While a rope is placed and firing is locked, a stray trigger press leaves the hook where
        // it is.
        Run(game, "wait 0.3", "input right trigger 1", "frames 2", "input right trigger 0", "frames 10");
        Assert.NotNull(Play.At(game, Hook));
        // Once the lock is turned off, the same press retracts the placed hook.
        Run(game, "set IxvaVel/Grapple/Features/Lock Firing While Placed false", "input right trigger 1", "frames 2", "input right trigger 0", "frames 10");
        Assert.Null(Play.At(game, Hook));
    }

    [Fact]
    public void WithTheGrappleOffTheTriggerFiresNothingAndSettingsComeBackAfterARestart()
    {
        string dir = Directory.CreateTempSubdirectory("grapple-").FullName;
        using (var game = Play.Start("--game", dir))
        {
            Run(game, "set IxvaVel/Grapple/Rope Color Red", "set IxvaVel/Grapple/Tuning/Hook Speed 200", "set IxvaVel/Grapple/Features/Show Aim Dot false");
            Run(game, "set IxvaVel/Grapple/Grapple Hand Off");
            // With the grapple hand off, the trigger fires no hook and no aim dot is shown.
            FireAtFloor(game);
            Assert.Null(Play.At(game, Hook));
            Assert.Null(Play.At(game, "Grapple_Visuals/Sphere"));
        }
        using var again = Play.Start("--game", dir);
        var menu = again.Do("menu IxvaVel/Grapple");
        // Every setting changed in the first game, including the hand being off, shows in the menu
        // of the restarted game.
        foreach (var shown in new[] { "Grapple Hand = Off", "Rope Color = Red", "Hook Speed = 200", "Show Aim Dot = False" })
            Assert.Contains(shown, menu);
    }
}
