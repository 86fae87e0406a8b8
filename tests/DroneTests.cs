/*
 * Exercises the FPV drone, war drone, kamikaze wing and guided mini missile through a game host:
 * spawning and linking the goggles, flight modes and steering, detonation and crashes, the
 * on-screen banners, saved settings, two-player sync and timeline replay. Positions come from
 * Play.At, which gives null once an object is gone, and the camera comes from the view report
 * through Eyes. Band and TitleWidth measure banner rows in the text picture of the goggles, so a
 * title is recognised by its width without reading its letters. Linked and Press wrap the common
 * spawn-and-settle and tap sequences.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class DroneTests
{
    /// <summary>
    /// Menu is the button prefix, Cam is appended to a drone name to form its camera path, and Head
    /// is the view the goggles fall back to.
    /// </summary>
    const string Menu = "IxvaVel/FPV Drones/";
    const string Cam = "/FpvCameraPivot/FPV_Camera";
    const string Head = "[RigManager (Blank)]/ControllerRig/Headset";

    /// <summary>
    /// The lazy group takes the text up to the first " @" after "view: "; a report without that
    /// gives the empty group value.
    /// </summary>
    internal static string Eyes(string look) => Regex.Match(look, @"view: (.+?) @").Groups[1].Value;

    // The panel rows of a banner: a full-width dark band with letters of the colour in it.
    static string[] Band(string look, char colour) =>
        look.Split('\n').Where(l => l.StartsWith("[Host] |.....") && l.EndsWith(".....") && l.Contains(colour)).ToArray();

    // How wide the red title on the lost-video screen is, in OSD pixels (a panel character is 4).
    static int TitleWidth(string look)
    {
        // Only rows of the dark band that contain red letters count.
        var rows = Band(look, 'R');
        // Spans from the leftmost to the rightmost R across all rows, inclusive, times 4: R from
        // column 10 to 19 gives 40. TitleOf compares this with (6n-1)*3, so 10 letters give 177,
        // accepted from 165 to 185.
        return rows.Length == 0 ? 0 : 4 * (rows.Max(r => r.LastIndexOf('R')) - rows.Min(r => r.IndexOf('R')) + 1);
    }

    // A title of n letters, 3x scale, 6 px a letter less the last gap, within the glyphs' blank edge columns.
    static void TitleOf(int letters, string look) => Assert.InRange(TitleWidth(look), (6 * letters - 1) * 3 - 12, (6 * letters - 1) * 3 + 8);

    /// <summary>
    /// Starts a host with the given flags, presses the spawn button and runs 60 frames so the
    /// goggles are linked; the caller disposes the host.
    /// </summary>
    static GameHost Linked(string spawn, params string[] flags)
    {
        var g = Play.Start(flags);
        g.Do("press " + spawn);
        g.Do("frames 60");
        return g;
    }

    [Fact]
    public void SpawnFpvDroneAheadLinksTheGogglesAndBlocksWalking()
    {
        using var g = Play.Start();
        // The test waits 12 seconds before spawning.
        g.Do("wait 12");
        g.Do("press " + Menu + "Spawn FPV Drone");
        g.Do("frames 1");
        var look = g.Do("view");
        // The drone spawns at 0, 1.24, 1.54 and the view moves to its camera with a green banner.
        Assert.Equal(new[] { 0f, 1.24f, 1.54f }, Play.At(g, "FPV_Drone"));
        Assert.Equal("FPV_Drone" + Cam, Eyes(look));
        Assert.NotEmpty(Band(look, 'G'));
        g.Do("frames 60");
        var feet = Play.At(g, Head);
        g.Do("input left stick 0 1");
        g.Do("frames 90");
        // The head stays put while the left stick is pushed: the stick lifts the drone above 3,
        // and the player does not walk.
        Assert.Equal(feet, Play.At(g, Head));
        Assert.True(Play.At(g, "FPV_Drone")[1] > 3f);
        // After 90 frames of flight the green banner has gone.
        Assert.Empty(Band(g.Do("view"), 'G'));
    
    }

    // A new drone replaces the one flown, and the goggles link to it at once.
    [Fact]
    public void SpawnWarDroneLinksTheGogglesToItsCamera()
    {
        using var g = Linked(Menu + "Spawn FPV Drone");
        g.Do("press " + Menu + "Spawn War Drone");
        g.Do("frames 1");
        // The earlier drone is gone, and the war drone takes the same spawn point.
        Assert.Null(Play.At(g, "FPV_Drone"));
        Assert.Equal(new[] { 0f, 1.24f, 1.54f }, Play.At(g, "FPV_WarDrone"));
        Assert.Equal("FPV_WarDrone" + Cam, Eyes(g.Do("view")));
    }

    [Fact]
    public void KamikazeWingStartsFurtherOutAndHigherAndFliesOff()
    {
        using var g = Play.Start();
        g.Do("press " + Menu + "Spawn Kamikaze Wing");
        Assert.Equal(new[] { 0f, 3.14f, 5.70f }, Play.At(g, "FPV_KamikazeWing"));
        g.Do("frames 90");
        var at = Play.At(g, "FPV_KamikazeWing");
        // After 90 frames the wing is past Z 20 and below its start height.
        Assert.True(at[2] > 20f);
        Assert.True(at[1] < 3f, "starts nose-down");
        Assert.Equal("FPV_KamikazeWing" + Cam, Eyes(g.Do("view")));
    }

    [Fact]
    public void GuidedMiniMissileLaunchesHighAndDivesOntoTheGroundAhead()
    {
        using var g = Play.Start();
        Assert.Contains("Mini Missile: right stick", g.Do("press IxvaVel/Misc Explosive Devices/Launch Guided Mini Missile"));
        Assert.Equal(new[] { 0f, 151.64f, 15f }, Play.At(g, "FPV_MiniMissile"));
        // Steps 10 frames at a time, up to 400 frames, until an explosion appears; boom is null if
        // none did.
        for (int i = 0; i < 40 && Play.At(g, "FPV_Explosion") == null; i++) g.Do("frames 10");
        var boom = Play.At(g, "FPV_Explosion");
        // The missile comes down between Z 70 and 80, near the ground.
        Assert.InRange(boom[2], 70f, 80f);
        Assert.InRange(boom[1], 0f, 1.5f);
        TitleOf("TARGET HIT".Length, g.Do("view"));
    }

    [Fact]
    public void ReconnectLinksTheGogglesToTheDroneAgain()
    {
        using var g = Play.Start();
        Assert.Contains("No drone to connect to - spawn one first", g.Do("press " + Menu + "Reconnect"));
        g.Do("press " + Menu + "Spawn FPV Drone");
        g.Do("frames 60");
        // Held left trigger drops the link, and 160 frames later the view is back on the headset.
        g.Do("input left trigger 1");
        g.Do("frames 160");
        Assert.Equal(Head, Eyes(g.Do("view")));
        g.Do("press " + Menu + "Reconnect");
        g.Do("frames 1");
        Assert.Equal("FPV_Drone" + Cam, Eyes(g.Do("view")));
    }

    [Fact]
    public void DespawnDroneRemovesItAndShowsDisconnected()
    {
        using var g = Linked(Menu + "Spawn FPV Drone");
        g.Do("press " + Menu + "Despawn Drone");
        g.Do("frames 2");
        Assert.Null(Play.At(g, "FPV_Drone"));
        // Despawning shows the DISCONNECTED title, and after 150 frames the view is back on the
        // headset.
        TitleOf("DISCONNECTED".Length, g.Do("view"));
        g.Do("frames 150");
        Assert.Equal(Head, Eyes(g.Do("view")));
    }

    [Fact]
    public void SettingsAreKeptForTheNextStart()
    {
        // One temporary game directory is shared by both starts, so the second reads the
        // preferences the first wrote.
        string dir = System.IO.Directory.CreateTempSubdirectory("drone-").FullName;
        using (var g = Play.Start("--game", dir))
        {
            g.Do("set " + Menu + "Flight Mode Travel");
            g.Do("set " + Menu + "Drone & Video/Drone Size (next spawn) 3");
            g.Do("set " + Menu + "Head Steering true");
        }
        // The first host is disposed before the second starts on the same directory.
        using (var g = Play.Start("--game", dir))
        {
            var menu = g.Do("menu " + Menu.TrimEnd('/'));
            Assert.Contains("Flight Mode = Travel", menu);
            Assert.Contains("Head Steering = True", menu);
            g.Do("press " + Menu + "Spawn FPV Drone");
            // Size 3 puts the spawn at Z 1.9 instead of the 1.54 seen elsewhere.
            Assert.Equal(1.9f, Play.At(g, "FPV_Drone")[2], 2);
        }
    }

    // Angle mode levels itself once the stick is let go; Acro keeps the tilt and flies on and down.
    [Fact]
    public void SticksFlyTheDroneInEachMode()
    {
        // Fresh host per run: holds the stick for the given frames, then lets go for the rest of
        // 150, for example 20 held and 130 released.
        float[] Flown(string mode, string stick, int frames)
        {
            using var g = Play.Start();
            g.Do("set " + Menu + "Flight Mode " + mode);
            g.Do("press " + Menu + "Spawn FPV Drone");
            g.Do("frames 60");
            g.Do("input right stick " + stick);
            g.Do("frames " + frames);
            g.Do("input right stick 0 0");
            g.Do("frames " + (150 - frames));
            return Play.At(g, "FPV_Drone");
        }
        var angle = Flown("Angle", "0 0.3", 20);
        var acro = Flown("Acro", "0 0.3", 20);
        // Angle stops between Z 1.8 and 3 back at spawn height; Acro ends at least 2 further on
        // and below 1.
        Assert.InRange(angle[2], 1.8f, 3f);
        Assert.Equal(1.24f, angle[1], 1);
        Assert.True(acro[2] > angle[2] + 2f && acro[1] < 1f);
        // At full stick for 90 frames, Travel covers at least 3 more than Angle.
        Assert.True(Flown("Travel", "0 1", 90)[2] > Flown("Angle", "0 1", 90)[2] + 3f);
    }

    [Fact]
    public void HeadOrRightControllerSteersAndTravelCanMoveOnTheLeftStick()
    {
        // Fresh host per run: applies the settings, spawns, then gives one command and returns the
        // drone's Z after 90 frames.
        float Forward(string command, params string[] settings)
        {
            using var g = Play.Start();
            foreach (var setting in settings) g.Do("set " + Menu + setting);
            g.Do("press " + Menu + "Spawn FPV Drone");
            g.Do("frames 60");
            g.Do(command);
            g.Do("frames 90");
            return Play.At(g, "FPV_Drone")[2];
        }
        // A head pitched 30 degrees flies the drone forward only with Head Steering on; without it
        // Z stays under 1.6.
        Assert.True(Forward("pose head 0 1.64 0 30 0 0", "Head Steering true") > 4f);
        Assert.True(Forward("pose head 0 1.64 0 30 0 0") < 1.6f);
        Assert.True(Forward("pose right 0.25 1.1 0.3 30 0 0", "Right Controller Steering true") > 4f);
        Assert.True(Forward("input left stick 0 1", "Flight Mode Travel", "Travel Move Stick Left") > 4f);
    }

    /// <summary>
    /// Reads the saved preferences file under the host's game directory, where mode changes show
    /// up.
    /// </summary>
    static string Prefs(GameHost g) => System.IO.File.ReadAllText(System.IO.Path.Combine(g.GameDir, "UserData", "MelonPreferences.cfg"));

    /// <summary>
    /// Holds for 2 frames, then releases for 2, so the next input starts from a released state.
    /// </summary>
    static void Press(GameHost g, string input)
    {
        g.Do("input " + input + " 1");
        g.Do("frames 2");
        g.Do("input " + input + " 0");
        g.Do("frames 2");
    }

    [Fact]
    public void LinkedButtonsCycleTheModeDisconnectAndDetonate()
    {
        using var g = Linked(Menu + "Spawn FPV Drone");
        // Each left Y tap moves the saved mode on, first to Acro and then to Travel.
        Press(g, "left y");
        Assert.Contains("Mode = \"Acro\"", Prefs(g));
        Press(g, "left y");
        Assert.Contains("Mode = \"Travel\"", Prefs(g));
        Press(g, "left trigger");
        TitleOf("DISCONNECTED".Length, g.Do("view"));
        g.Do("frames 150");
        // Disconnecting with the left trigger leaves the drone in the world, so Reconnect can link
        // it again.
        Assert.NotNull(Play.At(g, "FPV_Drone"));
        g.Do("press " + Menu + "Reconnect");
        g.Do("frames 60");
        // The right trigger detonates: the drone goes and an explosion appears.
        Press(g, "right trigger");
        Assert.Null(Play.At(g, "FPV_Drone"));
        Assert.NotNull(Play.At(g, "FPV_Explosion"));
    }

    [Fact]
    public void GogglesRedrawTheOsdThenShowWhyTheVideoWentAndGiveTheViewBack()
    {
        using var g = Linked(Menu + "Spawn FPV Drone");
        var still = g.Do("view");
        g.Do("input left stick 0 1");
        g.Do("frames 20");
        // Flying forward changes the view report, so the OSD is drawn again each frame.
        Assert.NotEqual(still, g.Do("view"));
        Press(g, "right trigger");
        TitleOf("SIGNAL LOST".Length, g.Do("view"));
        // After the FPV drone goes off, the view moves to FPV_Holder/FPV_Camera at 130 frames and
        // back to the headset 20 frames later.
        g.Do("frames 130");
        Assert.Equal("FPV_Holder/FPV_Camera", Eyes(g.Do("view")));
        g.Do("frames 20");
        Assert.Equal(Head, Eyes(g.Do("view")));
        g.Do("press " + Menu + "Spawn War Drone");
        g.Do("frames 60");
        Press(g, "right trigger");
        // A war drone detonation shows TARGET HIT rather than SIGNAL LOST.
        TitleOf("TARGET HIT".Length, g.Do("view"));
    }

    [Fact]
    public void DetonationPushesLooseThingsAndTwoWarBlastsBringAHelicopterDown()
    {
        using var g = Play.Start();
        g.Do("press IxvaVel/Helicopter/Spawn Helicopter");
        g.Do("mag left");
        // A magazine dropped at X 1, Z 12.5 and a head at Z 11 place the war drone beside it at Z
        // 12.54.
        g.Do("pose left 1 1.1 12.5");
        g.Do("drop left");
        g.Do("pose head 0 1.64 11");
        g.Do("press " + Menu + "Spawn War Drone");
        g.Do("frames 60");
        g.Do("input right trigger 1");
        // Without the explosion mod, the first detonation reports falling back to built-in
        // explosions.
        Assert.Contains("Misc Explosive Devices not found - using built-in explosions", g.Do("frames 2"));
        Assert.Equal(new[] { 0f, 1.24f, 12.54f }, Play.At(g, "FPV_Explosion"));
        // The blast throws the magazine past X 5, while one war blast leaves the helicopter in
        // place and a second removes it.
        Assert.True(Play.At(g, "Magazine (pistol)")[0] > 5f);
        Assert.NotNull(Play.At(g, "Heli_Local_0_1"));
        g.Do("input right trigger 0");
        g.Do("press " + Menu + "Spawn War Drone");
        g.Do("frames 60");
        Press(g, "right trigger");
        Assert.Null(Play.At(g, "Heli_Local_0_1"));
    }

    [Fact]
    public void DetonationKnocksDownAClone()
    {
        using var g = Play.Start();
        g.Do("pose head 3 1.64 0");
        g.Do("timeline record");
        g.Do("wait 4");
        g.Do("timeline stop");
        g.Do("pose head 0 1.64 0");
        g.Do("timeline play");
        g.Do("frames 10");
        const string hips = "[Timeline] Clone 1/Hips";
        // The clone recorded at X 3 replays there; after the blast its hips must have moved more
        // than 5 on X and Z together.
        Assert.Equal(3f, Play.At(g, hips)[0], 1);
        g.Do("press " + Menu + "Spawn War Drone");
        g.Do("frames 60");
        Press(g, "right trigger");
        g.Do("frames 30");
        var at = Play.At(g, hips);
        Assert.True(Math.Abs(at[0] - 3f) + Math.Abs(at[2]) > 5f);
    }

    // The FPV drone always asks for the small crate; the war drone for the one its setting names.
    [Fact]
    public void AnInstalledExplosionCrateTakesThePlaceOfTheFireball()
    {
        using var g = Play.Start();
        g.Do("install BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMissile");
        // Points the war drone's explosion setting at the installed Missile crate.
        g.Do("set " + Menu + "Drone & Video/War Explosion Missile");
        foreach (var (spawn, blast) in new[] { ("Spawn War Drone", "ExplosionMissile"), ("Spawn FPV Drone", "FPV_Explosion") })
        {
            g.Do("press " + Menu + spawn);
            g.Do("frames 60");
            Press(g, "right trigger");
            Assert.NotNull(Play.At(g, blast));
        }
        // The crate leaves no Sphere child, and only one FPV_Explosion appears in the scene
        // listing.
        Assert.Null(Play.At(g, "ExplosionMissile/Sphere"));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(g.Do("scene FPV_Explosion"), @"FPV_Explosion @"));
    }

    [Fact]
    public void ShootingTheDroneWithAHeldGunDetonatesIt()
    {
        using var g = Linked(Menu + "Spawn FPV Drone");
        g.Do("gun right");
        // The gun is posed at the drone's height, 0.6 ahead of the origin and facing it, so the
        // shot meets the drone.
        g.Do("pose right 0 1.24 0.6 0 0 0");
        g.Do("fire right");
        Assert.Null(Play.At(g, "FPV_Drone"));
        Assert.NotNull(Play.At(g, "FPV_Explosion"));
    }

    [Fact]
    public void AShotFromAGunNobodyHoldsOrThroughSomeoneLeavesTheDrone()
    {
        using var g = Linked(Menu + "Spawn FPV Drone");
        g.Do("gun right");
        g.Do("pose right 0 1.24 0.6 0 0 0");
        // A dropped gun firing, and then a held gun firing through an NPC placed between, must
        // both leave the drone intact.
        g.Do("drop right");
        g.Do("fire right");
        g.Do("gun right");
        g.Do("npc 0 0 1.1");
        g.Do("pose right 0 1.24 0.6 0 0 0");
        g.Do("fire right");
        Assert.NotNull(Play.At(g, "FPV_Drone"));
    }

    /// <summary>
    /// The host's first drone as the joiner sees it.
    /// </summary>
    const string Remote = "FPV_RemoteDrone_0_1";

    [Fact]
    public void FusionShowsTheDroneToTheOtherPlayerAndItsBlast()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            // 420 frames let the lobby settle before spawning.
            Play.Both(host, joiner, 420);
            host.Do("press " + Menu + "Spawn War Drone");
            Play.Both(host, joiner, 60);
            Assert.Equal(new[] { 0f, 1.24f, 1.54f }, Play.At(joiner, Remote));
            host.Do("input left stick 0 1");
            Play.Both(host, joiner, 60);
            host.Do("input left stick 0 0");
            Play.Both(host, joiner, 60);
            // The joiner's copy follows the host's height within 0.2 after the climb.
            Assert.InRange(Play.At(joiner, Remote)[1] - Play.At(host, "FPV_WarDrone")[1], -0.2f, 0.2f);
            Assert.True(Play.At(joiner, Remote)[1] > 3f);
            host.Do("input right trigger 1");
            Play.Both(host, joiner, 3);
            Assert.Null(Play.At(joiner, Remote));
            // Three frames after the trigger, the copy is gone and both sides show the explosion
            // at the same place.
            Assert.Equal(Play.At(host, "FPV_Explosion"), Play.At(joiner, "FPV_Explosion"));
        }
    }

    [Fact]
    public void FusionHitOnAnotherPlayersDroneDetonatesItAtItsOwner()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 420);
            host.Do("press " + Menu + "Spawn FPV Drone");
            Play.Both(host, joiner, 30);
            joiner.Do("gun right");
            // The joiner stands at X 2 at the drone's height and turns -90 degrees to shoot across
            // at it; the hit sets the drone off on the host.
            joiner.Do("pose right 2 1.24 1.54 0 -90 0");
            joiner.Do("fire right");
            Play.Both(host, joiner, 3);
            Assert.Null(Play.At(host, "FPV_Drone"));
            Assert.NotNull(Play.At(host, "FPV_Explosion"));
            Assert.NotNull(Play.At(joiner, "FPV_Explosion"));
        }
    }

    [Fact]
    public void FusionDespawnRemovesTheRemoteDroneAtOnce()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 420);
            host.Do("press " + Menu + "Spawn FPV Drone");
            Play.Both(host, joiner, 30);
            Assert.NotNull(Play.At(joiner, Remote));
            host.Do("press " + Menu + "Despawn Drone");
            Play.Both(host, joiner, 3);
            Assert.Null(Play.At(joiner, Remote));
            // Despawning removes the copy within three frames without any explosion.
            Assert.Null(Play.At(joiner, "FPV_Explosion"));
        }
    }

    [Fact]
    public void TimelineReplaysTheDroneAndItsBlast()
    {
        using var g = Play.Start();
        g.Do("timeline record");
        g.Do("press " + Menu + "Spawn War Drone");
        g.Do("input left stick 0 1");
        g.Do("frames 90");
        g.Do("input left stick 0 0");
        // The drone's position just before detonation is where the replayed blast must appear.
        var blast = Play.At(g, "FPV_WarDrone");
        Press(g, "right trigger");
        g.Do("frames 30");
        g.Do("timeline stop");
        g.Do("frames 250");
        // After 250 frames the live explosion has gone, so any later one comes from the replay.
        Assert.Null(Play.At(g, "FPV_Explosion"));
        g.Do("timeline play");
        g.Do("frames 45");
        var mid = Play.At(g, "Timeline_FpvDrone");
        // Mid-replay the drone is between 1.5 and 0.5 below the blast height, with no explosion
        // yet.
        Assert.InRange(mid[1], 1.5f, blast[1] - 0.5f);
        Assert.Null(Play.At(g, "FPV_Explosion"));
        g.Do("frames 60");
        // Heights must match to 0 decimal places, and the replay drone is removed after its blast.
        Assert.Equal(blast[1], Play.At(g, "FPV_Explosion")[1], 0);
        Assert.Null(Play.At(g, "Timeline_FpvDrone"));
    }

    // A blast that flings the armed drone is a crash: it goes off where it was thrown, and the video is lost.
    [Fact]
    public void AHardKnockWhileArmedIsACrash()
    {
        using var g = Play.Start();
        g.Do("press IxvaVel/Helicopter/Spawn Helicopter");
        // The head at Z 8 spawns the drone near the helicopter, so the crash flings it.
        g.Do("pose head 0 1.64 8");
        g.Do("press " + Menu + "Spawn FPV Drone");
        g.Do("frames 60");
        g.Do("press IxvaVel/Helicopter/Crash It (spawner only)");
        g.Do("frames 3");
        Assert.Null(Play.At(g, "FPV_Drone"));
        // The drone goes off behind the origin, at negative Z, where the crash threw it.
        Assert.True(Play.At(g, "FPV_Explosion")[2] < 0f);
        TitleOf("SIGNAL LOST".Length, g.Do("view"));
    }

    // An armed quad stops against the floor or a block, and its own check takes that as a crash: the war drone goes off
    // where it struck with a hit, the FPV drone loses its video. Hovering just above the floor is no crash.
    [Fact]
    public void AnArmedQuadFlownIntoTheFloorOrABlockCrashes()
    {
        using var g = Linked(Menu + "Spawn FPV Drone");
        // A 27-frame descent, then hovering, leaves it between 0.05 and 0.2 above the floor with
        // no explosion.
        g.Do("input left stick 0 -1");
        g.Do("frames 27");
        g.Do("input left stick 0 0");
        g.Do("frames 180");
        Assert.InRange(Play.At(g, "FPV_Drone")[1], 0.05f, 0.2f);
        Assert.Null(Play.At(g, "FPV_Explosion"));
        g.Do("press " + Menu + "Spawn War Drone");
        g.Do("frames 60");
        g.Do("input left stick 0 -1");
        // Holding the descent drives the war drone into the floor, where it goes off at height 0
        // to 0.2.
        g.Do("frames 60");
        Assert.Null(Play.At(g, "FPV_WarDrone"));
        Assert.InRange(Play.At(g, "FPV_Explosion")[1], 0f, 0.2f);
        TitleOf("TARGET HIT".Length, g.Do("view"));
        g.Do("input left stick 0 0");
        // A block ahead on Z; in Travel the right stick flies the new drone into it.
        g.Do("block 0 2 10 4 4 1");
        g.Do("set " + Menu + "Flight Mode Travel");
        g.Do("press " + Menu + "Spawn FPV Drone");
        g.Do("frames 60");
        g.Do("input right stick 0 1");
        g.Do("frames 90");
        Assert.Null(Play.At(g, "FPV_Drone"));
        // last picks the newest explosion, since the war drone's blast may still be in the scene.
        Assert.InRange(Play.At(g, "FPV_Explosion", last: true)[2], 9f, 9.5f);
        TitleOf("SIGNAL LOST".Length, g.Do("view"));
    }

    // The wing stops against a block in its path: a crash, and it goes off there with a hit.
    [Fact]
    public void TheKamikazeWingFlownIntoABlockCrashes()
    {
        using var g = Play.Start();
        // A block ahead on Z in the wing's path; the wing goes off between Z 35 and 39.
        g.Do("block 0 10 40 20 20 2");
        g.Do("press " + Menu + "Spawn Kamikaze Wing");
        g.Do("frames 120");
        Assert.Null(Play.At(g, "FPV_KamikazeWing"));
        Assert.InRange(Play.At(g, "FPV_Explosion")[2], 35f, 39f);
        TitleOf("TARGET HIT".Length, g.Do("view"));
    }

    // Within half a second of arming, or with the motors cut, a knock is not a crash.
    [Fact]
    public void AKnockJustAfterArmingOrWithTheMotorsOffIsNoCrash()
    {
        // Each prelude is split on "|" and run before the crash: 20 frames after spawning, or 60
        // frames then cutting the motors.
        foreach (var before in new[] { "frames 20", "frames 60|input left trigger 1|frames 2" })
        {
            using var g = Play.Start();
            g.Do("press IxvaVel/Helicopter/Spawn Helicopter");
            g.Do("pose head 0 1.64 8");
            g.Do("press " + Menu + "Spawn FPV Drone");
            foreach (var command in before.Split('|')) g.Do(command);
            g.Do("press IxvaVel/Helicopter/Crash It (spawner only)");
            g.Do("frames 3");
            Assert.NotNull(Play.At(g, "FPV_Drone"));
            Assert.Null(Play.At(g, "FPV_Explosion"));
        }
    }

    // A trigger still held when the link comes up must be let go first; both grips held for a second disconnect.
    [Fact]
    public void HeldTriggersWaitForARelease()
    {
        using var g = Play.Start();
        g.Do("input right trigger 1");
        g.Do("press " + Menu + "Spawn FPV Drone");
        // With the trigger held before the spawn, 90 frames pass without a detonation.
        g.Do("frames 90");
        Assert.NotNull(Play.At(g, "FPV_Drone"));
        g.Do("input right trigger 0");
        g.Do("input left grip 1");
        g.Do("input right grip 1");
        // Both grips held for 80 frames keep the link; 20 more frames disconnect while the drone
        // stays in the world.
        g.Do("frames 80");
        Assert.Equal("FPV_Drone" + Cam, Eyes(g.Do("view")));
        g.Do("frames 20");
        TitleOf("DISCONNECTED".Length, g.Do("view"));
        Assert.NotNull(Play.At(g, "FPV_Drone"));
    }

    // Letting go of the missile leaves it flying on to its target; its mode can't be cycled.
    [Fact]
    public void TheReleasedMissileFliesOn()
    {
        using var g = Play.Start();
        g.Do("press IxvaVel/Misc Explosive Devices/Launch Guided Mini Missile");
        g.Do("frames 60");
        // Left Y changes no saved mode while the missile is flown.
        Press(g, "left y");
        Assert.DoesNotContain("Mode = \"Acro\"", Prefs(g));
        Press(g, "left trigger");
        TitleOf("RELEASED".Length, g.Do("view"));
        float y = Play.At(g, "FPV_MiniMissile")[1];
        g.Do("frames 30");
        // After release it falls more than 10 in 30 frames and ends between Z 70 and 80.
        Assert.True(Play.At(g, "FPV_MiniMissile")[1] < y - 10f);
        g.Do("wait 3");
        Assert.InRange(Play.At(g, "FPV_Explosion")[2], 70f, 80f);
    }

    [Fact]
    public void ALevelLoadForgetsTheDroneAndGivesTheViewBack()
    {
        using var g = Linked(Menu + "Spawn FPV Drone");
        // Loading a level returns the view to the headset.
        g.Do("level");
        Assert.Equal(Head, Eyes(g.Do("view")));
        g.Do("wait 12");
        g.Do("press " + Menu + "Spawn FPV Drone");
        g.Do("frames 60");
        g.Do("input left stick 0 1");
        g.Do("frames 30");
        Assert.Equal("FPV_Drone" + Cam, Eyes(g.Do("view")));
        // Flying after the reload leaves the head at Z 0, so walking stays blocked.
        Assert.Equal(0f, Play.At(g, Head)[2]);
    }
}
