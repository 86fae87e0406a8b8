/*
 * Records every helicopter in HeliMod.Helis into a per-helicopter track of frames, at most 15
 * times a second, plus a list of explosion points, and plays them back as replay helicopters.
 * Playback samples each track with interpolation, creates a replay Heli when first needed and
 * feeds it the target pose, rotor speed, rope state and cyclic. A replay Heli is destroyed when
 * its track has no sample or the recorder is hidden. Explosions are spawned as the play head
 * passes them. GetSize, WriteToStream and ReadFromStream share one layout: track count, then per
 * track its key, frame count and frames, then boom count and booms.
 */
using System.Collections.Generic;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace Heli
{
    // One frame per body per capture, with smooth playback between
    // frames. Captured at 15hz.
    public class HeliRecorder : ObjectRecorder
    {
        /// <summary>
        /// Capture skips any call less than this after the last kept one, so a 60 Hz caller keeps
        /// about every fourth frame.
        /// </summary>
        private const float Interval = 1f / 15f;

        private struct Frame
        {
            public float Time;
            public Vector3 Pos;     // root, world
            public Quaternion Rot;
            public float Rpm;
            public byte Flags;      // bit2 = ropes lowered, bit3 = crashing
            public sbyte Cx;        // cyclic x,*100 so the rotor tilts during playback
            public sbyte Cy;
        }

        /// <summary>
        /// Frames per helicopter key, appended in capture order, so Sample can binary-search them
        /// by time.
        /// </summary>
        private readonly Dictionary<int, List<Frame>> _tracks = new();

        // jams this body fired, for playback.
        private readonly List<(float time, Vector3 at)> _booms = new();
        /// <summary>
        /// Replay helicopters for the current playback, also registered in HeliMod.Replays; the two
        /// must be updated together.
        /// </summary>
        private readonly Dictionary<int, Heli> _ghosts = new();

        public override byte SerializeableID => HeliTimeline.RecorderId;

        public override string GetName() => "Helicopter";

        /// <summary>
        /// Resetting _lastCapture makes the first Capture of a take always keep a frame.
        /// </summary>
        public override void OnInitializedRecording(Object obj)
        {
            _tracks.Clear();
            _booms.Clear();
            _lastCapture = float.MinValue;
        }

        public override void Capture(float time)
        {
            if (time - _lastCapture < Interval) return;
            _lastCapture = time;
            foreach (var h in HeliMod.Helis.Values)
            {
                if (h.Root == null) continue;
                if (!_tracks.TryGetValue(h.Key, out var t)) _tracks[h.Key] = t = new();
                // Cyclic is stored as hundredths in a signed byte, so components from -1.28 to
                // 1.27 round-trip to 0.01.
                t.Add(new Frame
                {
                    Time = time, Pos = h.Pos, Rot = h.Rot, Rpm = h.Rpm,
                    Flags = (byte)((h.RopesDown ? 4 : 0) | (h.Crashing ? 8 : 0)),
                    Cx = (sbyte)Mathf.RoundToInt(h.Cyclic.x * 100),
                    Cy = (sbyte)Mathf.RoundToInt(h.Cyclic.y * 100),
                });
            }
        }

        internal void AddBoom(float time, Vector3 at) => _booms.Add((time, at));

        public override void OnRecordingCompleted() { }

        public override void OnInitializedPlayback() => _lastPlayback = float.MinValue;

        /// <summary>
        /// Booms fire only on a forward step of under 1 s from the previous call: from 4.9 to 5.0 a
        /// boom at 4.95 spawns once, a seek from 2 to 8 spawns none, and the first call after init
        /// never does.
        /// </summary>
        public override void Playback(float time)
        {
            // a fresh play from the same head must not replay the last take's crash.
            if (time < _lastPlayback) _lastPlayback = float.MinValue;
            // blow up in the same spot we did, once, as the boom plays past.
            if (_lastPlayback != float.MinValue && time - _lastPlayback < 1f)
                foreach (var (bt, bat) in _booms)
                    if (bt > _lastPlayback && bt <= time) AC130.Explosions.Spawn(true, bat);
            _lastPlayback = time;
            foreach (var kv in _tracks)
            {
                _ghosts.TryGetValue(kv.Key, out var d);
                // While hidden, or where the track has no sample, any existing ghost is torn down;
                // a later sample rebuilds it.
                if (_hidden || !Sample(kv.Value, time, out var f))
                {
                    if (d != null)
                    {
                        HeliMod.Replays.Remove(d);
                        d.Destroy();
                        _ghosts.Remove(kv.Key);
                    }
                    continue;
                }
                if (d == null || d.Root == null)
                {
                    // Built when first needed, or again after its Root was lost.
                    d = Heli.Create(Heli.Kind.Replay, 255, (byte)kv.Key, f.Pos, f.Rot.eulerAngles.y);
                    // don't let the constructor's motion-blend window smear the first move.
                    d.Pos = d.PrevPos = f.Pos;
                    d.Rot = d.PrevRot = f.Rot;
                    _ghosts[kv.Key] = d;
                    HeliMod.Replays.Add(d);
                }
                // The sampled pose goes into ReplayPos and ReplayRot, not Pos and Rot.
                d.ReplayPos = f.Pos;
                d.ReplayRot = f.Rot;
                d.Rpm = f.Rpm;
                d.RopesDown = (f.Flags & 4) != 0;
                d.Cyclic = new Vector2(f.Cx / 100f, f.Cy / 100f);
            }
        }

        // binary search + lerp. Past the last frame, or across a gap of more than
        // 0.6 seconds, the body was gone, not parked, so it disappears.
        private static bool Sample(List<Frame> list, float time, out Frame f)
        {
            f = default;
            // Valid from the first frame to 0.2 s past the last; within that tail the last frame
            // is held.
            if (list.Count == 0 || time < list[0].Time || time > list[^1].Time + 0.2f) return false;
            int lo = 0, hi = list.Count - 1;
            while (lo < hi)
            {
                // Rounding mid up keeps lo moving when hi is lo + 1, and the loop ends on the last
                // frame with Time at or before time.
                int mid = (lo + hi + 1) / 2;
                if (list[mid].Time <= time) lo = mid; else hi = mid - 1;
            }
            int b = Mathf.Min(lo + 1, list.Count - 1);
            if (list[b].Time - list[lo].Time > 0.6f) return false; // gap mid-track
            // With frames at 0 and 0.0667 s, time 0.05 gives t = 0.75; flags and cyclic come from
            // the earlier frame and are not blended.
            float t = b == lo ? 0f : Mathf.InverseLerp(list[lo].Time, list[b].Time, time);
            f = list[lo];
            f.Pos = Vector3.Lerp(list[lo].Pos, list[b].Pos, t);
            f.Rot = Quaternion.Slerp(list[lo].Rot, list[b].Rot, t);
            f.Rpm = Mathf.Lerp(list[lo].Rpm, list[b].Rpm, t);
            return true;
        }

        /// <summary>
        /// Removes every ghost from HeliMod.Replays and destroys it; OnHide also calls this.
        /// </summary>
        public override void OnPlaybackCompleted()
        {
            foreach (var kv in _ghosts)
            {
                HeliMod.Replays.Remove(kv.Value);
                kv.Value.Destroy();
            }
            _ghosts.Clear();
        }

        private bool _hidden;
        private float _lastCapture = float.MinValue;
        private float _lastPlayback = float.MinValue;

        public override void OnHide(bool hide)
        {
            _hidden = hide;
            if (hide) OnPlaybackCompleted();
        }

        public override int GetSize()
        {
            int n = base.GetSize();
            // Counts 39 bytes per frame, matching a float time, three-float position, four-float
            // rotation, float rpm and three bytes, plus 8 per track for key and count; the two 4s
            // are the track and boom counts, and each boom is 16.
            foreach (var t in _tracks.Values) n += 8 + t.Count * 39;
            return n + 4 + 4 + _booms.Count * 16;
        }

        public override void WriteToStream(BinaryStream s)
        {
            base.WriteToStream(s);
            s.WriteInt32(_tracks.Count);
            foreach (var kv in _tracks)
            {
                s.WriteInt32(kv.Key); s.WriteInt32(kv.Value.Count);
                foreach (var f in kv.Value)
                {
                    s.WriteSingle(f.Time); s.WriteVector3(f.Pos); s.WriteQuaternion(f.Rot);
                    s.WriteSingle(f.Rpm); s.WriteByte(f.Flags); s.WriteByte((byte)f.Cx); s.WriteByte((byte)f.Cy);
                }
            }
            s.WriteInt32(_booms.Count);
            foreach (var (bt, bat) in _booms) { s.WriteSingle(bt); s.WriteVector3(bat); }
        }

        public override void ReadFromStream(BinaryStream s)
        {
            // Clears existing data, then reads in the order WriteToStream wrote; Cx and Cy go back
            // through sbyte so negative cyclic survives.
            base.ReadFromStream(s);
            _tracks.Clear();
            _booms.Clear();
            int n = s.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int key = s.ReadInt32(), c = s.ReadInt32();
                var list = new List<Frame>(c);
                for (int j = 0; j < c; j++)
                    list.Add(new Frame
                    {
                        Time = s.ReadSingle(), Pos = s.ReadVector3(), Rot = s.ReadQuaternion(),
                        Rpm = s.ReadSingle(), Flags = s.ReadByte(), Cx = (sbyte)s.ReadByte(), Cy = (sbyte)s.ReadByte(),
                    });
                _tracks[key] = list;
            }
            int nb = s.ReadInt32();
            for (int i = 0; i < nb; i++) _booms.Add((s.ReadSingle(), s.ReadVector3()));
        }
    }
}
