/*
 * Packs the local player's rope into a fixed-size state message and broadcasts it to other
 * clients. Register must run first so that RopeStateMessage can receive the same data on their
 * side.
 */
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Selvetor;

namespace Grapple
{
    internal static class GrappleNet
    {
        internal static void Register()
        {
            ModuleMessageManager.RegisterHandler<RopeStateMessage>();
        }

        internal static void Send(bool active, RopeColor color, Vector3[] points, int count, bool reliable)
        {
            if (!NetworkInfo.HasServer)
                return;

            RopeStateData data = new RopeStateData
            {
                Owner = PlayerIDManager.LocalSmallID,
                Active = (byte)(active ? 1 : 0),
                Color = (byte)color,
            };
            // Clamped to the 12 slots of P, so a 26-point rope is sent as its first 12 points.
            count = Mathf.Min(count, RemoteRopes.MaxPoints);
            data.Count = (byte)count;

            for (int i = 0; i < count; i++)
            {
                // Point i fills floats 3i to 3i+2, the xyz layout that RopeStateMessage reads
                // back.
                data.P[i * 3] = points[i].x;
                data.P[i * 3 + 1] = points[i].y;
                data.P[i * 3 + 2] = points[i].z;
            }

            SafeRelay.Send<RopeStateMessage, RopeStateData>(data, reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients);
        }
    }
}
