using UnityEngine;

namespace Flyby
{
    // Bullet-flyby whooshes, synthesized into AudioClips at runtime.
    // Three types, each a random pick from two takes:
    //   Pistol — a short tonal "zip" (filtered-noise sweep + a tiny pitched body)
    //   Rifle  — a supersonic "crack" (a click, a burst of sharp band-passed
    //            noise, then a fast air sweep with an echo)
    //   Heavy  — a low rumbling pass (low body + a heavy air wave)
    // Generated at 44.1kHz mono. Created once, cached, reused for every flyby.
    internal static class FlybySounds
    {
        private const int Rate = 44100;

        // Lead time before a geometric arrival: the synth's wavefront lands this
        // many seconds after the clip begins, so the play call offsets by it.
        internal static float Lead(Kind kind)
        {
            switch (kind)
            {
                // These values are also the `pass` times inside the synths, so changing one here
                // moves the sound and the play offset together.
                case Kind.Rifle: return 0.02f;
                case Kind.Pistol: return 0.12f;
                default: return 0.05f; // heavy's wave arrives ~50ms in
            }
        }

        // Two creation takes per type, so repeat shots don't sound identical.
        private static readonly AudioClip[][] _clips = new AudioClip[3][];

        internal static AudioClip Get(Kind kind)
        {
            int k = (int)kind;
            // Rebuilds both takes if either clip was destroyed (a destroyed Unity object compares
            // equal to null), not only on first use.
            if (_clips[k] == null || _clips[k][0] == null || _clips[k][1] == null)
                _clips[k] = new[] { Make(kind, 0), Make(kind, 1) };
            // Random.Range with int bounds excludes the upper bound, so this picks take 0 or 1.
            return _clips[k][UnityEngine.Random.Range(0, 2)];
        }

        private static AudioClip Make(Kind kind, int take)
        {
            float[] data = kind == Kind.Pistol ? Zip(take)
                         : kind == Kind.Rifle ? Crack(take)
                         : Heavy(take);
            // Pistol sits a little lower than the other types.
            Normalize(data, kind == Kind.Pistol ? 0.8f : 0.95f);
            var clip = AudioClip.Create("Flyby_" + kind + take, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            // Keeps the cached clips from being freed by Resources.UnloadUnusedAssets between
            // flybys.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        // --- pistol: tonal zip ------------------------------------------------

        // Band-passed noise whose center glides from high to low as the
        // wavefront passes, with a rising onset and a decaying tail, plus a
        // quiet tone following the sweep.
        private static float[] Zip(int take)
        {
            // 0.45s gives 19845 samples; Crack gets 22050 and Heavy 35280.
            int n = Rate * 45 / 100;
            float pass = Lead(Kind.Pistol);               // wavefront arrival
            const float width = 0.1f;
            float hi = take == 0 ? 3400f : 2900f;
            float lo = take == 0 ? 900f : 1100f;
            var data = new float[n];
            var band = new Band();
            // Fixed seeds make each take sound the same on every run; the per-take offset keeps
            // the two takes apart.
            var seed = (uint)(1234 + take * 777);
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float g = Sweep(hi, lo, t, pass, width);
                // Rising onset up to the pass, then a decaying tail.
                float env = t < pass
                    ? Mathf.Pow(t / pass, 2.2f)
                    : Mathf.Exp(-(t - pass) / 0.07f);
                float s = band.Run(Noise(ref seed), g, 3.0f) * 1.6f;
                // Phase is accumulated rather than computed as sin(2π·f·t), so the tone stays
                // continuous while its frequency glides.
                phase += 2f * Mathf.PI * g * 0.5f / Rate; // tone at half the sweep frequency
                s += Mathf.Sin(phase) * 0.12f;
                data[i] = s * env;
            }
            return data;
        }

        // --- rifle: supersonic crack ------------------------------------------

        // A short click at the wavefront, a fast-decaying burst of band-passed
        // noise, then an air sweep gliding from high to low with a 35ms echo
        // mixed in.
        private static float[] Crack(int take)
        {
            int n = Rate / 2;
            float pass = Lead(Kind.Rifle); // wavefront arrival, noise onset
            float click = take == 0 ? 0.0011f : 0.0014f;
            var data = new float[n];
            var hp = new Band();
            var burst = new Band();
            var seed = (uint)(4321 + take * 991);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // 1. Click: a short downward ramp at the wavefront.
                if (t >= pass && t < pass + click)
                    s += (1f - 2f * (t - pass) / click) * 1.0f;
                // Each Band keeps its own state, so hp and burst must never share an instance.
                // They draw noise from the same seed sequence in turn.
                if (t >= pass)
                    s += burst.Run(Noise(ref seed), 6000f, 0.7f) * 0.55f * Mathf.Exp(-(t - pass) / 0.012f);
                // 2. Air sweep, onset once the burst has cleared
                // (the tail's time zero, post-lead).
                float r = t - (pass + 0.012f);
                if (r > 0f)
                {
                    float g = Sweep(take == 0 ? 2600f : 2200f, 700f, r, 0.03f, 0.12f);
                    float env = r < 0.03f ? r / 0.03f : Mathf.Exp(-(r - 0.03f) / 0.11f);
                    s += hp.Run(Noise(ref seed), g, 2.5f) * 0.9f * env;
                }
                data[i] = s;
            }
            Echo(data, 0.035f, 0.22f);
            return data;
        }

