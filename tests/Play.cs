using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Host;

namespace IxvaVel.Tests;

/// <summary>
/// Starts games through the host, as the README's start command does. Timeline is always installed: the tests share
/// one process, and parts of the pack look for Timeline by assembly name across the whole process.
/// </summary>
static class Play
{
    static int _port = 27100 + Environment.ProcessId % 1000 * 20;

    internal static GameHost Start(params string[] flags) => new GameHost(flags.Append("--timeline").ToArray());

    /// <summary>Two players in one LabFusion lobby on 127.0.0.1; the first hosts.</summary>
    internal static (GameHost host, GameHost joiner) Lobby(params string[] flags)
    {
        string port = Interlocked.Increment(ref _port).ToString();
        var host = Start(flags.Concat(new[] { "--fusion", "host", port }).ToArray());
        return (host, Start(flags.Concat(new[] { "--fusion", "join", port }).ToArray()));
    }

    /// <summary>Runs a command in each game in turn, a frame at a time, so that their messages cross.</summary>
    internal static void Both(GameHost a, GameHost b, int frames)
    {
        for (int i = 0; i < frames; i++) { a.Do("frames 1"); b.Do("frames 1"); }
    }

    /// <summary>Where the scene lists the first (or last) object whose path ends with the name; null when none is.</summary>
    internal static float[] At(GameHost game, string name, bool last = false)
    {
        var all = Regex.Matches(game.Do("scene " + name), Regex.Escape(name) + @" @ \((\S+), (\S+), (\S+)\)");
        if (all.Count == 0) return null;
        var m = all[last ? all.Count - 1 : 0];
        return new[] { 1, 2, 3 }.Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }
}
