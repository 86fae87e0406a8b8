// Stand-in for MelonLoader (the mod loader): melons, their assemblies, logging, coroutines and folders.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    public static class BuildInfo
    {
        public const string Version = "0.7.1";
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// downloadLink is dropped in this stub, while MelonLoader's MelonInfoAttribute keeps it as
        /// its DownloadLink property.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        static readonly List<MelonBase> _registered = new List<MelonBase>();
        public static IReadOnlyList<MelonBase> RegisteredMelons => _registered;

        public MelonInfoAttribute Info { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public bool Registered => _registered.Contains(this);

        // Creates the melon that an assembly's MelonInfo names and registers it.
        internal static MelonBase Load(MelonAssembly asm)
        {
            var info = asm.Assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) return null;
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
            Register(melon, info, asm);
            return melon;
        }

        internal static void Register(MelonBase melon, MelonInfoAttribute info, MelonAssembly asm)
        {
            melon.Info = info;
            melon.MelonAssembly = asm;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            melon.HarmonyInstance = new HarmonyLib.Harmony(info.Name + "#" + asm.Location);
            asm.LoadedMelons.Add(melon);
            _registered.Add(melon);
        }

        public void Unregister(string reason = null)
        {
            if (!_registered.Remove(this)) return;
            MelonLogger.Msg($"Melon unregistered: {Info.Name}" + (reason != null ? " (" + reason + ")" : ""));
            HarmonyInstance.UnpatchAll(HarmonyInstance.Id);
        }

        public virtual void OnEarlyInitializeMelon() { }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase { }

    public class MelonAssembly
    {
        static readonly List<MelonAssembly> _loaded = new List<MelonAssembly>();
        public static IReadOnlyList<MelonAssembly> LoadedAssemblies => _loaded;

        internal MelonAssembly(Assembly assembly, string location)
        {
            Assembly = assembly; Location = location;
            _loaded.Add(this);
        }
        public Assembly Assembly { get; }
        public string Location { get; }
        public List<MelonBase> LoadedMelons { get; } = new List<MelonBase>();
    }

    public static class MelonLogger
    {
        // Where every line goes; the host points it at its console and log.
        internal static Action<string> Sink = Console.WriteLine;

        /// <summary>
        /// Lines here carry only the name and level tags, with no timestamp or colour, unlike
        /// MelonLoader's console and log output.
        /// </summary>
        static void Write(string name, string level, object text)
            => Sink($"[{name}] {(level != null ? "[" + level + "] " : "")}{text}");

        public static void Msg(string text) => Write("MelonLoader", null, text);
        public static void Error(string text) => Write("MelonLoader", "ERROR", text);

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Write(_name, null, text);
            public void Warning(string text) => Write(_name, "WARNING", text);
            public void Error(string text) => Write(_name, "ERROR", text);
        }
    }

    // Named by a using alias only; nothing starts a coroutine.
    public static class MelonCoroutines { }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        internal static string GameRootDirectory = "";
        public static string UserDataDirectory => System.IO.Path.Combine(GameRootDirectory, "UserData");
        public static string UserLibsDirectory => System.IO.Path.Combine(GameRootDirectory, "UserLibs");
    }
}
