/*
 * Spawns blood effects at a hit point. EnsureBuilt creates a persistent root once, holding two
 * particle systems, four splat materials made in code and a pool of 64 quads. Hit then emits
 * droplets and mist, and lays splats on surfaces that CastSurface finds. PlaceSplat reuses the
 * pooled quads in ring order, so after 64 placements the oldest splat moves to the new spot. Clear
 * hides every splat and empties both particle systems.
 */
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.AI;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Zones;
using Il2CppSLZ.Marrow.Warehouse.Utilities;
using Il2CppSLZ.VFX;
using Il2CppTRIFORCE.Catalogs;
using Il2CppTRIFORCE.FisterReference;
using BoneLib;
using HarmonyLib;
using System;
using System.Linq;
using Il2CppRootMotion.Dynamics;
using UnityEngine.Networking;
using Il2CppSLZ.AI;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.VRMK;
using UnityEngine.XR;
using Random = UnityEngine.Random;

namespace TimelineClones
{
    internal static class BloodFx
    {
        /// <summary>
        /// This is the number of splats visible at once; after the last slot the ring wraps to slot
        /// 0 and reuses that quad.
        /// </summary>
        private const int PoolSize = 64;
        private static Transform _root;
        private static ParticleSystem _drops, _mist;
        private static Transform[] _pool;
        private static MeshRenderer[] _poolRenderers;
        /// <summary>
        /// Ring index into the splat pool, advanced by PlaceSplat and not reset by Clear.
        /// </summary>
        private static int _next;
        private static Material[] _splatMats;
        /// <summary>
        /// Reused hit buffer for CastSurface, created on the first cast with room for 12 hits.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> _hits;

        internal static void EnsureBuilt()
        {
            // _drops doubles as the built flag, so later calls return at once; DontDestroyOnLoad
            // keeps the root and all its children alive across scene loads.
            if (_drops != null) return;
            var go = new GameObject("TimelineClones_Blood");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _root = go.transform;

            // Droplets live 0.6 to 1.3 s, fall under 1.6 gravity and are drawn stretched along
            // their velocity, with start colours between the two reds below.
            _drops = MakeParticles("Droplets", 500,
                new ParticleSystem.MinMaxCurve(0.6f, 1.3f),
                new ParticleSystem.MinMaxCurve(0.006f, 0.022f), 1.6f,
                new ParticleSystem.MinMaxGradient(Venous, Arterial),
                Dot(16, 0.9f), true);
            // Mist lives shorter, barely falls (gravity 0.05) and uses a larger, softer dot.
            _mist = MakeParticles("Mist", 120,
                new ParticleSystem.MinMaxCurve(0.12f, 0.3f),
                new ParticleSystem.MinMaxCurve(0.05f, 0.14f), 0.05f,
                new ParticleSystem.MinMaxGradient(
                    new Color(0.55f, 0.05f, 0.05f, 0.35f), new Color(0.35f, 0.02f, 0.02f, 0.2f)),
                Dot(32, 0.5f), false);

            // The array index is the variant passed to PlaceSplat: 0 and 1 are round splatters, 2
            // is the streak used for runs, and 3 is the small print.
            _splatMats = new[] { Unlit(SplatTexture(128, 0), 3040), Unlit(SplatTexture(128, 1), 3040),
                                 Unlit(SplatTexture(128, 2), 3040), Unlit(SplatTexture(128, 3), 3040) };

            _pool = new Transform[PoolSize];
            _poolRenderers = new MeshRenderer[PoolSize];
            for (int i = 0; i < PoolSize; i++)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                q.name = "BloodSplat";
                // The collider is removed so splats take no part in physics or in the surface
                // casts that place later splats.
                UnityEngine.Object.Destroy(q.GetComponent<Collider>());
                var r = q.GetComponent<MeshRenderer>();
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                q.transform.SetParent(_root, false);
                q.SetActive(false);
                _pool[i] = q.transform;
                _poolRenderers[i] = r;
            }
        }

        private static readonly Color Arterial = new(0.55f, 0.02f, 0.02f, 1f);
        private static readonly Color Venous = new(0.22f, 0.01f, 0.01f, 1f);

