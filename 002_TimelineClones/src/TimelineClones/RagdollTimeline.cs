using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Timeline;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Selvetor;
namespace TimelineClones;
/// <summary>
/// This ties ragdolled clones to the timeline. While a live grab or a recorded span owns a rig,
/// that rig stops taking its streamed frames.
/// </summary>
internal static class RagdollTimeline
{
    internal const byte RecorderId = 234;
    internal static readonly List<RagdollRecorder> Playing
        = new List<RagdollRecorder>();
    // When each live clone got its body taken, so a scrub backwards can put the rig back before the
    // streamed frame lands -- a frame wasn't guaranteed to come for an avatar that doesn't move
    private static readonly Dictionary<ushort, float> LiveStarts = new Dictionary<ushort, float>();
    private static bool _wasRecording;
    private static RagdollRecorder _current;
    private static System.Reflection.FieldInfo _voiceField;
    internal static void Install(HarmonyLib.Harmony harmony)
    {
        var registry = typeof(SerializableRegistry)
            .GetField("recorderTypeRegistry",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?
            .GetValue(null) as Dictionary<byte, Type>;
        if (registry != null)
        {
            registry[RecorderId] = typeof(RagdollRecorder);
        }
        var playback = HarmonyLib.AccessTools.Method(
            typeof(RigmanagerRecorder), nameof(RigmanagerRecorder.Playback));
        Selvetor.Patches.Prefix("clones-ragdoll-playback",
            playback, typeof(RagdollTimeline), nameof(PlaybackPrefix));
        CloneGuns.Install(harmony);
    }
    /// <summary>
    /// Returning false skips the recorded frame for that rig. Both the live check and the timeline
    /// spans are consulted on every call.
    /// </summary>
    private static bool PlaybackPrefix(RigmanagerRecorder __instance)
    {
        try
        {
            ushort id = __instance.recorderID;
            // Live: a grabbed clone stops following its stream by design.
            if (RagdollDrag.IsLive(id))
            {
                return false;
            }
            // And in the timeline itself, a span that begins by now.
            float t = WorldPlayer.playHead;
            foreach (var r in Playing)
            {
                if (r.Owns(id, t))
                {
                    return false;
                }
            }
        }
        catch
        {
            // A failure here has to still leave the body animating.
        }
        return true;
    }
    internal static float PlayHead => WorldPlayer.playHead;
    /// <summary>
    /// Only writes when the mute state differs.
    /// </summary>
    internal static void SetVoiceMuted(ushort id, bool muted)
    {
        var player = WorldPlayer.Instance;
        if (player == null)
        {
            return;
        }
        if (!(player.GetObjectRecorder(id) is RigmanagerRecorder rig))
        {
            return; // Not on this map, or not tracked -- nothing to do.
        }
        // Reflect the voice source once and reuse the FieldInfo.
        if (_voiceField == null)
        {
            // If the field is missing, this stays null and the lookup is tried again on the next
            // call. Muting then does nothing.
            _voiceField = typeof(RigmanagerRecorder).GetField(
                "voiceSource",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }
        var src = _voiceField?.GetValue(rig) as AudioSource;
        if (src != null && src.mute != muted)
        {
            src.mute = muted;
        }
    }
    internal static bool IsRagdolled(ushort id)
    {
        if (RagdollDrag.IsLive(id))
        {
            return true;
        }
        float time = WorldPlayer.playHead;
        foreach (var r in Playing)
        {
            if (r.Owns(id, time))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// The span says this clone is down.
    /// </summary>
    internal static bool DeadInReplay(ushort id)
    {
        float time = WorldPlayer.playHead;
        foreach (var r in Playing)
        {
            if (r.DeadBy(id, time))
            {
                return true;
            }
        }
        return false;
    }
    internal static void Tick()
    {
        if (!WorldPlayer.recording)
        {
            _current = null;
            _wasRecording = false;
        }
        else
        {
            if (!_wasRecording)
            {
                _current = null; // Fresh recording.
            }
            _wasRecording = true;
            // A recorder is made only once a live grab exists, at most once per recording.
            if (_current == null && RagdollDrag.LiveById.Count > 0)
            {
                var player = TimelineMainClass.timelineHolder != null
                    ? TimelineMainClass.timelineHolder.worldPlayer
                    : WorldPlayer.Instance;
                if (player != null)
                {
                    var rec = new RagdollRecorder();
                    rec.OnInitializedRecording(null);
                    rec.recording = true;
                    rec.initTime = WorldPlayer.playHead;
                    player.AddRecorderToRecord(rec);
                    _current = rec;
                }
            }
        }
        // Rewind the rig you took if playback resumes earlier than when the grab started, so a frame
        // that never comes can't leave it hooking another rig's capsule
        if (LiveStarts.Count == 0 && RagdollDrag.LiveById.Count == 0)
        {
            return;
        }
        // A copy is iterated because entries are removed inside the loop.
        foreach (var kv in new List<KeyValuePair<ushort, float>>(LiveStarts))
        {
            // There is 0.1 s of slack. For a grab started at 12.0, a playhead of 11.95 keeps it
            // and 11.8 reverts it.
            if (WorldPlayer.playHead < kv.Value - 0.1f)
            {
                RagdollDrag.Revert(kv.Key);
                LiveStarts.Remove(kv.Key);
            }
        }
        // This runs whether recording or not. The first playhead seen for a grab is kept and never
        // moved later.
        foreach (ushort id in RagdollDrag.LiveById.Keys)
        {
            if (!LiveStarts.ContainsKey(id))
            {
                LiveStarts[id] = WorldPlayer.playHead;
            }
        }
    }
    internal static void Clear()
    {
        // Entries are dropped without reverting their rigs.
        LiveStarts.Clear();
    }
}
