/*
 * Relays AC-130 plane state, plane removal, parachute state, RPG shots, plane-down events and
 * plane shots between players as LabFusion module messages. Each handler except the plane-down one
 * drops messages whose owner or shooter byte equals the local small id. The file also plugs a
 * custom recorder into Timeline world recording. PlaneTimeline registers the recorder type by
 * reflection, starts a fresh AC130Recorder once recording is on and a live plane exists, and
 * forwards shots to it. AC130Recorder samples plane poses and the local parachute, replays them as
 * interpolated ghosts, refires shots, and saves everything in a binary layout whose chute section
 * is optional.
 */
using System;
using System.Collections.Generic;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using Timeline;
using Timeline.Pathing;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace AC130;

/// <summary>
/// Wire payload for one owner's plane: an orbit centre, radius, altitude, speed and angle.
/// </summary>
public class PlaneStateData : INetSerializable
{
    public byte Owner;
    public float Cx, Cy, Cz;
    public float Radius, Altitude, Speed, Angle;

    /// <summary>
    /// One owner byte plus seven 4-byte floats gives 29 bytes.
    /// </summary>
    public int? GetSize() => 1 + 4 * 7;

    /// <summary>
    /// The ref calls let this one method serve both writing and reading, so the field order here is
    /// the wire order, and both peers must agree on it.
    /// </summary>
    public void Serialize(INetSerializer s)
    {
        s.SerializeValue(ref Owner);
        s.SerializeValue(ref Cx);
        s.SerializeValue(ref Cy);
        s.SerializeValue(ref Cz);
        s.SerializeValue(ref Radius);
        s.SerializeValue(ref Altitude);
        s.SerializeValue(ref Speed);
        s.SerializeValue(ref Angle);
    }
}

public class PlaneStateMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var d = received.ReadData<PlaneStateData>();
        // Skips the echo of a state this client broadcast itself, so the local plane is not
        // treated as a remote one.
        if (d.Owner == PlayerIDManager.LocalSmallID) return;
        Planes.OnRemoteState(d.Owner, new Vector3(d.Cx, d.Cy, d.Cz), d.Radius, d.Altitude, d.Speed, d.Angle);
    }
}

public class PlaneRemoveData : INetSerializable
{
    public byte Owner;

    /// <summary>
    /// A single owner byte.
    /// </summary>
    public int? GetSize() => 1;

    public void Serialize(INetSerializer s) => s.SerializeValue(ref Owner);
}

public class PlaneRemoveMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var d = received.ReadData<PlaneRemoveData>();
        if (d.Owner == PlayerIDManager.LocalSmallID) return;
        Planes.OnRemoteRemoved(d.Owner);
    }
}

/// <summary>
/// Open is a flag and Amount is the open fraction quantized to a byte, so 255 decodes to 1.0 and
/// 128 to about 0.50.
/// </summary>
public class ChuteData : INetSerializable
{
    public byte Owner;
    public byte Open;
    public byte Amount;
    public float Px, Py, Pz;
    public float Yaw, Roll;

    /// <summary>
    /// Three bytes plus five floats gives 23 bytes.
    /// </summary>
    public int? GetSize() => 3 + 4 * 5;

    public void Serialize(INetSerializer s)
    {
        s.SerializeValue(ref Owner);
        s.SerializeValue(ref Open);
        s.SerializeValue(ref Amount);
        s.SerializeValue(ref Px);
        s.SerializeValue(ref Py);
        s.SerializeValue(ref Pz);
        s.SerializeValue(ref Yaw);
        s.SerializeValue(ref Roll);
    }
}

public class ChuteMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var d = received.ReadData<ChuteData>();
        if (d.Owner == PlayerIDManager.LocalSmallID) return;
        // A zero Open byte closes the owner's remote chute; otherwise Amount is scaled back into
        // 0..1 before the pose is applied.
        if (d.Open == 0) RemoteChutes.OnClosed(d.Owner);
        else RemoteChutes.OnState(d.Owner, new Vector3(d.Px, d.Py, d.Pz), d.Yaw, d.Roll, d.Amount / 255f, false);
    }
}