        internal static void Hit(Vector3 point, Vector3 dir, Vector3 surfaceNormal, float amount)
        {
            // Returns before building anything when blood is switched off in the mod's settings.
            if (!ClonesMod.Blood.Value) return;
            EnsureBuilt();
            // The setting scales the amount, which is then kept within 0.2 to 3. At 1, a hit emits
            // 22 droplets and 5 mist puffs and tries 3 wall sprays and 2 floor prints; at 3 it
            // emits 66 and 15 and tries 6 and 4.
            amount = Mathf.Clamp(amount * ClonesMod.BloodAmount.Value, 0.2f, 3f);
            // A near-zero direction falls back to straight down, and a near-zero normal to the
            // reverse of the direction, so every later normalise has a real vector.
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            Vector3 out0 = surfaceNormal.sqrMagnitude > 0.01f ? surfaceNormal.normalized : -dir;

            // ---- droplets: mostly along the bullet path, some thrown back out of the surface ----
            var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            int nDrops = Mathf.RoundToInt(22 * amount);
            for (int i = 0; i < nDrops; i++)
            {
                // Every fourth droplet, starting with the first, flies back out of the surface,
                // slower and slightly smaller; of 22 droplets, 6 go backward.
                bool backward = i % 4 == 0;
                Vector3 v = (((backward ? out0 : dir) + Random.insideUnitSphere * (backward ? 0.5f : 0.35f))
                             .normalized) * Random.Range(1.5f, backward ? 3f : 6f);
                emit.position = point + Random.insideUnitSphere * 0.015f;
                emit.velocity = v;
                emit.startSize = Random.Range(0.006f, 0.022f) * (backward ? 0.8f : 1f);
                _drops.Emit(emit, 1);
            }
            var mistEmit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            int nMist = Mathf.RoundToInt(5 * amount);
            for (int i = 0; i < nMist; i++)
            {
                mistEmit.position = point;
                // Mist drifts mostly out of the surface, with some of the travel direction, at low
                // speed.
                mistEmit.velocity = (out0 * 0.6f + dir * 0.4f + Random.insideUnitSphere * 0.5f) * Random.Range(0.3f, 1.2f);
                _mist.Emit(mistEmit, 1);
            }

            // ---- wall splatter: a main spray behind the entry plus smaller outlying spots ----
            int nSprays = Mathf.Clamp(Mathf.RoundToInt(3 * amount), 1, 6);
            for (int i = 0; i < nSprays; i++)
            {
                // The first spray stays close to the travel line and gets the big splat in variant
                // 0 or 1; later sprays scatter wider, come out smaller and use variant 1.
                Vector3 spread = (dir + Random.insideUnitSphere * (i == 0 ? 0.05f : 0.3f)).normalized;
                // A spray whose cast finds no surface within 3 m is dropped, so fewer splats than
                // sprays can appear.
                if (!CastSurface(point + spread * 0.1f, spread, 3f, out RaycastHit h)) continue;
                // Size grows with the square root of the amount: at 3 the main splat spans about
                // 0.31 to 0.55 m.
                float size = (i == 0 ? Random.Range(0.18f, 0.32f) : Random.Range(0.06f, 0.16f)) * Mathf.Sqrt(amount);
                PlaceSplat(h, spread, size, i == 0 ? Random.Range(0, 2) : 1);
            }

            // ---- floor/object prints below the hit ----
            int nPrints = Mathf.Clamp(Mathf.RoundToInt(2 * amount), 1, 4);
            for (int i = 0; i < nPrints; i++)
            {
                // Prints are cast straight down from up to 25 cm sideways of the hit and always
                // use the print texture.
                Vector3 jitter = new Vector3(Random.Range(-0.25f, 0.25f), 0f, Random.Range(-0.25f, 0.25f));
                if (!CastSurface(point + jitter, Vector3.down, 3f, out RaycastHit h)) continue;
                PlaceSplat(h, Vector3.down, Random.Range(0.04f, 0.1f), 3);
            }
        }

