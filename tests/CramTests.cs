/*
 * Drives a running game host through text commands to check the C-RAM turret from start to finish:
 * placing it on the ground ahead, stepping on and off, aiming with the right controller, firing
 * tracers and airbursts at aircraft and drones, and removing it. Each test starts its own host, or
 * a host and joiner pair from Play.Lobby for the two-player cases. Results come from command
 * replies, the view report and object lookups through the helpers imported from Ac130Tests. Inputs
 * set with "input" stay held until set back, so every hold is paired with a release.
 */
using System.Numerics;
using Host;
using Xunit;
using static IxvaVel.Tests.Ac130Tests;

namespace IxvaVel.Tests;

public class CramTests
{
    /// <summary>
    /// Menu prefix; a button name is appended to it to address one entry, as in Page + "Remove My
    /// C-RAM".
    /// </summary>
    const string Page = "IxvaVel/C-RAM/";
    /// <summary>
    /// The local player's first turret; a second placement shows up as Cram_Local_0_2 in the
    /// placement test.
    /// </summary>
    const string Cram = "Cram_Local_0_1";

    // The right controller turned toward the target (the turret follows it), for a number of frames.
    static void Aim(GameHost g, string target, Vector3 offset, int frames, GameHost other = null)
    {
        // Steps by 3 and runs three frames a pass, so frames round up to a multiple of 3: 60 gives
        // 20 passes, 9 gives 3, 6 gives 2.
        for (int i = 0; i < frames; i += 3)
        {
            // The head is read again each pass because it moves with the turret while the target
            // moves too.
            var head = Head(g);
            // With a null target the offset alone is the aim point, which is how the helicopter
            // and drone checks pass a fixed world position.
            Point(g, head + new Vector3(0.2f, -0.4f, 0.3f), (target != null ? Pos(g, target) : Vector3.Zero) + offset);
            // When a second host is given, both advance together so the other side keeps up.
            if (other == null) g.Do("frames 3");
            else Play.Both(g, other, 3);
        }
    }

    [Fact]
    public void PlaceStepOnTheRingAimFireWithTheGunCameraGetOffAndRemove()
    {
        using var game = Play.Start();
        // Getting on before any turret exists must be refused with this reply.
        Assert.Contains("No C-RAM - place one first", game.Do("press " + Page + "Get On Nearest C-RAM"));
        Assert.Contains("C-RAM placed", game.Do("press " + Page + "Place C-RAM In Front Of Me"));
        var cram = Pos(game, Cram);
        // Accepts Z from 3 to 4.5 and Y within 0.05 of the floor.
        Assert.True(cram.Z > 3f && cram.Z < 4.5f && System.MathF.Abs(cram.Y) < 0.05f, "on the floor in front of the player");

        // Walking forward onto the turret mounts it within 20 frames.
        game.Do("input left stick 0 1");
        Assert.Contains("On the C-RAM", game.Do("frames 20"));
        game.Do("input left stick 0 0");
        // A mounted head stands 2.3 short of the turret on Z: a turret at Z 3.8 puts the head at
        // 1.5.
        Assert.Equal(cram.Z - 2.3f, Head(game).Z, 0.1f);
        game.Do("frames 10");
        Assert.Equal(Cram + "/YawRing/PitchCradle/GunCamera/FPV_Camera", View(game).camera);
        // The pattern needs at least two digits starting 1 to 9, so at least 10 lit pixels.
        Assert.Matches(@"screen: FPV_HUD \d+x\d+, [1-9]\d+ pixels lit", game.Do("view"));
        // Right A switches back from the gun camera to the headset view.
        Press(game, "right a");
        Assert.Contains("Headset", View(game).camera);

        game.Do("press IxvaVel/AC-130/Spawn AC-130");
        game.Do("press " + Page + "Get On Nearest C-RAM");
        // Sixty frames of aiming with the trigger up show no tracers, so later tracers can only
        // come from firing.
        Aim(game, "AC-130 (Local 0)", Vector3.UnitY * 2f, 60);
        Assert.False(Has(game, "Cram_Tracers"));
        game.Do("input right trigger 1");
        Aim(game, "AC-130 (Local 0)", Vector3.UnitY * 2f, 9);
        Assert.True(Has(game, "Cram_Tracers"), "tracers fly");
        Assert.True(Has(game, "Cram_Airburst"), "rounds burst on the target");
        // Thirty more frames of fire put smoke on the plane.
        Aim(game, "AC-130 (Local 0)", Vector3.UnitY * 2f, 30);
        game.Do("input right trigger 0");
        Assert.True(Has(game, "AC-130 (Local 0)/AC130_Smoke"), "ten hits bring the plane down");

        game.Do("input left b 1");
        // A 70-frame hold of left B dismounts.
        Assert.Contains("Off the C-RAM", game.Do("frames 70"));
        game.Do("input left b 0");
        // Getting off sets the head a further 1.8 back: a turret at 3.8 leaves it at -0.3.
        Assert.Equal(cram.Z - 2.3f - 1.8f, Head(game).Z, 0.2f);
        game.Do("press " + Page + "Remove My C-RAM");
        // Removal takes a frame to show.
        game.Do("frames 1");
        Assert.False(Has(game, Cram));
        Assert.Contains("No C-RAM to remove", game.Do("press " + Page + "Remove My C-RAM"));
    }

