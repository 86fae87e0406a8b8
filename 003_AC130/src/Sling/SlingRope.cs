using Il2CppSLZ;
using UnityEngine;

namespace Sling
{
    /// <summary>
    /// The strap: 24 points used as a mesh, simulated with position based dynamics.
    ///
    /// Eight iterations of Verlet + distance constraints + body collision is what
    /// lets the fabric flop instead of vibrating. The line between the two pinned
    /// ends drops, and gravity takes the rest.
    ///
    /// Body measurements are multiplied by _scale, so the strap fits the body it is worn on.
    /// </summary>
    internal class SlingRope
    {
        internal const int Points = 24;
        private const int Iterations = 8;
        private const float Damping = 0.985f;

        private readonly Vector3[] _pos = new Vector3[Points];
        private readonly Vector3[] _prev = new Vector3[Points];
        private readonly bool[] _pinned = new bool[Points];
        private readonly Vector3[] _pinTarget = new Vector3[Points];
        private float _segLen = 0.05f;
        private float _maxSeg = 0.06f;
        private readonly Vector3[] _last = new Vector3[Points];
        private int _worldMask = ~(1 << 2);

        private float _scale = 1f;         // body scale
        private Transform _head;
        private bool _aiming;
        private Marrow.InteractableHost _host;

        private Transform _chest;
        private Transform _pelvis;
        private Transform _bodyAnchor;     // where on the body the body point is held
        private Vector3 _bodyLocal;
        private readonly SlingHardware _hardware = new SlingHardware();

        private float _backDepth = 0.11f;

        private const float GrabRadius = 0.08f;
        private const float TakeOffDistance = 0.3f;

        // the strap point held at the body while worn
        private int _bodyIndex = 12;

        private readonly HandGrab _left = new HandGrab();
        private readonly HandGrab _right = new HandGrab();

        private class HandGrab
        {
            public int Index = -1;
            public float LastGrip;
        }

        private const float GripOn = 0.75f;
        private const float GripOff = 0.4f;

        private Transform _gunRoot;
        private Vector3 _frontLocal, _rearLocal;

        private GameObject _go;
        private Mesh _mesh;
        private Material _material;
        private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _verts;
        private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _normals;
        private const float Thickness = 0.0026f;

        private static readonly string[] ShaderNames =
        {
            "Universal Render Pipeline/Lit (PBR Workflow)",
            "Universal Render Pipeline/Lit",
            "Universal Render Pipeline/Simple Lit",
        };

        internal bool Worn { get; private set; }
        internal bool Active => _go != null && _go.activeSelf && _gunRoot != null;

        /// <summary>Current points, front end first.</summary>
        internal int Snapshot(Vector3[] into)
        {
            // Returns 0 while detached. Otherwise it copies at most into.Length points.
            if (!Active) return 0;
            int n = Mathf.Min(Points, into.Length);
            for (int i = 0; i < n; i++) into[i] = _pos[i];
            return n;
        }

        internal void SetBody(Transform chest, Transform pelvis, float scale, float backDepth)
        {
            _chest = chest;
            // If no pelvis is given, the chest is used in its place for both collision and wear
            // anchors.
            _pelvis = pelvis != null ? pelvis : chest;
            _scale = scale;
            _backDepth = backDepth;
        }

        internal void AttachToGun(Transform gunRoot, Vector3 frontLocal, Vector3 rearLocal, bool worn)
        {
            // SetBody must be called first. Without a chest there is nothing to wear the strap on
            // or to take the render layer from.
            if (_chest == null) return;
            if (_go == null) CreateRenderer();

            _gunRoot = gunRoot;
            _frontLocal = frontLocal;
            _rearLocal = rearLocal;
            // Uses the avatar's renderer layer so the strap is drawn wherever the body is visible.
            // Layer 0 is the fallback.
            _go.layer = GetVisibleLayer(_chest);

            SetStyle(SlingMod.CurrentStyle);

            // Rest length of one of the 23 segments. For example, 120 cm at scale 1 gives 1.2 / 23
            // = 0.052 m.
            _segLen = (SlingMod.LengthCm.Value / 100f) * _scale / (Points - 1);
            // Hard per-segment ceiling, never below _segLen because the larger of the two lengths
            // is taken.
            _maxSeg = (Mathf.Max(SlingMod.MaxLengthCm.Value, SlingMod.LengthCm.Value) / 100f) * _scale / (Points - 1);
            _worldMask = WorldMask(gunRoot);
            _host = gunRoot.GetComponentInParent<Marrow.InteractableHost>();
            _hardware.Create("Sling_Hardware", _go.layer);
            Lay(worn);
            BuildStaticMeshData();
            _go.SetActive(true);
        }

