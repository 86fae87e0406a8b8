/*
 * Receives rope states from other players, unpacks the flat floats into points and hands them to
 * RemoteRopes. States carrying the local player's own ID are skipped.
 */
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace Grapple
{
    public class RopeStateMessage : ModuleMessageHandler
    {
        private static readonly Vector3[] _pts = new Vector3[RemoteRopes.MaxPoints];

        protected override void OnHandleMessage(ReceivedMessage received)
        {
            RopeStateData data = received.ReadData<RopeStateData>();
            if (data.Owner == PlayerIDManager.LocalSmallID)
                return;

            // The count from the wire is clamped so a larger value cannot read past P or _pts.
            int count = Mathf.Min(data.Count, RemoteRopes.MaxPoints);
            for (int i = 0; i < count; i++)
                _pts[i] = new Vector3(data.P[i * 3], data.P[i * 3 + 1], data.P[i * 3 + 2]);

            RemoteRopes.OnState(data.Owner, data.Active != 0, (RopeColor)data.Color, _pts, count);
        }
    }
}
