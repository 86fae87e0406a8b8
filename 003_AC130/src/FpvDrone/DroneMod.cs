/*
 * Adds player-flown FPV drones to the game. DroneAudio builds a looping motor tone once and sets
 * its volume and pitch from throttle each frame. DroneMod keeps one local drone in static state
 * (_drone, _connected, _droneId) and runs its life cycle: spawn, auto-connect through the shared
 * goggles, stick input shaped in ReadSticks and stepped in OnFixedUpdate, then detonation or
 * removal. When LabFusion or Timeline is detected, state and events also go out to those
 * integrations. OnInitializeMelon must run before anything else, because every other path reads
 * the preference entries it creates.
 */
using System;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Selvetor;

namespace FpvDrone
{
    /// <summary>Sine drone sound with engine-like harmonics, synthesized at runtime.</summary>
    internal static class DroneAudio
    {
        /// <summary>
        /// Synthesized tone cached on the first GetClip call and reused for every drone after that.
        /// </summary>
        private static AudioClip _clip;

        /// <summary>
        /// Adds a looping, fully 3D AudioSource and starts it playing at zero volume, so it stays
        /// silent until Drive raises the volume. The caller keeps the returned source and passes it
        /// back to Drive.
        /// </summary>
        internal static AudioSource Attach(GameObject drone)
        {
            var src = drone.AddComponent<AudioSource>();
            src.clip = GetClip();
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 1.5f;
            src.maxDistance = 60f;
            src.dopplerLevel = 0.6f;
            // Starting at zero lets Drive fade the sound in at its fixed rate instead of popping
            // to full level.
            src.volume = 0f;
            // If the mixer-group lookup throws, the exception is swallowed and the source stays on
            // Unity's default output, so attaching still succeeds.
            try
            {
                // route through the game's mixer group when available
                var group = BoneLib.Audio.HardInteraction;
                if (group != null)
                    src.outputAudioMixerGroup = group;
            }
            catch
            {
            }

            src.Play();
            return src;
        }

        /// <summary>Prefer the shipped Sounds/drone.wav; fall back to the synthesized motor tone.</summary>
        internal static void Drive(AudioSource src, float throttle01, bool motorsOn, float masterVolume)
        {
            if (src == null)
                return;
            // The file is looked up on every call. The first time it is found and differs from the
            // current clip, the source switches to it and restarts. Later calls skip this because
            // src.clip already equals file.
            var file = Selvetor.Sounds.Get("drone.wav");
            if (file != null && src.clip != file)
            {
                src.clip = file;
                // A random start in the first 90% of the file keeps several drones from playing in
                // phase. For example, a 10 s file starts anywhere from 0 to 9 s.
                src.time = UnityEngine.Random.Range(0f, file.length * 0.9f);
                src.Play();
            }

            // Volume rises linearly from an idle floor of 0.35 to 1 with throttle, then is scaled
            // by master volume. Example: throttle 0.5 and volume 0.8 give Lerp(0.35, 1, 0.5) =
            // 0.675, times 0.8 = 0.54. With motors off the target is 0, so the sound fades out.
            float target = motorsOn ? Mathf.Lerp(0.35f, 1f, throttle01) * masterVolume : 0f;
            // At 3 units per second, a full swing from 0 to 1 takes about a third of a second at
            // any frame rate.
            src.volume = Mathf.MoveTowards(src.volume, target, Time.deltaTime * 3f);
            // The recorded file gets a narrower pitch range (0.85–1.3) than the synthesized tone
            // (0.75–1.9). Both rise linearly with throttle, and Lerp clamps throttle to 0–1.
            src.pitch = file != null
                ? Mathf.Lerp(0.85f, 1.3f, throttle01)
                : Mathf.Lerp(0.75f, 1.9f, throttle01);
        }