    [Fact]
    public void MountsReachTheOtherPlayerWhoSeesTheOperatorFiringAndCannotStepOn()
    {
        const string Remote = "Cram_Remote_0_1";
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 400);
            host.Do("press " + Page + "Place C-RAM In Front Of Me");
            // Until advances both hosts until the joiner has its copy; the copy must stand within
            // 0.01 of the host's turret.
            Assert.True(Until(host, joiner, () => Has(joiner, Remote)));
            Assert.True(Vector3.Distance(Pos(host, Cram), Pos(joiner, Remote)) < 0.01f);

            host.Do("press " + Page + "Get On Nearest C-RAM");
            host.Do("input right trigger 1");
            Assert.True(Until(host, joiner, () => Has(joiner, "Cram_Tracers")), "the friend sees the operator's rounds");
            host.Do("input right trigger 0");

            // The joiner walks into the occupied turret and must be turned away, and the menu
            // button gives the same reply.
            joiner.Do("input left stick 0 1");
            Assert.True(Until(joiner, host, () => joiner.Output.Contains("Someone else is on this C-RAM")));
            joiner.Do("input left stick 0 0");
            Assert.Contains("Someone else is on this C-RAM", joiner.Do("press " + Page + "Get On Nearest C-RAM"));

            host.Do("press " + Page + "Remove My C-RAM");
            Assert.True(Until(host, joiner, () => !Has(joiner, Remote)));
        }
    }

    [Fact]
    public void TimelineRecorder237DrivesTheLiveTurretOrAStandInThatFires()
    {
        using var game = Play.Start();
        game.Do("timeline record");
        game.Do("press " + Page + "Place C-RAM In Front Of Me");
        game.Do("press " + Page + "Get On Nearest C-RAM");
        game.Do("frames 30");
        game.Do("input right trigger 1");
        game.Do("frames 30");
        game.Do("input right trigger 0");
        game.Do("frames 30");
        game.Do("timeline stop");
        game.Do("press " + Page + "Get Off (or hold Y)");
        game.Do("wait 2");
        // After dismounting and waiting, no tracers remain, so the ones after playback come from
        // the replay.
        Assert.False(Has(game, "Cram_Tracers"));

        game.Do("timeline play");
        game.Do("frames 50");
        Assert.True(Has(game, "Cram_Tracers"), "the turret fires again with nobody on it");
        game.Do("frames 100");
        // By 150 frames into the replay the replayed turret has been removed.
        Assert.False(Has(game, Cram), "the replayed turret is taken away at the end");
        game.Do("wait 2");
        game.Do("timeline play");
        game.Do("frames 50");
        // The second playback finds the turret gone and replays it as a new Cram_Replay_255_1
        // object that fires.
        Assert.True(Has(game, "Cram_Replay_255_1"), "a stand-in replays the turret that is gone");
        Assert.True(Has(game, "Cram_Tracers"));
    }

    [Fact]
    public void ATapOfYKeepsYouOnHoldingThrowsYouOffAndTheRingWaitsThreeSeconds()
    {
        using var game = Play.Start();
        // Keeps the headset view on mounting, so the camera check below holds.
        game.Do("set " + Page + "Gun Camera When You Get On false");
        game.Do("press " + Page + "Place C-RAM In Front Of Me");
        game.Do("press " + Page + "Get On Nearest C-RAM");
        Assert.Contains("Headset", View(game).camera);
        game.Do("gun right");
        game.Do("pose right 0.2 1.2 1.7 -30 0 0");
        game.Do("input right trigger 1");
        game.Do("frames 10");
        game.Do("input right trigger 0");
        // With a gun held and posed in the right hand, the trigger fires no turret rounds.
        Assert.False(Has(game, "Cram_Tracers"), "no fire while the hand holds a gun");

        game.Do("input left b 1");
        // Forty frames of holding are too short to dismount.
        Assert.DoesNotContain("Off the C-RAM", game.Do("frames 40"));
        game.Do("input left b 0");
        // The release between the holds starts the count again, so only the second, 70-frame hold
        // throws the player off.
        game.Do("frames 2");
        game.Do("input left b 1");
        Assert.Contains("Off the C-RAM", game.Do("frames 70"));
        game.Do("input left b 0");
        game.Do("input left stick 0 1");
        // Walking back in at once does not remount within 50 frames, but after a 3-second wait it
        // does.
        Assert.DoesNotContain("On the C-RAM", game.Do("frames 50"));
        game.Do("input left stick 0 0");
        Assert.Contains("On the C-RAM", game.Do("wait 3"));
    }

    [Fact]
    public void PlacingNeedsGroundAheadAndANewTurretReplacesYourOld()
    {
        using var game = Play.Start();
        game.Do("press " + Page + "Place C-RAM In Front Of Me");
        // Moves the head to X 2 and turns it 90 degrees, so the second turret is placed to the
        // side and the first one goes.
        game.Do("pose head 2 1.64 0 0 90 0");
        game.Do("press " + Page + "Place C-RAM In Front Of Me");
        game.Do("frames 1");
        Assert.False(Has(game, Cram));
        Assert.True(Pos(game, "Cram_Local_0_2").X > 5f, "the new one stands where the player now looks");
        // At X 998 there is no floor ahead, and placing is refused.
        game.Do("pose head 998 1.64 0 0 90 0");
        Assert.Contains("No ground in front of you to put it on", game.Do("press " + Page + "Place C-RAM In Front Of Me"));
    }

    [Fact]
    public void RoundsWearDownHelicoptersAndSetOffDrones()
    {
        using var game = Play.Start();
        game.Do("press IxvaVel/Helicopter/Spawn Helicopter");
        // Fixed aim point 1.8 above and 0.5 ahead of the helicopter, taken once before firing.
        var heli = Pos(game, "Heli_Local_0_1") + new Vector3(0f, 1.8f, 0.5f);
        game.Do("press " + Page + "Place C-RAM In Front Of Me");
        game.Do("press " + Page + "Get On Nearest C-RAM");
        Aim(game, null, heli, 60);
        game.Do("input right trigger 1");
        Aim(game, null, heli, 9);
        game.Do("input right trigger 0");
        // Nine frames of fire leave the helicopter up and unsmoking; thirty more remove it.
        Assert.True(Has(game, "Heli_Local_0_1") && !Has(game, "Heli_Local_0_1/Heli_Smoke"), "a few rounds don't bring it down");
        game.Do("input right trigger 1");
        Aim(game, null, heli, 30);
        game.Do("input right trigger 0");
        Assert.False(Has(game, "Heli_Local_0_1"), "a dozen bring it down");

        game.Do("press " + Page + "Get Off (or hold Y)");
        game.Do("press IxvaVel/FPV Drones/Spawn FPV Drone");
        game.Do("input left stick 0 1");
        game.Do("frames 60");
        // The left stick stays half forward while the player mounts the turret again.
        game.Do("input left stick 0 0.5");
        game.Do("press " + Page + "Get On Nearest C-RAM");
        Aim(game, "FPV_Drone", Vector3.Zero, 60);
        // After 60 frames of tracking, the drone's position becomes the fixed aim point for the
        // burst.
        var drone = Pos(game, "FPV_Drone");
        game.Do("input right trigger 1");
        Aim(game, null, drone, 6);
        game.Do("input right trigger 0");
        game.Do("frames 2");
        Assert.False(Has(game, "FPV_Drone"), "a round sets the drone off");
    }

    [Fact]
    public void AFriendsTurretIsTheirsToRemoveAndGoesWhenTheyGoQuiet()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 400);
            joiner.Do("press " + Page + "Place C-RAM In Front Of Me");
            Assert.True(Until(host, joiner, () => Has(host, "Cram_Remote_1_1")));
            Assert.Contains("That C-RAM belongs to another player", host.Do("press " + Page + "Remove My C-RAM"));
            // Disposing the joiner stops its traffic; its turret stays at 6 s and is gone by 10 s.
            joiner.Dispose();
            host.Do("wait 6");
            Assert.True(Has(host, "Cram_Remote_1_1"));
            host.Do("wait 4");
            Assert.False(Has(host, "Cram_Remote_1_1"), "gone once nothing is heard from it for 8 s");
        }
    }
}
