/*
 * Records sampled weather state and lightning strikes into the timeline, and feeds them back to
 * WeatherSyncMod during playback. Tick creates one WeatherRecorder per recording as soon as a
 * world player exists, registering its type under id 245 through reflection. OnStruck forwards
 * strikes to that recorder only while one exists. The recorder stores a snapshot of
 * WeatherSyncMod.Size floats every 0.2 s. On playback it replays the snapshot at or before the
 * playhead, blends a few channels toward the next snapshot, and fires strikes whose times were
 * passed since the previous playback call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Selvetor;
namespace Weather;
internal static class WeatherTimeline
{
    internal const byte RecorderId = 245;
    private static WeatherRecorder _current;
    private static bool _wasRecording;
    internal static void Register()
    {
        var registry = typeof(SerializableRegistry)
            .GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?
            .GetValue(null) as Dictionary<byte, Type>;
        if (registry != null)
        {
            registry[RecorderId] = typeof(WeatherRecorder);
        }
    }
    internal static void Tick()
    {
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
            return;
        }
        if (!_wasRecording)
        {
            _current = null;
        }
        _wasRecording = true;
        if (_current != null)
        {
            return; // already have one this recording
        }
        var player = TimelineMainClass.timelineHolder != null
            ? TimelineMainClass.timelineHolder.worldPlayer
            : WorldPlayer.Instance;
        if (player == null)
        {
            return;
        }
        Register();
        var rec = new WeatherRecorder();
        rec.OnInitializedRecording(null);
        rec.recording = true;
        rec.initTime = WorldPlayer.playHead;
        player.AddRecorderToRecord(rec);
        _current = rec;
    }
    /// <summary>
    /// Does nothing outside a recording, because _current is null then.
    /// </summary>
    internal static void OnStruck(float x, float z, int seed)
    {
        _current?.Struck(WorldPlayer.playHead, x, z, seed);
    }
}
public class WeatherRecorder : ObjectRecorder
{
    private readonly List<float> _t = new List<float>();
    /// <summary>
    /// Holds one snapshot array per entry in _t, filled by WeatherSyncMod.Read.
    /// </summary>
    private readonly List<float[]> _s = new List<float[]>();
    private readonly List<(float t, float x, float z, int seed)> _strikes
        = new List<(float, float, float, int)>();
    private float _lastCapture = float.MinValue;
    /// <summary>
    /// A reused buffer, so Replay receives the same array on every call.
    /// </summary>
    private readonly float[] _now = new float[WeatherSyncMod.Size];
    /// <summary>
    /// Starting at MaxValue means the first Playback after initialization fires no strikes, since
    /// time &gt;= MaxValue is false.
    /// </summary>
    private float _lastPlay = float.MaxValue;
    public override byte SerializeableID => WeatherTimeline.RecorderId;
    public override string GetName()
    {
        return "Weather";
    }
    public override void OnInitializedRecording(UnityEngine.Object obj)
    {
        _t.Clear();
        _s.Clear();
        _strikes.Clear();
        _lastCapture = float.MinValue;
    }
    public override void Capture(float time)
    {
        // Throttles samples to 5 Hz.
        if (time - _lastCapture < 0.2f)
        {
            return;
        }
        _lastCapture = time;
        var now = new float[WeatherSyncMod.Size];
        WeatherSyncMod.Read(now);
        _t.Add(time);
        _s.Add(now);
    }
    internal void Struck(float time, float x, float z, int seed)
    {
        _strikes.Add((time, x, z, seed));
    }
    public override void OnRecordingCompleted()
    {
    }
    public override void OnInitializedPlayback()
    {
        _lastPlay = float.MaxValue;
    }
    public override void Playback(float time)
    {
        if (_t.Count == 0)
        {
            return;
        }
        // When time is not found, BinarySearch returns the complement of the next larger index, so
        // ~i - 1 is the last sample before time. For example, samples at 0, 0.2 and 0.4 with time
        // 0.3 give ~i = 2 and i = 1. A time before the first sample gives -1, which is clamped to
        // 0.
        int i = _t.BinarySearch(time);
        if (i < 0)
        {
            i = ~i - 1;
        }
        i = Math.Clamp(i, 0, _t.Count - 1);
        var a = _s[i];
        // All channels are copied from the earlier sample, and only channels 6, 7 and 0 are
        // blended toward the next one.
        Array.Copy(a, _now, _now.Length);
        if (i + 1 < _t.Count)
        {
            var b = _s[i + 1];
            float f = Math.Clamp(
                (time - _t[i]) / Math.Max(_t[i + 1] - _t[i], 0.001f), 0f, 1f);
            _now[6] = a[6] + (b[6] - a[6]) * f;
            _now[7] = a[7] + (b[7] - a[7]) * f;
            // Channel 0 blends only when it changes by less than 1 between samples. Larger changes
            // snap at the next sample.
            if (Math.Abs(b[0] - a[0]) < 1f)
            {
                _now[0] = a[0] + (b[0] - a[0]) * f;
            }
        }
        WeatherSyncMod.Replay(_now);
        // Strikes in (previous, current] fire only while the playhead moves forward, so each fires
        // once per forward pass. A backward scrub fires none and just resets _lastPlay.
        if (time >= _lastPlay)
        {
            foreach (var (t, x, z, seed) in _strikes)
            {
                if (t > _lastPlay && t <= time)
                {
                    WeatherSyncMod.ReplayStrike(x, z, seed);
                }
            }
        }
        _lastPlay = time;
    }
    public override void OnPlaybackCompleted()
    {
        WeatherSyncMod.EndReplay();
    }
    public override void OnHide(bool hide)
    {
        if (!hide)
        {
            return;
        }
        WeatherSyncMod.EndReplay();
    }
    public override int GetSize()
    {
        // 8 bytes for the two counts, 4 per sample time plus 4 per channel, and 16 per strike.
        return base.GetSize() + 8 + _t.Count * (4 + WeatherSyncMod.Size * 4) + _strikes.Count * 16;
    }
    public override void WriteToStream(BinaryStream st)
    {
        base.WriteToStream(st);
        // Counts and seeds are written as floats and cast back to int in ReadFromStream.
        st.WriteSingle(_t.Count);
        for (int i = 0; i < _t.Count; i++)
        {
            st.WriteSingle(_t[i]);
            foreach (float f in _s[i])
            {
                st.WriteSingle(f);
            }
        }
        st.WriteSingle(_strikes.Count);
        foreach (var (t, x, z, seed) in _strikes)
        {
            st.WriteSingle(t);
            st.WriteSingle(x);
            st.WriteSingle(z);
            st.WriteSingle(seed);
        }
    }
    public override void ReadFromStream(BinaryStream st)
    {
        base.ReadFromStream(st);
        _t.Clear();
        _s.Clear();
        _strikes.Clear();
        int n = (int)st.ReadSingle();
        for (int i = 0; i < n; i++)
        {
            _t.Add(st.ReadSingle());
            // Each sample reads exactly WeatherSyncMod.Size floats, so saved data lines up only if
            // Size matches what was written.
            var a = new float[WeatherSyncMod.Size];
            for (int j = 0; j < a.Length; j++)
            {
                a[j] = st.ReadSingle();
            }
            _s.Add(a);
        }
        int k = (int)st.ReadSingle();
        for (int i = 0; i < k; i++)
        {
            _strikes.Add((st.ReadSingle(), st.ReadSingle(), st.ReadSingle(), (int)st.ReadSingle()));
        }
    }
}
