using System;
using UnityEngine;
using Selvetor;

namespace AC130;

// AC-130 sounds. Real engine sample when present, synthesized stand-ins otherwise —
// gun fire is the proximity cue for our own gunner, so this file is load-bearing,
// not decoration.
internal static class PlaneAudio
{
    private const int Rate = 22050;

    private static AudioClip _engine, _gun, _launch, _wind, _beep, _lockTone;

    internal static AudioClip Engine()
    {
        return Sounds.Get("ac130_flying.wav") ?? BuiltInEngine();
    }
    internal static AudioClip Beep() => _beep ??= Tone("AC130_Beep", 1000f, 0.07f, false);
    internal static AudioClip LockTone() => _lockTone ??= Tone("AC130_Lock", 1500f, 0.5f, true);

    private static AudioClip Tone(string name, float hz, float seconds, bool loop)
    {
        // One-shots at 22050 Hz: a 0.07 s beep is 1543 samples.
        int n = (int)(Rate * seconds);
        // Round to a whole number of cycles so a LOOPING tone has no click at the seam.
        if (loop) n = Mathf.RoundToInt(Mathf.Round(hz * seconds) / hz * Rate);
        var d = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / Rate;
            // Linear fades of 1/400 s (about 55 samples) at each end stop the one-shot beep from
            // clicking.
            float env = loop ? 1f : Mathf.Clamp01(t * 400f) * Mathf.Clamp01((seconds - t) * 400f);
            d[i] = Mathf.Sin(Mathf.PI * 2f * hz * t) * 0.35f * env;
        }
        var clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(d, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    // A turboprop drone: two detuned saw blades, a few harmonics, a low 34 Hz rotor
    // tone and a slow 1 Hz swell in loudness over the tonal part of the mix.
    private static AudioClip BuiltInEngine()
    {
        if (_engine != null) return _engine;
        int n = Rate * 2;
        var d = new float[n];

        // A loop MUST end exactly where it starts or it clicks: tails are noise, and
        // the rotor thump is driven by a single sample index so it is a true cycle.
        var rumble = new float[n + n / 16];
        // Fixed seed so the noise comes out the same on every build of the clip.
        uint rng = 777;
        float a = 0f, b = 0f;
        for (int i = 0; i < rumble.Length; i++)
        {
            rng = rng * 1664525u + 1013904223u;
            // Top 23 bits of the generator scaled to -1..1.
            float w = (rng >> 9) / 8388608f * 2f - 1f;
            // Two one-pole low-pass stages turn white noise into a low rumble.
            a += (w - a) * 0.08f; b += (a - b) * 0.08f;
            rumble[i] = b;
        }
        // Crossfade the loop seam: the extra sixteenth of noise past the end dissolves into
        // the first, so the join is continuous rather than two recordings glued together.
        int blend = n / 16;
        for (int i = 0; i < blend; i++)
        {
            float w = (float)i / blend;
            // The head of the loop becomes a blend of head and the noise just past the end, so the
            // last kept sample runs straight on into the first.
            rumble[i] = rumble[i] * w + rumble[n + i] * (1f - w);
        }

        for (int i = 0; i < n; i++)
        {
            float t = (float)i / Rate;
            float tone = 0f;

            // Four turboprops with close-but-not-identical blade rates (68-69 Hz) — the
            // slow beat between them is what makes real propellers alive, not a drone,
            // and identical pitches would phase into a comb.
            tone += Saw(68f * t) * 0.35f + Saw(69f * t) * 0.30f;
            tone += Mathf.Sin(Mathf.PI * 2f * 136f * t) * 0.18f;     // 2×BPF of 68
            tone += Mathf.Sin(Mathf.PI * 2f * 204f * t) * 0.08f;     // 3×BPF of 68
            tone += Mathf.Sin(Mathf.PI * 2f * 34f * t) * 0.25f;      // shaft / rotor thump
            // One full swell per second, so the two-second loop holds exactly two and joins
            // without a step.
            float amp = 0.85f + 0.15f * Mathf.Sin(Mathf.PI * 2f * t);

            // Clamped because noise at 3.5× plus the summed tones can pass full scale.
            d[i] = Mathf.Clamp((tone * amp + rumble[i] * 3.5f) * 0.6f, -1f, 1f);
        }

        _engine = AudioClip.Create("AC130_Engine", n, 1, Rate, false);
        _engine.SetData(d, 0);
        _engine.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _engine;
    }

    private static float Saw(float cycles) => (cycles - Mathf.Floor(cycles)) * 2f - 1f;

    // Single 40 mm round — the classic descending "boom" + crack, ~0.18s.
    internal static AudioClip Gun()
    {
        if (_gun != null) return _gun;
        // 0.18 s is 3969 samples at 22050 Hz.
        int n = (int)(Rate * 0.18f);
        var d = new float[n];
        uint rng = 99;
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / Rate;
            rng = rng * 1664525u + 1013904223u;
            float w = (rng >> 9) / 8388608f * 2f - 1f;
            lp += (w - lp) * 0.35f;
            // Pitch sweeps from 150 Hz down to 60 Hz across the shot.
            float body = Mathf.Sin(Mathf.PI * 2f * Mathf.Lerp(150f, 60f, t / 0.18f) * t);
            // A 1/2000 s attack avoids a click at onset; the exp(-28t) decay is near silent by the
            // end.
            float env = Mathf.Exp(-t * 28f) * Mathf.Clamp01(t * 2000f);
            d[i] = Mathf.Clamp((lp * 1.4f + body * 0.8f) * env, -1f, 1f);
        }
        _gun = AudioClip.Create("AC130_Gun", n, 1, Rate, false);
        _gun.SetData(d, 0);
        _gun.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _gun;
    }

