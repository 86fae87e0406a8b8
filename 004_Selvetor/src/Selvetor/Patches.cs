/*
 * Queues Harmony patches and applies them from `Update`, one per call, once the player's head
 * exists. Patches start after a settling delay, then come at most every half second, and are held
 * back on slow frames for the first 40 seconds. Unconditional hooks in `_queue` are applied in the
 * order they were added, and always before any hook in `_later`. A `_later` hook is applied only
 * once its condition returns true. Walking, crouching and gun firing each use one shared prefix
 * that reads a list of registered delegates; the patch for each is queued on its first
 * registration only. On Android, `Refused` reads the start of a target's native code and leaves it
 * unpatched if a branch or return comes too early.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Common;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using RigGun = Il2CppSLZ.Marrow.Gun;

namespace Selvetor
{
    // Hooks are queued and applied one at a time on calm frames while a level
    // is loaded.
    internal static class Patches
    {
        /// <summary>
        /// Set by `Init`; while it is null, `Update` returns at once, so queued hooks wait until
        /// `Init` has run.
        /// </summary>
        static Harmony _harmony;
        internal static void Init(Harmony harmony) { _harmony = harmony; }

        /// <summary>
        /// Counts only unconditional hooks; hooks still waiting in `_later` don't make this true.
        /// </summary>
        internal static bool Pending { get { return _queue.Count > 0; } }

        /// <summary>
        /// Hooks in `_queue` are applied in the order they were added; `_later` is scanned in
        /// order, and each entry is removed when applied, so a hook whose condition never turns
        /// true is never applied.
        /// </summary>
        static readonly List<(string id, Action<Harmony> apply)> _queue = new List<(string, Action<Harmony>)>();
        static readonly List<(string id, Func<bool> when, Action<Harmony> apply)> _later = new List<(string, Func<bool>, Action<Harmony>)>();

        // Queues a hook to be applied once a level is loaded.
        internal static void Add(string id, Action<Harmony> apply)
        {
            // An id turned off under "hook:" + id is dropped here, so it never reaches either
            // queue.
            if (CrashGuard.IsOff("hook:" + id))
            {
                IxvaVel.Log.Warning("Hook \"" + id + "\" is off (it crashed the game before).");
                return;
            }
            _queue.Add((id, apply));
        }

        // Queues a hook that is applied once its condition returns true.
        internal static void AddWhen(string id, Func<bool> when, Action<Harmony> apply)
        {
            if (CrashGuard.IsOff("hook:" + id))
            {
                IxvaVel.Log.Warning("Hook \"" + id + "\" is off (it crashed the game before).");
                return;
            }
            _later.Add((id, when, apply));
        }

        /// <summary>
        /// Each call adds a blocker, but only the first call queues the patch. The patch goes in
        /// once any blocker is true; after that, `WalkPrefix` reads the same list on every call, so
        /// blockers added later still take effect.
        /// </summary>
        internal static void BlockWalkingWhile(Func<bool> blockWhen)
        {
            _walkBlockers.Add(blockWhen);
            if (_walkQueued) return;
            _walkQueued = true;
            AddWhen("walk-block", () => Any(_walkBlockers), h =>
            {
                PatchPrefix(h, AccessTools.Method(typeof(ControllerRig), "GetPrimaryAxis"), "WalkPrefix");
            });
        }
        static bool _walkQueued;

        /// <summary>
        /// A condition that throws counts as false, so it can't stop the others from being checked.
        /// </summary>
        static bool Any(List<Func<bool>> list)
        {
            for (int a = 0; a < list.Count; a++)
            {
                try { if (list[a]()) return true; } catch { }
            }
            return false;
        }

        // Ignores crouch input while any of the given conditions holds.
        internal static void FreezeCrouchInputWhile(Func<bool> freezeWhen)
        {
            // Only the first call queues the patch; later conditions join the list
            // `CrouchHoldPrefix` reads.
            _crouchFreezers.Add(freezeWhen);
            if (_crouchQueued) return;
            _crouchQueued = true;
            AddWhen("crouch-input", () => Any(_crouchFreezers), h =>
            {
                PatchPrefix(h, AccessTools.Method(typeof(RemapRig), "CrouchHold"), "CrouchHoldPrefix");
            });
        }
        static bool _crouchQueued;

        /// <summary>
        /// The patch on `Fire` is queued once any `neededWhen` returns true. From then on, every
        /// `allow` filter is asked on every shot, whichever call registered it.
        /// </summary>
        internal static void BeforeGunFire(Func<RigGun, bool> allow, Func<bool> neededWhen)
        {
            _fireFilters.Add(allow);
            _fireWanted.Add(neededWhen);
            if (_fireQueued) return;
            _fireQueued = true;
            AddWhen("gun-fire", () => Any(_fireWanted), h =>
            {
                PatchPrefix(h, AccessTools.Method(typeof(RigGun), "Fire"), "FirePrefix");
            });
        }
        static bool _fireQueued;

        /// <summary>
        /// `method` is looked up by name among the static methods of `holder`, public or not. A
        /// null `target` is skipped without a message. With no `when`, the hook goes to the
        /// unconditional queue.
        /// </summary>
        internal static void Prefix(string id, MethodBase target, Type holder, string method, Func<bool> when = null)
        {
            Action<Harmony> apply = h =>
            {
                if (target != null && !Refused(target))
                    h.Patch(target, prefix: new HarmonyMethod(holder.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            };
            if (when != null) AddWhen(id, when, apply); else Add(id, apply);
        }
        internal static void Postfix(string id, MethodBase target, Type holder, string method, Func<bool> when = null)
        {
            Action<Harmony> apply = h =>
            {
                if (target != null && !Refused(target))
                    h.Patch(target, postfix: new HarmonyMethod(holder.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            };
            if (when != null) AddWhen(id, when, apply); else Add(id, apply);
        }

        /// <summary>
        /// Resolves one of this class's own private static prefixes, such as "WalkPrefix", by name.
        /// </summary>
        static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(Patches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        /// <summary>
        /// `AccessTools.Method` gives null when the game method isn't found; that case is skipped
        /// without an error.
        /// </summary>
        static void PatchPrefix(Harmony h, MethodBase target, string prefix)
        {
            if (target != null && !Refused(target))
                h.Patch(target, prefix: Hook(prefix));
        }

        // A method whose compiled code is too small to hook safely is left
        // alone, and the player is told the feature using it may not work.
        static bool Refused(MethodBase target)
        {
            if (!TooSmallToHook(target)) return false;
            // Gives names like "ControllerRig.GetPrimaryAxis" for the log and the player report.
            string name = target.DeclaringType?.Name + "." + target.Name;
            IxvaVel.Log.Warning("Not hooking " + name + ": it's too small to hook safely on Quest.");
            Diagnostics.Report("Hooks",
                name + " is too small to hook safely, so the feature using it may not work. Everything else is fine.");
            return true;
        }

        // Only checked on Android; any failure counts as safe to hook.
        static bool TooSmallToHook(MethodBase target)
        {
            try
            {
                if (!HelperMethods.IsAndroid()) return false;
                return EndsWithin12Bytes(target);
            }
            catch { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool EndsWithin12Bytes(MethodBase target)
        {
            // Reads the method-info pointer from the interop field for the generated method. Its
            // first pointer-sized field is taken as the native code address.
            FieldInfo f = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(target);
            if (f == null) return false;
            IntPtr info = (IntPtr)f.GetValue(null);
            if (info == IntPtr.Zero) return false;
            IntPtr rec = Marshal.ReadIntPtr(info);     // .methodPointer
            if (rec == IntPtr.Zero) return false;

            // Looks for a branch or return in the first three instructions.
            for (int w = 0; w < 3; w++)
            {
                // Each ARM64 instruction is four bytes, so three words cover the first 12 bytes. A
                // match here makes `Refused` skip the method.
                uint ins = (uint)Marshal.ReadInt32(rec, w * 4);     // +0, +4, +8
                // Each mask keeps only the opcode bits, dropping the branch offset or register
                // field, before comparing with the commented encoding.
                if ((ins & 0xFC00_0000u) == 0x1400_0000u) return true;      // B
                if ((ins & 0xFFFF_FC1Fu) == 0xD61F_0000u) return true;      // BR Xn
                if ((ins & 0xFFFF_FC1Fu) == 0xD65F_0000u) return true;      // RET Xn
            }
            return false;
        }

        // Skips the original while any blocker says so.
        static bool WalkPrefix()
        {
            // Returning false skips `GetPrimaryAxis` altogether. A blocker that throws counts as
            // not blocking.
            for (int a = 0; a < _walkBlockers.Count; a++)
            {
                try { if (_walkBlockers[a]()) return false; } catch { }
            }
            return true;
        }
        static readonly List<Func<bool>> _walkBlockers = new List<Func<bool>>();

        static readonly List<Func<RigGun, bool>> _fireFilters = new List<Func<RigGun, bool>>();
        static readonly List<Func<bool>> _fireWanted = new List<Func<bool>>();
        static readonly List<Func<bool>> _crouchFreezers = new List<Func<bool>>();
        /// <summary>
        /// Doesn't skip the original; it zeroes the ref arguments so the original sees no crouch.
        /// The first frozen condition settles it.
        /// </summary>
        static void CrouchHoldPrefix(ref float crouchRate, ref bool crouchInput)
        {
            for (int a = 0; a < _crouchFreezers.Count; a++)
            {
                bool frozen = false;
                try { frozen = _crouchFreezers[a](); } catch { }
                if (frozen)
                {
                    crouchRate = 0f;
                    crouchInput = false;
                    return;
                }
            }
        }

        /// <summary>
        /// One filter returning false cancels the shot. A filter that throws counts as allowing it.
        /// </summary>
        static bool FirePrefix(RigGun __instance)
        {
            for (int a = 0; a < _fireFilters.Count; a++)
            {
                try { if (!_fireFilters[a](__instance)) return false; } catch { }
            }
            return true;
        }

        // Drained one hook at a time, at most every half second, only while a
        // level is loaded and the frame isn't hitching.
        static float _nextAt = -1f;
        /// <summary>
        /// Time the current stay in a level began; `MaxCalmWait` is measured from here.
        /// </summary>
        static float _inLevelSince;

        // Applying a hook stalls the game for a moment, so it's done at a
        // calm moment.
        const float FirstWait = 8f;      // lets the level properly settle in
        const float MaxCalmWait = 40f;   // never leave a hook unapplied forever
        /// <summary>
        /// A frame longer than 0.12 s counts as a hitch.
        /// </summary>
        const float HitchSeconds = 0.12f;

        internal static void Update()
        {
            if ((_queue.Count == 0 && _later.Count == 0) || _harmony == null) return;
            // No head means no level. Resetting `_nextAt` makes the next level wait `FirstWait`
            // again.
            if (Player.Head == null) { _nextAt = -1f; return; }

            float now = Time.realtimeSinceStartup;
            // First call in a level: the head appears at t=100, so the first hook is tried at 108.
            if (_nextAt < 0f) { _nextAt = now + FirstWait; _inLevelSince = now; return; }
            if (now < _nextAt) return;
            // Set before the hitch check, so a hitched call also waits 0.5 s. For example, a hitch
            // at 108 means a retry at 108.5, and from t=140 hitches no longer delay anything.
            _nextAt = now + 0.5f;

            // Once we've been in the level for MaxCalmWait, a slow frame no
            // longer holds hooks back.
            if (Time.unscaledDeltaTime > HitchSeconds && now - _inLevelSince < MaxCalmWait) return;

            // Unconditional hooks go first, one per call.
            if (_queue.Count > 0)
            {
                var (id, apply) = _queue[0];
                _queue.RemoveAt(0);
                CrashGuard.Stage("hook:" + id);
                Apply(id, apply);
                // Leaves "playing" once the queue is empty, otherwise "after hook:" + id.
                CrashGuard.Stage(_queue.Count == 0 ? "playing" : "after hook:" + id);
                return;
            }

            for (int a = 0; a < _later.Count; a++)
            {
                var (id, when, apply) = _later[a];
                bool ready = false;
                // A condition that throws counts as not ready.
                try { ready = when(); } catch { }
                if (ready)
                {
                    // Only the first ready hook is taken; the rest wait for later calls.
                    _later.RemoveAt(a);
                    CrashGuard.LateHookStart(id);
                    Apply(id, apply);
                    CrashGuard.LateHookDone();
                    return;
                }
            }
        }

        /// <summary>
        /// Exceptions from `apply` are logged and reported here, not thrown on, so `Update` carries
        /// on. The entry was already removed from its queue, so a failed hook is not retried.
        /// </summary>
        static void Apply(string id, Action<Harmony> apply)
        {
            IxvaVel.Step("hook " + id);
            try
            {
                apply(_harmony);
                IxvaVel.Log.Msg("Hook ready: " + id);
            }
            catch (Exception e)
            {
                IxvaVel.Log.Warning("Hook " + id + " failed: " + e.Message);
                // Tell the player that this feature may not work.
                Diagnostics.Report("Hooks", "\"" + id + "\" couldn't start (" + e.GetType().Name + "). That feature may not work; everything else is fine.");
            }
        }
    }
}
