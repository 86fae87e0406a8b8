/*
 * Carries drone state and drone events between LabFusion players. SendState goes unreliably to the
 * other clients, while SendEvent goes reliably for explosions, removals and hits, and both do
 * nothing without a server. Receivers decode the values and hand them to RemoteDrones, except hit
 * events, which go to DroneMod on the drone's owner.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace FpvDrone
{
    internal static class DroneNet
    {
        internal const byte EventExplode = 1;
        internal const byte EventRemove  = 2;
        internal const byte EventHit     = 3;   // a target reports a hit to the drone's owner

        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<DroneStateMessage>();
            ModuleMessageManager.RegisterHandler<DroneEventMessage>();
        }

        internal static bool Online => NetworkInfo.HasServer;
        internal static byte LocalId => PlayerIDManager.LocalSmallID;

        internal static void SendState(byte id, DroneType type, float size, bool motors,
                                       Vector3 pos, Quaternion rot, float throttle)
        {
            if (!NetworkInfo.HasServer) return;
            // Size travels as a byte in twentieths: 1.5 sends 30 and decodes back to 1.5, and
            // values clamp to 1..255, a range of 0.05 to 12.75. Throttle is rounded onto 0..255,
            // so 0.4 sends 102.
            Selvetor.SafeRelay.Send<DroneStateMessage, DroneStateData>(new DroneStateData
            {
                Owner    = PlayerIDManager.LocalSmallID,
                Id       = id,
                Type     = (byte)type,
                Motors   = (byte)(motors ? 1 : 0),
                Size     = (byte)Mathf.Clamp(Mathf.RoundToInt(size * 20f), 1, 255),
                Px = pos.x, Py = pos.y, Pz = pos.z,
                Qx = rot.x, Qy = rot.y, Qz = rot.z, Qw = rot.w,
                Throttle = (byte)Mathf.RoundToInt(Mathf.Clamp01(throttle) * 255f)
            }, CommonMessageRoutes.UnreliableToOtherClients);
        }

        internal static void SendEvent(byte owner, byte id, byte evt, DroneType type,
                                       WarBlast blast, Vector3 pos)
        {
            if (!NetworkInfo.HasServer) return;
            Selvetor.SafeRelay.Send<DroneEventMessage, DroneEventData>(new DroneEventData
            {
                Owner = owner, Id = id, Event = evt,
                Type  = (byte)type, Blast = (byte)blast,
                Px = pos.x, Py = pos.y, Pz = pos.z
            }, CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    // 34 bytes, unreliable.
    public class DroneStateData : INetSerializable
    {
        /// <summary>
        /// Five single bytes, seven floats and the throttle byte: 5 + 28 + 1 = 34.
        /// </summary>
        public const int Size_ = 34;
        public byte Owner, Id, Type, Motors, Size;
        public float Px, Py, Pz, Qx, Qy, Qz, Qw;
        public byte Throttle;
        public int? GetSize() => Size_;
        public void Serialize(INetSerializer s)
        {
            // Field order here defines the wire layout and must stay in step with Size_.
            s.SerializeValue(ref Owner);   s.SerializeValue(ref Id);
            s.SerializeValue(ref Type);    s.SerializeValue(ref Motors);
            s.SerializeValue(ref Size);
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
            // States owned by the local player are dropped, so RemoteDrones only receives other
            // players' drones.
            if (d.Owner == PlayerIDManager.LocalSmallID) return;
            var q = new Quaternion(d.Qx, d.Qy, d.Qz, d.Qw);
            // A near-zero quaternion, such as all four components at 0 from bad data, cannot be
            // normalised into a rotation, so it becomes identity; anything else is normalised
            // below.
            if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.5f) q = Quaternion.identity;
            // Size is decoded from twentieths with a 0.25 floor, so the smallest byte, 1, becomes
            // 0.25 rather than 0.05; throttle returns to 0..1.
            RemoteDrones.OnState(d.Owner, d.Id, (DroneType)d.Type,
                                 Mathf.Max(d.Size / 20f, 0.25f), d.Motors != 0,
                                 new Vector3(d.Px, d.Py, d.Pz), q.normalized,
                                 d.Throttle / 255f);
        }
    }

    // 17 bytes, reliable: explode, remove or hit.
    public class DroneEventData : INetSerializable
    {
        /// <summary>
        /// Five bytes and three floats: 5 + 12 = 17.
        /// </summary>
        public const int Size = 17;
        public byte Owner, Id, Event, Type, Blast;
        public float Px, Py, Pz;
        public int? GetSize() => Size;
        public void Serialize(INetSerializer s)
        {
            // Wire order; must stay in step with Size.
            s.SerializeValue(ref Owner); s.SerializeValue(ref Id);
            s.SerializeValue(ref Event); s.SerializeValue(ref Type);
            s.SerializeValue(ref Blast);
            s.SerializeValue(ref Px); s.SerializeValue(ref Py); s.SerializeValue(ref Pz);
        }
    }

    public class DroneEventMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<DroneEventData>();
            byte local = PlayerIDManager.LocalSmallID;
            // Hits are checked before the owner filter because they are addressed to the drone's
            // owner, who has to act on them.
            if (d.Event == DroneNet.EventHit)   // a target reporting a hit to the shooter
            {
                if (d.Owner == local) DroneMod.OnRemoteShot(d.Id);
                return;
            }
            if (d.Owner == local) return;       // own events: already handled locally
            if (d.Event == DroneNet.EventExplode)
                RemoteDrones.OnExplode(d.Owner, d.Id, (DroneType)d.Type, (WarBlast)d.Blast,
                                       new Vector3(d.Px, d.Py, d.Pz));
            else
                RemoteDrones.OnRemoved(d.Owner, d.Id);
        }
    }
}
