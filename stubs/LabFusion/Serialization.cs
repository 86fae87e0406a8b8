// Stand-in for LabFusion (multiplayer): message data and the serializer that writes/reads it as bytes.
using System.IO;

namespace LabFusion.Network.Serialization;

public interface INetSerializable
{
    int? GetSize();
    void Serialize(INetSerializer serializer);
}

public interface INetSerializer
{
    void SerializeValue(ref byte value);
    void SerializeValue(ref ushort value);
    void SerializeValue(ref float value);
}

internal sealed class NetWriter : INetSerializer
{
    readonly MemoryStream _ms;
    readonly BinaryWriter _w;
    internal NetWriter(int capacity) { _ms = new MemoryStream(capacity); _w = new BinaryWriter(_ms); }
    internal byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }
    public void SerializeValue(ref byte value) => _w.Write(value);
    public void SerializeValue(ref ushort value) => _w.Write(value);
    public void SerializeValue(ref float value) => _w.Write(value);
}

internal sealed class NetReader : INetSerializer
{
    readonly BinaryReader _r;
    internal NetReader(byte[] bytes) { _r = new BinaryReader(new MemoryStream(bytes)); }
    public void SerializeValue(ref byte value) => value = _r.ReadByte();
    public void SerializeValue(ref ushort value) => value = _r.ReadUInt16();
    public void SerializeValue(ref float value) => value = _r.ReadSingle();
}