        /// <summary>
        /// Lays one splat on a hit surface, oriented along the travel direction projected onto it.
        /// A strong slide along the surface turns the splat into a stretched run.
        /// `travel` is the direction the blood moves: the bullet for walls, "straight down" for floors.
        /// </summary>
        private static void PlaceSplat(RaycastHit hit, Vector3 travel, float size, int variant)
        {
            // Takes the next slot whether or not it is still showing, so the 65th splat replaces
            // the first.
            int slot = _next; _next = (_next + 1) % PoolSize;
            var t = _pool[slot];
            // A slot can be null when its quad was destroyed along with an object it was parented
            // to; a fresh quad is then built as in EnsureBuilt.
            if (t == null)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                q.name = "BloodSplat";
                UnityEngine.Object.Destroy(q.GetComponent<Collider>());
                _poolRenderers[slot] = q.GetComponent<MeshRenderer>();
                _poolRenderers[slot].shadowCastingMode = ShadowCastingMode.Off;
                _poolRenderers[slot].receiveShadows = false;
                t = _pool[slot] = q.transform;
            }

            var normal = hit.normal;
            // Travel is always unit length here, so slide is the sine of its angle to the surface
            // normal; runny means more than about 33 degrees off the normal.
            var along = Vector3.ProjectOnPlane(travel, normal);
            float slide = along.magnitude;
            bool runny = slide > 0.55f;                  // moving fast enough to make a streak
            if (runny) variant = 2;                       // the streaky texture for run trails

            // A splat on an object with a rigidbody becomes a child of the hit collider so it
            // moves with that object; other splats stay under the persistent root, and the world
            // pose is kept either way.
            var parent = hit.collider.attachedRigidbody != null ? hit.collider.transform : _root;
            t.SetParent(parent, true);
            t.gameObject.SetActive(true);
            _poolRenderers[slot].sharedMaterial = _splatMats[variant];
            // The 4 mm lift along the normal keeps the quad in front of the surface it lies on.
            t.position = hit.point + normal * 0.004f;

            var up = slide > 0.05f ? along.normalized : Vector3.ProjectOnPlane(Random.onUnitSphere, normal).normalized;
            // The random in-plane direction can come out near zero; world up projected on the
            // surface then serves, and on a level surface that is zero too, leaving world forward.
            if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
            if (up.sqrMagnitude < 0.01f) up = Vector3.forward;
            // The built-in quad shows its front toward local -Z, so aiming forward into the
            // surface leaves the front facing out, with the splat's height along up.
            t.rotation = Quaternion.LookRotation(-normal, up);

