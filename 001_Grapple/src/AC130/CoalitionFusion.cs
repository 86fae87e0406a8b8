/*
 * Carries AC130 plane, parachute, RPG and shot events, drone events and manned cram state between
 * LabFusion clients. Static net classes return early when no server exists, pack gameplay values
 * into small data classes and hand them to SafeRelay.Send, which drops them until the session has
 * settled. Each data class writes its fields in a fixed order through one Serialize method and
 * reports a byte size that matches that order. Handler classes must be enrolled by Register before
 * peers' messages can reach them. They read the data back, often skip packets carrying the local
 * player's own id, and forward the values to Planes, RemoteChutes, AC130Mod, RemoteDrones,
 * DroneMod or CramMod.
 */
using System;
using UnityEngine;
using Selvetor;

namespace AC130
{
    internal static class PlaneNet
    {
        /// <summary>
        /// Every handler type must be enrolled with the module manager before messages of that type
        /// can be dispatched to it, so a new message class needs a line here too.
        /// </summary>
        internal static void Register()
        {
            global::LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<PlaneStateMessage>();
            global::LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<PlaneRemoveMessage>();
            global::LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<PlaneShotMessage>();
            global::LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<ChuteMessage>();
            global::LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<RpgMessage>();
            global::LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<PlaneDownMessage>();
        }

        /// <summary>
        /// True whenever a LabFusion server exists, whether this client hosts or joined one.
        /// </summary>
        internal static bool Online => global::LabFusion.Network.NetworkInfo.HasServer;
        /// <summary>
        /// Offline this yields 0 without touching the player id manager.
        /// </summary>
        internal static byte LocalId => Online ? global::LabFusion.Player.PlayerIDManager.LocalSmallID : (byte)0;

        // --- senders ----------------------------------------------------------
        internal static void SendState(Plane p)
        {
            // Offline play and a null plane send nothing; the packet carries the plane's target
            // centre, radius and altitude plus speed and angle, all as floats.
            if (!Online || p == null) return;
            // State goes unreliably to the other clients, so a lost packet is not resent.
            SafeRelay.Send<PlaneStateMessage, PlaneStateData>(new PlaneStateData
            {
                Owner = global::LabFusion.Player.PlayerIDManager.LocalSmallID,
                Cx = p.TargetCenter.x, Cy = p.TargetCenter.y, Cz = p.TargetCenter.z,
                Radius = p.TargetRadius, Altitude = p.TargetAltitude,
                Speed = p.Speed, Angle = p.Angle,
            }, global::LabFusion.Network.CommonMessageRoutes.UnreliableToOtherClients);
        }

        /// <summary>
        /// Removal is sent reliably and carries only the owner id, so every peer hears that this
        /// client's plane is gone.
        /// </summary>
        internal static void SendRemove()
        {
            if (!Online) return;
            SafeRelay.Send<PlaneRemoveMessage, PlaneRemoveData>(new PlaneRemoveData
            {
                Owner = global::LabFusion.Player.PlayerIDManager.LocalSmallID,
            }, global::LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients);
        }

        internal static void SendChute(bool open, Vector3 pos, float yaw, float roll, float amount)
        {
            if (!Online) return;
            // Open is stored as 1 or 0, and Amount is clamped to 0..1 and packed into one byte:
            // 0.25 gives 63.75, rounded to 64, which the receiver turns back into 64/255 ≈ 0.251.
            var d = new ChuteData
            {
                Owner = global::LabFusion.Player.PlayerIDManager.LocalSmallID,
                Open = (byte)(open ? 1 : 0),
                Px = pos.x, Py = pos.y, Pz = pos.z, Yaw = yaw, Roll = roll,
                Amount = (byte)Mathf.RoundToInt(Mathf.Clamp01(amount) * 255f),
            };
            // Updates sent while the chute is open travel unreliably, while the closing message
            // goes reliably so it is not dropped the way a single update can be.
            var route = open
                ? global::LabFusion.Network.CommonMessageRoutes.UnreliableToOtherClients
                : global::LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients;
            SafeRelay.Send<ChuteMessage, ChuteData>(d, route);
        }

