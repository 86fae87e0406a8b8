/*
 * Drone replays for the timeline mod. DroneTimeline puts DroneRecorder into the timeline's private
 * recorder registry by reflection. Tick adds one recorder to the world player per recording, once
 * the drone is out, and OnExplosion forwards blasts to it. DroneRecorder stores frames at 30 Hz
 * plus explosions and writes both to the saved clip. On playback it finds the frame for the
 * playhead by binary search and moves a private drone model and sound, hiding them when the drone
 * is absent.
 */
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace FpvDrone;

/// Drone replays, kept in this mod so the timeline mod needs no drone code.
/// The recorder is registered with the timeline by reflection; DroneMod calls
/// Tick() every frame with whether the local drone is out. Capture stores
/// where the drone is; playback shows a drone model with its props and a
/// sound driven by the recorded throttle.
internal static class DroneTimeline
{
    /// <summary>
    /// Register files the type under this key and SerializeableID returns it, so a saved clip reads
    /// back as a DroneRecorder.
    /// </summary>
    internal const byte RecorderId = 231;
    private static bool _wasRecording;
    private static DroneRecorder _current;

    internal static void Register()
    {
        // If the private field is missing or has another type, reg is null and registration is
        // skipped without error.
        var reg = typeof(Timeline.Serialization.Registry.SerializableRegistry)
            .GetField("recorderTypeRegistry", BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) as System.Collections.Generic.Dictionary<byte, System.Type>;
        if (reg != null) reg[RecorderId] = typeof(DroneRecorder);
    }

    internal static void Tick(bool droneOut)
    {
        if (!Timeline.WorldRecording.WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
            return;
        }
        // On the first recording frame this clears the old recorder, so each recording gets its
        // own recorder and track.
        if (!_wasRecording) _current = null; // fresh recording, fresh track
        _wasRecording = true;
        if (_current == null && droneOut)
        {
            // Prefers the holder's world player and falls back to the static instance; if neither
            // exists, nothing is created and the next Tick tries again.
            var wp = Timeline.TimelineMainClass.timelineHolder is not null
                     ? Timeline.TimelineMainClass.timelineHolder.worldPlayer
                     : Timeline.WorldRecording.WorldPlayer.Instance;
            if (wp == null) return;
            // Setting the dictionary entry again is harmless, so calling this for every new
            // recorder is fine.
            Register();
            var r = new DroneRecorder();
            r.OnInitializedRecording(null);
            r.recording = true;
            r.initTime = Timeline.WorldRecording.WorldPlayer.playHead;
            wp.AddRecorderToRecord(r);
            _current = r;
        }
    }

    internal static void OnExplosion(DroneType type, WarBlast blast, Vector3 pos)
    {
        // Explosions before a recorder exists, or outside a recording, are dropped.
        if (_current != null && Timeline.WorldRecording.WorldPlayer.recording)
            _current.AddExplosion(Timeline.WorldRecording.WorldPlayer.playHead, type, blast, pos);
    }
}

/// One drone's whole recording (30 Hz, interpolated on playback): the
/// explosions, then frames of presence, motors, kind, size, throttle, pos,
/// rot. A run of absent frames is stored only once. Playback builds the
/// drone model and sound only while the drone is present in the clip.
public class DroneRecorder : Timeline.WorldRecording.Recorders.ObjectRecorder
{
    private readonly List<Frame> _frames = new();
    private readonly List<Boom> _booms = new();
    private float _lastCapture = float.MinValue;
    private float _lastPlayback = float.MinValue;
    private byte _visualType = 255;

    public override byte SerializeableID => DroneTimeline.RecorderId;
    public override string GetName() => "FPV Drone";
    public override void OnInitializedRecording(UnityEngine.Object obj) { _frames.Clear(); _booms.Clear(); }

    public override void Capture(float time)
    {
        // Keeps the capture rate at 30 Hz or lower: after a capture at 1.00, calls before about
        // 1.033 are skipped. The float.MinValue start lets the first call through.
        if (time - _lastCapture < 1f / 30f) return;
        _lastCapture = time;
        var f = new Frame { Time = time };
        if (DroneMod.TryGetLocalDrone(out var d) && d.Go != null)
        {
            f.Present = true;
            f.Motors = d.MotorsOn;
            f.Type = (byte)d.Type;
            f.Size = d.Size;
            f.Throttle = d.Throttle01;
            f.Pos = d.Go.transform.position;
            f.Rot = d.Go.transform.rotation;
        }
        // Only the first frame of an absent run is kept. Sample lands on it for every time until
        // the next present frame, so the gap still reads as absent.
        if (!f.Present && _frames.Count > 0 && !_frames[_frames.Count - 1].Present)
            return; // still absent: no need to store every frame of it
        _frames.Add(f);
    }

