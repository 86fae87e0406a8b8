/*
 * Synthesises a two-second mono rotor loop once and caches the clip for later calls. Each sample
 * mixes a decaying 60 Hz thump restarted eighteen times a second, low-passed noise that also
 * scales the thump, and two quiet high tones.
 */
using UnityEngine;

namespace Heli;

// Procedural rotor loop so the mod ships no audio assets: periodic strikes over a
// filtered noise wash with two faint tones.
internal static class HeliAudio
{
    private const int Rate = 22050;
    private static AudioClip _rotor;

    internal static AudioClip Rotor()
    {
        if (_rotor != null)
        {
            return _rotor;
        }

        // At 22050 Hz this is 44100 samples; two seconds hold exactly 36 strikes, so the strike
        // pattern lines up at the loop point.
        int n = Rate * 2; // 2 s
        var data = new float[n];
        uint seed = 9182u;
        float w = 0f, lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            seed = seed * 1664525u + 1013904223u;
            // The top 23 bits of the generator state divided by 2^23 give a value in [0, 1), which
            // is then stretched to [-1, 1).
            float white = ((seed >> 9) / 8388608f) * 2f - 1f;
            w += (white - w) * 0.12f; // one-pole low-pass
            lp += (w - lp) * 0.10f;

            const float striker = 18f;
            // Phase inside the current strike: t = 0.1 s gives 1.8, so within is 0.8.
            float within = t * striker - Mathf.Floor(t * striker);
            float impulse = Mathf.Exp(-within * 9f) * Mathf.Sin(2f * Mathf.PI * 60f * (within / striker)) * 1.6f;
            float air = Mathf.Sin(2f * Mathf.PI * 1100f * t) * 0.05f
                        + Mathf.Sin(2f * Mathf.PI * 2200f * t) * 0.02f;
            data[i] = Mathf.Clamp(impulse * 0.8f * (0.6f + lp * 2f) + w * 0.35f + air, -1f, 1f);
        }

        _rotor = AudioClip.Create("Heli_Rotor", n, 1, Rate, false);
        _rotor.SetData(data, 0);
        _rotor.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _rotor;
    }
}