        /// <summary>
        /// The target, helicopter owner and helicopter id bytes are passed through unchanged next
        /// to the shooter's own id, with origin and direction as six floats.
        /// </summary>
        internal static void SendRpg(Vector3 origin, Vector3 dir, byte target, byte heliOwner, byte heliId)
        {
            if (!Online) return;
            SafeRelay.Send<RpgMessage, RpgData>(new RpgData
            {
                Shooter = global::LabFusion.Player.PlayerIDManager.LocalSmallID,
                Target = target,
                HeliOwner = heliOwner,
                HeliId = heliId,
                Ox = origin.x, Oy = origin.y, Oz = origin.z,
                Dx = dir.x, Dy = dir.y, Dz = dir.z,
            }, global::LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>
        /// Unlike the other senders, the owner is supplied by the caller rather than taken from the
        /// local id, and the payload reuses PlaneRemoveData with its single owner byte.
        /// </summary>
        internal static void SendDown(byte owner)
        {
            if (!Online) return;
            SafeRelay.Send<PlaneDownMessage, PlaneRemoveData>(new PlaneRemoveData{
                Owner = owner }, global::LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients);
        }

        /// <summary>
        /// The weapon is narrowed to one byte; receivers discard any value above 2.
        /// </summary>
        internal static void SendShot(Weapon w, Vector3 origin, Vector3 dir)
        {
            if (!Online) return;
            var d = new PlaneShotData {
                Shooter = global::LabFusion.Player.PlayerIDManager.LocalSmallID,
                Weapon = (byte)w,
                Ox = origin.x, Oy = origin.y, Oz = origin.z,
                Dx = dir.x, Dy = dir.y, Dz = dir.z,
            };
            // Cannon shots stay unreliable (high rate, losing is fine).
            var route = w == Weapon.Cannon
                ? global::LabFusion.Network.CommonMessageRoutes.UnreliableToOtherClients
                : global::LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients;
            SafeRelay.Send<PlaneShotMessage, PlaneShotData>(d, route);
        }
    }

    // =========================== packet models ===================================
    public class PlaneStateData : global::LabFusion.Network.Serialization.INetSerializable
    {
        /// <summary>
        /// Set to the sender's small id, which receivers compare with their own to ignore echoes.
        /// </summary>
        public byte Owner;
        public float Cx, Cy, Cz, Radius, Altitude, Speed, Angle;
        /// <summary>
        /// One owner byte plus seven four-byte floats: 29 bytes.
        /// </summary>
        public int? GetSize() => 1 + 4 * 7;
        /// <summary>
        /// The same method writes the fields on send and fills them on receive, so this call order
        /// is the wire layout and has to stay in step with GetSize.
        /// </summary>
        public void Serialize(global::LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Cx); s.SerializeValue(ref Cy); s.SerializeValue(ref Cz);
            s.SerializeValue(ref Radius); s.SerializeValue(ref Altitude);
            s.SerializeValue(ref Speed); s.SerializeValue(ref Angle);
        }
    }
    /// <summary>
    /// Ignores state naming the local player and otherwise updates that owner's remote plane.
    /// </summary>
    public class PlaneStateMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<PlaneStateData>();
            if (d.Owner == global::LabFusion.Player.PlayerIDManager.LocalSmallID) return;
            Planes.OnRemoteState(d.Owner, new Vector3(d.Cx, d.Cy, d.Cz), d.Radius, d.Altitude, d.Speed, d.Angle);
        }
    }
    public class PlaneRemoveData : global::LabFusion.Network.Serialization.INetSerializable
    {
        public byte Owner;
        /// <summary>
        /// A single owner byte; PlaneDownMessage uses this same shape.
        /// </summary>
        public int? GetSize() => 1;
        public void Serialize(global::LabFusion.Network.Serialization.INetSerializer s) => s.SerializeValue(ref Owner);
    }
    /// <summary>
    /// Ignores removals naming the local player and tells Planes to drop that owner's remote plane.
    /// </summary>
    public class PlaneRemoveMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<PlaneRemoveData>();
            if (d.Owner == global::LabFusion.Player.PlayerIDManager.LocalSmallID) return;
            Planes.OnRemoteRemoved(d.Owner);
        }
    }
    /// <summary>
    /// Open and Amount are bytes; Amount holds the 0..255 form of a 0..1 fraction.
    /// </summary>
    public class ChuteData : global::LabFusion.Network.Serialization.INetSerializable
    {
        public byte Owner;
        public byte Open;
        public byte Amount;
        public float Px, Py, Pz, Yaw, Roll;
        /// <summary>
        /// Three bytes plus five floats: 23 bytes.
        /// </summary>
        public int? GetSize() => 3 + 4 * 5;
        public void Serialize(global::LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Owner);
            s.SerializeValue(ref Open);
            s.SerializeValue(ref Amount);
            s.SerializeValue(ref Px); s.SerializeValue(ref Py); s.SerializeValue(ref Pz);
            s.SerializeValue(ref Yaw); s.SerializeValue(ref Roll);
        }
    }
    public class ChuteMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<ChuteData>();
            if (d.Owner == global::LabFusion.Player.PlayerIDManager.LocalSmallID) return;
            // Open 0 closes the owner's remote chute; any other value is a live update, with
            // Amount divided by 255 to get back the fraction.
            if (d.Open == 0) RemoteChutes.OnClosed(d.Owner);
            else RemoteChutes.OnState(d.Owner, new Vector3(d.Px, d.Py, d.Pz), d.Yaw, d.Roll, d.Amount / 255f, false);
        }
    }
    public class RpgData : global::LabFusion.Network.Serialization.INetSerializable
    {
        public byte Shooter, Target, HeliOwner, HeliId;
        public float Ox, Oy, Oz, Dx, Dy, Dz;
        /// <summary>
        /// Four id bytes plus six floats: 28 bytes.
        /// </summary>
        public int? GetSize() => 4 + 4 * 6;
        public void Serialize(global::LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Shooter); s.SerializeValue(ref Target);
            s.SerializeValue(ref HeliOwner); s.SerializeValue(ref HeliId);
            s.SerializeValue(ref Ox); s.SerializeValue(ref Oy); s.SerializeValue(ref Oz);
            s.SerializeValue(ref Dx); s.SerializeValue(ref Dy); s.SerializeValue(ref Dz);
        }
    }
    /// <summary>
    /// Skips rockets fired by the local player and hands the others, with their target and
    /// helicopter ids, to AC130Mod.
    /// </summary>
    public class RpgMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<RpgData>();
            if (d.Shooter == global::LabFusion.Player.PlayerIDManager.LocalSmallID) return;
            AC130Mod.OnRemoteRpg(new Vector3(d.Ox, d.Oy, d.Oz), new Vector3(d.Dx, d.Dy, d.Dz), d.Target, d.HeliOwner, d.HeliId);
        }
    }
    /// <summary>
    /// Reads the PlaneRemoveData shape and does not compare the owner with the local id, so a down
    /// message naming this client is acted on as well.
    /// </summary>
    public class PlaneDownMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<PlaneRemoveData>();
            AC130Mod.OnRemoteDown(d.Owner);
        }
    }
    public class PlaneShotData : global::LabFusion.Network.Serialization.INetSerializable
    {
        public byte Shooter, Weapon;
        public float Ox, Oy, Oz, Dx, Dy, Dz;
        /// <summary>
        /// Shooter and weapon bytes plus six floats: 26 bytes.
        /// </summary>
        public int? GetSize() => 2 + 4 * 6;
        public void Serialize(global::LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Shooter); s.SerializeValue(ref Weapon);
            s.SerializeValue(ref Ox); s.SerializeValue(ref Oy); s.SerializeValue(ref Oz);
            s.SerializeValue(ref Dx); s.SerializeValue(ref Dy); s.SerializeValue(ref Dz);
        }
    }
    public class PlaneShotMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<PlaneShotData>();
            if (d.Shooter == global::LabFusion.Player.PlayerIDManager.LocalSmallID) return;
            // Only weapon codes 0 to 2 are cast to Weapon; larger bytes from a peer never reach
            // AC130Mod.
            if (d.Weapon > 2) return;
            AC130Mod.OnRemoteShot(
                (Weapon)d.Weapon,
                new Vector3(d.Ox, d.Oy, d.Oz),
                new Vector3(d.Dx, d.Dy, d.Dz));
        }
    }
}

