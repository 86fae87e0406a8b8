/*
 * Runs a player-flown drone feature in the game. It registers stored settings and builds menu
 * pages that spawn drones or launch a missile, then drives the single local drone. A spawn creates
 * a Drone, and Connect attaches the goggles to its camera mount, arms it, records the right-hand
 * neutral pose and freezes jumping and snap turning; LoseLink and ResetAll undo that.
 * OnFixedUpdate builds a DroneInput from sticks, hand or head pose and steps the drone's physics.
 * OnUpdate samples buttons, sends state over LabFusion, fills the goggles' display and ticks
 * remote drones, timeline and explosions.
 */
using System;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Selvetor;

namespace FpvDrone
{
    /// <summary>
    /// Nearly all state and members are static, so the game callbacks and the menu lambdas share
    /// one local drone, one link and one set of settings.
    /// </summary>
    public class DroneMod : SelvetorModule
    {
        /// <summary>
        /// Assigned in OnInitializeMelon; the static methods log through it, so it must be set
        /// before any of them run.
        /// </summary>
        internal static MelonLogger.Instance Log;
        internal static DroneMod Instance;

        internal static MelonPreferences_Entry<bool> HeadSteering;
        internal static MelonPreferences_Entry<bool> HandSteering;
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// Stored as text and parsed into FlightMode on every read through Parse; text that doesn't
        /// match a member falls back to Angle.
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
        internal static MelonPreferences_Entry<float> MissileSpeedMph;
        internal static MelonPreferences_Entry<float> MissileTurnRate;
        /// <summary>
        /// An int in metres; LaunchMissile clamps it to 10..600 even though the menu only offers
        /// 20..500.
        /// </summary>
        internal static MelonPreferences_Entry<int> MissileHeight;
        internal static MelonPreferences_Entry<string> MissileBlast;
        internal static MelonPreferences_Entry<bool> MissileInvert;
        internal static MelonPreferences_Entry<bool> MissileFlipModel;
        internal static MelonPreferences_Entry<string> MoveStick;
        internal static MelonPreferences_Entry<string> MissileSteer;

        /// <summary>
        /// The only local drone. It is null when there is none, and it can be non-null but dead, so
        /// most callers check Alive too.
        /// </summary>
        private static Drone _drone;
        /// <summary>
        /// True only between a successful Connect and the next LoseLink or ResetAll. It gates stick
        /// reading, button handling and the walking block.
        /// </summary>
        private static bool _connected;
        private static readonly FpvGoggles _goggles = new FpvGoggles();
        /// <summary>
        /// Triggers and the both-grips hold are ignored for 0.6 s after this time.
        /// </summary>
        private static float _connectTime;
        /// <summary>
        /// Raised before each spawn so network events can tell this drone from earlier ones. It is
        /// a byte, so in the default unchecked context it wraps from 255 to 0.
        /// </summary>
        private static byte _droneId;
        /// <summary>
        /// Time.time at which the next state packet may go out.
        /// </summary>
        private static float _nextNetSend;
        /// <summary>
        /// Seconds both grips have been held without a break.
        /// </summary>
        private static float _bothGripsTime;
        /// <summary>
        /// Rotation that HandSteer treats as level; steering is measured as the difference from it.
        /// </summary>
        private static Quaternion _steerNeutral = Quaternion.identity;
        private static bool _bodyFrozen;
        /// <summary>
        /// Jump setting saved by FreezeBody(true) and restored by FreezeBody(false).
        /// </summary>
        private static bool _jumpWasEnabled = true;
        /// <summary>
        /// -1 means no missile launch is pending; otherwise it holds the Time.time deadline for the
        /// model to load.
        /// </summary>
        private static float _launchWait = -1f;
        /// <summary>
        /// Previous button states for edge detection. They start true, and Connect resets them to
        /// true, so a button already held when the link starts is not taken as a fresh press.
        /// </summary>
        private static bool _lastRightTrigger = true;
        private static bool _lastLeftTrigger = true;
        private static bool _lastModeButton = true;
        /// <summary>
        /// Rig snap-turn settings captured when freezing, written back when unfreezing.
        /// </summary>
        private static float _snapDegrees = 30f;
        private static int _snapPerFrame = 30;

        public override string Name => "FPV Drones";

        /// <summary>
        /// Parsed on each read, so a menu change takes effect on the next frame without a restart.
        /// </summary>
        private static MoveStickSide CurrentMoveStick
        {
            get
            {
                return Parse(MoveStick.Value, MoveStickSide.Right);
            }
        }

        private static MissileSteering CurrentSteer => Parse(MissileSteer.Value, MissileSteering.Sticks);
        private static FlightMode CurrentMode => Parse(Mode.Value, FlightMode.Angle);
        private static WarBlast CurrentBlast => Parse(Blast.Value, WarBlast.Grenade);
        private static WarBlast CurrentMissileBlast => Parse(MissileBlast.Value, WarBlast.Missile);
        /// <summary>
        /// True only if a melon named LabFusion is registered and DroneNet.Register did not throw.
        /// </summary>
        internal static bool FusionLoaded { get; private set; }
        internal static bool TimelineLoaded { get; private set; }
        /// <summary>
        /// Requires both a live drone and an active link; a drone flying with no link doesn't
        /// count.
        /// </summary>
        internal static bool Flying => _connected && _drone != null && _drone.Alive;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            Instance = this;

