using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FpvDrone;

// An FPV quad or wing: a Rigidbody with thrust oriented along the craft's own
// up axis, flown from the VR controllers like a racer.
internal class Drone
{
	internal DroneType Type { get; private set; }

	private struct Spec
	{
		public float Mass, ThrustToWeight, TopSpeed, CrashDeltaV;
	}

	private static Spec SpecFor(DroneType type) => type switch
	{
		// Heavier war quad: 1.4 kg, 4.5:1 thrust/weight.
		DroneType.War => new Spec { Mass = 1.4f, ThrustToWeight = 4.5f, TopSpeed = 36f, CrashDeltaV = 2.5f },
		// Wing: 18 kg, 1:1 thrust/weight, very high top speed.
		DroneType.Wing => new Spec { Mass = 18f, ThrustToWeight = 1f, TopSpeed = 150f, CrashDeltaV = 12f },
		// Typical race quad: ~0.75 kg all-up, ~6:1 thrust/weight, ~90 mph (40 m/s) top speed.
		_ => new Spec { Mass = 0.75f, ThrustToWeight = 6f, TopSpeed = 42f, CrashDeltaV = 5.5f },
	};
	private Spec _spec;

	internal GameObject Go { get; private set; }
	internal Rigidbody Rb { get; private set; }
	internal DroneModel Model { get; private set; }
	internal AudioSource Audio { get; private set; }
	internal bool MotorsOn;
	internal float Throttle01 { get; private set; }
	internal float FlightTime { get; private set; }
	internal float AltitudeM { get; private set; }
	internal bool Crashed { get; private set; }
	internal bool Alive => Go != null && !Crashed;
	internal Collider Collider { get; private set; }
	internal float Size { get; private set; } = 1f;

	private float _headingYaw;
	private bool _wasAcro;
	private Vector3 _lastVelocity;
	private float _armTime;
	private float _nextAltCheck;

	internal float WingSpeed = 134f;
	private Vector3 _lastSetVelocity;

	internal static Drone Spawn(DroneType type, Vector3 position, Quaternion rotation, float size)
	{
		var d = new Drone
		{
			Type = type,
			_spec = SpecFor(type),
			Go = new GameObject(type == DroneType.Wing ? "FPV_KamikazeWing"
				: type == DroneType.War ? "FPV_WarDrone" : "FPV_Drone")
		};
		d.Go.transform.SetPositionAndRotation(position, rotation);

		d.Rb = d.Go.AddComponent<Rigidbody>();
		d.Rb.mass = d._spec.Mass;
		d.Rb.drag = 0f;
		d.Rb.angularDrag = 2f;
		d.Rb.useGravity = true;
		// Interpolate on presentation and sweep collisions between physics steps:
		// without this the quad only registers contacts at fixed-update rate.
		d.Rb.interpolation = RigidbodyInterpolation.Interpolate;
		d.Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
		d.Rb.maxAngularVelocity = 40f;

		var box = d.Go.AddComponent<BoxCollider>();
		if (type == DroneType.Wing)
		{
			float fs = size / 1.8f;
			box.size = new Vector3(2.5f, 0.30f, 3.7f) * fs;
			box.center = new Vector3(0f, 0.03f, 0.15f) * fs;
		}
		else
		{
			box.size = (type == DroneType.War ? new Vector3(0.25f, 0.16f, 0.29f) : new Vector3(0.25f, 0.10f, 0.26f)) * size;
			box.center = (type == DroneType.War ? new Vector3(0f, 0f, -0.01f) : new Vector3(0f, 0.032f, 0f)) * size;
		}
		d.Collider = box;
		d.Size = size;

		d.Model = DroneModel.Build(type, d.Go.transform, size);

		d.Audio = DroneAudio.Attach(d.Go);

		d._headingYaw = rotation.eulerAngles.y;
		return d;
	}

	// Crash detection waits a moment after arming.
	internal void Arm()
	{
		MotorsOn = true;
		_armTime = Time.time;
		_lastVelocity = Rb.velocity;
		_headingYaw = Rb.rotation.eulerAngles.y;
	}

	internal void Destroy()
	{
		if (Go != null) UnityEngine.Object.Destroy(Go);
		Go = null;
	}

