using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;
using Selvetor;

namespace NightVision;

/// <summary>The picture. Full-screen quads in front of the play camera brighten the view. Each is a layer that multiplies
/// the screen by twice its colour. The first layer carries a page of grain that shakes each frame, and a green eyepiece
/// tint goes over them. A light-probe reading sets the gain each frame. Below a dark threshold the map is flooded with
/// even light. With picture in picture the layers are drawn in the goggle model's lens shapes, with a rim around them
/// and a dim layer over the whole view while the map is flooded.</summary>
internal static class Intensifier
{
    /// <summary>What the picture can be drawn with: a stack of layers, an edge object that is given one layer's worth of gain and
    /// shakes the same dark spots the effect has always used, or nothing.</summary>
    private enum Kind { None, Blend, GameVignette }

    private class Layer { public GameObject Go; public Transform T; public Renderer R; public Material Mat; }

    private const int MaxLayers = 6;
    private const int MaxLayersVignette = 3;
    private const string QuadName = "IxvaVel_NightVision";
    /// <summary>Half the distance between the eyes, assumed when the headset does not report it.</summary>
    internal const float DefaultEyeX = 0.032f;
    // 6 cm relief for the screen's layers; 3 cm for the picture in picture's.
    private const float EyeRelief = 0.06f;
    private const float PipRelief = 0.03f;
    private const float TubeDegrees = 34f;
    private const float WideOffsetDegrees = 38f;
    private const float WideDegrees = 26f;

    private const float WantedLevel = 0.5f;
    private const float MinGain = 1.25f;
    private const float AutoMaxGain = 32f;
    private const float FixedGain = 8f;
    private const float FloodGain = 1.6f;
    private const float BlackBelow = 0.004f;
    private const float BlackUntil = 0.01f;
    private const float MeasureEvery = 0.25f;
    private const float GainSpeed = 1.5f;

    private const int NoiseSize = 64;
    private const int TubeSize = 256;
    private const float NoiseTiles = 40f;
    /// <summary>How far the grain's page may travel, either way, each frame.</summary>
    private const float GrainShake = 0.01f;
    /// <summary>Where the eyepiece's edge begins to fade, and where it is black, as fractions of the quad's half-width.</summary>
    private const float TubeClear = 0.32f;
    private const float TubeBlack = 0.47f;
    // Where the rim texture's green begins to fade, and how far past the lens edge the rim reaches.
    private const float RimStart = 0.86f;
    private const float RimOuter = 1.12f;
    private const float PitchBlackDim = 0.25f;
    private const int TubeSpokes = 40;

    /// <summary>The eyepiece's green.</summary>
    private static readonly Color Tint = new Color(0.30f, 1.00f, 0.45f);

    private static Kind _kind;
    private static Shader _shader;
    private static GameObject _holder;
    private static readonly Layer[] _layers = new Layer[MaxLayers];
    private static readonly Material[] _layerMats = new Material[MaxLayers];
    private static Layer _tint;
    private static Material _tintMat;
    private static Material _tubeMat;
    private static Material _plainMat;
    // The dim layer over the whole view in picture in picture, shown while the map is flooded.
    private static Material _dimMat;
    private static Layer _dim;
    private static Mesh _quad;
    private static Mesh _grainQuad;
    // The pip mode's meshes: the gain layers' and the rim's.
    private static Mesh _pipGain;
    private static Mesh _pipTint;
    private static Texture2D _noise;
    private static Texture2D _tubeTex;
    private static Texture2D _pipTex;
    private static bool _pip;
    private static int _count;
    private static int _builtFor = -1;
    private static float _distance;
    private static float _gain = 1f;
    private static float _level = -1f;
    /// <summary>
    /// -1 forces the first SetGain to write the colour.
    /// </summary>
    private static float _firstShade = -1f;
    private static float _nextMeasure;
    private static float _nextFind;
    private static bool _shown;
    private static bool _flooded;
    private static bool _reportedNone;
    private static bool _noProbes;
    private static bool _noFlood;
    /// <summary>
    /// null forces the first ShakeGrain to set the texture.
    /// </summary>
    private static bool? _grainOn;
    /// <summary>
    /// null until the colour space has been read.
    /// </summary>
    private static bool? _linear;

