/*
 * Sends the local player's rope state to other clients and passes the rope states it receives to
 * RemoteRopes. That state is an active flag, a color and up to 12 points. Send flattens the points
 * into a float array of xyz triples, and the handler unpacks them into one shared buffer. Register
 * must run before any of these messages arrive so that the handler exists.
 */
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace Grapple;

internal static class GrappleNet
{
    internal static void Register()
    {
        ModuleMessageManager.RegisterHandler<RopeStateMessage>();
    }

    internal static void Send(bool active, RopeColor color, Vector3[] points, int count, bool reliable)
    {
        // Offline there is nobody to tell, so nothing is built or sent.
        if (!NetworkInfo.HasServer) return;

        var d = new RopeStateData
        {
            Owner = PlayerIDManager.LocalSmallID,
            Active = (byte)(active ? 1 : 0),
            Color = (byte)color,
        };
        // P has room for 36 floats, which is 12 points. A 20-point rope sends only its first 12
        // points and reports Count 12.
        count = Mathf.Min(count, 12);
        d.Count = (byte)count;
        for (int i = 0; i < count; i++)
        {
            d.P[i * 3 + 0] = points[i].x;
            d.P[i * 3 + 1] = points[i].y;
            d.P[i * 3 + 2] = points[i].z;
        }

        SafeRelay.Send<RopeStateMessage, RopeStateData>(d,
            reliable ? CommonMessageRoutes.ReliableToOtherClients
                     : CommonMessageRoutes.UnreliableToOtherClients);
    }
}

public class RopeStateData : LabFusion.Network.Serialization.INetSerializable
{
    /// <summary>
    /// Four header bytes plus 12 points at 12 bytes each gives 148. All 36 floats are written every
    /// time, whatever Count says.
    /// </summary>
    public const int Size = 4 + 12 * 12;

    public byte Owner;
    public byte Active;
    public byte Color;
    public byte Count;
    public float[] P = new float[36];

    public int? GetSize() => Size;

    public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
    {
        s.SerializeValue(ref Owner);
        s.SerializeValue(ref Active);
        s.SerializeValue(ref Color);
        s.SerializeValue(ref Count);
        for (int i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
    }
}

public class RopeStateMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    /// <summary>
    /// One buffer is reused by every message. Only the first n entries belong to the current frame,
    /// and later entries keep values from earlier frames, so OnState must read no further than n.
    /// </summary>
    private static readonly Vector3[] _pts = new Vector3[12];

    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<RopeStateData>();
        // Frames we sent ourselves are dropped.
        if (d.Owner == PlayerIDManager.LocalSmallID) return;

        int n = Mathf.Min(d.Count, 12);
        for (int i = 0; i < n; i++)
            _pts[i] = new Vector3(d.P[i * 3], d.P[i * 3 + 1], d.P[i * 3 + 2]);
        RemoteRopes.OnState(d.Owner, d.Active != 0, (RopeColor)d.Color, _pts, n);
    }
}