            // Entries are stored under these category and entry keys, so renaming a key starts it
            // from its default again.
            _prefs = MelonPreferences.CreateCategory("FpvDrones");
            Mode = _prefs.CreateEntry("Mode", "Angle", "Flight mode");
            Sensitivity = _prefs.CreateEntry("Sensitivity", 1f, "Overall stick sensitivity");
            AcroRate = _prefs.CreateEntry("AcroRate", 650f, "Acro roll/pitch rate (deg/s)");
            YawRate = _prefs.CreateEntry("YawRate", 220f, "Yaw rate (deg/s)");
            MaxTilt = _prefs.CreateEntry("MaxTilt", 50f, "Angle mode max tilt (deg)");
            Expo = _prefs.CreateEntry("Expo", 0.3f, "Stick expo (softer center)");
            Deadzone = _prefs.CreateEntry("Deadzone", 0.08f, "Stick deadzone");
            Speed = _prefs.CreateEntry("Speed", 1f, "Speed multiplier");
            CameraTilt = _prefs.CreateEntry("CameraTilt", 20f, "FPV camera uptilt (deg)");
            InvertPitch = _prefs.CreateEntry("InvertPitch", false, "Invert pitch");

            // lower video defaults on Android headsets
            bool android = HelperMethods.IsAndroid();
            Quality = _prefs.CreateEntry("Quality", android ? "Low" : "Medium", "Goggles video quality");
            HalfRate = _prefs.CreateEntry("HalfRateVideo", android, "Render drone video every other frame (faster)");
            Blast = _prefs.CreateEntry("WarBlast", "Grenade", "War drone explosion");
            Volume = _prefs.CreateEntry("Volume", 0.8f, "Drone sound volume");
            DroneSize = _prefs.CreateEntry("DroneSize", 1.8f, "Drone model size");
            WingSpeedMph = _prefs.CreateEntry("WingSpeedMph", 300f, "Kamikaze Wing speed (mph)");
            MissileSpeedMph = _prefs.CreateEntry("MissileSpeedMph", 160f, "Guided Mini Missile speed (mph)");
            MissileTurnRate = _prefs.CreateEntry("MissileTurnRate", 120f, "Guided Mini Missile turn rate (deg/s)");
            MissileHeight = _prefs.CreateEntry("MissileHeight", 150, "Guided Mini Missile launch height above you (m)");
            MissileBlast = _prefs.CreateEntry("MissileBlast", "Missile", "Guided Mini Missile explosion");
            MissileInvert = _prefs.CreateEntry("MissileInvertPitch", false, "Guided Mini Missile: invert pitch");
            MissileFlipModel = _prefs.CreateEntry("MissileFlipModel", false, "Turn the Mini Missile model around if it looks backwards");
            MoveStick = _prefs.CreateEntry("MoveStick", "Right", "Travel mode: the stick that moves the drone");
            HeadSteering = _prefs.CreateEntry("HeadSteering", false, "Steer with your head; the left stick is the throttle");
            HandSteering = _prefs.CreateEntry("HandSteering", false, "Steer by tilting and turning your right controller; the left stick is the throttle");
            MissileSteer = _prefs.CreateEntry("MissileSteer", "Sticks", "Guided Mini Missile steering");

            // A level load clears references through ResetAll instead of destroying anything, and
            // it also clears remote drones.
            Hooking.OnLevelLoaded += _ => ResetAll();
            Hooking.OnPostFireGun += Shooting.OnGunFired;
            // On death only the link is dropped; the drone object stays in the world.
            Hooking.OnPlayerDeath += _ =>
            {
                if (_connected)
                {
                    LoseLink("SIGNAL LOST", false);
                }
            };
            PatchInputBlock();
        }

        public override void OnLateInitializeMelon()
        {
            // Optional integrations are found by melon name. If registration throws, the flag is
            // set back to false, so every later Fusion or timeline call is skipped.
            FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
            {
                try
                {
                    DroneNet.Register();
                    Log.Msg("Fusion sync enabled.");
                }
                catch (Exception e)
                {
                    FusionLoaded = false;
                    Diagnostics.Report("FpvDrones", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message);
                    Log.Warning("Fusion found but drone sync could not register: " + e.Message);
                }
            }

            TimelineLoaded = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
            if (TimelineLoaded)
            {
                try
                {
                    DroneTimeline.Register();
                }
                catch (Exception e)
                {
                    TimelineLoaded = false;
                    Diagnostics.Report("FpvDrones", "Timeline support couldn't start (Timeline version mismatch?): " + e.Message);
                    Log.Warning("Timeline support unavailable: " + e.Message);
                }
            }

            CreateMenu();
        }

        /// <summary>
        /// Replaces any existing drone, telling peers through RemoveDrone(true), places the new one
        /// in front of the head and connects to it straight away. Does nothing if there is no head
        /// transform.
        /// </summary>
        private static void SpawnDrone(DroneType type)
        {
            Transform head = Player.Head;
            if (head == null)
            {
                return;
            }
            RemoveDrone(true);

            // Looking straight up or down flattens the forward direction to almost zero, so world
            // forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            float size = Mathf.Clamp(DroneSize.Value, 0.5f, 4f);
            // With the default size of 1.8 the drone appears 1 + 0.3 × 1.8 = 1.54 m ahead and 0.4
            // m below the head. Size is clamped to 0.5..4 here, while the menu offers 1..3.
            Vector3 position = head.position + forward * (1f + 0.3f * size) + Vector3.down * 0.4f;
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            if (type == DroneType.Wing)
            {
                // the wing starts further out in front and higher up
                position = head.position + forward * (3f + 1.5f * size) + Vector3.up * 1.5f;
                rotation = Quaternion.LookRotation(forward, Vector3.up)
                           * Quaternion.Euler(12f, 0f, 0f);   // nose slightly down
            }

            _droneId++;
            _drone = Drone.Spawn(type, position, rotation, size);
            Connect();
        }

