/*
 * A grappling hook for a VR player rig. Each frame it reads the chosen hand's controller and fires
 * a hook along the aim, and when a raycast hits it builds a simulated rope from the hit point to
 * the palm that either hand and the waist can hold. A state machine kept in static fields (Idle,
 * Flying, Attached, Retracting) drives flight, attachment and reel-back in OnUpdate. OnFixedUpdate
 * changes hold lengths for climbing and sliding, re-pins the joints to moving anchors and steps
 * the rope. Holds are ConfigurableJoints on the hand or pelvis bodies and may sit on this rope or
 * on any rope in ClimbRegistry. The drawn points are also thinned and sent to multiplayer peers,
 * and passed to a cutscene hook, when those optional mods are loaded.
 */
using System;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Selvetor;

namespace Grapple
{
    /// <summary>
    /// All state is static, so the update loop, the physics loop, the menu callbacks and the nested
    /// OwnRope share one grapple, one set of holds and one set of visuals.
    /// </summary>
    public class GrappleMod : SelvetorModule
    {
        /// <summary>
        /// Assigned in OnInitializeMelon and used by every catch block, so nothing may log before
        /// that runs.
        /// </summary>
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// These entries are read live every frame rather than copied, so a menu change takes
        /// effect on the next update.
        /// </summary>
        private static MelonPreferences_Entry<string> HandPref, ColorPref;
        private static MelonPreferences_Entry<float> Range, HookSpeed, ClimbSpeed, SlideSpeed, RopeLength;
        private static MelonPreferences_Entry<bool> ShowAim, LockWhilePlaced, TriggerSlide, WaistClip;

        /// <summary>
        /// Built lazily by EnsureBuilt; until then _vis.Built is false and the code that hides
        /// things checks it first.
        /// </summary>
        private static readonly GrappleVisuals _vis = new GrappleVisuals();
        private static readonly RopeRenderer _rope = new RopeRenderer();
        private static readonly VerletRope _vrope = new VerletRope();
        private static readonly RopeColliders _ropeCols = new RopeColliders();
        /// <summary>
        /// The left stick click from the previous frame, so a held click clips the waist only once.
        /// </summary>
        private static bool _lastStickClick;
        /// <summary>
        /// WallPush sets this 0.8 s ahead, which spaces out repeated pushes.
        /// </summary>
        private static float _nextWallPush;

        /// <summary>
        /// Fire moves Idle to Flying. Attach moves Flying to Attached. StartRetract moves Flying or
        /// Attached to Retracting, and StepRetract returns to Idle when the hook reaches the
        /// muzzle. Release jumps straight to Idle from any state.
        /// </summary>
        private enum State { Idle, Flying, Attached, Retracting }
        private static State _state = State.Idle;
        private static AudioSource _sfx;

        // ---- Ropes you can climb ---------------------------------------------
        // The one this mod draws itself.
        private class OwnRope : ClimbRope
        {
            /// <summary>
            /// Climbable only while attached with a live simulation. StartRetract and Release
            /// destroy the simulation, so DropDeadHolds then drops any hold left on this rope.
            /// </summary>
            internal override bool Alive => _state == State.Attached && _vrope.Alive;
            internal override Vector3 Anchor => AnchorWorld;
            internal override Rigidbody AnchorRb => _anchorRb;
            internal override Transform AnchorT => _anchorT;
            internal override float Length => _vrope.Length;
            /// <summary>
            /// FindRope compares this result with ClimbReach squared, so it is treated as a squared
            /// distance.
            /// </summary>
            internal override float Closest(Vector3 p, out Vector3 point) => _vrope.Closest(p, out _, out point);
        }

        /// <summary>
        /// A single instance, compared by reference in PinFor and ReleaseOwnHolds to tell holds on
        /// this rope from holds on registry ropes.
        /// </summary>
        private static readonly OwnRope _own = new OwnRope();

        // A grapple hook that has landed is an anchor too.
        private static Vector3 _hookPos, _hookDir;
        /// <summary>
        /// Distance flown so far; StepFlight retracts once it reaches Range.
        /// </summary>
        private static float _hookTravel;
        private static Transform _anchorT;
        /// <summary>
        /// _anchorLocal is the hit point in the hit transform's space, so the anchor follows a
        /// moving object. _anchorFallback is the world hit point, used once that transform is gone.
        /// </summary>
        private static Vector3 _anchorLocal, _anchorFallback;
        private static Rigidbody _anchorRb;      // body that was hit, if any
        /// <summary>
        /// Records whether a body was hit. If that body is later destroyed, _anchorRb becomes null,
        /// and the Attached case can tell this apart from a hit on static geometry and retract.
        /// </summary>
        private static bool _hookedRigidbody;
        /// <summary>
        /// Time of the last fire or trigger retract; HandleFireAndRetract waits 0.2 s after it.
        /// </summary>
        private static float _lastTrigger;

        // Hold the secondary button while the hook is out to reel it back in.
        private static float _retractHeld;
        /// <summary>
        /// Metres per second at which StepRetract pulls the hook back to the muzzle.
        /// </summary>
        private const float RetractSpeed = 60f;
        private const float RetractHoldTime = 1f;
        /// <summary>
        /// In metres from palm to rope, but always compared squared (0.04).
        /// </summary>
        private const float ClimbReach = 0.2f;
        /// <summary>
        /// In metres from palm to pelvis, compared squared as 0.1225.
        /// </summary>
        private const float WaistReach = 0.35f;

        // A grip press still grabs a rope the hand reaches shortly after it.
        private const float GrabBuffer = 0.35f;

        /// <summary>
        /// Recomputed each frame from the grapple controller. The muzzle sits 4 cm ahead of the
        /// palm along the controller's forward.
        /// </summary>
        private static Vector3 _muzzle, _aim;
        /// <summary>
        /// Set only while the grapple is enabled; the fire, retract, draw and aim code all read it.
        /// </summary>
        private static Hand _gHand;
        /// <summary>
        /// Points drawn last frame; Snapshot and TimelineTick read it, and the disabled branch sets
        /// it to 0.
        /// </summary>
        private static int _drawCount;

