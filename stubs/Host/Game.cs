// Stand-in for MelonLoader and the game (the start): lays out the game folder, loads and registers the melons,
// runs their lifecycle and the frames, loads a level with a floor and the player rig, and takes typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BoneLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        const float FrameSeconds = 1f / 90f;
        static readonly string[] SideParts = { "IxvaVel.Fusion", "IxvaVel.Timeline" };

        readonly StringBuilder _all = new StringBuilder();
        readonly StringBuilder _now = new StringBuilder();
        readonly Action<string> _echo;
        readonly string[] _args;
        readonly string _gameDir, _hostDir;
        bool _fusion, _timeline, _quit;

        public Game(string[] args, Action<string> echo)
        {
            _args = args;
            _echo = echo;
            _gameDir = GameHost.Flag(args, "--game");
            _hostDir = Path.GetDirectoryName(typeof(Game).Assembly.Location);
            // MelonLogger.Sink is not part of MelonLoader, which writes to its console and log
            // file. Here every logged line goes through Print instead.
            MelonLogger.Sink = Print;
            _fusion = args.Contains("--fusion") || args.Contains("--labfusion");
            _timeline = args.Contains("--timeline");
            LayOut();
            MelonEnvironment.GameRootDirectory = _gameDir;
            Time.Advance(FrameSeconds);

            LoadMelons();
            foreach (var m in Melons()) Call(m, "early start", m.OnEarlyInitializeMelon);
            foreach (var m in Melons()) Call(m, "start", m.OnInitializeMelon);
            foreach (var m in Melons()) Call(m, "late start", m.OnLateInitializeMelon);

            string fusion = GameHost.Flag(args, "--fusion");
            if (fusion != null) Lobby(fusion, GameHost.Flag(args, fusion));
            LoadLevel("Host Test Level", "Host.Level.Floor");
        }

        void Print(string line)
        {
            _all.Append(line).Append('\n');
            _now.Append(line).Append('\n');
            _echo?.Invoke(line);
        }

        public override string ToString() => _all.ToString();

        static IEnumerable<MelonBase> Melons() => MelonBase.RegisteredMelons.ToList();

        static void Call(MelonBase m, string what, Action call)
        {
            if (!m.Registered) return;
            try { call(); }
            catch (Exception e) { m.LoggerInstance.Error($"Failed to {what}: {e}"); }
        }

        // Mods/ gets the pack and the optional mods asked for, UserLibs/ the side parts, UserData/ stays.
        void LayOut()
        {
            string pack = Path.Combine(_hostDir, "pack");
            string mods = Directory.CreateDirectory(Path.Combine(_gameDir, "Mods")).FullName;
            string libs = Directory.CreateDirectory(Path.Combine(_gameDir, "UserLibs")).FullName;
            Directory.CreateDirectory(Path.Combine(_gameDir, "UserData"));
            File.Copy(Path.Combine(pack, "IxvaVel.dll"), Path.Combine(mods, "IxvaVel.dll"), true);
            foreach (var side in SideParts)
            {
                var to = Path.Combine(libs, side + ".dll");
                if (Many("--omit").Contains(side)) File.Delete(to);
                else File.Copy(Path.Combine(pack, side + ".dll"), to, true);
                if (Many("--mods-copy").Contains(side)) File.Copy(Path.Combine(pack, side + ".dll"), Path.Combine(mods, side + ".dll"), true);
            }
            var wanted = new Dictionary<string, bool> { ["LabFusion"] = _fusion, ["Timeline"] = _timeline, ["QuestDayNight"] = _args.Contains("--questdaynight") };
            foreach (var (name, on) in wanted)
            {
                var to = Path.Combine(mods, name + ".dll");
                if (on) File.Copy(Path.Combine(_hostDir, name + ".dll"), to, true); else File.Delete(to);
            }
        }

        IEnumerable<string> Many(string flag)
        {
            for (int i = 0; i + 1 < _args.Length; i++) if (_args[i] == flag) yield return _args[i + 1];
        }

        // As MelonLoader does: BoneLib first, then every assembly in Mods/ in file order; an assembly whose
        // MelonInfo names a melon gets that melon created and registered.
        void LoadMelons()
        {
            var context = AssemblyLoadContext.GetLoadContext(typeof(Game).Assembly);
            MelonBase.Load(new MelonAssembly(typeof(Player).Assembly, Path.Combine(_hostDir, "BoneLib.dll")));
            foreach (var path in Directory.GetFiles(Path.Combine(_gameDir, "Mods"), "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                var asm = context.Assemblies.FirstOrDefault(a => a.GetName().Name == name) ?? context.LoadFromAssemblyPath(path);
                MelonBase.Load(new MelonAssembly(asm, path));
            }
            // Other mods, by MelonInfo only: --melon "Name:Version:Author:File.dll".
            foreach (var spec in Many("--melon"))
            {
                var p = spec.Split(':');
                MelonBase.Register(new OtherMod(), new MelonInfoAttribute(typeof(OtherMod), p[0], p[1], p[2]),
                    new MelonAssembly(typeof(OtherMod).Assembly, Path.Combine(_gameDir, "Mods", p.Length > 3 ? p[3] : p[0] + ".dll")));
            }
        }

        sealed class OtherMod : MelonMod { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Lobby(string how, string port)
        {
            int p = int.Parse(port);
            // Other players stand a few metres away.
            LabFusion.Network.Lobby.SpawnRig = id => World.BuildRig(new Vector3(2f * id, 0f, 3f));
            if (how == "host") LabFusion.Network.Lobby.Host(p); else LabFusion.Network.Lobby.Join(p);
        }

        // A level: a floor collider and the player rig standing on it.
        void LoadLevel(string title, string barcode)
        {
            var info = new LevelInfo { title = title, barcode = barcode };
            if (Player.RigManager != null) Hooking.LevelUnloaded();
            Hooking.LevelLoading(info);
            foreach (var go in GameObject.All.ToArray())
                if (go.transform.parent == null && !go.KeepOnLoad) UnityEngine.Object.DestroyImmediate(go);
            var floor = new GameObject("Floor");
            var box = floor.AddComponent<BoxCollider>();
            box.size = new Vector3(2000f, 1f, 2000f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            World.BuildPlayer(Vector3.zero);
            Physics.SyncTransforms();
            Hooking.LevelLoaded(info);
        }

        void Frame()
        {
            // Unity's Time has no Advance. The host steps time itself, a fixed 1/90 s per frame,
            // whatever real time has passed.
            Time.Advance(FrameSeconds);
            // Exactly one fixed update and one physics step run per frame. In Unity the number of
            // fixed steps per frame varies with the elapsed time.
            foreach (var m in Melons()) Call(m, "fixed update", m.OnFixedUpdate);
            Physics.Simulate(Time.fixedDeltaTime);
            World.Tick();
            foreach (var m in Melons()) Call(m, "update", m.OnUpdate);
            if (_timeline) TimelineTick();
            foreach (var m in Melons()) Call(m, "late update", m.OnLateUpdate);
            UnityEngine.Object.EndFrame();
        }

        // Optional mods are named only inside their own methods, so a game without them never loads them.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void TimelineTick() => Timeline.Studio.Tick();

        public void Quit()
        {
            if (_quit) return;
            _quit = true;
            foreach (var m in Melons()) Call(m, "quit", m.OnApplicationQuit);
        }

        public string Do(string line)
        {
            _now.Clear();
            try { Command(line.Trim()); }
            catch (Exception e)
            {
                if (e is TargetInvocationException t) e = t.InnerException;
                Print("[Host] " + e.GetType().Name + ": " + e.Message);
            }
            return _now.ToString();
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 V(string[] w, int at) => new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]));
    }
}
