/*
 * Sends the local player's rope route to other clients as a fixed 148-byte message holding up to
 * 12 points. On receipt the points are rebuilt and passed to RemoteRopes.OnState. The caller picks
 * reliable or unreliable delivery for each send, and nothing is sent without a server.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace Grapple
{
    /// <summary>
    /// Mod-owned Fusion message for ropes: up to 12 anchor points (the whole bent route),
    /// 148 B, other clients only.
    /// </summary>
    internal static class GrappleNet
    {
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<RopeStateMessage>();
        }

        internal static void Send(bool active, RopeColor color, Vector3[] points, int count, bool reliable)
        {
            if (!NetworkInfo.HasServer) return;
            var data = new RopeStateData { Owner = PlayerIDManager.LocalSmallID, Active = (byte)(active ? 1 : 0), Color = (byte)color };
            // Points past the twelfth are dropped, since P holds exactly 12 xyz triples.
            count = Mathf.Min(count, 12);
            data.Count = (byte)count;
            for (int i = 0; i < count; i++)
            {
                // Point i goes into P[3i], P[3i+1] and P[3i+2]. Slots beyond count stay zero from
                // the fresh array but are still serialized.
                data.P[i * 3] = points[i].x; data.P[i * 3 + 1] = points[i].y; data.P[i * 3 + 2] = points[i].z;
            }
            SafeRelay.Send<RopeStateMessage, RopeStateData>(data,
                reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients);
        }
    }

    /// <summary>Sender state (SmallID 1 + Active 1 + Color 1 + Count 1 + 12 pts*3*4 = 148 B).</summary>
    public class RopeStateData : INetSerializable
    {
        public const int Size = 148;
        public byte Owner;
        public byte Active;
        public byte Color;
        public byte Count;
        /// <summary>
        /// Always 36 floats, so the payload has a fixed size whatever Count is.
        /// </summary>
        public float[] P = new float[36];

        public int? GetSize() => Size;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Active);
            s.SerializeValue(ref Color);
            s.SerializeValue(ref Count);
            for (int i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
        }
    }

    public class RopeStateMessage : ModuleMessageHandler
    {
        /// <summary>
        /// One buffer shared by every message. Entries beyond the current count keep points from
        /// earlier messages, so RemoteRopes.OnState may read only the first count entries.
        /// </summary>
        private static readonly Vector3[] _pts = new Vector3[12];

        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<RopeStateData>();
            if (d.Owner == PlayerIDManager.LocalSmallID) return;   // our own echo / stray loopback
            // Clamped again so a Count above 12 from the wire cannot index past the 36-float
            // array.
            int count = Mathf.Min(d.Count, 12);
            for (int i = 0; i < count; i++)
                _pts[i] = new Vector3(d.P[i * 3], d.P[i * 3 + 1], d.P[i * 3 + 2]);
            RemoteRopes.OnState(d.Owner, d.Active != 0, (RopeColor)d.Color, _pts, count);
        }
    }
}
