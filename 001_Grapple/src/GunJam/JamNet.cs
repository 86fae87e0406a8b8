/*
 * Tells other clients that a gun jammed, so they can show it. A gun is named by its network entity
 * ID plus its index among that entity's GunExtender components, because one entity can hold
 * several Gun components. The receiver resolves the same pair back to a Gun and calls
 * GunJamMod.ShowRemoteJam.
 */
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using Selvetor;

namespace GunJam;

internal static class JamNet
{
    internal static void Register()
    {
        ModuleMessageManager.RegisterHandler<JamMessage>();
    }

    internal static void Send(Gun gun, JamType type)
    {
        if (!NetworkInfo.HasServer || gun == null) return;
        // A gun with no network entity is not sent.
        if (GunExtender.Cache.Get(gun) is not { } entity) return;

        // Index stays 0 if the extender or its Components is missing, or if the gun is not found
        // among them.
        byte index = 0;
        var extender = entity.GetExtender<GunExtender>();
        if (extender?.Components != null)
            for (int i = 0; i < extender.Components.Length; i++)
                if (extender.Components[i] == gun) { index = (byte)i; break; }

        SafeRelay.Send<JamMessage, JamData>(
            new JamData
            {
                Sender = PlayerIDManager.LocalSmallID,
                EntityId = entity.ID,
                Index = index,
                Type = (byte)type,
            },
            CommonMessageRoutes.ReliableToOtherClients);
    }
}

public class JamData : LabFusion.Network.Serialization.INetSerializable
{
    /// <summary>
    /// 1 byte for the sender, 2 for the ushort entity ID, 1 for the index and 1 for the type, 5
    /// bytes in all.
    /// </summary>
    public const int Size = 1 + 2 + 1 + 1;

    public byte Sender;
    public ushort EntityId;
    public byte Index;
    public byte Type;

    public int? GetSize() => Size;

    public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
    {
        s.SerializeValue(ref Sender);
        s.SerializeValue(ref EntityId);
        s.SerializeValue(ref Index);
        s.SerializeValue(ref Type);
    }
}

public class JamMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<JamData>();
        if (d.Sender == PlayerIDManager.LocalSmallID) return;

        // If the entity is unknown or has no extender, the null-conditional chain yields null. An
        // index past the array end also yields null. In either case nothing is shown.
        var gun = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(d.EntityId)
            ?.GetExtender<GunExtender>()?.Components;
        var g = gun is not null && d.Index < gun.Length ? gun[d.Index] : null;
        if (g != null) GunJamMod.ShowRemoteJam(g, (JamType)d.Type);
    }
}