    internal static AudioClip Launch()
    {
        if (_launch != null) return _launch;
        int n = (int)(Rate * 1.2f);
        var d = new float[n];
        uint rng = 1234;
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / Rate;
            rng = rng * 1664525u + 1013904223u;
            float w = (rng >> 9) / 8388608f * 2f - 1f;
            // The filter closes over time, so the hiss goes from bright to dull as it fades.
            lp += (w - lp) * Mathf.Lerp(0.6f, 0.1f, t / 1.2f);
            float env = Mathf.Clamp01(t * 60f) * Mathf.Exp(-t * 2.5f);
            d[i] = Mathf.Clamp(lp * 1.6f * env, -1f, 1f);
        }
        _launch = AudioClip.Create("AC130_Launch", n, 1, Rate, false);
        _launch.SetData(d, 0);
        _launch.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _launch;
    }

    // Rushing air on the canopy. Brown noise with a flutter under a slow swell so it
    // breathes rather than sitting at one constant quiet hiss.
    internal static AudioClip Wind()
    {
        if (_wind != null) return _wind;
        int n = Rate * 2;
        var d = new float[n];
        uint rng = 4321;
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            rng = rng * 1664525u + 1013904223u;
            float w = (rng >> 9) / 8388608f * 2f - 1f;
            lp += (w - lp) * 0.05f;
            float t = (float)i / Rate;
            float gust = 0.75f + 0.25f * Mathf.Sin(Mathf.PI * 2f * 7f * t) * Mathf.Sin(Mathf.PI * t);
            d[i] = lp * 4f * gust;
        }
        // Crossfade the two-second seam or it clicks on every loop.
        int blend = n / 16;
        for (int i = 0; i < blend; i++)
        {
            float w = (float)i / blend;
            d[i] = d[i] * w + d[n - blend + i] * (1f - w);
        }
        // The tail that was blended into the head is dropped, so the clip ends where its start
        // began: 44100 − 2756 = 41344 samples.
        _wind = AudioClip.Create("AC130_Wind", n - blend, 1, Rate, false);
        var clipped = new float[n - blend];
        Array.Copy(d, clipped, n - blend);
        _wind.SetData(clipped, 0);
        _wind.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _wind;
    }

    // One 3D one-shot at a spot. Must be heard from every plane, not just ours, or
    // shooting down someone else's C-130 would be silent.
    internal static void PlayAt(AudioClip clip, Vector3 pos, float volume,
                                float pitch, float minDist)
    {
        var go = new GameObject("AC130_Sfx");
        go.transform.position = pos;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 1f;
        src.minDistance = minDist;
        src.maxDistance = 600f;
        src.volume = volume;
        src.pitch = pitch;
        src.dopplerLevel = 0f;
        src.Play();
        // Playback takes length ÷ pitch; the 0.1 floor keeps a zero pitch from dividing by zero.
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(pitch, 0.1f) + 0.1f);
    }
}
