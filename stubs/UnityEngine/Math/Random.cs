// Stand-in for UnityEngine (engine): Random, seedable and deterministic.
using System;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Fixed seed 0, so every run draws the same values, unlike Unity's per-launch seed.
        /// </summary>
        private static System.Random _rng = new(0);

        public static float value => (float)(_rng.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? _rng.Next(minInclusive, maxExclusive) : minInclusive;

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = 2.0 * _rng.NextDouble() - 1.0, a = 2.0 * Math.PI * _rng.NextDouble(), r = Math.Sqrt(1.0 - z * z);
                return new Vector3((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)), (float)z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Cbrt(_rng.NextDouble());
    }
}
