using System.Collections.Generic;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace AC130;

// records plane trajectories, parachutes and weapon events so the timeline
// shows flights as world ghosts. deliberately field based rather than serializing
// SLZ components.
public class AC130Recorder : ObjectRecorder
{
    public override byte SerializeableID => PlaneTimeline.RecorderId;
    public override string GetName() => "AC-130";

    private struct ChuteFrame { public float Time; public Vector3 Pos; public float Yaw, Roll, Open; }
    private readonly Dictionary<byte, List<ChuteFrame>> _chutes = new();
    // keys whose chute is currently shown during playback, so repeated replays
    // cannot stack the same fall in the same place
    private readonly HashSet<byte> _chuteShown = new();

    private struct Frame { public float Time; public Vector3 Pos; public Quaternion Rot; }
    private struct Shot { public float Time; public byte Weapon; public Vector3 Origin, Dir; }

    private readonly Dictionary<byte, List<Frame>> _tracks = new();
    private readonly List<Shot> _shots = new();

    // ghost planes spawned for playback, one per key
    private readonly Dictionary<byte, Plane> _ghosts = new();

    private readonly List<(int, Vector3, float, float, float)> _otherChutes = new();

    private bool _hidden;
    private bool _drivingMine;

    private float _lastCapture = float.MinValue, _lastPlayback = float.MinValue;

    public override void OnInitializedRecording(Object obj)
    {
        _tracks.Clear();
        _shots.Clear();
        _chutes.Clear();
        _lastCapture = float.MinValue;
    }

    // samples at most every 0.1s. the local plane is skipped while playback drives it,
    // so its own replayed track is not recorded again.
    public override void Capture(float time)
    {
        // This throttles to 10 samples a second. The first call always passes because _lastCapture
        // starts at MinValue.
        if (time - _lastCapture < 0.1f) return;
        _lastCapture = time;

        var mine = Planes.Mine;
        // Driven is true while playback moves the local plane, so replayed positions are not
        // recorded back into its own track.
        if (mine?.Root != null && !mine.Driven) Add(AC130Mod.LocalId, mine, time);
        foreach (var kv in Planes.Remote)
            if (kv.Value.Root != null) Add(kv.Key, kv.Value, time);

        // the local chute while it is visible, then every live remote chute
        if (Parachute.Visible)
            AddChute(AC130Mod.LocalId, time, Parachute.HarnessPos, Parachute.Yaw,
                Parachute.Roll, Parachute.OpenAmount);
        RemoteChutes.CollectLive(_otherChutes);
        // The local id is skipped here because the local chute was already added from Parachute
        // above.
        foreach (var (cid, p, yaw, roll, open) in _otherChutes)
            if (cid != AC130Mod.LocalId) AddChute((byte)cid, time, p, yaw, roll, open);
    }

    private void AddChute(byte key, float time, Vector3 pos, float yaw, float roll, float open)
    {
        if (!_chutes.TryGetValue(key, out var l)) _chutes[key] = l = new();
        l.Add(new() { Time = time, Pos = pos, Yaw = yaw, Roll = roll, Open = open });
    }

    private void Add(byte key, Plane p, float time)
    {
        if (!_tracks.TryGetValue(key, out var l)) _tracks[key] = l = new();
        l.Add(new() { Time = time, Pos = p.Pos, Rot = p.Rot });
    }

