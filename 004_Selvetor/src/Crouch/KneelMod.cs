/*
 * Makes player rigs, and optionally other players' rigs, take a knee when they crouch, by
 * rewriting the foot, ankle and toe targets just before the game's leg solver uses them. Each
 * solver call goes through SolveLegsPrefix into Solve, which keeps per-rig state in a Legs record
 * keyed by the rig's pointer. Once per frame, Solve updates that rig's hip speed, grounded state,
 * rest pose, crouch depth and blend weight. Rear and Lead then build target poses for the two
 * feet, and Place blends those poses in by the weight. Preferences are created in
 * OnInitializeMelon before OnLateInitializeMelon builds the menu from them, and level loads and a
 * timed prune in OnUpdate drop stale rigs.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using Selvetor;
using UnityEngine;
using Hept = Il2CppSLZ.Marrow.HeptaRig;

namespace Crouch
{
    /// <summary>
    /// Holds all rig state in static fields shared by every rig and every solver call, so the
    /// single prefix can serve all of them.
    /// </summary>
    public class KneelMod : SelvetorModule
    {
        public override string Name => "Crouch Pose";

        internal static MelonLogger.Instance Log;
        static MelonPreferences_Category _prefs;

        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> Others;
        internal static MelonPreferences_Entry<string> Side;
        internal static MelonPreferences_Entry<float> KneelStart;
        internal static MelonPreferences_Entry<float> ToesDeg;

        /// <summary>
        /// Falls back to RightKnee when the stored text is not an exact enum name, so a hand-edited
        /// settings file cannot break side selection.
        /// </summary>
        internal static KneelSide CurrentSide =>
            Enum.TryParse(Side.Value, out KneelSide s) ? s : KneelSide.RightKnee;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("CrouchPose");
            Enabled = _prefs.CreateEntry("Enabled", true,
                description: "Take a knee when you crouch");
            Side = _prefs.CreateEntry("Side", "RightKnee",
                description: "Which knee goes down: RightKnee or LeftKnee");
            KneelStart = _prefs.CreateEntry("KneelStart", 35f,
                description: "How deep a crouch (%) before the kneel starts blending in");
            ToesDeg = _prefs.CreateEntry("ToesDeg", 45f,
                description: "How far the back foot tips onto its toes (degrees)");
            // Default moved down; settings files from before kept 55 (too bent).
            if (Mathf.Approximately(ToesDeg.Value, 55f)) ToesDeg.Value = 45f;
            Others = _prefs.CreateEntry("Others", true,
                description: "Other players kneel too");

            // Rig and manager pointers from the previous level may be reused by new objects, so
            // all three caches start empty on each load.
            Hooking.OnLevelLoaded += _ => { _rigs.Clear(); _outputs.Clear(); _grounded.Clear(); };

            CrashGuard.Track("kneeling", Kneeling);

            // SolveLegsPrefix is handed to the patch helper together with HeptaRig.SolveLegs and a
            // check on the Enabled preference.
            Selvetor.Patches.Prefix("crouch-legs",
                AccessTools.Method(typeof(Il2CppSLZ.Marrow.HeptaRig), nameof(Il2CppSLZ.Marrow.HeptaRig.SolveLegs)),
                typeof(KneelMod), nameof(SolveLegsPrefix), () => Enabled.Value);
        }

        public override void OnLateInitializeMelon()
        {
            var p = IxvaVel.Menu.CreatePage("Crouch Pose", new Color(0.85f, 0.75f, 0.55f));
            // Each menu control writes its preference and saves the file at once, so changes
            // survive a restart without a separate save step.
            p.CreateBool("Enabled", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); });
            // The side is stored as the enum's name so that CurrentSide can parse it back.
            p.CreateEnum("Kneel On", Color.white, CurrentSide, v => { Side.Value = v.ToString(); Save(); });
            // The 0–90 range matches the 0–0.9 clamp applied when the value is read in Solve.
            p.CreateFloat("Kneel Starts At (% crouch)", Color.white, KneelStart.Value, 5f, 0f, 90f,
                v => { KneelStart.Value = v; Save(); });
            p.CreateFloat("Back Foot On Toes (deg)", Color.white, ToesDeg.Value, 5f, 0f, 80f,
                v => { ToesDeg.Value = v; Save(); });
            p.CreateBool("Other Players Too", Color.white, Others.Value, v => { Others.Value = v; Save(); });
            p.CreateFunction("Show Leg Info", new Color(0.7f, 0.85f, 1f), ShowInfo);
        }

        static void Save() => _prefs.SaveToFile(false);

        // Each rig is remembered by address (reused when reused, dropped when
        // gone). Remembering each rig's own lowest foot height keeps one rig
        // standing next to a crouched one from pulling it up.
        class Legs
        {
            /// <summary>
            /// Pointer of the owning RigManager; _outputs and _grounded are keyed by it, so rigs
            /// under one manager share those entries.
            /// </summary>
            public nint Manager;
            public RigManager Rm;
            public SLZ_Body Body;
            public string Kind = "";
            public int Frame = -1;

            /// <summary>
            /// W is the kneel blend from 0 to 1, Speed is the smoothed horizontal hip speed in m/s,
            /// and Crouch is the crouch depth from 0 to 1.
            /// </summary>
            public float W, Speed, Crouch;
            public Vector3 LastHips;
            public bool HaveLast;
            /// <summary>
            /// The rest foot rotations are stored relative to the body's facing and are captured
            /// only while standing unblended.
            /// </summary>
            public bool HaveRest;
            public Quaternion RestL = Quaternion.identity, RestR = Quaternion.identity;
            public bool ToeIsPoint, ToeDecided, Logged;
            public float GroundY, RestAnkleH;
            public bool HaveOut;
            public Quaternion LastOutL = Quaternion.identity, LastOutR = Quaternion.identity;
            /// <summary>
            /// Set by Guard; once set, this rig is skipped for the rest of the level.
            /// </summary>
            public bool Off;
            public int Jumps;
        }

        /// <summary>
        /// Keyed by HeptaRig pointer, so a manager with several rig kinds gets one Legs record per
        /// rig.
        /// </summary>
        static readonly Dictionary<nint, Legs> _rigs = new Dictionary<nint, Legs>();
        /// <summary>
        /// The last foot positions written for each manager, used to spot a repeated solver call
        /// whose targets already carry this frame's output.
        /// </summary>
        static readonly Dictionary<nint, Output> _outputs = new Dictionary<nint, Output>();
        static readonly Dictionary<nint, (int frame, bool grounded)> _grounded = new Dictionary<nint, (int, bool)>();
        /// <summary>
        /// Scratch list, because entries cannot be removed from _rigs while it is being enumerated.
        /// </summary>
        static readonly List<nint> _gone = new List<nint>();

        /// <summary>
        /// The frame and foot positions recorded by Remember.
        /// </summary>
        class Output
        {
            public int Frame = -1;
            public Vector3 Lf, Rt;
        }

        static float _nextWarn;
        /// <summary>
        /// The error count is never reset, so 30 failures in total, consecutive or not, set _off.
        /// </summary>
        static int _errors;
        static bool _off;
        static bool _ran;
        static float _nextPrune;

        public override void OnUpdate()
        {
            // Runs the prune at most once every 5 seconds, and not at all while no rigs are
            // tracked.
            if (Time.time < _nextPrune || _rigs.Count == 0) return;
            _nextPrune = Time.time + 5f;
            _gone.Clear();
            foreach (var kv in _rigs)
                if (kv.Value.Rm == null) _gone.Add(kv.Key);
            foreach (var k in _gone) _rigs.Remove(k);
        }

        static bool Kneeling()
        {
            // Reports kneeling once any tracked rig is more than half blended in.
            foreach (var s in _rigs.Values)
                if (s.W > 0.5f) return true;
            return false;
        }

        static void ShowInfo()
        {
            var me = Player.RigManager;
            Legs best = null;
            var kinds = new List<string>();
            foreach (var s in _rigs.Values)
            {
                // Only rigs under the local player's manager are shown; among those, the one with
                // the deepest crouch supplies the numbers.
                if (me == null || s.Manager != me.Pointer) continue;
                kinds.Add(s.Kind + (s.Off ? " (off)" : ""));
                if (best == null || s.Crouch > best.Crouch) best = s;
            }
            string info = !_ran
                ? "The leg hook hasn't run yet (it goes in a few seconds after you load into a level)."
                : best == null
                    ? "No legs of yours found yet."
                    : $"Crouch {best.Crouch:P0}, kneel {best.W:P0}, speed {best.Speed:0.0} m/s. " +
                      $"Rigs: {string.Join(", ", kinds)}";
            Log.Msg("Leg info: " + info);
            // The popup is wrapped in try so that a failed notification cannot escape the menu
            // callback; the log line is already written by this point.
            try
            {
                Notifier.Send(new Notification
                {
                    Title = "Crouch Pose", Message = info,
                    PopupLength = 6f, ShowTitleOnPopup = true,
                });
            }
            catch { }
        }

        // Runs before the game solves the legs: it reads the foot targets the
        // game passes in and rewrites them.
        static void SolveLegsPrefix(Hept __instance,
            ref SimpleTransform footstepLf, ref SimpleTransform footstepRt,
            ref SimpleTransform ankleLf, ref SimpleTransform ankleRt,
            ref Vector3 toeLf, ref Vector3 toeRt)
        {
            // _off covers the whole session once repeated failures trip it.
            if (_off || !Enabled.Value) return;
            try
            {
                Solve(__instance, ref footstepLf, ref footstepRt, ref ankleLf, ref ankleRt, ref toeLf, ref toeRt);
            }
            catch (Exception e)
            {
                // A failure skips only the current call, leaving the game's own targets untouched.
                // Warnings are throttled to one every 10 seconds of real time.
                if (++_errors >= 30)
                {
                    _off = true;
                    Log.Warning("Crouch pose is off until you restart (it kept failing): " + e.Message);
                }
                else if (Time.realtimeSinceStartup >= _nextWarn)
                {
                    _nextWarn = Time.realtimeSinceStartup + 10f;
                    Log.Warning("Crouch pose: " + e.Message);
                }
            }
        }

        // Foot/toe maths: the front foot gets flat, the back foot on its
        // toes, with the ground and each leg distance kept.
        static void Solve(Hept rig,
            ref SimpleTransform fsL, ref SimpleTransform fsR,
            ref SimpleTransform anL, ref SimpleTransform anR,
            ref Vector3 toeL, ref Vector3 toeR)
        {
            if (rig == null) return;
            _ran = true;
            nint ptr = rig.Pointer;
            // The first sight of a rig creates its record. The type name lookup is guarded because
            // it feeds only the log and info text.
            if (!_rigs.TryGetValue(ptr, out var s))
            {
                var man = rig.manager;
                if (man == null) return;
                s = new Legs { Manager = man.Pointer, Rm = man, Body = man.GetComponentInChildren<SLZ_Body>() };
                try { s.Kind = rig.GetIl2CppType().Name; } catch { }
                _rigs[ptr] = s;
            }
            if (s.Off || s.Rm == null) return;

            var me = Player.RigManager;
            bool mine = me != null && me.Pointer == s.Manager;
            if (!mine && !Others.Value) return;

            int frame = Time.frameCount;
            // If this manager already got output this frame and the incoming feet sit within 1 mm
            // of it, the targets already hold the kneel, and applying it again would stack the
            // offset.
            if (_outputs.TryGetValue(s.Manager, out var prev) && prev.Frame == frame
                && (fsL.position - prev.Lf).sqrMagnitude < 1e-6f
                && (fsR.position - prev.Rt).sqrMagnitude < 1e-6f) return;

            var hipLf = rig.m_hipLf;
            var hipRt = rig.m_hipRt;
            var kneeLf = rig.m_kneeLf;
            var footLf = rig.m_footLf;
            if (hipLf == null || hipRt == null || kneeLf == null || footLf == null) return;

            Vector3 hipA = hipLf.position, hipB = hipRt.position;
            float thigh = Vector3.Distance(hipA, kneeLf.position);
            float shin = Vector3.Distance(kneeLf.position, footLf.position);
            float leg = thigh + shin;
            // Legs shorter than 0.2 m are skipped. scale is the leg length relative to 0.85 m: a
            // 1.2 m leg gives 1.41, and a 0.3 m leg clamps to 0.5.
            if (leg < 0.2f || !Safe.Finite(hipA) || !Safe.Finite(hipB)) return;
            float scale = Mathf.Clamp(leg / 0.85f, 0.5f, 2f);

            Vector3 hips = (hipA + hipB) * 0.5f;
            // The hip axis is flattened, so that body pitch does not tilt forward. For example,
            // right (1,0,0) crossed with up gives forward (0,0,1).
            Vector3 right = hipB - hipA;
            right.y = 0f;
            if (right.sqrMagnitude < 1e-6f) return;
            right.Normalize();
            Vector3 fwd = Vector3.Cross(right, Vector3.up);
            Quaternion body = Quaternion.LookRotation(fwd, Vector3.up);

            // The solver can run more than once per frame for one rig, so the state updates only
            // on the first call.
            if (s.Frame != frame)
            {
                // How fast the hips move, for the walking fade.
                float dt = Mathf.Max(Time.deltaTime, 1e-4f);
                Vector3 drift = s.HaveLast ? hips - s.LastHips : Vector3.zero;
                drift.y = 0f;
                float spd = drift.magnitude / dt;
                // A jump above 20 m/s is treated as a teleport rather than walking. Smoothing at
                // 60 fps moves about 15% of the way toward the new speed each frame.
                if (spd > 20f) spd = 0f;
                s.Speed = Mathf.Lerp(s.Speed, spd, 1f - Mathf.Exp(-10f * dt));
                s.LastHips = hips;
                s.HaveLast = true;

                bool grounded = Grounded(s, frame);

                // How deep the crouch is, from the hips and this rig's own
                // lowest foot (so another rig standing nearby cannot raise it).
                if (s.W < 0.02f && grounded)
                {
                    s.GroundY = Mathf.Min(fsL.position.y, fsR.position.y);
                    s.RestAnkleH = Mathf.Clamp((anL.position.y + anR.position.y) * 0.5f - s.GroundY, 0f, 0.25f * scale);

                    Quaternion inv = Quaternion.Inverse(body);
                    s.RestL = inv * fsL.rotation;
                    s.RestR = inv * fsR.rotation;
                    DecideToe(s, toeL, anL.position, leg);
                    s.HaveRest = true;
                }

                // Foot plane taken from this rig's own lowest foot: the game
                // grounds the rig a little differently each frame, so the
                // crouch measures against it rather than the armature.
                s.Crouch = Mathf.InverseLerp(0.93f, 0.55f,
                    (hips.y - (s.GroundY + s.RestAnkleH)) / leg);

                // This keeps a seat, a knocked over rig, a shut down rig, or
                // a player flying a helicopter all from kneeling.
                bool on = s.HaveRest && grounded
                    && s.Rm.activeSeat == null && !Ragdolled(s.Rm)
                    && (!mine || Heli.HeliMod.Piloting == null);

                // The kneel ramps from the start depth to 0.35 past it and fades between 0.15 and
                // 0.45 m/s. With start 0.35, Crouch 0.466 and speed 0.3, the ramp gives 0.331,
                // SmoothStep gives 0.256, and the speed fade halves that to 0.128.
                float start = Mathf.Clamp(KneelStart.Value / 100f, 0f, 0.9f);
                float wanted = on
                    ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, start + 0.35f, s.Crouch))
                      * (1f - Mathf.InverseLerp(0.15f, 0.45f, s.Speed))
                    : 0f;
                // W moves at most 4 per second, so going from standing to a full kneel takes at
                // least 0.25 s.
                s.W = Mathf.MoveTowards(s.W, wanted, 4f * dt);
                s.Frame = frame;
            }

            if (s.W <= 0.001f)
            {
                // The untouched targets are still recorded for the repeat check. HaveOut is
                // cleared so that Guard does not compare across a gap.
                Remember(s.Manager, frame, fsL.position, fsR.position);
                s.HaveOut = false;
                return;
            }

            // The kneeling foot goes at the hips; the other one stays planted.
            bool leadRight = CurrentSide != KneelSide.RightKnee;
            float w = s.W;

            float toes = Mathf.Clamp(ToesDeg.Value, 0f, 80f);
            if (leadRight)
            {
                Rear(s, ref fsL, ref anL, ref toeL, hipA, thigh, shin, leg, scale, fwd, body, s.RestL, false, toes, w);
                Lead(s, ref fsR, ref anR, ref toeR, hipB, thigh, shin, leg, scale, fwd, right, body, s.RestR, true, w);
            }
            else
            {
                Lead(s, ref fsL, ref anL, ref toeL, hipA, thigh, shin, leg, scale, fwd, right, body, s.RestL, false, w);
                Rear(s, ref fsR, ref anR, ref toeR, hipB, thigh, shin, leg, scale, fwd, body, s.RestR, true, toes, w);
            }
            Guard(s, fsL.rotation, fsR.rotation);
            Remember(s.Manager, frame, fsL.position, fsR.position);
        }

        // The kneeling foot at the hips, with the toe behind it so the foot
        // tips onto its toes. The knee is pushed forward into the body's arc.
        static void Rear(Legs s, ref SimpleTransform fs, ref SimpleTransform an, ref Vector3 toe,
            Vector3 hip, float thigh, float shin, float leg, float scale,
            Vector3 fwd, Quaternion body, Quaternion rest, bool onRight, float toes, float w)
        {
            // Heights are measured from this rig's own ground plane. floor is the ankle height
            // that lets the foot tip over; with toes at 45 and scale 1, the sine term gives 0.141
            // m.
            float hipH = hip.y - s.GroundY;
            float ankleH = 0.06f * scale;
            float floor = Mathf.Max(Mathf.Max(s.RestAnkleH, 0.1f * scale),
                0.14f * scale * Mathf.Sin((toes + 15f) * Mathf.Deg2Rad) + 0.02f * scale);
            float sx;
            // When the hip is too high for the thigh to reach ankleH, the knee sits straight below
            // the hip and ankleH is raised to meet it.
            if (hipH - ankleH <= thigh)
                sx = 0.5f * Mathf.Sqrt(Mathf.Max(thigh * thigh - (hipH - ankleH) * (hipH - ankleH), 0f));
            else
            {
                sx = 0f;
                ankleH = hipH - thigh;
            }
            // back is how far the ankle sits behind the hip. For example, with thigh 0.42, shin
            // 0.43, hipH 0.5 and scale 1: sx is 0, ankleH becomes 0.08, start is 0.426, and back
            // is -0.426.
            float start = Mathf.Sqrt(Mathf.Max(shin * shin - (ankleH - floor) * (ankleH - floor), 0f));
            float back = Mathf.Clamp(sx - start, -0.9f * leg, 0f);

            Vector3 ankle = new Vector3(hip.x, s.GroundY + floor, hip.z) + fwd * back;
            // The yaw is 15 degrees with opposite signs for each side, applied before pitching the
            // foot by the toe angle.
            Quaternion turn = Quaternion.AngleAxis(onRight ? 15f : -15f, Vector3.up)
                            * Quaternion.AngleAxis(toes, Vector3.right);

            Place(s, ref fs, ref an, ref toe, ankle, body * turn * rest, w, true);
        }

        // The other foot, planted in front.
        static void Lead(Legs s, ref SimpleTransform fs, ref SimpleTransform an, ref Vector3 toe,
            Vector3 hip, float thigh, float shin, float leg, float scale,
            Vector3 fwd, Vector3 right, Quaternion body, Quaternion rest, bool onRight, float w)
        {
            float hipH = hip.y - s.GroundY;
            // ankleH here is the hip height left for the thigh above a vertical shin. sx is the
            // thigh's horizontal reach, held to between 0.1 and 0.9 of leg length; with hipH 0.5,
            // shin 0.43 and rest 0.08, this gives 0.42 m forward.
            float ankleH = hipH - (shin + s.RestAnkleH);
            float sx = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(thigh * thigh - ankleH * ankleH, 0f)), 0.1f * leg, 0.9f * leg);

            // right points from the left hip to the right hip, so each lead foot moves 4 cm times
            // scale toward its own side.
            Vector3 ankle = new Vector3(hip.x, s.GroundY + s.RestAnkleH, hip.z) + fwd * sx
                          + right * ((onRight ? 1f : -1f) * 0.04f * scale);
            Quaternion turn = Quaternion.AngleAxis(onRight ? 6f : -6f, Vector3.up);

            Place(s, ref fs, ref an, ref toe, ankle, body * turn * rest, w, false);
        }

        static void Place(Legs s, ref SimpleTransform fs, ref SimpleTransform an, ref Vector3 toe,
            Vector3 ankle, Quaternion turn, float w, bool onToes)
        {
            Vector3 pivot = an.position;
            // q is the world rotation that carries the current foot rotation onto the target
            // rotation, applied about the current ankle.
            Quaternion q = turn * Quaternion.Inverse(fs.rotation);
            if (!Finite(q)) return;

            // Raise the ankle just enough for the toes to touch the ground.
            if (onToes)
            {
                // Finds the lowest point of the rotated foot relative to the ankle, including the
                // toe when it is a point, and lifts the ankle so that point clears the ground by 1
                // cm.
                float low = (q * (fs.position - pivot)).y;
                if (s.ToeIsPoint) low = Mathf.Min(low, (q * (toe - pivot)).y);
                ankle.y = Mathf.Max(ankle.y, s.GroundY - low + 0.01f);
            }

            // Both the rotation and the move are scaled by w. Results that are not finite, or that
            // would move the ankle more than 2 m, are dropped for this call.
            q = Quaternion.Slerp(Quaternion.identity, q, w);
            Vector3 shift = (ankle - pivot) * w;
            if (!Safe.Finite(shift) || shift.sqrMagnitude > 4f) return;

            fs.position = pivot + q * (fs.position - pivot) + shift;
            fs.rotation = q * fs.rotation;
            an.position = pivot + shift;
            an.rotation = q * an.rotation;
            // A toe that is a point moves with the foot, while a toe that is a direction is only
            // rotated.
            toe = s.ToeIsPoint ? pivot + q * (toe - pivot) + shift : q * toe;
        }

        static bool Finite(Quaternion q) => Safe.Finite(q.x) && Safe.Finite(q.y) && Safe.Finite(q.z) && Safe.Finite(q.w);

        // Whether the toes are a direction or a point, judged the first time
        // the ankle could not have stooped yet (next to the hips).
        static void DecideToe(Legs s, Vector3 toe, Vector3 ankle, float leg)
        {
            // early means the ankle lies within 1.5 m plus 0.35 leg of the world origin. Such a
            // verdict is provisional and is kept only until a later one. Each call outside that
            // range judges again, and logging happens once. On a 0.85 m leg, a toe closer than
            // 0.2975 m to the ankle counts as a point.
            float dist = (toe - ankle).magnitude;
            bool early = ankle.magnitude < 0.35f * leg + 1.5f;
            if (early && s.ToeDecided) return;
            s.ToeIsPoint = dist < 0.35f * leg;
            s.ToeDecided = !early;
            if (s.Logged || !s.ToeDecided) return;
            s.Logged = true;
            Log.Msg($"Legs on {s.Kind}: toe {(s.ToeIsPoint ? "is a point" : "is a direction")} " +
                    $"(|toe-ankle| {dist:0.000}, |toe| {toe.magnitude:0.000}, leg {leg:0.00} m)");
        }

        static void Remember(nint manager, int frame, Vector3 lf, Vector3 rt)
        {
            if (!_outputs.TryGetValue(manager, out var o)) _outputs[manager] = o = new Output();
            o.Frame = frame;
            o.Lf = lf;
            o.Rt = rt;
        }

        // A rig that keeps jumping around has its kneel turned off on its own.
        static void Guard(Legs s, Quaternion outL, Quaternion outR)
        {
            // Rotation jumps are counted only while the rig is well blended and nearly still. Each
            // output change over 40 degrees adds one and each calm frame removes one, so a net
            // count above 12 turns this rig off.
            if (s.HaveOut && s.W > 0.3f && s.Speed < 0.5f)
            {
                if (Mathf.Max(Quaternion.Angle(s.LastOutL, outL), Quaternion.Angle(s.LastOutR, outR)) > 40f)
                    s.Jumps++;
                else if (s.Jumps > 0)
                    s.Jumps--;
                if (s.Jumps > 12)
                {
                    s.Off = true;
                    s.W = 0f;
                    Log.Warning("Crouch pose: the legs on " + s.Kind + " kept jumping around, " +
                                "so the kneel is off for that rig (the rest still kneels).");
                }
            }
            // The last output rotations are stored on every call, even outside the counting
            // window.
            s.LastOutL = outL;
            s.LastOutR = outR;
            s.HaveOut = true;
        }

        // Whether a rig is standing on its feet, read once per frame per rig.
        static bool Grounded(Legs s, int frame)
        {
            // Cached per manager and per frame, so all rigs of one manager read the same answer.
            if (_grounded.TryGetValue(s.Manager, out var g) && g.frame == frame) return g.grounded;
            // Starts as grounded and checks at most the first two footsteps. If reading them
            // throws, the answer found so far is kept.
            bool grounded = true;
            try
            {
                var f = s.Body != null && s.Body.locomotion != null ? s.Body.locomotion.footsteps : null;
                if (f != null)
                    for (int i = 0; i < f.Length && i < 2; i++)
                        if (f[i] != null && !f[i].isGrounded) grounded = false;
            }
            catch { }
            _grounded[s.Manager] = (frame, grounded);
            return grounded;
        }

        static bool Ragdolled(RigManager rm)
        {
            try
            {
                var phys = rm.physicsRig;
                if (phys == null) return false;
                // A shut-down physics rig or torso counts as ragdolled. For the local player only,
                // disabled ball locomotion counts as ragdolled too, and any exception counts as
                // not ragdolled.
                if (phys.shutdown || (phys.torso != null && phys.torso.shutdown)) return true;
                return rm == Player.RigManager && !phys.ballLocoEnabled;
            }
            catch { return false; }
        }
    }
}