namespace FpvDrone
{
    public class DroneEventData : global::LabFusion.Network.Serialization.INetSerializable
    {
        /// <summary>
        /// Five one-byte fields plus three floats: 17 bytes.
        /// </summary>
        public const int Size = 1 + 1 + 1 + 1 + 1 + 4 * 3;
        public byte Owner, Id, Event, Type, Blast;
        public float Px, Py, Pz;
        public int? GetSize() => Size;
        public void Serialize(global::LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Owner); s.SerializeValue(ref Id);
            s.SerializeValue(ref Event); s.SerializeValue(ref Type);
            s.SerializeValue(ref Blast);
            s.SerializeValue(ref Px); s.SerializeValue(ref Py); s.SerializeValue(ref Pz);
        }
    }
    public class DroneEventMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<DroneEventData>();
            byte local = global::LabFusion.Player.PlayerIDManager.LocalSmallID;
            // Hit events are aimed at a drone's owner: only the client whose id matches Owner
            // reacts, passing the drone id to DroneMod, and a hit is never treated as an explosion
            // or removal.
            if (d.Event == DroneNet.EventHit)
            {
                if (d.Owner == local) DroneMod.OnRemoteShot(d.Id);
                return;
            }
            // For every other event the owner's own echoes are skipped; an explode event carries
            // type, blast and position, and any other code removes the remote drone.
            if (d.Owner == local) return;
            if (d.Event == DroneNet.EventExplode)
                RemoteDrones.OnExplode(d.Owner, d.Id, (DroneType)d.Type,
                    (WarBlast)d.Blast, new Vector3(d.Px, d.Py, d.Pz));
            else
                RemoteDrones.OnRemoved(d.Owner, d.Id);
        }
    }
}

