/*
 * Runs the local player's parachute as a three-state machine (packed, open, closing) driven by
 * Update each frame and FixedStep each physics step. Update measures fall speed from the head's
 * height, turns a chest grab into a one-frame pull, deploys when there is room below, and closes
 * on touchdown or when Carry.Riding is set. While the canopy is open, FixedStep pushes every
 * non-kinematic body of the player's physics rig toward a glide velocity set by gaze. All of this
 * shares static state, so Remove is the single reset point: it destroys the model, stops the wind
 * audio and drops the body list.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace AC130
{
    // Local parachute deploy + ride. Open it by pulling at your chest, steer
    // by looking; it glides forward and caps fall speed. Closes on landing.
    internal static class Parachute
    {
        const float GlideSpeed = 5.5f;   // forward speed at full push
        const float SlowFall = 2.3f;     // straight-down speed fully open
        const float FastFall = 5.5f;     // ...and when you point at the ground
        /// <summary>
        /// Seconds for the canopy to open fully and to fold away; the open and close progress
        /// values advance by dt divided by these.
        /// </summary>
        const float OpenTime = 1.1f, CloseTime = 0.45f;

        /// <summary>
        /// Packed goes to Open on a chest pull, Open goes to Closing on touchdown or carry, and
        /// Closing goes to Packed once the fold finishes; Remove jumps to Packed from any state.
        /// </summary>
        internal enum State
        {
            Packed,
            Open,
            Closing
        }

        static State _state = State.Packed;
        static ChuteModel _model;
        static AudioSource _wind;
        static Rigidbody[] _bodies;
        /// <summary>
        /// _open and _close are 0..1 progress values, _openedAt is the Time.time of deploy, and
        /// _yaw and _roll are in degrees.
        /// </summary>
        static float _open, _close, _openedAt, _yaw, _roll;
        static float _stillTime;    // how long we've barely moved up or down
        static float _lastHeadY;
        /// <summary>
        /// Metres per second, positive while the head is dropping.
        /// </summary>
        static float _fallSpeed;
        /// <summary>
        /// Previous frame's pull, so a deploy fires only on the frame a grab starts and never
        /// repeats while the grab is held.
        /// </summary>
        static bool _lastPull;
        /// <summary>
        /// Created once and reused by every ground probe; at most 16 hits are collected per cast.
        /// </summary>
        static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> _hits;

        internal static bool Active => _state == State.Open;
        internal static Vector3 HarnessPos { get; private set; }
        internal static float Yaw => _yaw;
        internal static float Roll => _roll;
        /// <summary>
        /// Rises 0 to 1 while open, falls 1 to 0 while closing, and is 0 when packed.
        /// </summary>
        internal static float OpenAmount => _state == State.Open ? _open : _state == State.Closing ? 1f - _close : 0f;
        internal static bool Visible => _state != State.Packed;

        // --- per frame -----------------------------------------------------
        internal static void Update(float dt)
        {
            var rig = BoneLib.Player.RigManager;
            var head = BoneLib.Player.Head;
            if (rig == null || head == null)
            {
                // Without a rig or head nothing can be posed, so everything is torn down.
                Remove();
                return;
            }

            float desc = head.position.y;
            // Example: the head drops 0.1 between frames 0.02 s apart, giving (_lastHeadY - desc)
            // / dt = 5 m/s; a zero dt yields 0 instead of dividing by zero.
            _fallSpeed = dt > 0 ? (_lastHeadY - desc) / dt : 0f;
            _lastHeadY = desc;

            bool pull = ChestPull(head);
            bool pulled = pull && !_lastPull;
            _lastPull = pull;

            switch (_state)
            {
                case State.Packed:
                    // Requires a fresh pull, the mod setting turned on, and CanDeploy's air or
                    // speed check.
                    if (pulled && AC130Mod.ParachutesOn.Value && CanDeploy(rig)) Deploy(rig);
                    break;

                case State.Open:
                    _open = Mathf.Min(1f, _open + dt / OpenTime);
                    Pose(head, dt);
                    _model.SetOpen(_open);

                    // A short probe is enough here: beyond 3 m GroundBelow returns float.MaxValue,
                    // which fails the 0.35 check.
                    float rise = GroundBelow(rig, 3f);
                    // Counts continuous time with vertical speed under 0.3 m/s; any faster frame
                    // resets it to zero.
                    _stillTime = Mathf.Abs(_fallSpeed) < 0.3f ? _stillTime + dt : 0f;
                    // Touchdown: the canopy's been out a moment and we're
                    // actually down (stopped, or right above the ground).
                    bool touchdown = Time.time - _openedAt > 0.8f
                        && (rise < 0.35f || _stillTime > 0.5f);
                    // Being picked up by Carry also folds the canopy, even in mid-air.
                    if (touchdown || Carry.Riding != null) Close();
                    break;

                case State.Closing:
                    _close += dt / CloseTime;
                    if (_model != null)
                    {
                        _model.SetOpen(1f - _close);
                        // Over the fold the model sinks 2 m and slides 1.5 m back against the
                        // heading, measured from the last harness point.
                        _model.Root.transform.position = HarnessPos
                            + Vector3.down * (_close * 2f)
                            - Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward * (_close * 1.5f);
                    }
                    if (_wind != null) _wind.volume = 0.35f * (1f - _close);
                    // The state is already Closing here, so Remove does not send a second
                    // OnChute(false).
                    if (_close >= 1f) Remove();
                    break;
            }
        }

        // --- every physics step --------------------------------------------
        internal static void FixedStep()
        {
            // Runs only while fully Open; during Closing the rig gets no lift or steering.
            if (_state != State.Open || _bodies == null || BoneLib.Player.Head == null) return;

            Vector3 gaze = BoneLib.Player.Head.forward;
            var heading = new Vector3(gaze.x, 0, gaze.z);
            // Looking almost straight up or down leaves no usable horizontal heading, so the
            // canopy's own yaw is used instead.
            if (heading.sqrMagnitude < 0.01f)
                heading = Quaternion.Euler(0, _yaw, 0) * Vector3.forward;
            heading.Normalize();

            // Looking down dives: less forward speed, faster descent.
            float dive = Mathf.Clamp01(-gaze.y * 1.6f);
            // Example: looking down about 39° or more gives dive = 1, so forward speed falls to
            // 55% of GlideSpeed and descent rises from 2.3 to 5.5 m/s.
            var goal = heading * (GlideSpeed * (1f - CloseTime * dive))
                     + Vector3.down * Mathf.Lerp(SlowFall, FastFall, dive);

            // Smoothstep of the open amount: 0 at 0, 0.5 at 0.5, 1 at 1, so the effect eases in as
            // the canopy fills.
            float e = _open * _open * (3f - 2f * _open);
            float rate = Mathf.Lerp(0.8f, 3.5f, e);
            foreach (var b in _bodies)
            {
                if (b == null || b.isKinematic) continue;
                // Steers each body's velocity toward the goal. At _open 0.5, e is 0.5 and rate is
                // 2.15, so half the error times 2.15 is applied and half of gravity is cancelled;
                // fully open, gravity is cancelled entirely.
                var f = (goal - b.velocity) * rate * e;
                if (b.useGravity) f -= Physics.gravity * e;
                b.AddForce(f, ForceMode.Acceleration);
            }
        }

        // --- deploy / close ------------------------------------------------
        static void Deploy(RigManager rm)
        {
            // Clears any leftover model, audio or body list before a new ride starts.
            Remove();

            try
            {
                // If the body lookup fails or no physics rig exists, the canopy still shows but
                // FixedStep applies no forces.
                _bodies = rm.physicsRig != null
                    ? rm.physicsRig.GetComponentsInChildren<Rigidbody>()
                    : null;
            }
            catch { _bodies = null; }

            if (_model == null) _model = ChuteModel.Create("AC130_Parachute");
            // Rebuilds the model if its cached wrapper survived but its GameObject was destroyed.
            if (_model.Root == null) _model = ChuteModel.Create("AC130_Parachute");

            _yaw = BoneLib.Player.Head.eulerAngles.y;
            _roll = 0f;
            _open = 0f;
            _openedAt = Time.time;
            _stillTime = 0f;
            _state = State.Open;

            Pose(BoneLib.Player.Head, 0f);
            _model.SetOpen(0.01f);

            PlaneAudio.PlayAt(PlaneAudio.Launch(), HarnessPos + Vector3.up * 3f,
                0.9f, CloseTime, 4f);
            // Reuses an AudioSource already on the model root, otherwise adds one; Remove only
            // stops it.
            _wind = _model.Root.GetComponent<AudioSource>()
                    ?? _model.Root.AddComponent<AudioSource>();
            _wind.clip = PlaneAudio.Wind();
            _wind.loop = true;
            _wind.spatialBlend = 0.6f;
            _wind.volume = 0.35f;
            _wind.Play();

            AC130Mod.OnChute(true);
        }

        static void Close()
        {
            // Only an open canopy can start closing, so repeated touchdown frames do nothing.
            if (_state != State.Open) return;
            _state = State.Closing;
            _close = 0f;
            AC130Mod.OnChute(false);
        }

        internal static void Remove()
        {
            // OnChute(false) is sent here only when the ride is cut short while still open; Close
            // has already sent it otherwise.
            var wasOpen = _state == State.Open;
            _state = State.Packed;
            _bodies = null;
            if (_wind != null) _wind.Stop();
            _model?.Destroy();
            _model = null;
            if (wasOpen) AC130Mod.OnChute(false);
        }

        // Harness point and where the lines hang from.
        static void Pose(Transform head, float dt)
        {
            // The harness hangs 0.45 m below the head.
            HarnessPos = head.position + Vector3.down * CloseTime;

            // Turn toward where you look, banking into the turn.
            float headingY = head.eulerAngles.y;
            float prev = _yaw;
            // Yaw chases the head's heading at up to 70°/s; the tiny extra keeps the step positive
            // when dt is 0.
            _yaw = Mathf.MoveTowardsAngle(_yaw, headingY, 70f * dt + 0.0001f);
            float turn = dt > 0 ? Mathf.DeltaAngle(prev, _yaw) / dt : 0f;
            // The turn rate in °/s sets a bank of -0.35 times that rate, clamped to ±22°. A full
            // 70°/s turn would give 24.5°, so it is held at 22°; the roll eases toward that with
            // factor min(1, 3·dt).
            _roll = Mathf.Lerp(_roll, Mathf.Clamp(-turn * 0.35f, -22f, 22f), Mathf.Min(1f, 3f * dt));

            _model?.SetPose(HarnessPos, _yaw, _roll);
        }

        // Either hand at the chest, gripping or on the trigger, pulls it.
        static bool ChestPull(Transform head)
        {
            // Chest point: 0.38 m below the head and 0.1 m ahead along its flat heading, ignoring
            // head pitch.
            Vector3 p = head.position + Quaternion.Euler(0, head.eulerAngles.y, 0)
                * new Vector3(0f, -0.38f, 0.1f);
            // A hand counts if it is within 0.25 m (squared 0.0625) of that point with trigger or
            // grip held; the non-short-circuit | checks both hands.
            return (BoneLib.Player.LeftHand != null
                 && (BoneLib.Player.LeftHand.transform.position - p).sqrMagnitude < 0.25f * 0.25f
                 && (Controls.Left.Trigger || Controls.Left.Grip))
                | (BoneLib.Player.RightHand != null
                 && (BoneLib.Player.RightHand.transform.position - p).sqrMagnitude < 0.25f * 0.25f
                 && (Controls.Right.Trigger || Controls.Right.Grip));
        }

        static bool CanDeploy(RigManager rm)
        {
            if (Carry.Riding != null) return false;     // not while being carried

            // Plenty of air under you, or already falling fast.
            return GroundBelow(rm, 2000f) > 4f || _fallSpeed > 8f;
        }

        // Distance to the ground under the body, ignoring the player's own rig.
        static float GroundBelow(RigManager rm, float max)
        {
            // Casts from the rig's centre of pressure, or from 1.6 m below the head if it has
            // none, raised 0.3 m so the ray starts above nearby floor.
            var cop = rm.physicsRig != null ? rm.physicsRig.centerOfPressure : null;
            Vector3 o = (cop != null ? cop.position : BoneLib.Player.Head.position - Vector3.up * 1.6f)
                      + Vector3.up * 0.3f;

            _hits ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(16);
            // The mask skips only layer 2 and triggers are ignored; the extra 0.3 m covers the
            // raised origin.
            int n = Physics.RaycastNonAlloc(o, Vector3.down, _hits, max + 0.3f, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            float d = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                // RaycastNonAlloc returns hits in no set order, so the loop keeps the nearest hit
                // that is not part of this rig.
                if (h.collider == null || h.distance >= d) continue;
                var rm2 = h.collider.GetComponentInParent<RigManager>();
                if (rm2 != null && rm2 == rm) continue;
                d = h.distance;
            }
            // Removes the 0.3 m origin lift so the result is measured from the body point;
            // float.MaxValue means nothing was hit.
            return d == float.MaxValue ? float.MaxValue : d - 0.3f;
        }
    }
}
