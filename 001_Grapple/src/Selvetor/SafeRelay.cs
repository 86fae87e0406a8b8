/*
 * Gates all module sends on a settled connection. Update, called repeatedly, stamps the real time
 * when the client is first seen fully connected and clears the stamp whenever it is not;
 * OnLevelLoaded clears it too. Ready turns true four seconds after the stamp, and Send drops
 * messages until then.
 */
using LabFusion.Network;
using LabFusion.SDK.Modules;
using LabFusion.Player;
using static Selvetor.IxvaVel;

namespace Selvetor;

// Relays module messages only after the session has been connected for a
// few seconds. Send failures are swallowed so they never reach the game
// update loop; the first one is logged and reported.

internal static class SafeRelay
{
    /// <summary>
    /// If the connection is first seen at 10 s of real time, Ready holds from 14 s on.
    /// </summary>
    private const float SettleSeconds = 4f;
    /// <summary>
    /// -1 means not connected; otherwise the real time of the first connected Update.
    /// </summary>
    private static float _readySince = -1f;
    /// <summary>
    /// Ensures only the first send failure is logged and reported.
    /// </summary>
    private static bool _warned;

    /// <summary>
    /// True when offline or when this client is the host.
    /// </summary>
    internal static bool MayControlWorld
        => !NetworkInfo.HasServer || NetworkInfo.IsHost;

    internal static void Update()
    {
        // LocalID can throw before the LabFusion network layer has started,
        // even when HasServer already reports true, so treat that as offline.
        bool connected = false;
        try
        {
            PlayerID? local = PlayerIDManager.LocalID;
            connected = NetworkInfo.HasServer && local != null && local.IsValid;
        }
        catch
        {
            connected = false;
        }
        if (!connected) { _readySince = -1f; return; }
        if (_readySince < 0f) _readySince = UnityEngine.Time.realtimeSinceStartup;
    }

    internal static void OnLevelLoaded() { _readySince = -1f; }

    internal static bool Ready
        => _readySince >= 0f
        && UnityEngine.Time.realtimeSinceStartup - _readySince >= SettleSeconds;

    internal static void Send<TMsg, TData>(TData data, MessageRoute route)
        where TMsg : ModuleMessageHandler
        where TData : global::LabFusion.Network.Serialization.INetSerializable, new()
    {
        if (!Ready) return;
        try
        {
            MessageRelay.RelayModule<TMsg, TData>(data, route);
        }
        catch (System.Exception ex)
        {
            // Later failures are dropped without a log entry.
            if (_warned) return;
            _warned = true;
            Log.Warning($"Fusion send failed (ignored): {ex.Message}");
            Diagnostics.Report("Fusion",
                $"Sending a sync message failed: {ex.Message} (LabFusion version mismatch?)");
        }
    }
}