        // spawns the missile high above the player, aimed down at a point ahead of them
        private static void LaunchMissile()
        {
            // Called first from the menu and then from OnUpdate while _launchWait is set. The
            // first call sets a 3 s deadline and returns. OnUpdate calls again once loading ends
            // or the deadline passes, and the launch then goes ahead either way.
            MissileLook.Want();
            if (MissileLook.Loading)
            {
                // wait up to three seconds for the missile model to finish loading
                if (_launchWait < 0f)
                {
                    _launchWait = Time.time + 3f;
                }
                if (Time.time < _launchWait)
                {
                    return;
                }
            }
            // Clearing the deadline here stops OnUpdate from launching again.
            _launchWait = -1f;

            Transform head = Player.Head;
            if (head == null)
            {
                return;
            }
            RemoveDrone(true);

            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            float height = Mathf.Clamp(MissileHeight.Value, 10f, 600f);
            // The ray starts 0.3 m above the head and looks straight up. With a ceiling 20 m away
            // the height becomes 18.5 m, and it never drops below 2 m.
            if (Physics.Raycast(head.position + Vector3.up * 0.3f, Vector3.up, out RaycastHit hit, height, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                height = Mathf.Max(hit.distance - 1.5f, 2f);
            }
            // above the head, stopping short of any ceiling, and a little forward
            Vector3 position = head.position + Vector3.up * height + forward * Mathf.Min(height * 0.1f, 15f);
            // aim at a point ahead of the player, a little below head height
            float aheadDist = Mathf.Clamp(height * 0.5f, 6f, 80f);
            Vector3 aim = head.position + forward * aheadDist + Vector3.down * 1.5f;
            // With the default 150 m and no ceiling, the missile starts 150 m up and min(15, 15) =
            // 15 m ahead. It points at a spot clamp(75, 6, 80) = 75 m ahead and 1.5 m below the
            // head.
            Quaternion rotation = Quaternion.LookRotation((aim - position).normalized, Vector3.up);

            _droneId++;
            _drone = Drone.Spawn(DroneType.Missile, position, rotation, 1f);
            Connect();
            // The control hint is shown only if Connect succeeded.
            if (_connected)
            {
                Notify("Mini Missile: right stick = pitch/yaw, left stick = roll + boost, right trigger = detonate, left trigger = let go");
            }
        }

        /// <summary>
        /// Needs a live drone. If attaching the goggles throws, they are forced off and the drone
        /// is neither armed nor linked.
        /// </summary>
        private static void Connect()
        {
            if (_drone == null || !_drone.Alive)
            {
                Notify("No drone to connect to - spawn one first");
                return;
            }
            try
            {
                // Camera uptilt is -4° for the wing and 0° for the missile; other drones use the
                // CameraTilt setting.
                float tilt = _drone.Type == DroneType.Wing ? -4f
                             : _drone.Type == DroneType.Missile ? 0f
                             : CameraTilt.Value;
                _goggles.Connect(_drone.Model.CameraMount, tilt);
            }
            catch (Exception e)
            {
                _goggles.ForceOff();
                Log.Error("FPV link failed: " + e);
                Notify("Link failed: " + e.Message);
                return;
            }

            // Arming and the link flags are set only after the goggles attached without throwing.
            _drone.Arm();
            // the current hand pose becomes the neutral steering pose
            _steerNeutral = RightHandPose();
            _connected = true;
            _connectTime = Time.time;
            _lastModeButton = _lastLeftTrigger = _lastRightTrigger = true;
            // Jumping and snap turning stay off until LoseLink or ResetAll unfreezes them.
            FreezeBody(true);
        }

        private static void Disconnect()
        {
            if (!_connected)
            {
                return;
            }
            // A missile is only released and keeps flying. Any other drone has its motors switched
            // off but stays in the world.
            if (_drone.Type == DroneType.Missile)
            {
                // the missile keeps flying, only the link is released
                LoseLink("RELEASED", false);
                return;
            }
            _drone.MotorsOn = false;
            LoseLink("DISCONNECTED", false);
        }

        // blows the drone up where it is and tells other players
        private static void Detonate()
        {
            // Also does nothing when the drone's GameObject has already been destroyed.
            if (_drone == null || _drone.Go == null)
            {
                return;
            }
            Vector3 pos = _drone.Go.transform.position;
            DroneType type = _drone.Type;
            // A missile uses the missile warhead setting; every other type uses the war blast
            // setting.
            WarBlast blast = type == DroneType.Missile ? CurrentMissileBlast : CurrentBlast;
            Explosions.Spawn(type, blast, pos);

            if (TimelineLoaded)
            {
                // recorded here so every detonation reaches the timeline, however it was triggered
                try
                {
                    DroneTimeline.OnExplosion(type, blast, pos);
                }
                catch (Exception e)
                {
                    Log.Warning("Timeline explosion record failed: " + e.Message);
                }
            }
            // Sent as event kind 1 with this player's id, this drone's id, and the type, blast and
            // position read before the drone is destroyed.
            if (FusionLoaded)
            {
                SafeNet(() => DroneNet.SendEvent(DroneNet.LocalId, _droneId, 1,
                    type, blast, pos));
            }

            if (_connected)
            {
                // Every type other than Normal shows TARGET HIT.
                LoseLink(type != DroneType.Normal ? "TARGET HIT" : "SIGNAL LOST", true);
            }
            _drone.Destroy();
            _drone = null;
        }

        // the local player's drone, if it is alive
        internal static bool TryGetLocalDrone(out Drone drone)
        {
            // The out value is set even when false is returned, so callers must check the result
            // before using it.
            drone = _drone;
            return drone != null && drone.Alive;
        }

        // a shot hit your own drone
        internal static void OnLocalDroneShot()
        {
            Detonate();
        }

        // tells the owner of another player's drone that your shot hit it
        internal static void SendShotHit(byte owner, byte id)
        {
            // Event kind 3. Only owner and id vary here; the type, blast and position are passed
            // as fixed values.
            SafeNet(() => DroneNet.SendEvent(owner, id, 3,
                DroneType.Normal, default(WarBlast), Vector3.zero));
        }

        /// <summary>
        /// Acts only on a live drone whose id matches the current _droneId. A hit meant for an
        /// earlier drone is ignored because every respawn raised the id.
        /// </summary>
        internal static void OnRemoteShot(byte id)
        {
            if (_drone != null && _drone.Alive && id == _droneId)
            {
                Detonate();
            }
        }

        /// <summary>
        /// Ends the link, shows the title in the goggles and unfreezes the body. The drone object
        /// itself is left alone.
        /// </summary>
        private static void LoseLink(string title, bool explode)
        {
            _connected = false;
            _goggles.LinkLost(title);
            FreezeBody(false);
        }

        /// <summary>
        /// Event kind 2 goes to peers only when asked and Fusion is active. The link is then
        /// dropped and the drone destroyed.
        /// </summary>
        private static void RemoveDrone(bool sendRemove)
        {
            if (_drone == null)
            {
                return;
            }
            if (sendRemove && FusionLoaded)
            {
                DroneType type = _drone.Type;
                SafeNet(() => DroneNet.SendEvent(DroneNet.LocalId, _droneId, 2,
                    type, CurrentBlast, Vector3.zero));
            }
            if (_connected)
            {
                LoseLink("DISCONNECTED", false);
            }
            _drone.Destroy();
            _drone = null;
        }

        /// <summary>
        /// Unlike RemoveDrone, it drops the drone reference without destroying it and sends
        /// nothing. It also serves as the recovery path when OnUpdate throws.
        /// </summary>
        private static void ResetAll()
        {
            _drone = null;
            _connected = false;
            MissileLook.OnLevelLoaded();
            _launchWait = -1f;
            _goggles.ForceOff();
            FreezeBody(false);
            RemoteDrones.Clear();
        }

        /// <summary>
        /// Order matters. Sticks are read first, then Travel remapping, hand steering, per-type
        /// speeds and pitch handling, then head steering, and Clean runs last before the physics
        /// step.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (_drone == null || !_drone.Alive)
            {
                return;
            }
            try
            {
                // A drone with no link is still stepped, with all-zero input.
                DroneInput input = _connected ? ReadSticks() : default;
                // Travel mode applies only to Normal and War drones; the wing and the missile
                // ignore it.
                if (_connected && CurrentMode == FlightMode.Travel
                    && (_drone.Type == DroneType.Normal || _drone.Type == DroneType.War))
                {
                    TravelSticks(ref input);
                }
                // Hand steering is on when its setting is on, or for a missile set to
                // RightController steering. It takes precedence over head steering further down.
                bool handSteer = _connected
                    && (HandSteering.Value || (_drone.Type == DroneType.Missile && CurrentSteer == MissileSteering.RightController));
                if (handSteer)
                {
                    HandSteer(ref input);
                }
                // With defaults this is 650 × 1 = 650 deg/s for acro roll and pitch.
                float rate = AcroRate.Value * Sensitivity.Value;
                if (_drone.Type == DroneType.Missile)
                {
                    // Converts mph to m/s (1 mph = 0.44704 m/s): the default 160 mph becomes about
                    // 71.5 m/s.
                    _drone.MissileSpeed = Mathf.Clamp(MissileSpeedMph.Value, 20f, 500f) * 0.44704f;
                    // A missile turns at its own rate, clamped to 20..600 and scaled by
                    // Sensitivity, instead of using AcroRate.
                    rate = Mathf.Clamp(MissileTurnRate.Value, 20f, 600f) * Sensitivity.Value;
                    // ReadSticks has already applied InvertPitch, so flipping when exactly one
                    // flag is set leaves pitch inverted exactly when MissileInvert is on. For a
                    // missile the global setting cancels out.
                    if (CurrentSteer == MissileSteering.Sticks && InvertPitch.Value != MissileInvert.Value)
                    {
                        input.Pitch = -input.Pitch;
                    }
                }
                if (_drone.Type == DroneType.Wing)
                {
                    // Set fresh each step, so the multiplier in SteerWithHead never compounds. The
                    // default 300 mph is about 134.1 m/s.
                    _drone.WingSpeed = Mathf.Clamp(WingSpeedMph.Value, 30f, 500f) * 0.44704f;
                    // The wing takes forward tilt on its Throttle channel, as HandSteer and
                    // SteerWithHead also set it, so inverting pitch flips Throttle.
                    if (InvertPitch.Value)
                    {
                        input.Throttle = -input.Throttle;
                    }
                }

                // with head steering on, the head aims it and the left stick is the throttle.
                // with it off, the left stick does everything as it always has
                if (_connected && HeadSteering.Value && !handSteer)
                {
                    SteerWithHead(ref input);
                }
                else
                {
                    // keep head steering centred while it isn't in use
                    HeadSteer.Recenter();
                }
                // Runs after every steering source, so FixedStep never receives a non-finite
                // value.
                Clean(ref input);

                // True from FixedStep means the drone died, and it is detonated. Acro is passed
                // only in Acro mode, and yaw rate is YawRate × Sensitivity.
                bool died = _drone.FixedStep(Time.fixedDeltaTime, input, CurrentMode == FlightMode.Acro,
                    Speed.Value, rate, MaxTilt.Value, YawRate.Value * Sensitivity.Value);
                if (died)
                {
                    Detonate();
                }
            }
            catch (Exception e)
            {
                Log.Error("Drone physics failed: " + e);
                // Any failure in the step removes the drone and tells peers.
                RemoveDrone(true);
            }
        }

