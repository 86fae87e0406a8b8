using System;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FpvDrone;

// One flyable drone: a physics body plus a simulated flight controller.
//
//   - Normal – autopilot: the sticks set attitude and vertical speed, heading holds.
//   - Acro   – direct rate control: the sticks command body angular rates, thrust is
//     throttle-directed, and there is no recovery. You can flip, spin and crash.
//   - Travel – world-space velocity control.
// The kamikaze wing and the mini missile fly their own simplified models.
internal class Drone
{
    internal DroneType Type { get; private set; }
    internal GameObject Go { get; private set; }
    internal Rigidbody Rb { get; private set; }
    internal DroneModel Model { get; private set; }
    internal AudioSource Audio { get; private set; }
    private struct Spec { public float Mass, ThrustToWeight, TopSpeed, CrashDeltaV; }

    // per-type flight numbers: mass, thrust-to-weight (climb and hover authority), top speed
    // and the velocity change that counts as a crash.
    private static Spec SpecFor(DroneType type) => type switch
    {
        DroneType.War => new Spec { Mass = 1.4f, ThrustToWeight = 4.5f, TopSpeed = 36f, CrashDeltaV = 2.5f },
        DroneType.Wing => new Spec { Mass = 18f, ThrustToWeight = 1.0f, TopSpeed = 150f, CrashDeltaV = 12f },
        DroneType.Missile => new Spec { Mass = 3f, ThrustToWeight = 1.0f, TopSpeed = 220f, CrashDeltaV = 10f },
        _ => new Spec { Mass = 0.75f, ThrustToWeight = 6f, TopSpeed = 42f, CrashDeltaV = 5.5f },
    };
    private Spec _spec;

    // the heading the autopilot holds
    private float _headingYaw;
    private bool _wasAcro;

    // Kamikaze Wing cruise speed.
    internal float WingSpeed = 134f;

    // Mini Missile cruise speed (m/s) and its fixed burn, in seconds.
    internal float MissileSpeed = 72f;
    internal const float MissileFuel = 60f;

    internal float Size { get; private set; } = 1f;
    private Vector3 _lastSetVelocity;
    internal bool MotorsOn;
    internal float Throttle01 { get; private set; }
    internal float FlightTime { get; private set; }
    internal float AltitudeM { get; private set; }
    internal bool Crashed { get; private set; }
    internal bool Alive => Go != null && !Crashed;
    internal Collider Collider { get; private set; }
    private Vector3 _lastVelocity;
    private float _armTime, _nextAltCheck;

    internal static Drone Spawn(DroneType type, Vector3 position, Quaternion rotation, float size)
    {
        var d = new Drone { Type = type, _spec = SpecFor(type) };
        d.Go = new GameObject(type == DroneType.Missile ? "FPV_MiniMissile"
            : type == DroneType.Wing ? "FPV_KamikazeWing" : type == DroneType.War ? "FPV_WarDrone" : "FPV_Drone");
        d.Go.transform.SetPositionAndRotation(position, rotation);
        d.Rb = d.Go.AddComponent<Rigidbody>();
        d.Rb.mass = d._spec.Mass;
        d.Rb.drag = 0f;
        d.Rb.angularDrag = 2f;
        d.Rb.useGravity = true;
        d.Rb.interpolation = RigidbodyInterpolation.Interpolate;
        d.Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        d.Rb.maxAngularVelocity = 40f;

        if (type == DroneType.Missile)
        {
            // a capsule along the body axis
            var cm = d.Go.AddComponent<CapsuleCollider>();
            // Direction 2 is the local Z axis, along the missile's nose.
            cm.direction = 2;
            cm.radius = Mathf.Max(0.04f, MissileModel.Radius) * size;
            // The height is kept above the diameter so the capsule keeps its length.
            cm.height = Mathf.Max(MissileModel.Length, cm.radius * 2.2f) * size;
            d.Collider = cm;
            d.Size = size;
            d.Model = DroneModel.Build(type, d.Go.transform, size);
            d.Audio = DroneAudio.Attach(d.Go, rocket: true);
            d._headingYaw = rotation.eulerAngles.y;
            return d;
        }
        var box = d.Go.AddComponent<BoxCollider>();
        if (type == DroneType.Wing)
        {
            // matches the fuselage + wing slab under the kamikaze model (half-size 1.8 m)
            float k = size / 1.8f;
            box.size = new Vector3(2.5f, 0.3f, 3.7f) * k;
            box.center = new Vector3(0f, 0.03f, 0.15f) * k;
        }
        else
        {
            box.size = (type == DroneType.War ? new Vector3(0.25f, 0.16f, 0.29f) : new Vector3(0.25f, 0.1f, 0.26f)) * size;
            box.center = (type == DroneType.War ? new Vector3(0f, 0f, -0.01f) : new Vector3(0f, 0.032f, 0f)) * size;
        }
        d.Collider = box;
        d.Size = size;
        d.Model = DroneModel.Build(type, d.Go.transform, size);
        d.Audio = DroneAudio.Attach(d.Go);
        d._headingYaw = rotation.eulerAngles.y;
        return d;
    }