    internal void AddExplosion(float time, DroneType type, WarBlast blast, Vector3 pos)
    {
        _booms.Add(new Boom { Time = time, Type = (byte)type, Blast = (byte)blast, Pos = pos });
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback() { _lastPlayback = float.MinValue; }

    public override void Playback(float time)
    {
        // A backwards seek resets the marker. Explosions only fire for times in (last, now] during
        // continuous forward play, and never on the first call after a reset or start.
        if (time < _lastPlayback) _lastPlayback = float.MinValue;
        foreach (var b in _booms)
            if (b.Time > _lastPlayback && b.Time <= time && _lastPlayback != float.MinValue)
                Explosions.Spawn((DroneType)b.Type, (WarBlast)b.Blast, b.Pos);
        // Frame delta for the prop spin, 0 on the first call so the props do not jump.
        float dt = _lastPlayback == float.MinValue ? 0f : Mathf.Max(0f, time - _lastPlayback);
        _lastPlayback = time;
        if (!Sample(time, out var frame) || !frame.Present)
        {
            HideVisual();
            return;
        }
        EnsureVisual(frame.Type, frame.Size);
        _visual.SetActive(true);
        _visual.transform.SetPositionAndRotation(frame.Pos, frame.Rot);
        // Props turn at 15% throttle or more whenever the motors are on, so they visibly spin even
        // at idle.
        if (frame.Motors) _model.SpinProps(Mathf.Max(frame.Throttle, 0.15f), dt);
        DroneAudio.Drive(_audio, frame.Throttle, frame.Motors, DroneMod.Volume.Value);
    }

    private bool Sample(float t, out Frame result)
    {
        result = default;
        int n = _frames.Count;
        // Binary search for the last frame with Time <= t. With frames at 0, 0.033 and 0.067 and t
        // = 0.05, lo ends at 1.
        if (n == 0 || t < _frames[0].Time) return false;
        int lo = 0, hi = n - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_frames[mid].Time <= t) lo = mid; else hi = mid - 1;
        }
        var a = _frames[lo];
        // Past the last frame the drone is kept for 0.25 s, then treated as gone.
        if (lo == n - 1 && t - a.Time > 0.25f) return false; // past the end: gone
        // Interpolates only between two present frames; beside an absent frame the values are held
        // as stored.
        if (lo + 1 < n && a.Present && _frames[lo + 1].Present)
        {
            var b = _frames[lo + 1];
            float f = Mathf.InverseLerp(a.Time, b.Time, t);
            a.Pos = Vector3.Lerp(a.Pos, b.Pos, f);
            a.Rot = Quaternion.Slerp(a.Rot, b.Rot, f);
            a.Throttle = Mathf.Lerp(a.Throttle, b.Throttle, f);
        }
        result = a;
        return true;
    }

    // ---- playback visual: a small private drone, lives only inside clips ----
    private GameObject _visual;
    private FpvDrone.DroneModel _model;
    private AudioSource _audio;
    private float _visualSize;

    private void EnsureVisual(byte type, float size)
    {
        // Rebuilds only when the kind or size changes, destroying the old model first.
        if (_visual != null && _visualType == type && Mathf.Approximately(_visualSize, size)) return;
        if (_visual != null) UnityEngine.Object.Destroy(_visual);
        _visual = new GameObject("Timeline_FpvDrone");
        _model = FpvDrone.DroneModel.Build((FpvDrone.DroneType)type, _visual.transform, size);
        // Missiles get the rocket sound.
        _audio = DroneAudio.Attach(_visual, type == (byte)FpvDrone.DroneType.Missile);
        _visualType = type;
        _visualSize = size;
    }

    private void HideVisual()
    {
        if (_visual != null)
        {
            _visual.SetActive(false);
            if (_audio != null) _audio.volume = 0f;
        }
    }

    public override void OnPlaybackCompleted() { HideVisual(); }
    public override void OnHide(bool hide) { if (hide) HideVisual(); }

    /// <summary>
    /// 8 bytes cover the two counts. Each frame is 43 bytes (4 time, 1+1 bools, 1 type, 4 size, 4
    /// throttle, 12 pos, 16 rot), and each boom is 18 (4+1+1+12). These figures count each bool as
    /// one byte.
    /// </summary>
    public override int GetSize() => base.GetSize() + 8 + _frames.Count * 43 + _booms.Count * 18;

    public override void WriteToStream(Timeline.Serialization.Binary.BinaryStream s)
    {
        base.WriteToStream(s);
        // Field order here must match ReadFromStream exactly: frames first, then booms.
        s.WriteInt32(_frames.Count);
        foreach (var f in _frames)
        {
            s.WriteSingle(f.Time);
            s.WriteBool(f.Present);
            s.WriteBool(f.Motors);
            s.WriteByte(f.Type);
            s.WriteSingle(f.Size);
            s.WriteSingle(f.Throttle);
            s.WriteVector3(f.Pos);
            s.WriteQuaternion(f.Rot);
        }
        s.WriteInt32(_booms.Count);
        foreach (var b in _booms)
        {
            s.WriteSingle(b.Time);
            s.WriteByte(b.Type);
            s.WriteByte(b.Blast);
            s.WriteVector3(b.Pos);
        }
    }

    public override void ReadFromStream(Timeline.Serialization.Binary.BinaryStream s)
    {
        base.ReadFromStream(s);
        // Clears the lists first, so loading the same recorder again replaces the data instead of
        // appending to it.
        _frames.Clear();
        _booms.Clear();
        int n = s.ReadInt32();
        for (int i = 0; i < n; i++)
            _frames.Add(new Frame
            {
                Time = s.ReadSingle(), Present = s.ReadBool(), Motors = s.ReadBool(),
                Type = s.ReadByte(), Size = s.ReadSingle(), Throttle = s.ReadSingle(),
                Pos = s.ReadVector3(), Rot = s.ReadQuaternion()
            });
        int nb = s.ReadInt32();
        for (int i = 0; i < nb; i++)
            _booms.Add(new Boom { Time = s.ReadSingle(), Type = s.ReadByte(), Blast = s.ReadByte(), Pos = s.ReadVector3() });
    }

    private struct Boom { public float Time; public byte Type, Blast; public Vector3 Pos; }
    private struct Frame
    {
        public float Time;
        public bool Present, Motors;
        public byte Type;
        public float Size, Throttle;
        public Vector3 Pos;
        public Quaternion Rot;
    }
}