            // A runny trail grows longer the stronger the slide is; otherwise the splat keeps its shape.
            float stretch = runny ? Mathf.Lerp(1.6f, 3f, slide) : 1f;
            var pScale = t.parent != null ? t.parent.lossyScale : Vector3.one;
            // Dividing by the parent's world x scale keeps the splat near its intended size under
            // a scaled parent; the 0.0001 floor avoids a division by zero.
            float inv = 1f / Mathf.Max(Mathf.Abs(pScale.x), 0.0001f);
            // For example, size 0.1 with slide 0.8 is runny with stretch 2.72, giving 0.06 by
            // 0.272 under an unscaled parent.
            t.localScale = new Vector3(size * (runny ? 0.6f : 1f), size * stretch, 1f) * inv;
        }

        /// <summary>
        /// Casts along a line and keeps the nearest solid hit: skips triggers, the Ignore Raycast layer,
        /// ragdoll body-part colliders (layer 12) and the player's own rig.
        /// </summary>
        private static bool CastSurface(Vector3 origin, Vector3 dir, float dist, out RaycastHit best)
        {
            best = default;
            if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(12);
            // Hits beyond the 12 that fit the buffer are lost, and the hits are not sorted by
            // distance, so the loop below tracks the nearest itself.
            int n = Physics.RaycastNonAlloc(origin, dir, _hits, dist, ~4, QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool found = false;
            var player = BoneLib.Player.RigManager;
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                var col = h.collider;
                // The collider test also treats destroyed colliders as missing, and hits no nearer
                // than the current best are skipped before the costlier checks.
                if (!col || h.distance >= bestDist) continue;
                if (col.gameObject.layer == 12) continue;                                 // ragdoll parts
                if (player != null && col.GetComponentInParent<RigManager>() == player) continue;
                bestDist = h.distance; best = h; found = true;
            }
            return found;
        }

        private static ParticleSystem MakeParticles(string name, int max, ParticleSystem.MinMaxCurve life,
            ParticleSystem.MinMaxCurve size, float gravity, ParticleSystem.MinMaxGradient color,
            Texture2D tex, bool stretch)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared right after creation, and emission is disabled
            // below, so particles appear only through the Emit calls in Hit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = life;
            main.startSize = size;
            // Start speed is zero because Hit sets each particle's velocity through its emit
            // parameters.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            main.startColor = color;
            var emission = ps.emission;
            emission.enabled = false;

            var r = go.GetComponent<ParticleSystemRenderer>();
            // Particles use queue 3050, above the splats' 3040, so they are drawn after the
            // splats.
            r.sharedMaterial = Unlit(tex, 3050);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            if (stretch)
            {
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.035f;
                r.lengthScale = 1.2f;
            }
            return ps;
        }

        private static Material Unlit(Texture2D tex, int queue)
        {
            // Uses the first shader of the three that is found; DontUnloadUnusedAsset keeps the
            // material from being freed by unused-asset unloads while pooled objects still use it.
            var m = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit")) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.renderQueue = queue;
            // Only properties that the chosen shader declares are set, since the three fallbacks
            // name their texture differently.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            return m;
        }

        private static Texture2D Dot(int size, float hardness)
        {
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // d is 0 at the centre and 1 at the inscribed circle. Alpha stays full inside
                    // radius hardness and falls to 0 at d = 1. With size 16 and hardness 0.9, a
                    // pixel at d = 0.95 gets alpha 0.5, which is 127. The 0.05 floor keeps the
                    // divisor positive.
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float a = Mathf.Clamp01((1f - d) / Mathf.Max(1f - hardness, 0.05f));
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            return Upload(px, size);
        }

        /// <summary>
        /// An irregular blood splatter: a ragged blob with a wavy edge and, for some variants, a scatter
        /// of droplets around it. Procedural and seeded per variant.
        /// variant 2 = a streaky run (tall, thin, tapering trail); 0/1 = the round splatter; 3 = a small print.
        /// </summary>
        private static Texture2D SplatTexture(int size, int variant)
        {
            var px = new Color32[size * size];
            float c = (size - 1) * 0.5f;
            // The fixed seed makes each variant's texture identical on every build. Rand is a
            // linear congruential step whose top 24 bits, divided by 2^24, give a value in [0, 1).
            // Every draw depends on those before it, so adding a draw shifts all later shapes.
            uint seed = (uint)(9000 + variant * 7919);
            float Rand() { seed = seed * 1664525u + 1013904223u; return (seed >> 8) / 16777216f; }

            // angular harmonics shared by all variants: amplitude and phase, with per-harmonic falloff.
            const int harmonics = 8;
            var amp = new float[harmonics];
            var phase = new float[harmonics];
            for (int k = 0; k < harmonics; k++)
            {
                // Higher harmonics get smaller amplitudes; for k = 7 the divisor is 5.2.
                amp[k] = (0.05f + Rand() * 0.07f) / (1f + k * 0.6f);
                phase[k] = Rand() * Mathf.PI * 2f;
            }
            // Only variants 1 and 2 get droplets (18 and 10); variants 0 and 3 keep a plain edge.
            int rivulets = variant == 2 ? 10 : variant == 1 ? 18 : 0;
            var rivs = new Vector3[rivulets];    // (dir.x, dir.y, radius)
            for (int i = 0; i < rivulets; i++)
            {
                float a = Rand() * Mathf.PI * 2f;
                float reach = 0.55f + Rand() * 0.4f;
                // Streak droplets sit in a narrow column 0.62 to 0.95 past the centre, beyond the
                // strip's pointed end; the others lie on a ring 0.55 to 0.95 from the centre.
                var dir = variant == 2
                    ? new Vector2((Rand() - 0.5f) * 0.2f, 0.62f + Rand() * 0.33f)
                    : new Vector2(Mathf.Cos(a) * reach, Mathf.Sin(a) * reach);
                rivs[i] = new Vector3(dir.x, dir.y, 0.025f + Rand() * (variant == 2 ? 0.05f : 0.06f));
            }

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - c) / c, ny = (y - c) / c;
                    float fill;
                    if (variant == 2)
                    {
                        // streak: a ragged round head with a gently swaying strip tapering to a point.
                        float py2 = ny + 0.35f;
                        float ang = Mathf.Atan2(py2, nx);
                        float body = 0.38f + 0.04f * Mathf.Sin(ang * 3f + phase[0])
                                           + 0.025f * Mathf.Sin(ang * 7f + phase[1]);   // ragged edge
                        // The head of the streak is centred at ny = -0.35.
                        float round = Mathf.Sqrt(nx * nx + py2 * py2) / body;            // <=1 inside
                        float t = Mathf.InverseLerp(-0.35f, 0.6f, ny);
                        float width = Mathf.Lerp(0.30f, 0.015f, Mathf.Sqrt(t));          // taper to a point
                        float sway = 0.02f * Mathf.Sin(ny * 9f + phase[2]);
                        // Outside the strip's span, 9 keeps the strip term far outside, so only
                        // the head counts there.
                        float strip = (ny > -0.35f && ny < 0.6f) ? Mathf.Abs(nx - sway) / width : 9f;
                        // Taking the smaller term counts a pixel inside if it lies in either the
                        // head or the strip; the factor 5 softens the edge over 0.2 of a unit.
                        fill = Mathf.Clamp01((1f - Mathf.Min(round, strip)) * 5f);
                    }
                    else
                    {
                        float r = Mathf.Sqrt(nx * nx + ny * ny);
                        float ang = Mathf.Atan2(ny, nx);
                        float dn = variant == 3 ? 0.42f : variant == 1 ? 0.36f : 0.6f;
                        for (int k = 0; k < harmonics; k++) dn += amp[k] * Mathf.Sin(ang * (k + 2) + phase[k]);
                        if (variant == 1)          // stronger lobes: more big splash rivulets
                            dn += 0.18f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(ang * 3f + phase[3])
                                                               * Mathf.Sin(ang * 5f + phase[4])), 6f);
                        // Alpha rises from 0 to full over 1/12 of the normalised radius: with dn
                        // 0.6 and r 0.55, fill is 0.6.
                        fill = Mathf.Clamp01((dn - r) * 12f);
                    }

                    // rivulets: round droplets placed around the core (or above it, for runs)
                    for (int i = 0; i < rivulets; i++)
                    {
                        float dist = Mathf.Sqrt((nx - rivs[i].x) * (nx - rivs[i].x) + (ny - rivs[i].y) * (ny - rivs[i].y));
                        // The factor 60 gives droplets sharp edges, and taking the maximum means
                        // droplets only add coverage.
                        fill = Mathf.Max(fill, Mathf.Clamp01((rivs[i].z - dist) * 60f));
                    }

                    // colour: brighter towards the centre, with a little grain
                    float dc = Mathf.Sqrt(nx * nx + ny * ny);
                    float dark = Mathf.Clamp01(1f - dc * 1.3f);
                    float grain = Mathf.PerlinNoise(x * 0.09f + variant * 3f, y * 0.09f);
                    float val = Mathf.Lerp(70f, 140f, dark * 0.7f + grain * 0.3f);
                    // Red runs from 70 at the rim to 140 at the centre, with green and blue at 4%
                    // of it; alpha tops out at 240, so no texel is fully opaque.
                    px[y * size + x] = new Color32((byte)val, (byte)(val * 0.04f), (byte)(val * 0.04f), (byte)(fill * 240));
                }
            return Upload(px, size);
        }

        private static Texture2D Upload(Color32[] px, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontUnloadUnusedAsset };
            tex.SetPixels32(px, 0);
            // Apply builds the mip levels from the base level and makes the texture unreadable,
            // which frees its CPU copy, so it cannot be edited afterwards.
            tex.Apply(true, true);
            return tex;
        }

        internal static void Clear()
        {
            // Before EnsureBuilt has run there is nothing to clear.
            if (_pool == null) return;
            // Splats are only hidden, not reparented, so one under an object stays its child until
            // its slot is reused.
            foreach (var p in _pool) if (p != null) p.gameObject.SetActive(false);
            if (_drops != null) _drops.Clear();
            if (_mist != null) _mist.Clear();
        }
    }
}
