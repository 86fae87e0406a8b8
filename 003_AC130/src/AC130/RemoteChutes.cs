/*
 * Shows other players' parachutes, keyed by an int, from state packets. OnState creates or
 * retargets an entry and OnClosed marks it to fold. Update eases each canopy toward its latest
 * target, folds entries marked closing or silent for 1.5 s, and removes those whose model is gone
 * or fully folded. Clear destroys every model at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AC130
{
    // Other folks' canopies, drawn from their state packets and eased here.
    // They fold up once packets stop coming (ride ended, they left).
    internal static class RemoteChutes
    {
        sealed class Remote
        {
            public ChuteModel Model;
            public Vector3 Pos, TargetPos;
            public float Yaw, TargetYaw, Roll, TargetRoll, Open, TargetOpen;
            public float LastHeard;
            public bool Closing;
        }

        /// <summary>
        /// Entries to remove are collected in _dead during iteration and removed afterwards, since
        /// the dictionary cannot change while it is being enumerated.
        /// </summary>
        static readonly Dictionary<int, Remote> _chutes = new Dictionary<int, Remote>();
        static readonly List<int> _dead = new List<int>();

        internal static int Count => _chutes.Count;

        internal static void OnState(int key, Vector3 pos, float yaw, float roll, float open, bool snap = false)
        {
            // A missing entry, or one whose model GameObject is gone, is rebuilt at the packet's
            // pose and forced to snap.
            if (!_chutes.TryGetValue(key, out var r) || r.Model?.Root == null)
            {
                r = new Remote
                {
                    Model = ChuteModel.Create("AC130_Parachute_" + key),
                    Pos = pos, Yaw = yaw, Roll = roll
                };
                _chutes[key] = r;
                snap = true;
            }

            r.TargetPos = pos;
            r.TargetYaw = yaw;
            r.TargetRoll = roll;
            r.TargetOpen = open;
            r.LastHeard = Time.time;
            // Any new packet cancels a fold in progress, reviving the canopy.
            r.Closing = false;
            if (snap)
            {
                r.Pos = pos;
                r.Yaw = yaw;
                r.Roll = roll;
                r.Open = open;
            }
        }

        internal static void OnClosed(int key)
        {
            if (_chutes.TryGetValue(key, out var r)) r.Closing = true;
        }

        internal static void Update(float dt)
        {
            if (_chutes.Count == 0) return;

            _dead.Clear();
            foreach (var kv in _chutes)
            {
                var r = kv.Value;
                if (r.Model?.Root == null) { _dead.Add(kv.Key); continue; }

                // Lost them before they could close it: let it go limp.
                if (Time.time - r.LastHeard > 1.5f) r.Closing = true;

                if (r.Closing)
                {
                    // Folds at the same 0.45 s rate as the local canopy; fully open takes 0.45 s
                    // to reach zero and be destroyed.
                    r.Open -= dt / Parachute_CloseTime;
                    if (r.Open <= 0f) { r.Model.Destroy(); _dead.Add(kv.Key); continue; }
                }
                else
                {
                    // Opens toward the target at 1/1.1 per second, matching the local opening
                    // time.
                    r.Open = Mathf.MoveTowards(r.Open, r.TargetOpen, dt / 1.1f);
                }

                // Eases a share min(1, 10·dt) of the gap each frame, about 17% at 60 fps.
                float t = Mathf.Min(1f, 10f * dt);
                r.Pos = Vector3.Lerp(r.Pos, r.TargetPos, t);
                r.Yaw = Mathf.LerpAngle(r.Yaw, r.TargetYaw, t);
                r.Roll = Mathf.Lerp(r.Roll, r.TargetRoll, t);
                r.Model.SetPose(r.Pos, r.Yaw, r.Roll);
                r.Model.SetOpen(Mathf.Clamp01(r.Open));
            }

            foreach (var k in _dead) _chutes.Remove(k);
        }

        internal static void Clear()
        {
            foreach (var r in _chutes.Values) r.Model?.Destroy();
            _chutes.Clear();
        }

        /// <summary>
        /// Same value as Parachute's private CloseTime.
        /// </summary>
        const float Parachute_CloseTime = 0.45f;
    }
}
