/*
 * Exercises the helicopters in single games and a two-player lobby: spawning on open ground,
 * seating by head position or from the menu, flying with sticks, the head or the cockpit stick,
 * cockpit buttons, ropes, riders, door guns and miniguns, damage, crashes, timeline replays and
 * saved settings. Seated spawns an airframe and seats the player, and TakeOff starts the engine
 * with full collective so later steps begin from a machine in the air. Machines are found by scene
 * path: Heli_Local for your own, Heli_Remote for the other player's copy and Heli_Replay for a
 * replay ghost. A null position means the object is gone, which is how despawns and crashes are
 * checked.
 */
using System;
using System.Linq;
using Host;
using Xunit;
using static IxvaVel.Tests.DroneTests;

namespace IxvaVel.Tests;

// The Hawk spawns 14 m ahead of the player at the origin, at (0, 0, 14) facing +z; a Little Bird first spawned is id 129.
public class HeliTests
{
    /// <summary>
    /// The menu prefix ends in a slash so button names can be appended directly.
    /// </summary>
    const string Menu = "IxvaVel/Helicopter/";
    const string Hawk = "Heli_Local_0_1", Bird = "Heli_Local_0_129", Head = "[RigManager (Blank)]/ControllerRig/Headset";

    static void Run(GameHost g, params string[] commands)
    {
        foreach (var c in commands) g.Do(c);
    }

    /// <summary>
    /// Starts a game with the given flags, spawns the chosen airframe, seats the player through the
    /// menu, and runs 10 frames so the seat takes hold before the caller acts.
    /// </summary>
    static GameHost Seated(string spawn = "Spawn Helicopter", params string[] flags)
    {
        var g = Play.Start(flags);
        Run(g, "press " + Menu + spawn, "press " + Menu + "Get In Pilot Seat", "frames 10");
        return g;
    }

    // Engine on, full collective until the rotor has lift and the machine is up, then the stick centred.
    static void TakeOff(GameHost g, float seconds = 7f) =>
        Run(g, "press " + Menu + "Start / Stop Engine", "input left stick 0 1", "wait " + seconds, "input left stick 0 0");

