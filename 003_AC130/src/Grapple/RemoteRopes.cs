/*
 * Keeps one drawn rope, hook model and climbable polyline per remote player, keyed by the sender's
 * small ID. OnState stores incoming points as targets and creates or removes entries. Update,
 * called each frame, eases the shown points toward the targets, draws them, and drops ropes not
 * heard from for a second.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Grapple
{
    internal static class RemoteRopes
    {
        internal const int MaxPoints = 12;

        /// <summary>
        /// Target holds the last received points, and Shown holds the eased points that are
        /// actually drawn.
        /// </summary>
        private class Remote
        {
            public RopeRenderer Rope = new RopeRenderer();
            public readonly PolylineRope Climb = new PolylineRope(MaxPoints);
            public readonly Vector3[] Target = new Vector3[MaxPoints];
            public readonly Vector3[] Shown = new Vector3[MaxPoints];
            public Transform Hook;
            public int Count;
            /// <summary>
            /// Set on creation so the first state snaps Shown to the received points instead of
            /// easing out from the origin.
            /// </summary>
            public bool Fresh;
            public float LastSeen;
        }

        private static readonly Dictionary<byte, Remote> _ropes = new Dictionary<byte, Remote>();
        private static readonly List<byte> _toRemove = new List<byte>();
        /// <summary>
        /// Created lazily and kept across scenes as the parent for remote hook models.
        /// </summary>
        private static GameObject _root;

        internal static void OnState(byte owner, bool active, RopeColor color, Vector3[] points, int count)
        {
            // An inactive rope, or one with fewer than two points, removes any existing entry for
            // that player.
            if (!active || count < 2)
            {
                Remove(owner);
                return;
            }

            Remote r;
            if (!_ropes.TryGetValue(owner, out r))
            {
                if (_root == null)
                {
                    _root = new GameObject("Grapple_RemoteRopes");
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }

                r = new Remote();
                r.Rope.Create("Grapple_RemoteRope_" + owner);
                r.Hook = GrappleVisuals.BuildHook(_root.transform);
                r.Fresh = true;
                _ropes[owner] = r;
                ClimbRegistry.Add(r.Climb);
            }

            r.Rope.SetColor(color);
            count = Mathf.Min(count, MaxPoints);
            Array.Copy(points, r.Target, count);
            // When the point count changes, the old shown points no longer line up, so the new
            // ones are shown at once.
            if (r.Fresh || r.Count != count)
            {
                for (int i = 0; i < count; i++)
                    r.Shown[i] = points[i];
                r.Fresh = false;
            }
            r.Count = count;
            // Refreshes the one-second timeout checked in Update.
            r.LastSeen = Time.time;
        }

        internal static void Update(float dt)
        {
            if (_ropes.Count == 0)
                return;

            // Keys are collected first and removed after the loop, because the dictionary cannot
            // change while it is enumerated.
            _toRemove.Clear();
            // Frame-rate independent easing: at dt = 1/60 the blend closes about 0.28 of the
            // remaining gap per frame.
            float blend = 1f - Mathf.Exp(-20f * dt);
            foreach (KeyValuePair<byte, Remote> kv in _ropes)
            {
                Remote r = kv.Value;
                if (Time.time - r.LastSeen > 1f)
                {
                    _toRemove.Add(kv.Key);
                    continue;
                }
                for (int i = 0; i < r.Count; i++)
                    r.Shown[i] = Vector3.Lerp(r.Shown[i], r.Target[i], blend);
                r.Rope.Draw(r.Shown, r.Count);
                r.Climb.Set(r.Shown, r.Count);
                r.Climb.Visible = true;
                if (r.Hook != null)
                {
                    r.Hook.position = r.Shown[0];
                    // Every stored rope has a count of at least 2, so Shown[1] is valid.
                    Vector3 dir = r.Shown[0] - r.Shown[1];
                    if (dir.sqrMagnitude > 1e-6f)
                        r.Hook.rotation = Quaternion.LookRotation(dir);
                }
            }
            foreach (byte id in _toRemove)
                Remove(id);
        }

        internal static void Clear()
        {
            // Copies the keys first, because Remove changes the dictionary.
            foreach (byte id in new List<byte>(_ropes.Keys))
                Remove(id);
        }

        private static void Remove(byte owner)
        {
            Remote r;
            if (!_ropes.TryGetValue(owner, out r))
                return;
            r.Climb.Visible = false;
            ClimbRegistry.Remove(r.Climb);
            r.Rope.Destroy();
            if (r.Hook != null)
                UnityEngine.Object.Destroy(r.Hook.gameObject);
            _ropes.Remove(owner);
        }
    }
}