    /// <summary>Called when a level begins: the flood is forgotten, and the picture is shown afresh on the next frame the
    /// thing is on.</summary>
    internal static void OnLevelLoaded()
    {
        // Clearing _shown makes the next frame count as the first: the light is measured at once,
        // the gain jumps, and the state is logged again.
        _flooded = false;
        _shown = false;
        Flood.Forget();
    }

    /// <summary>The whole thing, once a frame, whatever night vision is on: hide it, or make it, measure, and lay the layers out.</summary>
    internal static void Apply(bool on, float maxGain)
    {
        if (!on)
        {
            Hide();
            return;
        }

        // The settings now want another shape than the quad was built for: it is dropped and built again on a later frame.
        if (_holder != null && _builtFor != Wanted())
        {
            Object.Destroy(_holder);
            _holder = null;
            _nextFind = 0f;
        }

        if (!Ensure()) return;

        var first = !_shown;
        _shown = true;

        if (!_holder.activeSelf) _holder.SetActive(true);

        // The first frame shown is always measured and jumps straight to its gain.
        var forced = first;
        if (forced || Time.unscaledTime >= _nextMeasure)
        {
            _nextMeasure = Time.unscaledTime + MeasureEvery;

            // A throw turns measuring off for good. _level goes back to -1, so the fixed gain is
            // used from then on.
            if (!_noProbes)
                try { Measure(); }
                catch (System.Exception e)
                {
                    _noProbes = true;
                    _level = -1f;
                    NightVisionMod.Log.Warning(
                        $"Night vision can't read the light here (fixed brightness): {e.Message}");
                }

            // Likewise, one failure stops all further attempts to change the map's light.
            if (!_noFlood)
                try { if (UpdateFlood()) forced = true; }
                catch (System.Exception e)
                {
                    _noFlood = true;
                    _flooded = false;
                    NightVisionMod.Log.Warning($"Night vision can't change the map's light: {e.Message}");
                }
        }

        // The dim layer is up exactly while the map is flooded.
        if (_dim?.Go != null && _dim.Go.activeSelf != _flooded) _dim.Go.SetActive(_flooded);

        if (_kind != Kind.None)
        {
            float wanted = WantedGain(maxGain);
            // The gain eases toward its target in log space, moving at most GainSpeed per second,
            // which is a factor of e^1.5 ≈ 4.5. For example, going from x2 to x16 takes about 1.4
            // s. On the first frame, or when the flood changes, it jumps straight to the target.
            _gain = forced
                ? wanted
                : Mathf.Exp(Mathf.MoveTowards(Mathf.Log(_gain), Mathf.Log(wanted), GainSpeed * Time.unscaledDeltaTime));
            SetGain(_gain);
            ShakeGrain();
        }

        if (first) Report();
    }

    /// <summary>Off: the quad hidden, and the even light turned off again if this turned it on.</summary>
    private static void Hide()
    {
        // Only the first frame after turning off does any work. After that _shown is false and
        // this returns at once.
        if (!_shown) return;
        _shown = false;
        if (_holder != null) _holder.SetActive(false);
        if (_flooded)
        {
            _flooded = false;
            Flood.Set(false);
        }
    }

    /// <summary>What the quad is built for: 0 without picture in picture, else 1 plus the goggle model.</summary>
    private static int Wanted()
    {
        if (!NightVisionMod.PiP.Value) return 0;
        var model = NightVisionMod.Model;
        // The 1 keeps 0 free to mean no picture in picture, so any change of model also differs
        // from the built value.
        return 1 + (int)model;
    }

    /// <summary>Where the screen is now: the shader, the light (and what is done about it), and the gain — enough to know the
    /// thing is on and working the way the settings say, or why it is not.</summary>
    private static void Report()
    {
        var method = _shader != null ? _shader.name : "nothing (no multiply shader found)";
        var ring =
            _pip
                ? $", picture in picture ({NightVisionMod.Model}) at {_distance:0.000} m"
                : "";
        NightVisionMod.Log.Msg(
            $"Night vision on: brightening with {method}, light here {_level:0.0000}, gain x{_gain:0.0}"
            + (_flooded ? ", even light on (pitch black here)" : "")
            + ring);
    }