public class RpgData : INetSerializable
{
    public byte Shooter, Target;
    public byte HeliOwner, HeliId;
    public float Ox, Oy, Oz;
    public float Dx, Dy, Dz;

    /// <summary>
    /// Four id bytes plus two 3-float vectors gives 4 + 24 = 28 bytes.
    /// </summary>
    public int? GetSize() => 4 + 3 * 4 * 2;

    public void Serialize(INetSerializer s)
    {
        s.SerializeValue(ref Shooter);
        s.SerializeValue(ref Target);
        s.SerializeValue(ref HeliOwner);
        s.SerializeValue(ref HeliId);
        s.SerializeValue(ref Ox);
        s.SerializeValue(ref Oy);
        s.SerializeValue(ref Oz);
        s.SerializeValue(ref Dx);
        s.SerializeValue(ref Dy);
        s.SerializeValue(ref Dz);
    }
}

public class RpgMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var d = received.ReadData<RpgData>();
        // Filters on the shooter, so an RPG aimed at the local player is still handled.
        if (d.Shooter == PlayerIDManager.LocalSmallID) return;
        AC130Mod.OnRemoteRpg(new Vector3(d.Ox, d.Oy, d.Oz), new Vector3(d.Dx, d.Dy, d.Dz),
            d.Target, d.HeliOwner, d.HeliId);
    }
}

public class PlaneDownMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // Reuses the one-byte removal payload. Unlike the other handlers, it does not skip
        // messages whose owner is the local id.
        var d = received.ReadData<PlaneRemoveData>();
        AC130Mod.OnRemoteDown(d.Owner);
    }
}

public class PlaneShotData : INetSerializable
{
    public byte Shooter, Weapon;
    public float Ox, Oy, Oz;
    public float Dx, Dy, Dz;

    /// <summary>
    /// Two bytes plus two 3-float vectors gives 26 bytes.
    /// </summary>
    public int? GetSize() => 2 + 3 * 4 * 2;

    public void Serialize(INetSerializer s)
    {
        s.SerializeValue(ref Shooter);
        s.SerializeValue(ref Weapon);
        s.SerializeValue(ref Ox);
        s.SerializeValue(ref Oy);
        s.SerializeValue(ref Oz);
        s.SerializeValue(ref Dx);
        s.SerializeValue(ref Dy);
        s.SerializeValue(ref Dz);
    }
}

public class PlaneShotMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var d = received.ReadData<PlaneShotData>();
        // Weapon bytes above 2 are rejected before the cast, so only values 0 to 2 reach
        // OnRemoteShot.
        if (d.Shooter == PlayerIDManager.LocalSmallID || d.Weapon > 2) return;
        AC130Mod.OnRemoteShot((Weapon)d.Weapon, new Vector3(d.Ox, d.Oy, d.Oz),
            new Vector3(d.Dx, d.Dy, d.Dz));
    }
}

internal static class PlaneTimeline
{
    /// <summary>
    /// Key under which the recorder type is put into the Timeline registry. AC130Recorder also
    /// reports it as its SerializeableID, which lets saved recordings be read back with this class.
    /// </summary>
    internal const byte RecorderId = 235;

    /// <summary>
    /// Holds the previous tick's recording state, so the start of a new recording can be detected
    /// as a rising edge.
    /// </summary>
    static bool _wasRecording;
    static AC130Recorder _current;

    internal static void Register()
    {
        // Reaches a non-public static dictionary by reflection. If the field is missing or has
        // another type, dict is null and registration is skipped without error. Repeated calls
        // only overwrite the same entry.
        var dict = typeof(SerializableRegistry)
            .GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(null) as Dictionary<byte, Type>;
        if (dict != null) dict[RecorderId] = typeof(AC130Recorder);
    }

