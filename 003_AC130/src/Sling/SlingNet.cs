/*
 * Carries the local strap shape to other LabFusion clients and hands received shapes to
 * RemoteSlings. Send packs a fixed-size record of owner, active flag, style, width and up to 12
 * world points, and SlingStateMessage unpacks it, skips the local player's own messages and
 * forwards the points.
 */
using LabFusion;
using LabFusion.SDK.Modules;
using LabFusion.Player;
using LabFusion.Utilities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;
using Selvetor;
using Il2CppSLZ.Marrow;

namespace Sling
{
    internal static class SlingNet
    {
        /// <summary>
        /// Must run before Send is used; SlingMod calls it once LabFusion is found.
        /// </summary>
        internal static void Register() => ModuleMessageManager.RegisterHandler<SlingStateMessage>();

        // pts: up to 12 world-space samples along the strap.
        internal static void Send(bool active, SlingStyle style, float widthCm, Vector3[] pts, int count, bool reliable)
        {
            // Nothing is sent outside a networked session.
            if (!NetworkInfo.HasServer) return;
            var d = new SlingStateData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Active = (byte)(active ? 1 : 0),
                Style = (byte)style,
                WidthMm = (byte)Mathf.Clamp(Mathf.RoundToInt(widthCm * 10f), 1, 255),
                Count = (byte)Mathf.Min(count, 12)
            };
            // Only Count points are copied; the rest of P stays zero but is still serialized.
            for (int i = 0; i < d.Count; i++)
            {
                d.P[i * 3] = pts[i].x; d.P[i * 3 + 1] = pts[i].y; d.P[i * 3 + 2] = pts[i].z;
            }
            // The reliable route carries the one-off inactive message, while steady shape updates
            // go unreliably.
            SafeRelay.Send<SlingStateMessage, SlingStateData>(d, reliable ? CommonMessageRoutes.ReliableToOtherClients
                : CommonMessageRoutes.UnreliableToOtherClients);
        }
    }

    // 5 header bytes + 36 floats = 149 bytes.
    // Style and width ride along so other players see the owner's look and draw
    // the strap at the same thickness.
    public class SlingStateData : INetSerializable
    {
        public const int Size = 1 + 1 + 1 + 1 + 1 + 36 * 4;  // owner + active + style + width + count + points
        public byte Owner;
        public byte Active;
        public byte Style;     // SlingStyle cast
        public byte WidthMm;   // strap width, millimetres
        public byte Count;
        public float[] P = new float[36];  // 12*3, Count valid points
        public int? GetSize() => Size;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner); s.SerializeValue(ref Active);
            s.SerializeValue(ref Style); s.SerializeValue(ref WidthMm);
            s.SerializeValue(ref Count);
            // All 36 floats are written whatever Count is, keeping each record at Size bytes.
            for (int i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
        }
    }

    public class SlingStateMessage : ModuleMessageHandler
    {
        /// <summary>
        /// A shared buffer reused for every message; RemoteSlings reads only the first n points.
        /// </summary>
        private static readonly Vector3[] _pts = new Vector3[12];
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<SlingStateData>();
            if (d.Owner == PlayerIDManager.LocalSmallID) return;
            // Count is capped at 12 so the loop never reads past the 36 floats of P.
            int n = Mathf.Min((int)d.Count, 12);
            for (int i = 0; i < n; i++) _pts[i] = new Vector3(d.P[i * 3], d.P[i * 3 + 1], d.P[i * 3 + 2]);
            // Width converts back from millimetres to metres, e.g. 35 becomes 0.035.
            RemoteSlings.OnState(d.Owner, d.Active != 0, (SlingStyle)d.Style, d.WidthMm / 1000f, _pts, n);
        }
    }
}
