/*
 * Broadcasts the local sling's state and passes received states to RemoteSlings. That state is an
 * active flag, a style, a width and up to 12 points. Points travel as flattened xyz triples, and
 * the width travels in whole millimetres. The handler turns the width back into metres and unpacks
 * the points into a shared buffer.
 */
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace Sling;

internal static class SlingNet
{
    internal static void Register()
    {
        ModuleMessageManager.RegisterHandler<SlingStateMessage>();
    }

    internal static void Send(bool active, SlingStyle style, float widthCm, Vector3[] pts, int count, bool reliable)
    {
        if (!NetworkInfo.HasServer) return;

        // Width in centimetres times 10, rounded and clamped to 1–255. 4.2 cm sends 42, which the
        // receiver reads as 0.042. Zero sends 1, and anything above 25.5 cm sends 255.
        var d = new SlingStateData
        {
            Owner = PlayerIDManager.LocalSmallID,
            Active = (byte)(active ? 1 : 0),
            Style = (byte)style,
            // Millimetres.
            WidthMm = (byte)Mathf.Clamp(Mathf.RoundToInt(widthCm * 10f), 1, 255),
            Count = (byte)Mathf.Min(count, 12),
        };
        // The loop uses the clamped Count, so pts must hold at least min(count, 12) points.
        for (int i = 0; i < d.Count; i++)
        {
            d.P[i * 3 + 0] = pts[i].x;
            d.P[i * 3 + 1] = pts[i].y;
            d.P[i * 3 + 2] = pts[i].z;
        }
        SafeRelay.Send<SlingStateMessage, SlingStateData>(d,
            reliable ? CommonMessageRoutes.ReliableToOtherClients
                     : CommonMessageRoutes.UnreliableToOtherClients);
    }
}

public class SlingStateData : LabFusion.Network.Serialization.INetSerializable
{
    /// <summary>
    /// Five header bytes plus 36 floats at 4 bytes each give 149. All 36 floats are always written.
    /// </summary>
    public const int Size = 5 + 36 * 4;

    public byte Owner;
    public byte Active;
    public byte Style;
    public byte WidthMm;
    public byte Count;
    public float[] P = new float[36];

    public int? GetSize() => Size;

    public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
    {
        s.SerializeValue(ref Owner);
        s.SerializeValue(ref Active);
        s.SerializeValue(ref Style);
        s.SerializeValue(ref WidthMm);
        s.SerializeValue(ref Count);
        for (int i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
    }
}

public class SlingStateMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    /// <summary>
    /// A shared buffer in which only the first n entries belong to the current frame.
    /// </summary>
    private static readonly Vector3[] _pts = new Vector3[12];

    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        var d = received.ReadData<SlingStateData>();
        if (d.Owner == LabFusion.Player.PlayerIDManager.LocalSmallID) return;

        int n = Mathf.Min((int)d.Count, 12);
        for (int i = 0; i < n; i++)
            _pts[i] = new Vector3(d.P[i * 3], d.P[i * 3 + 1], d.P[i * 3 + 2]);
        // Millimetres divided by 1000 give metres.
        RemoteSlings.OnState(d.Owner, d.Active != 0, (SlingStyle)d.Style, d.WidthMm / 1000f, _pts, n);
    }
}
