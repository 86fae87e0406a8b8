/*
 * Records the local drone into Timeline recordings and replays it. Register puts DroneRecorder
 * into Timeline's private recorder registry under id 231, so saved data with that id reads back
 * into this type. Tick watches WorldPlayer.recording and creates at most one recorder per
 * recording once a drone is out, and OnExplosion feeds it explosions. The recorder captures frames
 * at up to 30 Hz. On playback it interpolates them into a DroneModel visual with audio and spawns
 * each explosion whose time was just passed.
 */
using System;
using System.Collections.Generic;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace FpvDrone
{
    // Timeline replay support. The recorder type is put into Timeline's recorder
    // registry by reflection; drone frames and explosions are recorded and rebuilt
    // on playback.
    internal static class DroneTimeline
    {
        internal const byte RecorderId = 231;

        private static bool _wasRecording;
        private static DroneRecorder _current;

        internal static void Register()
        {
            // Reads the private static registry field; if the field is not found or is not a
            // Dictionary<byte, Type>, nothing is registered.
            var tmp = typeof(SerializableRegistry)
                .GetField("recorderTypeRegistry",
                          System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(null) as Dictionary<byte, Type>;
            if (tmp != null) tmp[RecorderId] = typeof(DroneRecorder);
        }

        internal static void Tick(bool droneOut)
        {
            bool rec = WorldPlayer.recording;
            // Any tick without recording clears the recorder reference, so the next recording
            // creates a new one.
            if (!rec) { _current = null; _wasRecording = false; return; }
            if (!_wasRecording) _current = null;     // new recording: start fresh
            _wasRecording = true;
            if (_current == null && droneOut)
            {
                var wp = TimelineMainClass.timelineHolder != null
                       ? TimelineMainClass.timelineHolder.worldPlayer
                       : WorldPlayer.Instance;
                if (wp == null) return;
                // Registration is repeated before each new recorder, so the id is mapped whenever
                // a recorder exists.
                Register();
                var r = new DroneRecorder();
                // Clears the frame and explosion lists before the recorder is handed to the world
                // player.
                r.OnInitializedRecording(null);
                r.recording = true;
                r.initTime = WorldPlayer.playHead;
                wp.AddRecorderToRecord(r);
                _current = r;
            }
        }

        internal static void OnExplosion(DroneType type, WarBlast blast, Vector3 pos)
        {
            // Explosions before a recorder exists, or after recording stops, are not kept.
            if (_current != null && WorldPlayer.recording)
                _current.AddExplosion(WorldPlayer.playHead, type, blast, pos);
        }
    }

    public class DroneRecorder : ObjectRecorder
    {
        public override byte SerializeableID => DroneTimeline.RecorderId;
        public override string GetName() => "FPV Drone";

        private struct Frame
        {
            public float Time;
            public bool Present, Motors;
            public byte Type;
            public float Size, Throttle;
            public Vector3 Pos;
            public Quaternion Rot;
        }

        private readonly List<Frame> _frames = new List<Frame>();
        private struct Boom { public float Time; public byte Type, Blast; public Vector3 Pos; }
        private readonly List<Boom> _booms = new List<Boom>();

        /// <summary>
        /// float.MinValue lets the first Capture always pass the 30 Hz check.
        /// </summary>
        private float _lastCapture = float.MinValue;

        public override void OnInitializedRecording(UnityEngine.Object obj)
        {
            _frames.Clear();
            _booms.Clear();
        }

        // 30 Hz.
        public override void Capture(float time)
        {
            // Calls closer than 1/30 s to the last kept capture are skipped: of captures at 0.00,
            // 0.02 and 0.04, only 0.00 and 0.04 are kept.
            if (time - _lastCapture < 1f / 30f) return;
            _lastCapture = time;
            var f = new Frame { Time = time };
            if (DroneMod.TryGetLocalDrone(out var d) && d.Go != null)
            {
                f.Present  = true;
                f.Motors   = d.MotorsOn;
                f.Type     = (byte)d.Type;
                f.Size     = d.Size;
                f.Throttle = d.Throttle01;
                f.Pos      = d.Go.transform.position;
                f.Rot      = d.Go.transform.rotation;
            }
            // Skip repeated "not present" frames.
            if (!f.Present && _frames.Count > 0 && !_frames[_frames.Count - 1].Present) return;
            _frames.Add(f);
        }

        internal void AddExplosion(float time, DroneType type, WarBlast blast, Vector3 pos)
            => _booms.Add(new Boom { Time = time, Type = (byte)type, Blast = (byte)blast, Pos = pos });

        public override void OnRecordingCompleted() { }

        // ---- playback -------------------------------------------------------

        private GameObject _visual;
        private DroneModel _model;
        private AudioSource _audio;
        private float  _visualSize;
        private byte   _visualType = 255;
        /// <summary>
        /// float.MinValue means there is no previous playback time: no explosions are replayed and
        /// dt is 0.
        /// </summary>
        private float  _lastPlayback = float.MinValue;

        public override void OnInitializedPlayback() => _lastPlayback = float.MinValue;

        public override void Playback(float time)
        {
            if (time < _lastPlayback) _lastPlayback = float.MinValue;   // scrubbed backwards
            // An explosion fires when its time falls in (previous, current]; on the first call or
            // after a reset none fire, so seeking does not replay every earlier explosion.
            foreach (var b in _booms)
                if (b.Time > _lastPlayback && b.Time <= time && _lastPlayback != float.MinValue)
                    Explosions.Spawn((DroneType)b.Type, (WarBlast)b.Blast, b.Pos);
            float dt = _lastPlayback == float.MinValue ? 0f : Mathf.Max(0f, time - _lastPlayback);
            _lastPlayback = time;

            if (!Sample(time, out Frame f) || !f.Present) { HideVisual(); return; }
            EnsureVisual(f.Type, f.Size);
            _visual.SetActive(true);
            _visual.transform.SetPositionAndRotation(f.Pos, f.Rot);
            if (f.Motors) _model.SpinProps(Mathf.Max(f.Throttle, 0.15f), dt);
            DroneAudio.Drive(_audio, f.Throttle, f.Motors, DroneMod.Volume.Value);
        }

        // Binary search for the latest frame at or before t.
        private bool Sample(float t, out Frame result)
        {
            result = default;
            int n = _frames.Count;
            // No frames, or a time before the first frame, means there is nothing to show.
            if (n == 0 || t < _frames[0].Time) return false;
            int lo = 0, hi = n - 1;
            while (lo < hi)
            {
                // Rounding mid up keeps lo moving when hi = lo + 1. For frame times 0, 0.1 and 0.2
                // with t = 0.15: mid 1 gives lo = 1, then mid 2 is too late so hi = 1, which
                // leaves frame 1.
                int mid = (lo + hi + 1) / 2;
                if (_frames[mid].Time <= t) lo = mid; else hi = mid - 1;
            }
            var f = _frames[lo];
            // Past the end of the capture (flight still running in playback): hold
            // for a short while, then show nothing rather than a frozen drone.
            if (lo == n - 1 && t - f.Time > 0.25f) return false;
            // Only two present frames are blended, so appearing or vanishing is not smeared. In
            // the example above, a = 0.5 halfway between 0.1 and 0.2; motors, type and size come
            // from the earlier frame.
            if (lo + 1 < n && f.Present && _frames[lo + 1].Present)
            {
                var g = _frames[lo + 1];
                float a = Mathf.InverseLerp(f.Time, g.Time, t);
                f.Pos = Vector3.Lerp(f.Pos, g.Pos, a);
                f.Rot = Quaternion.Slerp(f.Rot, g.Rot, a);
                f.Throttle = Mathf.Lerp(f.Throttle, g.Throttle, a);
            }
            result = f;
            return true;
        }

        private void EnsureVisual(byte type, float size)
        {
            // A change of type or size rebuilds the visual, and destroying the old root takes its
            // model and audio with it.
            if (_visual != null && _visualType == type && Mathf.Approximately(_visualSize, size)) return;
            if (_visual != null) UnityEngine.Object.Destroy(_visual);
            _visual = new GameObject("Timeline_FpvDrone");
            _model = DroneModel.Build((DroneType)type, _visual.transform, size);
            _audio = DroneAudio.Attach(_visual);
            _visualType = type;
            _visualSize = size;
        }

        private void HideVisual()
        {
            if (_visual != null) { _visual.SetActive(false); if (_audio != null) _audio.volume = 0f; }
        }

        public override void OnPlaybackCompleted() => HideVisual();
        public override void OnHide(bool hide) { if (hide) HideVisual(); }

        // ---- serialisation --------------------------------------------------

        public override int GetSize() => base.GetSize() + 8 + _frames.Count * 43 + _booms.Count * 18;

        /// <summary>
        /// Writes the base data, then the frame count and frames, then the explosion count and
        /// explosions. GetSize counts 8 bytes for the two counts, 43 per frame and 18 per
        /// explosion, which matches these fields at four bytes per float and one per bool or byte.
        /// </summary>
        public override void WriteToStream(BinaryStream s)
        {
            base.WriteToStream(s);
            s.WriteInt32(_frames.Count);
            foreach (var f in _frames)
            {
                s.WriteSingle(f.Time); s.WriteBool(f.Present); s.WriteBool(f.Motors);
                s.WriteByte(f.Type); s.WriteSingle(f.Size); s.WriteSingle(f.Throttle);
                s.WriteVector3(f.Pos); s.WriteQuaternion(f.Rot);
            }
            s.WriteInt32(_booms.Count);
            foreach (var b in _booms)
            {
                s.WriteSingle(b.Time); s.WriteByte(b.Type); s.WriteByte(b.Blast);
                s.WriteVector3(b.Pos);
            }
        }

        public override void ReadFromStream(BinaryStream s)
        {
            base.ReadFromStream(s);
            // The lists are cleared first, so reading into a used recorder replaces its data; the
            // read order mirrors WriteToStream field for field.
            _frames.Clear(); _booms.Clear();
            int n = s.ReadInt32();
            for (int i = 0; i < n; i++)
                _frames.Add(new Frame { Time = s.ReadSingle(), Present = s.ReadBool(), Motors = s.ReadBool(),
                    Type = s.ReadByte(), Size = s.ReadSingle(), Throttle = s.ReadSingle(),
                    Pos = s.ReadVector3(), Rot = s.ReadQuaternion() });
            int m = s.ReadInt32();
            for (int i = 0; i < m; i++)
                _booms.Add(new Boom { Time = s.ReadSingle(), Type = s.ReadByte(), Blast = s.ReadByte(),
                    Pos = s.ReadVector3() });
        }
    }
}
