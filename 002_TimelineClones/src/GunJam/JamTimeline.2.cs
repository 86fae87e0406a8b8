/*
 * Stores gun jams as time-stamped events keyed by the gun's timeline recorder id, and on playback
 * reapplies the jam state each gun had at the playhead. JamTimeline.Record is called when a jam
 * happens. It creates a GunJamRecorder on the first jam of a recording session and appends events,
 * while Tick only resets that reference when sessions start and stop. During playback the recorder
 * scans all events every tick, compares the result with what it last showed for each gun, and adds
 * or removes visual objects only for guns whose state changed. Clearing, hiding and ending
 * playback destroy every spawned object and forget what was shown, so the next Playback call
 * rebuilds it all.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Timeline.Serialization.Binary;
using Timeline.Serialization.Registry;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Timeline;
using UnityEngine;

namespace GunJam;

// Timeline integration: jams ride along with the recording. Recorder id 233.
// Hiding or ending playback tears the visuals off; they are put back the next
// time playback is shown.
internal static class JamTimeline
{
    internal const byte RecorderId = 233;
    static bool _wasRecording;
    static GunJamRecorder _current;

    internal static void Register()
    {
        // The registry is private and reached by reflection; if the field is missing, registration
        // is skipped without error.
        var reg = typeof(SerializableRegistry).GetField("recorderTypeRegistry",
            BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) as Dictionary<byte, Type>;
        if (reg != null) reg[RecorderId] = typeof(GunJamRecorder);
    }

    internal static void Tick()
    {
        // A new recording session drops the old recorder, so the next Record call creates a fresh
        // one.
        if (!WorldPlayer.recording) { _current = null; _wasRecording = false; return; }
        if (!_wasRecording) _current = null;
        _wasRecording = true;
    }

    internal static void Record(Gun gun, JamType type)
    {
        if (!WorldPlayer.recording || gun == null || gun.entity == null) return;
        // The gun is identified by its entity recorder's id. FindPlaybackGun later uses that same
        // id to reach the replayed entity.
        var rec = MarrowEntityRecorder.TryGetRecorderFromCache(gun.entity);
        if (rec == null) return;   // not a recorded gun, nothing to sync
        if (_current == null)
        {
            var wp = TimelineMainClass.timelineHolder != null
                ? TimelineMainClass.timelineHolder.worldPlayer
                : WorldPlayer.Instance;
            if (wp == null) return;
            Register();
            _current = new GunJamRecorder();
            _current.OnInitializedRecording(null);
            _current.recording = true;
            _current.initTime = WorldPlayer.playHead;
            wp.AddRecorderToRecord(_current);
        }
        // Events are appended in playhead order, and Playback relies on this so that later entries
        // override earlier ones.
        _current.Add(WorldPlayer.playHead, rec.recorderID, (byte)type);
    }
}

public class GunJamRecorder : ObjectRecorder
{
    /// <summary>
    /// Serialized as 4 + 2 + 1 = 7 bytes.
    /// </summary>
    struct Evt { public float Time; public ushort Gun; public byte Type; }

    readonly List<Evt> _events = new();
    /// <summary>
    /// _shown holds the jam type last applied to each gun; _stuck holds the objects spawned for
    /// that gun.
    /// </summary>
    readonly Dictionary<ushort, byte> _shown = new();
    readonly Dictionary<ushort, List<GameObject>> _stuck = new();

    public override byte SerializeableID => JamTimeline.RecorderId;
    public override string GetName() => "Gun Jams";

    internal void Add(float time, ushort gun, byte type)
        => _events.Add(new Evt { Time = time, Gun = gun, Type = type });

    public override void OnInitializedRecording(UnityEngine.Object obj) => _events.Clear();

    public override void Capture(float time) { }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback() => ClearAll();

    public override void Playback(float time)
    {   // latest event at or before the playhead wins
        // The map is rebuilt from the whole list each tick, so scrubbing in either direction gives
        // the same result. For two events on one gun at equal times, the one appended later wins.
        var latest = new Dictionary<ushort, byte>();
        foreach (var e in _events)
            if (e.Time <= time) latest[e.Gun] = e.Type;
        // A gun shown earlier with no event at or before the playhead goes back to clean.
        foreach (var g in new List<ushort>(_shown.Keys))
        {
            if (latest.ContainsKey(g)) continue;
            _shown.Remove(g);
            if (_stuck.TryGetValue(g, out var old))
            {
                foreach (var o in old) if (o != null) GameObject.Destroy(o);
                old.Clear();
            }
        }
        foreach (var kv in latest)
        {
            // A gun not yet shown reads as 0 here, so an event whose type value is 0 on an unshown
            // gun is skipped.
            _shown.TryGetValue(kv.Key, out var cur);
            if (cur == kv.Value) continue;
            // _shown is updated before Apply. If the gun can't be found, the same type is not
            // tried again until that gun's state changes.
            _shown[kv.Key] = kv.Value;
            Apply(kv.Key, (JamType)kv.Value);
        }
    }

    void Apply(ushort gunRecorderId, JamType type)
    {
        // The list is created even when the gun is missing, so the reset loop in Playback and
        // ClearAll still find it.
        if (!_stuck.TryGetValue(gunRecorderId, out var goList))
            _stuck[gunRecorderId] = goList = new List<GameObject>();
        var gun = FindPlaybackGun(gunRecorderId);   // the recorded gun while it's shown
        if (gun == null) return;
        // Cleared hands the gun's spawned objects to Visuals.Release instead of showing a new
        // visual.
        if (type == JamType.Cleared) { Visuals.Release(gun, goList); return; }
        GunJamMod.ShowVisual(gun, type, goList);
    }

    static Gun FindPlaybackGun(ushort id)
    {
        var rec = WorldPlayer.Instance?.GetObjectRecorder(id) as MarrowEntityRecorder;
        var entity = rec?.playbackEntity;
        return entity != null ? entity.GetComponentInChildren<Gun>() : null;
    }

    void ClearAll()
    {
        foreach (var list in _stuck.Values)
        {
            foreach (var go in list)
                if (go != null) UnityEngine.Object.Destroy(go);
            // The lists are emptied but kept, so Apply reuses them.
            list.Clear();
        }
        _shown.Clear();
    }

    public override void OnPlaybackCompleted() => ClearAll();

    public override void OnHide(bool hide)
    {
        if (hide) ClearAll();
    }

    /// <summary>
    /// 4 bytes for the count plus 7 per event.
    /// </summary>
    public override int GetSize() => base.GetSize() + 4 + _events.Count * 7;

    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteInt32(_events.Count);
        foreach (var e in _events)
        {
            s.WriteSingle(e.Time);
            s.WriteUInt16(e.Gun);
            s.WriteByte(e.Type);
        }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        _events.Clear();
        int n = s.ReadInt32();
        for (int i = 0; i < n; i++)
            _events.Add(new Evt
            {
                Time = s.ReadSingle(), Gun = s.ReadUInt16(), Type = s.ReadByte()
            });
    }
}
