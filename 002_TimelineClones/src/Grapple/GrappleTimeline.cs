/*
 * Adds one grapple rope recorder to the active world recording, the first time Tick sees a rope
 * active while recording. Tick is polled repeatedly, and _wasRecording and _current carry across
 * calls. A new recording, or a gap in recording, therefore forgets the old recorder so a fresh one
 * gets attached. Register first puts the recorder type into the serializer's private type
 * registry.
 */
using System;
using UnityEngine;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;

namespace Grapple {
    internal static class GrappleTimeline {
        internal const byte RecorderId = 232;

        static bool _wasRecording;
        static GrappleRopeRecorder _current;

        internal static void Register() {
            // Reads the private static registry by reflection; if the field is missing or has
            // another type, reg is null and nothing is registered.
            System.Collections.Generic.Dictionary<byte, Type> reg = typeof(Timeline.Serialization.Registry.SerializableRegistry).GetField("recorderTypeRegistry", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as System.Collections.Generic.Dictionary<byte, System.Type>;
            if (reg != null) reg[RecorderId] = typeof(GrappleRopeRecorder);
        }

        internal static void Tick(bool ropeActive) {
            if (!WorldPlayer.recording) {
                _current = null; _wasRecording = false;
                return;
            }
            if (!_wasRecording) _current = null;
            _wasRecording = true;
            // Once per recording, as soon as a rope is active, a rope recorder is
            // added to it.
            if (_current == null && ropeActive) {
                var wp = Timeline.TimelineMainClass.timelineHolder != null ? Timeline.TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
                if (wp == null) return;
                Register();
                var r = new GrappleRopeRecorder();
                r.OnInitializedRecording(null);
                r.recording = true;
                r.initTime  = WorldPlayer.playHead;
                wp.AddRecorderToRecord(r);
                _current = r;
            }
        }
    }
}