        // ---- Your holds on a rope ------------------------
        // How each hand, and the waist, is holding on.
        private class Hold
        {
            /// <summary>
            /// A null Joint means the hold is free. Active and every other check on the hold rely
            /// on that.
            /// </summary>
            public ConfigurableJoint Joint;
            /// <summary>
            /// Distance from the rope's anchor to the held spot. It is set to -1 before the first
            /// SetLimit so the Approximately check there can never skip it.
            /// </summary>
            public float Limit;
            /// <summary>
            /// The grip axis last frame, used to catch the grip rising past 0.6.
            /// </summary>
            public float LastGrip;
            /// <summary>
            /// Starts far in the past so no grab is buffered when the mod loads.
            /// </summary>
            public float GripPressedAt = -10f;
            public bool Rigid;                 // held by a hand, pinned to a point on the rope
            public Vector3 DirLocal;           // direction from the anchor to the spot held
            public ClimbRope Rope;             // which rope this hold is on
            /// <summary>
            /// True while a joint exists; DropHold clears the joint and the rope together.
            /// </summary>
            public bool Active => Joint != null;
        }

        /// <summary>
        /// Per-hand holds; HoldFor picks one by comparing against Player.LeftHand.
        /// </summary>
        private static readonly Hold _leftHold = new Hold();
        private static readonly Hold _rightHold = new Hold();
        /// <summary>
        /// The pelvis hold. It is always soft (Limited), so the body can swing anywhere inside its
        /// length.
        /// </summary>
        private static readonly Hold _waist = new Hold();

        // The player's own colliders, cached per rig.
        private static Il2CppArrayBase<Collider> _playerCols;
        /// <summary>
        /// The rig that _playerCols was gathered from; a different rig forces a rebuild.
        /// </summary>
        private static RigManager _colliderRig;

        /// <summary>
        /// A reusable buffer for 16 raycast hits, created on the first CastValid call.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> _hits;

        // Trigger state last frame; starts down so a held trigger doesn't fire.
        private static bool _triggerWasDown = true;

        // ---- Friends' ropes ------------------------
        private static readonly Vector3[] _drawPts = new Vector3[26];
        /// <summary>
        /// Sized to RemoteRopes.MaxPoints; SyncToFriends writes at most 12 of them.
        /// </summary>
        private static readonly Vector3[] _netPts = new Vector3[RemoteRopes.MaxPoints];
        /// <summary>
        /// Earliest time the next network update may go out, giving at most 15 sends per second.
        /// </summary>
        private static float _nextNet;
        /// <summary>
        /// Whether peers were last told a rope was active, so exactly one inactive message follows
        /// when it ends.
        /// </summary>
        private static bool _sentActive;

        public override string Name => "Grapple";
        /// <summary>
        /// Unparseable preference text counts as Off, which disables the grapple instead of
        /// throwing.
        /// </summary>
        private static GrappleHand CurrentHand =>
            Enum.TryParse(HandPref.Value, out GrappleHand h) ? h : GrappleHand.Off;
        /// <summary>
        /// Unparseable text falls back to Natural.
        /// </summary>
        internal static RopeColor CurrentColor =>
            Enum.TryParse(ColorPref.Value, out RopeColor c) ? c : RopeColor.Natural;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;

            // Entries are stored under these keys; the key "ReelSpeed" backs the climb speed.
            _prefs = MelonPreferences.CreateCategory("Grapple");
            HandPref = _prefs.CreateEntry("Hand", nameof(GrappleHand.Right), "Grapple hand");
            ColorPref = _prefs.CreateEntry("RopeColor", nameof(RopeColor.Natural), "Rope color");
            Range = _prefs.CreateEntry("Range", 80f, "Max range (m)");
            HookSpeed = _prefs.CreateEntry("HookSpeed", 120f, "Hook speed (m/s)");
            ClimbSpeed = _prefs.CreateEntry("ReelSpeed", 3f, "Climb speed with A/X (m/s)");
            SlideSpeed = _prefs.CreateEntry("SlideSpeed", 4f, "Slide / rappel speed (m/s)");
            RopeLength = _prefs.CreateEntry("RopeLength", 20f, "Minimum rope length (m)");
            ShowAim = _prefs.CreateEntry("ShowAim", true, "Show aim dot");
            LockWhilePlaced = _prefs.CreateEntry("LockWhilePlaced", true,
                "Trigger can't fire/retract while a rope is placed");
            TriggerSlide = _prefs.CreateEntry("TriggerSlide", true,
                "Hold trigger while gripping the rope to slide down");
            WaistClip = _prefs.CreateEntry("WaistClip", true,
                "Let go of the rope at your waist to clip in and rappel");

            // A new level invalidates every joint, rope and collider cache, so everything is
            // cleared on load.
            Hooking.OnLevelLoaded += _ => ResetAll();
        }

        // ---- Optional: LabFusion (multiplayer) --------------------------------
        private static bool FusionLoaded;

        public override void OnLateInitializeMelon()
        {
            // Fusion is detected by registered melon name. If its registration throws, sync stays
            // off for the session and the mod keeps working.
            FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
                try { GrappleNet.Register(); }
                catch (Exception e) { FusionLoaded = false; Log.Warning("Fusion sync unavailable: " + e.Message); }

            // ---- Optional: Timeline (cutscene mod) --------------------------------
            TimelineLoaded = System.AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Timeline");
            // Timeline is detected by loaded assembly name. A failed registration is reported and
            // disables the feature rather than the mod.
            if (TimelineLoaded)
                try { GrappleTimeline.Register(); }
                catch (Exception e) { TimelineLoaded = false; Diagnostics.Report("Grapple", "Timeline support couldn't start (Timeline version mismatch?): " + e.Message); Log.Warning("Timeline support unavailable: " + e.Message); }

            // The menu is built here, after the preferences exist, because its controls read their
            // current values.
            CreateMenu();
        }

        private static bool TimelineLoaded;

