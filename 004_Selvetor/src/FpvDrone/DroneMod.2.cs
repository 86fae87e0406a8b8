/*
 * Runs the FPV drone and guided-missile features as one module, keeping a single local drone in
 * static state (_drone, _connected, _droneId) that every other method reads. OnInitializeMelon
 * creates the preference entries and event hooks; OnLateInitializeMelon then detects the optional
 * LabFusion and Timeline mods and builds the menu pages from the stored values. Menu actions spawn
 * a drone or missile and connect the goggles to its camera. From then on, OnFixedUpdate turns
 * shaped stick or hand input into a DroneInput for Drone.FixedStep, and OnUpdate samples buttons,
 * drives the goggles overlay and sends network state. Detonate, RemoveDrone, LoseLink and ResetAll
 * are the paths that end a flight, and each restores the player body through FreezeBody.
 */
using System;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Selvetor;

namespace FpvDrone
{
    /// <summary>
    /// All state is static, so there is one local drone per game session no matter how many menu
    /// actions run.
    /// </summary>
    public class DroneMod : SelvetorModule
    {
        /// <summary>
        /// Assigned in OnInitializeMelon, so anything that logs before that call would hit a null
        /// logger.
        /// </summary>
        internal static MelonLogger.Instance Log;
        internal static DroneMod Instance;

        /// <summary>
        /// The single preference category that Save writes out; every menu callback saves right
        /// after changing an entry.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// Enum-valued settings are stored as text and read back through Parse, so a hand-edited
        /// value that doesn't parse falls back to that property's default instead of throwing.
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
        /// <summary>
        /// Speeds are stored in mph and converted to metres per second (×0.44704) in OnFixedUpdate
        /// each physics step.
        /// </summary>
        internal static MelonPreferences_Entry<float> WingSpeedMph;
        internal static MelonPreferences_Entry<float> MissileSpeedMph;
        internal static MelonPreferences_Entry<float> MissileTurnRate;
        /// <summary>
        /// Stored as whole metres and clamped to 10–600 at launch, which is wider than the menu's
        /// 20–500 range.
        /// </summary>
        internal static MelonPreferences_Entry<int> MissileHeight;
        internal static MelonPreferences_Entry<string> MissileBlast;
        internal static MelonPreferences_Entry<bool> MissileInvert;
        internal static MelonPreferences_Entry<bool> MissileFlipModel;
        internal static MelonPreferences_Entry<string> MoveStick;
        internal static MelonPreferences_Entry<string> MissileSteer;

        public override string Name => "FPV Drones";

        /// <summary>
        /// Parsed again on every read, so a change from the menu or a file edit takes effect on the
        /// next physics step.
        /// </summary>
        private static MoveStickSide CurrentMoveStick => Parse(MoveStick.Value, MoveStickSide.Right);
        private static MissileSteering CurrentSteer => Parse(MissileSteer.Value, MissileSteering.Sticks);

        private static FlightMode CurrentMode => Parse(Mode.Value, FlightMode.Angle);
        private static WarBlast CurrentBlast => Parse(Blast.Value, WarBlast.Grenade);
        private static WarBlast CurrentMissileBlast => Parse(MissileBlast.Value, WarBlast.Missile);

        /// <summary>
        /// Set in OnLateInitializeMelon and cleared again if registration throws; it gates every
        /// network send in this class.
        /// </summary>
        internal static bool FusionLoaded { get; private set; }
        internal static bool TimelineLoaded { get; private set; }

        /// <summary>
        /// The only local drone; null when none exists. Detonate and RemoveDrone destroy it and
        /// clear this, and ResetAll just drops the reference.
        /// </summary>
        private static Drone _drone;
        /// <summary>
        /// True while the goggles show this drone's camera and the sticks drive it; cleared only
        /// through LoseLink or ResetAll.
        /// </summary>
        private static bool _connected;
        /// <summary>
        /// Start of the 0.6 s grace period in HandleButtons that ignores triggers and grips right
        /// after linking.
        /// </summary>
        private static float _connectTime;
        /// <summary>
        /// Incremented before each spawn and sent with every network message, so peers can tell
        /// successive drones apart; as a byte it wraps from 255 back to 0.
        /// </summary>
        private static byte _droneId;
        /// <summary>
        /// Next time a state packet may go out; OnUpdate advances it by 0.05 s, so at most 20 sends
        /// per second.
        /// </summary>
        private static float _nextNetSend;
        /// <summary>
        /// Seconds that both grips have been held together; reset to zero as soon as either is
        /// released.
        /// </summary>
        private static float _bothGripsTime;

        private static readonly FpvGoggles _goggles = new FpvGoggles();

