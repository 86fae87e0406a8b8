using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.VRMK;
using Timeline;
using Timeline.Serialization;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace TimelineClones;

// ===== RagdollTimeline =====

// Keeps live ragdolls in step with the world recording: while recording, a
// RagdollRecorder captures their motion; during playback, rig playback is
// skipped for bodies the ragdoll track or physics own.
internal static class RagdollTimeline
{
    /// <summary>
    /// Must equal RagdollRecorder.SerializeableID (234), or saved tracks cannot be read back.
    /// </summary>
    internal const byte RecorderId = 234;
    internal static readonly List<RagdollRecorder> Playing = new();
    private static readonly Dictionary<ushort, float> LiveStarts = new();
    private static bool _wasRecording;
    private static RagdollRecorder _current;

    internal static void Install(HarmonyLib.Harmony harmony)
    {
        // Register so the timeline file knows how to store the data.
        var reg = typeof(SerializableRegistry)
            .GetField("recorderTypeRegistry", BindingFlags.Static | BindingFlags.NonPublic)
            ?.GetValue(null) as Dictionary<byte, Type>;
        // If the registry field is not found, registration is skipped silently, and only saving
        // and loading of ragdoll tracks is affected.
        if (reg != null) reg[RecorderId] = typeof(RagdollRecorder);

        var playback = AccessTools.Method(typeof(RigmanagerRecorder), nameof(RigmanagerRecorder.Playback));
        // Skip rig playback for bodies that are live or covered by a ragdoll
        // track, so it does not fight the physics or the recorded ragdoll.
        Selvetor.Patches.Prefix("clones-ragdoll-playback", playback, typeof(RagdollTimeline), nameof(PlaybackPrefix));

        CloneGuns.Install(harmony);
    }

    // Only the exact recorder of a live body, or one a playing ragdoll track
    // covers at the play head, is skipped; every other rig plays normally.
    private static bool PlaybackPrefix(RigmanagerRecorder __instance)
    {
        try
        {
            ushort recorderId = __instance.recorderID;
            // Returning false skips the original Playback, so physics keeps the pose.
            if (RagdollDrag.IsLive(recorderId)) return false;
            float t = WorldPlayer.playHead;
            foreach (RagdollRecorder r in Playing)
                if (r.Owns(recorderId, t)) return false;
        }
        catch { }
        return true;
    }

    internal static float PlayHead => WorldPlayer.playHead;

    internal static void Tick()
    {
        // One ragdoll track per recording: reset when recording stops or
        // starts again.
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
        }
        else
        {
            // A new recording session starts a new track instead of appending to the one from
            // before.
            if (!_wasRecording) _current = null;
            _wasRecording = true;
            if (_current == null && RagdollDrag.LiveById.Count > 0)
            {
                Timeline.WorldRecording.WorldPlayer player = TimelineMainClass.timelineHolder != null
                    ? TimelineMainClass.timelineHolder.worldPlayer
                    : WorldPlayer.Instance;

                // Start a ragdoll track for this recording once a body is live.
                if (player != null)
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

        if (LiveStarts.Count == 0 && RagdollDrag.LiveById.Count == 0) return;

        // Iterates over a copy because entries are removed inside the loop.
        foreach (var kv in new List<KeyValuePair<ushort, float>>(LiveStarts))
        {
            // Revert a body once playback rewinds before the point it went live.
            if (WorldPlayer.playHead < kv.Value - 0.1f)
            {
                RagdollDrag.Revert(kv.Key);
                LiveStarts.Remove(kv.Key);
            }
        }

        // Remember when each body went live.
        foreach (ushort id in RagdollDrag.LiveById.Keys)
            if (!LiveStarts.ContainsKey(id)) LiveStarts[id] = WorldPlayer.playHead;
    }

    internal static void Clear() => LiveStarts.Clear();
}

// Records, per live clone, the hip position and the rotations of the ragdoll
// bones (hips world rotation, the rest local), in RagdollDrag.Bones order, and
// plays them back onto the clone's avatar.
public class RagdollRecorder : ObjectRecorder
{
    public override byte SerializeableID => RagdollTimeline.RecorderId;
    public override string GetName() => "Ragdoll Drags";

    private readonly Dictionary<ushort, Track> _tracks = new();
    private float _lastCapture = float.MinValue;
    private readonly Transform[] _bones = new Transform[11];
    private const int B = 11; // RagdollDrag.Bones.Length

    private class Track
    {
        public readonly List<float> Times = new();
        public readonly List<Vector3> HipPos = new();
        public readonly List<Quaternion> Rots = new(); // B per sample - RagdollDrag.Bones ORDER, 0 = Hips
    }

    internal bool Owns(ushort id, float t)
    {
        // A track owns its clone only from its first sample on, so earlier playback stays with the
        // rig.
        return _tracks.TryGetValue(id, out Track tr) && tr.Times.Count > 0 && t >= tr.Times[0];
    }