// ============================== manned cram ==================================
namespace Cram
{
    /// <summary>
    /// Follows the PlaneNet pattern for crams, each identified by an owner byte and an id byte.
    /// </summary>
    internal static class CramNet
    {
        internal static void Register()
        {
            global::LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<CramStateMessage>();
            global::LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<CramRemoveMessage>();
        }
        internal static bool Online => global::LabFusion.Network.NetworkInfo.HasServer;
        internal static byte LocalId => Online
            ? global::LabFusion.Player.PlayerIDManager.LocalSmallID : (byte)0;

        /// <summary>
        /// Owner comes from the cram itself rather than the local id, Firing is packed as 1 or 0,
        /// and state is sent unreliably.
        /// </summary>
        internal static void SendState(Cram c)
        {
            if (!Online) return;
            SafeRelay.Send<CramStateMessage, CramStateData>(new CramStateData
            {
                Owner = c.Owner,
                Id = c.Id,
                Operator = c.Operator,
                Firing = (byte)(c.Firing ? 1 : 0),
                Px = c.Pos.x, Py = c.Pos.y, Pz = c.Pos.z,
                BaseYaw = c.BaseYaw, Yaw = c.AimYaw, Pitch = c.AimPitch,
            }, global::LabFusion.Network.CommonMessageRoutes.UnreliableToOtherClients);
        }
        /// <summary>
        /// Removal is sent reliably and keyed by owner and id.
        /// </summary>
        internal static void SendRemove(Cram c)
        {
            if (!Online) return;
            SafeRelay.Send<CramRemoveMessage, CramRemoveData>(new CramRemoveData
            {
                Owner = c.Owner,
                Id = c.Id,
            }, global::LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients);
        }
    }

    public class CramStateData : global::LabFusion.Network.Serialization.INetSerializable
    {
        public byte Owner, Id, Operator, Firing;
        public float Px, Py, Pz, BaseYaw, Yaw, Pitch;
        /// <summary>
        /// Four bytes plus six floats: 28 bytes.
        /// </summary>
        public int? GetSize() => 4 + 6 * 4;
        public void Serialize(global::LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Owner); s.SerializeValue(ref Id);
            s.SerializeValue(ref Operator); s.SerializeValue(ref Firing);
            s.SerializeValue(ref Px); s.SerializeValue(ref Py); s.SerializeValue(ref Pz);
            s.SerializeValue(ref BaseYaw); s.SerializeValue(ref Yaw); s.SerializeValue(ref Pitch);
        }
    }
    /// <summary>
    /// No local-id check is made; every received state goes to CramMod, with Firing turned back
    /// into a bool.
    /// </summary>
    public class CramStateMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<CramStateData>();
            CramMod.OnRemoteState(d.Owner, d.Id, d.Operator,
                new Vector3(d.Px, d.Py, d.Pz), d.BaseYaw, d.Yaw, d.Pitch, d.Firing != 0);
        }
    }
    public class CramRemoveData : global::LabFusion.Network.Serialization.INetSerializable
    {
        public byte Owner, Id;
        public int? GetSize() => 2;
        public void Serialize(global::LabFusion.Network.Serialization.INetSerializer s)
        {
            s.SerializeValue(ref Owner); s.SerializeValue(ref Id);
        }
    }
    /// <summary>
    /// Forwards the removal by owner and id, again without a local-id check.
    /// </summary>
    public class CramRemoveMessage : global::LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(global::LabFusion.Network.ReceivedMessage received)
        {
            var d = received.ReadData<CramRemoveData>();
            CramMod.OnRemoteRemove(d.Owner, d.Id);
        }
    }
}
