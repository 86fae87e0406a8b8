/*
 * When a clone dies, OnDeath looks through the world player's playback recorders for entity
 * recordings whose object is within reach of either hand bone. It saves each of that object's
 * rigidbodies' kinematic and gravity flags, makes them dynamic, and records the recorder both in
 * _dropped and under the clone's recorder id in _byClone. The Harmony prefixes set up by Install
 * check _dropped, so playback, gun sounds, gun events and firing are skipped for those recorders.
 * OnRevive restores the saved flags and lets playback resume. Clear forgets every entry without
 * restoring anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Events.BuiltIn;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace TimelineClones
{
    /// <summary>
    /// When a clone dies, the weapon it was holding becomes a free-floating
    /// object: its playback is skipped and its bodies get physics, so it can
    /// be picked up like any other gun.
    /// The weapon is restored again if the clone comes back.
    /// </summary>
    internal static class CloneGuns
    {
        /// <summary>
        /// Reach in world units: an object's root within 0.45 of a hand counts, while a collider
        /// surface must be within half of that, 0.225.
        /// </summary>
        const float HandReach = 0.45f;

        /// <summary>
        /// One released recording, with each rigidbody's original flags so OnRevive can put them
        /// back.
        /// </summary>
        sealed class Dropped
        {
            public MarrowEntityRecorder Rec;
            public List<(Rigidbody body, bool kinematic, bool gravity)> Bodies =
                new List<(Rigidbody, bool, bool)>();
        }

        /// <summary>
        /// Keyed by CloneBody.RecorderId, since one clone can drop several objects; this holds the
        /// same recorders as _dropped.
        /// </summary>
        static readonly Dictionary<ushort, List<Dropped>> _byClone = new Dictionary<ushort, List<Dropped>>();
        /// <summary>
        /// Flat set that every prefix checks, so the per-call test doesn't have to walk _byClone.
        /// </summary>
        static readonly HashSet<MarrowEntityRecorder> _dropped = new HashSet<MarrowEntityRecorder>();

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            var h = typeof(CloneGuns);
            Prefix(harmony,
                AccessTools.Method(typeof(MarrowEntityRecorder), nameof(MarrowEntityRecorder.Playback)),
                h, nameof(SkipEntity));
            // AccessTools.Method also finds inherited methods, so without the type check
            // MarrowEntityRecorder.Playback, already patched through SkipEntity, would get a
            // second prefix.
            var mi = AccessTools.Method(typeof(Timeline.WorldRecording.Recorders.GunRecorder),
                                        nameof(Timeline.WorldRecording.Recorders.GunRecorder.Playback));
            // only patched when GunRecorder declares its own Playback
            if (mi != null && mi.DeclaringType == typeof(Timeline.WorldRecording.Recorders.GunRecorder))
                Prefix(harmony, mi, h, nameof(SkipGun));
            Prefix(harmony,
                AccessTools.Method(typeof(Timeline.WorldRecording.Recorders.GunRecorder),
                                   nameof(Timeline.WorldRecording.Recorders.GunRecorder.PlayGunSFX)),
                h, nameof(SkipGun));
            // RunEvent is looked up by name, so SkipGunEvent reads its arguments through __args
            // and not through typed parameters.
            Prefix(harmony,
                AccessTools.Method(typeof(Timeline.WorldRecording.Events.BuiltIn.GunEvent), "RunEvent"),
                h, nameof(SkipGunEvent));
            // The condition passed in is true only while something is dropped.
            Selvetor.Patches.BeforeGunFire(SkipFire, () => _dropped.Count > 0);
        }

        private static void Prefix(HarmonyLib.Harmony h, MethodInfo target,
                                   Type holder, string method)
        {
            // A missing target is logged and skipped, so the other patches still install.
            if (target == null) { ClonesMod.Log.Warning("Clone guns: missing " + method); return; }
            Selvetor.Patches.Prefix("clones-" + target.DeclaringType?.Name + "." + target.Name,
                target, holder, method);
        }

        static bool IsDropped(MarrowEntityRecorder r) => r != null && _dropped.Contains(r);
        internal static bool WasDropped(GameObject obj) => obj != null && _dropped.Any(r => r.playbackObject == obj);
        /// <summary>
        /// A Harmony prefix that returns false skips the original, so playback runs only for
        /// recorders that are not dropped.
        /// </summary>
        static bool SkipEntity(MarrowEntityRecorder __instance) => !IsDropped(__instance);
        static bool SkipGun(GunRecorder __instance) => !IsDropped(__instance);
        static bool SkipGunEvent(object[] __args)
        {
            // Only a first argument that is a MarrowEntityRecorder is checked; any other event
            // runs.
            if (__args != null && __args.Length > 0 && __args[0] is MarrowEntityRecorder r)
                return !IsDropped(r);
            return true;
        }
        static bool SkipFire(Gun __instance)
        {
            // Fast path: with nothing dropped, or no gun, firing goes ahead.
            if (_dropped.Count == 0 || __instance == null) return true;
            try
            {
                if (GunRecorder.TryGetRecorderFromCache(__instance, out var rec) && IsDropped(rec))
                    return false;   // the object belongs to a dead clone recording — never fire it
            }
            catch { /* lookup unavailable — leave the gun alone */ }
            return true;
        }

        internal static void OnDeath(CloneBody body)
        {
            var anim = body?.Anim;
            var wp = WorldPlayer.Instance;
            if (anim == null || wp?.playbackRecorders == null) return;

            var hands = new[]
            {
                anim.GetBoneTransform(HumanBodyBones.LeftHand),
                anim.GetBoneTransform(HumanBodyBones.RightHand),
            };
            // ATV recordings are excluded even when near a hand.
            foreach (var rec in wp.playbackRecorders)
            {
                if (!(rec is MarrowEntityRecorder mer) || rec is ATVRecorder) continue;
                // Already-dropped recorders are skipped so their saved flags are not overwritten
                // with the dynamic ones, which would leave OnRevive nothing to restore.
                if (IsDropped(mer)) continue;
                var obj = mer.playbackObject;
                if (obj == null || !obj.activeInHierarchy) continue;
                if (!InHand(obj, hands)) continue;

                var d = new Dropped { Rec = mer };
                // Velocities are zeroed so the object falls from rest and does not keep its
                // replayed motion.
                foreach (var rb in obj.GetComponentsInChildren<Rigidbody>())
                {
                    if (rb == null) continue;
                    d.Bodies.Add((rb, rb.isKinematic, rb.useGravity));
                    rb.isKinematic = false;
                    rb.useGravity = true;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                // The recorder is marked even when it has no rigidbodies, so its playback still
                // stops.
                _dropped.Add(mer);
                if (!_byClone.TryGetValue(body.RecorderId, out var list))
                    _byClone[body.RecorderId] = list = new List<Dropped>();
                list.Add(d);
            }
        }

        /// <summary>
        /// For each non-null hand, a hit is an enabled collider whose closest point lies within
        /// 0.225 (squared 0.050625), or the object's root within 0.45 (squared 0.2025). Example: a
        /// root 0.3 from the hand gives 0.09 &lt; 0.2025, which counts as held.
        /// </summary>
        private static bool InHand(GameObject obj, Transform[] hands)
        {
            foreach (var hand in hands)
            {
                if (hand == null) continue;
                foreach (var c in obj.GetComponentsInChildren<Collider>())
                {
                    if (c == null || !c.enabled) continue;
                    if ((c.ClosestPoint(hand.position) - hand.position).sqrMagnitude
                        < (HandReach * 0.5f) * (HandReach * 0.5f))
                        return true;
                }
                if ((obj.transform.position - hand.position).sqrMagnitude < HandReach * HandReach)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the kinematic and gravity flags are restored; velocities are left as they are. Null
        /// bodies are skipped.
        /// </summary>
        internal static void OnRevive(CloneBody body)
        {
            if (body == null || !_byClone.TryGetValue(body.RecorderId, out var list)) return;
            foreach (var d in list)
            {
                if (d.Rec != null) _dropped.Remove(d.Rec);
                foreach (var (body_, kinematic, gravity) in d.Bodies)
                {
                    if (body_ == null) continue;
                    body_.isKinematic = kinematic;
                    body_.useGravity = gravity;
                }
            }
            _byClone.Remove(body.RecorderId);
        }

        internal static void Clear()
        {
            // Both collections are emptied without restoring any rigidbody flags.
            _byClone.Clear();
            _dropped.Clear();
        }
    }
}
