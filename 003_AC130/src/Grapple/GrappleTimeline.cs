/*
 * Registers GrappleRopeRecorder with the timeline's serialization registry. While a world
 * recording runs, it adds one recorder the first time the rope is active in that recording. Tick
 * is expected each frame with the rope's active state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Timeline;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using UnityEngine;

namespace Grapple
{
    internal static class GrappleTimeline
    {
        internal const byte RecorderId = 232;

        internal static void Register()
        {
            // The registry dictionary is private, so it is reached by reflection; if the field is
            // missing, nothing is registered.
            FieldInfo field = typeof(SerializableRegistry).GetField("recorderTypeRegistry", BindingFlags.NonPublic | BindingFlags.Static);
            Dictionary<byte, Type> registry = field?.GetValue(null) as Dictionary<byte, Type>;
            if (registry != null)
                registry[RecorderId] = typeof(GrappleRopeRecorder);
        }

        private static bool _wasRecording;
        private static GrappleRopeRecorder _current;

        internal static void Tick(bool ropeActive)
        {
            if (!WorldPlayer.recording)
            {
                _current = null;
                _wasRecording = false;
                return;
            }

            // A new recording session starts after a stop, so the recorder from the earlier
            // session is dropped.
            if (!_wasRecording)
                _current = null;

            _wasRecording = true;
            if (_current == null && ropeActive)
            {
                WorldPlayer player = TimelineMainClass.timelineHolder != null ? TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
                if (player == null)
                    return;

                Register();
                GrappleRopeRecorder recorder = new GrappleRopeRecorder();
                recorder.OnInitializedRecording(null);
                recorder.recording = true;
                // The recorder's track starts at the current play-head.
                recorder.initTime = WorldPlayer.playHead;
                player.AddRecorderToRecord(recorder);
                _current = recorder;
            }
        }
    }
}