        /// <summary>
        /// Moves the front strap end, given in the gun's local space.
        /// </summary>
        internal void SetFront(Vector3 gunLocal) { _frontLocal = gunLocal; }
        internal Vector3 FrontLocal => _frontLocal;

        internal void Detach()
        {
            _gunRoot = null;
            // Grabs are dropped so a later attach does not start with stale indices.
            _left.Index = _right.Index = -1;
            if (_go != null) _go.SetActive(false);

            _hardware.SetActive(false);
        }

        private int WorldMask(Transform gunRoot)
        {
            // Layer 2 is always excluded. The wearer's physics rig and the gun's own colliders are
            // removed as well, so the strap never collides with what it hangs from.
            int mask = ~(1 << 2);
            try
            {
                Marrow.RigManager rig = _chest.GetComponentInParent<Marrow.RigManager>();
                if (rig != null && rig.physicsRig != null)
                    foreach (Collider c in rig.physicsRig.GetComponentsInChildren<Collider>())
                        mask &= ~(1 << c.gameObject.layer);

                foreach (Collider c in gunRoot.GetComponentsInChildren<Collider>())
                    mask &= ~(1 << c.gameObject.layer);
            }
            catch { }
            return mask;
        }

        private void GetWearAnchor(out Transform body, out Vector3 local)
        {
            // Left is +1 on local x of the chest or pelvis, so shoulder and hip anchors mirror
            // across the body.
            float side = SlingMod.CurrentSide == BodySide.Left ? 1f : -1f;
            float k = _scale;
            switch (SlingMod.CurrentWear)
            {
                case WearPosition.Chest:
                    body = _chest;
                    local = new Vector3(0f, 0f, 0.14f * k);
                    break;
                case WearPosition.Stomach:
                    // in front of the belly, held off the pelvis
                    body = _pelvis;
                    local = new Vector3(0f, 0.13f * k, 0.14f * k);
                    break;
                case WearPosition.Side:
                    // the waist ride: down over one hip and out to that side
                    body = _pelvis;
                    local = new Vector3(0.19f * side * k, 0.06f * k, 0f);
                    break;
                default:
                    // shoulder: out over the shoulder cap
                    body = _chest;
                    local = new Vector3(0.13f * side * k, 0.17f * k, -0.02f * k);
                    break;
            }
        }

        internal Vector3 BodyPoint =>
            _bodyAnchor != null ? _bodyAnchor.TransformPoint(_bodyLocal) : _chest.position;

        internal void Lay(bool worn)
        {
            // Lay re-seeds _pos and _prev together, so every point starts at rest; it also drops
            // both hand grabs, because the old indices no longer refer to the same stretch of
            // strap.
            Vector3 front = _gunRoot.TransformPoint(_frontLocal);
            Vector3 rear = _gunRoot.TransformPoint(_rearLocal);

            if (worn)
            {
                GetWearAnchor(out _bodyAnchor, out _bodyLocal);
                Vector3 mid = BodyPoint;
                float toFront = Vector3.Distance(front, mid);
                float toRear = Vector3.Distance(rear, mid);
                // Which point of the strap sits on the body, by its share of the
                // distance from the front end.
                _bodyIndex = Mathf.Clamp(
                    Mathf.RoundToInt((Points - 1) * toFront / Mathf.Max(toFront + toRear, 0.0001f)),
                    3, Points - 4);

                for (int i = 0; i < Points; i++)
                {
                    Vector3 p = i <= _bodyIndex
                        ? Vector3.Lerp(front, mid, i / (float)_bodyIndex)
                        : Vector3.Lerp(mid, rear, (i - _bodyIndex) / (float)(Points - 1 - _bodyIndex));
                    _pos[i] = _prev[i] = p;
                }
            }
            else
            {
                // laid in a sag so it does not start stretched taut and jitter
                float loose = (SlingMod.LengthCm.Value / 100f) * _scale * TakeOffDistance;
                for (int i = 0; i < Points; i++)
                {
                    float t = i / (float)(Points - 1);
                    Vector3 line = Vector3.Lerp(front, rear, t);
                    _pos[i] = _prev[i] = line + Vector3.down * (loose * Mathf.Sin(t * Mathf.PI));
                }
            }
            Worn = worn;
            _left.Index = _right.Index = -1;
        }

