using System.Collections.Generic;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace TimelineClones;

// ===== TimelineAccess =====

internal static class TimelineAccess
{
    // Avatars of the rig recorders in the playing recording that are active
    // in the scene, with their recorder ids.
    internal static void CollectCloneAvatars(List<Avatar> into, List<ushort> ids)
    {
        into.Clear(); ids.Clear();
        WorldPlayer player = WorldPlayer.Instance;
        if (player == null || player.playbackRecorders == null) return;
        foreach (ObjectRecorder recorder in player.playbackRecorders)
        {
            RigmanagerRecorder rec = recorder as RigmanagerRecorder;
            if (rec != null && rec.currentPlaybackAvatar != null && rec.currentPlaybackAvatar.gameObject.activeInHierarchy)
            {
                into.Add(rec.currentPlaybackAvatar);
                ids.Add(rec.recorderID);
            }
        }
    }
}