        public override void OnUpdate()
        {
            try
            {
                float dt = Time.deltaTime;
                // The GameObject was destroyed by something other than this code, so the reference
                // and the link are dropped.
                if (_drone != null && _drone.Go == null)
                {
                    _drone = null;
                    if (_connected)
                    {
                        LoseLink("SIGNAL LOST", false);
                    }
                }

                // a launch held back while the missile model loads is retried here
                if (_launchWait >= 0f && (!MissileLook.Loading || Time.time >= _launchWait))
                {
                    LaunchMissile();
                }

                if (_connected)
                {
                    // Controls are sampled only here, while linked; ReadSticks, TravelSticks and
                    // SteerWithHead read these sampled values during the fixed step.
                    Controls.Sample();
                    HandleButtons();
                }

                if (_drone != null && _drone.Alive)
                {
                    _drone.FrameUpdate(dt, Volume.Value, _connected);
                    if (FusionLoaded && Time.time >= _nextNetSend)
                    {
                        // At most one state packet every 0.05 s, which is 20 per second.
                        _nextNetSend = Time.time + 0.05f;
                        Transform t = _drone.Go.transform;
                        // The drone and transform are captured in locals so the send uses this
                        // frame's objects.
                        Drone d = _drone;
                        SafeNet(() => DroneNet.SendState(_droneId, d.Type, d.Size, d.MotorsOn,
                            t.position, t.rotation, d.Throttle01));
                    }
                }

                // With no live drone the goggles still tick, with a default, empty display.
                FpvGoggles.OsdInfo osd = default;
                if (_drone != null && _drone.Alive)
                {
                    osd.Type = _drone.Type;
                    // The missile always shows as acro, and Travel is shown only for types that
                    // use it.
                    osd.Acro = CurrentMode == FlightMode.Acro || _drone.Type == DroneType.Missile;
                    osd.Travel = CurrentMode == FlightMode.Travel && _drone.Type != DroneType.Missile && _drone.Type != DroneType.Wing;
                    osd.Throttle01 = _drone.Throttle01;
                    osd.SpeedKmh = _drone.SpeedKmh;
                    osd.AltitudeM = _drone.AltitudeM;
                    osd.FlightTime = _drone.FlightTime;
                    osd.PitchDeg = _drone.PitchUpDeg;
                    osd.RollDeg = _drone.RollRightDeg;
                    osd.LeftStick = Controls.Left.Stick;
                    osd.RightStick = Controls.Right.Stick;
                }
                _goggles.Tick(dt, in osd);

                RemoteDrones.Update(dt, Volume.Value);
                if (TimelineLoaded)
                {
                    try
                    {
                        // Timeline is told whether a drone object exists this frame. After its
                        // first failure it stays off for the rest of the session.
                        DroneTimeline.Tick(_drone != null && _drone.Go != null);
                    }
                    catch (Exception e)
                    {
                        TimelineLoaded = false;
                        Log.Warning("Timeline support disabled: " + e.Message);
                    }
                }
                Explosions.Update(dt);
            }
            catch (Exception e)
            {
                Log.Error("Drone update failed: " + e);
                // Any failure here clears all drone state, so one error doesn't repeat every
                // frame.
                ResetAll();
            }
        }

