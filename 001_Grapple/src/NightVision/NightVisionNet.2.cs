/*
 * Shares the local player's night-vision goggle state with other clients as a 3-byte message:
 * lowered or not, plus the model. Received states from other players are passed to
 * RemoteGoggles.OnState. The caller picks reliable or unreliable delivery.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Entities;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow;
using Selvetor;

namespace NightVision
{
    /// <summary>
    /// Mod-owned Fusion message: the player's NVG state — owner-gated send and an
    /// echo-guarded receiver.
    /// </summary>
    internal static class NightVisionNet
    {
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<NightVisionMessage>();
        }

        internal static void Send(bool down, GoggleModel model, bool reliable)
        {
            if (!NetworkInfo.HasServer) return;
            SafeRelay.Send<NightVisionMessage, NightVisionData>(new NightVisionData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Down = (byte)(down ? 1 : 0),
                Model = (byte)model
            }, reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients);
        }

        /// <summary>Remote player's rig, or null.</summary>
        internal static RigManager RigOf(byte id)
        {
            // Returns null when the ID is not a known player, when the player entry is null, or
            // when the player has no rig yet.
            if (!NetworkPlayerManager.TryGetPlayer(id, out var np) || np == null || !np.HasRig) return null;
            return np.RigRefs?.RigManager;
        }
    }

    // --- Message: sender state (SmallID 1 + Down 1 + Model 1 = 3), other clients ---
    public class NightVisionData : INetSerializable
    {
        /// <summary>
        /// Owner, Down and Model, one byte each.
        /// </summary>
        public const int Size = 3;
        public byte Owner;
        public byte Down;
        public byte Model;

        public int? GetSize() => Size;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Down);
            s.SerializeValue(ref Model);
        }
    }

    public class NightVisionMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<NightVisionData>();
            if (d.Owner == PlayerIDManager.LocalSmallID) return;   // our own echo / stray loopback
            // Any nonzero Down byte counts as lowered. The model byte is cast straight to
            // GoggleModel.
            RemoteGoggles.OnState(d.Owner, d.Down != 0, (GoggleModel)d.Model);
        }
    }
}
