/*
 * Tracks other players' drones in a table keyed by owner and id. Each state message creates the
 * drone's object, model and audio if needed, or rebuilds them when its type or size changes.
 * Update then eases every drone toward its last received pose each frame and destroys any that
 * have been silent for three seconds. When a gun held in either local hand fires, a ray from its
 * fire point is tested against the local drone and the remote drones as loose spheres. The nearer
 * hit wins, and a physics raycast stopping just short of it decides whether world geometry blocked
 * the shot. WingModel builds its body and propeller meshes and two materials once, then attaches
 * them under a given root and adds the propeller hub to the caller's list.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;

namespace FpvDrone;

/// <summary>
/// Remote players' drones, built from the positions/throttle they broadcast, and hit tests against them.
/// </summary>
internal static class RemoteDrones
{
    /// <summary>
    /// One remote drone: its scene objects plus the latest received state. Pos and Rot are targets
    /// that Update moves the visible transform toward, not where the object currently is.
    /// </summary>
    private class Remote
    {
        public GameObject Go;
        public DroneModel Model;
        public AudioSource Audio;
        public DroneType Type;
        public float Size;
        /// <summary>
        /// Kept so the hit tests can report which drone was hit.
        /// </summary>
        public byte Owner, Id;
        public Vector3 Pos;
        public Quaternion Rot;
        public float Throttle;
        public bool Motors;
        /// <summary>
        /// Time.time of the most recent OnState for this drone; Update drops the drone once more
        /// than 3 seconds have passed since then.
        /// </summary>
        public float LastSeen;
    }

    private static readonly Dictionary<int, Remote> _drones = new();
    /// <summary>
    /// Reused buffer of keys to drop, so Update never removes from _drones while enumerating it,
    /// which would throw.
    /// </summary>
    private static readonly List<int> _toRemove = new();

    /// <summary>
    /// Owner goes in the high byte and id in the low byte, so every pair maps to a distinct key;
    /// owner 3, id 7 gives 3*256+7 = 775.
    /// </summary>
    private static int Key(byte owner, byte id) => (owner << 8) | id;

    internal static void OnState(byte owner, byte id, DroneType type, float size, bool motors,
                                 Vector3 pos, Quaternion rot, float throttle)
    {
        int key = Key(owner, id);
        // Rebuild when the drone is unknown, its object was destroyed, its type changed, or its
        // size differs beyond Mathf.Approximately, because the model is built for one type and
        // size.
        if (!_drones.TryGetValue(key, out var drone) || drone.Go == null || drone.Type != type ||
            !Mathf.Approximately(drone.Size, size))
        {
            // Destroys any older object for this key first, so a rebuild leaves nothing orphaned;
            // does nothing for a new key.
            Remove(key);
            drone = new Remote { Type = type, Size = size, Owner = owner, Id = id };
            drone.Go = new GameObject($"FPV_RemoteDrone_{owner}_{id}");
            // Starts at the received pose, so the first Update does not slide the drone in from
            // the origin.
            drone.Go.transform.SetPositionAndRotation(pos, rot);
            drone.Model = DroneModel.Build(type, drone.Go.transform, size);
            drone.Audio = DroneAudio.Attach(drone.Go);
            _drones[key] = drone;
        }

        // Only the targets and audio inputs are stored here; Update applies them.
        drone.Pos = pos;
        drone.Rot = rot;
        drone.Throttle = throttle;
        drone.Motors = motors;
        drone.LastSeen = Time.time;
    }

    /// <summary>
    /// Removal ignores unknown keys, so the explosion still spawns for a drone never seen here.
    /// </summary>
    internal static void OnExplode(byte owner, byte id, DroneType type, WarBlast blast, Vector3 pos)
    {
        Remove(Key(owner, id));
        Explosions.Spawn(type, blast, pos);
    }

    internal static void OnRemoved(byte owner, byte id) => Remove(Key(owner, id));

    /// <summary>
    /// Appends to the caller's list without clearing it, using the smoothed rendered positions
    /// rather than the last received Pos.
    /// </summary>
    internal static void GetPositions(List<Vector3> into)
    {
        foreach (var d in _drones.Values)
            if (d.Go != null) into.Add(d.Go.transform.position);
    }

    /// <summary>Nearest drone (any type) along a segment, for aimed shooting.</summary>
    internal static bool TryHitWithin(Vector3 origin, Vector3 dir, float maxDistance, float radius,
                                      out byte owner, out byte id, out float distance)
    {
        // The larger of radius and the per-type HitRadius is used. Distance starts at maxDistance,
        // so it acts as both the cutoff and the nearest hit so far, and a later drone must be
        // strictly nearer. With no hit, the outputs are 0, 0 and maxDistance.
        owner = 0;
        id = 0;
        distance = maxDistance;
        bool found = false;
        foreach (var d in _drones.Values)
        {
            if (d.Go == null) continue;
            float r = Mathf.Max(radius, Shooting.HitRadius(d.Type, d.Size));
            if (Shooting.RayHitsSphere(origin, dir, d.Go.transform.position, r, out float dist) && dist < distance)
            {
                distance = dist; owner = d.Owner; id = d.Id; found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Same search as TryHitWithin but with HitRadius only. Shooting passes the local drone's hit
    /// distance as maxDistance, so a remote drone wins only if strictly nearer.
    /// </summary>
    internal static bool TryHit(Vector3 origin, Vector3 dir, float maxDistance,
                                out byte owner, out byte id, out float distance)
    {
        owner = 0;
        id = 0;
        distance = maxDistance;
        bool found = false;
        foreach (var d in _drones.Values)
        {
            if (d.Go == null) continue;
            if (Shooting.RayHitsSphere(origin, dir, d.Go.transform.position, Shooting.HitRadius(d.Type, d.Size),
                                       out float dist) && dist < distance)
            {
                distance = dist;
                owner = d.Owner;
                id = d.Id;
                found = true;
            }
        }
        return found;
    }

    internal static void Update(float dt, float volume)
    {
        if (_drones.Count == 0) return;
        _toRemove.Clear();
        foreach (var kv in _drones)
        {
            var drone = kv.Value;
            // Expires drones whose object is gone or that have not been heard from for over 3
            // seconds.
            if (drone.Go == null || Time.time - drone.LastSeen > 3f)
            {
                _toRemove.Add(kv.Key);
                continue;
            }
            var t = drone.Go.transform;
            // Frame-rate independent smoothing. At dt 1/60, blend is about 0.26, closing a quarter
            // of the gap; at dt 1/30 it is about 0.45, matching two 1/60 steps (1 - 0.74² ≈ 0.45).
            float blend = 1f - Mathf.Exp(-18f * dt);
            t.SetPositionAndRotation(Vector3.Lerp(t.position, drone.Pos, blend),
                                     Quaternion.Slerp(t.rotation, drone.Rot, blend));
            // Props spin only with motors on, and at no less than 0.15 throttle so they visibly
            // turn at idle. Audio is driven either way, with the motor flag passed through.
            if (drone.Motors) drone.Model.SpinProps(Mathf.Max(drone.Throttle, 0.15f), dt);
            DroneAudio.Drive(drone.Audio, drone.Throttle, drone.Motors, volume);
        }
        // Removal happens after the loop, once enumeration is finished.
        foreach (int key in _toRemove) Remove(key);
    }

    /// <summary>
    /// Destroys every object and empties the table; _toRemove is left alone because Update clears
    /// it before use.
    /// </summary>
    internal static void Clear()
    {
        foreach (var d in _drones.Values)
            if (d.Go != null) UnityEngine.Object.Destroy(d.Go);
        _drones.Clear();
    }

    private static void Remove(int key)
    {
        if (_drones.TryGetValue(key, out var drone))
        {
            if (drone.Go != null) UnityEngine.Object.Destroy(drone.Go);
            _drones.Remove(key);
        }
    }
}

/// <summary>
/// Shooting detection: when a gun held in the local player's hand fires, test drones for a hit.
/// </summary>
internal static class Shooting
{
    /// <summary>
    /// Farthest distance at which a shot is tested.
    /// </summary>
    private const float Range = 400f;

    /// <summary>Shot-test radius, loose enough to count a hit on anything reasonably aimed.</summary>
    internal static float HitRadius(DroneType type, float size) =>
        type == DroneType.Wing ? 1.1f * size / 1.8f            // fixed-wing is big but fast
                               : 0.3f * size;

    /// <summary>
    /// Any exception is caught and logged as a warning, so a failed check never reaches whatever
    /// invoked this.
    /// </summary>
    internal static void OnGunFired(Il2CppSLZ.Marrow.Gun gun)
    {
        try
        {
            // Ignores guns with no fire point and guns not held by the local player.
            if (gun == null || gun.firePointTransform == null) return;
            if (!IsLocalPlayersGun(gun)) return;

            Vector3 origin = gun.firePointTransform.position;
            Vector3 dir = gun.firePointTransform.forward;
            const float range = Range;

            // Nearest of: our own drone (local) or a remote player's.
            float localDist = range;
            int hitKind = 0;                        // 0 = none, 1 = local, 2 = remote
            byte remoteOwner = 0, remoteId = 0;

            // The local drone counts only if hit closer than range; localDist then becomes the bar
            // a remote drone must beat.
            if (DroneMod.TryGetLocalDrone(out var drone) && RayHitsSphere(origin, dir, drone.Go.transform.position,
                HitRadius(drone.Type, drone.Size), out float ld) && ld < localDist)
            { localDist = ld; hitKind = 1; }

            // Remote drones are only tested when fusion is loaded.
            if (DroneMod.FusionLoaded &&
                RemoteDrones.TryHit(origin, dir, localDist, out byte ro, out byte ri, out float rd))
                { localDist = rd; hitKind = 2; remoteOwner = ro; remoteId = ri; }

            // No drone was on the line of fire.
            if (hitKind == 0) return;

            // Something in the world other than the drone is closer - the shot was stopped by that.
            if (Physics.Raycast(origin + dir * 0.05f, dir, out var world,
                                Mathf.Max(localDist - 0.25f, 0.01f),
                                ~(1 << 2), QueryTriggerInteraction.Ignore))
            {
                // A ray that lands on the gun itself (which we're holding) counts the same as one
                // that lands on the local drone's collider.
                bool onDrone = hitKind == 1 && world.collider == drone.Collider;
                // The world ray starts 0.05 past the fire point and stops 0.25 short of the drone,
                // at least 0.01 long; at 10 m it checks 9.75 m. Mask ~(1 << 2) skips Unity's
                // Ignore Raycast layer. A hit on the local drone's own collider or on the fired
                // gun does not block the shot; anything else does.
                if (!onDrone && !IsPartOf(world.collider, gun)) return;
            }

            // A local hit is handled here; a remote hit is sent with the owner and id of the drone
            // hit.
            if (hitKind == 1) DroneMod.OnLocalDroneShot();
            else DroneMod.SendShotHit(remoteOwner, remoteId);
        }
        catch (Exception e)
        {
            // Only the message is logged, not the stack trace.
            DroneMod.Log.Warning("Shot check failed: " + e.Message);
        }
    }

    // ---------------------------------------------------------------------

    internal static bool RayHitsSphere(Vector3 origin, Vector3 dir, Vector3 center, float radius, out float distance)
    {
        // Projects the center onto the ray, taking dir as unit length (transform forward is). The
        // squared perpendicular miss is |oc|² − t², compared with r². Center (0,1,5), dir +Z, r
        // 1.5: t = 5, 26 − 25 = 1 ≤ 2.25, a hit at distance 5. Distance is to the closest
        // approach, not the sphere surface; callers apply any range limit.
        Vector3 oc = center - origin;
        distance = Vector3.Dot(oc, dir);
        if (distance < 0f) return false;
        return oc.sqrMagnitude - distance * distance <= radius * radius;
    }

    private static bool IsLocalPlayersGun(Il2CppSLZ.Marrow.Gun gun) =>
        HeldBy(BoneLib.Player.LeftHand, gun) || HeldBy(BoneLib.Player.RightHand, gun);

    private static bool HeldBy(Il2CppSLZ.Marrow.Hand hand, Il2CppSLZ.Marrow.Gun gun)
    {
        if (hand == null || hand.m_CurrentAttachedGO == null) return false;
        // GetComponentInParent also searches ancestors, so holding any child part of the gun
        // matches it.
        return hand.m_CurrentAttachedGO.GetComponentInParent<Il2CppSLZ.Marrow.Gun>() == gun;
    }

    private static bool IsPartOf(Collider col, Il2CppSLZ.Marrow.Gun gun) =>
        col != null && col.GetComponentInParent<Il2CppSLZ.Marrow.Gun>() == gun;
}

/// <summary>
/// Fixed-wing airframe mesh: flat delta wing, tube fuselage with a nose cone, and a tail propeller,
/// all flat-shaded in black and grey.
/// </summary>
internal static class WingModel
{
    /// <summary>
    /// Root-local point just behind the nose cone tip at z 2.0.
    /// </summary>
    internal static readonly Vector3 CameraLens = new(0f, 0.06f, 1.98f);
    /// <summary>
    /// Sits just past the shaft that ends at z −1.7.
    /// </summary>
    internal static readonly Vector3 PropHub = new(0f, 0.02f, -1.72f);

    /// <summary>Body at the root's origin, forward = +Z, propeller at the tail.</summary>
    internal static void Build(Transform root, List<Transform> props)
    {
        // Meshes and materials are built once and shared by every wing, so editing them changes
        // all wings.
        Ensure();

        var bodyGo = new GameObject("Wing_Body");
        bodyGo.transform.SetParent(root, false);
        bodyGo.AddComponent<MeshFilter>().sharedMesh = _body;
        var r = bodyGo.AddComponent<MeshRenderer>();
        // Material order matches the submeshes: index 0 black, index 1 grey.
        r.sharedMaterials = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(new[] { _black, _grey });
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        // The blades hang under an empty hub at PropHub; rotating the hub, which goes into the
        // caller's list, spins them about the hub.
        var hub = new GameObject("Prop0").transform;
        hub.SetParent(root, false);
        hub.localPosition = PropHub;
        var bladeGo = new GameObject("Blades");
        bladeGo.transform.SetParent(hub, false);
        bladeGo.AddComponent<MeshFilter>().sharedMesh = _prop;
        var br = bladeGo.AddComponent<MeshRenderer>();
        br.sharedMaterial = _black;
        br.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        br.receiveShadows = false;
        props.Add(hub);
    }

    // ---------------------------------------------------------------------

    private class Builder
    {
        private readonly List<Vector3> _v = new();
        /// <summary>
        /// One triangle index list per submesh: 0 black, 1 grey.
        /// </summary>
        private readonly List<int>[] _t = { new(), new() };

        private void Tri(int sub, Vector3 a, Vector3 b, Vector3 c)
        {
            // Every triangle gets three new vertices shared with nothing, so RecalculateNormals
            // gives each face its own normal, which makes the flat shading.
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c);
            _t[sub].Add(i); _t[sub].Add(i + 1); _t[sub].Add(i + 2);
        }

        /// <summary>
        /// Split along a–c; the winding follows the order the corners are given.
        /// </summary>
        private void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Tri(sub, a, b, c);
            Tri(sub, a, c, d);
        }

        /// <summary>Prism from a flat polygon (x = spanwise right, y = forward Z) extruded along Y.
        /// The polygon is also triangulated top and bottom, which is what makes the flat panels.</summary>
        internal void Prism(Vector2[] outline, float y0, float y1, int sub, float offsetX = 0f)
        {
            // The outline's x becomes X (plus offsetX), its y becomes Z, and the extrusion runs
            // along Y.
            Vector3 P(int i, float y) => new(outline[i].x + offsetX, y, outline[i].y);
            // outline assumed convex
            int n = outline.Length;
            // Fan from vertex 0. The bottom reverses the top's winding so the two caps face
            // opposite ways; a triangle outline gives one of each.
            for (int i = 1; i < n - 1; i++)
            {
                Tri(sub, P(0, y1), P(i, y1), P(i + 1, y1));
                Tri(sub, P(0, y0), P(i + 1, y0), P(i, y0));
            }
            // Side walls, with j wrapping to 0 to close the last edge.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Quad(sub, P(i, y0), P(j, y0), P(j, y1), P(i, y1));
            }
        }

        internal void Box(Vector3 c, Vector3 size, int sub, Quaternion? rot = null)
        {
            var q = rot ?? Quaternion.identity;
            var h = size * 0.5f;
            // Maps ±1 corner signs to the half-size, rotates them, and offsets by the center c.
            Vector3 C(float x, float y, float z) => c + q * new Vector3(x * h.x, y * h.y, z * h.z);
            // Faces in order: +Y, −Y, +Z, −Z, +X, −X.
            Quad(sub, C(-1, 1, -1), C(-1, 1, 1), C(1, 1, 1), C(1, 1, -1));
            Quad(sub, C(-1, -1, -1), C(1, -1, -1), C(1, -1, 1), C(-1, -1, 1));
            Quad(sub, C(-1, -1, 1), C(1, -1, 1), C(1, 1, 1), C(-1, 1, 1));
            Quad(sub, C(-1, -1, -1), C(-1, 1, -1), C(1, 1, -1), C(1, -1, -1));
            Quad(sub, C(1, -1, -1), C(1, 1, -1), C(1, 1, 1), C(1, -1, 1));
            Quad(sub, C(-1, -1, -1), C(-1, -1, 1), C(-1, 1, 1), C(-1, 1, -1));
        }

        /// <summary>Round-sectioned tube from a to b.</summary>
        internal void Tube(Vector3 a, Vector3 b, float r, int sides, int sub) =>
            Cone(a, b, r, r, sides, sub);

        /// <summary>Cone from a to b; the rings lie in the XY plane, so a and b should differ along Z.</summary>
        internal void Cone(Vector3 a, Vector3 b, float ra, float rb, int sides, int sub)
        {
            // Each slice spans 2π/sides. The cap at b is skipped when rb is near zero, so a
            // pointed end gets no degenerate triangles.
            for (int s = 0; s < sides; s++)
            {
                float a0 = (float)s / sides * Mathf.PI * 2f, a1 = (float)(s + 1) / sides * Mathf.PI * 2f;
                var d0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f);
                var d1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f);
                Quad(sub, a + d0 * ra, a + d1 * ra, b + d1 * rb, b + d0 * rb);
                Tri(sub, a, a + d1 * ra, a + d0 * ra);
                if (rb > 0.001f)
                    Tri(sub, b, b + d0 * rb, b + d1 * rb);
            }
        }

        internal Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.vertices = _v.ToArray();
            // Must be set before submesh 1 is filled; the propeller builder leaves submesh 1
            // empty.
            m.subMeshCount = 2;
            m.SetTriangles(_t[0].ToArray(), 0);
            m.SetTriangles(_t[1].ToArray(), 1);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    // ---------------------------------------------------------------------

    private static Mesh _body, _prop;
    private static Material _black, _grey;

    private static void Ensure()
    {
        // A destroyed mesh or material compares equal to null in Unity, so either one missing
        // triggers a full rebuild.
        if (_body != null && _black != null) return;

        // ---- body, sub 0 black, sub 1 grey
        var b = new Builder();

        // Flat delta wing.
        b.Prism(new[] { new Vector2(0f, 1.05f), new Vector2(1.25f, -1.32f), new Vector2(-1.25f, -1.32f) },
                -0.045f, 0.045f, sub: 0);
        // Grey trailing-edge strips on both sides.
        b.Box(new Vector3(-0.72f, 0f, -1.38f), new Vector3(0.75f, 0.03f, 0.12f), sub: 1);
        // Mirror of the left strip at x +0.72.
        b.Box(new Vector3(0.72f, 0f, -1.38f), new Vector3(0.75f, 0.03f, 0.12f), sub: 1);

        // Fuselage tube with a nose cone and a grey ring behind it.
        b.Tube(new Vector3(0f, 0.04f, -1.3f), new Vector3(0f, 0.04f, 1.45f), 0.14f, 10, sub: 0);
        // Nose cone tapers from the fuselage radius 0.14 to 0.05, ending at z 2.0.
        b.Cone(new Vector3(0f, 0.04f, 1.45f), new Vector3(0f, 0.04f, 2.0f), 0.14f, 0.05f, 10, sub: 0);
        // Radius 0.145, slightly above the tube's 0.14, so the grey ring shows over it.
        b.Tube(new Vector3(0f, 0.04f, 1.15f), new Vector3(0f, 0.04f, 1.2f), 0.145f, 10, sub: 1);

        // Grey block at the tail.
        b.Box(new Vector3(0f, 0.04f, -1.45f), new Vector3(0.3f, 0.24f, 0.32f), sub: 1);
        // Black block on top of it.
        b.Box(new Vector3(0f, 0.2f, -1.4f), new Vector3(0.16f, 0.08f, 0.2f), sub: 0);

        // Short grey shaft towards the propeller hub.
        b.Tube(new Vector3(0f, 0.02f, -1.62f), new Vector3(0f, 0.02f, -1.7f), 0.06f, 8, sub: 1);

        // Vertical black plates near both wingtips.
        foreach (float sx in new[] { -1f, 1f })
        {
            // ±1.23, just inside the wing's ±1.25 trailing corners.
            float x = sx * 1.23f;
            // Each plate is 0.06 thick in X, runs from z −0.9 to −1.4, and is extruded from y
            // −0.32 to 0.26.
            b.Prism(new[] { new Vector2(-0.03f, -0.9000001f), new Vector2(0.03f, -0.9000001f),
                            new Vector2(0.03f, -1.4000001f), new Vector2(-0.03f, -1.4000001f) },
                    -0.32f, 0.26f, sub: 0, offsetX: x);
        }

        // Thin grey strip along the top.
        b.Box(new Vector3(0f, 0.19f, 0.2f), new Vector3(0.03f, 0.02f, 1.9f), sub: 1);

        // Two small grey struts.
        b.Box(new Vector3(0.28f, 0.08f, 0.10f), new Vector3(0.012f, 0.12f, 0.012f), sub: 1);
        // Mirror of the strut at x +0.28.
        b.Box(new Vector3(-0.28f, 0.08f, 0.10f), new Vector3(0.012f, 0.12f, 0.012f), sub: 1);

        _body = b.ToMesh("Wing_Body");

        // ---- two-blade propeller
        var pr = new Builder();
        // Small cube at the hub origin.
        pr.Box(new Vector3(0f, 0f, 0f), new Vector3(0.06f, 0.06f, 0.06f), sub: 0);
        // The blades span y 0.02 to 0.38 and −0.02 to −0.38, turned ±18° about Y in opposite
        // directions.
        pr.Box(new Vector3(0f, 0.2f, 0f), new Vector3(0.055f, 0.36f, 0.012f), sub: 0,
               rot: Quaternion.Euler(0f, 18f, 0f));
        pr.Box(new Vector3(0f, -0.2f, 0f), new Vector3(0.055f, 0.36f, 0.012f), sub: 0,
               rot: Quaternion.Euler(0f, -18f, 0f));
        _prop = pr.ToMesh("Wing_Prop");

        // Smoothness 0.25 for black and 0.3 for grey.
        _black = Mat(new Color(0.07f, 0.07f, 0.075f), 0.25f);
        _grey = Mat(new Color(0.22f, 0.22f, 0.23f), 0.3f);
    }

    private static Material Mat(Color c, float smooth)
    {
        // Shader.Find returns null when the name is not found, so the plain Lit shader is used as
        // a fallback.
        var m = new Material(Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                             ?? Shader.Find("Universal Render Pipeline/Lit"))
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            enableInstancing = true,
        };
        // Color and smoothness are set only if the chosen shader has these properties.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        return m;
    }
}
