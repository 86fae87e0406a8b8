using System;
using System.Collections.Generic;
using UnityEngine;
using static Sling.SlingMod;
namespace Sling;
/// <summary>
/// Piecewise-linear track of small point sets over video time. Each frame carries
/// its point count, so the contact shape can change landmarks without one
/// interpolating through the other. Zero-point frames mean the source was
/// off-camera; after the last frame, sampling holds briefly, then lets go.
/// </summary>
internal class PolyTrack
{
    internal readonly List<float> Times = new List<float>();
    internal readonly List<int> Starts = new List<int>();
    internal readonly List<byte> Counts = new List<byte>();
    internal readonly List<Vector3> Points = new List<Vector3>();

    internal int FrameCount => Times.Count;

    internal void Add(float time, Vector3[] pts, int count)
    {
        // Consecutive off-camera frames are collapsed into one. The first zero frame still ends
        // the run before it.
        if (count == 0 && Counts.Count > 0 && Counts[Counts.Count - 1] == 0) return; // collapse runs
        Times.Add(time);
        Starts.Add(Points.Count);
        // The count is stored as a byte, so a frame holds at most 255 points.
        Counts.Add((byte)count);
        for (int i = 0; i < count; i++) Points.Add(pts[i]);
    }

    internal void Clear()
    {
        Times.Clear();
        Starts.Clear();
        Counts.Clear();
        Points.Clear();
    }

    /// <summary> Returns landmarks written into into (up to into.Length); 0 means none trackable right now. </summary>
    internal int Sample(float t, Vector3[] into)
    {
        int n = Times.Count;
        if (n == 0 || t < Times[0]) return 0;
        int lo = 0, hi = n - 1;
        while (lo < hi)
        {
            // Rounds up so lo always advances. The search finds the last frame whose time is at or
            // before t.
            int m = (lo + hi + 1) / 2;
            if (Times[m] <= t) lo = m; else hi = m - 1;
        }

        int cA = Mathf.Min(Counts[lo], into.Length);
        if (cA == 0) return 0;
        // Past the last frame, the pose holds for 0.25 s, then reports nothing.
        if (lo == n - 1 && t - Times[lo] > 0.25f) return 0;

        int sA = Starts[lo];
        // Blends only toward a next frame with the same point count. On a count change, the
        // current shape holds until that frame's time.
        bool lerp = lo + 1 < n && Counts[lo + 1] == Counts[lo];
        float f = lerp ? Mathf.InverseLerp(Times[lo], Times[lo + 1], t) : 0f;
        int sB = lerp ? Starts[lo + 1] : sA;
        for (int i = 0; i < cA; i++) into[i] = (Vector3)V3.Lerp((V3)Points[sA + i], (V3)Points[sB + i], f);
        return cA;
    }

    /// <summary>
    /// Estimated size: a 4-byte header, 5 bytes per frame (float time plus byte count), and 12 per
    /// point.
    /// </summary>
    internal int ByteSize => 4 + Times.Count * 5 + Points.Count * 12;
}
