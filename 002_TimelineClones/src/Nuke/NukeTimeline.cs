/*
 * Records nuke launches, the span during which the extraction anchor is out, and the Exfil state
 * into the timeline, then replays them as effects. Tick creates at most one AnchorRecorder per
 * recording, once Anchor is out and not marked Replayed. It also creates at most one NukeRecorder
 * per recording, once active is true. Both types are registered under ids 240 and 244 through
 * reflection on the serializer's private registry. AnchorRecorder keeps one position plus its
 * first and last capture times, and shows the anchor only inside that window. NukeRecorder keeps
 * launch events and a 20 Hz track of Exfil frames. On playback it drives countdown and detonation
 * effects and moves a ghost along that track.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Selvetor;
namespace Nuke;
internal static class NukeTimeline
{
    internal const byte RecorderId = 240;
    /// <summary>
    /// A separate id is needed so the anchor recorder deserializes as its own type.
    /// </summary>
    internal const byte AnchorId = 244;
    private static bool _wasRecording;
    private static NukeRecorder _current;
    private static AnchorRecorder _anchor;
    internal static void Register()
    {
        var registry = typeof(SerializableRegistry)
            .GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?
            .GetValue(null) as Dictionary<byte, Type>;
        if (registry != null)
        {
            registry[RecorderId] = typeof(NukeRecorder);
            registry[AnchorId] = typeof(AnchorRecorder);
        }
    }
    internal static void Tick(bool active)
    {
        if (!WorldPlayer.recording)
        {
            // When recording stops, both recorders are forgotten, so the next recording gets fresh
            // ones.
            _current = null;
            _anchor = null;
            _wasRecording = false;
            return;
        }
        if (!_wasRecording)
        {
            _current = null;
            _anchor = null;
        }
        _wasRecording = true;
        // Uses the same guard as AnchorRecorder.Capture, so no anchor recorder is created while
        // Anchor.Replayed is set.
        if (_anchor == null && Anchor.Out && !Anchor.Replayed)
        {
            var p = TimelineMainClass.timelineHolder != null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            if (p != null)
            {
                Register();
                _anchor = new AnchorRecorder();
                _anchor.OnInitializedRecording(null);
                _anchor.recording = true;
                _anchor.initTime = WorldPlayer.playHead;
                p.AddRecorderToRecord(_anchor);
            }
        }
        // The nuke recorder is created independently of the anchor, on the first tick where active
        // is true.
        if (_current != null || !active)
        {
            return;
        }
        var player = TimelineMainClass.timelineHolder != null
            ? TimelineMainClass.timelineHolder.worldPlayer
            : WorldPlayer.Instance;
        if (player == null)
        {
            return;
        }
        Register();
        var rec = new NukeRecorder();
        rec.OnInitializedRecording(null);
        rec.recording = true;
        rec.initTime = WorldPlayer.playHead;
        player.AddRecorderToRecord(rec);
        _current = rec;
    }
}
public class AnchorRecorder : ObjectRecorder
{
    private Vector3 _at;
    /// <summary>
    /// Starting at MaxValue/MinValue gives an empty window when nothing is captured. In that case
    /// Playback's range test is false and the anchor stays hidden.
    /// </summary>
    private float _from = float.MaxValue;
    private float _to = float.MinValue;
    public override byte SerializeableID => NukeTimeline.AnchorId;
    public override string GetName()
    {
        return "Extraction Anchor";
    }
    public override void OnInitializedRecording(UnityEngine.Object obj)
    {
        _from = float.MaxValue;
        _to = float.MinValue;
    }
    public override void Capture(float time)
    {
        if (!Anchor.Out || Anchor.Replayed)
        {
            return;
        }
        // Only the latest position is kept, so the whole span replays at one spot.
        _at = Anchor.Pos;
        if (time < _from)
        {
            _from = time;
        }
        _to = time;
    }
    public override void OnRecordingCompleted()
    {
    }
    public override void OnInitializedPlayback()
    {
    }
    public override void Playback(float time)
    {
        // The anchor is shown only while the playhead lies inside the captured window. It is
        // hidden outside it, and again on completion or hide.
        Anchor.Replay(time >= _from && time <= _to, _at);
    }
    public override void OnPlaybackCompleted()
    {
        Anchor.Replay(false, _at);
    }
    public override void OnHide(bool hide)
    {
        if (hide)
        {
            Anchor.Replay(false, _at);
        }
    }
    public override int GetSize()
    {
        // 12 bytes for the Vector3 and 8 for the two floats.
        return base.GetSize() + 12 + 8;
    }
    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteVector3(_at);
        s.WriteSingle(_from);
        s.WriteSingle(_to);
    }
    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        _at = s.ReadVector3();
        _from = s.ReadSingle();
        _to = s.ReadSingle();
    }
}
public class NukeRecorder : ObjectRecorder
{
    /// <summary>
    /// Each entry is (blast time, position, radius), where blast time is the capture time plus the
    /// delay reported at launch.
    /// </summary>
    private readonly List<(float time, Vector3 at, float radius)> _nukes
        = new List<(float, Vector3, float)>();
    /// <summary>
    /// These five lists are parallel: index i in each describes the same sampled frame.
    /// </summary>
    private readonly List<float> _t = new List<float>();
    private readonly List<Vector3> _pos = new List<Vector3>();
    private readonly List<Vector3> _end = new List<Vector3>();
    private readonly List<Quaternion> _rot = new List<Quaternion>();
    private readonly List<byte> _on = new List<byte>();
    private float _lastCapture = float.MinValue;
    /// <summary>
    /// The last launch id already logged, so each launch is recorded once.
    /// </summary>
    private int _lastLaunch = -1;
    private float _lastPlay;
    /// <summary>
    /// The nuke index whose countdown effect is currently armed, or -1 if none is armed.
    /// </summary>
    private int _armedFor = -1;
    /// <summary>
    /// Nuke indexes that have already detonated during this playback, so a detonation is not
    /// repeated every frame.
    /// </summary>
    private readonly HashSet<int> _blown = new HashSet<int>();
    private NukeGhost _ghost;
    public override byte SerializeableID => NukeTimeline.RecorderId;
    public override string GetName()
    {
        return "Nuke";
    }
    public override void OnInitializedRecording(UnityEngine.Object obj)
    {
        _nukes.Clear();
        _t.Clear();
        _pos.Clear();
        _end.Clear();
        _rot.Clear();
        _on.Clear();
        // If a nuke is already armed when recording starts, this stores one less than LaunchId so
        // the first Capture logs it. For example, LaunchId 5 gives 4 if armed and 5 if not.
        _lastLaunch = NukeMod.LaunchId - (NukeMod.Armed(out _, out _, out _) ? 1 : 0);
    }
    public override void Capture(float time)
    {
        Vector3 nuke;
        float delay;
        float radius;
        // A new launch id while armed logs exactly one event, then _lastLaunch suppresses it on
        // later captures.
        if (NukeMod.LaunchId != _lastLaunch && NukeMod.Armed(out nuke, out delay, out radius))
        {
            _lastLaunch = NukeMod.LaunchId;
            _nukes.Add((time + delay, nuke, radius));
        }
        if (time - _lastCapture < 0.05f)
        {
            return; // Same 20 Hz as the movement log
        }
        _lastCapture = time;
        bool on;
        Vector3 p;
        Quaternion q;
        Vector3 e;on = Exfil.State(out p, out q, out e);
        // Frames are kept while on, plus the one off frame that ends each on run. For example, the
        // sequence on, on, off, off stores three frames, the last one marking where the run
        // stopped.
        if (!on && (_on.Count == 0 || _on[_on.Count - 1] == 0))
        {
            return;
        }
        _t.Add(time);
        _pos.Add(p);
        _rot.Add(q);
        _end.Add(e);
        _on.Add(on ? (byte)1 : (byte)0);
    }
    public override void OnRecordingCompleted()
    {
    }
    public override void OnInitializedPlayback()
    {
        if (_ghost == null)
        {
            _ghost = new NukeGhost();
        }
        _blown.Clear();
        _armedFor = -1;
    }
    public override void Playback(float time)
    {
        if (_ghost == null)
        {
            OnInitializedPlayback();
        }
        // step is the frame delta capped at 0.1 s for the ghost update. A move over 0.5 s counts
        // as a jump, such as a scrub.
        float step = Mathf.Clamp(Mathf.Abs(time - _lastPlay), 0f, 0.1f);
        bool jump = Mathf.Abs(time - _lastPlay) > 0.5f;
        _lastPlay = time;
        for (int i = 0; i < _nukes.Count; i++)
        {
            var (blastTime, pos, radius) = _nukes[i];
            float left = blastTime - time;
            // This is the six seconds before blast: the nuke is armed once per index and the
            // countdown updates every frame. Removing it from _blown lets a scrub back into the
            // countdown detonate again.
            if (left > 0f && left <= 6f)
            {
                if (_armedFor != i)
                {
                    NukeFx.Arm(pos);
                    _armedFor = i;
                }
                _blown.Remove(i);
                NukeFx.Countdown(left);
            }
            else if (left <= 0f && left > -1.5f && !_blown.Contains(i))
            {
                // Detonation fires once within 1.5 s after blast time. A scrub that jumps past
                // that window skips it.
                _blown.Add(i);
                _armedFor = -1;
                NukeFx.Detonate(pos, radius, !NukeMod.Online);
            }
            else if (left > 6f)
            {
                // Scrubbed back before it: let the next run go off again.
                _blown.Remove(i);
                if (_armedFor == i)
                {
                    NukeFx.ClearArmed();
                    _armedFor = -1;
                }
            }
        }
        // Hides the ghost before the first frame, on an off frame, or when the next frame is over
        // 0.5 s later.
        int j = Frame(time);
        if (j < 0 || _on[j] == 0 || (j + 1 < _t.Count && _t[j + 1] - _t[j] > 0.5f))
        {
            _ghost.Hide();
            return;
        }
        // With frames at 1.00 and 1.05 and time 1.02, f is 0.4. At the last frame j2 equals j, so
        // f stays 0.
        int j2 = Math.Min(j + 1, _t.Count - 1);
        float f = j2 > j && _t[j2] > _t[j]
            ? Mathf.Clamp01((time - _t[j]) / (_t[j2] - _t[j]))
            : 0f;
        // If the next frame is the off marker, the ghost holds at j instead of moving toward where
        // Exfil stopped.
        if (_on[j2] == 0)
        {
            f = 0f;
        }
        _ghost.Set(
            Vector3.Lerp(_pos[j], _pos[j2], f),
            Quaternion.Slerp(_rot[j], _rot[j2], f),
            Vector3.Lerp(_end[j], _end[j2], f),
            jump);
        _ghost.Update(step);
    }
    private int Frame(float time)
    {
        // The last frame at or before `time`.
        int lo = 0;
        int hi = _t.Count - 1;
        // Assumes _t is ascending, which holds because Capture appends increasing times. Returns
        // -1 when the list is empty or time is before the first frame.
        int found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (_t[mid] <= time)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return found;
    }
    public override void OnPlaybackCompleted()
    {
        _ghost?.Hide();
        _armedFor = -1;
        // _blown deliberately persists: being scrubbed past the end isn't a restart.
    }
    public override void OnHide(bool hide)
    {
        if (hide)
        {
            _ghost?.Hide();
        }
    }
    public override int GetSize()
    {
        // 4 for the nuke count and 20 per nuke, then 4 for the frame count and 45 per frame (time,
        // position, quaternion, end, flag), in the same order as WriteToStream.
        return base.GetSize() + 4 + _nukes.Count * (4 + 12 + 4) + 4 + _t.Count * (4 + 12 + 16 + 12 + 1);
    }
    public override void WriteToStream(BinaryStream stream)
    {
        base.WriteToStream(stream);
        stream.WriteInt32(_nukes.Count);
        foreach (var (blastTime, nuke, radius) in _nukes)
        {
            stream.WriteSingle(blastTime);
            stream.WriteVector3(nuke);
            stream.WriteSingle(radius);
        }
        stream.WriteInt32(_t.Count);
        for (int i = 0; i < _t.Count; i++)
        {
            stream.WriteSingle(_t[i]);
            stream.WriteVector3(_pos[i]);
            var rot = _rot[i];
            stream.WriteSingle(rot.x);
            stream.WriteSingle(rot.y);
            stream.WriteSingle(rot.z);
            stream.WriteSingle(rot.w);
            stream.WriteVector3(_end[i]);
            stream.WriteByte(_on[i]);
        }
    }
    public override void ReadFromStream(BinaryStream stream)
    {
        base.ReadFromStream(stream);
        _nukes.Clear();
        int count = stream.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            float blastTime = stream.ReadSingle();
            var nuke = stream.ReadVector3();
            // C# evaluates arguments left to right, so radius is read after the position, as it
            // was written.
            _nukes.Add((blastTime, nuke, stream.ReadSingle()));
        }
        _t.Clear();
        _pos.Clear();
        _end.Clear();
        _rot.Clear();
        _on.Clear();
        int n = stream.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            _t.Add(stream.ReadSingle());
            _pos.Add(stream.ReadVector3());
            // Reads x, y, z, w in the order WriteToStream wrote them.
            _rot.Add(new Quaternion(stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle(), stream.ReadSingle()));
            _end.Add(stream.ReadVector3());
            _on.Add(stream.ReadByte());
        }
    }
}
