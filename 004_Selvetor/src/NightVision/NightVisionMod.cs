using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Selvetor;

namespace NightVision;

/// <summary>
/// Night vision.
///
/// On the headset touch your forehead with an empty hand and squeeze
/// the grip to switch it on or off; the settings page switches it too.
/// Off the headset it's a tinted camera: a spotlight at the head, a
/// green colour grade and bloom.
/// </summary>
public class NightVisionMod : SelvetorModule
{
    public override string Name => "Night Vision";

    internal static MelonLogger.Instance Log;

    static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<bool> On, Gesture, AutoGain, PitchBlack;
    internal static MelonPreferences_Entry<bool> Grain, PiP;

    /// <summary>
    /// Which goggles to wear: "Single", "Dual" or "Quad" (see
    /// GoggleModel).
    /// </summary>
    internal static MelonPreferences_Entry<string> ModelName;

    /// <summary>How bright the night vision scene is; MelonPreferences "Brightness".</summary>
    internal static MelonPreferences_Entry<float> Brightness;

    /// <summary>
    /// An unparseable preference falls back to Dual. Enum.TryParse is case-sensitive here and also
    /// accepts numeric strings.
    /// </summary>
    internal static GoggleModel Model =>
        Enum.TryParse(ModelName.Value, out GoggleModel m) ? m : GoggleModel.Dual;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _prefs = MelonPreferences.CreateCategory("NightVision");
        On        = _prefs.CreateEntry("On", false, "Night vision on");
        Gesture   = _prefs.CreateEntry("ForeheadGesture", true,
            "Touch your forehead + grip to toggle");
        Brightness = _prefs.CreateEntry("Brightness", 1f,
            "Night vision brightness");
        AutoGain  = _prefs.CreateEntry("AutoBrightness", true,
            "Brighten more the darker it is where you stand");
        PitchBlack = _prefs.CreateEntry("LightUpPitchBlack", true,
            "Even light where a map is pitch black");
        Grain     = _prefs.CreateEntry("Grain", true, "Image intensifier grain");
        ModelName = _prefs.CreateEntry("Goggles", nameof(GoggleModel.Dual),
            "Which goggles: Single, Dual or Quad");
        PiP       = _prefs.CreateEntry("PictureInPicture", true,
            "The night vision picture is only inside the tubes; around " +
            "them you see the dark world as it is");

        _quest = HelperMethods.IsAndroid();