	internal bool FixedStep(float dt, DroneInput input, bool acro,
		float speedMult, float rateDegPerSec, float maxTiltDeg, float yawRateDegPerSec)
	{
		if (!Alive) return false;
		if (Type == DroneType.Wing) return WingStep(dt, input);

		var v = Rb.velocity;
		float g = Physics.gravity.magnitude;

		// Half the speed multiplier goes into thrust: a multiplier of 2 gives 1.5 times thrust.
		float maxThrust = _spec.Mass * g * _spec.ThrustToWeight * Mathf.Lerp(1f, speedMult, 0.5f);
		float maxSpeed = _spec.TopSpeed * speedMult;

		// A velocity change beyond what thrust and gravity could produce reads as a hit.
		bool impact = false;
		// The 0.5 s grace after arming avoids a false crash from the velocity jump at launch.
		if (MotorsOn && Time.time - _armTime > 0.5f)
		{
			// Allowed change is thrust acceleration plus gravity over one step, with 50% margin;
			// for the race quad at dt 0.02 that is (58.9 + 9.81) * 0.02 * 1.5, about 2.1 m/s,
			// before CrashDeltaV is added.
			float maxDrop = (maxThrust / _spec.Mass + g) * dt * 1.5f;
			if ((v - _lastVelocity).magnitude - maxDrop > _spec.CrashDeltaV)
			{
				Crashed = true;
				impact = true;
			}
		}
		_lastVelocity = v;
		if (impact) return true;

		// Constant terminal speed: air drag equals thrust at top speed.
		float drag = maxThrust / (maxSpeed * maxSpeed);
		Rb.AddForce(-v * (v.magnitude * drag), ForceMode.Force);

		if (!MotorsOn)
		{
			Throttle01 = 0f;
			return false;
		}
		FlightTime += dt;

		var t = Go.transform;

		if (acro)
		{
			// Acro: sticks command rotation rates on all three axes.
			float radPerSec = rateDegPerSec * Mathf.Deg2Rad;
			var localRates = new Vector3(
				input.Pitch * radPerSec,
				input.Yaw * yawRateDegPerSec * Mathf.Deg2Rad,
				-input.Roll * radPerSec);
			Rb.angularVelocity = Vector3.Lerp(Rb.angularVelocity, Rb.rotation * localRates, 0.6f);

			// Centred throttle gives hover thrust; full up gives full thrust, full down cuts it.
			float m = 1f / _spec.ThrustToWeight;
			// With 6:1 thrust, m is 1/6: centred stick gives hover thrust, full up 1, full down 0.
			float shaped = input.Throttle >= 0f
				? m + input.Throttle * (1f - m)
				: m * (1f + input.Throttle);
			Throttle01 = Mathf.Clamp01(shaped);
			Rb.AddForce(t.up * (Throttle01 * maxThrust), ForceMode.Force);
		}
		else
		{
			// Auto-level: sticks set a target pitch/roll, and yaw integrates a heading
			// the nose slews toward. The heading is re-captured after acro.
			if (_wasAcro) _headingYaw = Rb.rotation.eulerAngles.y;
			_headingYaw += input.Yaw * yawRateDegPerSec * dt;
			var target = Quaternion.Euler(0f, _headingYaw, 0f)
				* Quaternion.Euler(input.Pitch * maxTiltDeg, 0f, -input.Roll * maxTiltDeg);
			var err = target * Quaternion.Inverse(Rb.rotation);
			err.ToAngleAxis(out var angle, out var axis);
			// Takes the short way round so the correction never spins more than half a turn.
			if (angle > 180f) angle -= 360f;
			// Identity errors yield a degenerate axis; zero rate avoids feeding NaN into the
			// Rigidbody.
			var angVel = float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-6f ? Vector3.zero
				: axis * (angle * Mathf.Deg2Rad * 10f);
			Rb.angularVelocity = Vector3.Lerp(Rb.angularVelocity, angVel, 0.5f);

			float vTarget = input.Throttle >= 0f ? input.Throttle * 9f * speedMult : input.Throttle * 6f;
			float accel = g + (vTarget - v.y) * 4f;
			// Floored at 0.35 so a steep tilt does not demand unbounded thrust to hold climb rate.
			float upCos = Mathf.Max(Vector3.Dot(t.up, Vector3.up), 0.35f);
			float thrust = Mathf.Clamp(_spec.Mass * accel / upCos, 0f, maxThrust);
			Throttle01 = thrust / maxThrust;
			Rb.AddForce(t.up * thrust, ForceMode.Force);
		}

		_wasAcro = acro;
		return false;
	}

