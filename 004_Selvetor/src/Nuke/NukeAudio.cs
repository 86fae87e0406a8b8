/*
 * Synthesizes sound effects sample by sample into float arrays, then turns each array into a mono
 * Unity AudioClip at one shared sample rate. Each public getter builds its clip on first call
 * through Make, which scales the samples to a 0.95 peak, and caches the clip in a static field for
 * later calls. Source and OneShot attach AudioSource components that play these clips and route
 * them to mixer groups from the Audio class. OneShot also creates a temporary object for each
 * sound and schedules its removal. Noisy sounds draw from a private xorshift generator with fixed
 * seeds, so each build yields identical samples.
 */
using System;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Audio;

namespace Nuke;

// Looping siren, falling whistle, detonation boom, grenade clicks, ear ringing.
// Procedural audio clips, built once on first use.
internal static class NukeAudio
{
    /// <summary>
    /// Sample rate shared by every generated clip and by Make, so sample counts are seconds times
    /// 22050 (for example, 6 s gives 132300 samples).
    /// </summary>
    private const int Rate = 22050;

    private static AudioClip? _siren, _whistle, _boom, _click, _clank, _ring;

    internal static AudioClip Siren()
    {
        // UnityEngine.Object overloads ==, so a clip that has been destroyed also reads as null
        // here and is rebuilt rather than returned dead.
        if (_siren == null) _siren = Make("Nuke_Siren", SirenData());
        return _siren;
    }

    internal static AudioClip Whistle()
    {
        if (_whistle == null) _whistle = Make("Nuke_Whistle", WhistleData());
        return _whistle;
    }

    internal static AudioClip Boom()
    {
        if (_boom == null) _boom = Make("Nuke_Boom", BoomData());
        return _boom;
    }

    internal static AudioClip Click()
    {
        if (_click == null) _click = Make("Nuke_Click", ClickData());
        return _click;
    }

    internal static AudioClip Clank()
    {
        if (_clank == null) _clank = Make("Nuke_Clank", ClankData());
        return _clank;
    }

    internal static AudioClip Ringing()
    {
        if (_ring == null) _ring = Make("Nuke_Ringing", RingingData());
        return _ring;
    }