        internal void PutOn()
        {
            if (!Active) return;
            GetWearAnchor(out _bodyAnchor, out _bodyLocal);
            _bodyIndex = NearestInterior(BodyPoint);
            Worn = true;
        }

        internal void TakeOff() => Worn = false;

        private bool IsAroundBody(Vector3 p)
        {
            float k = _scale;
            // chest.position is the sternum, not the middle of the chest, so the
            // ellipsoid is centred a little lower and therefore reaches as high as
            // the shoulders. Otherwise pulling the strap across the sternum on
            // release does not put it on.
            return EllipsoidRadius(p, _chest, new Vector3(0f, -0.04f * k, 0f),
                    TakeOffDistance * k, 0.32f * k, 0.26f * k, _backDepth + 0.15f * k) < 1f
                || EllipsoidRadius(p, _pelvis, Vector3.zero, TakeOffDistance * k, 0.24f * k, 0.26f * k, 0.26f * k) < 1f;
        }

        internal void Tick(float dt)
        {
            if (!Active || _chest == null) return;

            // Clamped to at most one 30 Hz frame so a hitch cannot fling the strap. The floor
            // keeps gravity * dt^2 non-zero.
            dt = Mathf.Clamp(dt, 0.001f, 1f / 30f);

            _head = BoneLib.Player.Head;
            // Aiming means the gun is held and within 0.7 m, scaled, of the head. Only then is the
            // view cylinder kept clear.
            _aiming = _head != null && _host != null && _host.IsAttached &&
                      (_gunRoot.position - _head.position).sqrMagnitude <
                      (0.7f * _scale) * (0.7f * _scale);

            UpdateHand(_left, BoneLib.Player.LeftHand, BoneLib.Player.LeftController);
            UpdateHand(_right, BoneLib.Player.RightHand, BoneLib.Player.RightController);
            UpdatePins();
            Simulate(dt);
            UpdateMesh();
        }

        /// <summary>The strap's tension acting on the gun. Scaled with gun mass.</summary>
        internal void ApplyGunForces(Rigidbody rb)
        {
            if (!Active || !Worn || rb == null || rb.isKinematic) return;
            // a hand is holding the body point, so the body does not pull on the strap
            if (_left.Index == _bodyIndex || _right.Index == _bodyIndex) return;

            float stretch = Mathf.Clamp01(SlingMod.Stretchiness.Value);
            float stretch10 = Mathf.Lerp(0.02f, 0.2f, stretch);
            float m = Mathf.Max(rb.mass, 0.5f);
            // Spring constant chosen so that a stretch of stretch10 carries half the gun's weight.
            // A 2 kg gun at stretch 0 gives k = 2 * 9.81 * 0.5 / 0.02 = 490.5 N/m.
            float k = (m * Physics.gravity.magnitude) * 0.5f / stretch10;
            // damping a little under critical
            float c = 2f * Mathf.Sqrt(k * m * 0.5f) * 0.6f;

            // ceiling: eight times the gun's weight
            float gravity = m * Physics.gravity.magnitude * 8f;

            // each half of the strap, from the body point to one end of the gun,
            // pulls its end like a damped spring once stretched past its length,
            // up to the ceiling.
            Vector3 body = BodyPoint;
            PullEnd(rb, _gunRoot.TransformPoint(_frontLocal), body, _bodyIndex * _segLen, k, c, gravity);
            PullEnd(rb, _gunRoot.TransformPoint(_rearLocal), body, (Points - 1 - _bodyIndex) * _segLen, k, c, gravity);
        }