	// Wing: flown kinematically, its velocity set along the nose rather than
	// from aerodynamics.
	private bool WingStep(float dt, DroneInput input)
	{
		if (!MotorsOn)
		{
			Rb.useGravity = true;
			Throttle01 = 0f;
			return false;
		}
		var v = Rb.velocity;
		// A gap between the velocity set last step and the current one means something external
		// changed it, read as a crash.
		if (Time.time - _armTime > 0.4f &&
			(v - _lastSetVelocity).magnitude > _spec.CrashDeltaV)
		{
			Crashed = true;
			return true;
		}
		// Gravity is off while flying because the velocity is set directly each step.
		Rb.useGravity = false;
		FlightTime += dt;
		Throttle01 = 1f;

		float fwd = Mathf.Clamp(input.Throttle, -1f, 1f);
		float lat = Mathf.Clamp(input.Yaw, -1f, 1f);

		// Heading turns about world up; pitch follows the stick.
		var rot = Rb.rotation;
		var fwdDir = rot * Vector3.forward;
		rot = Quaternion.AngleAxis(lat * 55f * dt, Vector3.up) * rot;
		float pitch = Mathf.Asin(Mathf.Clamp(fwdDir.y, -1f, 1f)) * Mathf.Rad2Deg;

		float wantPitch = fwd * 70f;
		// Caps pitch near vertical so the nose does not flip past straight up or down.
		if ((pitch > 80f && wantPitch > 0f) || (pitch < -85f && wantPitch < 0f))
			wantPitch = 0f; // no overshooting through vertical
		rot *= Quaternion.Euler(-wantPitch * dt, 0f, 0f);

		// Bank into the turn around the nose, measured against world up.
		fwdDir = rot * Vector3.forward;
		var rightOfFwd = Vector3.ProjectOnPlane(Vector3.up, fwdDir);
		// Skipped when the nose points nearly straight up or down, where world up gives no usable
		// roll reference.
		if (rightOfFwd.sqrMagnitude > 1e-4f)
		{
			float spin = Vector3.SignedAngle(rightOfFwd, rot * Vector3.up, fwdDir);
			float want = -lat * 65f;
			rot *= Quaternion.Euler(0f, 0f, (want - spin) * Mathf.Min(1f, 5f * dt));
		}
		Rb.MoveRotation(rot);
		Rb.angularVelocity = Vector3.zero;

		// Speed ramps up over the first seconds of flight, never below 12 m/s.
		float spd = Mathf.Max(12f, WingSpeed * Mathf.Clamp01(FlightTime / 2.5f));
		var desired = rot * Vector3.forward * spd;
		Rb.velocity = Vector3.Lerp(v, desired, Mathf.Min(1f, 6f * dt));
		_lastSetVelocity = Rb.velocity;
		return false;
	}

	internal void FrameUpdate(float dt, float volume, bool localPilot)
	{
		if (!Alive) return;
		// Props idle at 15% visually while armed even at zero throttle.
		float visual = MotorsOn ? Mathf.Max(Throttle01, 0.15f) : 0f;
		if (visual > 0f) Model.SpinProps(visual, dt);
		if (Audio != null)
		{
			// Own drone: mostly 2D. Anyone else's: fully 3D, so the motors fade
			// with distance from the drone.
			Audio.spatialBlend = localPilot ? 0.35f : 1f;
			DroneAudio.Drive(Audio, Throttle01, MotorsOn, volume);
		}

		// Ground distance for the HUD: a ray down from just below the drone.
		if (Time.time >= _nextAltCheck)
		{
			_nextAltCheck = Time.time + 0.1f;
			// The ray starts 0.12 m below centre, added back to the hit distance; no hit reads as
			// 500 m.
			var origin = Go.transform.position + Vector3.down * 0.12f;
			AltitudeM = Physics.Raycast(origin, Vector3.down, out var hit, 500f, ~(1 << 2), QueryTriggerInteraction.Ignore)
				? hit.distance + 0.12f : 500f;
		}
	}

	internal float PitchUpDeg => Mathf.Asin(Mathf.Clamp(Go.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
	internal float RollRightDeg => -Mathf.Asin(Mathf.Clamp(Go.transform.right.y, -1f, 1f)) * Mathf.Rad2Deg;
	internal float SpeedKmh => Rb.velocity.magnitude * 3.6f;
}
