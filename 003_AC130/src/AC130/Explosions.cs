/*
 * Spawn plays the blast effect, either the installed explosion crate for the chosen size or a
 * built-in fireball, light and sound, and then always applies Hurt.Blast damage and an impulse to
 * non-kinematic rigidbodies that are not plane parts. Built-in effects are kept in a static list
 * that Update must tick each frame. Update grows and fades each effect and destroys it after four
 * seconds. The explosion clip is generated on first use and cached for every later blast.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;

namespace AC130
{
    /// <summary>
    /// Missile/rocket hits. Spawns the Misc Explosive Devices crate when it is installed, otherwise a
    /// built-in effect: a fireball sphere and point light fading together with a procedural explosion
    /// sound (22050 Hz mono) routed to the gunshot mixer group.
    /// Either way the blast deals damage in range and pushes nearby rigidbodies.
    /// </summary>
    internal static class Explosions
    {
        private const string Pack = "BaBaCorp.MiscExplosiveDevices.Spawnable.";
        private class Active { public GameObject Go; public Transform Ball; public Light Light; public Material Mat; public float Age; public float Size; }
        private static readonly List<Active> _active = new List<Active>();
        private static AudioClip _boom;
        /// <summary>
        /// Keeps the missing-pack notice to once per session rather than once per explosion.
        /// </summary>
        private static bool _warnedMissing;

        internal static void Spawn(bool big, Vector3 position)
        {
            bool crate = false;
            string barcode = Pack + (big ? "ExplosionMicroNuke" : "ExplosionMissile");
            try
            {
                if (CrateExists(barcode))
                {
                    BoneLib.HelperMethods.SpawnCrate(barcode, position, Quaternion.identity, Vector3.one, true);
                    // Set only after SpawnCrate returns, so if the spawn throws, the catch logs it
                    // and the built-in effect plays instead.
                    crate = true;
                }
                else if (!_warnedMissing)
                {
                    _warnedMissing = true;
                    AC130Mod.Notify("Misc Explosive Devices not found - using built-in explosions");
                }
            }
            catch (Exception e) { AC130Mod.Log.Warning("Explosion crate spawn failed: " + e.Message); }

            float radius = big ? 18f : 7f;
            if (!crate) SpawnBuiltIn(big, position);

            // damage and the physics blast wave (everything but the Ignore Raycast layer, triggers ignored)
            Hurt.Blast(position, radius, big ? 3f : 1.2f);
            float force = big ? 4000f : 900f;
            foreach (var col in Physics.OverlapSphere(position, radius, ~4, QueryTriggerInteraction.Ignore))
            {
                var rb = col != null ? col.attachedRigidbody : null;
                if (rb != null && !rb.isKinematic && !Planes.IsPlanePart(col))
                    rb.AddExplosionForce(force, position, radius, 0.8f, ForceMode.Impulse);
            }
        }

        private static bool CrateExists(string barcode)
        {
            AssetWarehouse wh = AssetWarehouse.Instance;
            // The cast to object checks the reference itself rather than going through Unity's
            // overloaded equality.
            if ((object)wh == null) return false;
            return wh.TryGetCrate(new Barcode(barcode), out var crate) && crate != null;
        }

        private static void SpawnBuiltIn(bool big, Vector3 position)
        {
            float size = big ? 14f : 5f;
            var go = new GameObject("AC130_Explosion");
            go.transform.position = position;

            // fireball: expanding glowing sphere fading to nothing
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Without its collider, the visual sphere cannot block physics or show up in the
            // blast's OverlapSphere.
            UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
            ball.transform.SetParent(go.transform, false);
            ball.transform.localScale = Vector3.one * 0.1f;
            Shader sh = Shader.Find("UI/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            // A queue above 3000 draws the fireball in the transparent range, after opaque
            // geometry.
            var mat = new Material(sh) { renderQueue = 3100 };
            SetColor(mat, new Color(1f, 0.75f, 0.3f, 1f));
            var mr = ball.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;

            // glow: point light that fades out with the ball
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.6f, 0.25f);
            // The reach scales with the blast size, giving 20 units for a small blast and 56 for a
            // big one.
            light.range = size * 4f;
            light.intensity = 8f;
            light.shadows = LightShadows.None;

            // sound: 3D, lower pitch and longer reach for the big one
            var src = go.AddComponent<AudioSource>();
            src.clip = BoomClip();
            src.spatialBlend = 1f;                       // 3D
            src.minDistance = big ? 40f : 15f;
            src.maxDistance = 800f;
            src.volume = 1f;
            src.pitch = big ? 0.6f : 0.95f;
            // If the mixer group lookup fails or returns null, the source keeps its default
            // output.
            try { AudioMixerGroup group = BoneLib.Audio.Gunshot; if (group != null) src.outputAudioMixerGroup = group; } catch { }
            src.Play();

            // Size is the final scale the fireball grows to in Update, and Mat is kept so it can
            // be destroyed with the effect.
            _active.Add(new Active { Go = go, Ball = ball.transform, Light = light, Mat = mat, Size = size });
        }

        internal static void Update(float dt)
        {
            // Runs backwards so that RemoveAt does not skip the next entry.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var a = _active[i];
                // Drops entries whose root was already destroyed elsewhere.
                if (a.Go == null) { _active.RemoveAt(i); continue; }
                a.Age += dt;
                // life reaches 1 at 0.6 s. At 0.15 s, life is 0.25 and its square root is 0.5, so
                // a small blast is at scale 2.5.
                float life = a.Age / 0.6f;
                if (a.Ball != null)
                {
                    a.Ball.localScale = Vector3.one * (a.Size * Mathf.Clamp01(Mathf.Sqrt(life)));   // expand fast
                    Color c = Color.Lerp(new Color(1f, 0.85f, 0.45f, 1f), new Color(0.25f, 0.2f, 0.18f, 0f), Mathf.Clamp01(life));
                    SetColor(a.Mat, c);
                    if (life >= 1f) a.Ball.gameObject.SetActive(false);
                }
                // Falls linearly from 8 to zero over the first 0.5 s, so at 0.25 s the intensity
                // is 4.
                if (a.Light != null) a.Light.intensity = Mathf.Max(0f, 8f * (1f - a.Age / 0.5f));
                // After four seconds, the per-blast material and the root are destroyed, taking
                // the light and audio source with them.
                if (a.Age > 4f) { UnityEngine.Object.Destroy(a.Mat); UnityEngine.Object.Destroy(a.Go); _active.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Sets both color property names, since the shader may be UI/Default or URP Unlit
        /// depending on which Shader.Find succeeded.
        /// </summary>
        private static void SetColor(Material mat, Color c)
        {
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
        }

        // procedural explosion sound, built once: two lowpassed noise layers under an exponential decay,
        // a sine sweeping 60->25Hz, and sparse noise crackle, clipped on the way out. Three seconds long.
        private static AudioClip BoomClip()
        {
            if (_boom != null) return _boom;
            // 66150 samples is three seconds at 22050 Hz.
            const int rate = 22050, n = 66150;
            float[] data = new float[n];
            uint seed = 4242;
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // A linear congruential step from a fixed seed, so every run generates the same
                // clip.
                seed = seed * 1664525u + 1013904223u;
                // The top 23 bits divided by 2^23 give a value in 0..1, which is then mapped to
                // -1..1.
                float noise = ((seed >> 9) / 8388608f) * 2f - 1f;
                // These are one-pole lowpass filters. At 0.25, lp1 keeps more high-frequency hiss,
                // while at 0.03, lp2 keeps only a deep rumble, which gets the larger 2.2 weight
                // below.
                lp1 += (noise - lp1) * 0.25f;
                lp2 += (noise - lp2) * 0.03f;
                // The attack ramps from 0 to 1 over 1/400 s, about 55 samples, to avoid a click.
                // The decay leaves about 0.11 at one second.
                float env = Mathf.Exp(-t * 2.2f) * Mathf.Clamp01(t * 400f);
                // The sweep from 60 to 25 Hz finishes at 0.5 s, after which the sine holds at 25
                // Hz while its own faster decay fades it.
                float whoosh = Mathf.Sin(6.2831855f * Mathf.Lerp(60f, 25f, Mathf.Clamp01(t * 2f)) * t) * Mathf.Exp(-t * 4f);
                // Only samples whose low seed byte is 0, 1 or 2 crackle, about 3 in every 256
                // samples.
                float crump = (seed & 255) < 3 ? noise * Mathf.Exp(-t * 1.5f) : 0f;
                data[i] = Mathf.Clamp((lp1 * 0.6f + lp2 * 2.2f) * env + whoosh * 0.9f + crump * 0.5f, -1f, 1f);
            }
            _boom = AudioClip.Create("AC130_Boom", n, 1, rate, false);
            _boom.SetData(data, 0);
            _boom.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _boom;
        }
    }
}
