/*
 * Draws muzzle flashes and glows around nearby scene lights as camera-facing quads that share one
 * additive material, built from a procedural radial texture. Build lazily creates a persistent
 * root, the material, a property block and a fixed ring of flash quads, and OnGunFired reuses the
 * next slot in that ring. Update, called each frame with the frame time, ages and fades flashes
 * and rescans lights at most every half second. It then places, sizes and tints each tracked glow,
 * and drops glows whose light or quad is gone.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuestGraphics;

/// <summary>
/// Light FX that do not rely on bloom: muzzle flashes and point-light glows drawn from procedural soft-glow
/// texture quads on an unlit additive material rendered above the opaque queue. No scene lights are ever added.
/// </summary>
internal static class GlowFx
{
    /// <summary>
    /// Ring size, so at most 16 flashes show at once; a 17th shot takes over the oldest slot.
    /// </summary>
    private const int FlashPool = 16;
    /// <summary>
    /// Once 32 glows are tracked, new lights are skipped until destroyed ones are dropped.
    /// </summary>
    private const int MaxLightGlows = 32;
    /// <summary>
    /// Lights farther than this are not picked up, and a tracked glow's brightness fades linearly
    /// to zero at this distance.
    /// </summary>
    private const float LightRange = 45f;

    private static Transform _root;
    private static Material _mat;
    private static MaterialPropertyBlock _mpb;
    private static int _nextFlash;
    /// <summary>
    /// Time.time before which ScanLights is not run again.
    /// </summary>
    private static float _nextScan;
    private static bool _built;

    internal static bool Enabled;
    internal static float Intensity = 1f;
    internal static bool MuzzleFlashes = true;
    internal static bool Lights = true;

    private class Flash
    {
        public Transform T;
        public MeshRenderer R;
        public float Age, Life;
        public float Size;
        public Color Color;
    }

    private static readonly Flash[] _flashes = new Flash[FlashPool];

    private class LightGlow
    {
        public Light Light;
        public Transform T;
        public MeshRenderer R;
    }

    private static readonly List<LightGlow> _lights = new();

    private static void Build()
    {
        // If the root was destroyed, everything is built again; old glows then have null quads and
        // Update removes them.
        if (_built && _root != null)
            return;

        _built = true;
        var go = new GameObject("QuestGraphics_Glow");
        Object.DontDestroyOnLoad(go);
        _root = go.transform;
        // The material must exist before Quad runs, because each quad is given _mat.
        _mat = MakeAdditive(GlowTexture(64));
        _mpb = new MaterialPropertyBlock();

        for (var i = 0; i < FlashPool; i++)
        {
            var (t, r) = Quad("Flash");
            _flashes[i] = new Flash { T = t, R = r, Life = 1f, Age = 1f };
        }
    }

    /// <summary>Shows a short muzzle flash at the gun's fire point.</summary>
    internal static void OnGunFired(Gun gun)
    {
        if (!Enabled || !MuzzleFlashes || gun == null || gun.firePointTransform == null)
            return;

        Build();
        var flash = _flashes[_nextFlash];
        // Wraps around, e.g. slot 15 is followed by slot 0.
        _nextFlash = (_nextFlash + 1) % FlashPool;

        var mz = gun.firePointTransform;
        // Places the flash 0.06 units ahead of the fire point along its forward axis.
        flash.T.position = mz.position + mz.forward * 0.06f;
        flash.Age = 0f;
        flash.Life = 0.075f;
        flash.Size = UnityEngine.Random.Range(0.45f, 0.65f);
        flash.Color = new Color(1f, UnityEngine.Random.Range(0.72f, 0.85f), 0.45f, 1f);
        flash.T.gameObject.SetActive(true);
    }

    internal static void Update(float dt)
    {
        if (!Enabled)
        {
            if (_built)
                HideAll();
            return;
        }

        Build();
        // Uses the main camera if there is one, and otherwise the player's head.
        var cam = Camera.main != null ? Camera.main.transform : BoneLib.Player.Head;
        if (cam == null)
            return;
        var camPos = cam.position;
        var camRot = cam.rotation;

        foreach (var flash in _flashes)
        {
            if (!flash.T.gameObject.activeSelf)
                continue;

            flash.Age += dt;
            if (flash.Age >= flash.Life)
            {
                flash.T.gameObject.SetActive(false);
                continue;
            }

            // k falls from 1 to 0 over the flash's life, so the scale shrinks from 1.2×Size to
            // 0.8×Size. Halfway through its 0.075 s life, k is 0.5 and the scale is 1.0×Size.
            var k = 1f - flash.Age / flash.Life;
            flash.T.rotation = camRot;
            flash.T.localScale = Vector3.one * (flash.Size * (0.8f + 0.4f * k));
            Tint(flash.R, flash.Color * (k * Intensity));
        }

        if (Lights && Time.time >= _nextScan)
        {
            _nextScan = Time.time + 0.5f;
            ScanLights(camPos);
        }

        // Walks backwards so RemoveAt does not skip the next entry.
        for (var i = _lights.Count - 1; i >= 0; i--)
        {
            var g = _lights[i];
            if (g.Light == null || g.T == null)
            {
                if (g.T != null)
                    Object.Destroy(g.T.gameObject);
                _lights.RemoveAt(i);
                continue;
            }

            // Turning Lights off hides glows but keeps them tracked.
            var on = Lights && g.Light.isActiveAndEnabled && g.Light.intensity > 0.05f;
            g.T.gameObject.SetActive(on);
            if (!on)
                continue;

            var p = g.Light.transform.position;
            var dist = Vector3.Distance(camPos, p);
            g.T.position = p;
            g.T.rotation = camRot;
            // soft glow whose size scales with the light's intensity and range
            var size = Mathf.Clamp(g.Light.intensity * Mathf.Sqrt(Mathf.Max(g.Light.range, 1f)) * 0.08f, 0.15f, 1.4f);
            g.T.localScale = Vector3.one * size;
            // At 9 units the fade is 1 − 9/45 = 0.8.
            var fade = Mathf.Clamp01(1f - (dist / LightRange));
            Tint(g.R, g.Light.color * (0.55f * fade * Intensity));
        }
    }

    private static void ScanLights(Vector3 camPos)
    {
        foreach (var l in Object.FindObjectsOfType<Light>())
        {
            // Directional, dim and baked lights get no glow.
            if (l == null || l.type == LightType.Directional)
                continue;
            if (!l.isActiveAndEnabled || l.intensity < 0.2f)
                continue;
            if (l.bakingOutput.lightmapBakeType == LightmapBakeType.Baked)
                continue;
            // Compares squared distances, so no square root is needed.
            if ((l.transform.position - camPos).sqrMagnitude > LightRange * LightRange)
                continue;

            var known = false;
            foreach (var g in _lights)
            {
                if (g.Light == l)
                {
                    known = true;
                    break;
                }
            }

            // This only adds glows. A tracked light that moves out of range stays in the list, and
            // fade takes it to zero.
            if (known || _lights.Count >= MaxLightGlows)
                continue;

            var (t, r) = Quad("LightGlow");
            _lights.Add(new LightGlow { Light = l, T = t, R = r });
        }
    }

    internal static void HideAll()
    {
        // Nothing has been built yet, so there is nothing to hide.
        if (_root == null)
            return;
        foreach (var f in _flashes)
            if (f?.T != null)
                f.T.gameObject.SetActive(false);
        foreach (var g in _lights)
            if (g.T != null)
                g.T.gameObject.SetActive(false);
    }

    /// <summary>Drops all tracked light glows and destroys their quads.</summary>
    internal static void ClearLevel()
    {
        foreach (var g in _lights)
            if (g.T != null)
                Object.Destroy(g.T.gameObject);
        _lights.Clear();
    }

    private static void Tint(MeshRenderer r, Color c)
    {
        // the alpha carries the brightness, so the tint colour holds the intensity
        c.a = Mathf.Clamp01(Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
        // Sets all three colour names, so whichever fallback shader was found reads the one it
        // uses.
        _mpb.SetColor("_Color", c);
        _mpb.SetColor("_TintColor", c);
        _mpb.SetColor("_BaseColor", c);
        r.SetPropertyBlock(_mpb);
    }

    private static (Transform, MeshRenderer) Quad(string name)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        // The collider is removed so the glow quads take no part in physics.
        Object.Destroy(go.GetComponent<Collider>());
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = _mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Passing false keeps the quad's local pose, which puts it at the root's origin until it
        // is placed.
        go.transform.SetParent(_root, false);
        // Quads start hidden and are shown only by OnGunFired or Update.
        go.SetActive(false);
        return (go.transform, r);
    }

    private static Material MakeAdditive(Texture2D tex)
    {
        // Tries each shader name in order and keeps the first one found.
        Shader sh = null;
        foreach (var n in new[]
                 {
                     "Legacy Shaders/Particles/Additive",
                     "Mobile/Particles/Additive",
                     "Particles/Additive",
                     "UI/Default",
                     "Sprites/Default"
                 })
        {
            sh = Shader.Find(n);
            if (sh != null)
                break;
        }

        // Queue 3100 is past Unity's transparent queue (3000), so glows draw after opaque and
        // transparent geometry. The hide flag keeps the material through unused-asset unloads.
        var m = new Material(sh) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 3100 };
        if (m.HasProperty("_MainTex"))
            m.SetTexture("_MainTex", tex);
        if (m.HasProperty("_BaseMap"))
            m.SetTexture("_BaseMap", tex);
        return m;
    }

    private static Texture2D GlowTexture(int size)
    {
        var px = new Color32[size * size];
        // Centre of the grid, 31.5 for a size of 64.
        var c = (size - 1) * 0.5f;
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // Normalised distance from the centre: 0 at the middle and 1 at the edge midpoints.
            // Corners go past 1 and clamp to zero.
            var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
            var a = Mathf.Clamp01(1f - d);
            // Shapes the falloff curve; a linear value of 0.5 becomes 0.25 × 0.8 = 0.2.
            a = a * a * (0.6f + 0.4f * a); // bright core with a soft falloff
            var b = (byte)(a * 255f);
            // Grey and alpha carry the same value.
            px[y * size + x] = new Color32(b, b, b, b);
        }

        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tex.SetPixels32(px, 0);
        // Builds mipmaps and then marks the texture non-readable, freeing its CPU-side pixel copy.
        tex.Apply(true, true);
        return tex;
    }
}
