/*
 * Records when the local player's night-vision goggles go down or up during a world recording, and
 * replays that on the avatar of a chosen rig recorder during playback. NightVisionTimeline.Tick is
 * called with the current goggle state and adds at most one NightVisionRecorder per recording to
 * the active world player. That recorder logs each state change and a face rotation, and stores
 * the id of the rig recorder it follows. During playback each recorder puts itself in the static
 * playing list, so Clear can strip every spawned set of goggles at once. OnPlaybackCompleted takes
 * it out of that list again.
 */
using Il2CppSLZ.VRMK;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace NightVision;

internal static class NightVisionTimeline
{
    /// <summary>
    /// The byte that SerializeableID returns and that Register maps to NightVisionRecorder. The
    /// registry holds one type per byte, and the other recorders in these files use 240, 238 and
    /// 234.
    /// </summary>
    internal const byte RecorderId = 241;

    /// <summary>
    /// Recorders in playback, without duplicates. Clear walks this list to remove their goggles.
    /// </summary>
    private static readonly List<NightVisionRecorder> _playing = [];
    private static bool _wasRecording;
    private static NightVisionRecorder? _current;
    /// <summary>
    /// The rig recorder that was current on the first tick of a recording. Tick waits until the
    /// world player reports a different one before it starts a recorder.
    /// </summary>
    private static RigmanagerRecorder? _rigBefore;

    internal static void Register()
    {
        // Reads the registry's private static dictionary by reflection and maps RecorderId to
        // NightVisionRecorder. If the field is missing or is not a Dictionary<byte, Type>, nothing
        // is registered. Calling this again only rewrites the same entry.
        var registry =
            typeof(SerializableRegistry)
                .GetField("recorderTypeRegistry",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static)
                ?.GetValue(null) as Dictionary<byte, Type>;
        if (registry is not null)
            registry[RecorderId] = typeof(NightVisionRecorder);
    }

    internal static void Playing(NightVisionRecorder r)
    {
        if (!_playing.Contains(r)) _playing.Add(r);
    }

    internal static void Stopped(NightVisionRecorder r) => _playing.Remove(r);

    internal static void Clear()
    {
        // Forget destroys each recorder's goggles and clears its listed flag, so a later Playback
        // call lists it again through OnInitializedPlayback.
        foreach (var r in _playing) r.Forget();
        _playing.Clear();
        _current = null;
        _rigBefore = null;
    }

    internal static void Tick(bool down)
    {
        // Outside a recording the state resets, so the next recording is handled from scratch.
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
            return;
        }
        // On the first tick of a recording, the current rig recorder is taken as the baseline.
        if (!_wasRecording)
        {
            _current = null;
            _rigBefore = WorldPlayer.currentRigmanagerRecorder;
        }
        _wasRecording = true;

        var rig = WorldPlayer.currentRigmanagerRecorder;
        // A recorder starts only once per recording, only while the goggles are down, and only
        // when a rig recorder exists that differs from the baseline. For example, if recording
        // starts with no rig recorder and one appears while the goggles are down, the recorder
        // starts on that tick.
        if (_current is not null || !down || rig is null || rig == _rigBefore)
            return;

        var player = TimelineMainClass.timelineHolder is not null
            ? TimelineMainClass.timelineHolder.worldPlayer
            : WorldPlayer.Instance;
        if (player is null) return;

        // Register runs again here, so the type entry exists before the recorder joins the
        // recording.
        Register();
        var r = new NightVisionRecorder();
        r.OnInitializedRecording(null);
        // Playback looks up the rig recorder by this id to find the avatar to dress.
        r.RigId = rig.recorderID;
        r.recording = true;
        r.initTime = WorldPlayer.playHead;
        player.AddRecorderToRecord(r);
        _current = r;
    }
}

/// <summary>
/// Replays the goggles on whoever was running the rig.
/// </summary>
public class NightVisionRecorder : ObjectRecorder
{
    internal ushort RigId;

    /// <summary>
    /// One goggle state change, stamped with its recording time.
    /// </summary>
    private struct Flip
    {
        public float Time;
        public bool Down;
    }

