using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using UVector3 = UnityEngine.Vector3;
using UVector2 = UnityEngine.Vector2;
using UVector4 = UnityEngine.Vector4;

namespace Sling
{
    /// <summary>
    /// Verlet rope from the gun's front lug to its rear lug, hooked to a point on the body while worn.
    ///
    /// Each tick: gravity, then distance passes towards the rest length, then hard limits at the maximum
    /// stretch. The body, other players, the face and the world push points out. The gun itself only
    /// feels the strap through <see cref="ApplyGunForces"/>.
    /// </summary>
    internal class SlingRope
    {
        internal const int Points = 24;
        private const int Iterations = 8;
        private const float Damping = 0.985f;
        /// <summary>Max distance between a hand and a point for grabbing it, in metres, at scale 1.</summary>
        private const float GrabRadius = 0.13f;
        /// <summary>Sideways reach of the "around the body" zone, metres at scale 1; also the sag factor when laid off the body.</summary>
        private const float TakeOffDistance = 0.30f;
        /// <summary>Grip above which a hand grabs; below <see cref="GripOff"/> it lets go.</summary>
        private const float GripOn = 0.75f;
        private const float GripOff = 0.4f;
        /// <summary>How much of sideways motion remains after ground contact (1 = frictionless).</summary>
        private const float Friction = 0.7f;

        private readonly V3[] _pos = new V3[Points];
        private readonly V3[] _prev = new V3[Points];
        private readonly V3[] _last = new V3[Points];
        private readonly bool[] _pinned = new bool[Points];
        private readonly V3[] _pinTarget = new V3[Points];
        private float _segLen = 0.05f;
        private float _maxSeg = 0.06f;
        /// <summary>
        /// Everything but layer 2 (Ignore Raycast) until WorldMask narrows it.
        /// </summary>
        private int _worldMask = ~(1 << 2);
        private int _caps;
        private float _nextPeopleScan;
        private readonly SlingHardware _hardware = new SlingHardware();

        /// <summary>Worn; false while off, hanging from the gun only.</summary>
        internal bool Worn { get; private set; }

        // Frames of the body and the gun, read once per tick.
        private Frame _chestF, _pelvisF, _gunF;

        private float _scale = 1f;
        private float _backDepth = 0.11f;

        // Other players (pelvis, head) and their capsules; the point hooked to the body while worn.
        private readonly List<(Transform, Transform)> _others = new List<(Transform, Transform)>();
        private readonly V3[] _capA = new V3[8];
        private readonly V3[] _capB = new V3[8];
        private int _bodyIndex = 12;

        // Hands, the eyes, and the per-point frame the pad reuses.
        private readonly HandGrab _left = new HandGrab();
        private readonly HandGrab _right = new HandGrab();
        private V3 _eye, _eyeFwd, _eyeUp;
        private bool _haveEye;
        private readonly V3[] _across = new V3[Points];
        private readonly V3[] _out = new V3[Points];
        private readonly float[] _show = new float[Points];

        private class HandGrab { public int Index = -1; public float LastGrip; }
        private Transform _eyes, _chest, _pelvis; private bool _bodyOnPelvis;
        private V3 _bodyLocal;

        private Transform _gunRoot;
        private V3 _frontLocal, _rearLocal;
        private GameObject _go;
        private bool _shown;
        private Mesh _mesh;
        private Material _material;
        private Il2CppStructArray<UVector3> _verts, _normals;

        /// <summary>Strap thickness at scale 1, metres.</summary>
        const float Thickness = 0.0026f;
        /// <summary>Points that carry the shoulder pad.</summary>
        internal const int PadFrom = Points - 1 - 13;
        internal const int PadTo = Points - 1 - 3;
        /// <summary>How much wider and thicker the pad is than the rest of the strap.</summary>
        internal const float PadWide = 1.6f, PadThick = 3.4f;
        const int PadPoints = PadTo - PadFrom + 1;
        /// <summary>
        /// 8 vertices per strap point gives 192, plus 9 per pad point gives 291 vertices in all.
        /// </summary>
        const int StrapVerts = Points * 8, MeshVerts = StrapVerts + PadPoints * 9;
        private Il2CppStructArray<UVector4> _tangents;
        private Func<int, V3, V3> _face;
        private static readonly string[] ShaderNames =
        {
            "Universal Render Pipeline/Lit (PBR Workflow)",
            "Universal Render Pipeline/Lit",
            "Universal Render Pipeline/Simple Lit",
        };
        private static readonly Quaternion Unrotated = Quaternion.identity;

        internal bool Active => _shown && _gunRoot != null;

        /// <summary>The simulated points, copied into <paramref name="into"/> (up to its length); 0 while inactive.</summary>
        internal int Snapshot(Vector3[] into)
        {
            if (!Active) return 0;
            // Copies no more than the target array can hold.
            int n = Points < into.Length ? Points : into.Length;
            for (int i = 0; i < n; i++) into[i] = _pos[i];
            return n;
        }

        internal void SetBody(Transform chest, Transform pelvis, float scale, float backDepth)
        {
            _chest = chest;
            // Without a pelvis the chest stands in for it, so pelvis wear positions and collision
            // still have a frame.
            _pelvis = pelvis != null ? pelvis : chest;
            _scale = scale;
            _backDepth = backDepth;
            // The eyes are looked up again on the next ReadFrames.
            _eyes = null;
        }

        internal void AttachToGun(Transform gunRoot, Vector3 frontLocal, Vector3 rearLocal, bool worn)
        {
            // Does nothing until SetBody has provided a chest.
            if (_chest == null) return;
            if (_go == null) CreateRenderer();
            _gunRoot = gunRoot;
            _frontLocal = frontLocal;
            _rearLocal = rearLocal;
            _go.layer = GetVisibleLayer(_chest);

            SetStyle(SlingMod.CurrentStyle);

            // Rest length follows the slider, shortened a little by stretchiness; the maximum segment
            // length allows the configured extra stretch on top of it.
            float totalM = SlingMod.LengthCm.Value / 100f * _scale;
            float stretch = V3.Clamp01(SlingMod.Stretchiness.Value);
            // Rest segment length. Stretchiness up to 1 shortens the strap by up to 15%, so it is
            // held taut against gravity. For example, 120 cm at scale 1 with stretchiness 0.5
            // gives 1.2 × 0.925 / 23 ≈ 0.0483 m per segment.
            _segLen = totalM * (1f - 0.15f * stretch) / (Points - 1);
            // Maximum segment length, never below the rest length. With 120 cm and a 10% maximum
            // stretch it is 1.32 / 23 ≈ 0.0574 m. A negative percentage is treated as 0.
            _maxSeg = Mathf.Max(_segLen, totalM * (1f + Mathf.Max(0f, SlingMod.MaxStretchPct.Value) / 100f) / (Points - 1));
            _worldMask = WorldMask(gunRoot);

            _hardware.Create("Sling_Hardware", _go.layer);
            _hardware.SetStrap(_material);
            ReadFrames();
            Lay(worn);
            BuildStaticMeshData();
            _go.SetActive(true);
            _shown = true;
        }

