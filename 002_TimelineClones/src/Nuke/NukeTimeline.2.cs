/*
 * Records nuke launches and a sampled pose from Exfil.State during a world recording, then replays
 * them as arm, countdown and detonation effects plus a ghost. NukeTimeline.Tick is called with
 * whether the mod is active and adds one NukeRecorder per recording. The recorder stores each
 * launch as blast time, spot and radius. It keeps the pose samples in five parallel lists that
 * share one index. Playback first checks every launch against the play head to drive the effects,
 * then binary-searches the samples to place and interpolate the ghost.
 */
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace Nuke;

internal static class NukeTimeline
{
    /// <summary>
    /// The byte this recorder is registered and serialized under.
    /// </summary>
    internal const byte RecorderId = 240;

    private static bool _wasRecording;
    private static NukeRecorder? _current;

    internal static void Register()
    {
        var registry =
            typeof(SerializableRegistry)
                .GetField("recorderTypeRegistry",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static)
                ?.GetValue(null) as Dictionary<byte, Type>;
        if (registry is not null)
            registry[RecorderId] = typeof(NukeRecorder);
    }

    /// <summary>
    /// Outside a recording the state resets. Inside one, a recorder is created on the first tick
    /// where active is true and a world player exists, and only once per recording.
    /// </summary>
    internal static void Tick(bool active)
    {
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
            return;
        }
        if (!_wasRecording) _current = null;
        _wasRecording = true;
        if (_current is not null || !active) return;

        var player = TimelineMainClass.timelineHolder is not null
            ? TimelineMainClass.timelineHolder.worldPlayer
            : WorldPlayer.Instance;
        if (player is null) return;

        Register();
        var r = new NukeRecorder();
        r.OnInitializedRecording(null);
        r.recording = true;
        r.initTime = WorldPlayer.playHead;
        player.AddRecorderToRecord(r);
        _current = r;
    }
}

/// <summary>The thrower's hand at 20Hz plus each throw, so a shared take shows
/// the warhead coming down and the flash where they dropped it.</summary>
public class NukeRecorder : ObjectRecorder
{
    /// <summary>
    /// Each throw stores its blast time (throw time plus fuse), where it lands and the blast radius.
    /// </summary>
    private readonly List<(float T, UnityEngine.Vector3 Spot, float Radius)> _nukes = [];
    private readonly List<float> _t = [];
    private readonly List<Vector3> _pos = [];
    private readonly List<Vector3> _end = [];
    private readonly List<Quaternion> _rot = [];
    private readonly List<byte> _on = [];
    /// <summary>
    /// Starts far below any play head, so the first Capture always takes a sample.
    /// </summary>
    private float _lastCapture = -3.4e38f;
    /// <summary>
    /// LaunchId of the last launch recorded. A different current id while the nuke is armed counts
    /// as a new launch.
    /// </summary>
    private int _lastLaunch = -1;
    /// <summary>
    /// Index of the launch whose arm effect is showing, or -1 for none.
    /// </summary>
    private int _armedFor = -1;
    /// <summary>
    /// Launches whose detonation has already fired, so each one fires once per pass through its
    /// window.
    /// </summary>
    private readonly HashSet<int> _blown = [];
    private NukeGhost? _ghost;
    /// <summary>
    /// Play head of the previous Playback call, used for the step size and for detecting jumps.
    /// </summary>
    private float _lastPlay;

    public override byte SerializeableID => NukeTimeline.RecorderId;

    public override string GetName() => "Nuke";

    public override void OnInitializedRecording(UnityEngine.Object? obj)
    {
        _nukes.Clear();
        _t.Clear();
        _pos.Clear();
        _end.Clear();
        _rot.Clear();
        _on.Clear();
        // If a nuke is already armed when recording starts, the baseline is set one below the
        // current id so the first Capture records it. For example, LaunchId 5 while armed gives 4.
        _lastLaunch = NukeMod.LaunchId - (NukeMod.Armed(out _, out _, out _) ? 1 : 0);
    }

