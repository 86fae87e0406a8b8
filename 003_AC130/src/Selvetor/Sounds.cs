/*
 * Loads wav files embedded in the assembly, turns each into a Unity AudioClip and caches it by
 * file name. Get serves the cache, reads the resource and calls Decode on a miss, and remembers
 * failures so they are never retried. Decode walks the RIFF chunks, takes the channel count and
 * rate from "fmt " and the samples from "data", and converts little-endian 16-bit samples to
 * floats. PlayAt fetches a clip through Get and plays it once on a new GameObject that is
 * destroyed when the clip ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Selvetor;

/// Plays the mod's wav files: 16-bit PCM wav embedded in the dll, decoded
/// once into an AudioClip and played through a short-lived AudioSource.
internal static class Sounds
{
    /// <summary>
    /// File names; the embedded resource looked up is "Selvetor." plus the name.
    /// </summary>
    internal const string Drone = "drone.wav";
    internal const string Ac130Flying = "ac130_flying.wav";
    internal const string Alert = "alert.wav";

    /// <summary>
    /// A clip Unity has destroyed compares equal to null, so the check in Get decodes it again.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> _clips = new();
    /// <summary>
    /// Files that failed once return null until restart, with no further log lines.
    /// </summary>
    private static readonly HashSet<string> _failed = new();

    /// Kept loaded so scene changes can't unload it.
    internal static AudioClip Get(string file)
    {
        if (_clips.TryGetValue(file, out var c) && c != null)
            return c;
        if (_failed.Contains(file))
            return null;
        try
        {
            c = Decode(file, Resource(file));
            _clips[file] = c;
            IxvaVel.Log.Msg($"Sound ready: {file} ({c.length:0.0} s)");
            return c;
        }
        catch (Exception e)
        {
            _failed.Add(file);
            IxvaVel.Log.Warning($"Sound {file} failed: {e.Message}");
            return null;
        }
    }

    private static AudioClip Decode(string name, byte[] wav)
    {
        using var r = new BinaryReader(new MemoryStream(wav));
        if (new string(r.ReadChars(4)) != "RIFF")
            throw new Exception("not a WAV");
        // Skips the RIFF size field; the chunk loop below runs to the real end of the stream
        // instead.
        r.ReadInt32();
        if (new string(r.ReadChars(4)) != "WAVE")
            throw new Exception("not a WAV");
        // Values used if the file has no "fmt " chunk.
        int channels = 1, rate = 44100, bits = 16;
        byte[] data = null;
        // A chunk header needs 8 bytes, so a shorter tail ends the loop.
        while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
        {
            var tag = new string(r.ReadChars(4));
            var size = r.ReadInt32();
            // Chunks of odd size carry one pad byte: size 17 at position 20 gives next = 38.
            long next = r.BaseStream.Position + size + (size & 1);
            if (tag == "fmt ")
            {
                // Reads the format tag, channels and rate, skips byte rate and block align, then
                // reads bits per sample.
                var fmt = r.ReadInt16();
                channels = r.ReadInt16();
                rate = r.ReadInt32();
                r.ReadInt32();
                r.ReadInt16();
                bits = r.ReadInt16();
                if (fmt != 1 || bits != 16)
                    throw new Exception("needs 16-bit PCM");
            }
            else if (tag == "data")
            {
                // A truncated file yields only the bytes that are actually present.
                data = r.ReadBytes(Math.Min(size, (int)(r.BaseStream.Length - r.BaseStream.Position)));
            }
            r.BaseStream.Position = Math.Min(next, r.BaseStream.Length);
        }
        if (data == null)
            throw new Exception("no audio data");

        // 88200 bytes of stereo give 22050 frames and 44100 samples; a leftover odd byte is
        // dropped.
        int frames = data.Length / 2 / channels;
        var samples = new float[frames * channels];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(data[2 * i] | (data[2 * i + 1] << 8)) / 32768f;
        var clip = AudioClip.Create($"Selvetor_{name}", frames, channels, rate, false);
        clip.SetData(samples, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    private static byte[] Resource(string name)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Selvetor." + name)
            ?? throw new Exception("missing embedded " + name);
        var buf = new byte[s.Length];
        int off = 0;
        while (off < buf.Length)
            off += s.Read(buf, off, buf.Length - off);
        return buf;
    }

    /// Play a wav once at a point. spatial is how directional it is (0 = same
    /// everywhere, 1 = fades with distance); minDist is where it starts fading.
    internal static void PlayAt(string file, Vector3 pos, float volume,
        float spatial = 1f, float minDist = 5f)
    {
        var clip = Get(file);
        if (clip == null)
            return;
        // The source sits at the given point, so with spatial 1 the sound fades from there.
        var go = new GameObject("Selvetor_Sfx") { transform = { position = pos } };
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = spatial;
        src.minDistance = minDist;
        src.maxDistance = 800f;
        src.volume = volume;
        src.dopplerLevel = 0f;
        src.Play();
        // The object is removed 0.2 s after the clip's length, once playback has finished.
        UnityEngine.Object.Destroy(go, clip.length + 0.2f);
    }
}
