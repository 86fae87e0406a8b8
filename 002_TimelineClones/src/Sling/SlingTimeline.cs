/*
 * Records the gun sling's simulated strap points into a Timeline world recording and replays them,
 * including letting a replayed strap hang from a gun that a dead clone drops. SlingTimeline.Tick
 * runs every frame: it drives Idle on every registered replay and, while a recording runs with the
 * sling active, adds one SlingStrapRecorder per recording session. The recorder's Capture stores
 * throttled point snapshots in a PolyTrack, Playback samples them into a shared buffer and draws
 * them, and Watch and FindGun look for the replayed gun whose position matches the strap ends.
 * Once that gun is dropped, by Watch or by OnGunDropped, Hang switches the strap to a StrapDrop
 * simulation that Playback and Idle step at most once per frame.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace Sling
{
    internal static class SlingTimeline
    {
        /// <summary>
        /// Serializer id for SlingStrapRecorder: Register maps this byte to the type, and each
        /// recorder reports it as SerializeableID.
        /// </summary>
        internal const byte RecorderId = 230;

        /// <summary>
        /// Recording state seen by the previous Tick; a false-to-true change drops _current so a
        /// new session gets its own recorder.
        /// </summary>
        private static bool _wasRecording;
        /// <summary>
        /// Recorder added to the running recording; while null and the sling is active, Tick
        /// creates one.
        /// </summary>
        private static SlingStrapRecorder _current;
        // Strap replays that are on screen, so a dropped gun can find the strap hanging from it.
        private static readonly List<SlingStrapRecorder> _playing = new List<SlingStrapRecorder>();

        internal static void Playing(SlingStrapRecorder r)
        {
            // Duplicate registrations are ignored, so Tick idles each replay once per frame.
            if (!_playing.Contains(r)) _playing.Add(r);
        }

        // The registered replays belong to the level that was unloaded.
        internal static void Clear()
        {
            // Forget destroys each renderer and resets LastFrame, so a replay that plays again
            // re-registers itself from Playback.
            for (var i = 0; i < _playing.Count; i++) _playing[i]?.Forget();
            _playing.Clear();
            _current = null;
        }

        /// <summary>
        /// Picks the replayed strap that should hang from a gun dropped at the given playhead, or
        /// only logs when none fits.
        /// </summary>
        internal static void OnGunDropped(GameObject gun, float playhead)
        {
            if (gun == null) return;
            // A strap on the gun wins outright; otherwise the showing strap whose ends lie
            // closest to the gun, within the distance limits.
            SlingStrapRecorder best = null;
            var bestScore = float.MaxValue;
            var bestNear = float.MaxValue;
            // Counts replays with a visible, non-dropping strap, for the log line only.
            var showing = 0;
            foreach (var r in _playing)
            {
                if (r == null) continue;
                // A strap already following this gun ends the search, whatever the others score.
                if (r.IsOn(gun)) { best = r; break; }
                float far, near;
                if (!r.EndsDistance(gun, out far, out near)) continue;
                showing++;
                bestNear = Mathf.Min(bestNear, near);
                var score = far + near;
                // Accepts a strap whose farther end is under 0.35 m, or whose nearer end is under
                // 0.2 m with the farther under 0.8 m, and keeps the lowest sum. Example: far 0.3,
                // near 0.1 passes with score 0.4; far 0.6, near 0.15 passes with 0.75 and loses;
                // far 0.6, near 0.3 is rejected.
                if ((far < 0.35f || (near < 0.2f && far < 0.8f)) && score < bestScore)
                {
                    bestScore = score;
                    best = r;
                }
            }
            if (best != null)
            {
                best.HangFrom(gun.transform, playhead);
                return;
            }
            SlingMod.Log.Msg($"Timeline: a dead clone dropped {gun.name}; no replayed sling is on it ({showing} showing"
                + (showing > 0 ? $", nearest clip {bestNear:0.00} m away)" : ")"));
        }

        internal static void Register()
        {
            // Reads the non-public static type registry by reflection; if the field is missing or
            // holds another type, nothing is registered.
            var f = typeof(Timeline.Serialization.Registry.SerializableRegistry)
                .GetField("recorderTypeRegistry",
                    global::System.Reflection.BindingFlags.Static
                    | global::System.Reflection.BindingFlags.NonPublic);
            if (!(f?.GetValue(null) is Dictionary<byte, System.Type> dict)) return;
            // Index assignment overwrites, so calling Register once per new recorder is harmless.
            dict[RecorderId] = typeof(SlingStrapRecorder);
        }

        internal static void Tick(bool slingActive)
        {
            // Walks backwards so RemoveAt does not skip the entry after a removed null.
            for (var i = _playing.Count - 1; i >= 0; i--)
            {
                if (_playing[i] == null) { _playing.RemoveAt(i); continue; }
                _playing[i].Idle();
            }
            if (!WorldPlayer.recording)
            {
                _current = null;
                _wasRecording = false;
                return;
            }
            // A recording has just started; a recorder from an earlier session must not be reused.
            if (!_wasRecording) _current = null;
            _wasRecording = true;
            // One recorder per session, created on the first Tick in which the sling is active.
            if (_current != null || !slingActive) return;

            var player = TimelineMainClass.timelineHolder != null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            if (player == null) return;
            // Registers the id before the recorder joins the recording, so its type is known when
            // saved or loaded.
            Register();
            var rec = new SlingStrapRecorder();
            // Clears the track, then marks the recorder as recording from the current playhead
            // before handing it to the player.
            rec.OnInitializedRecording(null);
            rec.recording = true;
            rec.initTime = WorldPlayer.playHead;
            player.AddRecorderToRecord(rec);
            _current = rec;
        }
    }

    // Stores the strap's simulated points, so a replay shows where the strap actually hung.
    public class SlingStrapRecorder : ObjectRecorder
    {
        /// <summary>
        /// Timestamped point lists; every capture adds a frame, even one with no strap points.
        /// </summary>
        private readonly PolyTrack _track = new PolyTrack();
        /// <summary>
        /// Scratch points shared by Capture, Playback and the gun logic; after Playback, the first
        /// _shown entries are the drawn strap, with _buf[0] one end and _buf[_shown - 1] the other.
        /// </summary>
        private readonly Vector3[] _buf = new Vector3[24];

        /// <summary>
        /// Style captured from SlingMod.CurrentStyle and cast back to SlingStyle when drawing.
        /// </summary>
        private byte _style;

        // Strap width in cm, captured beside the points.
        private float _widthCm = 3.5f;

        private StrapRenderer _strap;

        // At most one capture per 1/30 s keeps the recording small.
        private float _lastCapture = float.MinValue;
        /// <summary>
        /// Number of points currently drawn, 0 when hidden; the gun matching needs at least 2.
        /// </summary>
        private int _shown;
        /// <summary>
        /// Frame in which the drop was last stepped, so Playback and Idle in one frame step it only
        /// once.
        /// </summary>
        private int _simFrame = -1;
        // Negative until the first playback frame; Forget sets it back so Playback registers again.
        internal int LastFrame = -100000;
        /// <summary>
        /// Running hang simulation; while set, the strap ignores the point history.
        /// </summary>
        private StrapDrop _drop;
        /// <summary>
        /// Replayed gun the strap is followed on, with the strap ends stored in its local space.
        /// </summary>
        private Transform _gun;
        private Vector3 _gunFront, _gunRear;
        /// <summary>
        /// Game time before which Watch does not search for a gun again.
        /// </summary>
        private float _nextFind;
        /// <summary>
        /// Last gun name logged, so finding the same gun again logs nothing.
        /// </summary>
        private string _loggedGun;

        /// <summary>
        /// Instance id to whether the object has a Gun component below it; shared by all recorders.
        /// </summary>
        private static readonly Dictionary<int, bool> _isGun = new Dictionary<int, bool>();

        public override byte SerializeableID => SlingTimeline.RecorderId;

        public override string GetName()
        {
            return "Gun Sling";
        }

        public override void OnInitializedRecording(Object obj)
        {
            _track.Clear();
        }

        public override void Capture(float time)
        {
            // Example: captures at 0.000 and 0.034 are kept, one at 0.020 is skipped.
            if (time - _lastCapture < 1f / 30f) return;
            _lastCapture = time;
            var n = SlingMod.StrapSnapshot(_buf);
            // Style and width are only taken from a real strap; otherwise the last values stay.
            if (n >= 2)
            {
                _style = (byte)SlingMod.CurrentStyle;
                _widthCm = SlingMod.WidthCm.Value;
            }
            // A snapshot with fewer than two points is stored as an empty frame, so playback hides
            // the strap there.
            _track.Add(time, _buf, n >= 2 ? n : 0);
        }

        public override void OnRecordingCompleted()
        {
        }

        public override void OnInitializedPlayback()
        {
            // Create once: a repeated playback start would otherwise leak the old renderer.
            if (_strap == null)
            {
                _strap = new StrapRenderer();
                _strap.Create("Timeline_SlingStrap");
            }
            _drop = null;
            _gun = null;
            SlingTimeline.Playing(this);
        }

        public override void Playback(float time)
        {
            // After Forget destroyed the renderer, Playback rebuilds it without a fresh playback
            // start.
            if (_strap == null) OnInitializedPlayback();
            // A negative LastFrame means this replay is not in SlingTimeline's list yet.
            if (LastFrame < 0) SlingTimeline.Playing(this);
            // Marks the frame as played, so Idle does nothing for this recorder this frame.
            LastFrame = UnityEngine.Time.frameCount;
            // A running drop goes on until its gun is gone or the playhead moves back before it;
            // then the point history shows again.
            if (_drop != null)
            {
                // Seeking back up to 0.05 s before the drop keeps it running; further back, the
                // recorded points show again.
                if (_drop.Gun == null || !_drop.Gun.gameObject.activeInHierarchy
                    || time < _drop.Time - 0.05f)
                {
                    _drop = null;
                }
                else
                {
                    StepDrop();
                    return;
                }
            }
            var n = _track.Sample(time, _buf);
            // Frames with fewer than two points count as nothing shown.
            _shown = n >= 2 ? n : 0;
            if (n < 2)
            {
                _strap.Hide();
                return;
            }
            _strap.Draw(_buf, n, (SlingStyle)_style, _widthCm / 100f);
            Watch(time);
        }

        internal bool IsOn(GameObject gun)
        {
            // True only while the strap is drawn, not dropping, and followed on this exact gun
            // transform.
            return _drop == null && _shown >= 2 && _gun != null && gun != null && _gun == gun.transform;
        }

        // Follows the replayed gun the strap is on, and hangs the strap from it once a dead
        // clone has dropped it.
        private void Watch(float playhead)
        {
            // Nothing to follow while hanging or hidden.
            if (_drop != null || _shown < 2) return;
            if (_gun != null && !_gun.gameObject.activeInHierarchy) _gun = null;
            // Hangs using the ends stored when the gun was found, not the ends drawn now.
            if (_gun != null && TimelineClones.CloneGuns.WasDropped(_gun.gameObject))
            {
                SlingMod.Log.Msg($"Timeline: {_gun.name} was dropped by a dead clone; its sling hangs from it now");
                Hang(_gun, _gunFront, _gunRear, playhead);
                return;
            }
            // Searches or rechecks at most every 0.5 s of game time.
            if (UnityEngine.Time.time < _nextFind) return;
            _nextFind = UnityEngine.Time.time + 0.5f;
            if (_gun != null)
            {
                // Larger gap between the stored local ends, moved with the gun, and the drawn
                // ends. Example: gaps 0.1 m and 0.4 m give 0.4, so the gun is let go and searched
                // for again.
                var off = Mathf.Max(
                    Vector3.Distance(_gun.TransformPoint(_gunFront), _buf[0]),
                    Vector3.Distance(_gun.TransformPoint(_gunRear), _buf[_shown - 1]));
                if (off < 0.35f) return;
                _gun = null;
            }
            FindGun();
        }

        private void FindGun()
        {
            var player = WorldPlayer.Instance;
            if (player == null || player.playbackRecorders == null) return;
            GameObject best = null;
            // Only guns whose farther strap end lies within 0.35 m count; the closest wins.
            var bestFar = 0.35f;
            foreach (ObjectRecorder r in player.playbackRecorders)
            {
                var entity = r as MarrowEntityRecorder;
                if (entity == null) continue;
                var obj = entity.playbackObject;
                // Only active replayed Marrow entities with a Gun component are considered.
                if (obj == null || !obj.activeInHierarchy || !IsGun(obj)) continue;
                var far = Mathf.Max(StrapDrop.Distance(obj, _buf[0]), StrapDrop.Distance(obj, _buf[_shown - 1]));
                if (far < bestFar)
                {
                    bestFar = far;
                    best = obj;
                }
            }
            if (best == null) return;
            _gun = best.transform;
            // Ends are kept in the gun's local space so they follow its later motion.
            _gunFront = _gun.InverseTransformPoint(_buf[0]);
            _gunRear = _gun.InverseTransformPoint(_buf[_shown - 1]);
            if (_loggedGun != best.name)
            {
                _loggedGun = best.name;
                SlingMod.Log.Msg($"Timeline: the replayed sling is on {best.name}");
            }
        }

        private static bool IsGun(GameObject obj)
        {
            var id = obj.GetInstanceID();
            if (_isGun.TryGetValue(id, out var isGun)) return isGun;
            isGun = obj.GetComponentInChildren<Gun>() != null;
            // The whole cache is cleared once it grows past 2048 entries.
            if (_isGun.Count > 2048) _isGun.Clear();
            _isGun[id] = isGun;
            return isGun;
        }

        internal bool EndsDistance(GameObject gun, out float far, out float near)
        {
            far = float.MaxValue;
            near = float.MaxValue;
            // Returns false, leaving both distances at float.MaxValue, when no strap is drawn or
            // it is already dropping.
            if (_shown < 2 || _drop != null) return false;
            var d0 = StrapDrop.Distance(gun, _buf[0]);
            var d1 = StrapDrop.Distance(gun, _buf[_shown - 1]);
            far = Mathf.Max(d0, d1);
            near = Mathf.Min(d0, d1);
            return true;
        }

        private void StepDrop()
        {
            // Both Playback and Idle can call this in one frame; only the first call steps the
            // simulation.
            if (_simFrame == UnityEngine.Time.frameCount || _strap == null) return;
            _simFrame = UnityEngine.Time.frameCount;
            _drop.Step(UnityEngine.Time.deltaTime);
            _strap.Draw(_drop.Pos, _drop.N, (SlingStyle)_style, _widthCm / 100f);
        }

        // Called every frame: keeps a drop running and hides a strap whose replay stopped.
        internal void Idle()
        {
            // Runs only in frames where Playback did not.
            if (_strap == null || LastFrame == UnityEngine.Time.frameCount) return;
            if (_drop != null)
            {
                // Same keep rule as in Playback, checked against the global playhead.
                if (_drop.Gun != null && _drop.Gun.gameObject.activeInHierarchy
                    && WorldPlayer.playHead >= _drop.Time - 0.05f)
                {
                    StepDrop();
                    return;
                }
                _drop = null;
            }
            // Without Playback for over 10 frames and not paused, the replay counts as stopped and
            // the strap is hidden; while paused it stays.
            if (!WorldPlayer.paused && UnityEngine.Time.frameCount - LastFrame > 10)
            {
                _strap.Hide();
                _shown = 0;
                return;
            }
            Watch(WorldPlayer.playHead);
        }

        /// <summary>
        /// Drops the hang and the renderer; Playback rebuilds both and re-registers the recorder.
        /// </summary>
        internal void Forget()
        {
            _drop = null;
            _strap?.Destroy();
            _strap = null;
            LastFrame = -100000;
        }

        internal void HangFrom(Transform gun, float playhead)
        {
            if (_shown < 2 || gun == null) return;
            // The followed gun reuses its stored ends; any other gun takes the currently drawn
            // ends in its local space.
            if (_gun == gun)
            {
                Hang(gun, _gunFront, _gunRear, playhead);
            }
            else
            {
                Hang(gun, gun.InverseTransformPoint(_buf[0]), gun.InverseTransformPoint(_buf[_shown - 1]), playhead);
            }
            SlingMod.Log.Msg($"Timeline: a dead clone dropped {gun.name}; its sling hangs from it now");
        }

        private void Hang(Transform gun, Vector3 frontLocal, Vector3 rearLocal, float playhead)
        {
            // Moves the drawn points so the front end meets the gun's front point; a shift that is
            // not finite or over 2 m (squared length 4) is ignored. Example: 0.5 m apart moves the
            // strap, 3 m leaves it in place.
            var shift = gun.TransformPoint(frontLocal) - _buf[0];
            if (!Selvetor.Safe.Finite(shift) || shift.sqrMagnitude > 4f) shift = Vector3.zero;
            // A copy, so later sampling into _buf does not change the drop's start points.
            var points = new Vector3[_shown];
            for (var i = 0; i < _shown; i++) points[i] = _buf[i] + shift;
            _drop = new StrapDrop(gun, frontLocal, rearLocal, points, _shown, playhead);
            // Stops following, so Watch and IsOn leave this strap alone while it hangs.
            _gun = null;
        }

        public override void OnPlaybackCompleted()
        {
            _drop = null;
            _strap?.Hide();
        }

        public override void OnHide(bool hide)
        {
            if (hide) _strap?.Hide();
        }

        public override int GetSize()
        {
            // 1 byte for style and 4 for width on top of the track's own ByteSize.
            return base.GetSize() + 1 + 4 + _track.ByteSize;
        }

        public override void WriteToStream(BinaryStream stream)
        {
            base.WriteToStream(stream);
            stream.WriteByte(_style);
            stream.WriteSingle(_widthCm);
            // Layout per frame: time, point count as one byte, then that many points.
            stream.WriteInt32(_track.FrameCount);
            for (var i = 0; i < _track.FrameCount; i++)
            {
                stream.WriteSingle(_track.Times[i]);
                var count = _track.Counts[i];
                stream.WriteByte(count);
                var start = _track.Starts[i];
                for (var j = 0; j < count; j++) stream.WriteVector3(_track.Points[start + j]);
            }
        }

        public override void ReadFromStream(BinaryStream stream)
        {
            base.ReadFromStream(stream);
            _style = stream.ReadByte();
            _widthCm = stream.ReadSingle();
            _track.Clear();
            var frames = stream.ReadInt32();
            // 255 is the largest count a byte can carry.
            var points = new Vector3[255];
            for (var i = 0; i < frames; i++)
            {
                var time = stream.ReadSingle();
                var count = stream.ReadByte();
                for (var j = 0; j < count; j++) points[j] = stream.ReadVector3();
                _track.Add(time, points, count);
            }
        }
    }
}