        /// <summary>
        /// Builds exactly one second of mono audio, so the loop repeats every second. The noise
        /// generator starts from a constant seed, so every run produces the same samples.
        /// </summary>
        private static AudioClip GetClip()
        {
            if (_clip != null)
                return _clip;

            const int rate = 22050;
            const int samples = rate;
            var data = new float[samples];
            uint rng = 1234567u;
            float lp = 0f;
            // fundamentals around 220 Hz with harmonics
            int[] harmonics = { 220, 226, 231, 238 }; // detuned stack = beating
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)rate;
                float tone = 0f;
                foreach (int h in harmonics)
                {
                    // Phase of one stacked fundamental. Its partials at 2x, 3x and 4x have
                    // amplitudes 0.5, 0.25, 0.12 and 0.06, which sum to at most 0.93.
                    float ph = 2f * Mathf.PI * h * t;
                    tone += Mathf.Sin(ph) * 0.5f
                            + Mathf.Sin(ph * 2f) * 0.25f
                            + Mathf.Sin(ph * 3f) * 0.12f
                            + Mathf.Sin(ph * 4f) * 0.06f;
                }

                // Averaging over the four fundamentals keeps the tone within about ±0.93.
                tone /= harmonics.Length;

                // high-frequency prop noise (low-passed white noise, gently amplitude modulated)
                rng = rng * 1664525u + 1013904223u;
                // The top 23 bits of the 32-bit linear congruential state, divided by 2^23, give a
                // value in [0, 1). That value is then mapped to [-1, 1).
                float white = ((float)(rng >> 9) / 8388608f) * 2f - 1f;
                // One-pole low-pass filter: each sample moves 15% of the way toward the new noise
                // value.
                lp += (white - lp) * 0.15f;
                // Amplitude wobble between 0.7 and 1.0, cycling 30 times per second.
                float mod = 0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * 30f * t);

