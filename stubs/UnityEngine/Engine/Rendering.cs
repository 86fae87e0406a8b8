// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal: render enums, volumes and the URP settings objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    // Three colour channels of nine coefficients each.
    public struct SphericalHarmonicsL2
    {
        [System.Runtime.CompilerServices.InlineArray(27)] struct Coefficients { float _e; }
        Coefficients _c;
        public float this[int rgb, int coefficient]
        {
            get => _c[rgb * 9 + coefficient];
            set => _c[rgb * 9 + coefficient] = value;
        }
    }

    public class VolumeParameter : Il2CppSystem.Object
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public virtual T value { get; set; }
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => base.value; set => base.value = Math.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Math.Clamp(value, min, max); }
    }

    public class ClampedIntParameter : VolumeParameter<int>
    {
        public int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => base.value; set => base.value = Math.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> Components = new List<VolumeComponent>();

        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides)
        {
            if (Components.Exists(c => c.GetType() == type.Managed)) throw new InvalidOperationException($"Component already exists in the volume: {type.Name}");
            var c = (VolumeComponent)CreateInstance(type);
            if (overrides)
                foreach (var f in type.Managed.GetFields())
                    if (f.GetValue(c) is VolumeParameter p) p.overrideState = true;
            Components.Add(c);
            return c;
        }
    }

    /// <summary>
    /// Volumes only store their settings here; nothing gathers or blends them into the camera as
    /// Unity's volume system does.
    /// </summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, Neutral, ACES }
    public enum CameraRenderType { Base, Overlay }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }
    public enum ShadowResolution { _256 = 256, _512 = 512, _1024 = 1024, _2048 = 2048, _4096 = 4096 }

    public class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    // Defaults as the pipeline's own.
    public class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public ClampedIntParameter skipIterations = new ClampedIntParameter(1, 0, 16);
    }

    public class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public class PostProcessData : ScriptableObject { }
    public class ScriptableRendererData : ScriptableObject { }
    public class UniversalRendererData : ScriptableRendererData { public PostProcessData postProcessData { get; set; } }
    public class ForwardRendererData : ScriptableRendererData { public PostProcessData postProcessData { get; set; } }

    public class UniversalRenderPipelineAsset : ScriptableObject
    {
        public int msaaSampleCount { get; set; } = 1;
        public float renderScale { get; set; } = 1f;
        public bool m_SupportsHDR { get; set; } = true;
        public float m_ShadowDistance { get; set; } = 50f;
        public int m_ShadowCascadeCount { get; set; } = 1;
        public bool m_MainLightShadowsSupported { get; set; } = true;
        public bool m_SoftShadowsSupported { get; set; }
        public ShadowResolution m_MainLightShadowmapResolution { get; set; } = ShadowResolution._2048;
        public ScriptableRendererData scriptableRendererData { get; set; }
    }

    public static class UniversalRenderPipeline
    {
        // The pipeline asset the game runs with: a universal renderer with its post-processing data.
        static UniversalRenderPipelineAsset _asset;
        public static UniversalRenderPipelineAsset asset => _asset ??= new UniversalRenderPipelineAsset
        {
            name = "UniversalRenderPipelineAsset",
            scriptableRendererData = new UniversalRendererData { name = "UniversalRendererData", postProcessData = new PostProcessData() },
        };
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool allowXRRendering { get; set; } = true;
        public CameraRenderType renderType { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public LayerMask volumeLayerMask { get; set; } = 1;
    }
}