        /// <summary>
        /// Acts on button edges, with at most one action per frame. The priority is the grip hold,
        /// then right trigger to detonate, then left trigger to disconnect, then the mode button.
        /// The mode button is not held back by the 0.6 s delay.
        /// </summary>
        private static void HandleButtons()
        {
            bool rightTrigger = Controls.Right.Trigger;
            bool leftTrigger = Controls.Left.Trigger;
            bool modeButton = Controls.Left.Secondary;

            // hold both grips for a second to disconnect; triggers are ignored just after connecting
            bool usable = Time.time - _connectTime > 0.6f;
            // Adds frame time only while both grips are held; releasing either resets the count to
            // zero.
            _bothGripsTime = (Controls.Left.Grip && Controls.Right.Grip) ? _bothGripsTime + Time.deltaTime : 0f;
            if (usable && _bothGripsTime > 1f)
            {
                _bothGripsTime = 0f;
                Disconnect();
                // Skipping the last-state updates is harmless, since Disconnect ends the link and
                // Connect resets them.
                return;
            }
            if (usable && rightTrigger && !_lastRightTrigger)
            {
                Detonate();
            }
            else if (usable && leftTrigger && !_lastLeftTrigger)
            {
                Disconnect();
            }
            else if (modeButton && !_lastModeButton && _drone != null && _drone.Type != DroneType.Missile)
            {
                // Cycles Angle → Acro → Travel → Angle and saves the choice; missiles can't change
                // mode.
                FlightMode next = CurrentMode == FlightMode.Angle ? FlightMode.Acro
                    : CurrentMode == FlightMode.Acro ? FlightMode.Travel : FlightMode.Angle;
                Mode.Value = next.ToString();
                Save();
            }
            _lastRightTrigger = rightTrigger;
            _lastLeftTrigger = leftTrigger;
            _lastModeButton = modeButton;
        }

