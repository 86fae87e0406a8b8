// Stand-in for UnityEngine (engine): the clock the host advances, and the player's platform.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 1f / 90f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        // Called by the host once a frame: real seconds pass, game seconds are scaled.
        internal static void Advance(float realSeconds)
        {
            frameCount++;
            unscaledDeltaTime = realSeconds;
            unscaledTime += realSeconds;
            realtimeSinceStartup += realSeconds;
            deltaTime = realSeconds * timeScale;
            time += deltaTime;
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }

    public static class Application
    {
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
    }
}
