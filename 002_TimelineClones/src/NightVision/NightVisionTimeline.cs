/*
 * Records when the night-vision goggles are switched on and off during a timeline recording, and
 * replays them as goggles worn by the avatar that a rig recorder is playing back. The static
 * helper registers the recorder type under id 241 in the serializer's private registry through
 * reflection. On each Tick it creates at most one recorder per recording, and only once the toggle
 * is down and a rig recorder exists that differs from the one present when recording began. The
 * recorder stores a list of on/off flips and a sampled face rotation, and serializes both. On
 * playback it finds the rig recorder by RigId to get the avatar. Recorders that are playing are
 * tracked so Clear can destroy their goggles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.VRMK;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Selvetor;
namespace NightVision;
internal static class NightVisionTimeline
{
    /// <summary>
    /// Used both as SerializeableID and as the registry key, so saved data reads back as
    /// NightVisionRecorder only while the two match.
    /// </summary>
    internal const byte RecorderId = 241;
    private static bool _wasRecording;
    private static NightVisionRecorder _current;
    /// <summary>
    /// The rig recorder that already existed when recording started. Tick will not attach goggles
    /// to it, only to a different rig recorder that appears later.
    /// </summary>
    private static RigmanagerRecorder _rigBefore;
    private static readonly List<NightVisionRecorder> _playing = new List<NightVisionRecorder>();
    internal static void Register()
    {
        // If the private field is missing or has another type, registry is null and nothing gets
        // registered.
        var registry = typeof(SerializableRegistry)
            .GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?
            .GetValue(null) as Dictionary<byte, Type>;
        if (registry != null)
        {
            registry[RecorderId] = typeof(NightVisionRecorder);
        }
    }
    internal static void Playing(NightVisionRecorder r)
    {
        if (!_playing.Contains(r))
        {
            _playing.Add(r);
        }
    }
    internal static void Stopped(NightVisionRecorder r)
    {
        _playing.Remove(r);
    }
    internal static void Clear()
    {
        // Forget does not remove entries from _playing, so the list is emptied after the loop.
        foreach (var r in _playing)
        {
            r.Forget();
        }
        _playing.Clear();
        _current = null;
        _rigBefore = null;
    }
    internal static void Tick(bool down)
    {
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
            return;
        }
        // This is the first tick of a new recording, so drop any recorder left from the last one
        // and note the rig recorder that is present now.
        if (!_wasRecording)
        {
            _current = null;
            _rigBefore = WorldPlayer.currentRigmanagerRecorder;
        }
        _wasRecording = true;
        var rig = WorldPlayer.currentRigmanagerRecorder;
        // There is at most one recorder per recording. Once it exists, Capture logs every later
        // flip, so Tick has nothing more to do.
        if (_current != null || !down || rig == null || rig == _rigBefore)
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
        var r = new NightVisionRecorder();
        r.OnInitializedRecording(null);
        r.RigId = rig.recorderID;
        r.recording = true;
        // Playback timing starts from the playhead at creation, not from zero.
        r.initTime = WorldPlayer.playHead;
        player.AddRecorderToRecord(r);
        _current = r;
    }
}
public class NightVisionRecorder : ObjectRecorder
{
    private readonly List<Flip> _flips = new List<Flip>();
    private Quaternion _face = Quaternion.identity;
    private const int FaceSamples = 20;
    private bool _faceKnown;
    private int _samples;
    private GoggleModel _model = GoggleModel.Dual;
    internal ushort RigId;
    private NightGoggles _goggles;
    private Il2CppSLZ.VRMK.Avatar _avatar;
    private bool _hidden;
    private bool _listed;
    public override byte SerializeableID => NightVisionTimeline.RecorderId;
    public override string GetName()
    {
        return "Night Vision";
    }
    public override void OnInitializedRecording(UnityEngine.Object obj)
    {
        _flips.Clear();
        _samples = 0;
    }
    /// <summary>
    /// A flip is appended only when the state differs from the last logged one. The list therefore
    /// alternates, and its first entry is whatever state held at the first capture.
    /// </summary>
    public override void Capture(float time)
    {
        bool on = NightVisionMod.On.Value;
        _model = NightVisionMod.Model;
        if (_flips.Count == 0 || _flips[^1].Down != on)
        {
            _flips.Add(new Flip { Time = time, Down = on });
        }
        // Your face doesn't change between sessions. The patch keeps probing;
        // twenty good samples is plenty to make the bone local frame
        if (_samples < FaceSamples && NightVisionMod.FaceInHead(out var r))
        {
            _face = r;
            _faceKnown = true;
            _samples++;
        }
    }
    public override void OnRecordingCompleted()
    {
    }
    public override void OnInitializedPlayback()
    {
        _listed = true;
        NightVisionTimeline.Playing(this);
    }
    public override void Playback(float time)
    {
        // This covers playback that reaches the recorder after Forget, or without
        // OnInitializedPlayback, so the recorder is listed again before Clear needs it.
        if (!_listed)
        {
            OnInitializedPlayback();
        }
        if (_hidden || !DownAt(time))
        {
            _goggles?.Set(false);
            return;
        }
        var player = WorldPlayer.Instance;
        var rig = player != null && RigId != 0
            ? player.GetObjectRecorder(RigId) as RigmanagerRecorder
            : null;
        var avatar = rig != null ? rig.currentPlaybackAvatar : null;
        if (avatar == null)
        {
            return;
        }
        // New goggles are built when the old ones lost their Root or the rig now plays back a
        // different avatar. The face rotation is passed only if at least one sample was captured,
        // and null otherwise.
        if (_goggles?.Root == null || _avatar != avatar)
        {
            _goggles?.Destroy();
            _goggles = NightGoggles.WearOnClone(avatar, _faceKnown ? _face : (Quaternion?)null, _model);
            _avatar = avatar;
        }
        _goggles?.Set(true);
    }
    /// <summary>
    /// Keeps the state of the last flip at or before time. With flips (1 s on, 4 s off) it gives on
    /// at 2 s and off at 5 s, and false before 1 s because nothing has matched yet.
    /// </summary>
    private bool DownAt(float time)
    {
        bool down = false;
        foreach (var f in _flips)
        {
            if (f.Time > time)
            {
                break;
            }
            down = f.Down;
        }
        return down;
    }
    internal void Forget()
    {
        _goggles?.Destroy();
        _goggles = null;
        _avatar = null;
        _listed = false;
    }
    public override void OnPlaybackCompleted()
    {
        Forget();
        NightVisionTimeline.Stopped(this);
    }
    public override void OnHide(bool hide)
    {
        _hidden = hide;
        if (!hide)
        {
            return;
        }
        _goggles?.Set(false);
    }
    private struct Flip
    {
        public float Time;
        public bool Down;
    }
    public override int GetSize()
    {
        // Matches WriteToStream: 2 for RigId, 1 for the face flag, 16 for the quaternion, 4 for
        // the count, 1 for the model, and 5 per flip.
        return base.GetSize() + 2 + 1 + 16 + 4 + 1 + _flips.Count * 5;
    }
    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteUInt16(RigId);
        s.WriteByte((byte)(_faceKnown ? 1 : 0));
        s.WriteSingle(_face.x);
        s.WriteSingle(_face.y);
        s.WriteSingle(_face.z);
        s.WriteSingle(_face.w);
        // -1-count marks a new format, so the old list-first saves still read
        s.WriteInt32(-_flips.Count - 1);
        s.WriteByte((byte)_model);
        foreach (var f in _flips)
        {
            s.WriteSingle(f.Time);
            s.WriteByte((byte)(f.Down ? 1 : 0));
        }
    }
    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        RigId = s.ReadUInt16();
        _faceKnown = s.ReadByte() != 0;
        _face = new Quaternion(s.ReadSingle(), s.ReadSingle(), s.ReadSingle(), s.ReadSingle());
        _flips.Clear();
        int n = s.ReadInt32();
        // A non-negative count means the flips follow directly, with no model byte in between.
        if (n < 0)
        {
            n = -n - 1;
            // Older saves carry no model byte, so `_model` keeps its current value, which is
            // Dual on a fresh instance.
            _model = (GoggleModel)s.ReadByte();
        }
        for (int i = 0; i < n; i++)
        {
            _flips.Add(new Flip { Time = s.ReadSingle(), Down = s.ReadByte() != 0 });
        }
    }
}
