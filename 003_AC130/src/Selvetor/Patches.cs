using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using MelonLoader;

namespace Selvetor;

/// <summary>
/// How every patch in the mod gets applied.
///
/// Patches are queued and applied later, one at a time: the first one 3 seconds after the
/// player's head exists, then one every half second. Each is marked with the crash guard
/// while it's applied, so a hook that crashed the game before is skipped next time, and a
/// hook that throws is reported as a problem instead of stopping the rest.
///
/// Gun.Fire and ControllerRig.GetPrimaryAxis are patched once each here; features register
/// with them instead of patching those methods themselves.
/// </summary>
internal static class Patches
{
    private static HarmonyLib.Harmony _harmony;

    private static readonly List<(string Name, Action<HarmonyLib.Harmony> Apply)> _queue = new();

    private static bool _walkQueued, _fireQueued;
    private static float _nextAt = -1f;

    internal static void Init(HarmonyLib.Harmony harmony) => _harmony = harmony;

    /// <summary>Queues a patch to be applied a few seconds into gameplay.</summary>
    internal static void Add(string id, Action<HarmonyLib.Harmony> apply)
    {
        // An id the crash guard has turned off is never queued, so it stays off until the guard
        // clears it.
        if (CrashGuard.IsOff("hook:" + id))
        {
            IxvaVel.Log.Warning($"Hook \"{id}\" is off (it crashed the game before).");
            return;
        }
        _queue.Add((id, apply));
    }

    // ---------------------------------------------------------------- the two shared notice boards

    /// <summary>
    /// Stops you walking while any registered condition says so. It patches
    /// ControllerRig.GetPrimaryAxis once; every feature asks through here rather than
    /// patching the method itself.
    /// </summary>
    private static readonly List<Func<bool>> _walkBlockers = new();
    internal static void BlockWalkingWhile(Func<bool> blockWhen)
    {
        _walkBlockers.Add(blockWhen);
        // The first blocker queues the one patch; later blockers only join the list it already
        // reads.
        if (_walkQueued)
            return;
        _walkQueued = true;
        // Queued with the crash guard like any other hook, so if it is off no blocker has any
        // effect.
        Add("walk-block", h => h.Patch(
            AccessTools.Method(typeof(Il2CppSLZ.Marrow.ControllerRig), nameof(Il2CppSLZ.Marrow.ControllerRig.GetPrimaryAxis)),
            prefix: Hook(nameof(WalkPrefix))));
    }

    /// <summary>
    /// Lets a feature refuse a shot before the gun fires. It patches Gun.Fire once, so the
    /// filters register instead of each patching Fire. A filter returns false to stop that
    /// shot; the shot happens only if every filter says yes.
    /// </summary>
    private static readonly List<Func<Il2CppSLZ.Marrow.Gun, bool>> _fireFilters = new();
    internal static void BeforeGunFire(Func<Il2CppSLZ.Marrow.Gun, bool> allow)
    {
        _fireFilters.Add(allow);
        if (_fireQueued)
            return;
        _fireQueued = true;
        Add("gun-fire", h => h.Patch(
            AccessTools.Method(typeof(Il2CppSLZ.Marrow.Gun), nameof(Il2CppSLZ.Marrow.Gun.Fire)),
            prefix: Hook(nameof(FirePrefix))));
    }

    // ---------------------------------------------------------------- the one-patch helpers

    /// <summary>
    /// Queues a prefix taken from a static method of another class, looked up by name. A
    /// missing target is skipped.
    /// </summary>
    internal static void Prefix(string id, MethodBase target, Type holder, string method)
        => Add(id, h => { if (target != null) h.Patch(target, prefix: new HarmonyMethod(holder.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))); });

    internal static void Postfix(string id, MethodBase target, Type holder, string method)
        => Add(id, h => { if (target != null) h.Patch(target, postfix: new HarmonyMethod(holder.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))); });

    /// <summary>
    /// Finds only static non-public methods of Patches, which the prefixes below are.
    /// </summary>
    private static HarmonyMethod Hook(string name)
        => new(typeof(Patches).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

    // ---------------------------------------------------------------- those shared patches' bodies

    private static bool WalkPrefix()
    {
        for (int i = 0; i < _walkBlockers.Count; i++)
        {
            // Any single blocker returning true skips GetPrimaryAxis; one that throws counts as
            // not blocking.
            try { if (_walkBlockers[i]()) return false; }
            catch { }
        }
        return true;
    }

    private static bool FirePrefix(Il2CppSLZ.Marrow.Gun __instance)
    {
        for (int i = 0; i < _fireFilters.Count; i++)
        {
            try { if (!_fireFilters[i](__instance)) return false; }
            catch { }   // a throw refuses nothing
        }
        return true;
    }

    // ---------------------------------------------------------------- the drain

    internal static void Update()
    {
        if (_queue.Count == 0 || _harmony == null)
            return;

        // Only once there's a player: not while no head exists.
        if (Player.Head == null)
        {
            // Losing the head resets the timer, so after each respawn or level load the first
            // patch waits another 3 s.
            _nextAt = -1f;
            return;
        }

        float real = UnityEngine.Time.realtimeSinceStartup;
        if (_nextAt < 0f)
        {
            _nextAt = real + 3f;
            return;
        }
        if (real < _nextAt)
            return;
        // Set before applying, so a failing patch still leaves 0.5 s before the next one.
        _nextAt = real + 0.5f;

        (string Name, Action<HarmonyLib.Harmony> Apply) entry = _queue[0];
        _queue.RemoveAt(0);
        // Staged before Apply so that if applying it crashes the game, the guard knows which hook
        // to turn off.
        CrashGuard.Stage("hook:" + entry.Name);
        try
        {
            entry.Apply(_harmony);
            IxvaVel.Log.Msg($"Hook ready: {entry.Name}");
        }
        catch (Exception e)
        {
            IxvaVel.Log.Warning($"Hook {entry.Name} failed: {e.Message}");
            Diagnostics.Report("Hooks", $"\"{entry.Name}\" couldn't start ({e.GetType().Name}). That feature may not work; everything else is fine.");
        }
        // "playing" only after the last patch is done; otherwise it records the last hook applied.
        CrashGuard.Stage(_queue.Count == 0 ? "playing" : "after hook:" + entry.Name);
    }
}