        /// <summary>
        /// Left stick gives throttle and roll, right stick gives yaw and pitch. Sensitivity,
        /// clamped to 0.1..3, applies only to roll and pitch, which are then clamped to -1..1
        /// because sensitivity above 1 can push Shape past 1.
        /// </summary>
        private static DroneInput ReadSticks()
        {
            Vector2 left = Controls.Left.Stick;
            Vector2 right = Controls.Right.Stick;
            float sens = Mathf.Clamp(Sensitivity.Value, 0.1f, 3f);
            return new DroneInput
            {
                Throttle = Shape(left.y, 1f),
                Roll = Mathf.Clamp(Shape(left.x, sens), -1f, 1f),
                Yaw = Mathf.Clamp(Shape(right.x, 1f), -1f, 1f),
                Pitch = Mathf.Clamp(Shape(right.y, sens) * (InvertPitch.Value ? -1f : 1f), -1f, 1f),
            };
        }

        // travel mode: whichever stick moves the drone, the other one is height and turning
        private static void TravelSticks(ref DroneInput input)
        {
            Vector2 left = Controls.Left.Stick;
            Vector2 right = Controls.Right.Stick;
            bool moveIsRight = CurrentMoveStick == MoveStickSide.Right;
            Vector2 move = moveIsRight ? right : left;
            Vector2 climb = moveIsRight ? left : right;

            // HandSteer and SteerWithHead check this flag to send pose input to the travel
            // channels.
            input.Travel = true;
            input.MoveF = Shape(move.y, 1f);
            input.MoveS = Shape(move.x, 1f);
            input.Climb = Shape(climb.y, 1f);
            input.Turn = Shape(climb.x, 1f);
        }

        // steer by tilting and twisting your right controller.
        // tilt away from your body to fly forward, twist left and right to aim, roll the wrist to strafe.
        // press the thumbstick to set the hand you're holding the steering pose in as the new "level"
        private static void HandSteer(ref DroneInput input)
        {
            AC130.Controls.Sample();
            if (AC130.Controls.Right.StickClick)
            {
                _steerNeutral = RightHandPose();
            }
            // The current pose expressed relative to the neutral pose, so holding the neutral pose
            // gives zero on every axis.
            Quaternion local = Quaternion.Inverse(_steerNeutral) * RightHandPose();
            Vector3 e = local.eulerAngles;

            // Forward and yaw reach full scale at 35° from neutral and roll at 45°. Twisting 20°
            // right gives (20 − 4) / (35 − 4) ≈ 0.52 yaw.
            float forward = Tilt(e.x, 35f);
            float yaw = Tilt(e.y, 35f);
            float roll = -Tilt(e.z, 45f);

            if (_drone.Type == DroneType.Wing)
            {
                // the wing takes the forward tilt on its throttle channel
                input.Throttle = -forward;
                input.Yaw = yaw;
                input.Roll = roll;
            }
            else if (input.Travel)
            {
                input.MoveF = forward;
                input.MoveS = roll;
                input.Turn = yaw;
            }
            else
            {
                input.Pitch = forward;
                input.Yaw = yaw;
                input.Roll = roll;
            }
        }

        // the head pose steers; the left stick is the throttle
        private static void SteerWithHead(ref DroneInput input)
        {
            AC130.Controls.Sample();
            // If no reading is available, the input keeps whatever the sticks set.
            if (!Selvetor.HeadSteer.Read(AC130.Controls.Right.StickClick, out float forward, out float yaw, out float roll))
            {
                return;
            }
            // Left stick height, shaped with sensitivity 1; its use depends on drone type below.
            float throttle = Shape(Controls.Left.Stick.y, 1f);

            if (_drone.Type == DroneType.Wing)
            {
                // on the wing, the left stick scales the speed
                input.Throttle = -forward;
                input.Yaw = yaw;
                input.Roll = roll;
                // Full left stick forward multiplies the wing speed by 1.6 and full back by 0.4.
                // The base is set fresh each step, so this does not accumulate.
                _drone.WingSpeed *= 1f + 0.6f * throttle;
            }
            else if (input.Travel)
            {
                // In travel mode the left stick drives forward motion, and nodding the head down
                // or up sets climb.
                input.MoveF = throttle;
                input.MoveS = roll;
                input.Turn = yaw;
                input.Climb = -forward;
            }
            else
            {
                input.Pitch = forward;
                input.Yaw = yaw;
                input.Roll = roll;
                input.Throttle = throttle;
            }
        }