    internal void AddShot(float time, Weapon w, Vector3 origin, Vector3 dir)
    {
        _shots.Add(new() { Time = time, Weapon = (byte)w, Origin = origin, Dir = dir });
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback() => _lastPlayback = float.MinValue;

    public override void Playback(float time)
    {
        // Seeking backwards resets the cursor, so the next frame fires no shots and only re-arms
        // firing.
        if (time < _lastPlayback) _lastPlayback = float.MinValue;

        // shots between the previous and the current time fire once; a jump of a
        // second or more fires none. plane booms spawn their explosion directly.
        if (_lastPlayback != float.MinValue && time - _lastPlayback < 1f)
            foreach (var s in _shots)
                if (s.Time > _lastPlayback && s.Time <= time)
                {
                    if (s.Weapon == (byte)Weapon.PlaneBoom) Explosions.Spawn(true, s.Origin);
                    else Weapons.Fire((Weapon)s.Weapon, s.Origin, s.Dir);
                }
        _lastPlayback = time;

        // a chute is shown while it samples and closed once it falls out of range.
        // _chuteShown keeps repeated replays from stacking the same drop.
        foreach (var kv in _chutes)
        {
            // Chute ids are offset by 1000 so replayed chutes never share an id with live remote
            // chutes, whose ids come from the int list.
            int cid = 1000 + kv.Key;
            if (!_hidden && SampleChute(kv.Value, time, out var cf))
            {
                RemoteChutes.OnState(cid, cf.Pos, cf.Yaw, cf.Roll, cf.Open,
                    !_chuteShown.Contains(kv.Key));
                _chuteShown.Add(kv.Key);
            }
            else if (_chuteShown.Remove(kv.Key)) RemoteChutes.OnClosed(cid);
        }

        // each key is sampled on its own, so one missing plane cannot hide the other.
        // outside its recorded range a ghost just hides until it is back.
        foreach (var kv in _tracks)
        {
            var list = kv.Value;
            bool inRange = Sample(list, time, out var pos, out var rot) && !_hidden;

            _ghosts.TryGetValue(kv.Key, out var spawned);

            // the local plane is driven directly while this recorder owns it, so
            // playback moves the real plane instead of a second copy. while another
            // driver owns it, the track just ghosts.
            if (kv.Key == AC130Mod.LocalId && !_hidden && DriveMine())
            {
                // out of range the local plane holds the nearest end of its track
                if (spawned != null)
                {
                    // A ghost may exist from a time when another driver owned the plane. It is
                    // removed so the local plane is not shown twice.
                    Planes.Replays.Remove(spawned);
                    spawned.Destroy();
                    _ghosts.Remove(kv.Key);
                }
                // Clamp overwrites the defaults Sample left when it failed. Without it, the plane
                // would jump to the origin.
                if (!inRange) Clamp(list, time, out pos, out rot);
                Planes.Mine.ReplayPos = pos;
                Planes.Mine.ReplayRot = rot;
                continue;
            }

            if (!inRange)
            {
                if (spawned != null && !spawned.Hidden) spawned.SetHidden(true);
                continue;
            }

            // Root can be null after the game destroyed the object, so the ghost is recreated, not
            // reused.
            if (spawned == null || spawned.Root == null)
            {
                spawned = Plane.Create(Plane.Kind.Replay, kv.Key);
                // Current, previous and replay values are set together so the new ghost does not
                // interpolate from the origin on its first frame.
                spawned.Pos = spawned.PrevPos = spawned.ReplayPos = pos;
                spawned.Rot = spawned.PrevRot = spawned.ReplayRot = rot;
                spawned.Root.SetPositionAndRotation(pos, rot);
                _ghosts[kv.Key] = spawned;
                Planes.Replays.Add(spawned);
            }
            if (spawned.Hidden) spawned.SetHidden(false);
            spawned.ReplayPos = pos;
            spawned.ReplayRot = rot;
        }
    }

    // claims the local plane for this recorder. false while another driver owns the
    // same plane, or while the plane is missing or crashing.
    private bool DriveMine()
    {
        var mine = Planes.Mine;
        // A missing or crashing plane gives up any claim, so a later plane is not left flagged as
        // Driven.
        if (mine == null || mine.Root == null || mine.Crashing)
        {
            Release();
            return false;
        }
        var owner = PlaneTimeline.MineDriver;
        // Another recorder holding the plane takes precedence. This one then shows the track as a
        // ghost.
        if (owner != null && owner != this) return false;
        PlaneTimeline.MineDriver = this;
        _drivingMine = true;
        mine.Driven = true;
        if (mine.Hidden) mine.SetHidden(false);
        return true;
    }

    private void Release()
    {
        // Only releases a claim this recorder made, so it never clears Driven set by another
        // driver.
        if (!_drivingMine) return;
        _drivingMine = false;
        if (PlaneTimeline.MineDriver == this) PlaneTimeline.MineDriver = null;
        if (Planes.Mine != null) Planes.Mine.Driven = false;
    }

    // outside the recorded range the nearest end sample is held, so the plane holds
    // still instead of vanishing.
    private static void Clamp(List<Frame> list, float time, out Vector3 pos, out Quaternion rot)
    {
        // With an empty list the result is the origin with identity rotation. Before the first
        // frame it holds the first sample, and otherwise the last.
        var f = list.Count == 0 ? default : time <= list[0].Time ? list[0] : list[^1];
        pos = f.Pos;
        rot = list.Count == 0 ? Quaternion.identity : f.Rot;
    }

    // same shape as Sample but for ChuteFrame's world position and angles
    private static bool SampleChute(List<ChuteFrame> list, float time, out ChuteFrame f)
    {
        f = default;
        // Up to 0.15s past the last frame still samples. With 0.1s capture spacing, this tolerates
        // one late tick before the chute is treated as gone.
        if (list.Count == 0 || time < list[0].Time || time > list[^1].Time + 0.15f)
            return false;
        int lo = 0, hi = list.Count - 1;
        while (lo < hi)
        {
            // Rounding mid up lets lo = mid make progress. The loop ends with lo at the last frame
            // whose time is at or before the given time, which exists because of the range check
            // above.
            int mid = (lo + hi + 1) / 2;
            if (list[mid].Time <= time) lo = mid;
            else hi = mid - 1;
        }
        int a = lo, b = Mathf.Min(a + 1, list.Count - 1);
        // Same 0.6s gap rule as Sample: a chute whose samples stopped and later resumed is closed
        // for the gap instead of sliding across it.
        if (list[b].Time - list[a].Time > 0.6f) return false;
        float t = b == a
            ? 0f
            : Mathf.InverseLerp(list[a].Time, list[b].Time, time);
        f.Pos = Vector3.Lerp(list[a].Pos, list[b].Pos, t);
        f.Yaw = Mathf.LerpAngle(list[a].Yaw, list[b].Yaw, t);
        f.Roll = Mathf.Lerp(list[a].Roll, list[b].Roll, t);
        f.Open = Mathf.Lerp(list[a].Open, list[b].Open, t);
        return true;
    }

    private static bool Sample(List<Frame> list, float time, out Vector3 pos, out Quaternion rot)
    {
        pos = default; rot = Quaternion.identity;
        if (list.Count == 0 || time < list[0].Time || time > list[^1].Time + 0.15f) return false;

        int lo = 0, hi = list.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (list[mid].Time <= time) lo = mid; else hi = mid - 1;
        }
        int a = lo, b = Mathf.Min(a + 1, list.Count - 1);

        // a gap longer than this lerps a plane straight across the map; past it the
        // sample fails and the ghost hides until the recording resumes instead
        if (list[b].Time - list[a].Time > 0.6f) return false;

        float t = b == a ? 0 : Mathf.InverseLerp(list[a].Time, list[b].Time, time);
        pos = Vector3.Lerp(list[a].Pos, list[b].Pos, t);
        rot = Quaternion.Slerp(list[a].Rot, list[b].Rot, t);
        return true;
    }

