/*
 * Synchronizes helicopters over a LabFusion session using two module messages. Register must run
 * once so that incoming messages reach their handlers. SendState packs position, rotation,
 * velocity and packed control values into an unreliable message to the other clients. SendEvent
 * sends one-off events, with a type byte, an argument, a position and an amount, over the reliable
 * route. On the receiving side, each handler reads its data and passes it to HeliMod. When no
 * server exists, both send methods return without doing anything.
 */
using BoneLib;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using System;
using UnityEngine;
using Selvetor;

namespace Heli
{
    // ------------------------------------------------------------
    // Online
    // ------------------------------------------------------------
    internal static class HeliNet
    {
        /// <summary>
        /// Event codes carried in HeliEventData.Event, passed as the ev argument of SendEvent.
        /// </summary>
        internal const byte EvRemove = 1;
        internal const byte EvExplode = 2;
        internal const byte EvCommand = 3;
        internal const byte EvDamage = 4;

        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<HeliStateMessage>();
            ModuleMessageManager.RegisterHandler<HeliEventMessage>();
        }

        internal static bool Online => NetworkInfo.HasServer;
        /// <summary>
        /// Offline this is 0, so code that compares against it still gets a value without a server.
        /// </summary>
        internal static byte LocalId => NetworkInfo.HasServer ? PlayerIDManager.LocalSmallID : (byte)0;

        internal static void SendState(Heli h)
        {
            if (!NetworkInfo.HasServer) { return; }
            // Authority is stamped with the sender's own id so that receivers can drop echoes of
            // their own state. State goes unreliable because a newer packet replaces a lost one.
            SafeRelay.Send<HeliStateMessage, HeliStateData>(new HeliStateData
            {
                Owner = h.Owner,
                Id = h.Id,
                Authority = PlayerIDManager.LocalSmallID,
                Px = h.Pos.x,
                Py = h.Pos.y,
                Pz = h.Pos.z,
                Qx = h.Rot.x,
                Qy = h.Rot.y,
                Qz = h.Rot.z,
                Qw = h.Rot.w,
                Vx = h.Vel.x,
                Vy = h.Vel.y,
                Vz = h.Vel.z,
                Rpm = (byte)Mathf.RoundToInt(Mathf.Clamp01(h.Rpm) * 255f),
                Flags = (byte)((h.EngineOn ? 1 : 0) | (h.Hover ? 2 : 0) | (h.RopesDown ? 4 : 0) | (h.Crashing ? 8 : 0)),
                Health = (byte)Mathf.Clamp(Mathf.RoundToInt(h.Health), 0, 255),
                Cx = (sbyte)Mathf.RoundToInt(h.Cyclic.x * 100f),
                Cy = (sbyte)Mathf.RoundToInt(h.Cyclic.y * 100f)
            }, CommonMessageRoutes.UnreliableToOtherClients);
        }

        /// <summary>
        /// Events use the reliable route so that one-shot actions such as removal or explosion are
        /// not lost.
        /// </summary>
        internal static void SendEvent(Heli h, byte ev, byte arg, Vector3 at, float amount)
        {
            if (!NetworkInfo.HasServer) { return; }
            SafeRelay.Send<HeliEventMessage, HeliEventData>(new HeliEventData
            {
                Owner = h.Owner,
                Id = h.Id,
                Event = ev,
                Arg = arg,
                Px = at.x,
                Py = at.y,
                Pz = at.z,
                Amount = amount
            }, CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    // 48 bytes.
    public class HeliStateData : LabFusion.Network.Serialization.INetSerializable
    {
        public byte Owner;
        public byte Id;
        /// <summary>
        /// Small id of the client that sent this state.
        /// </summary>
        public byte Authority;     // who is flying it
        public float Px, Py, Pz;
        public float Qx, Qy, Qz, Qw;
        public float Vx, Vy, Vz;
        public byte Rpm;           // 0..255
        public byte Flags;
        public byte Health;
        public sbyte Cx, Cy;

        /// <summary>
        /// 3 id bytes, 10 floats (40 bytes), 3 status bytes and 2 cyclic bytes make 48.
        /// </summary>
        public int? GetSize() => 48;

        /// <summary>
        /// The same method both writes and reads, because every field is passed by ref. The field
        /// order here is the wire format and must match on both ends.
        /// </summary>
        public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Id);
            s.SerializeValue(ref Authority);
            s.SerializeValue(ref Px);
            s.SerializeValue(ref Py);
            s.SerializeValue(ref Pz);
            s.SerializeValue(ref Qx);
            s.SerializeValue(ref Qy);
            s.SerializeValue(ref Qz);
            s.SerializeValue(ref Qw);
            s.SerializeValue(ref Vx);
            s.SerializeValue(ref Vy);
            s.SerializeValue(ref Vz);
            s.SerializeValue(ref Rpm);
            s.SerializeValue(ref Flags);
            s.SerializeValue(ref Health);
            // Sbytes go through byte casts that keep the bits. For example, -37 travels as 219 and
            // the read-back cast turns it into -37 again.
            byte a = (byte)Cx, b = (byte)Cy;
            s.SerializeValue(ref a);
            s.SerializeValue(ref b);
            Cx = (sbyte)a;
            Cy = (sbyte)b;
        }
    }

    public class HeliStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            HeliStateData d = received.ReadData<HeliStateData>();

            // The one flying it wrote its own state.
            if (d.Authority == PlayerIDManager.LocalSmallID) { return; }

            Quaternion q = new Quaternion(d.Qx, d.Qy, d.Qz, d.Qw);
            // A rotation whose squared length is below 0.5, such as all zeros, cannot be
            // normalized sensibly, so identity is used instead.
            if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.5f) { q = Quaternion.identity; }

            HeliMod.OnRemoteState(d.Owner, d.Id, d.Authority,
                new Vector3(d.Px, d.Py, d.Pz),
                q.normalized,
                new Vector3(d.Vx, d.Vy, d.Vz),
                d.Rpm / 255f, d.Flags, d.Health,
                new Vector2(d.Cx / 100f, d.Cy / 100f));
        }
    }

    public class HeliEventData : LabFusion.Network.Serialization.INetSerializable
    {
        public byte Owner;
        public byte Id;
        public byte Event;
        public byte Arg;
        public float Px, Py, Pz;
        public float Amount;

        /// <summary>
        /// 4 bytes plus 4 floats (16 bytes) make 20.
        /// </summary>
        public int? GetSize() => 20;

        public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Id);
            s.SerializeValue(ref Event);
            s.SerializeValue(ref Arg);
            s.SerializeValue(ref Px);
            s.SerializeValue(ref Py);
            s.SerializeValue(ref Pz);
            s.SerializeValue(ref Amount);
        }
    }

    public class HeliEventMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            HeliEventData d = received.ReadData<HeliEventData>();
            HeliMod.OnRemoteEvent(d.Owner, d.Id, d.Event, d.Arg, new Vector3(d.Px, d.Py, d.Pz), d.Amount);
        }
    }
}