        /// <summary>Moves the front lug (gun-local).</summary>
        internal void SetFront(Vector3 gunLocal) => _frontLocal = gunLocal;

        internal Vector3 FrontLocal => _frontLocal;
        internal Vector3 RearLocal => _rearLocal;

        internal void Detach()
        {
            // Clears both grabs, so a reattached strap never starts with a stale held point.
            _gunRoot = null;
            _shown = false;
            _left.Index = _right.Index = -1;
            if (_go != null) _go.SetActive(false);
            _hardware.SetActive(false);
        }

        /// <summary>Layers the strap collides with: everything but Ignore Raycast, the wearer's physics rig and the gun.</summary>
        private int WorldMask(Transform gunRoot)
        {
            int mask = ~(1 << 2);
            try
            {
                RigManager rm = _chest.GetComponentInParent<RigManager>();
                if (rm != null && rm.physicsRig != null)
                    foreach (var c in rm.physicsRig.GetComponentsInChildren<Collider>())
                        mask &= ~(1 << c.gameObject.layer);
                foreach (var c in gunRoot.GetComponentsInChildren<Collider>())
                    mask &= ~(1 << c.gameObject.layer);
            }
            catch
            {
            }

            return mask;
        }

        /// <summary>The headset transform, else the rig's head, else BoneLib's head.</summary>
        internal static Transform FindEyes()
        {
            try
            {
                OpenControllerRig r = BoneLib.Player.ControllerRig;
                if (r != null && r.headset != null) return r.headset;
                if (r != null && r.m_head != null) return r.m_head;
            }
            catch
            {
            }

            return BoneLib.Player.Head;
        }

        private void ReadFrames()
        {
            _chestF = Frame.Of(_chest);
            _pelvisF = Frame.Of(_pelvis);
            _gunF = Frame.Of(_gunRoot);
            if (_eyes == null) _eyes = FindEyes();
            _haveEye = _eyes != null;
            if (_haveEye)
            {
                Frame f = Frame.Of(_eyes);
                _eye = f.Position;
                _eyeFwd = f.Forward;
                _eyeUp = f.Up;
            }
        }

        /// <summary>Body point the strap hangs from while worn, per the wear position, respecting handedness and size.</summary>
        private void GetWearAnchor(out bool onPelvis, out V3 local)
        {
            // Mirrors the x offsets for the chosen side.
            float s = SlingMod.CurrentSide == BodySide.Left ? 1f : -1f;
            float k = _scale;
            switch (SlingMod.CurrentWear)
            {
                case WearPosition.Chest:
                    onPelvis = false; local = new V3(0f, 0f, 0.14f * k); break;
                case WearPosition.Stomach:
                    onPelvis = true; local = new V3(0f, 0.13f * k, 0.14f * k); break;
                case WearPosition.Side:
                    onPelvis = true; local = new V3(0.19f * s * k, 0.06f * k, 0f); break;
                default:
                    onPelvis = false; local = new V3(0.16f * s * k, 0.15f * k, -0.03f * k); break;
            }
        }

        /// <summary>World position of the body anchor.</summary>
        internal Vector3 BodyPoint
        {
            get
            {
                Transform t = _bodyOnPelvis ? _pelvis : _chest;
                return t != null ? t.TransformPoint(_bodyLocal) : Vector3.zero;
            }
        }

        /// <summary>Where the body anchor is this tick, from its frame.</summary>
        private V3 BodyNow => (_bodyOnPelvis ? _pelvisF : _chestF).ToWorld(_bodyLocal);

        /// <summary>(Re)lays the points: straight lines via the body point when worn, else a sag between the lugs.</summary>
        internal void Lay(bool worn)
        {
            V3 front = _gunF.ToWorld(_frontLocal), rear = _gunF.ToWorld(_rearLocal);
            if (worn)
            {
                GetWearAnchor(out _bodyOnPelvis, out _bodyLocal);
                V3 body = BodyNow;
                // split the points in proportion to the distances from the body to each lug
                float toBody = V3.Distance(front, body), awayFromIt = V3.Distance(rear, body);
                // Splits the 23 segments between the two legs in proportion to their lengths. For
                // example, 0.3 m from the front lug to the body and 0.6 m from the body to the
                // rear lug gives round(23 × 0.3 / 0.9) = round(7.67) = 8. The clamp to 3..PadTo
                // (20) keeps at least three segments on the front leg and puts the pad on the rear
                // leg.
                _bodyIndex = Mathf.Clamp(Mathf.RoundToInt((Points - 1) * toBody / Mathf.Max(toBody + awayFromIt, 0.0001f)), 3, PadTo);
                for (int i = 0; i < Points; i++)
                {
                    // Both divisors are non-zero because _bodyIndex is clamped to 3..20. The point
                    // at i == _bodyIndex lands exactly on the body anchor.
                    V3 p = i <= _bodyIndex ? V3.Lerp(front, body, (float)i / _bodyIndex) : V3.Lerp(body, rear, (float)(i - _bodyIndex) / (Points - 1 - _bodyIndex));
                    _pos[i] = _prev[i] = p;
                }
            }
            else
            {
                // off the body: a sag between the two lugs
                float drop = SlingMod.LengthCm.Value / 100f * _scale * TakeOffDistance;
                for (int i = 0; i < Points; i++)
                {
                    float t = i / (float)(Points - 1);
                    // A half-sine sag that is zero at both lugs. With a 120 cm strap at scale 1,
                    // the middle hangs 1.2 × 0.30 = 0.36 m below the straight line.
                    V3 p = V3.Lerp(front, rear, t) - V3.Up * (drop * Mathf.Sin(t * Mathf.PI));
                    _pos[i] = _prev[i] = p;
                }
            }

            Worn = worn;
            // Re-laying moves every point, so any grab on the old points is cleared.
            _left.Index = _right.Index = -1;
        }

