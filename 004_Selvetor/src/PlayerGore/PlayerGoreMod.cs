/*
 * Adds dismemberment and broken bones to the local player and to other networked players, using
 * the TimelineClones gore, bone and ragdoll helpers. Each player has a Victim record keyed by
 * network id, holding a bitmask of severed parts, the live cut objects, per-part hit counts and
 * timers. Cuts come from gunshots, held blades, grabbing and yanking a limb, or clone attacks.
 * Each of these goes through Take, which applies the cut locally and sends it on, while
 * OnRemoteCut, OnRemoteState and OnRemotePiece apply what other clients send. OnUpdate drives
 * everything each frame and runs the heavier scans every half second; when LabFusion is absent or
 * offline it falls back to a local-only path. Part indices from 2 up are the head and limb
 * segments, and a network part of 32 or more carries a broken bone instead of a cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using Selvetor;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace PlayerGore
{
    /// <summary>
    /// Every member is static, so all state is shared across the module and lasts until ResetAll,
    /// run on each level load, clears it.
    /// </summary>
    public class PlayerGoreMod : SelvetorModule
    {
        public override string Name => "Player Gore";

        /// <summary>
        /// One record per network id. VictimOf creates it on demand, and it stays until ResetAll or
        /// leaving a session clears the dictionary. Forget and PutBack reset its contents without
        /// removing it.
        /// </summary>
        private class Victim
        {
            public byte Id;
            /// <summary>
            /// RigKnown marks that Rig was set by Build or Refresh, so Refresh can tell a rig that
            /// vanished or changed from one it has never seen.
            /// </summary>
            public RigManager Rig;
            public bool RigKnown;
            public Avatar Avatar;

            /// <summary>
            /// Which parts have been cut off, one bit per part.
            /// </summary>
            public int Mask;

            /// <summary>
            /// Live cuts on the current avatar, each paired with its part index. HasCut and
            /// HasPiece search this list linearly, and UndoCuts reverts the cuts newest first.
            /// </summary>
            public readonly List<(int, TimelineClones.GoreKit.Cut)> Cuts = new();
            /// <summary>
            /// Shot counts per part index, compared against the HeadShots or LimbShots setting.
            /// They are cleared only when the victim is forgotten or put back, so hits add up over
            /// any length of time.
            /// </summary>
            public readonly float[] Hits = new float[11];
            /// <summary>
            /// Until this time, KeepPiecesOff makes the victim's colliders ignore every piece each
            /// frame. Apply sets it two seconds after each cut.
            /// </summary>
            public float IgnoreUntil;
            /// <summary>
            /// Deadline for the victim to echo a cut back with a state message, or zero when
            /// nothing is awaited. Take sets it five seconds ahead for other players, and
            /// OnRemoteState clears it.
            /// </summary>
            public float ConfirmBy;
            /// <summary>
            /// Set after the first missed confirmation, so the warning and popup appear only once
            /// per victim.
            /// </summary>
            public bool ToldOld;
            /// <summary>
            /// When nonzero, the time at which KeepPiecesOff logs what became of a severed head.
            /// Apply sets it one second after a head cut.
            /// </summary>
            public float ReportAt;
        }

        /// <summary>
        /// Victims by network id, including the local player under _me.
        /// </summary>
        private static readonly Dictionary<byte, Victim> _victims = new();
        /// <summary>
        /// Other players' ids and rigs, refilled in place by NetOthers. The blade, tear, snap and
        /// nearest-player searches all iterate it.
        /// </summary>
        private static readonly List<(byte, RigManager)> _others = new();
        /// <summary>
        /// Local player's network id, refreshed every online frame from NetLocalId and zero until
        /// then. The offline path therefore files your own cuts under the last value seen.
        /// </summary>
        private static byte _me;

        /// <summary>
        /// Grab state for each hand, passed to CheckHand together with that hand's grip axis.
        /// </summary>
        private static readonly Hold _left = new();
        private static readonly Hold _right = new();

        /// <summary>
        /// Per-hand state for two gestures that run independently on the same grip value: a tear
        /// grab (On through LastBody) and a twist-to-snap grab (the Snap fields and Turns).
        /// </summary>
        private class Hold
        {
            /// <summary>
            /// True while the hand is latched onto part Part of player Id for tearing.
            /// </summary>
            public bool On;
            public byte Id;
            public int Part;
            /// <summary>
            /// Whether the hand held nothing when the grab began; if so, the torn piece is put into
            /// that hand.
            /// </summary>
            public bool Empty;
            /// <summary>
            /// Consecutive frames of qualifying pull; a tear needs three in a row.
            /// </summary>
            public int Streak;
            /// <summary>
            /// Grip from the previous frame, used to catch the frame on which grip rises past 0.6.
            /// </summary>
            public float LastGrip;
            /// <summary>
            /// Hips position from the previous frame. It is differenced to get the body's velocity,
            /// so only pull relative to the body counts.
            /// </summary>
            public Vector3 LastBody;

            // Twist a grabbed limb hard to break its bone.
            public bool SnapOn;
            /// <summary>
            /// Whether grip was above 0.6 on the previous frame. It is tracked apart from LastGrip
            /// so the snap gesture finds its own press edge.
            /// </summary>
            public bool SnapPressed;
            public byte SnapId;
            public int SnapPart;
            /// <summary>
            /// Hand rotations in rig space with their times, trimmed to the last SnapWindow
            /// seconds; the oldest is compared with the newest.
            /// </summary>
            public readonly List<(float, Quaternion)> Turns = new();
        }

        /// <summary>
        /// To start a snap grab, the palm must be within SnapReach metres of a limb's axis, scaled
        /// by avatar size. A twist of SnapDegrees within SnapWindow seconds then breaks the bone.
        /// </summary>
        private const float SnapReach = 0.15f;
        private const float SnapDegrees = 55f;
        private const float SnapWindow = 0.2f;

        #region Falling

        /// <summary>
        /// Time until which your leg counts as broken. While it lasts, LegOff stays true and
        /// UpdateLegs keeps you down.
        /// </summary>
        private static float _legBrokenUntil;
        /// <summary>
        /// _peakSpeed and _peakVelocity hold the fastest pelvis motion in the current window.
        /// _peakUntil ends that window 0.15 s after the last new peak, and _nextBreak blocks
        /// another fall break for 1.5 s after one.
        /// </summary>
        private static float _peakSpeed, _peakUntil, _nextBreak;
        private static Vector3 _peakVelocity;

        private static bool MyLegBroken => Time.time < _legBrokenUntil;

        /// <summary>
        /// Heal time from settings, clamped so that bones stay bent for between 1 and 3600 seconds
        /// whatever value is saved.
        /// </summary>
        private static float HealSeconds => Mathf.Clamp(HealAfter.Value, 1f, 3600f);

        /// <summary>
        /// Next time SyncPieces may send, paced at 15 sends per second.
        /// </summary>
        private static float _nextPiece;
        /// <summary>
        /// Pieces this client is broadcasting, keyed by victim id &lt;&lt; 8 | part. Each maps to
        /// the time sending stops, two seconds after the piece was last held.
        /// </summary>
        private static readonly Dictionary<int, float> _sending = new();

        /// <summary>
        /// Pieces following another client's updates, under the same key. Each holds the time of
        /// the last update and whether that update arrived free rather than held.
        /// </summary>
        private static readonly Dictionary<int, (float when, bool free)> _following = new();

        /// <summary>
        /// Menu's bone choice parsed from its saved string; a value that doesn't parse falls back
        /// to LeftArm.
        /// </summary>
        private static TimelineClones.BonePart ChosenBone =>
            !System.Enum.TryParse(BreakChoice.Value, out TimelineClones.BonePart bone) ? TimelineClones.BonePart.LeftArm : bone;

        /// <summary>
        /// Detects a hard landing from the pelvis speed and breaks the limb that led the fall. Any
        /// faster sample, or any sample after the window expires, becomes the new peak. An impact
        /// needs the speed to drop by at least FallBreakSpeed, and to half the peak or less, within
        /// that window. For example, a peak of 12 m/s falling to 2 m/s drops by 10, above the
        /// default 9, and 2 is under 6, so a bone breaks.
        /// </summary>
        private static void CheckFall()
        {
            var rig = BoneLib.Player.RigManager;
            var pelvis = rig != null && rig.physicsRig != null ? rig.physicsRig.m_pelvis : null;
            // Zeroing the peak while disabled, seated or cooling down keeps a stale peak from
            // firing once checks resume.
            if (pelvis == null || !BreakMine.Value || rig.activeSeat != null || Time.time < _nextBreak)
            {
                _peakSpeed = 0;
                return;
            }

            var body = pelvis.GetComponent<Rigidbody>();
            if (body == null) return;
            var v = body.velocity;
            var speed = v.magnitude;
            if (speed >= _peakSpeed || Time.time > _peakUntil)
            {
                _peakSpeed = speed;
                _peakVelocity = v;
                _peakUntil = Time.time + 0.15f;
                return;
            }

            if (_peakSpeed - speed < FallBreakSpeed.Value)
            {
                return;
            }

            // Lost more than half its speed within a moment: hit something.
            if (speed > _peakSpeed * 0.5f) return;
            // The fall direction comes from the peak velocity, not the current one, which the
            // impact has already slowed.
            var dir = _peakVelocity.normalized;
            _peakSpeed = 0;

            var anim = rig.avatar != null ? rig.avatar.animator : null;
            if (anim == null || !anim.isHuman) return;
            // Picks the hand or foot lying furthest from the pelvis along the fall direction. The
            // paired numbers are their part indices: 4 left hand, 6 right hand, 8 left foot, 10
            // right foot.
            int best = -1;
            var bestScore = float.MinValue;
            (HumanBodyBones, int)[] arms =
            {
                (HumanBodyBones.LeftHand, 4),
                (HumanBodyBones.RightHand, 6),
                (HumanBodyBones.LeftFoot, 8),
                (HumanBodyBones.RightFoot, 10),
            };
            foreach (var (b, p) in arms)
            {
                var t = anim.GetBoneTransform(b);
                if (t == null) continue;
                var score = Vector3.Dot(t.position - pelvis.position, dir);
                if (score > bestScore) { bestScore = score; best = p; }
            }

            // best stays -1 only if the avatar has none of the four bones.
            if (best >= 0) BreakOnMe(best);
        }

        /// <summary>
        /// Breaks a bone locally and, when online, tells the others. The part is offset by 32 so
        /// receivers treat it as a break rather than a cut.
        /// </summary>
        private static void BreakOnMe(int part)
        {
            BreakOnMeQuietly(part);
            if (FusionLoaded && NetOnline()) NetCut(NetLocalId(), part + 32, Vector3.zero);
        }

        /// <summary>
        /// Applies a break without sending it. BreakOnMe uses it, and so do breaks on you received
        /// from the network. It does nothing if that bone is already broken. Indices 7 and up are
        /// leg parts, which also start the broken-leg timer that keeps you down.
        /// </summary>
        private static void BreakOnMeQuietly(int part)
        {
            var anim = BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.avatar != null ? BoneLib.Player.RigManager.avatar.animator : null;
            if (anim == null || TimelineClones.BrokenBones.Has(anim, part)) return;
            // Every break, including received ones, restarts the 1.5 s cooldown that CheckFall
            // respects.
            _nextBreak = Time.time + 1.5f;
            var bone = anim.GetBoneTransform(TimelineClones.RagdollDrag.Bones[part]);
            TimelineClones.GoreAudio.Snap(bone != null ? bone.position : anim.transform.position);
            TimelineClones.BrokenBones.Bend(BoneLib.Player.RigManager.avatar, part, HealSeconds, 0,
                TimelineClones.BrokenBones.IgnoreAll(BoneLib.Player.RigManager));
            if (part >= 7) _legBrokenUntil = Time.time + HealSeconds;
            Log.Msg($"You broke your {TimelineClones.RagdollDrag.Bones[part]}");
        }

        /// <summary>
        /// Shows a break on another player's avatar when BreakPlayers is on. It changes only this
        /// client's view and sends nothing.
        /// </summary>
        private static void ShowOnPlayer(byte id, int part)
        {
            if (!BreakPlayers.Value) return;
            var rig = RigOf(id);
            var anim = rig != null && rig.avatar != null ? rig.avatar.animator : null;
            if (anim == null || TimelineClones.BrokenBones.Has(anim, part)) return;
            var bone = anim.GetBoneTransform(TimelineClones.RagdollDrag.Bones[part]);
            TimelineClones.GoreAudio.Snap(bone != null ? bone.position : anim.transform.position);
            TimelineClones.BrokenBones.Bend(rig.avatar, part, HealSeconds, 0, TimelineClones.BrokenBones.IgnoreAll(rig));
        }

        /// <summary>
        /// Menu action that breaks the chosen bone on the other player whose rig is closest to your
        /// head, by squared distance. The break is shown here and sent on. It does nothing offline
        /// or when no other player is found.
        /// </summary>
        private static void BreakNearestPlayer()
        {
            var head = BoneLib.Player.Head;
            if (head == null || !FusionLoaded || !NetOnline()) return;
            var part = TimelineClones.BrokenBones.PartOf(ChosenBone);
            // Refreshes _others first, because otherwise the list is only updated on the
            // half-second check.
            NetOthers();
            var found = false;
            byte nearest = 0;
            var best = float.MaxValue;
            foreach (var (id, rig) in _others)
            {
                if (rig == null) continue;
                var d = (rig.transform.position - head.position).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                nearest = id;
                found = true;
            }

            if (!found) return;
            ShowOnPlayer(nearest, part);
            NetCut(nearest, part + 32, Vector3.zero);
        }

        /// <summary>
        /// _down marks that your rig has been ragdolled for a lost or broken leg. _fellAt and
        /// _fellUntil remember where the fall began and how long a fling away from that point is
        /// undone.
        /// </summary>
        private static bool _down;
        private static float _nextDownCheck;
        private static float _fellUntil;
        private static Vector3 _fellAt;

        /// <summary>
        /// True while a leg is broken or, with Fusion, while any leg bit of your own mask is set.
        /// </summary>
        private static bool LegOff => MyLegBroken ||
            FusionLoaded && _victims.TryGetValue(_me, out var v) && (v.Mask & LegBits) != 0;
        /// <summary>
        /// Bits 7 to 10 are the leg part indices; 8 and 10 are the feet.
        /// </summary>
        private const int LegBits = (1 << 7) | (1 << 8) | (1 << 9) | (1 << 10);

        /// <summary>
        /// Puts your own limbs back once the clone mod's regrow option is on and RegrowSeconds (at
        /// least one) have passed since your last cut. Each new cut updates _myCutAt, so it
        /// restarts the wait.
        /// </summary>
        private static void Regrow()
        {
            if (TimelineClones.ClonesMod.RegrowLimbs == null || !TimelineClones.ClonesMod.RegrowLimbs.Value || !_victims.TryGetValue(_me, out var from) || from.Mask == 0) return;
            if (Time.time - _myCutAt < Mathf.Max(TimelineClones.ClonesMod.RegrowSeconds.Value, 1f)) return;
            Log.Msg("Your limbs grew back");
            ResetMine();
        }

        /// <summary>
        /// Keeps your rig ragdolled with dead legs while LegOff holds, and stands it back up once
        /// LegOff clears. It runs each frame and is also called straight from Apply when a leg is
        /// cut, so the fall starts on that same frame.
        /// </summary>
        private static void UpdateLegs()
        {
            var rig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null;
            if (rig == null)
            {
                _down = false;
                return;
            }

            if (LegOff)
            {
                // Flung far while going down: put back where the fall began.
                if (_down && Time.time < _fellUntil && rig.m_pelvis != null && (rig.m_pelvis.position - _fellAt).sqrMagnitude > 36f)
                {
                    _fellUntil = 0;
                    Log.Warning(
                        $"Thrown {Vector3.Distance(rig.m_pelvis.position, _fellAt):0.0} m while falling: put back");
                    BoneLib.Player.RigManager.Teleport(_fellAt + Vector3.up * 0.5f, true);
                }

                // Once a second, if ball locomotion has been turned back on, _down is cleared so
                // the setup below runs again and ragdolls the rig anew.
                if (_down && Time.time >= _nextDownCheck)
                {
                    _nextDownCheck = Time.time + 1f;
                    if (rig.ballLocoEnabled) _down = false;
                }

                if (_down) return;
                // Ragdoll the rig, drop ball locomotion and switch to physical legs, then shut
                // down both leg limbs.
                _down = true;
                _nextDownCheck = Time.time + 1f;
                _fellAt = rig.m_pelvis != null ? rig.m_pelvis.position : Vector3.zero;
                _fellUntil = Time.time + 3f;
                Log.Msg("Leg off: going down");
                rig.RagdollRig();
                rig.DisableBallLoco();
                rig.PhysicalLegs();
                rig.legLf.ShutdownLimb();
                rig.legRt.ShutdownLimb();
                return;
            }

            // Leaving the down state: the rig is turned on and un-ragdolled, then the knee and
            // feet are moved to the pelvis so they start under the body.
            if (_down)
            {
                _down = false;
                var feet = rig.feet != null ? rig.feet.transform : null;
                var knee = rig.knee != null ? rig.knee.transform : null;
                var pelvis = rig.m_pelvis;
                rig.TurnOnRig();
                rig.UnRagdollRig();
                if (pelvis == null) return;
                if (knee != null) knee.SetPositionAndRotation(pelvis.position, pelvis.rotation);
                if (feet != null) feet.SetPositionAndRotation(pelvis.position, pelvis.rotation);
            }
        }

        #endregion

        #region Cuts

        /// <summary>
        /// Handles a cut sent by another client. Parts of 32 and up are broken bones. Otherwise the
        /// cut is applied, and if it hit you, your full mask is sent back reliably, which clears
        /// the sender's ConfirmBy. Errors are reported once through Warn.
        /// </summary>
        internal static void OnRemoteCut(byte victim, int part, Vector3 velocity)
        {
            try
            {
                // Parts from 32 up are broken bones, not cuts.
                if (part >= 32)
                {
                    part -= 32;
                    if (victim == _me) BreakOnMeQuietly(part);
                    else ShowOnPlayer(victim, part);
                    return;
                }

                Apply(victim, part, velocity);
                if (victim == _me && _victims.TryGetValue(_me, out var v)) NetState(v.Mask, true);
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>
        /// Handles a player's report of their own mask. A mask of zero means they are whole again,
        /// so their cuts are undone with loose pieces kept. Any other mask only adds bits, and
        /// Refresh later builds each missing piece. Either way the pending confirmation is cleared.
        /// </summary>
        internal static void OnRemoteState(byte owner, int mask)
        {
            try
            {
                var v = VictimOf(owner);
                v.ConfirmBy = 0;
                if (mask == 0) PutBack(v);
                else v.Mask |= mask;
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>
        /// Entry point for every cut caused on this client. It skips parts already off, applies the
        /// cut, times the very first cut, and sends it when online. For other players it then
        /// starts a five-second wait for their confirmation.
        /// </summary>
        private static void Take(byte id, int part, Vector3 velocity)
        {
            var v = VictimOf(id);
            if (IsOff(v.Mask, part)) return;
            // Time the first cut once.
            var look = _firstCutTimed ? null : System.Diagnostics.Stopwatch.StartNew();
            Apply(id, part, velocity);
            if (look != null)
            {
                _firstCutTimed = true;
                Log.Msg($"First cut took {look.ElapsedMilliseconds} ms");
            }

            if (FusionLoaded && NetOnline()) NetCut(id, part, velocity);
            if (id != _me) v.ConfirmBy = Time.time + 5f;
        }
        private static bool _firstCutTimed;

        /// <summary>
        /// Your own rig comes from BoneLib and anyone else's from the network layer, so other ids
        /// need Fusion.
        /// </summary>
        private static RigManager RigOf(byte id) => id == _me ? BoneLib.Player.RigManager : NetRigOf(id);

        /// <summary>
        /// Gets or creates the record for an id, so callers can always write to the result.
        /// </summary>
        private static Victim VictimOf(byte id)
        {
            if (!_victims.TryGetValue(id, out var v)) _victims[id] = v = new Victim { Id = id };
            return v;
        }

        /// <summary>
        /// True if the part or any ancestor is already severed. It walks up the Parent table from
        /// the part until the index reaches zero or below. For example, with a mask of 1 &lt;&lt; 3
        /// and Parent mapping 4 to 3, part 4 counts as off.
        /// </summary>
        private static bool IsOff(int mask, int part)
        {
            for (var b = part; b > 0;)
            {
                if ((mask & (1 << b)) != 0) return true;
                b = TimelineClones.RagdollDrag.Parent[b];
            }

            return false;
        }

        /// <summary>
        /// Every half second, reconciles each victim with their current rig and avatar. If the rig
        /// disappeared or was replaced, the victim is wiped through Forget. If only the avatar
        /// changed, the cuts are undone but the mask is kept, so the loop below severs the same
        /// parts again on the new body.
        /// </summary>
        private static void Refresh()
        {
            foreach (var v in _victims.Values)
            {
                // Victims with nothing cut and no rig ever seen are left alone.
                if (v.Mask == 0 && !v.RigKnown) continue;
                var rig = RigOf(v.Id);
                if (rig == null)
                {
                    if (v.RigKnown) Forget(v);
                    continue;
                }

                if (v.RigKnown && rig != v.Rig) Forget(v);
                v.Rig = rig;
                v.RigKnown = true;
                var avatar = rig.avatar;
                if (avatar == null) continue;
                if (avatar != v.Avatar)
                {
                    UndoCuts(v);
                    v.Avatar = avatar;
                }

                // Rebuild the pieces whose cut died with the avatar.
                for (var part = 2; part < TimelineClones.RagdollDrag.Bones.Length; part++)
                    if ((v.Mask & (1 << part)) != 0 && !HasCut(v, part)) Build(v, part, Vector3.zero, true);
            }
        }

        private static bool HasCut(Victim v, int part)
        {
            foreach (var (p, _) in v.Cuts)
                if (p == part) return true;
            return false;
        }

        /// <summary>Cuts the part off the victim's current avatar and keeps the cut.</summary>
        private static void Build(Victim v, int part, Vector3 velocity, bool quiet)
        {
            var rig = RigOf(v.Id);
            var avatar = rig != null ? rig.avatar : null;
            var anim = avatar != null ? avatar.animator : null;
            if (anim == null || !anim.isHuman) return;
            v.Rig = rig;
            v.RigKnown = true;
            v.Avatar = avatar;
            // Cut lets Sever see which parts already have cuts. The callback makes each collider
            // Sever creates ignore every active collider on the victim's rig.
            bool Cut(int p) { foreach (var (q, _) in v.Cuts) if (q == p) return true; return false; }
            var cut = TimelineClones.GoreKit.Sever(avatar, anim, avatar.height, part, velocity, !quiet, false, !quiet, Cut,
                c =>
                {
                    foreach (var col in rig.GetComponentsInChildren<Collider>(false))
                        if (col != null) Physics.IgnoreCollision(c, col, true);
                });
            // A null result records nothing, so Refresh tries again on its next pass while the
            // mask bit stays set.
            if (cut != null) v.Cuts.Add((part, cut));
        }

        /// <summary>
        /// Marks the part off and severs it on the current avatar. Local cuts reach it through Take
        /// and network cuts through OnRemoteCut. It ignores everything when not Ready, and also
        /// ignores parts below 2, parts beyond the bone table and parts already off through
        /// themselves or a parent.
        /// </summary>
        private static void Apply(byte id, int part, Vector3 velocity)
        {
            if (!Ready || part < 2 ||
                part >= TimelineClones.RagdollDrag.Bones.Length || IsOff(VictimOf(id).Mask, part)) return;
            var v = VictimOf(id);
            v.Mask |= 1 << part;
            // _myCutAt restarts the regrow timer.
            if (id == _me) _myCutAt = Time.time;
            // Calling UpdateLegs here puts you down on the same frame you lose a leg.
            if (id == _me && (v.Mask & LegBits) != 0) UpdateLegs();
            Build(v, part, velocity, false);
            // Keep the piece clear of the body's colliders for a while.
            v.IgnoreUntil = Time.time + 2f;
            if (part == 2) v.ReportAt = Time.time + 1f;
            Log.Msg($"Player {id}{(id == _me ? " (you)" : "")} lost {TimelineClones.RagdollDrag.Bones[part]}; piece: {(HasPiece(v, part) ? "yes" : "no")}");
            // Losing your own head, part 2, kills you.
            if (id == _me && part == 2) KillMe();
        }

        /// <summary>
        /// True if the cut for this part produced a loose piece; only the first matching cut is
        /// checked.
        /// </summary>
        private static bool HasPiece(Victim v, int part)
        {
            foreach (var (p, c) in v.Cuts)
                if (p == part) return c.Gib != null;
            return false;
        }

        /// <summary>Reports a lost head a second later, and keeps fresh pieces
        /// from colliding with the body they came off.</summary>
        private static void KeepPiecesOff()
        {
            foreach (var v in _victims.Values)
            {
                if (v.ReportAt > 0 && Time.time >= v.ReportAt)
                {
                    v.ReportAt = 0;
                    var head = false;
                    foreach (var (p, c) in v.Cuts) if (p == 2) { head = true; Log.Msg($"Player {v.Id}'s head, a second later: {TimelineClones.GoreKit.Describe(c)}"); }
                    if (!head) Log.Msg($"Player {v.Id}'s head was already put back a second later");
                }
                // The ignores are reapplied every frame until IgnoreUntil passes, so colliders
                // that become active in that time are included too.
                if (Time.time >= v.IgnoreUntil || v.Cuts.Count == 0) continue;
                var rig = RigOf(v.Id);
                if (rig == null) continue;
                var all = rig.GetComponentsInChildren<Collider>(false);
                foreach (var (_, cut) in v.Cuts) TimelineClones.GoreKit.IgnoreWithPiece(cut, all);
            }
        }

        /// <summary>
        /// Shares the movement of pieces this client handles. A piece held in either of your hands
        /// is sent at 15 Hz, and sending continues for two seconds after release so others see
        /// where it lands. A piece that follows remote updates and last arrived held turns physical
        /// again after a second without updates. Keys put the victim id above the part: id 3, part
        /// 5 gives 773.
        /// </summary>
        private static void SyncPieces()
        {
            var now = Time.time;
            var due = now >= _nextPiece;
            // One send tick serves every piece.
            if (due) _nextPiece = now + (1f / 15f);
            foreach (var v in _victims.Values)
            {
                foreach (var (part, cut) in v.Cuts)
                {
                    var g = cut.Gib;
                    if (g == null || g.Go == null || g.Rb == null) continue;
                    var key = v.Id << 8 | part;
                    var held = HeldBy(BoneLib.Player.LeftHand, g) || HeldBy(BoneLib.Player.RightHand, g);
                    if (held)
                    {
                        _sending[key] = now + 2f;
                        // Holding a piece yourself overrides remote updates for it.
                        _following.Remove(key);
                    }
                    else if (_following.TryGetValue(key, out var w) && !w.free && now - w.when > 1f)
                    {
                        g.Rb.isKinematic = false;
                        _following.Remove(key);
                    }

                    if (!due || !_sending.TryGetValue(key, out var until)) continue;
                    if (now > until)
                    {
                        _sending.Remove(key);
                        continue;
                    }

                    var rb = g.Rb;
                    NetPiece(v.Id, part, held, rb.position, rb.rotation, rb.velocity);
                }
            }
        }

        /// <summary>
        /// Whether a hand is holding this piece or something on it.
        /// </summary>
        private static bool HeldBy(Hand hand, TimelineClones.GoreKit.Gib g)
        {
            // Counts anything attached under the piece's root, such as a grip on it.
            var held = hand != null ? hand.m_CurrentAttachedGO : null;
            return held != null && held.transform.IsChildOf(g.Go.transform);
        }

        /// <summary>Another player's piece moved on their side: follow it, unless
        /// you are holding it yourself.</summary>
        internal static void OnRemotePiece(byte victim, int part, bool held, Vector3 at, Quaternion turn, Vector3 velocity)
        {
            try
            {
                // Unknown victims are ignored, and no record is created for them here.
                if (!_victims.TryGetValue(victim, out var v)) return;
                foreach (var (p, cut) in v.Cuts)
                {
                    var g = cut.Gib;
                    if (p != part || g == null || g.Rb == null) continue;
                    // Your own hold wins over the sender's updates.
                    if (HeldBy(BoneLib.Player.LeftHand, g) || HeldBy(BoneLib.Player.RightHand, g)) return;
                    var key = victim << 8 | part;
                    // Stops broadcasting a piece that another client now moves, so only one client
                    // sends it.
                    _sending.Remove(key);
                    var rb = g.Rb;
                    // A piece held on the other side is kinematic and placed on each update; a
                    // free one gets the sender's velocity and simulates here.
                    rb.isKinematic = held;
                    g.Go.transform.SetPositionAndRotation(at, turn);
                    rb.position = at;
                    rb.rotation = turn;
                    if (!held) rb.velocity = velocity;
                    // Recorded so SyncPieces can release a held piece once updates stop for a
                    // second.
                    _following[key] = (Time.time, !held);
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Warns once per victim when a cut sent to them brought no state echo within five seconds.
        /// The log and the popup ask for the matching pack.
        /// </summary>
        private static void CheckConfirmed()
        {
            foreach (var v in _victims.Values)
            {
                if (v.ConfirmBy <= 0 || Time.time < v.ConfirmBy) continue;
                v.ConfirmBy = 0;
                if (v.ToldOld) continue;
                v.ToldOld = true;
                Log.Warning($"Player {v.Id} didn't confirm a cut: they need the same version of the pack ({"2.31.0"}).");
                BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
                {
                    Title = "Player Gore", ShowTitleOnPopup = true, PopupLength = 7f,
                    Message = "Another player didn't respond. They need IxvaVel 2.31.0 with Player Gore on, or they won't fall on their side."
                });
            }
        }

        /// <summary>Losing your head kills you.</summary>
        private static void KillMe()
        {
            // Deals twice the maximum health, and at least 2, so the hit is lethal from full
            // health; for example, 100 maximum health takes 200 damage. A player already at zero
            // or below is left alone.
            var health = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.health : null;
            if (health == null || health.curr_Health <= 0) return;
            health.TAKEDAMAGE(Mathf.Max(health.max_Health, 1f) * 2f);
        }

        /// <summary>
        /// Undoes cuts newest first; keepPieces is passed on to GoreKit.Undo.
        /// </summary>
        private static void UndoCuts(Victim v, bool keepPieces = false)
        {
            for (var i = v.Cuts.Count - 1; i >= 0; i--)
                TimelineClones.GoreKit.Undo(v.Cuts[i].Item2, keepPieces);
            v.Cuts.Clear();
        }

        /// <summary>
        /// Wipes everything about a victim whose rig went away or changed, including mask and hit
        /// counts; only Refresh uses it.
        /// </summary>
        private static void Forget(Victim v)
        {
            UndoCuts(v);
            v.Mask = 0;
            v.RigKnown = false;
            v.Rig = null;
            v.Avatar = null;
            Array.Clear(v.Hits, 0, v.Hits.Length);
        }

        /// <summary>
        /// Makes a victim whole: cuts are undone with pieces kept, and mask and hit counts are
        /// cleared, while the rig and avatar references stay as they are.
        /// </summary>
        private static void PutBack(Victim v)
        {
            if (v.Mask != 0) Log.Msg($"Player {v.Id} is whole again");
            UndoCuts(v, true);
            v.Mask = 0;
            Array.Clear(v.Hits, 0, v.Hits.Length);
        }

        /// <summary>Kept apart so the LabFusion types only load when Fusion is there.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void NetRegister() => PlayerGoreNet.Register();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void NetPrepare() => Safe.Prepare(
            typeof(PlayerGoreNet), typeof(PlayerGoreCutData), typeof(PlayerGoreCutMessage),
            typeof(PlayerGoreStateData), typeof(PlayerGoreStateMessage));

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool NetOnline() => PlayerGoreNet.Online;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static byte NetLocalId() => PlayerGoreNet.LocalId;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void NetCut(byte victim, int part, Vector3 v) => PlayerGoreNet.SendCut(victim, part, v);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void NetPiece(byte victim, int part, bool held, Vector3 at, Quaternion turn, Vector3 v) => PlayerGoreNet.SendPiece(victim, part, held, at, turn, v);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void NetState(int mask, bool reliable) => PlayerGoreNet.SendState(mask, reliable);

        /// <summary>
        /// Other players' rigs come only through here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static RigManager NetRigOf(byte id) => PlayerGoreNet.RigOf(id);

        /// <summary>
        /// False when the rig belongs to no known network player, which OnGunFired treats as a
        /// miss.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool NetIdOf(RigManager rig, out byte id) => PlayerGoreNet.IdOf(rig, out id);

        /// <summary>
        /// Refills the shared _others list in place.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void NetOthers() => PlayerGoreNet.Others(_others);
        #endregion

        internal static MelonLogger.Instance Log;
        /// <summary>
        /// _nextState and _nextCheck pace the periodic work in OnUpdate. _lastCut is the time of
        /// the last blade cut, and _myCutAt the last time you lost a part.
        /// </summary>
        private static float _nextState, _lastCut, _nextCheck, _myCutAt;
        /// <summary>
        /// _wasDead remembers a death until CheckRespawn sees you alive. _warned limits Warn to one
        /// message, _prepared makes level-load preparation run once, and _wasOnline detects leaving
        /// a session.
        /// </summary>
        private static bool _wasDead, _warned, _prepared, _wasOnline;
        /// <summary>
        /// Raycast buffer, allocated on the first shot and reused; hits beyond 16 are dropped.
        /// </summary>
        static Il2CppStructArray<RaycastHit> _hits;
        /// <summary>
        /// Empty list handed to RagdollDrag.Update when the clone mod has no bodies.
        /// </summary>
        private static readonly List<TimelineClones.CloneBody> _noBodies = new();

        /// <summary>
        /// Gore switched on, the clone mod's Gore set up, and a local rig present. Cutting paths
        /// check this first.
        /// </summary>
        private static bool Ready =>
            On.Value && TimelineClones.ClonesMod.Gore != null && BoneLib.Player.RigManager != null;

        /// <summary>
        /// Logs only the first exception, because _warned is never reset, so an error repeating
        /// every frame shows up once.
        /// </summary>
        private static void Warn(Exception e)
        {
            if (_warned) return;
            _warned = true;
            Log.Warning("Player gore: " + e.Message);
        }

        /// <summary>
        /// Creates the settings, hooks game events and sets the callbacks the clone mod calls into.
        /// </summary>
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
            // A new level starts everyone whole.
            Hooking.OnLevelLoaded += _ =>
            {
                ResetAll();
                // Preparation runs only on the first level load with Fusion. _prepared is set
                // before the attempt, so a failure is logged and not retried.
                if (_prepared || !FusionLoaded) return;
                _prepared = true;
                try
                {
                    Safe.Prepare(typeof(PlayerGoreMod));
                    NetPrepare();
                }
                catch (Exception e)
                {
                    Log.Warning("Couldn't prepare player gore: " + e.Message);
                }
            };
            // Clone attacks that rip a limb cut your own part through Take, so the cut is also
            // sent to others.
            TimelineClones.CloneAttack.RipMyLimb = (part, velocity) =>
            {
                try
                {
                    if (Ready) Take(_me, part, velocity);
                }
                catch (Exception e)
                {
                    Warn(e);
                }
            };

            TimelineClones.CloneAttack.ShotMe = (at, dir) => OnShotByClone(at, dir);
            // Stay down while a leg is off or broken.
            TimelineClones.CloneAttack.KeepDown = () => LegOff;
            // _wasDead makes CheckRespawn put your limbs back once you are alive again.
            Hooking.OnPlayerDeath += _ =>
            {
                _wasDead = true;
                // Death heals broken bones.
                HealMine();
            };

            var panel = MelonPreferences.CreateCategory("PlayerGore");
            BreakMine = panel.CreateEntry("BreakMine", true, "Landing hard on an arm or leg breaks it");
            BreakPlayers = panel.CreateEntry("BreakPlayers", true, "Show other Fusion players' broken bones");
            FallBreakSpeed = panel.CreateEntry("FallBreakSpeed", 9f, "How hard you have to land for a bone to break (m/s)");
            HealAfter = panel.CreateEntry("HealAfter", 30f, "Seconds until a broken bone heals");
            BreakChoice = panel.CreateEntry("BreakChoice", TimelineClones.BonePart.LeftArm.ToString(), "Which bone the menu breaks");
        }

        private static void Save() => _prefs.SaveToFile(false);
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> On, Blades, Tear,
            BreakMine, BreakPlayers;
        private static MelonPreferences_Entry<float> HeadShots, LimbShots, TearSpeed,
            FallBreakSpeed, HealAfter;
        private static MelonPreferences_Entry<string> BreakChoice;

        /// <summary>Whether LabFusion is loaded and its sync started.</summary>
        private static bool FusionLoaded;

        /// <summary>
        /// Detects LabFusion by registered melon name and registers the network messages. If
        /// registration throws, Fusion is treated as absent for the rest of the session and
        /// everything runs on the offline path. The menu is built afterwards, and each change there
        /// is saved at once.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
            if (FusionLoaded)
                try
                {
                    NetRegister(); // throws if this LabFusion's surface is too old
                }
                catch (Exception e)
                {
                    FusionLoaded = false;
                    Diagnostics.Report(Name, "Multiplayer sync couldn't start (LabFusion version mismatch?): " + e.Message);
                    Log.Warning("Fusion sync unavailable: " + e.Message);
                }

            var page = Selvetor.IxvaVel.Menu.CreatePage("Player Gore", new Color(0.8f, 0.1f, 0.1f), 0, true);
            page.CreateBool("Gore On Players", Color.white, On.Value, v =>
            {
                On.Value = v;
                Save();
            });
            // The float arguments are start value, step, minimum and maximum. Shot counts are
            // rounded to whole numbers.
            page.CreateFloat("Shots To Blow Head Off", Color.white, HeadShots.Value, 1, 1, 20,
                v =>
                {
                    HeadShots.Value = Mathf.Round(v);
                    Save();
                });
            page.CreateFloat("Shots To Blow Limb Off", Color.white, LimbShots.Value, 1, 1, 20,
                v =>
                {
                    LimbShots.Value = Mathf.Round(v);
                    Save();
                });
            page.CreateBool("Blades Cut Limbs Off", Color.white, Blades.Value, v =>
            {
                Blades.Value = v;
                Save();
            });
            page.CreateBool("Grab And Yank To Tear Off", Color.white, Tear.Value, v =>
            {
                Tear.Value = v;
                Save();
            });
            page.CreateFloat("Yank Speed (m/s)", Color.white, TearSpeed.Value, 0.5f, 1.5f, 10f,
                v =>
                {
                    TearSpeed.Value = v;
                    Save();
                });
            // Does nothing unless Fusion is loaded; ResetMine sends the reset only when online.
            page.CreateFunction("Put My Limbs Back", Color.white, () =>
            {
                if (FusionLoaded) ResetMine();
            });

            var falling = page.CreatePage("Broken Bones", new Color(0.9f, 0.85f, 0.7f), 0, true);
            falling.CreateBool("Falls Break My Bones", Color.white, BreakMine.Value, v =>
            {
                BreakMine.Value = v;
                Save();
            });
            falling.CreateBool("Show On Fusion Players", Color.white, BreakPlayers.Value, v =>
            {
                BreakPlayers.Value = v;
                Save();
            });
            falling.CreateFloat("Break Speed (m/s)", Color.white, FallBreakSpeed.Value, 1, 3, 30, v =>
            {
                FallBreakSpeed.Value = v;
                Save();
            });
            falling.CreateFloat("Heal After (seconds)", Color.white, HealAfter.Value, 10, 10, 600, v =>
            {
                HealAfter.Value = v;
                Save();
            });
            // The picker starts from the saved choice and stores the chosen name back as a string.
            falling.CreateEnum("Bone", Color.white, ChosenBone, v =>
            {
                BreakChoice.Value = v.ToString();
                Save();
            });
            falling.CreateFunction("Break It On Nearest Player", Color.red, BreakNearestPlayer);
            falling.CreateFunction("Break It On Me", Color.red, () => BreakOnMe(TimelineClones.BrokenBones.PartOf(ChosenBone)));
            falling.CreateFunction("Heal My Bones", Color.green, HealMine);
        }

        /// <summary>
        /// Fall detection and broken-bone physics run in the physics step, each in its own try so
        /// that one failing does not stop the other.
        /// </summary>
        public override void OnFixedUpdate()
        {
            try
            {
                CheckFall();
            }
            catch (Exception e)
            {
                Warn(e);
            }

            try
            {
                TimelineClones.BrokenBones.FixedTick();
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>
        /// Per-frame driver. Regrow always runs, with its errors ignored. Without Fusion, or while
        /// offline, only the local path in Offline runs, and leaving a session makes every victim
        /// whole and drops all records. Online, it updates legs and hands and refreshes your id.
        /// Every CheckEvery seconds it checks rigs, respawn and confirmations. It keeps pieces
        /// synced and checks hands while others are present. Every StateEvery seconds it resends
        /// your own mask unreliably.
        /// </summary>
        public override void OnUpdate()
        {
            try
            {
                Regrow();
            }
            catch
            {
            }

            if (!FusionLoaded)
            {
                try
                {
                    Offline();
                }
                catch (Exception e)
                {
                    Warn(e);
                }

                return;
            }

            try
            {
                TimelineClones.GoreKit.Tick();
                var online = NetOnline();
                if (!online && _wasOnline)
                {
                    foreach (var v in _victims.Values) PutBack(v);
                    _victims.Clear();
                }

                _wasOnline = online;
                if (!online)
                {
                    Offline();
                    return;
                }

                UpdateLegs();
                DisableBrokenHands();
                _me = NetLocalId();
                if (!Ready) return;
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + CheckEvery;
                    NetOthers();
                    Refresh();
                    CheckRespawn();
                    CheckConfirmed();
                }

                KeepPiecesOff();
                try
                {
                    SyncPieces();
                }
                catch (Exception e)
                {
                    Warn(e);
                }

                // Hand gestures only matter when there are other players to act on.
                if (_others.Count > 0)
                {
                    TimelineClones.Controls.Sample();
                    CheckHand(_left, BoneLib.Player.LeftHand, TimelineClones.Controls.Left.GripAxis);
                    CheckHand(_right, BoneLib.Player.RightHand, TimelineClones.Controls.Right.GripAxis);
                }

                // RagdollDrag still gets its update when the clone mod has no bodies, here with an
                // empty list.
                if (!TimelineClones.ClonesMod.HasBodies) TimelineClones.RagdollDrag.Update(_noBodies);
                if (Time.time >= _nextState)
                {
                    _nextState = Time.time + StateEvery;
                    // Only a nonzero mask is resent; becoming whole is sent once, reliably, by
                    // ResetMine.
                    if (_victims.TryGetValue(_me, out var mine) && mine.Mask != 0) NetState(mine.Mask, false);
                }
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        public override void OnLateUpdate()
        {
            TimelineClones.GoreKit.LateTick();
            try
            {
                TimelineClones.BrokenBones.LateTick();
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>
        /// Local-only work when Fusion is absent or offline: no rig checks against others, no piece
        /// sync and no hand gestures.
        /// </summary>
        private static void Offline()
        {
            TimelineClones.GoreKit.Tick();
            UpdateLegs();
            DisableBrokenHands();
            CheckRespawn();
            KeepPiecesOff();
        }

        /// <summary>
        /// Clears all gore state for a new level: broken bones are healed, cuts undone, victims and
        /// others forgotten, tear grabs dropped and the down state cleared.
        /// </summary>
        private static void ResetAll()
        {
            _legBrokenUntil = 0;
            TimelineClones.BrokenBones.Clear();
            foreach (var v in _victims.Values) UndoCuts(v);
            _victims.Clear();
            _others.Clear();
            _left.On = _right.On = false;
            _wasDead = false;
            _down = false;
        }

        /// <summary>Puts your own limbs back and tells the others.</summary>
        private static void ResetMine()
        {
            // Nothing is done or sent if you have no cuts.
            if (!_victims.TryGetValue(_me, out var v) || v.Mask == 0) return;
            PutBack(v);
            if (FusionLoaded && NetOnline()) NetState(0, true);
        }

        /// <summary>Back alive after dying: whole again.</summary>
        private static void CheckRespawn()
        {
            var health = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.health : null;
            if (health == null) return;
            // Any check that finds you dead marks the death. The first later check that finds
            // health above zero puts your limbs back.
            if (health.curr_Health <= 0)
            {
                _wasDead = true;
                return;
            }

            if (!_wasDead) return;
            _wasDead = false;
            ResetMine();
        }

        #region Player cuts

        /// <summary>
        /// True if either hand holds something that belongs to this gun.
        /// </summary>
        private static bool Mine(Gun gun)
        {
            foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                var held = hand != null ? hand.m_CurrentAttachedGO : null;
                if (held != null && held.GetComponentInParent<Gun>() == gun) return true;
            }

            return false;
        }

        /// <summary>
        /// Raycasts up to 300 m from your gun's fire point and turns the nearest hit on another
        /// player into a hit on the struck part. When that part's count reaches the rounded
        /// HeadShots or LimbShots setting, the part is cut and flung along the shot. For example,
        /// with LimbShots at 2, the second hit on the same arm cuts it.
        /// </summary>
        private static void OnGunFired(Gun gun)
        {
            if (!FusionLoaded || !Ready || gun == null || gun.firePointTransform == null)
                return;
            try
            {
                // Your own gun only, and only online.
                if (!NetOnline() || !Mine(gun)) return;
                var ray = new Ray(gun.firePointTransform.position, gun.firePointTransform.forward);
                _hits ??= new Il2CppStructArray<RaycastHit>(16);
                var n = Physics.RaycastNonAlloc(ray.origin, ray.direction, _hits,
                    300f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                var own = BoneLib.Player.RigManager;
                var best = new RaycastHit();
                var bestDist = float.MaxValue;
                for (var i = 0; i < n; i++)
                {
                    var hit = _hits[i];
                    // Trigger colliders are excluded by the query, and this skips the gun itself
                    // and your own body, keeping the closest remaining hit.
                    if (hit.collider == null || hit.distance >= bestDist) continue;
                    if (hit.collider.GetComponentInParent<Gun>() == gun) continue;
                    if (hit.collider.GetComponentInParent<RigManager>() == own) continue;
                    bestDist = hit.distance;
                    best = hit;
                }

                if (best.collider == null) return;
                var rig = best.collider.GetComponentInParent<RigManager>();
                // Hits on anything other than a networked player's rig, or on the torso where
                // PartAt gives -1, do nothing.
                if (rig == null || !NetIdOf(rig, out var id) || rig.avatar == null) return;
                var part = PartAt(rig.avatar, best.point);
                if (part < 0) return;
                TimelineClones.BloodFx.Hit(best.point, ray.direction, best.normal, 1.2f);
                var v = VictimOf(id);
                v.Hits[part]++;
                var need = part == 2 ? HeadShots.Value : LimbShots.Value;
                // The launch velocity is five times the shot direction plus 1.5 upward.
                if (v.Hits[part] >= Mathf.Round(need))
                    Take(id, part, ray.direction * 5f + Vector3.up * 1.5f);
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>
        /// Counts hits on you from clones in the same way. Unlike gunfire it needs no network, and
        /// it skips parts already off before counting.
        /// </summary>
        private static void OnShotByClone(Vector3 at, Vector3 dir)
        {
            try
            {
                var avatar = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.avatar : null;
                if (!Ready || avatar == null) return;
                var part = PartAt(avatar, at);
                if (part < 0) return;
                var v = VictimOf(_me);
                if (IsOff(v.Mask, part)) return;
                v.Hits[part]++;
                var need = part == 2 ? HeadShots.Value : LimbShots.Value;
                if (v.Hits[part] >= Mathf.Round(need))
                    Take(_me, part, dir * 5f + Vector3.up * 1.5f);
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>The segment a part spans in world space, scaled by the
        /// avatar's size.</summary>
        static bool Segment(Animator anim, float size, int part, out Vector3 a, out Vector3 b)
        {
            a = b = Vector3.zero;
            var bone = anim.GetBoneTransform(TimelineClones.RagdollDrag.Bones[part]);
            if (bone == null) return false;
            a = bone.position;
            // Head segment: it runs from the head bone for 0.2 × size in the neck-to-head
            // direction, or straight up if that direction is unknown or zero. With size 1 it is 20
            // cm long.
            if (part == 2)
            {
                // From the head bone on, away from the neck.
                var neck = anim.GetBoneTransform(HumanBodyBones.Neck);
                var up = neck != null ? a - neck.position : Vector3.up;
                b = a + (up.sqrMagnitude > .00001f ? up.normalized : Vector3.up) * (0.2f * size);
                return true;
            }

            // Upper parts 3, 5, 7 and 9 run to the next bone in the table. The other parts run to
            // their GoreKit.EndOf bone and are extended 0.1 × size past it.
            var upper = part == 3 || part == 5 ||
                        part == 7 || part == 9;
            var next = upper
                ? anim.GetBoneTransform(TimelineClones.RagdollDrag.Bones[part + 1])
                : anim.GetBoneTransform(TimelineClones.GoreKit.EndOf[part]);
            if (next == null) return false;
            b = next.position;
            if (!upper)
            {
                var far = b;
                b = far + (far - a).normalized * (0.1f * size);
            }

            return true;
        }

        /// <summary>
        /// Closest point to p on segment a–b, with the projection clamped to the ends; a segment
        /// shorter than 1 mm collapses to a.
        /// </summary>
        private static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var len = ab.sqrMagnitude;
            return len < 0.000001f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// <summary>
        /// Avatar scale relative to 1.76 m, clamped to 0.3–4; a 0.88 m avatar gives 0.5.
        /// </summary>
        private static float SizeOf(Avatar avatar) => Mathf.Clamp(avatar.height / 1.76f, .3f, 4f);

        /// <summary>The part nearest to a point, counting each part's radius;
        /// a point on the torso itself is no part.</summary>
        private static int PartAt(Avatar avatar, Vector3 point)
        {
            var anim = avatar.animator;
            if (anim == null || !anim.isHuman) return -1;
            var size = SizeOf(avatar);
            var best = float.MaxValue;
            var part = -1;
            // Gap is the distance to the part's axis minus its scaled radius, so a negative gap
            // means the point is inside the limb.
            for (var i = 2; i < TimelineClones.RagdollDrag.Bones.Length; i++)
            {
                if (!Segment(anim, size, i, out var a, out var b)) continue;
                var gap = Vector3.Distance(point, OnSegment(point, a, b)) -
                          TimelineClones.GoreKit.Radius[i] * size;
                if (gap >= best) continue;
                best = gap;
                part = i;
            }

            var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
            var chest = anim.GetBoneTransform(HumanBodyBones.Chest) ?? anim.GetBoneTransform(HumanBodyBones.Spine);
            var neck = anim.GetBoneTransform(HumanBodyBones.Neck);
            // If the hips–chest or chest–neck segment, with radius 0.14 or 0.13 × size, is closer
            // than the best part, the point is on the torso and counts as no part. The chest falls
            // back to the spine bone.
            if (hips != null && chest != null && Vector3.Distance(point, OnSegment(point, hips.position, chest.position)) - .14f * size < best) return -1;
            if (chest != null && neck != null && Vector3.Distance(point, OnSegment(point, chest.position, neck.position)) - .13f * size < best) return -1;
            return part;
        }

        /// <summary>
        /// Runs the hand gestures for one hand. Grip is stored last, so the next call can see a
        /// rising edge.
        /// </summary>
        private static void CheckHand(Hold h, Hand hand, float grip)
        {
            if (hand == null) return;
            var held = hand.m_CurrentAttachedGO;
            var palm = hand.palmPositionTransform != null ? hand.palmPositionTransform.position :
                hand.transform.position;
            // A held blade cuts what it touches.
            if (held != null && Blades.Value)
            {
                var blade = held.GetComponentInParent<Rigidbody>();
                if (blade != null && TimelineClones.CloneBody.IsBlade(blade)) CheckBlade(blade, palm);
            }

            if (Tear.Value) CheckTear(h, hand, grip, palm, held);
            CheckSnap(h, hand, grip, palm);
            h.LastGrip = grip;
        }

        /// <summary>
        /// Cuts at most one part on one player per call, and no more often than BladeCooldown. For
        /// each other player it finds the intact part whose axis a blade collider comes within the
        /// part's scaled radius plus 3 cm of, choosing the closest part.
        /// </summary>
        private static void CheckBlade(Rigidbody blade, Vector3 palm)
        {
            if (Time.time < _lastCut + BladeCooldown) return;
            var colliders = TimelineClones.CloneMelee.WeaponColliders(blade);
            foreach (var (id, rig) in _others)
            {
                var avatar = rig != null ? rig.avatar : null;
                var anim = avatar != null ? avatar.animator : null;
                if (anim == null || !anim.isHuman) continue;
                var mask = VictimOf(id).Mask;
                var size = SizeOf(avatar);
                var best = float.MaxValue;
                var part = -1;
                var at = palm;
                for (var i = 2; i < TimelineClones.RagdollDrag.Bones.Length; i++)
                {
                    if (IsOff(mask, i) || !Segment(anim, size, i, out var a, out var b)) continue;
                    var reach = TimelineClones.GoreKit.Radius[i] * size + 0.03f;
                    // Parts whose axis lies over 1.5 m from the palm are skipped before the
                    // collider tests.
                    if ((OnSegment(palm, a, b) - palm).sqrMagnitude > 1.5f * 1.5f) continue;
                    foreach (var (col, flag) in colliders)
                    {
                        if (col == null || !col.enabled) continue;
                        // Two-step closest point: first the blade point nearest the segment's
                        // middle, then the blade point nearest that point's projection onto the
                        // segment.
                        var p = TimelineClones.CloneMelee.Closest(col, flag, (a + b) * 0.5f);
                        p = TimelineClones.CloneMelee.Closest(col, flag, OnSegment(p, a, b));
                        var gap = Vector3.Distance(p, OnSegment(p, a, b));
                        if (gap > reach || gap >= best) continue;
                        best = gap;
                        part = i;
                        at = p;
                    }
                }

                if (part < 0) continue;
                var velocity = blade.GetPointVelocity(at);
                // Only a blade point moving at BladeSpeed (3.5 m/s) or faster cuts; slower contact
                // moves on to the next player.
                if (velocity.sqrMagnitude < BladeSpeed * BladeSpeed) continue;
                _lastCut = Time.time;
                TimelineClones.BloodFx.Hit(at, velocity, -velocity.normalized, 1.2f);
                // Sends 40% of the blade's speed plus one metre per second upward as the piece's
                // launch.
                Take(id, part, velocity * 0.4f + Vector3.up);
                return;
            }
        }

        /// <summary>
        /// Tear gesture. A firm grip near another player's limb latches on, and pulling away from
        /// their body fast enough for three frames in a row tears the limb off.
        /// </summary>
        private static void CheckTear(Hold h, Hand hand, float grip, Vector3 palm, GameObject held)
        {
            if (!h.On)
            {
                // Starts only on the frame grip rises past 0.6, and only with an empty hand or one
                // holding something that belongs to a rig.
                if (grip <= .6f || h.LastGrip > .6f) return;
                if (held != null && held.GetComponentInParent<RigManager>() == null) return;
                FindLimb(h, palm);
                h.Empty = held == null;
                return;
            }

            var rig = NetRigOf(h.Id);
            var avatar = rig != null ? rig.avatar : null;
            var anim = avatar != null ? avatar.animator : null;
            // The grab is released when grip drops below 0.35, under the 0.6 start level, so small
            // grip changes keep it. It is also released when the avatar is gone, the part is
            // already off or its segment can't be found.
            if (grip < .35f || anim == null || IsOff(VictimOf(h.Id).Mask, h.Part) ||
                !Segment(anim, SizeOf(avatar), h.Part, out var a, out var b))
            {
                h.On = false;
                return;
            }

            var near = OnSegment(palm, a, b);
            // Drifting more than GrabLost (0.7 m) from the limb axis ends the grab.
            if ((palm - near).sqrMagnitude > GrabLost * GrabLost)
            {
                h.On = false;
                return;
            }

            var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
            var body = hips != null ? hips.position : a;
            // Body velocity comes from differencing the hips position, so a player moving as a
            // whole does not count as being pulled.
            var bodyVelocity = Time.deltaTime > 0 ? (body - h.LastBody) / Time.deltaTime : Vector3.zero;
            h.LastBody = body;
            var pull = (hand.rb != null ? hand.rb.velocity : Vector3.zero) - bodyVelocity;
            // A yank needs a pull of at least TearSpeed, a body slower than 10 m/s (100 is 10
            // squared) and a pull pointing away from the body. With the default 3.5, a hand moving
            // 4 m/s away from a still body qualifies.
            var yank = pull.sqrMagnitude >= TearSpeed.Value * TearSpeed.Value && bodyVelocity.sqrMagnitude < 100f &&
                       Vector3.Dot(pull, palm - body) > 0;
            h.Streak = yank ? h.Streak + 1 : 0;
            if (h.Streak < 3) return;
            h.On = false;
            var id = h.Id;
            var part = h.Part;
            Take(id, part, pull * 0.5f);
            // Only a hand that was empty when the grab began is given the torn piece.
            if (!h.Empty) return;
            foreach (var (p, cut) in VictimOf(id).Cuts)
                if (p == part && cut.Gib != null && cut.Gib.Rb != null)
                    TimelineClones.RagdollDrag.GiveToHand(hand, cut.Gib.Rb);
        }

        /// <summary>
        /// Latches the hand onto the nearest intact part of any other player whose surface lies
        /// within GrabReach of the palm. The hips position is seeded so the first frame's body
        /// velocity is not measured from a stale point.
        /// </summary>
        private static void FindLimb(Hold h, Vector3 palm)
        {
            var best = float.MaxValue;
            foreach (var (id, rig) in _others)
            {
                var avatar = rig != null ? rig.avatar : null;
                var anim = avatar != null ? avatar.animator : null;
                if (anim == null || !anim.isHuman) continue;
                var mask = VictimOf(id).Mask;
                var size = SizeOf(avatar);
                for (var i = 2; i < TimelineClones.RagdollDrag.Bones.Length; i++)
                {
                    if (IsOff(mask, i) || !Segment(anim, size, i, out var a, out var b)) continue;
                    var gap = Vector3.Distance(palm, OnSegment(palm, a, b)) - TimelineClones.GoreKit.Radius[i] * size;
                    if (gap > GrabReach || gap >= best) continue;
                    best = gap;
                    h.On = true;
                    h.Id = id;
                    h.Part = i;
                    h.Streak = 0;
                    var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
                    h.LastBody = hips != null ? hips.position : a;
                }
            }
        }

        /// <summary>
        /// Snap gesture. On the press edge it picks the nearest limb, then samples the hand's
        /// rotation in rig space each frame. A twist of SnapDegrees within SnapWindow breaks a
        /// bone. It runs whatever the Tear setting is.
        /// </summary>
        private static void CheckSnap(Hold h, Hand hand, float grip, Vector3 palm)
        {
            var pressed = grip > .6f;
            if (pressed && !h.SnapPressed)
            {
                h.SnapOn = NearestPlayerLimb(palm, out h.SnapId, out h.SnapPart);
                h.Turns.Clear();
            }
            h.SnapPressed = pressed;
            if (grip < .35f) h.SnapOn = false;
            if (!h.SnapOn) return;
            var turn = TimelineClones.CloneBreak.InRig(hand.transform.rotation);
            var now = Time.time;
            h.Turns.Add((now, turn));
            while (h.Turns.Count > 1 && now - h.Turns[0].Item1 > SnapWindow) h.Turns.RemoveAt(0);
            // A 60° twist within 0.2 s exceeds 55° and breaks.
            if (Quaternion.Angle(h.Turns[0].Item2, turn) < SnapDegrees) return;
            h.SnapOn = false;
            // The break lands on BrokenBones.Lower of the grabbed part; it is shown here and sent
            // with the +32 offset.
            var part = TimelineClones.BrokenBones.Lower(h.SnapPart);
            ShowOnPlayer(h.SnapId, part);
            NetCut(h.SnapId, part + 32, Vector3.zero);
        }

        /// <summary>
        /// Starts at part 3, so the head is never picked. Distance is measured to the limb axis,
        /// without subtracting the radius, and must be within SnapReach × size.
        /// </summary>
        private static bool NearestPlayerLimb(Vector3 palm, out byte id, out int part)
        {
            id = 0;
            part = -1;
            var best = float.MaxValue;
            foreach (var (otherId, rig) in _others)
            {
                var avatar = rig != null ? rig.avatar : null;
                var anim = avatar != null ? avatar.animator : null;
                if (anim == null || !anim.isHuman) continue;
                var size = SizeOf(avatar);
                for (var i = 3; i < TimelineClones.RagdollDrag.Bones.Length; i++)
                {
                    if (!Segment(anim, size, i, out var a, out var b)) continue;
                    var d = (OnSegment(palm, a, b) - palm).magnitude;
                    if (d > SnapReach * size || d >= best) continue;
                    best = d;
                    id = otherId;
                    part = i;
                }
            }

            return part >= 0;
        }

        /// <summary>
        /// Clears the broken-leg timer and straightens every bent bone on your avatar; the menu and
        /// death both use it.
        /// </summary>
        private static void HealMine()
        {
            _legBrokenUntil = 0;
            var anim = BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.avatar != null ? BoneLib.Player.RigManager.avatar.animator : null;
            if (anim != null) TimelineClones.BrokenBones.Straighten(anim);
        }

        /// <summary>
        /// Part 4 is the left hand and part 6 the right. A broken one drops whatever it grips,
        /// checked every frame.
        /// </summary>
        private static void DisableBrokenHands()
        {
            var anim = BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.avatar != null ? BoneLib.Player.RigManager.avatar.animator : null;
            if (anim == null) return;
            if (TimelineClones.BrokenBones.Has(anim, 4)) LetGo(BoneLib.Player.LeftHand);
            if (TimelineClones.BrokenBones.Has(anim, 6)) LetGo(BoneLib.Player.RightHand);
        }

        /// <summary>
        /// Only attachments made through a Grip are released.
        /// </summary>
        private static void LetGo(Hand hand)
        {
            if (hand == null || hand.m_CurrentAttachedGO == null) return;
            var receiver = hand.AttachedReceiver;
            var grip = receiver != null ? receiver.TryCast<Grip>() : null;
            if (grip != null) grip.ForceDetach(hand);
        }

        #region The measure
        private const float BladeCooldown = 0.35f; // seconds between blade cuts
        private const float GrabReach = 0.14f; // metres from palm to a limb's surface
        private const float GrabLost = 0.7f; // metres the palm may drift from the limb
        private const float BladeSpeed = 3.5f; // metres per second
        #endregion

        /// <summary>
        /// Seconds between the rig, respawn and confirmation checks in OnUpdate; StateEvery is the
        /// gap between unreliable resends of your own mask.
        /// </summary>
        private const float CheckEvery = 0.5f;
        private const float StateEvery = 3f;
        #endregion
    }
}