    // Arming starts the crash-check grace period and takes the current heading.
    internal void Arm()
    {
        MotorsOn = true;
        _armTime = Time.time;
        _lastVelocity = Rb.velocity;
        _headingYaw = Rb.rotation.eulerAngles.y;
    }

    internal void Destroy() { if (Go != null) UnityEngine.Object.Destroy(Go); Go = null; }

    // Returns true when this step just destroyed the drone (hard hit while armed).
    internal bool FixedStep(float dt, DroneInput input, bool acro, float speedMult, float rateDegPerSec,
        float maxTiltDeg, float yawRateDegPerSec)
    {
        if (!Alive) { return false; }
        if (Type == DroneType.Wing) { return WingStep(dt, input); }
        if (Type == DroneType.Missile) { return MissileStep(dt, input, rateDegPerSec); }
        Vector3 v = Rb.velocity;
        float g = Physics.gravity.magnitude;
        // thrust & airspeed: scaled by the speed trim (thrust only half as much)
        float maxThrust = _spec.Mass * g * _spec.ThrustToWeight * Mathf.Lerp(1f, speedMult, 0.5f);
        float topSpeed = _spec.TopSpeed * speedMult;

        // crash: near-instant speed loss while armed - debounced past motor spool-up, with
        // the most the drone could change its own speed in one frame taken off
        bool dead = false;
        if (MotorsOn && Time.time - _armTime > 0.5f)
        {
            // The allowance is the most the drone can change its own speed in one step, times 1.5.
            // For the default drone at dt 0.02 that is about (58.9+9.81)*0.02*1.5, roughly 2.06
            // m/s.
            float frame = (maxThrust / _spec.Mass + g) * dt * 1.5f;
            if ((v - _lastVelocity).magnitude - frame > _spec.CrashDeltaV) { Crashed = true; dead = true; }
        }
        // This is updated on every step, armed or not, so the first armed comparison is never
        // against a stale value.
        _lastVelocity = v;
        if (dead) { return true; }

        // air drag - quadratic, so the speed limiter has teeth (drag = |v| x (v/TopSpeed^2)
        // engineered to equal maxThrust at TopSpeed)
        float kDrag = maxThrust / (topSpeed * topSpeed);
        Rb.AddForce(-v * (v.magnitude * kDrag), ForceMode.Force);

        // Drag has already been applied, so an unpowered drone still slows down.
        if (!MotorsOn) { Throttle01 = 0f; return false; }
        FlightTime += dt;

        var t = Go.transform;
        if (input.Travel)
        {
            // Travel mode: world-space velocity control. The stick becomes a flight path -
            // forward/back, strafe and climb - whatever nose attitude the drone happens to
            // hold.
            TravelStep(dt, input, v, maxThrust, topSpeed, speedMult, maxTiltDeg, yawRateDegPerSec);
            _wasAcro = false;
            return false;
        }
        if (acro)
        {
            // ----- direct rate control: full 6-dof, set angular rate and let it stick -----
            float deg = rateDegPerSec * Mathf.Deg2Rad;
            Vector3 spin = new Vector3(input.Pitch * deg, input.Yaw * (yawRateDegPerSec) * Mathf.Deg2Rad, -input.Roll * deg);
            // The commanded rate is in the body frame and is turned into world space, then blended
            // in over 60% per step.
            Rb.angularVelocity = Vector3.Lerp(Rb.angularVelocity, Rb.rotation * spin, 0.6f);
            // Throttle centred = hover thrust; up adds thrust to full, down cuts it to zero.
            float hover = 1f / _spec.ThrustToWeight;
            // With thrust-to-weight 6, hover is about 0.167; throttle 0.5 gives about 0.583 and
            // throttle -0.5 about 0.083.
            float frac = input.Throttle >= 0f
                ? hover + input.Throttle * (1f - hover)
                : hover * (1f + input.Throttle);
            Throttle01 = Mathf.Clamp01(frac);
            Rb.AddForce(t.up * (Throttle01 * maxThrust), ForceMode.Force);
        }
        else
        {
            // ----- autopilot: vertical-speed hold + capped tilt, heading hold -----
            if (_wasAcro) { _headingYaw = Rb.rotation.eulerAngles.y; }
            _headingYaw += input.Yaw * yawRateDegPerSec * dt;
            Quaternion want = Quaternion.Euler(0f, _headingYaw, 0f)
                             * Quaternion.Euler(input.Pitch * maxTiltDeg, 0f, -input.Roll * maxTiltDeg);
            Quaternion err = want * Quaternion.Inverse(Rb.rotation);
            err.ToAngleAxis(out float ang, out Vector3 axis);
            // Wrapping to -180..180 turns the drone the short way round.
            if (ang > 180f) { ang -= 360f; }
            // With no error the axis can be NaN or zero, so no rate is asked for; otherwise the
            // error closes at 10 times its angle per second.
            Vector3 w = float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f ? Vector3.zero : axis * (ang * Mathf.Deg2Rad * 10f);
            Rb.angularVelocity = Vector3.Lerp(Rb.angularVelocity, w, 0.5f);

            // The drone climbs at up to 9 m/s times speedMult and descends at up to 6 m/s.
            float targetVz = input.Throttle >= 0f ? input.Throttle * 9f * speedMult : input.Throttle * 6f;
            // Altitude hold: a tilted drone only lifts with part of its thrust, so divide
            // by how far up it still points - it holds altitude out to its tilt cap.
            float holdV = g + (targetVz - v.y) * 4f;
            // The floor of 0.35 caps the tilt boost at about 2.9 times.
            float tilt = Mathf.Max(Vector3.Dot(t.up, Vector3.up), 0.35f);
            float acF = Mathf.Clamp(_spec.Mass * holdV / tilt, 0f, maxThrust);
            Throttle01 = acF / maxThrust;
            Rb.AddForce(t.up * acF, ForceMode.Force);
        }
        _wasAcro = acro;
        return false;
    }

