using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace IxvaVel.Tests;

public class DroneTests
{
    const string Menu = "IxvaVel/FPV Drones/";
    const string Cam = "/FpvCameraPivot/FPV_Camera";
    const string Head = "[RigManager (Blank)]/ControllerRig/Headset";

    // Where the scene shows the object with exactly this path, or null when it isn't there.
    internal static float[] At(GameHost g, string path)
    {
        var m = Regex.Match(g.Do("scene " + path), @"\[Scene\] " + Regex.Escape(path) + @" @ \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        return m.Success ? new[] { 1, 2, 3 }.Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray() : null;
    }

    internal static string Eyes(string look) => Regex.Match(look, @"eyes: (.*)").Groups[1].Value;

    // The panel rows of a banner: a full-width dark band with letters of the colour in it.
    static string[] Band(string look, char colour) =>
        look.Split('\n').Where(l => l.StartsWith("[Host] |.....") && l.EndsWith(".....") && l.Contains(colour)).ToArray();

    // How wide the red title on the lost-video screen is, in OSD pixels (a panel character is 4).
    static int TitleWidth(string look)
    {
        var rows = Band(look, 'R');
        return rows.Length == 0 ? 0 : 4 * (rows.Max(r => r.LastIndexOf('R')) - rows.Min(r => r.IndexOf('R')) + 1);
    }

    // A title of n letters, 3x scale, 6 px a letter less the last gap, within the glyphs' blank edge columns.
    static void TitleOf(int letters, string look) => Assert.InRange(TitleWidth(look), (6 * letters - 1) * 3 - 12, (6 * letters - 1) * 3 + 4);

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
        g.Do("wait 12");
        g.Do("press " + Menu + "Spawn FPV Drone");
        g.Do("frames 1");
        var look = g.Do("look");
        Assert.Equal(new[] { 0f, 1.24f, 1.54f }, At(g, "FPV_Drone"));
        Assert.Equal("FPV_Drone" + Cam, Eyes(look));
        Assert.NotEmpty(Band(look, 'G'));
        g.Do("frames 60");
        var feet = At(g, Head);
        g.Do("input left stick 0 1");
        g.Do("frames 90");
        Assert.Equal(feet, At(g, Head));
        Assert.True(At(g, "FPV_Drone")[1] > 3f);
        Assert.Empty(Band(g.Do("look"), 'G'));
    }
}
