/*
 * Records the bones of locally dragged ragdoll rigs during a world recording and replays them onto
 * each rig's playback avatar. Install registers RagdollRecorder and puts a prefix on
 * RigmanagerRecorder.Playback. The prefix holds back a rig's own playback while that rig is
 * dragged locally or is claimed by a playing RagdollRecorder. Tick adds one recorder per recording
 * once any drag is live, and reverts live drags when the play head moves back before they began.
 * Recorders in playback sit in the static Playing list, which the prefix, IsRagdolled and
 * DeadInReplay all scan.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;
using Il2CppSLZ.VRMK;

namespace TimelineClones;

internal static class RagdollTimeline
{
    internal const byte RecorderId = 234;
    /// <summary>
    /// Recorders in playback. OnInitializedPlayback and Playback add to it, and OnPlaybackCompleted
    /// removes from it.
    /// </summary>
    internal static readonly List<RagdollRecorder> Playing = [];
    /// <summary>
    /// The play head at which Tick first saw each live drag id.
    /// </summary>
    private static readonly Dictionary<ushort, float> LiveStarts = [];
    private static bool _wasRecording;
    private static RagdollRecorder? _current;
    /// <summary>
    /// Cached reflection lookup of the rig recorder's voiceSource field.
    /// </summary>
    private static FieldInfo? _voiceField;

    internal static void Install(Harmony harmony)
    {
        var registry =
            typeof(SerializableRegistry)
                .GetField("recorderTypeRegistry",
                    BindingFlags.NonPublic | BindingFlags.Static)
                ?.GetValue(null) as Dictionary<byte, Type>;
        if (registry is not null)
            registry[RecorderId] = typeof(RagdollRecorder);

        var playback = AccessTools.Method(typeof(RigmanagerRecorder),
            "Playback");
        Selvetor.Patches.Prefix("clones-ragdoll-playback", playback, typeof(RagdollTimeline), nameof(PlaybackPrefix));
        CloneGuns.Install(harmony);
    }

    /// <summary>
    /// Returns false, so the rig's own playback is skipped, when the rig is dragged locally or a
    /// playing recorder has a track for it that has begun by the play head. If any step throws, it
    /// falls through to true and the rig plays normally.
    /// </summary>
    private static bool PlaybackPrefix(RigmanagerRecorder __instance)
    {
        try
        {
            var id = __instance.recorderID;
            if (RagdollDrag.IsLive(id)) return false;
            float t = WorldPlayer.playHead;
            foreach (var r in Playing)
                if (r.Owns(id, t)) return false;
        }
        catch { }
        return true;
    }

    internal static float PlayHead => WorldPlayer.playHead;

    internal static void SetVoiceMuted(ushort id, bool muted)
    {
        var player = WorldPlayer.Instance;
        if (player is null) return;
        var rec = player.GetObjectRecorder(id) as RigmanagerRecorder;
        if (rec is null) return;
        // The field is looked up once, across public and non-public instance fields. If it is
        // missing, source stays null and nothing changes.
        _voiceField ??= typeof(RigmanagerRecorder)
            .GetField("voiceSource", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        var source = _voiceField?.GetValue(rec) as UnityEngine.AudioSource;
        // Mute is written only when it differs from the wanted state.
        if (source != null && source.mute != muted) source.mute = muted;
    }

    /// <summary>
    /// Uses the same test as PlaybackPrefix, so it is true exactly when that prefix would hold back
    /// the rig's own playback.
    /// </summary>
    internal static bool IsRagdolled(ushort id)
    {
        if (RagdollDrag.IsLive(id)) return true;
        float t = WorldPlayer.playHead;
        foreach (var r in Playing)
            if (r.Owns(id, t)) return true;
        return false;
    }

    /// <summary>True only while a replayed clip is dead.</summary>
    internal static bool DeadInReplay(ushort id)
    {
        // DeadBy is true once the play head is at or past the track's recorded death time.
        float t = WorldPlayer.playHead;
        foreach (var r in Playing)
            if (r.DeadBy(id, t)) return true;
        return false;
    }

    /// <summary>Starts or stops a clip from the local drag state.</summary>
    internal static void Tick()
    {
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
        }
        else
        {
            if (!_wasRecording) _current = null;
            _wasRecording = true;
            // A recorder starts on the first tick of a recording where any drag is live, and only
            // once per recording.
            if (_current == null && RagdollDrag.LiveById.Count > 0)
            {
                var player = TimelineMainClass.timelineHolder is not null
                    ? TimelineMainClass.timelineHolder.worldPlayer
                    : WorldPlayer.Instance;
                if (player is not null)
                {
                    var r = new RagdollRecorder();
                    r.OnInitializedRecording(null);
                    r.recording = true;
                    r.initTime = WorldPlayer.playHead;
                    player.AddRecorderToRecord(r);
                    _current = r;
                }
            }
        }
        // This part runs whether or not a recording is in progress, and it returns early when
        // there is nothing to track.
        if (LiveStarts.Count == 0 && RagdollDrag.LiveById.Count == 0) return;

        // Scrubbing back before a clip began releases its bones.
        foreach (var kv in new List<KeyValuePair<ushort, float>>(LiveStarts))
            if (WorldPlayer.playHead < kv.Value - 0.1f)
            {
                // Removing entries here works because the loop walks a copy of LiveStarts. A drag
                // first seen at 12.0 is reverted once the play head drops below 11.9.
                RagdollDrag.Revert(kv.Key);
                LiveStarts.Remove(kv.Key);
            }
        // A newly live drag gets the current play head as its start.
        foreach (var id in RagdollDrag.LiveById.Keys)
            if (!LiveStarts.ContainsKey(id))
                LiveStarts[id] = WorldPlayer.playHead;
    }

    /// <summary>
    /// Clear forgets the start times but leaves the drags live.
    /// </summary>
    internal static void Clear() => LiveStarts.Clear();
}

/// <summary>
/// One record per ragdolled rig: hip position, then rigAnim's eleven drive
/// bone rotations, at about thirty times a second.
/// </summary>
public class RagdollRecorder : ObjectRecorder
{
    /// <summary>
    /// One track per rig recorder id.
    /// </summary>
    private readonly Dictionary<ushort, Track> _tracks = [];
    /// <summary>
    /// Times, HipPos and Rots grow together, with 11 rotations per frame in Rots, so bone k of
    /// frame i sits at index i*11+k.
    /// </summary>
    private class Track
    {
        public readonly List<float> Times = [];
        public readonly List<Vector3> HipPos = [];
        public readonly List<Quaternion> Rots = []; // rigAnim's drive order, 11 per frame
        /// <summary>
        /// A value of -1 means no death was recorded.
        /// </summary>
        public float DeadAt = -1f;
    }
    private float _lastCapture = -3.4e38f;
    /// <summary>
    /// Scratch array refilled for each track during Playback.
    /// </summary>
    private readonly Transform?[] _bones = new Transform?[BoneCount];
    private const int BoneCount = 11; // RagdollDrag.Bones.Length, the drive order

    public override byte SerializeableID => RagdollTimeline.RecorderId;

    public override string GetName() => "Ragdoll Drags";

    internal bool DeadBy(ushort id, float t) =>
        _tracks.TryGetValue(id, out var tr) && tr.DeadAt >= 0 && t >= tr.DeadAt;

    /// <summary>
    /// A track claims its rig from its first frame onward, including after its last frame.
    /// </summary>
    internal bool Owns(ushort id, float t) =>
        _tracks.TryGetValue(id, out var tr) && tr.Times.Count > 0 && t >= tr.Times[0];

    public override void OnInitializedRecording(UnityEngine.Object? obj)
    {
        _tracks.Clear();
    }

    public override void Capture(float time)
    {
        // Frames are captured at most 30 times a second, covering all live drags in one pass.
        if (time - _lastCapture < 1f / 30f) return;
        _lastCapture = time;
        foreach (var d in RagdollDrag.LiveById.Values)
        {
            // A drag whose first transform is missing is skipped for this frame.
            if (d.T[0] == null) continue;
            if (!_tracks.TryGetValue(d.Id, out var tr)) _tracks[d.Id] = tr = new Track();
            // The death time is set once, on the first frame where the body is dead with Hp at
            // most 0.5.
            if (tr.DeadAt < 0 && d.Body != null && d.Body.Dead && d.Body.Hp <= 0.5f) tr.DeadAt = time;
            tr.Times.Add(time);
            tr.HipPos.Add(d.T[0].position);
            // Slot 0 holds the hip's world rotation. Slots 1 to 10 hold local rotations, with
            // identity where a bone is missing.
            tr.Rots.Add(d.T[0].rotation);
            for (int k = 1; k < BoneCount; k++)
                tr.Rots.Add(d.T[k] != null ? d.T[k].localRotation : Quaternion.identity);
        }
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback()
    {
        if (!RagdollTimeline.Playing.Contains(this))
            RagdollTimeline.Playing.Add(this);
    }

    // Runs during both the recorded part of playback and a rewind, so the
    // bones follow the slider and roll back as it moves.
    public override void Playback(float time)
    {
        if (!RagdollTimeline.Playing.Contains(this))
            RagdollTimeline.Playing.Add(this);
        var wp = WorldPlayer.Instance;
        if (wp is null) return;
        foreach (var kv in _tracks)
        {
            var tr = kv.Value;
            // A track that has not started by this time is skipped, leaving the rig to its own
            // playback.
            if (tr.Times.Count == 0 || time < tr.Times[0]) continue;
            // The local drag is authoritative.
            if (RagdollDrag.IsLive(kv.Key)) continue;
            var r = wp.GetObjectRecorder(kv.Key) as RigmanagerRecorder;
            var avatar = r?.currentPlaybackAvatar;
            var animator = avatar != null ? avatar.animator : null;
            if (animator == null) continue;
            for (int k = 0; k < BoneCount; k++)
                _bones[k] = animator.GetBoneTransform(RagdollDrag.Bones[k]);
            // If the second bone lookup fails, Spine is used in its place.
            if (_bones[1] == null)
                _bones[1] = animator.GetBoneTransform(HumanBodyBones.Spine);
            // Without a hip bone the track cannot be placed, so it is skipped.
            if (_bones[0] == null) continue;

            // A binary search with the midpoint rounded up finds the last frame at or before time.
            // Time is at least Times[0] here, so n is valid. With times 0.000, 0.033 and 0.067 and
            // time 0.05, n is 1 and t is 0.5.
            int n = 0, hi = tr.Times.Count - 1;
            while (n < hi) { int mid = (n + hi + 1) / 2; if (tr.Times[mid] <= time) n = mid; else hi = mid - 1; }
            // On the last frame m equals n and t is 0, so the final pose holds.
            int m = Mathf.Min(n + 1, tr.Times.Count - 1);
            float t = m == n ? 0f : Mathf.InverseLerp(tr.Times[n], tr.Times[m], time);
            // The hip gets a world position and rotation, and the other bones get local rotations.
            _bones[0]!.SetPositionAndRotation(Vector3.Lerp(tr.HipPos[n], tr.HipPos[m], t),
                Quaternion.Slerp(tr.Rots[n * BoneCount], tr.Rots[m * BoneCount], t));
            for (int k = 1; k < BoneCount; k++)
                if (_bones[k] != null)
                    _bones[k]!.localRotation = Quaternion.Slerp(tr.Rots[n * BoneCount + k], tr.Rots[m * BoneCount + k], t);
        }
    }

    public override void OnPlaybackCompleted()
    {
        RagdollTimeline.Playing.Remove(this);
    }

    public override void OnHide(bool hide) { }

    public override int GetSize()
    {
        int n = base.GetSize() + 4;
        // Each track adds 10 bytes of header (id 2, count 4, DeadAt 4) and 192 per frame (time 4,
        // hip 12, eleven quaternions at 16 each).
        foreach (var tr in _tracks.Values) n += 10 + tr.Times.Count * 192;
        return n;
    }

    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteInt32(_tracks.Count);
        foreach (var kv in _tracks)
        {
            var tr = kv.Value;
            s.WriteUInt16(kv.Key);
            // The count is stored as -count-1 to mark that DeadAt follows, so 5 frames are written
            // as -6.
            s.WriteInt32(-tr.Times.Count - 1);
            s.WriteSingle(tr.DeadAt);
            for (int i = 0; i < tr.Times.Count; i++)
            {
                s.WriteSingle(tr.Times[i]);
                s.WriteVector3(tr.HipPos[i]);
                for (int k = 0; k < BoneCount; k++) s.WriteQuaternion(tr.Rots[i * BoneCount + k]);
            }
        }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        _tracks.Clear();
        int n = s.ReadInt32();
        for (int t = 0; t < n; t++)
        {
            var id = s.ReadUInt16();
            var tr = new Track();
            int c = s.ReadInt32();
            // A non-negative count means no DeadAt was stored. Such a track gets DeadAt set to its
            // first frame time, so DeadBy reports it dead from the moment it starts.
            bool old = c >= 0;
            if (!old) { c = -c - 1; tr.DeadAt = s.ReadSingle(); }
            for (int i = 0; i < c; i++)
            {
                tr.Times.Add(s.ReadSingle());
                tr.HipPos.Add(s.ReadVector3());
                for (int k = 0; k < BoneCount; k++) tr.Rots.Add(s.ReadQuaternion());
            }
            if (old && tr.Times.Count > 0) tr.DeadAt = tr.Times[0];
            _tracks[id] = tr;
        }
    }
}