    public override void Capture(float time)
    {
        if (NukeMod.LaunchId != _lastLaunch && NukeMod.Armed(out var spot, out var fuse, out var radius))
        {
            _lastLaunch = NukeMod.LaunchId;
            // The stored time is the blast, not the throw: a throw at 10 s with a 3 s fuse stores
            // 13.
            _nukes.Add((time + fuse, spot, radius));
        }
        // Samples are limited to CaptureRate per second, so a rate of 20 allows one per 0.05 s.
        // Launch detection above still runs on every call.
        if (time - _lastCapture < 1f / NukeMod.CaptureRate) return;
        _lastCapture = time;
        bool ok = Exfil.State(out var head, out var rot, out var end);
        if (!ok)
        {
            // When no pose is available, one off sample is kept after an on sample to close the
            // segment. Further off samples are skipped until the pose returns.
            if (_on.Count == 0 || _on[^1] == 0) return;
        }
        _t.Add(time);
        _pos.Add(head);
        _rot.Add(rot);
        _end.Add(end);
        _on.Add((byte)(ok ? 1 : 0));
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback()
    {
        _ghost ??= new NukeGhost();
        _blown.Clear();
        _armedFor = -1;
    }

    public override void Playback(float time)
    {
        if (_ghost is null) OnInitializedPlayback();
        // dt is capped at 0.1 s for the ghost update. A step larger than 0.5 s, such as a scrub,
        // is flagged as a jump.
        float dt = Mathf.Clamp(Mathf.Abs(time - _lastPlay), 0f, 0.1f);
        bool jump = Mathf.Abs(time - _lastPlay) > 0.5f;
        _lastPlay = time;

        for (int i = 0; i < _nukes.Count; i++)
        {
            var (blast, spot, radius) = _nukes[i];
            float left = blast - time;
            // left is the time to the blast in seconds. In (0, 6] the arm effect and countdown
            // show, and in (-1.5, 0] the detonation fires once. Above 6 this launch's arm effect
            // is cleared. Below -1.5 nothing happens and _blown keeps the index, so only moving
            // back before the blast lets it fire again.
            if (left is > 0f and <= 6f)
            {
                if (_armedFor != i) { NukeFx.Arm(spot); _armedFor = i; }
                _blown.Remove(i);
                NukeFx.Countdown(left);
            }
            else if (left is <= 0f and > -1.5f)
            {
                if (_blown.Add(i))
                {
                    _armedFor = -1;
                    NukeFx.Detonate(spot, radius, !NukeMod.Online);
                }
            }
            else if (left > 6f)
            {
                _blown.Remove(i);
                if (_armedFor == i) { NukeFx.ClearArmed(); _armedFor = -1; }
            }
        }

        int n = Frame(time);
        // The ghost hides before the first sample, on an off sample, or when the gap to the next
        // sample is more than 0.5 s.
        if (n < 0 || _on[n] == 0 || n + 1 < _t.Count && _t[n + 1] - _t[n] > 0.5f)
        {
            _ghost!.Hide();
            return;
        }
        int m = Math.Min(n + 1, _t.Count - 1);
        // k is the fraction of the way from sample n to the next one. Samples at 1.00 and 1.05
        // with time 1.02 give 0.4. On the last sample m equals n and k is 0.
        float k = m > n && _t[m] > _t[n] ? Mathf.Clamp01((time - _t[n]) / (_t[m] - _t[n])) : 0f;
        // If the next sample is off, the pose holds at sample n rather than blending toward it.
        if (_on[m] == 0) k = 0f;
        _ghost!.Set(Vector3.Lerp(_pos[n], _pos[m], k), Quaternion.Slerp(_rot[n], _rot[m], k),
            Vector3.Lerp(_end[n], _end[m], k), jump);
        _ghost.Update(dt);
    }

    /// <summary>
    /// Binary search for the last sample at or before time. It returns -1 when there are no samples
    /// or time comes before all of them.
    /// </summary>
    int Frame(float time)
    {
        int lo = 0, hi = _t.Count - 1, n = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (_t[mid] <= time) { n = mid; lo = mid + 1; } else hi = mid - 1;
        }
        return n;
    }

    public override void OnPlaybackCompleted()
    {
        _ghost?.Hide();
        _armedFor = -1;
    }

    public override void OnHide(bool hide)
    {
        if (hide) _ghost?.Hide();
    }

    /// <summary>
    /// The size is 4 for the launch count plus 20 per launch (blast, spot, radius), then 4 for the
    /// sample count plus 45 per sample (time 4, position 12, rotation 16, end 12, flag 1).
    /// </summary>
    public override int GetSize() =>
        base.GetSize() + 4 + _nukes.Count * 20 + 4 + _t.Count * 45;

    /// <summary>
    /// Launches come first, then samples. ReadFromStream reads them back in the same order and
    /// field layout.
    /// </summary>
    public override void WriteToStream(BinaryStream stream)
    {
        base.WriteToStream(stream);
        stream.WriteInt32(_nukes.Count);
        foreach (var (blast, spot, radius) in _nukes)
        {
            stream.WriteSingle(blast);
            stream.WriteVector3(spot);
            stream.WriteSingle(radius);
        }
        stream.WriteInt32(_t.Count);
        for (int i = 0; i < _t.Count; i++)
        {
            stream.WriteSingle(_t[i]);
            stream.WriteVector3(_pos[i]);
            var r = _rot[i];
            stream.WriteSingle(r.x);
            stream.WriteSingle(r.y);
            stream.WriteSingle(r.z);
            stream.WriteSingle(r.w);
            stream.WriteVector3(_end[i]);
            stream.WriteByte(_on[i]);
        }
    }

    public override void ReadFromStream(BinaryStream stream)
    {
        base.ReadFromStream(stream);
        _nukes.Clear();
        int n = stream.ReadInt32();
        for (int i = 0; i < n; i++)
            _nukes.Add((stream.ReadSingle(), stream.ReadVector3(), stream.ReadSingle()));
        _t.Clear();
        _pos.Clear();
        _end.Clear();
        _rot.Clear();
        _on.Clear();
        int c = stream.ReadInt32();
        for (int i = 0; i < c; i++)
        {
            _t.Add(stream.ReadSingle());
            _pos.Add(stream.ReadVector3());
            // The rotation components are read in the same x, y, z, w order they were written.
            _rot.Add(new Quaternion(stream.ReadSingle(), stream.ReadSingle(),
                stream.ReadSingle(), stream.ReadSingle()));
            _end.Add(stream.ReadVector3());
            _on.Add(stream.ReadByte());
        }
    }
}