    internal static void Tick(bool liveplane)
    {
        // Outside recording, the recorder is forgotten so the next session gets a new one.
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
            return;
        }

        // On the first recording tick, any recorder left from an earlier session is dropped rather
        // than reused.
        if (!_wasRecording) _current = null;
        _wasRecording = true;

        // No recorder is created until a live plane exists. Until then this check repeats every
        // tick.
        if (_current == null && liveplane)
        {
            // Prefers the timeline holder's world player and falls back to the static instance.
            var holder = TimelineMainClass.timelineHolder != null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            // Returns without setting _current, so creation is retried on a later tick.
            if (holder == null) return;
            Register();
            var r = new AC130Recorder();
            // Clears the buffers, then stamps initTime with the current playhead before handing
            // the recorder to the world player.
            r.OnInitializedRecording(null);
            r.recording = true;
            r.initTime = WorldPlayer.playHead;
            holder.AddRecorderToRecord(r);
            _current = r;
        }
    }

    /// <summary>
    /// Shots only reach the recorder while one exists and recording is active.
    /// </summary>
    internal static void OnShot(Weapon w, Vector3 origin, Vector3 dir)
    {
        if (_current != null && WorldPlayer.recording)
            _current.AddShot(WorldPlayer.playHead, w, origin, dir);
    }

    /// <summary>
    /// Appends, without clearing the list, the skinned and plain mesh renderers of every active
    /// playback avatar owned by a RigmanagerRecorder. Inactive child renderers are excluded by the
    /// false argument.
    /// </summary>
    internal static void CollectCloneRenderers(List<Renderer> into)
    {
        var wp = WorldPlayer.Instance;
        if (wp == null || wp.playbackRecorders == null) return;
        foreach (var rec in wp.playbackRecorders)
        {
            var rm = rec as RigmanagerRecorder;
            if (rm == null || rm.currentPlaybackAvatar == null || !rm.currentPlaybackAvatar.gameObject.activeInHierarchy) continue;
            foreach (var s in rm.currentPlaybackAvatar.GetComponentsInChildren<SkinnedMeshRenderer>(false)) into.Add(s);
            foreach (var m in rm.currentPlaybackAvatar.GetComponentsInChildren<MeshRenderer>(false)) into.Add(m);
        }
    }
}

// Each pilot's track becomes a ghost Plane on playback, indexed by their id byte.
public class AC130Recorder : ObjectRecorder
{
    /// <summary>
    /// One captured pose of a plane.
    /// </summary>
    struct Frame
    {
        public float Time;
        public Vector3 Pos;
        public Quaternion Rot;
    }

    /// <summary>
    /// Weapon is stored as the byte value of the Weapon enum.
    /// </summary>
    struct Shot
    {
        public float Time;
        public byte Weapon;
        public Vector3 Origin, Dir;
    }

    struct ChuteFrame
    {
        public float Time;
        public Vector3 Pos;
        public float Yaw, Roll, Open;
    }

    /// <summary>
    /// Frames per id byte are appended in capture order, so times ascend, which the binary search
    /// in Sample relies on.
    /// </summary>
    readonly Dictionary<byte, List<Frame>> _tracks = new();
    readonly List<Shot> _shots = new();
    readonly Dictionary<byte, List<ChuteFrame>> _chutes = new();
    /// <summary>
    /// Ids whose replay chute is currently shown. This makes the first appearance detectable and
    /// lets each chute be closed exactly once.
    /// </summary>
    readonly HashSet<byte> _chuteShown = new();
    /// <summary>
    /// Ghost planes persist across Playback calls until playback completes.
    /// </summary>
    readonly Dictionary<byte, Plane> _ghosts = new();
    bool _hidden;
    /// <summary>
    /// Starts at MinValue so the first Capture always passes the throttle.
    /// </summary>
    float _lastCapture = float.MinValue;
    /// <summary>
    /// MinValue means there was no previous playback tick, so no shots are fired on that tick.
    /// </summary>
    float _lastPlayback = float.MinValue;