    private readonly List<Flip> _flips = [];
    private Quaternion _face = Quaternion.identity;
    private bool _faceKnown;
    /// <summary>
    /// Only the first 20 successful face reads overwrite _face, so the stored rotation is the last
    /// of those reads.
    /// </summary>
    private const int FaceSamples = 20;
    private int _samples;
    private NightGoggles? _goggles;
    private Il2CppSLZ.VRMK.Avatar? _avatar;
    private bool _hidden;
    private bool _listed;
    private GoggleModel _model = GoggleModel.NVG;

    public override byte SerializeableID => NightVisionTimeline.RecorderId;
    public override string GetName() => "Night Vision";

    public override void OnInitializedRecording(UnityEngine.Object? obj)
    {
        _flips.Clear();
        _samples = 0;
    }

    public override void Capture(float time)
    {
        // A flip is added on the first capture and whenever the state differs from the last flip.
        // So captures of down, down, up at times 0, 1, 2 store only (0, down) and (2, up).
        bool d = NightVisionMod.On.Value;
        _model = NightVisionMod.Model;
        if (_flips.Count == 0 || _flips[^1].Down != d)
            _flips.Add(new Flip { Time = time, Down = d });

        if (_samples < FaceSamples && NightVisionMod.FaceInHead(out var q))
        {
            _face = q;
            _faceKnown = true;
            _samples++;
        }
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback()
    {
        _listed = true;
        NightVisionTimeline.Playing(this);
    }

    public override void Playback(float time)
    {
        // Playback can arrive without OnInitializedPlayback, so the recorder lists itself on
        // demand.
        if (!_listed) OnInitializedPlayback();
        if (!_hidden && DownAt(time))
        {
            var player = WorldPlayer.Instance;
            // A RigId of 0 means no rig was bound, so no avatar is looked up.
            var rig = player is not null && RigId != 0
                ? player.GetObjectRecorder(RigId) as RigmanagerRecorder
                : null;
            var avatar = rig?.currentPlaybackAvatar;
            if (avatar == null) return;

            // The goggles are rebuilt when their root is gone or the rig's playback avatar has
            // changed. The old set is destroyed first, so this recorder holds one set at most.
            if (_goggles?.Root == null || _avatar != avatar)
            {
                _goggles?.Destroy();
                _goggles = NightGoggles.WearOnClone(avatar,
                    _faceKnown ? _face : null, _model);
                _avatar = avatar;
            }
            _goggles?.Set(true);
        }
        else
            _goggles?.Set(false);
    }

    /// <summary>
    /// The last flip at or before time decides the state, and the result is false before the first
    /// flip. With flips (0, up), (2, down), (5, up), time 3 gives down and time 6 gives up.
    /// </summary>
    private bool DownAt(float time)
    {
        bool d = false;
        foreach (var f in _flips)
        {
            if (f.Time > time) break;
            d = f.Down;
        }
        return d;
    }

    /// <summary>Takes our goggles off and lets go of the avatar.</summary>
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

    /// <summary>
    /// While hidden, Playback takes its else branch, so the goggles stay off until the recorder is
    /// unhidden.
    /// </summary>
    public override void OnHide(bool hide)
    {
        _hidden = hide;
        if (hide) _goggles?.Set(false);
    }

    /// <summary>
    /// The size is 2 for RigId, 1 for the face flag, 16 for four floats, 4 for the count and 1 for
    /// the model byte, plus 5 per flip (a float and a byte). This matches WriteToStream.
    /// </summary>
    public override int GetSize() => base.GetSize() + 2 + 1 + 16 + 4 + 1 + _flips.Count * 5;

    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteUInt16(RigId);
        s.WriteByte(_faceKnown ? (byte)1 : (byte)0);
        s.WriteSingle(_face.x);
        s.WriteSingle(_face.y);
        s.WriteSingle(_face.z);
        s.WriteSingle(_face.w);
        // The count is stored as -count-1 to mark that a model byte follows, so 3 flips are
        // written as -4.
        s.WriteInt32(-_flips.Count - 1);
        s.WriteByte((byte)_model);
        foreach (var f in _flips)
        {
            s.WriteSingle(f.Time);
            s.WriteByte(f.Down ? (byte)1 : (byte)0);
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
        // A negative count means the model byte is present, and -4 becomes 3. A non-negative count
        // is used as it stands and leaves _model unchanged.
        if (n < 0)
        {
            n = -n - 1;
            _model = (GoggleModel)s.ReadByte();
        }
        for (int i = 0; i < n; i++)
            _flips.Add(new Flip { Time = s.ReadSingle(), Down = s.ReadByte() != 0 });
    }
}