        public override void OnUpdate()
        {
            try
            {
                // Every timed step in this loop scales by the frame's delta time.
                float dt = Time.deltaTime;
                // Remote ropes advance even when this player's grapple is off.
                RemoteRopes.Update(dt);

                GrappleHand which = CurrentHand;
                // The disabled branch is taken when the hand preference is Off or the rig or hands
                // are missing.
                if (which == GrappleHand.Off || Player.RigManager == null || !Player.HandsExist)
                {
                    // Any hook still out is released at once rather than reeled back.
                    if (_state != State.Idle) Release();
                    if (_vis.Built) _vis.HideAll();
                    _drawCount = 0;
                    // Sending a count of 0 makes SyncToFriends send one inactive message if peers
                    // think a rope exists.
                    SyncToFriends(0);
                    TimelineTick();

                    // Ropes you can climb keep working with the grapple off / holstered.
                    if (Player.RigManager != null && Player.HandsExist
                        && (ClimbRegistry.Ropes.Count > 0
                            || _leftHold.Active || _rightHold.Active || _waist.Active))
                    {
                        // Registry ropes stay climbable with the grapple off. This work is skipped
                        // when there are no ropes and no holds to keep.
                        EnsureBuilt();
                        Controls.Sample();
                        DropDeadHolds();
                        UpdateHandHold(_leftHold, Player.LeftHand, Controls.Left, _vis.MarkerL);
                        UpdateHandHold(_rightHold, Player.RightHand, Controls.Right, _vis.MarkerR);
                        UpdateWaistClip();
                    }
                    // The early return skips the grapple state machine, drawing and aiming.
                    return;
                }

                EnsureBuilt();
                Controls.Sample();
                _gHand = which == GrappleHand.Left ? Player.LeftHand : Player.RightHand;
                BaseController ctrl = which == GrappleHand.Left ? Player.LeftController : Player.RightController;
                Controls.HandState inp = which == GrappleHand.Left ? Controls.Left : Controls.Right;
                // The hand or controller can be missing for a frame; nothing below can run without
                // them.
                if (_gHand == null || ctrl == null) return;

                _aim = ctrl.transform.forward;
                _muzzle = Palm(_gHand) + _aim * 0.04f;

                // Input is handled before the state step, so a hook fired this frame moves this
                // same frame.
                HandleFireAndRetract(inp, dt);

                switch (_state)
                {
                    case State.Flying: StepFlight(dt); break;
                    case State.Retracting: StepRetract(dt); break;
                    // Retract when the hooked transform is gone, the hooked body was destroyed, or
                    // the rope simulation ended.
                    case State.Attached:
                        if (_anchorT == null
                            || (_hookedRigidbody && _anchorRb == null)
                            || !_vrope.Alive)
                            StartRetract();
                        break;
                }

                // Dead holds are dropped first, so a hand whose rope vanished can grab another
                // rope in this same frame.
                DropDeadHolds();
                UpdateHandHold(_leftHold, Player.LeftHand, Controls.Left, _vis.MarkerL);
                UpdateHandHold(_rightHold, Player.RightHand, Controls.Right, _vis.MarkerR);
                UpdateWaistClip();
                // Turning WaistClip off also lets go of any waist clip already in place.
                if (!WaistClip.Value && _waist.Active) DropHold(_waist);

                // Draw and aim per frame.
                _drawCount = DrawRopeAndHook();
                // The aim dot is updated after drawing; it shows only while idle.
                UpdateAimDot();
                SyncToFriends(_drawCount);
                TimelineTick();
            }
            catch (Exception e)
            {
                // Any exception logs the error and then releases everything, so no joint is left
                // on the player.
                Log.Error("Grapple update failed: " + e);
                Release();
            }
        }

        // ======================= fire / retract ==========================

        private static void HandleFireAndRetract(Controls.HandState input, float dt)
        {
            // Whether the grapple hand is holding a rope; firing and trigger-retract are blocked
            // while it does.
            bool gripping = HoldFor(_gHand).Active;

            // Holding the secondary button while the hook is out reels it back in.
            if (_state == State.Attached || _state == State.Flying)
            {
                // Holding accumulates time and letting go resets it. At 60 fps that is about 60
                // frames to reach RetractHoldTime.
                _retractHeld = input.Secondary ? _retractHeld + dt : 0f;
                if (_retractHeld >= RetractHoldTime)
                {
                    _retractHeld = 0f;
                    StartRetract();
                    return;
                }
            }
            else _retractHeld = 0f;

            // Fire on the trigger going down, with a short cooldown.
            bool trigger = input.Trigger;
            // A second shot needs at least 0.2s after the last fire or retract. _triggerWasDown is
            // updated before the early returns, so a press that can't fire still counts as held.
            bool firePressed = trigger && !_triggerWasDown
                && Time.time - _lastTrigger > 0.2f;
            // The line above counts only a rising edge. Example: with the trigger held since the
            // last frame, firePressed stays false.
            _triggerWasDown = trigger;
            if (!firePressed) return;
            // A hand holding a game object never fires.
            if (_gHand.m_CurrentAttachedGO != null) return;
            if (_state == State.Idle)
            {
                // The cooldown stamp is set only when a shot actually fires.
                if (gripping) return;
                _lastTrigger = Time.time;
                Fire();
            }
            else if (!LockWhilePlaced.Value && !gripping && !_waist.Active)
            {
                // A second press retracts only with the lock off, the grapple hand not holding,
                // and no waist clip on any rope.
                _lastTrigger = Time.time;
                StartRetract();
            }
        }

        // ======================= physics =================================
        // How a rope you're holding moves: each hold is kept within its length
        // of the rope's anchor.

