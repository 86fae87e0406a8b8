/*
 * Keeps every helicopter in the session and drives it from the engine's update callbacks. Live
 * machines sit in Helis under their Key, and replay copies sit in Replays. In OnUpdate,
 * Controls.Sample runs before UpdatePilot, which picks the machine you fly and turns the seat
 * stick, the seat lever or the thumbsticks into _cyclic and _leverIn. OnFixedUpdate then hands
 * those inputs to the piloted machine and zero to all others, steps every machine, and moves
 * riders and the seated pilot with them. Buttons, damage and crashes are applied by whoever holds
 * a machine's authority (or locally when offline); anyone else forwards them through HeliNet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Selvetor;
using AC130;
using Cram;
using CrashGuard = Selvetor.CrashGuard;
using HarmonyPatches = Selvetor.Patches;

namespace Heli
{
    /// <summary>
    /// HELICOPTER
    ///
    /// Spawn a helicopter and fly it in first person from the pilot's seat, with the seat's stick and
    /// collective or the thumbsticks. Riders are carried along, guns and blasts damage it, and in
    /// multiplayer the machine's state is synced.
    /// </summary>
    public class HeliMod : SelvetorModule
    {
        /// <summary>
        /// Set in OnInitializeMelon; the static members below log through it, so they must not run
        /// before initialisation.
        /// </summary>
        internal static MelonLogger.Instance Log;

        static MelonPreferences_Category _prefs;
        internal static MelonPreferences_Entry<float> Volume;
        /// <summary>
        /// Any value below -998 (the default is -999) means "not learned yet"; HoldSeatHeight and
        /// FitSeat test for that.
        /// </summary>
        static MelonPreferences_Entry<float> CrouchedTarget;
        static MelonPreferences_Entry<float> EyeHeightCm;

        public override string Name => "Helicopter";

        /// <summary>
        /// Spawn advances this and wraps it to 0..127; the top bit is left free for little bird
        /// ids.
        /// </summary>
        static byte _nextId;
        /// <summary>
        /// Set by UpdatePilot when the machine you fly changes; DespawnMine and Clear also reset it
        /// to null.
        /// </summary>
        internal static Heli Piloting { get; private set; }
        /// <summary>
        /// Both flags come from OnLateInitializeMelon and are turned off again if that feature's
        /// registration throws. A Timeline failure at runtime also turns _timeline off.
        /// </summary>
        static bool _fusion, _timeline;
        static float _nextSend, _nextTimeline;
        static bool _stickHeld;
        internal static bool StickHeld => _stickHeld;
        /// <summary>
        /// CarryRiders rebuilds this every fixed step: the first machine whose cabin contains your
        /// feet, or null.
        /// </summary>
        internal static Heli Riding { get; private set; }

        /// <summary>
        /// _fusion is checked first, so HeliNet is only touched when LabFusion is loaded. The
        /// separate method catches anything that touching it throws and reports offline instead.
        /// </summary>
        internal static bool Online => _fusion && NetOnline();
        static bool NetOnline() { try { return HeliNet.Online; } catch { return false; } }
        /// <summary>
        /// Offline the local id is 0, the same value Spawn stores as Owner and Authority, so
        /// ownership checks pass for every local machine.
        /// </summary>
        internal static byte LocalId => _fusion ? NetLocalId() : (byte)0;
        static byte NetLocalId() { try { return HeliNet.LocalId; } catch { return 0; } }

        #region Melon

        /// <summary>
        /// Creates the preferences and menu-visible settings, then hooks level loads and gun shots.
        /// It also registers movement blocks and crash-guard labels that all key off Piloting,
        /// Riding or the machine count.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("Helicopter");
            Volume = _prefs.CreateEntry("Volume", 0.8f, display_name: "Rotor volume");
            HeadSteering = _prefs.CreateEntry("HeadSteering", false,
                display_name: "Steer with your head; the left stick's up and down is the collective");
            CrouchedTarget = _prefs.CreateEntry("CrouchedTarget", -999f,
                display_name: "Learned: the game's crouch value when fully crouched (set by IxvaVel)");
            EyeHeightCm = _prefs.CreateEntry("PilotEyeHeightCm", 128f,
                display_name: "Pilot seat: how high your eyes are held above the cockpit floor (cm)");

            // A level change destroys every machine and resets all pilot state through Clear.
            Hooking.OnLevelLoaded += _ => Clear();
            Hooking.OnPostFireGun += OnGunFired;
            // While piloting, the seat carries you: no walking.
            HarmonyPatches.BlockWalkingWhile(() => Piloting != null);
            // While piloting, the seat owns the crouch.
            HarmonyPatches.FreezeCrouchInputWhile(() => Piloting != null);
            CrashGuard.Track("flying the helicopter", () => Piloting != null);
            CrashGuard.Track("riding in a helicopter", () => Riding != null && Piloting == null);
            CrashGuard.Track("helicopter out", () => Helis.Count > 0);
        }

        /// <summary>
        /// Looks for the optional LabFusion and Timeline melons by name and starts their support. A
        /// failure only disables that one feature and reports it, so the helicopter still works
        /// alone. The menu is built last, once the preference entries it reads exist.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            _fusion = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (_fusion)
                try { HeliNet.Register(); }
                catch (Exception e) { _fusion = false; Diagnostics.Report("Helicopter", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message); }

            _timeline = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
            if (_timeline)
                try { HeliTimeline.Register(); }
                catch (Exception e) { _timeline = false; Diagnostics.Report("Helicopter", "Timeline support couldn't start: " + e.Message); }

            CreateMenu();
        }

        /// <summary>
        /// A single shared list is cleared and refilled on every read, holding live Helis first and
        /// then live Replays. Use its result right away; another read of All empties and rebuilds
        /// the same list.
        /// </summary>
        internal static List<Heli> All
        {
            get
            {
                _all.Clear();
                foreach (var h in Helis.Values) if (h.Root != null) _all.Add(h);
                foreach (var r in Replays) if (r.Root != null) _all.Add(r);
                return _all;
            }
        }

        static readonly List<Heli> _all = new();

        /// <summary>
        /// Fixed-step flight. Inputs come from the static state UpdatePilot left during the last
        /// frame; the step order is stepping, then carrying riders, then seat corrections, then
        /// crash removal.
        /// </summary>
        public override void OnFixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Vector2 left = Controls.Left.Stick;
            // While a hand holds the seat's lever, that lever's value is the collective; otherwise
            // it is the left stick's vertical axis after the dead zone.
            float collective = _leverHeld ? _leverIn : Dead(left.y);
            // With head steering on and the stick not held, the block below replaces this yaw and
            // _cyclic with head angles. When no one is piloting, the head reference is recentred
            // instead.
            float yaw = Dead(left.x);

            // the collective: the seat's lever while held, otherwise the left stick
            if (Piloting != null) Piloting.CollectiveIn = collective;

            // head steering: look around, the machine turns with you
            if (HeadSteering.Value && Piloting != null && !_stickHeld
                && HeadSteer.Read(Controls.Right.StickClick, out float headPitch, out float headYaw, out float headRoll))
            { _cyclic = new Vector2(headRoll, headPitch); yaw = headYaw; }
            else if (Piloting == null)
                HeadSteer.Recenter();

            // Every machine steps, but only the piloted one receives cyclic, collective and yaw;
            // the rest get zeros.
            foreach (var h in All)
                h.Step(dt, h == Piloting, h == Piloting ? _cyclic : Vector2.zero, h == Piloting ? collective : 0f, h == Piloting ? yaw : 0f);

            // Carrying runs first and HoldInSeat corrects afterwards, so the pilot ends the step
            // at the seat even if the carry left them off it. FinishCrashes comes last because it
            // may remove a machine from Helis.
            CarryRiders();
            HoldInSeat();
            HoldSeatHeight();
            FinishCrashes();
        }

        /// <summary>Whether the seat's collective lever is held.</summary>
        static bool _leverHeld;

        /// <summary>
        /// Dead zone of 0.12 with the remaining range stretched back to 0..1, keeping the sign. For
        /// example, 0.56 becomes (0.56 - 0.12) / 0.88 = 0.5, 1 stays 1, and -0.1 becomes 0.
        /// </summary>
        static float Dead(float v) => Mathf.Abs(v) < 0.12f ? 0f : (v - Mathf.Sign(v) * 0.12f) / 0.88f;

        /// <summary>
        /// Per-frame work: sample input, animate and play sound for each machine, update guns and
        /// effects, then pilot selection and seat fitting. Network sends and Timeline upkeep follow
        /// on their own timers.
        /// </summary>
        public override void OnUpdate()
        {
            float dt = Time.deltaTime;
            Controls.Sample();
            foreach (var h in All) h.Frame(dt, Volume.Value);
            // A failure in guns, tracers or impact effects is logged only the first time, so a
            // repeating error doesn't flood the log every frame.
            try { HeliGuns.Update(dt); Tracers.Update(dt); AC130.ImpactFx.Update(dt); }
            catch (Exception e) { if (!_gunsWarned) { _gunsWarned = true; Log.Warning("Helicopter guns: " + e); } }
            UpdatePilot();
            LearnCrouch(dt);
            FitSeat(dt);
            // HoldSeatHeight also runs in OnFixedUpdate and OnLateUpdate; each call rewrites the
            // game's crouch target so nothing else leaves a different value in place.
            HoldSeatHeight();

            // State goes out every 0.05 s (20 times a second), and only for machines this player
            // has authority over. The liveness check in Authority runs on the same schedule.
            if (Online && Time.time >= _nextSend)
            {
                _nextSend = Time.time + 0.05f;
                foreach (var h in Helis.Values)
                    if (h.Root != null && h.IsAuthority) try { HeliNet.SendState(h); } catch { }
                Authority();
            }

            // Runs every frame while any grip entities exist; only the first failure is logged.
            if (_timeline && HeliHandle.Entities.Count > 0)
                try { HeliTimeline.ForgetGrips(HeliHandle.Entities); }
                catch (Exception e) { if (!_gripsWarned) { _gripsWarned = true; Log.Warning("Couldn't keep the helicopter's grips out of Timeline: " + e.Message); } }
            // Timeline is ticked four times a second. If it throws, Timeline support stays off for
            // the rest of the session.
            if (_timeline && Time.time >= _nextTimeline)
            {
                _nextTimeline = Time.time + 0.25f;
                try { HeliTimeline.Tick(Helis.Count > 0); }
                catch (Exception e) { _timeline = false; Log.Warning("Timeline support disabled: " + e.Message); }
            }
        }

        #endregion

        #region Pilot

        static bool _gunsWarned, _gripsWarned;
        /// <summary>
        /// Latest lever position read from the cockpit collective; only used while _leverHeld is
        /// true.
        /// </summary>
        static float _leverIn;
        /// <summary>
        /// Cyclic input in -1..1: x is sideways, y is fore and aft. It is written by UpdatePilot
        /// and read by OnFixedUpdate.
        /// </summary>
        static Vector2 _cyclic;
        static bool _turnFrozen;
        /// <summary>
        /// The machine you are locked into. While set, it wins over any head-in-cockpit test, and
        /// HoldInSeat keeps pulling you onto its seat.
        /// </summary>
        static Heli _seatHeli;
        /// <summary>
        /// Time before which standing in a pilot box doesn't seat you, so you can climb out after
        /// leaving.
        /// </summary>
        static float _noSeatUntil;
        /// <summary>
        /// Seconds Y has been held continuously; any release resets it to zero.
        /// </summary>
        static float _yHeld;

        /// <summary>
        /// Chooses the piloted machine and reads its cyclic. A locked seat takes priority.
        /// Otherwise it takes the first live, non-crashing machine whose pilot box contains your
        /// head, but not within 3 s of leaving a seat. The cyclic comes from a fitted cockpit stick
        /// if one is ready, else from your palm's offset at the seat stick, else from the right
        /// thumbstick.
        /// </summary>
        static void UpdatePilot()
        {
            Heli pilot = null;
            Transform head = Player.Head;

            // A destroyed or crashing machine releases the seat, so a crash throws you out of the
            // controls.
            if (_seatHeli != null && (_seatHeli.Root == null || _seatHeli.Crashing)) _seatHeli = null;
            if (_seatHeli != null)
                pilot = _seatHeli;
            else if (head != null && Time.time >= _noSeatUntil)
                foreach (var h in Helis.Values)
                    if (h.Root != null && !h.Crashing && h.Contains(head.position, h.PilotMin, h.PilotMax)) { pilot = h; break; }
            // LockIn teleports you, so it runs only on the frame you become seated, not on every
            // frame you stay there.
            if (pilot != null && _seatHeli == null) LockIn(pilot);

            if (_seatHeli != null)
            {
                // Holding Y for more than 0.6 s in a row leaves the seat.
                _yHeld = Controls.Left.Secondary ? _yHeld + Time.deltaTime : 0f;
                if (_yHeld > 0.6f) { LeaveSeat(); pilot = null; }   // hold Y to bail
            }

            // This block runs only when the piloted machine changes. It drops any stick grab,
            // freezes or restores snap turning, and on entry takes authority so your inputs drive
            // the state sent to others.
            if (pilot != Piloting)
            {
                Piloting = pilot;
                _stickHeld = false;
                FreezeTurning(pilot != null);
                if (pilot != null)
                {
                    if (!pilot.IsAuthority) pilot.TakeAuthority();
                    Notify(pilot.EngineOn ? "You have the controls (hold Y to get out)" : "You have the controls. Press START (console, right of you) or menu > Start Engine. Hold Y to get out.");
                }
            }
            // With no pilot, the cyclic is zeroed and the lever released; the rest of the method
            // needs a machine.
            if (pilot == null) { _cyclic = Vector2.zero; _leverHeld = false; return; }

            // the cockpit lever: a collective fitted to the seat, grabbed by either hand, owns the lever
            var lever = pilot.CollectiveHandle;
            // Either hand holding a ready lever counts as holding it.
            _leverHeld = lever != null && lever.Ready && lever.Holder() != null;
            if (_leverHeld) _leverIn = lever.Collective();
            var cockpitStick = pilot.CyclicHandle;
            // With a fitted cockpit stick, its grab decides the source: the stick's own cyclic
            // while held, the thumbstick otherwise. The early return skips the palm tracking
            // below.
            if (cockpitStick != null && cockpitStick.Ready)
            {
                _stickHeld = cockpitStick.Holder() != null;
                if (_stickHeld) _cyclic = cockpitStick.Cyclic();
                else { Vector2 j = Controls.Right.Stick; _cyclic = new Vector2(Dead(j.x), Dead(j.y)); }
                return;
            }

            // your right hand on the seat's stick; otherwise the right thumbstick
            var rh = Player.RightHand;
            // Grabbing needs grip above 0.6 and the palm within 0.2 m of the stick (compared as
            // squared distances). Letting go needs grip below 0.35, so a grip between those values
            // keeps the current state instead of flickering. If the right hand isn't found,
            // _cyclic keeps its last value.
            float grip = Controls.Right.GripAxis;
            if (rh != null)
            {
                Vector3 palm = rh.palmPositionTransform != null ? rh.palmPositionTransform.position : rh.transform.position;
                if (!_stickHeld && grip > 0.6f && (palm - pilot.StickHandle).sqrMagnitude < 0.2f * 0.2f) _stickHeld = true;
                if (_stickHeld && grip < 0.35f) _stickHeld = false;

                if (_stickHeld)
                {
                    // The palm is measured in the machine's local space from the stick's rest
                    // point, and 0.14 m of travel is full deflection. For example, 7 cm forward
                    // gives y = 0.5, and 20 cm clamps to 1.
                    const float span = 0.14f;
                    Vector3 l = pilot.T.InverseTransformPoint(palm) - pilot.StickRest;
                    _cyclic = new Vector2(Mathf.Clamp(l.x / span, -1f, 1f), Mathf.Clamp(l.z / span, -1f, 1f));
                }
                else
                {
                    Vector2 j = Controls.Right.Stick;
                    _cyclic = new Vector2(Dead(j.x), Dead(j.y));
                }
            }
        }

        /// <summary>
        /// Fallback values. FreezeTurning overwrites them with the rig's own settings when it
        /// freezes.
        /// </summary>
        static float _snapDegrees = 30f;
        static int _snapPerFrame = 30;

        /// <summary>
        /// Zeroes snap turning while you fly, so the right thumbstick steers the machine instead of
        /// turning you, and puts the saved values back afterwards. The _turnFrozen guard stops a
        /// second freeze from saving the zeros over the real values. If the rig is missing at
        /// freeze time, the flag still flips, and the later restore writes whatever these fields
        /// hold.
        /// </summary>
        static void FreezeTurning(bool freeze)
        {
            if (freeze == _turnFrozen) return;
            _turnFrozen = freeze;
            try
            {
                var controllerRig = Player.ControllerRig;
                if (controllerRig == null) return;
                if (freeze) { _snapDegrees = controllerRig.degreesPerSnap; _snapPerFrame = controllerRig.snapDegreesPerFrame; controllerRig.degreesPerSnap = 0f; controllerRig.snapDegreesPerFrame = 0; }
                else { controllerRig.degreesPerSnap = _snapDegrees; controllerRig.snapDegreesPerFrame = _snapPerFrame; }
            }
            catch { }
        }

        /// <summary>Liveness exchange. Each machine owns its own authority (whoever holds the controls, or
        /// whoever started it). Remote helis not heard from for a while are destroyed.</summary>
        static void Authority()
        {
            // For each machine not under this player's authority and silent for at least 1.5 s,
            // one of two things happens. If you spawned it and aren't flying it, you reclaim
            // authority. If it is a remote copy silent for more than 6 s, it is dropped. Entries
            // whose object is gone are dropped too.
            byte mine = LocalId;
            _dead.Clear();
            foreach (var kv in Helis)
            {
                var h = kv.Value;
                if (h.Root == null) { _dead.Add(kv.Key); continue; }
                if (h.Authority == mine) continue;
                if (h.SinceHeard < 1.5f) continue;
                if (h.Owner == mine && h != Piloting) h.TakeAuthority();        // I spawned it but nobody's authoritative
                else if (h.Type == Heli.Kind.Remote && h.SinceHeard > 6f) _dead.Add(kv.Key);
            }
            // Removal happens after the loop, because removing entries from a Dictionary while
            // enumerating it throws.
            foreach (int k in _dead) { Helis[k].Destroy(); Helis.Remove(k); }
        }

        #endregion

        #region Riders

        static bool _warnedCarry;

        /// <summary>
        /// Moves you along with the machine you stand in. Your feet point is the centre of pressure
        /// plus 0.4 m, or the physics rig's position if that is missing. Your offset from the
        /// machine's previous position is turned by the rotation change and added to the new
        /// position. For example, if the machine yaws 90° in place, a rider 2 m ahead ends up 2 m
        /// to the side and is turned by the same 90°.
        /// </summary>
        static void CarryRiders()
        {
            Riding = null;
            var rig = Player.RigManager;
            if (rig == null || rig.physicsRig == null) return;
            var cop = rig.physicsRig.centerOfPressure;
            Vector3 feet = cop != null ? cop.position + Vector3.up * 0.4f : rig.physicsRig.transform.position;

            foreach (var h in All)
            {
                if (!h.WasInside(feet)) continue;
                Riding = h;
                // A machine that didn't move or turn this step still marks you as riding but moves
                // nothing.
                if ((h.Pos - h.PrevPos).sqrMagnitude < 1e-8f && Quaternion.Angle(h.Rot, h.PrevRot) < 0.01f) return;
                // A jump of more than 10 m in one step (squared distance above 100) is not
                // carried.
                if ((h.Pos - h.PrevPos).sqrMagnitude > 10f * 10f) return;
                Quaternion dr = h.Rot * Quaternion.Inverse(h.PrevRot);
                float dyaw = Mathf.DeltaAngle(h.PrevRot.eulerAngles.y, h.Rot.eulerAngles.y);
                try
                {
                    Vector3 old = Ride.Feet(rig);
                    Ride.Move(rig, h.Pos + dr * (old - h.PrevPos) - old, dyaw);
                }
                catch (Exception e) { if (!_warnedCarry) { _warnedCarry = true; Log.Warning("Carry failed: " + e.Message); } }
                return;                                   // one machine carries you
            }
        }

        #endregion

        #region Commands

        /// <summary>Button presses: the machine's authority applies them, anyone else sends them to it.
        /// Repeated presses of the same button within 0.6 s are ignored.</summary>
        internal static void Press(Heli h, HeliPanel.Button b)
        {
            if (h.Type == Heli.Kind.Replay) return;
            int key = h.Key * 8 + (int)b;
            if (_lastPress.TryGetValue(key, out float t) && Time.time - t < 0.6f) return;
            _lastPress[key] = Time.time;
            if (b == HeliPanel.Button.Crash && h.Owner != LocalId) { Notify("Only the player who spawned this helicopter can crash it"); return; }
            Command(h, (byte)b);
        }

        /// <summary>
        /// The authority, or anyone when offline, applies the command directly. Otherwise it goes
        /// out as a Button event, and the authority's OnRemoteEvent applies it. Send failures are
        /// dropped.
        /// </summary>
        internal static void Command(Heli h, byte cmd)
        {
            if (h.IsAuthority || !Online) Apply(h, cmd);
            else try { HeliNet.SendEvent(h, (byte)HeliEv.Button, cmd, Vector3.zero, 0); } catch { }
        }

        internal static void Apply(Heli h, byte cmd)
        {
            switch ((HeliPanel.Button)cmd)
            {
                // Start toggles the engine, but can never turn it on during a crash: off and not
                // crashing becomes on, and on becomes off.
                case HeliPanel.Button.Start: h.EngineOn = !h.EngineOn && !h.Crashing; break;
                case HeliPanel.Button.Hover: h.Hover = !h.Hover; break;
                case HeliPanel.Button.Ropes: h.RopesDown = !h.RopesDown; break;
                case HeliPanel.Button.Crash: h.StartCrash(); break;
            }
        }

        static readonly Dictionary<int, float> _lastPress = new();

        #endregion

        #region Damage (door guns, other guns, explosives)

        /// <summary>
        /// Only guns held in one of your own hands count. Each shot casts up to 600 m from 5 cm
        /// ahead of the muzzle, skipping layer 2 and triggers, and takes 3 off the first machine
        /// whose parts include the hit collider.
        /// </summary>
        static void OnGunFired(Gun gun)
        {
            if (Helis.Count == 0 || gun == null || gun.firePointTransform == null || !HeldByMe(gun)) return;
            try
            {
                var t = gun.firePointTransform;
                if (Physics.Raycast(t.position + t.forward * 0.05f, t.forward, out var hit, 600f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                    foreach (var h in Helis.Values)
                        if (h.IsPart(hit.collider)) { Damage(h, 3f); break; }
            }
            catch { }
        }

        /// <summary>
        /// A gun counts as held when its root transform matches the root of an object attached to
        /// either hand.
        /// </summary>
        static bool HeldByMe(Gun gun)
        {
            var root = gun.transform.root;
            foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
            {
                var go = hand != null ? hand.m_CurrentAttachedGO : null;
                if (go != null && go.transform.root == root) return true;
            }
            return false;
        }

        /// <summary>
        /// Crashing machines and replays take no damage. The authority, or anyone offline,
        /// subtracts the amount and starts the crash at zero or below; others forward the amount to
        /// the authority.
        /// </summary>
        internal static void Damage(Heli h, float amount)
        {
            if (h.Crashing || h.Type == Heli.Kind.Replay) return;
            if (h.IsAuthority || !Online)
            {
                h.Health -= amount;
                if (h.Health <= 0) h.StartCrash();
            }
            else try { HeliNet.SendEvent(h, (byte)HeliEv.Damage, 0, Vector3.zero, amount); } catch { }
        }

        /// <summary>Explosions near helicopters damage them, less the farther away they are.</summary>
        internal static void Blast(Vector3 at, float radius, float power)
        {
            // Distance is measured to a point 1.8 m up and 0.5 m forward in the machine's frame.
            // Damage is full power within 4 m and falls linearly to zero at radius + 4 m. For
            // example, with radius 10, power 50 and distance 9 m: 50 × (1 - 5/10) = 25.
            foreach (var h in Helis.Values)
            {
                if (h.Root == null || h.Crashing) continue;
                // Online, a non-authority client skips the blast entirely rather than forwarding
                // it.
                if (!h.IsAuthority && Online) continue;     // the owner resolves it
                float d = Vector3.Distance(at, h.World(new Vector3(0, 1.8f, 0.5f)));
                if (d > radius + 4f) continue;
                Damage(h, power * Mathf.Clamp01(1f - Mathf.Max(0f, d - 4f) / radius));
            }
        }

        #endregion

        #region Crashing, spawning, despawning

        /// <summary>
        /// Turns a finished crash into an explosion on the authority, or locally when offline.
        /// Explode removes the machine from Helis, so the loop stops after one machine; any other
        /// finished crash waits for the next fixed step.
        /// </summary>
        static void FinishCrashes()
        {
            foreach (var h in Helis.Values)
            {
                if (h.Root == null || !h.CrashDone) continue;
                if (!(h.IsAuthority || !Online)) continue;
                Vector3 boom = h.Pos + Vector3.up * 1.5f;
                Explode(h, boom);
                // Other clients get the explosion point and run the same Explode there.
                if (Online) try { HeliNet.SendEvent(h, (byte)HeliEv.Explode, 0, boom, 0); } catch { }
                break;
            }
        }

        /// <summary>
        /// The explosion effect and the Timeline hook are each guarded, so the machine is removed
        /// and destroyed even if they throw. Callers looping over Helis must stop after calling
        /// this.
        /// </summary>
        internal static void Explode(Heli h, Vector3 at)
        {
            try { AC130.Explosions.Spawn(true, at); }
            catch { }
            if (_timeline) try { HeliTimeline.OnExplode(at); } catch { }
            Helis.Remove(h.Key);
            h.Destroy();
        }

        /// <summary>
        /// Spawns a local machine of the given model at a flat spot near you. Any earlier local
        /// machine of the same model is despawned first.
        /// </summary>
        static void Spawn(Heli.Model model)
        {
            var head = Player.Head;
            if (head == null) return;
            // one of each per session, so two airframes never ride on top of each other
            foreach (var old in Helis.Values.Where(x => x.Type == Heli.Kind.Local && x.Airframe == model).ToList()) Despawn(old);
            if (!FindFlatSpot(head, out Vector3 at, out float yaw))
            { Notify("No flat, open spot nearby. Find an open flat area (about 20 m wide) and try again."); return; }

            // The counter runs 1..127 and then wraps: 127 + 1 = 128, and 128 & 127 = 0.
            _nextId = (byte)((_nextId + 1) & 127);
            byte id = model == Heli.Model.LittleBird ? (byte)(_nextId | Heli.LittleBirdBit) : _nextId;   // little bird ids live in the top half

            Heli h;
            try { h = Heli.Create(Heli.Kind.Local, LocalId, id, at, yaw); }
            catch (Exception e) { Log.Error("Helicopter spawn failed: " + e); Diagnostics.Report("Helicopter", "Spawning failed: " + e.GetType().Name + ": " + e.Message); Notify("Helicopter failed to spawn: " + e.Message); return; }
            // The spawner starts as authority; Authority() reclaims it later if whoever flies it
            // goes silent.
            h.Authority = LocalId;
            Helis[h.Key] = h;
            Notify(model == Heli.Model.LittleBird
                ? "Little Bird ready. Right seat flies it: hold the stick (right hand) and collective (left). Trigger on the stick fires the miniguns."
                : "Helicopter ready. Menu > Get In Pilot Seat, then Start Engine (or START on the console). Door guns: grab the handle, pull the trigger.");
        }

        /// <summary>A flat(ish), open patch big enough for the rotors, tail included, 10 to 30 m around the player.</summary>
        static bool FindFlatSpot(Transform head, out Vector3 spot, out float yaw)
        {
            // Searches along your horizontal facing; if you look straight up or down, world
            // forward is used instead.
            spot = Vector3.zero;
            Vector3 f = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;

            yaw = Quaternion.LookRotation(f).eulerAngles.y;
            var hits = new Il2CppReferenceArray<Collider>(64);
            // Distances 14, 18, 24 and 30 m are tried before 10 m, and each distance sweeps from
            // straight ahead outward, alternating sides. The first spot that passes wins, so a
            // spot 14 m straight ahead is preferred.
            foreach (float dist in new[] { 14f, 18f, 24f, 30f, 10f })
                foreach (float ang in new[] { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f, 180f })
                {
                    Vector3 dir = Quaternion.Euler(0, ang, 0) * f;
                    if (!Ground(head.position + dir * dist, out RaycastHit g)) continue;
                    // The centre ground must be within 8° of level.
                    if (g.normal.y < Mathf.Cos(8 * Mathf.Deg2Rad)) continue;        // the centre

                    var rot = Quaternion.LookRotation(dir);
                    bool ok = true;
                    // to both sides, ahead and behind, the ground must be level with the centre
                    foreach (var ring in new[]
                    {
                        new Vector3(1.6f,0,0), new Vector3(-1.6f,0,0), new Vector3(0,0,5.5f), new Vector3(0,0,-4f),
                    })
                    {
                        // The four probes (1.6 m to each side, 5.5 m ahead, 4 m behind) must each
                        // find ground within 0.35 m of the centre's height.
                        if (!Ground(g.point + rot * ring, out RaycastHit gg) || Mathf.Abs(gg.point.y - g.point.y) > 0.35f) { ok = false; break; }
                    }
                    if (!ok) continue;

                    // nothing in the way over the whole machine; players and light loose objects don't count
                    int count = Physics.OverlapBoxNonAlloc(g.point + Vector3.up * 2.9f, new Vector3(7.6f, 2.3f, 9f),
                        hits, rot, ~(1 << 2), QueryTriggerInteraction.Ignore);
                    bool clear = true;
                    for (int i = 0; i < count; i++)
                    {
                        var c = hits[i];
                        if (c == null || c.GetComponentInParent<RigManager>() != null) continue;
                        var rb = c.attachedRigidbody;
                        // Player rigs don't block, and neither do loose, non-kinematic bodies
                        // under 60 kg. Anything without a rigidbody, anything kinematic, or
                        // anything 60 kg or heavier blocks the spot.
                        if (rb == null || rb.isKinematic || !(rb.mass < 60f)) { clear = false; break; }
                    }
                    if (!clear) continue;
                    spot = g.point; yaw = rot.eulerAngles.y;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Casts from 25 m above the point down 60 m, so it finds ground up to 35 m below. It fails
        /// if the first hit belongs to a player rig.
        /// </summary>
        static bool Ground(Vector3 above, out RaycastHit hit) =>
            Physics.Raycast(above + Vector3.up * 25f, Vector3.down, out hit, 60f, ~(1 << 2), QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<RigManager>() == null;

        /// <summary>
        /// Others are told first, then the machine is removed and destroyed locally.
        /// </summary>
        static void Despawn(Heli h)
        {
            if (Online) try { HeliNet.SendEvent(h, (byte)HeliEv.Despawn, 0, Vector3.zero, 0); } catch { }
            Helis.Remove(h.Key);
            h.Destroy();
        }

        internal static void DespawnAfterReplay(Heli h) => Despawn(h);

        /// <summary>
        /// Offline, this removes every machine; online, only the ones you spawned. It then clears
        /// leftover objects, explains when nothing was removed, and releases the controls if the
        /// flown machine is gone.
        /// </summary>
        static void DespawnMine()
        {
            try
            {
                var stale = Helis.Values.Where(x => !Online || x.Owner == LocalId).ToList();
                foreach (var h in stale) Despawn(h);
                int gone = RemoveStrays();
                if (stale.Count == 0 && gone == 0)
                    Notify(Helis.Count > 0 ? "That helicopter belongs to another player" : "No helicopter to despawn");
                if (Piloting != null && Piloting.Root == null) { Piloting = null; FreezeTurning(false); }
            }
            catch (Exception e) { Log.Warning("Despawn failed: " + e); Diagnostics.Report("Helicopter", "Despawn failed: " + e.Message); }
        }

        /// <summary>Leftover local helicopter objects that no live helicopter owns: removed.</summary>
        static int RemoveStrays()
        {
            // Objects whose names start with Heli_Local_ are destroyed unless they are the root of
            // a live machine. The first loop checks any such object with a rigidbody; the second
            // checks root objects.
            int removed = 0;
            var keep = new HashSet<int>();
            foreach (var h in All) if (h.Root != null) keep.Add(h.Root.GetInstanceID());
            foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb == null) continue;
                var go = rb.gameObject;
                if (!go.name.StartsWith("Heli_Local_") || keep.Contains(go.GetInstanceID())) continue;
                UnityEngine.Object.Destroy(go); removed++;
            }
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || t.parent != null || !t.name.StartsWith("Heli_Local_") || keep.Contains(t.gameObject.GetInstanceID())) continue;
                UnityEngine.Object.Destroy(t.gameObject); removed++;
            }
            return removed;
        }

        #endregion

        #region Menu commands

        /// <summary>
        /// Prefers the machine you fly, then the non-replay machine you ride in, then the live
        /// machine nearest your head. It returns null when your head isn't found.
        /// </summary>
        static Heli Nearest()
        {
            if (Piloting != null) return Piloting;                       // crash button works from the seat too
            if (Riding != null && Riding.Type != Heli.Kind.Replay) return Riding;
            Transform head = Player.Head;
            Heli best = null; float bd = float.MaxValue;
            foreach (var h in Helis.Values)
            {
                if (h.Root == null || head == null) continue;
                float d = (h.Pos - head.position).sqrMagnitude;
                if (d < bd) { bd = d; best = h; }
            }
            return best;
        }

        static void MenuCommand(HeliPanel.Button b)
        {
            var h = Nearest();
            if (h == null) { Notify("No helicopter - spawn one first"); return; }
            Press(h, b);
        }

        static void GetInPilotSeat()
        {
            var h = Nearest();
            var rig = Player.RigManager;
            if (h == null || rig == null) { Notify("No helicopter - spawn one first"); return; }
            // Clears the 3 s block set by leaving, so the menu can seat you immediately.
            _noSeatUntil = 0f;
            LockIn(h);
        }

        /// <summary>
        /// Locks you to the seat, resets the Y-hold timer, and teleports you to the seat facing the
        /// machine's forward.
        /// </summary>
        static void LockIn(Heli h)
        {
            var rig = Player.RigManager;
            if (rig == null || h.Root == null) return;
            _seatHeli = h;
            _yHeld = 0f;
            rig.Teleport(h.World(h.PilotSeat), h.T.forward, true);
        }

        /// <summary>Out of the seat and onto the cabin floor; the seat won't take you back for 3 seconds.</summary>
        static void LeaveSeat()
        {
            // The lock is cleared and the 3 s block set before teleporting, so the cabin spot
            // doesn't put you straight back in the seat.
            var h = _seatHeli;
            _seatHeli = null;
            _noSeatUntil = Time.time + 3f;
            _yHeld = 0f;
            var rig = Player.RigManager;
            if (h != null && h.Root != null && rig != null)
                rig.Teleport(h.World(h.CabinSpot), h.T.forward, false);
            Notify("Out of the pilot seat");
        }

        /// <summary>While you are in the seat, your feet are held on the seat (raised by the lift).
        /// Small vertical errors are left alone; a big jump teleports you back.</summary>
        static void HoldInSeat()
        {
            // Pulls your feet toward the seat position plus the current Lift.
            var h = _seatHeli;
            var rig = Player.RigManager;
            if (h == null || h.Root == null || rig == null || rig.physicsRig == null) return;
            var cop = rig.physicsRig.centerOfPressure;
            if (cop == null) return;

            Vector3 wantedFeet = h.Pos + h.Rot * (h.PilotSeat + new Vector3(0f, Lift, 0f));
            Vector3 delta = wantedFeet - cop.position;
            if (!Safe.Finite(delta)) return;
            // Vertical errors under 0.25 m are ignored.
            if (Mathf.Abs(delta.y) < 0.25f) delta.y = 0f;               // only real vertical corrections
            // 0.0036 is 0.06 squared, and 4 is 2 squared, so corrections under 6 cm are skipped
            // and anything over 2 m teleports instead of moving. For example, an offset of (0.03,
            // 0.2, 0) loses its y part, leaving 0.0009, and nothing moves.
            if (delta.sqrMagnitude < 0.0036f) return;                       // ~6 cm dead zone: sitting still is quiet
            if (delta.sqrMagnitude > 4f) { rig.Teleport(wantedFeet, h.T.forward, true); return; }
            try { Ride.Move(rig, delta, 0f); } catch { }
        }

        #endregion

        #region Seat height: you are measured, not trusted

        /// <summary>
        /// Signed seat adjustment in metres: positive values lift you up to MaxLift, negative
        /// values crouch you over CrouchSpan. For example, -0.4 gives a CrouchShare of 0.5 and no
        /// lift, while 0.7 gives a lift of 0.5.
        /// </summary>
        static float _seatU;

        /// <summary>How much the airframe carries you: lift first, then crouch takes over.</summary>
        const float MaxLift = 0.5f, CrouchSpan = 0.8f;

        /// <summary>Commanded lift, m; 0 while crouched.</summary>
        static float Lift => _seatHeli == null || _seatU <= 0 ? 0f : Mathf.Min(_seatU, MaxLift);
        /// <summary>0 (standing) .. 1 (fully crouched).</summary>
        static float CrouchShare => _seatU >= 0 ? 0f : Mathf.Clamp01(-_seatU / CrouchSpan);

        /// <summary>Smoothed height error, m.</summary>
        static float _errSlow;
        /// <summary>
        /// Time until which FitSeat keeps adjusting _seatU; after it, the seat height stays as it
        /// is.
        /// </summary>
        static float _fitUntil;
        static float _offSince = -1f;
        /// <summary>The game's crouch target before you sat down; restored when you get out.</summary>
        static float _crouchBefore;
        /// <summary>
        /// Lets FitSeat spot the frames where you sit down and get out.
        /// </summary>
        static bool _wasPiloting;

        /// <summary>The seat height fit: your eyes are measured above the cockpit floor, along the machine's up,
        /// and for a few seconds after sitting down the seat lifts or crouches you until they are at the
        /// pilot eye height.</summary>
        static void FitSeat(float dt)
        {
            // On getting out, the seat amount is reset, every machine's riser is lowered, and the
            // crouch target saved on sitting down is restored.
            var pilot = Piloting;
            if (pilot == null || pilot.Root == null) { if (_wasPiloting) { _wasPiloting = false; _seatU = 0f; foreach (var h in Helis.Values) h.SetRiser(0f); try { var rr = Player.RemapRig; if (rr != null) rr._crouchTarget = _crouchBefore; } catch { } } return; }
            if (!_wasPiloting)
            {
                _wasPiloting = true;
                // start from standing and let the measurement say what it is
                _seatU = 0f; _errSlow = 0f; _offSince = -1f; _fitUntil = Time.time + 3f;
                // On sitting down, fitting starts from standing for 3 s, and the game's crouch
                // target is saved for later.
                try { var rr = Player.RemapRig; _crouchBefore = rr != null ? rr._crouchTarget : 0f; } catch { _crouchBefore = 0f; }
            }
            var eyes = Sling.SlingRope.FindEyes();
            if (eyes == null || dt <= 0) return;
            // noCrouch holds when the crouch value was never learned and calibration gave up; the
            // seat can then only lift you.
            bool noCrouch = CrouchedTarget.Value < -998f && _warnedCrouch;
            // While crouch calibration runs, fitting is pushed back 2 s every frame, so it starts
            // after calibration ends.
            if (CrouchedTarget.Value < -998f && _calStage != 0 && !noCrouch) { _fitUntil = Time.time + 2f; return; }

            Vector3 up = pilot.Rot * Vector3.up;
            Vector3 floor = pilot.Pos + pilot.Rot * new Vector3(0, pilot.CockpitFloorY, 0);
            // Eye height is measured along the machine's up axis, so a tilted machine still reads
            // correctly.
            float dist = Vector3.Dot(eyes.position - floor, up);
            float e = ((EyeHeightCm.Value + pilot.EyeOffsetCm) / 100f) - dist;
            if (!Safe.Finite(e)) return;
            _errSlow += (e - _errSlow) * Mathf.Min(1f, dt / 2.5f);
            // The error is clamped to ±0.35 m and integrated at a gain of 1.6 per second. For
            // example, eyes 0.1 m too low raise _seatU by 0.16 m per second.
            if (Time.time < _fitUntil) _seatU += Mathf.Clamp(e, -0.35f, 0.35f) * 1.6f * dt;
            _seatU = Mathf.Clamp(_seatU, noCrouch ? 0f : -CrouchSpan, MaxLift);
            pilot.SetRiser(Lift);
        }

        /// <summary>Call while the seat is loaded: the next seconds re-settle the seat height. Only used by the
        /// live eye-height setting now, which legitimately moves the target.</summary>
        static void Refit() => _fitUntil = Time.time + 3f;

        /// <summary>While not piloting, holding the right stick down for half a second learns the game's
        /// crouch value for fully crouched.</summary>
        static void LearnCrouch(float dt)
        {
            // While piloting, HoldSeatHeight owns the crouch target, so learning happens only out
            // of the seat.
            if (Piloting != null) return;
            try
            {
                var rr = Player.RemapRig;
                if (rr == null) return;
                _crouchHeld = Controls.Right.Stick.y < -0.7f ? _crouchHeld + dt : 0f;
                if (_crouchHeld > 0.5f)
                {
                    float target = rr._crouchTarget;
                    // Values near zero (not crouched) are ignored; the file is only written when
                    // the value changes by more than 0.01.
                    if (Mathf.Abs(target) > 0.05f && Mathf.Abs(target - CrouchedTarget.Value) > 0.01f)
                    {
                        CrouchedTarget.Value = target;
                        _prefs.SaveToFile(false);
                    }
                }
            }
            catch { }
        }

/// <summary>
/// The last of the three HoldSeatHeight calls in a frame.
/// </summary>
public override void OnLateUpdate() => HoldSeatHeight();

        /// <summary>Seat crouch: while piloting, the crouch target is CrouchedTarget (the measured game
        /// value for fully crouched) scaled by CrouchShare. While unlearned, it is calibrated here.</summary>
        static void HoldSeatHeight()
        {
            // Leaving the seat resets calibration, so the next seating starts it over.
            if (Piloting == null) { _calStage = 0; return; }
            try
            {
                var rr = Player.RemapRig;
                if (rr == null) return;
                if (CrouchedTarget.Value > -998f)
                {
                    rr._crouchTarget = CrouchedTarget.Value * CrouchShare;
                    return;
                }
                // The && binds first. After a failed calibration, the crouch is zeroed. Otherwise
                // the crouch is also zeroed while less than 5% is wanted and calibration hasn't
                // started; a larger crouch starts it.
                if (_warnedCrouch || CrouchShare < 0.05f && _calStage == 0)
                {
                    rr._crouchTarget = 0f;       // no measured value, or no crouch wanted
                    return;
                }
                // Self-calibration: try a crouch target of -1 for half a second, then +1; whichever one
                // lowers the body is saved as CrouchedTarget.
                if (_calStage == 0) { _calStage = 1; _calUntil = Time.time + 0.5f; _calStartHeight = BodyHeight(); }
                // Stage 1 holds -1 and stage 2 holds +1, each for 0.5 s, measured against the body
                // height at the start of that stage.
                rr._crouchTarget = _calStage == 1 ? -1f : 1f;
                if (Time.time < _calUntil) return;
                float delta = _calStartHeight - BodyHeight();
                // A drop of more than 8 cm saves that sign; from then on, the learned branch above
                // handles every call.
                if (delta > 0.08f)
                {
                    CrouchedTarget.Value = _calStage == 1 ? -1f : 1f;
                    _prefs.SaveToFile(false);
                    Log.Msg($"Seated crouch calibrated: crouch target {CrouchedTarget.Value} (body {delta:0.00} m lower)");
                }
                else if (_calStage == 1) { _calStage = 2; _calUntil = Time.time + 0.5f; _calStartHeight = BodyHeight(); }
                else if (!_warnedCrouch)
                {
                    _warnedCrouch = true;
                    Log.Warning("Seated crouch: couldn't calibrate (no height change either way)");
                }
            }
            catch { }
        }

        /// <summary>
        /// Pelvis height above the centre of pressure. It returns 0 when a part is missing, which
        /// reads as no height change.
        /// </summary>
        static float BodyHeight()
        {
            var pr = Player.RigManager != null ? Player.RigManager.physicsRig : null;
            if (pr == null || pr.m_pelvis == null || pr.centerOfPressure == null) return 0f;
            return pr.m_pelvis.position.y - pr.centerOfPressure.position.y;
        }

        static float _crouchHeld;
        static bool _warnedCrouch;
        static int _calStage;
        static float _calUntil, _calStartHeight;


        static void TeleportIn()
        {
            // Picks the first live machine in dictionary order, not the nearest, and lands you 5
            // cm above its cabin spot.
            var h = Helis.Values.FirstOrDefault(x => x.Root != null);
            var rig = Player.RigManager;
            if (h == null || rig == null) { Notify("No helicopter - spawn one first"); return; }
            rig.Teleport(h.World(h.CabinSpot + new Vector3(0, 0.05f, 0)), h.T.forward, true);
        }

        #endregion

        #region Net events

        internal static void OnRemoteState(byte owner, byte id, byte authority, Vector3 pos, Quaternion rot, Vector3 vel,
                                           float rpm, byte flags, float health, Vector2 cyclic)
        {
            // Remote machines use owner * 256 + id as their key.
            int key = owner * 256 + id;
            // An echo of your own machine that is no longer in Helis is ignored, so a despawned
            // machine doesn't come back.
            if (owner == LocalId && !Helis.ContainsKey(key)) return;        // my own echoed machines are not re-spawned
            if (!Helis.TryGetValue(key, out var h) || h.Root == null)
            {
                h = Heli.Create(Heli.Kind.Remote, owner, id, pos, rot.eulerAngles.y);
                Helis[key] = h;
            }
            // When you hold authority over a machine you own or fly, incoming state is ignored and
            // your own stays authoritative.
            if ((authority == LocalId || h == Piloting) && h.IsAuthority) return;   // it's mine or I fly it; my own state is authoritative here
            h.OnNet(authority, pos, rot, vel, rpm, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0, health, cyclic);
            // Bit 16 of the flags carries whether the guns are firing.
            h.GunsFiring = (flags & 16) != 0;
        }

        internal static void OnRemoteEvent(byte owner, byte id, byte ev, byte arg, Vector3 at, float amount)
        {
            // Events for unknown machines are dropped.
            if (!Helis.TryGetValue(owner * 256 + id, out var h)) return;
            switch (ev)
            {
                case (byte)HeliEv.Despawn:
                    Helis.Remove(h.Key); h.Destroy();
                    break;
                case (byte)HeliEv.Explode:
                    Explode(h, at);
                    break;
                case (byte)HeliEv.Button:
                    // Button and Damage events are acted on only by the authority. Apply skips
                    // Press's debounce and owner checks, since the sender already ran them.
                    if (h.IsAuthority) Apply(h, arg);
                    break;
                case (byte)HeliEv.Damage:
                    if (h.IsAuthority) Damage(h, amount);
                    break;
            }
        }

        #endregion

        #region Clear & menu

        static readonly List<int> _dead = new();

        /// <summary>
        /// Destroys every machine and replay and resets the pilot state; snap turning is restored.
        /// </summary>
        static void Clear()
        {
            foreach (var h in Helis.Values) h.Destroy();
            Helis.Clear();
            foreach (var h in Replays) h.Destroy();
            Replays.Clear();
            Piloting = null;
            _seatHeli = null;
            _stickHeld = false;
            _leverHeld = false;
            HeliGuns.Clear();
            FreezeTurning(false);
        }

        static MelonPreferences_Entry<bool> HeadSteering;

        /// <summary>
        /// Each setting is saved to the preferences file as soon as it changes. Changing the eye
        /// height (90–175 cm in 5 cm steps) also restarts the seat fit.
        /// </summary>
        static void CreateMenu()
        {
            var page = Selvetor.IxvaVel.Menu.CreatePage("Helicopter", new Color(0.45f, 0.6f, 0.4f), 0, true);
            page.CreateBool("Head Steering", Color.white, HeadSteering.Value, v =>
            {
                HeadSteering.Value = v;
                _prefs.SaveToFile(false);
            });
            page.CreateFunction("Spawn Helicopter", Color.green, () => Spawn(Heli.Model.Hawk));
            page.CreateFunction("Spawn Little Bird", new Color(0.5f, 1, 0.5f),
                () => Spawn(Heli.Model.LittleBird));
            page.CreateFunction("Teleport Into Helicopter", Color.cyan, MenuSafe.AfterClose(TeleportIn));
            page.CreateFunction("Get In Pilot Seat", new Color(0.6f, 1, 0.6f), MenuSafe.AfterClose(GetInPilotSeat));
            page.CreateFunction("Leave Pilot Seat (or hold Y)", new Color(1,0.8f,0.5f), () => { if (_seatHeli != null) LeaveSeat(); });
            page.CreateFunction("Start / Stop Engine", Color.white, () => MenuCommand(HeliPanel.Button.Start));
            page.CreateFunction("Hover On / Off", Color.white, () => MenuCommand(HeliPanel.Button.Hover));
            page.CreateFunction("Ropes Down / Up", Color.white, () => MenuCommand(HeliPanel.Button.Ropes));
            page.CreateFunction("Crash It (spawner only)", new Color(1f, 0.4f, 0.4f),
                () => MenuCommand(HeliPanel.Button.Crash));
            page.CreateFunction("Despawn Helicopter", Color.yellow, DespawnMine);
            page.CreateBool("Equip Stinger (Lock-On)", new Color(0.6f, 0.8f, 0.3f), false, v => AC130.Rpg.SetEquipped(v));
            page.CreateFloat("Pilot Eye Height (cm)", Color.white, EyeHeightCm.Value, 5f, 90f, 175f, v
                =>
            {
                EyeHeightCm.Value = v;
                _prefs.SaveToFile(false);
                Refit();
            });
            page.CreateFloat("Rotor Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v =>
            {
                Volume.Value = v;
                _prefs.SaveToFile(false);
            });
        }

        internal static void Notify(string message)
        {
            // When the notification can't be shown, the message goes to the log instead.
            try { Notifier.Send(new Notification { Title = "Helicopter", Message = message, PopupLength = 3f, ShowTitleOnPopup = true }); }
            catch { Log.Msg(message); }
        }

        /// <summary>
        /// Live machines by Key; replays are kept apart and never take damage, button presses or
        /// network sends.
        /// </summary>
        internal static readonly Dictionary<int, Heli> Helis = new();
        internal static readonly List<Heli> Replays = new();

        #endregion
    }

    /// <summary>Helicopter event codes; the values HeliNet sends.</summary>
    internal enum HeliEv : byte { Despawn = 1, Explode = 2, Button = 3, Damage = 4 }
}