        /// <summary>Hooks the interior point nearest the wear anchor to the body.</summary>
        internal void PutOn()
        {
            if (!Active) return;
            GetWearAnchor(out _bodyOnPelvis, out _bodyLocal);
            // Hooks on at whichever point is already nearest the anchor instead of re-laying the
            // rope, so putting the strap on does not make it jump.
            _bodyIndex = NearestInterior((V3)BodyPoint);
            Worn = true;
        }

        /// <summary>Unhooks the strap from the body; it then hangs from the gun only.</summary>
        internal void TakeOff() { Worn = false; }

        private bool IsAroundBody(V3 p)
        {
            float k = _scale;
            // The take-off zone is larger than the collision ellipsoids in CollideBody, so the
            // strap counts as around the body a little before it touches it.
            return EllipsoidRadius(p, _chestF, new V3(0f, -0.04f * k, 0f), TakeOffDistance * k, 0.32f * k, 0.26f * k, _backDepth + 0.15f * k) < 1f
                || EllipsoidRadius(p, _pelvisF, default(V3), TakeOffDistance * k, 0.24f * k, 0.26f * k, 0.26f * k) < 1f;
        }

        // ------------------------------------------------------------------ the simulation

        /// <summary>One frame: read the body, the hands and the pins, step the rope and redraw the strap.</summary>
        internal void Tick(float dt)
        {
            if (!Active || _chest == null) return;
            // dt is clamped to between 1 ms and 1/30 s, so a stall cannot fling the points with a
            // huge gravity step.
            dt = V3.Clamp(dt, 0.001f, 1f / 30f);

            ReadFrames();
            ReadPeople();
            UpdateHand(_left, BoneLib.Player.LeftHand, BoneLib.Player.LeftController);
            UpdateHand(_right, BoneLib.Player.RightHand, BoneLib.Player.RightController);
            UpdatePins();
            Simulate(dt);
            UpdateMesh();
        }

        /// <summary>Pulls the gun toward the body point from both lugs, as the two strap ends do once stretched past their rest length.</summary>
        internal void ApplyGunForces(Rigidbody rb)
        {
            if (!Active || !Worn || rb == null || rb.isKinematic) return;
            // While a hand holds the point hooked to the body, that point is not pinned either
            // (see UpdatePins), so the gun is not pulled at all.
            if (_left.Index == _bodyIndex || _right.Index == _bodyIndex) return;   // his hand is on the point hooked to the body
            float stretch = V3.Clamp01(SlingMod.Stretchiness.Value);
            float strain = V3.Lerp(0.02f, 0.12f, stretch);
            // Masses below 0.5 kg are raised to 0.5 kg, so a very light rigidbody still gets a
            // usable stiffness.
            float mass = Mathf.Max(rb.mass, 0.5f);
            float gravity = ((V3)Physics.gravity).Magnitude;
            // Spring stiffness chosen so that half the gun's weight stretches one end by `strain`
            // metres. For example, a 3 kg gun with g = 9.81 and strain 0.07 gives k ≈ 210 N/m.
            float k = mass * gravity * 0.5f / strain;
            // Damping at 0.6 of critical for half the mass. With the same numbers: 2 × √(210 ×
            // 1.5) × 0.6 ≈ 21 N·s/m.
            float c = 2f * V3.Sqrt(k * mass * 0.5f) * 0.6f;
            // Caps each end's spring force at eight times the gun's weight, about 235 N for 3 kg.
            float maxForce = mass * gravity * 8f;
            V3 body = (V3)BodyPoint;
            // Segments on the rear side of the body point; together with _bodyIndex they make 23.
            int back = Points - 1 - _bodyIndex;
            PullEnd(rb, (V3)_gunRoot.TransformPoint((UVector3)_frontLocal), body, _bodyIndex * _segLen, _bodyIndex * _maxSeg, k, c, maxForce);
            PullEnd(rb, (V3)_gunRoot.TransformPoint((UVector3)_rearLocal), body, back * _segLen, back * _maxSeg, k, c, maxForce);
        }

        private static void PullEnd(Rigidbody rb, V3 end, V3 body, float restLength, float maxLength, float k, float c, float maxForce)
        {
            V3 d = body - end;
            float dist = d.Magnitude;
            // A slack end exerts no force. The small-distance test also guards the division below.
            if (dist <= restLength || dist < 0.0001f) return;
            V3 axis = d / dist;
            float closing = -V3.Dot((V3)rb.GetPointVelocity((UVector3)end), axis);
            // Clamped at zero so the strap only ever pulls and never pushes the gun away from the
            // body.
            float force = V3.Clamp(k * (dist - restLength) + c * closing, 0f, maxForce);
            // Past the maximum length a six-times-stiffer term is added, capped at three times
            // maxForce.
            if (dist > maxLength)
            {
                force += V3.Clamp(k * 6f * (dist - maxLength), 0f, maxForce * 3f);
                // `closing` is positive when the lug moves away from the body. This impulse
                // removes half of that outward speed at once, so a stop at full stretch does not
                // bounce.
                if (closing > 0f) rb.AddForceAtPosition((UVector3)(axis * (closing * rb.mass * 0.5f)), (UVector3)end, ForceMode.Impulse);
            }
            rb.AddForceAtPosition((UVector3)(axis * force), (UVector3)end, ForceMode.Force);
        }

        // ------------------------------------------------------------------ the hands