        public override void OnFixedUpdate()
        {
            // Physics work is skipped entirely unless there is an attached rope or at least one
            // hold.
            bool hasOwn = _state == State.Attached && _vrope.Alive;
            if (!hasOwn && !_leftHold.Active && !_rightHold.Active && !_waist.Active)
                return;

            try
            {
                float dt = Time.fixedDeltaTime;
                // Follows the hand preference; only the hook-slide check below uses it.
                Controls.HandState inp = CurrentHand == GrappleHand.Left
                    ? Controls.Left : Controls.Right;

                // Primary on either controller while any hold is active climbs, shortening every
                // hold at once.
                bool climbing = (_leftHold.Active || _rightHold.Active || _waist.Active)
                                && (Controls.Left.Primary || Controls.Right.Primary);
                if (climbing)
                {
                    // A negative step shortens. Example: 3 m/s at a 0.02 s fixed step shortens
                    // each hold by 0.06 m, and SetLimit stops it at 0.3 m.
                    float step = -ClimbSpeed.Value * dt;
                    ChangeLimit(_leftHold, step);
                    ChangeLimit(_rightHold, step);
                    ChangeLimit(_waist, step);
                }
                else
                {
                    // A positive step lengthens the hold, which lowers the player.
                    float slide = SlideSpeed.Value * dt;

                    bool leftSlide = TriggerSlide.Value && _leftHold.Active
                                     && Controls.Left.Trigger;
                    bool rightSlide = TriggerSlide.Value && _rightHold.Active
                                      && Controls.Right.Trigger;
                    // The trigger on the grapple hand counts as a slide only while that hand is
                    // not on a rope.
                    bool hookSlide = inp.Trigger && !HoldFor(_gHand).Active;

                    // While clipped in, any slide input (left stick click, hook trigger, or a hand
                    // trigger) lengthens the waist and both hands together, so the hands move with
                    // the body.
                    if (_waist.Active && (Controls.Left.StickClick | hookSlide
                                          | leftSlide | rightSlide))
                    {
                        ChangeLimit(_waist, slide);
                        ChangeLimit(_leftHold, slide);
                        ChangeLimit(_rightHold, slide);
                    }
                    else
                    {
                        // When not clipped in, each hand slides only its own hold.
                        if (leftSlide) ChangeLimit(_leftHold, slide);
                        if (rightSlide) ChangeLimit(_rightHold, slide);
                    }
                }

                // Joints are re-pinned after the limits change, so they follow an anchor that
                // moved this step.
                FollowHold(_leftHold);
                FollowHold(_rightHold);
                FollowHold(_waist);
                WallPush();

                if (hasOwn)
                {
                    // The rope is stepped after the joints move. Each hold on this rope pins its
                    // point at that hold's Limit along the rope.
                    _vrope.Step(dt, AnchorWorld,
                        PinFor(_leftHold, Player.LeftHand != null ? Palm(Player.LeftHand) : Vector3.zero),
                        PinFor(_rightHold, Player.RightHand != null ? Palm(Player.RightHand) : Vector3.zero),
                        PinFor(_waist, Pelvis.position));
                    // The colliders are moved onto the rope's new points.
                    _ropeCols.Follow(_vrope.P, _vrope.Count);
                }
            }
            catch (Exception e)
            {
                Log.Error("Grapple physics failed: " + e);
                Release();
            }
        }

        private static void Fire()
        {
            // Flight starts at the muzzle along the current aim.
            _state = State.Flying;
            _hookPos = _muzzle;
            _hookDir = _aim;
            _hookTravel = 0f;
            _vis.Hook.gameObject.SetActive(true);
            _rope.SetColor(CurrentColor);
            // _sfx exists because EnsureBuilt runs before any input is handled.
            _sfx.PlayOneShot(GrappleAudio.Fire);
        }

        private static void StepFlight(float dt)
        {
            // Only the segment covered this frame is cast. Example: 120 m/s at 90 fps covers about
            // 1.33 m per frame.
            float step = HookSpeed.Value * dt;
            if (CastValid(_hookPos, _hookDir, step, out RaycastHit hit)) { Attach(hit); return; }
            _hookPos += _hookDir * step;
            _hookTravel += step;
            // With the defaults (80 m range, 120 m/s), a miss turns back after about 0.67 s.
            if (_hookTravel >= Range.Value) StartRetract();
        }

        private static void Attach(RaycastHit hit)
        {
            // The anchor is stored relative to the collider's transform so it rides along if that
            // object moves.
            _anchorT = hit.collider.transform;
            _anchorLocal = _anchorT.InverseTransformPoint(hit.point);
            _anchorFallback = hit.point;
            _anchorRb = hit.rigidbody;
            _hookedRigidbody = _anchorRb != null;
            _hookPos = hit.point;

            Vector3 h = Palm(_gHand);
            // Rope length is the palm distance plus 1 m, at least the RopeLength setting, and
            // clamped to [1.5, Range+10]. Example: palm 10 m away with a 20 m minimum gives 20;
            // palm 30 m away gives 31.
            float ropeLength = Mathf.Clamp(Mathf.Max(Vector3.Distance(h, hit.point) + 1f, RopeLength.Value),
                                           1.5f, Range.Value + 10f);
            _vrope.Build(hit.point, h, ropeLength, new RigManagerFilter { Rig = Player.RigManager });
            // The rope's colliders are given the player's own colliders.
            _ropeCols.Build(PlayerColliders());
            _state = State.Attached;
            _sfx.PlayOneShot(GrappleAudio.Impact);
        }

        private static void StartRetract()
        {
            // Only holds on this rope are dropped; holds on registry ropes stay.
            ReleaseOwnHolds();
            _vrope.Destroy(); _ropeCols.Destroy();
            _anchorT = null; _anchorRb = null;
            _state = State.Retracting;
            // The grab markers are hidden, but the hook stays visible and flies back.
            _vis.MarkerL.gameObject.SetActive(false);
            _vis.MarkerR.gameObject.SetActive(false);
            _vis.WaistMarker.gameObject.SetActive(false);
        }

        private static void StepRetract(float dt)
        {
            // The hook chases the current muzzle, so it follows the hand while returning.
            Vector3 toward = _muzzle - _hookPos;
            float step = RetractSpeed * dt;
            // It arrives once the gap is within one step plus 5 cm. At 60 m/s and 60 fps a step is
            // about 1 m.
            if (toward.magnitude <= step + 0.05f)
            {
                _state = State.Idle;
                _vis.Hook.gameObject.SetActive(false);
                _rope.Hide();
                return;
            }
            _hookPos += toward.normalized * step;
        }

        /// <summary>
        /// Unlike StartRetract, this jumps straight to Idle and hides the hook and rope without
        /// reeling back.
        /// </summary>
        private static void Release()
        {
            // Holds on other ropes are left alone here as well.
            ReleaseOwnHolds();
            _vrope.Destroy(); _ropeCols.Destroy();
            _anchorT = null; _anchorRb = null;
            _state = State.Idle;
            if (_vis.Built) _vis.HideAll();
            _rope.Hide();
        }

