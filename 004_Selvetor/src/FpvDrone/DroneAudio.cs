using BoneLib;
using UnityEngine;

namespace FpvDrone;

// Procedural drone sounds: a quadcopter buzz and a rocket burn, synthesized at runtime.
// Spatialised so other players' drones locate by ear.
internal static class DroneAudio
{
    private static AudioClip _clip;      // the synthesized fallback motor buzz
    private static AudioClip _rocket;    // the synthesized missile burn
    internal static AudioSource Attach(GameObject drone, bool rocket = false)
    {
        var src = drone.AddComponent<AudioSource>();
        src.clip = rocket ? RocketClip() : GetClip();
        src.loop = true;
        src.playOnAwake = false;
        src.spatialBlend = 1f;                       // full 3-D: others locate this drone
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 1.5f;
        src.maxDistance = 60f;
        src.dopplerLevel = 0.6f;                     // whizz past and it pitch-shifts
        // The rocket is heard from much farther away than the buzz.
        if (rocket) { src.minDistance = 4f; src.maxDistance = 220f; }
        src.volume = 0f;
        // The mixer group is optional; failures leave the default output.
        try { var g = BoneLib.Audio.HardInteraction; if (g != null) { src.outputAudioMixerGroup = g; } }
        catch { }
        src.Play();
        return src;
    }

    // Volume follows throttle and the master volume; pitch tracks throttle. A recorded motor
    // track replaces the synthesized buzz once it is available.
    internal static void Drive(AudioSource src, float throttle01, bool motorsOn, float masterVolume)
    {
        if (src == null) { return; }
        // The missile plays a rocket burn, not the motor hum: it lifts and pitches with
        // throttle, and falls silent with the motors off.
        if (_rocket != null && src.clip == _rocket)
        {
            float rt = motorsOn ? Mathf.Lerp(0.6f, 1f, throttle01) * masterVolume : 0f;
            // At 4 per second, a full-volume change takes 0.25 s.
            src.volume = Mathf.MoveTowards(src.volume, rt, Time.deltaTime * 4f);
            src.pitch = Mathf.Lerp(0.85f, 1.2f, throttle01);
            return;
        }
        var track = Selvetor.Sounds.Get("drone.wav");
        // The track swap happens only once per source. The start point is random, up to 90% in.
        if (track != null && src.clip != track) { src.clip = track; src.time = UnityEngine.Random.Range(0f, track.length * 0.9f); src.Play(); }
        float target = motorsOn ? Mathf.Lerp(0.35f, 1f, throttle01) * masterVolume : 0f;
        src.volume = Mathf.MoveTowards(src.volume, target, Time.deltaTime * 3f);
        src.pitch = track != null ? Mathf.Lerp(0.85f, 1.3f, throttle01) : Mathf.Lerp(0.75f, 1.9f, throttle01);
    }

    // A missile burn: filtered hiss, a long low roar and sparse crackle, looped with a
    // crossfaded seam.
    private static AudioClip RocketClip()
    {
        if (_rocket != null) { return _rocket; }
        // 22050 samples make one second at 22050 Hz, plus a 2205-sample tail for the crossfade.
        const int n = 24255;                          // one second plus the crossfade tail
        var noise = new float[n];
        uint seed = 7654321;
        float lp = 0f, roar = 0f, spark = 0f;
        for (int i = 0; i < n; i++)
        {
            // This generator relies on unsigned 32-bit wraparound.
            seed = seed * 1664525u + 1013904223u;
            // The top 23 bits are scaled to -1..1.
            float w = (((seed >> 9) / (float)(1 << 23)) * 2f - 1f);
            lp += (w - lp) * 0.35f;                   // the hiss, taken off its glare
            roar += (w - roar) * 0.025f;              // and below it, the long low roar
            // About 3 in every 1024 samples start a crackle, which then decays by 8% per sample.
            if ((seed & 1023) < 3) { spark = w; }
            spark *= 0.92f;
            noise[i] = lp * 0.55f + roar * 2.2f + spark * 0.5f;
        }
        var data = new float[22050];
        for (int i = 0; i < 22050; i++) { data[i] = noise[i]; }
        const int seam = 2205;
        for (int i = 0; i < seam; i++)
        {
            float t = i / (float)seam;
            // The start blends in the tail that continues past sample 22049, so looping from the
            // end back to the start has no jump.
            data[i] = noise[i] * t + noise[22050 + i] * (1f - t);
        }
        // The output is scaled down and clamped so the summed layers stay in range.
        for (int i = 0; i < 22050; i++) { data[i] = Mathf.Clamp(data[i] * 0.8f, -1f, 1f); }
        _rocket = AudioClip.Create("FPV_Rocket", 22050, 1, 22050, false);
        _rocket.SetData(data, 0);
        // This keeps the shared clip alive through asset unloads while the static reference still
        // points to it.
        _rocket.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _rocket;
    }

    private static AudioClip GetClip()
    {
        if (_clip != null) { return _clip; }
        const int rate = 22050;
        var data = new float[rate];
        uint seed = 1234567;
        float lp = 0f;
        // The close frequencies beat against each other into a wavering hum.
        int[] rpm = { 220, 226, 231, 238 };          // four motors spinning at slightly different speeds
        for (int i = 0; i < rate; i++)
        {
            float t = (float)i / rate;
            float buzz = 0f;
            foreach (int f in rpm)
            {
                float p = 2f * Mathf.PI * f * t;
                buzz += Mathf.Sin(p) * 0.5f + Mathf.Sin(p * 2f) * 0.25f + Mathf.Sin(p * 3f) * 0.12f + Mathf.Sin(p * 4f) * 0.06f;
            }
            buzz /= rpm.Length;
            seed = seed * 1664525u + 1013904223u;
            float noise = ((seed >> 9) / (float)(1 << 23)) * 2f - 1f;
            lp += (noise - lp) * 0.15f;
            // A 30 Hz swell moves the amplitude between 0.7 and 1.0.
            float wobble = 0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * 30f * t);
            data[i] = Mathf.Clamp((buzz * wobble + lp * 0.35f) * 0.6f, -1f, 1f);
        }
        _clip = AudioClip.Create("FPV_Motor", rate, 1, rate, false);
        _clip.SetData(data, 0);
        _clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _clip;
    }
}