    /// <summary>The light level at the quad from the light probes: the luminance of the ambient term, never below zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Measure()
    {
        LightProbes.GetInterpolatedProbe(_holder!.transform.position, _tint?.R, out var sh);
        // This is the luminance of each colour channel's first (constant) spherical-harmonic
        // coefficient, using the 0.3/0.59/0.11 weights. It is clamped at 0 because these
        // coefficients can be negative.
        _level = Mathf.Max(0f, 0.3f * sh[0, 0] + 0.59f * sh[1, 0] + 0.11f * sh[2, 0]);
    }

    /// <summary>The gain to head for: the flood's fixed gain while the map is flooded, else the level's gain when automatic,
    /// else a fixed one — times the brightness, kept between MinGain and the maximum gain.</summary>
    private static float WantedGain(float maxGain)
    {
        // Brightness is clamped to 0.25..3 whatever the setting says.
        var brightness = Mathf.Clamp(NightVisionMod.Brightness.Value, 0.25f, 3f);
        float gain;
        if (_flooded)
            gain = _pip ? FloodGain / PitchBlackDim : FloodGain;
        else if (NightVisionMod.AutoGain.Value && _level >= 0f)
            gain = Mathf.Min(WantedLevel / Mathf.Max(_level, 0.0005f), AutoMaxGain);
        else
            gain = FixedGain;
        return Mathf.Clamp(gain * brightness, MinGain, maxGain);
    }

    /// <summary>The even light turned on below the dark threshold (or always when nothing can brighten the view) and off again
    /// above it; true when it changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool UpdateFlood()
    {
        // && binds tighter than ||, so having no brightening shader floods the map on its own. A
        // level of -1 means it has not been measured and never floods.
        var wanted = _kind == Kind.None
                     || NightVisionMod.PitchBlack.Value && _level >= 0f
                     && _level < (_flooded ? BlackUntil : BlackBelow);
        if (wanted == _flooded)
        {
            if (_flooded) Flood.Refresh();
            return false;
        }

        // Flood.Set reports what it actually achieved. If that is no change, nothing is logged and
        // the gain is not forced.
        var got = Flood.Set(wanted);
        if (got == _flooded) return false;
        _flooded = got;
        NightVisionMod.Log.Msg(
            $"Night vision: light here {_level:0.0000}, even light {(got ? "on (pitch black)" : "off")}");
        return true;
    }

    /// <summary>Split a gain G >= 1 over the stack: each active layer but the first doubles, and the first takes the remainder — so
    /// the product is exactly the gain. The first layer's colour is 0.5 · G / 2^(N-1), as the shade conversion gives it.</summary>
    private static void SetGain(float gain)
    {
        // Gain is held between 1 and 2^count, so n = ceil(log2 G) never exceeds the number of
        // layers. With the vignette's 3 layers the most it can give is x8.
        gain = Mathf.Clamp(gain, 1f, 1 << _count);
        // Example: G = 5 gives log2 = 2.32, so n = 3 layers are on. The first layer's colour is
        // 0.5·5/4 = 0.625, which multiplies the view by 1.25. The other two multiply by 2 each,
        // and 1.25·2·2 = 5.
        var n = Mathf.Clamp(Mathf.CeilToInt(Mathf.Log(gain, 2f)), 0, _count);

        for (var i = 0; i < _count; i++)
        {
            var layer = _layers[i];
            if (layer?.Go == null) continue;
            var on = i < n;
            if (layer.Go.activeSelf != on) layer.Go.SetActive(on);
        }

        if (n == 0) return; // Gain 1: the tint alone.

        var firstShade = Shade(gain / (1 << (n - 1)) * 0.5f);
        // The material is only written when the first layer's shade moves by more than 0.002, so
        // small frame-to-frame drift does not touch it.
        if (Mathf.Abs(firstShade - _firstShade) < 0.002f) return;

        _firstShade = firstShade;
        SetColor(_layers[0]!.Mat, new Color(firstShade, firstShade, firstShade, 1f));
    }

