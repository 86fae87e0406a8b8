/*
 * Carries local jam changes to other LabFusion players. Send finds the gun's networked entity and
 * its slot in that entity's gun array, then packs both, with the sender and jam type, into a
 * five-byte JamData relayed reliably to other clients. On receipt, JamMessage resolves the entity
 * and slot back to a gun and hands it to GunJamMod.ShowRemoteJam.
 */
using System;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace GunJam
{
    public class JamData : INetSerializable
    {
        /// <summary>
        /// Three bytes plus a ushort, five in all, matching the four fields Serialize writes in the
        /// same order on both ends.
        /// </summary>
        public const int Size = sizeof(byte) * 3 + sizeof(ushort);

        public byte Sender;
        public ushort EntityId; // the gun's owning networked entity
        public byte Index;      // which gun component on it
        public byte Type;       // JamType, 0 = cleared (fix the gun)

        public int? GetSize() => Size;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Sender);
            s.SerializeValue(ref EntityId);
            s.SerializeValue(ref Index);
            s.SerializeValue(ref Type);
        }
    }

    public class JamMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<JamData>();
            // Drops messages this client sent.
            if (d.Sender == PlayerIDManager.LocalSmallID) return;
            var e = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(d.EntityId);
            var comps = e?.GetExtender<GunExtender>()?.Components;
            // An unknown entity, a missing extender or an out-of-range slot all give null, and the
            // message is ignored.
            var gun = comps != null && d.Index < comps.Length ? comps[d.Index] : null;
            if (gun != null) GunJamMod.ShowRemoteJam(gun, (JamType)d.Type);
        }
    }

    internal static class JamNet
    {
        internal static void Register() => ModuleMessageManager.RegisterHandler<JamMessage>();

        internal static void Send(Il2CppSLZ.Marrow.Gun gun, JamType type)
        {
            // nothing to sync outside a server, or for a gun that isn't networked.
            if (!NetworkInfo.HasServer || gun == null) return;
            var entity = LabFusion.Marrow.Extenders.GunExtender.Cache.Get(gun);
            if (entity == null) return;
            // guns are a per-entity array; find which slot this one occupies.
            byte index = 0;
            var extender = entity.GetExtender<GunExtender>();
            if (extender?.Components != null)
                for (int i = 0; i < extender.Components.Length; i++)
                    if (extender.Components[i] == gun) { index = (byte)i; break; }
            SafeRelay.Send<JamMessage, JamData>(new JamData
            {
                Sender = PlayerIDManager.LocalSmallID,
                EntityId = entity.ID,
                Index = index,
                Type = (byte)type,
            }, CommonMessageRoutes.ReliableToOtherClients);
        }
    }
}
