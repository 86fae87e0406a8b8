/*
 * Starts the built console host as a separate dotnet process and checks its log, then checks that
 * two games in one lobby both report the multiplayer sync.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IxvaVel.Tests;

public class StartTests
{
    // The console program: commands typed on standard input, the log on standard output.
    [Fact]
    public void TheConsoleHostRunsTypedCommands()
    {
        var dir = Path.GetDirectoryName(typeof(StartTests).Assembly.Location);
        // Host.dll must sit beside the test assembly; redirecting standard input and output
        // requires UseShellExecute off.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(dir, "Host.dll")}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        using var host = Process.Start(start);
        host.StandardInput.Write("menu IxvaVel\npress IxvaVel/AC-130/Spawn AC-130\nframes 10\nscene AC-130\nquit\n");
        // Closing input after quit signals end of input, and reading all output before WaitForExit
        // keeps a full pipe from blocking the host.
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Contains("[IxvaVel] [startup] ready", output);
        Assert.Contains("[Menu]   AC-130 >", output);
        Assert.Contains("[Scene] AC-130 (Local 0) @", output);
    }

    [Fact]
    public void TwoPlayersInOneLobbyBothSyncThroughFusion()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            // Ten shared steps must be enough for both logs to show the sync line and each side's
            // role.
            Play.Both(host, joiner, 10);
            foreach (var game in new[] { host, joiner }) Assert.Contains("[AC-130] Fusion sync enabled.", game.Output);
            Assert.Contains("Hosting a lobby", host.Output);
            Assert.Contains("as player 1", joiner.Output);
        }
    }
}
