/*
 * Runs the Nuke Phone as a stage machine: Off, then Ready (phone in hand), then Typing (the
 * phone's script runs with the voice line), then Counting (countdown, with an optional AC-130 rope
 * rescue), then Blast, then back to Off. Menu functions move between stages, OnUpdate does each
 * stage's work and ticks the phone, remote ghosts, effects and exfil, and OnFixedUpdate steps the
 * exfil physics. When LabFusion is loaded, launch, abort and flight updates go out through
 * NukeNet, and Damage is shared with NukeRemote so remote detonations hit locally too. Each menu
 * change saves the preferences, and per-frame errors are logged at most once every 10 s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;
using Selvetor;

namespace Nuke
{
    public class NukeMod : SelvetorModule
    {
        internal static MelonLogger.Instance Log;

        static MelonPreferences_Category _prefs;
        /// <summary>
        /// Assigned in OnInitializeMelon and read throughout; they are null before that.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Rescue, KillNpcs, FlipPhone;
        internal static MelonPreferences_Entry<float> Countdown, Radius, Volume, VoiceStart, VoiceEnd;

        /// <summary>
        /// Blast persists until both the effects and the exfil have finished.
        /// </summary>
        enum Stage { Off, Ready, Typing, Counting, Blast }

        static Stage _stage;
        /// <summary>
        /// _nextDraw is reset to 0 on each stage change so the phone screen redraws at once;
        /// _nextClick spaces out key clicks; _nextError throttles Error.
        /// </summary>
        static float _stageStart, _impactAt, _nextDraw, _nextClick, _nextError;
        /// <summary>
        /// Characters shown at the last typing redraw; a click plays only when the count grows.
        /// </summary>
        static int _typed;
        static Vector3 _gz;          // detonation point, fixed for this launch
        static bool _rescueSent;
        static bool _fusion;
        static bool _timeline;       // Timeline mod loaded
        static float _nextNet;       // throttle for sending our flight over the network
        static bool _sentExfil;      // we've been sending our flight (so we must send its end)
        static bool _buttonHeld = true;  // don't count the press that put the phone away

        /// <summary>Incremented on each new launch.</summary>
        internal static int LaunchId { get; private set; }

        /// <summary>A Fusion session exists and we registered our messages - false in a normal game.</summary>
        internal static bool Online
        {
            get
            {
                // If NukeNet.Online throws, the session counts as offline instead of the error
                // escaping.
                if (!_fusion) return false;
                try { return NukeNet.Online; }
                catch { return false; }
            }
        }

        /// <summary>True while our own launch is counting down.</summary>
        internal static bool Armed(out Vector3 gz, out float secondsLeft, out float radius)
        {
            gz = _gz;
            secondsLeft = _impactAt - Time.time;
            // Same 10 m floor as Launch and Detonate use; secondsLeft goes negative once the
            // impact time has passed.
            radius = Math.Max(Radius.Value, 10f);
            return _stage == Stage.Counting;
        }

        public override string Name => "Nuke Phone";

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("NukePhone");
            Rescue = _prefs.CreateEntry("Rescue", true, "An AC-130 pulls you out on a rope before it hits");
            Countdown = _prefs.CreateEntry("Countdown", 20f, "Seconds from launch to impact");
            Radius = _prefs.CreateEntry("Radius", 150f, "Blast radius (m): everything inside is destroyed");
            KillNpcs = _prefs.CreateEntry("KillNpcs", true, "The blast kills NPCs");
            Volume = _prefs.CreateEntry("Volume", 1f, "Volume");
            VoiceStart = _prefs.CreateEntry("VoiceStart", 0f, "Your voice line plays from here (s)");
            VoiceEnd = _prefs.CreateEntry("VoiceEnd", 0f, "...to here (s); 0 = to the end");
            FlipPhone = _prefs.CreateEntry("FlipPhone", false,
                "Turn the phone's screen to the other side of your hand");

            // A level load drops the phone, effects, remote ghosts and exfil, and returns to Off.
            Hooking.OnLevelLoaded += _ => { ResetAll(); NukeLook.OnLevelLoaded(); };
            // Natural deaths must free the grapple grips.
            Hooking.OnPlayerDeath += _ => { if (Exfil.Hooked) Exfil.Release(false); };
        }

        public override void OnLateInitializeMelon()
        {
            // Online sync: works if the Fusion pack is loaded too, otherwise we stay
            // exactly as before. Listed by name so this melon doesn't
            // hard-depend on Fusion's types at all.
            _fusion = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (_fusion) try { NukeNet.Register(); }
                catch (Exception e) { _fusion = false; Log.Warning($"Nuke Phone online sync unavailable: {e.Message}"); }

            _timeline = RegisteredMelons.Any(m => m.Info.Name == "Timeline");
            // A Timeline registration failure only disables the Timeline ticking.
            if (_timeline) try { NukeTimeline.Register(); }
                catch (Exception e) { _timeline = false; Log.Warning($"Nuke Phone Timeline support unavailable: {e.Message}"); }

            var page = Selvetor.IxvaVel.Menu.CreatePage("Nuke Phone", new Color(1f, 0.35f, 0.2f), 0, true);
            page.CreateFunction("Get Phone", Color.green, GetPhone);
            page.CreateFunction("Put Phone Away", Color.white, PutAway);
            page.CreateFunction("Abort Launch", Color.red, Abort);
            page.CreateBool("AC-130 Rescue", Color.white, Rescue.Value, v => { Rescue.Value = v; Save(); });
            // Arguments after the start value are increment, min and max: the menu offers 15–60 s
            // in steps of 1.
            page.CreateFloat("Countdown (s)", Color.white, Countdown.Value, 1f, 15f, 60f, v => { Countdown.Value = v; Save(); });
            page.CreateFloat("Blast Radius (m)", Color.white, Radius.Value, 25f, 50f, 400f, v => { Radius.Value = v; Save(); });
            page.CreateBool("Kill NPCs", Color.white, KillNpcs.Value, v => { KillNpcs.Value = v; Save(); });
            page.CreateFloat("Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v => { Volume.Value = v; Save(); });
            page.CreateFloat("Voice Start (s)", Color.white, VoiceStart.Value, 0.5f, 0f, 120f, v => { VoiceStart.Value = v; Save(); });
            page.CreateFloat("Voice End (s, 0 = end)", Color.white, VoiceEnd.Value, 0.5f, 0f, 120f, v => { VoiceEnd.Value = v; Save(); });
            page.CreateBool("Flip Phone Screen", Color.white, FlipPhone.Value, v => { FlipPhone.Value = v; Save(); });
        }

        static void Save() => _prefs.SaveToFile(false);

        // ── Phone ────────────────────────────────────────────────────────

        static void GetPhone()
        {
            // Getting the phone is blocked only during Typing and Counting; from Off, Ready or
            // Blast it re-shows the phone and returns to Ready.
            if (_stage == Stage.Typing || _stage == Stage.Counting)
            {
                Notify("A launch is already running");
                return;
            }

            // The left hand if it's empty, otherwise the right one if that's free.
            bool leftFree = Player.LeftHand != null && Player.LeftHand.m_CurrentAttachedGO == null;
            bool rightFree = Player.RightHand != null && Player.RightHand.m_CurrentAttachedGO == null;
            // Left if it is free; right only when left is holding something and right is free; if
            // both are holding something, left anyway.
            bool isLeft = leftFree || !rightFree;

            Phone.Show(isLeft);
            NukeLook.Want();   // loads the bomb's look ahead of the launch
            _stage = Stage.Ready;
            _stageStart = Time.time;
            _buttonHeld = true;   // the press that brought out the phone doesn't count
            _nextDraw = 0f;
            Notify($"Phone in your {(isLeft ? "left" : "right")} hand. Press {(isLeft ? "Y" : "B")} to launch");
        }

        static void PutAway()
        {
            Phone.Hide();
            // During Typing or Counting this only hides the phone, and the launch carries on.
            if (_stage == Stage.Ready) _stage = Stage.Off;
        }

        static void Abort()
        {
            if (_stage != Stage.Typing && _stage != Stage.Counting)
            {
                Notify("Nothing to abort");
                return;
            }

            NukeFx.Clear();
            NukeVoice.Stop();
            if (Exfil.Hooked) Exfil.Release(true);   // put you back where you were
            Exfil.Clear();
            Net(() => NukeNet.SendLaunch(true, _gz, 0f, 0f));   // everyone's counter stops too
            // If the phone is still out, it goes back to Ready so another launch can be typed at
            // once.
            _stage = Phone.Out ? Stage.Ready : Stage.Off;
            _nextDraw = 0f;
            Notify("Launch aborted");
        }

        // ── Per-frame ────────────────────────────────────────────────────

        public override void OnUpdate()
        {
            // Voice line first - it keeps playing right through the menu.
            try { NukeVoice.Update(); } catch { }

            if (_timeline)
            {
                // Reports true while counting or while exfil is busy; the first exception turns
                // Timeline ticking off for the rest of the session.
                try { NukeTimeline.Tick(_stage == Stage.Counting || Exfil.Busy); }
                catch (Exception e) { _timeline = false; Log.Warning($"Nuke Timeline support disabled: {e.Message}"); }
            }

            // Keeps ticking while any effect, flight, remote ghost or unsent flight-end is
            // pending, so a final exfil-stop message still goes out after Off, and while an anchor
            // stands, so a replayed one still draws its lines.
            if (_stage == Stage.Off && !NukeFx.Busy && !Exfil.Busy && !NukeRemote.Busy
                && !_sentExfil && !Anchor.Out) return;

            try
            {
                float now = Time.time;
                switch (_stage)
                {
                    case Stage.Ready:
                        if (!Phone.Out) _stage = Stage.Off;   // holstered with the menu, no launch
                        else if (Pressed()) StartTyping();
                        else if (now >= _nextDraw)
                        {
                            _nextDraw = now + 0.25f;
                            // The idle screen redraws four times a second.
                            PhoneScreen.Idle(Phone.Left ? "Y" : "B", now);
                        }
                        break;

                    case Stage.Typing:
                        // Time since typing began; it drives both the script shown and when typing
                        // is done.
                        float t = now - _stageStart;
                        if (now >= _nextDraw)
                        {
                            _nextDraw = now + 0.05f;
                            int shown = PhoneScreen.Typing(t, now);
                            // Redraws come every 0.05 s but clicks need a 0.07 s gap, so in steady
                            // typing a click lands at most every second redraw, 0.1 s apart.
                            if (shown > _typed && now >= _nextClick)
                            {
                                _nextClick = now + 0.07f;
                                Phone.Click(0.25f * Volume.Value);
                            }
                            _typed = shown;
                        }
                        if (PhoneScreen.TypingDone(t)) Launch();
                        break;

                    case Stage.Counting:
                        float left = _impactAt - now;

                        // Ask for the AC-130 late, 14 s before impact.
                        if (Rescue.Value && !_rescueSent && left <= 14f)
                        {
                            _rescueSent = true;
                            if (!Exfil.Begin(_gz, _impactAt, NukeFx.Unit(Radius.Value)))
                                Notify("The AC-130 couldn't come (AC-130 part of the pack is off?) - run!");
                        }

                        NukeFx.Countdown(left);
                        if (Phone.Out && now >= _nextDraw)
                        {
                            _nextDraw = now + 0.1f;
                            PhoneScreen.Countdown(left, Status(out bool good), good, now);
                        }
                        // Detonates on the first frame at or past the deadline; Detonate leaves
                        // Counting, so this runs once.
                        if (left <= 0f) Detonate();
                        break;

                    case Stage.Blast:
                        float since = now - _stageStart;
                        // The finished screen refreshes for 3.5 s after the blast, then the phone
                        // is put away.
                        if (Phone.Out && since < 3.5f && now >= _nextDraw)
                        {
                            _nextDraw = now + 0.15f;
                            PhoneScreen.Done(now);
                        }
                        if (since >= 3.5f && Phone.Out) Phone.Hide();

                        if (!NukeFx.Busy && !Exfil.Busy) _stage = Stage.Off;
                        break;
                }

                // These ticks also run in Off whenever the early return was skipped because
                // something is still busy.
                Phone.Update();
                NukeRemote.Update(Time.deltaTime);
                NukeFx.Update(Time.deltaTime);
                Exfil.Update(Time.deltaTime);

                // Runs after Exfil.Update so the pose sent is this frame's.
                SendExfil(now);
            }
            catch (Exception e) { Error(e); }
        }

        public override void OnFixedUpdate()
        {
            if (!Exfil.Busy) return;
            try { Exfil.FixedStep(Time.fixedDeltaTime); }
            catch (Exception e) { Error(e); }
        }

        // ── Networking ───────────────────────────────────────────────────

        /// <summary>Sends our flight to the other players ten times a second, and tells
        /// them once when it has ended.</summary>
        static void SendExfil(float now)
        {
            if (!_fusion) return;

            // No flight now: a single stop message goes out, and only if active updates were sent
            // before.
            if (!Exfil.State(out var pos, out var rot, out var end))
            {
                if (_sentExfil)
                {
                    _sentExfil = false;
                    Net(() => NukeNet.SendExfil(false, default, Quaternion.identity, default));
                }
                return;
            }
            if (now < _nextNet) return;
            // Updates go out at 10 Hz, well within the remote ghosts' 3 s timeout.
            _nextNet = now + 0.1f;
            _sentExfil = true;
            Net(() => NukeNet.SendExfil(true, pos, rot, end));
        }

        static void Net(Action send)
        {
            if (!_fusion) return;
            // Send failures go through the throttled Error, so a failing network can't flood the
            // log.
            try { send(); } catch (Exception e) { Error(e); }
        }

        /// <summary>
        /// Edge detection on the secondary button of the phone's hand: true only on the frame it
        /// goes from up to down. With _buttonHeld preset, a button already held returns false until
        /// released; the release clears it, and the next press returns true once.
        /// </summary>
        static bool Pressed()
        {
            bool down = false;
            try
            {
                var device = InputDevices.GetDeviceAtXRNode(Phone.Left ? XRNode.LeftHand : XRNode.RightHand);
                // If the controller is invalid or reading fails, down stays false, which also
                // clears _buttonHeld.
                if (device.isValid)
                    device.TryGetFeatureValue(CommonUsages.secondaryButton, out down);
            }
            catch { }

            if (down && _buttonHeld) return false;
            _buttonHeld = down;
            return down;
        }

        // ── Launch → impact ──────────────────────────────────────────────

        static void StartTyping()
        {
            // Fix the detonation point here: the ground under you.
            _gz = GroundUnderYou();

            PhoneScreen.NewScript(_gz, NukeVoice.Length);

            // Voice starts at the same moment the typing on the phone does, so voice and screen line up.
            NukeVoice.Play(Phone.Position);
            _stage = Stage.Typing;
            _stageStart = Time.time;
            _nextDraw = 0f;
            _typed = 0;
        }

        static void Launch()
        {
            // The floor covers values edited outside the menu: a saved Countdown of 3 becomes 15
            // with rescue, or 5 without.
            float countdown = Math.Max(Countdown.Value, Rescue.Value ? 15f : 5f);
            _impactAt = Time.time + countdown;
            _rescueSent = false;
            _stage = Stage.Counting;
            _stageStart = Time.time;
            _nextDraw = 0f;
            NukeFx.Arm(_gz);
            // Incremented before the send, so each launch has its own id.
            LaunchId++;
            // The countdown and radius sent are the clamped values, so remote players count down
            // and blast the same way.
            Net(() => NukeNet.SendLaunch(false, _gz, countdown, Math.Max(Radius.Value, 10f)));

            Phone.Hide();
            Notify($"Nuke inbound - impact in {Mathf.RoundToInt(countdown)} s");
        }

        /// <summary>
        /// Checked in order: rescue off; hooked (the only good state); plane coming, near or not;
        /// otherwise, if the request already went out and no plane is coming, tells the player to
        /// run.
        /// </summary>
        static string Status(out bool good)
        {
            good = false;
            if (!Rescue.Value) return "NO EXFIL - RUN";
            if (Exfil.Hooked) { good = true; return "HOOKED - HANG ON"; }
            if (Exfil.Coming)
            {
                return Exfil.Near ? "HOLD STILL" : "AC-130 INBOUND";
            }
            return _rescueSent ? "NO EXFIL - RUN" : "EXFIL REQUESTED";
        }

        static void Detonate()
        {
            // The stage changes before the effects, so if they throw, the next frame still doesn't
            // detonate again.
            _stage = Stage.Blast;
            _stageStart = Time.time;
            _nextDraw = 0f;

            float r = Math.Max(Radius.Value, 10f);
            NukeFx.Detonate(_gz, r, true);
            Damage(_gz, r);
        }

        // ── The blast kills ──────────────────────────────────────────────

        /// <summary>Kills you (unless hooked to the rope) and the NPCs inside the radius,
        /// hits clones, helicopters and our AC-130, then shoves the bodies outward.</summary>
        internal static void Damage(Vector3 gz, float radius)
        {
            // A player on the rope is spared, and this also applies to remote detonations.
            if (!Exfil.Hooked) KillYouIfInside(gz, radius);
            if (KillNpcs.Value) KillNpcsInside(gz, radius);

            try { TimelineClones.CloneDamage.Blast(gz, radius, 5f); }
            catch (Exception e) { Log.Warning($"Nuke vs clones: {e.Message}"); }

            try { Heli.HeliMod.Blast(gz, radius, 500f); }
            catch (Exception e) { Log.Warning($"Nuke vs helicopters: {e.Message}"); }

            try
            {
                var plane = AC130.Planes.Mine;
                // Our AC-130 is brought down if it is within 1.5 × radius, e.g. within 225 m for a
                // 150 m blast.
                if (plane != null && !plane.Crashing && (plane.Pos - gz).magnitude < radius * 1.5f)
                    plane.StartCrash();
            }
            catch { }

            Push(gz, radius);
        }

        static void KillYouIfInside(Vector3 gz, float radius)
        {
            try
            {
                var rig = Player.RigManager;
                var hp = rig != null ? rig.health : null;
                if (hp == null || Player.Head == null) return;
                // Distance is measured from the head; the damage is 50 × max health, or 50 if the
                // max health is not positive.
                if ((Player.Head.position - gz).magnitude > radius) return;

                float max = hp.max_Health > 0 ? hp.max_Health : 1f;
                hp.TAKEDAMAGE(max * 50f);
            }
            catch (Exception e) { Log.Warning($"Nuke vs you: {e.Message}"); }
        }

        static void KillNpcsInside(Vector3 gz, float radius)
        {
            try
            {
                // Scans every AIBrain in the scene; inactive ones are skipped, and each kill has
                // its own try so one failure doesn't stop the rest.
                var brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();

                for (int i = 0; i < brains.Length; i++)
                {
                    var brain = brains[i];
                    if (brain == null || !brain.gameObject.activeInHierarchy) continue;
                    if ((brain.transform.position - gz).magnitude > radius) continue;

                    try
                    {
                        var master = brain.puppetMaster;
                        if (master != null) master.Kill();
                    }
                    catch { }
                }
            }
            catch (Exception e) { Log.Warning($"Nuke vs NPCs: {e.Message}"); }
        }

        /// <summary>Every nearby body is shoved outward, harder the closer it is.</summary>
        static void Push(Vector3 gz, float radius)
        {
            try
            {
                // A ragdoll is many colliders - shove once per rigidbody, not once per hit.
                var done = new HashSet<nint>();
                // ~4 clears bit 2, which leaves out Unity's built-in Ignore Raycast layer; trigger
                // colliders are ignored.
                var hits = Physics.OverlapSphere(gz, radius, ~4,
                    QueryTriggerInteraction.Ignore);
                // n counts only bodies actually pushed, capping the work at 400 rigidbodies.
                for (int i = 0, n = 0; i < hits.Length && n < 400; i++)
                {
                    var rb = hits[i] != null ? hits[i].attachedRigidbody : null;
                    if (rb == null || rb.isKinematic) continue;
                    // The native pointer identifies the rigidbody across its many colliders.
                    if (!done.Add(rb.Pointer)) continue;

                    Vector3 d = rb.worldCenterOfMass - gz;
                    float dist = d.magnitude;
                    // Outward plus 0.4 upward; a body within 0.1 m of ground zero goes straight
                    // up.
                    Vector3 dir = (dist > 0.1f ? d / dist : Vector3.up) + Vector3.up * 0.4f;
                    // Velocity change falls off with distance: 35 m/s at the center, 20.5 m/s at
                    // half the radius, 6 m/s at the edge. Lerp clamps, so a center of mass just
                    // outside the radius still gets 6.
                    rb.AddForce(dir.normalized * Mathf.Lerp(35f, 6f, dist / radius),
                        ForceMode.VelocityChange);
                    n++;
                }
            }
            catch (Exception e) { Log.Warning($"Nuke push: {e.Message}"); }
        }

        /// <summary>Where the player is standing - the center of pressure, or below the head
        /// if there is none, dropped onto the ground.</summary>
        static Vector3 GroundUnderYou()
        {
            var rig = Player.RigManager;
            var cop = rig != null && rig.physicsRig != null ? rig.physicsRig.centerOfPressure : null;
            // Falls back to 1.6 m below the head, and to the world origin if there is no head
            // either.
            Vector3 feet = cop != null ? cop.position
                         : Player.Head != null ? Player.Head.position - Vector3.up * 1.6f
                         : Vector3.zero;

            // Cast down from just above so being a couple of cm into the ground
            // doesn't miss the floor.
            if (Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out var hit, 50f,
                ~4, QueryTriggerInteraction.Ignore))
                return hit.point;

            // With no floor within 50 m of the cast start (0.5 m above the feet), the feet point
            // itself is used.
            return feet;
        }

        // ── Misc ─────────────────────────────────────────────────────────

        static void ResetAll()
        {
            // Called on level load; it resets every part of the feature.
            Phone.Hide();
            NukeFx.Clear();
            NukeRemote.Clear();
            Exfil.ResetAll();
            _stage = Stage.Off;
        }

        internal static void Notify(string message)
        {
            try
            {
                // If the notification fails, the message still reaches the log.
                Notifier.Send(new Notification
                {
                    Title = "Nuke Phone",
                    Message = message,
                    PopupLength = 2.5f,
                    ShowTitleOnPopup = true,
                    Type = NotificationType.Information,
                });
            }
            catch { Log.Msg(message); }
        }

        static void Error(Exception e)
        {
            // At most one warning every 10 s; errors in between are dropped.
            if (Time.time < _nextError) return;
            _nextError = Time.time + 10f;
            Log.Warning($"Nuke Phone: {e.Message}");
        }
    }
}
