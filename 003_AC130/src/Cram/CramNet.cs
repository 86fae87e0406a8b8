/*
 * Carries C-RAM state over LabFusion: SendState packs a gun's owner, id, operator, firing flag,
 * position, base yaw and aim into a fixed 28-byte message sent unreliably to the other clients,
 * and SendRemove sends owner and id reliably. Receiving handlers read the data back and hand it to
 * CramMod.OnRemoteState or OnRemoteRemove. Register must run before either message type can be
 * handled, and both sends return at once without a server.
 */
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;
using Player = LabFusion.Player;

namespace Cram;

internal static class CramNet
{
    internal static void Register()
    {
        ModuleMessageManager.RegisterHandler<CramStateMessage>();
        ModuleMessageManager.RegisterHandler<CramRemoveMessage>();
    }

    internal static bool Online => NetworkInfo.HasServer;
    /// <summary>
    /// Without a server the local id is 0, matching CramMod's offline value.
    /// </summary>
    internal static byte LocalId => NetworkInfo.HasServer ? PlayerIDManager.LocalSmallID : (byte)0;

    // position, bearing, both aims, which operator has their finger on it
    internal static void SendState(Cram c)
    {
        if (!NetworkInfo.HasServer) return;
        SafeRelay.Send<CramStateMessage, CramStateData>(new CramStateData
        {
            Owner = c.Owner, Id = c.Id, Operator = c.Operator,
            Firing = (byte)(c.Firing ? 1 : 0),
            Px = c.Pos.x, Py = c.Pos.y, Pz = c.Pos.z,
            BaseYaw = c.BaseYaw, Yaw = c.AimYaw, Pitch = c.AimPitch,
        }, CommonMessageRoutes.UnreliableToOtherClients);
    }

    internal static void SendRemove(Cram c)
    {
        if (!NetworkInfo.HasServer) return;
        SafeRelay.Send<CramRemoveMessage, CramRemoveData>(
            new CramRemoveData { Owner = c.Owner, Id = c.Id },
            CommonMessageRoutes.ReliableToOtherClients);
    }
}

public class CramStateData : INetSerializable
{
    public byte Owner, Id, Operator, Firing;
    public float Px, Py, Pz, BaseYaw, Yaw, Pitch;

    /// <summary>
    /// Four bytes plus six floats: 4 + 24 = 28 bytes.
    /// </summary>
    public int? GetSize() => sizeof(byte) * 4 + sizeof(float) * 6;

    public void Serialize(INetSerializer s)
    {
        // Fields are written and read in this order on both ends, so any change here must stay in
        // step with GetSize.
        s.SerializeValue(ref Owner);
        s.SerializeValue(ref Id);
        s.SerializeValue(ref Operator);
        s.SerializeValue(ref Firing);
        s.SerializeValue(ref Px);
        s.SerializeValue(ref Py);
        s.SerializeValue(ref Pz);
        s.SerializeValue(ref BaseYaw);
        s.SerializeValue(ref Yaw);
        s.SerializeValue(ref Pitch);
    }
}

public class CramStateMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var d = received.ReadData<CramStateData>();
        // Any non-zero firing byte counts as firing.
        CramMod.OnRemoteState(d.Owner, d.Id, d.Operator, new Vector3(d.Px, d.Py, d.Pz),
            d.BaseYaw, d.Yaw, d.Pitch, d.Firing != 0);
    }
}

public class CramRemoveData : INetSerializable
{
    public byte Owner, Id;
    public int? GetSize() => sizeof(byte) * 2;
    public void Serialize(INetSerializer s)
    {
        // Owner and id are enough to rebuild the key owner * 256 + id on the receiving side.
        s.SerializeValue(ref Owner); s.SerializeValue(ref Id);
    }
}

public class CramRemoveMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var d = received.ReadData<CramRemoveData>();
        CramMod.OnRemoteRemove(d.Owner, d.Id);
    }
}
