/*
 * Records the local grapple rope into a PolyTrack during a world recording and replays it as a
 * drawn rope, a hook model and a climbable polyline. Capture samples GrappleMod at up to 30 Hz,
 * and Playback samples the track at the play-head time. WriteToStream and ReadFromStream store the
 * frames after a leading colour byte, and GetSize must match that layout.
 */
using System.Collections.Generic;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace Grapple
{
    public class GrappleRopeRecorder : ObjectRecorder
    {
        private readonly PolyTrack _track = new PolyTrack();
        private readonly Vector3[] _buf = new Vector3[26];
        /// <summary>
        /// MinValue makes the first Capture always pass the rate check.
        /// </summary>
        private float _lastCapture = float.MinValue;
        private RopeRenderer _rope;
        private Transform _hook;
        private GameObject _hookRoot;
        /// <summary>
        /// A single colour for the whole recording: the last one seen while a rope existed.
        /// </summary>
        private byte _color;
        private readonly PolylineRope _climb = new PolylineRope(26);

        public override byte SerializeableID => GrappleTimeline.RecorderId;
        public override string GetName()
        {
            return "Grapple Rope";
        }

        public override void OnInitializedRecording(Object obj)
        {
            _track.Clear();
        }

        public override void Capture(float time)
        {
            // Throttles to 30 captures per second; a call at 0.02 after a capture at 0.0 is
            // dropped, since 0.02 < 0.0333.
            if (time - _lastCapture < 1f / 30f)
                return;
            _lastCapture = time;

            int count = GrappleMod.Snapshot(_buf);
            if (count >= 2)
                _color = (byte)GrappleMod.CurrentColor;
            // Fewer than two points are stored as an empty frame, which PolyTrack merges with a
            // previous empty frame.
            _track.Add(time, _buf, count >= 2 ? count : 0);
        }

        public override void OnRecordingCompleted()
        {
        }

        public override void OnInitializedPlayback()
        {
            if (_rope == null)
            {
                _rope = new RopeRenderer();
                _rope.Create("Timeline_GrappleRope");
            }
            if (_hookRoot == null)
            {
                _hookRoot = new GameObject("Timeline_GrappleHook");
                _hook = GrappleVisuals.BuildHook(_hookRoot.transform);
            }
        }

        public override void Playback(float time)
        {
            // Playback may run without a prior OnInitializedPlayback, so the renderer and hook are
            // built on demand.
            if (_rope == null)
                OnInitializedPlayback();

            int count = _track.Sample(time, _buf);
            if (count < 2)
            {
                Hide();
                return;
            }

            _rope.SetColor((RopeColor)_color);
            _rope.Draw(_buf, count);
            _climb.Set(_buf, count);
            _climb.Visible = true;
            // The replayed rope is also registered for climbing, and Hide removes it again.
            ClimbRegistry.Add(_climb);

            _hookRoot.SetActive(true);
            _hook.position = _buf[0];
            // The hook faces along the line from the far end toward the first point; the rotation
            // is skipped when the two points nearly coincide.
            Vector3 dir = _buf[0] - _buf[count - 1];
            if (dir.sqrMagnitude > 1e-6f)
                _hook.rotation = Quaternion.LookRotation(dir);
        }

        public override void OnPlaybackCompleted()
        {
            Hide();
        }

        public override void OnHide(bool hide)
        {
            if (hide)
                Hide();
        }

        private void Hide()
        {
            _climb.Visible = false;
            ClimbRegistry.Remove(_climb);
            _rope?.Hide();
            if (_hookRoot != null)
                _hookRoot.SetActive(false);
        }

        public override int GetSize()
        {
            // One byte for the colour, plus the track layout counted by ByteSize.
            return base.GetSize() + 1 + _track.ByteSize;
        }

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteByte(_color);
            stream.WriteInt32(_track.FrameCount);
            for (int i = 0; i < _track.FrameCount; i++)
            {
                stream.WriteSingle(_track.Times[i]);
                byte n = _track.Counts[i];
                stream.WriteByte(n);
                int start = _track.Starts[i];
                for (int j = 0; j < n; j++)
                    stream.WriteVector3(_track.Points[start + j]);
            }
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _color = stream.ReadByte();
            _track.Clear();
            int frames = stream.ReadInt32();
            // A frame's count is a byte, so 255 slots hold any frame that is read back.
            Vector3[] buf = new Vector3[byte.MaxValue];
            for (int i = 0; i < frames; i++)
            {
                float time = stream.ReadSingle();
                byte n = stream.ReadByte();
                for (int j = 0; j < n; j++)
                    buf[j] = stream.ReadVector3();
                _track.Add(time, buf, n);
            }
        }
    }
}
