/*
 * Runs the helicopter feature: it keeps a registry of helicopters keyed by owner and id, feeds the
 * local pilot's controller input into the one being flown, and moves the player's rigs along with
 * a moving cabin or pilot seat. Each frame OnUpdate samples the controls, animates every
 * helicopter, works out who is piloting, and at intervals sends state and hands over authority
 * through HeliNet or ticks HeliTimeline. Each physics step OnFixedUpdate steps every helicopter,
 * then carries riders, holds the pilot in the seat, and finishes crashes, in that order. Commands
 * and damage are applied where this client holds authority, or while offline, and are otherwise
 * sent as numbered events that OnRemoteEvent applies on the authority's side. The BoneMenu page is
 * the entry point for spawning, seating and despawning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;

namespace Heli
{
    public class HeliMod : Selvetor.SelvetorModule
    {
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _prefs;
        internal static MelonPreferences_Entry<float> Volume;

        /// <summary>
        /// Helicopters spawned locally or received from the network, keyed by the helicopter's Key;
        /// replays are kept apart in Replays so that commands, damage and network code leave them
        /// alone.
        /// </summary>
        internal static readonly Dictionary<int, Heli> Helis = new Dictionary<int, Heli>();
        internal static readonly List<Heli> Replays = new List<Heli>();
        /// <summary>
        /// Scratch list that All refills on every read.
        /// </summary>
        private static readonly List<Heli> _all = new List<Heli>();
        /// <summary>
        /// Keys collected during Authority's loop and removed after it, because a Dictionary cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private static readonly List<int> _dead = new List<int>();
        /// <summary>
        /// Time of the last press per helicopter and button, keyed as heli Key * 8 + button, so
        /// Press can ignore repeats within 0.6 s.
        /// </summary>
        private static readonly Dictionary<int, float> _lastPress = new Dictionary<int, float>();

        /// <summary>
        /// Per-client id for the next local helicopter; as a byte it wraps from 255 back to 0.
        /// </summary>
        private static byte _nextId;
        private static bool _fusion;
        private static bool _timeline;
        private static float _nextSend;
        private static float _nextTimeline;
        private static bool _stickHeld;
        private static Vector2 _cyclic;
        private static bool _turnFrozen;
        /// <summary>
        /// Snap-turn settings saved by FreezeTurning so they can be restored; these defaults are
        /// used only if a restore runs before any save.
        /// </summary>
        private static float _snapDegrees = 30f;
        private static int _snapPerFrame = 30;
        /// <summary>
        /// Helicopter the player is locked into by LockIn, which lasts until LeaveSeat, Clear, or
        /// the helicopter being destroyed or crashing; Piloting is worked out again from this each
        /// frame.
        /// </summary>
        private static Heli _seatHeli;
        /// <summary>
        /// Until this time, standing in the pilot area does not seat the player again, which leaves
        /// room to step away after leaving.
        /// </summary>
        private static float _noSeatUntil;
        /// <summary>
        /// How long the left secondary button has been held while seated; it resets to zero as soon
        /// as the button is released.
        /// </summary>
        private static float _yHeld;
        private static bool _warnedCarry;

        public override string Name => "Helicopter";

        internal static Heli Piloting { get; private set; }
        internal static Heli Riding { get; private set; }

        /// <summary>
        /// True only when HeliNet was registered at startup and reports a live session.
        /// </summary>
        internal static bool Online => _fusion && NetOnline();

        internal static byte LocalId
        {
            get
            {
                // Offline every player is id 0, so locally spawned helicopters get owner 0 and a
                // local id of 0 matches them.
                if (!_fusion) return 0;
                return NetLocalId();
            }
        }

        // Kept in their own methods so a missing LabFusion only fails here.
        private static bool NetOnline()
        {
            try { return HeliNet.Online; }
            catch { return false; }
        }

        private static byte NetLocalId()
        {
            try { return HeliNet.LocalId; }
            catch { return 0; }
        }

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("Helicopter");
            Volume = _prefs.CreateEntry("Volume", 0.8f, "Rotor volume");
            Hooking.OnLevelLoaded += _ => Clear();
            Hooking.OnPostFireGun += OnGunFired;
            Selvetor.Patches.BlockWalkingWhile(() => Piloting != null);
        }

        public override void OnLateInitializeMelon()
        {
            // Checked in late initialization, once every mod has been registered, so the
            // multiplayer mod can be seen no matter the load order.
            _fusion = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (_fusion)
            {
                try
                {
                    HeliNet.Register();
                }
                catch (Exception ex)
                {
                    // If registration throws, networking stays off for the session and every
                    // Online check returns false.
                    _fusion = false;
                    Selvetor.Diagnostics.Report("Helicopter", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + ex.Message);
                }
            }

            // The Timeline integration is turned on only when an assembly with that name is
            // loaded; a failure to register turns it off the same way.
            _timeline = AppDomain.CurrentDomain.GetAssemblies().Any(asm => asm.GetName().Name == "Timeline");
            if (_timeline)
            {
                try
                {
                    HeliTimeline.Register();
                }
                catch (Exception ex)
                {
                    _timeline = false;
                    Selvetor.Diagnostics.Report("Helicopter", "Timeline support couldn't start: " + ex.Message);
                }
            }

            CreateMenu();
        }

        /// <summary>
        /// Returns only entries whose Root still exists, networked ones first and replays after.
        /// The same list object is refilled on each read, so a caller looping over it must not read
        /// All again inside that loop.
        /// </summary>
        internal static List<Heli> All
        {
            get
            {
                _all.Clear();
                foreach (Heli heli in Helis.Values)
                    if (heli.Root != null) _all.Add(heli);
                foreach (Heli replay in Replays)
                    if (replay.Root != null) _all.Add(replay);
                return _all;
            }
        }

        public override void OnFixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            // The left stick's y drives the collective and its x the pedals; the right hand's
            // cyclic was worked out in UpdatePilot from the last sampled controls.
            Vector2 stick = AC130.Controls.Left.Stick;
            float collective = Dead(stick.y);
            float pedal = Dead(stick.x);
            foreach (Heli heli in All)
            {
                bool flown = heli == Piloting;
                // Every helicopter steps each physics tick, but only the piloted one gets nonzero
                // inputs; the others get a zero cyclic, collective and pedal.
                heli.Step(dt, flown, flown ? _cyclic : Vector2.zero, flown ? collective : 0f, flown ? pedal : 0f);
            }
            // Runs after Step so that each helicopter's Pos/PrevPos and Rot/PrevRot describe this
            // tick's motion when riders are moved.
            CarryRiders();
            HoldInSeat();
            FinishCrashes();
        }

        /// <summary>
        /// Dead zone of 0.12 that rescales the rest so output still runs up to ±1 without a jump at
        /// the edge: 0.5 gives (0.5 − 0.12) / 0.88 ≈ 0.43, 1 gives 1, and anything under 0.12 in
        /// size gives 0.
        /// </summary>
        private static float Dead(float v)
        {
            if (Mathf.Abs(v) < 0.12f) return 0f;
            return (v - Mathf.Sign(v) * 0.12f) / 0.88f;
        }

        public override void OnUpdate()
        {
            float dt = Time.deltaTime;
            // Controls are sampled once per frame here, before UpdatePilot and the next fixed
            // steps read them.
            AC130.Controls.Sample();
            foreach (Heli heli in All)
                heli.Frame(dt, Volume.Value);
            UpdatePilot();

            // State is sent about every 0.05 s (20 times a second), and only for helicopters this
            // client has authority over; send errors are swallowed so one failure doesn't stop the
            // rest.
            if (Online && Time.time >= _nextSend)
            {
                _nextSend = Time.time + 0.05f;
                foreach (Heli heli in Helis.Values)
                {
                    if (heli.Root == null || !heli.IsAuthority) continue;
                    try { HeliNet.SendState(heli); }
                    catch { }
                }
                Authority();
            }

            if (_timeline && Time.time >= _nextTimeline)
            {
                _nextTimeline = Time.time + 0.25f;
                try
                {
                    // Polled every 0.25 s and told whether any helicopter exists; the first
                    // exception turns the integration off for good.
                    HeliTimeline.Tick(Helis.Count > 0);
                }
                catch (Exception ex)
                {
                    _timeline = false;
                    Log.Warning("Timeline support disabled: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Decides which helicopter, if any, the local player is flying this frame and works out
        /// the cyclic input. A locked seat wins; otherwise the head being inside a helicopter's
        /// pilot box seats the player automatically, unless the post-exit cooldown is running.
        /// </summary>
        private static void UpdatePilot()
        {
            Heli seated = null;
            Transform head = BoneLib.Player.Head;

            // A locked seat whose helicopter is gone or crashing is dropped without a teleport; if
            // nothing else matches, the player stops piloting.
            if (_seatHeli != null && (_seatHeli.Root == null || _seatHeli.Crashing))
                _seatHeli = null;

            if (_seatHeli != null)
            {
                seated = _seatHeli;
            }
            else if (head != null && Time.time >= _noSeatUntil)
            {
                foreach (Heli heli in Helis.Values)
                {
                    if (heli.Root != null && !heli.Crashing && heli.Contains(head.position, Heli.PilotMin, Heli.PilotMax))
                    {
                        seated = heli;
                        break;
                    }
                }
            }

            if (seated != null && _seatHeli == null)
                LockIn(seated);

            if (_seatHeli != null)
            {
                // Holding the left secondary button for more than 0.6 s in a row leaves the seat.
                _yHeld = AC130.Controls.Left.Secondary ? _yHeld + Time.deltaTime : 0f;
                if (_yHeld > 0.6f)
                {
                    LeaveSeat();
                    seated = null;
                }
            }

            // Runs only when the pilot changes: it drops any stick grab, freezes snap turning
            // while someone is flying, and takes network authority so this client's inputs drive
            // the simulation.
            if (seated != Piloting)
            {
                Piloting = seated;
                _stickHeld = false;
                FreezeTurning(seated != null);
                if (seated != null)
                {
                    if (!seated.IsAuthority) seated.TakeAuthority();
                    Notify(seated.EngineOn
                        ? "You have the controls (hold Y to get out)"
                        : "You have the controls. Press START (console, right of you) or menu > Start Engine. Hold Y to get out.");
                }
            }

            if (seated == null)
            {
                _cyclic = Vector2.zero;
                return;
            }

            Hand hand = BoneLib.Player.RightHand;
            float grip = AC130.Controls.Right.GripAxis;
            if (hand == null) return;

            Vector3 palm = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;
            // Grip hysteresis: the stick is grabbed only when grip is above 0.6 and the palm is
            // within 0.2 m of the handle (0.04 is 0.2 squared), and is let go only when grip falls
            // below 0.35.
            if (!_stickHeld && grip > 0.6f && (palm - seated.StickHandle).sqrMagnitude < 0.040000003f)
                _stickHeld = true;
            if (_stickHeld && grip < 0.35f)
                _stickHeld = false;

            if (_stickHeld)
            {
                // With the stick held, the palm's offset from the stick's rest point in the
                // helicopter's local space becomes the cyclic, with full deflection at 0.14 m; a
                // 0.07 m forward offset gives z = 0.5.
                Vector3 offset = seated.T.InverseTransformPoint(palm) - seated.StickRest;
                _cyclic = new Vector2(Mathf.Clamp(offset.x / 0.14f, -1f, 1f), Mathf.Clamp(offset.z / 0.14f, -1f, 1f));
                return;
            }

            // Without a grab, the right thumbstick gives the cyclic through the same dead zone.
            Vector2 stick = AC130.Controls.Right.Stick;
            _cyclic = new Vector2(Dead(stick.x), Dead(stick.y));
        }

        /// <summary>
        /// While piloting, the right stick can feed the cyclic, so this zeroes the rig's snap-turn
        /// angle and speed and restores the saved values later. The flag is updated before the rig
        /// is checked, so repeated calls with the same value do nothing.
        /// </summary>
        private static void FreezeTurning(bool freeze)
        {
            if (freeze == _turnFrozen) return;
            _turnFrozen = freeze;
            try
            {
                OpenControllerRig rig = BoneLib.Player.ControllerRig;
                if (rig == null) return;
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
            catch { }
        }

        /// <summary>
        /// Runs once per network send. Helicopters whose Root is gone are removed. For one held by
        /// someone else that has been silent for at least 1.5 s, the owner takes authority back
        /// unless it is flying it locally, and a remote helicopter silent for more than 6 s is
        /// dropped.
        /// </summary>
        private static void Authority()
        {
            byte me = LocalId;
            _dead.Clear();
            foreach (KeyValuePair<int, Heli> pair in Helis)
            {
                Heli heli = pair.Value;
                if (heli.Root == null)
                {
                    _dead.Add(pair.Key);
                }
                else if (heli.Authority != me && heli.SinceHeard >= 1.5f)
                {
                    if (heli.Owner == me && heli != Piloting)
                        heli.TakeAuthority();
                    else if (heli.Type == Heli.Kind.Remote && heli.SinceHeard > 6f)
                        _dead.Add(pair.Key);
                }
            }
            // Destroy and removal happen after the loop, since changing Helis during enumeration
            // would throw.
            foreach (int key in _dead)
            {
                Helis[key].Destroy();
                Helis.Remove(key);
            }
        }

        /// <summary>
        /// Moves the player with the first helicopter whose interior held the probe point, 0.4 m
        /// above the physics rig's centre of pressure. Riding is set even when the helicopter is
        /// still, which Nearest uses to pick the helicopter the menu acts on.
        /// </summary>
        private static void CarryRiders()
        {
            Riding = null;
            RigManager rigManager = BoneLib.Player.RigManager;
            if (rigManager == null || rigManager.physicsRig == null) return;

            Transform pressure = rigManager.physicsRig.centerOfPressure;
            Vector3 probe = pressure != null ? pressure.position + Vector3.up * 0.4f : rigManager.physicsRig.transform.position;

            foreach (Heli heli in All)
            {
                if (!heli.WasInside(probe)) continue;

                Riding = heli;
                // No correction when this tick's movement is below 0.1 mm and 0.01°, and none when
                // it is over 10 m (100 squared), which is treated as a jump rather than flight.
                if ((heli.Pos - heli.PrevPos).sqrMagnitude < 1e-08f && Quaternion.Angle(heli.Rot, heli.PrevRot) < 0.01f)
                    return;
                if ((heli.Pos - heli.PrevPos).sqrMagnitude > 100f)
                    return;

                // The change in rotation since the last step; only its yaw is passed to the
                // teleport, so the player's view turns with the helicopter without tilting.
                Quaternion turn = heli.Rot * Quaternion.Inverse(heli.PrevRot);
                float yaw = Mathf.DeltaAngle(heli.PrevRot.eulerAngles.y, heli.Rot.eulerAngles.y);
                try
                {
                    Shift(rigManager.physicsRig, heli, turn, yaw);
                    // Each remap rig other than the physics rig gets the same shift, so the
                    // player's rigs stay together; any failure is logged once per session.
                    Il2CppReferenceArray<Rig> remap = rigManager.remapRigs;
                    if (remap != null)
                    {
                        for (int i = 0; i < remap.Length; i++)
                        {
                            if (remap[i] != null && remap[i] != rigManager.physicsRig)
                                Shift(remap[i], heli, turn, yaw);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!_warnedCarry)
                    {
                        _warnedCarry = true;
                        Log.Warning("Carry failed: " + ex.Message);
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Puts the rig's point back where the helicopter's motion would carry it: to = Pos + turn
        /// * (from − PrevPos). The rig is then teleported by the difference, with the yaw change.
        /// </summary>
        private static void Shift(Rig rig, Heli h, Quaternion turn, float yaw)
        {
            Transform pressure = rig.centerOfPressure;
            Vector3 from = pressure != null ? pressure.position : rig.transform.position;
            Vector3 to = h.Pos + turn * (from - h.PrevPos);
            rig.Teleport(SimpleTransform.Create(to - from, Quaternion.Euler(0f, yaw, 0f)), false);
        }

        /// <summary>
        /// Entry point for panel and menu buttons. Replays ignore input, repeats within 0.6 s per
        /// helicopter and button are dropped, and only the owner may trigger a crash.
        /// </summary>
        internal static void Press(Heli h, HeliPanel.Button b)
        {
            if (h.Type == Heli.Kind.Replay) return;

            int key = h.Key * 8 + (int)b;
            if (_lastPress.TryGetValue(key, out float last) && Time.time - last < 0.6f) return;
            _lastPress[key] = Time.time;

            if (b == HeliPanel.Button.Crash && h.Owner != LocalId)
            {
                Notify("Only the player who spawned this helicopter can crash it");
                return;
            }
            Command(h, (byte)b);
        }

        /// <summary>
        /// The command runs here when this client is the authority or offline; otherwise it goes to
        /// the authority as event 3, which OnRemoteEvent applies there.
        /// </summary>
        internal static void Command(Heli h, byte cmd)
        {
            if (h.IsAuthority || !Online)
            {
                Apply(h, cmd);
                return;
            }
            try { HeliNet.SendEvent(h, 3, cmd, Vector3.zero, 0f); }
            catch { }
        }

        internal static void Apply(Heli h, byte cmd)
        {
            switch ((HeliPanel.Button)cmd)
            {
                case HeliPanel.Button.Start:
                    // Start toggles the engine, but a crashing helicopter can only be switched
                    // off.
                    h.EngineOn = !h.EngineOn && !h.Crashing;
                    break;
                case HeliPanel.Button.Hover:
                    h.Hover = !h.Hover;
                    break;
                case HeliPanel.Button.Ropes:
                    h.RopesDown = !h.RopesDown;
                    break;
                case HeliPanel.Button.Crash:
                    h.StartCrash();
                    break;
            }
        }

        /// <summary>
        /// Each shot from a gun in the local player's hand casts a ray up to 600 m; if the ray hits
        /// a part of a helicopter, that helicopter takes 3 damage. The ray starts 5 cm past the
        /// muzzle and uses a mask of all layers except layer 2.
        /// </summary>
        private static void OnGunFired(Gun gun)
        {
            if (Helis.Count == 0 || gun == null || gun.firePointTransform == null || !HeldByMe(gun)) return;
            try
            {
                Transform muzzle = gun.firePointTransform;
                if (!Physics.Raycast(muzzle.position + muzzle.forward * 0.05f, muzzle.forward, out RaycastHit hit, 600f, -5, QueryTriggerInteraction.Ignore))
                    return;
                foreach (Heli heli in Helis.Values)
                {
                    if (heli.IsPart(hit.collider))
                    {
                        Damage(heli, 3f);
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A gun counts as held when its root transform is the same as the root of the object
        /// attached to either hand.
        /// </summary>
        private static bool HeldByMe(Gun gun)
        {
            Transform root = gun.transform.root;
            foreach (Hand hand in new Hand[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                GameObject held = hand != null ? hand.m_CurrentAttachedGO : null;
                if (held != null && held.transform.root == root) return true;
            }
            return false;
        }

        /// <summary>
        /// Replays and crashing helicopters take no damage. The authority, or an offline client,
        /// applies it, and a crash starts at zero health; other clients send the amount as event 4.
        /// </summary>
        internal static void Damage(Heli h, float amount)
        {
            if (h.Crashing || h.Type == Heli.Kind.Replay) return;

            if (h.IsAuthority || !Online)
            {
                h.Health -= amount;
                if (h.Health <= 0f) h.StartCrash();
            }
            else
            {
                try { HeliNet.SendEvent(h, 4, 0, Vector3.zero, amount); }
                catch { }
            }
        }

        /// <summary>
        /// Applies explosion damage to helicopters this client simulates, measured from a point 1.8
        /// m up and 0.5 m forward in the helicopter's own space. Full power applies within 4 m,
        /// then it falls off linearly over the radius: with radius 10, distance 9 gives 1 − 5/10 =
        /// 0.5 of power, and beyond radius + 4 nothing is applied.
        /// </summary>
        internal static void Blast(Vector3 at, float radius, float power)
        {
            foreach (Heli heli in Helis.Values)
            {
                if (heli.Root == null || heli.Crashing) continue;
                if (!heli.IsAuthority && Online) continue;

                float distance = Vector3.Distance(at, heli.World(new Vector3(0f, 1.8f, 0.5f)));
                if (distance > radius + 4f) continue;
                Damage(heli, power * Mathf.Clamp01(1f - Mathf.Max(0f, distance - 4f) / radius));
            }
        }

        /// <summary>
        /// Finishes at most one crash per physics tick, since Explode removes it from Helis while
        /// the loop is still running, which makes it unsafe to continue. Online, the authority also
        /// sends event 2 so other clients explode their copy at the same point.
        /// </summary>
        private static void FinishCrashes()
        {
            foreach (Heli heli in Helis.Values)
            {
                if (heli.Root == null || !heli.CrashDone) continue;
                if (!heli.IsAuthority && Online) continue;

                Vector3 at = heli.Pos + Vector3.up * 1.5f;
                Explode(heli, at);
                if (!Online) break;
                try { HeliNet.SendEvent(heli, 2, 0, at, 0f); }
                catch { }
                return;
            }
        }

        internal static void Explode(Heli h, Vector3 at)
        {
            // Explosion and Timeline failures are ignored so that the helicopter is still removed
            // and destroyed.
            try { AC130.Explosions.Spawn(true, at); }
            catch { }
            if (_timeline)
            {
                try { HeliTimeline.OnExplode(at); }
                catch { }
            }
            Helis.Remove(h.Key);
            h.Destroy();
        }

        /// <summary>
        /// Only one local helicopter is kept at a time: earlier ones are despawned, which also
        /// tells other clients, before a new spot is searched for.
        /// </summary>
        private static void Spawn()
        {
            Transform head = BoneLib.Player.Head;
            if (head == null) return;

            foreach (Heli old in Helis.Values.Where(x => x.Type == Heli.Kind.Local).ToList())
                Despawn(old);

            if (!FindFlatSpot(head, out Vector3 spot, out float yaw))
            {
                Notify("No flat, open spot nearby. Find an open flat area (about 20 m wide) and try again.");
                return;
            }

            _nextId++;
            Heli heli;
            try
            {
                heli = Heli.Create(Heli.Kind.Local, LocalId, _nextId, spot, yaw);
            }
            catch (Exception ex)
            {
                Log.Error("Helicopter spawn failed: " + ex);
                Selvetor.Diagnostics.Report("Helicopter", "Spawning failed: " + ex.GetType().Name + ": " + ex.Message);
                Notify("Helicopter failed to spawn: " + ex.Message);
                return;
            }
            // The spawner starts as the authority, so state goes out from the next send.
            heli.Authority = LocalId;
            Helis[heli.Key] = heli;
            Notify("Helicopter ready. Menu > Get In Pilot Seat, then Start Engine (or START on the console).");
        }

        /// <summary>
        /// Tries 50 candidate spots in order: distances 14, 18, 24, 30 and then 10 m, each at ten
        /// angles, turning out from the head's flat forward direction. A spot passes if the ground
        /// is at most 8° from level, four footprint points (±1.6 m to the sides, 5.5 m ahead, 4 m
        /// behind) lie within 0.35 m of the centre height, and a 15.2 × 4.6 × 18 m box from 0.6 m
        /// up holds no blocking colliders.
        /// </summary>
        private static bool FindFlatSpot(Transform head, out Vector3 spot, out float yaw)
        {
            spot = Vector3.zero;
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            // Looking straight up or down leaves no flat forward direction, so world forward is
            // used.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            yaw = Quaternion.LookRotation(forward).eulerAngles.y;

            var overlaps = new Il2CppReferenceArray<Collider>(64);
            foreach (float distance in new float[] { 14f, 18f, 24f, 30f, 10f })
            {
                foreach (float angle in new float[] { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f, 180f })
                {
                    Vector3 dir = Quaternion.Euler(0f, angle, 0f) * forward;
                    if (!Ground(head.position + dir * distance, out RaycastHit centre) || centre.normal.y < Mathf.Cos(0.13962634f))
                        continue;

                    Quaternion facing = Quaternion.LookRotation(dir);
                    bool level = true;
                    foreach (Vector3 corner in new Vector3[] { new Vector3(1.6f, 0f, 0f), new Vector3(-1.6f, 0f, 0f), new Vector3(0f, 0f, 5.5f), new Vector3(0f, 0f, -4f) })
                    {
                        if (!Ground(centre.point + facing * corner, out RaycastHit below) || Mathf.Abs(below.point.y - centre.point.y) > 0.35f)
                        {
                            level = false;
                            break;
                        }
                    }
                    if (!level) continue;

                    int count = Physics.OverlapBoxNonAlloc(centre.point + Vector3.up * 2.9f, new Vector3(7.6f, 2.3f, 9f), overlaps, facing, -5, QueryTriggerInteraction.Ignore);
                    bool clear = true;
                    for (int i = 0; i < count; i++)
                    {
                        Collider col = overlaps[i];
                        // The player's own rig never blocks a spot, and neither do loose
                        // non-kinematic bodies under 60 mass; static colliders, kinematic bodies
                        // and heavy bodies do.
                        if (col == null || col.GetComponentInParent<RigManager>() != null) continue;
                        Rigidbody body = col.attachedRigidbody;
                        if (body == null || body.isKinematic || body.mass >= 60f)
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (clear)
                    {
                        spot = centre.point;
                        yaw = facing.eulerAngles.y;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Casts down from 25 m above the point for up to 60 m, so ground from 25 m above to 35 m
        /// below is found; hits on the player's rig count as no ground.
        /// </summary>
        private static bool Ground(Vector3 above, out RaycastHit hit)
        {
            return Physics.Raycast(above + Vector3.up * 25f, Vector3.down, out hit, 60f, -5, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<RigManager>() == null;
        }

        /// <summary>
        /// Event 1 tells other clients to remove their copy before this one is destroyed locally.
        /// </summary>
        private static void Despawn(Heli h)
        {
            if (Online)
            {
                try { HeliNet.SendEvent(h, 1, 0, Vector3.zero, 0f); }
                catch { }
            }
            Helis.Remove(h.Key);
            h.Destroy();
        }

        /// <summary>
        /// Offline it removes every networked helicopter; online only those this player owns. It
        /// then also destroys leftover objects named like local helicopters that nothing tracks.
        /// </summary>
        private static void DespawnMine()
        {
            try
            {
                List<Heli> mine = Helis.Values.Where(x => !Online || x.Owner == LocalId).ToList();
                foreach (Heli heli in mine)
                    Despawn(heli);
                int strays = RemoveStrays();
                // The message appears only when nothing at all was removed, and says whether other
                // players' helicopters are still present.
                if (mine.Count == 0 && strays == 0)
                    Notify(Helis.Count > 0 ? "That helicopter belongs to another player" : "No helicopter to despawn");
                // Clears Piloting at once when the flown helicopter was just destroyed, so snap
                // turning returns without waiting for UpdatePilot.
                if (Piloting != null && Piloting.Root == null)
                {
                    Piloting = null;
                    FreezeTurning(false);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Despawn failed: " + ex);
                Selvetor.Diagnostics.Report("Helicopter", "Despawn failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys every Rigidbody object and every root object whose name begins with the local
        /// prefix, skipping any that are the Root of a tracked helicopter or replay, and returns
        /// how many it destroyed.
        /// </summary>
        private static int RemoveStrays()
        {
            int removed = 0;
            var known = new HashSet<int>();
            foreach (Heli heli in All)
                if (heli.Root != null) known.Add(heli.Root.GetInstanceID());

            foreach (Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (body == null) continue;
                GameObject go = body.gameObject;
                if (go.name.StartsWith("Heli_Local_") && !known.Contains(go.GetInstanceID()))
                {
                    UnityEngine.Object.Destroy(go);
                    removed++;
                }
            }
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || t.parent != null) continue;
                if (t.name.StartsWith("Heli_Local_") && !known.Contains(t.gameObject.GetInstanceID()))
                {
                    UnityEngine.Object.Destroy(t.gameObject);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Picks what the menu acts on: the piloted helicopter, then the one being ridden unless it
        /// is a replay, then the networked one closest to the head by squared distance.
        /// </summary>
        private static Heli Nearest()
        {
            if (Piloting != null) return Piloting;
            if (Riding != null && Riding.Type != Heli.Kind.Replay) return Riding;

            Transform head = BoneLib.Player.Head;
            Heli best = null;
            float bestDistance = float.MaxValue;
            foreach (Heli heli in Helis.Values)
            {
                if (heli.Root == null || head == null) continue;
                float distance = (heli.Pos - head.position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = heli;
                }
            }
            return best;
        }

        private static void MenuCommand(HeliPanel.Button b)
        {
            Heli heli = Nearest();
            if (heli == null)
            {
                Notify("No helicopter - spawn one first");
                return;
            }
            Press(heli, b);
        }

        private static void GetInPilotSeat()
        {
            Heli heli = Nearest();
            RigManager rigManager = BoneLib.Player.RigManager;
            if (heli == null || rigManager == null)
            {
                Notify("No helicopter - spawn one first");
                return;
            }
            // Clears the exit cooldown so that auto-seating can run again right away after the
            // menu seats the player.
            _noSeatUntil = 0f;
            LockIn(heli);
        }

        /// <summary>
        /// Locks the seat and teleports the rig to the pilot seat facing forward. From here
        /// UpdatePilot treats the helicopter as seated, and HoldInSeat keeps the player there.
        /// </summary>
        private static void LockIn(Heli h)
        {
            RigManager rigManager = BoneLib.Player.RigManager;
            if (rigManager == null || h.Root == null) return;
            _seatHeli = h;
            _yHeld = 0f;
            rigManager.Teleport(h.World(Heli.PilotSeat), h.T.forward, true);
        }

        private static void LeaveSeat()
        {
            Heli heli = _seatHeli;
            _seatHeli = null;
            // Three seconds without auto-seating, so that standing in the pilot area right after
            // exiting does not lock the player back in.
            _noSeatUntil = Time.time + 3f;
            _yHeld = 0f;
            RigManager rigManager = BoneLib.Player.RigManager;
            if (heli != null && heli.Root != null && rigManager != null)
                rigManager.Teleport(heli.World(Heli.CabinSpot), heli.T.forward, false);
            Notify("Out of the pilot seat");
        }

        /// <summary>
        /// Keeps the centre of pressure at the seat every physics tick. A vertical error under 0.25
        /// m is left alone, a total under 2 cm does nothing, one over 2 m snaps with a full
        /// teleport, and anything in between shifts every rig by the offset.
        /// </summary>
        private static void HoldInSeat()
        {
            Heli heli = _seatHeli;
            RigManager rigManager = BoneLib.Player.RigManager;
            if (heli == null || heli.Root == null || rigManager == null || rigManager.physicsRig == null) return;

            Transform pressure = rigManager.physicsRig.centerOfPressure;
            if (pressure == null) return;

            Vector3 seat = heli.Pos + heli.Rot * Heli.PilotSeat;
            Vector3 offset = seat - pressure.position;
            if (Mathf.Abs(offset.y) < 0.25f) offset.y = 0f;
            if (offset.sqrMagnitude < 0.0004f) return;
            if (offset.sqrMagnitude > 4f)
            {
                rigManager.Teleport(seat, heli.T.forward, true);
                return;
            }

            try
            {
                Shift(rigManager.physicsRig, offset);
                Il2CppReferenceArray<Rig> remap = rigManager.remapRigs;
                if (remap != null)
                {
                    for (int i = 0; i < remap.Length; i++)
                    {
                        if (remap[i] != null && remap[i] != rigManager.physicsRig)
                            Shift(remap[i], offset);
                    }
                }
            }
            catch { }
        }

        private static void Shift(Rig rig, Vector3 by)
        {
            rig.Teleport(SimpleTransform.Create(by, Quaternion.identity), false);
        }

        private static void TeleportIn()
        {
            // Uses the first live entry in Helis, not the nearest, and places the player 1.1 m up
            // and 2.6 m forward in its own space.
            Heli heli = Helis.Values.FirstOrDefault(x => x.Root != null);
            RigManager rigManager = BoneLib.Player.RigManager;
            if (heli == null || rigManager == null)
            {
                Notify("No helicopter - spawn one first");
                return;
            }
            rigManager.Teleport(heli.World(new Vector3(0f, 1.1f, 2.6f)), heli.T.forward, true);
        }

        internal static void OnRemoteState(byte owner, byte id, byte authority, Vector3 pos, Quaternion rot, Vector3 vel, float rpm, byte flags, float health, Vector2 cyclic)
        {
            // Network key is owner * 256 + id. State for an unknown helicopter that this client
            // owns is ignored, so a copy it already removed is not rebuilt from old packets.
            int key = owner * 256 + id;
            if (owner == LocalId && !Helis.ContainsKey(key)) return;

            // Unknown or destroyed entries are recreated as remote copies at the received pose.
            if (!Helis.TryGetValue(key, out Heli heli) || heli.Root == null)
            {
                heli = Heli.Create(Heli.Kind.Remote, owner, id, pos, rot.eulerAngles.y);
                Helis[key] = heli;
            }
            // While this client already holds authority, state naming it as the authority is not
            // applied back onto the simulation.
            if (authority == LocalId && heli.IsAuthority) return;

            // Bits 1, 2, 4 and 8 of flags are unpacked into the four boolean arguments of OnNet.
            heli.OnNet(authority, pos, rot, vel, rpm, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0, health, cyclic);
        }

        internal static void OnRemoteEvent(byte owner, byte id, byte ev, byte arg, Vector3 at, float amount)
        {
            if (!Helis.TryGetValue(owner * 256 + id, out Heli heli)) return;

            // Event codes match the senders here: 1 despawn, 2 explode at a point, 3 panel
            // command, 4 damage; commands and damage take effect only on the authority.
            switch (ev)
            {
                case 1:
                    Helis.Remove(heli.Key);
                    heli.Destroy();
                    break;
                case 2:
                    Explode(heli, at);
                    break;
                case 3:
                    if (heli.IsAuthority) Apply(heli, arg);
                    break;
                case 4:
                    if (heli.IsAuthority) Damage(heli, amount);
                    break;
            }
        }

        /// <summary>
        /// Runs on every level load: it destroys and forgets all helicopters and replays and resets
        /// the seat and stick state. Snap turning is restored because the rig would otherwise keep
        /// zero turn settings.
        /// </summary>
        private static void Clear()
        {
            foreach (Heli heli in Helis.Values)
                heli.Destroy();
            Helis.Clear();
            foreach (Heli replay in Replays)
                replay.Destroy();
            Replays.Clear();
            Piloting = null;
            _seatHeli = null;
            _stickHeld = false;
            FreezeTurning(false);
        }

        private static void CreateMenu()
        {
            Page page = Selvetor.IxvaVel.Menu.CreatePage("Helicopter", new Color(0.45f, 0.6f, 0.4f), 0, true);
            page.CreateFunction("Spawn Helicopter", Color.green, Spawn);
            page.CreateFunction("Teleport Into Helicopter", Color.cyan, TeleportIn);
            page.CreateFunction("Get In Pilot Seat", new Color(0.6f, 1f, 0.6f), GetInPilotSeat);
            page.CreateFunction("Leave Pilot Seat (or hold Y)", new Color(1f, 0.8f, 0.5f), () =>
            {
                if (_seatHeli != null) LeaveSeat();
            });
            page.CreateFunction("Start / Stop Engine", Color.white, () => MenuCommand(HeliPanel.Button.Start));
            page.CreateFunction("Hover On / Off", Color.white, () => MenuCommand(HeliPanel.Button.Hover));
            page.CreateFunction("Ropes Down / Up", Color.white, () => MenuCommand(HeliPanel.Button.Ropes));
            page.CreateFunction("Crash It (spawner only)", new Color(1f, 0.4f, 0.4f), () => MenuCommand(HeliPanel.Button.Crash));
            page.CreateFunction("Despawn Helicopter", Color.yellow, DespawnMine);
            page.CreateBool("Equip Lock-On RPG", new Color(0.6f, 0.8f, 0.3f), false, AC130.Rpg.SetEquipped);
            // Each slider change is written to the preferences file right away, so the value is
            // kept between sessions.
            page.CreateFloat("Rotor Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v =>
            {
                Volume.Value = v;
                _prefs.SaveToFile(false);
            });
        }

        internal static void Notify(string message)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = "Helicopter",
                    Message = message,
                    PopupLength = 3f,
                    ShowTitleOnPopup = true
                });
            }
            catch
            {
                // If the notification cannot be sent, the message goes to the log instead.
                Log.Msg(message);
            }
        }
    }
}
