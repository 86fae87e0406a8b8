using System.Linq;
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

    static GameHost NoRescue(params string[] flags)
    {
        var game = Play.Start(flags);
        game.Do("set " + Page + "AC-130 Rescue false");
        game.Do("set " + Page + "Countdown (s) 15");
        return game;
    }

    // The job: the phone in the free hand, the launch (voice, countdown, falling bomb), and the blast that kills
    // you and the NPCs inside its radius, throws loose bodies outward, and lights the rising cloud while its
    // shockwave stays on the ground.
    [Fact]
    public void PhoneLaunchesAndTheBlastKillsInsideTheRadius()
    {
        using var game = NoRescue();
        game.Do("npc 5 0 5");
        game.Do("npc 400 0 0");
        game.Do("prop 30 1 0");
        Assert.Contains("Phone in your left hand. Press Y to launch", game.Do("press " + Page + "Get Phone"));
        game.Do("frames 2");
        var phone = Play.At(game, "Nuke_Phone");
        var palm = Play.At(game, "Hand (left)/PalmPosition");
        Assert.True(System.Math.Abs(phone[0] - palm[0]) + System.Math.Abs(phone[2] - palm[2]) < 0.1f);
        PressY(game);
        game.Do("frames 5");
        Assert.Contains("Nuke_Voice", game.Do("scene Nuke_Voice"));
        WaitFor(game, "Nuke inbound - impact in 15 s", 10);
        Assert.DoesNotContain("Nuke_Phone", game.Do("scene Nuke_Phone"));
        game.Do("wait 11");
        var high = Play.At(game, "Nuke_Bomb")[1];
        game.Do("wait 1");
        Assert.InRange(Play.At(game, "Nuke_Bomb")[1], 1f, high - 1f);
        WaitFor(game, "Misc Explosive Devices not found", 5);
        game.Do("frames 5");
        Assert.Contains("Nuke_Blast", game.Do("scene Nuke_Blast"));
        Assert.Contains("Headset/Nuke_Flash", game.Do("scene Nuke_Flash"));
        Assert.Contains("Nuke_CloudPool/Nuke_Cloud", game.Do("scene Nuke_Cloud"));
        var health = game.Do("health");
        Assert.Contains("player health 0/100", health);
        Assert.Contains("NPC (Host) @ (5.00, 0.00, 5.00) hp 0", health);
        Assert.Contains("NPC (Host) @ (400.00, 0.00, 0.00) hp 100", health);
        Assert.True(Play.At(game, "Prop")[0] > 31f);
        game.Do("wait 3");
        Assert.True(Play.At(game, "Nuke_Blast/Nuke_Light")[1] > 30f);
        Assert.True(Play.At(game, "Nuke_Blast/Nuke_Shockwave")[1] < 2f);
    }

    // The blast also throws a Timeline clone, downs a helicopter (it crashes on the spot) and your own AC-130 (launched
    // from inside it).
    [Fact]
    public void BlastHitsClonesHelicoptersAndTheAc130()
    {
        using var game = NoRescue();
        game.Do("set " + Page + "Blast Radius (m) 400");
        game.Do("timeline record");
        game.Do("wait 27");
        game.Do("timeline stop");
        game.Do("timeline play");
        game.Do("press IxvaVel/Helicopter/Spawn Helicopter");
        game.Do("press IxvaVel/AC-130/Spawn AC-130");
        game.Do("frames 10");
        var clone = Play.At(game, "Clone 1/Hips/Spine/Chest");
        Assert.Contains("Heli_Local_0_1/Hull", game.Do("scene Heli_Local_0_1/Hull"));
        Launch(game);
        WaitFor(game, "Misc Explosive Devices not found", 25);
        game.Do("wait 1");
        Assert.True(Vector(Play.At(game, "Clone 1/Hips/Spine/Chest"), clone) > 5f);
        Assert.DoesNotContain("Heli_Local", game.Do("scene Heli_Local_0_1/Hull"));
        Assert.Contains("AC130_Smoke", game.Do("scene AC130_Smoke"));
    }

    static float Vector(float[] a, float[] b) => new UnityEngine.Vector3(a[0] - b[0], a[1] - b[1], a[2] - b[2]).magnitude;

    // Abort stops a launch (no blast), only a running launch can be aborted or blocks a new phone, the phone goes
    // to the free hand, and Put Phone Away holsters it.
    [Fact]
    public void AbortAndPutAwayAndTheFreeHand()
    {
        using var game = NoRescue();
        Assert.Contains("Nothing to abort", game.Do("press " + Page + "Abort Launch"));
        Launch(game);
        WaitFor(game, "Nuke inbound", 10);
        Assert.Contains("A launch is already running", game.Do("press " + Page + "Get Phone"));
        game.Do("wait 10");
        Assert.Contains("Nuke_Bomb", game.Do("scene Nuke_Bomb"));
        Assert.Contains("Launch aborted", game.Do("press " + Page + "Abort Launch"));
        game.Do("frames 2");
        Assert.DoesNotContain("Nuke_Bomb", game.Do("scene Nuke_Bomb"));
        game.Do("wait 8");
        Assert.DoesNotContain("Nuke_Blast", game.Do("scene Nuke_Blast"));
        Assert.Contains("player health 100/100", game.Do("health"));
        game.Do("gun left");
        Assert.Contains("Phone in your right hand. Press B to launch", game.Do("press " + Page + "Get Phone"));
        game.Do("frames 2");
        Assert.Contains("Nuke_Phone", game.Do("scene Nuke_Phone"));
        game.Do("press " + Page + "Put Phone Away");
        game.Do("frames 2");
        Assert.DoesNotContain("Nuke_Phone", game.Do("scene Nuke_Phone"));
    }

    // AC-130 rescue: the plane comes in with its rope, an anchor stands beside you; a carabiner taken off the post and
    // let go at the chest clips you on, the plane tows you out through the blast and lets you go on a parachute.
    [Fact]
    public void RescuePlaneTowsYouOutAndDropsYouOnAChute()
    {
        using var game = Play.Start();
        Launch(game);
        WaitFor(game, "Extraction anchor down", 20);
        game.Do("frames 2");
        Assert.Contains("AC-130 (Replay 253)", game.Do("scene C130_Body"));
        Assert.Contains("Nuke_ExfilRope", game.Do("scene Nuke_ExfilRope"));
        var clip = Play.At(game, "Nuke_ExtractionAnchor/Nuke_Carabiner");
        game.Do($"pose right {clip[0] + 0.02f} {clip[1] + 0.02f} {clip[2] - 0.03f}");
        game.Do("input right grip 1");
        game.Do("frames 3");
        game.Do("pose right 0.02 1.27 -0.08");
        game.Do("frames 3");
        Assert.Contains("Clipped on - the plane will take you out", game.Do("input right grip 0") + game.Do("frames 3"));
        WaitFor(game, "Hooked - hang on!", 15);
        game.Do("wait 2");
        Assert.True(Play.At(game, "PhysicsRig/Head")[1] > 10f);
        WaitFor(game, "Misc Explosive Devices not found", 10);
        game.Do("frames 2");
        Assert.Contains("player health 100/100", game.Do("health"));
        WaitFor(game, "Rope released - your chute's open", 25);
        Assert.Contains("AC130_Parachute", game.Do("scene AC130_Parachute"));
    }

    // Not clipped on when the plane arrives: it leaves without you.
    [Fact]
    public void UnclippedThePlaneLeavesWithoutYou()
    {
        using var game = Play.Start();
        Launch(game);
        WaitFor(game, "You weren't clipped on - the plane left without you!", 25);
        WaitFor(game, "Misc Explosive Devices not found", 10);
        Assert.Contains("player health 0/100", game.Do("health"));
    }

    // Fusion: the other player sees the launch (bomb), the abort (bomb gone, no blast), the exfil plane and its
    // rope, and the next launch's blast, which kills them in its radius.
    [Fact]
    public void LaunchAbortAndExfilPlaneReachTheOtherPlayer()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 450);
            Launch(host);
            for (int i = 0; i < 150 && !host.Output.Contains("Extraction anchor down"); i++) Play.Both(host, joiner, 9);
            Play.Both(host, joiner, 90);
            Assert.Contains("AC-130 (Replay 252)", joiner.Do("scene C130_Body"));
            Assert.Contains("Nuke_GhostRope", joiner.Do("scene Nuke_GhostRope"));
            Play.Both(host, joiner, 700);
            Assert.Contains("Nuke_Bomb", joiner.Do("scene Nuke_Bomb"));
            host.Do("press " + Page + "Abort Launch");
            Play.Both(host, joiner, 30);
            Assert.DoesNotContain("Nuke_Bomb", joiner.Do("scene Nuke_Bomb"));
            Assert.DoesNotContain("AC-130", joiner.Do("scene C130_Body"));
            Play.Both(host, joiner, 900);
            Assert.DoesNotContain("Nuke_Blast", joiner.Do("scene Nuke_Blast"));
            host.Do("set " + Page + "AC-130 Rescue false");
            Launch(host);
            Play.Both(host, joiner, 2200);
            Assert.Contains("Nuke_Blast", joiner.Do("scene Nuke_Blast"));
            Assert.Contains("player health 0/100", joiner.Do("health"));
        }
    }

    // Timeline: recorder 240 replays the launch (falling bomb, blast) and the exfil plane, recorder 244 the anchor
    // with its line drawn.
    [Fact]
    public void ReplayShowsTheLaunchThePlaneAndTheAnchor()
    {
        using var game = Play.Start();
        game.Do("timeline record");
        Launch(game);
        WaitFor(game, "Misc Explosive Devices not found", 30);
        game.Do("wait 1");
        game.Do("timeline stop");
        game.Do("wait 90");
        Assert.DoesNotContain("Nuke_", game.Do("scene Nuke_Blast") + game.Do("scene Nuke_ExtractionAnchor"));
        game.Do("timeline play");
        game.Do("wait 12");
        Assert.Contains("Nuke_ExtractionAnchor", game.Do("scene Nuke_ExtractionAnchor"));
        Assert.Contains("Nuke_AnchorLine", game.Do("scene Nuke_AnchorLine"));
        Assert.Contains("AC-130 (Replay 252)", game.Do("scene C130_Body"));
        game.Do("wait 8");
        Assert.Contains("Nuke_Bomb", game.Do("scene Nuke_Bomb"));
        game.Do("wait 5");
        Assert.Contains("Nuke_Blast", game.Do("scene Nuke_Blast"));
    }
}
