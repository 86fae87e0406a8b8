using System.Collections.Generic;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace TimelineClones;

/// <summary>
/// Every blood event of a take, in order: play head, point, direction, normal and amount (a
/// negative amount is a stream's pressure). Playback runs each event once through BloodFx as the
/// play head passes it; scrubbing back lets them run again.
/// </summary>
public class BloodRecorder : ObjectRecorder
{
    private struct Drop
    {
        public float Time;
        public Vector3 Point, Dir, Normal;
        public float Amount;
    }

    /// <summary>Events further behind the play head than this when it jumps forward are skipped, not sprayed at once.</summary>
    private const float Late = 0.25f;
    private readonly List<Drop> _drops = [];
    private int _next;
    private float _last = float.MinValue;
    private bool _hidden;

    public override byte SerializeableID => BloodTimeline.RecorderId;

    public override string GetName() => "Blood";

    internal void Add(float time, Vector3 point, Vector3 dir, Vector3 normal, float amount) =>
        _drops.Add(new Drop { Time = time, Point = point, Dir = dir, Normal = normal, Amount = amount });

    public override void OnInitializedRecording(Object obj) => _drops.Clear();

    public override void Capture(float time) { }

    public override void OnRecordingCompleted() { }

    public override void OnInitializedPlayback()
    {
        _next = 0;
        _last = float.MinValue;
    }

    public override void Playback(float time)
    {
        if (time < _last)
        {
            _next = 0;
            while (_next < _drops.Count && _drops[_next].Time <= time) _next++;
        }
        _last = time;
        for (; _next < _drops.Count && _drops[_next].Time <= time; _next++)
        {
            var d = _drops[_next];
            if (_hidden || time - d.Time > Late) continue;
            BloodFx.Replaying = true;
            try { BloodFx.Hit(d.Point, d.Dir, d.Normal, d.Amount); }
            finally { BloodFx.Replaying = false; }
        }
    }

    public override void OnPlaybackCompleted() { }

    public override void OnHide(bool hide) => _hidden = hide;

    /// <summary>Count 4, then 44 per event: time 4, three vectors 36, amount 4.</summary>
    public override int GetSize() => base.GetSize() + 4 + _drops.Count * 44;

    public override void WriteToStream(BinaryStream s)
    {
        base.WriteToStream(s);
        s.WriteInt32(_drops.Count);
        foreach (var d in _drops)
        {
            s.WriteSingle(d.Time);
            s.WriteVector3(d.Point);
            s.WriteVector3(d.Dir);
            s.WriteVector3(d.Normal);
            s.WriteSingle(d.Amount);
        }
    }

    public override void ReadFromStream(BinaryStream s)
    {
        base.ReadFromStream(s);
        _drops.Clear();
        int n = s.ReadInt32();
        for (int i = 0; i < n; i++)
            _drops.Add(new Drop
            {
                Time = s.ReadSingle(), Point = s.ReadVector3(), Dir = s.ReadVector3(),
                Normal = s.ReadVector3(), Amount = s.ReadSingle(),
            });
        _next = 0;
    }
}
