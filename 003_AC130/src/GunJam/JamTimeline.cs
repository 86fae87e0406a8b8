using System;
using System.Collections.Generic;
using System.Reflection;
using GunJam;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace GunJam
{
    internal static class JamTimeline
    {
        /// <summary>
        /// Must not collide with other recorder ids in the registry, including the helicopter
        /// recorder's 236.
        /// </summary>
        internal const byte RecorderId = 233;

        // there is no start/stop event to hook, so Tick watches WorldPlayer.recording
        // and drops the current recorder when a take ends or a new one begins.
        private static bool _wasRecording;
        private static GunJamRecorder _current;

        internal static void Register()
        {
            // SerializableRegistry has no public accessor for its registry dicts,
            // so pull it out and add this recorder's type to it.
            var f = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
                BindingFlags.NonPublic | BindingFlags.Static);
            // If the field is missing or its type differs, registration silently does nothing, and
            // jams recorded in that state may not load back.
            if (f?.GetValue(null) is Dictionary<byte, Type> reg)
                reg[RecorderId] = typeof(GunJamRecorder);
        }

        internal static void Tick()
        {
            if (!WorldPlayer.recording)
            {
                // Dropping _current here makes the next jam after a new take starts create a fresh
                // recorder bound to that take.
                _current = null;
                _wasRecording = false;
            }
            else if (!_wasRecording)
            {
                _current = null;
                _wasRecording = true;
            }
        }

        internal static void Record(Il2CppSLZ.Marrow.Gun gun, JamType type)
        {
            if (!WorldPlayer.recording || gun == null || gun.entity == null) return;
            var delegate_ = MarrowEntityRecorder.TryGetRecorderFromCache(gun.entity);
            if (delegate_ == null) return; // not one of the recorded entities
            if (_current == null)
            {
                var holder = TimelineMainClass.timelineHolder;
                var player = holder != null ? holder.worldPlayer : WorldPlayer.Instance;
                if (player == null) return; // not initialized; there's nothing to hook into yet
                // Registration is repeated before each new recorder, so the type stays mapped to
                // RecorderId even if the registry was repopulated.
                Register();
                _current = new GunJamRecorder();
                _current.OnInitializedRecording(null);

                _current.recording = true;
                // The recorder's start is the playhead at the first jam, not at the start of the
                // take.
                _current.initTime = WorldPlayer.playHead;
                player.AddRecorderToRecord(_current);
            }
            // Entries are keyed by the gun entity's recorder id, so playback can find the same
            // entity again.
            _current.Add(WorldPlayer.playHead, delegate_.recorderID, (byte)type);
        }
    }

}