        /// <summary>A closing grip grabs the nearest point; letting go around the body puts the sling on, pulling a held point away from it takes it off.</summary>
        private void UpdateHand(SlingRope.HandGrab grab, Hand hand, BaseController controller)
        {
            if (hand == null || controller == null) return;
            float grip = controller._solvedGrip;
            bool holding = hand.m_CurrentAttachedGO != null;
            V3 p = (V3)hand.transform.position;
            if (grab.Index < 0)
            {
                // Grabbing triggers only on the frame the grip rises past GripOn, and only with an
                // empty hand. Holding the grip closed never re-grabs. Release waits until the grip
                // drops below GripOff, which gives hysteresis between 0.4 and 0.75.
                if (grip > GripOn && grab.LastGrip <= GripOn && !holding)
                {
                    int i = Nearest(p, GrabRadius * _scale);
                    SlingRope.HandGrab other = grab == _left ? _right : _left;
                    // The two end points are pinned to the lugs and cannot be grabbed. Both hands
                    // never hold the same point.
                    if (i > 0 && i < Points - 1 && other.Index != i) { grab.Index = i; _pinTarget[i] = p; }
                }
            }
            else if (grip < GripOff || holding)
            {
                // Releasing a held point inside the take-off zone hooks the strap back on. The
                // point is tested where it now lies, not where the hand is.
                if (!Worn && IsAroundBody(_pos[grab.Index]))
                {
                    PutOn();
                    SlingMod.Notify("Sling on");
                }

                grab.Index = -1;
            }
            else
            {
                // The held point follows the hand. ClampReach later limits it to what the strap
                // can reach.
                _pinTarget[grab.Index] = p;
                // 0.09 is 0.3² at scale 1: the hand must be more than 30 cm from the body anchor
                // and outside both take-off ellipsoids before the strap comes off.
                if (Worn && V3.SqrDistance(p, BodyNow) > 0.09f * _scale * _scale && !IsAroundBody(p))
                {
                    TakeOff();
                    SlingMod.Notify("Sling off");
                }
            }

            grab.LastGrip = grip;
        }

        /// <summary>The point on the sampled path closest to <paramref name="p"/> within <paramref name="radius"/>, moved in off the two ends.</summary>
        private int Nearest(V3 p, float radius)
        {
            int best = -1;
            float bestD = radius * radius;
            for (int i = 0; i < Points - 1; i++)
            {
                V3 a = _pos[i], ab = _pos[i + 1] - a;
                // Projects the hand onto each segment; a zero-length segment uses its start point.
                float lenSq = ab.SqrMagnitude, u = lenSq > 1e-10f ? V3.Clamp01(V3.Dot(p - a, ab) / lenSq) : 0f;
                float d = V3.SqrDistance(a + ab * u, p);
                // Picks whichever end of the closest segment is nearer to the foot of the
                // projection.
                if (d < bestD) { bestD = d; best = u < 0.5f ? i : i + 1; }
            }

            // Shifts a hit on an end inward by one point, because the ends belong to the lugs. -1
            // (nothing within the radius) is returned unchanged.
            if (best == 0) best = 1;
            else if (best == Points - 1) best = Points - 2;
            return best;
        }

        /// <summary>Once a second finds the other rigs; every tick turns the nearby ones into capsules from below the pelvis to over the head.</summary>
        private void ReadPeople()
        {
            // The scene is searched only once a second. The transforms found are reused every
            // tick, and ones destroyed in between are skipped below.
            if (Time.time >= _nextPeopleScan)
            {
                _nextPeopleScan = Time.time + 1f;
                _others.Clear();
                try
                {
                    RigManager ours = BoneLib.Player.RigManager;
                    foreach (RigManager rm in UnityEngine.Object.FindObjectsOfType<RigManager>())
                    {
                        if (rm == null || rm == ours || rm.physicsRig == null) continue;
                        PhysicsRig q = rm.physicsRig;
                        if (q.m_pelvis != null && q.m_head != null) _others.Add((q.m_pelvis, q.m_head));
                        // Stops at 8 rigs because the capsule arrays hold only 8.
                        if (_others.Count >= _capA.Length) break;
                    }
                }
                catch
                {
                }
            }

            _caps = 0;
            V3 at = _chestF.Position;
            foreach ((Transform pelvis, Transform head) in _others)
            {
                if (pelvis == null || head == null) continue;
                V3 a = (V3)pelvis.position;
                // Only rigs whose pelvis is within 3 m of our chest become capsules.
                if (V3.SqrDistance(a, at) > 3f * 3f) continue;
                // Each capsule runs from 0.45 m below the other player's pelvis to 0.08 m above
                // their head, with the fixed radius used in CollidePeople. These sizes are not
                // scaled by _scale.
                _capA[_caps] = a - V3.Up * 0.45f;       // down towards the legs
                _capB[_caps] = (V3)head.position + V3.Up * 0.08f;   // over their head
                _caps++;
            }
        }

        private V3 CollidePeople(V3 p)
        {
            for (int c = 0; c < _caps; c++)
            {
                V3 a = _capA[c], b = _capB[c] - a;
                float denom = b.SqrMagnitude;
                float u = denom > 1e-8f ? V3.Clamp01(V3.Dot(p - a, b) / denom) : 0f;
                V3 axisPoint = a + b * u;
                V3 away = p - axisPoint;
                float d = away.SqrMagnitude;
                // Points inside the 0.19 m radius are put on the capsule surface. A point exactly
                // on the axis has no direction, so it is pushed along world right.
                if (d < 0.19f * 0.19f) p = axisPoint + (d > 1e-8f ? away / V3.Sqrt(d) : V3.Right) * 0.19f;
            }

            return p;
        }

        /// <summary>The interior point (3..20) closest to <paramref name="p"/>.</summary>
        private int NearestInterior(V3 p)
        {
            int best = 12;
            float bestD = float.MaxValue;
            // Searches only points 3..20, the same range Lay allows for _bodyIndex, so each leg
            // keeps at least three segments.
            for (int i = 3; i <= PadTo; i++)
            {
                float d = V3.SqrDistance(_pos[i], p);
                if (d < bestD) { bestD = d; best = i; }
            }

            return best;
        }

