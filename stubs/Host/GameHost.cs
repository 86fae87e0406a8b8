// Stand-in for MelonLoader and the game process (the start): each GameHost is one game, loaded into its own
// AssemblyLoadContext so that several can run side by side (tests, two players of one Fusion lobby).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Host
{
    public sealed class GameHost : IDisposable
    {
        // Assemblies each game loads its own copy of from beside the host.
        static readonly string[] Engine = { "UnityEngine", "MelonLoader", "BoneLib", "Host" };
        // Mods that are installed only when asked for.
        internal static readonly string[] Optional = { "LabFusion", "Timeline", "QuestDayNight" };

        readonly object _game;
        readonly MethodInfo _do, _quit;

        public GameHost(params string[] args) : this(args, null) { }

        public GameHost(string[] args, Action<string> echo)
        {
            string dir = Path.GetDirectoryName(typeof(GameHost).Assembly.Location);
            var context = new GameContext(dir, Flag(args, "--game") ?? Directory.CreateTempSubdirectory("game-").FullName);
            var asm = context.LoadFromAssemblyPath(Path.Combine(dir, "Host.dll"));
            var type = asm.GetType("Host.Game");
            try { _game = Activator.CreateInstance(type, args.Concat(new[] { "--game", context.GameDir }).ToArray(), echo); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            _do = type.GetMethod("Do");
            _quit = type.GetMethod("Quit");
            GameDir = context.GameDir;
        }

        // The game folder (Mods/, UserLibs/, UserData/).
        public string GameDir { get; }

        // Runs one typed command and returns what the game printed meanwhile.
        public string Do(string command)
        {
            try { return (string)_do.Invoke(_game, new object[] { command }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public string Output => _game.ToString();

        public void Dispose() => _quit.Invoke(_game, null);

        internal static string Flag(string[] args, string name)
        {
            int i = Array.LastIndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        sealed class GameContext : AssemblyLoadContext
        {
            readonly string _hostDir;
            internal readonly string GameDir;

            internal GameContext(string hostDir, string gameDir) : base("game " + gameDir)
            {
                _hostDir = hostDir;
                GameDir = Path.GetFullPath(gameDir);
            }

            // Mods and side parts come from the game folder, as MelonLoader finds them; a mod that isn't
            // installed there can't be loaded. The engine stand-ins come from beside the host.
            protected override Assembly Load(AssemblyName name)
            {
                foreach (var folder in new[] { "Mods", "UserLibs" })
                {
                    var path = Path.Combine(GameDir, folder, name.Name + ".dll");
                    if (File.Exists(path)) return LoadFromAssemblyPath(path);
                }
                if (Engine.Contains(name.Name)) return LoadFromAssemblyPath(Path.Combine(_hostDir, name.Name + ".dll"));
                if (Optional.Contains(name.Name)) throw new FileNotFoundException("Not installed: " + name.Name + ".dll", name.Name);
                return null;
            }
        }
    }
}