    /// <summary>The grain moved to a new random place each frame: the grain layer's quad shifted, or in picture in picture its
    /// texture offset. Without grain the layer draws plain white.</summary>
    private static void ShakeGrain()
    {
        if (_kind != Kind.Blend || _layers[0]?.T == null) return;

        var grain = NightVisionMod.Grain.Value;
        if (grain != _grainOn)
        {
            _grainOn = grain;
            _layers[0]!.Mat.SetTexture("_BaseMap", grain ? _noise : Texture2D.whiteTexture);
            // Without grain, the quad goes back to centre.
            if (!grain) _layers[0]!.T.localPosition = new Vector3(0, 0, _distance);
        }

        if (!grain) return;

        if (_pip)
            _layers[0]!.Mat.SetTextureOffset("_BaseMap", new Vector2(Random.value, Random.value));
        else
            _layers[0]!.T.localPosition = new Vector3(
                Random.Range(-GrainShake, GrainShake), Random.Range(-GrainShake, GrainShake), _distance);
    }

    // ---- construction ----

    /// <summary>Build the screen once the play camera can be found. The search runs at most once a second.</summary>
    private static bool Ensure()
    {
        if (_holder != null) return true;
        if (Time.unscaledTime < _nextFind) return false;
        _nextFind = Time.unscaledTime + 1f;

        var cam = FindHeadCamera();
        if (cam == null) return false;

        PickShader();
        Build(cam);
        return true;
    }

    /// <summary>The play camera: an enabled rig camera that draws to a headset eye, else the main camera, else the first
    /// enabled rig camera that draws to the screen.</summary>
    internal static Camera FindHeadCamera()
    {
        Camera fallback = null;

        var rig = BoneLib.Player.RigManager;
        if (rig != null)
            foreach (var cam in ((Component)rig).GetComponentsInChildren<Camera>(false))
            {
                if (cam == null || !cam.enabled || cam.targetTexture != null) continue;
                if (cam.stereoTargetEye != StereoTargetEyeMask.None) return cam; // An eye — what headset rigs draw through
                fallback ??= cam;
            }

        return Camera.main ?? fallback;
    }

    /// <summary>What brightens: a URP particle or unlit shader in blend mode where one is present, else SLZ's vignette shader
    /// or the rig's own vignette shader, else nothing — reported once.</summary>
    private static void PickShader()
    {
        string[] names =
        {
            "Universal Render Pipeline/Particles/Unlit (Particles)",
            "Universal Render Pipeline/Particles/Unlit",
            "Universal Render Pipeline/Unlit"
        };
        foreach (var name in names)
        {
            var shader = Shader.Find(name);
            if (shader == null) continue;
            _shader = shader;
            _kind = Kind.Blend;
            return;
        }

        _shader = Shader.Find("SLZ/Vignette");
        if (_shader == null)
            try { _shader = RigVignetteShader(); }
            catch (System.Exception e) { NightVisionMod.Log.Warning($"Night vision: no vignette on the rig: {e.Message}"); }

        _kind = _shader != null ? Kind.GameVignette : Kind.None;
        if (_kind != Kind.None || _reportedNone) return;

        _reportedNone = true;
        Diagnostics.Report("Night Vision",
            "No shader that can brighten the view was found; only the even light works in this map.");
    }

    /// <summary>The shader of the rig's vignette renderer, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Shader RigVignetteShader()
    {
        var health = BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.health != null
            ? BoneLib.Player.RigManager.health.TryCast<Player_Health>()
            : null;
        var renderer = health != null ? health.vigRend : null;
        if (renderer == null || renderer.sharedMaterial == null) return null;
        return renderer.sharedMaterial.shader;
    }

