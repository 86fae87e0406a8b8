using UnityEngine;

namespace Heli;

/// <summary>The rotor note: blade-passage thumps over a low whooshing for the
/// downwash and a little of the engine's turbine whine. Generated once and
/// shared by every helicopter.</summary>
internal static class HeliAudio
{
    private const int Rate = 22050;
    private static AudioClip _rotor;

    internal static AudioClip Rotor()
    {
        if (_rotor != null) return _rotor;
        // At 22050 Hz this is 44100 samples. The thumps run at 18 per second, giving 36 whole
        // cycles, so the blade pattern is in phase where the looped clip wraps.
        const int Length = Rate * 2;
        var s = new float[Length];
        uint seed = 0x23deu;
        float lowA = 0f, lowB = 0f;
        for (int i = 0; i < Length; i++)
        {
            float t = i / (float)Rate;
            // Fixed-seed generator, so the clip is identical every run. The top 23 bits are scaled
            // to [0, 1) and then mapped to [-1, 1).
            seed = seed * 1664525u + 1013904223u;
            float noise = (seed >> 9) / 8388608f * 2f - 1f;
            // Two chained one-pole low-pass filters. lowB, the smoother one, also modulates the
            // thump level.
            lowA += (noise - lowA) * 0.12f;
            lowB += (lowA - lowB) * 0.10f;

            float revs = t * 18f, phase = revs - Mathf.Floor(revs);
            float blade = Mathf.Exp(-phase * 9f) * Mathf.Sin(Mathf.PI * 2 * 60f * (phase / 18f)) * 1.6f;
            float whine = Mathf.Sin(Mathf.PI * 2 * 1100f * t) * 0.05f + Mathf.Sin(Mathf.PI * 2 * 2200f * t) * 0.02f;
            s[i] = Mathf.Clamp(blade * 0.8f * (0.6f + lowB * 2f) + lowA * 0.35f + whine, -1f, 1f);
        }
        _rotor = AudioClip.Create("Heli_Rotor", Length, 1, Rate, false);
        _rotor.SetData(s, 0);
        _rotor.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _rotor;
    }
}