    // Travel mode: velocity control directly in the world frame. Climb, fly and rotate are
    // three independent axes - nothing about where the fuselage happens to be pointing
    // changes what the stick means.
    private void TravelStep(float dt, DroneInput input, Vector3 v, float maxThrust,
        float topSpeed, float speedMult, float maxTiltDeg, float yawRateDegPerSec)
    {
        if (_wasAcro) { _headingYaw = Rb.rotation.eulerAngles.y; }
        _headingYaw += input.Turn * yawRateDegPerSec * dt;
        var heading = Quaternion.Euler(0f, _headingYaw, 0f);

        // Horizontal speed tops out at 70% of top speed.
        Vector3 set = heading * new Vector3(input.MoveS, 0f, input.MoveF) * (topSpeed * 0.7f);
        set.y = input.Climb >= 0f ? input.Climb * 9f * speedMult : input.Climb * 7f;

        // thrust straight at the goal, capped below the drone's full thrust, plus
        // whatever it takes to cancel gravity
        const float k = 2.5f;
        // The requested acceleration is capped at 85% of the thrust acceleration before gravity
        // compensation is added.
        Vector3 ask = Vector3.ClampMagnitude((set - v) * k, maxThrust / _spec.Mass * 0.85f);
        Vector3 force = (ask - Physics.gravity) * _spec.Mass;
        Rb.AddForce(force, ForceMode.Force);
        Throttle01 = Mathf.Clamp01(force.magnitude / maxThrust);

        // Tilt into the push: the nose leads toward where it's going, and the lean is
        // capped so it corners rather than flipping on a sharp turn.
        Vector3 local = Quaternion.Inverse(heading) * ask;
        var want = heading * Quaternion.Euler(
            Mathf.Clamp(local.z * 3f, -maxTiltDeg, maxTiltDeg), 0f,
            Mathf.Clamp(-local.x * 3f, -maxTiltDeg, maxTiltDeg));
        var err0 = want * Quaternion.Inverse(Rb.rotation);
        err0.ToAngleAxis(out float a0, out Vector3 ax0);
        if (a0 > 180f) { a0 -= 360f; }
        Vector3 w0 = float.IsNaN(ax0.x) || ax0.sqrMagnitude < 1e-6f ? Vector3.zero : ax0 * (a0 * Mathf.Deg2Rad * 10f);
        Rb.angularVelocity = Vector3.Lerp(Rb.angularVelocity, w0, 0.5f);
    }

