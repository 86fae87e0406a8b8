using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace NightVision
{
    internal static class Intensifier
    {
        private const int MaxLayers = 6;             // the Blend build draws this many doubling layers at most
        private const int MaxLayersVignette = 3;     // and the vignette build this many

        private const float EyeRelief = 0.06f;      // nearest the layers sit to the eye, cam coords
        private const float WantedLevel = 0.5f;     // the light level the picture is brought up to
        private const float MinGain = 1.25f;        // never render the picture at less than what it was
        private const float AutoMaxGain = 32f;      // brightest the picture may be when the place is almost black
        private const float FixedGain = 8f;         // the gain there is no reading of the light by
        private const float FloodGain = 1.6f;       // the gain Pitch Black uses
        private const float BlackBelow = 0.004f;    // under this, Pitch Black brings the even light up
        private const float BlackUntil = 0.01f;     // and takes it off when it is up to here; the gap is the dead band
        private const float MeasureEvery = 0.25f;
        private const float GainSpeed = 1.5f;       // how fast the gain follows the light, in log units per second
        private const int NoiseSize = 64;
        private const int TubeSize = 256;
        private const float NoiseTiles = 40f;       // the quad is UV'd higher than 1, so the grain repeats across the whole layer
        private const float GrainShake = 0.01f;     // the layer is always larger than the view, so this much never shows a gap
        private const float TubeClear = 0.32f;      // clear inside this much of half the picture's width
        private const float TubeBlack = 0.47f;      // out on the quad's edge
        private const string QuadName = "IxvaVel_NightVision";

        private enum Kind
        {
            None,
            Blend,       // a URP unlit shader blended over the view, with its grain
            GameVignette // the shader the rig's own vignette draws with
        }

        private class Layer
        {
            public GameObject Go;
            public Transform T;
            public Renderer R;
            public Material Mat;
        }

        private static readonly Color Tint = new Color(0.30f, 1.00f, 0.45f);
        private static Kind _kind = Kind.None;
        private static Shader _shader;                  // null if there is no usable multiply shader
        private static GameObject _holder;
        private static readonly Layer[] _layers = new Layer[MaxLayers];
        private static readonly Material[] _layerMats = new Material[MaxLayers];
        private static Layer _tint;
        private static Material _tintMat;
        private static Material _tubeMat;               // the Vignette build's dark tube
        private static Material _plainMat;              // what the picture is tinted with when the multiply shader is not there at all
        private static Mesh _quad;
        private static Mesh _grainQuad;
        private static Texture2D _noise;                // speckles in the picture, Blend build only
        private static Texture2D _tubeTex;
        private static int _count;
        private static float _distance;                 // cam coords
        private static float _gain = 1f;
        private static float _level = -1f;              // what the place is lit at, -1 until read
        private static float _firstShade = -1f;         // the brightness the first layer last showed, what skipping a repaint checks against
        private static float _nextMeasure;
        private static float _nextFind;
        private static bool _shown;
        private static bool _flooded;                   // even light is laid over the pitch-black level
        private static bool _reportedNone;
        private static bool _noProbes;                  // reading the light probes failed here, so the gain stays fixed
        private static bool _noFlood;                   // changing the map's light failed here
        private static bool? _grainOn;

        // A new map: the lightmaps that were taken over belonged to the old one.
        internal static void OnLevelLoaded()
        {
            // The flags are cleared first, so Hide doesn't try to restore lightmaps from the old
            // map after Forget has dropped them.
            _flooded = false;
            _shown = false;
            Flood.Forget();
        }

        internal static void Apply(bool on, float maxGain)
        {
            if (!on) { Hide(); return; }
            if (!Ensure()) return;          // no head camera yet

            // The first showing after a hide forces a reading and an instant gain, instead of
            // easing up from the old value.
            bool first = !_shown;
            _shown = true;
            // The holder is switched on only when it is off.
            if (!_holder.activeSelf) _holder.SetActive(true);
            bool changed = first;
            if (first || Time.unscaledTime >= _nextMeasure)
            {
                _nextMeasure = Time.unscaledTime + MeasureEvery;

                if (!_noProbes)
                    try { Measure(); }
                    catch (Exception e)
                    {
                        // Once reading fails it is never tried again on this run, and the level
                        // goes back to unread, so WantedGain falls back to FixedGain.
                        _noProbes = true;       // a fixed gain from here on
                        _level = -1f;
                        NightVisionMod.Log.Warning($"Night vision can't read the light here (fixed brightness): {e.Message}");
                    }

                if (!_noFlood)
                    try { if (UpdateFlood()) changed = true; }
                    catch (Exception e)
                    {
                        // Never tried again once it fails. The flag is cleared so Hide does not
                        // try to restore what was never swapped.
                        _noFlood = true;
                        _flooded = false;
                        NightVisionMod.Log.Warning($"Night vision can't change the map's light: {e.Message}");
                    }
            }

            if (_kind != Kind.None)
            {
                float want = WantedGain(maxGain);
                // A changed flood state or a first showing jumps straight to the new gain.
                // Otherwise the gain moves in log space at GainSpeed per second: at 1.5, going
                // from x2 to x8 (ln 4, about 1.39) takes about 0.9 s.
                _gain = changed
                    ? want // a change, not a small reading: it lands at once
                    : Mathf.Exp(Mathf.MoveTowards(Mathf.Log(_gain), Mathf.Log(want),
                        GainSpeed * Time.unscaledDeltaTime)); // as your eyes adapt
                SetGain(_gain);
                ShakeGrain();
            }
            if (first)
                Report();
        }

        private static void Hide()
        {
            if (!_shown) return;
            _shown = false;
            if (_holder != null) _holder.SetActive(false);
            if (_flooded) { _flooded = false; Flood.Set(false); }   // also when the map's light couldn't be found again, so nothing is left behind
        }

        private static void Report()
        {
            string kind = _shader != null ? _shader.name : "nothing (no multiply shader found)";
            NightVisionMod.Log.Msg($"Night vision on: brightening with {kind}, light here {_level:0.0000}, gain x{_gain:0.0}"
                + (_flooded ? ", even light on (pitch black here)" : ""));
        }

        // Measured at the head, from the light probes around it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Measure()
        {
            SphericalHarmonicsL2 sh = default;
            LightProbes.GetInterpolatedProbe(_holder.transform.position, _tint?.R, out sh);
            // Takes the ambient term of each colour channel with luma weights 0.3/0.59/0.11. It is
            // kept at zero or above, because -1 means unread.
            _level = Mathf.Max(0f,
                0.3f * sh[0, 0] + 0.59f * sh[1, 0] + 0.11f * sh[2, 0]);
        }

        // Wanted light over measured light, capped. Brightness scales what that came to, and the max setting
        // is the ceiling.
        private static float WantedGain(float maxGain)
        {
            float bright = Mathf.Clamp(NightVisionMod.Brightness.Value, 0.25f, 3f);
            float need;
            if (_flooded)
                need = FloodGain;
            else if (NightVisionMod.AutoGain.Value && _level >= 0f)
                need = Mathf.Min(WantedLevel / Mathf.Max(_level, 0.0005f), AutoMaxGain);
            else
                need = FixedGain;       // auto gain is off, or there is no reading of the light
            // Brightness is clamped to 0.25..3. The final gain is never below MinGain and never
            // above the caller's maxGain.
            return Mathf.Clamp(need * bright, MinGain, maxGain);
        }

        // Decided from the measured light, with a little room either way so it does not flicker on the edge.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool UpdateFlood()
        {
            // With no shader to brighten the picture, the even light is all there is, so it stays on.
            bool want = _kind == Kind.None
                || (NightVisionMod.PitchBlack.Value && _level >= 0f && _level < (_flooded ? BlackUntil : BlackBelow));
            if (want == _flooded)
            {
                // A level can hand over lightmaps after the flood came on, so while on it keeps
                // taking over new ones, throttled inside Refresh.
                if (_flooded) Flood.Refresh();   // takes over lightmaps that were put in since
                return false;
            }

            bool now = Flood.Set(want);
            // Set returns what really happened. If no lightmap was taken over, the state stays off
            // and nothing is logged, so the next reading tries again.
            if (now == _flooded) return false;   // nothing could be taken over, so it is tried again when asked, silently

            _flooded = now;
            NightVisionMod.Log.Msg($"Night vision: light here {_level:0.0000}, even light {(now ? "on (pitch black)" : "off")}");
            return true;
        }

        // The picture is brought up in doublings: each layer doubles what is behind it, and the first one's
        // brightness is set in between so the total lands on the gain. So the cost is one layer per stop.
        private static void SetGain(float gain)
        {
            // Kept between 1 and 2^_count, the most the built layers can reach; 6 layers top out
            // at x64 and 3 layers at x8.
            gain = Mathf.Clamp(gain, 1f, 1 << _count);
            // One layer per stop, rounded up. Gain 1 needs no layer and gain 2 needs one. Layers
            // at or past the count are switched off below.
            int need = Mathf.Clamp(Mathf.CeilToInt(Mathf.Log(gain, 2f)), 0, _count);
            for (int i = 0; i < _count; i++)
            {
                Layer l = _layers[i];
                if (l?.Go == null) continue;
                bool on = i < need;
                if (l.Go.activeSelf != on) l.Go.SetActive(on);
            }
            if (need == 0) return;

            // Picks the first layer's colour so the doublings add up to the gain. Gain 12 gives
            // need 4; three layers double to x8, and 12/8 = 1.5 is left over. The blend doubles
            // the colour, so 1.5 * 0.5 = 0.75 is set, in linear terms before Shade.
            float set = Shade(gain / (1 << need - 1) * 0.5f);     // what is left over after the other layers' doublings
            // Skips setting the colour when the change is too small to see, so the material is not
            // written each frame.
            if (Mathf.Abs(set - _firstShade) < 0.002f) return;    // already showing this
            _firstShade = set;
            SetColor(_layers[0].Mat, new Color(set, set, set, 1f));
        }

        // Moves the grain layer a little every frame, so the speckle does not stand still.
        private static void ShakeGrain()
        {
            Layer first = _layers[0];
            // Only the Blend build has grain. It waits until a first layer exists.
            if (_kind != Kind.Blend || first?.T == null) return;
            bool on = NightVisionMod.Grain.Value;
            if (on != _grainOn)
            {
                _grainOn = on;
                // The texture is switched only when the setting changes. White under the doubling
                // blend leaves the layer a plain doubling.
                first.Mat.SetTexture("_BaseMap", on ? (Texture)_noise : Texture2D.whiteTexture);
                if (!on) first.T.localPosition = new Vector3(0, 0, _distance);   // the standing-still placement, for when switched straight off
            }
            if (!on) return;         // already stood still above; don't touch an off layer
            first.T.localPosition = new Vector3(
                UnityEngine.Random.Range(-GrainShake, GrainShake),
                UnityEngine.Random.Range(-GrainShake, GrainShake),
                _distance);
        }

        // Built against the head camera once, and again if it has gone; looked for at most once a second.
        private static bool Ensure()
        {
            if (_holder != null) return true;
            if (Time.unscaledTime < _nextFind) return false;
            _nextFind = Time.unscaledTime + 1f;

            Camera cam = FindHeadCamera();
            if (cam == null) return false;      // rig not in the scene yet

            PickShader();
            Build(cam);
            return true;
        }

        // An enabled eye camera on the rig that draws to the screen; else the main camera, else any such
        // camera on the rig.
        private static Camera FindHeadCamera()
        {
            Camera fallback = null;
            RigManager rig = Player.RigManager;
            if (rig != null)
                foreach (Camera c in rig.GetComponentsInChildren<Camera>(false))
                {
                    if (c == null || !c.enabled || c.targetTexture != null) continue;
                    // An eye camera is taken at once. Other cameras that draw to the screen are
                    // kept only as the fallback.
                    if (c.stereoTargetEye != StereoTargetEyeMask.None) return c;    // one of the two head eyes
                    fallback ??= c;
                }
            // Prefers Camera.main over the rig's own non-eye camera.
            return Camera.main ?? fallback;
        }

        // What there is to brighten the view with: a URP unlit shader blended over the view first, the rig's
        // vignette shader next, and else nothing, which leaves only the even light.
        private static void PickShader()
        {
            foreach (string name in new[]
            {
                "Universal Render Pipeline/Particles/Unlit (Particles)",
                "Universal Render Pipeline/Particles/Unlit",
                "Universal Render Pipeline/Unlit",
            })
            {
                Shader s = Shader.Find(name);
                if (s != null) { _shader = s; _kind = Kind.Blend; return; }
            }

            _shader = Shader.Find("SLZ/Vignette");
            if (_shader == null)
                try { _shader = RigVignetteShader(); }
                catch (Exception e)
                {
                    NightVisionMod.Log.Warning($"Night vision: no vignette on the rig: {e.Message}");
                }
            _kind = _shader != null ? Kind.GameVignette : Kind.None;
            // Reports a missing shader once per run, not on each rebuild.
            if (_kind != Kind.None || _reportedNone) return;
            _reportedNone = true;
            // With no shader, the gain is not applied and UpdateFlood keeps the even light on.
            Selvetor.Diagnostics.Report("Night Vision", "No shader that can brighten the view was found; only the even light works in this map.");
        }

        // The shader on the rig's own vignette renderer.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Shader RigVignetteShader()
        {
            RigManager rig = Player.RigManager;
            Player_Health health = rig != null && rig.health != null ? rig.health.TryCast<Player_Health>() : null;
            SkinnedMeshRenderer r = health != null ? health.vigRend : null;
            return r != null && r.sharedMaterial != null ? r.sharedMaterial.shader : null;
        }

        // Holder -> layer quads in front of the eye, sized to cover the view at this range. The tint goes last.
        private static void Build(Camera cam)
        {
            // A fresh hierarchy: the shown state, last shade and grain state are reset, so the
            // next Apply sets them all again.
            _shown = false;
            _firstShade = -1f;
            _grainOn = null;
            _tint = null;       // belongs to the hierarchy being replaced
            _holder = new GameObject(QuadName);
            _holder.transform.SetParent(cam.transform, false);

            // Kept at least 1.5 times the near clip plane, so the layers are never clipped away.
            _distance = Mathf.Max(EyeRelief, cam.nearClipPlane * 1.5f);
            // Wide enough to cover the view at that range, plus a margin. At 0.06 that is (0.3 +
            // 0.03) * 2 = 0.66, far more than GrainShake moves it.
            float size = (_distance * 5f + 0.03f) * 2f;

            if (_quad == null) _quad = NewQuad(QuadName + "_Quad", 1f);

            if (_kind == Kind.None)
            {
                if (_plainMat == null) _plainMat = PlainTint();
                MakeLayer(_quad, _plainMat, size);
                return;
            }

            if (_grainQuad == null) _grainQuad = NewQuad(QuadName + "_Grain", NoiseTiles);   // its own quad, so the other layers keep unrepeated UVs

            _count = _kind == Kind.Blend ? MaxLayers : MaxLayersVignette;
            for (int i = 0; i < _count; i++)
            {
                Material mat = Multiply(ref _layerMats[i], 4000);
                SetColor(mat, Color.white);
                // Only the first Blend layer uses the tiled grain quad, and only the first layer's
                // shade is set. The other layers stay white, an exact doubling.
                _layers[i] = MakeLayer(i == 0 && _kind == Kind.Blend ? _grainQuad : _quad, mat, size);
                _layers[i].Go.SetActive(false);
            }
            if (_kind == Kind.Blend && _noise == null) _noise = NoiseTexture();

            Material tintSrc = Multiply(ref _tintMat, 4001);
            if (_kind == Kind.Blend)
            {
                if (_tubeTex == null) _tubeTex = TubeTexture();
                tintSrc.SetTexture("_BaseMap", _tubeTex);
                SetColor(tintSrc, Color.white);
            }
            else
            {
                // The vignette path has no tube texture. So the tint is half the colour, which the
                // doubling brings back to the full tint, and a separate black tube layer draws
                // under it.
                SetColor(tintSrc, new Color(Shade(Tint.r * 0.5f), Shade(Tint.g * 0.5f), Shade(Tint.b * 0.5f), 1f));
                Material tube = Multiply(ref _tubeMat, 4002);
                SetColor(tube, Color.black);
                tube.SetFloat("_Brighten", 0f);
                tube.SetFloat("_Inner", 0.12f);
                tube.SetFloat("_Outter", 0.30f);
                MakeLayer(_quad, tube, size);
            }
            _tint = MakeLayer(_quad, tintSrc, size);
        }

        private static Layer MakeLayer(Mesh mesh, Material mat, float size)
        {
            GameObject go = new GameObject(QuadName + "_Layer");
            go.transform.SetParent(_holder.transform, false);
            go.transform.localPosition = new Vector3(0, 0, _distance);
            go.transform.localScale = new Vector3(size, size, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return new Layer { Go = go, T = go.transform, R = mr, Mat = mat };
        }

        // Colour times the view behind the surface. Made again only when the shader has changed.
        private static Material Multiply(ref Material mat, int queue)
        {
            // Reuses a material across rebuilds while the shader is the same one. A material on
            // another shader is destroyed first, since these are kept from unloading.
            if (mat != null && mat.shader == _shader) return mat;   // still good after a rebuild of the eye
            if (mat != null) UnityEngine.Object.Destroy(mat);

            mat = new Material(_shader) { name = QuadName, hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = queue };
            if (_kind == Kind.Blend)
            {
                // dst*src*2: mid grey leaves the view as it is and white doubles it.
                mat.SetFloat("_SrcBlend", (float)BlendMode.DstColor);
                mat.SetFloat("_DstBlend", (float)BlendMode.SrcColor);
                mat.SetFloat("_ZWrite", 0f);
                mat.SetFloat("_Cull", 0f);
                // _Surface and the transparent keyword together make the URP shader draw as
                // transparent, with the blend above taking effect.
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }
            else
            {
                // The game's own vignette shader, with its eyes open and brightening.
                mat.SetFloat("_ShutEyes", 0f);
                mat.SetFloat("_Brighten", 1f);
                mat.SetFloat("_Inner", 2f);
                mat.SetFloat("_Outter", 3f);
            }
            return mat;
        }

        // URP calls its colour _BaseColor, the vignette shader _Color.
        private static void SetColor(Material mat, Color c)
        {
            mat.SetColor(_kind == Kind.Blend ? "_BaseColor" : "_Color", c);
        }

        private static bool? _linear;

        // A linear value as the sRGB-encoded one the colour has to be given as, on a linear target; on a gamma
        // target it is left as it is. When the colour space can't be read, it is taken to be linear.
        internal static float Shade(float v)
        {
            if (!_linear.HasValue)
            {
                // The result is cached for the run. If the colour space can't be read, it is taken
                // as linear.
                try { _linear = IsLinear(); }
                catch { _linear = true; }
            }
            if (_linear == false) return v;
            // The standard sRGB encoding: linear below 0.0031308, a 1/2.4 power curve above it.
            // For example, 0.5 becomes about 0.735.
            return v <= 0.0031308f ? v * 12.92f : 1.055f * Mathf.Pow(v, 1f / 2.4f) - 0.055f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsLinear() => QualitySettings.activeColorSpace == ColorSpace.Linear;

        private static Material PlainTint()
        {
            Shader s = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            var m = new Material(s) { name = QuadName, hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 4000 };
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.15f, 1f, 0.30f, 0.2f));
            return m;
        }

        // A unit quad facing the eye, its UVs running from 0 to tiles.
        private static Mesh NewQuad(string name, float tiles)
        {
            Mesh m = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
            };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(tiles, tiles),
                new Vector2(tiles, 0f), new Vector2(0f, tiles),
            };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Two triangles made from the diagonal, wound to face the camera looking down +z.
            // Backface culling is also switched off on the Blend materials.
            m.triangles = new[] { 0, 1, 2, 1, 0, 3 };
            m.RecalculateBounds();
            return m;
        }

        // Near-white with a speckle on it: each texel darkens the view by up to 16%.
        private static Texture2D NoiseTexture()
        {
            var rnd = new System.Random(4211);
            var px = new Color32[NoiseSize * NoiseSize];
            for (int i = 0; i < px.Length; i++)
            {
                double d = rnd.NextDouble();
                // Squaring the random value keeps most texels near white and only a few dark, down
                // to 84% at most.
                byte v = (byte)(255f * Shade(1f - 0.16f * (float)(d * d)));
                px[i] = new Color32(v, v, v, 255);
            }
            return Bake(NoiseSize, px, TextureWrapMode.Repeat);
        }

        // Half the tint inside TubeClear, which the doubling blend turns into the tint itself, easing to
        // black at TubeBlack and beyond.
        private static Texture2D TubeTexture()
        {
            var px = new Color32[TubeSize * TubeSize];
            for (int y = 0; y < TubeSize; y++)
                for (int x = 0; x < TubeSize; x++)
                {
                    float dx = (x + 0.5f) / TubeSize * 2f - 1f, dy = (y + 0.5f) / TubeSize * 2f - 1f;
                    // The distance from the centre in half-widths is mapped onto 0..1 between
                    // TubeClear and TubeBlack, then smoothstepped and inverted, so the centre gets
                    // the full half-tint and the edge gets black.
                    float f = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - TubeClear) / (TubeBlack - TubeClear));
                    f = 1f - f * f * (3f - 2f * f);
                    px[y * TubeSize + x] = new Color32(
                        (byte)(255f * Shade(0.5f * Tint.r * f)),
                        (byte)(255f * Shade(0.5f * Tint.g * f) + 0.5f),
                        (byte)(255f * Shade(0.5f * Tint.b * f)),
                        255);
                }
            return Bake(TubeSize, px, TextureWrapMode.Clamp);
        }

        static Texture2D Bake(int size, Color32[] px, TextureWrapMode wrap)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = wrap, hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.SetPixels32(px);
            // The pixel copy is released after upload, so the texture can't be read or written
            // from script afterwards.
            t.Apply(false, true);
            return t;
        }
    }
}
