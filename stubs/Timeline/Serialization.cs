// Stand-in for the Timeline mod: the byte stream recorders save to, the recorder type registry, pose tracks.
using System;
using System.Collections.Generic;
using System.IO;
using Timeline.Serialization.Binary;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace Timeline.Serialization.Binary
{
    // Little-endian; a read past the end throws EndOfStreamException.
    public class BinaryStream
    {
        readonly MemoryStream _ms;
        readonly BinaryWriter _w;
        readonly BinaryReader _r;

        public BinaryStream() : this(new MemoryStream()) { }
        public BinaryStream(byte[] data) : this(new MemoryStream(data)) { }
        BinaryStream(MemoryStream ms) { _ms = ms; _w = new BinaryWriter(ms); _r = new BinaryReader(ms); }

        public long Length => _ms.Length;
        public long Position => _ms.Position;
        public byte[] ToArray() => _ms.ToArray();

        public void WriteByte(byte v) => _w.Write(v);
        public void WriteBool(bool v) => _w.Write(v);
        public void WriteUInt16(ushort v) => _w.Write(v);
        public void WriteInt32(int v) => _w.Write(v);
        public void WriteSingle(float v) => _w.Write(v);
        public void WriteVector3(Vector3 v) { _w.Write(v.x); _w.Write(v.y); _w.Write(v.z); }
        public void WriteQuaternion(Quaternion q) { _w.Write(q.x); _w.Write(q.y); _w.Write(q.z); _w.Write(q.w); }

        public byte ReadByte() => _r.ReadByte();
        public bool ReadBool() => _r.ReadBoolean();
        public ushort ReadUInt16() => _r.ReadUInt16();
        public int ReadInt32() => _r.ReadInt32();
        public float ReadSingle() => _r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
    }
}

namespace Timeline.Serialization.Registry
{
    // A saved recorder is its type id byte followed by what its WriteToStream writes.
    public static class SerializableRegistry
    {
        static readonly Dictionary<byte, Type> recorderTypeRegistry = new Dictionary<byte, Type>
        {
            [RigmanagerRecorder.Id] = typeof(RigmanagerRecorder),
            [MarrowEntityRecorder.Id] = typeof(MarrowEntityRecorder),
            [GunRecorder.Id] = typeof(GunRecorder),
        };

        internal static byte[] Save(ObjectRecorder r)
        {
            var s = new BinaryStream();
            s.WriteByte(r.SerializeableID);
            r.WriteToStream(s);
            int size = r.GetSize();
            if (s.Length - 1 != size)
                WorldPlayer.Log.Warning($"{r.GetName()} wrote {s.Length - 1} bytes but GetSize() says {size}");
            return s.ToArray();
        }

        internal static ObjectRecorder Load(byte[] data)
        {
            var s = new BinaryStream(data);
            byte id = s.ReadByte();
            if (!recorderTypeRegistry.TryGetValue(id, out var type))
                throw new InvalidDataException($"no recorder type registered for id {id}");
            var r = (ObjectRecorder)Activator.CreateInstance(type);
            r.ReadFromStream(s);
            if (s.Position != s.Length)
                WorldPlayer.Log.Warning($"{r.GetName()} read {s.Position - 1} of {s.Length - 1} bytes");
            return r;
        }
    }
}

namespace Timeline.Helpers
{
    // Frames of `per` world poses each, sampled with interpolation; past the last frame it holds the last.
    internal sealed class PoseTrack
    {
        readonly int _per;
        readonly List<float> _t = new List<float>();
        readonly List<Vector3> _p = new List<Vector3>();
        readonly List<Quaternion> _r = new List<Quaternion>();
        int _a, _b;
        float _f;

        internal PoseTrack(int per) { _per = per; }
        internal int Size => 4 + _t.Count * (4 + _per * 28);

        internal void Clear() { _t.Clear(); _p.Clear(); _r.Clear(); }
        internal void Frame(float time) => _t.Add(time);
        internal void Pose(Vector3 p, Quaternion r) { _p.Add(p); _r.Add(r); }
        internal void Pose(Transform t) => Pose(t.position, t.rotation);

        // False before the first frame.
        internal bool Seek(float time)
        {
            if (_t.Count == 0 || time < _t[0]) return false;
            int lo = 0, hi = _t.Count - 1;
            while (lo < hi) { int m = (lo + hi + 1) / 2; if (_t[m] <= time) lo = m; else hi = m - 1; }
            _a = lo;
            _b = Math.Min(lo + 1, _t.Count - 1);
            float span = _t[_b] - _t[_a];
            _f = span > 0f ? Mathf.Clamp01((time - _t[_a]) / span) : 0f;
            return true;
        }

        internal void Apply(int k, Transform t)
        {
            if (t == null) return;
            int a = _a * _per + k, b = _b * _per + k;
            t.SetPositionAndRotation(Vector3.Lerp(_p[a], _p[b], _f), Quaternion.Slerp(_r[a], _r[b], _f));
        }

        internal void Write(BinaryStream s)
        {
            s.WriteInt32(_t.Count);
            for (int i = 0; i < _t.Count; i++)
            {
                s.WriteSingle(_t[i]);
                for (int k = i * _per; k < (i + 1) * _per; k++) { s.WriteVector3(_p[k]); s.WriteQuaternion(_r[k]); }
            }
        }

        internal void Read(BinaryStream s)
        {
            Clear();
            int n = s.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                Frame(s.ReadSingle());
                for (int k = 0; k < _per; k++) Pose(s.ReadVector3(), s.ReadQuaternion());
            }
        }
    }
}