    // Kamikaze: always moving forward at WingSpeed while powered, ignoring gravity.
    // The throttle axis pitches up/down, yaw turns and banks into the turn.
    private bool WingStep(float dt, DroneInput input)
    {
        if (!MotorsOn) // unpowered: fall under gravity
        {
            Rb.useGravity = true;
            Throttle01 = 0f;
            return false;
        }
        Vector3 v = Rb.velocity;
        // impact: hitting something shows up as a velocity change we never set, in any axis
        if (Time.time - _armTime > 0.4f && (v - _lastSetVelocity).magnitude > _spec.CrashDeltaV)
        {
            Crashed = true;
            return true;
        }
        // Gravity is turned back on only while unpowered.
        Rb.useGravity = false;
        FlightTime += dt;
        Throttle01 = 1f;

        float pitch = Mathf.Clamp(input.Throttle, -1f, 1f);
        float yaw = Mathf.Clamp(input.Yaw, -1f, 1f);
        Quaternion q = Rb.rotation;
        Vector3 fwd = q * Vector3.forward;

        // heading: direct rate against the world, whatever the attitude is doing
        const float YawRate = 55f;
        q = Quaternion.AngleAxis(yaw * YawRate * dt, Vector3.up) * q;

        // pitch: rate-limited, and stopped at the attitude envelope - 80 deg nose high,
        // -85 deg nose low
        float now = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
        const float PitchRate = 70f;
        float rate = pitch * PitchRate;
        if ((now > 80f && rate > 0f) || (now < -85f && rate < 0f)) { rate = 0f; }
        q *= Quaternion.Euler(-rate * dt, 0f, 0f);

        // bank: roll toward a bank angle set by the yaw input, measured from the level wing
        fwd = q * Vector3.forward;
        Vector3 levelWing = Vector3.ProjectOnPlane(Vector3.up, fwd);
        // With the nose near vertical the level wing is undefined, so banking is skipped.
        if (levelWing.sqrMagnitude > 1e-4f)
        {
            float cur = Vector3.SignedAngle(levelWing, q * Vector3.up, fwd);
            const float RollRate = 5f;    // fraction of the bank error closed per second
            const float MaxBank = 65f;
            float want = -yaw * MaxBank;
            // At dt 0.02 this closes 10% of the bank error per step.
            q *= Quaternion.Euler(0f, 0f, (want - cur) * Mathf.Min(1f, RollRate * dt));
        }
        Rb.MoveRotation(q);
        // Zeroing the angular velocity keeps the physics from adding spin on top of MoveRotation.
        Rb.angularVelocity = Vector3.zero;

        // forward: speed ramps up toward WingSpeed over the first seconds in whatever
        // heading you're pointing, ignoring gravity entirely
        float speed = Mathf.Max(12f, WingSpeed * Mathf.Clamp01(FlightTime / 2.5f));
        Vector3 want2 = q * Vector3.forward * speed;
        Rb.velocity = Vector3.Lerp(v, want2, Mathf.Min(1f, 6f * dt));
        // This is the velocity the next step's impact test compares against.
        _lastSetVelocity = Rb.velocity;
        return false;
    }

