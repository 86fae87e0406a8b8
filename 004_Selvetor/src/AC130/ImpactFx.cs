using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace AC130
{
    /// <summary>
    /// Ground-strike effects: the struck surface's own impact spawnable, spawned scaled up, plus
    /// soft smoke puffs rising off the surface. Missing surface data or a missing smoke texture
    /// only skips that part; a failed debris spawn leaves just the smoke.
    /// </summary>
    internal static class ImpactFx
    {
        private static readonly List<Puff> _puffs = new List<Puff>();
        // Neutral smoke colour, used when the surface gives no usable tint.
        private static readonly Color SmokeGrey = new Color(0.62f, 0.6f, 0.57f);

        /// <summary>Surface struck by one impact: debris, then smoke.</summary>
        internal static void Hit(RaycastHit hit)
        {
            // A zero normal (degenerate hit) would make LookRotation and the smoke offsets
            // meaningless, so anything shorter than about 0.7 falls back to straight up.
            var normal = hit.normal.sqrMagnitude > 0.5f ? hit.normal : Vector3.up;
            SurfaceData surface = null;
            // Surface lookup is best-effort: any failure leaves surface null, which skips debris
            // and gives grey smoke.
            try { surface = SurfaceOf(hit.collider); } catch { }
            try { Debris(surface, hit.point, normal); }
            catch (Exception ex) { if (!_debrisWarned) { _debrisWarned = true; AC130Mod.Log.Warning("Impact debris: " + ex.Message); } }
            // Smoke starts 0.15 m off the surface along the normal so the quads don't clip into
            // it.
            Smoke(hit.point + normal * 0.15f, normal, DustColor(surface));
        }

        // Surface material of the struck collider: ImpactProperties (cached SurfaceData / the
        // surfaceData field, else its SurfaceDataCard), then MarrowSettings' default card.
        private static SurfaceData SurfaceOf(Collider col)
        {
            ImpactProperties ip = null;
            if (col != null)
            {
                // The cache lookup may throw; the direct component and then the rigidbody's
                // component are the fallbacks.
                try { ip = ImpactProperties.Cache.Get(col.gameObject); } catch { /* optional */ }
                if (ip == null) ip = col.GetComponent<ImpactProperties>();
                if (ip == null && col.attachedRigidbody != null)
                    ip = col.attachedRigidbody.GetComponent<ImpactProperties>();
            }
            SurfaceData surface = null;
            if (ip != null)
            {
                try { surface = ip._cachedSurfaceData; } catch { /* optional IL2CPP cache field */ }
                if (surface == null) { try { surface = ip.surfaceData; } catch { } }
            }
            if (surface != null) return surface;

            // Reached both when no ImpactProperties was found and when it gave no surface; then
            // its card, else the game's default card.
            DataCardReference<SurfaceDataCard> card = ip != null ? ip.SurfaceDataCard : null;
            if (card == null || card.DataCard == null)
            {
                var settings = MarrowGame.marrowSettings;
                card = settings != null ? settings.DefaultSurfaceDataCard : null;
            }
            var asset = card != null && card.DataCard != null ? card.DataCard.SurfaceData : null;
            return asset != null ? asset.Asset : null;
        }

        // -- debris: the surface's own impact spawnable, scaled up ---------------------------

        // Crate spawns are async: each child's particle scaling mode is switched to follow the
        // hierarchy while the spawn is scaled, then put back when it is released.
        private const float DebrisScale = 3f;
        /// <summary>
        /// Keyed by the native object pointer, so a pooled object that is spawned again overwrites
        /// its own entry rather than adding one.
        /// </summary>
        private static readonly Dictionary<nint, List<(ParticleSystem ps, ParticleSystemScalingMode mode)>> _scaled
            = new Dictionary<nint, List<(ParticleSystem, ParticleSystemScalingMode)>>();

        private static void Debris(SurfaceData surface, Vector3 at, Vector3 normal)
        {
            Spawnable sp = surface != null ? surface.impactEffectSpawnable : null;
            // No spawnable or an invalid crate reference means no debris, and the smoke still
            // plays.
            if (sp == null || sp.crateRef == null || !sp.crateRef.IsValid()) return;
            // The last two callbacks run on spawn and on release; the release callback must undo
            // the scale because pooled objects are reused.
            HelperMethods.SpawnCrate(sp.crateRef, at, Quaternion.LookRotation(normal),
                Vector3.one * DebrisScale, true, OnDebris, OffDebris);
        }

        // Remember every particle child's scaling mode and switch it to Hierarchy.
        private static void OnDebris(GameObject go)
        {
            if (go == null) return;
            try
            {
                var saved = new List<(ParticleSystem, ParticleSystemScalingMode)>();
                // Inactive children are included so systems that are enabled later also follow the
                // 3x scale.
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    var main = ps.main;
                    saved.Add((ps, main.scalingMode));
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // Stored only after every child was switched; if anything throws, nothing is
                // stored and release restores nothing.
                _scaled[go.Pointer] = saved;
            }
            catch { /* optional */ }
        }

        // Reset the scale and restore every child's saved scaling mode.
        private static void OffDebris(GameObject go)
        {
            if (go == null) return;
            try
            {
                // Pooled spawns keep their transform, so the 3x scale must be reset before the
                // next reuse.
                go.transform.localScale = Vector3.one;
                if (_scaled.TryGetValue(go.Pointer, out var saved))
                    foreach (var (ps, mode) in saved)
                        if (ps != null) { var main = ps.main; main.scalingMode = mode; }
            }
            catch { /* optional */ }
            // Outside the try so the entry is dropped even when restoring throws.
            _scaled.Remove(go.Pointer);
        }

        // Smoke tint: blend toward the surface's own particle tint when it is visible and not
        // near-black.
        private static Color DustColor(SurfaceData surface)
        {
            var tint = SmokeGrey;
            try
            {
                if (surface != null)
                {
                    var c = surface.ParicleColorTint;
                    // Tints that are nearly transparent or near-black are ignored; otherwise the
                    // colour moves 45% toward the tint, e.g. a pure red tint gives r 0.79, g 0.33,
                    // b 0.31.
                    if (c.a > 0.05f && c.maxColorComponent > 0.15f)
                        tint = Color.Lerp(SmokeGrey, new Color(c.r, c.g, c.b), 0.45f);
                }
            }
            catch { /* unreadable tint → neutral grey */ }
            return tint;
        }

        /// <summary>
        /// Debris failures are logged once per session so repeated strikes don't flood the log.
        /// </summary>
        private static bool _debrisWarned;

        // -- smoke: two soft billboard puffs per hit, alpha-faded ---------------------------

        private class Puff
        {
            public GameObject Go;
            public Transform T;
            public MeshRenderer R;
            public Vector3 Vel;
            public Color Tint;
            public float Age, Life, Size0, Size1, Roll, Spin, Alpha;
            public bool On;
        }

        private static void Smoke(Vector3 at, Vector3 normal, Color tint)
        {
            if (!EnsureMaterial()) return;
            for (int i = 0; i < 2; i++)
            {
                var p = NextPuff();
                // Null only while no pooled puff has a live object and the pool is full.
                if (p == null) return;
                var side = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, normal) * 0.35f;
                // The second puff starts 0.35 m further out along the normal than the first, so
                // the two stack instead of overlapping.
                p.T.position = at + side + normal * (0.2f + 0.35f * i);
                p.Vel = normal * UnityEngine.Random.Range(0.6f, 1.2f) + Vector3.up * UnityEngine.Random.Range(0.5f, 1.0f) + side * 0.8f;
                p.Size0 = UnityEngine.Random.Range(1.0f, 1.6f);
                // The end size is 2.6 to 3.4 times the start size, e.g. 1.2 grows to about 3.6.
                p.Size1 = p.Size0 * UnityEngine.Random.Range(2.6f, 3.4f);
                p.Life = UnityEngine.Random.Range(2.6f, 4.0f);
                p.Roll = UnityEngine.Random.Range(0f, 360f);
                p.Spin = UnityEngine.Random.Range(-25f, 25f);
                p.Alpha = UnityEngine.Random.Range(0.55f, 0.8f);
                p.Tint = tint;
                p.Age = 0f;
                p.On = true;
                p.T.localScale = Vector3.one * p.Size0;
                // Painted at zero age before activation, so the first frame shows alpha 0 and
                // doesn't flash.
                Paint(p, 0f);
                p.Go.SetActive(true);
            }
        }

        private static int _lastFrame = -1;

        internal static void Update(float dt)
        {
            // Both AC-130 and helicopter modules call this; only the first call in a frame advances.
            if (_puffs.Count == 0 || Time.frameCount == _lastFrame) return;
            _lastFrame = Time.frameCount;
            // Billboards face the viewer (the gunner's view camera when there is one, else the head).
            Transform cam = Gunner.ViewCamera ?? BoneLib.Player.Head;
            var face = cam != null ? cam.position : Vector3.zero;
            // Frame-rate independent damping: velocity loses about 70% per second whatever dt is.
            float drag = Mathf.Exp(-1.2f * dt);
            for (int i = 0; i < _puffs.Count; i++)
            {
                var p = _puffs[i];
                if (!p.On) continue;
                // The quad may be destroyed by a scene unload; such a puff is retired and later
                // skipped by NextPuff.
                if (p.Go == null) { p.On = false; continue; }
                p.Age += dt;
                float k = p.Age / p.Life;
                if (k >= 1f) { p.On = false; p.Go.SetActive(false); continue; }
                p.Vel = p.Vel * drag + Vector3.up * (0.35f * dt);   // lingering rise, not a rocket
                p.T.position += p.Vel * dt;
                // Ease-out growth: the curve 1-(1-k)^2 is at 0.75 at half life, so puffs bloom
                // fast, then slow down.
                p.T.localScale = Vector3.one * Mathf.Lerp(p.Size0, p.Size1, 1f - (1f - k) * (1f - k));
                var dir = p.T.position - face;
                // Skipped when the viewer is within 1 cm, where LookRotation has no usable
                // direction.
                if (dir.sqrMagnitude > 1e-4f)
                    p.T.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0, 0, p.Roll + p.Spin * p.Age);
                Paint(p, k);
            }
        }

        private static void Paint(Puff p, float k)
        {
            // Fade in fast, then an ease-out fade to zero.
            float a = p.Alpha * Mathf.Clamp01(k / 0.08f) * Mathf.Pow(1f - k, 1.6f);
            // A property block per renderer lets every puff share one material and still carry its
            // own colour and alpha.
            _mpb.SetColor(_colorId, new Color(p.Tint.r, p.Tint.g, p.Tint.b, a));
            p.R.SetPropertyBlock(_mpb);
        }

        // A free puff, else a new one up to MaxPuffs, else the one closest to its end.
        private static Puff NextPuff()
        {
            Puff oldest = null;
            foreach (var p in _puffs)
            {
                if (p.Go == null) continue;
                // The first idle puff wins; a live one is recycled only when the pool is full.
                if (!p.On) return p;
                if (oldest == null || p.Age / p.Life > oldest.Age / oldest.Life) oldest = p;
            }
            if (_puffs.Count < MaxPuffs)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                go.name = "AC130_Smoke";
                // The quad's collider would otherwise block raycasts and physics.
                var col = go.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
                var r = go.GetComponent<MeshRenderer>();
                r.sharedMaterial = _mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                go.SetActive(false);
                var p = new Puff { Go = go, T = go.transform, R = r };
                _puffs.Add(p);
                return p;
            }
            // Taking the puff with the highest age fraction visibly restarts the smoke that has
            // faded most.
            return oldest;
        }

        // -- material: embedded smoke texture on a built-in UI/sprite shader ------------------

        private const int MaxPuffs = 60;
        private static Material _mat;
        private static MaterialPropertyBlock _mpb;
        private static int _colorId;
        private static bool _texFailed;

        private static bool EnsureMaterial()
        {
            if (_mat != null) return true;
            // A failed load is not retried, so a missing texture warns once and never spawns
            // quads.
            if (_texFailed) return false;
            try
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "AC130_Smoke", wrapMode = TextureWrapMode.Clamp };
                ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(Resource("Smoke.png")), true);
                // Kept loaded even while no material references it between strikes.
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var sh = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
                // Queue 3010 draws after ordinary transparent geometry (3000).
                _mat = new Material(sh) { name = "AC130_Smoke", renderQueue = 3010, hideFlags = HideFlags.DontUnloadUnusedAsset };
                _mat.mainTexture = tex;
                if (_mat.HasProperty("_Color")) _mat.SetColor("_Color", Color.white);
                _mpb = new MaterialPropertyBlock();
                // Must match the name set on the material so the per-puff block overrides its
                // colour.
                _colorId = Shader.PropertyToID("_Color");
                return true;
            }
            catch (Exception x) { _texFailed = true; AC130Mod.Log.Warning("Impact smoke unavailable: " + x.Message); return false; }
        }

        private static byte[] Resource(string name)
        {
            // Embedded resource names carry the root namespace as a prefix, e.g.
            // "AC130.Smoke.png".
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AC130." + name)
                           ?? throw new Exception("missing embedded " + name))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        internal static void Clear()
        {
            foreach (var p in _puffs)
                if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
            _puffs.Clear();
            // Pending release callbacks then find no saved modes and only reset the scale.
            _scaled.Clear();
        }
    }
}