    private static float[] RingingData()
    {
        // Nine seconds of tone: an 80 ms linear fade-in, then exponential decay with a 3.2 s time
        // constant.
        int n = (int)(Rate * 9f);
        var d = new float[n];
        double phase = 0, phase2 = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double env = Math.Min(1, t / 0.08) * Math.Exp(-t / 3.2);
            // Frequency wobbles 3925–3975 Hz at 0.4 Hz, so phase is accumulated per sample instead
            // of computed as f·t, which keeps the waveform continuous as the frequency moves.
            phase += 2 * Math.PI * (3950 + 25 * Math.Sin(2 * Math.PI * 0.4 * t)) / Rate;
            phase2 += 2 * Math.PI * 6100 / Rate;
            d[i] = (float)((Math.Sin(phase) + 0.25 * Math.Sin(phase2)) * env);
        }
        return d;
    }

    internal static AudioSource Source(GameObject go, AudioClip clip, float spatial, float minDist,
        float maxDist, bool loop = false, bool loud = false)
    {
        var s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.spatialBlend = spatial;
        s.minDistance = minDist;
        s.maxDistance = maxDist;
        s.loop = loop;
        // Doppler is off, so moving listeners or sources do not shift the pitch.
        s.dopplerLevel = 0f;
        s.playOnAwake = false;
        try
        {
            // Loud effects go to the Gunshot mixer group.
            // Everything else stays on the hard interaction group.
            var group = loud ? Audio.Gunshot : Audio.HardInteraction;
            if (group != null) s.outputAudioMixerGroup = group;
        }
        catch { }
        return s;
    }

    internal static void OneShot(AudioClip? clip, Vector3 pos, float volume, float spatial,
        float minDist, float delay = 0f, bool loud = false)
    {
        if (clip == null) return;
        var go = new GameObject("Nuke_Sfx") { transform = { position = pos } };
        var s = Source(go, clip, spatial, minDist, 4000f, false, loud);
        s.volume = volume;
        // Delays of 0.01 s or less play at once.
        if (delay > 0.01f) s.PlayDelayed(delay);
        else s.Play();
        // The object outlives the sound by half a second, counting the start delay, so playback is
        // not cut off.
        UnityEngine.Object.Destroy(go, clip.length + delay + 0.5f);
    }

    private static AudioClip Make(string name, float[] data)
    {
        Normalize(data, 0.95f);
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        // The managed array is wrapped in an Il2CppStructArray so it can be passed to the IL2CPP
        // SetData call.
        clip.SetData(new Il2CppStructArray<float>(data), 0);
        // This flag keeps Unity's unused-asset unloading from freeing clips that the static fields
        // still point at.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    // Rising-falling siren: six seconds, one slow sweep up and back down.
    private static float[] SirenData()
    {
        int n = (int)(Rate * 6f);
        var d = new float[n];
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // Raised-cosine sweep: 350 Hz at t=0, 650 Hz at t=3, back to 350 Hz at t=6. The start
            // and end therefore meet at the same pitch.
            double freq = 350 + 300 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * t / 6));
            phase += 2 * Math.PI * freq / Rate;
            d[i] = (float)(0.62 * Math.Sin(phase) + 0.24 * Math.Sin(3 * phase)
                + 0.12 * Math.Sin(5 * phase));
        }
        return d;
    }

    // Falling bomb: one loud whistle that glides down, whisker of noise for charm.
    // 4.2 s long.
    private static float[] WhistleData()
    {
        int n = (int)(Rate * 4.2f);
        var d = new float[n];
        uint seed = 99;
        double phase = 0, noise = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // The base is 600/2300, so t/4.2 running from 0 to 1 scales the frequency
            // exponentially between those ends.
            double freq = 2300 * Math.Pow(0.2608695652173913, t / 4.2); // glides 2300 Hz -> 600 Hz
            phase += 2 * Math.PI * freq / Rate;
            // One-pole low-pass on white noise that smooths it into a softer hiss.
            noise += (Noise(ref seed) - noise) * 0.25;
            // soft 0.8 s attack, swells, then fades out over the last 0.2 s
            double env = Math.Min(1, t / 0.8) * (0.4 + 0.6 * t / 4.2)
                * (t > 4 ? (4.2 - t) / 0.2 : 1);
            d[i] = (float)((0.7 * Math.Sin(phase) + 0.35 * noise) * env);
        }
        return d;
    }

    // Layered detonation: sharp noise crack, deep sub sweep, grinding rumble
    // with detuned warble, rock fragments and a long decay.
    private static float[] BoomData()
    {
        int n = (int)(Rate * 10f);
        var d = new float[n];
        uint seed = 4242;
        double sub = 0, rumbleLp = 0, rumbleLp2 = 0, rumbleLp3 = 0, frag = 0;
        double p = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double nz = Noise(ref seed);
            double crack = nz * Math.Exp(-t / 0.05) * 0.9;                    // the snap
            // The frequency falls 14 Hz per second and is clamped at 18 Hz from about 1.71 s on.
            p += 2 * Math.PI * Math.Max(18, 42 - 14 * t) / Rate;              // 42 -> 18 Hz tone
            double sweep = Math.Sin(p) * Math.Exp(-t / 1.3) * 0.9;

            // Three cascaded one-pole low-passes leave only deep noise, and the gain of 9 restores
            // the level they remove.
            rumbleLp += (nz - rumbleLp) * 0.03;
            rumbleLp2 += (rumbleLp - rumbleLp2) * 0.03;
            rumbleLp3 += (rumbleLp2 - rumbleLp3) * 0.08;
            double warble = 1 + 0.35 * Math.Sin(2 * Math.PI * 0.7 * t)
                * Math.Sin(2 * Math.PI * 0.23 * t + 1);                        // grinding wobble
            double env = (1 - Math.Exp(-t / 0.25)) * Math.Exp(-t / 3.6);
            double rumble = rumbleLp3 * 9 * env * warble;

            // Noise is uniform on [-1, 1], so a hit starts with chance 0.003 per sample (about 66
            // per second), and that chance decays with a 1.6 s time constant.
            if (Noise(ref seed) > 1 - 0.006 * Math.Exp(-t / 1.6))              // sporadic rock hits
                frag = Noise(ref seed) * 0.8;
            // Each hit decays by 7% per sample, fading within a few milliseconds.
            frag *= 0.93;

            d[i] = (float)(crack + sweep + rumble + frag * Math.Exp(-t / 2.5));
        }
        return d;
    }

    // Pin-pull / lever click: sharp transient plus a 3.2 kHz tick.
    private static float[] ClickData()
    {
        // 0.018 s truncates to 396 samples.
        int n = (int)(Rate * 0.018);
        var d = new float[n];
        uint seed = 7;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            d[i] = (float)(Noise(ref seed) * Math.Exp(-t / 0.003) * 0.6
                + Math.Sin(2 * Math.PI * 3200 * t) * Math.Exp(-t / 0.004) * 0.4);
        }
        return d;
    }

    // Old-style grenade strike plate: inharmonic ring-out over half a second.
    private static float[] ClankData()
    {
        int n = (int)(Rate * 0.5f);
        var d = new float[n];
        uint seed = 31;
        double[] ring = { 520, 1370, 2240, 3310 };      // inharmonic partials
        double[] a = { 0.22, 0.12, 0.08, 0.05 };        // decay times
        double[] g = { 0.5, 0.35, 0.25, 0.18 };         // partial levels
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            double s = Noise(ref seed) * Math.Exp(-t / 0.01) * 0.5;     // strike transient
            for (int k = 0; k < ring.Length; k++)
                s += Math.Sin(2 * Math.PI * ring[k] * t) * Math.Exp(-t / a[k]) * g[k];
            d[i] = (float)s;
        }
        return d;
    }

    private static double Noise(ref uint s)
    {
        s ^= s << 13; s ^= s >> 17; s ^= s << 5;
        // Maps the 32-bit state onto roughly [-1, 1].
        return (s / 4294967295.0) * 2 - 1;
    }

    private static void Normalize(float[] d, float peak)
    {
        // The 1e-6 floor keeps the division finite for silent or empty data.
        float m = 1e-6f;
        foreach (var v in d) m = Math.Max(m, Math.Abs(v));
        float k = peak / m;
        for (int i = 0; i < d.Length; i++) d[i] *= k;
    }
}