    public override void OnInitializedRecording(UnityEngine.Object obj) { _tracks.Clear(); }

    public override void Capture(float time)
    {
        // 30 fps is plenty for a drag and keeps the file small.
        if (time - _lastCapture < 1f / 30f) return;
        _lastCapture = time;
        foreach (RagdollDrag.Live live in RagdollDrag.LiveById.Values)
        {
            if (live.T[0] == null) continue;
            if (!_tracks.TryGetValue(live.Id, out Track tr)) _tracks[live.Id] = tr = new Track();
            tr.Times.Add(time);
            tr.HipPos.Add(live.T[0].position);
            tr.Rots.Add(live.T[0].rotation);
            // Exactly B rotations are added per sample, with identity for missing bones, so index
            // lo × B + i always lines up.
            for (int i = 1; i < B; i++)
                tr.Rots.Add(live.T[i] != null ? live.T[i].localRotation : Quaternion.identity);
        }
    }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback()
    {
        if (!RagdollTimeline.Playing.Contains(this)) RagdollTimeline.Playing.Add(this);
    }

    public override void Playback(float time)
    {
        // Pose each tracked clone that is not live from the samples around
        // the play head, onto the avatar its rig recorder plays back.
        if (!RagdollTimeline.Playing.Contains(this)) RagdollTimeline.Playing.Add(this);
        WorldPlayer player = WorldPlayer.Instance;
        if (player == null) return;

        foreach (var kv in _tracks)
        {
            Track tr = kv.Value;
            if (tr.Times.Count == 0 || time < tr.Times[0] || RagdollDrag.IsLive(kv.Key)) continue;
            RigmanagerRecorder rec = player.GetObjectRecorder(kv.Key) as RigmanagerRecorder;
            Avatar a = rec != null ? rec.currentPlaybackAvatar : null;
            Animator anim = a != null ? a.animator : null;
            if (anim == null) continue;
            for (int i = 0; i < B; i++) _bones[i] = anim.GetBoneTransform(RagdollDrag.Bones[i]);
            // humanoids without a chest use the mecanim spine for track index 1 too
            if (_bones[1] == null) _bones[1] = anim.GetBoneTransform(HumanBodyBones.Spine);
            if (_bones[0] == null) continue;

            // find the last sample at or before the play head
            int lo = 0, hi = tr.Times.Count - 1;
            // The upper-middle split (+1) ensures progress when lo = mid. A time before the first
            // sample has already been skipped.
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (tr.Times[mid] <= time) lo = mid; else hi = mid - 1;
            }
            int nx = Mathf.Min(lo + 1, tr.Times.Count - 1);
            // On the last sample, nx equals lo, so the pose holds the final frame.
            float f = nx == lo ? 0f : Mathf.InverseLerp(tr.Times[lo], tr.Times[nx], time);

            // The hips get position and rotation; the other bones local rotation.
            _bones[0].SetPositionAndRotation(
                Vector3.Lerp(tr.HipPos[lo], tr.HipPos[nx], f),
                Quaternion.Slerp(tr.Rots[lo * B], tr.Rots[nx * B], f));
            for (int i = 1; i < B; i++)
            {
                if (_bones[i] == null) continue;
                _bones[i].localRotation = Quaternion.Slerp(tr.Rots[lo * B + i], tr.Rots[nx * B + i], f);
            }
        }
    }

    public override void OnPlaybackCompleted() { RagdollTimeline.Playing.Remove(this); }
    public override void OnHide(bool hide) { }

    public override int GetSize()
    {
        int sz = base.GetSize() + 4;
        // Each sample takes 192 bytes: a 4-byte time, a 12-byte position and 11 × 16 bytes of
        // quaternions. 2 + 4 covers the id and the count.
        foreach (Track tr2 in _tracks.Values) sz += 2 + 4 + tr2.Times.Count * 192;
        return sz;
    }

    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        // The layout must match ReadFromStream field for field.
        s.WriteInt32(_tracks.Count);
        foreach (var kv in _tracks)
        {
            Track tr = kv.Value;
            s.WriteUInt16(kv.Key);
            s.WriteInt32(tr.Times.Count);
            for (int i = 0; i < tr.Times.Count; i++)
            {
                s.WriteSingle(tr.Times[i]);
                s.WriteVector3(tr.HipPos[i]);
                for (int j = 0; j < B; j++) s.WriteQuaternion(tr.Rots[i * B + j]);
            }
        }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        _tracks.Clear();
        int n = s.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            ushort id = s.ReadUInt16();
            var tr = new Track();
            int k = s.ReadInt32();
            for (int j = 0; j < k; j++)
            {
                tr.Times.Add(s.ReadSingle());
                tr.HipPos.Add(s.ReadVector3());
                for (int m = 0; m < B; m++) tr.Rots.Add(s.ReadQuaternion());
            }
            _tracks[id] = tr;
        }
    }
}
