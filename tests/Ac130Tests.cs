/*
 * Drives a game host through text commands to test the AC-130 feature end to end: menu buttons and
 * saved settings, the orbit, riders and loose items, the gunner view and its three weapons,
 * bailing out and parachutes, the Stinger lock-on launcher, two-player sync and timeline replay.
 * Each test starts a game with Play.Start, or a host and joiner pair with Play.Lobby, sends
 * commands through Do, advances frames or seconds, and parses the text replies with regular
 * expressions into positions, health, camera and sound facts. The static helpers wrap those
 * commands. Until steps two games together, so that one game's changes can show up in the other.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class Ac130Tests
{
    /// <summary>
    /// Menu path prefix. Button and setting names are appended straight after it, so it keeps its
    /// trailing slash, which the "menu" command in the first test trims off.
    /// </summary>
    const string Page = "IxvaVel/AC-130/";
    /// <summary>
    /// Scene name of the local player's plane. Copies seen by another player appear as "AC-130
    /// (Remote n)", and a replay ghost appears as "AC-130 (Replay 0)".
    /// </summary>
    const string Plane = "AC-130 (Local 0)";

    /// <summary>
    /// F and S use the invariant culture so decimal points read and write the same on any locale. S
    /// keeps at most three decimals, so 1.23456 gives "1.235" and 2 gives "2".
    /// </summary>
    internal static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    internal static string S(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Captures the three numbers of a "(x, y, z)" reply as three consecutive groups.
    /// </summary>
    static readonly string Num = @"\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)";

    // Where the object with this exact path stands, as the scene lists it.
    internal static Vector3 Pos(GameHost g, string path)
    {
        // Play.At gives the coordinates, or null when the path is absent. The assertion turns the
        // null case into a failure that names the path.
        var at = Play.At(g, path);
        Assert.True(at != null, path + " is not in the scene");
        return new Vector3(at[0], at[1], at[2]);
    }

    // Both games run a frame at a time, a moment apart so that their messages cross, until the condition holds.
    internal static bool Until(GameHost a, GameHost b, Func<bool> done, int frames = 300)
    {
        // The condition is checked before every step, so a condition that already holds costs no
        // frames. The final call is returned so the caller can assert on it after the frame budget
        // runs out.
        for (int i = 0; i < frames && !done(); i++) { Play.Both(a, b, 1); Thread.Sleep(1); }
        return done();
    }

    /// <summary>
    /// The match needs the exact path followed by " @". For example, "AC130_Parachute" does not
    /// match a line for "AC130_Parachute_0".
    /// </summary>
    internal static bool Has(GameHost g, string path) => g.Do("scene " + path).Contains("[Scene] " + path + " @");

    internal static Vector3 Head(GameHost g) => Pos(g, "[RigManager (Blank)]/PhysicsRig/Head");

    // The camera the headset shows and which way it looks.
    internal static (string camera, Vector3 at, Vector3 forward) View(GameHost g)
    {
        // Expects "view: <camera> @ (x, y, z) looking (x, y, z)". Group 1 is the camera, groups 2
        // to 4 the position, and groups 5 to 7 the forward direction.
        var m = Regex.Match(g.Do("view"), @"view: (.+) @ " + Num + " looking " + Num);
        Assert.True(m.Success);
        Vector3 V(int i) => new Vector3(F(m.Groups[i].Value), F(m.Groups[i + 1].Value), F(m.Groups[i + 2].Value));
        return (m.Groups[1].Value, V(2), V(5));
    }

    internal static float Health(GameHost g, string who)
    {
        // Regex.Escape is needed because names such as "NPC (Host)" contain parentheses. The
        // number after "hp" or "health" is taken as the value.
        var m = Regex.Match(g.Do("health"), Regex.Escape(who) + @".* (?:hp|health) ([-\d.]+)");
        Assert.True(m.Success, who + " has no health");
        return F(m.Groups[1].Value);
    }

    internal static void Press(GameHost g, params string[] buttons)
    {
        // All buttons go down together and are held for 30 frames. They are then released, and one
        // more frame is stepped so the release is seen before the next command.
        foreach (var b in buttons) g.Do("input " + b + " 1");
        g.Do("frames 30");
        foreach (var b in buttons) g.Do("input " + b + " 0");
        g.Do("frames 1");
    }

    // The right hand held at a point, pointing at a target.
    internal static void Point(GameHost g, Vector3 from, Vector3 to)
    {
        var d = Vector3.Normalize(to - from);
        // Yaw comes from atan2(x, z), so +Z is 0° and +X is 90°. Pitch is negated, so for d = (0,
        // 0.5, 0.866) yaw is 0 and pitch is -30. The final 0 in the pose command is the third
        // angle.
        float yaw = MathF.Atan2(d.X, d.Z) * 180f / MathF.PI, pitch = -MathF.Asin(d.Y) * 180f / MathF.PI;
        g.Do($"pose right {S(from.X)} {S(from.Y)} {S(from.Z)} {S(pitch)} {S(yaw)} 0");
    }

    /// <summary>
    /// Horizontal length, ignoring height: (30, 60, 40) gives 50.
    /// </summary>
    static float Flat(Vector3 v) => new Vector2(v.X, v.Z).Length();

    // B + A held together: out of the back of the plane, falling.
    static void BailOut(GameHost g) => Press(g, "right b", "left a");

    [Fact]
    public void MenuSpawnsOrbitsTeleportsRecentresDespawnsAndSavesSettings()
    {
        // A fresh temporary folder serves as the game directory, so the settings this run saves
        // are the only ones the second Start can read back.
        var dir = Directory.CreateTempSubdirectory("ac130-").FullName;
        using (var game = Play.Start("--game", dir))
        {
            Assert.Contains("No AC-130 flying - spawn one first", game.Do("press " + Page + "Teleport Into AC-130"));
            Assert.Contains("AC-130 spawned", game.Do("press " + Page + "Spawn AC-130"));
            game.Do("frames 2");
            var plane = Pos(game, Plane);
            // A fresh spawn is expected 120 m out horizontally and 60 m up, with the player's head
            // within 4 m of the plane.
            Assert.Equal(120f, Flat(plane), 1f);
            Assert.Equal(60f, plane.Y, 1f);
            Assert.True(Vector3.Distance(Head(game), plane) < 4f, "the player is in the cabin");

            game.Do("set " + Page + "Orbit Distance (m) 40");
            game.Do("set " + Page + "Altitude (m) 20");
            game.Do("set " + Page + "Engine Volume 0.5");
            // Twelve seconds are allowed for the plane to settle onto the new 40 m orbit at 20 m
            // altitude.
            game.Do("wait 12");
            plane = Pos(game, Plane);
            Assert.Equal(40f, Flat(plane), 1f);
            Assert.Equal(20f, plane.Y, 1f);

            BailOut(game);
            game.Do("wait 8");
            var landed = Head(game);
            // A head height of 1.64 means the player is standing on the floor again after the
            // fall.
            Assert.Equal(1.64f, landed.Y, 0.1f);
            Assert.Contains("Orbit moving to here", game.Do("press " + Page + "Set Orbit Center Here"));
            game.Do("wait 10");
            // Distance is measured from the landing spot, because the orbit centre has moved
            // there.
            Assert.Equal(40f, Flat(Pos(game, Plane) - landed), 1f);

            game.Do("press " + Page + "Teleport Into AC-130");
            game.Do("frames 2");
            Assert.True(Vector3.Distance(Head(game), Pos(game, Plane)) < 4f, "teleported into the cabin");

            // The first despawn must succeed. Then both the second despawn and setting the orbit
            // centre are refused while no plane is out.
            Assert.DoesNotContain("don't have", game.Do("press " + Page + "Despawn My AC-130"));
            game.Do("frames 1");
            Assert.False(Has(game, Plane));
            Assert.Contains("You don't have an AC-130 out", game.Do("press " + Page + "Despawn My AC-130"));
            Assert.Contains("Spawn your AC-130 first", game.Do("press " + Page + "Set Orbit Center Here"));
        }
        // A second game on the same folder must show the three values set above.
        using (var again = Play.Start("--game", dir))
        {
            var menu = again.Do("menu " + Page.TrimEnd('/'));
            Assert.Contains("Orbit Distance (m) = 40", menu);
            Assert.Contains("Altitude (m) = 20", menu);
            Assert.Contains("Engine Volume = 0.5", menu);
        }
    }

    [Fact]
    public void RidersAndLooseItemsInTheCabinFlyWithThePlane()
    {
        using var game = Play.Start();
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("frames 5");
        game.Do("gun right");
        game.Do("drop right");
        // A pistol is given to the right hand and dropped in the cabin. The plane, head and pistol
        // positions are taken as the baseline.
        var (plane, head, gun) = (Pos(game, Plane), Head(game), Pos(game, "Pistol"));
        game.Do("frames 45");
        var moved = Pos(game, Plane) - plane;
        // The plane must have moved over 7 m horizontally in 45 frames. The head and the pistol
        // must have shifted by nearly the same vector, within 0.5 m.
        Assert.True(Flat(moved) > 7f);
        Assert.True(Flat(Head(game) - head - moved) < 0.5f, "the rider moved with the plane");
        Assert.True(Flat(Pos(game, "Pistol") - gun - moved) < 0.5f, "the loose pistol moved with the plane");

        game.Do("set " + Page + "Items Fly With The Plane false");
        game.Do("mag left");
        game.Do("drop left");
        var mag = Pos(game, "Magazine (pistol)");
        game.Do("frames 45");
        // A magazine dropped with the option off must stay within 1 cm horizontally while the
        // plane flies on.
        Assert.True(Flat(Pos(game, "Magazine (pistol)") - mag) < 0.01f, "with the option off, items stay behind");
    }

    /// <summary>
    /// Counts the "[Scene] name @" lines, which is the number of objects with exactly that name.
    /// </summary>
    static int Count(GameHost g, string name) => Regex.Matches(g.Do("scene " + name), @"\[Scene\] " + Regex.Escape(name) + " @").Count;

    [Fact]
    public void GunnerViewFromTheConsoleOrMenuFiresThreeWeaponsZoomsAndExitsWithB()
    {
        using var game = Play.Start();
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("frames 5");
        var (_, _, forward) = View(game);
        var plane = Pos(game, Plane);
        // The right-hand vector is (forward.Z, 0, -forward.X); for forward (0, 0, 1) it is (1, 0,
        // 0). The console point is 1 m to the left of the plane origin, 1.35 m up and 5.33 m
        // forward, and the left hand is posed there.
        var right = new Vector3(forward.Z, 0f, -forward.X);
        var console = plane - right + new Vector3(0f, 1.35f, 0f) + forward * 5.33f;
        game.Do($"pose left {S(console.X)} {S(console.Y)} {S(console.Z)}");
        game.Do("frames 1");
        var (camera, _, _) = View(game);
        Assert.Equal(Plane + "/AC130_GunCamera", camera);
        // Within 40 frames the thermal mode must report its surfaces, and the HUD must draw at
        // least one lit pixel on its 480x360 screen.
        Assert.Matches(@"Thermal on: \d+ surfaces", game.Do("frames 40"));
        Assert.Matches(@"screen: AC130_HUD 480x360, [1-9]\d+ pixels lit", game.Do("view"));
        Assert.Contains("sky (0.30, 0.30, 0.30)", game.Do("view"));
        // A one-frame right click must change the sky tint from 0.30 to 0.88 grey.
        game.Do("click right 1");
        game.Do("frames 1");
        game.Do("click right 0");
        Assert.Contains("sky (0.88, 0.88, 0.88)", game.Do("view"));
        Press(game, "right b");
        Assert.Contains("Headset", View(game).camera);
        game.Do("press " + Page + "Gunner View");
        Assert.Equal(Plane + "/AC130_GunCamera", View(game).camera);

        // With the first weapon, a one-frame trigger makes one tracer. Each left trigger press
        // moves on to the next weapon.
        game.Do("input right trigger 1");
        game.Do("frames 1");
        Assert.Equal(1, Count(game, "AC130_Tracer"));
        game.Do("input right trigger 0");
        Press(game, "left trigger");
        game.Do("input right trigger 1");
        game.Do("frames 30");
        game.Do("input right trigger 0");
        // The second weapon fires two mini missiles in a 30-frame hold, and both are gone 2 s
        // later. A second hold right after that must add none.
        Assert.Equal(2, Count(game, "AC130_MiniMissile"));
        game.Do("wait 2");
        Assert.Equal(0, Count(game, "AC130_MiniMissile"));
        game.Do("input right trigger 1");
        game.Do("frames 30");
        game.Do("input right trigger 0");
        Assert.Equal(0, Count(game, "AC130_MiniMissile"));
        Press(game, "left trigger");
        game.Do("input right trigger 1");
        game.Do("frames 1");
        game.Do("input right trigger 0");
        // After the next left trigger press, a one-frame pull launches one big missile.
        Assert.Equal(1, Count(game, "AC130_BigMissile"));

        // Holding the right stick forward for 2 s must lower the camera by more than 20 m.
        var far = View(game).at;
        game.Do("input right stick 0 1");
        game.Do("wait 2");
        game.Do("input right stick 0 0");
        Assert.True(View(game).at.Y < far.Y - 20f, "zoomed toward the target");
        Press(game, "right b");
        Assert.Contains("Headset", View(game).camera);
    }

    // The gunner's right hand turned so the gun camera looks at the target, kept on it for a while.
    static void AimAt(GameHost g, Vector3 target, int frames)
    {
        // Every 3 frames, the plane's heading is taken from its one-frame motion, and the hand is
        // re-aimed. The gun camera is treated as sitting 3.4 m to the left of the plane and 1.4 m
        // up. Yaw is measured against the heading and pitch against the horizon, each with a fixed
        // offset. The hand is posed 1 m above the plane, and then 2 frames run.
        for (int i = 0; i < frames; i += 3)
        {
            var p = Pos(g, Plane);
            g.Do("frames 1");
            var q = Pos(g, Plane);
            var f = Vector3.Normalize(q - p);
            var r = new Vector3(f.Z, 0f, -f.X);
            var d = Vector3.Normalize(target - (q - r * 3.4f + Vector3.UnitY * 1.4f));
            float yaw = MathF.Atan2(Vector3.Dot(d, r), Vector3.Dot(d, f)) * 180f / MathF.PI + 90f;
            float pitch = -MathF.Asin(d.Y) * 180f / MathF.PI - 26.565f;
            g.Do($"pose right {S(q.X)} {S(q.Y + 1f)} {S(q.Z)} {S(pitch)} {S(yaw)} 0");
            g.Do("frames 2");
        }
    }

    /// <summary>
    /// Holds the right trigger for the given number of frames, one by default, then releases it.
    /// </summary>
    static void Fire(GameHost g, int frames = 1)
    {
        g.Do("input right trigger 1");
        g.Do("frames " + frames);
        g.Do("input right trigger 0");
    }

    [Fact]
    public void CannonAndMissilesHurtNpcsAndHelicoptersWithCrateOrBuiltInExplosions()
    {
        using var game = Play.Start();
        game.Do("press IxvaVel/Helicopter/Spawn Helicopter");
        var heli = Pos(game, "Heli_Local_0_1");
        game.Do("npc -6 0 0");
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("press " + Page + "Gunner View");
        AimAt(game, new Vector3(-6f, 1f, 0f), 45);
        Fire(game);
        game.Do("frames 2");
        // One cannon round must leave the NPC at 45 health.
        Assert.Equal(45f, Health(game, "NPC (Host)"), 1f);

        Press(game, "left trigger");
        Fire(game);
        // Without the explosive crate installed, the missile falls back to the built-in explosion
        // and kills the NPC.
        Assert.Contains("Misc Explosive Devices not found - using built-in explosions", game.Do("wait 2"));
        Assert.True(Has(game, "AC130_Explosion"));
        Assert.Equal(0f, Health(game, "NPC (Host)"));

        // Once the crate's spawnable is installed, the next blast must use ExplosionMicroNuke
        // rather than the built-in explosion. It must destroy the helicopter and leave the player
        // at full health.
        game.Do("install BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMicroNuke");
        game.Do("wait 4");
        Press(game, "left trigger");
        AimAt(game, heli + new Vector3(0f, 1.8f, 0.5f), 45);
        Assert.False(Has(game, "Heli_Local_0_1/Heli_Smoke"));
        Fire(game);
        game.Do("wait 2");
        Assert.True(Has(game, "ExplosionMicroNuke"));
        Assert.False(Has(game, "AC130_Explosion"));
        Assert.False(Has(game, "Heli_Local_0_1"), "the helicopter went down and blew up");
        Assert.Equal(100f, Health(game, "player"));
    }

    // A small, low orbit over the floor, a plane on it, and the player back on the ground.
    static void SpawnAndBailOut(GameHost g)
    {
        g.Do("set " + Page + "Orbit Distance (m) 40");
        g.Do("set " + Page + "Altitude (m) 20");
        g.Do("press " + Page + "Spawn AC-130");
        g.Do("frames 5");
        BailOut(g);
    }

    // The launcher kept pointed at the plane from beside the head.
    static void Track(GameHost g, int frames, string name = Plane, GameHost other = null)
    {
        // Every 5 frames the launcher is placed 0.4 m in front of the head and pointed at a spot 2
        // m above the target. When a second game is given, both games step together.
        for (int i = 0; i < frames; i += 5)
        {
            var (head, plane) = (Head(g), Pos(g, name) + Vector3.UnitY * 2f);
            Point(g, head + Vector3.Normalize(plane - head) * 0.4f, plane);
            if (other == null) g.Do("frames 5");
            else Play.Both(g, other, 5);
        }
    }

    [Fact]
    public void StingerLocksOnAPlaneAndItsHitCrashesItThenItReloads()
    {
        using var game = Play.Start();
        SpawnAndBailOut(game);
        // The six-second wait lets the bailed-out player reach the ground before the Stinger is
        // equipped.
        game.Do("wait 6");
        Assert.Contains("Stinger ready", game.Do("set " + Page + "Equip Stinger (Lock-On) true"));
        Assert.True(Has(game, "[RigManager (Blank)]/ControllerRig/RightController/AC130_RpgLauncher"));
        Track(game, 150);
        // The lock is read from the lock sound, which must play from the launcher.
        Assert.True(Locked(game));
        Fire(game);
        Assert.True(Has(game, "AC130_Rpg"));
        game.Do("wait 1");
        Assert.True(Has(game, Plane + "/AC130_Smoke"), "the hit plane burns");
        // Pulling the trigger again right after the shot must report the 29 s reload. About 30 s
        // later it must report the launcher reloaded.
        Assert.Contains("Stinger reloading: 29 s", game.Do("input right trigger 1") + game.Do("frames 1"));
        game.Do("input right trigger 0");
        game.Do("wait 3");
        Assert.False(Has(game, Plane));
        Assert.True(Has(game, "AC130_Explosion"), "the plane blew up where it came down");
        Assert.Contains("Stinger reloaded", game.Do("wait 27"));
    }

    // A hand on the chest with its trigger pulled, for a moment.
    static string Pull(GameHost g)
    {
        // The right hand is posed 0.38 m below the head, and the trigger is held for 2 frames.
        // Both replies are returned so callers can look for messages.
        var chest = Head(g) + new Vector3(0f, -0.38f, 0f);
        g.Do($"pose right {S(chest.X)} {S(chest.Y)} {S(chest.Z)}");
        g.Do("input right trigger 1");
        var said = g.Do("frames 2");
        g.Do("input right trigger 0");
        return said + g.Do("frames 1");
    }

    static float FallOver(GameHost g, float seconds)
    {
        float y = Head(g).Y;
        g.Do("wait " + S(seconds));
        // Average fall speed in m/s over the window. A 5 m drop in 1 s gives 5, and a rise gives a
        // negative value.
        return (y - Head(g).Y) / seconds;
    }

    [Fact]
    public void RidersBailOutWithBAndAThenOpenAndCutAwayTheirParachute()
    {
        using var game = Play.Start();
        game.Do("set " + Page + "Orbit Distance (m) 40");
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("frames 5");
        game.Do("input right b 1");
        game.Do("input left a 1");
        Assert.Contains("Bailed out! Hand on chest + trigger to open your parachute", game.Do("frames 30"));
        game.Do("input right b 0");
        game.Do("input left a 0");
        Assert.True(Pos(game, Plane).Y - Head(game).Y > 1f, "out below the plane");
        float free = FallOver(game, 1f);
        Assert.True(free > 4f, "falling");

        // After the canopy opens, 1.5 s are allowed before measuring, and the speed must drop
        // below 3 m/s. A second pull cuts the canopy away, and free fall must then be over 3 m/s
        // faster.
        Pull(game);
        Assert.True(Has(game, "AC130_Parachute"));
        game.Do("wait 1.5");
        float chute = FallOver(game, 0.5f);
        Assert.True(chute < 3f, "the canopy slows the fall");
        Pull(game);
        game.Do("wait 0.5");
        Assert.False(Has(game, "AC130_Parachute"), "cut away");
        Assert.True(FallOver(game, 0.5f) > chute + 3f, "falling free again");
    }

    [Fact]
    public void PlaneStateShotsRemovalRpgCrashAndChuteReachTheOtherPlayer()
    {
        const string Remote = "AC-130 (Remote 0)";
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            // Both games run 400 frames together before the host acts.
            Play.Both(host, joiner, 400);
            host.Do("press " + Page + "Spawn AC-130");
            Assert.True(Until(host, joiner, () => Has(joiner, Remote)));
            Assert.True(Vector3.Distance(Pos(host, Plane), Pos(joiner, Remote)) < 3f, "the friend sees the plane where it flies");

            host.Do("press " + Page + "Gunner View");
            host.Do("frames 2");
            Press(host, "left trigger");
            // Two presses select the third weapon, so the shot is a big missile that must hurt the
            // joiner and not the host.
            Press(host, "left trigger");
            Fire(host);
            Assert.True(Until(host, joiner, () => Has(joiner, "AC130_BigMissile")));
            Assert.True(Until(host, joiner, () => Health(joiner, "player") < 100f), "the friend below is caught in the blast");
            Assert.Equal(100f, Health(host, "player"));

            host.Do("press " + Page + "Despawn My AC-130");
            Assert.True(Until(host, joiner, () => !Has(joiner, Remote)));
            host.Do("press " + Page + "Spawn AC-130");
            Assert.True(Until(host, joiner, () => Has(joiner, Remote)));

            joiner.Do("set " + Page + "Equip Stinger (Lock-On) true");
            Track(joiner, 150, Remote, host);
            joiner.Do("input right trigger 1");
            bool launched = false, warned = false;
            // The |= operators latch each fact once it has been seen. The single & makes both
            // operands run on every check, so the host's sounds are polled even on frames where
            // the rocket has not shown up yet.
            Until(joiner, host, () => (launched |= Has(host, "AC130_Rpg")) & (warned |= host.Do("sounds").Contains("alert.wav from Selvetor_Sfx")));
            joiner.Do("input right trigger 0");
            Assert.True(launched && warned, "the rider sees the missile coming and hears the warning");
            Assert.True(Until(host, joiner, () => Has(host, Plane + "/AC130_Smoke")), "the rider's plane goes down");

            BailOut(host);
            Pull(host);
            // The host's canopy appears on the joiner as "AC130_Parachute_0", within 3 m of where
            // the host sees it.
            Assert.True(Until(host, joiner, () => Has(joiner, "AC130_Parachute_0")));
            Assert.True(Vector3.Distance(Pos(host, "AC130_Parachute"), Pos(joiner, "AC130_Parachute_0")) < 3f);
        }
    }

    [Fact]
    public void TimelineRecordsPlanesShotsAndChutesAndReplaysThemOnTheOwnPlaneOrAGhost()
    {
        using var game = Play.Start();
        game.Do("set " + Page + "Orbit Distance (m) 40");
        game.Do("set " + Page + "Altitude (m) 40");
        game.Do("timeline record");
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("frames 20");
        var early = Pos(game, Plane);
        game.Do("press " + Page + "Gunner View");
        game.Do("frames 2");
        Press(game, "left trigger");
        Fire(game);
        game.Do("frames 30");
        Press(game, "right b");
        BailOut(game);
        Pull(game);
        game.Do("frames 30");
        game.Do("timeline stop");
        Assert.Contains("Playing", game.Do("timeline play"));
        bool onTrack = false, shot = false, chute = false;
        for (int i = 0; i < 200; i++)
        {
            game.Do("frames 1");
            // The replay's frame 20 is compared with the position recorded 20 frames after the
            // spawn.
            if (i == 20) onTrack = Vector3.Distance(Pos(game, Plane), early) < 1f;
            shot |= Has(game, "AC130_MiniMissile");
            // The replayed parachute appears under the name "AC130_Parachute_1000".
            chute |= Has(game, "AC130_Parachute_1000");
        }
        Assert.True(onTrack, "the own plane flies its recorded track");
        Assert.True(shot && chute, "the shots and the chute come back");
        Assert.False(Has(game, Plane), "the replayed plane is put away at the end");
        game.Do("timeline play");
        game.Do("frames 20");
        Assert.True(Vector3.Distance(Pos(game, "AC-130 (Replay 0)"), early) < 1f, "with no plane out, a ghost flies the track");
    }

    [Fact]
    public void BailOutTakesBothButtonsHeldAQuarterSecondInAPlaneAndBailsOnce()
    {
        using var game = Play.Start();
        // Holding both buttons outside a plane, or for only 15 frames inside one, or B alone, must
        // not bail out. A 90-frame hold of both must bail out exactly once.
        Assert.DoesNotContain("Bailed out", Hold(game, 30, "right b", "left a"));
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("frames 5");
        Assert.DoesNotContain("Bailed out", Hold(game, 15, "right b", "left a"));
        Assert.DoesNotContain("Bailed out", Hold(game, 40, "right b"));
        var said = Hold(game, 90, "right b", "left a");
        Assert.Single(Regex.Matches(said, "Bailed out"));
    }

    /// <summary>
    /// Like Press, but with a chosen hold length, and it returns what the game said while the
    /// buttons were held and after the release.
    /// </summary>
    static string Hold(GameHost g, int frames, params string[] buttons)
    {
        foreach (var b in buttons) g.Do("input " + b + " 1");
        var said = g.Do("frames " + frames);
        foreach (var b in buttons) g.Do("input " + b + " 0");
        return said + g.Do("frames 1");
    }

    [Fact]
    public void ParachuteOpensOnlyWhenOnAndOutOfThePlaneHighUpAndPacksAwayOnLanding()
    {
        using var game = Play.Start();
        game.Do("set " + Page + "Orbit Distance (m) 40");
        game.Do("set " + Page + "Altitude (m) 20");
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("frames 5");
        // The first pull happens inside the cabin and must not open a canopy.
        Pull(game);
        Assert.False(Has(game, "AC130_Parachute"), "not inside the plane");
        game.Do("set " + Page + "Parachutes false");
        BailOut(game);
        Pull(game);
        Assert.False(Has(game, "AC130_Parachute"), "not while parachutes are off");
        game.Do("set " + Page + "Parachutes true");
        Pull(game);
        Assert.True(Has(game, "AC130_Parachute"));
        game.Do("set " + Page + "Parachutes false");
        game.Do("frames 1");
        Assert.False(Has(game, "AC130_Parachute"), "switching them off packs it away");
        game.Do("set " + Page + "Parachutes true");
        Pull(game);
        // Eight seconds are allowed for the canopy to bring the player from the 20 m orbit down to
        // standing height.
        game.Do("wait 8");
        Assert.Equal(1.64f, Head(game).Y, 0.1f);
        Assert.False(Has(game, "AC130_Parachute"), "it packs away on landing");
        Pull(game);
        Assert.False(Has(game, "AC130_Parachute"), "not standing on the ground");
    }

    [Fact]
    public void ALevelLoadGivesTheGunnerViewBack()
    {
        using var game = Play.Start();
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("press " + Page + "Gunner View");
        game.Do("frames 2");
        Press(game, "left trigger");
        Fire(game);
        // A level load right after a missile shot must put the headset camera back.
        game.Do("level");
        game.Do("frames 2");
        Assert.Contains("Headset", View(game).camera);
    }

    [Fact]
    public void ImpactSmokeAndCramTracersAgeOncePerFrame()
    {
        using var game = Play.Start();
        game.Do("press IxvaVel/C-RAM/Place C-RAM In Front Of Me");
        game.Do("press IxvaVel/C-RAM/Get On Nearest C-RAM");
        game.Do("pose right 0.2 1.2 1.7 -30 0 0");
        game.Do("frames 30");
        Fire(game);
        // C-RAM tracers must still exist at 1.4 s and be gone by 1.8 s. The AC-130 impact smoke
        // must still exist at 2.4 s and be gone by 4.2 s.
        game.Do("wait 1.4");
        Assert.True(Has(game, "Cram_Tracers"), "a round takes 1.65 s to fly its 1800 m");
        game.Do("wait 0.4");
        Assert.False(Has(game, "Cram_Tracers"));

        game.Do("press IxvaVel/C-RAM/Get Off (or hold Y)");
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("press " + Page + "Gunner View");
        game.Do("frames 2");
        Fire(game);
        game.Do("wait 2.4");
        Assert.True(Has(game, "AC130_Smoke"), "impact smoke lasts 2.6 s or more");
        game.Do("wait 1.8");
        Assert.False(Has(game, "AC130_Smoke"));
    }

    /// <summary>
    /// A lock is detected by the "AC130_Lock" sound coming from the launcher in the sound list.
    /// </summary>
    static bool Locked(GameHost g) => Regex.IsMatch(g.Do("sounds"), "AC130_Lock from .*AC130_RpgLauncher");

    [Fact]
    public void StingerLocksOnlyOnAPlaneInItsConeThatYouDontRide()
    {
        using var game = Play.Start();
        game.Do("set " + Page + "Orbit Distance (m) 40");
        game.Do("set " + Page + "Altitude (m) 20");
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("set " + Page + "Equip Stinger (Lock-On) true");
        Track(game, 150);
        Assert.False(Locked(game), "never the plane you ride");
        BailOut(game);
        game.Do("wait 6");
        Track(game, 150);
        Assert.True(Locked(game));
        var head = Head(game);
        // Pointing straight down takes the plane out of the launcher's cone, and the lock must be
        // gone within 5 frames.
        Point(game, head, head + new Vector3(0f, -1f, 0f));
        game.Do("frames 5");
        Assert.False(Locked(game), "the lock goes when the plane leaves the cone");
    }

    [Fact]
    public void AFriendsPlaneThatGoesQuietIsDropped()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 400);
            joiner.Do("press " + Page + "Spawn AC-130");
            Assert.True(Until(host, joiner, () => Has(host, "AC-130 (Remote 1)")));
            // Disposing the joiner stops its plane's updates. The host must keep the remote plane
            // at 5 s and have dropped it by 7.5 s.
            joiner.Dispose();
            host.Do("wait 5");
            Assert.True(Has(host, "AC-130 (Remote 1)"));
            host.Do("wait 2.5");
            Assert.False(Has(host, "AC-130 (Remote 1)"), "dropped 6 s after its last state");
        }
    }

    [Fact]
    public void AMissileBlastThrowsAReplayedClone()
    {
        using var game = Play.Start();
        // Waits, records 600 frames, moves the head to (0, 1.64, -2), then plays the recording
        // back. This leaves a replayed clone whose hips start near 0.94 m and must be thrown above
        // 2 m by the blast.
        foreach (var c in new[] { "wait 13", "timeline record", "frames 600", "timeline stop", "pose head 0 1.64 -2", "timeline play", "frames 60" })
            game.Do(c);
        game.Do("press " + Page + "Spawn AC-130");
        game.Do("press " + Page + "Gunner View");
        game.Do("frames 2");
        Press(game, "left trigger");
        Press(game, "left trigger");
        Assert.Equal(0.94f, Pos(game, "[Timeline] Clone 1/Hips").Y, 0.05f);
        Fire(game);
        game.Do("wait 2");
        Assert.True(Pos(game, "[Timeline] Clone 1/Hips").Y > 2f, "the clone is thrown");
    }
}
