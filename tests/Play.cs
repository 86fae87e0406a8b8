using System.Linq;
using Host;

namespace IxvaVel.Tests;

/// <summary>
/// Starts a game through the host, as the README's start command does. Timeline is always installed: the tests share
/// one process, and parts of the pack look for Timeline by assembly name across the whole process.
/// </summary>
static class Play
{
    internal static GameHost Start(params string[] flags) => new GameHost(flags.Append("--timeline").ToArray());
}
