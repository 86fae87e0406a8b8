/*
 * Networks helicopters over two channels. The player holding authority streams frequent unreliable
 * state frames, and changes to whole vehicles (remove, explode, command, damage) go as reliable
 * events. Each vehicle is keyed by its Owner and Id pair. State is packed small: rpm becomes a
 * byte, booleans become flag bits, health is clamped to a byte and cyclic is stored as hundredths
 * in an sbyte. HeliMod.OnRemoteState and OnRemoteEvent receive the unpacked values.
 */
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace Heli;

internal static class HeliNet
{
    /// <summary>
    /// Event codes carried in HeliEventData.Event. The receiver reads them through
    /// HeliMod.OnRemoteEvent.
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
    /// Gives 0 when offline, so callers always get a value.
    /// </summary>
    internal static byte LocalId => NetworkInfo.HasServer ? PlayerIDManager.LocalSmallID : (byte)0;

    /// <summary>Authority streams its state so everyone else's copy rides it.</summary>
    internal static void SendState(Heli h)
    {
        if (!NetworkInfo.HasServer) return;

        // Authority is always the sender, while Owner and Id come from the vehicle, so the
        // streaming player need not be its owner. Rpm is clamped to 0–1 and scaled to 0–255, so
        // 0.5 becomes 128, and the receiver divides by 255.
        var d = new HeliStateData
        {
            Owner = h.Owner, Id = h.Id, Authority = PlayerIDManager.LocalSmallID,
            Px = h.Pos.x, Py = h.Pos.y, Pz = h.Pos.z,
            Qx = h.Rot.x, Qy = h.Rot.y, Qz = h.Rot.z, Qw = h.Rot.w,
            Vx = h.Vel.x, Vy = h.Vel.y, Vz = h.Vel.z,
            Rpm = (byte)Mathf.RoundToInt(Mathf.Clamp01(h.Rpm) * 255f),
        };
        // Bits: 1 engine on, 2 hover, 4 ropes down, 8 crashing, 16 guns firing. An engine that is
        // on and hovering sends 3.
        d.Flags = (byte)((h.EngineOn ? 1 : 0) | (h.Hover ? 2 : 0) | (h.RopesDown ? 4 : 0)
                       | (h.Crashing ? 8 : 0) | (h.GunsFiring ? 16 : 0));
        // Health is clamped to the byte range, so 300 sends 255 and −5 sends 0.
        d.Health = (byte)Mathf.Clamp(Mathf.RoundToInt(h.Health), 0, 255);
        // Cyclic is scaled by 100, so 0.42 sends 42 and the receiver divides back to 0.42. Only
        // values from −1.28 to 1.27 fit an sbyte.
        d.Cx = (sbyte)Mathf.RoundToInt(h.Cyclic.x * 100f);
        d.Cy = (sbyte)Mathf.RoundToInt(h.Cyclic.y * 100f);

        SafeRelay.Send<HeliStateMessage, HeliStateData>(d,
            CommonMessageRoutes.UnreliableToOtherClients);
    }

    internal static void SendEvent(Heli h, byte ev, byte arg, Vector3 at, float amount)
    {
        if (!NetworkInfo.HasServer) return;
        SafeRelay.Send<HeliEventMessage, HeliEventData>(
            new HeliEventData
            {
                Owner = h.Owner, Id = h.Id,
                Event = ev, Arg = arg,
                Px = at.x, Py = at.y, Pz = at.z, Amount = amount,
            },
            CommonMessageRoutes.ReliableToOtherClients);
    }
}

public class HeliStateData : LabFusion.Network.Serialization.INetSerializable
{
    public byte Owner;
    public byte Id;
    public byte Authority;
    public float Px, Py, Pz;
    public float Qx, Qy, Qz, Qw;
    public float Vx, Vy, Vz;
    public byte Rpm;
    public byte Flags;
    public byte Health;
    public sbyte Cx, Cy;

    /// <summary>
    /// Three ID bytes, ten floats (40 bytes) and five trailing bytes give 48.
    /// </summary>
    public int? GetSize() => 48;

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
        // sbytes cannot be serialised directly.
        byte cx = (byte)Cx, cy = (byte)Cy;
        // The cast keeps the bit pattern, so −42 travels as 214 and reads back as −42. Writing cx
        // and cy back into Cx and Cy is what fills the fields when the serializer is reading.
        s.SerializeValue(ref cx);
        s.SerializeValue(ref cy);
        Cx = (sbyte)cx;
        Cy = (sbyte)cy;
    }
}

public class HeliStateMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<HeliStateData>();
        // Drop frames we sent ourselves.
        if (d.Authority == PlayerIDManager.LocalSmallID) return;

        var rot = new Quaternion(d.Qx, d.Qy, d.Qz, d.Qw);
        // A rotation whose squared length is below 0.5, such as all zeros, becomes identity before
        // it is normalized. A degenerate quaternion therefore never reaches HeliMod.
        if (rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w < 0.5f) rot = Quaternion.identity;

        HeliMod.OnRemoteState(d.Owner, d.Id, d.Authority,
            new Vector3(d.Px, d.Py, d.Pz), rot.normalized,
            new Vector3(d.Vx, d.Vy, d.Vz),
            d.Rpm / 255f, d.Flags, d.Health,
            new Vector2(d.Cx / 100f, d.Cy / 100f));
    }
}

/// <summary>Remove, explode, command, damage — changes to WHOLE VEHICLES.</summary>
public class HeliEventData : LabFusion.Network.Serialization.INetSerializable
{
    public byte Owner;
    public byte Id;
    public byte Event;
    public byte Arg;
    public float Px, Py, Pz;
    public float Amount;

    /// <summary>
    /// Four ID and event bytes, three position floats and the amount float give 20 bytes.
    /// </summary>
    public int? GetSize() => 4 + 12 + 4;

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

public class HeliEventMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<HeliEventData>();
        // No sender filter is applied here. HeliEventData carries no sender field.
        HeliMod.OnRemoteEvent(d.Owner, d.Id, d.Event, d.Arg,
            new Vector3(d.Px, d.Py, d.Pz), d.Amount);
    }
}
