using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class Ac130Tests
{
    const string Page = "IxvaVel/AC-130/";
    const string Plane = "AC-130 (Local 0)";

    internal static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    internal static string S(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    static readonly string Num = @"\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)";

    // Where the object with this exact path stands, as the scene lists it.
    internal static Vector3 Pos(GameHost g, string path)
    {
        var m = Regex.Match(g.Do("scene " + path), @"\[Scene\] " + Regex.Escape(path) + " @ " + Num);
        Assert.True(m.Success, path + " is not in the scene");
        return new Vector3(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value));
    }

    internal static bool Has(GameHost g, string path) => g.Do("scene " + path).Contains("[Scene] " + path + " @");

    internal static Vector3 Head(GameHost g) => Pos(g, "[RigManager (Blank)]/PhysicsRig/Head");

    // The camera the headset shows and which way it looks.
    internal static (string camera, Vector3 at, Vector3 forward) View(GameHost g)
    {
        var m = Regex.Match(g.Do("view"), @"view: (.+) @ " + Num + " looking " + Num);
        Assert.True(m.Success);
        Vector3 V(int i) => new Vector3(F(m.Groups[i].Value), F(m.Groups[i + 1].Value), F(m.Groups[i + 2].Value));
        return (m.Groups[1].Value, V(2), V(5));
    }

    internal static float Health(GameHost g, string who)
    {
        var m = Regex.Match(g.Do("health"), Regex.Escape(who) + @".* (?:hp|health) ([-\d.]+)");
        Assert.True(m.Success, who + " has no health");
        return F(m.Groups[1].Value);
    }

    internal static void Press(GameHost g, params string[] buttons)
    {
        foreach (var b in buttons) g.Do("input " + b + " 1");
        g.Do("frames 30");
        foreach (var b in buttons) g.Do("input " + b + " 0");
        g.Do("frames 1");
    }

    // The right hand held at a point, pointing at a target.
    internal static void Point(GameHost g, Vector3 from, Vector3 to)
    {
        var d = Vector3.Normalize(to - from);
        float yaw = MathF.Atan2(d.X, d.Z) * 180f / MathF.PI, pitch = -MathF.Asin(d.Y) * 180f / MathF.PI;
        g.Do($"pose right {S(from.X)} {S(from.Y)} {S(from.Z)} {S(pitch)} {S(yaw)} 0");
    }

    static float Flat(Vector3 v) => new Vector2(v.X, v.Z).Length();

    // B + A held together: out of the back of the plane, falling.
    static void BailOut(GameHost g) => Press(g, "right b", "left a");

    [Fact]
    public void MenuSpawnsOrbitsTeleportsRecentresDespawnsAndSavesSettings()
    {
        var dir = Directory.CreateTempSubdirectory("ac130-").FullName;
        using (var game = Play.Start("--game", dir))
        {
            Assert.Contains("No AC-130 flying - spawn one first", game.Do("press " + Page + "Teleport Into AC-130"));
            Assert.Contains("AC-130 spawned", game.Do("press " + Page + "Spawn AC-130"));
            game.Do("frames 2");
            var plane = Pos(game, Plane);
            Assert.Equal(120f, Flat(plane), 1f);
            Assert.Equal(60f, plane.Y, 1f);
            Assert.True(Vector3.Distance(Head(game), plane) < 4f, "the player is in the cabin");

            BailOut(game);
            game.Do("frames 400");
            var landed = Head(game);
            Assert.True(landed.Y < 2f, "the player fell to the ground");
            Assert.Contains("Orbit moving to here", game.Do("press " + Page + "Set Orbit Center Here"));
            game.Do("wait 16");
            Assert.Equal(120f, Flat(Pos(game, Plane) - landed), 2f);

            game.Do("press " + Page + "Teleport Into AC-130");
            game.Do("frames 2");
            Assert.True(Vector3.Distance(Head(game), Pos(game, Plane)) < 4f, "teleported into the cabin");

            game.Do("set " + Page + "Orbit Distance (m) 200");
            game.Do("set " + Page + "Altitude (m) 100");
            game.Do("set " + Page + "Engine Volume 0.5");
            game.Do("wait 12");
            var high = Pos(game, Plane);
            Assert.Equal(200f, Flat(high - landed), 2f);
            Assert.Equal(100f, high.Y - landed.Y, 2f);

            Assert.DoesNotContain("don't have", game.Do("press " + Page + "Despawn My AC-130"));
            game.Do("frames 1");
            Assert.False(Has(game, Plane));
            Assert.Contains("You don't have an AC-130 out", game.Do("press " + Page + "Despawn My AC-130"));
            Assert.Contains("Spawn your AC-130 first", game.Do("press " + Page + "Set Orbit Center Here"));
        }
        using (var again = Play.Start("--game", dir))
        {
            var menu = again.Do("menu " + Page.TrimEnd('/'));
            Assert.Contains("Orbit Distance (m) = 200", menu);
            Assert.Contains("Altitude (m) = 100", menu);
            Assert.Contains("Engine Volume = 0.5", menu);
        }
    }
}
