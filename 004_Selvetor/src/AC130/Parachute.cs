using System;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace AC130
{
    /// <summary>
    /// Personal parachute: a chest-pull gesture opens it while falling or high up; while open it
    /// steers the physics rig into a slow glide, and it closes on landing, when carried, or on a
    /// second pull (cut-away).
    /// </summary>
    internal static class Parachute
    {
        internal static bool Active { get { return _state == State.Open; } }
        internal static Vector3 HarnessPos { get; private set; }
        internal static float Yaw { get { return _yaw; } }
        internal static float Roll { get { return _roll; } }
        /// <summary>
        /// Closing reports the amount still open, falling from 1 to 0 as _close rises.
        /// </summary>
        internal static float OpenAmount { get { return _state == State.Open ? _open : _state == State.Closing ? 1f - _close : 0f; } }

        /// <summary>True while the chute is open or closing.</summary>
        internal static bool Visible { get { return _state != State.Packed; } }

        enum State { Packed, Open, Closing }

        const float GlideSpeed = 5.5f;
        const float SlowFall = 2.3f;
        const float FastFall = 5.5f;
        const float OpenTime = 1.1f;
        const float CloseTime = 0.45f;

        internal static void Update(float dt)
        {
            var rm = Player.RigManager;
            var head = Player.Head;
            if (rm == null || head == null) { Remove(); return; }     // unloads clear the chute

            // Falling speed (positive downward): feeds the landing check and the deploy rule.
            float hy = head.position.y;
            // The first frame after load uses _lastHeadY of 0, so one spike is possible; the
            // deploy rule tolerates it because it also checks height.
            _fallSpeed = dt > 0f ? (_lastHeadY - hy) / dt : 0f;
            _lastHeadY = hy;

            bool pull = ChestPull(head);
            // Rising edge only: holding the pull does not re-trigger, so cut-away needs a release
            // and a second pull.
            bool down = pull && !_lastPull;
            _lastPull = pull;

            switch (_state)
            {
                case State.Packed:
                    if (down && AC130Mod.ParachutesOn.Value && CanDeploy(rm)) Deploy(rm);
                    break;

                case State.Open:
                    _open = Mathf.Min(1f, _open + dt / OpenTime);
                    Pose(head, dt);
                    _model.SetOpen(_open);
                    float under = GroundBelow(rm, 3f);
                    _stillTime = Mathf.Abs(_fallSpeed) < 0.3f ? _stillTime + dt : 0f;
                    // The 0.8 s grace stops deploying near the ground or while briefly still from
                    // closing straight away.
                    if ((Time.time - _openedAt > 0.8f && (under < 0.35f || _stillTime > 0.5f))
                        || Carry.Riding != null) Close();
                    else if (down && Time.time - _openedAt > 1.0f) CutAway();
                    break;

                case State.Closing:
                    _close += dt / CloseTime;
                    if (_model != null)
                    {
                        _model.SetOpen(1f - _close);
                        var fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                        // Cut-away: the canopy flies up and back; a normal close lets it sink
                        // down behind the harness.
                        _model.Root.transform.position = _cut
                            ? HarnessPos + Vector3.up * (_close * 6f) - fwd * (_close * 10f)
                            : HarnessPos + Vector3.down * (_close * 2f) - fwd * (_close * 1.5f);
                    }
                    if (_wind != null) _wind.volume = 0.35f * (1f - _close);
                    // Remove runs at full close, after the canopy finishes its fly-off or sink.
                    if (_close >= 1f) Remove();
                    break;
            }
        }

        // The glide, every fixed step: pull each rig body's velocity toward a target set by the
        // head's heading and pitch, blended in as the canopy opens.
        internal static void FixedStep()
        {
            if (_state != State.Open || _bodies == null || Player.Head == null) return;
            var look = Player.Head.forward;
            var dir = new Vector3(look.x, 0f, look.z);
            // Looking straight up or down has no horizontal heading, so the canopy's yaw steers
            // instead.
            if (dir.sqrMagnitude < 0.01f) dir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            dir.Normalize();

            float alt = Mathf.Clamp01(-look.y * 1.6f);   // looking down dives: less glide, faster fall
            float glide = GlideSpeed * Mathf.Max(0.1f, AC130Mod.ChuteGlide.Value);
            float fall = Mathf.Max(0.1f, AC130Mod.ChuteFall.Value);
            // A full dive keeps 55% of the glide speed.
            var target = dir * (glide * (1f - 0.45f * alt))
                         + Vector3.down * (Mathf.Lerp(SlowFall, FastFall, alt) * fall);

            // _open goes 0 to 1 over OpenTime; smoothstep gives 0.5 at half open and a flat start
            // and end.
            float t = _open * _open * (3f - 2f * _open);   // smoothstep: ease the blend on/off
            float strength = Mathf.Lerp(0.8f, 3.5f, t);
            for (int i = 0; i < _bodies.Length; i++)
            {
                var rb = _bodies[i];
                // Kinematic bodies are driven elsewhere, and forces on them have no effect.
                if (rb == null || rb.isKinematic) continue;
                // Acceleration mode ignores mass, so light and heavy rig parts converge at the
                // same rate.
                var add = (target - rb.velocity) * strength * t;
                // Cancel gravity's share while blended.
                if (rb.useGravity) add -= Physics.gravity * t;
                rb.AddForce(add, ForceMode.Acceleration);
            }
        }

        // Deploys at once, without the gesture.
        internal static void DeployNow()
        {
            var rm = Player.RigManager;
            if (rm != null && Player.Head != null && _state != State.Open) Deploy(rm);
        }

        static void Deploy(RigManager rm)
        {
            // Clears any closing canopy first so a redeploy doesn't leave a second model behind.
            Remove();
            try { _bodies = rm.physicsRig != null ? rm.physicsRig.GetComponentsInChildren<Rigidbody>() : null; }
            catch { _bodies = null; }
            if (_model == null) _model = ChuteModel.Create("AC130_Parachute");
            // A model whose root was destroyed (e.g. by an unload) is rebuilt.
            if (_model.Root == null) _model = ChuteModel.Create("AC130_Parachute");
            _yaw = Player.Head.eulerAngles.y;
            _roll = 0f;
            _open = 0f;
            _openedAt = Time.time;
            _stillTime = 0f;
            _state = State.Open;
            Pose(Player.Head, 0f);
            _model.SetOpen(0.01f);
            PlaneAudio.PlayAt(PlaneAudio.Launch(), HarnessPos + Vector3.up * 3f, 0.9f, 0.45f, 4f);
            // Wind loop rides on the model root.
            _wind = _model.Root.GetComponent<AudioSource>() ?? _model.Root.AddComponent<AudioSource>();
            _wind.clip = PlaneAudio.Wind();
            _wind.loop = true;
            _wind.spatialBlend = 0.6f;
            _wind.volume = 0.35f;
            _wind.Play();
            AC130Mod.OnChute(true);
        }

        // Landing: the glide stops and the canopy deflates over CloseTime.
        static void Close()
        {
            if (_state != State.Open) return;
            _state = State.Closing;
            _close = 0f;
            _cut = false;
            AC130Mod.OnChute(false);
        }

        // A second chest pull releases the canopy, which flies off; the player free-falls.
        internal static void CutAway()
        {
            if (_state != State.Open) return;
            // Close does the state change; _cut is set afterwards so Closing uses the fly-away
            // path.
            Close();
            _cut = true;
            _close = 0f;
        }

        // Packs the chute away at once: glide, wind and model.
        internal static void Remove()
        {
            bool wasOpen = _state == State.Open;
            _state = State.Packed;
            _bodies = null;
            if (_wind != null) _wind.Stop();
            if (_model != null) _model.Destroy();
            _model = null;
            // Only a chute torn down while open reports closing here; Close already reported it
            // otherwise.
            if (wasOpen) AC130Mod.OnChute(false);
        }

        static void Pose(Transform head, float dt)
        {
            HarnessPos = head.position + Vector3.down * 0.45f;    // worn slightly low
            float h = head.eulerAngles.y;
            float prev = _yaw;
            // Turns at most 70 degrees per second; the tiny extra lets a zero dt still move
            // forward.
            _yaw = Mathf.MoveTowardsAngle(_yaw, h, 70f * dt + 0.0001f);
            float rate = dt > 0f ? Mathf.DeltaAngle(prev, _yaw) / dt : 0f;
            // Banks against the turn rate, e.g. 70 deg/s gives a -24.5 target clamped to -22.
            _roll = Mathf.Lerp(_roll, Mathf.Clamp(-rate * 0.35f, -22f, 22f), Mathf.Min(1f, 3f * dt));

            _model?.SetPose(HarnessPos, _yaw, _roll);
        }

        // Either hand within 25 cm of the chest point with trigger or grip held.
        static bool ChestPull(Transform head)
        {
            // Chest is 0.38 m below and 0.1 m ahead of the head along its yaw, ignoring pitch.
            var chest = head.position + Quaternion.Euler(0, head.eulerAngles.y, 0) * new Vector3(0f, -0.38f, 0.1f);
            bool left = Player.LeftHand != null
                        && (Player.LeftHand.transform.position - chest).sqrMagnitude < 0.25f * 0.25f
                        && (Controls.Left.Trigger || Controls.Left.Grip);
            bool right = Player.RightHand != null
                         && (Player.RightHand.transform.position - chest).sqrMagnitude < 0.25f * 0.25f
                         && (Controls.Right.Trigger || Controls.Right.Grip);
            return left || right;
        }

        // Allowed when more than 4 m above the ground or falling fast, never while carried.
        static bool CanDeploy(RigManager rm)
        {
            if (Carry.Riding != null) return false;
            // Falling faster than 8 m/s also allows deploy, which covers falls with no ground
            // within 2 km.
            return GroundBelow(rm, 2000f) > 4f || _fallSpeed > 8f;
        }

        // Distance down to the nearest hit that isn't part of the player's own rig.
        static float GroundBelow(RigManager rm, float max)
        {
            var core = rm.physicsRig != null ? rm.physicsRig.centerOfPressure : null;
            // Starting 0.3 m up makes a ground contact exactly at the start point still hit; the
            // offset is subtracted afterwards.
            var from = (core != null ? core.position : Player.Head.position - Vector3.up * 1.6f)
                       + Vector3.up * 0.3f;
            if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(16);
            // Layer mask ~4 leaves out layer 2 (Ignore Raycast).
            int n = Physics.RaycastNonAlloc(from, Vector3.down, _hits, max + 0.3f, ~4, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var hit = _hits[i];
                if (hit.collider == null || hit.distance >= best) continue;
                var owner = hit.collider.GetComponentInParent<RigManager>();
                // Hits on the player's own rig are skipped, so the ray sees past the body to the
                // ground.
                if (owner != null && owner == rm) continue;
                best = hit.distance;
            }
            // No hit returns MaxValue, which reads as very high for deploy and never as landed.
            return best != float.MaxValue ? best - 0.3f : float.MaxValue;
        }

        static State _state;
        static bool _cut;
        static bool _lastPull;
        static ChuteModel _model;
        static AudioSource _wind;
        static Rigidbody[] _bodies;
        static float _open, _close, _openedAt, _yaw, _roll, _stillTime, _lastHeadY, _fallSpeed;
        static Il2CppStructArray<RaycastHit> _hits;
    }
}