                // Mixes the modulated tone with 0.35 of the filtered noise, scales by 0.6, and
                // clamps to the valid sample range.
                data[i] = Mathf.Clamp((tone * mod + lp * 0.35f) * 0.6f, -1f, 1f);
            }

            // Created non-streaming, so all samples are supplied at once by SetData.
            _clip = AudioClip.Create("FPV_Motor", samples, 1, rate, false);
            _clip.SetData(data, 0);
            // Stops unused-asset cleanup from unloading the cached clip while no drone is using
            // it.
            _clip.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            return _clip;
        }
    }

    /// <summary>Quad/War FPV drones with freecam flight, FPV goggles, and Fusion sync.</summary>
    public class DroneMod : SelvetorModule
    {
        /// <summary>
        /// Assigned in OnInitializeMelon. Static code that logs depends on that having run first.
        /// </summary>
        internal static MelonLogger.Instance Log;
        internal static DroneMod Instance;

        /// <summary>
        /// A single goggles instance shared by every drone. Connect, LinkLost, ForceOff and Tick
        /// all act on it.
        /// </summary>
        private static readonly FpvGoggles _goggles = new FpvGoggles();

        /// <summary>
        /// Every entry below lives in this category, and Save writes the whole category to file.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// Holds the enum name as text. CurrentMode parses it and falls back to Angle for unknown
        /// text.
        /// </summary>
        internal static MelonPreferences_Entry<string> Mode;
        internal static MelonPreferences_Entry<float> Sensitivity;
        internal static MelonPreferences_Entry<float> AcroRate;
        internal static MelonPreferences_Entry<float> YawRate;
        internal static MelonPreferences_Entry<float> MaxTilt;
        internal static MelonPreferences_Entry<float> Expo;
        internal static MelonPreferences_Entry<float> Deadzone;
        internal static MelonPreferences_Entry<float> Speed;
        internal static MelonPreferences_Entry<float> CameraTilt;
        internal static MelonPreferences_Entry<bool> InvertPitch;
        internal static MelonPreferences_Entry<string> Quality;
        internal static MelonPreferences_Entry<bool> HalfRate;
        internal static MelonPreferences_Entry<string> Blast;
        internal static MelonPreferences_Entry<float> Volume;
        internal static MelonPreferences_Entry<float> DroneSize;
        internal static MelonPreferences_Entry<float> WingSpeedMph;

        /// <summary>
        /// The one local drone. Spawning a new drone removes the old one first.
        /// </summary>
        private static Drone _drone;
        /// <summary>
        /// True while the goggles are linked and the pilot's sticks drive the drone. The drone can
        /// be alive while this is false, for example after Disconnect.
        /// </summary>
        private static bool _connected;
        private static float _connectTime;
        /// <summary>
        /// Incremented on every spawn so network state and events name the current drone. As a byte
        /// it wraps from 255 back to 0.
        /// </summary>
        private static byte _droneId;
        /// <summary>
        /// Time.time at which the next Fusion state send is allowed.
        /// </summary>
        private static float _nextNetSend;

        /// <summary>
        /// Previous-frame button states used for rising-edge detection. They start true and are
        /// reset to true in Connect, so a button already held when the link opens must be released
        /// before it counts.
        /// </summary>
        private static bool _lastRightTrigger = true;
        private static bool _lastLeftTrigger = true;
        private static bool _lastModeButton = true;
        /// <summary>
        /// Seconds both grips have been held without a break. Releasing either grip resets it to
        /// zero.
        /// </summary>
        private static float _bothGripsTime;
        /// <summary>
        /// Lets FreezeBody act only when the state actually changes, so a second freeze cannot
        /// overwrite the saved jump and snap settings with zeros.
        /// </summary>
        private static bool _bodyFrozen;

        public override string Name => "FPV Drones";

        private static FlightMode CurrentMode => Parse(Mode.Value, FlightMode.Angle);
        private static WarBlast CurrentBlast => Parse(Blast.Value, WarBlast.Grenade);

        internal static bool FusionLoaded { get; private set; }
        internal static bool TimelineLoaded { get; private set; }

        /// <summary>
        /// True only while the link is up and the local drone exists and is alive.
        /// </summary>
        internal static bool Flying => _connected && _drone != null && _drone.Alive;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            Instance = this;
            _prefs = MelonPreferences.CreateCategory("FpvDrones");
            Mode = _prefs.CreateEntry("Mode", "Angle", "Flight mode");
            Sensitivity = _prefs.CreateEntry("Sensitivity", 1.0f, "Overall stick sensitivity");
            AcroRate = _prefs.CreateEntry("AcroRate", 650f, "Acro roll/pitch rate (deg/s)");
            YawRate = _prefs.CreateEntry("YawRate", 220f, "Yaw rate (deg/s)");
            MaxTilt = _prefs.CreateEntry("MaxTilt", 50f, "Angle mode max tilt (deg)");
            Expo = _prefs.CreateEntry("Expo", 0.3f, "Stick expo (softer center)");
            Deadzone = _prefs.CreateEntry("Deadzone", 0.08f, "Stick deadzone");
            Speed = _prefs.CreateEntry("Speed", 1.0f, "Speed multiplier");
            CameraTilt = _prefs.CreateEntry("CameraTilt", 20f, "FPV camera uptilt (deg)");
            InvertPitch = _prefs.CreateEntry("InvertPitch", false, "Invert pitch");
            // These are only the entry defaults: Android starts at Low quality with half-rate
            // video, other platforms at Medium and full rate.
            bool android = HelperMethods.IsAndroid();
            Quality = _prefs.CreateEntry("Quality", android ? "Low" : "Medium", "Goggles video quality");
            HalfRate = _prefs.CreateEntry("HalfRateVideo", android, "Render drone video every other frame (faster)");
            Blast = _prefs.CreateEntry("WarBlast", "Grenade", "War drone explosion");
            Volume = _prefs.CreateEntry("Volume", 0.8f, "Drone sound volume");
            DroneSize = _prefs.CreateEntry("DroneSize", 1.8f, "Drone model size");
            WingSpeedMph = _prefs.CreateEntry("WingSpeedMph", 300f, "Kamikaze Wing speed (mph)");

            // On level load, all local drone state is dropped through ResetAll, without destroying
            // anything or sending a network removal.
            Hooking.OnLevelLoaded += _ => ResetAll();
            Hooking.OnPostFireGun += Shooting.OnGunFired;
            // Death drops the link and unfreezes the body but leaves the drone in the world.
            Hooking.OnPlayerDeath += _ =>
            {
                if (_connected)
                    LoseLink("SIGNAL LOST");
            };
            PatchInputBlock();
        }

        public override void OnLateInitializeMelon()
        {
            // Fusion is detected by registered melon name. If registration throws, the flag is
            // cleared so every later sync call is skipped.
            FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
            {
                try
                {
                    DroneNet.Register();
                    Log.Msg("Fusion sync enabled.");
                }
                catch (Exception ex)
                {
                    FusionLoaded = false;
                    Diagnostics.Report("FpvDrones", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + ex.Message);
                    Log.Warning("Fusion found but drone sync could not register: " + ex.Message);
                }
            }

            // Timeline is detected by loaded assembly name. A failed registration clears the flag
            // the same way as for Fusion.
            TimelineLoaded = AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => a.GetName().Name == "Timeline");
            if (TimelineLoaded)
            {
                try
                {
                    DroneTimeline.Register();
                }
                catch (Exception ex)
                {
                    TimelineLoaded = false;
                    Diagnostics.Report("FpvDrones", "Timeline support couldn't start (Timeline version mismatch?): " + ex.Message);
                    Log.Warning("Timeline support unavailable: " + ex.Message);
                }
            }

            // The menu is built last, after the optional integrations have been probed.
            CreateMenu();
        }

        // ---------- spawning ----------

        private static void SpawnDrone(DroneType type)
        {
            // Without a head transform nothing spawns and the current drone is kept.
            var head = Player.Head;
            if (head == null)
                return;

            // Removes any existing drone first and sends its removal event when Fusion is loaded.
            RemoveDrone(true);
            // Head forward flattened onto the horizontal plane. Looking straight up or down leaves
            // a near-zero vector, so world forward is used instead.
            Vector3 flatForward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            if (flatForward.sqrMagnitude < 0.01f)
                flatForward = Vector3.forward;

            // Size is clamped to 0.5–4 here; the menu slider spans 1–3.
            float size = Mathf.Clamp(DroneSize.Value, 0.5f, 4f);
            // With size 1.8 the drone appears 1 + 0.54 = 1.54 m ahead and 0.4 m below the head.
            Vector3 pos = head.position + flatForward * (1f + 0.3f * size) + Vector3.down * 0.4f;
            Quaternion rot = Quaternion.LookRotation(flatForward, Vector3.up);

            // Kamikaze Wings spawn further out, above head height and slightly nose-up
            if (type == DroneType.Wing)
            {
                // With size 1.8 a Wing appears 3 + 2.7 = 5.7 m ahead and 1.5 m above the head. The
                // −12° turn about local X tips the nose up.
                pos = head.position + flatForward * (3f + 1.5f * size) + Vector3.up * 1.5f;
                rot = Quaternion.LookRotation(flatForward, Vector3.up) * Quaternion.Euler(-12f, 0f, 0f);
            }

            // The id is incremented before spawning so everything sent for the new drone carries
            // the new id.
            _droneId++;
            _drone = Drone.Spawn(type, pos, rot, size);
            // Spawning connects straight away; the Reconnect menu entry reaches Connect later.
            Connect();
        }

        private static void Connect()
        {
            if (_drone == null || !_drone.Alive)
            {
                Notify("No drone to connect to - spawn one first");
                return;
            }

            try
            {
                // Wing cameras use a fixed −4° tilt; other types use the uptilt preference.
                _goggles.Connect(_drone.Model.CameraMount, _drone.Type == DroneType.Wing ? -4f : CameraTilt.Value);
            }
            catch (Exception ex)
            {
                // On failure the goggles are forced off and the drone is left unarmed and
                // unconnected.
                _goggles.ForceOff();
                Log.Error("FPV link failed: " + ex);
                Notify("Link failed: " + ex.Message);
                return;
            }

            _drone.Arm();
            _connected = true;
            _connectTime = Time.time;
            // Resetting to true keeps a trigger already held during spawn from detonating or
            // disconnecting right away.
            _lastRightTrigger = _lastLeftTrigger = _lastModeButton = true;
            FreezeBody(true);
        }

        private static void Disconnect()
        {
            // Motors are switched off, but the drone stays in the world and can be reconnected.
            if (!_connected)
                return;
            _drone.MotorsOn = false;
            LoseLink("DISCONNECTED");
        }

        // ---------- detonation / removal ----------

        private static void Detonate()
        {
            if (_drone == null || _drone.Go == null)
                return;

            // Position and type are captured before the drone is destroyed at the end.
            Vector3 pos = _drone.Go.transform.position;
            DroneType type = _drone.Type;
            Explosions.Spawn(type, CurrentBlast, pos);

            if (TimelineLoaded)
            {
                try
                {
                    DroneTimeline.OnExplosion(type, CurrentBlast, pos);
                }
                catch (Exception ex)
                {
                    Log.Warning("Timeline explosion record failed: " + ex.Message);
                }
            }

            if (FusionLoaded)
            {
                // Sends event code 1 with the local owner and this drone's id. SafeNet logs a send
                // failure instead of stopping the detonation.
                SafeNet(() => DroneNet.SendEvent(DroneNet.LocalId, _droneId, 1, type, CurrentBlast, pos));
            }

            // The link-lost title depends on type: Normal drones show SIGNAL LOST, others TARGET
            // HIT.
            if (_connected)
                LoseLink(type == DroneType.Normal ? "SIGNAL LOST" : "TARGET HIT", explode: true);

            _drone.Destroy();
            _drone = null;
        }

        // ---------- Timeline accessors ----------

        internal static bool TryGetLocalDrone(out Drone drone)
        {
            // Hands out the current drone even if it is dead; the return value tells the caller
            // whether it is alive.
            drone = _drone;
            return drone != null && drone.Alive;
        }

        internal static void OnLocalDroneShot()
        {
            Detonate();
        }

        internal static void SendShotHit(byte owner, byte id)
        {
            // Sends event code 3 addressed by the shot drone's owner and id, with a fixed type,
            // blast and zero position.
            SafeNet(() => DroneNet.SendEvent(owner, id, 3, DroneType.Normal, WarBlast.Grenade, Vector3.zero));
        }

        internal static void OnRemoteShot(byte id)
        {
            // Detonates only when the id matches the current drone, so hits reported for earlier
            // drones are ignored.
            if (_drone != null && _drone.Alive && id == _droneId)
                Detonate();
        }

        private static void LoseLink(string title, bool explode = false)
        {
            // Clearing the flag stops button handling and stick reading, so the drone keeps
            // simulating with zero input.
            _connected = false;
            _goggles.LinkLost(title);
            FreezeBody(false);
        }

        private static void RemoveDrone(bool sendRemove)
        {
            if (_drone == null)
                return;

            // Sends event code 2 only when the caller asks for it and Fusion is loaded.
            if (sendRemove && FusionLoaded)
            {
                DroneType type = _drone.Type;
                SafeNet(() => DroneNet.SendEvent(DroneNet.LocalId, _droneId, 2, type, CurrentBlast, Vector3.zero));
            }

            if (_connected)
                LoseLink("DISCONNECTED");
            _drone.Destroy();
            _drone = null;
        }

        private static void ResetAll()
        {
            // Drops the reference without calling Destroy. Used on level load and after an update
            // exception.
            _drone = null;
            _connected = false;
            _goggles.ForceOff();
            FreezeBody(false);
            RemoteDrones.Clear();
        }

        // ---------- per-frame ----------

        public override void OnFixedUpdate()
        {
            if (_drone == null || !_drone.Alive)
                return;
            try
            {
                // When not connected, default input (all zeros) is fed, so the drone still
                // simulates without pilot input.
                DroneInput input = _connected ? ReadSticks() : default;
                if (_drone.Type == DroneType.Wing)
                {
                    _drone.WingSpeed = Mathf.Clamp(WingSpeedMph.Value, 30f, 500f) * 0.44704f; // mph -> m/s
                    // Invert Pitch also flips the throttle axis for the Wing
                    if (InvertPitch.Value)
                        input.Throttle = -input.Throttle;
                }

                // FixedStep returns true when the drone should detonate. Roll/pitch and yaw rates
                // are multiplied by sensitivity here.
                if (_drone.FixedStep(Time.fixedDeltaTime, input, CurrentMode == FlightMode.Acro,
                        Speed.Value, AcroRate.Value * Sensitivity.Value, MaxTilt.Value, YawRate.Value * Sensitivity.Value))
                {
                    Detonate();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Drone physics failed: " + ex);
                // Any physics exception removes the drone and tells peers it is gone.
                RemoveDrone(true);
            }
        }

        public override void OnUpdate()
        {
            try
            {
                float dt = Time.deltaTime;
                // The drone's object was destroyed elsewhere, so the stale reference is cleared
                // and the link dropped.
                if (_drone != null && _drone.Go == null)
                {
                    _drone = null;
                    if (_connected)
                        LoseLink("SIGNAL LOST");
                }

                if (_connected)
                {
                    // Controls are sampled here, in OnUpdate. ReadSticks in OnFixedUpdate uses the
                    // values last sampled.
                    Controls.Sample();
                    HandleButtons();
                }

                if (_drone != null && _drone.Alive)
                {
                    _drone.FrameUpdate(dt, Volume.Value, _connected);
                    // State is broadcast at most once every 0.05 s, which is about 20 times per
                    // second.
                    if (FusionLoaded && Time.time >= _nextNetSend)
                    {
                        _nextNetSend = Time.time + 0.05f;
                        var t = _drone.Go.transform;
                        var d = _drone;
                        SafeNet(() => DroneNet.SendState(_droneId, d.Type, d.Size, d.MotorsOn, t.position, t.rotation, d.Throttle01));
                    }
                }

                // With no live drone the OSD stays at defaults. The goggles are still ticked every
                // frame.
                FpvGoggles.OsdInfo osd = default;
                if (_drone != null && _drone.Alive)
                {
                    osd.Type = _drone.Type;
                    osd.Acro = CurrentMode == FlightMode.Acro;
                    osd.Throttle01 = _drone.Throttle01;
                    osd.SpeedKmh = _drone.SpeedKmh;
                    osd.AltitudeM = _drone.AltitudeM;
                    osd.FlightTime = _drone.FlightTime;
                    osd.PitchDeg = _drone.PitchUpDeg;
                    osd.RollDeg = _drone.RollRightDeg;
                    osd.LeftStick = Controls.Left.Stick;
                    osd.RightStick = Controls.Right.Stick;
                }
                _goggles.Tick(dt, osd);
                RemoteDrones.Update(dt, Volume.Value);
                if (TimelineLoaded)
                {
                    try
                    {
                        // The first Timeline exception disables Timeline for the rest of the
                        // session.
                        DroneTimeline.Tick(_drone != null && _drone.Go != null);
                    }
                    catch (Exception ex)
                    {
                        TimelineLoaded = false;
                        Log.Warning("Timeline support disabled: " + ex.Message);
                    }
                }
                Explosions.Update(dt);
            }
            catch (Exception ex)
            {
                Log.Error("Drone update failed: " + ex);
                // Any exception in the frame resets all local drone state.
                ResetAll();
            }
        }

        private static void HandleButtons()
        {
            bool right = Controls.Right.Trigger;
            bool left = Controls.Left.Trigger;
            bool leftBtn = Controls.Left.Secondary;
            // For 0.6 s after connecting, triggers and grips are ignored.
            bool pastGrace = Time.time - _connectTime > 0.6f;

            // grab-your-own-drone: holding BOTH grip buttons drops the link, nothing else happens
            _bothGripsTime = Controls.Left.Grip && Controls.Right.Grip ? _bothGripsTime + Time.deltaTime : 0f;
            // Example: both grips held for just over 1 s after the grace period disconnects. The
            // early return skips trigger handling and leaves the last-state fields unchanged this
            // frame.
            if (pastGrace && _bothGripsTime > 1f)
            {
                _bothGripsTime = 0f;
                Disconnect();
                return;
            }

            // Only rising edges count, and at most one action runs per frame in this order. The
            // mode toggle is not gated by the grace period.
            if (pastGrace && right && !_lastRightTrigger)
                Detonate();
            else if (pastGrace && left && !_lastLeftTrigger)
                Disconnect();
            else if (leftBtn && !_lastModeButton)
            {
                var mode = CurrentMode == FlightMode.Angle ? FlightMode.Acro : FlightMode.Angle;
                Mode.Value = mode.ToString();
                Save();
            }

            // Stored after handling so the next frame can detect new presses.
            _lastRightTrigger = right;
            _lastLeftTrigger = left;
            _lastModeButton = leftBtn;
        }

        /// <summary>
        /// Left stick Y is throttle and X is roll; right stick X is yaw and Y is pitch. Sensitivity
        /// applies only to roll and pitch, since Shape with sens 1 already stays within ±1.
        /// </summary>
        private static DroneInput ReadSticks()
        {
            Vector2 l = Controls.Left.Stick;
            Vector2 r = Controls.Right.Stick;
            float sens = Mathf.Clamp(Sensitivity.Value, 0.1f, 3f);
            float sign = InvertPitch.Value ? -1f : 1f;
            return new DroneInput
            {
                Throttle = Shape(l.y, 1f),
                Roll = Mathf.Clamp(Shape(l.x, sens), -1f, 1f),
                Yaw = Mathf.Clamp(Shape(r.x, 1f), -1f, 1f),
                Pitch = Mathf.Clamp(Shape(r.y, sens) * sign, -1f, 1f)
            };
        }

        /// <summary>
        /// Applies deadzone, rescales the rest to 0–1, blends in cubic expo, then applies
        /// sensitivity. Example: v 0.5, deadzone 0.08, expo 0.3, sens 1 gives a = 0.42/0.92 =
        /// 0.4565, then 0.7·0.4565 + 0.3·0.0951 ≈ 0.348.
        /// </summary>
        private static float Shape(float v, float sens)
        {
            float dead = Mathf.Clamp(Deadzone.Value, 0f, 0.4f);
            float a = Mathf.Abs(v);
            if (a < dead)
                return 0f;
            a = (a - dead) / (1f - dead);
            float expo = Mathf.Clamp01(Expo.Value);
            a = (1f - expo) * a + expo * a * a * a;
            // Sensitivity up to 1 scales linearly. Above 1, gain grows with deflection, from 1 at
            // center to sens at full stick. Example: sens 2 at a 0.5 gives 0.5 · 1.5 = 0.75.
            return Mathf.Sign(v) * a * (sens <= 1f ? sens : 1f + (sens - 1f) * a);
        }

        // Jumping and snap turn are disabled while flying and restored when the link drops.
        private static float _snapDegrees = 30f;
        private static int _snapPerFrame = 30;
        private static bool _jumpWasEnabled = true;

        /// <summary>
        /// Freezing saves the current jump and snap-turn settings and zeroes them; unfreezing
        /// restores what was saved. Exceptions are swallowed after _bodyFrozen has already flipped.
        /// </summary>
        private static void FreezeBody(bool freeze)
        {
            if (freeze == _bodyFrozen)
                return;
            _bodyFrozen = freeze;

            try
            {
                var remap = Player.RemapRig;
                if (remap != null)
                {
                    if (freeze)
                    {
                        _jumpWasEnabled = remap.jumpEnabled;
                        remap.jumpEnabled = false;
                    }
                    else
                    {
                        remap.jumpEnabled = _jumpWasEnabled;
                    }
                }

                var controllerRig = Player.ControllerRig;
                if (controllerRig != null)
                {
                    if (freeze)
                    {
                        _snapDegrees = controllerRig.degreesPerSnap;
                        _snapPerFrame = controllerRig.snapDegreesPerFrame;
                        controllerRig.degreesPerSnap = 0f;
                        controllerRig.snapDegreesPerFrame = 0;
                    }
                    else
                    {
                        controllerRig.degreesPerSnap = _snapDegrees;
                        controllerRig.snapDegreesPerFrame = _snapPerFrame;
                    }
                }
            }
            catch
            {
            }
        }

        // ---------- input blocking ----------

        private void PatchInputBlock()
        {
            // Walking is blocked while the predicate returns true, which is while the link is
            // connected.
            Patches.BlockWalkingWhile(() => _connected);
        }

        // ---------- menu ----------

        private static void CreateMenu()
        {
            // Every control writes its preference and saves at once. Float arguments are start
            // value, step, minimum and maximum.
            var page = Selvetor.IxvaVel.Menu.CreatePage("FPV Drones", new Color(0.2f, 0.75f, 1f));

            page.CreateFunction("Spawn FPV Drone", Color.green, () => SpawnDrone(DroneType.Normal));
            page.CreateFunction("Spawn War Drone", Color.red, () => SpawnDrone(DroneType.War));
            page.CreateFunction("Spawn Kamikaze Wing", new Color(1f, 0.45f, 0.1f), () => SpawnDrone(DroneType.Wing));
            // The slider spans 50–400 mph, while OnFixedUpdate clamps the value to 30–500.
            page.CreateFloat("Wing Speed (mph)", Color.white, WingSpeedMph.Value, 25, 50, 400,
                v => { WingSpeedMph.Value = v; Save(); });

            page.CreateFunction("Reconnect", Color.cyan, () => Connect());
            page.CreateFunction("Despawn Drone", Color.yellow, () => RemoveDrone(true));

            page.CreateEnum("Flight Mode", Color.white, CurrentMode, v => { Mode.Value = v.ToString(); Save(); });

            var sub = page.CreatePage("Sensitivity", Color.white);
            sub.CreateFloat("Sensitivity", Color.white, Sensitivity.Value, 0.1f, 0.2f, 2.5f,
                v => { Sensitivity.Value = v; Save(); });
            sub.CreateFloat("Acro Rate (deg/s)", Color.white, AcroRate.Value, 50, 200, 1400,
                v => { AcroRate.Value = v; Save(); });
            sub.CreateFloat("Yaw Rate (deg/s)", Color.white, YawRate.Value, 20, 60, 600,
                v => { YawRate.Value = v; Save(); });
            sub.CreateFloat("Angle Max Tilt", Color.white, MaxTilt.Value, 5, 15, 80,
                v => { MaxTilt.Value = v; Save(); });
            sub.CreateFloat("Expo", Color.white, Expo.Value, 0.1f, 0f, 0.9f,
                v => { Expo.Value = v; Save(); });
            sub.CreateFloat("Deadzone", Color.white, Deadzone.Value, 0.02f, 0f, 0.3f,
                v => { Deadzone.Value = v; Save(); });
            sub.CreateBool("Invert Pitch", Color.white, InvertPitch.Value,
                v => { InvertPitch.Value = v; Save(); });

            var sub2 = page.CreatePage("Drone & Video", Color.white);
            sub2.CreateFloat("Speed", Color.white, Speed.Value, 0.1f, 0.5f, 2f,
                v => { Speed.Value = v; Save(); });
            sub2.CreateFloat("Camera Uptilt", Color.white, CameraTilt.Value, 5, 0, 50,
                v => { CameraTilt.Value = v; Save(); });
            sub2.CreateEnum("War Explosion", Color.white, CurrentBlast, v => { Blast.Value = v.ToString(); Save(); });
            sub2.CreateFloat("Drone Volume", Color.white, Volume.Value, 0.1f, 0f, 1f,
                v => { Volume.Value = v; Save(); });
            // Size is read only when a drone spawns, so changes apply to the next spawn.
            sub2.CreateFloat("Drone Size (next spawn)", Color.white, DroneSize.Value, 0.2f, 1f, 3f,
                v => { DroneSize.Value = v; Save(); });
        }

        /// <summary>
        /// If sending the popup throws, the message goes to the log instead.
        /// </summary>
        internal static void Notify(string message)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = "FPV Drones",
                    Message = message,
                    PopupLength = 2f,
                    ShowTitleOnPopup = true
                });
            }
            catch
            {
                Log.Msg(message);
            }
        }

        /// <summary>
        /// Runs a network send and logs any exception as a warning, so a failed send never
        /// interrupts the caller.
        /// </summary>
        private static void SafeNet(Action send)
        {
            try
            {
                send();
            }
            catch (Exception ex)
            {
                Log.Warning("Fusion send failed: " + ex.Message);
            }
        }

        private static void Save()
        {
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// Returns the fallback when the text is not a value of T.
        /// </summary>
        private static T Parse<T>(string value, T fallback) where T : struct, Enum
        {
            return Enum.TryParse(value, out T result) ? result : fallback;
        }
    }
}
