// Stand-in for the optional "Quest Day Night" melon: its weather state, lightning strikes and the sky's colour grade.
using System;
using MelonLoader;

[assembly: MelonInfo(typeof(QuestDayNight.QuestDayNightMod), "Quest Day Night", "2.1.0", "stand-in")]

namespace QuestDayNight
{
    public class QuestDayNightMod : MelonMod { }

    public static class Sync
    {
        // The melon's own weather; the host sets it.
        internal static readonly float[] Own = new float[12];
        static float[] _held;

        // x, z, seed, own (rolled here rather than applied through StrikeAt).
        public static event Action<float, float, int, bool> Struck;

        public static void Read(float[] into) => Array.Copy(_held ?? Own, into, Math.Min(into.Length, Own.Length));

        public static void Write(float[] state)
        {
            _held ??= new float[Own.Length];
            Array.Copy(state, _held, Math.Min(state.Length, _held.Length));
        }

        public static void Release() => _held = null;

        public static void StrikeAt(float x, float z, int seed) => Strike(x, z, seed, false);

        // A strike of the melon's own weather.
        internal static void Roll(float x, float z, int seed) => Strike(x, z, seed, true);

        // The bolt comes down where it is told; the melon says where.
        static readonly MelonLogger.Instance Log = new MelonLogger.Instance("Quest Day Night");
        static void Strike(float x, float z, int seed, bool own)
        {
            Log.Msg($"lightning at {x:0.#}, {z:0.#} (seed {seed})");
            Struck?.Invoke(x, z, seed, own);
        }
    }

    public static class Sky
    {
        internal struct Tint { public float R, G, B; }

        // The grade the scene is painted with.
        static Tint _grade = new Tint { R = 1f, G = 1f, B = 1f };
    }
}