        /// <summary>Pins both ends to the lugs, the body point (within reach of both ends) while worn, and the held points.</summary>
        private void UpdatePins()
        {
            for (int i = 0; i < Points; i++) _pinned[i] = false;
            _pinned[0] = true;
            _pinTarget[0] = _gunF.ToWorld(_frontLocal);
            _pinned[Points - 1] = true;
            _pinTarget[Points - 1] = _gunF.ToWorld(_rearLocal);
            // The body point is pinned only while no hand holds it. A hand on it takes over,
            // through the held-point pin below.
            if (Worn && _left.Index != _bodyIndex && _right.Index != _bodyIndex)
            {
                _pinned[_bodyIndex] = true;
                V3 body = BodyNow, front = _pinTarget[0], rear = _pinTarget[Points - 1];
                float toFront = _bodyIndex * _maxSeg, toRear = (Points - 1 - _bodyIndex) * _maxSeg;
                // Alternating projections towards the two reach spheres. Four passes are enough to
                // bring an anchor that is out of reach back to within _maxSeg per segment of both
                // lugs, or close to it, so the hard limits in Simulate cannot be exceeded by the
                // pins.
                for (int pass = 0; pass < 4; pass++)
                {
                    if (V3.SqrDistance(body, front) > toFront * toFront) body = front + (body - front).Normalized * toFront;
                    if (V3.SqrDistance(body, rear) > toRear * toRear) body = rear + (body - rear).Normalized * toRear;
                }

                _pinTarget[_bodyIndex] = body;
            }

            if (_left.Index >= 0) _pinned[_left.Index] = true;
            if (_right.Index >= 0) _pinned[_right.Index] = true;
            ClampReach(_left.Index);
            ClampReach(_right.Index);
        }

        /// <summary>Keeps a held point within the strap's maximum length of the nearest pinned points on either side.</summary>
        private void ClampReach(int index)
        {
            // The two ends are lugs, not held points, so they are never clamped. The searches
            // below always stop, because points 0 and Points-1 are always pinned.
            if (index <= 0 || index >= Points - 1) return;
            int below = index - 1;
            while (below > 0 && !_pinned[below]) below--;
            int above = index + 1;
            while (above < Points - 1 && !_pinned[above]) above++;

            V3 p = _pinTarget[index], a = _pinTarget[below], b = _pinTarget[above];
            // Allowed reach is the maximum segment length times the number of segments to the
            // neighbouring pin. For example, a point held 5 past a pin may be 5 × _maxSeg from it.
            float toBelow = (index - below) * _maxSeg, toAbove = (above - index) * _maxSeg;
            for (int pass = 0; pass < 4; pass++)
            {
                if (V3.SqrDistance(p, a) > toBelow * toBelow) p = a + (p - a).Normalized * toBelow;
                if (V3.SqrDistance(p, b) > toAbove * toAbove) p = b + (p - b).Normalized * toAbove;
            }

            _pinTarget[index] = p;
        }

        private void Simulate(float dt)
        {
            V3 accel = ((V3)Physics.gravity) * (dt * dt);
            // Positions before this tick's integration, used by CollideWorld to sweep each point's
            // path.
            for (int i = 0; i < Points; i++) _last[i] = _pos[i];
            for (int i = 0; i < Points; i++)
                if (!_pinned[i])
                {
                    // Verlet: the velocity is implied by the last two positions, and 1.5% of it is
                    // lost each tick. Pinned points skip this; ApplyPins sets both their
                    // positions.
                    V3 velocity = (_pos[i] - _prev[i]) * Damping;
                    _prev[i] = _pos[i];
                    _pos[i] += velocity + accel;
                }

            float stretch = V3.Clamp01(SlingMod.Stretchiness.Value);
            // Stiffness 1 closes the whole excess each pass; at full stretchiness only 20% is
            // closed, so the strap gives way.
            float influence = V3.Lerp(1f, 0.2f, stretch);              // a stretchier strap closes less of the gap each pass
            for (int pass = 0; pass < Iterations; pass++)
            {
                // Pins are reapplied every pass, because the previous pass's body collision may
                // have moved neighbouring points.
                ApplyPins();
                for (int i = 0; i < Points - 1; i++) Pull(i, _segLen, influence);
                KeepOffBodyAndFace();
            }

            // then hard-limit every segment to the maximum stretch, in both directions
            for (int pass = 0; pass < 4; pass++)
            {
                ApplyPins();
                // Forward and then backward sweeps, so corrections spread from both lug ends and
                // not only from the front.
                for (int i = 0; i < Points - 1; i++) Pull(i, _maxSeg, 1f);
                for (int i = Points - 2; i >= 0; i--) Pull(i, _maxSeg, 1f);
            }

            // Collision runs after the hard limits, so the final shape respects the body and the
            // world even if that slightly over-stretches a segment.
            KeepOffBodyAndFace();
            CollideWorld();
            // Last of all, so pinned points end the tick exactly on their targets whatever
            // collision did.
            ApplyPins();
        }

        private void Pull(int i, float len, float stiffness)
        {
            V3 a = _pos[i], b = _pos[i + 1];
            V3 diff = b - a;
            float lenSq = diff.SqrMagnitude;
            // Only stretched segments are corrected, so the rope can bunch up but never acts as a
            // rod.
            if (lenSq <= len * len || lenSq < 1e-12f) return;

            // A pinned end takes none of the correction; if only one end is free it takes all of
            // it.
            float wa = _pinned[i] ? 0f : 1f, wb = _pinned[i + 1] ? 0f : 1f;
            float wsum = wa + wb;
            if (wsum <= 0f) return;

            float d = V3.Sqrt(lenSq);
            V3 corr = diff * ((d - len) * stiffness / d / wsum);
            _pos[i] = a + corr * wa;
            _pos[i + 1] = b - corr * wb;
        }

        private void KeepOffBodyAndFace()
        {
            for (int i = 0; i < Points; i++)
                if (!_pinned[i])
                    _pos[i] = KeepOutOfFace(CollidePeople(CollideBody(_pos[i])), i);
        }

        /// <summary>Checks the box swept by the points this tick against the world; where a point's path hits something it is put just off the surface and slides on with friction.</summary>
        private void CollideWorld()
        {
            V3 min = _pos[0], max = _pos[0];
            for (int i = 0; i < Points; i++)
            {
                min = V3.Min(min, V3.Min(_pos[i], _last[i]));
                max = V3.Max(max, V3.Max(_pos[i], _last[i]));
            }

            V3 halfExtents = (max - min) * 0.5f + new V3(0.02f, 0.02f, 0.02f);
            // One overlap test on the swept box first; only if it hits anything are the per-point
            // linecasts made. The 2 cm margin covers points that barely moved.
            if (!Physics.CheckBox((UVector3)((min + max) * 0.5f), (UVector3)halfExtents, Unrotated, _worldMask, QueryTriggerInteraction.Ignore)) return;

            for (int i = 0; i < Points; i++)
            {
                if (_pinned[i]) continue;
                V3 from = _last[i], to = _pos[i];
                if (V3.SqrDistance(from, to) < 1e-8f) continue;
                if (!Physics.Linecast((UVector3)from, (UVector3)to, out RaycastHit hit, _worldMask, QueryTriggerInteraction.Ignore)) continue;

                V3 n = (V3)hit.normal;
                // Puts the point 6 mm off the surface along its normal, so next tick's linecast
                // does not start inside the collider.
                V3 restOff = (V3)hit.point + n * 0.006f;
                V3 into = _pos[i] - restOff;
                // Keeps only the part of the motion along the surface, and scales it by Friction
                // to slide with drag.
                into = into - n * V3.Dot(into, n);
                _pos[i] = restOff + into * Friction;
                V3 v = _pos[i] - _prev[i];
                float vn = V3.Dot(v, n);
                // Removes velocity into the surface and damps the rest, so the point neither sinks
                // in next tick nor slides freely.
                if (vn < 0f) v = v - n * vn;
                _prev[i] = _pos[i] - v * Friction;
            }
        }

