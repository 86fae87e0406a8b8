/*
 * Reads user graphics choices from MelonPreferences and pushes them onto the URP pipeline asset,
 * QualitySettings, a global post-processing Volume it creates, the player rig's cameras, and the
 * GlowFx and BlobShadows helpers. Apply is the central path, reached from level load, from menu
 * edits through Custom or ApplyPreset, and from the frame-rate watcher in OnUpdate. The game's own
 * values are captured once by SaveOriginals before the first write, so that choosing Off can put
 * them back. OnUpdate keeps an averaged frame time and, while it stays above the refresh-rate
 * target, raises _perfStep, which Apply reads to turn features down one at a time. Each step that
 * throws is recorded in _status through Try and listed in the notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Selvetor;
using Object = UnityEngine.Object;

namespace QuestGraphics
{
    public class QuestGraphicsMod : SelvetorModule
    {
        /// <summary>
        /// Assigned in OnInitializeMelon; Try and OnUpdate write their warnings through it.
        /// </summary>
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _prefs;

        // preferences
        private static MelonPreferences_Entry<string> PresetPref,
            ToneMapPref,
            MsaaPref;

        private static MelonPreferences_Entry<bool> BloomOn, ColorOn, VignetteOn, ShadowsOn, FullTextures, Aniso, Hdr, AutoPerf;
        private static MelonPreferences_Entry<float> BloomIntensity, ShadowDistance, RenderScale, LodBias,
            Saturation, Contrast;
        private static MelonPreferences_Entry<int> FfrLevel;
        private static MelonPreferences_Entry<string> GlowPref;
        private static MelonPreferences_Entry<float> GlowIntensity, BlobDarkness;
        private static MelonPreferences_Entry<bool> GlowMuzzle, GlowLights, BlobOn;

        // runtime
        private static float _nextCameraApply;

        // original state
        private static bool _saved;
        /// <summary>
        /// Game values captured by SaveOriginals; every Off branch in Apply and ApplyShadows
        /// restores from these rather than from defaults.
        /// </summary>
        private static float _origScale, _origShadowDist, _origLod;
        private static int _origMsaa, _origCascades, _origTexLimit;
        private static bool _origHdr, _origMainShadows, _origSoft;
        private static AnisotropicFiltering _origAniso;

        // post-processing volume
        private static GameObject _volumeGo;
        private static Volume _volume;
        private static VolumeProfile _profile;
        private static Bloom _bloom;
        private static Tonemapping _tonemap;
        private static ColorAdjustments _color;
        private static Vignette _vignette;
        /// <summary>
        /// Null until the first ApplyPost probes for post shaders and renderer data, then fixed at
        /// true or false for the session; GlowMode.Auto reads it.
        /// </summary>
        private static bool? _postSupported;
        /// <summary>
        /// Probe result text built in ApplyPost and shown in Apply's notification.
        /// </summary>
        private static string _diag = "";

        // performance
        private static float _avgFrame = 1f / 72f;
        /// <summary>
        /// Seconds per frame; 1/72 is about 0.0139 s and is used until UpdateTarget reads the
        /// headset refresh rate.
        /// </summary>
        private static float _targetFrame = 1f / 72f;
        /// <summary>
        /// Seconds spent continuously above the slow threshold; any frame at or under it resets
        /// this to zero.
        /// </summary>
        private static float _slowTime;
        /// <summary>
        /// Degradation level 0 to 4: at 1 or more, sun shadows are off; at 2, render scale is
        /// capped at 1; at 3, bloom is off; at 4, MSAA becomes X2 and the watcher stops. It is
        /// reset on level load, on preset choice and on toggling auto performance.
        /// </summary>
        private static int _perfStep;
        /// <summary>
        /// Names of features that could not be applied, cleared at the start of each Apply.
        /// </summary>
        private static readonly List<string> _status = new();
        /// <summary>
        /// Stays false until an Apply gets past the Off check; while false, Off leaves the game
        /// completely untouched, and after it is set, Off actively restores the saved originals.
        /// </summary>
        private static bool _appliedOnce;

        public override string Name => "Quest Graphics+";

        /// <summary>
        /// A stored name that does not parse as a Preset falls back to Off.
        /// </summary>
        private static Preset CurrentPreset => Parse(PresetPref.Value, Preset.Off);

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("QuestGraphics");
            PresetPref = _prefs.CreateEntry("PresetV2", nameof(Preset.Off), "Graphics preset (Off = game default)");
            BloomOn = _prefs.CreateEntry("Bloom", true, "Bloom");
            BloomIntensity = _prefs.CreateEntry("BloomIntensity", 0.35f, "Bloom intensity");
            ToneMapPref = _prefs.CreateEntry("Tonemapping", nameof(ToneMap.Neutral), "Tonemapping");
            ColorOn = _prefs.CreateEntry("ColorGrading", true, "Color grading");
            Saturation = _prefs.CreateEntry("Saturation", 8f, "Saturation boost");
            Contrast = _prefs.CreateEntry("Contrast", 8f, "Contrast boost");
            VignetteOn = _prefs.CreateEntry("Vignette", false, "Vignette");
            ShadowsOn = _prefs.CreateEntry("Shadows", false, "Realtime sun shadows");
            ShadowDistance = _prefs.CreateEntry("ShadowDistance", 18f, "Shadow distance (m)");
            MsaaPref = _prefs.CreateEntry("MSAA", nameof(Msaa.X4), "Anti-aliasing");
            RenderScale = _prefs.CreateEntry("RenderScale", 1.0f, "Render scale");
            LodBias = _prefs.CreateEntry("LodBias", 1.5f, "LOD distance");
            FullTextures = _prefs.CreateEntry("FullResTexturesV2", false, "Full resolution textures (uses a lot more memory on Quest)");
            Aniso = _prefs.CreateEntry("Anisotropic", true, "Anisotropic filtering");
            Hdr = _prefs.CreateEntry("HDR", false, "HDR (expensive on Quest)");
            FfrLevel = _prefs.CreateEntry("FFR", 2, "Fixed foveated rendering level (0-3)");
            AutoPerf = _prefs.CreateEntry("AutoPerformance", true, "Lower settings automatically if frames drop");
            GlowPref = _prefs.CreateEntry("Glow", nameof(GlowMode.On), "Glow sprites (fake bloom) on flashes and lights");
            GlowIntensity = _prefs.CreateEntry("GlowIntensity", 1.0f, "Glow intensity");
            GlowMuzzle = _prefs.CreateEntry("GlowMuzzle", true, "Glow on muzzle flashes");
            GlowLights = _prefs.CreateEntry("GlowLights", true, "Glow on lights");
            BlobOn = _prefs.CreateEntry("BlobShadows2", false, "Soft contact shadows (fake, off by default)");
            BlobDarkness = _prefs.CreateEntry("BlobDarkness", 0.55f, "Contact shadow darkness");

            // A stored bloom intensity equal to 0.35 or 0.3 is rewritten to 0.6 at every start;
            // any other value is kept as the user left it.
            if (Mathf.Approximately(BloomIntensity.Value, 0.35f) || Mathf.Approximately(BloomIntensity.Value, 0.3f))
                BloomIntensity.Value = 0.6f;

            // Each level load clears the degradation level and the helpers' per-level state, then
            // re-applies everything, so a slowdown in one level does not carry settings into the
            // next.
            Hooking.OnLevelLoaded += _ =>
            {
                _perfStep = 0;
                GlowFx.ClearLevel();
                BlobShadows.ClearLevel();
                Apply();
            };
            Hooking.OnPostFireGun += g =>
            {
                // Any exception from the glow code is swallowed so it does not propagate into the
                // gun-fire callback.
                try
                {
                    GlowFx.OnGunFired(g);
                }
                catch
                {
                }
            };
            // Camera settings are pushed again after an avatar switch, but only while a preset
            // other than Off is active.
            Hooking.OnSwitchAvatarPostfix += _ =>
            {
                if (CurrentPreset != Preset.Off)
                    ApplyCamera();
            };
        }

        /// <summary>
        /// The menu reads the preference entries for its initial values, so it is built after
        /// OnInitializeMelon has created them.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            CreateMenu();
        }

        // ---------------- apply

        private static void Apply(bool notify = false)
        {
            _status.Clear();
            var preset = CurrentPreset;

            // With Off and nothing applied yet, only the helpers are disabled; no originals are
            // captured and nothing on the asset is written.
            if (preset == Preset.Off && !_appliedOnce)
            {
                // never touched: leave the game alone, just clean up overlays
                GlowFx.Enabled = false;
                BlobShadows.Enabled = false;
                _status.Add("Off (game's own settings)");
                return;
            }

            _appliedOnce = true;
            var asset = UniversalRenderPipeline.asset;
            // Without a URP asset nothing is captured or written; only the status line is
            // recorded.
            if (asset == null)
            {
                _status.Add("No URP asset found");
                return;
            }

            // Must run before any write so the captured values are the game's own; after the first
            // call it does nothing.
            SaveOriginals(asset);
            var off = preset == Preset.Off;

            // ---- quality tier ----
            Try("Anti-aliasing", () =>
                asset.msaaSampleCount = off
                    ? _origMsaa
                    : (int)Parse(MsaaPref.Value, Msaa.X4));

            // Example: RenderScale 1.25 gives 1.25 at step 0 but min(1.25, 1) = 1.0 at step 2 or
            // higher; the clamp turns 2.0 into 1.6 and 0.3 into 0.5.
            Try("Render scale", () =>
                asset.renderScale = off
                    ? _origScale
                    : Mathf.Clamp(_perfStep >= 2
                        ? Mathf.Min(RenderScale.Value, 1f)
                        : RenderScale.Value, 0.5f, 1.6f));

            Try("HDR", () => asset.m_SupportsHDR = off ? _origHdr : Hdr.Value);

            Try("LOD", () => QualitySettings.lodBias = off ? _origLod : LodBias.Value);

            // A limit of 0 means the full-resolution mip; with the option off, the game's captured
            // limit is kept.
            Try("Textures", () =>
                QualitySettings.masterTextureLimit = off
                    ? _origTexLimit
                    : FullTextures.Value ? 0 : _origTexLimit);

            Try("Anisotropic", () =>
                QualitySettings.anisotropicFiltering = off
                    ? _origAniso
                    : Aniso.Value ? AnisotropicFiltering.Enable : _origAniso);

            // SetFoveation clamps the level to 0..3 and records "FFR" in the status on Android
            // when the Oculus property cannot be found.
            Try("FFR", () => SetFoveation(FfrLevel.Value));

            // ---- shadows ----
            ApplyShadows(asset, !off && ShadowsOn.Value && _perfStep < 1);

            // ---- post ----
            ApplyPost(!off);

            // ---- camera settings ----
            ApplyCamera();

            // ---- performance target ----
            UpdateTarget();

            // ---- glow / blobs ----
            var mode = Parse(GlowPref.Value, GlowMode.On);
            // On enables glow whenever a preset is active; Auto enables it only when real
            // post-processing is not confirmed (null or false). ApplyPost runs earlier in this
            // method, so the probe has normally already set _postSupported.
            GlowFx.Enabled = !off && (mode == GlowMode.On || (mode == GlowMode.Auto && _postSupported != true));
            GlowFx.Intensity = GlowIntensity.Value;
            GlowFx.MuzzleFlashes = GlowMuzzle.Value;
            GlowFx.Lights = GlowLights.Value;

            // Contact shadows depend only on their own toggle and on a preset being active, not on
            // the degradation level.
            BlobShadows.Enabled = !off && BlobOn.Value;
            BlobShadows.Darkness = BlobDarkness.Value;

            if (notify)
            {
                // The preset shown is re-read here, while _diag holds the last post-processing
                // probe result.
                var msg = $"Preset: {CurrentPreset}\n{_diag}\n" +
                          $"Glow: {(GlowFx.Enabled ? "on" : "off")}   Contact shadows: {(BlobShadows.Enabled ? "on" : "off")}";
                if (_status.Count > 0) msg += "\nNot available: " + string.Join(", ", _status);
                Notify(msg);
            }
        }

        /// <summary>
        /// Captures the state once per session; later calls return immediately, so values the mod
        /// has already written are never mistaken for originals.
        /// </summary>
        private static void SaveOriginals(UniversalRenderPipelineAsset asset)
        {
            if (_saved) return;
            _saved = true;
            _origScale = asset.renderScale;
            _origMsaa = asset.msaaSampleCount;
            _origHdr = asset.m_SupportsHDR;
            _origShadowDist = asset.m_ShadowDistance;
            _origCascades = asset.m_ShadowCascadeCount;
            _origMainShadows = asset.m_MainLightShadowsSupported;
            _origSoft = asset.m_SoftShadowsSupported;
            _origLod = QualitySettings.lodBias;
            _origTexLimit = QualitySettings.masterTextureLimit;
            _origAniso = QualitySettings.anisotropicFiltering;
        }

        /// <summary>
        /// When on is false, the four captured shadow settings are written back; otherwise the
        /// asset gets cheap settings and the brightest sun is switched to hard shadows.
        /// </summary>
        private static void ApplyShadows(UniversalRenderPipelineAsset asset, bool on)
        {
            Try("Shadows", () =>
            {
                if (!on)
                {
                    asset.m_MainLightShadowsSupported = _origMainShadows;
                    asset.m_ShadowDistance = _origShadowDist;
                    asset.m_ShadowCascadeCount = _origCascades;
                    asset.m_SoftShadowsSupported = _origSoft;
                    return;
                }

                // A single cascade, no soft shadows and a 1024 map keep the shadow cost low; the
                // distance comes from the preference in metres.
                asset.m_MainLightShadowsSupported = true;
                asset.m_MainLightShadowmapResolution = UnityEngine.Rendering.Universal.ShadowResolution._1024;
                asset.m_ShadowDistance = ShadowDistance.Value;
                asset.m_ShadowCascadeCount = 1;
                asset.m_SoftShadowsSupported = false;

                // Picks the active directional light with the highest intensity; on a tie, the
                // first one found is kept.
                Light sun = null;
                foreach (var light in Object.FindObjectsOfType<Light>())
                {
                    if (light == null || !light.isActiveAndEnabled || light.type != LightType.Directional)
                        continue;
                    if (sun == null || light.intensity > sun.intensity)
                        sun = light;
                }

                if (sun == null)
                {
                    _status.Add("Shadows (no sun light in this level)");
                    return;
                }

                // A fully baked sun casts no realtime shadows, so the level is left as it is and
                // the reason is recorded.
                if (sun.bakingOutput.lightmapBakeType == LightmapBakeType.Baked)
                {
                    _status.Add("Shadows (this level's sun is baked)");
                    return;
                }

                sun.shadows = LightShadows.Hard;
                sun.shadowStrength = 0.75f;
            });
        }

        /// <summary>
        /// on comes from Apply (true unless Off) and is forced false when the probe finds
        /// post-processing unavailable.
        /// </summary>
        private static void ApplyPost(bool on)
        {
            Try("Bloom & color", () =>
            {
                // Probes only once: both hidden URP post shaders must exist and the renderer must
                // carry post data.
                if (_postSupported == null)
                {
                    var shaders = Shader.Find("Hidden/Universal Render Pipeline/UberPost") != null
                        && Shader.Find("Hidden/Universal Render Pipeline/Bloom") != null;
                    var data = HasPostData();
                    _postSupported = shaders && data;
                    _diag = "Real bloom: " + (_postSupported == true ? "available" : $"not in this build ({(!shaders ? "no post shaders" : "renderer has no post data")}) - using Glow");
                }
                // With no support, all overrides below become inactive and the volume object is
                // hidden, while glow in Auto mode takes over.
                if (_postSupported == false) on = false;
                EnsureVolume();
                var bloomOn = on && BloomOn.Value && _perfStep < 3;
                var mode = Parse(ToneMapPref.Value, ToneMap.Neutral);

                // overrides are sticky on the volume: everything is set explicitly both ways
                _bloom.active = bloomOn;
                // Every parameter is written on each call, whatever the active flags, so a later
                // enable uses current values.
                Set(_bloom.intensity, BloomIntensity.Value);
                // Threshold 1.0 with HDR and 0.75 without, so that in LDR, where values top out at
                // 1, some brightness still passes the threshold.
                Set(_bloom.threshold, Hdr.Value ? 1.0f : 0.75f);
                Set(_bloom.scatter, 0.72f);
                _bloom.highQualityFiltering.value = false;
                _bloom.highQualityFiltering.overrideState = true;
                // Skipping two downsample iterations and disabling high-quality filtering both
                // reduce bloom cost.
                _bloom.skipIterations.value = 2;
                _bloom.skipIterations.overrideState = true;

                _tonemap.active = on && mode != ToneMap.None;
                // Only ACES maps to ACES; Neutral and None both map to Neutral, and None is
                // handled by the active flag above.
                _tonemap.mode.value = mode == ToneMap.ACES ? TonemappingMode.ACES : TonemappingMode.Neutral;
                _tonemap.mode.overrideState = true;

                _color.active = on && ColorOn.Value;
                Set(_color.saturation, Saturation.Value);
                Set(_color.contrast, Contrast.Value);
                // Exposure is nudged by 0.25 with ACES and by 0.05 otherwise.
                Set(_color.postExposure, mode == ToneMap.ACES ? 0.25f : 0.05f);

                _vignette.active = on && VignetteOn.Value;
                Set(_vignette.intensity, 0.20f);
                Set(_vignette.smoothness, 0.45f);

                // The object is active only if at least one effect is on; ApplyCamera reads
                // activeSelf to decide whether to enable camera post-processing.
                _volumeGo.SetActive(on && (bloomOn || _tonemap.active || _color.active || _vignette.active));
            });
        }

        /// <summary>
        /// URP volumes blend only parameters whose overrideState is true, so each Set overload
        /// marks the override along with the value.
        /// </summary>
        private static void Set(ClampedFloatParameter p, float v)
        {
            p.value = v;
            p.overrideState = true;
        }

        private static void Set(MinFloatParameter p, float v)
        {
            p.value = v;
            p.overrideState = true;
        }

        private static void Set(FloatParameter p, float v)
        {
            p.value = v;
            p.overrideState = true;
        }

        /// <summary>
        /// Created lazily once and kept across scene loads by DontDestroyOnLoad. Layer 0 matches
        /// the bit that ApplyCamera adds to each camera's volume mask, and priority 1000 places it
        /// above lower-priority global volumes.
        /// </summary>
        private static void EnsureVolume()
        {
            if (_volumeGo != null) return;
            _volumeGo = new GameObject("QuestGraphics_Volume");
            Object.DontDestroyOnLoad(_volumeGo);
            _volumeGo.layer = 0;

            _volume = _volumeGo.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.priority = 1000;
            _volume.weight = 1f;

            // Il2Cpp types are created through Il2CppType and Cast; the hide flag keeps the
            // runtime profile from being unloaded as an unused asset.
            _profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
            _profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Components are added with overrides off; ApplyPost then marks each parameter it
            // sets.
            _bloom = _profile.Add(Il2CppType.Of<Bloom>(), false).Cast<Bloom>();
            _tonemap = _profile.Add(Il2CppType.Of<Tonemapping>(), false).Cast<Tonemapping>();
            _color = _profile.Add(Il2CppType.Of<ColorAdjustments>(), false).Cast<ColorAdjustments>();
            _vignette = _profile.Add(Il2CppType.Of<Vignette>(), false).Cast<Vignette>();
            _volume.sharedProfile = _profile;
        }

        /// <summary>
        /// Touches only the rig's active cameras. It can enable post-processing and shadows but
        /// never disables them, and it always turns off camera-level anti-aliasing so only the
        /// asset's MSAA applies.
        /// </summary>
        private static void ApplyCamera()
        {
            Try("Camera", () =>
            {
                var rig = Player.RigManager;
                if (rig == null)
                    return;
                // Post-processing is switched on only if a preset is active and the volume object
                // is currently shown.
                var on = CurrentPreset != Preset.Off && _volumeGo != null && _volumeGo.activeSelf;
                foreach (var cam in rig.GetComponentsInChildren<Camera>(false))
                {
                    // Cameras rendering into textures are skipped, leaving only on-screen cameras.
                    if (cam == null || cam.targetTexture != null)
                        continue;
                    var data = cam.GetComponent<UniversalAdditionalCameraData>();
                    if (data == null)
                        data = cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
                    if (on)
                        data.renderPostProcessing = true;
                    // The OR keeps shadows on when the camera already had them, even if the
                    // preference is off.
                    data.renderShadows = ShadowsOn.Value || data.renderShadows;
                    // Bit 0 is the layer the mod's volume object sits on.
                    data.volumeLayerMask |= 1 << 0;
                    data.antialiasing = AntialiasingMode.None;
                }
            });
        }

        /// <summary>
        /// Returns whether post data is attached for either renderer data type. If neither cast
        /// matches or the access throws, it returns true, and support then rests on the shader
        /// check alone.
        /// </summary>
        private static bool HasPostData()
        {
            try
            {
                var rd = UniversalRenderPipeline.asset?.scriptableRendererData;
                if (rd == null) return false;
                var u = rd.TryCast<UniversalRendererData>();
                if (u != null) return u.postProcessData != null;
                var f = rd.TryCast<ForwardRendererData>();
                if (f != null) return f.postProcessData != null;
            }
            catch
            {
            }
            return true;
        }

        // FFR is a plugin type: call it by reflection
        private static void SetFoveation(int level)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Unity.XR.Oculus")
                ?.GetType("Unity.XR.Oculus.Utils");
            var prop = type?.GetProperty("foveatedRenderingLevel",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (prop == null)
            {
                if (HelperMethods.IsAndroid())
                    _status.Add("FFR");
                return;
            }

            prop.SetValue(null, Mathf.Clamp(level, 0, 3));
        }

        // ---------------- runtime

        public override void OnUpdate()
        {
            // Helper updates and the camera refresh run first and log on failure, so the
            // frame-rate watcher below still runs after an exception.
            try
            {
                GlowFx.Update(Time.deltaTime);
                BlobShadows.Update();

                // re-assert camera settings now and then
                if (CurrentPreset != Preset.Off && Time.unscaledTime >= _nextCameraApply)
                {
                    // Unscaled time keeps the five-second interval independent of the game's time
                    // scale.
                    _nextCameraApply = Time.unscaledTime + 5f;
                    ApplyCamera();
                }
            }
            catch (Exception e)
            {
                Log.Warning("Graphics update failed: " + e.Message);
            }

            // The watcher stops at step 4, since no further step exists.
            if (!AutoPerf.Value || CurrentPreset == Preset.Off || _perfStep >= 4) return;

            var dt = Time.unscaledDeltaTime;
            // Zero-length frames and hitches over 0.25 s, such as loads, are ignored so one spike
            // cannot trigger a step.
            if (dt <= 0 || dt > 0.25f) return;

            // Moving average with 5% weight: an average of 0.0139 with a 0.020 s frame becomes
            // 0.0139 + 0.05 × 0.0061 ≈ 0.01421.
            _avgFrame = Mathf.Lerp(_avgFrame, dt, 0.05f);
            // The threshold is 12% over target; at 72 Hz, 0.01389 × 1.12 ≈ 0.01556 s, roughly 64
            // fps.
            _slowTime = _avgFrame > _targetFrame * 1.12f ? _slowTime + dt : 0f;
            // Three seconds spent continuously over the threshold are needed before one step is
            // taken.
            if (_slowTime < 3f) return;

            _slowTime = 0f;
            _perfStep++;
            var what = _perfStep switch
            {
                1 => "shadows",
                2 => "render scale",
                3 => "bloom",
                _ => "anti-aliasing"
            };
            // The last step changes the stored MSAA preference itself, so X2 remains after the
            // step counter is reset.
            if (_perfStep >= 4)
                MsaaPref.Value = nameof(Msaa.X2);
            // Apply calls UpdateTarget, which also resets the average and the slow timer, so the
            // next step needs a fresh three seconds.
            Apply(false);
            Notify("Frame rate low - turned down " + what);
        }

        /// <summary>
        /// A refresh rate above 30 Hz is used as the target, and anything else keeps 72; for
        /// example, 90 Hz gives 0.0111 s. Resetting the average to the target discards history
        /// gathered under the old settings.
        /// </summary>
        private static void UpdateTarget()
        {
            var target = 72f;

            try
            {
                var hz = XRDevice.refreshRate;
                if (hz > 30) target = hz;
            }
            catch
            {
            }

            _targetFrame = 1f / target;
            _avgFrame = _targetFrame;
            _slowTime = 0;
        }

        // ---------------- presets

        private static void ApplyPreset(Preset p)
        {
            PresetPref.Value = p.ToString();
            switch (p)
            {
                case Preset.Balanced:
                    BloomOn.Value = true;
                    BloomIntensity.Value = 0.3f;
                    ToneMapPref.Value = nameof(ToneMap.Neutral);
                    ColorOn.Value = true;
                    VignetteOn.Value = false;
                    ShadowsOn.Value = false;
                    MsaaPref.Value = nameof(Msaa.X4);
                    RenderScale.Value = 1.0f;
                    LodBias.Value = 1.5f;
                    FullTextures.Value = true;
                    Aniso.Value = true;
                    Hdr.Value = false;
                    FfrLevel.Value = 2;
                    // BloomIntensity is assigned twice in each case; the later value, 0.55 here,
                    // is the one kept.
                    BloomIntensity.Value = 0.55f;
                    GlowPref.Value = nameof(GlowMode.On);
                    BlobOn.Value = false;
                    break;

                case Preset.High:
                    BloomOn.Value = true;
                    BloomIntensity.Value = 0.4f;
                    ToneMapPref.Value = nameof(ToneMap.ACES);
                    ColorOn.Value = true;
                    VignetteOn.Value = true;
                    ShadowsOn.Value = true;
                    ShadowDistance.Value = 15f;
                    MsaaPref.Value = nameof(Msaa.X4);
                    RenderScale.Value = 1.10f;
                    LodBias.Value = 2.0f;
                    FullTextures.Value = true;
                    Aniso.Value = true;
                    Hdr.Value = false;
                    FfrLevel.Value = 2;
                    BloomIntensity.Value = 0.7f;
                    GlowPref.Value = nameof(GlowMode.On);
                    BlobOn.Value = false;
                    break;

                case Preset.Ultra:
                    BloomOn.Value = true;
                    BloomIntensity.Value = 0.5f;
                    ToneMapPref.Value = nameof(ToneMap.ACES);
                    ColorOn.Value = true;
                    VignetteOn.Value = true;
                    ShadowsOn.Value = true;
                    ShadowDistance.Value = 25f;
                    MsaaPref.Value = nameof(Msaa.X4);
                    RenderScale.Value = 1.25f;
                    LodBias.Value = 2.5f;
                    FullTextures.Value = true;
                    Aniso.Value = true;
                    Hdr.Value = true;
                    FfrLevel.Value = 3;
                    BloomIntensity.Value = 0.8f;
                    GlowPref.Value = nameof(GlowMode.On);
                    BlobOn.Value = false;
                    break;
            }

            // A newly chosen preset starts from full settings, and Apply(true) shows the resulting
            // status.
            _perfStep = 0;
            Save();
            Apply(true);
        }

        /// <summary>
        /// Every menu edit goes through here: it applies the change, relabels the preset as Custom,
        /// saves and re-applies without a notification.
        /// </summary>
        private static void Custom(Action change)
        {
            change();
            PresetPref.Value = nameof(Preset.Custom);
            Save();
            Apply();
        }

        // ---------------- menu

        private static void CreateMenu()
        {
            // Each control gets its initial value from the preferences at build time.
            var page = Selvetor.IxvaVel.Menu.CreatePage("Quest Graphics+", new Color(0.4f, 0.8f, 1f), 0, true);
            page.CreateEnum("Preset", Color.white, CurrentPreset, v =>
            {
                ApplyPreset((Preset)v);
            });
            page.CreateFunction("Apply / Show Status", Color.green, () => Apply(true));
            // Toggling auto performance also clears the degradation level so the chosen settings
            // return at once.
            page.CreateBool("Auto Performance", Color.white, AutoPerf.Value, v =>
            {
                AutoPerf.Value = v;
                _perfStep = 0;
                Save();
                Apply();
            });

            var bloomPage = page.CreatePage("Bloom & Color", Color.white, 0, true);
            bloomPage.CreateBool("Bloom", Color.white, BloomOn.Value, v => Custom(() => BloomOn.Value = v));
            bloomPage.CreateFloat("Bloom Intensity", Color.white, BloomIntensity.Value, 0.05f, 0f, 1.5f, v => Custom(() => BloomIntensity.Value = v));
            bloomPage.CreateEnum("Tonemapping", Color.white, Parse(ToneMapPref.Value, ToneMap.Neutral), v => Custom(() => ToneMapPref.Value = v.ToString()));
            bloomPage.CreateBool("Color Grading", Color.white, ColorOn.Value, v => Custom(() => ColorOn.Value = v));
            bloomPage.CreateFloat("Saturation", Color.white, Saturation.Value, 2f, -20f, 40f, v => Custom(() => Saturation.Value = v));
            bloomPage.CreateFloat("Contrast", Color.white, Contrast.Value, 2f, -20f, 40f, v => Custom(() => Contrast.Value = v));
            bloomPage.CreateBool("Vignette", Color.white, VignetteOn.Value, v => Custom(() => VignetteOn.Value = v));
            bloomPage.CreateBool("HDR (expensive)", Color.white, Hdr.Value, v => Custom(() => Hdr.Value = v));

            var glowPage = page.CreatePage("Glow (Flashes & Lights)", Color.white, 0, true);
            glowPage.CreateEnum("Glow", Color.white, Parse(GlowPref.Value, GlowMode.On), v => Custom(() => GlowPref.Value = v.ToString()));
            glowPage.CreateFloat("Glow Intensity", Color.white, GlowIntensity.Value, 0.1f, 0.2f, 2f, v => Custom(() => GlowIntensity.Value = v));
            glowPage.CreateBool("Muzzle Flash Glow", Color.white, GlowMuzzle.Value, v => Custom(() => GlowMuzzle.Value = v));
            glowPage.CreateBool("Light Glow", Color.white, GlowLights.Value, v => Custom(() => GlowLights.Value = v));

            var shadowPage = page.CreatePage("Shadows", Color.white, 0, true);
            shadowPage.CreateBool("Contact Shadows", Color.white, BlobOn.Value, v => Custom(() => BlobOn.Value = v));
            shadowPage.CreateFloat("Contact Shadow Darkness", Color.white, BlobDarkness.Value, 0.05f, 0.1f, 0.9f, v => Custom(() => BlobDarkness.Value = v));
            shadowPage.CreateBool("Realtime Sun Shadows", Color.white, ShadowsOn.Value, v => Custom(() => ShadowsOn.Value = v));
            shadowPage.CreateFloat("Shadow Distance (m)", Color.white, ShadowDistance.Value, 1f, 5f, 50f, v => Custom(() => ShadowDistance.Value = v));

            var quality = page.CreatePage("Sharpness", Color.white, 0, true);
            quality.CreateEnum("Anti-Aliasing (MSAA)", Color.white, Parse(MsaaPref.Value, Msaa.X4), v => Custom(() => MsaaPref.Value = v.ToString()));
            // The menu allows 0.7 to 1.6, inside the 0.5 to 1.6 clamp in Apply.
            quality.CreateFloat("Render Scale", Color.white, RenderScale.Value, 0.05f, 0.7f, 1.6f, v => Custom(() => RenderScale.Value = v));
            quality.CreateFloat("LOD Distance", Color.white, LodBias.Value, 0.25f, 0.5f, 4f, v => Custom(() => LodBias.Value = v));
            quality.CreateBool("Full-Res Textures", Color.white, FullTextures.Value, v => Custom(() => FullTextures.Value = v));
            quality.CreateBool("Anisotropic Filtering", Color.white, Aniso.Value, v => Custom(() => Aniso.Value = v));
            quality.CreateInt("Foveation (FFR)", Color.white, FfrLevel.Value, 1, 0, 3, v => Custom(() => FfrLevel.Value = v));
        }

        // ---------------- helpers

        private static void Try(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                _status.Add(what);
                Log.Warning($"{what} not available: {e.Message}");
            }
        }

        /// <summary>
        /// If the notification cannot be sent, the text goes to the log instead.
        /// </summary>
        private static void Notify(string message)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = "Quest Graphics+",
                    Message = message,
                    PopupLength = 3f,
                    ShowTitleOnPopup = true
                });
            }
            catch
            {
                Log.Msg(message);
            }
        }

        private static void Save()
        {
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive here, so "ultra" gives the fallback; a numeric string
        /// such as "2" parses to that numeric value.
        /// </summary>
        private static T Parse<T>(string value, T fallback) where T : struct, Enum
        {
            return Enum.TryParse(value, out T result) ? result : fallback;
        }
    }
}
