/*
 * Builds and manages the invisible physics hitboxes for one humanoid clone avatar, and turns
 * physical contact with them into blood, melee damage and stuck blades. Build sizes capsules and a
 * head sphere from the avatar's humanoid bones. Each is a kinematic child object on layer 12
 * carrying a CloneHitbox that points back to this body, whose Hp and Dead fields CloneDamage
 * changes. OnCollision takes a hitbox and a collision, skips vehicles, then passes the hit to
 * BloodFx, CloneDamage.Melee and joint-based sticking. The static flesh-surface, vehicle and
 * stuck-blade caches are shared by all bodies and cleared by ResetLevelCaches; Destroy removes
 * this body's boxes and any joints attached to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.Rendering;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace TimelineClones;

internal class CloneBody
{
    private const int EnemyLayer = 12;
    private const string FleshBarcode = "SLZ.Backlot.SurfaceDataCard.Blood";

    internal Avatar Avatar;
    internal Animator Anim;
    internal ushort RecorderId;
    internal readonly List<CloneHitbox> Boxes = new();
    internal float Height = 1.76f;
    internal float Hp = 100f;
    internal bool Dead;
    internal Transform HeadBone, HipsBone, ChestBone;

    private readonly HashSet<int> _ignoredBodies = new();

    private static DataCardReference<SurfaceDataCard> _flesh;
    private static ImpactProperties.DecalType _fleshDecal;
    private static bool _fleshSearched;
    private float _nextMelee;

    /// <summary>
    /// Restores full HP, but ClonesMod.OnCloneRevived fires only on a dead-to-alive change, so
    /// reviving a living clone just tops up its HP.
    /// </summary>
    internal void Revive() { var wasDead = Dead; Hp = 100f; Dead = false; if (wasDead) ClonesMod.OnCloneRevived(this); }

    /// <summary>
    /// Clears the per-level statics: the next Build looks up the blood surface again, and the
    /// vehicle and blade tables drop entries keyed by instance IDs of the old level's objects.
    /// </summary>
    internal static void ResetLevelCaches() { _flesh = null; _fleshSearched = false; _vehicleCache.Clear(); _stuckBlades.Clear(); }

    internal static CloneBody Build(Avatar avatar)
    {
        var anim = avatar.animator;
        // Every hitbox is placed by humanoid bone lookups, so a missing or non-humanoid animator
        // yields no body at all.
        if (anim == null || !anim.isHuman) return null;
        FindFleshSurface();
        var body = new CloneBody { Avatar = avatar, Anim = anim };
        var hips = anim.GetBoneTransform(HumanBodyBones.Hips);
        var head = anim.GetBoneTransform(HumanBodyBones.Head);
        var foot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
        // Uses the avatar's height when above 0.3 m, else head-to-left-foot distance plus 10%,
        // else 1.76 m; e.g. a 1.6 m head-to-foot gap gives 1.76.
        var height = avatar.height > 0.3f ? avatar.height
            : head != null && foot != null ? Vector3.Distance(head.position, foot.position) * 1.1f : 1.76f;
        // Scale relative to a 1.76 m human, clamped to 0.3–4: a 3.52 m avatar gets s = 2 and
        // doubles every radius below, while a 0.4 m one is raised to 0.3.
        var s = Mathf.Clamp(height / 1.76f, 0.3f, 4f);
        body.Height = height;

        var chest = anim.GetBoneTransform(HumanBodyBones.Chest) ?? anim.GetBoneTransform(HumanBodyBones.Spine);
        body.HeadBone = head; body.HipsBone = hips; body.ChestBone = chest;
        var shoulders = anim.GetBoneTransform(HumanBodyBones.Neck) ?? head;
        // Eleven segments at most (two torso capsules, one head sphere, eight limb capsules);
        // Capsule and Sphere skip any segment whose bone is missing.
        body.Capsule(hips, chest, 0.13f * s);
        body.Capsule(chest, shoulders, 0.14f * s);
        body.Sphere(head, 0.11f * s, 0.06f * s);
        body.Capsule(anim, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, 0.05f * s);
        body.Capsule(anim, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, 0.045f * s);
        body.Capsule(anim, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, 0.05f * s);
        body.Capsule(anim, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, 0.045f * s);
        body.Capsule(anim, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, 0.075f * s);
        body.Capsule(anim, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, 0.055f * s);
        body.Capsule(anim, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, 0.075f * s);
        body.Capsule(anim, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, 0.055f * s);
        // Ignore pairs are made per existing box, so this has to come after every box is created.
        if (!ClonesMod.CollideWithYou.Value) body.IgnorePlayer();
        if (ClonesMod.OptimizeRendering.Value) OptimizeRendering(avatar);
        return body;
    }

    private void Capsule(Animator anim, HumanBodyBones from, HumanBodyBones to, float radius)
        => Capsule(anim.GetBoneTransform(from), anim.GetBoneTransform(to), radius);

    private void Capsule(Transform a, Transform b, float radius)
    {
        if (a == null || b == null) return;
        var ab = b.position - a.position;
        var length = ab.magnitude;
        // Bones under 1 cm apart are skipped, because such a short vector gives FromToRotation no
        // meaningful direction.
        if (length < 0.01f) return;
        var go = NewBox(a, "CloneHitbox_" + a.name);
        go.transform.position = (a.position + b.position) * 0.5f;
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, ab);
        var c = go.AddComponent<CapsuleCollider>();
        // Axis 1 is local Y, which the rotation above aligns with the bone.
        c.direction = 1;
        c.radius = radius;
        // Including the hemispherical caps, the capsule reaches radius/2 past each joint: a 0.4 m
        // bone with radius 0.1 gets height 0.5.
        c.height = length + radius;
        Finish(go, a, c);
    }

    private void Sphere(Transform bone, float radius, float up)
    {
        if (bone == null) return;
        var go = NewBox(bone, "CloneHitbox_Head");
        // The offset is in world up, 6 cm at scale 1, lifting the sphere off the head bone's
        // pivot.
        go.transform.position = bone.position + Vector3.up * up;
        var c = go.AddComponent<SphereCollider>();
        c.radius = radius;
        Finish(go, bone, c);
    }

    private static GameObject NewBox(Transform bone, string name)
    {
        var go = new GameObject(name);
        // Created inactive so any activation callbacks of components added in Finish run only
        // after their fields are assigned and go.SetActive(true) is called.
        go.SetActive(false);
        go.layer = EnemyLayer;
        go.transform.SetParent(bone, false);
        // Cancels the bone's scale so radii and heights are in world metres: a bone with lossy
        // scale 0.01 gives a local scale of 100. The 0.0001 floor avoids dividing by zero.
        var scale = Mathf.Max(Mathf.Abs(bone.lossyScale.x), 0.0001f);
        go.transform.localScale = Vector3.one / scale;
        return go;
    }

    private void Finish(GameObject go, Transform bone, Collider col)
    {
        var rb = go.AddComponent<Rigidbody>();
        // Kinematic so the box follows the animated bone and is not pushed around by the hits it
        // reports.
        rb.isKinematic = true;
        rb.useGravity = false;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

        // Game impact effects are attached only if FindFleshSurface found the blood card.
        if (_flesh != null)
        {
            var ip = go.AddComponent<ImpactProperties>();
            ip.SurfaceDataCard = _flesh;
            ip.decalType = _fleshDecal;
        }

        var hb = go.AddComponent(Il2CppType.Of<CloneHitbox>()).Cast<CloneHitbox>();
        hb.Body = this;
        hb.Bone = bone;
        hb.Rb = rb;
        hb.Col = col;
        Boxes.Add(hb);
        go.SetActive(true);
        if (_flesh != null)
        {
            // Surface setup failures are swallowed, leaving that box without game impact effects
            // but still working as a hitbox.
            try { go.GetComponent<ImpactProperties>().SetupSurfaceData(); } catch { }
        }
    }

    private static void FindFleshSurface()
    {
        // Looked up at most once per level, even when the card is missing, so repeated Builds
        // don't retry or log again.
        if (_fleshSearched) return;
        _fleshSearched = true;
        try
        {
            var reference = new DataCardReference<SurfaceDataCard>(FleshBarcode);
            // When invalid or throwing, _flesh stays null and Finish adds no ImpactProperties.
            if (reference.IsValid())
            {
                _flesh = reference;
                _fleshDecal = ImpactProperties.DecalType.Default;
            }
            else ClonesMod.Log.Msg("Game blood surface not available; using mod blood only.");
        }
        catch (Exception e)
        {
            ClonesMod.Log.Warning("Couldn't load the game's blood surface (mod blood still works): " + e.Message);
        }
    }

    private static void OptimizeRendering(Avatar avatar)
    {
        // Includes inactive renderers, so parts that are enabled later are covered too.
        foreach (var renderer in avatar.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            var skinned = renderer.TryCast<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                // Bone2 limits skinning to two bone weights per vertex.
                skinned.quality = SkinQuality.Bone2;
                skinned.updateWhenOffscreen = false;
                skinned.skinnedMotionVectors = false;
            }
        }
    }

    internal void IgnorePlayer()
    {
        var rig = BoneLib.Player.RigManager;
        if (rig == null) return;
        // Collisions between every current box and every collider of the player rig, inactive ones
        // included, are switched off.
        IgnoreAll(rig.GetComponentsInChildren<Collider>(true));
    }

    internal void IgnoreVehicle(Rigidbody vehicle)
    {
        // HashSet.Add returns false for a vehicle already handled by this body, so each vehicle's
        // colliders are processed once per clone.
        if (vehicle == null || !_ignoredBodies.Add(vehicle.GetInstanceID())) return;
        IgnoreAll(vehicle.GetComponentsInChildren<Collider>(true));
    }

    private void IgnoreAll(Il2CppArrayBase<Collider> others)
    {
        foreach (var other in others)
        {
            if (other == null) continue;
            foreach (var box in Boxes)
            {
                if (box != null && box.Col != null) Physics.IgnoreCollision(box.Col, other, true);
            }
        }
    }

    /// <summary>
    /// Result per rigidbody instance ID, shared across bodies, because the hierarchy searches below
    /// run on every collision.
    /// </summary>
    private static readonly Dictionary<int, bool> _vehicleCache = new();

    internal static bool IsVehicle(Rigidbody rb)
    {
        if (rb == null) return false;
        var id = rb.GetInstanceID();
        if (_vehicleCache.TryGetValue(id, out var cached)) return cached;
        // A rigidbody counts as a vehicle if a Seat or Atv sits anywhere above or below it.
        var result = rb.GetComponentInChildren<Seat>(true) != null || rb.GetComponentInParent<Seat>() != null
            || rb.GetComponentInChildren<Atv>(true) != null || rb.GetComponentInParent<Atv>() != null;
        _vehicleCache[id] = result;
        return result;
    }

    internal void OnCollision(CloneHitbox box, Collision c)
    {
        var rb = c.rigidbody;
        // Vehicle hits cause no damage or blood; their colliders are made to pass through this
        // body from then on.
        if (rb != null && ClonesMod.IgnoreVehicles.Value && IsVehicle(rb))
        {
            IgnoreVehicle(rb);
            return;
        }
        var speed = c.relativeVelocity.magnitude;
        // Contacts under 2 m/s cause nothing.
        if (speed < 2f) return;
        var point = c.contactCount > 0 ? c.GetContact(0).point : box.transform.position;
        var normal = c.contactCount > 0 ? c.GetContact(0).normal : -c.relativeVelocity.normalized;
        // Blood strength is speed/6 clamped to 0.4–2: 3 m/s gives 0.5, 12 m/s or more gives 2.
        BloodFx.Hit(point, -c.relativeVelocity, normal, Mathf.Clamp(speed / 6f, 0.4f, 2f));
        // Melee needs over 3 m/s, an object held in a player hand, and this body's 0.3 s cooldown
        // to have elapsed.
        if (ClonesMod.MeleeCombat.Value && rb != null && speed > 3f && Time.time >= _nextMelee && IsHeldMelee(rb))
        {
            _nextMelee = Time.time + 0.3f;
            CloneDamage.Melee(box, -c.relativeVelocity, point);
        }
        if (ClonesMod.StabSticking.Value && rb != null && speed > 1.5f) TryStick(rb, box);
    }

    private static bool IsHeldMelee(Rigidbody rb)
    {
        // Anything with a Gun above it never counts as melee.
        if (rb.GetComponentInParent<Gun>() != null) return false;

        var root = rb.transform.root;
        var hands = new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand };
        foreach (var hand in hands)
        {
            var attached = hand != null ? hand.m_CurrentAttachedGO : null;
            // Held means the rigidbody shares its root transform with the object attached to
            // either hand.
            if (attached != null && attached.transform.root == root) return true;
        }
        return false;
    }

    private static readonly Dictionary<int, FixedJoint> _stuckBlades = new();

    internal static bool IsBlade(Rigidbody rb) => rb.GetComponentInParent<StabSlash>() != null || rb.GetComponentInChildren<StabSlash>() != null;

    private static void TryStick(Rigidbody blade, CloneHitbox box)
    {
        if (!IsBlade(blade)) return;

        var id = blade.GetInstanceID();
        // One joint per blade: a live joint already recorded for it, or a ConfigurableJoint on it,
        // blocks a new one.
        if (_stuckBlades.TryGetValue(id, out var existing) && existing != null) return;
        if (blade.GetComponent<ConfigurableJoint>() != null) return;

        var joint = blade.gameObject.AddComponent<FixedJoint>();
        joint.connectedBody = box.Rb;
        // A pull or twist beyond 1800 breaks the joint and frees the blade.
        joint.breakForce = 1800f;
        joint.breakTorque = 1800f;
        // Collision is off between the blade and the hitbox it is stuck to.
        joint.enableCollision = false;
        _stuckBlades[id] = joint;
    }

    internal void Destroy()
    {
        // The blade table is shared by all bodies, so only joints connected to one of this body's
        // hitbox rigidbodies are destroyed.
        foreach (var joint in _stuckBlades.Values)
        {
            if (joint != null && Boxes.Any(b => b != null && b.Rb != null && b.Rb == joint.connectedBody)) Object.Destroy(joint);
        }
        foreach (var box in Boxes)
        {
            if (box != null) Object.Destroy(box.gameObject);
        }
        Boxes.Clear();
    }
}
