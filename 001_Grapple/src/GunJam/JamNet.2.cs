/*
 * Tells other clients when one of the local player's guns jams. The sender turns the gun into its
 * networked entity ID plus its index in that entity's gun list. The receiver looks up the same
 * entity by ID and takes the gun at that index, then calls GunJamMod.ShowRemoteJam. Naming the gun
 * by entity ID and index keeps the message at 5 bytes.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow;
using Selvetor;

namespace GunJam
{
    /// <summary>
    /// Mod-owned Fusion message: a player's gun just hit a jam. One-shot, reliable,
    /// owner-gated sender and echo-guarded receiver.
    /// </summary>
    internal static class JamNet
    {
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<JamMessage>();
        }

        /// <summary>Broadcast our own gun's jam.</summary>
        internal static void Send(Gun gun, JamType type)
        {
            if (!NetworkInfo.HasServer || gun == null) return;
            // Only guns known to Fusion's gun extender cache have an entity ID the receiver can
            // resolve; any other gun sends nothing.
            var entity = GunExtender.Cache.Get(gun);
            if (entity == null) return;

            // The receiver needs to know WHICH gun of that entity this is. Match by
            // identity into the entity's gun array; a gun not found keeps index 0.
            byte index = 0;
            // The index is taken from the same Components array the receiver will read, so both
            // sides agree on which gun it is.
            var guns = entity.GetExtender<GunExtender>()?.Components;
            if (guns != null)
                for (int i = 0; i < guns.Length; i++)
                    if (guns[i] == gun) { index = (byte)i; break; }

            SafeRelay.Send<JamMessage, JamData>(new JamData
            {
                Sender = PlayerIDManager.LocalSmallID,
                EntityId = entity.ID,
                Index = index,
                Type = (byte)type
            }, CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    // --- Message: one-shot jam event (SmallID 1 + ushort 2 + 1 + 1 = 5 B), reliable, other clients ---
    public class JamData : INetSerializable
    {
        /// <summary>
        /// Byte sender, ushort entity ID, byte gun index and byte jam type.
        /// </summary>
        public const int Size = 1 + 2 + 1 + 1;
        public byte Sender;
        public ushort EntityId;
        public byte Index;   // GunExtender.Components index within the entity
        public byte Type;    // JamType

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
            if (d.Sender == PlayerIDManager.LocalSmallID) return;   // our own echo / stray loopback
            var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(d.EntityId);
            // Any missing link gives null and the jam is skipped without effect: an unknown
            // entity, no gun extender, or an index at or past the array length.
            var gun = entity?.GetExtender<GunExtender>()?.Components is { } guns && d.Index < guns.Length ? guns[d.Index] : null;
            if (gun != null) GunJamMod.ShowRemoteJam(gun, (JamType)d.Type);
        }
    }
}