    /// <summary>
    /// Straight-line distance between two positions, pairing coordinates with Zip; if the arrays
    /// differ in length, only the shorter one's coordinates count.
    /// </summary>
    static float Dist(float[] a, float[] b) => MathF.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum());

    [Fact]
    public void SpawnPutsEachAirframeOnFlatOpenGroundAhead()
    {
        using var g = Play.Start();
        Assert.Contains("Helicopter ready", g.Do("press " + Menu + "Spawn Helicopter"));
        // The Hawk stands on the ground exactly at (0, 0, 14).
        Assert.Equal(new[] { 0f, 0f, 14f }, Play.At(g, Hawk));
        Assert.Contains("Little Bird ready", g.Do("press " + Menu + "Spawn Little Bird"));
        // A Little Bird spawned after the Hawk in this game is found as Heli_Local_0_130, not
        // under the Bird constant.
        var bird = Play.At(g, "Heli_Local_0_130");
        Assert.Equal(0f, bird[1]);
        // The Little Bird also stands on the ground, more than 10 m from the Hawk.
        Assert.True(Dist(bird, Play.At(g, Hawk)) > 10f, "the Little Bird keeps clear of the Hawk");
    }

    [Fact]
    public void NoGroundInReachNoHelicopter()
    {
        using var g = Play.Start();
        // With the head 100 m up there is no ground in reach, so the spawn is refused and no Hawk
        // exists.
        g.Do("pose head 0 100 0");
        Assert.Contains("No flat, open spot nearby", g.Do("press " + Menu + "Spawn Helicopter"));
        Assert.Null(Play.At(g, Hawk));
    }

    [Fact]
    public void HeadInThePilotBoxSeatsYouAndTheSticksFly()
    {
        using var g = Play.Start();
        g.Do("press " + Menu + "Spawn Helicopter");
        // Putting the head at (-0.7, 1.64, 19), left of the middle and 5 m ahead of the Hawk's
        // origin, seats the player within two frames, and the seat then sets the head to x -0.68,
        // z 19.
        g.Do("pose head -0.7 1.64 19");
        Assert.Contains("You have the controls", g.Do("frames 2"));
        Assert.Equal(new[] { -0.68f, 19f }, new[] { Play.At(g, Head)[0], Play.At(g, Head)[2] });
        TakeOff(g);
        var up = Play.At(g, Hawk);
        // After take-off the Hawk is above 8 m and the seated head rides 1.5 to 2.5 m above the
        // machine's origin.
        Assert.True(up[1] > 8f);
        Assert.InRange(Play.At(g, Head)[1] - up[1], 1.5f, 2.5f);
        // Three seconds of forward cyclic on the right stick carry the machine past z 20.
        Run(g, "input right stick 0 1", "wait 3", "input right stick 0 0");
        Assert.True(Play.At(g, Hawk)[2] > 20f);
        // Side is the main rotor pivot's x minus the machine's x; it starts below zero and must
        // exceed 1 m after 2 s of right pedal on the left stick's x.
        float Side() => Play.At(g, Hawk + "/Pivot_MainRotor")[0] - Play.At(g, Hawk)[0];
        Assert.True(Side() < 0f);
        Run(g, "input left stick 1 0", "wait 2", "input left stick 0 0");
        Assert.True(Side() > 1f, "the right pedal turns the nose (the rotor hub ahead of the middle) to the right");
    }

    [Fact]
    public void HoldingYOrTheMenuGetsYouOutAndTheSeatWaitsThreeSeconds()
    {
        using var g = Seated();
        // Holding Y leaves the seat, and the exit message shows by 0.7 s of holding.
        Run(g, "input left y 1", "wait 0.5");
        Assert.Contains("Out of the pilot seat", g.Do("wait 0.2"));
        g.Do("input left y 0");
        // The player is set down at x 0, z 16.6.
        Assert.Equal(new[] { 0f, 16.6f }, new[] { Play.At(g, Head)[0], Play.At(g, Head)[2] });
        // Putting the head back in the pilot box gives no controls for the first 2.5 s and gives
        // them by 3.1 s.
        g.Do("pose head -0.7 1.64 19");
        Assert.DoesNotContain("You have the controls", g.Do("wait 2.5"));
        Assert.Contains("You have the controls", g.Do("wait 0.6"));
        // The menu button leaves the seat as well.
        Assert.Contains("Out of the pilot seat", g.Do("press " + Menu + "Leave Pilot Seat (or hold Y)"));
    }

    // Your eyes are brought to the pilot eye height above the cockpit floor (0.88 m above the machine).
    [Fact]
    public void TheSeatFitsYourEyesToThePilotEyeHeight()
    {
        using var g = Seated();
        // After 4 s the eyes sit 1.23 to 1.36 m above the cockpit floor by default; with the
        // setting at 150 cm they settle within 5 cm of 1.5 m.
        g.Do("wait 4");
        Assert.InRange(Play.At(g, Head)[1] - 0.88f, 1.23f, 1.36f);
        g.Do("set " + Menu + "Pilot Eye Height (cm) 150");
        g.Do("wait 4");
        Assert.InRange(Play.At(g, Head)[1] - 0.88f, 1.45f, 1.55f);
    }

    [Fact]
    public void ARiderInTheCabinIsCarried()
    {
        using var g = Seated();
        TakeOff(g, 6f);
        // After 2 s of forward flight the pilot leaves the seat with Y and stays in the flying
        // cabin as a rider.
        Run(g, "input right stick 0 1", "wait 2", "input right stick 0 0", "input left y 1", "wait 0.7", "input left y 0", "frames 2");
        // The head's offset from the machine is taken once out of the seat; 2 s later the machine
        // has moved over 5 m, yet the head keeps that offset to within 0.2 m.
        var offset = Play.At(g, Head).Zip(Play.At(g, Hawk), (a, b) => a - b).ToArray();
        var from = Play.At(g, Hawk);
        g.Do("wait 2");
        var now = Play.At(g, Hawk);
        Assert.True(Dist(now, from) > 5f);
        Assert.True(Dist(Play.At(g, Head), now.Zip(offset, (a, b) => a + b).ToArray()) < 0.2f);
    }

    // Each button of the level Hawk is touched with the right palm 3 cm past it (the hand sits 2 cm right, 2 cm up and
    // 3 cm back of the palm), out of reach of the buttons beside it; then the hand is taken away so it can press again.
    static string Touch(GameHost g, float x)
    {
        var at = Play.At(g, Hawk);
        // Heights and depths are taken from the Hawk's current position, so the buttons can be
        // pressed wherever it is; the text of the pose and of two frames is returned so callers
        // can read any message.
        var said = g.Do($"pose right {x + 0.02f:0.###} {at[1] + 1.402f:0.###} {at[2] + 5.417f:0.###} 0 0 0") + g.Do("frames 2");
        // The hand is moved back from the panel and given two frames, so the next touch starts a
        // fresh press.
        g.Do($"pose right 0.25 {at[1] + 2.1f:0.###} {at[2] + 5.3f:0.###} 0 0 0");
        g.Do("frames 2");
        return said;
    }

    /// <summary>
    /// Right-palm x of the four buttons, 0.1 m apart.
    /// </summary>
    const float Start = -0.27f, HoverButton = -0.17f, Ropes = -0.07f, CrashButton = 0.03f;

    [Fact]
    public void CockpitButtonsStartTheEngineHoverLowerTheRopesAndCrashIt()
    {
        using var g = Seated();
        // The start button starts the engine, and full collective for 7 s then lifts the machine
        // above 8 m.
        Touch(g, Start);
        Run(g, "input left stick 0 1", "wait 7", "input left stick 0 0", "wait 2");
        Assert.True(Play.At(g, Hawk)[1] > 8f, "the engine is running");
        Touch(g, HoverButton);
        // With hover on, the height stays within 0.3 m of where it was over 8 s.
        float y = Play.At(g, Hawk)[1];
        g.Do("wait 8");
        Assert.InRange(Play.At(g, Hawk)[1], y - 0.3f, y + 0.3f);
        Assert.Null(Play.At(g, "Heli_Rope_0"));
        // One touch of the ropes button lowers both ropes.
        Touch(g, Ropes);
        Assert.NotNull(Play.At(g, "Heli_Rope_0"));
        Assert.NotNull(Play.At(g, "Heli_Rope_1"));
        Touch(g, Ropes);
        g.Do("wait 0.7");
        // The ropes are up again after two more touches, the last one 0.7 s after the one before.
        Touch(g, Ropes);
        Assert.Null(Play.At(g, "Heli_Rope_0"));
        // The crash button leaves the machine smoking.
        Touch(g, CrashButton);
        Assert.NotNull(Play.At(g, Hawk + "/Heli_Smoke"));
    }

    // With the ropes down from a hovering machine the player steps out of the door, lands and climbs a rope.
    [Fact]
    public void TheRopesCanBeClimbedWithTheGrapple()
    {
        using var g = Seated();
        TakeOff(g, 6.5f);
        // Hover and the ropes go on, Y leaves the seat, and a second of the left stick pushed
        // right walks the player out of the door to land at head height 1.64.
        Run(g, "press " + Menu + "Hover On / Off", "press " + Menu + "Ropes Down / Up", "wait 1",
            "input left y 1", "wait 0.7", "input left y 0", "input left stick 1 0", "wait 1", "input left stick 0 0", "wait 3");
        Assert.Equal(1.64f, Play.At(g, Head)[1]);
        // The head stands beside the rope, the right hand grips it at (1.55, 1.3, 16.57), and a
        // second of A climbs the head above 3.5 m.
        Run(g, "pose head 2.0 1.64 16.6", "pose right 1.55 1.3 16.57 0 0 0", "wait 0.5", "input right grip 1", "frames 2",
            "input right a 1", "wait 1", "input right a 0", "frames 1");
        Assert.True(Play.At(g, Head)[1] > 3.5f);
    }

    // Standing in the cabin at the right door gun's grip, aimed a little down at a body 8 m out.
    static void FireDoorGun(GameHost g) => Run(g, "pose head 0 1.64 17", "pose right 0.9 2.07 16.98 0 90 0", "input right grip 1", "frames 2", "input right trigger 1");

    [Fact]
    public void ADoorGunHeldAndFiredHurtsAnNpcAndDownsAClone()
    {
        using (var g = Play.Start())
        {
            // An NPC stands 8 m out from the door at z 17, and a moment of door-gun fire leaves
            // its health below 100.
            Run(g, "press " + Menu + "Spawn Helicopter", "npc 8 0 17");
            FireDoorGun(g);
            Assert.Contains("Door gun firing", g.Do("wait 0.3"));
            Assert.Matches(@"NPC \(Host\) .* hp ([0-9]|[1-9][0-9])\n", g.Do("health"));
        }
        using (var g = Play.Start())
        {
            // Four seconds of the player standing at the same spot are recorded and played back as
            // a timeline clone, which the door gun knocks down until its hips are below 0.5 m.
            Run(g, "press " + Menu + "Spawn Helicopter", "pose head 8 1.64 17", "timeline record", "wait 4", "timeline stop", "timeline play");
            FireDoorGun(g);
            g.Do("wait 3");
            Assert.True(Play.At(g, "[Timeline] Clone 2/Hips")[1] < 0.5f, "the clone drops in a heap");
        }
    }

    [Fact]
    public void LittleBirdMinigunsFireFromTheStickTriggerWithTheHelmetSight()
    {
        using var g = Seated("Spawn Little Bird");
        // An NPC stands ahead, and gripping the cyclic with the right hand brings up the helmet
        // sight screen.
        Run(g, "npc 1.3 0 40", "pose right 0.35 1.1 14.77 0 0 0", "input right grip 1", "frames 2");
        Assert.Contains("screen: IxvaVel_GunHud", g.Do("view"));
        g.Do("input right trigger 1");
        Assert.Contains("Little Bird miniguns firing", g.Do("wait 0.5"));
        // Half a second of trigger takes the NPC's health to 0; letting go of the trigger and grip
        // takes the sight away.
        Assert.Contains("hp 0", g.Do("health"));
        Run(g, "input right trigger 0", "input right grip 0", "frames 2");
        Assert.DoesNotContain("IxvaVel_GunHud", g.Do("view"));
    }

    // The Little Bird faces the Hawk 20 m ahead; its rounds strike the Hawk's cabin floor.
    [Fact]
    public void ShotsWearAHelicopterDownUntilItCrashesAndExplodes()
    {
        using var g = Play.Start();
        // The player stands 20 m behind the Hawk, spawns a Little Bird there, takes its seat and
        // fires into the Hawk.
        Run(g, "press " + Menu + "Spawn Helicopter", "pose head 0 1.64 -20", "press " + Menu + "Spawn Little Bird",
            "press " + Menu + "Get In Pilot Seat", "frames 30", "pose right 0.35 1.1 -5.23 0 0 0", "input right grip 1", "frames 2",
            "input right trigger 1", "wait 5");
        // The Hawk survives 5 s of fire and is gone by 12 s, exploding at (0, 1.5, 14), above its
        // spawn spot.
        Assert.NotNull(Play.At(g, Hawk));
        g.Do("wait 7");
        Assert.Null(Play.At(g, Hawk));
        Assert.Equal(new[] { 0f, 1.5f, 14f }, Play.At(g, "AC130_Explosion"));
    }

    [Fact]
    public void ACrashingHelicopterSmokesAndWailsThenExplodesOnTheGround()
    {
        using var g = Seated();
        TakeOff(g);
        // The spawner crashes the machine from the menu; two frames later it smokes and plays the
        // alert sound.
        g.Do("press " + Menu + "Crash It (spawner only)");
        g.Do("frames 2");
        Assert.NotNull(Play.At(g, Hawk + "/Heli_Smoke"));
        Assert.Contains("alert.wav from " + Hawk, g.Do("sounds"));
        g.Do("wait 4");
        // Within 4 s the machine is gone, and the explosion is at x 0, straight below where it
        // flew.
        Assert.Null(Play.At(g, Hawk));
        Assert.Equal(0f, Play.At(g, "AC130_Explosion")[0]);
    }

    // Flown into a wall faster than the crash speed, the machine crashes against it and comes down on this side.
    [Fact]
    public void FlyingIntoAWallCrashesItShortOfTheWall()
    {
        using var g = Seated();
        TakeOff(g);
        // A wall block stands at z 120 with the Hawk flying at it; the explosion ends up short of
        // the wall, below z 115, and below 3 m.
        Run(g, "block 0 0 120 100 200 1", "input right stick 0 1", "wait 10");
        var boom = Play.At(g, "AC130_Explosion");
        Assert.True(boom[2] < 115f && boom[1] < 3f, "the wreck stops at the wall and falls in front of it");
    }

    [Fact]
    public void DespawnRemovesYourHelicopterAndSaysWhenThereIsNone()
    {
        using var g = Seated();
        g.Do("wait 9");
        // Despawning removes the Hawk, and a second press reports that there is none.
        g.Do("press " + Menu + "Despawn Helicopter");
        g.Do("frames 2");
        Assert.Null(Play.At(g, Hawk));
        Assert.Contains("No helicopter to despawn", g.Do("press " + Menu + "Despawn Helicopter"));
        // Out of the seat, the left stick walks the player forward past z 19.5 within half a
        // second.
        Run(g, "input left stick 0 1", "wait 0.5");
        Assert.True(Play.At(g, Head)[2] > 19.5f, "out of the seat you walk again");
    }

    [Fact]
    public void TeleportIntoHelicopterPutsYouInTheCabin()
    {
        using var g = Play.Start();
        // With no machine spawned, the teleport is refused.
        Assert.Contains("No helicopter - spawn one first", g.Do("press " + Menu + "Teleport Into Helicopter"));
        Run(g, "press " + Menu + "Spawn Helicopter", "press " + Menu + "Teleport Into Helicopter", "frames 1");
        var head = Play.At(g, Head);
        // The teleport puts the head in the cabin at x 0, z 16.6, 2.6 to 2.8 m up.
        Assert.Equal(new[] { 0f, 16.6f }, new[] { head[0], head[2] });
        Assert.InRange(head[1], 2.6f, 2.8f);
    }

    [Fact]
    public void EquipStingerPutsTheLauncherInTheRightHand()
    {
        using var g = Play.Start();
        // The launcher hangs under the right controller while the setting is true and is gone a
        // frame after it is set false.
        Assert.Contains("Stinger", g.Do("set " + Menu + "Equip Stinger (Lock-On) true"));
        Assert.NotNull(Play.At(g, "[RigManager (Blank)]/ControllerRig/RightController/AC130_RpgLauncher"));
        g.Do("set " + Menu + "Equip Stinger (Lock-On) false");
        g.Do("frames 1");
        Assert.Null(Play.At(g, "[RigManager (Blank)]/ControllerRig/RightController/AC130_RpgLauncher"));
    }

    [Fact]
    public void RotorVolumeAndHeadSteeringAreKept()
    {
        string dir = System.IO.Directory.CreateTempSubdirectory("heli-").FullName;
        // Both settings are written in one game and read back by a second game on the same folder.
        using (var g = Play.Start("--game", dir)) Run(g, "set " + Menu + "Rotor Volume 0.3", "set " + Menu + "Head Steering true");
        using (var g = Play.Start("--game", dir))
        {
            var menu = g.Do("menu " + Menu.TrimEnd('/'));
            Assert.Contains("Rotor Volume = 0.3", menu);
            Assert.Contains("Head Steering = True", menu);
        }
    }

    // Head steering: looking down noses it over and it flies forward.
    [Fact]
    public void WithHeadSteeringLookingDownFliesItForward()
    {
        // Runs a whole game for one setting: seats the player, takes off, tilts the head 25
        // degrees down on the first pose angle for 3 s and returns the Hawk's z.
        float Forward(bool headSteering)
        {
            using var g = Play.Start();
            Run(g, "set " + Menu + "Head Steering " + headSteering, "press " + Menu + "Spawn Helicopter", "press " + Menu + "Get In Pilot Seat", "frames 10");
            TakeOff(g);
            var head = Play.At(g, Head);
            Run(g, $"pose head {head[0]:0.###} {head[1]:0.###} {head[2]:0.###} 25 0 0", "wait 3");
            return Play.At(g, Hawk)[2];
        }
        // With head steering the machine flies past z 20; without it, it stays within 0.5 m of its
        // spawn z of 14.
        Assert.True(Forward(true) > 20f);
        Assert.InRange(Forward(false), 13.5f, 14.5f);
    }

    [Fact]
    public void ALevelLoadClearsTheHelicoptersAndLetsYouWalk()
    {
        using var g = Seated();
        // A level load clears the machines and frees the player, who then walks forward past z 1.
        g.Do("level");
        Run(g, "wait 9", "input left stick 0 1", "wait 0.5");
        Assert.True(Play.At(g, Head)[2] > 1f);
    }

    const string Remote = "Heli_Remote_0_1";

    // The spawner flies; the other player sees it, lowers the ropes (the one flying it applies that), then takes the seat
    // and the controls; the spawner, now a rider, is carried; a despawn reaches the other player.
    [Fact]
    public void FusionSharesTheHelicopterAndHandsTheControlsOver()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            // The lobby runs 420 frames to settle, then the host spawns, seats itself and lifts
            // off at full collective for 650 frames.
            Play.Both(host, joiner, 420);
            Run(host, "press " + Menu + "Spawn Helicopter", "press " + Menu + "Get In Pilot Seat", "press " + Menu + "Start / Stop Engine", "input left stick 0 1");
            Play.Both(host, joiner, 650);
            host.Do("input left stick 0 0");
            Play.Both(host, joiner, 60);
            // The joiner's copy of the machine tracks the host's to within 0.3 m and is also above
            // 8 m.
            Assert.True(Dist(Play.At(host, Hawk), Play.At(joiner, Remote)) < 0.3f);
            Assert.True(Play.At(joiner, Remote)[1] > 8f);
            // The joiner asks for the ropes while the host is flying it, and the host's game
            // lowers them; 70 frames of the host holding Y also empty the pilot seat.
            joiner.Do("press " + Menu + "Ropes Down / Up");
            Run(host, "input left y 1");
            Play.Both(host, joiner, 70);
            Run(host, "input left y 0");
            Assert.NotNull(Play.At(host, "Heli_Rope_0"));
            Assert.NotNull(Play.At(joiner, "Heli_Rope_0"));
            // The joiner teleports into the cabin, takes the empty seat and flies forward for 180
            // frames.
            Run(joiner, "press " + Menu + "Teleport Into Helicopter", "press " + Menu + "Get In Pilot Seat", "input right stick 0 1");
            Play.Both(host, joiner, 180);
            joiner.Do("input right stick 0 0");
            Play.Both(host, joiner, 30);
            // The host's own machine has moved past z 18 under the joiner's controls, and the
            // host's head, now a rider's, has been carried along.
            Assert.True(Play.At(host, Hawk)[2] > 18f, "the other player flies it");
            Assert.True(Dist(Play.At(host, Hawk), Play.At(joiner, Remote)) < 1f);
            Assert.True(Play.At(host, Head)[2] > 18f, "the spawner rides along in the cabin");
            // The joiner is refused a despawn, while the host's despawn removes the joiner's copy
            // within 3 frames.
            Assert.Contains("belongs to another player", joiner.Do("press " + Menu + "Despawn Helicopter"));
            host.Do("press " + Menu + "Despawn Helicopter");
            Play.Both(host, joiner, 3);
            Assert.Null(Play.At(joiner, Remote));
        }
    }

    // The other player's shots reach the machine's authority, which takes the damage; its crash and blast are seen by both.
    [Fact]
    public void FusionCarriesDamageToTheAuthorityAndTheExplosionToEveryone()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 420);
            host.Do("press " + Menu + "Spawn Helicopter");
            Play.Both(host, joiner, 30);
            // Only the spawner can crash the machine from the menu.
            Assert.Contains("Only the player who spawned this helicopter can crash it", joiner.Do("press " + Menu + "Crash It (spawner only)"));
            Run(joiner, "gun right", "pose right 0.9 0.84 14.3 0 0 0");
            // The joiner fires 34 shots one frame apart at the Hawk, re-equipping and re-posing
            // the gun after every twelfth shot.
            for (int i = 0; i < 34; i++)
            {
                joiner.Do("fire right");
                if (i % 12 == 11) Run(joiner, "gun right", "pose right 0.9 0.84 14.3 0 0 0");
                Play.Both(host, joiner, 1);
            }
            Play.Both(host, joiner, 5);
            // The host's machine and the joiner's copy are both gone, and the two games show the
            // explosion at the same position.
            Assert.Null(Play.At(host, Hawk));
            Assert.Null(Play.At(joiner, Remote));
            Assert.Equal(Play.At(host, "AC130_Explosion"), Play.At(joiner, "AC130_Explosion"));
        }
    }

    // Recorded flight replays as a ghost while you fly your machine; once you have left it the replay drives your
    // machine itself, and takes it away when it ends.
    [Fact]
    public void TimelineReplaysTheFlightAsAGhostOrOnYourOwnMachine()
    {
        using var g = Play.Start();
        Run(g, "timeline record", "press " + Menu + "Spawn Helicopter", "press " + Menu + "Get In Pilot Seat", "frames 10");
        TakeOff(g);
        // While the player still flies the live machine, the replay shows a separate ghost.
        Run(g, "timeline stop", "timeline play", "wait 6");
        var ghost = Play.At(g, "Heli_Replay_255_1");
        float live = Play.At(g, Hawk)[1];
        // Six seconds into playback the ghost is at least 1 m up and at least 5 m below the live
        // machine.
        Assert.InRange(ghost[1], 1f, live - 5f);
        // Leaving the seat hands the live machine to the replay: the ghost disappears and the live
        // Hawk drops to between the ghost's height and 3 m below where it was.
        Run(g, "input left y 1", "wait 0.7", "input left y 0");
        Assert.Null(Play.At(g, "Heli_Replay_255_1"));
        Assert.InRange(Play.At(g, Hawk)[1], ghost[1], live - 3f);
        g.Do("wait 1");
        // When the replay ends a second later, it takes the Hawk away.
        Assert.Null(Play.At(g, Hawk));
    }

    [Fact]
    public void TimelineReplaysTheBlastOfARecordedCrash()
    {
        using var g = Play.Start();
        // The live crash explodes at once; by 3 s after recording stops the explosion is gone.
        Run(g, "timeline record", "press " + Menu + "Spawn Helicopter", "wait 1", "press " + Menu + "Crash It (spawner only)", "frames 2");
        Assert.NotNull(Play.At(g, "AC130_Explosion"));
        Run(g, "wait 1", "timeline stop", "wait 3");
        Assert.Null(Play.At(g, "AC130_Explosion"));
        Run(g, "timeline play", "wait 0.5");
        // Half a second into playback the replay ghost exists but no explosion yet; 0.6 s later
        // the explosion is replayed at (0, 1.5, 14).
        Assert.NotNull(Play.At(g, "Heli_Replay_255_1"));
        Assert.Null(Play.At(g, "AC130_Explosion"));
        g.Do("wait 0.6");
        Assert.Equal(new[] { 0f, 1.5f, 14f }, Play.At(g, "AC130_Explosion"));
    }

    // Coming down at the collective's half (4.5 m/s) is a landing; falling with the engine off is a crash.
    [Fact]
    public void ALandingTooFastIsACrash()
    {
        // Two runs from the air: half collective down for 5 s lands and keeps the machine, while
        // turning the engine off makes it fall and explode.
        foreach (var (down, crash) in new[] { ("input left stick 0 -0.5", false), ("press " + Menu + "Start / Stop Engine", true) })
        {
            using var g = Seated();
            TakeOff(g);
            Run(g, down, "wait 5");
            Assert.Equal(crash, Play.At(g, Hawk) == null);
            Assert.Equal(crash, Play.At(g, "AC130_Explosion") != null);
        }
    }

    // The blades reach 7.6 m; something they sweep brings the machine down once the rotor turns at 0.4 of its speed.
    [Fact]
    public void RotorBladesThatStrikeSomethingCrashIt()
    {
        using var g = Play.Start();
        // A 1 m block at (5, 3.6, 15.6) lies in the rotor's sweep; the machine survives 2 s of
        // engine start and is gone by 3 s.
        Run(g, "press " + Menu + "Spawn Helicopter", "block 5 3.6 15.6 1 1 1", "press " + Menu + "Start / Stop Engine", "wait 2");
        Assert.NotNull(Play.At(g, Hawk));
        g.Do("wait 1");
        Assert.Null(Play.At(g, Hawk));
    }

    // Without the game's control batons the right hand takes the cockpit stick by its grip (1.14 m up, 5.57 m forward,
    // 0.68 m left of the middle): pushing it 14 cm forward is full forward cyclic.
    [Fact]
    public void TheRightHandOnTheCockpitStickFliesIt()
    {
        using var g = Seated();
        TakeOff(g);
        g.Do("wait 1");
        var at = Play.At(g, Hawk);
        // The right hand grips the stick at z offset 5.54 and pushes it to 5.68, 14 cm forward; 3
        // s later the Hawk has moved more than 5 m past where it was.
        Run(g, $"pose right -0.66 {at[1] + 1.16f:0.###} {at[2] + 5.54f:0.###} 0 0 0", "input right grip 1", "frames 3",
            $"pose right -0.66 {at[1] + 1.16f:0.###} {at[2] + 5.68f:0.###} 0 0 0", "wait 3");
        Assert.True(Play.At(g, Hawk)[2] > at[2] + 5f);
    }
}
