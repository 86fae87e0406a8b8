using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace Selvetor;

/// <summary>
/// MessageRelay.RelayModule behind a guard, for every module that sends.
///
/// Nothing is sent until there is a server and a valid local player id, and that has held
/// for a few seconds. A send that throws is swallowed; the first failure is logged and
/// reported as a problem.
/// </summary>
internal static class SafeRelay
{
    /// <summary>Seconds of a server with a valid local id before anything is sent.</summary>
    private const float SettleSeconds = 4f;

    private static float _readySince = -1f;
    private static bool _warned;

    /// <summary>Tracks since when there has been a server and a valid local player id.</summary>
    internal static void Update()
    {
        bool ready = false;
        // Any throw while reading Fusion's state counts as not ready.
        try { ready = NetworkInfo.HasServer && PlayerIDManager.LocalID is { IsValid: true }; }
        catch { ready = false; }

        // Any moment not ready starts the settle wait over, not just a level load.
        if (!ready) { _readySince = -1f; return; }
        // Kept at the first ready moment, so Ready turns true 4 s later if readiness holds.
        if (_readySince < 0f) _readySince = Time.realtimeSinceStartup;
    }

    /// <summary>A new level starts the wait over.</summary>
    internal static void OnLevelLoaded() => _readySince = -1f;

    /// <summary>The net is up and has been for SettleSeconds.</summary>
    internal static bool Ready => _readySince >= 0f && Time.realtimeSinceStartup - _readySince >= SettleSeconds;

    /// <summary>
    /// Relay, or do nothing if the net hasn't settled yet.
    /// </summary>
    internal static void Send<TMsg, TData>(TData data, MessageRoute route)
        where TMsg : ModuleMessageHandler
        where TData : INetSerializable, new()
    {
        if (!Ready)
            return;
        try { MessageRelay.RelayModule<TMsg, TData>(data, route); }
        catch (System.Exception e)
        {
            // Only the first failure is logged and reported; later ones are dropped silently to
            // avoid flooding the log.
            if (!_warned)
            {
                _warned = true;
                IxvaVel.Log.Warning("Fusion send failed (ignored): " + e.Message);
                Diagnostics.Report("Fusion", "Sending a sync message failed: " + e.Message + " (LabFusion version mismatch?)");
            }
        }
    }
}
