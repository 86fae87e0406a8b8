/*
 * Streams each helicopter's flight state to observers as an unreliable, packed 48-byte snapshot.
 * One-shot events are sent reliably. Snapshots go to HeliMod.OnRemoteState and events go to
 * HeliMod.OnRemoteEvent. A snapshot carries the helicopter's Owner and Id and also the Authority
 * of the sending player, and receivers compare Authority with their own ID to drop their own
 * messages. Rpm, health and cyclic input are squeezed into single bytes.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace Heli
{
    /// <summary>
    /// Mod-owned Fusion messages for observers: a packed transform + flag byte per heli
    /// (unreliable), plus reliable one-shot events (explode / remove / player command / damage).
    /// </summary>
    internal static class HeliNet
    {
        /// <summary>
        /// Codes for HeliEventData.Event. Arg and Amount carry extra values whose meaning is left
        /// to HeliMod.
        /// </summary>
        internal const byte EvRemove = 1, EvExplode = 2, EvCommand = 3, EvDamage = 4;

        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<HeliStateMessage>();
            ModuleMessageManager.RegisterHandler<HeliEventMessage>();
        }

        internal static bool Online => NetworkInfo.HasServer;
        /// <summary>
        /// Gives 0 when offline instead of reading the player ID.
        /// </summary>
        internal static byte LocalId => NetworkInfo.HasServer ? PlayerIDManager.LocalSmallID : (byte)0;

        internal static void SendState(Heli h)
        {
            if (!NetworkInfo.HasServer) return;
            // Authority is always the local player, while Owner and Id come from the heli, so a
            // client may send state for a helicopter it did not create. Flags packs bits 1 engine
            // on, 2 hover, 4 ropes down and 8 crashing, so engine on with ropes down is 5. Rpm
            // 0..1 becomes 0..255. Health is rounded and clamped to 0..255. Cyclic goes in
            // hundredths, so 0.35 becomes 35.
            SafeRelay.Send<HeliStateMessage, HeliStateData>(new HeliStateData
            {
                Owner = h.Owner,
                Id = h.Id,
                Authority = PlayerIDManager.LocalSmallID,
                Px = h.Pos.x, Py = h.Pos.y, Pz = h.Pos.z,
                Qx = h.Rot.x, Qy = h.Rot.y, Qz = h.Rot.z, Qw = h.Rot.w,
                Vx = h.Vel.x, Vy = h.Vel.y, Vz = h.Vel.z,
                Rpm = (byte)Mathf.RoundToInt(Mathf.Clamp01(h.Rpm) * 255f),
                Flags = (byte)((h.EngineOn ? 1 : 0) | (h.Hover ? 2 : 0) | (h.RopesDown ? 4 : 0) | (h.Crashing ? 8 : 0)),
                Health = (byte)Mathf.Clamp(Mathf.RoundToInt(h.Health), 0, 255),
                Cx = (sbyte)Mathf.RoundToInt(h.Cyclic.x * 100f),
                Cy = (sbyte)Mathf.RoundToInt(h.Cyclic.y * 100f)
            }, CommonMessageRoutes.UnreliableToOtherClients);
        }

        internal static void SendEvent(Heli h, byte ev, byte arg, Vector3 at, float amount)
        {
            if (!NetworkInfo.HasServer) return;
            SafeRelay.Send<HeliEventMessage, HeliEventData>(new HeliEventData
            {
                Owner = h.Owner, Id = h.Id, Event = ev, Arg = arg,
                Px = at.x, Py = at.y, Pz = at.z, Amount = amount
            }, CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    // --- State: unreliable, other clients ---
    public class HeliStateData : INetSerializable
    {
        public byte Owner, Id, Authority;
        public float Px, Py, Pz, Qx, Qy, Qz, Qw, Vx, Vy, Vz;
        public byte Rpm, Flags, Health;
        public sbyte Cx, Cy;            // cyclic command, hundredths

        public int? GetSize() => 48;    // 1*3 + 4*10 + 1*3 + 2

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Id);
            s.SerializeValue(ref Authority);
            s.SerializeValue(ref Px); s.SerializeValue(ref Py); s.SerializeValue(ref Pz);
            s.SerializeValue(ref Qx); s.SerializeValue(ref Qy); s.SerializeValue(ref Qz); s.SerializeValue(ref Qw);
            s.SerializeValue(ref Vx); s.SerializeValue(ref Vy); s.SerializeValue(ref Vz);
            s.SerializeValue(ref Rpm);
            s.SerializeValue(ref Flags);
            s.SerializeValue(ref Health);
            // sbyte rides the wire as a value byte.
            byte cxb = (byte)Cx, cyb = (byte)Cy;
            s.SerializeValue(ref cxb); s.SerializeValue(ref cyb);
            // On write the copies carry the values out unchanged. On read the serializer fills the
            // copies, and assigning them back is what sets Cx and Cy.
            Cx = (sbyte)cxb; Cy = (sbyte)cyb;
        }
    }

    public class HeliStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<HeliStateData>();
            if (d.Authority == PlayerIDManager.LocalSmallID) return;   // our own authority; echo gate
            // A near-zero quaternion from the wire becomes identity, then it is normalized before use.
            var q = new Quaternion(d.Qx, d.Qy, d.Qz, d.Qw);
            if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 0.5f) q = Quaternion.identity;
            q = q.normalized;
            // The Rpm byte is scaled back to 0..1 and cyclic hundredths become fractions (35 gives
            // 0.35). Flags and Health are passed on still packed.
            HeliMod.OnRemoteState(d.Owner, d.Id, d.Authority,
                new Vector3(d.Px, d.Py, d.Pz), q, new Vector3(d.Vx, d.Vy, d.Vz),
                d.Rpm / 255f, d.Flags, d.Health, new Vector2(d.Cx / 100f, d.Cy / 100f));
        }
    }

    // --- Event: one shot, reliable, other clients ---
    public class HeliEventData : INetSerializable
    {
        public byte Owner, Id, Event, Arg;
        public float Px, Py, Pz, Amount;

        public int? GetSize() => 20;    // 1*4 + 4*4

        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Id);
            s.SerializeValue(ref Event);
            s.SerializeValue(ref Arg);
            s.SerializeValue(ref Px); s.SerializeValue(ref Py); s.SerializeValue(ref Pz);
            s.SerializeValue(ref Amount);
        }
    }

    public class HeliEventMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<HeliEventData>();
            // No local-ID check is made here; every received event goes to HeliMod.OnRemoteEvent
            // as is.
            HeliMod.OnRemoteEvent(d.Owner, d.Id, d.Event, d.Arg, new Vector3(d.Px, d.Py, d.Pz), d.Amount);
        }
    }
}