    public override void OnPlaybackCompleted()
    {
        // when playback ends, the local plane driven by it is released and despawned
        if (_drivingMine)
        {
            Release();
            AC130Mod.DespawnAfterReplay();
        }
        foreach (byte k in _chuteShown) RemoteChutes.OnClosed(1000 + k);
        _chuteShown.Clear();
        foreach (var p in _ghosts.Values) { Planes.Replays.Remove(p); p.Destroy(); }
        _ghosts.Clear();
    }

    public override void OnHide(bool hide)
    {
        _hidden = hide;
        // Hiding hands the local plane back. The next visible Playback claims it again through
        // DriveMine.
        if (hide) Release();
        foreach (var p in _ghosts.Values)
            p.SetHidden(hide);
    }

    public override int GetSize()
    {
        // Sizes per record: a shot is 4 time + 1 weapon + 12 origin + 12 dir = 29 bytes; a plane
        // frame is 4 + 12 + 16 = 32; a chute frame is 4 + 12 + 3*4 = 28. Each track or chute list
        // adds 5 for its byte key and int count. Changing any field in WriteToStream must change
        // these numbers too.
        int sz = base.GetSize() + 4 + 4 + _shots.Count * 29;
        foreach (var l in _tracks.Values) sz += 5 + l.Count * 32;
        sz += 4;
        foreach (var l in _chutes.Values) sz += 5 + l.Count * 28;
        return sz;
    }