        /// <summary>Keeps the middle of the strap out of a sphere around the eyes and out of a narrow cylinder straight ahead of them.</summary>
        private V3 KeepOutOfFace(V3 p, int i)
        {
            // Only points 4..19 are kept off the face; the ends near the lugs are free to come
            // close to the face when the gun is raised.
            if (!_haveEye || i < 4 || i > 19) return p;
            // A bit behind and below the eye.
            float k = _scale;
            // The sphere centre sits 5 cm behind and 4 cm below the eye at scale 1, with radius
            // GrabRadius (13 cm).
            V3 eye = _eye - _eyeFwd * (0.05f * k) - _eyeUp * (0.04f * k);
            float clear = GrabRadius * k;
            V3 away = p - eye;
            float d = away.SqrMagnitude;
            if (d < clear * clear)
            {
                V3 n = d > 1e-8f ? away / V3.Sqrt(d) : -_eyeUp;
                // A point that is not clearly behind the sphere centre is sent downward, so the
                // strap passes under the face rather than over it.
                if (V3.Dot(n, _eyeFwd) > -0.2f) n = n - _eyeUp;      // pushed downward, below the eyes
                n = n.Normalized;
                p = eye + (n.SqrMagnitude > 0.5f ? n : -_eyeUp) * clear;
            }

            V3 f = p - _eye;
            float along = V3.Dot(f, _eyeFwd);
            // The cylinder reaches 35 cm straight ahead of the eye, with a 6 cm radius at scale 1.
            if (along <= 0f || along > 0.35f * k) return p;   // not in front of his face
            V3 across = f - _eyeFwd * along;
            float reach = 0.06f * k;
            float rd = across.SqrMagnitude;
            if (rd >= reach * reach) return p;

            // The push always has a strong downward part, and its forward part is removed so the
            // point keeps its distance ahead of the eye.
            V3 outward = (rd > 1e-8f ? across / V3.Sqrt(rd) : -_eyeUp) - _eyeUp * 0.8f;
            outward = outward - _eyeFwd * V3.Dot(outward, _eyeFwd);
            outward = outward.Normalized;
            if (outward.SqrMagnitude < 0.5f) outward = -_eyeUp;
            return _eye + _eyeFwd * along + outward * reach;
        }

        private void ApplyPins()
        {
            for (int i = 0; i < Points; i++)
                if (_pinned[i]) _pos[i] = _prev[i] = _pinTarget[i];
        }

        /// <summary>Pushes a point out of the chest and pelvis ellipsoids, with a small clearance.</summary>
        private V3 CollideBody(V3 p)
        {
            float k = _scale;
            float clear = 0.012f * k;
            p = PushOutOfEllipsoid(p, _chestF, new V3(0f, -0.04f * k, 0f), 0.16f * k + clear, 0.20f * k + clear, 0.12f * k + clear, _backDepth + clear);
            p = PushOutOfEllipsoid(p, _pelvisF, default(V3), 0.17f * k + clear, GrabRadius * k + clear, 0.12f * k + clear, 0.12f * k + clear);
            return p;
        }

        /// <summary>How far out on the ellipsoid a point is (&lt; 1 = inside).</summary>
        private static float EllipsoidRadius(V3 world, in Frame f, V3 center, float rx, float ry, float rzFront, float rzBack)
        {
            V3 l = f.ToLocal(world) - center;
            // Front and back may use different depths; _backDepth lets the chest ellipsoid fit the
            // avatar's back.
            float rz = l.z >= 0f ? rzFront : rzBack;
            return new V3(l.x / rx, l.y / ry, l.z / rz).Magnitude;
        }

        private static V3 PushOutOfEllipsoid(V3 world, in Frame f, V3 center, float rx, float ry, float rzFront, float rzBack)
        {
            V3 l = f.ToLocal(world) - center;
            float rz = l.z >= 0f ? rzFront : rzBack;
            V3 q = new V3(l.x / rx, l.y / ry, l.z / rz);
            float qm = q.Magnitude;
            // A point exactly at the centre has no direction to push along and stays where it is.
            if (qm >= 1f || qm < 1e-5f) return world;   // clear, or so near the centre that there's no direction to push

            q = q / qm;
            return f.ToWorld(new V3(q.x * rx, q.y * ry, q.z * rz) + center);
        }

        /// <summary>Direction away from the body for a point: from whichever end it's nearer, with the along-chest part removed, so the strap only leaves the skin across itself.</summary>
        private V3 Outward(V3 p, V3 tangent)
        {
            V3 chest = _chestF.Position, pelvis = _pelvisF.Position;
            // Measured from whichever of the chest or pelvis is nearer. The part along the strap
            // is removed so the pad faces away from the body and does not twist along the strap's
            // length.
            V3 d = p - (V3.SqrDistance(p, chest) < V3.SqrDistance(p, pelvis) ? chest : pelvis);
            d = d - tangent * V3.Dot(d, tangent);
            // A point lying along its own tangent from the centre falls back to the chest's
            // forward direction.
            return d.SqrMagnitude > 1e-8f ? d.Normalized : _chestF.Forward;
        }

        // ------------------------------------------------------------------ rendering

        internal void SetStyle(SlingStyle style)
        {
            if (_material == null) return;
            SlingTextures.Apply(_material, style);
        }