        // --- heavy: low rumbling pass -----------------------------------------

        // A small blast at the wavefront, a brief rasp, a low band-passed rumble
        // gliding down as it passes, and a smoothed-noise air wave, with a
        // single 60ms reflection.
        private static float[] Heavy(int take)
        {
            int n = Rate * 8 / 10;
            float pass = Lead(Kind.Heavy);                                        // wavefront
            const float refl = 0.06f;                                             // reflection delay
            const float width = 0.25f;                                            // pass pocket
            float click = take == 0 ? 0.0026f : 0.0032f; // wavefront blast length
            var data = new float[n];
            var burst = new Band();
            var smear = new Band();
            var seed = (uint)(9876 + take * 313);
            float leak = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                // 1. The round's own small blast, right at the wavefront.
                if (t >= pass && t < pass + click)
                    s += 1f - 2f * (t - pass) / click;
                float nn = Noise(ref seed);
                // 2. A brief sharp rasp under the wavefront, decaying fast.
                if (t >= pass)
                    s += burst.Run(nn, 3500f, 0.7f) * 0.5f
                        * Mathf.Exp(-(t - pass) / 0.02f);
                // 3. A mid-to-low rumble gliding down as it passes.
                float g2 = Sweep(take == 0 ? 650f : 560f, 170f, t, pass + 0.02f, width);
                float env = t < pass ? t / pass : Mathf.Exp(-(t - pass) / 0.28f);
                s += smear.Run(nn, g2, 1.4f) * 1.4f * env;
                // 4. The air wave: low-passed noise under the same envelope.
                leak += (nn - leak) * 0.02f;
                s += leak * 2.5f * env;
                data[i] = s;
            }
            Echo(data, refl, 0.3f);
            return data;
        }

        // --- shared helpers ---------------------------------------------------

        // Center frequency gliding from hi to lo as t passes `pass` (tanh midpoint,
        // `width` transition), the rest of the clip held at lo.
        private static float Sweep(float hi, float lo, float t, float pass, float width)
        {
            // The argument is scaled by 2 so most of the glide falls within ±width of `pass`. At t
            // = pass, u = 0.5 and the result is the midpoint; for example, Zip take 0 gives
            // 2150Hz.
            float u = 0.5f + 0.5f * (float)System.Math.Tanh((t - pass) / width * 2f);
            return Mathf.Lerp(hi, lo, u);
        }

        // Two-pole resonant band-pass biquad, recomputed per sample so its
        // center can glide.
        private class Band
        {
            private float _x1, _x2, _y1, _y2;

            internal float Run(float x, float freq, float q)
            {
                // Clamp keeps w0 below about 0.9π so sin and cos stay well behaved when a sweep
                // overshoots; at 44.1kHz the upper limit is 19845Hz.
                float w0 = 2f * Mathf.PI * Mathf.Clamp(freq, 20f, Rate * 0.45f) / Rate;
                float alpha = Mathf.Sin(w0) / (2f * q);
                float a0 = 1f + alpha;
                // RBJ band-pass (constant 0 dB peak gain): b0 = alpha, b1 = 0, b2 = -alpha, with
                // a1 and a2 moved to the right side.
                float y = (alpha * x - alpha * _x2 + 2f * Mathf.Cos(w0) * _y1
                          - (1f - alpha) * _y2) / a0;
                _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
                return y;
            }
        }

        // Linear-congruential white noise in [-1, 1].
        private static float Noise(ref uint seed)
        {
            // Constants from Numerical Recipes; the uint multiply wraps modulo 2^32 by design.
            seed = seed * 1664525u + 1013904223u;
            // Keeps the top 23 bits (0..8388607), divides by 2^23 to get [0, 1), then maps to [-1,
            // 1); the low bits of an LCG repeat with short periods.
            return (seed >> 9) / 8388608f * 2f - 1f;
        }

        // Mixes in one copy of the clip, `delay` seconds later, scaled by `gain`.
        private static void Echo(float[] d, float delay, float gain)
        {
            int k = (int)(delay * Rate);
            // Walks backward so each d[i - k] read is still the dry sample; a forward pass would
            // feed echoes into later echoes. Delays shorter than one sample give k = 0 and simply
            // scale the clip by 1 + gain.
            for (int i = d.Length - 1; i >= k; i--) d[i] += d[i - k] * gain;
        }

        // Scale so the loudest sample hits `to`, keeping each type reliably
        // audible without clipping.
        private static void Normalize(float[] d, float to)
        {
            float m = 0f;
            foreach (var s in d) m = Mathf.Max(m, Mathf.Abs(s));
            // A silent clip is left as is, so there is no divide by near-zero.
            if (m < 1e-6f) return;
            float k = to / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }
    }

    internal enum Kind { Rifle, Pistol, Heavy }
}
