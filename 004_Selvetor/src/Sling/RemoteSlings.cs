/*
 * Keeps one drawn sling per remote owner id, created on its first active sample and destroyed when
 * a sample is inactive or has fewer than two points, or when no sample arrives for over a second.
 * OnState only stores targets and settings. Update, called each frame with the frame time, eases
 * the shown points toward those targets and hands them to the owner's StrapRenderer, so drawing
 * happens only there. Clear tears every sling down.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sling;

// Other riders' slings, rendered from their synced state. One per owner
// byte, smoothed toward the latest received sample.
internal static class RemoteSlings
{
    internal const int MaxPoints = 12;
    private const float Stiffness = 20f;
    private const float Timeout = 1f;

    private class Remote
    {
        public readonly StrapRenderer Strap = new();
        public readonly Vector3[] Target = new Vector3[MaxPoints];
        public readonly Vector3[] Shown = new Vector3[MaxPoints];
        public int Count;
        public SlingStyle Style;
        public float Width;
        public bool Fresh = true;
        public float LastSeen;
    }

    private static readonly Dictionary<byte, Remote> _slings = new();
    private static readonly List<byte> _toRemove = new();

    internal static void OnState(byte owner, bool active,
        SlingStyle style, float width, Vector3[] pts, int count)
    {
        // Two points are the fewest StrapRenderer.Draw will draw, so shorter or inactive states
        // drop the sling entirely.
        if (!active || count < 2) { Remove(owner); return; }
        if (!_slings.TryGetValue(owner, out var r))
        {
            r = new Remote();
            r.Strap.Create("Sling_Remote_" + owner);
            _slings[owner] = r;
        }
        // Points past MaxPoints are ignored, and pts must hold at least the clamped count.
        count = Mathf.Min(count, MaxPoints);
        for (int i = 0; i < count; i++) r.Target[i] = pts[i];
        // A new sling, or one whose point count changed, snaps straight to the sample; otherwise
        // easing would start from zeroed or mismatched slots.
        if (r.Fresh || r.Count != count)
            for (int i = 0; i < count; i++) r.Shown[i] = pts[i];
        r.Fresh = false;
        r.Count = count;
        r.Style = style;
        r.Width = width;
        r.LastSeen = Time.time;
    }

    internal static void Update(float dt)
    {
        if (_slings.Count == 0) return;
        _toRemove.Clear();
        // Frame-rate independent easing factor: at dt = 1/60, k = 1 - e^(-1/3) ≈ 0.28 of the
        // remaining gap is closed per frame.
        float k = 1f - Mathf.Exp(-Stiffness * dt);
        foreach (var pair in _slings)
        {
            var r = pair.Value;
            // Timed-out owners are collected and removed after the loop, because the dictionary
            // cannot change while it is enumerated; _toRemove is reused across frames.
            if (Time.time - r.LastSeen > Timeout) { _toRemove.Add(pair.Key); continue; }
            for (int i = 0; i < r.Count; i++)
                r.Shown[i] = (Vector3)V3.Lerp((V3)r.Shown[i], (V3)r.Target[i], k);
            r.Strap.Draw(r.Shown, r.Count, r.Style, r.Width);
        }
        foreach (var id in _toRemove) Remove(id);
    }

    internal static void Clear()
    {
        // Keys are copied first because Remove modifies the dictionary.
        foreach (var id in new List<byte>(_slings.Keys)) Remove(id);
    }

    private static void Remove(byte owner)
    {
        if (_slings.TryGetValue(owner, out var r))
        {
            r.Strap.Destroy();
            _slings.Remove(owner);
        }
    }
}