        private void CreateRenderer()
        {
            _go = new GameObject("Sling_Strap");
            // Kept across scene loads; Detach only hides it.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.hideFlags = HideFlags.DontUnloadUnusedAsset;

            _mesh = new Mesh { name = "Sling_StrapMesh", hideFlags = HideFlags.DontUnloadUnusedAsset };
            _mesh.MarkDynamic();
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer mr = _go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetMaterial();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;   // no motion blur on the strap
            // Turning off occlusion while moving keeps a strap that lies against the body from
            // being culled with it.
            mr.allowOcclusionWhenDynamic = false;                 // it lies right against the body; don't let that cull it

            _verts = new Il2CppStructArray<UVector3>(MeshVerts);
            _normals = new Il2CppStructArray<UVector3>(MeshVerts);
            _tangents = new Il2CppStructArray<UVector4>(MeshVerts);
        }

        /// <summary>The avatar's render layer, so the strap is drawn with the body.</summary>
        private static int GetVisibleLayer(Transform chest)
        {
            RigManager rm = chest.GetComponentInParent<RigManager>();
            Avatar a = rm != null ? rm.avatar : null;
            Renderer r = a != null ? a.GetComponentInChildren<Renderer>() : null;
            return r != null ? r.gameObject.layer : 0;
        }