        private static void PullEnd(Rigidbody rb, Vector3 end, Vector3 body,
            float restLength, float k, float c, float maxForce)
        {
            Vector3 toBody = body - end;
            float d = toBody.magnitude;
            // Slack halves push nothing, which makes this a rope rather than a two-way spring. The
            // small-distance guard keeps toBody / d finite.
            if (d <= restLength || d < 0.0001f) return;

            Vector3 dir = toBody / d;
            float vel = -Vector3.Dot(rb.GetPointVelocity(end), dir);
            // Clamped at 0 so a fast-closing end never turns the pull into a push.
            float f = Mathf.Clamp(k * (d - restLength) + c * vel, 0f, maxForce);
            rb.AddForceAtPosition(dir * f, end, ForceMode.Force);
        }
        private void UpdateHand(HandGrab grab, Marrow.Hand hand, Marrow.BaseController controller)
        {
            if (hand == null || controller == null) return;

            float grip = controller._solvedGrip;
            // grabbing the gun itself is not grabbing a point of the sling
            bool onTheGun = hand.m_CurrentAttachedGO != null;
            Vector3 hp = hand.transform.position;

            if (grab.Index < 0)
            {
                // Rising edge only: grip must cross GripOn this tick. The gap between 0.75 and 0.4
                // is hysteresis, so grip noise does not toggle the grab.
                if (grip > GripOn && grab.LastGrip <= GripOn && !onTheGun)
                {
                    int i = Nearest(hp, GrabRadius * _scale);
                    HandGrab other = grab == _left ? _right : _left;
                    // the end points stay on the gun, and a point the other
                    // hand holds stays with that hand
                    if (i > 0 && i < Points - 1 && other.Index != i) { grab.Index = i; _pinTarget[i] = hp; }
                }
            }
            else if (grip < GripOff || onTheGun)
            {
                // Releasing a loose strap near the torso or hips puts it on. The body point
                // becomes the interior point nearest the wear anchor.
                if (!Worn && IsAroundBody(_pos[grab.Index]))
                {
                    PutOn();
                    SlingMod.Notify("Sling on");
                }
                grab.Index = -1;
            }
            else
            {
                _pinTarget[grab.Index] = hp;

                // a worn sling comes off the same way it goes on: pull the held
                // point away from the body
                if (Worn && (hp - BodyPoint).sqrMagnitude > (TakeOffDistance * _scale) *
                    (TakeOffDistance * _scale) && !IsAroundBody(hp))
                {
                    TakeOff();
                    SlingMod.Notify("Sling off");
                }
            }

            grab.LastGrip = grip;
        }

        private int Nearest(Vector3 p, float radius)
        {
            int best = -1;
            float bestSq = radius * radius;
            for (int i = 0; i < Points; i++)
            {
                float d = (_pos[i] - p).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = i; }
            }
            return best;
        }

