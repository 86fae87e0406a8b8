/*
 * Fixed-size network payload for one rope state: owner ID, active flag, colour, point count and 12
 * xyz points. GetSize reports 4 + 12 * 3 * 4 = 148 bytes, and every slot of P is serialized
 * whatever Count is.
 */
using LabFusion.Network.Serialization;

namespace Grapple
{
    public class RopeStateData : INetSerializable
    {
        public const int Size = 1 + 1 + 1 + 1 + RemoteRopes.MaxPoints * 3 * 4;

        public byte Owner;
        public byte Active;
        public byte Color;
        public byte Count;
        public float[] P = new float[RemoteRopes.MaxPoints * 3];

        public int? GetSize()
        {
            return Size;
        }

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Active);
            s.SerializeValue(ref Color);
            s.SerializeValue(ref Count);
            for (int i = 0; i < P.Length; i++)
                s.SerializeValue(ref P[i]);
        }
    }
}
