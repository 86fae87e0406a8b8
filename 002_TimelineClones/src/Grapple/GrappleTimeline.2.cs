/*
 * Records the rope the launcher shows as timed point lists, and plays it back as a drawn rope, a
 * climbable polyline and a hook model. GrappleTimeline.Tick runs each tick. The first tick of a
 * recording that sees a rope attaches one GrappleRopeRecorder to the active WorldPlayer. That
 * recorder samples GrappleMod.Snapshot into a PolyTrack at up to 30 frames a second, and it also
 * stores empty frames while no rope is up. Playback samples the track back into the same scratch
 * buffer, and the stream methods store a color byte followed by each frame's time, point count and
 * points.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Timeline;
using UnityEngine;

namespace Grapple;

// Timeline integration. Recorder id 232. It records the rope the launcher draws and
// replays it together with a hook model; the replayed rope can be climbed.
internal static class GrappleTimeline
{
    internal const byte RecorderId = 232;
    static bool _wasRecording;
    static GrappleRopeRecorder _current;

    internal static void Register()
    {
        // The registry field is private, so it is reached by reflection. If the field is missing
        // or has another type, reg is null and nothing is registered. Assigning by index makes
        // repeat calls harmless.
        var reg = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
            BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) as Dictionary<byte, Type>;
        if (reg != null) reg[RecorderId] = typeof(GrappleRopeRecorder);
    }

    // Called every tick: start a recorder after recording begins with a rope
    // up, and drop the reference the moment recording stops so a later one isn't added
    // to a WorldPlayer that is gone.
    internal static void Tick(bool ropeActive)
    {
        if (!WorldPlayer.recording) { _current = null; _wasRecording = false; return; }
        // A new recording session (recording true after being false) forgets the recorder from the
        // previous session, so a fresh one gets created.
        if (!_wasRecording) _current = null;
        _wasRecording = true;
        // The recorder is only created once a rope is up. It then stays attached for the rest of
        // the session, even after the rope goes away.
        if (_current == null && ropeActive)
        {
            var wp = TimelineMainClass.timelineHolder != null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            if (wp == null) return;
            Register();
            var r = new GrappleRopeRecorder();
            // Init clears the track. The recorder is then marked as recording and stamped with the
            // current playhead before it is handed to the WorldPlayer.
            r.OnInitializedRecording(null);
            r.recording = true;
            r.initTime = WorldPlayer.playHead;
            wp.AddRecorderToRecord(r);
            _current = r;
        }
    }
}

public class GrappleRopeRecorder : ObjectRecorder
{
    public override byte SerializeableID => GrappleTimeline.RecorderId;
    public override string GetName() => "Grapple Rope";

    readonly PolyTrack _track = new PolyTrack();
    readonly Vector3[] _buf = new Vector3[26];
    float _lastCapture = float.MinValue;
    RopeRenderer _rope;
    Transform _hook;
    GameObject _hookRoot;
    byte _color;
    readonly PolylineRope _climb = new(26);

    public override void OnInitializedRecording(UnityEngine.Object obj) => _track.Clear();

    public override void Capture(float time)
    {
        // At most one capture per 1/30 s. With the last capture at 1.00, a call at 1.02 is skipped
        // and one at 1.04 is kept. _lastCapture starts at float.MinValue, so the first call always
        // passes.
        if (time - _lastCapture < 1f / 30) return;
        _lastCapture = time;
        int n = GrappleMod.Snapshot(_buf);
        // One color is kept for the whole recording: whichever was current at the last capture
        // that had a rope up.
        if (n >= 2) _color = (byte)GrappleMod.CurrentColor;
        // Fewer than two points is stored as an empty frame, which playback reads as no rope.
        _track.Add(time, _buf, n >= 2 ? n : 0);
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback()
    {
        if (_rope == null) { _rope = new RopeRenderer(); _rope.Create("Timeline_GrappleRope"); }
        if (_hookRoot == null)
        {   // a replica of the launcher's hook
            _hookRoot = new GameObject("Timeline_GrappleHook");
            _hook = GrappleVisuals.BuildHook(_hookRoot.transform);
        }
    }

    public override void Playback(float time)
    {
        if (_rope == null) OnInitializedPlayback();
        int n = _track.Sample(time, _buf);
        // An empty sample hides everything, including taking the rope out of the climb registry.
        if (n < 2) { Hide(); return; }
        _rope.SetColor((RopeColor)_color);
        _rope.Draw(_buf, n);
        _climb.Set(_buf, n);
        _climb.Visible = true;
        ClimbRegistry.Add(_climb);   // the replayed rope can be climbed
        _hookRoot.SetActive(true);
        _hook.position = _buf[0];
        // The direction runs from the far end to point 0, where the hook sits. A near-zero length
        // keeps the previous rotation instead of calling LookRotation with a zero vector.
        var dir = _buf[0] - _buf[n - 1];   // the hook points along the rope it trails
        if (dir.sqrMagnitude > 1e-6f) _hook.rotation = Quaternion.LookRotation(dir);
    }

    public override void OnPlaybackCompleted() => Hide();

    public override void OnHide(bool hide)
    {
        if (hide) Hide();
    }

    void Hide()
    {
        _climb.Visible = false;
        ClimbRegistry.Remove(_climb);
        _rope?.Hide();
        if (_hookRoot != null) _hookRoot.SetActive(false);
    }

    /// <summary>
    /// The extra byte is the color; the size of the frame data comes from PolyTrack.ByteSize.
    /// </summary>
    public override int GetSize() => base.GetSize() + 1 + _track.ByteSize;

    public override void WriteToStream(BinaryStream stream)
    {
        base.WriteToStream(stream);
        stream.WriteByte(_color);
        stream.WriteInt32(_track.FrameCount);
        for (int i = 0; i < _track.FrameCount; i++)
        {
            stream.WriteSingle(_track.Times[i]);
            // Counts are written as one byte, so a frame holds at most 255 points. Starts gives
            // the offset of each frame's run in the flat Points array.
            byte n = _track.Counts[i];
            stream.WriteByte(n);
            int s = _track.Starts[i];
            for (int j = 0; j < n; j++) stream.WriteVector3(_track.Points[s + j]);
        }
    }

    public override void ReadFromStream(BinaryStream stream)
    {
        base.ReadFromStream(stream);
        _color = stream.ReadByte();
        _track.Clear();
        int count = stream.ReadInt32();
        // 255 matches the largest count a byte can hold, so any stored frame fits in this buffer.
        var buf = new Vector3[255];
        for (int i = 0; i < count; i++)
        {
            float t = stream.ReadSingle();
            byte n = stream.ReadByte();
            for (int j = 0; j < n; j++) buf[j] = stream.ReadVector3();
            _track.Add(t, buf, n);
        }
    }
}