        private static void ResetAll()
        {
            // References are nulled without destroying anything, so the Release below finds no
            // joint to destroy.
            _waist.Joint = _leftHold.Joint = _rightHold.Joint = null;
            _waist.Rope = _leftHold.Rope = _rightHold.Rope = null;
            // Clearing these forces PlayerColliders to gather again from the new level's rig.
            _playerCols = null;
            _colliderRig = null;
            Release();
            RemoteRopes.Clear();
        }

        // ======================= climbing holds =========================

        private static Hold HoldFor(Hand hand) => hand == Player.LeftHand ? _leftHold : _rightHold;

        /// <summary>
        /// Runs once per hand per frame. While free it finds a rope to grab; while holding it
        /// watches for a let-go.
        /// </summary>
        private static void UpdateHandHold(Hold hold, Hand hand, Controls.HandState input, Transform marker)
        {
            if (hand == null) return;
            float grip = input.GripAxis;
            // A hand holding any game object counts as not free; it cannot grab, and it drops any
            // rope it holds.
            bool free = hand.m_CurrentAttachedGO == null;

            // The time the grip first rose past 0.6. The grab below succeeds if a rope comes
            // within reach in the next 0.35 s while the grip stays above 0.6.
            if (grip > 0.6f && hold.LastGrip <= 0.6f) hold.GripPressedAt = Time.time;

            Vector3 h = Palm(hand);

            // Pick the rope that's closest to the hand, across all of them.
            if (!hold.Active)
            {
                // Squared compare: within 0.2 m of the closest rope point.
                bool near = FindRope(h, out ClimbRope nearRope, out Vector3 nearPoint) < ClimbReach * ClimbReach;

                // A hand near the pelvis while clipped in can take over the waist's rope.
                bool atWaist = _waist.Active && (h - Pelvis.position).sqrMagnitude < WaistReach * WaistReach;

                // A marker shows only for a free hand, at the rope point, or at the pelvis when
                // only the waist is in reach.
                marker.gameObject.SetActive(free && (near || atWaist));
                if (near) marker.position = nearPoint;
                else if (atWaist) marker.position = Pelvis.position;

                if (grip > 0.6f && Time.time - hold.GripPressedAt < GrabBuffer && free)
                {
                    // Reaching the pelvis swaps the clip for a hand hold at the palm on the same
                    // rope.
                    if (atWaist)
                    {
                        ClimbRope waistRope = _waist.Rope;
                        DropHold(_waist);
                        AttachHand(hold, hand, h, waistRope);
                    }
                    else if (near) AttachHand(hold, hand, nearPoint, nearRope);
                    // The marker is hidden only if the grab produced a joint; AttachHand can
                    // refuse.
                    if (hold.Active) marker.gameObject.SetActive(false);
                }
            }
            else
            {
                // Should be false, but make sure anyway
                marker.gameObject.SetActive(false);

                // Letting go of the grip lets go of the rope; letting go at
                // the waist clips the waist onto it.
                if (grip < 0.35f || !free)
                {
                    // The let-go threshold of 0.35 sits below the 0.6 grab threshold, so a grip
                    // hovering between them neither grabs nor drops.
                    ClimbRope onto = hold.Rope;
                    DropHold(hold);
                    if (WaistClip.Value && free && !_waist.Active
                        && (h - Pelvis.position).sqrMagnitude < WaistReach * WaistReach)
                        ClipWaist(onto);
                }
            }
            // Stored last, so the rising-edge check next frame compares against this frame.
            hold.LastGrip = grip;
        }

        // Clicking the left stick clips the waist onto the rope in hand.
        private static void UpdateWaistClip()
        {
            bool clicked = Controls.Left.StickClick;

            // Clipping in needs a hand already on a rope; the left hand's rope is preferred.
            bool ropeNear = _leftHold.Active || _rightHold.Active;
            bool show = WaistClip.Value && !_waist.Active && ropeNear;
            _vis.WaistMarker.gameObject.SetActive(show);
            if (show)
            {
                _vis.WaistMarker.position = Pelvis.position;
                _vis.WaistMarker.rotation = Quaternion.identity;

                // The clip fires on the click's rising edge only.
                if (clicked && !_lastStickClick)
                    ClipWaist(_leftHold.Active ? _leftHold.Rope : _rightHold.Rope);
            }
            _lastStickClick = clicked;
        }

        private static void ClipWaist(ClimbRope rope)
        {
            // The clip is refused when the feature is off, already clipped, or the rope is null or
            // dead.
            if (!WaistClip.Value || _waist.Active || rope == null || !rope.Alive) return;
            // A zero local anchor joins at the pelvis body's origin. The limit is the current
            // distance to the anchor plus 2 cm, so clipping in does not yank the body.
            Attach(_waist, PelvisRb, Vector3.zero,
                   Vector3.Distance(Pelvis.position, rope.Anchor) + 0.02f, rope);
        }

        // The closest rope to a point, across all of them.

        private static float FindRope(Vector3 p, out ClimbRope best, out Vector3 point)
        {
            // With no candidate this returns float.MaxValue, a null rope and the input point.
            best = null; point = p;
            float bestD = float.MaxValue;

            // This rope is checked first and with no distance cull; the strict < below keeps it on
            // ties.
            if (_own.Alive)
            {
                float d = _own.Closest(p, out Vector3 pt);
                if (d < bestD) { bestD = d; best = _own; point = pt; }
            }

            foreach (ClimbRope rope in ClimbRegistry.Ropes)
            {
                if (rope == null || !rope.Alive) continue;
                // One bounding check keeps this cheap no matter how many ropes there are
                float reach = rope.Length + 0.5f;
                // Example: a 20 m rope gets a reach of 20.5 m and is skipped if its anchor is more
                // than 20.5 m from the point.
                if ((rope.Anchor - p).sqrMagnitude > reach * reach) continue;
                float d = rope.Closest(p, out Vector3 pt);
                if (d < bestD) { bestD = d; best = rope; point = pt; }
            }
            return bestD;
        }

        private static void DropDeadHolds()
        {
            if (_leftHold.Active && (_leftHold.Rope == null || !_leftHold.Rope.Alive)) DropHold(_leftHold);
            if (_rightHold.Active && (_rightHold.Rope == null || !_rightHold.Rope.Alive)) DropHold(_rightHold);
            if (_waist.Active && (_waist.Rope == null || !_waist.Rope.Alive)) DropHold(_waist);
        }

