using System;
using System.Linq;
using Host;
using Xunit;
using static IxvaVel.Tests.DroneTests;

namespace IxvaVel.Tests;

// The Hawk spawns 14 m ahead of the player at the origin, at (0, 0, 14) facing +z; a Little Bird first spawned is id 129.
public class HeliTests
{
    const string Menu = "IxvaVel/Helicopter/";
    const string Hawk = "Heli_Local_0_1", Bird = "Heli_Local_0_129", Head = "[RigManager (Blank)]/ControllerRig/Headset";

    static void Run(GameHost g, params string[] commands)
    {
        foreach (var c in commands) g.Do(c);
    }

    static GameHost Seated(string spawn = "Spawn Helicopter", params string[] flags)
    {
        var g = Play.Start(flags);
        Run(g, "press " + Menu + spawn, "press " + Menu + "Get In Pilot Seat", "frames 10");
        return g;
    }

    // Engine on, full collective until the rotor has lift and the machine is up, then the stick centred.
    static void TakeOff(GameHost g, float seconds = 7f) =>
        Run(g, "press " + Menu + "Start / Stop Engine", "input left stick 0 1", "wait " + seconds, "input left stick 0 0");

    static float Dist(float[] a, float[] b) => MathF.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum());

    [Fact]
    public void SpawnPutsEachAirframeOnFlatOpenGroundAhead()
    {
        using var g = Play.Start();
        Assert.Contains("Helicopter ready", g.Do("press " + Menu + "Spawn Helicopter"));
        Assert.Equal(new[] { 0f, 0f, 14f }, At(g, Hawk));
        Assert.Contains("Little Bird ready", g.Do("press " + Menu + "Spawn Little Bird"));
        var bird = At(g, "Heli_Local_0_130");
        Assert.Equal(0f, bird[1]);
        Assert.True(Dist(bird, At(g, Hawk)) > 10f, "the Little Bird keeps clear of the Hawk");
    }

    [Fact]
    public void NoGroundInReachNoHelicopter()
    {
        using var g = Play.Start();
        g.Do("pose head 0 100 0");
        Assert.Contains("No flat, open spot nearby", g.Do("press " + Menu + "Spawn Helicopter"));
        Assert.Null(At(g, Hawk));
    }

    [Fact]
    public void HeadInThePilotBoxSeatsYouAndTheSticksFly()
    {
        using var g = Play.Start();
        g.Do("press " + Menu + "Spawn Helicopter");
        g.Do("pose head -0.7 1.64 19");
        Assert.Contains("You have the controls", g.Do("frames 2"));
        Assert.Equal(new[] { -0.68f, 19f }, new[] { At(g, Head)[0], At(g, Head)[2] });
        TakeOff(g);
        var up = At(g, Hawk);
        Assert.True(up[1] > 8f);
        Assert.InRange(At(g, Head)[1] - up[1], 1.5f, 2.5f);
        Run(g, "input right stick 0 1", "wait 3", "input right stick 0 0");
        Assert.True(At(g, Hawk)[2] > 20f);
        float Side() => At(g, Hawk + "/Pivot_MainRotor")[0] - At(g, Hawk)[0];
        Assert.True(Side() < 0f);
        Run(g, "input left stick 1 0", "wait 2", "input left stick 0 0");
        Assert.True(Side() > 1f, "the right pedal turns the nose (the rotor hub ahead of the middle) to the right");
    }

    [Fact]
    public void HoldingYOrTheMenuGetsYouOutAndTheSeatWaitsThreeSeconds()
    {
        using var g = Seated();
        Run(g, "input left y 1", "wait 0.5");
        Assert.Contains("Out of the pilot seat", g.Do("wait 0.2"));
        g.Do("input left y 0");
        Assert.Equal(new[] { 0f, 16.6f }, new[] { At(g, Head)[0], At(g, Head)[2] });
        g.Do("pose head -0.7 1.64 19");
        Assert.DoesNotContain("You have the controls", g.Do("wait 2.5"));
        Assert.Contains("You have the controls", g.Do("wait 0.6"));
        Assert.Contains("Out of the pilot seat", g.Do("press " + Menu + "Leave Pilot Seat (or hold Y)"));
    }

    // Your eyes are brought to the pilot eye height above the cockpit floor (0.88 m above the machine).
    [Fact]
    public void TheSeatFitsYourEyesToThePilotEyeHeight()
    {
        using var g = Seated();
        g.Do("wait 4");
        Assert.InRange(At(g, Head)[1] - 0.88f, 1.23f, 1.36f);
        g.Do("set " + Menu + "Pilot Eye Height (cm) 150");
        g.Do("wait 4");
        Assert.InRange(At(g, Head)[1] - 0.88f, 1.45f, 1.55f);
    }

    [Fact]
    public void ARiderInTheCabinIsCarried()
    {
        using var g = Seated();
        TakeOff(g, 6f);
        Run(g, "input right stick 0 1", "wait 2", "input right stick 0 0", "input left y 1", "wait 0.7", "input left y 0", "frames 2");
        var offset = At(g, Head).Zip(At(g, Hawk), (a, b) => a - b).ToArray();
        var from = At(g, Hawk);
        g.Do("wait 2");
        var now = At(g, Hawk);
        Assert.True(Dist(now, from) > 5f);
        Assert.True(Dist(At(g, Head), now.Zip(offset, (a, b) => a + b).ToArray()) < 0.2f);
    }
}
