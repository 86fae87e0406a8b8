/*
 * Records gore done to clones during a Timeline recording and replays it. GoreTimeline.Record
 * creates one GoreRecorder on the first gore event of a recording session, and Tick forgets it
 * when a session ends so the next session starts fresh. Each event keeps the rig, the part and the
 * velocity, and Capture samples the live gib piece's pose every recorded frame. Playback reapplies
 * every event whose time the playhead has reached, through CloneBreak for parts from 32 up and
 * CloneGore for cuts, and moves pieces owned by the event along their sampled path. The stream
 * format marks rows that carry a bend rotation by writing the event count negated.
 */
using System.Collections.Generic;
using BoneLib;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace TimelineClones
{
    internal static class GoreTimeline
    {
        /// <summary>
        /// Byte under which GoreRecorder is registered with the serializer.
        /// </summary>
        internal const byte RecorderId = 242;

        private static bool _wasRecording;
        private static GoreRecorder _current;

        internal static void Register()
        {
            var f = typeof(Timeline.Serialization.Registry.SerializableRegistry)
                .GetField("recorderTypeRegistry",
                    global::System.Reflection.BindingFlags.Static
                    | global::System.Reflection.BindingFlags.NonPublic);
            if (!(f?.GetValue(null) is global::System.Collections.Generic.Dictionary<byte, global::System.Type> dict)) return;
            dict[RecorderId] = typeof(GoreRecorder);
        }

        internal static void Tick()
        {
            if (!WorldPlayer.recording)
            {
                _current = null;
                _wasRecording = false;
                return;
            }
            // A new session must not add events to the previous session's recorder.
            if (!_wasRecording) _current = null;
            _wasRecording = true;
        }

        /// <summary>
        /// Creates the recorder lazily, so a session without gore adds none.
        /// </summary>
        internal static void Record(ushort rig, int part, Vector3 velocity, GoreKit.Gib gib)
        {
            if (!WorldPlayer.recording) return;
            if (_current == null)
            {
                var player = TimelineMainClass.timelineHolder != null
                    ? TimelineMainClass.timelineHolder.worldPlayer
                    : WorldPlayer.Instance;
                if (player == null) return;
                // Registers the type before the recorder joins the recording.
                Register();
                _current = new GoreRecorder();
                _current.OnInitializedRecording(null);
                _current.recording = true;
                _current.initTime = WorldPlayer.playHead;
                player.AddRecorderToRecord(_current);
            }
            // The event is stamped with the current playhead.
            _current.Add(WorldPlayer.playHead, rig, part, velocity, gib);
        }
    }

    public class GoreRecorder : ObjectRecorder
    {
        private readonly global::System.Collections.Generic.List<Evt> _events = new global::System.Collections.Generic.List<Evt>();
        private bool _hidden;

        /// <summary>
        /// One gore event plus its piece's sampled track; T, P, R and Bend are parallel lists of
        /// the same length.
        /// </summary>
        private sealed class Evt
        {
            public float Time;
            public ushort Rig;
            public byte Part;
            public Vector3 Velocity;
            /// <summary>
            /// Live gib sampled while recording; cleared when recording ends.
            /// </summary>
            public GoreKit.Gib Source;
            public readonly global::System.Collections.Generic.List<float> T = new global::System.Collections.Generic.List<float>();
            public readonly global::System.Collections.Generic.List<Vector3> P = new global::System.Collections.Generic.List<Vector3>();
            public readonly global::System.Collections.Generic.List<Quaternion> R = new global::System.Collections.Generic.List<Quaternion>();
            public readonly global::System.Collections.Generic.List<Quaternion> Bend = new global::System.Collections.Generic.List<Quaternion>();
        }

        public override byte SerializeableID { get { return GoreTimeline.RecorderId; } }

        public override string GetName()
        {
            return "Clone Gore";
        }

        internal void Add(float time, ushort rig, int part, Vector3 velocity, GoreKit.Gib gib)
        {
            // Part is stored as a byte, so values above 255 wrap.
            _events.Add(new Evt { Time = time, Rig = rig, Part = (byte)part, Velocity = velocity, Source = gib });
        }

        public override void OnInitializedRecording(Object obj)
        {
            _events.Clear();
        }

        public override void Capture(float time)
        {
            foreach (var e in _events)
            {
                var s = e.Source;
                if (s == null || s.Go == null) continue;
                // A sleeping piece is sampled once and then held.
                if (s.Rb.IsSleeping() && e.T.Count > 0) continue;
                e.T.Add(time);
                e.P.Add(s.Root.position);
                e.R.Add(s.Root.rotation);
                // Identity when the piece has no child; Follow then leaves the child alone.
                e.Bend.Add(s.Child != null ? s.Child.rotation : Quaternion.identity);
            }
        }

        public override void OnRecordingCompleted()
        {
            // Releases live gibs, so later Capture calls skip every event.
            foreach (var e in _events) e.Source = null;
        }

        public override void OnInitializedPlayback()
        {
        }

        public override void Playback(float time)
        {
            if (_hidden) return;
            foreach (var e in _events)
            {
                // Events later than the playhead are not applied yet.
                if (e.Time > time) continue;
                var body = ClonesMod.BodyOf(e.Rig);
                if (body == null) continue;
                // Parts from 32 up are breaks. Example: Part 35 replays break 3.
                if (e.Part >= 32)
                {
                    CloneBreak.Replay(body, e.Part - 32);
                    continue;
                }
                var sep = CloneGore.Find(body, e.Part);
                if (sep == null)
                {
                    // A part already cut is skipped; otherwise the cut is replayed with this event
                    // as the piece's owner.
                    if (CloneGore.IsCut(body, e.Part)) continue;
                    sep = CloneGore.Replay(body, e.Part, e.Velocity, e.Time, e.T.Count > 0, e);
                    if (sep == null) continue;
                }
                // Only a piece owned by this event and flagged to follow is moved along the
                // recorded track.
                if (sep.Owner == (object)e && sep.Gib != null && sep.Gib.Go != null && sep.Gib.Follows)
                {
                    Follow(e, sep.Gib, time);
                }
            }
        }

        private static void Follow(Evt e, GoreKit.Gib piece, float time)
        {
            // Newest sample at or before the playhead.
            var lo = 0;
            var hi = e.T.Count - 1;
            while (lo < hi)
            {
                var mid = (lo + hi + 1) / 2;
                if (e.T[mid] <= time) lo = mid;
                else hi = mid - 1;
            }
            var a = lo;
            var b = global::UnityEngine.Mathf.Min(a + 1, e.T.Count - 1);
            // Fraction between samples: a at 0.1, b at 0.2, time 0.15 gives k 0.5; at the last
            // sample k is 0.
            var k = b == a ? 0f : global::UnityEngine.Mathf.InverseLerp(e.T[a], e.T[b], time);
            piece.Root.SetPositionAndRotation(
                Vector3.Lerp(e.P[a], e.P[b], k),
                Quaternion.Slerp(e.R[a], e.R[b], k));
            // Bend is applied only when rows carry it; rows from the old format are identity,
            // whose w is 1.
            if (piece.Child != null && e.Bend.Count > b && e.Bend[a].w != 1f)
            {
                piece.Child.rotation = Quaternion.Slerp(e.Bend[a], e.Bend[b], k);
            }
        }

        public override void OnPlaybackCompleted()
        {
        }

        public override void OnHide(bool hide)
        {
            _hidden = hide;
            if (!hide) return;
            // Hiding returns pieces owned by these events through CloneGore; unhiding just lets
            // Playback run again.
            foreach (var e in _events) CloneGore.RestoreOwned(e);
        }

        public override int GetSize()
        {
            // 4 bytes for the event count.
            var n = base.GetSize() + 4;
            // 23 bytes per event: time 4, rig 2, part 1, velocity 12, sample count 4; 48 per
            // sample: time 4, position 12, two rotations 16 each.
            foreach (var e in _events) n += 23 + e.T.Count * 48;
            return n;
        }

        public override void WriteToStream(BinaryStream s)
        {
            base.WriteToStream(s);
            s.WriteInt32(-_events.Count); // the minus sign is the format version: rows with bend
            foreach (var e in _events)
            {
                s.WriteSingle(e.Time);
                s.WriteUInt16(e.Rig);
                s.WriteByte(e.Part);
                s.WriteVector3(e.Velocity);
                s.WriteInt32(e.T.Count);
                for (var i = 0; i < e.T.Count; i++)
                {
                    s.WriteSingle(e.T[i]);
                    s.WriteVector3(e.P[i]);
                    s.WriteQuaternion(e.R[i]);
                    s.WriteQuaternion(e.Bend[i]);
                }
            }
        }

        public override void ReadFromStream(BinaryStream s)
        {
            base.ReadFromStream(s);
            _events.Clear();
            var n = s.ReadInt32();
            // A negative count marks rows with a bend rotation; older rows get identity.
            bool bends = n < 0;
            if (bends) n = -n;
            for (var i = 0; i < n; i++)
            {
                var e = new Evt { Time = s.ReadSingle(), Rig = s.ReadUInt16(), Part = s.ReadByte(), Velocity = s.ReadVector3() };
                var m = s.ReadInt32();
                for (var j = 0; j < m; j++)
                {
                    e.T.Add(s.ReadSingle());
                    e.P.Add(s.ReadVector3());
                    e.R.Add(s.ReadQuaternion());
                    e.Bend.Add(bends ? s.ReadQuaternion() : Quaternion.identity);
                }
                _events.Add(e);
            }
        }
    }
}
