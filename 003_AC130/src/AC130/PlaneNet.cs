/*
 * Sends the plane's network messages through SafeRelay when a server exists and does nothing
 * offline, since every Send method returns early without NetworkInfo.HasServer. Register hooks up
 * handlers for the six message types these methods send. Each message carries a player small id:
 * the local one, except SendDown, which carries whatever owner it is given. The route is chosen
 * per message, either unreliable or reliable to the other clients.
 */
using LabFusion.Network;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;
using PlayerIDs = LabFusion.Player.PlayerIDManager;
using Routes = LabFusion.Network.CommonMessageRoutes;

namespace AC130;

// The plane's traffic. State rides unreliable (a dropped position is gone the frame
// after it); shots and removal ride reliable.
internal static class PlaneNet
{
    /// <summary>
    /// Registers one handler per message type, covering each type the Send methods below use.
    /// </summary>
    internal static void Register()
    {
        ModuleMessageManager.RegisterHandler<PlaneStateMessage>();
        ModuleMessageManager.RegisterHandler<PlaneRemoveMessage>();
        ModuleMessageManager.RegisterHandler<PlaneShotMessage>();
        ModuleMessageManager.RegisterHandler<ChuteMessage>();
        ModuleMessageManager.RegisterHandler<RpgMessage>();
        ModuleMessageManager.RegisterHandler<PlaneDownMessage>();
    }

    internal static bool Online => NetworkInfo.HasServer;
    /// <summary>
    /// Returns 0 with no server, so callers need Online to tell that apart from a real id of 0.
    /// </summary>
    internal static byte LocalId => NetworkInfo.HasServer ? PlayerIDs.LocalSmallID : (byte)0;

    internal static void SendState(Plane p)
    {
        if (!NetworkInfo.HasServer || p == null) return;
        // Carries the target circle (center, radius, altitude) with speed and angle rather than a
        // position, and receivers rebuild the plane from that circle.
        SafeRelay.Send<PlaneStateMessage, PlaneStateData>(new PlaneStateData
        {
            Owner = PlayerIDs.LocalSmallID,
            Cx = p.TargetCenter.x, Cy = p.TargetCenter.y, Cz = p.TargetCenter.z,
            Radius = p.TargetRadius, Altitude = p.TargetAltitude,
            Speed = p.Speed, Angle = p.Angle
        }, Routes.UnreliableToOtherClients);
    }

    internal static void SendRemove()
    {
        if (!NetworkInfo.HasServer) return;
        SafeRelay.Send<PlaneRemoveMessage, PlaneRemoveData>(
            new PlaneRemoveData { Owner = PlayerIDs.LocalSmallID }, Routes.ReliableToOtherClients);
    }

    internal static void SendChute(bool open, Vector3 pos, float yaw, float roll, float amount)
    {
        if (!NetworkInfo.HasServer) return;
        var d = new ChuteData { Owner = PlayerIDs.LocalSmallID };
        d.Open = (byte)(open ? 1 : 0);
        d.Px = pos.x; d.Py = pos.y; d.Pz = pos.z;
        // Amount is clamped to 0..1 and packed into a byte, so 0.5 becomes 128.
        d.Yaw = yaw; d.Roll = roll; d.Amount = (byte)Mathf.RoundToInt(Mathf.Clamp01(amount) * 255f);
        // Updates while the chute is open go unreliable; the closing message goes reliable so it
        // is not dropped.
        var route = open ? Routes.UnreliableToOtherClients : Routes.ReliableToOtherClients;
        SafeRelay.Send<ChuteMessage, ChuteData>(d, route);
    }

    internal static void SendRpg(Vector3 origin, Vector3 dir, byte target, byte heliOwner, byte heliId)
    {
        if (!NetworkInfo.HasServer) return;
        SafeRelay.Send<RpgMessage, RpgData>(new RpgData
        {
            Shooter = PlayerIDs.LocalSmallID, Target = target,
            HeliOwner = heliOwner, HeliId = heliId,
            Ox = origin.x, Oy = origin.y, Oz = origin.z,
            Dx = dir.x, Dy = dir.y, Dz = dir.z
        }, Routes.ReliableToOtherClients);
    }

    internal static void SendDown(byte owner)
    {
        if (!NetworkInfo.HasServer) return;
        // Reuses PlaneRemoveData under PlaneDownMessage and sends the given owner, so one client
        // can report another player's plane down.
        SafeRelay.Send<PlaneDownMessage, PlaneRemoveData>(
            new PlaneRemoveData { Owner = owner }, Routes.ReliableToOtherClients);
    }

    internal static void SendShot(Weapon w, Vector3 origin, Vector3 dir)
    {
        if (!NetworkInfo.HasServer) return;
        var d = new PlaneShotData();
        d.Shooter = PlayerIDs.LocalSmallID; d.Weapon = (byte)w;
        d.Ox = origin.x; d.Oy = origin.y; d.Oz = origin.z;
        d.Dx = dir.x; d.Dy = dir.y; d.Dz = dir.z;
        // Gun rounds go unreliable; every other weapon's shot goes reliable.
        var route = w == Weapon.Gun ? Routes.UnreliableToOtherClients : Routes.ReliableToOtherClients;
        SafeRelay.Send<PlaneShotMessage, PlaneShotData>(d, route);
    }
}
