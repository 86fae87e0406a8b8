using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Timeline.Helpers;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace AC130;

/// <summary>
/// Gunship replays, hooked into the timeline mod: AC130Recorder is an
/// ObjectRecorder registered under our own id by reflection, so the timeline
/// records, saves and plays it back like any other recorder.
/// </summary>
internal static class PlaneTimeline
{
    /// <summary>
    /// Must match the recorder's serialized id for saved clips to load.
    /// </summary>
    internal const byte RecorderId = 235;

    internal static AC130Recorder MineDriver;
    private static bool _wasRecording;
    private static AC130Recorder _current;

    internal static void Register()
    {
        var reg = typeof(Timeline.Serialization.Registry.SerializableRegistry)
            .GetField("recorderTypeRegistry", BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) as System.Collections.Generic.Dictionary<byte, System.Type>;
        if (reg != null) reg[RecorderId] = typeof(AC130Recorder);
    }

    /// Opens one recorder per recording, as soon as a live plane is out.
    internal static void Tick(bool liveplane)
    {
        if (!WorldPlayer.recording)
        {
            // The next recording gets a new recorder.
            _current = null;          // recording ended: the next one gets a new recorder
            _wasRecording = false;
            return;
        }
        if (!_wasRecording) _current = null; // fresh recording, fresh track
        _wasRecording = true;
        // Opens the recorder the first tick a live plane is out; earlier ticks record nothing.
        if (_current == null && liveplane)
        {
            var wp = Timeline.TimelineMainClass.timelineHolder is not null
                     ? Timeline.TimelineMainClass.timelineHolder.worldPlayer
                     : WorldPlayer.Instance;
            if (wp == null) return;
            Register();
            var r = new AC130Recorder();
            r.OnInitializedRecording(null);
            r.recording = true;
            r.initTime = WorldPlayer.playHead;
            wp.AddRecorderToRecord(r);
            _current = r;
        }
    }

    /// Called once per shot fired.
    internal static void OnShot(Weapon w, Vector3 origin, Vector3 dir)
    {
        // Shots outside a recording, or before the recorder opens, are dropped.
        if (_current != null && WorldPlayer.recording)
            _current.AddShot(WorldPlayer.playHead, w, origin, dir);
    }

    /// Adds the skinned and plain mesh renderers of every active playback
    /// avatar to the list.
    internal static void CollectCloneRenderers(System.Collections.Generic.List<Renderer> into)
    {
        var wp = WorldPlayer.Instance;
        // Nothing is added while there is no world player or playback list.
        if (wp == null || wp.playbackRecorders == null) return;
        foreach (var rec in wp.playbackRecorders)
        {
            // Avatar recorders that currently hold a playback avatar only.
            var rm = rec as RigmanagerRecorder;
            if (rm == null || rm.currentPlaybackAvatar == null) continue;
            // Skip avatars whose object has been deactivated.
            if (!rm.currentPlaybackAvatar.gameObject.activeInHierarchy) continue;
            // Renderers are appended; the list is not cleared here, so callers reusing it must
            // clear it themselves.
            foreach (var smr in rm.currentPlaybackAvatar.GetComponentsInChildren<SkinnedMeshRenderer>())
                into.Add(smr);
            foreach (var mr in rm.currentPlaybackAvatar.GetComponentsInChildren<MeshRenderer>())
                into.Add(mr);
        }
    }
}
