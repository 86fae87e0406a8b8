using MelonLoader;
using UnityEngine;
using UnityEngine.XR;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;

namespace Selvetor
{
    /// <summary>
    /// Reads the head's pitch/yaw/roll from the VR headset, in degrees, for head-steering
    /// the aircraft. Takes a new neutral yaw whenever reading resumes after a short pause
    /// or the click is pressed.
    /// </summary>
    internal static partial class HeadSteer
    {
        /// <summary>
        /// Degrees of tilt ignored before any output, shared by all three axes.
        /// </summary>
        const float DeadZone = 6f;
        /// <summary>
        /// Tilt at which output is full. For example, pitch 15.5° gives (15.5 - 6) / (25 - 6) =
        /// 0.5.
        /// </summary>
        const float PitchFull = 25f;
        const float YawFull = 30f;
        const float RollFull = 25f;
        /// <summary>
        /// Far in the past, so the first Read counts as resuming and takes a neutral yaw.
        /// </summary>
        private static float _lastRead = -10f;

        static bool _set, _wasClick;
        static float _started;
        static float _neutralYaw;
        static bool _loggedHead, _loggedHand;

        /// <summary>Forget the neutral point if reading has stopped for a moment.</summary>
        internal static void Recenter()
        {
            // Same gap as in Read, so both agree on when reading has paused.
            if (Time.time - _lastRead > Idle) _set = false;
        }

        private const float Idle = 0.1f;

        /// <param name="click">Held down this frame. Each press takes a new neutral point.</param>
        internal static bool Read(bool click, out float pitch, out float yaw, out float roll)
        {
            pitch = yaw = roll = 0f;

            // Ask for the headset directly.
            if (!Tracked(XRNode.Head, out var body))
            {
                // Desktop/unsupported headset state. Use the rig head rather than
                // pretending the controller is attached to the player's head.
                var rig = BoneLib.Player.ControllerRig;
                Transform head = null;
                try { head = rig != null ? (rig.headset != null ? rig.headset : rig.m_head) : null; }
                catch { }
                if (head == null) head = BoneLib.Player.Head;
                if (head == null) return false;
                var root = rig != null ? (rig.vrRoot != null ? rig.vrRoot : rig.transform) : null;
                // The head's turn relative to the rig root, so turning the rig itself is not read
                // as a head turn.
                body = root != null ? Quaternion.Inverse(root.rotation) * head.rotation : head.rotation;
            }

            // Where the head is looking and where its right side points.
            var lookDir = body * Vector3.forward;
            var rightDir = body * Vector3.right;

            // Tilt of a head axis away from level, in degrees.
            static float ToDegrees(float v) => Mathf.Asin(Mathf.Clamp(v, -1f, 1f)) * Mathf.Rad2Deg;
            // Pitch is positive when looking down. Roll is positive when the right side of the
            // head dips.
            float rawPitch = ToDegrees(-lookDir.y);
            float rawRoll = ToDegrees(-rightDir.y);
            float rawYaw = Mathf.Atan2(lookDir.x, lookDir.z) * Mathf.Rad2Deg;   // + is right of ahead

            // A gap longer than Idle game-seconds takes a new neutral yaw and restarts the
            // warm-up.
            if (Time.time - _lastRead > Idle) { _set = false; _started = Time.time; }
            _lastRead = Time.time;

            // Recenters on the press only. Holding the click does not keep re-zeroing.
            if (!_set || (click && !_wasClick))
            {
                _neutralYaw = rawYaw;
                _set = true;
            }
            _wasClick = click;

            // Warm the tilt in over the first 0.3-1.0s after reading resumes, so a recenter
            // never arrives as a step. Yaw is warmed the same way, not only the other two.
            float warm = Mathf.Clamp01((Time.time - _started - 0.3f) / 0.7f);
            // 0.65 s after resuming, warm is 0.5, so every axis is halved.
            pitch = Tilt(rawPitch, PitchFull) * warm;
            // DeltaAngle wraps the difference into -180..180, so turning past straight back does
            // not jump. Pitch and roll have no neutral point and are measured from level.
            yaw = Tilt(Mathf.DeltaAngle(_neutralYaw, rawYaw), YawFull) * warm;
            roll = Tilt(rawRoll, RollFull) * warm;

            // A NaN here would look like crazy flying, so drop the frame and re-zero.
            if (!float.IsFinite(pitch) || !float.IsFinite(yaw) || !float.IsFinite(roll))
            { pitch = yaw = roll = 0f; _set = false; }
            return true;
        }

        /// <summary>Straight from the XR device list.</summary>
        internal static bool Tracked(XRNode node, out Quaternion pose)
        {
            pose = Quaternion.identity;
            try
            {
                var d = InputDevices.GetDeviceAtXRNode(node);
                if (!d.isValid) return false;
                // The headset's centre-eye rotation is preferred. Device rotation is the fallback
                // for any node.
                if (node == XRNode.Head && d.TryGetFeatureValue(CommonUsages.centerEyeRotation, out pose)
                    && Sane(ref pose))
                    return Logged(node);
                if (d.TryGetFeatureValue(CommonUsages.deviceRotation, out pose) && Sane(ref pose))
                    return Logged(node);
            }
            catch { }
            pose = Quaternion.identity;
            return false;
        }

        static bool Logged(XRNode node)
        {
            ref bool done = ref node == XRNode.Head ? ref _loggedHead : ref _loggedHand;
            if (!done) { done = true; IxvaVel.Log.Msg("Head steering reads the XR device at " + node + "."); }
            return true;
        }

        private static bool Sane(ref Quaternion q)
        {
            float s = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            // Rejects rotations whose squared length is outside 0.8..1.25. A NaN fails both tests
            // and is rejected too. Accepted ones are renormalised.
            if (!(s > 0.8f && s < 1.25f)) return false;
            float inv = 1f / Mathf.Sqrt(s);
            q = new Quaternion(q.x * inv, q.y * inv, q.z * inv, q.w * inv);
            return true;
        }

        static float Tilt(float degrees, float full)
        {
            if (degrees > 180f) degrees -= 360f;        // past straight up/left, go the other way
            float d = Mathf.Abs(degrees);
            // Output is 0 inside the dead zone and rises from 0 at its edge, so there is no step.
            // It stays within -1..1.
            if (d < DeadZone) return 0f;
            return Mathf.Sign(degrees) * Mathf.Clamp01((d - DeadZone) / (full - DeadZone));
        }
    }
}
