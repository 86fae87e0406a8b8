// Stand-in for the Timeline mod: its melon, the holder of the world player, and the host's controls.
using BoneLib;
using MelonLoader;
using Timeline.WorldRecording;

[assembly: MelonInfo(typeof(Timeline.TimelineMainClass), "Timeline", "0.5.2", "Timeline stand-in")]

namespace Timeline
{
    public class TimelineHolder
    {
        public WorldPlayer worldPlayer;
    }

    public class TimelineMainClass : MelonMod
    {
        public static TimelineHolder timelineHolder;

        public override void OnInitializeMelon()
        {
            WorldPlayer.Ensure();
            Hooking.OnLevelLoading += _ => Studio.Clear();
        }
    }

    // The host's record/stop/play buttons. Tick() runs once a frame, after Time.Advance and the melons' OnUpdate.
    internal static class Studio
    {
        static WorldPlayer P => WorldPlayer.Ensure();
        internal static void Record() => P.Record();
        internal static void Stop() => P.Stop();
        internal static void Play() => P.Play();
        internal static void Tick() => P.Update();
        internal static void Clear() => P.Clear();
    }
}