        private Material GetMaterial()
        {
            Shader shader = null;
            foreach (string name in ShaderNames)
            {
                shader = Shader.Find(name);
                if (shader != null) break;
            }

            if (shader == null)
            {
                RigManager rm = BoneLib.Player.RigManager;
                Avatar a = rm != null ? rm.avatar : null;
                Renderer r = a != null ? a.GetComponentInChildren<Renderer>() : null;
                shader = r != null && r.sharedMaterial != null ? r.sharedMaterial.shader : null;
                SlingMod.Log.Warning("No URP Lit shader found; using the avatar's shader for the strap.");
            }

            _material = new Material(shader) { name = "Sling_StrapMat", hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", Color.white);
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", Color.white);
            if (_material.HasProperty("_Metallic")) _material.SetFloat("_Metallic", 0f);
            return _material;
        }

        /// <summary>How much padding at <paramref name="t"/> (0..1 along the pad): smooth ramps in and out over its ends.</summary>
        internal static float PadShape(float t) => Smooth01(t / 0.22f) * Smooth01((1f - t) / 0.22f);

        private static float Smooth01(float x)
        {
            x = x < 0f ? 0f : x > 1f ? 1f : x;
            return x * x * (3f - 2f * x);
        }

        private static UVector4 Tan(V3 d, float w) => new UVector4(d.x, d.y, d.z, w);

        /// <summary>UVs and triangles, which only change when the length or the size does.</summary>
        private void BuildStaticMeshData()
        {
            float w = SlingMod.WidthCm.Value / 100f * _scale;
            const float TextureLength = 4f;                  // the pattern repeats every this many strap widths
            float uvLength = w * TextureLength, uvPadLength = w * PadWide * TextureLength;
            const float u0 = SlingTextures.WebU0, u1 = SlingTextures.WebU1;       // strap: left half of the texture
            const float edge = (u1 - u0) * 0.06f;
            const float p0 = SlingTextures.PadU0, p1 = SlingTextures.PadU1, pCenter = (p0 + p1) * 0.5f;   // pad: right half of the texture
            const float pEdge = (p1 - p0) * 0.05f;
            var uvs = new UVector2[MeshVerts];
            for (int i = 0; i < Points; i++)
            {
                // v grows with the rest length along the strap. With a 4 cm strap the pattern
                // repeats every 0.16 m.
                float v = i * _segLen / uvLength;
                int b = i * 8;
                uvs[b + 0] = new UVector2(u0, v); uvs[b + 1] = new UVector2(u1, v);
                uvs[b + 2] = new UVector2(u0, v); uvs[b + 3] = new UVector2(u1, v);
                uvs[b + 4] = new UVector2(u0, v); uvs[b + 5] = new UVector2(u0 + edge, v);
                uvs[b + 6] = new UVector2(u1 - edge, v); uvs[b + 7] = new UVector2(u1, v);
            }

            for (int j = 0; j < PadPoints; j++)
            {
                float vp = j * _segLen / uvPadLength;
                int b = StrapVerts + j * 9;
                uvs[b + 0] = new UVector2(p0, vp); uvs[b + 1] = new UVector2(pCenter, vp); uvs[b + 2] = new UVector2(p1, vp);
                uvs[b + 3] = new UVector2(p0, vp); uvs[b + 4] = new UVector2(p1, vp);
                uvs[b + 5] = new UVector2(p0, vp); uvs[b + 6] = new UVector2(p0 + pEdge, vp); uvs[b + 7] = new UVector2(p1 - pEdge, vp); uvs[b + 8] = new UVector2(p1, vp);
            }

            // 24 indices (8 triangles) per strap segment and 30 indices (10 triangles) per pad
            // segment.
            var tris = new int[24 * (Points - 1) + 30 * (PadPoints - 1)];
            int n = 0;
            for (int i = 0; i < Points - 1; i++)
            {
                int a = i * 8, b = (i + 1) * 8;
                tris[n++] = a + 0; tris[n++] = b + 0; tris[n++] = a + 1;   // top
                tris[n++] = a + 1; tris[n++] = b + 0; tris[n++] = b + 1;
                tris[n++] = a + 2; tris[n++] = a + 3; tris[n++] = b + 2;   // bottom
                tris[n++] = a + 3; tris[n++] = b + 3; tris[n++] = b + 2;
                tris[n++] = a + 4; tris[n++] = a + 5; tris[n++] = b + 4;   // one edge
                tris[n++] = a + 5; tris[n++] = b + 5; tris[n++] = b + 4;
                tris[n++] = a + 6; tris[n++] = b + 6; tris[n++] = a + 7;   // other edge
                tris[n++] = a + 7; tris[n++] = b + 6; tris[n++] = b + 7;
            }

            for (int i = 0; i < PadPoints - 1; i++)
            {
                int a = StrapVerts + i * 9, b = a + 9;
                tris[n++] = a + 0; tris[n++] = b + 0; tris[n++] = a + 1;
                tris[n++] = a + 1; tris[n++] = b + 0; tris[n++] = b + 1;
                tris[n++] = a + 1; tris[n++] = b + 1; tris[n++] = a + 2;
                tris[n++] = a + 2; tris[n++] = b + 1; tris[n++] = b + 2;
                tris[n++] = a + 3; tris[n++] = a + 4; tris[n++] = b + 3;
                tris[n++] = a + 4; tris[n++] = b + 4; tris[n++] = b + 3;
                tris[n++] = a + 5; tris[n++] = a + 6; tris[n++] = b + 5;
                tris[n++] = a + 6; tris[n++] = b + 6; tris[n++] = b + 5;
                tris[n++] = a + 7; tris[n++] = b + 7; tris[n++] = a + 8;
                tris[n++] = a + 8; tris[n++] = b + 7; tris[n++] = b + 8;
            }

            _mesh.Clear();
            UpdateMesh();   // vertices first, so the UVs and triangles have a mesh to index into
            _mesh.uv = uvs;
            _mesh.triangles = tris;
        }

        /// <summary>Rebuilds the strap and pad vertices, normals and tangents from the simulated points.</summary>
        private void UpdateMesh()
        {
            float w = SlingMod.WidthCm.Value / 200f * _scale;        // half width of the strap
            // Thickness stops shrinking below scale 0.5, so a small avatar's strap stays visible.
            float t = Thickness * 0.5f * (_scale > 0.5f ? _scale : 0.5f);   // half thickness
            const float EyeReachAhead = 0.11f;
            float eyeReach = EyeReachAhead * _scale;
            int t0 = 6;                  // the points up to here, by the front lug, are thicker
            for (int i = 0; i < Points; i++)
            {
                V3 p = _pos[i];
                V3 along = (_pos[i + 1 < Points ? i + 1 : Points - 1] - _pos[i > 0 ? i - 1 : 0]).Normalized;
                V3 outward = Outward(p, along);
                V3 across = V3.Cross(outward, along).Normalized;
                // close to his eye the strap shrinks away, so it doesn't fill the view
                float show = 1f;
                if (_haveEye)
                {
                    float d = V3.Distance(p, _eye);
                    // Fades from full size at eyeReach to nothing at 0.75 × eyeReach. At scale 1,
                    // points within 8.25 cm of the eye collapse to a line.
                    if (d < eyeReach) show = V3.Clamp01((d - eyeReach * 0.75f) / (eyeReach * 0.25f));
                }

                _across[i] = across;   // the pad reuses these, so it wraps around the same way the strap does
                _out[i] = outward;
                _show[i] = show;
                V3 side = across * (w * show);
                // Points 0..6 near the front lug are drawn 2.4 times thicker.
                V3 up = outward * ((i <= t0 ? t * 2.4f : t) * show);
                int b = i * 8;
                _verts[b + 0] = p - side + up;                    // top
                _verts[b + 1] = p + side + up;
                _verts[b + 2] = p - side - up;                    // bottom
                _verts[b + 3] = p + side - up;
                _verts[b + 4] = p - side + up;                    // edges
                _verts[b + 5] = p - side - up;
                _verts[b + 6] = p + side + up;
                _verts[b + 7] = p + side - up;

                UVector3 nTop = outward, nBottom = -outward, nFront = -across, nBack = across;
                _normals[b + 0] = nTop; _normals[b + 1] = nTop;
                _normals[b + 2] = nBottom; _normals[b + 3] = nBottom;
                _normals[b + 4] = nFront; _normals[b + 5] = nFront;
                _normals[b + 6] = nBack; _normals[b + 7] = nBack;

                UVector4 tAcross = Tan(across, -1f), tAlong = Tan(across, 1f), tOut = Tan(-outward, 1f), tN = Tan(-outward, -1f);
                _tangents[b + 0] = tAcross; _tangents[b + 1] = tAcross;
                _tangents[b + 2] = tAlong; _tangents[b + 3] = tAlong;
                _tangents[b + 4] = tOut; _tangents[b + 5] = tOut;
                _tangents[b + 6] = tN; _tangents[b + 7] = tN;
            }

            for (int j = 0; j < PadPoints; j++)
            {
                int i = PadFrom + j;
                float f = PadShape(j / (float)(PadPoints - 1));
                V3 p = _pos[i], across = _across[i], outward = _out[i];
                float show = _show[i];
                // At the pad's ends it is 1.05 times the strap width, growing to PadWide at the
                // middle, so it joins the strap without a step.
                V3 side = across * (w * (1.05f + (PadWide - 1.05f) * f) * show);
                V3 up = outward * (t * (1.30f + (PadThick - 1.30f) * f) * show);          // thicker toward the middle
                V3 rim = outward * (t * PadThick * 0.5f * f * show);      // the thickness of the padding
                int b = StrapVerts + j * 9;
                _verts[b + 0] = p - side + up;                // top
                _verts[b + 1] = p + up + rim;
                _verts[b + 2] = p + side + up;
                _verts[b + 3] = p - side - up;                // bottom
                _verts[b + 4] = p + side - up;
                _verts[b + 5] = p - side + up;                // sides
                _verts[b + 6] = p - side - up;
                _verts[b + 7] = p + side + up;
                _verts[b + 8] = p + side - up;

                UVector3 nTop = outward, nBottom = -outward, nSide = across;
                _normals[b + 0] = (outward - across * 0.6f).Normalized;
                _normals[b + 1] = nTop;
                _normals[b + 2] = (outward + across * 0.6f).Normalized;
                _normals[b + 3] = nBottom; _normals[b + 4] = nBottom;
                _normals[b + 5] = -nSide; _normals[b + 6] = -nSide;
                _normals[b + 7] = nSide; _normals[b + 8] = nSide;

                UVector4 tAcross = Tan(across, -1f), tAlong = Tan(across, 1f), tOut = Tan(-outward, 1f), tN = Tan(-outward, -1f);
                _tangents[b + 0] = tAcross; _tangents[b + 1] = tAcross; _tangents[b + 2] = tAcross;
                _tangents[b + 3] = tAlong; _tangents[b + 4] = tAlong;
                _tangents[b + 5] = tOut; _tangents[b + 6] = tOut;
                _tangents[b + 7] = tN; _tangents[b + 8] = tN;
            }

            _mesh.vertices = _verts;
            _mesh.normals = _normals;
            _mesh.tangents = _tangents;
            _mesh.RecalculateBounds();

            // The delegate is created once and cached, so redrawing every tick does not allocate.
            _hardware.Pose(_pos, Points, w * 2f, _face ?? (_face = (i, tangent) => Outward(_pos[i], tangent)));
        }
    }
}
