// Timeline interop. The recorder is handed to the global WorldPlayer,
// which outlives any one vehicle.
using Timeline;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Heli
{
    internal static class HeliTimeline
    {
        /// <summary>
        /// Key under which HeliRecorder is entered in Timeline's recorder type registry.
        /// </summary>
        internal const byte RecorderId = 236;
        private static bool _wasRecording;
        private static HeliRecorder _current;

        internal static void Register()
        {
            // Reaches the registry's non-public static dictionary by reflection. If the field is
            // missing or has a different type, nothing is registered.
            FieldInfo f = typeof(Timeline.Serialization.Registry.SerializableRegistry).GetField(
                "recorderTypeRegistry", BindingFlags.Static | BindingFlags.NonPublic);
            Dictionary<byte, Type> reg = f != null ? f.GetValue(null) as Dictionary<byte, Type> : null;
            // Assigning through the indexer overwrites the entry, so calling this again is
            // harmless.
            if (reg != null) { reg[RecorderId] = typeof(HeliRecorder); }
        }

        /// <summary>
        /// Must be called every frame. It creates at most one recorder per recording session, and
        /// only while a helicopter exists.
        /// </summary>
        internal static void Tick(bool anyHeli)
        {
            if (!WorldPlayer.recording)
            {
                _current = null;
                _wasRecording = false;
                return;
            }
            // A new session, where recording goes from off to on, drops the previous recorder so
            // that a fresh one is created.
            if (!_wasRecording) { _current = null; }
            _wasRecording = true;

            if (_current != null || !anyHeli) { return; }
            // Prefers the holder's WorldPlayer and falls back to the static instance.
            WorldPlayer wp = TimelineMainClass.timelineHolder != null ? TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
            if (wp == null) { return; }
            // Registration is repeated before each recorder is added, so the id is mapped whenever
            // a recording starts.
            Register();

            HeliRecorder r = new HeliRecorder();
            r.OnInitializedRecording(null);
            r.recording = true;
            // Recording times are measured from the playhead at the moment the recorder joins.
            r.initTime = WorldPlayer.playHead;
            wp.AddRecorderToRecord(r);
            _current = r;
        }

        internal static void OnExplode(Vector3 at)
        {
            // Explosions are logged only while this session's recorder exists.
            if (_current != null && WorldPlayer.recording) { _current.AddBoom(WorldPlayer.playHead, at); }
        }
    }
}
