/*
 * Stores timestamped jam events per gun and, during playback, rebuilds the jam each gun should
 * show at the playhead from the whole list instead of stepping forward, so seeking in either
 * direction lands in the same state. Events arrive through Add or ReadFromStream; Capture does
 * nothing. Playback compares the desired state with _shown, clears decoys for guns that drop out,
 * and calls Apply only where the type changed. _stuck owns the spawned decoys per gun, so ClearAll
 * can destroy them when playback starts or completes, or on hide. Serialization writes a count
 * followed by fixed 7-byte records.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Timeline.Serialization.Binary;

namespace GunJam
{
    /// <summary>
    /// Records every stoppage as a (time, gun, kind) event. Nothing changes
    /// about the recording itself, so scrubbing back and forth recreates the
    /// same stoppages on the same shots.
    /// </summary>
    public class GunJamRecorder : ObjectRecorder
    {
        private readonly List<Evt> _events = new List<Evt>();
        /// <summary>
        /// Jam type currently displayed per gun; a missing key means the gun shows nothing.
        /// </summary>
        private readonly Dictionary<ushort, byte> _shown = new Dictionary<ushort, byte>();
        /// <summary>
        /// Decoys spawned per gun; lists are cleared but never removed, so Apply reuses them.
        /// </summary>
        private readonly Dictionary<ushort, List<GameObject>> _stuck = new Dictionary<ushort, List<GameObject>>();

        private struct Evt
        {
            public float Time;
            public ushort Gun;
            public byte Type;
        }

        public override byte SerializeableID => JamTimeline.RecorderId;

        public override string GetName() => "Gun Jams";

        internal void Add(float time, ushort gun, byte type)
            => _events.Add(new Evt() { Time = time, Gun = gun, Type = type });

        public override void OnInitializedRecording(Object obj)
        {
            // A new recording starts with no events.
            _events.Clear();
        }

        public override void Capture(float time)
        {
        }

        public override void OnRecordingCompleted()
        {
        }

        public override void OnInitializedPlayback()
        {
            ClearAll();
        }

        public override void Playback(float time)
        {
            Dictionary<ushort, byte> target = new Dictionary<ushort, byte>();
            // Later list entries overwrite earlier ones for the same gun; e.g. events at 1 s type
            // 1 and 4 s type 2 give type 1 at a 2 s playhead and type 2 at 5 s.
            foreach (Evt e in _events)
                if (e.Time <= time)
                    target[e.Gun] = e.Type;

            // Guns shown earlier but with no event at or before the playhead go back to clean.
            foreach (ushort g in new List<ushort>(_shown.Keys))
            {
                // Keys were copied to a new list above because _shown is modified inside this
                // loop.
                if (target.ContainsKey(g))
                    continue;
                _shown.Remove(g);
                List<GameObject> old;
                if (_stuck.TryGetValue(g, out old))
                {
                    foreach (GameObject o in old)
                        if (o != null)
                            Object.Destroy(o);
                    old.Clear();
                }
            }

            foreach (KeyValuePair<ushort, byte> kv in target)
            {
                byte cur;
                // TryGetValue leaves cur at 0 for a gun not in _shown, so the comparison treats
                // such a gun as holding type 0.
                _shown.TryGetValue(kv.Key, out cur);
                if (cur == kv.Value)
                    continue;
                _shown[kv.Key] = kv.Value;
                // _shown is updated before Apply, so if the gun can't be found the same type is
                // not retried on later frames.
                Apply(kv.Key, (JamType)kv.Value);
            }
        }

        private void Apply(ushort gunRecorderId, JamType type)
        {
            List<GameObject> stuck;
            // Created on first use so Release and ShowVisual always receive a list.
            if (!_stuck.TryGetValue(gunRecorderId, out stuck))
                _stuck[gunRecorderId] = stuck = new List<GameObject>();

            Gun gun = FindPlaybackGun(gunRecorderId);
            if (gun == null)
                return;

            if (type == JamType.Release)
            {
                // Turns the parked decoys into falling physics objects and empties the list.
                Visuals.Release(gun, stuck);
                return;
            }
            GunJamMod.ShowVisual(gun, type, stuck);
        }

        private static Gun FindPlaybackGun(ushort id)
        {
            WorldPlayer player = WorldPlayer.Instance;
            // Maps the recorded object id to its live playback entity; a null at any step yields
            // null.
            MarrowEntityRecorder recorder = player != null ? player.GetObjectRecorder(id) as MarrowEntityRecorder : null;
            MarrowEntity entity = recorder != null ? recorder.playbackEntity : null;
            if (entity == null)
                return null;
            return entity.GetComponentInChildren<Gun>();
        }

        private void ClearAll()
        {
            foreach (var kv in _stuck)
            {
                foreach (GameObject o in kv.Value)
                    if (o != null)
                        Object.Destroy(o);
                kv.Value.Clear();
            }
            _shown.Clear();
        }

        public override void OnPlaybackCompleted()
        {
            ClearAll();
        }

        public override void OnHide(bool hide)
        {
            if (hide)
                ClearAll();
        }

        public override int GetSize()
        {
            // 4 bytes for the count plus 7 per event (4-byte float time, 2-byte gun id, 1-byte
            // type); must match WriteToStream.
            return base.GetSize() + 4 + _events.Count * 7;
        }

        public override void WriteToStream(BinaryStream s)
        {
            base.WriteToStream(s);
            s.WriteInt32(_events.Count);
            foreach (Evt e in _events)
            {
                s.WriteSingle(e.Time);
                s.WriteUInt16(e.Gun);
                s.WriteByte(e.Type);
            }
        }

        public override void ReadFromStream(BinaryStream s)
        {
            base.ReadFromStream(s);
            _events.Clear();
            int count = s.ReadInt32();
            for (int i = 0; i < count; i++)
                _events.Add(new Evt() { Time = s.ReadSingle(), Gun = s.ReadUInt16(), Type = s.ReadByte() });
        }
    }
}