        // replaces NaN or infinite inputs with zero
        private static void Clean(ref DroneInput i)
        {
            static float F(float v) => float.IsFinite(v) ? v : 0f;
            i.Throttle = F(i.Throttle);
            i.Roll = F(i.Roll);
            i.Pitch = F(i.Pitch);
            i.Yaw = F(i.Yaw);
            i.MoveF = F(i.MoveF);
            i.MoveS = F(i.MoveS);
            i.Climb = F(i.Climb);
            i.Turn = F(i.Turn);
        }

        // one axis of the controller pose, turned into -1..1 about a point it's held at
        private static float Tilt(float deg, float full)
        {
            // Euler angles arrive in 0..360, so 350° becomes -10° before the dead band is applied.
            if (deg > 180f)
            {
                deg -= 360f;
            }
            float a = Mathf.Abs(deg);
            if (a < 4f)
            {
                return 0f;
            }
            // Zero inside ±4°, then linear up to ±1 at the full angle. For example, 10° with full
            // 35 gives 6 / 31 ≈ 0.19.
            return Mathf.Sign(deg) * Mathf.Clamp01((a - 4f) / (full - 4f));
        }

        private static Quaternion RightHandPose()
        {
            // A tracked XR rotation from HeadSteer is preferred. Otherwise the controller's
            // rotation is used, and identity when there is no controller or anything throws.
            if (HeadSteer.Tracked(UnityEngine.XR.XRNode.RightHand, out Quaternion tracked))
            {
                return tracked;
            }
            try
            {
                BaseController right = Player.RightController;
                if (right == null)
                {
                    return Quaternion.identity;
                }
                // BoneLib's rotation is world space, which moves with the whole body - and moving the
                // body is most of what flying a drone far is. read it against body space instead
                OpenControllerRig rig = Player.ControllerRig;
                Transform vr = rig != null ? (rig.vrRoot != null ? rig.vrRoot : rig.transform) : null;
                return vr != null ? Quaternion.Inverse(vr.rotation) * right.transform.rotation : right.transform.rotation;
            }
            catch
            {
                return Quaternion.identity;
            }
        }

        /// <summary>
        /// Drops input inside the deadzone and rescales the rest to 0..1. It then blends linear and
        /// cubic response by expo and applies sensitivity. With deadzone 0.08 and expo 0.3, half
        /// stick gives x ≈ 0.457 and a shaped value ≈ 0.348.
        /// </summary>
        private static float Shape(float v, float sens)
        {
            float dz = Mathf.Clamp(Deadzone.Value, 0f, 0.4f);
            float a = Mathf.Abs(v);
            if (a < dz)
            {
                return 0f;
            }
            float x = (a - dz) / (1f - dz);
            float expo = Mathf.Clamp01(Expo.Value);
            x = (1f - expo) * x + expo * x * x * x;
            // A sensitivity of 1 or less scales the output down evenly. Above 1, the gain grows
            // with deflection, keeping the center soft; full stick at sensitivity 2 gives 2, which
            // callers clamp.
            return Mathf.Sign(v) * x * (sens <= 1f ? sens : 1f + (sens - 1f) * x);
        }

        // turn off jumping and snap turns while the goggles are on
        private static void FreezeBody(bool freeze)
        {
            // A repeat freeze would overwrite the saved settings with the zeroed ones, so repeated
            // calls with the same value are ignored.
            if (freeze == _bodyFrozen)
            {
                return;
            }
            _bodyFrozen = freeze;
            try
            {
                RemapRig remap = Player.RemapRig;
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
                OpenControllerRig ctrl = Player.ControllerRig;
                if (ctrl != null)
                {
                    if (freeze)
                    {
                        _snapDegrees = ctrl.degreesPerSnap;
                        _snapPerFrame = ctrl.snapDegreesPerFrame;
                        // Zero degrees per snap stops snap turning while flying; the values saved
                        // above are written back on unfreeze.
                        ctrl.degreesPerSnap = 0f;
                        ctrl.snapDegreesPerFrame = 0;
                    }
                    else
                    {
                        ctrl.degreesPerSnap = _snapDegrees;
                        ctrl.snapDegreesPerFrame = _snapPerFrame;
                    }
                }
            }
            catch
            {
            }
        }

        private void PatchInputBlock()
        {
            // Both conditions are lambdas evaluated later, so they follow the current _connected
            // value rather than its value now.
            Patches.BlockWalkingWhile(() => _connected);
            CrashGuard.Track("flying a drone", () => _connected);
        }