        /// <summary>The sling point nearest p, keeping clear of the ends.</summary>
        private int NearestInterior(Vector3 p)
        {
            // Default if _pos contains no finite distance. The search range 3..20 matches the
            // clamp in Lay.
            int best = Points / 2;
            float bestSq = float.MaxValue;
            for (int i = 3; i < Points - 3; i++)
            {
                float d = (_pos[i] - p).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = i; }
            }
            return best;
        }

        private void UpdatePins()
        {
            for (int i = 0; i < Points; i++) _pinned[i] = false;

            _pinned[0] = true;
            _pinTarget[0] = _gunRoot.TransformPoint(_frontLocal);
            _pinned[Points - 1] = true;
            _pinTarget[Points - 1] = _gunRoot.TransformPoint(_rearLocal);

            // The body pin is applied before the hand pins, so a hand that holds any other point
            // still wins over the body only at its own index.
            if (Worn && _left.Index != _bodyIndex && _right.Index != _bodyIndex)
            {
                _pinned[_bodyIndex] = true;
                Vector3 mid = BodyPoint;

                // the body point is kept within the strap's reach of both ends
                Vector3 frontAnchor = _pinTarget[0];
                Vector3 rearAnchor = _pinTarget[Points - 1];
                float frontRest = _bodyIndex * _maxSeg;
                float rearRest = (Points - 1 - _bodyIndex) * _maxSeg;
                float fs = frontRest * frontRest;
                float rs = rearRest * rearRest;
                // several passes: a single clamp off the front anchor can still
                // leave the body point over the stretch limit off the rear anchor
                for (int pass = 0; pass < 4; pass++)
                {
                    if ((mid - frontAnchor).sqrMagnitude > fs)
                        mid = frontAnchor + (mid - frontAnchor).normalized * frontRest;
                    if ((mid - rearAnchor).sqrMagnitude > rs)
                        mid = rearAnchor + (mid - rearAnchor).normalized * rearRest;
                }
                _pinTarget[_bodyIndex] = mid;
            }

            // Hand pins come last, so their targets were set in UpdateHand earlier this tick.
            if (_left.Index >= 0) _pinned[_left.Index] = true;
            if (_right.Index >= 0) _pinned[_right.Index] = true;
        }

        private void Simulate(float dt)
        {
            Vector3 grav = Physics.gravity * (dt * dt);

            // Positions before integration, used as the start of the world sweep below.
            for (int i = 0; i < Points; i++) _last[i] = _pos[i];

            for (int i = 0; i < Points; i++)
            {
                if (_pinned[i]) continue;
                // Verlet velocity is implicit in pos minus prev, so damping scales that difference
                // each step.
                Vector3 vel = (_pos[i] - _prev[i]) * Damping;
                _prev[i] = _pos[i];
                _pos[i] += vel + grav;
            }

            // Stretchiness softens the length constraint: stiff at 0, only a
            // small share of the overshoot corrected each pass at 1
            float stretch = Mathf.Clamp01(SlingMod.Stretchiness.Value);
            float stretch10 = Mathf.Lerp(1f, GrabRadius, stretch);

            for (int iter = 0; iter < Iterations; iter++)
            {
                // Pins are reapplied each iteration so the constraints pull free points toward
                // pinned ones and never drag the pins themselves.
                ApplyPins();

                for (int i = 0; i < Points - 1; i++)
                {
                    Vector3 d = _pos[i + 1] - _pos[i];
                    float dist = d.magnitude;
                    // One-sided constraint: segments shorter than rest are left alone, so the
                    // strap can bunch and fold like fabric instead of acting as a rod.
                    if (dist <= _segLen || dist < 0.000001f) continue;

                    float wi = _pinned[i] ? 0f : 1f;
                    float wj = _pinned[i + 1] ? 0f : 1f;
                    float w = wi + wj;
                    // Both ends pinned, so there is nothing to move.
                    if (w <= 0f) continue;

                    Vector3 corr = d * ((dist - _segLen) * stretch10 / dist / w);
                    _pos[i] += corr * wi;
                    _pos[i + 1] -= corr * wj;
                }

                for (int i = 0; i < Points; i++)
                {
                    if (_pinned[i]) continue;
                    // Body collision runs inside the loop so the constraints and the push-out
                    // settle together over the eight iterations.
                    _pos[i] = KeepOutOfFace(CollideBody(_pos[i]));
                }
            }

            // a hard limit at the maximum length, so a stretchy strap never
            // grows past it
            for (int iter = 0; iter < 3; iter++)
            {
                ApplyPins();
                for (int i = 0; i < Points - 1; i++)
                {
                    Vector3 d = _pos[i + 1] - _pos[i];
                    float dist = d.magnitude;
                    if (dist <= _maxSeg || dist < 0.000001f) continue;

                    float wi = _pinned[i] ? 0f : 1f;
                    float wj = _pinned[i + 1] ? 0f : 1f;
                    float ws = wi + wj;
                    if (ws <= 0f) continue;

                    Vector3 corr = d * ((dist - _maxSeg) / dist / ws);
                    _pos[i] += corr * wi;
                    _pos[i + 1] -= corr * wj;
                }
            }

            // sweep each point's move against the world so the strap does not pass through it
            for (int i = 0; i < Points; i++)
            {
                if (_pinned[i]) continue;
                if (Physics.Linecast(_last[i], _pos[i], out RaycastHit hit, _worldMask, QueryTriggerInteraction.Ignore))
                {
                    // Setting _prev as well zeroes the point's velocity, so it does not keep
                    // driving into the surface. The 6 mm lift along the normal keeps the next
                    // linecast from starting inside the collider.
                    _pos[i] = _prev[i] = hit.point + hit.normal * 0.006f;
                }
            }

            // Last pass, so pinned points end the step exactly on their targets whatever the sweep
            // did.
            ApplyPins();
        }

        /// <summary>
        /// Keeps the strap out of the wearer's head and, while aiming, out of the
        /// line of sight along the gun.
        /// </summary>
        private Vector3 KeepOutOfFace(Vector3 p)
        {
            if (_head == null) return p;
            Vector3 head = _head.position;
            float headRadius = 0.15f * _scale;
            float headRadiusSq = headRadius * headRadius;

            Vector3 offset = p - head;
            if (offset.sqrMagnitude < headRadiusSq)
                p = head + (offset.sqrMagnitude > 0.00000001f ? offset.normalized : -_head.up) * headRadius;

            if (!_aiming) return p;

            // a cylinder along the view is kept clear while aiming
            Vector3 view = _head.forward;
            float along = Vector3.Dot(p - head, view);
            // The cylinder runs from just behind the eyes to 1.2 m ahead, scaled.
            if (along < -0.02f || along > 1.2f * _scale) return p;

            Vector3 gunPoint = head + view * along;
            Vector3 away = p - gunPoint;
            float gunClearance = 0.09f * _scale;
            float gunClearanceSq = gunClearance * gunClearance;
            if (away.sqrMagnitude >= gunClearanceSq) return p;

            // push the point out of the cylinder, sideways and a little down
            Vector3 sideways = (away.sqrMagnitude > 0.00000001f ? away.normalized : -_head.up) - _head.up * 0.6f;
            sideways -= view * Vector3.Dot(sideways, view);
            Vector3 awayFromGun =
                (sideways.sqrMagnitude > 0.00000001f ? sideways.normalized : -_head.up);
            return head + view * along + awayFromGun * gunClearance;
        }

        private void ApplyPins()
        {
            for (int i = 0; i < Points; i++)
                if (_pinned[i]) _pos[i] = _prev[i] = _pinTarget[i];
        }

        private Vector3 CollideBody(Vector3 p)
        {
            // padding past the body surface
            float k = _scale;
            float pad = 0.012f * k;
            // chest and pelvis ellipsoids overlap around the waist, which is what
            // stops the strap passing through it.
            p = PushOutOfEllipsoid(p, _chest, new Vector3(0f, -0.04f * k, 0f),
                0.16f * k + pad, 0.2f * k + pad, 0.12f * k + pad, _backDepth + pad);
            p = PushOutOfEllipsoid(p, _pelvis, Vector3.zero,
                0.17f * k + pad, 0.13f * k + pad, 0.12f * k + pad, 0.12f * k + pad);
            return p;
        }

        private static float EllipsoidRadius(Vector3 world, Transform t, Vector3 center,
            float rx, float ry, float rzFront, float rzBack)
        {
            Vector3 l = t.InverseTransformPoint(world) - center;
            // The front and back halves have different depths, so the torso can be deeper behind
            // than in front.
            float rz = l.z >= 0f ? rzFront : rzBack;
            return new Vector3(l.x / rx, l.y / ry, l.z / rz).magnitude;
        }

        private static Vector3 PushOutOfEllipsoid(Vector3 world, Transform t, Vector3 center,
            float rx, float ry, float rzFront, float rzBack)
        {
            Vector3 l = t.InverseTransformPoint(world) - center;
            float rz = l.z >= 0f ? rzFront : rzBack;
            Vector3 n = new Vector3(l.x / rx, l.y / ry, l.z / rz);
            float m = n.magnitude;
            // Outside points are returned unchanged. Exactly at the centre there is no direction
            // to push, so that point is left too.
            if (m >= 1f || m < 0.00001f) return world;

            n /= m;
            // The point is projected onto the surface along the normalized ellipsoid coordinates,
            // which is a radial push, not the nearest surface point.
            return t.TransformPoint(new Vector3(n.x * rx, n.y * ry, n.z * rz) + center);
        }

        private Vector3 Outward(Vector3 p, Vector3 tangent)
        {
            // Normals point away from whichever of chest or pelvis is closer. The tangent
            // component is removed so the normal lies across the strap.
            Transform body = (p - _chest.position).sqrMagnitude < (p - _pelvis.position).sqrMagnitude
                ? _chest : _pelvis;
            Vector3 n = p - body.position;
            n -= tangent * Vector3.Dot(n, tangent);
            return n.sqrMagnitude > 0.00000001f ? n.normalized : _chest.forward;
        }

        /// <summary>Swap the fabric. Colour lives in the texture, not the tint.</summary>
        internal void SetStyle(SlingStyle style)
        {
            if (_material == null) return;
            Texture2D tex = SlingTextures.Get(style);
            if (_material.HasProperty("_BaseMap")) _material.SetTexture("_BaseMap", tex);
            if (_material.HasProperty("_MainTex")) _material.SetTexture("_MainTex", tex);
            if (_material.HasProperty("_Smoothness"))
                _material.SetFloat("_Smoothness", SlingTextures.Smoothness(style));
        }

        private void CreateRenderer()
        {
            _go = new GameObject("Sling_Strap");
            // The strap survives scene loads and is reused by later AttachToGun calls.
            Object.DontDestroyOnLoad(_go);
            _go.hideFlags = HideFlags.DontUnloadUnusedAsset;

            _mesh = new Mesh { name = "Sling_StrapMesh", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _mesh.MarkDynamic();
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;

            MeshRenderer mr = _go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetMaterial();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            mr.allowOcclusionWhenDynamic = false;

            // Sized once to Points * 8, matching the vertex layout in UpdateMesh.
            _verts = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(Points * 8);
            _normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(Points * 8);
        }

        private static int GetVisibleLayer(Transform chest)
        {
            Marrow.RigManager rig = chest.GetComponentInParent<Marrow.RigManager>();
            var avatar = rig != null ? rig.avatar : null;
            Renderer r = avatar != null ? avatar.GetComponentInChildren<Renderer>() : null;
            return r != null ? r.gameObject.layer : 0;
        }

        /// <summary>
        /// Uses a URP Lit shader that is already in the build, and as a last resort
        /// the avatar's own shader.
        /// </summary>
        private Material GetMaterial()
        {
            // The names are tried in order and the first one found is used.
            Shader shader = null;
            foreach (string name in ShaderNames)
            {
                shader = Shader.Find(name);
                if (shader != null) break;
            }
            if (shader == null)
            {
                var avatar = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.avatar : null;
                Renderer r = avatar != null ? avatar.GetComponentInChildren<Renderer>() : null;
                shader = r != null && r.sharedMaterial != null ? r.sharedMaterial.shader : null;
                SlingMod.Log.Warning("No URP Lit shader found; using the avatar's shader for the strap.");
            }
            _material = new Material(shader) { name = "Sling_StrapMat", hideFlags = HideFlags.DontUnloadUnusedAsset };

            // white, so the texture is not tinted
            if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", Color.white);
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", Color.white);
            if (_material.HasProperty("_Metallic")) _material.SetFloat("_Metallic", 0f);
            return _material;
        }

        private void BuildStaticMeshData()
        {
            float girth = SlingMod.WidthCm.Value / 100f * _scale;
            // the texture repeats every four strap widths along the strap
            float uLen = girth * 4;

            var uvs = new Vector2[Points * 8];
            for (int i = 0; i < Points; i++)
            {
                // v grows with rest length along the strap, not with current length, so the
                // texture stretches when the strap does.
                float dist = i * _segLen, v = dist / uLen;
                int b = i * 8;
                uvs[b] = new Vector2(0f, v);
                uvs[b + 1] = new Vector2(1f, v);
                uvs[b + 2] = new Vector2(0f, v);
                uvs[b + 3] = new Vector2(1f, v);
                uvs[b + 4] = new Vector2(0f, v);
                // The edge strips sample only the outer 6% of the texture on each side.
                uvs[b + 5] = new Vector2(0.06f, v);
                uvs[b + 6] = new Vector2(0.94f, v);
                uvs[b + 7] = new Vector2(1f, v);
            }

            // Four quads, 24 indices, per segment between point i and point i+1.
            int[] tris = new int[(Points - 1) * 24];
            int t = 0;
            for (int i = 0; i < Points - 1; i++)
            {
                int a = i * 8, c = (i + 1) * 8;
                tris[t++] = a; tris[t++] = c; tris[t++] = a + 1; tris[t++] = a + 1; tris[t++] = c; tris[t++] = c + 1; // front
                tris[t++] = a + 2; tris[t++] = a + 3; tris[t++] = c + 2; tris[t++] = a + 3; tris[t++] = c + 3; tris[t++] = c + 2; // back
                tris[t++] = a + 4; tris[t++] = a + 5; tris[t++] = c + 4; tris[t++] = a + 5; tris[t++] = c + 5; tris[t++] = c + 4; // inner
                tris[t++] = a + 6; tris[t++] = c + 6; tris[t++] = a + 7; tris[t++] = a + 7; tris[t++] = c + 6; tris[t++] = c + 7; // outer
            }

            _mesh.Clear();
            // Vertices must be assigned before triangles. Unity rejects indices that point past
            // the vertex count.
            UpdateMesh();
            _mesh.uv = uvs;
            _mesh.triangles = tris;
        }

        private void UpdateMesh()
        {
            // Half width, because side is added on both sides of the centre line.
            float girth = SlingMod.WidthCm.Value / 200f * _scale;
            // half the thickness to each side, not thinner than at half scale
            float offset = Thickness * 0.5f * Mathf.Max(_scale, 0.5f);
            
            // round(23 * 0.28) = 6, so points 0 through 6 are thickened.
            int overTop = Mathf.RoundToInt((Points - 1) * 0.28f);

            for (int i = 0; i < Points; i++)
            {
                Vector3 p = _pos[i];
                Vector3 tangent = (_pos[Mathf.Min(i + 1, Points - 1)] - _pos[Mathf.Max(i - 1, 0)]).normalized;
                Vector3 outward = Outward(p, tangent);
                Vector3 inward = Vector3.Cross(outward, tangent).normalized;
                Vector3 side = inward * girth;

                // the front points of the strap, up to overTop, are drawn a little
                // thicker than the rest
                Vector3 o = outward * (i <= overTop ? offset * 2.4f : offset);

                // There are eight vertices per point: 0-1 front face, 2-3 back face, 4-5 inner
                // edge, 6-7 outer edge. Vertices are duplicated so each face gets its own hard
                // normal.
                int b = i * 8;
                _verts[b] = p - side + o;
                _verts[b + 1] = p + side + o;
                _verts[b + 2] = p - side - o;
                _verts[b + 3] = p + side - o;
                _verts[b + 4] = p - side + o;
                _verts[b + 5] = p - side - o;
                _verts[b + 6] = p + side + o;
                _verts[b + 7] = p + side - o;

                _normals[b] = outward; _normals[b + 1] = outward;
                _normals[b + 2] = -outward; _normals[b + 3] = -outward;
                _normals[b + 4] = -inward; _normals[b + 5] = -inward;
                _normals[b + 6] = inward; _normals[b + 7] = inward;
            }

            _mesh.vertices = _verts;
            _mesh.normals = _normals;
            _mesh.RecalculateBounds();

            // place the hardware along the strap
            _hardware.Pose(_pos, Points, girth * 2f,
                _face ?? (_face = (i, t) => Outward(_pos[i], t)));
        }

        // cached so the delegate is not allocated every frame
        private System.Func<int, Vector3, Vector3> _face;
    }
}
