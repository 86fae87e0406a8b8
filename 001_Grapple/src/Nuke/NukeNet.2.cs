/*
 * Syncs two kinds of nuke state between clients. A launch or abort is sent reliably with ground
 * zero, countdown seconds and radius. The exfil vessel's position, rotation and end point are sent
 * as a separate message. Receivers drop their own echoes and call NukeRemote.OnLaunch, OnAbort or
 * OnExfil. Both payloads have fixed sizes of 22 and 42 bytes.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace Nuke
{
    /// <summary>
    /// The nuke's Fusion messages: launch/abort (reliable) and the exfil vessel state.
    /// Owner-gated sends, echo-guarded receivers.
    /// </summary>
    internal static class NukeNet
    {
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<NukeLaunchMessage>();
            ModuleMessageManager.RegisterHandler<NukeExfilMessage>();
        }

        internal static bool Online => NetworkInfo.HasServer;

        internal static void SendLaunch(bool abort, Vector3 gz, float seconds, float radius)
        {
            if (!NetworkInfo.HasServer) return;
            // An abort still carries position, seconds and radius, but the receiver reads only
            // Owner for an abort.
            SafeRelay.Send<NukeLaunchMessage, NukeLaunchData>(new NukeLaunchData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Abort = (byte)(abort ? 1 : 0),
                X = gz.x, Y = gz.y, Z = gz.z,
                Seconds = seconds, Radius = radius
            }, CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>Exfil vessel state; unreliable while active, reliable once it goes inactive.</summary>
        internal static void SendExfil(bool active, Vector3 pos, Quaternion rot, Vector3 end)
        {
            if (!NetworkInfo.HasServer) return;
            var d = new NukeExfilData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Active = (byte)(active ? 1 : 0),
                P = new[] { pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w, end.x, end.y, end.z }
            };
            // A lost pose in mid-flight is replaced by the next one. The final inactive state has
            // no later message after it, so that one goes reliably.
            SafeRelay.Send<NukeExfilMessage, NukeExfilData>(d,
                active ? CommonMessageRoutes.UnreliableToOtherClients : CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    public class NukeLaunchData : INetSerializable
    {
        public byte Owner, Abort;
        public float X, Y, Z, Seconds, Radius;
        public int? GetSize() => 1 + 1 + 4 * 5;   // 22 B
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Abort);
            s.SerializeValue(ref X); s.SerializeValue(ref Y); s.SerializeValue(ref Z);
            s.SerializeValue(ref Seconds);
            s.SerializeValue(ref Radius);
        }
    }

    public class NukeLaunchMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<NukeLaunchData>();
            if (d.Owner == PlayerIDManager.LocalSmallID) return;   // our own echo / stray loopback
            // Abort is tested first, and any nonzero byte counts as an abort.
            if (d.Abort != 0) NukeRemote.OnAbort(d.Owner);
            else              NukeRemote.OnLaunch(d.Owner, new Vector3(d.X, d.Y, d.Z), d.Seconds, d.Radius);
        }
    }

    public class NukeExfilData : INetSerializable
    {
        public byte Owner, Active;
        /// <summary>
        /// P[0..2] is the position, P[3..6] the rotation as x, y, z, w, and P[7..9] the end point.
        /// </summary>
        public float[] P = new float[10];   // pos + rot(4) + end
        public int? GetSize() => 1 + 1 + 4 * 10;   // 42 B
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Active);
            // All ten floats always go over the wire, so P must keep length 10 on both sides.
            for (int i = 0; i < P.Length; i++) s.SerializeValue(ref P[i]);
        }
    }

    public class NukeExfilMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var d = received.ReadData<NukeExfilData>();
            if (d.Owner == PlayerIDManager.LocalSmallID) return;   // our own echo / stray loopback
            var p = d.P;
            // The rotation is rebuilt directly from P[3..6] and the end point from P[7..9].
            NukeRemote.OnExfil(d.Owner, d.Active != 0,
                new Vector3(p[0], p[1], p[2]),
                new Quaternion(p[3], p[4], p[5], p[6]),
                new Vector3(p[7], p[8], p[9]));
        }
    }
}