    /// <summary>The holder under the camera and its layers for the shader kind: a plain green tint with no shader, else the
    /// gain layers and the tint — for the vignette shader with a black edge, and in picture in picture drawn in the lens
    /// shapes with a dim layer over the whole view.</summary>
    private static void Build(Camera cam)
    {
        _shown = false;
        _firstShade = -1f;
        _grainOn = null;
        _tint = null;
        _dim = null;
        _builtFor = Wanted();
        // Lens shapes need the particle shader. Otherwise the full-screen layers are built, but
        // _builtFor still records the wanted value so the holder is not rebuilt every frame.
        _pip = _builtFor != 0 && _kind == Kind.Blend && _shader!.name.Contains("Particles");

        _holder = new GameObject(QuadName);
        _holder.transform.SetParent(cam.transform, false);

        // The distance is at least 1.5 times the near clip plane, so the layers are never clipped
        // away.
        _distance = Mathf.Max(_pip ? PipRelief : EyeRelief, cam.nearClipPlane * 1.5f);
        // At 6 cm relief this is (0.3 + 0.03)·2 = 0.66 m across, about 5.5 times the distance each
        // side of the view axis, so it covers the whole field of view.
        var size = (_distance * 5f + 0.03f) * 2f;

        if (_quad == null) _quad = NewQuad("IxvaVel_NightVision_Quad", 1f);

        if (_kind == Kind.None)
        {
            if (_plainMat == null) _plainMat = PlainTint();
            MakeLayer(_quad, _plainMat, size);
            return;
        }

        if (_grainQuad == null) _grainQuad = NewQuad("IxvaVel_NightVision_Grain", NoiseTiles);
        _count = _kind == Kind.Blend ? MaxLayers : MaxLayersVignette;
        if (_pip) BuildTubeShapes();

        for (var i = 0; i < _count; i++)
        {
            // The gain layers draw at queue 4000. The dim layer is at 3999, before them, and the
            // tint at 4001 and the vignette edge at 4002 come after.
            var mat = Multiply(ref _layerMats[i], 4000);
            SetColor(mat, Color.white);
            _layers[i] = _pip
                ? MakeLayer(_pipGain, mat, 1f)
                : MakeLayer(i == 0 && _kind == Kind.Blend ? _grainQuad : _quad, mat, size);
            // Layers are built hidden. SetGain turns on the n it needs.
            _layers[i].Go.SetActive(false);
        }

        if (_kind == Kind.Blend && _noise == null) _noise = NoiseTexture();

        var tintMat = Multiply(ref _tintMat, 4001);
        if (_kind == Kind.Blend)
        {
            if (_tubeTex == null) _tubeTex = TubeTexture();
            if (_pipTex == null) _pipTex = RimTexture();
            tintMat.SetTexture("_BaseMap", _pip ? _pipTex : _tubeTex);
            SetColor(tintMat, Color.white);
            if (_pip)
            {
                // Doubled by the blend, 0.125 becomes 0.25, which is PitchBlackDim.
                var shade = Shade(0.125f);
                var dim = Multiply(ref _dimMat, 3999);
                SetColor(dim, new Color(shade, shade, shade, 1f));
                _dim = MakeLayer(_quad, dim, size);
                _dim.Go.SetActive(false);
                _tint = MakeLayer(_pipTint, tintMat, 1f);
                return;
            }
        }
        else
        {
            // The colour is halved because the vignette also doubles it, so the view is multiplied
            // by Tint itself.
            SetColor(tintMat, new Color(Shade(Tint.r * 0.5f), Shade(Tint.g * 0.5f), Shade(Tint.b * 0.5f), 1f));
            var tube = Multiply(ref _tubeMat, 4002);
            SetColor(tube, Color.black);
            tube.SetFloat("_Brighten", 0f);
            tube.SetFloat("_Inner", 0.12f);
            tube.SetFloat("_Outter", 0.3f);
            MakeLayer(_quad, tube, size);
        }

        _tint = MakeLayer(_quad, tintMat, size);
    }

