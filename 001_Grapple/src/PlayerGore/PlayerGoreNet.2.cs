/*
 * Syncs severed limbs between players in two ways. A reliable cut event is sent for each limb,
 * naming the victim, the body part and the blade velocity. Each player also sends a 16-bit mask of
 * all its cuts so far, which can be sent again to bring peers up to date. State messages carry the
 * Protocol byte, and receivers holding a different value ignore them. Helpers map between player
 * small IDs and RigManagers, including a list of every other player with a rig.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Entities;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow;
using System.Collections.Generic;
using UnityEngine;
using Selvetor;

namespace PlayerGore
{
    /// <summary>
    /// Mod-owned Fusion messages for player-gore sync.
    ///   • CUT   (reliable, other clients): one event per severed limb — victim, body-part
    ///     index and the blade velocity.
    ///   • STATE (other clients, reliable or unreliable): each player's cumulative cut mask,
    ///     tagged with the protocol byte.
    /// </summary>
    internal static class PlayerGoreNet
    {
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<PlayerGoreCutMessage>();
            ModuleMessageManager.RegisterHandler<PlayerGoreStateMessage>();
        }

        /// <summary>
        /// State messages whose Build differs from this value are dropped on receipt.
        /// </summary>
        internal const byte Protocol = 2;
        internal static bool Online => NetworkInfo.HasServer;
        internal static byte LocalId => PlayerIDManager.LocalSmallID;

        internal static void SendCut(byte victim, int part, Vector3 velocity)
        {
            if (!NetworkInfo.HasServer) return;
            // Part is cut to a byte, so only indices 0..255 arrive intact. The payload names the
            // victim but not the sender.
            SafeRelay.Send<PlayerGoreCutMessage, PlayerGoreCutData>(new PlayerGoreCutData
            {
                Victim = victim,
                Part = (byte)part,
                Vx = velocity.x,
                Vy = velocity.y,
                Vz = velocity.z
            }, CommonMessageRoutes.ReliableToOtherClients);
        }

        internal static void SendState(int mask, bool reliable)
        {
            if (!NetworkInfo.HasServer) return;
            // The ushort cast keeps only the low 16 bits of mask, so a bit at position 16 or above
            // is lost.
            SafeRelay.Send<PlayerGoreStateMessage, PlayerGoreStateData>(new PlayerGoreStateData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Mask = (ushort)mask,
                Build = Protocol
            }, reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients);
        }

        internal static RigManager RigOf(byte id)
        {
            if (!NetworkPlayerManager.TryGetPlayer(id, out var np) || np == null || !np.HasRig) return null;
            return np.RigRefs?.RigManager;
        }

        /// <summary>
        /// Sets id to 0 and returns false when the rig is null, belongs to no known player, or that
        /// player has no ID.
        /// </summary>
        internal static bool IdOf(RigManager rig, out byte id)
        {
            id = 0;
            if (rig == null || !NetworkPlayerManager.TryGetPlayer(rig, out var np) || np?.PlayerID == null) return false;
            id = np.PlayerID.SmallID;
            return true;
        }

        /// <summary>(id, rig) for every other connected, rig-bearing player.</summary>
        internal static void Others(List<(byte id, RigManager rig)> into)
        {
            // Cleared first so a caller can reuse one list across calls.
            into.Clear();
            byte me = LocalId;
            // Tries every small ID from 0 to 254 except the local one. RigOf returns null for
            // unused IDs, so only players with a rig are added.
            for (int i = 0; i < 255; i++)
            {
                var id = (byte)i;
                if (id == me) continue;
                var rig = RigOf(id);
                if (rig != null) into.Add((id, rig));
            }
        }
    }

    // --- CUT: one severed limb (reliable, other clients) ---
    public class PlayerGoreCutData : INetSerializable
    {
        public byte Victim;
        public byte Part;
        public float Vx, Vy, Vz;

        /// <summary>
        /// 14 bytes: victim, part and three velocity floats.
        /// </summary>
        public int? GetSize() => 1 + 1 + 4 + 4 + 4;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Victim);
            s.SerializeValue(ref Part);
            s.SerializeValue(ref Vx);
            s.SerializeValue(ref Vy);
            s.SerializeValue(ref Vz);
        }
    }

    public class PlayerGoreCutMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<PlayerGoreCutData>();
            // The velocity is rebuilt from its three floats and passed on with the victim and
            // part.
            PlayerGoreMod.OnRemoteCut(d.Victim, d.Part, new Vector3(d.Vx, d.Vy, d.Vz));
        }
    }

    // --- STATE: cumulative cut mask for the sender's own body ---
    public class PlayerGoreStateData : INetSerializable
    {
        public byte Owner;
        public ushort Mask;
        public byte Build;

        /// <summary>
        /// 4 bytes: owner, the 16-bit mask and the protocol byte.
        /// </summary>
        public int? GetSize() => 1 + 2 + 1;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Mask);
            s.SerializeValue(ref Build);
        }
    }

    public class PlayerGoreStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<PlayerGoreStateData>();
            if (d.Owner == PlayerIDManager.LocalSmallID) return;   // our own echo / stray loopback
            if (d.Build != PlayerGoreNet.Protocol) return;         // non-matching build: ignore
            PlayerGoreMod.OnRemoteState(d.Owner, d.Mask);
        }
    }
}
