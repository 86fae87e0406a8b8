/*
 * Hooks the app domain's assembly resolution so that requests for IxvaVel.Pack return this
 * assembly, while IxvaVel.Fusion and IxvaVel.Timeline are loaded from embedded resources on first
 * request and cached in static fields. Other names resolve to already loaded assemblies only after
 * either embedded one exists.
 */
using System;
using System.IO;
using System.Reflection;

namespace Selvetor;

/// <summary>
/// Resolves the optional IxvaVel.Fusion and IxvaVel.Timeline assemblies from
/// embedded resources the first time they are requested.
/// </summary>
internal static class EmbeddedAssemblies
{
    static bool _installed;
    static Assembly _fusion, _timeline;
    static readonly object _lock = new object();

    internal static void Install()
    {
        // Guards against adding the handler twice, which would run Resolve twice per request.
        if (_installed) return;
        _installed = true;
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
    }

    static Assembly Resolve(object sender, ResolveEventArgs e)
    {
        string name;
        // A malformed requested name makes the handler decline rather than throw.
        try { name = new AssemblyName(e.Name).Name; }
        catch { return null; }

        if (name == "IxvaVel.Pack") return typeof(EmbeddedAssemblies).Assembly;
        if (name == "IxvaVel.Fusion") return Load(ref _fusion, name);
        if (name == "IxvaVel.Timeline") return Load(ref _timeline, name);

        // Once an embedded assembly has been loaded, its own references are
        // resolved against assemblies that are already loaded.
        if (_fusion == null && _timeline == null) return null;
        try
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                if (asm.GetName().Name == name) return asm;
        }
        catch { }
        return null;
    }

    static Assembly Load(ref Assembly cache, string name)
    {
        lock (_lock)
        {
            // Checked inside the lock so that concurrent requests load the bytes at most once.
            if (cache != null) return cache;
            try
            {
                using (Stream s = typeof(EmbeddedAssemblies).Assembly
                           .GetManifestResourceStream("Asm." + name + ".dll"))
                {
                    if (s == null) return null;
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    cache = Assembly.Load(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                try { IxvaVel.Log?.Warning($"Couldn't load {name}: {ex.Message}"); } catch { }
            }
            // On a missing resource or a failed load the cache stays null, so the next request
            // retries.
            return cache;
        }
    }
}