        private static void CreateMenu()
        {
            // Builds two top-level pages. The drone page has Sensitivity and Drone & Video
            // subpages, and the explosive-devices page holds the missile settings. Slider
            // arguments are the start value, step, minimum and maximum.
            Page page = Selvetor.IxvaVel.Menu.CreatePage("FPV Drones", new Color(0.2f, 0.75f, 1f));

            page.CreateFunction("Spawn FPV Drone", Color.green, () => SpawnDrone(DroneType.Normal));
            page.CreateFunction("Spawn War Drone", Color.red, () => SpawnDrone(DroneType.War));
            page.CreateFunction("Spawn Kamikaze Wing", new Color(1f, 0.45f, 0.1f), () => SpawnDrone(DroneType.Wing));
            // The menu offers 50..400 mph in steps of 25, while the physics clamps the value to
            // 30..500.
            page.CreateFloat("Wing Speed (mph)", Color.white, WingSpeedMph.Value, 25f, 50f, 400f, v => { WingSpeedMph.Value = v; Save(); });
            // Reconnect is wrapped in MenuSafe.AfterClose, as is the missile launch, rather than
            // being called straight from the button.
            page.CreateFunction("Reconnect", Color.cyan, MenuSafe.AfterClose(Connect));
            page.CreateFunction("Despawn Drone", Color.yellow, () => RemoveDrone(true));
            page.CreateBool("Head Steering", Color.white, HeadSteering.Value, v => { HeadSteering.Value = v; _prefs.SaveToFile(false); });
            page.CreateBool("Right Controller Steering", Color.white, HandSteering.Value, v => { HandSteering.Value = v; _prefs.SaveToFile(false); });
            // Enum pickers start from the parsed current values; each change stores the member
            // name as text and saves.
            page.CreateEnum("Flight Mode", Color.white, CurrentMode, v => { Mode.Value = v.ToString(); Save(); });
            page.CreateEnum("Travel Move Stick", Color.white, CurrentMoveStick, v => { MoveStick.Value = v.ToString(); Save(); });

            Page tune = page.CreatePage("Sensitivity", Color.white);
            tune.CreateFloat("Sensitivity", Color.white, Sensitivity.Value, 0.1f, 0.2f, 2.5f, v => { Sensitivity.Value = v; Save(); });
            tune.CreateFloat("Acro Rate (deg/s)", Color.white, AcroRate.Value, 50f, 200f, 1400f, v => { AcroRate.Value = v; Save(); });
            tune.CreateFloat("Yaw Rate (deg/s)", Color.white, YawRate.Value, 20f, 60f, 600f, v => { YawRate.Value = v; Save(); });
            tune.CreateFloat("Angle Max Tilt", Color.white, MaxTilt.Value, 5f, 15f, 80f, v => { MaxTilt.Value = v; Save(); });
            tune.CreateFloat("Expo", Color.white, Expo.Value, 0.1f, 0f, 0.9f, v => { Expo.Value = v; Save(); });
            tune.CreateFloat("Deadzone", Color.white, Deadzone.Value, 0.02f, 0f, 0.3f, v => { Deadzone.Value = v; Save(); });
            tune.CreateBool("Invert Pitch", Color.white, InvertPitch.Value, v => { InvertPitch.Value = v; Save(); });

            Page devices = Selvetor.IxvaVel.Menu.CreatePage("Misc Explosive Devices", new Color(1f, 0.55f, 0.15f));
            // start loading the missile model when this page is opened
            BoneLib.BoneMenu.Menu.OnPageOpened += p =>
            {
                if (ReferenceEquals(p, devices))
                {
                    MissileLook.Want();
                }
            };
            devices.CreateFunction("Launch Guided Mini Missile", Color.red, MenuSafe.AfterClose(LaunchMissile));
            devices.CreateFunction("Reconnect", Color.cyan, MenuSafe.AfterClose(Connect));
            devices.CreateFloat("Missile Speed (mph)", Color.white, MissileSpeedMph.Value, 10f, 40f, 400f, v => { MissileSpeedMph.Value = v; Save(); });
            devices.CreateInt("Launch Height (m)", Color.white, MissileHeight.Value, 10, 20, 500, v => { MissileHeight.Value = v; Save(); });
            devices.CreateFloat("Turn Rate (deg/s)", Color.white, MissileTurnRate.Value, 10f, 40f, 400f, v => { MissileTurnRate.Value = v; Save(); });
            devices.CreateEnum("Warhead", Color.white, CurrentMissileBlast, v => { MissileBlast.Value = v.ToString(); Save(); });
            devices.CreateEnum("Steer With", Color.white, CurrentSteer, v => { MissileSteer.Value = v.ToString(); Save(); });
            devices.CreateBool("Invert Pitch", Color.white, MissileInvert.Value, v => { MissileInvert.Value = v; Save(); });
            devices.CreateBool("Flip Missile Model", Color.white, MissileFlipModel.Value, v => { MissileFlipModel.Value = v; Save(); });

            Page flight = page.CreatePage("Drone & Video", Color.white);
            flight.CreateFloat("Speed", Color.white, Speed.Value, 0.1f, 0.5f, 2f, v => { Speed.Value = v; Save(); });
            flight.CreateFloat("Camera Uptilt", Color.white, CameraTilt.Value, 5f, 0f, 50f, v => { CameraTilt.Value = v; Save(); });
            flight.CreateEnum("War Explosion", Color.white, CurrentBlast, v => { Blast.Value = v.ToString(); Save(); });
            flight.CreateFloat("Drone Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v => { Volume.Value = v; Save(); });
            flight.CreateFloat("Drone Size (next spawn)", Color.white, DroneSize.Value, 0.2f, 1f, 3f, v => { DroneSize.Value = v; Save(); });
        }

        /// <summary>
        /// If the notifier throws, the message goes to the log instead.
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
                    ShowTitleOnPopup = true,
                });
            }
            catch
            {
                Log.Msg(message);
            }
        }

        /// <summary>
        /// Network failures are logged as warnings and swallowed, so one failed send doesn't stop
        /// the frame's work.
        /// </summary>
        private static void SafeNet(Action send)
        {
            try
            {
                send();
            }
            catch (Exception e)
            {
                Log.Warning("Fusion send failed: " + e.Message);
            }
        }

        private static void Save()
        {
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// Uses the case-sensitive TryParse overload; null or unmatched text returns the fallback.
        /// </summary>
        private static T Parse<T>(string value, T fallback) where T : struct, Enum
        {
            return Enum.TryParse(value, out T result) ? result : fallback;
        }
    }
}
