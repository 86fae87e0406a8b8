/*
 * Stores a time series of polylines in flat lists: one entry per frame in Times, Starts and
 * Counts, with all points back to back in Points. It samples the series at any time, blending
 * linearly between frames of equal point count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Grapple
{
    internal class PolyTrack
    {
        internal readonly List<float> Times = new List<float>();
        internal readonly List<int> Starts = new List<int>();
        internal readonly List<byte> Counts = new List<byte>();
        internal readonly List<Vector3> Points = new List<Vector3>();

        internal int FrameCount
        {
            get { return Times.Count; }
        }

        internal void Add(float time, Vector3[] pts, int count)
        {
            // A run of empty frames keeps only its first entry, since each later one adds nothing.
            if (count == 0 && Counts.Count > 0 && Counts[Counts.Count - 1] == 0)
                return;
            Times.Add(time);
            Starts.Add(Points.Count);
            Counts.Add((byte)count);
            for (int i = 0; i < count; i++)
                Points.Add(pts[i]);
        }

        internal void Clear()
        {
            Times.Clear();
            Starts.Clear();
            Counts.Clear();
            Points.Clear();
        }

        internal int Sample(float t, Vector3[] into)
        {
            int n = Times.Count;
            if (n == 0 || t < Times[0])
                return 0;

            int lo = 0;
            int hi = n - 1;
            // Binary search for the last frame whose time is at or before t; with times 0, 0.1,
            // 0.2 and t = 0.15 it ends on index 1.
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Times[mid] <= t)
                    lo = mid;
                else
                    hi = mid - 1;
            }

            int count = Mathf.Min((int)Counts[lo], into.Length);
            if (count == 0)
                return 0;
            // Past the last frame, the rope holds for 0.25 seconds and then reads as empty.
            if (lo == n - 1 && t - Times[lo] > 0.25f)
                return 0;

            int start = Starts[lo];
            // Only frames of equal point count blend; otherwise w stays 0 and the earlier frame is
            // shown unchanged.
            bool blend = lo + 1 < n && Counts[lo + 1] == Counts[lo];
            float w = blend ? Mathf.InverseLerp(Times[lo], Times[lo + 1], t) : 0f;
            int nextStart = blend ? Starts[lo + 1] : start;
            for (int i = 0; i < count; i++)
                into[i] = Vector3.Lerp(Points[start + i], Points[nextStart + i], w);
            return count;
        }

        internal int ByteSize
        {
            // The int frame count, then a 4-byte time and a count byte per frame, plus 12 bytes
            // per point.
            get { return 4 + Times.Count * 4 + Times.Count + Points.Count * 12; }
        }
    }
}
