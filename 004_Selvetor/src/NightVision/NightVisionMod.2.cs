/*
 * Night vision module that keeps an On preference, switched from a BoneMenu page or by gripping
 * with a hand held at the forehead, and each frame Apply turns the effect on or off. Every frame
 * it drives Intensifier with a gain limit of 64 on Android or 8 otherwise; off Android it also
 * places a spot light on the head and a global URP Volume with colour, bloom and vignette
 * overrides. LabFusion and Timeline are optional: they are found by melon name in late init and
 * reached only through NoInlining wrappers, and a failure in either turns that integration off.
 * With Fusion present, the on state is sent reliably when it changes and resent every two seconds
 * while it stays on.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;
using Selvetor;

namespace NightVision
{
    public class NightVisionMod : SelvetorModule
    {
        /// <summary>
        /// Seconds between repeat sends while night vision stays on.
        /// </summary>
        private const float ResendEvery = 2f;
        /// <summary>
        /// Gain limits handed to Intensifier; Android gets the higher one, and there Apply stops
        /// before the light and the post effect.
        /// </summary>
        private const float GainLimitQuest = 64f;
        private const float GainLimitPc = 8f;

        public override string Name => "Night Vision";

        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// Menu callbacks write these entries and save at once.
        /// </summary>
        internal static MelonPreferences_Entry<bool> On, Gesture, AutoGain, PitchBlack, Grain, FollowReplays;
        internal static MelonPreferences_Entry<float> Brightness;

        private static bool FusionLoaded;
        private static bool TimelineLoaded;
        private static bool _quest;
        private static bool _replayView; // The open Timeline replay has night vision on

        // Synced to your friends while Fusion is around
        private static bool _sentDown;
        /// <summary>
        /// Game time when the next repeat send is due.
        /// </summary>
        private static float _nextSend;

        // PC effect
        private static GameObject _lightGo, _volumeGo;
        private static Light _light;
        private static ColorAdjustments _color;
        private static Bloom _bloom;
        private static Vignette _vignette;
        /// <summary>
        /// Null means not yet tested, true means the Volume exists, false means post-processing was
        /// given up for the session.
        /// </summary>
        private static bool? _post;

        // Forehead gesture
        private static bool _leftWas, _rightWas;
        /// <summary>
        /// Earliest time the gesture may toggle again.
        /// </summary>
        private static float _nextToggle;

        /// <summary>
        /// Earliest time Warn may log again.
        /// </summary>
        private static float _nextError;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("NightVision");
            On = _prefs.CreateEntry("On", false, "Night vision on");
            Gesture = _prefs.CreateEntry("ForeheadGesture", true, "Touch your forehead + grip to toggle");
            Brightness = _prefs.CreateEntry("Brightness", 1.0f, "Night vision brightness");
            AutoGain = _prefs.CreateEntry("AutoBrightness", true, "Brighten more the darker it is where you stand");
            PitchBlack = _prefs.CreateEntry("LightUpPitchBlack", true, "Even light where a map is pitch black");
            Grain = _prefs.CreateEntry("Grain", true, "Image intensifier grain");
            FollowReplays = _prefs.CreateEntry("FollowReplays", true, "Your view goes night vision while a Timeline replay has it on");

            _quest = HelperMethods.IsAndroid();
            Hooking.OnLevelLoaded += _ =>
            {
                // Only the light references are dropped; Apply builds a new light after the load,
                // while the Volume is DontDestroyOnLoad and is kept.
                _lightGo = null; _light = null;
                Intensifier.OnLevelLoaded();
                if (FusionLoaded) RemoteGoggles.Clear();
                if (TimelineLoaded) TimelineLevelLoaded();
            };
        }

        public override void OnLateInitializeMelon()
        {
            // Detect by name, not the type: referencing LabFusion at load time would fail without it
            FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
            {
                try { FusionRegister(); }
                catch (Exception e)
                {
                    // Clearing the flag keeps OnUpdate and level loads from calling into Fusion
                    // again.
                    FusionLoaded = false;
                    Diagnostics.Report(Name, "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message);
                    Log.Warning("Fusion sync unavailable: " + e.Message);
                }
            }

            // Timeline is detected the same way as Fusion
            TimelineLoaded = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
            if (TimelineLoaded)
            {
                try { TimelineRegister(); }
                catch (Exception e)
                {
                    TimelineLoaded = false;
                    Diagnostics.Report(Name, "Timeline support couldn't start (Timeline version mismatch?): " + e.Message);
                    Log.Warning("Timeline support unavailable: " + e.Message);
                }
            }

            var page = Selvetor.IxvaVel.Menu.CreatePage("Night Vision", new Color(0.30f, 1f, 0.35f));
            page.CreateBool("Night Vision", Color.white, On.Value, v => Set(v));
            // Starts at the saved value, from 0.25 to 3.0 in 0.25 steps; Apply clamps to the same
            // range.
            page.CreateFloat("Brightness", Color.white, Brightness.Value, 0.25f, 0.25f, 3.0f,
                v => { Brightness.Value = v; Save(); });
            page.CreateBool("Auto Brightness", Color.white, AutoGain.Value, v => { AutoGain.Value = v; Save(); });
            page.CreateBool("Light Up Pitch Black Maps", Color.white, PitchBlack.Value, v => { PitchBlack.Value = v; Save(); });
            page.CreateBool("Grain", Color.white, Grain.Value, v => { Grain.Value = v; Save(); });
            page.CreateBool("Follow Timeline Replays", Color.white, FollowReplays.Value, v => { FollowReplays.Value = v; Save(); });
            page.CreateBool("Forehead + Grip Toggles", Color.white, Gesture.Value, v => { Gesture.Value = v; Save(); });
        }

        private static void Save() => _prefs.SaveToFile(false);

        /// <summary>
        /// Shared by the menu toggle and the gesture; the value is saved on every change.
        /// </summary>
        private static void Set(bool on)
        {
            On.Value = on;
            Save();
        }

        public override void OnUpdate()
        {
            try
            {
                if (Gesture.Value) CheckGesture();
                if (TimelineLoaded)
                {
                    // The result says whether the viewed replay has night vision on, and Apply
                    // reads it in the same frame.
                    try { _replayView = TimelineTick(On.Value); }
                    catch (Exception e)
                    {
                        // Disable only the replay follow
                        TimelineLoaded = false;
                        _replayView = false;
                        Log.Warning("Timeline support disabled: " + e.Message);
                    }
                }
                // Apply runs after the Timeline tick so _replayView is up to date.
                Apply();
                NightGoggles.Tick(Time.unscaledDeltaTime);
                if (FusionLoaded)
                    try { SyncToFriends(); }
                    catch (Exception e) { Warn("Fusion sync failed: " + e.Message); }
            }
            catch (Exception e) { Warn("Night vision: " + e.Message); }
        }

        /// <summary>
        /// Limits logging to one warning per 10 seconds, so a fault that repeats every frame does
        /// not flood the log.
        /// </summary>
        private static void Warn(string what)
        {
            if (Time.time < _nextError) return;
            _nextError = Time.time + 10f;
            Log.Warning(what);
        }

        private static void CheckGesture()
        {
            var head = Player.Head;
            if (head == null || Time.time < _nextToggle) return;

            // The target point is 10 cm up and 8 cm forward of the head, along the head's own
            // axes.
            var forehead = head.position + head.up * 0.10f + head.forward * 0.08f;
            bool l = Pressed(true, Player.LeftHand, forehead, ref _leftWas);
            bool r = Pressed(false, Player.RightHand, forehead, ref _rightWas);
            if (!l && !r) return;
            // Either hand toggles, then a 0.6 second cooldown stops one reach from toggling twice.
            _nextToggle = Time.time + 0.6f;
            Set(!On.Value);
        }

        /// <summary>
        /// Detects a fresh grip with hysteresis: above 0.6 counts as gripped, and was resets only
        /// below 0.3. For example 0.7 gives an edge, a dip to 0.5 and back to 0.7 gives none, while
        /// a drop to 0.2 and back to 0.7 gives one. The edge counts only for an empty hand within
        /// 18 cm of the forehead.
        /// </summary>
        private static bool Pressed(bool isLeft, Il2CppSLZ.Marrow.Hand hand, Vector3 forehead, ref bool was)
        {
            float g = 0f;
            try
            {
                var device = InputDevices.GetDeviceAtXRNode(isLeft ? XRNode.LeftHand : XRNode.RightHand);
                // If reading fails, g stays 0 and the grip reads as released.
                if (device.isValid) device.TryGetFeatureValue(CommonUsages.grip, out g);
            }
            catch { }

            bool gripped = g > 0.6f;
            bool edge = gripped && !was;
            if (!gripped && g < 0.3f) was = false;
            else if (gripped) was = true;
            if (!edge || hand == null || hand.m_CurrentAttachedGO != null) return false;
            // Squared distances are compared, so 0.18 squared, or 0.0324, is the limit.
            return (hand.transform.position - forehead).sqrMagnitude < 0.18f * 0.18f;
        }

        // LabFusion calls live behind NoInlining so their types only load when called
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FusionRegister() => NightVisionNet.Register();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FusionSend(bool down, bool reliable) => NightVisionNet.Send(down, reliable);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RigManager FusionRig(byte id) => NightVisionNet.RigOf(id);

        // Same trick for Timeline.dll: nothing in this type may name a Timeline type or it
        // won't load in an install without it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TimelineRegister() => NightVisionTimeline.Register();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TimelineTick(bool down) => NightVisionTimeline.Tick(down);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TimelineLevelLoaded()
        {
            try { NightVisionTimeline.Clear(); }
            catch (Exception e) { Log.Warning("Timeline night vision cleanup failed: " + e.Message); }
        }

        /// <summary>
        /// RemoteGoggles ticks every frame. A change sends reliably, and staying on resends
        /// unreliably every 2 s, but staying off sends nothing. For example, turning on at t=10
        /// sends reliably, t=12 resends, and turning off at t=13 sends false reliably once.
        /// </summary>
        private static void SyncToFriends()
        {
            RemoteGoggles.Tick();

            bool down = On.Value;
            bool edge = down != _sentDown;
            if (!edge && (!down || Time.time < _nextSend)) return;
            _sentDown = down;
            _nextSend = Time.time + ResendEvery;
            FusionSend(down, edge);
        }

        // The camera's rotation relative to the avatar's head bone
        internal static bool FaceInHead(out Quaternion face)
        {
            // Returns false if the rig, avatar, humanoid animator, head bone or camera head is
            // missing. Otherwise head.rotation * face gives the camera rotation.
            face = Quaternion.identity;
            var rm = Player.RigManager;
            var avatar = rm == null ? null : rm.avatar;
            Animator animator = avatar == null ? null : avatar.animator;
            Transform head = animator != null && animator.isHuman
                ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            Transform cameraHead = Player.Head;
            if (head == null || cameraHead == null) return false;
            face = Quaternion.Inverse(head.rotation) * cameraHead.rotation;
            return true;
        }

        private static void Apply()
        {
            var head = Player.Head;
            // Either the player's own toggle or a followed replay turns it on, but only with a
            // head present and neither AC130.Gunner nor Cram.CramCamera active.
            bool want = (On.Value || (FollowReplays.Value && _replayView)) && head != null && !AC130.Gunner.Active && !Cram.CramCamera.Active;

            // Runs every frame, even when off, so Intensifier also sees the off state.
            Intensifier.Apply(want, _quest ? GainLimitQuest : GainLimitPc);

            // PC only: the light and the post effect
            if (_quest) return;

            if (!want)
            {
                if (_lightGo != null) _lightGo.SetActive(false);
                if (_volumeGo != null) _volumeGo.SetActive(false);
                return;
            }

            // A stored value outside the slider range is clamped, so 5 becomes 3.
            float b = Mathf.Clamp(Brightness.Value, 0.25f, 3f);

            // A light just in front of your eyes, aimed where you look
            if (_lightGo == null)
            {
                _lightGo = new GameObject("IxvaVel_NightVision_IR");
                _lightGo.transform.SetParent(head, false);
                _lightGo.transform.localPosition = new Vector3(0, 0.05f, 0.05f);
                _light = _lightGo.AddComponent<Light>();
                _light.type = LightType.Spot;
                _light.spotAngle = 110f;
                _light.innerSpotAngle = 70f;
                _light.range = 90f;
                _light.color = new Color(0.75f, 1f, 0.8f);
                _light.shadows = LightShadows.None;
                _light.renderMode = LightRenderMode.ForcePixel;
            }
            // Light intensity is 0.6 × brightness, so 1.5 gives 0.9, and post exposure below gives
            // 0.75.
            _light.intensity = 0.6f * b;
            if (!_lightGo.activeSelf) _lightGo.SetActive(true);

            // The green overlay
            if (EnsurePost())
            {
                _volumeGo.SetActive(true);
                SetF(_color.postExposure, 0.5f * b);
                SetF(_color.saturation, -100f);
                SetF(_color.contrast, 18f);
                _color.colorFilter.value = new Color(0.45f, 1f, 0.5f);
                _color.colorFilter.overrideState = true;
                SetF(_bloom.intensity, 0.8f);
                SetF(_bloom.threshold, 0.9f);
                SetF(_vignette.intensity, 0.4f);
                // Runs every frame while on, so cameras added to the rig later are also covered.
                PostOnCameras();
            }
        }

        // A global Volume, created once; gives up for good when the build has no post-processing
        private static bool EnsurePost()
        {
            // A false result stays for the session, so the checks and creation are not retried.
            if (_post == false) return false;
            if (_volumeGo != null) return true;
            try
            {
                // Needs both renderer post-process data and the UberPost shader.
                _post = HasPostData() && Shader.Find("Hidden/Universal Render Pipeline/UberPost") != null;
                if (_post == false) { Log.Msg("No post-processing in this build: night vision uses its light and gain"); return false; }

                _volumeGo = new GameObject("IxvaVel_NightVision_Volume");
                // Kept across level loads, so the Volume is built once per session.
                UnityEngine.Object.DontDestroyOnLoad(_volumeGo);
                var vol = _volumeGo.AddComponent<Volume>();
                vol.isGlobal = true;
                // A high priority so these overrides outrank scene volumes with lower priority.
                vol.priority = 2000f;
                vol.weight = 1f;

                // Il2Cpp objects are created through Il2CppType.Of and then cast back to the
                // managed type.
                var profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
                // Keeps the profile from being freed when unused assets are unloaded.
                profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Components are added with no overrides active; only parameters later set through
                // SetF take effect.
                _color = profile.Add(Il2CppType.Of<ColorAdjustments>(), false).Cast<ColorAdjustments>();
                _bloom = profile.Add(Il2CppType.Of<Bloom>(), false).Cast<Bloom>();
                _vignette = profile.Add(Il2CppType.Of<Vignette>(), false).Cast<Vignette>();
                vol.sharedProfile = profile;
                return true;
            }
            catch (Exception e)
            {
                _post = false;
                Log.Msg("Night vision post-processing unavailable: " + e.Message);
                return false;
            }
        }

        private static void PostOnCameras()
        {
            var rig = Player.RigManager;
            if (rig == null) return;
            foreach (var cam in rig.GetComponentsInChildren<Camera>(false))
            {
                if (cam == null || cam.targetTexture != null) continue; // cameras rendering to a texture stay clean
                var ucd = cam.GetComponent<UniversalAdditionalCameraData>();
                if (ucd == null) ucd = cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
                // Post-processing is switched on for each rig camera that renders to the screen.
                if (!ucd.renderPostProcessing) ucd.renderPostProcessing = true;
                // Adds bit 0, the Default layer, which is the layer of the new Volume object.
                ucd.volumeLayerMask |= 1;
            }
        }

        // The override only takes effect with overrideState set
        private static void SetF(ClampedFloatParameter p, float v) { p.value = v; p.overrideState = true; }
        private static void SetF(MinFloatParameter p, float v) { p.value = v; p.overrideState = true; }
        private static void SetF(FloatParameter p, float v) { p.value = v; p.overrideState = true; }

        /// <summary>
        /// Accepts either renderer data type; a missing asset, an unknown type or an exception
        /// gives false.
        /// </summary>
        private static bool HasPostData()
        {
            try
            {
                var data = UniversalRenderPipeline.asset?.scriptableRendererData;
                if (data == null) return false;
                var u = data.TryCast<UniversalRendererData>();
                if (u != null) return u.postProcessData != null;
                var f = data.TryCast<ForwardRendererData>();
                if (f != null) return f.postProcessData != null;
            }
            catch { }
            return false;
        }
    }
}