    /// <summary>The pip mode's meshes: per eye a fan around the eye's tube circle and, for the quad model, a wider circle set
    /// further out, so each spoke reaches the farther of the two. The gain mesh is tiled for the grain; the rim mesh reaches
    /// RimOuter times as far and keeps its radial texture coordinates.</summary>
    private static void BuildTubeShapes()
    {
        var model = NightVisionMod.Model;
        var offset = EyeX();
        var tube = _distance * Mathf.Tan(TubeDegrees * Mathf.Deg2Rad);
        var wideOffset = _distance * Mathf.Tan(WideOffsetDegrees * Mathf.Deg2Rad);
        var wide = _distance * Mathf.Tan(WideDegrees * Mathf.Deg2Rad);
        var gain = new FanMesh();
        var rim = new FanMesh();

        foreach (var side in new[] { 1f, -1f })
        {
            // The single model keeps only the +x lens.
            if (side < 0 && model == GoggleModel.Single) continue;
            var eye = new Vector2(side * offset, 0);
            var outerEye = model == GoggleModel.Quad ? new Vector2(side * (offset + wideOffset), 0) : eye;
            var outerR = model == GoggleModel.Quad ? wide : tube;
            // For the quad model the fan's centre is moved 0.71 tube radii outward, so its spokes
            // can reach both the tube circle and the wide circle.
            var centre = model == GoggleModel.Quad ? new Vector2(side * (offset + tube * 0.71f), 0) : eye;
            gain.Lobe(centre, eye, tube, outerEye, outerR, 1f, false);
            rim.Lobe(centre, eye, tube, outerEye, outerR, RimOuter, true);
        }

        if (_pipGain != null) Object.Destroy(_pipGain);
        if (_pipTint != null) Object.Destroy(_pipTint);
        // 40/11 is the full-screen grain density at 6 cm relief: 40 tiles over 0.66 m. Dividing by
        // the distance keeps the grain the same angular size in the lenses.
        _pipGain = gain.Mesh("IxvaVel_NightVision_Gain", 3.6363635f / _distance);
        // With zero tiles the rim keeps its radial U: 0 at the centre and 1 at the spoke ends,
        // which sit RimOuter beyond the lens edge.
        _pipTint = rim.Mesh("IxvaVel_NightVision_Rim", 0f);
    }

    /// <summary>Half the distance between the eyes as the headset reports it, or DefaultEyeX when it does not answer or the
    /// answer is implausible.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float EyeX()
    {
        try
        {
            var device = InputDevices.GetDeviceAtXRNode(XRNode.Head);
            if (device.isValid
                && device.TryGetFeatureValue(CommonUsages.leftEyePosition, out var l)
                && device.TryGetFeatureValue(CommonUsages.rightEyePosition, out var r))
            {
                var half = Vector3.Distance(l, r) * 0.5f;
                // Only half-distances between 25 and 40 mm are accepted, which is 50 to 80 mm
                // between the eyes. Any other reading falls back to the default.
                if (half is > 0.025f and < 0.04f) return half;
            }
        }
        catch { /* No XR runtime: the default below. */ }

        return DefaultEyeX;
    }

    /// <summary>A layer: its mesh and material, a child of the holder at the quad distance with the given size, casting and
    /// receiving no shadows.</summary>
    private static Layer MakeLayer(Mesh mesh, Material mat, float size)
    {
        var layerGo = new GameObject("IxvaVel_NightVision_Layer");
        layerGo.transform.SetParent(_holder!.transform, false);
        layerGo.transform.localPosition = new Vector3(0, 0, _distance);
        layerGo.transform.localScale = new Vector3(size, size, 1f);
        layerGo.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = layerGo.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        return new Layer { Go = layerGo, T = layerGo.transform, R = renderer, Mat = mat };
    }

