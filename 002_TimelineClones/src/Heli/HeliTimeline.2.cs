/*
 * Records the pose of every helicopter not already posed by a replay, along with explosion points.
 * On playback it either poses the matching live helicopter or spawns a ghost copy.
 * HeliTimeline.Tick attaches one HeliRecorder per recording session once any helicopter exists,
 * and OnExplode appends booms to it. Capture writes frames at up to 15 per second for each
 * helicopter key, and Playback interpolates between them with Sample. Drive and Release claim and
 * free live helicopters through the shared Drivers map and the Driven flag, which Capture also
 * reads so it can skip them. Ghosts are listed in HeliMod.Replays while they exist and are
 * destroyed when a track runs out, the view is hidden, or playback ends.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow.Interaction;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Timeline;
using UnityEngine;

namespace Heli;

// Timeline integration. Recorder id 236. Records every heli that isn't being driven
// by a replay and plays them back as ghost copies, or poses the live one when it can
// be taken; the heli being piloted is never touched.
internal static class HeliTimeline
{
    internal const byte RecorderId = 236;
    /// <summary>
    /// Shared across recorder instances. It tracks which recorder currently poses each live
    /// helicopter key, so two replays can't drive the same one.
    /// </summary>
    internal static readonly Dictionary<int, HeliRecorder> Drivers = new();
    static bool _wasRecording;
    static HeliRecorder _current;

    internal static void Register()
    {
        var reg = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
            BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) as Dictionary<byte, Type>;
        if (reg != null) reg[RecorderId] = typeof(HeliRecorder);
    }

    internal static void Tick(bool anyHeli)
    {
        if (!WorldPlayer.recording) { _current = null; _wasRecording = false; return; }
        if (!_wasRecording) _current = null;
        _wasRecording = true;
        // Once this session has a recorder, or while no helicopter exists, nothing more happens.
        if (_current != null || !anyHeli) return;

        var wp = TimelineMainClass.timelineHolder != null
            ? TimelineMainClass.timelineHolder.worldPlayer
            : WorldPlayer.Instance;
        if (wp == null) return;
        Register();
        var r = new HeliRecorder();
        r.OnInitializedRecording(null);
        r.recording = true;
        r.initTime = WorldPlayer.playHead;
        wp.AddRecorderToRecord(r);
        _current = r;
    }

    internal static void OnExplode(Vector3 at)
    {
        // Booms are only kept while recording and after a recorder exists; earlier explosions are
        // not stored.
        if (_current != null && WorldPlayer.recording) _current.AddBoom(WorldPlayer.playHead, at);
    }
}

public class HeliRecorder : ObjectRecorder
{
    struct Frame
    {
        public float Time, Rpm;
        public Vector3 Pos;
        public Quaternion Rot;
        /// <summary>
        /// Bit 4 marks ropes down, bit 8 marks crashing.
        /// </summary>
        public byte Flags;
        /// <summary>
        /// Cyclic axes are scaled by 100 into a signed byte, so 0.37 becomes 37. This fits only for
        /// components within about ±1.27.
        /// </summary>
        public sbyte Cx, Cy;
    }

    public override byte SerializeableID => HeliTimeline.RecorderId;
    public override string GetName() => "Helicopter";

    readonly Dictionary<int, List<Frame>> _tracks = new();
    readonly List<(float t, Vector3 p)> _booms = new();
    readonly Dictionary<int, Heli> _ghosts = new();
    /// <summary>
    /// Keys this recorder has claimed through Drive; Release and the end-of-playback cleanup walk
    /// this set.
    /// </summary>
    readonly HashSet<int> _driving = new();
    float _lastCapture = float.MinValue;
    float _lastPlayback = float.MinValue;
    bool _hidden;

    public override void OnInitializedRecording(UnityEngine.Object obj)
    {
        _tracks.Clear();
        _booms.Clear();
    }

    public override void Capture(float time)
    {
        // At most 15 captures per second; the float.MinValue start lets the first call pass.
        if (time - _lastCapture < 1f / 15) return;
        _lastCapture = time;
        foreach (var h in HeliMod.Helis.Values)
        {
            // Driven helicopters are being posed by a replay, so recording them would capture the
            // playback itself.
            if (h.Root == null || h.Driven) continue;
            if (!_tracks.TryGetValue(h.Key, out var list)) _tracks[h.Key] = list = new List<Frame>();
            list.Add(new Frame
            {
                Time = time,
                Pos = h.Pos, Rot = h.Rot, Rpm = h.Rpm,
                Flags = (byte)((h.RopesDown ? 4 : 0) | (h.Crashing ? 8 : 0)),
                Cx = (sbyte)Mathf.RoundToInt(h.Cyclic.x * 100),
                Cy = (sbyte)Mathf.RoundToInt(h.Cyclic.y * 100)
            });
        }
    }

    internal void AddBoom(float time, Vector3 at) => _booms.Add((time, at));

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback() { _lastPlayback = float.MinValue; }

    public override void Playback(float time)
    {
        // A backward jump (a scrub or restart) resets the marker, so booms are not replayed for
        // the skipped range.
        if (time < _lastPlayback) _lastPlayback = float.MinValue;
        // Each boom fires once, for times in (last, now]. A jump of a second or more fires none.
        // Example: with last 4.90 and now 5.00, a boom at 4.95 spawns.
        if (_lastPlayback != float.MinValue && time - _lastPlayback < 1f)
            foreach (var (t, p) in _booms)
                if (t > _lastPlayback && t <= time) AC130.Explosions.Spawn(true, p);
        _lastPlayback = time;
        foreach (var kv in _tracks)
        {
            _ghosts.TryGetValue(kv.Key, out var ghost);
            // Hidden playback never claims live helicopters, so they fall through to the ghost
            // path, which then removes any ghost.
            if (!_hidden && Drive(kv.Key, out var live))
            {   // a live copy can't be recorded now, pose it and drop the ghost
                if (ghost != null)
                {
                    HeliMod.Replays.Remove(ghost);
                    ghost.Destroy();
                    _ghosts.Remove(kv.Key);
                }
                // When Sample fails, the live copy holds the first frame if the playhead is before
                // the track. Otherwise it holds the latest frame at or before the playhead. The
                // playhead is past the first frame there, so FindLastIndex always finds one.
                if (!Sample(kv.Value, time, out var f))
                    f = time <= kv.Value[0].Time ? kv.Value[0] : kv.Value[kv.Value.FindLastIndex(x => x.Time <= time)];
                live.ReplayPos = f.Pos;
                live.ReplayRot = f.Rot;
                live.Rpm = f.Rpm;
                live.RopesDown = (f.Flags & 4) != 0;
                live.Cyclic = new Vector2(f.Cx / 100f, f.Cy / 100f);
                continue;
            }
            // No usable sample means the helicopter wasn't in the recording at this time. Its
            // ghost is removed here and created again when the track resumes.
            if (_hidden || !Sample(kv.Value, time, out var fr))
            {
                if (ghost != null) { HeliMod.Replays.Remove(ghost); ghost.Destroy(); _ghosts.Remove(kv.Key); }
                continue;
            }
            // A ghost whose Root was destroyed elsewhere is rebuilt here, replacing the stale
            // entry.
            if (ghost == null || ghost.Root == null)
            {
                ghost = Heli.Create(Heli.Kind.External, 255, (byte)(kv.Key & 0xFF), fr.Pos, fr.Rot.eulerAngles.y);
                // Both the current and the previous pose start at the sampled frame.
                ghost.Pos = ghost.PrevPos = fr.Pos;
                ghost.Rot = ghost.PrevRot = fr.Rot;
                _ghosts[kv.Key] = ghost;
                HeliMod.Replays.Add(ghost);
            }
            ghost.ReplayPos = fr.Pos;
            ghost.ReplayRot = fr.Rot;
            ghost.Rpm = fr.Rpm;
            ghost.RopesDown = (fr.Flags & 4) != 0;
            ghost.Cyclic = new Vector2(fr.Cx / 100f, fr.Cy / 100f);
        }
    }

    // Taking a recorded helicopter for real during playback. Off while the video is hidden.
    bool Drive(int key, out Heli live)
    {
        live = null;
        // A stored track with no frames is never driven.
        if (_tracks.TryGetValue(key, out var list) && list.Count == 0) return false;
        // Driving is refused when the live helicopter is gone, crashing, owned by another player
        // online, flown by the local player, or claimed by a different recorder. Refusing also
        // releases any claim this recorder held.
        if (!HeliMod.Helis.TryGetValue(key, out var h) || h == null || h.Root == null || h.Crashing
            || HeliMod.Online && h.Owner != HeliMod.LocalId
            || h == HeliMod.Piloting
            || HeliTimeline.Drivers.TryGetValue(key, out var other) && other != this)
        { Release(key); return false; }
        HeliTimeline.Drivers[key] = this;
        _driving.Add(key);
        // Driven makes Capture skip this helicopter while the replay poses it.
        h.Driven = true;
        live = h;
        return true;
    }

    void Release(int key)
    {
        // Only keys this recorder claimed are released, and the shared entry is removed only if it
        // still points to this recorder.
        if (!_driving.Remove(key)) return;
        if (HeliTimeline.Drivers.TryGetValue(key, out var o) && o == this) HeliTimeline.Drivers.Remove(key);
        if (HeliMod.Helis.TryGetValue(key, out var h) && h != null) h.Driven = false;
    }

    static bool Sample(List<Frame> list, float time, out Frame f)
    {
        f = default;
        // A playhead up to 0.2 s past the last frame still samples, holding the last pose.
        if (list.Count == 0 || time < list[0].Time || time > list[^1].Time + 0.2f) return false;
        int lo = 0, hi = list.Count - 1;
        // Binary search for the last frame with Time at or below the playhead. Rounding mid up
        // keeps lo moving, so the loop ends. Example: times 0, 0.066 and 0.133 with a playhead of
        // 0.1 give lo = 1.
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (list[mid].Time <= time) lo = mid;
            else hi = mid - 1;
        }
        int nx = Mathf.Min(lo + 1, list.Count - 1);
        // Frames more than 0.6 s apart mean the helicopter was missing in between, so nothing is
        // shown rather than sliding it across the gap.
        if (list[nx].Time - list[lo].Time > 0.6f) return false;
        // Continuing the example, k = (0.1 − 0.066) / 0.067 ≈ 0.5. On the last frame, nx equals lo
        // and k is 0.
        float k = nx == lo ? 0 : Mathf.InverseLerp(list[lo].Time, list[nx].Time, time);
        // Flags and cyclic are taken from the earlier frame without blending.
        f = list[lo];
        f.Pos = Vector3.Lerp(list[lo].Pos, list[nx].Pos, k);
        f.Rot = Quaternion.Slerp(list[lo].Rot, list[nx].Rot, k);
        f.Rpm = Mathf.Lerp(list[lo].Rpm, list[nx].Rpm, k);
        return true;
    }

    public override void OnPlaybackCompleted()
    {
        // The set is copied because Release removes from _driving during the loop.
        foreach (var key in new List<int>(_driving))
        {
            HeliMod.Helis.TryGetValue(key, out var h);
            Release(key);
            // a live copy taken over by the replay is despawned once it ends
            if (h != null && h.Root != null) HeliMod.DespawnAfterReplay(h);
        }
        RemoveGhosts();
    }

    public override void OnHide(bool hide)
    {
        _hidden = hide;
        if (!hide) return;   // the next playback tick re-poses every ghost and reclaims any taken live copy
        // Hiding frees claimed helicopters without despawning them, unlike the end of playback.
        foreach (var k in new List<int>(_driving)) Release(k);
        RemoveGhosts();
    }

    void RemoveGhosts()
    {
        foreach (var g in _ghosts.Values) { HeliMod.Replays.Remove(g); g.Destroy(); }
        _ghosts.Clear();
    }

    public override int GetSize()
    {
        // Two 4-byte counts, 16 bytes per boom (time plus position), and per track 8 bytes for key
        // and count plus 39 per frame: 4 for time, 12 for position, 16 for rotation, 4 for rpm and
        // three single bytes.
        int n = base.GetSize() + 4 + 4 + _booms.Count * 16;
        foreach (var list in _tracks.Values) n += 8 + list.Count * 39;
        return n;
    }

    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteInt32(_tracks.Count);
        foreach (var kv in _tracks)
        {
            s.WriteInt32(kv.Key);
            s.WriteInt32(kv.Value.Count);
            foreach (var f in kv.Value)
            {
                s.WriteSingle(f.Time);
                s.WriteVector3(f.Pos);
                s.WriteQuaternion(f.Rot);
                s.WriteSingle(f.Rpm);
                s.WriteByte(f.Flags);
                // Casting to byte keeps the bit pattern, so reading back as sbyte restores
                // negative values: −37 is written as 219.
                s.WriteByte((byte)f.Cx);
                s.WriteByte((byte)f.Cy);
            }
        }
        s.WriteInt32(_booms.Count);
        foreach (var (t, p) in _booms) { s.WriteSingle(t); s.WriteVector3(p); }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        _tracks.Clear();
        _booms.Clear();
        int tracks = s.ReadInt32();
        for (int i = 0; i < tracks; i++)
        {
            int key = s.ReadInt32(), n = s.ReadInt32();
            var list = new List<Frame>(n);
            for (int j = 0; j < n; j++)
                list.Add(new Frame
                {
                    Time = s.ReadSingle(), Pos = s.ReadVector3(), Rot = s.ReadQuaternion(),
                    Rpm = s.ReadSingle(), Flags = s.ReadByte(),
                    Cx = (sbyte)s.ReadByte(), Cy = (sbyte)s.ReadByte()
                });
            _tracks[key] = list;
        }
        int booms = s.ReadInt32();
        for (int i = 0; i < booms; i++) _booms.Add((s.ReadSingle(), s.ReadVector3()));
    }
}