    public override byte SerializeableID => PlaneTimeline.RecorderId;

    public override string GetName() => "AC-130";

    /// <summary>
    /// Only the capture buffers are cleared; shown chutes and ghosts belong to playback.
    /// </summary>
    public override void OnInitializedRecording(UnityEngine.Object obj)
    {
        _tracks.Clear();
        _shots.Clear();
        _chutes.Clear();
    }

    public override void Capture(float time)
    {
        // Throttles capture to about 10 Hz. After a capture at 1.00, a call at 1.05 is skipped and
        // one at 1.12 is taken.
        if (time - _lastCapture < 0.1f) return;
        _lastCapture = time;

        // The local plane is stored under the local id and remote planes under their dictionary
        // keys.
        if (Planes.Mine?.Root != null) Add(AC130Mod.LocalId, Planes.Mine, time);
        foreach (var kv in Planes.Remote)
            if (kv.Value.Root != null) Add(kv.Key, kv.Value, time);

        // Only the local player's parachute is recorded, and only while it is visible.
        if (Parachute.Visible)
        {
            if (!_chutes.TryGetValue(AC130Mod.LocalId, out var cl))
                _chutes[AC130Mod.LocalId] = cl = new List<ChuteFrame>();
            cl.Add(new ChuteFrame { Time = time, Pos = Parachute.HarnessPos,
                Yaw = Parachute.Yaw, Roll = Parachute.Roll, Open = Parachute.OpenAmount });
        }
    }

    void Add(byte key, Plane p, float time)
    {
        if (!_tracks.TryGetValue(key, out var list)) _tracks[key] = list = new List<Frame>();
        list.Add(new Frame { Time = time, Pos = p.Pos, Rot = p.Rot });
    }

    /// <summary>
    /// Shots bypass the capture throttle and are stamped with the playhead time that PlaneTimeline
    /// passes in.
    /// </summary>
    internal void AddShot(float time, Weapon w, Vector3 origin, Vector3 dir)
    {
        _shots.Add(new Shot { Time = time, Weapon = (byte)w, Origin = origin, Dir = dir });
    }

    public override void OnRecordingCompleted()
    {
    }

    public override void OnInitializedPlayback()
    {
        // Resets the sentinel so starting playback does not fire every earlier shot.
        _lastPlayback = float.MinValue;
    }

    public override void Playback(float time)
    {
        // A backward seek resets the sentinel, so shots are not refired during a rewind.
        if (time < _lastPlayback) _lastPlayback = float.MinValue;
        // Fires shots with times in (last, now]. Example: last 4.2 and now 4.3 fires a shot at
        // 4.25, while a shot at 4.2 already fired on the earlier tick. A gap of 1 s or more counts
        // as a jump, and its shots are skipped.
        if (_lastPlayback != float.MinValue && time - _lastPlayback < 1f)
        {
            foreach (var s in _shots)
                if (s.Time > _lastPlayback && s.Time <= time)
                {
                    // Grenades replay as an explosion at their origin; other weapons are refired
                    // along their recorded direction.
                    if (s.Weapon == (byte)Weapon.Grenade) Explosions.Spawn(true, s.Origin);
                    else Weapons.Fire((Weapon)s.Weapon, s.Origin, s.Dir);
                }
        }
        _lastPlayback = time;

        foreach (var kv in _chutes)
        {
            // Offsetting by 1000 keeps replay chute keys apart from live owner ids, which are
            // bytes.
            var key = 1000 + kv.Key;
            if (!_hidden && SampleChute(kv.Value, time, out var cf))
            {
                // The final argument is true only on the tick the chute first appears.
                RemoteChutes.OnState(key, cf.Pos, cf.Yaw, cf.Roll, cf.Open, !_chuteShown.Contains(kv.Key));
                _chuteShown.Add(kv.Key);
            }
            else if (_chuteShown.Remove(kv.Key))
            {
                RemoteChutes.OnClosed(key);
            }
        }

        // Any sampling failure or the hidden flag hides the ghost instead of destroying it.
        foreach (var kv in _tracks)
        {
            var track = kv.Value;
            Vector3 pos = default;
            var rot = Quaternion.identity;
            bool visible = !_hidden && Sample(track, time, out pos, out rot);

            _ghosts.TryGetValue(kv.Key, out var p);
            if (!visible)
            {
                if (p != null && !p.Hidden) p.SetHidden(true);
                continue;
            }
            // Creates the ghost lazily, or again if its root was destroyed. Its current, previous
            // and replay poses all start at the sample, so it does not move in from a default
            // pose.
            if (p == null || p.Root == null)
            {
                p = Plane.Create(Plane.Kind.Replay, kv.Key);
                p.Pos = p.PrevPos = p.ReplayPos = pos;
                p.Rot = p.PrevRot = p.ReplayRot = rot;
                p.Root.SetPositionAndRotation(pos, rot);
                _ghosts[kv.Key] = p;
                // Registered in Planes.Replays until OnPlaybackCompleted removes it.
                Planes.Replays.Add(p);
            }
            if (p.Hidden) p.SetHidden(false);
            // Only the replay target pose is set here.
            p.ReplayPos = pos;
            p.ReplayRot = rot;
        }
    }

