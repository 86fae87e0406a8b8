/*
 * Keeps one entry per int key, each with its own canopy model. OnState creates or refreshes an
 * entry and sets its targets, and OnClosed only flags it as closing. Update eases every entry
 * toward its targets each frame, then drops entries that have fully closed or whose model is gone.
 * CollectLive reports the current smoothed values rather than the last received ones, and Clear
 * destroys every model at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AC130
{
    /// <summary>
    /// Other players' chutes from replicated state, drawn with the same model as the local one
    /// and smoothed between updates; a chute not heard from for 1.5 s closes.
    /// </summary>
    internal static class RemoteChutes
    {
        class Remote
        {
            public ChuteModel Model;
            public Vector3 Pos, TargetPos;
            public float Yaw, TargetYaw, Roll, TargetRoll, Open, TargetOpen;
            public float LastHeard;
            public bool Closing;
        }

        static readonly Dictionary<int, Remote> _chutes = new Dictionary<int, Remote>();
        /// <summary>
        /// Keys to drop are gathered here during Update, because the dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        static readonly List<int> _dead = new List<int>();

        internal static int Count { get { return _chutes.Count; } }

        internal static void OnState(int key, Vector3 pos, float yaw, float roll, float open, bool snap = false)
        {
            Remote r;
            // An entry whose model has been destroyed is rebuilt as if new. A new entry always
            // snaps, so the chute appears at the reported openness instead of growing from zero.
            if (!_chutes.TryGetValue(key, out r) || r.Model?.Root == null)
            {
                r = new Remote { Model = ChuteModel.Create("AC130_Parachute_" + key), Pos = pos, Yaw = yaw, Roll = roll };
                _chutes[key] = r;
                snap = true;
            }
            r.TargetPos = pos; r.TargetYaw = yaw; r.TargetRoll = roll; r.TargetOpen = open;
            // Any fresh state cancels a pending close, including one set by OnClosed.
            r.LastHeard = Time.time; r.Closing = false;
            if (snap) { r.Pos = pos; r.Yaw = yaw; r.Roll = roll; r.Open = open; }
        }
        // Host side: open, non-closing remote chutes with keys below 1000.
        internal static void CollectLive(List<(int owner, Vector3 pos, float yaw, float roll, float open)> into)
        {
            into.Clear();
            foreach (var kv in _chutes)
            {
                var r = kv.Value;
                if (kv.Key >= 1000 || r.Closing || r.Model?.Root == null) continue;
                into.Add((kv.Key, r.Pos, r.Yaw, r.Roll, r.Open));
            }
        }

        internal static void OnClosed(int key)
        {
            Remote r;
            if (_chutes.TryGetValue(key, out r)) r.Closing = true;
        }

        internal static void Update(float dt)
        {
            if (_chutes.Count == 0) return;
            _dead.Clear();
            foreach (var kv in _chutes)
            {
                var r = kv.Value;
                if (r.Model?.Root == null) { _dead.Add(kv.Key); continue; }
                if (Time.time - r.LastHeard > 1.5f) r.Closing = true;   // rider despawned/unloaded
                if (r.Closing)
                {
                    // Closing drains Open at 1/0.45 per second, so a full chute is gone in 0.45 s.
                    // Opening moves at 1/1.1 per second, matching the local chute's times.
                    r.Open -= dt / 0.45f;
                    if (r.Open <= 0f) { r.Model.Destroy(); _dead.Add(kv.Key); continue; }
                }
                else r.Open = Mathf.MoveTowards(r.Open, r.TargetOpen, dt / 1.1f);
                // At 60 fps, k is about 0.17, so each frame covers a sixth of the remaining gap.
                // At dt of 0.1 s or more, k is 1 and the pose jumps straight to the target.
                float k = Mathf.Min(1f, 10f * dt);
                r.Pos = Vector3.Lerp(r.Pos, r.TargetPos, k);
                r.Yaw = Mathf.LerpAngle(r.Yaw, r.TargetYaw, k);
                r.Roll = Mathf.Lerp(r.Roll, r.TargetRoll, k);
                r.Model.SetPose(r.Pos, r.Yaw, r.Roll);
                r.Model.SetOpen(Mathf.Clamp01(r.Open));
            }
            foreach (var id in _dead) _chutes.Remove(id);
        }

        internal static void Clear()
        {
            foreach (var kv in _chutes) kv.Value.Model?.Destroy();
            _chutes.Clear();
        }
    }
}
