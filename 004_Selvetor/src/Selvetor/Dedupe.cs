/*
 * Runs once over every loaded MelonLoader assembly, pairing each loaded mod with its assembly's
 * file name. Four checks add user-facing messages to Problems: more than one IxvaVel copy, where
 * the highest version is kept and SelfOutdated is set if that copy is not the caller; old
 * standalone mods by this author; any other mod name loaded more than once; and side-part DLLs
 * sitting among the loaded files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;

namespace Selvetor;

/// <summary>
/// Finds the times IxvaVel is installed more than once, an old separate
/// mod that's now part of it, other duplicated mods, and side parts placed in
/// Mods instead of UserLibs. The newest copy of IxvaVel is the one that
/// counts; every finding is recorded in Problems.
/// </summary>
static class Dedupe
{
    const string Author = "selrobex";
    static readonly string[] OldMods = ["AC-130", "FPV Drones", "Grapple", "Gun Jamming", "Menu Manager", "Sling", "Timeline Clones"];

    internal static readonly List<string> Problems = new();
    internal static bool SelfOutdated { get; private set; }
    internal static bool Ran { get; private set; }

    internal static void Run(MelonBase self)
    {
        // Ran guards against a second scan adding every message again.
        if (Ran) return;
        Ran = true;
        var loaded = new List<(MelonBase mod, string file)>();
        var files = new List<string>();
        foreach (var asm in MelonAssembly.LoadedAssemblies)
        {
            var file = SafeFile(asm);
            files.Add(file);
            foreach (var m in asm.LoadedMelons) loaded.Add((m, file));
        }

        var ours = loaded.Where(x => x.mod.Info.Name == "IxvaVel").ToList();
        if (ours.Count > 1)
        {
            // The highest version wins; on a tie, OrderByDescending is stable, so the copy that
            // loaded first is kept.
            var keep = ours.OrderByDescending(x => Ver(x.mod.Info.Version)).First();
            SelfOutdated = !ReferenceEquals(keep.mod, self);
            Problems.Add($"IxvaVel is installed {ours.Count} times ({string.Join(", ", ours.Select(c => c.file + " v" + c.mod.Info.Version))}). " +
                         $"Only {keep.file} v{keep.mod.Info.Version} runs. Delete the others from Mods (check your mod manager too).");
        }

        foreach (var (mod, file) in loaded)
            if (mod.Info.Author == Author && OldMods.Contains(mod.Info.Name))
                Problems.Add($"The old separate \"{mod.Info.Name}\" mod ({file}) is still installed. It's part of IxvaVel now: delete {file} from Mods.");

        // IxvaVel is left out because its copies were already reported above; names are grouped
        // case-sensitively.
        foreach (var g in loaded.Where(x => x.mod.Info.Name != "IxvaVel").GroupBy(x => x.mod.Info.Name).Where(g => g.Count() > 1))
            Problems.Add($"{g.Key} is installed {g.Count()} times ({string.Join(", ", g.Select(x => x.file))}). Delete the extra one from Mods.");

        // File names are matched without case, so "Foo.DLL" counts as "Foo.dll".
        foreach (var name in SideParts.Names)
            if (files.Any(f => string.Equals(f, name + ".dll", StringComparison.OrdinalIgnoreCase)))
                Problems.Add(name + ".dll is in Mods, but it belongs in UserLibs. Move it to the UserLibs folder (next to Mods).");
    }

    static string SafeFile(MelonAssembly asm)
    {
        // "?" stands in when the assembly location can't be read.
        try { return Path.GetFileName(asm.Location); } catch { return "?"; }
    }

    static Version Ver(string s)
    {
        // Pre-release and build suffixes are cut off before parsing, so "2.1.3+abc" becomes 2.1.3;
        // a null or unparseable string becomes 0.0 and sorts last.
        return s != null && Version.TryParse(s.Split('-', '+')[0], out var v) ? v : new Version(0, 0);
    }
}
