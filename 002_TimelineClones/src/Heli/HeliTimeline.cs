/*
 * Records helicopter flight and blasts into the world recording and replays them, either by
 * driving the live helicopter with the same key or by spawning a replay copy. Tick is polled, and
 * the first time it is told a helicopter is flying during a recording it registers and attaches
 * one HeliRecorder. That recorder samples each non-driven helicopter with a Root into per-key
 * frame tracks at up to 15 Hz, and OnExplode appends blasts to it. On playback, each track claims
 * a free live helicopter through the shared Drivers map or else shows a ghost, and blasts fire as
 * the playhead passes them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Selvetor;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;

namespace Heli {
    internal static class HeliTimeline {
        internal const byte RecorderId = 236;

        // by heli key, while a replay drives that heli
        internal static readonly Dictionary<int, HeliRecorder> Drivers = new Dictionary<int, HeliRecorder>();

        static bool _wasRecording;
        static HeliRecorder _current;
        /// <summary>
        /// Reflection handles for three WorldPlayer fields, looked up on the first ForgetGrips call
        /// and reused.
        /// </summary>
        static FieldInfo _recordingField;
        static FieldInfo _sessionsField;
        static FieldInfo _idMapField;

        internal static void Register() {
            System.Collections.Generic.Dictionary<byte, Type> reg = typeof(Timeline.Serialization.Registry.SerializableRegistry).GetField("recorderTypeRegistry", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as System.Collections.Generic.Dictionary<byte, System.Type>;
            if (reg != null) reg[RecorderId] = typeof(HeliRecorder);
        }

        // Once per recording, as soon as anything is flying, a recorder is added
        // to it. Nothing recorded until something flies.
        internal static void Tick(bool anyHeli) {
            if (!WorldPlayer.recording) {
                _current = null; _wasRecording = false;
                return;
            }
            if (!_wasRecording) _current = null;
            _wasRecording = true;
            if (_current != null || !anyHeli) return;

            var wp = Timeline.TimelineMainClass.timelineHolder != null ? Timeline.TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
            if (wp == null) return;
            Register();
            var r = new HeliRecorder();
            r.OnInitializedRecording(null);
            r.recording = true;
            r.initTime  = WorldPlayer.playHead;
            wp.AddRecorderToRecord(r);
            _current = r;
        }

        // A blast at this point at this time, stored with the current recording.
        internal static void OnExplode(Vector3 at) {
            // Blasts outside a recording, or before Tick has attached a recorder, are dropped.
            if (_current != null && WorldPlayer.recording)
                _current.AddBoom(WorldPlayer.playHead, at);
        }

        static readonly List<ObjectRecorder> _drop = new List<ObjectRecorder>();

        // Drops every entity recorder that records or plays back one of the given
        // entities. Initialized recorders go through RemoveRecorder; the others are
        // taken out of the player's collections directly.
        internal static void ForgetGrips(HashSet<int> entities) {
            var wp = Timeline.TimelineMainClass.timelineHolder != null ? Timeline.TimelineMainClass.timelineHolder.worldPlayer : WorldPlayer.Instance;
            if (wp == null) return;
            // All three are looked up together, gated on the first; a field that does not exist
            // stays null, and its GetValue below is skipped by the null-conditional.
            if (_recordingField == null) {
                _recordingField = typeof(WorldPlayer).GetField("currentlyRecording", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _sessionsField  = typeof(WorldPlayer).GetField("lastRecorderSessions", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _idMapField     = typeof(WorldPlayer).GetField("objectRecorderIDMap", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            var live = _recordingField?.GetValue(wp);
            _drop.Clear();
            Collect(live as IEnumerable<ObjectRecorder>, entities);
            Collect(wp.playbackRecorders, entities);
            foreach (var r in _drop) {
                if (r.initialized) {
                    wp.RemoveRecorder(r);
                    continue;
                }
                r.recording = false;
                RemoveFrom(live, r);
                if (wp.playbackRecorders != null) wp.playbackRecorders.Remove(r);
                RemoveFrom(_sessionsField?.GetValue(wp), r);
                // The ID map is keyed by recorder ID, so the ID, not the recorder, is removed from
                // it.
                RemoveFrom(_idMapField?.GetValue(wp), r.recorderID);
            }
        }

        /// <summary>
        /// Removes from a collection whose type isn't known here by invoking the first public
        /// one-argument Remove whose parameter accepts the item. A null collection, or no matching
        /// method, leaves things unchanged.
        /// </summary>
        static void RemoveFrom(object collection, object item) {
            if (collection == null) return;
            foreach (var m in collection.GetType().GetMethods()) {
                if (m.Name != "Remove") continue;
                var p = m.GetParameters();
                if (p.Length != 1 || !p[0].ParameterType.IsInstanceOfType(item)) continue;
                m.Invoke(collection, new object[] { item });
                return;
            }
        }

        static void Collect(IEnumerable<ObjectRecorder> list, HashSet<int> entities) {
            if (list == null) return;
            foreach (var o in list) {
                if (!(o is MarrowEntityRecorder m)) continue;
                // A recorder is dropped if its recorded entity or its playback entity has an
                // instance ID in the set; other recorder kinds are ignored.
                if (!Ours(m.recordedEntity, entities) && !Ours(m.playbackEntity, entities)) continue;
                if (!_drop.Contains(o)) _drop.Add(o);
            }
        }

        static bool Ours(Il2CppSLZ.Marrow.Interaction.MarrowEntity e, HashSet<int> entities) {
            return e != null && entities.Contains(e.GetInstanceID());
        }
    }

    /// <summary>
    /// Holds one frame track per helicopter key plus a list of blast times and points; its
    /// playback-side state is the ghosts it has spawned and the keys it is currently driving.
    /// </summary>
    public class HeliRecorder : ObjectRecorder {
        public override byte SerializeableID => HeliTimeline.RecorderId;
        public override string GetName() => "Helicopter";

        readonly Dictionary<int, List<Frame>> _tracks = new Dictionary<int, List<Frame>>();
        readonly List<(float time, Vector3 at)> _booms = new List<(float, Vector3)>();
        readonly Dictionary<int, Heli> _ghosts = new Dictionary<int, Heli>();
        readonly HashSet<int> _driving = new HashSet<int>();
        /// <summary>
        /// MinValue stands for none yet: the first Capture's time difference is huge, so it
        /// records, and Playback treats it as having no previous step.
        /// </summary>
        float _lastCapture = float.MinValue;
        float _lastPlayback = float.MinValue;
        bool _hidden;

        public override void OnInitializedRecording(UnityEngine.Object obj) {
            _tracks.Clear();
            _booms.Clear();
        }

        /// <summary>
        /// Samples at most every 1/15 s of playhead time: after a capture at 2.00, a call at 2.05
        /// returns early and one at 2.07 records. Flags packs ropes-down as 4 and crashing as 8,
        /// and each cyclic axis is kept as a rounded percent, so 0.5 becomes 50.
        /// </summary>
        public override void Capture(float time) {
            const float StreamInterval = 1f / 15f;
            if (time - _lastCapture < StreamInterval) return;
            _lastCapture = time;
            foreach (var h in HeliMod.Helis.Values) {
                if (h.Root == null || h.Driven) continue; // a heli a replay drives is not recorded again
                if (!_tracks.TryGetValue(h.Key, out var list)) _tracks[h.Key] = list = new List<Frame>();
                list.Add(new Frame {
                    Time  = time, Pos = h.Pos, Rot = h.Rot,
                    Rpm   = h.Rpm,
                    Flags = (byte)((h.RopesDown ? 4 : 0) | (h.Crashing ? 8 : 0)),
                    Cx = (sbyte)Mathf.RoundToInt(h.Cyclic.x * 100f), Cy = (sbyte)Mathf.RoundToInt(h.Cyclic.y * 100f)
                });
            }
        }

        internal void AddBoom(float time, Vector3 at) => _booms.Add((time, at));

        public override void OnRecordingCompleted() { }

        public override void OnInitializedPlayback() { _lastPlayback = float.MinValue; }

        public override void Playback(float time) {
            // a rewind, or a jump of a second or more, fires no explosions
            if (time < _lastPlayback) _lastPlayback = float.MinValue;
            // Blasts fire for the window (last, now]: with last 10.0 and now 10.5, a blast at 10.3
            // fires and one at 10.0 does not. A first step, a rewind, or a step of 1 s or more
            // fires nothing but still moves the cursor.
            if (_lastPlayback != float.MinValue && time - _lastPlayback < 1f)
                foreach (var b in _booms)
                    if (b.time > _lastPlayback && b.time <= time)
                        AC130.Explosions.Spawn(true, b.at);
            _lastPlayback = time;
            // For each track, a live heli that Drive can claim takes priority; otherwise a ghost
            // is shown while Sample finds a frame.
            foreach (var kv in _tracks) {
                _ghosts.TryGetValue(kv.Key, out var ghost);
                if (!_hidden && Drive(kv.Key, out var live)) {
                    // its own machine is showing it - a second airframe would sit
                    // on top of it
                    if (ghost != null) {
                        HeliMod.Replays.Remove(ghost);
                        ghost.Destroy();
                        _ghosts.Remove(kv.Key);
                    }
                    // If Sample fails, the live heli holds the first frame before the track starts
                    // and otherwise the last frame at or before the time, so it keeps being driven.
                    if (!Sample(kv.Value, time, out var f)) f = time <= kv.Value[0].Time ? kv.Value[0] : kv.Value[kv.Value.FindLastIndex(x => x.Time <= time)];
                    live.ReplayPos = f.Pos;
                    live.ReplayRot = f.Rot;
                    live.Rpm       = f.Rpm;
                    live.RopesDown = (f.Flags & 4) != 0;
                    live.Cyclic    = new Vector2(f.Cx / 100f, f.Cy / 100f);
                    continue;
                }
                // outside the track, or inside a gap in it, no stand-in is shown
                if (_hidden || !Sample(kv.Value, time, out var fr)) {
                    if (ghost != null) {
                        HeliMod.Replays.Remove(ghost);
                        ghost.Destroy();
                        _ghosts.Remove(kv.Key);
                    }
                    continue;
                }
                if (ghost == null || ghost.Root == null) {
                    ghost = Heli.Create(Heli.Kind.Replay, 255, (byte)(kv.Key & 0xFF), fr.Pos, fr.Rot.eulerAngles.y);
                    ghost.Pos = ghost.PrevPos = fr.Pos;
                    ghost.Rot = ghost.PrevRot = fr.Rot;
                    _ghosts[kv.Key] = ghost;
                    HeliMod.Replays.Add(ghost);
                }
                ghost.ReplayPos = fr.Pos;
                ghost.ReplayRot = fr.Rot;
                ghost.Rpm       = fr.Rpm;
                ghost.RopesDown = (fr.Flags & 4) != 0;
                ghost.Cyclic    = new Vector2(fr.Cx / 100f, fr.Cy / 100f);
            }
        }

        // Becomes this heli's driver for the length of the replay, if the live heli
        // with this key is free to be driven.
        bool Drive(int key, out Heli live) {
            live = null;
            // An empty track never claims a heli; a key that is absent from _tracks passes this
            // check.
            if (_tracks.TryGetValue(key, out var t) && t.Count == 0) return false;
            // Refuses, and gives up any earlier claim by this recorder, when the heli is gone or
            // crashing, is owned by another player while online, is the one HeliMod.Piloting
            // points to, or is already driven by another recorder.
            if (!HeliMod.Helis.TryGetValue(key, out var h) || h == null || h.Root == null || h.Crashing
             || (HeliMod.Online && h.Owner != HeliMod.LocalId)
             || h == HeliMod.Piloting || (HeliTimeline.Drivers.TryGetValue(key, out var d) && d != this)) {
                Release(key);
                return false;
            }
            // The claim is renewed on every Playback call; Driven makes Capture skip this heli, so
            // replayed motion is not recorded again.
            HeliTimeline.Drivers[key] = this;
            _driving.Add(key);
            h.Driven = true;
            live = h;
            return true;
        }

        void Release(int key) {
            // Only keys this recorder claimed are released, and the Drivers entry is removed only
            // if it still points here.
            if (!_driving.Remove(key)) return;
            if (HeliTimeline.Drivers.TryGetValue(key, out var d) && d == this) HeliTimeline.Drivers.Remove(key);
            if (HeliMod.Helis.TryGetValue(key, out var h) && h != null) h.Driven = false;
        }

        // Two frames either side; a span wider than 0.6s is a gap in the track and
        // is not interpolated across.
        static bool Sample(List<Frame> list, float time, out Frame f) {
            f = default;
            // No frame before the first one or more than 0.2 s after the last; in that tail, lo is
            // the last frame, n equals lo, and the last frame is held with a = 0.
            if (list.Count == 0 || time < list[0].Time || time > list[list.Count - 1].Time + 0.2f) return false;
            int lo = 0, hi = list.Count - 1;
            // Binary search for the last frame with Time <= time; the midpoint rounds up so lo = m
            // always advances and the loop ends. Frames at 1.0, 1.5 and 2.0 with time 1.7 give lo
            // = 1.
            while (lo < hi) { int m = (lo + hi + 1) / 2; if (list[m].Time <= time) lo = m; else hi = m - 1; }
            int n = Mathf.Min(lo + 1, list.Count - 1);
            // Neighbours at 3.0 and 4.0 are 1 s apart, so time 3.5 returns false and no ghost is
            // drawn there.
            if (list[n].Time - list[lo].Time > 0.6f) return false;
            // Pos, Rot and Rpm blend, while Flags and cyclic come from the earlier frame; frames
            // at 1.0 and 1.5 with time 1.2 give a = 0.4.
            float a = n == lo ? 0f : Mathf.InverseLerp(list[lo].Time, list[n].Time, time);
            f = list[lo];
            f.Pos = Vector3.Lerp(list[lo].Pos, list[n].Pos, a);
            f.Rot = Quaternion.Slerp(list[lo].Rot, list[n].Rot, a);
            f.Rpm = Mathf.Lerp(list[lo].Rpm, list[n].Rpm, a);
            return true;
        }

        /// <summary>
        /// Iterates a copy because Release removes from _driving; each driven heli is released and,
        /// if it still has a Root, passed to DespawnAfterReplay.
        /// </summary>
        public override void OnPlaybackCompleted() {
            foreach (var key in new List<int>(_driving)) {
                var h = HeliMod.Helis.TryGetValue(key, out var v) ? v : null;
                Release(key);
                if (h != null && h.Root != null) HeliMod.DespawnAfterReplay(h);
            }
            RemoveGhosts();
        }

        /// <summary>
        /// _hidden makes Playback skip both driving and ghosts; hiding also releases claimed helis
        /// at once, while showing again lets the next Playback reclaim them.
        /// </summary>
        public override void OnHide(bool hide) {
            _hidden = hide;
            if (!hide) return;
            foreach (var key in new List<int>(_driving)) Release(key);
            RemoveGhosts();
        }

        void RemoveGhosts() {
            foreach (var g in _ghosts.Values) { HeliMod.Replays.Remove(g); g.Destroy(); }
            _ghosts.Clear();
        }

        /// <summary>
        /// Matches WriteToStream: 4 bytes each for the track and blast counts, 16 per blast (time
        /// plus Vector3), and per track 8 for key and count plus 39 per frame. One track of 10
        /// frames and 2 blasts gives base + 438.
        /// </summary>
        public override int GetSize() {
            int n = base.GetSize() + 4 + 4 + _booms.Count * 16;
            foreach (var t in _tracks.Values) n += 8 + t.Count * 39; // Frame: 4 time + 12 pos + 16 rot + 4 rpm + 3 bytes
            return n;
        }

        public override void WriteToStream(BinaryStream s) {
            base.WriteToStream(s);
            s.WriteInt32(_tracks.Count);
            foreach (var kv in _tracks) {
                s.WriteInt32(kv.Key);
                s.WriteInt32(kv.Value.Count);
                foreach (var f in kv.Value) {
                    s.WriteSingle(f.Time);
                    s.WriteVector3(f.Pos);
                    s.WriteQuaternion(f.Rot);
                    s.WriteSingle(f.Rpm);
                    s.WriteByte(f.Flags);
                    s.WriteByte((byte)f.Cx);
                    s.WriteByte((byte)f.Cy);
                }
            }
            s.WriteInt32(_booms.Count);
            foreach (var b in _booms) { s.WriteSingle(b.time); s.WriteVector3(b.at); }
        }

        /// <summary>
        /// Reads back in WriteToStream's order; the cyclic bytes are cast back to sbyte, so
        /// negative values round-trip.
        /// </summary>
        public override void ReadFromStream(BinaryStream s) {
            base.ReadFromStream(s);
            _tracks.Clear();
            _booms.Clear();
            int tracks = s.ReadInt32();
            for (int i = 0; i < tracks; i++) {
                int key = s.ReadInt32();
                int count = s.ReadInt32();
                var list = new List<Frame>(count);
                for (int j = 0; j < count; j++)
                    list.Add(new Frame {
                        Time = s.ReadSingle(), Pos = s.ReadVector3(), Rot = s.ReadQuaternion(),
                        Rpm = s.ReadSingle(),
                        Flags = s.ReadByte(), Cx = (sbyte)s.ReadByte(), Cy = (sbyte)s.ReadByte()
                    });
                _tracks[key] = list;
            }
            int booms = s.ReadInt32();
            for (int i = 0; i < booms; i++) _booms.Add((s.ReadSingle(), s.ReadVector3()));
        }

        struct Frame {
            public float Time; public Vector3 Pos; public Quaternion Rot;
            public float Rpm;
            public byte Flags; public sbyte Cx; public sbyte Cy;
        }
    }
}
