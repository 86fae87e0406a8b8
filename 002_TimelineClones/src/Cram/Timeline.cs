using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Cram;

/// CRAM replays, kept in this mod so the timeline mod needs no CRAM code.
/// The recorder is registered with the timeline by reflection; CramMod calls
/// Tick() every frame with whether any CRAM is alive. Capture stores a 15 Hz
/// track per CRAM. On playback a CRAM that still exists is driven from its
/// track; for one that is gone a replay CRAM stands in while its track is on
/// screen.
internal static class CramTimeline
{
    /// <summary>
    /// Must equal SerializeableID in CramRecorder for saved clips to load.
    /// </summary>
    internal const byte RecorderId = 237;
    private static bool _wasRecording;
    private static CramRecorder _current;

    internal static void Register()
    {
        var reg = typeof(Timeline.Serialization.Registry.SerializableRegistry)
            .GetField("recorderTypeRegistry", BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) as System.Collections.Generic.Dictionary<byte, System.Type>;
        if (reg != null) reg[RecorderId] = typeof(CramRecorder);
    }

    internal static void Tick(bool anyCram)
    {
        if (!Timeline.WorldRecording.WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
            return;
        }
        // A new recording gets a new recorder.
        if (!_wasRecording) _current = null; // fresh recording, fresh track
        _wasRecording = true;
        // One recorder per recording, opened once any CRAM is alive.
        if (_current != null || !anyCram) return;
        var wp = Timeline.TimelineMainClass.timelineHolder is not null
                 ? Timeline.TimelineMainClass.timelineHolder.worldPlayer
                 : Timeline.WorldRecording.WorldPlayer.Instance;
        if (wp == null) return;
        Register();
        var r = new CramRecorder();
        r.OnInitializedRecording(null);
        r.recording = true;
        r.initTime = Timeline.WorldRecording.WorldPlayer.playHead;
        wp.AddRecorderToRecord(r);
        _current = r;
    }
}

/// The CRAMs' recording, one track each (15 Hz, yaw and pitch interpolated on
/// playback): pos, base heading, gun yaw and pitch, firing. A track simply
/// ends when its CRAM is gone. CRAMs driven by a replay are not recorded.
/// A live CRAM is driven from its track only while nobody operates it, no
/// other clip drives it and, online, this peer owns it.
public class CramRecorder : Timeline.WorldRecording.Recorders.ObjectRecorder
{
    private readonly Dictionary<int, List<Frame>> _tracks = new();
    private readonly Dictionary<int, Cram> _ghosts = new();
    private readonly HashSet<int> _driving = new();
    /// <summary>
    /// Shared across all clips: which recorder drives each live CRAM, so two clips never drive the
    /// same one.
    /// </summary>
    private static readonly Dictionary<int, CramRecorder> Drivers = new();
    private float _lastCapture = float.MinValue;
    private bool _hidden;

    public override byte SerializeableID => CramTimeline.RecorderId;
    public override string GetName() => "C-RAM";
    public override void OnInitializedRecording(UnityEngine.Object obj) { _tracks.Clear(); }

