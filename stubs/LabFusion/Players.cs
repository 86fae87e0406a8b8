// Stand-in for LabFusion (multiplayer): player ids and the lobby's players with their rigs.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;

namespace LabFusion.Player
{
    public class PlayerID
    {
        internal PlayerID(byte smallId) { SmallID = smallId; IsValid = true; }
        public byte SmallID { get; }
        public bool IsValid { get; internal set; }
    }

    public static class PlayerIDManager
    {
        public static byte LocalSmallID { get; internal set; }
        public static PlayerID LocalID { get; internal set; }
    }
}

namespace LabFusion.Entities
{
    using LabFusion.Player;

    public class RigRefs
    {
        readonly RigManager _rig;
        readonly bool _local;
        internal RigRefs(RigManager rig, bool local) { _rig = rig; _local = local; }
        public RigManager RigManager => _local ? BoneLib.Player.RigManager : _rig;
    }

    public class NetworkPlayer
    {
        internal NetworkPlayer(PlayerID id, RigRefs rig) { PlayerID = id; RigRefs = rig; }
        public PlayerID PlayerID { get; }
        public RigRefs RigRefs { get; }
        public bool HasRig => RigRefs.RigManager != null;
    }

    public static class NetworkPlayerManager
    {
        internal static readonly Dictionary<byte, NetworkPlayer> Players = new();

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => Players.TryGetValue(smallId, out player);

        public static bool TryGetPlayer(RigManager rig, out NetworkPlayer player)
        {
            foreach (var p in Players.Values)
                if (rig != null && p.RigRefs.RigManager == rig) { player = p; return true; }
            player = null;
            return false;
        }
    }
}