    static bool SampleChute(List<ChuteFrame> list, float time, out ChuteFrame f)
    {
        f = default;
        // Fails before the first frame or more than 0.15 s after the last one.
        if (list.Count == 0 || time < list[0].Time || time > list[list.Count - 1].Time + 0.15f)
            return false;

        // Finds the last frame with Time <= time. With times 0, 0.1, 0.2 and time 0.15, mid 1 sets
        // lo to 1, then mid 2 sets hi to 1, which leaves lo at 1, b at 2 and t at 0.5.
        int lo = 0, hi = list.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (list[mid].Time <= time) lo = mid;
            else hi = mid - 1;
        }
        // Past the last frame b equals lo and t is 0, so the last pose is held for the 0.15 s
        // grace period.
        int b = Mathf.Min(lo + 1, list.Count - 1);

        // A gap over 0.6 s means capture paused, for example because the chute was closed, so the
        // sample fails instead of interpolating across it.
        if (list[b].Time - list[lo].Time > 0.6f) return false;
        float t = lo == b ? 0f : Mathf.InverseLerp(list[lo].Time, list[b].Time, time);
        f.Pos = Vector3.Lerp(list[lo].Pos, list[b].Pos, t);
        // Yaw uses LerpAngle so it blends through the 360 wrap; roll and opening blend linearly.
        f.Yaw = Mathf.LerpAngle(list[lo].Yaw, list[b].Yaw, t);
        f.Roll = Mathf.Lerp(list[lo].Roll, list[b].Roll, t);
        f.Open = Mathf.Lerp(list[lo].Open, list[b].Open, t);
        return true;
    }

    /// <summary>
    /// Same search and gap rules as SampleChute, but the rotation is slerped.
    /// </summary>
    static bool Sample(List<Frame> list, float time, out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = Quaternion.identity;
        if (list.Count == 0 || time < list[0].Time || time > list[list.Count - 1].Time + 0.15f)
            return false;

        int lo = 0, hi = list.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (list[mid].Time <= time) lo = mid;
            else hi = mid - 1;
        }
        int b = Mathf.Min(lo + 1, list.Count - 1);

        if (list[b].Time - list[lo].Time > 0.6f) return false;
        float t = lo == b ? 0f : Mathf.InverseLerp(list[lo].Time, list[b].Time, time);
        pos = Vector3.Lerp(list[lo].Pos, list[b].Pos, t);
        rot = Quaternion.Slerp(list[lo].Rot, list[b].Rot, t);
        return true;
    }

    /// <summary>
    /// Closes the shown chutes and destroys the ghosts, so the next playback recreates them from
    /// scratch.
    /// </summary>
    public override void OnPlaybackCompleted()
    {
        foreach (var k in _chuteShown) RemoteChutes.OnClosed(1000 + k);
        _chuteShown.Clear();
        foreach (var p in _ghosts.Values)
        {
            Planes.Replays.Remove(p);
            p.Destroy();
        }
        _ghosts.Clear();
    }

    public override void OnHide(bool hide)
    {
        // Ghosts hide at once; chutes close on the next Playback because the hidden flag blocks
        // sampling.
        _hidden = hide;
        foreach (var p in _ghosts.Values) p.SetHidden(hide);
    }

    public override int GetSize()
    {
        // A shot is 4 + 1 + 12 + 12 = 29 bytes and a plane frame is 4 + 12 + 16 = 32 bytes. Each
        // track adds 5 bytes of id and count, so two 10-frame tracks add 650.
        int size = base.GetSize() + 4 + 4 + _shots.Count * 29;
        foreach (var l in _tracks.Values) size += 5 + l.Count * 32; // id + count + frames
        size += 4; // chute track count
        foreach (var l in _chutes.Values) size += 5 + l.Count * 28; // 4 + 12 + 4 + 4 + 4
        return size;
    }

    /// <summary>
    /// Section order is tracks, shots, then chutes, and ReadFromStream must follow it. Keeping
    /// chutes last is what lets older saves stop before that section.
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
        foreach (var sh in _shots)
        {
            s.WriteSingle(sh.Time);
            s.WriteByte(sh.Weapon);
            s.WriteVector3(sh.Origin);
            s.WriteVector3(sh.Dir);
        }
        s.WriteInt32(_chutes.Count);
        foreach (var kv in _chutes)
        {
            s.WriteByte(kv.Key);
            s.WriteInt32(kv.Value.Count);
            foreach (var f in kv.Value)
            {
                s.WriteSingle(f.Time);
                s.WriteVector3(f.Pos);
                s.WriteSingle(f.Yaw);
                s.WriteSingle(f.Roll);
                s.WriteSingle(f.Open);
            }
        }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        // Chutes are cleared later, just before their optional section.
        _tracks.Clear();
        _shots.Clear();
        int trackCount = s.ReadInt32();
        for (int i = 0; i < trackCount; i++)
        {
            byte id = s.ReadByte();
            int n = s.ReadInt32();
            var list = new List<Frame>(n);
            for (int j = 0; j < n; j++)
                list.Add(new Frame
                {
                    Time = s.ReadSingle(),
                    Pos = s.ReadVector3(),
                    Rot = s.ReadQuaternion()
                });
            // A duplicate id replaces the earlier track.
            _tracks[id] = list;
        }
        int shotCount = s.ReadInt32();
        for (int i = 0; i < shotCount; i++)
            _shots.Add(new Shot
            {
                Time = s.ReadSingle(),
                Weapon = s.ReadByte(),
                Origin = s.ReadVector3(),
                Dir = s.ReadVector3()
            });
        // recording from before chutes is the same save minus chutes, not a dead save.
        _chutes.Clear();
        // A failure partway through this section discards every chute track read so far, not only
        // the broken one.
        try
        {
            int chuteCount = s.ReadInt32();
            for (int i = 0; i < chuteCount; i++)
            {
                byte id = s.ReadByte();
                int n = s.ReadInt32();
                var list = new List<ChuteFrame>(n);
                for (int j = 0; j < n; j++)
                    list.Add(new ChuteFrame
                    {
                        Time = s.ReadSingle(),
                        Pos = s.ReadVector3(),
                        Yaw = s.ReadSingle(),
                        Roll = s.ReadSingle(),
                        Open = s.ReadSingle()
                    });
                _chutes[id] = list;
            }
        }
        catch { _chutes.Clear(); }
    }
}