        /// <summary>
        /// Connection alone isn't enough; the drone must also still exist and be alive.
        /// </summary>
        internal static bool Flying => _connected && _drone != null && _drone.Alive;

        /// <summary>
        /// Preferences are created before any hook can fire, because the hooks and the later menu
        /// read their values.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            Instance = this;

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
            // Android gets cheaper defaults: Low quality and half-rate video. These only apply
            // when no saved value exists.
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
            MissileSteer = _prefs.CreateEntry("MissileSteer", "Sticks", "Guided Mini Missile steering");

            // A level load clears all state without destroying the drone or sending a removal
            // event.
            Hooking.OnLevelLoaded += _ => ResetAll();
            Hooking.OnPostFireGun += Shooting.OnGunFired;
            // On death only the link drops; the drone itself stays in the world.
            Hooking.OnPlayerDeath += _ =>
            {
                if (_connected) LoseLink("SIGNAL LOST", false);
            };
            PatchInputBlock();
        }

        /// <summary>
        /// Mod detection goes by the registered melon name. The menu is built last, after the
        /// optional integrations have set their flags.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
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
                    // Turning the flag off stops every later DroneNet call, so a version mismatch
                    // costs only sync and not the whole module.
                    FusionLoaded = false;
                    Selvetor.Diagnostics.Report("FpvDrones", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + ex.Message);
                    Log.Warning("Fusion found but drone sync could not register: " + ex.Message);
                }
            }

            TimelineLoaded = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
            if (TimelineLoaded)
            {
                try { DroneTimeline.Register(); }
                catch (Exception ex)
                {
                    TimelineLoaded = false;
                    Selvetor.Diagnostics.Report("FpvDrones", "Timeline support couldn't start (Timeline version mismatch?): " + ex.Message);
                    Log.Warning("Timeline support unavailable: " + ex.Message);
                }
            }

            CreateMenu();
        }

        /// <summary>
        /// Replaces any existing drone, announcing its removal to peers, then spawns in front of
        /// the head and links at once.
        /// </summary>
        private static void SpawnDrone(DroneType type)
        {
            var head = Player.Head;
            if (head == null) return;

            RemoveDrone(true);

            // Flattened head direction; looking straight up or down leaves almost no horizontal
            // part, so world forward is used instead.
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;

            // With the default size 1.8, a quad appears 1 + 0.3 × 1.8 = 1.54 m ahead and 0.4 m
            // below the head.
            float size = Mathf.Clamp(DroneSize.Value, 0.5f, 4f);
            Vector3 pos = head.position + fwd * (1f + 0.3f * size) + Vector3.down * 0.4f;
            Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up);
            if (type == DroneType.Wing)
            {
                // The wing needs more room: 3 + 1.5 × 1.8 = 5.7 m ahead and 1.5 m up, with its
                // nose pitched 12° upward.
                pos = head.position + fwd * (3f + 1.5f * size) + Vector3.up * 1.5f;
                rot = Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(-12f, 0f, 0f);
            }

            // The id changes before spawning, so later state packets and events carry the new
            // drone's number.
            _droneId++;
            _drone = Drone.Spawn(type, pos, rot, size);
            Connect();
        }

        /// <summary>
        /// Pending-launch deadline; −1 means no launch is waiting. While it is set, OnUpdate calls
        /// LaunchMissile again until the model has loaded or the deadline passes.
        /// </summary>
        private static float _launchWait = -1f;

        /// <summary>
        /// Called from the menu and again from OnUpdate while a launch is pending, so every early
        /// return must leave _launchWait consistent.
        /// </summary>
        private static void LaunchMissile()
        {
            MissileLook.Want();          // start loading the missile model
            if (MissileLook.Loading)
            {
                // Only the first call sets the 3 s deadline; repeat calls keep it, so the launch
                // goes ahead after at most about 3 s even if the model is still loading.
                if (_launchWait < 0f) _launchWait = Time.time + 3f;
                if (Time.time < _launchWait) return;   // not loaded yet
            }
            // Cleared before the head check, so a missing head cancels the launch instead of
            // retrying forever.
            _launchWait = -1f;

            var head = Player.Head;
            if (head == null) return;

            RemoveDrone(true);

            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;

            // If the upward ray hits a ceiling, height becomes the hit distance minus 1.5 with a
            // floor of 2, so it can end up below the 10 m clamp: a ceiling 4 m up gives 2.5 m, and
            // one 3 m up gives 2 m.
            float height = Mathf.Clamp(MissileHeight.Value, 10f, 600f);
            // Make sure there is actually room above, so the missile doesn't
            // spawn inside your own roof.
            if (Physics.Raycast(head.position + Vector3.up * 0.3f, Vector3.up, out RaycastHit hit, height, -5,
                QueryTriggerInteraction.Ignore))
                height = Mathf.Max(hit.distance - 1.5f, 2f);

            // At 150 m the missile starts min(15, 15) = 15 m ahead of the player; at 60 m it
            // starts 6 m ahead.
            Vector3 pos = head.position + Vector3.up * height + fwd * Mathf.Min(height * 0.1f, 15f);
            // Aims at a point clamp(height × 0.5, 6, 80) ahead of the head and 1.5 m below it. At
            // 150 m that point is 75 m ahead, so the missile starts in a steep forward dive.
            Quaternion rot = Quaternion.LookRotation(
                (head.position + fwd * Mathf.Clamp(height * 0.5f, 6f, 80f) + Vector3.down * 1.5f - pos).normalized,
                Vector3.up);

            _droneId++;
            // Missiles always spawn at size 1; DroneSize only affects SpawnDrone.
            _drone = Drone.Spawn(DroneType.Missile, pos, rot, 1f);
            Connect();
            // The hint appears only when Connect succeeded; on failure Connect has already shown
            // its own message.
            if (_connected)
                Notify("Mini Missile: right stick = pitch/yaw, left stick = roll + boost, right trigger = detonate, left trigger = let go");
        }

        /// <summary>
        /// Hand pose captured in Connect; HandSteer measures every turn relative to it.
        /// </summary>
        private static Quaternion _steerNeutral = Quaternion.identity;

        /// <summary>Turns the right controller into the missile's stick: the hand
        /// pose at connect time is neutral, turning away from it steers.</summary>
        private static void HandSteer(ref DroneInput input)
        {
            // eulerAngles come back in 0–360, so each axis goes through Tilt to unwind it and
            // apply the dead band.
            Vector3 d = (Quaternion.Inverse(_steerNeutral) * RightHandPose()).eulerAngles;
            // Steering with your hand is much finer than the thumbstick, so a
            // turn of the wrist maps to a far higher command.
            input.Pitch = Tilt(d.x, 35f);
            // Pitch and yaw reach full command at 35° of wrist turn.
            input.Yaw = Tilt(d.y, 35f);
            // Roll gets a wider 45° range and is negated to match the stick's roll direction.
            input.Roll = -Tilt(d.z, 45f);
        }

        /// <summary>
        /// Applies a 4° dead band, then scales linearly to ±1 at full degrees. With full 35, 19.5°
        /// gives (15.5 / 31) = 0.5, and 350° unwinds to −10°, giving −6 / 31 ≈ −0.19.
        /// </summary>
        private static float Tilt(float deg, float full)
        {
            if (deg > 180f) deg -= 360f;            // unwind to ±180
            float a = Mathf.Abs(deg);
            if (a < 4f) return 0f;
            return Mathf.Sign(deg) * Mathf.Clamp01((a - 4f) / (full - 4f));
        }

        /// <summary>Right hand pose in body space (where the head is looking),
        /// so turning your head doesn't swing the missile around.</summary>
        private static Quaternion RightHandPose()
        {
            try
            {
                // Any failure reading the rig returns identity, which acts as a neutral hand.
                var hand = Player.RightController;
                if (hand == null) return Quaternion.identity;
                var rig = Player.ControllerRig;
                // Uses vrRoot when it exists, otherwise the rig transform; with neither, the
                // hand's world rotation is used as is.
                Transform body = rig != null && rig.vrRoot != null ? rig.vrRoot : (rig != null ? rig.transform : null);
                return body != null
                    ? Quaternion.Inverse(body.rotation) * hand.transform.rotation
                    : hand.transform.rotation;
            }
            catch { return Quaternion.identity; }
        }

        /// <summary>
        /// Needs an alive drone. If the goggles fail to link, they are forced off and the drone is
        /// left unarmed and unconnected.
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
                // Camera uptilt by type: −4° for the wing, 0 for the missile, and the user setting
                // for quads.
                float tilt = _drone.Type == DroneType.Wing ? -4f : _drone.Type == DroneType.Missile ? 0f : CameraTilt.Value;
                _goggles.Connect(_drone.Model.CameraMount, tilt);
            }
            catch (Exception ex)
            {
                _goggles.ForceOff();
                Log.Error("FPV link failed: " + ex);
                Notify("Link failed: " + ex.Message);
                return;
            }

            _drone.Arm();
            // Captured after arming, so the hand pose held at link time becomes neutral for
            // HandSteer.
            _steerNeutral = RightHandPose();

            _connected = true;
            _connectTime = Time.time;
            // Marking every button as already held means a trigger still pressed from the menu
            // click can't fire an action on the first frame.
            _lastRightTrigger = _lastLeftTrigger = _lastModeButton = true;
            FreezeBody(true);
        }

        /// <summary>
        /// Neither branch destroys the drone. A quad has its motors cut first, while a missile is
        /// released with its motor state unchanged.
        /// </summary>
        private static void Disconnect()
        {
            if (!_connected) return;
            if (_drone.Type == DroneType.Missile)
            {
                LoseLink("RELEASED", false);
                return;
            }
            _drone.MotorsOn = false;
            LoseLink("DISCONNECTED", false);
        }

        /// <summary>
        /// Position and type are read before Destroy, because the explosion, the timeline record
        /// and the network event all need them afterwards.
        /// </summary>
        private static void Detonate()
        {
            if (_drone == null || _drone.Go == null) return;
            Vector3 pos = _drone.Go.transform.position;
            var type = _drone.Type;
            // Missiles use the missile warhead setting; every other type uses the War Explosion
            // setting.
            var blast = type == DroneType.Missile ? CurrentMissileBlast : CurrentBlast;

            Explosions.Spawn(type, blast, pos);
            if (TimelineLoaded)
                try { DroneTimeline.OnExplosion(type, blast, pos); }
                catch (Exception ex) { Log.Warning("Timeline explosion record failed: " + ex.Message); }

            if (FusionLoaded)
                SafeNet(() => DroneNet.SendEvent(DroneNet.LocalId, _droneId, (byte)1, type, blast, pos));

            // A plain FPV quad shows SIGNAL LOST, while the armed types show TARGET HIT.
            if (_connected) LoseLink(type == DroneType.Normal ? "SIGNAL LOST" : "TARGET HIT", true);
            _drone.Destroy();
            _drone = null;
        }

        /// <summary>The local drone, if one is alive.</summary>
        internal static bool TryGetLocalDrone(out Drone drone)
        {
            // The out value is set even when the drone is dead, so callers should check the return
            // value first.
            drone = _drone;
            return drone != null && drone.Alive;
        }

        /// <summary>The local drone was shot down.</summary>
        internal static void OnLocalDroneShot() => Detonate();

        /// <summary>Tells the drone's owner that their drone was shot, so it
        /// detonates for them too.</summary>
        internal static void SendShotHit(byte owner, byte id)
            => SafeNet(() => DroneNet.SendEvent(owner, id, (byte)3, DroneType.Normal, WarBlast.Grenade, Vector3.zero));

        /// <summary>
        /// Acts only when the id matches the current drone, so a hit reported for an earlier drone
        /// does nothing. Because ids wrap after 256 spawns, an old id can match again.
        /// </summary>
        internal static void OnRemoteShot(byte id)
        {
            if (_drone != null && _drone.Alive && id == _droneId) Detonate();
        }

        /// <summary>
        /// Ends piloting only: the goggles show the title and the body is unfrozen, but the drone
        /// object is left alone.
        /// </summary>
        private static void LoseLink(string title, bool explode)
        {
            _connected = false;
            _goggles.LinkLost(title);
            FreezeBody(false);
        }

        /// <summary>
        /// Removes without exploding. Event code 2 is sent with the current _droneId before the
        /// local object is destroyed.
        /// </summary>
        private static void RemoveDrone(bool sendRemove)
        {
            if (_drone == null) return;
            if (sendRemove && FusionLoaded)
            {
                var type = _drone.Type;
                SafeNet(() => DroneNet.SendEvent(DroneNet.LocalId, _droneId, (byte)2, type, CurrentBlast, Vector3.zero));
            }
            if (_connected) LoseLink("DISCONNECTED", false);
            _drone.Destroy();
            _drone = null;
        }

        /// <summary>
        /// Drops every reference instead of destroying, and also cancels any pending missile launch
        /// and clears remote drones.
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
        /// The drone is still stepped when disconnected, with default (all-zero) input. Overrides
        /// apply in order: sticks, then travel mapping, then hand steering, then per-type changes,
        /// then the physics step.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (_drone == null || !_drone.Alive) return;
            // Anything unexpected in the physics or Unity cleanup gets caught
            // here instead of killing the mod for the rest of the session.
            try
            {
                DroneInput input = _connected ? ReadSticks() : default;
                // Travel mode applies only to the Normal and War quads; the wing and the missile
                // ignore it.
                if (_connected && CurrentMode == FlightMode.Travel
                    && (_drone.Type == DroneType.Normal || _drone.Type == DroneType.War))
                    TravelSticks(ref input);
                // Hand steering replaces pitch, yaw and roll, but throttle still comes from the
                // left stick.
                if (_connected && _drone.Type == DroneType.Missile && CurrentSteer == MissileSteering.RightController)
                    HandSteer(ref input);

                // The missile answers a different stick, so give it its own
                // control gain rather than borrowing the quad's acro rate.
                float rate = AcroRate.Value * Sensitivity.Value;
                if (_drone.Type == DroneType.Missile)
                {
                    // Reassigned every step so menu changes apply mid-flight; 160 mph × 0.44704 ≈
                    // 71.5 m/s.
                    _drone.MissileSpeed = Mathf.Clamp(MissileSpeedMph.Value, 20f, 500f) * 0.44704f;
                    // The missile uses its own turn rate instead of AcroRate; 120 with sensitivity
                    // 1 gives 120 deg/s.
                    rate = Mathf.Clamp(MissileTurnRate.Value, 20f, 600f) * Sensitivity.Value;
                    // ReadSticks already applied InvertPitch, so flipping again when the two flags
                    // differ means the missile's pitch ends up inverted exactly when MissileInvert
                    // is set, whatever InvertPitch says.
                    if (CurrentSteer == MissileSteering.Sticks && InvertPitch.Value != MissileInvert.Value)
                        input.Pitch = -input.Pitch;
                }
                if (_drone.Type == DroneType.Wing)
                {
                    // Clamped to 30–500 mph before conversion; the default 300 mph is about 134
                    // m/s. On the wing, InvertPitch also flips Throttle.
                    _drone.WingSpeed = Mathf.Clamp(WingSpeedMph.Value, 30f, 500f) * 0.44704f;
                    if (InvertPitch.Value) input.Throttle = -input.Throttle;
                }
                
                // Sensitivity here scales the rates unclamped, unlike the 0.1–3 clamp in
                // ReadSticks. A true return means the drone exploded this step.
                bool exploded = _drone.FixedStep(Time.fixedDeltaTime, input,
                    CurrentMode == FlightMode.Acro, Speed.Value, rate,
                    MaxTilt.Value, YawRate.Value * Sensitivity.Value);
                if (exploded) Detonate();
            }
            catch (Exception ex)
            {
                Log.Error("Drone physics failed: " + ex);
                // Any physics failure removes the drone and tells peers, instead of leaving a
                // half-updated object.
                RemoveDrone(true);
            }
        }

        /// <summary>
        /// Each frame runs in order: clean up a destroyed object, retry a pending launch, handle
        /// buttons, update the drone and net, update the goggles, then update remote drones, the
        /// timeline and explosions.
        /// </summary>
        public override void OnUpdate()
        {
            try
            {
                float dt = Time.deltaTime;

                // The Unity object can be destroyed outside this class; drop the reference so
                // nothing touches a dead GameObject.
                if (_drone != null && _drone.Go == null)
                {
                    _drone = null;
                    if (_connected) LoseLink("SIGNAL LOST", false);
                }

                // Retries the pending launch once the model has loaded or the 3 s deadline passes.
                if (_launchWait >= 0f && (!MissileLook.Loading || Time.time >= _launchWait))
                    LaunchMissile();

                if (_connected)
                {
                    // Controls are sampled only while connected, and ReadSticks in the physics
                    // step reads these same sampled values.
                    Controls.Sample();
                    HandleButtons();
                }

                if (_drone != null && _drone.Alive)
                {
                    _drone.FrameUpdate(dt, Volume.Value, _connected);

                    if (FusionLoaded && Time.time >= _nextNetSend)
                    {
                        // Throttles sends to at most one every 0.05 s.
                        _nextNetSend = Time.time + 0.05f;
                        var t = _drone.Go.transform;
                        var drone = _drone;
                        SafeNet(() => DroneNet.SendState(_droneId, drone.Type, drone.Size, drone.MotorsOn,
                            t.position, t.rotation, drone.Throttle01));
                    }
                }

                // Left at default when there is no drone, but the goggles are still ticked every
                // frame so their link-lost screen can play out.
                FpvGoggles.OsdInfo info = default;
                if (_drone != null && _drone.Alive)
                {
                    info.Type = _drone.Type;
                    // The missile is always shown as Acro, and Travel is shown only for quads in
                    // travel mode.
                    info.Acro = CurrentMode == FlightMode.Acro || _drone.Type == DroneType.Missile;
                    info.Travel = CurrentMode == FlightMode.Travel && _drone.Type != DroneType.Missile &&
                                  _drone.Type != DroneType.Wing;
                    info.Throttle01 = _drone.Throttle01;
                    info.SpeedKmh = _drone.SpeedKmh;
                    info.AltitudeM = _drone.AltitudeM;
                    info.FlightTime = _drone.FlightTime;
                    info.PitchDeg = _drone.PitchUpDeg;
                    info.RollDeg = _drone.RollRightDeg;
                    info.LeftStick = Controls.Left.Stick;
                    info.RightStick = Controls.Right.Stick;
                }

                _goggles.Tick(dt, in info);
                RemoteDrones.Update(dt, Volume.Value);

                if (TimelineLoaded)
                {
                    // Tells Timeline whether a drone object exists. Any exception turns Timeline
                    // support off for the rest of the session.
                    try { DroneTimeline.Tick(_drone != null && _drone.Go != null); }
                    catch (Exception ex) { TimelineLoaded = false; Log.Warning("Timeline support disabled: " + ex.Message); }
                }

                Explosions.Update(dt);
            }
            catch (Exception ex)
            {
                Log.Error("Drone update failed: " + ex);
                // A failure anywhere in the frame resets everything, which also unfreezes the body
                // and shuts the goggles.
                ResetAll();
            }
        }

        /// <summary>
        /// Acts on press edges by comparing each button with its state from the last frame. Only
        /// one action runs per frame, checked in the order: grip disconnect, detonate, disconnect,
        /// mode change.
        /// </summary>
        private static void HandleButtons()
        {
            bool rightTrigger = Controls.Right.Trigger;
            bool leftTrigger = Controls.Left.Trigger;
            bool modeButton = Controls.Left.Secondary;   // changes flight mode
            // True once 0.6 s have passed since connecting; the mode button doesn't wait for it.
            bool grace = Time.time - _connectTime > 0.6f;

            // Builds up from frame deltas while both grips are held; after more than 1 s with the
            // grace period over, the drone is disconnected.
            _bothGripsTime = Controls.Left.Grip && Controls.Right.Grip ? _bothGripsTime + Time.deltaTime : 0f;
            if (grace && _bothGripsTime > 1f)
            {
                _bothGripsTime = 0f;
                Disconnect();
                return;
            }

            // The right trigger detonates any drone type, not just the armed ones.
            if (grace && rightTrigger && !_lastRightTrigger) Detonate();
            else if (grace && leftTrigger && !_lastLeftTrigger) Disconnect();
            else if (modeButton && !_lastModeButton && _drone != null && _drone.Type != DroneType.Missile)
            {
                // Cycles Angle → Acro → Travel → Angle. The missile is excluded because its mode
                // is fixed.
                var next = CurrentMode == FlightMode.Angle ? FlightMode.Acro :
                           CurrentMode == FlightMode.Acro ? FlightMode.Travel : FlightMode.Angle;
                // Written and saved at once; CurrentMode picks it up on the next physics step.
                Mode.Value = next.ToString();
                Save();
            }

            _lastRightTrigger = rightTrigger;
            _lastLeftTrigger = leftTrigger;
            _lastModeButton = modeButton;
        }

        /// <summary>
        /// Sensitivity is clamped to 0.1–3 and applied only to roll and pitch; throttle and yaw use
        /// a factor of 1.
        /// </summary>
        private static DroneInput ReadSticks()
        {
            Vector2 left = Controls.Left.Stick;   // y: throttle, x: roll
            Vector2 right = Controls.Right.Stick;    // x: yaw, y: pitch

            float sens = Mathf.Clamp(Sensitivity.Value, 0.1f, 3f);
            return new DroneInput
            {
                Throttle = Shape(left.y, 1f),
                Roll = Mathf.Clamp(Shape(left.x, sens), -1f, 1f),
                Yaw = Mathf.Clamp(Shape(right.x, 1f), -1f, 1f),
                Pitch = Mathf.Clamp(Shape(right.y, sens) * (InvertPitch.Value ? -1f : 1f), -1f, 1f),
            };
        }

        /// <summary>Travel mode: one stick moves the drone forward/back and
        /// sideways, the other climbs and turns. <see cref="MoveStick"/> picks
        /// which stick moves.</summary>
        private static void TravelSticks(ref DroneInput input)
        {
            // Overwrites the travel fields every step from the same sampled sticks that ReadSticks
            // used.
            Vector2 left = Controls.Left.Stick;
            Vector2 right = Controls.Right.Stick;
            bool rightMoves = CurrentMoveStick == MoveStickSide.Right;
            Vector2 move = rightMoves ? right : left;
            Vector2 other = rightMoves ? left : right;

            // Tells FixedStep to use the Move, Climb and Turn fields.
            input.Travel = true;
            input.MoveF = Shape(move.y, 1f);
            input.MoveS = Shape(move.x, 1f);
            input.Climb = Shape(other.y, 1f);
            input.Turn = Shape(other.x, 1f);
        }

        /// <summary>Applies the deadzone, then expo, then sensitivity. Expo
        /// keeps small movements gentle while the far end still reaches full
        /// command.</summary>
        private static float Shape(float v, float sens)
        {
            // With deadzone 0.08, expo 0.3 and v 0.5: t = 0.42 / 0.92 ≈ 0.457, and after expo 0.7
            // × 0.457 + 0.3 × 0.095 ≈ 0.348. A full deflection still maps to 1.
            float deadzone = Mathf.Clamp(Deadzone.Value, 0f, 0.4f);
            float magnitude = Mathf.Abs(v);
            if (magnitude < deadzone) return 0f;
            float t = (magnitude - deadzone) / (1f - deadzone);
            float expo = Mathf.Clamp01(Expo.Value);
            t = (1f - expo) * t + expo * t * t * t;
            // Sensitivity at or below 1 scales the whole range evenly. Above 1 the factor grows
            // from 1 at centre to sens at full, so sens 2 turns 0.348 into 0.348 × 1.348 ≈ 0.469
            // and a full stick into 2, which callers clamp.
            return Mathf.Sign(v) * t * (sens <= 1f ? sens : 1f + (sens - 1f) * t);
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so repeat calls can't overwrite the saved
        /// settings. Freezing saves jump and snap-turn values and zeroes them; unfreezing writes
        /// them back.
        /// </summary>
        private static void FreezeBody(bool freeze)
        {
            if (freeze == _bodyFrozen) return;
            // Set before the try block, so even when the rig access throws, the frozen state is
            // recorded as changed.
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
                    else remap.jumpEnabled = _jumpWasEnabled;
                }

                var rig = Player.ControllerRig;
                if (rig != null)
                {
                    if (freeze)
                    {
                        _snapDegrees = rig.degreesPerSnap;
                        _snapPerFrame = rig.snapDegreesPerFrame;
                        rig.degreesPerSnap = 0f;
                        rig.snapDegreesPerFrame = 0;
                    }
                    else
                    {
                        rig.degreesPerSnap = _snapDegrees;
                        rig.snapDegreesPerFrame = _snapPerFrame;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Tracks whether jump and snap turn are currently disabled by FreezeBody.
        /// </summary>
        private static bool _bodyFrozen;

        /// <summary>
        /// Starting true means a button already held when the mod starts doesn't count as a fresh
        /// press.
        /// </summary>
        private static bool _lastRightTrigger = true;
        private static bool _lastLeftTrigger = true;
        private static bool _lastModeButton = true;
        /// <summary>
        /// These defaults are restored only if the rig object was missing when the body was frozen.
        /// </summary>
        private static bool _jumpWasEnabled = true;
        private static float _snapDegrees = 30f;
        private static int _snapPerFrame = 30;

        /// <summary>
        /// Walking is blocked only while connected, and the crash guard tracks the same state.
        /// </summary>
        private void PatchInputBlock()
        {
            // Only while connected; walking around with the drone in flight is fine.
            Patches.BlockWalkingWhile(() => _connected);
            CrashGuard.Track("flying a drone", () => _connected);
        }

        /// <summary>
        /// Each control starts from the preference value at build time and writes the preference
        /// back and saves on change. Float controls take a start value, step, minimum and maximum.
        /// </summary>
        private static void CreateMenu()
        {
            var page = Selvetor.IxvaVel.Menu.CreatePage("FPV Drones", new Color(0.2f, 0.75f, 1f));

            page.CreateFunction("Spawn FPV Drone", Color.green, () => SpawnDrone(DroneType.Normal));
            page.CreateFunction("Spawn War Drone", Color.red, () => SpawnDrone(DroneType.War));
            page.CreateFunction("Spawn Kamikaze Wing", new Color(1f, 0.45f, 0.1f), () => SpawnDrone(DroneType.Wing));
            // The menu's 50–400 mph range sits inside the 30–500 clamp in OnFixedUpdate, so that
            // clamp only matters for hand-edited values.
            page.CreateFloat("Wing Speed (mph)", Color.white, WingSpeedMph.Value, 25f, 50f, 400f, v => { WingSpeedMph.Value = v; Save(); });
            // Re-links to the existing drone without spawning a new one; Connect shows a message
            // if there is none.
            page.CreateFunction("Reconnect", Color.cyan, Connect);
            page.CreateFunction("Despawn Drone", Color.yellow, () => RemoveDrone(true));
            page.CreateEnum("Flight Mode", Color.white, CurrentMode, v => { Mode.Value = v.ToString(); Save(); });
            page.CreateEnum("Travel Move Stick", Color.white, CurrentMoveStick, v => { MoveStick.Value = v.ToString(); Save(); });

            var flight = page.CreatePage("Sensitivity", Color.white);
            flight.CreateFloat("Sensitivity", Color.white, Sensitivity.Value, 0.1f, 0.2f, 2.5f, v => { Sensitivity.Value = v; Save(); });
            flight.CreateFloat("Acro Rate (deg/s)", Color.white, AcroRate.Value, 50f, 200f, 1400f, v => { AcroRate.Value = v; Save(); });
            flight.CreateFloat("Yaw Rate (deg/s)", Color.white, YawRate.Value, 20f, 60f, 600f, v => { YawRate.Value = v; Save(); });
            flight.CreateFloat("Angle Max Tilt", Color.white, MaxTilt.Value, 5f, 15f, 80f, v => { MaxTilt.Value = v; Save(); });
            flight.CreateFloat("Expo", Color.white, Expo.Value, 0.1f, 0f, 0.9f, v => { Expo.Value = v; Save(); });
            flight.CreateFloat("Deadzone", Color.white, Deadzone.Value, 0.02f, 0f, 0.3f, v => { Deadzone.Value = v; Save(); });
            flight.CreateBool("Invert Pitch", Color.white, InvertPitch.Value, v => { InvertPitch.Value = v; Save(); });

            var missile = Selvetor.IxvaVel.Menu.CreatePage("Misc Explosive Devices", new Color(1f, 0.55f, 0.15f));
            // Opening the missile page starts loading the model early, so a launch from the page
            // is less likely to wait.
            Menu.OnPageOpened += p => { if (p == missile) MissileLook.Want(); };   // loads in the background
            missile.CreateFunction("Launch Guided Mini Missile", Color.red, LaunchMissile);
            missile.CreateFunction("Reconnect", Color.cyan, Connect);
            missile.CreateFloat("Missile Speed (mph)", Color.white, MissileSpeedMph.Value, 10f, 40f, 400f, v => { MissileSpeedMph.Value = v; Save(); });
            // The menu allows 20–500 m; LaunchMissile clamps to 10–600 and may lower the height
            // further under a ceiling.
            missile.CreateInt("Launch Height (m)", Color.white, MissileHeight.Value, 10, 20, 500, v => { MissileHeight.Value = v; Save(); });
            missile.CreateFloat("Turn Rate (deg/s)", Color.white, MissileTurnRate.Value, 10f, 40f, 400f, v => { MissileTurnRate.Value = v; Save(); });
            missile.CreateEnum("Warhead", Color.white, CurrentMissileBlast, v => { MissileBlast.Value = v.ToString(); Save(); });
            missile.CreateEnum("Steer With", Color.white, CurrentSteer, v => { MissileSteer.Value = v.ToString(); Save(); });
            missile.CreateBool("Invert Pitch", Color.white, MissileInvert.Value, v => { MissileInvert.Value = v; Save(); });
            missile.CreateBool("Flip Missile Model", Color.white, MissileFlipModel.Value, v => { MissileFlipModel.Value = v; Save(); });

            var drone = page.CreatePage("Drone & Video", Color.white);
            drone.CreateFloat("Speed", Color.white, Speed.Value, 0.1f, 0.5f, 2f, v => { Speed.Value = v; Save(); });
            drone.CreateFloat("Camera Uptilt", Color.white, CameraTilt.Value, 5f, 0f, 50f, v => { CameraTilt.Value = v; Save(); });
            drone.CreateEnum("War Explosion", Color.white, CurrentBlast, v => { Blast.Value = v.ToString(); Save(); });
            drone.CreateFloat("Drone Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v => { Volume.Value = v; Save(); });
            // DroneSize is read only in SpawnDrone, so a change applies to the next spawn.
            drone.CreateFloat("Drone Size (next spawn)", Color.white, DroneSize.Value, 0.2f, 1f, 3f, v => { DroneSize.Value = v; Save(); });
        }
        /// <summary>
        /// If the notification can't be shown, the message goes to the log instead.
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
            catch { Log.Msg(message); }
        }

        /// <summary>
        /// Runs the send right away and logs any exception as a warning, so a network failure can't
        /// abort the caller.
        /// </summary>
        private static void SafeNet(Action send)
        {
            try { send(); }
            catch (Exception ex) { Log.Warning("Fusion send failed: " + ex.Message); }
        }

        /// <summary>
        /// Writes the whole category to the preferences file.
        /// </summary>
        private static void Save() => _prefs.SaveToFile(false);

        /// <summary>
        /// Case-sensitive Enum.TryParse: unknown names give the fallback, but a numeric string
        /// parses to that value even when no named member matches.
        /// </summary>
        private static T Parse<T>(string value, T fallback) where T : struct, Enum
            => Enum.TryParse(value, out T result) ? result : fallback;
    }
}
