/*
 * Incoming state is keyed by each sender's owner byte: OnState creates a Remote, with its own
 * StrapRenderer, the first time an owner is heard from, and overwrites its targets after that.
 * Update runs once per frame with the frame delta, easing and drawing every live sling and
 * expiring quiet ones. Remove is the single teardown path, shared by OnState, Update and Clear.
 */
using UnityEngine;

namespace Sling
{
    /// <summary>Holds every OTHER player's sling, drawn from the world-space
    /// strap points they send. The shown points ease toward the latest
    /// received set to hide pose-packet jitter, hard-snap on first
    /// appearance / a point-count change, and a sling not heard from for a
    /// second is removed.</summary>
    internal static class RemoteSlings
    {
        /// <summary>Most points kept per remote sling; any beyond this are
        /// dropped.</summary>
        internal const int MaxPoints = 12;

        /// <summary>
        /// Target holds the newest received points and Shown holds the eased points actually drawn;
        /// only the first Count entries of each are used. Fresh stays true until the first OnState
        /// has filled the arrays.
        /// </summary>
        private class Remote
        {
            public readonly StrapRenderer Strap = new StrapRenderer();
            public readonly Vector3[] Target = new Vector3[MaxPoints];
            public readonly Vector3[] Shown = new Vector3[MaxPoints];
            public int Count;
            public SlingStyle Style;
            public float Width;
            public float LastSeen;
            public bool Fresh = true;
        }

        private static readonly System.Collections.Generic.Dictionary<byte, Remote> _slings = new System.Collections.Generic.Dictionary<byte, Remote>();
        /// <summary>
        /// Reused scratch list, because entries cannot be removed from _slings while it is being
        /// enumerated.
        /// </summary>
        private static readonly System.Collections.Generic.List<byte> _toRemove = new System.Collections.Generic.List<byte>();

        internal static void OnState(byte owner, bool active, SlingStyle style, float width,
            Vector3[] pts, int count)
        {
            // A strap needs at least two points, so a shorter set is handled the same as an
            // inactive sling.
            if (!active || count < 2) { Remove(owner); return; }
            if (!_slings.TryGetValue(owner, out var r))
            {
                r = new Remote();
                r.Strap.Create("Sling_Remote_" + owner);
                _slings[owner] = r;
            }
            // Clamping before the copy means points past MaxPoints are ignored; pts must still
            // hold at least count entries.
            count = Mathf.Min(count, MaxPoints);
            for (int i = 0; i < count; i++) r.Target[i] = pts[i];
            if (r.Fresh || r.Count != count)
                for (int i = 0; i < count; i++) r.Shown[i] = pts[i];
            r.Count = count;
            r.Style = style;
            r.Width = width;
            r.LastSeen = Time.time;
            r.Fresh = false;
        }

        internal static void Update(float dt)
        {
            if (_slings.Count == 0) return;
            _toRemove.Clear();
            // Frame-rate independent easing: at dt = 1/60 s, lerp = 1 - e^(-1/3) ≈ 0.28 of the
            // remaining gap per frame, and at 1/30 s it is about 0.49.
            float lerp = 1f - Mathf.Exp(-20f * dt);
            foreach (var kv in _slings)
            {
                var r = kv.Value;
                if (Time.time - r.LastSeen > 1f) { _toRemove.Add(kv.Key); continue; }
                for (int i = 0; i < r.Count; i++) r.Shown[i] = Vector3.Lerp(r.Shown[i], r.Target[i], lerp);
                r.Strap.Draw(r.Shown, r.Count, r.Style, r.Width);
            }
            foreach (var k in _toRemove) Remove(k);
        }

        internal static void Clear()
        {
            // Iterates over a copy of the keys, since Remove changes the dictionary.
            foreach (var k in new System.Collections.Generic.List<byte>(_slings.Keys)) Remove(k);
        }

        private static void Remove(byte owner)
        {
            if (!_slings.TryGetValue(owner, out var r)) return;
            r.Strap.Destroy();
            _slings.Remove(owner);
        }
    }
}
