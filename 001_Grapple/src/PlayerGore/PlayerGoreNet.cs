/*
 * Networks dismemberment through three messages. Cuts carry a victim, a part and an impact
 * velocity. State frames carry each player's mask of severed parts, tagged with Protocol so that
 * other builds are refused. Piece frames carry a severed part's pose and velocity. Cuts and pieces
 * name a victim rather than a sender and are passed on without an echo check, while state frames
 * carry Owner and are dropped when they are our own. RigOf, IdOf and Others map between small IDs
 * and rigs.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace PlayerGore;

internal static class PlayerGoreNet
{
    /// <summary>
    /// Sent as Build with every state frame. A receiver drops any frame whose Build differs.
    /// </summary>
    internal const byte Protocol = 2;

    internal static void Register()
    {
        ModuleMessageManager.RegisterHandler<PlayerGoreCutMessage>();
        ModuleMessageManager.RegisterHandler<PlayerGoreStateMessage>();
        ModuleMessageManager.RegisterHandler<PlayerGorePieceMessage>();
    }

    internal static bool Online => NetworkInfo.HasServer;
    internal static byte LocalId => PlayerIDManager.LocalSmallID;

    internal static void SendCut(byte victim, int part, Vector3 velocity)
    {
        if (!NetworkInfo.HasServer) return;
        SafeRelay.Send<PlayerGoreCutMessage, PlayerGoreCutData>(
            new PlayerGoreCutData
            {
                Victim = victim, Part = (byte)part,
                Vx = velocity.x, Vy = velocity.y, Vz = velocity.z,
            }, CommonMessageRoutes.ReliableToOtherClients);
    }

    internal static void SendState(int mask, bool reliable)
    {
        if (!NetworkInfo.HasServer) return;
        SafeRelay.Send<PlayerGoreStateMessage, PlayerGoreStateData>(
            new PlayerGoreStateData
            {
                Owner = PlayerIDManager.LocalSmallID, Mask = (ushort)mask,
                Build = Protocol,
            },
            reliable ? CommonMessageRoutes.ReliableToOtherClients
                     : CommonMessageRoutes.UnreliableToOtherClients);
    }

    /// <summary>A limb came off. Tell the room, and tell them WHERE it hung.
    /// Unreliable while held — the next tick carries the pose anyway.</summary>
    internal static void SendPiece(byte victim, int part, bool held,
        Vector3 at, Quaternion turn, Vector3 velocity)
    {
        if (!NetworkInfo.HasServer) return;
        // P order is position, rotation xyzw, velocity, which matches the indices in the handler.
        var d = new PlayerGorePieceData
        {
            Victim = victim, Part = (byte)part, Held = (byte)(held ? 1 : 0),
            P = new float[] { at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w,
                              velocity.x, velocity.y, velocity.z },
        };
        // A released piece goes reliably so its last pose is not lost.
        SafeRelay.Send<PlayerGorePieceMessage, PlayerGorePieceData>(d,
            held ? CommonMessageRoutes.UnreliableToOtherClients
                 : CommonMessageRoutes.ReliableToOtherClients);
    }

    internal static RigManager RigOf(byte id)
    {
        // Gives null for an unknown player or one without a rig.
        if (!NetworkPlayerManager.TryGetPlayer(id, out var np) || np is null ||
            !np.HasRig) return null;
        return np.RigRefs?.RigManager;
    }

    internal static bool IdOf(RigManager rig, out byte id)
    {
        // Returns false with id 0 when the rig is null, belongs to no networked player, or has no
        // PlayerID.
        id = 0;
        if (rig == null ||
            !NetworkPlayerManager.TryGetPlayer(rig, out var np) || np?.PlayerID is null)
            return false;
        id = np.PlayerID.SmallID;
        return true;
    }

    internal static void Others(List<(byte id, RigManager rig)> into)
    {
        // Clearing first leaves a reused list holding only this scan's results.
        into.Clear();
        byte local = PlayerIDManager.LocalSmallID;
        // Checks every small ID from 0 to 254 except the local one and keeps each ID that resolves
        // to a rig. ID 255 is never checked.
        for (int i = 0; i < 255; i++)
        {
            byte id = (byte)i;
            if (id == local) continue;
            var rig = RigOf(id);
            if (rig != null) into.Add((id, rig));
        }
    }
}

/// <summary>Victim + part + full impact velocity.</summary>
public class PlayerGoreCutData : LabFusion.Network.Serialization.INetSerializable
{
    public byte Victim;
    public byte Part;
    public float Vx, Vy, Vz;

    /// <summary>
    /// Two bytes plus three floats give 14.
    /// </summary>
    public int? GetSize() => 14;

    public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
    {
        s.SerializeValue(ref Victim);
        s.SerializeValue(ref Part);
        s.SerializeValue(ref Vx);
        s.SerializeValue(ref Vy);
        s.SerializeValue(ref Vz);
    }
}

public class PlayerGoreStateData : LabFusion.Network.Serialization.INetSerializable
{
    public byte Owner;
    public byte Build;
    public ushort Mask;

    /// <summary>
    /// 1 + 1 + 2 = 4. Serialize writes Owner, Mask, Build, which is not the field order; both sides
    /// go through Serialize, so the order matches.
    /// </summary>
    public int? GetSize() => 4;

    public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
    {
        s.SerializeValue(ref Owner);
        s.SerializeValue(ref Mask);
        s.SerializeValue(ref Build);
    }
}

public class PlayerGoreCutMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<PlayerGoreCutData>();
        PlayerGoreMod.OnRemoteCut(d.Victim, (int)d.Part, new Vector3(d.Vx, d.Vy, d.Vz));
    }
}

public class PlayerGoreStateMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<PlayerGoreStateData>();
        if (d.Owner == LabFusion.Player.PlayerIDManager.LocalSmallID) return;
        // Refuse a build we cannot lay out: a mismatched Mask would shift its
        // bits onto the WRONG limbs.
        if (d.Build != PlayerGoreNet.Protocol) return;
        PlayerGoreMod.OnRemoteState(d.Owner, (int)d.Mask);
    }
}

/// <summary>One 43-byte frame.</summary>
public class PlayerGorePieceData : LabFusion.Network.Serialization.INetSerializable
{
    public byte Victim;
    public byte Part;
    public byte Held;
    /// <summary>at.xyz, turn.xyzw, velocity.xyz — 10 floats, 43 bytes total.</summary>
    public float[] P = new float[10];
    public int? GetSize() => 43;

    public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
    {
        s.SerializeValue(ref Victim);
        s.SerializeValue(ref Part);
        s.SerializeValue(ref Held);
        for (int i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
    }
}

public class PlayerGorePieceMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<PlayerGorePieceData>();
        var p = d.P;
        // P is unpacked as position at 0–2, rotation at 3–6 and velocity at 7–9.
        PlayerGoreMod.OnRemotePiece(d.Victim, (int)d.Part, d.Held != 0,
            new Vector3(p[0], p[1], p[2]), new Quaternion(p[3], p[4], p[5], p[6]),
            new Vector3(p[7], p[8], p[9]));
    }
}
