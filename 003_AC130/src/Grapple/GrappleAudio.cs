/*
 * Synthesizes three procedural clips and hands out preconfigured AudioSources to play them. Build
 * must run before Fire, Impact or Reel are read, and it returns early once Fire exists, so repeat
 * calls do nothing. Make renders mono 22050 Hz samples by feeding each waveform low-passed noise
 * from a fixed-seed generator, so every build produces identical clips.
 */
using UnityEngine;
using UnityEngine.Audio;
using BoneLib;

namespace Grapple
{
    internal static class GrappleAudio
    {
        internal static AudioClip Fire, Impact, Reel;

        internal static void Build()
        {
            if (Fire != null) return;
            // A filtered-noise pop with a fast decay.
            Fire = Make("Grapple_Fire", 0.25f, (t, n) => ((n * 0.6f + Mathf.Sin(140f * 2f * Mathf.PI * t) * 0.8f) * Mathf.Exp(-t * 22f)));
            Impact = Make("Grapple_Impact", 0.3f, (t, n) => ((n * 0.9f + Mathf.Sin(90f * 2f * Mathf.PI * t)) * Mathf.Exp(-t * 18f)));
            // Amplitude wobbles between 0.6 and 1.0 at 24 Hz over a 1 second clip.
            Reel = Make("Grapple_Reel", 1f, (t, n) => ((Mathf.Sin(310f * 2f * Mathf.PI * t) * 0.35f + Mathf.Sin(620f * 2f * Mathf.PI * t) * 0.15f + n * 0.12f) * (0.8f + 0.2f * Mathf.Sin(24f * 2f * Mathf.PI * t))));
        }

        /// <summary>
        /// Adds a new AudioSource on every call, so two calls on one object give two sources; the
        /// game's hard-interaction mixer group is used when present, and lookup errors are ignored.
        /// </summary>
        internal static AudioSource Attach(GameObject go, bool loop)
        {
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = loop;
            s.spatialBlend = 0.6f;
            s.minDistance = 1f;
            s.maxDistance = 30f;
            try
            {
                AudioMixerGroup g = Audio.HardInteraction;
                if (g != null) s.outputAudioMixerGroup = g;
            }
            catch
            {
            }
            return s;
        }

        private static AudioClip Make(string name, float seconds, System.Func<float, float, float> wave)
        {
            // Truncates, e.g. 0.25 s gives 5512 samples.
            int n = (int)(22050f * seconds);
            float[] data = new float[n];
            uint seed = 777;
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                seed = seed * 1664525u + 1013904223u;
                // A linear congruential step; the top 23 bits are scaled to [0,1) and mapped to
                // [-1,1).
                float w = ((seed >> 9) / (float)(1 << 23)) * 2f - 1f;
                // One-pole low-pass that moves 30% toward each new sample, softening the noise.
                lp += (w - lp) * 0.3f;
                // Clamping and then scaling by 0.8 caps every sample at 0.8 in magnitude.
                data[i] = Mathf.Clamp(wave(i / 22050f, lp), -1f, 1f) * 0.8f;
            }
            AudioClip clip = AudioClip.Create(name, n, 1, 22050, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
    }
}