        // The light hangs under the player's head, so the reference is dropped and Apply builds a
        // fresh one. The volume is DontDestroyOnLoad and is kept.
        Hooking.OnLevelLoaded += _ =>
        {
            _lightGo = null;
            _light   = null;
            Intensifier.OnLevelLoaded();
            if (FusionLoaded) RemoteGoggles.Clear();
            if (TimelineLoaded) TimelineLevelLoaded();
        };
    }

    /// <summary>
    /// Hooks up the optional multiplayer and cutscene support, and
    /// builds the settings page.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
        if (FusionLoaded)
        {
            try { FusionRegister(); }
            catch (Exception e)
            {
                //A LabFusion version this build doesn't match: keep
                //night vision, lose the sync rather than the whole mod.
                FusionLoaded = false;
                Selvetor.Diagnostics.Report("Night Vision",
                    "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message);
                Log.Warning("Fusion sync unavailable: " + e.Message);
            }
        }

        //Timeline (the custom-cutscene mod): soft, like Fusion.
        TimelineLoaded = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
        if (TimelineLoaded)
        {
            try { TimelineRegister(); }
            catch (Exception e)
            {
                TimelineLoaded = false;
                Selvetor.Diagnostics.Report("Night Vision",
                    "Timeline support couldn't start (Timeline version mismatch?): " + e.Message);
                Log.Warning("Timeline support unavailable: " + e.Message);
            }
        }

        var p = Selvetor.IxvaVel.Menu.CreatePage("Night Vision",
            new Color(0.3f, 1f, 0.35f), default, true);

        p.CreateBool("Night Vision", Color.white, On.Value, v => Set(v));
        p.CreateEnum("Goggles", Color.white, Model, v =>
        {
            ModelName.Value = v.ToString();
            Save();
        });
        p.CreateBool("Picture In Picture", Color.white, PiP.Value, v =>
        {
            PiP.Value = v;
            Save();
        });
        p.CreateFloat("Brightness", Color.white, Brightness.Value, 0.25f, 0.25f, 3f, v =>
        {
            Brightness.Value = v;
            Save();
        });
        p.CreateBool("Auto Brightness", Color.white, AutoGain.Value, v =>
        {
            AutoGain.Value = v;
            Save();
        });
        p.CreateBool("Light Up Pitch Black Maps", Color.white, PitchBlack.Value, v =>
        {
            PitchBlack.Value = v;
            Save();
        });
        p.CreateBool("Grain", Color.white, Grain.Value, v =>
        {
            Grain.Value = v;
            Save();
        });
        p.CreateBool("Forehead + Grip Toggles", Color.white, Gesture.Value, v =>
        {
            Gesture.Value = v;
            Save();
        });
    }

    static void Save() => _prefs.SaveToFile(false);

    static void Set(bool on)
    {
        On.Value = on;
        Save();
    }

    public override void OnUpdate()
    {
        // Any other failure skips the rest of this frame and is logged through Warn.
        try
        {
            if (Gesture.Value) CheckGesture();
            // A Timeline failure turns off only the Timeline support; the rest of the frame still
            // runs.
            if (TimelineLoaded) { try { TimelineTick(On.Value); } catch (Exception e)
            {
                //Anything off on someone's build loses the cutscene support, never the mod.
                TimelineLoaded = false;
                Log.Warning("Timeline support disabled: " + e.Message);
            }}
            Apply();
            NightGoggles.Tick(Time.unscaledDeltaTime);
            if (FusionLoaded)
            {
                try { SyncToFriends(); }
                catch (Exception e) { Warn("Fusion sync failed: " + e.Message); }
            }
        }
        catch (Exception e) { Warn("Night vision: " + e.Message); }
    }

    /// <summary>At most once every 10s: one bad frame doesn't become thousands of warnings.</summary>
    static void Warn(string what)
    {
        if (Time.time < _nextError) return;
        _nextError = Time.time + 10f;
        Log.Warning(what);
    }

    /*------------------------------- gesture -------------------------------*/

    /// <summary>
    /// Touching your forehead with an empty hand and squeezing the
    /// grip turns it on or off.  Nearby rather than an exact touch,
    /// and the button has to come up before it counts again.
    /// </summary>
    static void CheckGesture()
    {
        var head = Player.Head;
        if (head == null || Time.time < _nextToggle) return;

        // About 10 cm above and 8 cm in front of the head's centre.
        var forehead = head.position + head.up * 0.1f + head.forward * 0.08f;

        // Both hands are evaluated every frame, never short-circuited, so each hand's release flag
        // keeps tracking. Both pressing in one frame still toggles once.
        bool left  = Pressed(true,  Player.LeftHand,  forehead, ref _leftWas);
        bool right = Pressed(false, Player.RightHand, forehead, ref _rightWas);

        if (!left && !right) return;

        // A 0.6s lockout, so the same squeeze can't toggle twice.
        _nextToggle = Time.time + 0.6f;
        Set(!On.Value);
    }

    static bool Pressed(bool isLeft, Hand hand, Vector3 forehead, ref bool was)
    {
        float grip = 0f;

        try
        {
            var device = InputDevices.GetDeviceAtXRNode(
                isLeft ? XRNode.LeftHand : XRNode.RightHand);

            // Grip stays 0 when the device is invalid or the query throws, which counts as
            // released.
            if (device.isValid) device.TryGetFeatureValue(CommonUsages.grip, out grip);
        }
        catch { }

        // Hysteresis: a press needs grip above 0.6, a release below 0.3. Between the two the flag
        // keeps its value, so a grip hovering near 0.6 fires only once.
        bool now = grip > 0.6f;
        bool press = now && !was;

        if (!now && grip < 0.3f) was = false;
        else if (now) was = true;

        if (!press) return false;
        // Checked after the edge flags are updated. A hand holding something never toggles, but
        // its flag still follows the button.
        if (hand == null || hand.m_CurrentAttachedGO != null) return false;

        // Within 18 cm of the forehead point, compared squared (0.0324) to skip the square root.
        return (hand.transform.position - forehead).sqrMagnitude < 0.18f * 0.18f;
    }

    /*------------------------------ multiplayer ------------------------------*/
    /* LabFusion RPCs live in NightVisionNet, reached through here so
     * LabFusion needn't be installed. */

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void FusionRegister() => NightVisionNet.Register();

    /// <summary>
    /// NoInlining keeps NightVisionNet out of the caller's body, so the caller compiles and runs
    /// without LabFusion installed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void FusionSend(bool down, GoggleModel model, bool reliable) =>
        NightVisionNet.Send(down, model, reliable);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static RigManager FusionRig(byte id) => NightVisionNet.RigOf(id);

    /*------------------- Timeline (custom cutscenes) -------------------*/
    /* The Timeline calls live in NightVisionTimeline, same mechanism
     * as the Fusion one above: soft, and reached through here only when
     * the mod is actually there. */

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void TimelineRegister() => NightVisionTimeline.Register();

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void TimelineTick(bool down) => NightVisionTimeline.Tick(down);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void TimelineLevelLoaded()
    {
        try { NightVisionTimeline.Clear(); }
        catch (Exception e) { Log.Warning("Timeline night vision cleanup failed: " + e.Message); }
    }

    /// <summary>
    /// On every change, and again now and then while it's on, so a
    /// friend who connects later still gets the state.
    /// </summary>
    static void SyncToFriends()
    {
        // Friends' goggles are ticked here because that only works while Fusion sync is
        // registered.
        RemoteGoggles.Tick();

        bool down = On.Value;
        var model = Model;

        // A change is sent once, reliably. While on, the same state goes out unreliably every 2s.
        // While off, nothing is sent after the one change.
        bool changed = down != _sentDown || model != _sentModel;
        if (!changed && (!down || Time.time < _nextSend)) return;

        _sentDown        = down;
        _sentModel       = model;
        _nextSend = Time.time + ResendEvery;

        FusionSend(down, model, reliable: changed);
    }

    /// <summary>
    /// The rotation from the avatar's head bone to the player's head.
    /// </summary>
    internal static bool FaceInHead(out Quaternion face)
    {
        // Identity is returned along with false when there is no human avatar or no head.
        face = Quaternion.identity;

        var rm = Player.RigManager;
        var animator = rm != null && rm.avatar != null ? rm.avatar.animator : null;
        var bone = animator != null && animator.isHuman
            ? animator.GetBoneTransform(HumanBodyBones.Head) : null;

        var head = Player.Head;
        if (bone == null || head == null) return false;

        // The head's rotation in the bone's frame: bone.rotation * face gives head.rotation.
        face = Quaternion.Inverse(bone.rotation) * head.rotation;
        return true;
    }

    /*------------------------- the night vision itself -------------------------*/

    /// <summary>Gain limit on the headset, or with picture-in-picture.</summary>
    const float GainLimitQuest = 64f;

    /// <summary>Gain limit on a PC without picture-in-picture.</summary>
    const float GainLimitPc = 8f;

    static bool _quest;

    /// <summary>LabFusion is loaded and its sync registered.</summary>
    static bool FusionLoaded;

    /// <summary>The Timeline mod is loaded and its support registered.</summary>
    static bool TimelineLoaded;

    static bool _sentDown;
    static GoggleModel _sentModel;
    static float _nextSend;
    const float ResendEvery = 2f;

    static GameObject _lightGo, _volumeGo;
    static Light _light;
    static ColorAdjustments _color;
    static Bloom _bloom;
    static Vignette _vignette;

    static bool? _post;

    static bool _leftWas, _rightWas;
    static float _nextToggle, _nextError;

    static void Apply()
    {
        var head = Player.Head;

        bool show = On.Value && head != null
            && !AC130.Gunner.Active
            && !Cram.CramCamera.Active;

        // Runs before the headset return, so on the headset night vision is only the intensifier.
        // The gain limit is 64 on the headset or with picture-in-picture, otherwise 8.
        Intensifier.Apply(show, _quest || PiP.Value ? GainLimitQuest : GainLimitPc);

        if (_quest) return;

        //Picture-in-picture owns the colours; the head light and the
        //camera recolouring would tint the whole world instead.
        if (!show || PiP.Value)
        {
            // Deactivated rather than destroyed, so switching on again reuses them.
            if (_lightGo != null) _lightGo.SetActive(false);
            if (_volumeGo != null) _volumeGo.SetActive(false);
            return;
        }

        // Guards against values edited into the preferences file: 5 becomes 3 and 0 becomes 0.25.
        float brightness = Mathf.Clamp(Brightness.Value, 0.25f, 3f);

        if (_lightGo == null)
        {
            _lightGo = new GameObject("IxvaVel_NightVision_IR");
            _lightGo.transform.SetParent(head, false);
            _lightGo.transform.localPosition = new Vector3(0f, 0.05f, 0.05f);

            _light = _lightGo.AddComponent<Light>();
            _light.type = LightType.Spot;
            _light.spotAngle = 110f;
            _light.innerSpotAngle = 70f;
            _light.range = 90f;
            _light.color = new Color(0.75f, 1f, 0.8f);
            _light.shadows = LightShadows.None;
            _light.renderMode = LightRenderMode.ForcePixel;
        }

        // Brightness 2 gives an intensity of 1.2.
        _light.intensity = 0.6f * brightness;

        if (!_lightGo.activeSelf) _lightGo.SetActive(true);

        if (!EnsurePost()) return;

        _volumeGo.SetActive(true);

        // Brightness 1 gives +0.5 EV.
        SetF(_color.postExposure, 0.5f * brightness);
        SetF(_color.saturation, -100f);             //greyscale...
        SetF(_color.contrast, 18f);
        _color.colorFilter.value = new Color(0.45f, 1f, 0.5f);   //...re-tinted to image-intensifier green
        // colorFilter is a ColorParameter, which the SetF overloads don't cover.
        _color.colorFilter.overrideState = true;

        SetF(_bloom.intensity, 0.8f);
        SetF(_bloom.threshold, 0.9f);

        SetF(_vignette.intensity, 0.4f);

        PostOnCameras();
    }

    /// <summary>
    /// Creates the volume the first time.  False when this build has
    /// no post-processing: night vision stays the light and the gain.
    /// </summary>
    static bool EnsurePost()
    {
        // Null means untested. False gives up for the rest of the session.
        if (_post == false) return false;
        if (_volumeGo != null) return true;

        try
        {
            // Both are needed: the renderer's post-processing data, and the uber post shader that
            // applies the effects.
            _post = HasPostData()
                && Shader.Find("Hidden/Universal Render Pipeline/UberPost") != null;

            if (_post == false)
            {
                Log.Msg("No post-processing in this build: night vision uses its light and gain");
                return false;
            }

            _volumeGo = new GameObject("IxvaVel_NightVision_Volume");
            UnityEngine.Object.DontDestroyOnLoad(_volumeGo);

            var volume = _volumeGo.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 2000f;        //over whatever the level came with
            volume.weight = 1f;

            var profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
            // Keeps the runtime-made profile from being unloaded as unused, since no scene asset
            // refers to it.
            profile.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Created with no overrides. SetF then switches on only the parameters Apply sets.
            _color      = profile.Add(Il2CppType.Of<ColorAdjustments>(), false).Cast<ColorAdjustments>();
            _bloom      = profile.Add(Il2CppType.Of<Bloom>(), false).Cast<Bloom>();
            _vignette   = profile.Add(Il2CppType.Of<Vignette>(), false).Cast<Vignette>();

            volume.sharedProfile = profile;
        }
        catch (Exception e)
        {
            _post = false;      //not worth retrying every frame
            Log.Msg("Night vision post-processing unavailable: " + e.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A volume only shows through cameras whose data says to run
    /// post-processing; the rig's don't by default.
    /// </summary>
    static void PostOnCameras()
    {
        var rm = Player.RigManager;
        if (rm == null) return;

        foreach (var cam in rm.GetComponentsInChildren<Camera>(false))
        {
            if (cam == null || cam.targetTexture != null) continue;     //cameras rendering to textures

            var data = cam.GetComponent<UniversalAdditionalCameraData>();
            if (data == null)
                data = cam.gameObject.AddComponent<UniversalAdditionalCameraData>();

            if (!data.renderPostProcessing)
                data.renderPostProcessing = true;

            //And the layer the volume is on, or it's never in the stack.
            data.volumeLayerMask = (LayerMask)((int)data.volumeLayerMask | 1);
        }
    }

    /// <summary>
    /// Without overrideState the volume ignores the value.
    /// </summary>
    static void SetF(ClampedFloatParameter p, float v) { p.value = v; p.overrideState = true; }
    static void SetF(MinFloatParameter p, float v)     { p.value = v; p.overrideState = true; }
    static void SetF(FloatParameter p, float v)        { p.value = v; p.overrideState = true; }

    /// <summary>
    /// Only the universal and forward renderer data are recognised. Any other renderer, or an
    /// exception, counts as no post-processing.
    /// </summary>
    static bool HasPostData()
    {
        try
        {
            var pipeline = UniversalRenderPipeline.asset;
            var renderer = pipeline?.scriptableRendererData;
            if (renderer == null) return false;

            var universal = renderer.TryCast<UniversalRendererData>();
            if (universal != null) return universal.postProcessData != null;

            var forward = renderer.TryCast<ForwardRendererData>();
            if (forward != null) return forward.postProcessData != null;
        }
        catch { }

        return false;
    }
}

/// <summary>Goggle builds; the value travels as a byte and indexes three-slot caches.</summary>
internal enum GoggleModel { Single, Dual, Quad }
