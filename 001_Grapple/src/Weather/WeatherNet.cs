/*
 * Sends the host's weather state array and lightning strikes to other clients. Both messages reuse
 * WeatherData, a float array sized by WeatherSyncMod.Size. Received frames go to WeatherSyncMod,
 * and the host ignores them. Unlike the other senders, Send and SendStrike do not check for a
 * server themselves.
 */
using LabFusion.Network;
using LabFusion.SDK.Modules;
using Selvetor;

namespace Weather;

internal static class WeatherNet
{
    internal static void Register()
    {
        ModuleMessageManager.RegisterHandler<WeatherMessage>();
        ModuleMessageManager.RegisterHandler<StrikeMessage>();
    }

    internal static bool Online => NetworkInfo.HasServer;
    internal static bool IsHost => NetworkInfo.IsHost;

    internal static void Send(float[] state)
    {
        // Clone gives the message its own array, so the caller's array is not shared with it.
        SafeRelay.Send<WeatherMessage, WeatherData>(
            new WeatherData { P = (float[])state.Clone() },
            CommonMessageRoutes.ReliableToOtherClients);
    }

    internal static void SendStrike(float x, float z, int seed)
    {
        var d = new WeatherData();
        // A strike uses only the first three slots and leaves the rest zero, so Size must be at
        // least 3. The seed travels as a float, which holds integers exactly only up to
        // 16,777,216.
        d.P[0] = x; d.P[1] = z; d.P[2] = seed;
        SafeRelay.Send<StrikeMessage, WeatherData>(d, CommonMessageRoutes.ReliableToOtherClients);
    }
}

public class WeatherData : LabFusion.Network.Serialization.INetSerializable
{
    public float[] P = new float[WeatherSyncMod.Size];

    /// <summary>
    /// 4 bytes per float.
    /// </summary>
    public int? GetSize() => WeatherSyncMod.Size * 4;

    public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
    {
        for (int i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
    }
}

public class WeatherMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        // The host is the source of weather, so it ignores these frames.
        if (LabFusion.Network.NetworkInfo.IsHost) return;
        WeatherSyncMod.OnRemote(received.ReadData<WeatherData>().P);
    }
}

public class StrikeMessage : LabFusion.SDK.Modules.ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        if (LabFusion.Network.NetworkInfo.IsHost) return;
        var p = received.ReadData<WeatherData>().P;
        WeatherSyncMod.OnRemoteStrike(p[0], p[1], (int)p[2]);
    }
}
