/*
 * Adds dismemberment and broken bones to players in a LabFusion session, and fall-broken bones for
 * the local player even without it. Gunshots, held blades and grab-and-yank tears on other players
 * pick a body part by the nearest limb capsule. Each cut is recorded in a per-player Victim whose
 * Mask holds one bit per lost part, severed through GoreKit and sent over the network. Remote cuts
 * and state messages come in through OnRemoteCut and OnRemoteState and reach the same Apply path.
 * OnUpdate drives the rest: every half second it refreshes players, rebuilds cuts on changed
 * avatars and checks respawns and unconfirmed cuts, and every three seconds it resends the local
 * mask. Broken bones ride on the cut message with the part raised by 32, and a lost or broken leg
 * ragdolls the local player until it works again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using Selvetor;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace PlayerGore
{
    public class PlayerGoreMod : Selvetor.SelvetorModule
    {
        public override string Name => "Player Gore";

        /// <summary>
        /// Per-player record, keyed by network id in _victims and created on demand by VictimOf.
        /// Mask holds bit 1 &lt;&lt; part for every part lost; Cuts holds the pieces actually built
        /// on the current avatar, which can lag behind Mask until Refresh rebuilds them.
        /// </summary>
        private class Victim
        {
            public byte Id;
            public RigManager Rig;
            public bool RigKnown;
            public Avatar Avatar;
            public int Mask;
            public readonly List<(int, TimelineClones.GoreKit.Cut)> Cuts = new();
            /// <summary>
            /// Shot count per part index, compared with the HeadShots or LimbShots setting in
            /// OnGunFired; cleared when the victim is put back or forgotten.
            /// </summary>
            public readonly float[] Hits = new float[11];
            /// <summary>
            /// Time until which KeepPiecesOff keeps telling fresh pieces not to collide with this
            /// rig.
            /// </summary>
            public float IgnoreUntil;
            /// <summary>
            /// Deadline for the victim's game to answer a cut with a state message; 0 means nothing
            /// is pending.
            /// </summary>
            public float ConfirmBy;
            /// <summary>
            /// Set once the missing-confirmation notice was shown for this victim, so it appears at
            /// most once.
            /// </summary>
            public bool ToldOld;
            /// <summary>
            /// When to log where a severed head is; 0 means no report is due.
            /// </summary>
            public float ReportAt;
        }

        /// <summary>
        /// Tear state for one hand: On while a limb is held, Id and Part name it, Streak counts
        /// yanking frames in a row, LastGrip allows grip edge detection, LastBody is the held
        /// player's hips position from the previous frame.
        /// </summary>
        private class Hold
        {
            public bool On;
            /// <summary>
            /// True when the hand held nothing at the moment of grabbing, so a torn piece can be
            /// put into it.
            /// </summary>
            public bool Empty;
            public byte Id;
            public int Part;
            public int Streak;
            public float LastGrip;
            public Vector3 LastBody;
        }

        private static readonly Dictionary<byte, Victim> _victims = new();
        /// <summary>
        /// Other players and their rigs, refilled by NetOthers; searched by blades, tears and the
        /// menu's nearest-player break.
        /// </summary>
        private static readonly List<(byte, RigManager)> _others = new();
        /// <summary>
        /// Always empty; passed to RagdollDrag.Update when ClonesMod has no bodies of its own.
        /// </summary>
        private static readonly List<TimelineClones.CloneBody> _noBodies = new();
        /// <summary>
        /// Seconds between player checks and between state resends; grab reach and grab loss in
        /// metres; minimum blade speed in m/s, also the default tear speed; seconds between blade
        /// cuts.
        /// </summary>
        private const float CheckEvery = 0.5f, StateEvery = 3f, GrabReach = 0.14f, GrabLost = 0.7f, BladeSpeed = 3.5f, BladeCooldown = 0.35f;
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> On, Blades, Tear;
        private static MelonPreferences_Entry<float> HeadShots, LimbShots, TearSpeed;
        private static bool FusionLoaded;
        /// <summary>
        /// Bits 7 to 10: 128 + 256 + 512 + 1024.
        /// </summary>
        private const int LegBits = 1920; // both legs, upper and lower
        /// <summary>
        /// True while a fall-broken leg is still healing, or, with Fusion, while the local player's
        /// Mask has any leg bit set.
        /// </summary>
        private static bool LegOff => MyLegBroken || (FusionLoaded && _victims.TryGetValue(_me, out var v) && (v.Mask & LegBits) != 0);
        /// <summary>
        /// Hit buffer for the gun raycast, made once with room for 16 hits and reused.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> _hits;
        private static float _nextCheck, _nextState, _lastCut;
        private static bool _wasDead, _warned;
        /// <summary>
        /// Guards the one-time preparation on the first level load.
        /// </summary>
        private static bool _prepared;
        private static readonly Hold _left = new(), _right = new();

        /// <summary>
        /// Apply and OnGunFired check this on every call, so no cut happens with the setting off or
        /// without a local rig.
        /// </summary>
        private static bool Ready => FusionLoaded && On.Value
            && TimelineClones.ClonesMod.Gore != null
            && Player.RigManager != null;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("PlayerGore");
            On = _prefs.CreateEntry("On", true, "Gore on Fusion players");
            HeadShots = _prefs.CreateEntry("HeadShots", 2f, "Shots on a head to blow it off");
            LimbShots = _prefs.CreateEntry("LimbShots", 2f, "Shots on an arm or leg to blow it off");
            Blades = _prefs.CreateEntry("Blades", true, "Blades cut limbs and heads off");
            Tear = _prefs.CreateEntry("Tear", true, "Grab a limb and yank it to tear it off");
            TearSpeed = _prefs.CreateEntry("TearSpeed", BladeSpeed, "How fast your hand has to pull (m/s)");
            Hooking.OnPostFireGun += OnGunFired;
            // Each level load drops all gore state, since old rigs and pieces belong to the
            // previous scene. The first load with Fusion also prepares this type and the network
            // types; a failure is only logged, and _prepared stays true so it is not retried.
            Hooking.OnLevelLoaded += _ => { ResetAll(); if (!_prepared && FusionLoaded) { _prepared = true; try { Selvetor.Safe.Prepare(typeof(PlayerGoreMod)); NetPrepare(); } catch (Exception e) { Log.Warning("Couldn't prepare player gore: " + e.Message); } } };
            // Death heals broken bones and marks the player dead, so CheckRespawn restores the
            // limbs after respawning.
            Hooking.OnPlayerDeath += _ => { _wasDead = true; HealMine(); };

            var broken = MelonPreferences.CreateCategory("PlayerGore");
            BreakMine = broken.CreateEntry("BreakMine", true, "Landing hard on an arm or leg breaks it");
            BreakPlayers = broken.CreateEntry("BreakPlayers", true, "Show other Fusion players' broken bones");
            FallBreakSpeed = broken.CreateEntry("FallBreakSpeed", 9f, "How hard you have to land for a bone to break (m/s)");
            HealAfter = broken.CreateEntry("HealAfter", 30f, "Seconds until a broken bone heals");
            BreakChoice = broken.CreateEntry("BreakChoice", "LeftArm", "Which bone the menu breaks");
        }
        private static MelonPreferences_Entry<bool> BreakMine, BreakPlayers;
        private static MelonPreferences_Entry<float> FallBreakSpeed, HealAfter;
        private static MelonPreferences_Entry<string> BreakChoice;

        public override void OnLateInitializeMelon()
        {
            // Fusion counts as present when a melon named LabFusion is registered; a registration
            // failure turns it off again so the rest runs as single-player.
            FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
            {
                try { NetRegister(); }
                catch (Exception e) { FusionLoaded = false; Selvetor.Diagnostics.Report("Player Gore", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message); Log.Warning("Fusion sync unavailable: " + e.Message); }
            }
            var page = Selvetor.IxvaVel.Menu.CreatePage("Player Gore", new Color(0.8f, 0.1f, 0.1f), 0);
            page.CreateBool("Gore On Players", Color.white, On.Value, v => { On.Value = v; Save(); });
            // Shot counts are rounded, so only whole numbers are stored.
            page.CreateFloat("Shots To Blow Head Off", Color.white, HeadShots.Value, 1f, 1f, 20f, v => { HeadShots.Value = Mathf.Round(v); Save(); });
            page.CreateFloat("Shots To Blow Limb Off", Color.white, LimbShots.Value, 1f, 1f, 20f, v => { LimbShots.Value = Mathf.Round(v); Save(); });
            page.CreateBool("Blades Cut Limbs Off", Color.white, Blades.Value, v => { Blades.Value = v; Save(); });
            page.CreateBool("Grab And Yank To Tear Off", Color.white, Tear.Value, v => { Tear.Value = v; Save(); });
            page.CreateFloat("Yank Speed (m/s)", Color.white, TearSpeed.Value, 0.5f, 1.5f, 10f, v => { TearSpeed.Value = v; Save(); });
            // Does nothing without Fusion, since cuts only happen then.
            page.CreateFunction("Put My Limbs Back", Color.white, () => { if (FusionLoaded) { ResetMine(); } });

            var bones = page.CreatePage("Broken Bones", new Color(0.9f, 0.85f, 0.7f));
            bones.CreateBool("Falls Break My Bones", Color.white, BreakMine.Value, v => { BreakMine.Value = v; Save(); });
            bones.CreateBool("Show On Fusion Players", Color.white, BreakPlayers.Value, v => { BreakPlayers.Value = v; Save(); });
            bones.CreateFloat("Break Speed (m/s)", Color.white, FallBreakSpeed.Value, 1f, 3f, 30f, v => { FallBreakSpeed.Value = v; Save(); });
            bones.CreateFloat("Heal After (seconds)", Color.white, HealAfter.Value, 10f, 10f, 600f, v => { HealAfter.Value = v; Save(); });
            bones.CreateEnum("Bone", Color.white, ChosenBone, v => { BreakChoice.Value = v.ToString(); Save(); });
            bones.CreateFunction("Break It On Nearest Player", Color.red, BreakNearestPlayer);
            // Breaks the chosen bone locally and, when online, sends it to the others.
            bones.CreateFunction("Break It On Me", Color.red, () => BreakOnMe(TimelineClones.BrokenBones.PartOf(ChosenBone)));
            bones.CreateFunction("Heal My Bones", Color.green, HealMine);
        }

        private static void Save() => _prefs.SaveToFile(false);

        /// <summary>
        /// An unknown or hand-edited saved name falls back to LeftArm.
        /// </summary>
        private static TimelineClones.BonePart ChosenBone
            => Enum.TryParse<TimelineClones.BonePart>(BreakChoice.Value, out var p) ? p : TimelineClones.BonePart.LeftArm;

        // ----- broken bones ----------------------------------------

        private static bool _down;
        /// <summary>
        /// Next time UpdateLegs checks whether ball locomotion came back while the player is down.
        /// </summary>
        private static float _nextDownCheck;
        /// <summary>
        /// Until this time after going down, the pelvis is put back if it is thrown more than 6 m
        /// from _fellAt.
        /// </summary>
        private static float _fellUntil;
        private static Vector3 _fellAt;
        /// <summary>
        /// Time the fall-broken leg heals; 0 means no leg is broken.
        /// </summary>
        private static float _legBrokenUntil;
        private static bool MyLegBroken => Time.time < _legBrokenUntil;
        /// <summary>
        /// Heal time from the setting, held between 1 s and one hour.
        /// </summary>
        private static float HealSeconds => Mathf.Clamp(HealAfter.Value, 1f, 3600f);

        /// <summary>
        /// Fastest pelvis speed in the current 0.15 s window, when that window ends, and the
        /// earliest time another bone may break.
        /// </summary>
        private static float _peakSpeed, _peakUntil, _nextBreak;
        private static Vector3 _peakVelocity;

        /// <summary>
        /// Detects a hard landing from pelvis speed alone: a peak, then within 0.15 s a drop of at
        /// least FallBreakSpeed that leaves at most half the peak. With the default 9 m/s, 12 then
        /// 2 breaks a bone (drop 10, and 2 ≤ 6); 12 then 7 does not.
        /// </summary>
        private static void CheckFall()
        {
            var rm = Player.RigManager;
            var pelvis = rm != null && rm.physicsRig != null ? rm.physicsRig.m_pelvis : null;
            if (pelvis == null || !BreakMine.Value || rm.activeSeat != null || Time.time < _nextBreak)
            {
                // Clearing the peak here keeps a seat ride or the post-break cooldown from leaving
                // a stale peak behind.
                _peakSpeed = 0f;
                return;
            }
            var rb = pelvis.GetComponent<Rigidbody>();
            if (rb == null) { return; }
            var velocity = rb.velocity;
            var speed = velocity.magnitude;

            // Remember how fast it was going, and where that had to stop.
            if (speed >= _peakSpeed || Time.time > _peakUntil)
            {
                // A rising speed or an expired window starts a new peak; nothing can break on that
                // same step.
                _peakSpeed = speed;
                _peakVelocity = velocity;
                _peakUntil = Time.time + 0.15f;
                return;
            }
            // The stop is sudden: the speed has to fall away, almost to nothing.
            if (_peakSpeed - speed < FallBreakSpeed.Value || speed > _peakSpeed * 0.5f) { return; }
            var direction = _peakVelocity.normalized;
            // Cleared so one landing breaks at most one bone.
            _peakSpeed = 0f;

            var anim = rm.avatar != null ? rm.avatar.animator : null;
            if (anim == null || !anim.isHuman) { return; }

            // The limb that was down the line the motion was heading in.
            int best = -1;
            var past = float.MinValue;
            foreach (var (bone, part) in new[]
            {
                (HumanBodyBones.LeftHand, 4),
                (HumanBodyBones.RightHand, 6),
                (HumanBodyBones.LeftFoot, 8),
                (HumanBodyBones.RightFoot, 10)
            })
            {
                var t = anim.GetBoneTransform(bone);
                if (t == null) { continue; }
                var along = Vector3.Dot(t.position - pelvis.position, direction);
                if (along <= past) { continue; }
                past = along;
                best = part;
            }
            if (best >= 0) { BreakOnMe(best); }
        }

        // A broken bone goes out to the others like a cut, its part raised by 32.
        private static void BreakOnMe(int part)
        {
            // Applied locally first; the network copy carries part + 32 so receivers treat it as a
            // break, not a cut.
            BreakOnMeQuietly(part);
            if (FusionLoaded && NetOnline()) { NetCut(NetLocalId(), part + 32, Vector3.zero); }
        }

        private static void BreakOnMeQuietly(int part)
        {
            var anim = BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.avatar != null
                ? BoneLib.Player.RigManager.avatar.animator : null;
            // A bone already bent is left alone, so repeated messages or landings neither stack
            // nor replay the sound.
            if (anim == null || TimelineClones.BrokenBones.Has(anim, part)) { return; }
            var heal = HealSeconds;
            // The 1.5 s cooldown keeps CheckFall from breaking another bone on the bounce.
            _nextBreak = Time.time + 1.5f;
            var bone = anim.GetBoneTransform(TimelineClones.RagdollDrag.Bones[part]);
            TimelineClones.GoreAudio.Snap(bone != null ? bone.position : anim.transform.position);
            TimelineClones.BrokenBones.Bend(anim, part, heal);
            // Parts from 7 up are leg parts; a broken one keeps LegOff true until it heals, so
            // UpdateLegs puts the player down.
            if (part >= 7) { _legBrokenUntil = Time.time + heal; }
            Log.Msg($"You broke your {TimelineClones.RagdollDrag.Bones[part]}");
        }

        /// <summary>
        /// Bends the bone on another player's avatar when a break arrives; visual only, and skipped
        /// when the setting is off.
        /// </summary>
        private static void ShowOnPlayer(byte id, int part)
        {
            if (!BreakPlayers.Value) { return; }
            var rm = RigOf(id);
            var anim = rm != null && rm.avatar != null ? rm.avatar.animator : null;
            if (anim == null || TimelineClones.BrokenBones.Has(anim, part)) { return; }
            var bone = anim.GetBoneTransform(TimelineClones.RagdollDrag.Bones[part]);
            TimelineClones.GoreAudio.Snap(bone != null ? bone.position : anim.transform.position);
            TimelineClones.BrokenBones.Bend(anim, part, HealSeconds);
        }

        // Break the chosen bone on the nearest other player, and tell everyone.
        private static void BreakNearestPlayer()
        {
            var head = BoneLib.Player.Head;
            if (head == null || !FusionLoaded || !NetOnline()) { return; }
            var part = TimelineClones.BrokenBones.PartOf(ChosenBone);
            // Refills _others now, since a menu press can fall between update checks.
            NetOthers();
            var found = false;
            byte id = 0;
            // Squared distances keep the same order as distances.
            var best = float.MaxValue;
            foreach (var (other, r) in _others)
            {
                if (r == null) { continue; }
                var d = (r.transform.position - head.position).sqrMagnitude;
                if (d >= best) { continue; }
                best = d; id = other; found = true;
            }
            if (!found) { return; }
            // Shown here at once; the message carries the victim's id, and his own game applies it
            // through BreakOnMeQuietly.
            ShowOnPlayer(id, part);
            NetCut(id, part + 32, Vector3.zero);
        }

        // The limbs go back: the leg working again, and the bones.
        private static void HealMine()
        {
            // Clearing the heal time ends a fall-broken leg; a cut leg still keeps LegOff true
            // through the mask.
            _legBrokenUntil = 0f;
            var anim = BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.avatar != null
                ? BoneLib.Player.RigManager.avatar.animator : null;
            if (anim != null) { TimelineClones.BrokenBones.Straighten(anim); }
        }

        // Without a working leg the player goes down; once it works again, he stands up.
        private static void UpdateLegs()
        {
            // With no physics rig there is nothing to ragdoll, so the next rig starts standing.
            var physics = Player.RigManager != null ? Player.RigManager.physicsRig : null;
            if (physics == null) { _down = false; return; }
            if (LegOff)
            {
                // Thrown way off while falling: put it back where it came from.
                if (_down && Time.time < _fellUntil && physics.m_pelvis != null)
                {
                    // Squared, so 6 * 6 stands for 6 m.
                    var drift = physics.m_pelvis.position - _fellAt;
                    if (drift.sqrMagnitude > 6f * 6f)
                    {
                        // Clearing _fellUntil limits the put-back to once per fall.
                        _fellUntil = 0f;
                        Log.Warning("Thrown " + Vector3.Distance(physics.m_pelvis.position, _fellAt).ToString("0.0") + " m while falling: put back");
                        Player.RigManager.Teleport(_fellAt + Vector3.up * 0.5f, true);
                    }
                }

                // Standing again: the ball locomotion was turned back on elsewhere.
                if (_down && Time.time >= _nextDownCheck)
                {
                    _nextDownCheck = Time.time + 1f;
                    // Ball locomotion came back while the leg is still off; clearing _down lets
                    // the code below ragdoll the player again in the same frame.
                    if (physics.ballLocoEnabled) { _down = false; }
                }
                if (_down) { return; }
                _down = true;
                _nextDownCheck = Time.time + 1f;
                _fellAt = physics.m_pelvis != null ? physics.m_pelvis.position : Vector3.zero;
                _fellUntil = Time.time + 3f;
                Log.Msg("Leg off: going down");
                // Ragdolls the body, turns off ball locomotion and shuts down both legs so the
                // player cannot stand.
                physics.RagdollRig();
                physics.DisableBallLoco();
                physics.PhysicalLegs();
                physics.legLf.ShutdownLimb();
                physics.legRt.ShutdownLimb();
                return;
            }
            if (!_down) { return; }
            _down = false;

            // Read before TurnOnRig so they can be moved once the rig is back on.
            var feet = physics.feet != null ? physics.feet.transform : null;
            var knee = physics.knee != null ? physics.knee.transform : null;
            var pelvis = physics.m_pelvis;

            physics.TurnOnRig();
            physics.UnRagdollRig();
            // The leg drivers go back under the pelvis.
            if (pelvis == null) { return; }
            if (knee != null) { knee.SetPositionAndRotation(pelvis.position, pelvis.rotation); }
            if (feet != null) { feet.SetPositionAndRotation(pelvis.position, pelvis.rotation); }
        }

        // ----- sync -----------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NetRegister() => PlayerGoreNet.Register();
        /// <summary>
        /// Each wrapper keeps every reference to PlayerGoreNet and the message types inside its own
        /// non-inlined method, so callers are compiled without those types; the callers check
        /// FusionLoaded first or run from network callbacks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NetPrepare() => Selvetor.Safe.Prepare(typeof(PlayerGoreNet),
            typeof(PlayerGoreCutData), typeof(PlayerGoreCutMessage), typeof(PlayerGoreStateData), typeof(PlayerGoreStateMessage));
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool NetOnline() => PlayerGoreNet.Online;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte NetLocalId() => PlayerGoreNet.LocalId;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NetCut(byte victim, int part, Vector3 v) => PlayerGoreNet.SendCut(victim, part, v);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NetState(int mask, bool reliable) => PlayerGoreNet.SendState(mask, reliable);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static RigManager NetRigOf(byte id) => PlayerGoreNet.RigOf(id);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool NetIdOf(RigManager rig, out byte id) => PlayerGoreNet.IdOf(rig, out id);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NetOthers() => PlayerGoreNet.Others(_others);

        // ----- gameplay --------------------------------------------

        // The falling check runs once per physics step.
        public override void OnFixedUpdate()
        {
            // Caught so a failure does not escape the physics step; Warn logs only the first.
            try { CheckFall(); } catch (Exception e) { Warn(e); }
        }

        public override void OnUpdate()
        {
            // Without Fusion only fall-broken legs need handling.
            if (!FusionLoaded)
            {
                try { UpdateLegs(); }
                catch (Exception e) { Warn(e); }
                return;
            }
            try
            {
                TimelineClones.GoreKit.Tick();
                var online = NetOnline();
                // Going offline makes every victim whole and drops them, since their ids belong to
                // the session.
                if (!online && _victims.Count > 0)
                {
                    foreach (var v in _victims.Values) { PutBack(v); }
                    _victims.Clear();
                }
                // Runs before the online check, so a broken leg still drops the player when
                // offline.
                UpdateLegs();
                if (!online) { return; }
                // Read every frame rather than stored once.
                _me = NetLocalId();
                if (!Ready) { return; }

                // The heavier work, player list, rebuilds, respawn and confirmation checks, runs
                // only every CheckEvery seconds.
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + CheckEvery;
                    NetOthers();
                    Refresh();
                    CheckRespawn();
                    CheckConfirmed();
                }
                // Runs every frame because pieces are re-ignored throughout the 2 s window after
                // each cut.
                KeepPiecesOff();
                // Blades and tears only have targets when other players exist.
                if (_others.Count > 0)
                {
                    TimelineClones.Controls.Sample();
                    CheckHand(_left, Player.LeftHand, TimelineClones.Controls.Left.GripAxis);
                    CheckHand(_right, Player.RightHand, TimelineClones.Controls.Right.GripAxis);
                }
                if (!TimelineClones.ClonesMod.HasBodies)
                {
                    TimelineClones.RagdollDrag.Update(_noBodies);
                }
                // Every StateEvery seconds the local mask is resent unreliably; receivers OR it
                // in, so a missed state is made good. A whole body sends nothing.
                if (Time.time >= _nextState)
                {
                    _nextState = Time.time + StateEvery;
                    if (_victims.TryGetValue(_me, out var mine) && mine.Mask != 0)
                    {
                        NetState(mine.Mask, false);
                    }
                }
            }
            catch (Exception e) { Warn(e); }
        }

        public override void OnLateUpdate()
        {
            // GoreKit needs Fusion, but broken bones also work single-player.
            if (FusionLoaded) { TimelineClones.GoreKit.LateTick(); }
            try { TimelineClones.BrokenBones.LateTick(); }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Local network id, set on every online frame.
        /// </summary>
        private static byte _me;

        /// <summary>
        /// Once _warned is set, later exceptions are dropped without logging.
        /// </summary>
        private static void Warn(Exception e)
        {
            if (_warned) { return; }
            _warned = true;
            Log.Warning("Player gore: " + e.Message);
        }

        /// <summary>
        /// Entry point for cut messages from other players.
        /// </summary>
        internal static void OnRemoteCut(byte victim, int part, Vector3 velocity)
        {
            try
            {
                // Part >= 32 is a bone broken by a fall or a menu press, not a limb cut.
                if (part >= 32)
                {
                    part -= 32;
                    // BreakOnMeQuietly does not send, so a received break is never echoed back.
                    if (victim == _me) { BreakOnMeQuietly(part); }
                    else { ShowOnPlayer(victim, part); }
                    return;
                }
                Apply(victim, part, velocity);
                // A cut on us: send what we've lost, which confirms it to the others.
                if (victim == _me && _victims.TryGetValue(_me, out var mine)) { NetState(mine.Mask, true); }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Entry point for state messages: the owner's whole mask of lost parts.
        /// </summary>
        internal static void OnRemoteState(byte owner, int mask)
        {
            try
            {
                var v = VictimOf(owner);
                // Any state from the owner confirms a pending cut.
                v.ConfirmBy = 0f;
                // Mask 0 means the owner was made whole; otherwise bits are only added, and
                // Refresh builds the missing pieces at its next check.
                if (mask == 0) { PutBack(v); } else { v.Mask |= mask; }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Local cut from a gun, blade or tear: applies it, sends it, and for others starts a 5 s
        /// wait for confirmation. A part already off, itself or through a parent, is ignored, so
        /// repeated hits send nothing.
        /// </summary>
        private static void Take(byte id, int part, Vector3 velocity)
        {
            var v = VictimOf(id);
            if (IsOff(v.Mask, part)) { return; }
            // Times only the first cut of the session, for the log.
            var done = _firstCutTimed ? null : System.Diagnostics.Stopwatch.StartNew();
            Apply(id, part, velocity);
            if (done != null) { _firstCutTimed = true; Log.Msg($"First cut took {done.ElapsedMilliseconds} ms"); }
            NetCut(id, part, velocity);
            // A cut on someone else waits for his game to confirm it.
            if (id != _me) { v.ConfirmBy = Time.time + 5f; }
        }

        /// <summary>
        /// Warns once per victim whose confirmation deadline passed without a state message.
        /// </summary>
        private static void CheckConfirmed()
        {
            foreach (var v in _victims.Values)
            {
                if (v.ConfirmBy <= 0f || Time.time < v.ConfirmBy) { continue; }
                v.ConfirmBy = 0f;
                if (v.ToldOld) { continue; }
                v.ToldOld = true;
                MelonLogger.Instance log = Log;
                log.Warning($"Player {v.Id} didn't confirm a cut: they need the same version of the pack (2.19.0).");
                Notifier.Send(new Notification
                {
                    Title = "Player Gore",
                    Message = "Another player didn't respond. They need IxvaVel 2.19.0 with Player Gore on, or they won't fall on their side.",
                    PopupLength = 7f,
                    ShowTitleOnPopup = true
                });
            }
        }

        // Losing the head kills.
        private static bool _firstCutTimed;
        private static void KillMe()
        {
            var health = Player.RigManager != null ? Player.RigManager.health : null;
            // Already dead: nothing to do.
            if (health == null || health.curr_Health <= 0f) { return; }
            // Twice the maximum health, at least 2, which is more than a full health bar.
            health.TAKEDAMAGE(Mathf.Max(health.max_Health, 1f) * 2f);
        }

        /// <summary>
        /// Returns the record for an id, creating an empty one the first time.
        /// </summary>
        private static Victim VictimOf(byte id)
        {
            if (!_victims.TryGetValue(id, out var v))
            {
                _victims[id] = v = new Victim { Id = id };
            }
            return v;
        }

        /// <summary>
        /// The local rig comes from BoneLib; others are looked up through the network layer.
        /// </summary>
        private static RigManager RigOf(byte id) => id == _me ? Player.RigManager : NetRigOf(id);

        /// <summary>
        /// True when part or any ancestor on the RagdollDrag.Parent chain is in mask, so a part
        /// below a cut one counts as gone too. The loop stops at 0 or below, so index 0 is never
        /// tested.
        /// </summary>
        private static bool IsOff(int mask, int part)
        {
            for (int p = part; p > 0; p = TimelineClones.RagdollDrag.Parent[p])
            {
                if ((mask & (1 << p)) != 0) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Undoes cuts newest first, the reverse of the order they were made, then empties the
        /// list; keepPieces goes through to GoreKit.Undo.
        /// </summary>
        private static void UndoCuts(Victim v, bool keepPieces = false)
        {
            for (int i = v.Cuts.Count - 1; i >= 0; i--)
            {
                TimelineClones.GoreKit.Undo(v.Cuts[i].Item2, keepPieces);
            }
            v.Cuts.Clear();
        }

        // The victim's rig is gone (scene change): none of it exists any more.
        private static void Forget(Victim v)
        {
            // Pieces are not kept, and Mask and rig identity are cleared, so Refresh has nothing
            // to rebuild.
            UndoCuts(v);
            v.Mask = 0; v.RigKnown = false; v.Rig = null; v.Avatar = null;
            Array.Clear(v.Hits, 0, v.Hits.Length);
        }

        /// <summary>
        /// Makes the player whole on the same rig: pieces already lying around stay, but Mask and
        /// shot counts start over.
        /// </summary>
        private static void PutBack(Victim v)
        {
            if (v.Mask != 0) { MelonLogger.Instance log = Log; log.Msg($"Player {v.Id} is whole again"); }
            UndoCuts(v, keepPieces: true);
            v.Mask = 0;
            Array.Clear(v.Hits, 0, v.Hits.Length);
        }

        private static void ResetMine()
        {
            // Nothing to do without a local record or with nothing lost.
            if (!_victims.TryGetValue(_me, out var v) || v.Mask == 0) { return; }
            PutBack(v);
            // Reliable state 0 makes the other games PutBack this player.
            NetState(0, reliable: true);
        }

        /// <summary>
        /// Any check that sees zero health marks death; the first later check with health above
        /// zero restores the limbs.
        /// </summary>
        private static void CheckRespawn()
        {
            var health = Player.RigManager != null ? Player.RigManager.health : null;
            if (health == null) { return; }
            if (health.curr_Health <= 0f)
            {
                _wasDead = true;
                return;
            }
            if (_wasDead)
            {
                _wasDead = false;
                ResetMine();
            }
        }

        // Keeps each victim's cuts on the rig and avatar he has now: a new rig
        // forgets them, a new avatar gets the missing parts built again.
        private static void Refresh()
        {
            foreach (var v in _victims.Values)
            {
                // Nothing lost and no rig known: nothing to keep in step.
                if (v.Mask == 0 && !v.RigKnown) { continue; }
                var rig = RigOf(v.Id);
                if (rig == null)
                {
                    if (v.RigKnown) { Forget(v); }
                    continue;
                }
                // A new rig means the old pieces and mask no longer apply.
                if (v.RigKnown && rig != v.Rig) { Forget(v); }
                v.Rig = rig;
                v.RigKnown = true;
                var avatar = rig.avatar;
                if (avatar == null) { continue; }
                if (avatar != v.Avatar)
                {
                    // Same rig, another avatar: the old colliders went with it.
                    UndoCuts(v);
                    v.Avatar = avatar;
                }
                // Rebuilds each lost part that has no piece yet, quietly and with no throw
                // velocity; starts at 2 since Apply never cuts lower indices.
                for (int p = 2; p < TimelineClones.RagdollDrag.Bones.Length; p++)
                {
                    if ((v.Mask & (1 << p)) != 0 && !HasCut(v, p)) { Build(v, p, Vector3.zero, quiet: true); }
                }
            }
        }

        /// <summary>
        /// True if a piece for this part is built.
        /// </summary>
        private static bool HasCut(Victim v, int part)
        {
            foreach (var (p, _) in v.Cuts) { if (p == part) { return true; } }
            return false;
        }

        // Cuts the part off the victim's avatar; its piece doesn't collide with his rig.
        private static void Build(Victim v, int part, Vector3 velocity, bool quiet)
        {
            // Builds nothing unless the avatar has a humanoid animator; Mask keeps the bit and
            // Refresh tries again.
            var rig = RigOf(v.Id);
            var avatar = rig != null ? rig.avatar : null;
            var anim = avatar != null ? avatar.animator : null;
            if (anim == null || !anim.isHuman) { return; }
            v.Rig = rig; v.RigKnown = true;
            v.Avatar = avatar;
            // The first callback tells Sever which parts already have pieces; the second makes
            // each new piece collider ignore every active collider on the victim's rig.
            var cut = TimelineClones.GoreKit.Sever(avatar, anim, avatar.height, part, velocity,
                !quiet, false, !quiet,
                p =>
                {
                    foreach (var (q, _) in v.Cuts) { if (q == p) { return true; } }
                    return false;
                },
                col =>
                {
                    foreach (var own in rig.GetComponentsInChildren<Collider>(false))
                    {
                        if (own != null) { Physics.IgnoreCollision(col, own, true); }
                    }
                });
            // Sever can return null; the part then stays in Mask without a piece.
            if (cut != null) { v.Cuts.Add((part, cut)); }
        }

        /// <summary>
        /// Shared path for local and remote cuts; parts below 2 or past the bone table are
        /// rejected, as is a part already off.
        /// </summary>
        private static void Apply(byte id, int part, Vector3 velocity)
        {
            if (!Ready || part < 2 || part >= TimelineClones.RagdollDrag.Bones.Length) { return; }
            var v = VictimOf(id);
            if (IsOff(v.Mask, part)) { return; }
            // Set before building, so even a failed build is remembered and retried by Refresh.
            v.Mask |= 1 << part;
            // Losing one's own leg drops the player at once instead of next frame.
            if (id == _me && (v.Mask & LegBits) != 0) { UpdateLegs(); }
            Build(v, part, velocity, quiet: false);
            // Starts the 2 s collision window of KeepPiecesOff.
            v.IgnoreUntil = Time.time + 2f;
            if (part == 2) { v.ReportAt = Time.time + 1f; } // the head
            MelonLogger.Instance log = Log;
            log.Msg($"Player {id}{(id == _me ? " (you)" : "")} lost {TimelineClones.RagdollDrag.Bones[part]}; piece: {(HasPiece(v, part) ? "yes" : "no")}");
            if (id == _me && part == 2) { KillMe(); }
        }

        /// <summary>
        /// True when the built piece for the part has a Gib.
        /// </summary>
        private static bool HasPiece(Victim v, int part)
        {
            foreach (var (p, cut) in v.Cuts)
            {
                if (p == part) { return cut.Gib != null; }
            }
            return false;
        }

        // For two seconds after a cut, the pieces keep being told not to collide
        // with the victim's rig; a head that came off is reported a second later.
        private static void KeepPiecesOff()
        {
            foreach (var v in _victims.Values)
            {
                // The head report fires once, then ReportAt returns to 0.
                if (v.ReportAt > 0f && Time.time >= v.ReportAt)
                {
                    v.ReportAt = 0f;
                    var staying = false;
                    foreach (var (p, cut) in v.Cuts)
                    {
                        if (p == 2)
                        {
                            staying = true;
                            MelonLogger.Instance log = Log;
                            log.Msg($"Player {v.Id}'s head, a second later: {TimelineClones.GoreKit.Describe(cut)}");
                        }
                    }
                    if (!staying) { MelonLogger.Instance log = Log; log.Msg($"Player {v.Id}'s head was already put back a second later"); }
                }
                // Outside the window, or with no pieces, nothing more for this victim.
                if (Time.time >= v.IgnoreUntil || v.Cuts.Count == 0) { continue; }
                var rig = RigOf(v.Id);
                if (rig == null) { continue; }
                // Read once per victim per frame and shared by all his pieces.
                var everyone = rig.GetComponentsInChildren<Collider>(false);
                foreach (var (_, cut) in v.Cuts)
                {
                    TimelineClones.GoreKit.IgnoreWithPiece(cut, everyone);
                }
            }
        }

        /// <summary>
        /// Drops all state tied to the scene: bones, cuts with their pieces, players, holds, and
        /// the dead and down flags.
        /// </summary>
        private static void ResetAll()
        {
            _legBrokenUntil = 0f;
            TimelineClones.BrokenBones.Clear();
            foreach (var v in _victims.Values) { UndoCuts(v); }
            _victims.Clear();
            _others.Clear();
            _left.On = _right.On = false;
            _wasDead = false;
            _down = false;
        }

        // ----- cleaving people --------------------------------

        private static bool Mine(Gun gun)
        {
            // True when either hand is attached to something whose parent Gun is this gun, so only
            // the local player's own shots count.
            foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
            {
                if (hand == null) { continue; }
                var attached = hand.m_CurrentAttachedGO;
                if (attached != null && attached.GetComponentInParent<Gun>() == gun) { return true; }
            }
            return false;
        }

        private static void OnGunFired(Gun gun)
        {
            if (!Ready || gun == null || gun.firePointTransform == null) { return; }
            try
            {
                if (!NetOnline() || !Mine(gun)) { return; }
                var origin = gun.firePointTransform.position;
                var direction = gun.firePointTransform.forward;
                // Made on the first shot.
                _hits ??= new Il2CppStructArray<RaycastHit>(16);
                // Up to 300 m, leaving out layer 2, Unity's Ignore Raycast layer, and trigger
                // colliders; the hits come unsorted, so the nearest is searched below.
                var count = Physics.RaycastNonAlloc(origin, direction, _hits, 300f, ~(1 << 2), QueryTriggerInteraction.Ignore);
                var mine = Player.RigManager;
                var hit = default(RaycastHit);
                var nearest = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    var h = _hits[i];
                    if (h.collider == null || h.distance >= nearest) { continue; }
                    // The gun and the shooter's own rig are skipped so the shot passes through
                    // them.
                    if (h.collider.GetComponentInParent<Gun>() == gun || h.collider.GetComponentInParent<RigManager>() == mine) { continue; }
                    nearest = h.distance;
                    hit = h;
                }
                if (hit.collider == null) { return; }
                var other = hit.collider.GetComponentInParent<RigManager>();
                // Only rigs the network layer maps to a player id can be shot apart.
                if (other == null || !NetIdOf(other, out var id)) { return; }
                var avatar = other.avatar;
                if (avatar == null) { return; }
                var part = PartAt(avatar, hit.point);
                // -1 means the torso, which never comes off.
                if (part < 0) { return; }
                TimelineClones.BloodFx.Hit(hit.point, direction, hit.normal, 1.2f);
                var v = VictimOf(id);
                v.Hits[part]++;
                var limit = part == 2 ? HeadShots.Value : LimbShots.Value;
                // With LimbShots 2, the first arm hit counts 1 and the second reaches 2 and takes
                // the arm; later hits still count, but Take ignores a part already off.
                if (v.Hits[part] >= Mathf.Round(limit))
                {
                    // The velocity handed on is the shot direction times 5 plus 1.5 upward.
                    Take(id, part, direction * 5f + Vector3.up * 1.5f);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        // ----- cleaving --------------------------------

        private static bool Segment(Animator anim, float size, int part, out Vector3 a, out Vector3 b)
        {
            // Gives the axis a..b of a part's capsule, scaled by size; false when a needed bone is
            // missing.
            b = a = Vector3.zero;
            var bone = anim.GetBoneTransform(TimelineClones.RagdollDrag.Bones[part]);
            if (bone == null) { return false; }
            a = bone.position;
            if (part == 2)
            {
                var neck = anim.GetBoneTransform(HumanBodyBones.Neck);
                // The head axis runs outward from the head bone, away from the neck, 0.2 * size
                // long; Vector3.up stands in when the neck is missing or in the same place.
                var up = neck != null ? a - neck.position : Vector3.up;
                b = a + (up.sqrMagnitude > 1e-5f ? up.normalized : Vector3.up) * (0.2f * size);
                return true;
            }
            // Upper arms and thighs end where the next part starts.
            var split = part == 3 || part == 5 || part == 7 || part == 9;
            var end = split
                ? anim.GetBoneTransform(TimelineClones.RagdollDrag.Bones[part + 1])
                : anim.GetBoneTransform(TimelineClones.GoreKit.EndOf[part]);
            if (end == null) { return false; }
            b = end.position;
            if (!split) // an outer part: a stick goes on past it
            {
                var beyond = b;
                // Extended 0.1 * size past the end bone, so the segment reaches beyond it.
                b = beyond + (beyond - a).normalized * (0.1f * size);
            }
            return true;
        }

        // The point of a segment nearest to a point: where a blade, or a hand, is.
        private static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            // Projects p onto the line and clamps the factor to 0..1. With a = 0, b = (2,0,0) and
            // p = (3,1,0) the factor is 1.5, clamped to 1, giving b. A segment under 0.001 m long
            // returns a.
            var delta = b - a;
            var length = delta.sqrMagnitude;
            return length < 1e-6f ? a : a + delta * Mathf.Clamp01(Vector3.Dot(p - a, delta) / length);
        }

        /// <summary>
        /// Scale against a 1.76 m avatar: 1.76 gives 1, 3.52 gives 2; held between 0.3 and 4.
        /// </summary>
        private static float SizeOf(Avatar avatar) => Mathf.Clamp(avatar.height / 1.76f, 0.3f, 4f);

        // The part a point is on; -1 where the torso is nearer than any part.
        private static int PartAt(Avatar avatar, Vector3 point)
        {
            // Distances are to each capsule's surface, axis distance minus Radius[p] * size, so a
            // thick part wins over a thin one at equal axis distance.
            var anim = avatar.animator;
            if (anim == null || !anim.isHuman) { return -1; }
            var size = SizeOf(avatar);
            var nearest = float.MaxValue;
            var best = -1;
            for (int p = 2; p < TimelineClones.RagdollDrag.Bones.Length; p++)
            {
                if (!Segment(anim, size, p, out var a, out var b)) { continue; }
                var d = Vector3.Distance(point, OnSegment(point, a, b)) - TimelineClones.GoreKit.Radius[p] * size;
                if (d < nearest) { nearest = d; best = p; }
            }
            var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
            var chest = anim.GetBoneTransform(HumanBodyBones.UpperChest) ?? anim.GetBoneTransform(HumanBodyBones.Chest);
            var neck = anim.GetBoneTransform(HumanBodyBones.Neck);
            // The torso is two capsules, hips to chest with 0.14 * size and chest to neck with
            // 0.13 * size; a point nearer either than every part is a torso hit.
            if (hips != null && chest != null && Vector3.Distance(point, OnSegment(point, hips.position, chest.position)) - 0.14f * size < nearest) { return -1; }
            if (chest != null && neck != null && Vector3.Distance(point, OnSegment(point, chest.position, neck.position)) - 0.13f * size < nearest) { return -1; }
            return best;
        }

        /// <summary>
        /// Runs per hand each frame while others exist; LastGrip is saved last so the next frame
        /// can see the grip cross a threshold.
        /// </summary>
        private static void CheckHand(Hold h, Hand hand, float grip)
        {
            if (hand == null) { return; }
            var held = hand.m_CurrentAttachedGO;
            var palm = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;
            if (held != null && Blades.Value)
            {
                // The blade is the rigidbody above what is held.
                var body = held.GetComponentInParent<Rigidbody>();
                if (body != null && TimelineClones.CloneBody.IsBlade(body)) { CheckBlade(body, palm); }
            }
            if (Tear.Value) { CheckTear(h, hand, grip, palm, held); }
            h.LastGrip = grip;
        }

        // A held blade swung fast enough through another player's part cuts it off.
        private static void CheckBlade(Rigidbody blade, Vector3 palm)
        {
            // At most one blade cut every BladeCooldown seconds across both hands.
            if (Time.time < _lastCut + BladeCooldown) { return; }
            var colliders = TimelineClones.CloneMelee.WeaponColliders(blade);
            foreach (var (id, rig) in _others)
            {
                var avatar = rig != null ? rig.avatar : null;
                var anim = avatar != null ? avatar.animator : null;
                if (anim == null || !anim.isHuman) { continue; }
                var mask = VictimOf(id).Mask;
                var size = SizeOf(avatar);
                var nearest = float.MaxValue;
                var part = -1;
                var at = palm;
                for (int p = 2; p < TimelineClones.RagdollDrag.Bones.Length; p++)
                {
                    if (IsOff(mask, p) || !Segment(anim, size, p, out var a, out var b)) { continue; }
                    // A blade reaches a part when within its radius plus 3 cm.
                    var reach = TimelineClones.GoreKit.Radius[p] * size + 0.03f;
                    // Parts more than 1.5 m from the hand are skipped before the costlier collider
                    // tests.
                    if ((OnSegment(palm, a, b) - palm).sqrMagnitude > 1.5f * 1.5f) { continue; }
                    foreach (var (col, convex) in colliders)
                    {
                        if (col == null || !col.enabled) { continue; }
                        // Two steps find a near pair: the collider point nearest the segment
                        // middle, then the collider point nearest that point's projection on the
                        // segment.
                        var point = TimelineClones.CloneMelee.Closest(col, convex, (a + b) * 0.5f);
                        point = TimelineClones.CloneMelee.Closest(col, convex, OnSegment(point, a, b));
                        var d = Vector3.Distance(point, OnSegment(point, a, b));
                        if (d > reach || d >= nearest) { continue; }
                        nearest = d;
                        part = p;
                        at = point;
                    }
                }
                if (part < 0) { continue; }
                var velocity = blade.GetPointVelocity(at);
                // Measured at the contact point, not the body's centre, so a fast tip counts. Too
                // slow: this player is skipped and the next one tried.
                if (velocity.sqrMagnitude < BladeSpeed * BladeSpeed) { continue; }
                _lastCut = Time.time;
                TimelineClones.BloodFx.Hit(at, velocity, -velocity.normalized, 1.2f);
                // One cut per call: the method returns after it.
                Take(id, part, velocity * 0.4f + Vector3.up);
                return;
            }
        }

        // A squeeze takes hold of the nearest part; pulling it away from the body fast enough tears it off.
        private static void CheckTear(Hold h, Hand hand, float grip, Vector3 palm, GameObject held)
        {
            if (!h.On)
            {
                // Grabbing starts only on the frame grip rises past 0.6, so holding a squeeze does
                // not grab again.
                if (grip <= 0.6f || h.LastGrip > 0.6f) { return; }
                // A hand holding a non-player object cannot grab a limb; holding part of a rig is
                // allowed.
                if (held != null && held.GetComponentInParent<RigManager>() == null) { return; }
                FindLimb(h, palm);
                h.Empty = held == null;
                return;
            }
            var rig = NetRigOf(h.Id);
            var avatar = rig != null ? rig.avatar : null;
            var anim = avatar != null ? avatar.animator : null;
            // Releases below 0.35 grip, under the 0.6 needed to grab, so an eased grip keeps hold;
            // also when the avatar is gone, the part is off or its segment fails.
            if (grip < 0.35f || anim == null || IsOff(VictimOf(h.Id).Mask, h.Part) || !Segment(anim, SizeOf(avatar), h.Part, out var a, out var b))
            {
                h.On = false;
                return;
            }
            var onLimb = OnSegment(palm, a, b);
            // More than GrabLost (0.7 m) from the limb axis counts as letting go.
            if ((palm - onLimb).sqrMagnitude > GrabLost * GrabLost)
            {
                h.On = false;
                return;
            }
            var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
            var body = hips != null ? hips.position : a;
            // Hips velocity from the move since last frame; the pull is the hand's velocity
            // relative to it, so moving together does not tear.
            var bodyVelocity = Time.deltaTime > 0f ? (body - h.LastBody) / Time.deltaTime : Vector3.zero;
            h.LastBody = body;
            var pull = (hand.rb != null ? hand.rb.velocity : Vector3.zero) - bodyVelocity;
            // A yank needs pull speed of at least TearSpeed, the body under 10 m/s, and the pull
            // pointing away from the hips along palm minus body.
            var yanking = pull.sqrMagnitude >= TearSpeed.Value * TearSpeed.Value && bodyVelocity.sqrMagnitude < 100f && Vector3.Dot(pull, palm - body) > 0f;
            h.Streak = yanking ? h.Streak + 1 : 0;
            // Three yanking frames in a row are needed; any frame without one resets the streak.
            if (h.Streak < 3) { return; }
            h.On = false;
            var id = h.Id;
            var part = h.Part;
            Take(id, part, pull * 0.5f);
            // Only an empty hand gets the torn piece put into it.
            if (!h.Empty) { return; }
            foreach (var (p, cut) in VictimOf(id).Cuts)
            {
                if (p == part && cut.Gib != null && cut.Gib.Rb != null)
                {
                    TimelineClones.RagdollDrag.GiveToHand(hand, cut.Gib.Rb);
                }
            }
        }

        /// <summary>
        /// Grabs the nearest part surface of any other player within GrabReach (0.14 m) of the
        /// palm, skipping parts already off; h.On stays false if none is close.
        /// </summary>
        private static void FindLimb(Hold h, Vector3 palm)
        {
            var nearest = float.MaxValue;
            foreach (var (id, rig) in _others)
            {
                var avatar = rig != null ? rig.avatar : null;
                var anim = avatar != null ? avatar.animator : null;
                if (anim == null || !anim.isHuman) { continue; }
                var mask = VictimOf(id).Mask;
                var size = SizeOf(avatar);
                for (int p = 2; p < TimelineClones.RagdollDrag.Bones.Length; p++)
                {
                    if (IsOff(mask, p) || !Segment(anim, size, p, out var a, out var b)) { continue; }
                    var d = Vector3.Distance(palm, OnSegment(palm, a, b)) - TimelineClones.GoreKit.Radius[p] * size;
                    if (d > GrabReach || d >= nearest) { continue; }
                    nearest = d;
                    h.On = true;
                    h.Id = id;
                    h.Part = p;
                    h.Streak = 0;
                    var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
                    // Seeds the body position so the first held frame measures body velocity from
                    // the grab.
                    h.LastBody = hips != null ? hips.position : a;
                }
            }
        }
    }
}
