/*
 * Sends the local player's sling as a fixed 149-byte snapshot: up to 12 anchor points plus width,
 * style and active flag. On receipt the points are rebuilt in a shared buffer and passed to
 * RemoteSlings.OnState. The caller picks reliable or unreliable delivery, and nothing is sent
 * without a server.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace Sling
{
    /// <summary>
    /// The sling rig's Fusion message: one self-contained snapshot per state change —
    /// ≤12 anchor points + width + style + active flag = 149 B. Owner-gated send,
    /// echo-guarded receiver.
    /// </summary>
    internal static class SlingNet
    {
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<SlingStateMessage>();
        }

        internal static void Send(bool active, SlingStyle style, float widthCm, Vector3[] pts, int count, bool reliable)
        {
            if (!NetworkInfo.HasServer) return;
            // Width is sent in millimetres: 2.5 cm becomes 25, and the clamp to 1..255 limits it
            // to 0.1 to 25.5 cm. Count is capped at 12 to fit the 36-float array.
            var d = new SlingStateData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Active = (byte)(active ? 1 : 0),
                Style = (byte)style,
                WidthMm = (byte)Mathf.Clamp(Mathf.RoundToInt(widthCm * 10f), 1, 255),
                Count = (byte)Mathf.Min(count, 12)
            };
            // Uses the capped d.Count, so at most 12 points are copied and later points are
            // dropped.
            for (int i = 0; i < d.Count; i++)
            {
                d.P[i * 3 + 0] = pts[i].x; d.P[i * 3 + 1] = pts[i].y; d.P[i * 3 + 2] = pts[i].z;
            }
            SafeRelay.Send<SlingStateMessage, SlingStateData>(d,
                reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients);
        }
    }

    /// <summary>Sender state (SmallID 1 + Active 1 + Style 1 + Width 1 + Count 1 + 12 pts*3*4 = 149 B).</summary>
    public class SlingStateData : INetSerializable
    {
        /// <summary>
        /// Five header bytes plus 36 floats of 4 bytes: 5 + 144.
        /// </summary>
        public const int Size = 149;
        public byte Owner;
        public byte Active;
        public byte Style;
        public byte WidthMm;
        public byte Count;
        public float[] P = new float[36];

        public int? GetSize() => Size;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Active);
            s.SerializeValue(ref Style);
            s.SerializeValue(ref WidthMm);
            s.SerializeValue(ref Count);
            for (int i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
        }
    }

    public class SlingStateMessage : ModuleMessageHandler
    {
        /// <summary>
        /// Reused across messages. Slots beyond the current count keep older points, so only the
        /// first count entries are valid.
        /// </summary>
        private static readonly Vector3[] _pts = new Vector3[12];

        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<SlingStateData>();
            if (d.Owner == PlayerIDManager.LocalSmallID) return;   // our own echo / stray loopback
            // Clamped again so a Count above 12 from the wire cannot index past P.
            int count = Mathf.Min(d.Count, 12);
            for (int i = 0; i < count; i++)
                _pts[i] = new Vector3(d.P[i * 3], d.P[i * 3 + 1], d.P[i * 3 + 2]);
            // WidthMm / 1000 turns millimetres into metres, so 25 arrives as 0.025.
            RemoteSlings.OnState(d.Owner, d.Active != 0, (SlingStyle)d.Style, d.WidthMm / 1000f, _pts, count);
        }
    }
}
