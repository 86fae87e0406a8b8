// Stand-in for the Timeline mod: the world player that records takes and plays them back.
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording.Recorders;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Timeline.WorldRecording
{
    // Takes are layered: recording while playing records a new take beside the earlier ones, and Play plays
    // every take recorded since the level loaded. Each take records the player's rig and every world entity.
    public class WorldPlayer
    {
        internal static readonly MelonLogger.Instance Log = new MelonLogger.Instance("Timeline");
        public static WorldPlayer Instance;
        public static bool recording;
        public static bool paused;
        public static float playHead;
        public static RigmanagerRecorder currentRigmanagerRecorder;
        internal static bool playing;
        static ushort _nextId;
        static bool _starting, _hold;
        static float _length;
        static readonly HashSet<(ObjectRecorder, string)> _failed = new HashSet<(ObjectRecorder, string)>();

        public List<ObjectRecorder> playbackRecorders = new List<ObjectRecorder>();
        readonly List<ObjectRecorder> currentlyRecording = new List<ObjectRecorder>();
        readonly List<ObjectRecorder> lastRecorderSessions = new List<ObjectRecorder>();
        readonly Dictionary<ushort, ObjectRecorder> objectRecorderIDMap = new Dictionary<ushort, ObjectRecorder>();

        internal static WorldPlayer Ensure()
        {
            if (Instance != null) return Instance;
            Instance = new WorldPlayer();
            TimelineMainClass.timelineHolder = new TimelineHolder { worldPlayer = Instance };
            Hooking.OnPostFireGun += GunRecorder.OnFired;
            return Instance;
        }

        public void AddRecorderToRecord(ObjectRecorder r)
        {
            if (currentlyRecording.Contains(r)) return;
            r.recorderID = ++_nextId;
            objectRecorderIDMap[r.recorderID] = r;
            currentlyRecording.Add(r);
        }

        public void RemoveRecorder(ObjectRecorder r)
        {
            r.recording = false;
            currentlyRecording.Remove(r);
            lastRecorderSessions.Remove(r);
            if (playbackRecorders.Remove(r)) Run(r, "OnPlaybackCompleted", r.OnPlaybackCompleted);
            if (GetObjectRecorder(r.recorderID) == r) objectRecorderIDMap.Remove(r.recorderID);
        }

        public ObjectRecorder GetObjectRecorder(ushort id) => objectRecorderIDMap.TryGetValue(id, out var r) ? r : null;

        // A recorder that throws is logged once per phase and skipped.
        static void Run(ObjectRecorder r, string what, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                if (_failed.Add((r, what))) Log.Warning($"{r.GetType().Name} #{r.recorderID} {what} failed: {e}");
            }
        }

        internal void Record()
        {
            if (recording) return;
            recording = true;
            _starting = true;
            if (!playing) { playHead = 0f; _hold = true; }
        }

        internal void Stop()
        {
            if (recording)
            {
                recording = false;
                _starting = false;
                foreach (var r in currentlyRecording)
                {
                    r.recording = false;
                    Run(r, "OnRecordingCompleted", r.OnRecordingCompleted);
                }
                Log.Msg($"Recorded {currentlyRecording.Count} recorders, {playHead:0.00} s");
                lastRecorderSessions.AddRange(currentlyRecording);
                currentlyRecording.Clear();
                _length = Mathf.Max(_length, playHead);
            }
            if (playing) EndPlayback();
        }

        // Every recorder is saved to bytes and rebuilt from them through the registry; the copies play.
        internal void Play()
        {
            if (playing) EndPlayback();
            foreach (var r in lastRecorderSessions)
            {
                ObjectRecorder copy = null;
                Run(r, "save and load", () => copy = SerializableRegistry.Load(SerializableRegistry.Save(r)));
                if (copy == null) continue;
                copy.initialized = true;
                objectRecorderIDMap[copy.recorderID] = copy;
                playbackRecorders.Add(copy);
            }
            playing = true;
            if (!recording) { playHead = 0f; _hold = true; }
            foreach (var r in playbackRecorders.ToArray()) Run(r, "OnInitializedPlayback", r.OnInitializedPlayback);
            Log.Msg($"Playing {playbackRecorders.Count} recorders, {_length:0.00} s");
        }

        void EndPlayback()
        {
            playing = false;
            foreach (var r in playbackRecorders)
            {
                Run(r, "OnPlaybackCompleted", r.OnPlaybackCompleted);
                if (GetObjectRecorder(r.recorderID) == r) objectRecorderIDMap.Remove(r.recorderID);
            }
            playbackRecorders.Clear();
        }

        internal void Clear()
        {
            Stop();
            lastRecorderSessions.Clear();
            objectRecorderIDMap.Clear();
            _failed.Clear();
            _length = playHead = 0f;
            currentRigmanagerRecorder = null;
            paused = false;
        }

        // Once a frame: the play head moves with game time, recorders capture, then playback recorders play.
        internal void Update()
        {
            if (paused || !(recording || playing)) return;
            if (_hold) _hold = false;
            else playHead += Time.deltaTime;
            if (recording)
            {
                if (_starting)
                {
                    _starting = false;
                    var rig = Player.RigManager;
                    if (rig != null) currentRigmanagerRecorder = (RigmanagerRecorder)Begin(new RigmanagerRecorder(), rig);
                }
                foreach (var e in Object.FindObjectsOfType<MarrowEntity>())
                    if (MarrowEntityRecorder.TryGetRecorderFromCache(e) == null && e.GetComponentInParent<RigManager>() == null)
                        Begin(e.GetComponentInChildren<Gun>() != null ? new GunRecorder() : new MarrowEntityRecorder(), e);
                foreach (var r in currentlyRecording.ToArray())
                    if (r.recording) Run(r, "Capture", () => r.Capture(playHead));
            }
            if (!playing) return;
            if (!recording && playHead > _length) { EndPlayback(); return; }
            foreach (var r in playbackRecorders.ToArray()) Run(r, "Playback", () => r.Playback(playHead));
        }

        ObjectRecorder Begin(ObjectRecorder r, Object obj)
        {
            r.initialized = true;
            r.OnInitializedRecording(obj);
            r.recording = true;
            r.initTime = playHead;
            AddRecorderToRecord(r);
            return r;
        }
    }
}