    /// <summary>
    /// Layout order is tracks, shots, then chutes. ReadFromStream reads in the same order, and
    /// chutes must stay last so a stream that ends before them still loads.
    /// </summary>
    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteInt32(_tracks.Count);
        foreach (var kv in _tracks)
        {
            s.WriteByte(kv.Key);
            s.WriteInt32(kv.Value.Count);
            foreach (var f in kv.Value)
            {
                s.WriteSingle(f.Time);
                s.WriteVector3(f.Pos);
                s.WriteQuaternion(f.Rot);
            }
        }
        s.WriteInt32(_shots.Count);
        foreach (var w in _shots)
        {
            s.WriteSingle(w.Time); s.WriteByte(w.Weapon);
            s.WriteVector3(w.Origin); s.WriteVector3(w.Dir);
        }
        s.WriteInt32(_chutes.Count);
        foreach (var kv in _chutes)
        {
            s.WriteByte(kv.Key);
            s.WriteInt32(kv.Value.Count);
            foreach (var c in kv.Value)
            {
                s.WriteSingle(c.Time);
                s.WriteVector3(c.Pos);
                s.WriteSingle(c.Yaw); s.WriteSingle(c.Roll); s.WriteSingle(c.Open);
            }
        }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        _tracks.Clear();
        _shots.Clear();

        int k = s.ReadInt32();
        for (int i = 0; i < k; i++)
        {
            byte key = s.ReadByte();
            int n = s.ReadInt32();
            var l = new List<Frame>(n);
            for (int j = 0; j < n; j++)
                l.Add(new()
                {
                    Time = s.ReadSingle(),
                    Pos = s.ReadVector3(),
                    Rot = s.ReadQuaternion()
                });
            _tracks[key] = l;
        }

        int sc = s.ReadInt32();
        for (int i = 0; i < sc; i++)
            _shots.Add(new()
            {
                Time = s.ReadSingle(),
                Weapon = s.ReadByte(),
                Origin = s.ReadVector3(),
                Dir = s.ReadVector3(),
            });

        // a recording from an older save layout without chute data fails this read
        // and keeps no chute data, while its tracks and shots stay intact
        _chutes.Clear();
        // Any read failure inside the chute section discards partial chute data. Tracks and shots
        // read above are kept.
        try
        {
            int ck = s.ReadInt32();
            for (int i = 0; i < ck; i++)
            {
                byte key = s.ReadByte();
                int n = s.ReadInt32();
                var l = new List<ChuteFrame>(n);
                for (int j = 0; j < n; j++)
                    l.Add(new()
                    {
                        Time = s.ReadSingle(),
                        Pos = s.ReadVector3(),
                        Yaw = s.ReadSingle(), Roll = s.ReadSingle(), Open = s.ReadSingle()
                    });
                _chutes[key] = l;
            }
        }
        catch { _chutes.Clear(); }
    }
}