        private static void AttachHand(Hold hold, Hand hand, Vector3 grabPoint, ClimbRope rope)
        {
            // A hand without a rigidbody, or a null or dead rope, cannot be held.
            Rigidbody body = hand.rb;
            if (body == null || rope == null || !rope.Alive) return;

            Vector3 anchor = rope.Anchor;
            Vector3 dir = grabPoint - anchor;
            float dist = dir.magnitude;
            // Within 5 cm of the anchor the direction is undefined, so no grab happens.
            if (dist < 0.05f) return;
            dir /= dist;

            hold.Rope = rope;
            // The direction is stored in the anchor's local space so the held spot turns with a
            // rotating object.
            hold.DirLocal = rope.AnchorT != null ? rope.AnchorT.InverseTransformDirection(dir) : dir;

            var cj = body.gameObject.AddComponent<ConfigurableJoint>();
            cj.autoConfigureConnectedAnchor = false;
            // The joint's own anchor is the palm in the hand body's space.
            cj.anchor = body.transform.InverseTransformPoint(Palm(hand));
            // With no connected body the joint's connected anchor is a world position, set by
            // PlaceRigid.
            if (rope.AnchorRb != null) cj.connectedBody = rope.AnchorRb;
            // Linear motion is locked, so the palm is pinned to the rope point; PlaceRigid moves
            // that point to climb or slide.
            cj.xMotion = cj.yMotion = cj.zMotion = ConfigurableJointMotion.Locked;
            cj.angularXMotion = cj.angularYMotion = cj.angularZMotion = ConfigurableJointMotion.Free;

            hold.Joint = cj;
            hold.Rigid = true;
            // The -1 makes SetLimit apply even when the new limit is close to the old one.
            hold.Limit = -1f;
            SetLimit(hold, dist);
        }

        private static void Attach(Hold hold, Rigidbody body, Vector3 localAnchor, float limit, ClimbRope rope)
        {
            if (body == null || rope == null) return;
            hold.Rope = rope;

            Vector3 anchor = rope.Anchor;
            var cj = body.gameObject.AddComponent<ConfigurableJoint>();
            cj.autoConfigureConnectedAnchor = false;
            // The anchor is in the attached body's local space.
            cj.anchor = localAnchor;
            if (rope.AnchorRb != null)
            {
                cj.connectedBody = rope.AnchorRb;
                // On a moving body the rope's anchor is stored body-relative, so Unity keeps it in
                // place. A static anchor is a world point that FollowHold re-sets.
                cj.connectedAnchor = rope.AnchorRb.transform.InverseTransformPoint(anchor);
            }
            else cj.connectedAnchor = anchor;
            // Limited motion lets the body move freely anywhere within linearLimit of the anchor,
            // like a rope that only goes taut.
            cj.xMotion = cj.yMotion = cj.zMotion = ConfigurableJointMotion.Limited;
            cj.angularXMotion = cj.angularYMotion = cj.angularZMotion = ConfigurableJointMotion.Free;

            hold.Joint = cj;
            hold.Rigid = false;
            hold.Limit = -1f;
            SetLimit(hold, limit);
        }

        private static void ChangeLimit(Hold hold, float delta)
        {
            // Inactive holds and zero deltas are ignored, so callers can pass all three holds
            // without checking.
            if (!hold.Active || delta == 0f) return;
            SetLimit(hold, hold.Limit + delta);
        }

        private static void SetLimit(Hold hold, float limit)
        {
            // Clamp to length of that rope, not the whole world: one rope of
            // 20m can't have a limit of 100m.
            limit = Mathf.Clamp(limit, 0.3f, hold.Rope != null ? Mathf.Max(hold.Rope.Length, 0.4f) : 0.4f);
            // Near-equal values are skipped, so an unchanged limit costs nothing.
            if (Mathf.Approximately(limit, hold.Limit)) return;
            hold.Limit = limit;
            // Rigid holds ignore linearLimit; their connected anchor is moved to the new spot
            // along the rope instead.
            if (hold.Rigid) { PlaceRigid(hold); return; }
            hold.Joint.linearLimit = new SoftJointLimit { limit = limit };
        }

        // Where a rope hold sits, wherever that rope is right now.
        private static Vector3 HoldPoint(Hold hold)
        {
            // Callers check the rope first; this dereferences it.
            ClimbRope rope = hold.Rope;
            Vector3 d = rope.AnchorT != null
                ? rope.AnchorT.TransformDirection(hold.DirLocal) : hold.DirLocal;
            // Example: anchor (0,10,0), stored direction straight down and Limit 3 give (0,7,0).
            return rope.Anchor + d.normalized * hold.Limit;
        }

        private static void PlaceRigid(Hold hold)
        {
            Vector3 wp = HoldPoint(hold);
            Rigidbody anchor = hold.Rope.AnchorRb;
            // With a body the point is stored body-local, otherwise as a world position.
            hold.Joint.connectedAnchor = anchor != null ? anchor.transform.InverseTransformPoint(wp) : wp;
        }

        // Keep a hold pinned where its rope is right now. A grappled hook moves every frame.
        private static void FollowHold(Hold hold)
        {
            // Null checks make this safe to call for every hold each step.
            if (!hold.Active || hold.Rope == null) return;
            // Rigid holds are re-placed every step because the anchor, or its rotation, can move.
            if (hold.Rigid) PlaceRigid(hold);
            else if (hold.Rope.AnchorRb == null) hold.Joint.connectedAnchor = hold.Rope.Anchor;
        }

        // Pulling the left stick back while clipped in pushes you off the wall you face.
        private const float WallPushRange = 1.1f;

