/*
 * Packs the local player's drone pose into a fixed 34-byte message and sends it unreliably to
 * other clients. One-shot drone events go out reliably. Received poses from other players are
 * unpacked, checked and passed to RemoteDrones.OnState. Every send returns at once when there is
 * no server. Register must run before either message kind can be handled.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace FpvDrone
{
    /// <summary>
    /// Mod-owned Fusion messages: unreliable drone poses and reliable
    /// detonate/remove/hit events. Remote state is handled by <see cref="RemoteDrones"/>.
    /// </summary>
    internal static class DroneNet
    {
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<DroneStateMessage>();
            ModuleMessageManager.RegisterHandler<DroneEventMessage>();
        }

        internal static bool Online => NetworkInfo.HasServer;
        internal static byte LocalId => PlayerIDManager.LocalSmallID;

        internal static void SendState(byte id, DroneType type, float size, bool motors, Vector3 pos, Quaternion rot, float throttle)
        {
            if (!NetworkInfo.HasServer) return;
            // Size travels in twentieths: 1.0 becomes 20, and the clamp keeps it in 1..255, so the
            // wire range is 0.05 to 12.75. Throttle is clamped to 0..1 and scaled to 0..255, so
            // 0.5 becomes 128.
            SafeRelay.Send<DroneStateMessage, DroneStateData>(new DroneStateData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Id = id,
                Type = (byte)type,
                Motors = (byte)(motors ? 1 : 0),
                Size = (byte)Mathf.Clamp(Mathf.RoundToInt(size * 20f), 1, 255),
                Px = pos.x, Py = pos.y, Pz = pos.z,
                Qx = rot.x, Qy = rot.y, Qz = rot.z, Qw = rot.w,
                Throttle = (byte)Mathf.RoundToInt(Mathf.Clamp01(throttle) * 255f)
            }, CommonMessageRoutes.UnreliableToOtherClients);
        }

        internal static void SendEvent(byte owner, byte id, byte evt, DroneType type, WarBlast blast, Vector3 pos)
        {
            if (!NetworkInfo.HasServer) return;
            SafeRelay.Send<DroneEventMessage, DroneEventData>(new DroneEventData
            {
                Owner = owner, Id = id, Event = evt, Type = (byte)type, Blast = (byte)blast,
                Px = pos.x, Py = pos.y, Pz = pos.z
            }, CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>
        /// Codes carried in the Event byte of SendEvent's payload; sender and receiver must agree
        /// on them.
        /// </summary>
        internal const byte EventExplode = 1;
        internal const byte EventRemove = 2;
        internal const byte EventHit = 3;
    }

    // --- Drone state: unreliable, other clients ---
    public class DroneStateData : INetSerializable
    {
        /// <summary>
        /// Five single bytes, seven 4-byte floats and the throttle byte make 34 bytes, in the same
        /// order Serialize uses.
        /// </summary>
        public const int Size_ = 1 + 1 + 1 + 1 + 1 + 4 * 7 + 1;
        public byte Owner, Id, Type, Motors, Size;
        public float Px, Py, Pz, Qx, Qy, Qz, Qw;
        public byte Throttle;

        public int? GetSize() => Size_;
        /// <summary>
        /// The same method writes and reads, so the order of these calls is the wire layout; any
        /// reordering breaks every peer.
        /// </summary>
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner); s.SerializeValue(ref Id);
            s.SerializeValue(ref Type); s.SerializeValue(ref Motors); s.SerializeValue(ref Size);
            s.SerializeValue(ref Px); s.SerializeValue(ref Py); s.SerializeValue(ref Pz);
            s.SerializeValue(ref Qx); s.SerializeValue(ref Qy); s.SerializeValue(ref Qz); s.SerializeValue(ref Qw);
            s.SerializeValue(ref Throttle);
        }
    }

    public class DroneStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<DroneStateData>();
            if (d.Owner == PlayerIDManager.LocalSmallID) return;   // our own echo / stray loopback
            var q = new Quaternion(d.Qx, d.Qy, d.Qz, d.Qw);
            // A squared length below 0.5, such as the all-zero quaternion, is replaced with
            // identity so the normalisation below has something usable.
            if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.5f) q = Quaternion.identity;
            // Size is scaled back by 20 with a floor of 0.25, so a wire value of 1 (0.05) arrives
            // as 0.25. Throttle 128 arrives as about 0.502.
            RemoteDrones.OnState(d.Owner, d.Id, (DroneType)d.Type,
                Mathf.Max(d.Size / 20f, 0.25f), d.Motors != 0,
                new Vector3(d.Px, d.Py, d.Pz), q.normalized, d.Throttle / 255f);
        }
    }
}