    /// <summary>A layer's material, cached per shader: the particle blend where it was found (source × destination twice,
    /// depth untouched), the rig's vignette where that is all there is.</summary>
    private static Material Multiply(ref Material? mat, int queue)
    {
        // A material is reused while the shader it was made with is still the one in use.
        // Otherwise it is destroyed and made again.
        if (mat != null && mat.shader == _shader) return mat;
        if (mat != null) Object.Destroy(mat);

        mat = new Material(_shader) { name = QuadName, hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = queue };

        if (_kind == Kind.Blend)
        {
            mat.SetFloat("_SrcBlend", (float)BlendMode.DstColor);
            // Source times destination plus destination times source gives 2·colour·screen, which
            // is why every layer multiplies by twice its colour.
            mat.SetFloat("_DstBlend", (float)BlendMode.SrcColor);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)CullMode.Off);
            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f); // The particle shaders' own flag for a transparent surface
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }
        else
        {
            mat.SetFloat("_ShutEyes", 0);
            mat.SetFloat("_Brighten", 1f);
            mat.SetFloat("_Inner", 2f);
            mat.SetFloat("_Outter", 3f);
        }

        return mat;
    }

    /// <summary>A colour property: _BaseColor for the particle shader, _Color for the vignette.</summary>
    private static void SetColor(Material mat, Color c) =>
        mat.SetColor(_kind == Kind.Blend ? "_BaseColor" : "_Color", c);

    /// <summary>A value (0..1) as the colour to put in a property: through the sRGB curve when the project renders in linear
    /// space (also when that cannot be read), as it is in gamma space.</summary>
    internal static float Shade(float v)
    {
        if (_linear == null)
            try { _linear = IsLinear(); }
            catch { _linear = true; }

        // This is the linear-to-sRGB curve. In linear space Unity decodes colour properties and
        // these sRGB textures, so encoding here means the shader sees v itself. For example, 0.5
        // is stored as about 0.735.
        return _linear == false ? v : v <= 0.0031308f ? v * 12.92f : 1.055f * Mathf.Pow(v, 1f / 2.4f) - 0.055f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsLinear()
        => QualitySettings.activeColorSpace == ColorSpace.Linear;

    private static Material PlainTint()
    {
        // A translucent green laid over the world, all that is left when no shader that brightens it was found.
        var mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default"))
            { name = QuadName, hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 4000 };
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.15f, 1f, 0.3f, 0.2f));
        return mat;
    }

    // A unit quad centred on its origin, so the transform's scale sizes it; its texture repeats 'tiles' times.
    private static Mesh NewQuad(string name, float tiles)
    {
        var mesh = new Mesh
        {
            name = name,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0),
                new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
            },
            normals = new[]
            {
                Vector3.back, Vector3.back, Vector3.back, Vector3.back
            },
            uv = new[]
            {
                new Vector2(0, 0), new Vector2(tiles, tiles), new Vector2(tiles, 0), new Vector2(0, tiles)
            },
            colors = new[]
            {
                Color.white, Color.white, Color.white, Color.white
            },
            triangles = new[] { 0, 1, 2, 1, 0, 3 }
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>The grain: a fixed page of grey texels, mostly near white with a few darker ones.</summary>
    private static Texture2D NoiseTexture()
    {
        var random = new System.Random(4211);
        var px = new Color32[NoiseSize * NoiseSize];
        for (var i = 0; i < px.Length; i++)
        {
            var n = random.NextDouble();
            // The texels run from 0.84 to 1. Because n is squared they lean toward white: half of
            // them lie above 0.96. The fixed seed makes the page the same on every run.
            var d = (byte)(255f * Shade(1f - 0.16f * (float)(n * n)));
            px[i] = new Color32(d, d, d, 255);
        }

        return Bake(NoiseSize, px, TextureWrapMode.Repeat);
    }

    /// <summary>The eyepiece: the green tint inside a circle, fading smoothly to black between TubeClear and TubeBlack.</summary>
    private static Texture2D TubeTexture()
    {
        var px = new Color32[TubeSize * TubeSize];
        for (var y = 0; y < TubeSize; y++)
            for (var x = 0; x < TubeSize; x++)
            {
                var u = (x + 0.5f) / TubeSize * 2 - 1;
                var v = (y + 0.5f) / TubeSize * 2 - 1;
                var k = Mathf.Clamp01((Mathf.Sqrt(u * u + v * v) - TubeClear) / (TubeBlack - TubeClear));
                // An inverted smoothstep: 1 inside TubeClear, 0 beyond TubeBlack. The stored
                // 0.5·Tint is doubled by the blend back to Tint.
                k = 1 - k * k * (3 - 2 * k);
                px[y * TubeSize + x] = new Color32(
                    (byte)(255 * Shade(0.5f * Tint.r * k)),
                    (byte)(255 * Shade(0.5f * Tint.g * k) + 0.5f),
                    (byte)(255 * Shade(0.5f * Tint.b * k)),
                    255);
            }

        return Bake(TubeSize, px, TextureWrapMode.Clamp);
    }

    /// <summary>The rim layer's texture, read along U as the distance from the lens centre (up to RimOuter): the green tint
    /// fading to black from RimStart to the lens edge, then rising to a neutral grey beyond it.</summary>
    private static Texture2D RimTexture()
    {
        var px = new Color32[TubeSize * TubeSize];
        for (var x = 0; x < TubeSize; x++)
        {
            var radial = (x + 0.5f) / TubeSize * RimOuter;
            Color tint;
            if (radial < 1f)
            {
                // The full tint holds up to RimStart, 0.86, and fades to black by the lens edge.
                var k = 1 - Mathf.SmoothStep(0, 1, (radial - RimStart) / (1 - RimStart));
                tint = new Color(0.5f * Tint.r * k, 0.5f * Tint.g * k, 0.5f * Tint.b * k);
            }
            else
            {
                // Beyond the edge the colour rises to 0.5. Doubled, that multiplies the view by 1
                // and leaves it unchanged.
                var k = 0.5f * Mathf.SmoothStep(0, 1, (radial - 1) / 0.10320008f);
                tint = new Color(k, k, k);
            }

            var value = new Color32(
                (byte)(255 * Shade(tint.r) + 0.5f), (byte)(255 * Shade(tint.g) + 0.5f), (byte)(255 * Shade(tint.b) + 0.5f), 255);
            for (var y = 0; y < TubeSize; y++)
                px[y * TubeSize + x] = value;
        }

        return Bake(TubeSize, px, TextureWrapMode.Clamp);
    }

    private static Texture2D Bake(int size, Color32[] px, TextureWrapMode wrap)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = wrap, hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        tex.SetPixels32(px);
        // No mipmaps are built, and the CPU copy of the pixels is released.
        tex.Apply(false, true);
        return tex;
    }

    /// <summary>A fan mesh built lobe by lobe: each lobe fans out from a centre to the farther edge of two circles along
    /// each spoke.</summary>
    private class FanMesh
    {
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<int> _t = new List<int>();

        internal void Lobe(Vector2 from, Vector2 a, float ra, Vector2 b, float rb, float scale, bool rim)
        {
            var start = _v.Count;
            _v.Add(new Vector3(from.x, from.y, 0));
            _uv.Add(new Vector2(0, 0.5f));
            // The loop runs to TubeSpokes inclusive, so there are 41 rim vertices. The last
            // repeats the first and closes the fan.
            for (var i = 0; i <= TubeSpokes; i++)
            {
                var angle = i * Mathf.PI * 2f / TubeSpokes;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var point = from + dir * (Mathf.Max(Reach(from, dir, a, ra), Reach(from, dir, b, rb)) * scale);
                _v.Add(new Vector3(point.x, point.y, 0));
                _uv.Add(new Vector2(1, 0.5f));
            }

            for (var i = 1; i <= TubeSpokes; i++)
            {
                _t.Add(start);
                _t.Add(start + i);
                _t.Add(start + i + 1);
            }
        }

        /// <summary>How far from 'from' along 'dir' the circle around 'centre' with radius 'r' ends; 0 when it is missed.</summary>
        private static float Reach(Vector2 from, Vector2 dir, Vector2 centre, float r)
        {
            var rel = from - centre;
            var along = Vector2.Dot(rel, dir);
            var disc = along * along - (Vector2.Dot(rel, rel) - r * r);
            // Written as !(disc > 0) so that a NaN also counts as a miss.
            if (!(disc > 0f)) return 0f;
            // This is the far intersection, which is positive when 'from' lies inside the circle.
            return -along + Mathf.Sqrt(disc);
        }

        /// <summary>The mesh; with tiles above zero its texture coordinates are the positions times the tiles.</summary>
        internal Mesh Mesh(string name, float tiles)
        {
            var mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            mesh.vertices = _v.ToArray();
            var normals = new Vector3[_v.Count];
            var colors = new Color[_v.Count];
            for (var i = 0; i < _v.Count; i++)
            {
                normals[i] = Vector3.back;
                colors[i] = Color.white;
                // This overwrites _uv in place, so only the first call with tiles set sees the
                // radial coordinates.
                if (tiles > 0f) _uv[i] = new Vector2(_v[i].x * tiles, _v[i].y * tiles);
            }

            mesh.normals = normals;
            mesh.uv = _uv.ToArray();
            mesh.colors = colors;
            mesh.triangles = _t.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
