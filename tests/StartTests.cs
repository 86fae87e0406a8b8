using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace IxvaVel.Tests;

public class StartTests
{
    static readonly string[] Modules =
    {
        "Sling", "FPV Drones", "Grapple", "Timeline Clones", "Gun Jamming", "AC-130", "Helicopter", "C-RAM", "No NPCs",
        "Air Racking", "Selvetor Ragdoll Reload", "Bullet Flyby", "Night Vision", "Crouch Pose", "Nuke Phone",
        "Player Gore", "Lens FX", "Weather Sync", "Tactical Light", "Menu Manager",
    };

    [Fact]
    public void StartupCreatesEveryModuleInOrderAndBuildsTheMenu()
    {
        using var game = Play.Start();
        var log = game.Output;
        var created = Regex.Matches(log, @"\[startup\] create (.+)").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(Modules, created);
        Assert.Contains("[startup] ready", log);
        var menu = game.Do("menu IxvaVel");
        foreach (var page in new[] { "Sling >", "AC-130 >", "Helicopter >", "Menu Manager >", "Problems >" })
            Assert.Contains(page, menu);
    }

    [Fact]
    public void TwoPlayersInOneLobbyBothSyncThroughFusion()
    {
        var (host, joiner) = Play.Lobby();
        using (host) using (joiner)
        {
            Play.Both(host, joiner, 10);
            foreach (var game in new[] { host, joiner }) Assert.Contains("[AC-130] Fusion sync enabled.", game.Output);
            Assert.Contains("Hosting a lobby", host.Output);
            Assert.Contains("as player 1", joiner.Output);
        }
    }
}