    public override void Capture(float time)
    {
        // Caps capture at 15 Hz.
        if (time - _lastCapture < 1f / 15f) return;
        _lastCapture = time;
        foreach (var c in CramMod.Crams.Values)
        {
            // CRAMs that a clip is replaying are not recorded again, and destroyed ones are
            // skipped.
            if (c.Root == null || c.Driven) continue; // a clip's own replay
            if (!_tracks.TryGetValue(c.Key, out var list)) _tracks[c.Key] = list = new List<Frame>();
            list.Add(new Frame
            {
                Time = time, Pos = c.Pos, BaseYaw = c.BaseYaw,
                Yaw = c.Yaw, Pitch = c.Pitch, Firing = c.Firing
            });
        }
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback() { }

    public override void Playback(float time)
    {
        foreach (var tr in _tracks)
        {
            _ghosts.TryGetValue(tr.Key, out var ghost);
            if (!_hidden && Drive(tr.Key, out var live))
            {
                // The CRAM still exists: it is the replay, driven from track.
                if (ghost != null) { CramMod.Replays.Remove(ghost); ghost.Destroy(); _ghosts.Remove(tr.Key); }
                bool has = Sample(tr.Value, time, out var f);
                // Outside the track, aim holds at its first or last frame.
                if (!has) f = time <= tr.Value[0].Time ? tr.Value[0] : tr.Value[tr.Value.Count - 1];
                live.AimYaw = f.Yaw;
                live.AimPitch = f.Pitch;
                // Only inside the track; afterwards the CRAM just sits there.
                live.Firing = has && f.Firing;
            }
            else if (!_hidden && Sample(tr.Value, time, out var cf))
            {
                // CRAM is gone: a replay CRAM built from the track stands in.
                if (ghost == null || ghost.Root == null || (ghost.Pos - cf.Pos).sqrMagnitude > 0.01f)
                {
                    if (ghost != null) { CramMod.Replays.Remove(ghost); ghost.Destroy(); }
                    // Built with 0xFF and the low byte of the key; keys equal in their low byte
                    // share that value.
                    ghost = Cram.Create(Cram.Kind.Replay, 0xFF, (byte)(tr.Key & 0xFF), cf.Pos, cf.BaseYaw);
                    ghost.Yaw = cf.Yaw;
                    ghost.Pitch = cf.Pitch;
                    _ghosts[tr.Key] = ghost;
                    CramMod.Replays.Add(ghost);
                }
                ghost.AimYaw = cf.Yaw;
                ghost.AimPitch = cf.Pitch;
                ghost.Firing = cf.Firing;
            }
            else if (ghost != null)
            {
                CramMod.Replays.Remove(ghost);
                ghost.Destroy();
                _ghosts.Remove(tr.Key);
            }
        }
    }

    /// Live driver this frame, or false if the CRAM is unusable (destroyed,
    /// operated, claimed by another clip, or now somebody else's to drive).
    private bool Drive(int key, out Cram live)
    {
        live = null;
        // An empty track has nothing to drive from; a key without a track goes on to the checks
        // below.
        if (_tracks.TryGetValue(key, out var list) && list.Count == 0) return false; // nothing to drive from
        if (!CramMod.Crams.TryGetValue(key, out var c) || c == null || c.Root == null
            || (CramMod.Online && c.Owner != CramMod.LocalId)
            || c == CramMod.Operating || c.Operator != 255
            || (Drivers.TryGetValue(key, out var d) && d != this))
        {
            Release(key);
            return false;
        }
        // Claims the CRAM for this clip until Release.
        Drivers[key] = this;
        _driving.Add(key);
        c.Driven = true;
        live = c;
        return true;
    }

    private void Release(int key)
    {
        // Only undoes what this recorder itself claimed.
        if (!_driving.Remove(key)) return;
        if (Drivers.TryGetValue(key, out var d) && d == this) Drivers.Remove(key);
        if (CramMod.Crams.TryGetValue(key, out var c) && c != null)
        {
            c.Driven = false;
            c.Firing = false;
        }
    }

    /// Sample at the capture at or before time: yaw and pitch interpolated
    /// towards the next capture, everything else taken as captured.
    private static bool Sample(List<Frame> list, float time, out Frame f)
    {
        f = default;
        // Beyond 0.2 s past the last capture the track counts as ended.
        if (list.Count == 0 || time < list[0].Time || time > list[list.Count - 1].Time + 0.2f) return false;
        int lo = 0, hi = list.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (list[mid].Time <= time) lo = mid; else hi = mid - 1;
        }
        int b = Mathf.Min(lo + 1, list.Count - 1);
        // At the last frame b equals lo and no interpolation happens.
        float t = b == lo ? 0f : Mathf.InverseLerp(list[lo].Time, list[b].Time, time);
        f = list[lo];
        // LerpAngle takes the short way round, so yaw 350 to 10 passes through 0, not 180.
        f.Yaw = Mathf.LerpAngle(list[lo].Yaw, list[b].Yaw, t);
        f.Pitch = Mathf.Lerp(list[lo].Pitch, list[b].Pitch, t);
        return true;
    }

    public override void OnPlaybackCompleted()
    {
        // Copied because Release removes keys from _driving during the loop.
        foreach (var key in new List<int>(_driving))
        {
            CramMod.Crams.TryGetValue(key, out var c);
            Release(key);
            // CRAMs that were driven by this clip are removed once playback ends.
            if (c != null && c.Root != null) CramMod.RemoveAfterReplay(c);
        }
        foreach (var g in _ghosts.Values)
        {
            CramMod.Replays.Remove(g);
            g.Destroy();
        }
        _ghosts.Clear();
    }

    public override void OnHide(bool hide)
    {
        _hidden = hide;
        if (!hide) return;
        // Copied because Release changes _driving.
        foreach (var key in new List<int>(_driving)) Release(key);
        foreach (var g in _ghosts.Values)
        {
            CramMod.Replays.Remove(g);
            g.Destroy();
        }
        _ghosts.Clear();
    }

    public override int GetSize()
    {
        int size = base.GetSize() + 4;
        // Each track adds 8 for its key and frame count; 4 more covers the track count.
        foreach (var list in _tracks.Values) size += 8 + list.Count * 29; // 4 time + 12 pos + 4 baseyaw + 4 yaw + 4 pitch + 1 firing
        return size;
    }

    public override void WriteToStream(Timeline.Serialization.Binary.BinaryStream s)
    {
        base.WriteToStream(s);
        // Layout: track count, then per track key, frame count and frames; ReadFromStream reads
        // the same order.
        s.WriteInt32(_tracks.Count);
        foreach (var tr in _tracks)
        {
            s.WriteInt32(tr.Key);
            s.WriteInt32(tr.Value.Count);
            foreach (var f in tr.Value)
            {
                s.WriteSingle(f.Time);
                s.WriteVector3(f.Pos);
                s.WriteSingle(f.BaseYaw);
                s.WriteSingle(f.Yaw);
                s.WriteSingle(f.Pitch);
                s.WriteByte((byte)(f.Firing ? 1 : 0));
            }
        }
    }

    public override void ReadFromStream(Timeline.Serialization.Binary.BinaryStream s)
    {
        base.ReadFromStream(s);
        _tracks.Clear();
        int tracks = s.ReadInt32();
        for (int i = 0; i < tracks; i++)
        {
            int key = s.ReadInt32();
            int n = s.ReadInt32();
            var list = new List<Frame>(n);
            for (int j = 0; j < n; j++)
                list.Add(new Frame
                {
                    Time = s.ReadSingle(), Pos = s.ReadVector3(), BaseYaw = s.ReadSingle(),
                    Yaw = s.ReadSingle(), Pitch = s.ReadSingle(), Firing = s.ReadByte() != 0
                });
            _tracks[key] = list;
        }
    }

    private struct Frame { public float Time, BaseYaw, Yaw, Pitch; public Vector3 Pos; public bool Firing; }
}
