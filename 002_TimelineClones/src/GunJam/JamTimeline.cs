/*
 * Logs gun jam changes into the world recording and redraws jam visuals on the replayed guns.
 * Record is called on a jam change. It resolves the gun's cached entity recorder, creates and
 * attaches one GunJamRecorder the first time in a recording, and appends the playhead, the entity
 * recorder ID and the jam type. Tick must be polled so that a new recording starts without a
 * recorder. On playback the stored IDs are mapped back to playback guns, whose visuals are shown
 * or released.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Selvetor;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;

namespace GunJam {
    internal static class JamTimeline {
        /// <summary>
        /// Byte key under which the registry maps back to GunJamRecorder; the recorder also reports
        /// it as its SerializeableID.
        /// </summary>
        internal const byte RecorderId = 233;

        static bool _wasRecording;
        static GunJamRecorder _current;

        internal static void Register() {
            System.Collections.Generic.Dictionary<byte, Type> reg = typeof(Timeline.Serialization.Registry.SerializableRegistry).GetField("recorderTypeRegistry", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as System.Collections.Generic.Dictionary<byte, System.Type>;
            if (reg != null) reg[RecorderId] = typeof(GunJamRecorder);
        }

        internal static void Tick() {
            if (!WorldPlayer.recording) {
                _current = null; _wasRecording = false;
                return;
            }
            // The first call after recording starts drops the recorder left over from an earlier
            // recording, so Record attaches a new one.
            if (!_wasRecording) _current = null;
            _wasRecording = true;
        }

        /// <summary>
        /// Only guns whose entity already has a cached entity recorder are logged; the event stores
        /// that recorder's ID, which playback resolves back to the replayed gun.
        /// </summary>
        internal static void Record(Il2CppSLZ.Marrow.Gun gun, JamType type) {
            if (!WorldPlayer.recording || gun == null || gun.entity == null) return;
            var er = MarrowEntityRecorder.TryGetRecorderFromCache(gun.entity);
            if (er == null) return;
            if (_current == null) {
                var wp = Timeline.TimelineMainClass.timelineHolder != null ? Timeline.TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
                if (wp == null) return;
                Register();
                var r = new GunJamRecorder();
                r.OnInitializedRecording(null);
                r.recording = true;
                r.initTime = WorldPlayer.playHead;
                wp.AddRecorderToRecord(r);
                _current = r;
            }
            _current.Add(WorldPlayer.playHead, er.recorderID, (byte)type);
        }
    }

    // Events, not a track: a jam happens and then is cleared. Playback
    // reconstructs shown-state per gun from the events at or before now.
    public class GunJamRecorder : ObjectRecorder {
        public override byte SerializeableID => JamTimeline.RecorderId;
        public override string GetName() => "Gun Jams";

        struct Evt { public float Time; public ushort Gun; public byte Type; }
        readonly List<Evt> _events = new List<Evt>();
        /// <summary>
        /// The jam type currently drawn for each gun recorder ID; _stuck below holds the
        /// GameObjects drawn for it so they can be destroyed.
        /// </summary>
        readonly Dictionary<ushort, byte> _shown = new Dictionary<ushort, byte>();
        readonly Dictionary<ushort, List<GameObject>> _stuck = new Dictionary<ushort, List<GameObject>>();

        internal void Add(float time, ushort gun, byte type) => _events.Add(new Evt { Time = time, Gun = gun, Type = type });

        public override void OnInitializedRecording(UnityEngine.Object obj) { _events.Clear(); }
        public override void Capture(float time) { /* events are added as they happen */ }
        public override void OnRecordingCompleted() { }

        public override void OnInitializedPlayback() { ClearAll(); }

        /// <summary>
        /// Rebuilds the wanted state from all events on every call, so seeking in either direction
        /// works. For each gun, later list entries overwrite earlier ones: with events (1s, gun 7,
        /// type 2) and (3s, gun 7, type 1), time 2 wants 2 and time 4 wants 1, while before 1s gun
        /// 7's visuals are destroyed.
        /// </summary>
        public override void Playback(float time) {
            var want = new Dictionary<ushort, byte>();
            foreach (var e in _events)
                if (e.Time <= time) want[e.Gun] = e.Type;
            // A gun shown earlier with no event at or before now goes back to clean.
            foreach (var g in new List<ushort>(_shown.Keys)) {
                if (want.ContainsKey(g)) continue;
                _shown.Remove(g);
                if (_stuck.TryGetValue(g, out var old)) { foreach (var o in old) if (o != null) GameObject.Destroy(o); old.Clear(); }
            }
            foreach (var kv in want) {
                // A gun not yet shown reads 0 here, so an event whose type byte is 0 is not
                // applied to a gun that has no visuals.
                _shown.TryGetValue(kv.Key, out byte cur);
                if (cur != kv.Value) { _shown[kv.Key] = kv.Value; Apply(kv.Key, (JamType)kv.Value); }
            }
        }

        void Apply(ushort gunRecorderId, JamType type) {
            // The per-gun list is created before the gun lookup, so it exists even when no
            // playback gun is found.
            if (!_stuck.TryGetValue(gunRecorderId, out var stuck)) _stuck[gunRecorderId] = stuck = new List<GameObject>();
            var gun = FindPlaybackGun(gunRecorderId);
            if (gun == null) return;
            if (type == JamType.None) { Visuals.Release(gun, stuck); return; }
            GunJamMod.ShowVisual(gun, type, stuck);
        }

        /// <summary>
        /// Resolves the stored ID through the world player's object recorders to that recorder's
        /// playback entity, and returns null when any step is missing.
        /// </summary>
        static Il2CppSLZ.Marrow.Gun FindPlaybackGun(ushort id) {
            var p = WorldPlayer.Instance;
            var er = p?.GetObjectRecorder(id) as MarrowEntityRecorder;
            var e = er?.playbackEntity;
            return e != null ? e.GetComponentInChildren<Il2CppSLZ.Marrow.Gun>() : null;
        }

        void ClearAll() {
            foreach (var s in _stuck.Values)
                foreach (var g in s) if (g != null) GameObject.Destroy(g);
            foreach (var s in _stuck.Values) s.Clear();
            _shown.Clear();
        }

        public override void OnPlaybackCompleted() { ClearAll(); }
        public override void OnHide(bool hide) { if (hide) ClearAll(); }

        /// <summary>
        /// 4 bytes for the event count plus 7 per event (4 time, 2 gun ID, 1 type); 10 events give
        /// base + 74.
        /// </summary>
        public override int GetSize() => base.GetSize() + 4 + _events.Count * 7;
        public override void WriteToStream(BinaryStream s) {
            base.WriteToStream(s);
            s.WriteInt32(_events.Count);
            foreach (var e in _events) { s.WriteSingle(e.Time); s.WriteUInt16(e.Gun); s.WriteByte(e.Type); }
        }
        public override void ReadFromStream(BinaryStream s) {
            base.ReadFromStream(s);
            _events.Clear();
            int n = s.ReadInt32();
            for (int i = 0; i < n; i++) _events.Add(new Evt { Time = s.ReadSingle(), Gun = s.ReadUInt16(), Type = s.ReadByte() });
        }
    }
}