    // Mini Missile: never hovers. While the burn lasts it flies along its nose without
    // gravity; when the fuel runs out it is spent. With the motors off it falls ballistically.
    private bool MissileStep(float dt, DroneInput input, float rateDegPerSec)
    {
        Vector3 v = Rb.velocity;
        bool clear = Time.time - _armTime > 0.35f;

        // Unpowered fall: ballistic, under gravity like any other body.
        if (!MotorsOn)
        {
            Rb.useGravity = true;
            Throttle01 = 0f;
            bool impact = clear && (v - _lastVelocity).magnitude > _spec.CrashDeltaV;
            // This is kept current so that arming the motors later does not compare against a
            // stale velocity.
            _lastVelocity = v;
            if (impact) { Crashed = true; }
            return impact;
        }

        // Sweep the path before it's travelled, so a hit between frames still counts.
        if (clear)
        {
            if ((v - _lastSetVelocity).magnitude > _spec.CrashDeltaV)
            {
                // Something changed our velocity that we didn't set - contact with what
                // we hit.
                Crashed = true;
                return true;
            }
            float spd = v.magnitude;
            if (spd > 1f)
            {
                Vector3 dir = v / spd;
                Vector3 nose = Rb.position + dir * (MissileModel.Length * Size * 0.5f);
                // The ray covers 1.2 steps of travel plus 5 cm from the nose, and ignores the
                // missile's own collider and body.
                if (Physics.Raycast(nose, dir, out RaycastHit hit, spd * dt * 1.2f + 0.05f,
                        ~4, QueryTriggerInteraction.Ignore)
                    && hit.collider != Collider && hit.rigidbody != Rb)
                {
                    Crashed = true;
                    return true;
                }
            }
        }
        Rb.useGravity = false;
        FlightTime += dt;

        // The flight-time limit is 60 s, counted only while powered.
        if (FlightTime > MissileFuel)
        {
            // Burnt out: the missile is spent.
            Crashed = true;
            return true;
        }

        // Direct pitch, yaw and roll rates - no autopilot, no level seek.
        float deg = rateDegPerSec * dt;
        var q = Rb.rotation * Quaternion.Euler(
            input.Pitch * deg,
            input.Yaw * deg * 0.75f,
            -input.Roll * deg * 2f);
        Rb.MoveRotation(q);
        Rb.angularVelocity = Vector3.zero;

        // Speed with a short spool-up; the throttle raises or lowers it around cruise.
        float demand = input.Throttle >= 0f ? 1f + input.Throttle * 0.6f : 1f + input.Throttle * 0.5f;
        // Speed starts at 40% of target and reaches full target at 0.72 s.
        float target = MissileSpeed * demand * Mathf.Clamp01(0.4f + FlightTime / 1.2f);
        Rb.velocity = Vector3.Lerp(v, q * Vector3.forward * target, Mathf.Min(1f, 10f * dt));
        _lastSetVelocity = Rb.velocity;
        // A demand of 1.6 gives a throttle of 1 and cruise gives 0.625.
        Throttle01 = Mathf.Clamp01(demand / 1.6f);
        return false;
    }

    internal void FrameUpdate(float dt, float volume, bool localPilot)
    {
        if (!Alive) { return; }
        // Armed props always spin at 15% or more, even at zero throttle.
        float visualT = MotorsOn ? Mathf.Max(Throttle01, 0.15f) : 0f;
        if (visualT > 0f) { Model.SpinProps(visualT, dt); }
        if (Audio != null)
        {
            Audio.spatialBlend = localPilot ? 0.35f : 1f; // soften it when it's your own drone
            DroneAudio.Drive(Audio, Throttle01, MotorsOn, volume);
        }
        if (Time.time >= _nextAltCheck)
        {
            _nextAltCheck = Time.time + 0.1f;
            var origin = Go.transform.position + Vector3.down * 0.12f;   // start just under the body
            // If nothing is within 500 m below, the altitude reads 500.
            AltitudeM = Physics.Raycast(origin, Vector3.down, out var hit, 500f, ~4, QueryTriggerInteraction.Ignore)
                ? hit.distance + 0.12f : 500f;
        }
    }

    internal float PitchUpDeg => Mathf.Asin(Mathf.Clamp(Go.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
    /// <summary>
    /// The sign is flipped so a right bank reads positive.
    /// </summary>
    internal float RollRightDeg => -Mathf.Asin(Mathf.Clamp(Go.transform.right.y, -1f, 1f)) * Mathf.Rad2Deg;
    internal float SpeedKmh => Rb.velocity.magnitude * 3.6f;
}
