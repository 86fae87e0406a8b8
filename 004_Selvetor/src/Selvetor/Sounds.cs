/*
 * Decodes WAV files embedded under "Selvetor." + file name into Unity `AudioClip`s on first
 * request and caches them. A file that fails once is remembered and gives null from then on.
 * `PlayAt` plays a cached clip from a temporary GameObject that destroys itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Selvetor
{
    // Sounds are embedded in the .dll as 16-bit PCM WAV files and decoded to
    // floats at runtime.
    internal static class Sounds
    {
        const string prefix = "Selvetor.";
        static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        static readonly HashSet<string> _failed = new HashSet<string>();

        internal const string Drone = "drone.wav";
        internal const string Ac130Flying = "ac130_flying.wav";
        internal const string Alert = "alert.wav";
        internal const string NukeVoice = "nuke_voice.wav";

        internal static AudioClip Get(string file)
        {
            AudioClip clip;
            // A cached clip that Unity has destroyed compares equal to null, so it is decoded
            // again.
            if (_clips.TryGetValue(file, out clip) && clip != null) return clip;
            if (_failed.Contains(file)) return null;
            try
            {
                clip = Decode(file, Resource(file));
                _clips[file] = clip;
                IxvaVel.Log.Msg($"Sound ready: {file} ({clip.length:0.0} s)");
                return clip;
            }
            catch (System.Exception e)
            {
                _failed.Add(file);
                IxvaVel.Log.Warning("Sound " + file + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Walks the RIFF chunks in order. If no "fmt " chunk comes before "data", the defaults of
        /// mono, 44100 Hz and 16-bit are used. Any format other than PCM (code 1) at 16 bits
        /// throws.
        /// </summary>
        internal static AudioClip Decode(string name, byte[] wav)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(wav)))
            {
                if (new string(r.ReadChars(4)) != "RIFF") throw new System.Exception("not a WAV");
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new System.Exception("not a WAV");
                int channels = 1, rate = 44100, bits = 16;
                byte[] data = null;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    // Chunks of odd size carry one padding byte: a chunk with size 7 at position
                    // 20 puts the next chunk at 28.
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        short fmt = r.ReadInt16();
                        channels = r.ReadInt16();
                        rate = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        bits = r.ReadInt16();
                        if (fmt != 1 || bits != 16) throw new System.Exception("needs 16-bit PCM");
                    }
                    else if (id == "data")
                    {
                        // A data chunk cut short by the end of the file yields only the bytes that
                        // are there.
                        data = r.ReadBytes(System.Math.Min(size, (int)(r.BaseStream.Length - r.BaseStream.Position)));
                    }
                    // Moves to the next chunk however much of this one was read, and never past
                    // the end of the stream.
                    r.BaseStream.Position = System.Math.Min(next, r.BaseStream.Length);
                }
                if (data == null) throw new System.Exception("no audio data");
                // Two bytes per sample: 88200 bytes of stereo data give 22050 frames, half a
                // second at 44100 Hz.
                int frames = data.Length / 2 / channels;
                float[] s = new float[frames * channels];
                for (int i = 0; i < s.Length; i++)
                    s[i] = (short)(data[2 * i] | (data[2 * i + 1] << 8)) / 32768f;
                AudioClip clip = AudioClip.Create("Selvetor_" + name, frames, channels, rate, false);
                clip.SetData(s, 0);
                // Keeps the cached clip from being freed when Unity unloads unused assets.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return clip;
            }
        }

        static byte[] Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(prefix + name)
                ?? throw new System.Exception("missing embedded " + name))
            {
                byte[] b = new byte[s.Length];
                int read = 0;
                while (read < b.Length) read += s.Read(b, read, b.Length - read);
                return b;
            }
        }

        // A one-shot world-space sound, destroyed once it has played.
        internal static void PlayAt(string file, Vector3 pos, float volume, float spatial = 1f, float minDist = 5f)
        {
            AudioClip clip = Get(file);
            if (clip == null) return;
            // A `spatial` of 1 is fully 3D and 0 is flat. Volume falls off from `minDist` out to
            // 800 units.
            GameObject go = new GameObject("Selvetor_Sfx") { transform = { position = pos } };
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = spatial;
            src.minDistance = minDist;
            src.maxDistance = 800f;
            src.volume = volume;
            src.dopplerLevel = 0f;
            src.Play();
            // The object is destroyed 0.2 s after the clip's length, which assumes normal pitch.
            Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