        private static void WallPush()
        {
            // The push needs a waist clip, the 0.8 s cooldown to have passed, and the stick pulled
            // back past -0.7.
            if (!_waist.Active || Time.time < _nextWallPush || Controls.Left.Stick.y > -0.7f) return;
            Transform head = Player.Head;
            if (head == null) return;

            // Head forward flattened onto the ground plane, so looking down still pushes
            // horizontally.
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            // When looking straight up or down the flattened vector is near zero, so no push
            // happens.
            if (fwd.sqrMagnitude < 0.01f) return;
            // A wall must be within 1.1 m of the pelvis along that flat direction.
            if (!CastValid(Pelvis.position, fwd, WallPushRange, out RaycastHit wall)) return;

            _nextWallPush = Time.time + 0.8f;
            // An instant 3.5 m/s velocity change along the wall normal, tipped slightly upward by
            // the 0.15 before normalising.
            PelvisRb.AddForce((wall.normal + Vector3.up * 0.15f).normalized * 3.5f, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Only holds on this mod's own rope pin the simulation; holds on registry ropes give an
        /// inactive pin.
        /// </summary>
        private static VerletRope.Pin PinFor(Hold hold, Vector3 position) => new VerletRope.Pin
        {
            Active = hold.Active && hold.Rope == _own,
            Along = hold.Limit,
            Position = position
        };

        /// <summary>
        /// This assumes the rig's physics torso exists, so callers run it only while the rig is
        /// present.
        /// </summary>
        private static Rigidbody PelvisRb => Player.PhysicsRig.torso.rbPelvis;
        private static Transform Pelvis => PelvisRb.transform;

        private static void DropHold(Hold hold)
        {
            // Limit is left unchanged here; both attach methods reset it to -1 before use.
            if (hold.Joint != null) UnityEngine.Object.Destroy(hold.Joint);
            hold.Joint = null;
            hold.Rope = null;
        }

        private static void ReleaseHolds() { DropHold(_leftHold); DropHold(_rightHold); DropHold(_waist); }

        // Letting go of your own rope leaves holds on other ropes alone.
        private static void ReleaseOwnHolds()
        {
            // Comparing by reference leaves holds on registry ropes alone.
            if (_leftHold.Rope == _own) DropHold(_leftHold);
            if (_rightHold.Rope == _own) DropHold(_rightHold);
            if (_waist.Rope == _own) DropHold(_waist);
        }

        /// <summary>
        /// Falls back to the hand's own transform when it has no palm transform.
        /// </summary>
        private static Vector3 Palm(Hand hand) =>
            hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;

        /// <summary>
        /// Follows the hooked object while its transform lives, otherwise uses the stored world hit
        /// point.
        /// </summary>
        private static Vector3 AnchorWorld =>
            _anchorT != null ? _anchorT.TransformPoint(_anchorLocal) : _anchorFallback;

        // Draws the rope and places the hook; returns how many points were drawn.
        private static int DrawRopeAndHook()
        {
            // This assumes EnsureBuilt has run; OnUpdate calls it earlier in the same frame.
            Transform hook = _vis.Hook;
            int n = 0;

            // Idle draws nothing and reports 0, which SyncToFriends and TimelineTick read as no
            // rope.
            if (_state == State.Idle)
            {
                _rope.Hide();
                return 0;
            }

            // When attached, every simulated point is drawn in order.
            if (_state == State.Attached && _vrope.Alive)
            {
                for (int i = 0; i < _vrope.Count; i++) _drawPts[n++] = _vrope.P[i];
            }
            else
            {
                // Flying and retracting draw a straight two-point line from the hook to the palm.
                _drawPts[n++] = _hookPos;
                _drawPts[n++] = Palm(_gHand);
            }

            _rope.SetColor(CurrentColor);
            _rope.Draw(_drawPts, n);

            // The hook sits on the first drawn point.
            hook.position = _drawPts[0];
            // Flying faces the travel direction, attached faces away from the muzzle, and
            // retracting faces from the palm toward the hook.
            Vector3 aim = _state == State.Flying ? _hookDir
                : _state == State.Attached ? _drawPts[0] - _muzzle
                : _drawPts[0] - _drawPts[1];
            // LookRotation needs a non-zero vector; for a near-zero one the previous rotation is
            // kept.
            if (aim.sqrMagnitude > 1e-6f) hook.rotation = Quaternion.LookRotation(aim);
            return n;
        }

        // What the rope looks like right now, same points you see
        internal static int Snapshot(Vector3[] into)
        {
            // Copies at most the caller's array length and returns the count copied.
            int n = Mathf.Min(_drawCount, into.Length);
            for (int i = 0; i < n; i++) into[i] = _drawPts[i];
            return n;
        }

        private static void UpdateAimDot()
        {
            // The dot shows only while idle with an empty grapple hand, at the first valid hit
            // within Range.
            if (ShowAim.Value && _state == State.Idle && _gHand.m_CurrentAttachedGO == null
                && CastValid(_muzzle, _aim, Range.Value, out RaycastHit hit))
            {
                _vis.Dot.gameObject.SetActive(true);
                _vis.Dot.position = hit.point;
                // Size grows with distance. Example: 10 m gives 0.12. It bottoms out at 0.03
                // (under 2.5 m) and tops out at 0.6 (beyond 50 m).
                _vis.Dot.localScale = Vector3.one * Mathf.Clamp(hit.distance * 0.012f, 0.03f, 0.6f);
            }
            else
                _vis.Dot.gameObject.SetActive(false);
        }

        // ======================= share to friends ===========================
        // Let friends see your rope

        private static void SyncToFriends(int count)
        {
            // Without Fusion, or after its registration failed, nothing is sent.
            if (!FusionLoaded) return;
            try
            {
                // Idle or fewer than 2 points means no rope to show, so at most one reliable
                // inactive message goes out.
                if (_state == State.Idle || count < 2)
                {
                    if (_sentActive)
                    {
                        SendNet(false, 0, true);
                        _sentActive = false;
                    }
                    return;
                }

                if (Time.time < _nextNet) return;
                // The next send is allowed after 1/15 s.
                _nextNet = Time.time + 1f / 15f;

                // Send at most 12 points.
                int sendCount = 0;
                // Stride over all but the last point, then always append the last. Example: 26
                // points gives a step of 3, sends indices 0 to 24 (9 points) plus index 25, for
                // 10. Two points give a step of 1 and send both.
                int step = Mathf.Max(1, Mathf.CeilToInt((count - 1) / 11f));
                for (int i = 0; i < count - 1 && sendCount < 11; i += step)
                    _netPts[sendCount++] = _drawPts[i];
                _netPts[sendCount++] = _drawPts[count - 1];

                // Rope updates go out unreliable; only the inactive message is reliable.
                SendNet(true, sendCount, false);
                _sentActive = true;
            }
            catch (Exception e) { Log.Warning("Grapple sync failed: " + e.Message); }
        }

        /// <summary>
        /// The points are always read from _netPts, which SyncToFriends fills just before calling
        /// this.
        /// </summary>
        private static void SendNet(bool active, int n, bool reliable) =>
            GrappleNet.Send(active, CurrentColor, _netPts, n, reliable);

        // ====================== Optional: Timeline (cutscene mod) ====================

        private static void TimelineTick()
        {
            // Stays off once a failed tick has turned it off.
            if (!TimelineLoaded) return;
            // Reports whether a rope was drawn this frame, meaning at least two points.
            try { GrappleTimeline.Tick(_drawCount >= 2); }
            catch (Exception e) { TimelineLoaded = false; Log.Warning("Timeline support disabled: " + e.Message); }
        }

        // --------- Player colliders --------------
        // The player's own colliders, cached per rig.

        private static Il2CppArrayBase<Collider> PlayerColliders()
        {
            RigManager rig = Player.RigManager;
            // Rebuilt when missing or when the rig object changed, for example after a respawn.
            if (_playerCols == null || _colliderRig != rig)
            {
                _colliderRig = rig;
                // Includes inactive child colliders.
                _playerCols = rig != null ? rig.GetComponentsInChildren<Collider>(true) : null;
            }
            return _playerCols;
        }

        private static bool CastValid(Vector3 origin, Vector3 dir, float distance, out RaycastHit best)
        {
            best = default;
            // Layer 2 is Unity's built-in Ignore Raycast layer; trigger colliders are skipped as
            // well.
            const int LayerMask = ~(1 << 2);  // everything but Ignore Raycast
            // RaycastNonAlloc fills at most these 16 slots.
            if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(16);

            // Hits come back unordered, so the loop below keeps the nearest one that qualifies.
            int n = Physics.RaycastNonAlloc(origin, dir, _hits, distance, LayerMask,
                                            QueryTriggerInteraction.Ignore);

            RigManager rig = Player.RigManager;
            float bestD = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = _hits[i];
                Collider col = hit.collider;
                // Hits farther than the best so far are skipped before the costlier parent lookup.
                if (col == null || hit.distance >= bestD) continue;
                // Any collider under the player's own rig is ignored.
                if (rig != null && col.GetComponentInParent<RigManager>() == rig) continue; // you

                // Our own rope pieces are not somewhere to grab onto.
                if (col.gameObject.name.StartsWith("RopeNode") ||
                    col.gameObject.name == "RopeCollider")
                { continue; }
                // On no hit this returns false with a default RaycastHit.
                bestD = hit.distance; best = hit; found = true;
            }
            return found;
        }

        // ======================= plugin, preference, menu =============

        private static void EnsureBuilt()
        {
            // The visuals and sound are rebuilt if either was never built or the audio source is
            // gone.
            if (_vis.Built && _sfx != null) return;

            _vis.Build();
            _rope.Create("Grapple_Rope");
            GrappleAudio.Build();
            // The source plays the fire and impact sounds through _sfx.
            _sfx = GrappleAudio.Attach(_vis.SoundSource, false);
        }

        /// <summary>
        /// Every menu change saves immediately.
        /// </summary>
        private static void Save() => _prefs.SaveToFile(false);

        private static void CreateMenu()
        {
            // The page colour is an orange (RGB 1, 0.6, 0.15).
            Page grapple = Selvetor.IxvaVel.Menu.CreatePage("Grapple", new Color(1f, 0.6f, 0.15f));

            grapple.CreateEnum("Grapple Hand", Color.white, CurrentHand, v =>
            {
                HandPref.Value = v.ToString();
                Save();
                // Changing hands releases at once, since the hook, muzzle and holds belong to the
                // old hand.
                Release();
            });

            grapple.CreateEnum("Rope Color", Color.white, CurrentColor, v =>
            {
                ColorPref.Value = v.ToString(); Save();
            });

            grapple.CreateFunction("Release Grapple", Color.yellow, () =>
            {
                // This reels the hook back rather than dropping it; nothing happens when idle.
                if (_state != State.Idle) StartRetract();
            });

            // This drops only the waist hold; hand holds stay.
            grapple.CreateFunction("Unclip Waist", Color.yellow, () => DropHold(_waist));

            Page features = grapple.CreatePage("Features", Color.white);

            features.CreateBool("Lock Firing While Placed", Color.white,
                LockWhilePlaced.Value, v => { LockWhilePlaced.Value = v; Save(); });

            features.CreateBool("Trigger Slide", Color.white,
                TriggerSlide.Value, v => { TriggerSlide.Value = v; Save(); });

            features.CreateBool("Waist Clip / Rappel", Color.white,
                WaistClip.Value, v => { WaistClip.Value = v; Save(); if (!v) DropHold(_waist); });

            features.CreateBool("Show Aim Dot", Color.white, ShowAim.Value, v => { ShowAim.Value = v; Save(); });

            Page tuning = grapple.CreatePage("Tuning", Color.white);

            // The numeric arguments are the increment, minimum and maximum: 5 m steps from 5 to
            // 80.
            tuning.CreateFloat("Rope Length (m)", Color.white, RopeLength.Value,
                               5f, 5f, 80f, v => { RopeLength.Value = v; Save(); });
            tuning.CreateFloat("Max Range (m)", Color.white, Range.Value,
                               10f, 10f, 250f, v => { Range.Value = v; Save(); });
            // Hook speed has a step of 10 and a range of 40 to 300 m/s.
            tuning.CreateFloat("Hook Speed", Color.white, HookSpeed.Value,
                               10f, 40f, 300f, v => { HookSpeed.Value = v; Save(); });
            tuning.CreateFloat("Climb Speed (A/X)", Color.white, ClimbSpeed.Value,
                               0.5f, 0.5f, 10f, v => { ClimbSpeed.Value = v; Save(); });
            tuning.CreateFloat("Slide / Rappel Speed", Color.white, SlideSpeed.Value,
                               0.5f, 0.5f, 15f, v => { SlideSpeed.Value = v; Save(); });
        }
    }
}
