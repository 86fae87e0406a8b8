/*
 * Adds blood landings to the world recording through a BloodRecorder created on the first landing
 * of each recording. Tick only follows whether a recording is running, and drops the current
 * recorder when a recording ends or a new one starts, so the next Record begins a fresh one.
 * Register maps RecorderId to BloodRecorder in the registry's private dictionary, found by
 * reflection.
 */
using System;
using System.Collections.Generic;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace TimelineClones;

internal static class BloodTimeline
{
    internal const byte RecorderId = 238;

    private static bool _wasRecording;
    private static BloodRecorder? _current;

    internal static void Register()
    {
        var registry =
            typeof(SerializableRegistry)
                .GetField("recorderTypeRegistry",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static)
                ?.GetValue(null) as Dictionary<byte, Type>;
        if (registry is not null)
            registry[RecorderId] = typeof(BloodRecorder);
    }

    internal static void Tick()
    {
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
            return;
        }
        // On the first tick of a new recording any earlier recorder is dropped.
        if (!_wasRecording) _current = null;
        _wasRecording = true;
    }

    /// <summary>Records a landing at the play head: where it hit, the
    /// direction it came from, the surface normal and the amount.</summary>
    internal static void Record(Vector3 point, Vector3 dir, Vector3 normal, float amount)
    {
        if (!WorldPlayer.recording) return;
        // The first landing in a recording creates the recorder. With no world player the landing
        // is dropped, and creation is tried again on the next one.
        if (_current is null)
        {
            var player = TimelineMainClass.timelineHolder is not null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            if (player is null) return;
            Register();
            _current = new BloodRecorder();
            _current.OnInitializedRecording(null);
            _current.recording = true;
            _current.initTime = WorldPlayer.playHead;
            player.AddRecorderToRecord(_current);
        }
        // Each landing is stamped with the current play head.
        _current.Add(WorldPlayer.playHead, point, dir, normal, amount);
    }
}
