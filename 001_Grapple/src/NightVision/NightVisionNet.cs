/*
 * Broadcasts whether the local player's goggles are down and which goggle model they are. Received
 * states from other players go to RemoteGoggles. RigOf maps a player's small ID to that player's
 * RigManager.
 */
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using Selvetor;

namespace NightVision;

internal static class NightVisionNet
{
    internal static void Register()
    {
        ModuleMessageManager.RegisterHandler<NightVisionMessage>();
    }

    /// <summary>
    /// The caller chooses the route. Reliable delivery guarantees a frame arrives, and unreliable
    /// suits frames that the next one replaces.
    /// </summary>
    internal static void Send(bool down, GoggleModel model, bool reliable)
    {
        if (!NetworkInfo.HasServer) return;
        SafeRelay.Send<NightVisionMessage, NightVisionData>(
            new NightVisionData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Down = (byte)(down ? 1 : 0),
                Model = (byte)model,
            },
            reliable ? CommonMessageRoutes.ReliableToOtherClients
                     : CommonMessageRoutes.UnreliableToOtherClients);
    }

    internal static Il2CppSLZ.Marrow.RigManager RigOf(byte id)
    {
        if (!LabFusion.Entities.NetworkPlayerManager.TryGetPlayer(id, out var np) || np is null) return null;
        if (!np.HasRig) return null;
        return np.RigRefs?.RigManager;
    }
}

/// <summary>3 bytes, one frame. The model rides every frame, not edges, so a
/// goggle swap mid-wear corrects itself within a tick and a late joiner needs
/// no catch-up: the next frame is self-sufficient on its own.</summary>
public class NightVisionData : LabFusion.Network.Serialization.INetSerializable
{
    /// <summary>
    /// Three single-byte fields.
    /// </summary>
    public const int Size = 3;

    public byte Owner;
    public byte Down;
    public byte Model;

    public int? GetSize() => Size;

    public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
    {
        s.SerializeValue(ref Owner);
        s.SerializeValue(ref Down);
        s.SerializeValue(ref Model);
    }
}

public class NightVisionMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<NightVisionData>();
        // The sender's own frame is ignored.
        if (d.Owner == LabFusion.Player.PlayerIDManager.LocalSmallID) return;
        // Any nonzero Down counts as lowered.
        RemoteGoggles.OnState(d.Owner, d.Down != 0, (GoggleModel)d.Model);
    }
}
