// Stand-in for UnityEngine (engine): colliders, rigidbodies and scene queries. Bodies integrate velocity and
// gravity each fixed step; rays and boxes are tested against box, sphere and capsule shapes. The only solving: a
// body stops against a solid collider that has no body (the level's floor, blocks, walls) and loses its velocity into
// it. Bodies don't stop each other: colliders that come to overlap only report it (OnCollisionEnter), kinematic
// bodies included, as the host moves held things and the rig kinematically where the game has them dynamic.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Collider thisCollider { get; internal set; }
        public Collider otherCollider { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint[] Contacts = new ContactPoint[0];
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => Contacts.Length;
        public ContactPoint GetContact(int index) => Contacts[index];
    }

    public class Rigidbody : Component
    {
        Vector3 _velocity;
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 velocity { get => _velocity; set => _velocity = value; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Interpolation and collision detection mode are kept but never read by the simulation
        /// here, unlike Unity, where they change how the body is drawn between steps and how fast
        /// moves are swept.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The centre of mass is always the object's pivot here; Unity derives it from the attached
        /// colliders unless it is set.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>
        /// MovePosition and MoveRotation set the transform at once here, while in Unity a kinematic
        /// body is carried there during the next physics step, with interpolation if enabled.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public Vector3 GetPointVelocity(Vector3 p) => _velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);

        /// <summary>
        /// The velocity changes at the call, scaled by the fixed time step, where Unity accumulates
        /// the force for the next simulation step. A Force of 10 on a body of mass 2 with a step of
        /// 0.02 adds 0.1 to the velocity.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            _velocity += mode switch
            {
                ForceMode.Force => f * (dt / mass),
                ForceMode.Acceleration => f * dt,
                ForceMode.Impulse => f / mass,
                _ => f,
            };
        }
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            if (isKinematic) return;
            var torque = Vector3.Cross(p - worldCenterOfMass, f);
            // Torque is divided by mass alone, not by an inertia tensor as in Unity, so the spin
            // it gives depends on neither the body's size nor its shape.
            float k = mode == ForceMode.Force ? Time.fixedDeltaTime / mass : mode == ForceMode.Impulse ? 1f / mass : mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f;
            angularVelocity += torque * k;
        }
        // Falls off linearly to nothing at the radius; the upward modifier lifts the apparent centre.
        public void AddExplosionForce(float force, Vector3 at, float radius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            var from = at - Vector3.up * upwardsModifier;
            var d = position - from;
            float dist = d.magnitude;
            if (radius > 0 && dist > radius) return;
            float k = radius > 0 ? 1f - dist / radius : 1f;
            AddForce((dist > 1e-4f ? d / dist : Vector3.up) * (force * k), mode);
        }

        // The velocity it struck a wall with this step, for the contact it reports.
        internal Vector3? Struck;

        internal void Step(float dt)
        {
            Struck = null;
            if (isKinematic || !gameObject.activeInHierarchy) return;
            if (useGravity) _velocity += Physics.gravity * dt;
            _velocity *= 1f / (1f + drag * dt);
            angularVelocity *= 1f / (1f + angularDrag * dt);
            if (angularVelocity.magnitude > maxAngularVelocity) angularVelocity = angularVelocity.normalized * maxAngularVelocity;
            Physics.Move(this, _velocity * dt);
            float w = angularVelocity.magnitude;
            if (w > 1e-6f) transform.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * transform.rotation;
        }
    }

    // Pushes the rigidbody on its object every fixed step.
    public class ConstantForce : Behaviour
    {
        public Vector3 force { get; set; }
        public Vector3 relativeForce { get; set; }
        public Vector3 torque { get; set; }
        public Vector3 relativeTorque { get; set; }

        internal void Apply(Rigidbody rb, float dt)
        {
            if (!enabled || rb.isKinematic) return;
            rb.velocity += (force + transform.TransformDirection(relativeForce)) * (dt / rb.mass);
            // Torque is scaled by mass, as in AddForceAtPosition, not by an inertia tensor as in
            // Unity.
            rb.angularVelocity += (torque + transform.TransformDirection(relativeTorque)) * (dt / rb.mass);
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        // Transforms reach the physics scene at its step: a collider added since the last step stays where it was
        // added until then, so once moved it isn't where a query looks.
        Vector3 _bornAt;
        Quaternion _bornTurn;
        int _bornStep = -1;
        internal override void Attached() { _bornAt = transform.position; _bornTurn = transform.rotation; _bornStep = Physics.Steps; }
        internal bool Unsynced => _bornStep == Physics.Steps && (transform.position != _bornAt || transform.rotation != _bornTurn);
        /// <summary>
        /// The box is computed whenever asked, even for a disabled collider or an inactive object,
        /// where Unity gives empty bounds.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var (c, h) = LocalBox();
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + Vector3.Scale(h, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        // The shape's centre and half size in the object's own frame.
        internal abstract (Vector3 centre, Vector3 half) LocalBox();

        // Where the ray first enters the shape, as a distance along the unit direction.
        internal virtual bool Hit(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            var (c, h) = LocalBox();
            var lo = transform.InverseTransformPoint(o) - c;
            var ld = transform.InverseTransformVector(d);
            t = 0f; normal = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-9f) { if (Mathf.Abs(lo[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                float s = -Mathf.Sign(ld[i]);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmax < 0) return false;
            // A ray that starts inside the box hits at distance zero, while Unity's raycasts do
            // not detect a collider the ray starts inside. The sphere and capsule tests behave the
            // same way.
            t = Mathf.Max(tmin, 0f);
            var n = Vector3.zero;
            if (axis >= 0 && tmin >= 0) n[axis] = sign; else n = -ld;
            normal = transform.TransformDirection(n).normalized;
            return true;
        }

        public virtual Vector3 ClosestPoint(Vector3 p)
        {
            var (c, h) = LocalBox();
            var l = transform.InverseTransformPoint(p) - c;
            return transform.TransformPoint(c + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }

        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            var d = ray.direction.normalized;
            if (!Hit(ray.origin, d, out float t, out var n) || t > maxDistance) return false;
            hit = new RaycastHit { collider = this, point = ray.origin + d * t, normal = n, distance = t };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3, Vector3) LocalBox() => (center, size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override (Vector3, Vector3) LocalBox() => (center, Vector3.one * radius);
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }

        internal override bool Hit(Vector3 o, Vector3 d, out float t, out Vector3 normal)
            => Physics.RaySphere(o, d, transform.TransformPoint(center), WorldRadius, out t, out normal);

        public override Vector3 ClosestPoint(Vector3 p)
        {
            var c = transform.TransformPoint(center);
            var v = p - c;
            return v.magnitude <= WorldRadius ? p : c + v.normalized * WorldRadius;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override (Vector3, Vector3) LocalBox()
        {
            var h = Vector3.one * radius;
            h[direction] = Mathf.Max(height * 0.5f, radius);
            return (center, h);
        }

        // The capsule's core segment and radius in world space.
        (Vector3 a, Vector3 b, float r) World()
        {
            var axis = Vector3.zero;
            axis[direction] = Mathf.Max(height * 0.5f - radius, 0f);
            var s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            return (transform.TransformPoint(center - axis), transform.TransformPoint(center + axis), r);
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            var (a, b, r) = World();
            var ab = b - a;
            var c = a + ab * (ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f);
            var v = p - c;
            return v.magnitude <= r ? p : c + v.normalized * r;
        }

        internal override bool Hit(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            var (a, b, r) = World();
            t = float.PositiveInfinity; normal = Vector3.zero;
            var ab0 = b - a;
            float k = ab0.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(o - a, ab0) / ab0.sqrMagnitude) : 0f;
            if ((o - (a + ab0 * k)).sqrMagnitude <= r * r) { t = 0f; normal = -d; return true; }
            bool any = false;
            foreach (var end in new[] { a, b })
                if (Physics.RaySphere(o, d, end, r, out float te, out var ne) && te < t) { t = te; normal = ne; any = true; }
            // The side: solve in the plane across the axis.
            var ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                var u = ab / len;
                var oc = o - a;
                var dp = d - u * Vector3.Dot(d, u);
                var op = oc - u * Vector3.Dot(oc, u);
                float A = dp.sqrMagnitude, B = 2f * Vector3.Dot(dp, op), C = op.sqrMagnitude - r * r;
                float disc = B * B - 4 * A * C;
                if (A > 1e-12f && disc >= 0)
                {
                    float tc = (-B - Mathf.Sqrt(disc)) / (2 * A);
                    if (C <= 0) tc = 0f;
                    float along = Vector3.Dot(oc + d * tc, u);
                    if (tc >= 0 && along >= 0 && along <= len && tc < t)
                    {
                        t = tc; any = true;
                        var p = o + d * tc;
                        normal = (p - (a + u * along)).normalized;
                    }
                }
            }
            return any;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// The collider acts as the box of its mesh's bounds for rays, closest points and overlaps,
        /// unlike Unity, which tests the mesh's triangles or, when convex, its hull.
        /// </summary>
        internal override (Vector3, Vector3) LocalBox()
            => sharedMesh == null ? (Vector3.zero, Vector3.zero) : (sharedMesh.bounds.center, sharedMesh.bounds.extents);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>();
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { _ignored.Add((a, b)); _ignored.Add((b, a)); }
            else { _ignored.Remove((a, b)); _ignored.Remove((b, a)); }
        }
        internal static bool Ignored(Collider a, Collider b) => _ignored.Contains((a, b));

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            var oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            if (cc <= 0) { normal = -d; return true; }
            float disc = b * b - cc;
            if (b > 0 || disc < 0) return false;
            t = -b - Mathf.Sqrt(disc);
            normal = (o + d * t - c).normalized;
            return true;
        }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            foreach (var go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.Components)
                    if (c is Collider col && col.enabled && !col.Destroyed && !col.Unsynced && (!col.isTrigger || q != QueryTriggerInteraction.Ignore))
                        yield return col;
            }
        }

        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            var d = dir.normalized;
            foreach (var c in Colliders(mask, q))
                if (c.Hit(o, d, out float t, out var n) && t <= max)
                    hits.Add(new RaycastHit { collider = c, point = o + d * t, normal = n, distance = t });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Like the engine, the results are not sorted by distance.
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            // The hits arrive sorted nearest first, since Cast sorts them, though Unity gives this
            // call no particular order.
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                var p = c.ClosestPoint(position);
                if ((p - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return found.ToArray();
        }

        // A shape overlaps the box when its point nearest the box centre lies inside the box.
        static IEnumerable<Collider> InBox(Vector3 centre, Vector3 half, Quaternion rot, int mask, QueryTriggerInteraction q)
        {
            // This can miss a shape that only grazes an edge or corner of a long box, whose point
            // nearest the box centre then lies outside it, where Unity's exact test reports the
            // overlap.
            var inv = Quaternion.Inverse(rot);
            foreach (var c in Colliders(mask, q))
            {
                var l = inv * (c.ClosestPoint(centre) - centre);
                if (Mathf.Abs(l.x) <= half.x && Mathf.Abs(l.y) <= half.y && Mathf.Abs(l.z) <= half.z) yield return c;
            }
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results, Quaternion orientation,
            int mask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in InBox(center, halfExtents, orientation, mask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var _ in InBox(center, halfExtents, orientation, layermask, queryTriggerInteraction)) return true;
            return false;
        }

        // The box sweep is traced by rays from its centre and its eight corners.
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // A collider that fits between the nine rays goes unreported, where Unity sweeps the
            // whole box. The distance given is that of the nearest ray, not of the box face.
            var best = new Dictionary<Collider, RaycastHit>();
            for (int i = -1; i < 8; i++)
            {
                var off = i < 0 ? Vector3.zero : orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                foreach (var h in Cast(center + off, direction, maxDistance, layerMask, queryTriggerInteraction))
                    if (!best.TryGetValue(h.collider, out var b) || h.distance < b.distance) best[h.collider] = h;
            }
            int n = 0;
            foreach (var h in best.Values) { if (n >= results.Length) break; results[n++] = h; }
            return n;
        }

        internal static int Steps;
        public static void SyncTransforms() => Steps++;

        // Called by the host every fixed step.
        internal static void Simulate(float dt)
        {
            Steps++;
            _walls.Clear();
            foreach (var w in Solid()) if (w.attachedRigidbody == null) _walls.Add(w);
            foreach (var go in GameObject.All.ToArray())
                foreach (var c in go.Components.ToArray())
                    if (c is Rigidbody rb && !rb.Destroyed)
                    {
                        if (go.activeInHierarchy)
                            foreach (var cf in go.GetComponents<ConstantForce>()) cf.Apply(rb, dt);
                        rb.Step(dt);
                    }
            Contacts();
        }

        static readonly List<Collider> _walls = new List<Collider>();

        // The enabled, solid (not trigger) colliders on active objects.
        static IEnumerable<Collider> Solid()
        {
            foreach (var go in GameObject.All.ToArray())
                if (go.activeInHierarchy)
                    foreach (var comp in go.Components.ToArray())
                        if (comp is Collider c && c.enabled && !c.Destroyed && !c.isTrigger) yield return c;
        }

        // A body's move this step against the walls (solid colliders without a body). A wall it comes to touch stops
        // it there and takes its velocity into the wall; one it already touches keeps it from going further in while
        // its centre is outside, so it can rest there or leave; one it is deep inside lets it move. No bounce, no
        // friction: what is left of the move slides along the wall.
        internal static void Move(Rigidbody body, Vector3 move)
        {
            var t = body.transform;
            var own = new List<Collider>();
            foreach (var c in body.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.Destroyed && !c.isTrigger && c.attachedRigidbody == body) own.Add(c);
            var v = body.velocity;
            var fresh = new List<(Collider c, Collider w)>();
            foreach (var c in own)
                foreach (var w in _walls)
                {
                    if (Ignored(c, w)) continue;
                    var (b, reach) = (c.bounds, c.bounds);
                    reach.Encapsulate(b.min + move);
                    reach.Encapsulate(b.max + move);
                    if (!Near(reach, w.bounds)) continue;
                    if (!Overlap(c, w, out _)) { fresh.Add((c, w)); continue; }
                    var n = Normal(c, w);
                    move = Off(move, n);
                    v = Off(v, n);
                }
            for (int pass = 0; pass < 3 && move.sqrMagnitude > 1e-12f; pass++)
            {
                var from = t.position;
                float first = 1f;
                (Collider c, Collider w) hit = default;
                foreach (var pair in fresh)
                    if (Touch(pair.c, pair.w, t, from, move, first) is float s && s < first) { first = s; hit = pair; }
                t.position = from + move * first;
                if (hit.c == null) break;
                fresh.Remove(hit);
                body.Struck ??= body.velocity;
                var n = Normal(hit.c, hit.w);
                v = Off(v, n);
                move = Off(move * (1f - first), n);
            }
            body.velocity = v;
        }

        static Vector3 Off(Vector3 v, Vector3 n) => v - n * Mathf.Min(Vector3.Dot(v, n), 0f);

        // Out of the wall through the collider's centre; zero when the centre is inside.
        static Vector3 Normal(Collider c, Collider w)
        {
            var centre = c.bounds.center;
            var d = centre - w.ClosestPoint(centre);
            return d.sqrMagnitude > 1e-10f ? d.normalized : Vector3.zero;
        }

        // The first part of the move (before the given one) at which the collider touches the wall: stepped no
        // further than its own half size at a time, then halved down to the touching point.
        static float? Touch(Collider c, Collider w, Transform t, Vector3 from, Vector3 move, float before)
        {
            var e = c.bounds.extents;
            float step = Mathf.Max(Mathf.Min(e.x, Mathf.Min(e.y, e.z)), 0.01f);
            int n = Mathf.Clamp(Mathf.CeilToInt(move.magnitude * before / step), 1, 256);
            float clear = 0f;
            float? touch = null;
            for (int i = 1; i <= n && touch == null; i++)
            {
                t.position = from + move * (before * i / n);
                if (Overlap(c, w, out _)) touch = before * i / n; else clear = before * i / n;
            }
            for (int k = 0; k < 12 && touch is float s; k++)
            {
                float mid = (clear + s) * 0.5f;
                t.position = from + move * mid;
                if (Overlap(c, w, out _)) touch = mid; else clear = mid;
            }
            t.position = from;
            return touch;
        }

        static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();
        static readonly Dictionary<Type, System.Reflection.MethodInfo> _enter = new Dictionary<Type, System.Reflection.MethodInfo>();

        // A collider on a rigidbody that newly overlaps another solid collider (not ignored, not joined to it by a
        // joint without collision) sends OnCollisionEnter to both sides.
        static void Contacts()
        {
            // Only OnCollisionEnter is ever sent; Unity's OnCollisionStay, OnCollisionExit and the
            // trigger messages have no counterpart in this stub.
            var solid = new List<(Collider c, Rigidbody rb, Bounds b)>();
            foreach (var c in Solid()) solid.Add((c, c.attachedRigidbody, c.bounds));
            var now = new HashSet<(Collider, Collider)>();
            var entered = new List<(Collider, Collider, Vector3)>();
            for (int i = 0; i < solid.Count; i++)
                for (int j = i + 1; j < solid.Count; j++)
                {
                    var (a, ra, ba) = solid[i];
                    var (b, rb, bb) = solid[j];
                    // Two kinematic bodies, or a kinematic body and a collider without a body,
                    // still report here, unlike Unity, where a collision message needs a
                    // non-kinematic body on one side.
                    if ((ra == null && rb == null) || ra == rb || !Near(ba, bb) || Ignored(a, b) || Joined(ra, rb) || Joined(rb, ra)) continue;
                    if (!Overlap(a, b, out var point)) continue;
                    now.Add((a, b));
                    if (!_touching.Contains((a, b)) && !_touching.Contains((b, a))) entered.Add((a, b, point));
                }
            _touching = now;
            foreach (var (a, b, point) in entered)
            {
                Enter(a, b, point);
                Enter(b, a, point);
            }
        }

        static bool Near(Bounds a, Bounds b)
        {
            var d = a.center - b.center;
            var e = a.extents + b.extents;
            return Mathf.Abs(d.x) <= e.x && Mathf.Abs(d.y) <= e.y && Mathf.Abs(d.z) <= e.z;
        }

        static bool Joined(Rigidbody a, Rigidbody b)
        {
            if (a == null || b == null) return false;
            foreach (var j in a.GetComponents<Joint>()) if (j.connectedBody == b && !j.enableCollision) return true;
            return false;
        }

        // Closest points taken in turn on each shape meet where two convex shapes overlap.
        static bool Overlap(Collider a, Collider b, out Vector3 point)
        {
            var p = a.bounds.center;
            for (int i = 0; i < 12; i++)
            {
                var q = b.ClosestPoint(p);
                p = a.ClosestPoint(q);
                if ((p - q).sqrMagnitude < 1e-6f) { point = q; return true; }
            }
            point = p;
            return false;
        }

        static Vector3 VelocityOf(Collider c) => c.attachedRigidbody is Rigidbody rb ? rb.Struck ?? rb.velocity : Vector3.zero;

        // The collision as the first collider sees it: the other's velocity taken from its own, the contact normal
        // pointing from the other into it.
        static void Enter(Collider self, Collider other, Vector3 point)
        {
            var rel = VelocityOf(self) - VelocityOf(other);
            var centre = self.bounds.center;
            var n = centre - other.ClosestPoint(centre);
            n = n.sqrMagnitude > 1e-8f ? n.normalized : rel.sqrMagnitude > 1e-8f ? -rel.normalized : Vector3.up;
            var hit = new Collision
            {
                collider = other,
                relativeVelocity = rel,
                Contacts = new[] { new ContactPoint { point = point, normal = n, thisCollider = self, otherCollider = other } },
            };
            var targets = new List<GameObject> { self.gameObject };
            var body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject) targets.Add(body.gameObject);
            foreach (var go in targets)
                foreach (var mb in go.GetComponents<MonoBehaviour>())
                {
                    var type = mb.GetType();
                    // Only an OnCollisionEnter that takes a Collision is found. Unity also calls
                    // one declared with no parameter, which is never called here.
                    if (!_enter.TryGetValue(type, out var m))
                        _enter[type] = m = type.GetMethod("OnCollisionEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(Collision) }, null);
                    if (m == null || mb.Destroyed) continue;
                    try { m.Invoke(mb, new object[] { hit }); }
                    catch (System.Reflection.TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
                }
        }
    }
}
