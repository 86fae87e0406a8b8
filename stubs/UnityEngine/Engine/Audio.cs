// Stand-in for UnityEngine (engine) audio: clips hold their samples, sources keep their settings and a play head.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    /// <summary>
    /// Nothing is heard: volume, mute, spatialBlend and the other settings are only stored, and the
    /// play head is worked out from Time.time whenever it is read.
    /// </summary>
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public static class AudioSettings
    {
        // The audio clock runs with the game clock here.
        public static double dspTime => Time.time;
    }

    public class AudioClip : Object
    {
        float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        // Offsets count sample frames; the data is interleaved by channel.
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            float[] d = data;
            if (d == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            Array.Copy(d, 0, _data, offsetSamples * channels, Math.Min(d.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    // The play head moves with Time.time, scaled by pitch; a clip that doesn't loop stops at its end.
    public class AudioSource : Behaviour
    {
        AudioClip _clip;
        float _pitch = 1f, _pos, _last, _oneShotsEnd = float.NegativeInfinity;
        bool _playing;
        double _endAt = double.PositiveInfinity;

        public AudioClip clip { get => _clip; set { if (!ReferenceEquals(_clip, value)) { _clip = value; _playing = false; _pos = 0f; } } }
        public float volume { get; set; } = 1f;
        public float pitch { get => _pitch; set { Advance(); _pitch = value; } }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying { get { Advance(); return _playing || Time.time < _oneShotsEnd; } }

        public float time
        {
            get { Advance(); return Mathf.Max(_pos, 0f); }
            set { Advance(); _pos = _clip == null ? 0f : Mathf.Clamp(value, 0f, _clip.length); }
        }

        void Advance()
        {
            float now = Time.time;
            if (_playing && _clip != null && now > _last)
            {
                // A negative pitch moves the play head forward here at the same rate as a positive
                // one, unlike Unity, which plays the clip in reverse.
                _pos += (now - Mathf.Max(_last, 0f)) * Mathf.Abs(_pitch);
                float len = _clip.length;
                if (loop && len > 0f) _pos %= len;
                else if (_pos >= len) { _pos = 0f; _playing = false; }
                if (now >= _endAt) { _playing = false; _pos = 0f; }
            }
            _last = Mathf.Max(_last, now);
        }

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            Advance();
            if (_clip == null) return;
            // A playing source starts over; a stopped one starts where `time` put it. A delay is a play
            // head that begins behind that point.
            float from = _playing || _pos < 0f ? 0f : _pos;
            _playing = true;
            _endAt = double.PositiveInfinity;
            _pos = from - Mathf.Max(delay, 0f) * Mathf.Abs(_pitch);
            _last = Time.time;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored, and a one-shot only keeps isPlaying true for the clip's length
        /// at this pitch; it does not move the play head.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || _pitch == 0f) return;
            _oneShotsEnd = Mathf.Max(_oneShotsEnd, Time.time + clip.length / Mathf.Abs(_pitch));
        }

        public void SetScheduledEndTime(double time) { Advance(); _endAt = time; }

        public void Stop() { Advance(); _playing = false; _pos = 0f; _oneShotsEnd = float.NegativeInfinity; }
    }
}
