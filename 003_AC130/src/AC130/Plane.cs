/*
 * Simulates one gunship on a circular orbit, or one replaying poses it is handed. SetOrbit and
 * OnNet set target centre, radius and altitude; each Step eases the current values toward them,
 * advances the angle, and for remote planes pulls the angle toward the owner's. Step fills Pos and
 * Rot from the orbit, from ReplayPos/ReplayRot when Replay or Driven, or from CrashStep after
 * StartCrash, keeping the previous pose in PrevPos/PrevRot. Apply then pushes the pose into both
 * the kinematic rigidbody and the transform. Frame runs per render frame for propeller spin and
 * engine audio, and Destroy removes the model after leaving the gunner seat if it is on this
 * plane.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace AC130
{
    // One gunship: circles a centre point, eases toward the orbit it's told
    // to fly, and can go down in flames.
    internal class Plane
    {
        internal enum Kind
        {
            Local,
            Remote,
            Replay
        }

        internal Kind Type;
        internal byte Owner;
        internal PlaneModel Model;
        internal Transform Root;
        Rigidbody _rb;
        AudioSource _audio;

        /// <summary>
        /// Current values ease toward their Target counterparts each Step unless a snap copies them
        /// over directly.
        /// </summary>
        internal Vector3 Center, TargetCenter;
        internal float Radius, TargetRadius;
        internal float Altitude, TargetAltitude;
        internal float Speed = 15f;
        /// <summary>
        /// Orbit angle in radians, kept in 0..2π by wrapping in Step; _netAngle is the owner's
        /// angle, advanced locally between packets.
        /// </summary>
        internal float Angle;
        float _netAngle;
        bool _hasNet;
        internal float LastHeard;

        internal Vector3 Pos, PrevPos, ReplayPos;
        internal Quaternion Rot = Quaternion.identity;
        internal Quaternion PrevRot = Quaternion.identity;
        internal Quaternion ReplayRot = Quaternion.identity;
        internal bool Hidden;
        internal bool Driven;
        internal bool Crashing, CrashDone;

        float _crashT, _rollRate;
        Vector3 _crashVel;
        Light _fire;
        AudioSource _alarm;

        internal Vector3 Forward => Rot * Vector3.forward;
        /// <summary>
        /// Replay planes report no motion; a crashing plane reports its falling velocity, and
        /// otherwise velocity is the heading times Speed.
        /// </summary>
        internal Vector3 Velocity => Type == Kind.Replay ? Vector3.zero
            : Crashing ? _crashVel : Forward * Speed;

        internal static Plane Create(Kind kind, byte owner)
        {
            var p = new Plane { Type = kind, Owner = owner };
            p.Model = PlaneModel.Build(true, "AC-130 (" + kind + " " + owner + ")");
            p.Root = p.Model.Root.transform;

            // Kinematic and gravity-free, so the plane moves only through Apply.
            p._rb = p.Model.Root.AddComponent<Rigidbody>();
            p._rb.isKinematic = true;
            p._rb.useGravity = false;
            p._rb.interpolation = RigidbodyInterpolation.None;

            p._audio = p.Model.Root.AddComponent<AudioSource>();
            p._audio.clip = PlaneAudio.Engine();
            p._audio.loop = true;
            p._audio.spatialBlend = 1f;
            // Logarithmic falloff from 30 to 900 m with no doppler; volume is refreshed from the
            // setting every Frame.
            p._audio.rolloffMode = AudioRolloffMode.Logarithmic;
            p._audio.minDistance = 30f;
            p._audio.maxDistance = 900f;
            p._audio.dopplerLevel = 0f;
            p._audio.volume = AC130Mod.Volume.Value;
            p._audio.Play();
            return p;
        }

        // --- orbit ----------------------------------------------------------
        internal void SetOrbit(Vector3 center, float radius, float altitude, float speed, float angle, bool snap)
        {
            TargetCenter = center;
            // Radius is held to at least 20 and speed to at least 1, matching the
            // Mathf.Max(Radius, 20f) guards where angular speed is computed.
            TargetRadius = Mathf.Max(radius, 20f);
            TargetAltitude = altitude;
            Speed = Mathf.Max(speed, 1f);

            // A snap jumps straight to the target orbit and sets PrevPos/PrevRot equal to the new
            // pose, so the previous pose shows no jump.
            if (snap)
            {
                Center = TargetCenter;
                Radius = TargetRadius;
                Altitude = TargetAltitude;
                Angle = angle;
                OrbitPose(out Pos, out Rot);
                PrevPos = Pos;
                PrevRot = Rot;
                Apply();
            }
        }

        // A state packet from the owner. The first one snaps into place; the
        // angle is nudged ahead a little to make up for the packet's delay.
        internal void OnNet(Vector3 center, float radius, float altitude, float speed, float angle)
        {
            // Once crashing, the plane follows its own fall and ignores the owner's orbit.
            if (Crashing) return;

            bool first = !_hasNet;
            _hasNet = true;
            LastHeard = Time.time;
            // Leads the angle by 0.06 s of angular travel. Example: speed 15 on radius 150 gives
            // 0.1 rad/s, so the angle is pushed 0.006 rad ahead.
            _netAngle = angle + speed / Mathf.Max(radius, 20f) * 0.06f;
            SetOrbit(center, radius, altitude, speed, _netAngle, first);
        }

        internal void Step(float dt)
        {
            PrevPos = Pos;
            PrevRot = Rot;

            // Replay or Driven planes only copy the supplied pose; no orbit or crash math runs for
            // them.
            if (Type == Kind.Replay || Driven)
            {
                Pos = ReplayPos;
                Rot = ReplayRot;
            }
            else if (Crashing)
            {
                CrashStep(dt);
            }
            else
            {
                // Eases at most 10 m/s for the centre, 8 m/s for the radius and 5 m/s for
                // altitude, so large changes glide rather than jump.
                Center = Vector3.MoveTowards(Center, TargetCenter, 10f * dt);
                Radius = Mathf.MoveTowards(Radius, TargetRadius, 8f * dt);
                Altitude = Mathf.MoveTowards(Altitude, TargetAltitude, 5f * dt);
                Angle += Speed / Mathf.Max(Radius, 20f) * dt;

                // Remote planes drift back onto the owner's angle.
                if (Type == Kind.Remote && _hasNet)
                {
                    _netAngle += Speed / Mathf.Max(Radius, 20f) * dt;
                    // DeltaAngle takes the shortest signed gap in degrees, and a fraction min(1,
                    // 2·dt) of it is closed each step. At 50 steps per second that is 4% per step.
                    Angle += Mathf.DeltaAngle(Angle * Mathf.Rad2Deg, _netAngle * Mathf.Rad2Deg)
                        * Mathf.Deg2Rad * Mathf.Min(1f, 2f * dt);
                }

                // Both angles wrap together, so the gap the correction measures is unchanged.
                if (Angle > Mathf.PI * 2f)
                {
                    Angle -= Mathf.PI * 2f;
                    _netAngle -= Mathf.PI * 2f;
                }

                OrbitPose(out Pos, out Rot);
            }

            Apply();
        }

        // --- crash ----------------------------------------------------------
        internal void StartCrash()
        {
            if (Crashing || Root == null) return;

            Crashing = true;
            _crashT = 0f;
            _crashVel = Forward * Mathf.Max(Speed, 20f);
            // Picks a roll of 35°/s, left or right at random.
            _rollRate = Random.Range(0, 2) == 0 ? -35f : 35f;

            // Two smoke trails off the wing.
            foreach (float x in new[] { -5.4f, -10.5f })
            {
                var go = new GameObject("AC130_Smoke");
                go.transform.SetParent(Root, false);
                go.transform.localPosition = new Vector3(x, 3.3f, 1.5f);
                var trail = go.AddComponent<TrailRenderer>();
                trail.time = 4f;
                trail.startWidth = 2.5f;
                trail.endWidth = 7f;
                trail.minVertexDistance = 3f;
                // Falls back to the Sprites/Default shader if UI/Default is not found.
                var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
                trail.sharedMaterial = new Material(shader);
                trail.startColor = new Color(1f, 0.55f, 0.1f, 0.95f);
                trail.endColor = new Color(0.08f, 0.08f, 0.08f, 0f);
                trail.shadowCastingMode = ShadowCastingMode.Off;
            }

            _fire = Model.Root.AddComponent<Light>();
            _fire.type = LightType.Point;
            _fire.color = new Color(1f, 0.5f, 0.15f);
            _fire.range = 40f;
            _fire.intensity = 5f;
            _fire.shadows = LightShadows.None;

            var clip = Selvetor.Sounds.Get("alert.wav");
            // The alarm is optional: without the clip the crash goes ahead silently.
            if (clip != null)
            {
                _alarm = Model.Root.AddComponent<AudioSource>();
                _alarm.clip = clip;
                _alarm.loop = true;
                _alarm.spatialBlend = 1f;
                _alarm.minDistance = 40f;
                _alarm.maxDistance = 1200f;
                _alarm.dopplerLevel = 0f;
                _alarm.Play();
            }
        }

        void CrashStep(float dt)
        {
            _crashT += dt;
            // Falls with 6 m/s² of extra downward speed on top of the initial forward speed of at
            // least 20 m/s.
            _crashVel += Vector3.down * (6f * dt);
            var next = Pos + _crashVel * dt;

            // CrashDone is set after 8 s, or from 0.5 s onward when a cast along the velocity
            // covering this step's travel plus 4 m reports a hit. The position still advances on
            // that step.
            if (_crashT > 8f
                || (_crashT > 0.5f && Weapons.Cast(Pos, _crashVel.normalized, _crashVel.magnitude * dt + 4f, out _)))
                CrashDone = true;

            Pos = next;

            // Nose drops and it rolls over as it falls.
            var flat = new Vector3(_crashVel.x, 0f, _crashVel.z);
            // The nose pitches down 9°/s until it reaches 55° at about 6.1 s, while roll keeps
            // growing without limit.
            float pitch = Mathf.Clamp(_crashT * 9f, 0f, 55f);
            float roll = _rollRate * _crashT;
            // Faces the flat direction of travel; if the motion is nearly vertical, it uses the
            // current forward instead.
            Rot = Quaternion.LookRotation(flat.sqrMagnitude > 0.01f ? flat : Forward, Vector3.up)
                * Quaternion.Euler(pitch, 0f, roll);

            if (_fire != null)
                _fire.intensity = 4f + Mathf.PerlinNoise(_crashT * 8f, 0f) * 4f;
        }

        void OrbitPose(out Vector3 pos, out Quaternion rot)
        {
            float c = Mathf.Cos(Angle);
            float s = Mathf.Sin(Angle);
            // Places the plane on a horizontal circle at Altitude above Center. Example: Angle 0
            // gives Center + (Radius, Altitude, 0) facing +Z.
            pos = Center + new Vector3(c * Radius, Altitude, s * Radius);
            // (-sin, 0, cos) is the tangent for an increasing angle, so the nose points along the
            // direction of travel.
            rot = Quaternion.LookRotation(new Vector3(-s, 0f, c), Vector3.up);
        }

        void Apply()
        {
            if (Root == null) return;
            _rb.position = Pos;
            _rb.rotation = Rot;
            Root.SetPositionAndRotation(Pos, Rot);
        }

        // --- per render frame -----------------------------------------------
        internal void Frame(float dt)
        {
            if (Root == null) return;

            // Propellers spin at 40% speed during a crash.
            Model.SpinProps(Crashing ? dt * 0.4f : dt);

            if (_audio != null)
            {
                _audio.volume = AC130Mod.Volume.Value;
                var clip = PlaneAudio.Engine();
                // Restarts playback only when PlaneAudio.Engine hands back a different clip; an
                // unchanged clip keeps playing without a restart.
                if (_audio.clip != clip)
                {
                    _audio.clip = clip;
                    _audio.Play();
                }
                // Engine pitch sinks from 1 to 0.7 over the 8 s crash window.
                _audio.pitch = Crashing ? Mathf.Lerp(1f, 0.7f, _crashT / 8f) : 1f;
            }
        }

        internal void SetHidden(bool hidden)
        {
            Hidden = hidden;
            if (Model?.Root != null) Model.Root.SetActive(!hidden);
        }

        internal bool Contains(Vector3 world)
        {
            // A hidden plane or one without a root never contains a point.
            return Root != null && !Hidden && PlaneModel.InsideCabin(Root, world);
        }

        internal Vector3 World(Vector3 local)
        {
            // Without a root the local point is returned unchanged.
            return Root != null ? Root.TransformPoint(local) : local;
        }

        internal void Destroy()
        {
            // Leaves the gunner seat first if it is on this plane, before the model is destroyed.
            if (Gunner.IsOn(this)) Gunner.Exit();
            if (Model?.Root != null) Object.Destroy(Model.Root);
            Model = null;
            Root = null;
        }
    }
}
