using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace TimelineClones;

// Grab a replay player's ragdoll and drag it around.
//
//  * A clone turns live by getting a rigidbody per bone and a joint per bone
//    to its parent. The hitbox rigidbodies are dropped for as long as it is live.
//  * Joints lock positions and limit angles, so bone lengths can't stretch.
//    Slerp drives pull each limb back toward its pose, as stiff as the settings say.
//  * A grab is a joint between the hand's rigidbody and the grabbed limb.
internal static class RagdollDrag
{
    private const int MaxLive = 16;
    private const float GrabReach = 0.18f;

    internal static bool IsLive(ushort id) => LiveById.ContainsKey(id);

    // One clone turned into a physics ragdoll.
    internal class Live
    {
        public CloneBody Body;
        public ushort Id;
        public readonly Transform[] T = new Transform[Bones.Length];
        public readonly Rigidbody[] Rb = new Rigidbody[Bones.Length];
        public readonly ConfigurableJoint[] Joint = new ConfigurableJoint[Bones.Length];
        public readonly List<Component> Added = new();
    }


    // Mecanim humanoid layout our hitboxes/timeline use:
    // 0 Hips 1 Chest 2 Head 3 L.Upper 4 L.Lower 5 R.Upper 6 R.Lower 7 L.Thigh 8 L.Shin 9 R.Thigh 10 R.Shin
    internal static readonly HumanBodyBones[] Bones =
    {
        HumanBodyBones.Hips, HumanBodyBones.Chest, HumanBodyBones.Head,
        HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
        HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
        HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg,
        HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg,
    };
    /// <summary>
    /// Parent bone index per entry of Bones; -1 marks the root. Every parent index is lower than
    /// its child, so a single forward pass can build rigidbodies before the joints that need them.
    /// </summary>
    internal static readonly int[] Parent = { -1, 0, 1, 1, 3, 1, 5, 0, 7, 0, 9 };
    /// <summary>
    /// Mass in kilograms per entry of Bones; the spring and damper in ApplyStiffness scale with it.
    /// </summary>
    private static readonly float[] Mass = { 6f, 6f, 2.5f, 1.2f, 0.8f, 1.2f, 0.8f, 3f, 2f, 3f, 2f };

    // Body parts with their own stiffness setting.
    internal enum Part { Head, Spine, LeftArm, RightArm, LeftLeg, RightLeg }
    /// <summary>
    /// Maps each entry of Bones to the stiffness setting that drives it, in the same order as
    /// Bones.
    /// </summary>
    private static readonly Part[] PartOf =
    {
        Part.Spine, Part.Spine, Part.Head,
        Part.LeftArm, Part.LeftArm, Part.RightArm, Part.RightArm,
        Part.LeftLeg, Part.LeftLeg, Part.RightLeg, Part.RightLeg,
    };
    /// <summary>
    /// Keyed by recorder id, so a clone can be live at most once; _all holds the same entries as a
    /// list for RefreshStiffness.
    /// </summary>
    internal static readonly Dictionary<ushort, Live> LiveById = new();
    private static readonly List<Live> _all = new();
    // Grabs are PER HAND: each hand holds its own joint, so one hand can drag
    // a clone while the other holds something else.
    private class Grab { public ConfigurableJoint Joint; public float LastGrip; }
    private static readonly Grab _left = new(), _right = new();
    /// <summary>
    /// Reused every frame so Update does not allocate while collecting ids to remove.
    /// </summary>
    private static readonly List<ushort> _dead = new();

    internal static void Update(IEnumerable<CloneBody> bodies)
    {
        Controls.Sample();
        Hand(_left, Player.LeftHand, Controls.Left, bodies);
        Hand(_right, Player.RightHand, Controls.Right, bodies);

        // A live body cannot outlive its clone: forget entries whose clone or
        // avatar is gone.
        _dead.Clear();
        foreach (var kv in LiveById)
            if (kv.Value.Body == null || kv.Value.Body.Avatar == null) _dead.Add(kv.Key);
        // Removal runs after the loop because a dictionary cannot change while it is being
        // enumerated.
        foreach (ushort id in _dead) Remove(id);
    }

    // ---- GRAB -----------------------------------------------------------

    private static void Hand(Grab g, Hand hand, Controls.HandState input, IEnumerable<CloneBody> bodies)
    {
        if (hand == null) return;
        float grip = input.GripAxis;
        bool free = hand.m_CurrentAttachedGO == null;

        if (g.Joint == null)
        {
            // Grabs only on the frame the grip crosses 0.6 upward, so holding the grip never
            // re-grabs. It also needs the hand to be free and the drag setting to be on.
            if (grip > 0.6f && g.LastGrip <= 0.6f && free && ClonesMod.RagdollDrag.Value)
                TryGrab(g, hand, bodies);
        }
        else if (grip < 0.35f || !free || g.Joint.connectedBody == null)
        {
            UnityEngine.Object.Destroy(g.Joint);
            g.Joint = null;
        }
        // Stored on every call so the next frame can tell a fresh press from a held one.
        g.LastGrip = grip;
    }

    private static void TryGrab(Grab g, Hand hand, IEnumerable<CloneBody> bodies)
    {
        Vector3 palm = hand.palmPositionTransform != null
            ? hand.palmPositionTransform.position : hand.transform.position;

        CloneBody best = null;
        CloneHitbox bestBox = null;
        Vector3 bestPoint = palm;
        // Only hitboxes whose closest point lies within GrabReach (0.18 m) of the palm count.
        // Squared distances avoid a square root.
        float bestSqr = GrabReach * GrabReach;

        foreach (var b in bodies)
        {
            if (b == null || b.Avatar == null) continue;
            // Standing clones that are not live can be grabbed only when the grab-standing setting
            // is on. Otherwise the clone must be live already or lying.
            bool draggable = LiveById.ContainsKey(b.RecorderId) || ClonesMod.GrabStanding.Value || IsLying(b);
            if (!draggable) continue;
            foreach (var h in b.Boxes)
            {
                if (h == null || h.Col == null) continue;
                Vector3 p = h.Col.ClosestPoint(palm);
                float d = (p - palm).sqrMagnitude;
                if (d<bestSqr)
                { bestSqr = d; best = b; bestBox = h; bestPoint = p; }
            }
        }
        if (best == null) return;

        // A grab on a body that is not live yet converts it first. When the limit of 16 is
        // reached, the grab does nothing.
        if (!LiveById.ContainsKey(best.RecorderId))
        {
            // Respect the limit on live bodies.
            if (LiveById.Count >= MaxLive || !MakeLive(best)) return;
        }

        // The joint connects the hand's rigidbody to the grabbed limb's rigidbody.
        Rigidbody cr = bestBox.Col.attachedRigidbody;
        Rigidbody hr = hand.rb;
        if (cr == null || hr == null) return;
        Join(g, hr, palm, cr, bestPoint);
    }

    // Hands a loose body (a torn-off piece) to the hand, held where it is now; the grip release frees it.
    internal static void GiveToHand(Hand hand, Rigidbody body)
    {
        if (hand.rb == null || body == null) return;
        Grab g = hand == Player.LeftHand ? _left : _right;
        if (g.Joint != null) UnityEngine.Object.Destroy(g.Joint);
        Vector3 palm = hand.palmPositionTransform != null
            ? hand.palmPositionTransform.position : hand.transform.position;
        Join(g, hand.rb, palm, body, palm);
    }

    private static void Join(Grab g, Rigidbody hr, Vector3 palm, Rigidbody cr, Vector3 bestPoint)
    {
        var cj = hr.gameObject.AddComponent<ConfigurableJoint>();
        cj.autoConfigureConnectedAnchor = false;
        // Both anchors are given by hand at the palm and at the closest point, so the limb is held
        // where it was touched, without snapping.
        cj.anchor = hr.transform.InverseTransformPoint(palm);
        cj.connectedBody = cr;
        cj.connectedAnchor = cr.transform.InverseTransformPoint(bestPoint);
        cj.xMotion = cj.yMotion = cj.zMotion = ConfigurableJointMotion.Locked;
        // Position is locked while rotation stays free, so the limb hangs from the hand like a
        // pinned point and can swing.
        cj.angularXMotion = cj.angularYMotion = cj.angularZMotion = ConfigurableJointMotion.Free;
        // Collision between hand and limb is switched off so the two do not push each other apart
        // through the joint.
        cj.enableCollision = false;
        g.Joint = cj;
    }

    // A lying body has its head close to hip height.
    internal static bool IsLying(CloneBody body)
    {
        Animator a = body.Anim;
        if (a == null) return false;

        Transform head = a.GetBoneTransform(HumanBodyBones.Head);
        Transform hips = a.GetBoneTransform(HumanBodyBones.Hips);
        if (head == null || hips == null) return false;

        // Example: for a height of 1.8, the body counts as lying when the head is less than 0.54 m
        // above the hips.
        return (head.position.y - hips.position.y) < 0.3f * body.Height;
    }

    // ---- KILL -----------------------------------------------------------
    //
    // Hand the body to physics, then push the hit part - and, for a whole-body
    // hit, the rest of the body a little.

    internal static bool Kill(CloneBody body, Collider hitPart, Vector3 impulse, Vector3 at, bool wholeBody = true)
    {
        if (body == null) return false;
        // Kill fails only when the body is null or cannot be made live. A body that is live
        // already is reused as it is.
        if (!LiveById.ContainsKey(body.RecorderId))
        {
            // Same limit on live bodies as TryGrab above.
            if (LiveById.Count >= MaxLive || !MakeLive(body)) return false;
        }
        Live live = LiveById[body.RecorderId];

        var rb = hitPart != null ? hitPart.attachedRigidbody : null;
        if (rb != null) rb.AddForceAtPosition(impulse, at, ForceMode.Impulse);

        // Only a whole-body hit pushes the other parts too; any other hit
        // moves just the part that was hit.
        if (wholeBody)
            foreach (Rigidbody other in live.Rb)
                if (other != null && other != rb)
                    other.AddForce(impulse * 0.15f, ForceMode.Impulse);
        return true;
    }

    // ---- LIVE RIG -------------------------------------------------------

    // Turn a replaying clone into one driven by PHYSICS.
    private static bool MakeLive(CloneBody body)
    {
        Animator a = body.Anim;
        if (a == null) return false;
        var live = new Live { Body = body, Id = body.RecorderId };
        for (int i = 0; i < Bones.Length; i++)
            live.T[i] = a.GetBoneTransform(Bones[i]);
        // Without hips there is no root to hang joints from, so nothing is added and the clone
        // stays as it is.
        if (live.T[0] == null) return false;
        // Some humanoids have no chest bone - fall back to the spine.
        if (live.T[1] == null) live.T[1] = a.GetBoneTransform(HumanBodyBones.Spine);

        // The hitboxes are kinematic and PARENTED inside this rig, so they
        // would hold the limb rigidbodies below still. Drop them.
        foreach (var h in body.Boxes)
            if (h != null && h.Rb != null) { UnityEngine.Object.DestroyImmediate(h.Rb); h.Rb = null; }

        for (int i = 0; i < Bones.Length; i++)
        {
            Transform t = live.T[i];
            if (t == null) { live.Rb[i] = null; continue; }
            Rigidbody rb = t.gameObject.AddComponent<Rigidbody>();
            rb.mass = Mass[i];
            // Light drag; stiffness comes from the joint drives below.
            rb.drag = 0.15f; rb.angularDrag = 1.5f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Speculative continuous collision keeps fast-dragged limbs from tunnelling through
            // thin geometry.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            live.Rb[i] = rb;
            live.Added.Add(rb);
        }
        // Starts at 1 because the hips are the root and get no joint.
        for (int i = 1; i < Bones.Length; i++)
        {
            if (live.Rb[i] == null) continue;
            int pi = Parent[i];
            while (pi > 0 && live.Rb[pi] == null) pi = Parent[pi];
            if (pi < 0 || live.Rb[pi] == null) continue;
            var j = live.T[i].gameObject.AddComponent<ConfigurableJoint>();
            j.connectedBody = live.Rb[pi];
            // Locked positions, limited angles, so a stiffness of zero means
            // "dangling" and full stiffness holds the pose.
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
            // These are asymmetric twist limits in degrees. Y and Z are swing limits. The same
            // limits apply to every limb.
            j.lowAngularXLimit = new SoftJointLimit { limit = -40f };
            j.highAngularXLimit = new SoftJointLimit { limit = 60f };
            j.angularYLimit = new SoftJointLimit { limit = 50f };
            j.angularZLimit = new SoftJointLimit { limit = 35f };
            j.rotationDriveMode = RotationDriveMode.Slerp;
            j.projectionMode = JointProjectionMode.PositionAndRotation;
            // Preprocessing is off and projection is on, which keeps the chain from drifting apart
            // under a strong hand joint.
            j.enablePreprocessing = false;
            live.Joint[i] = j;
            live.Added.Add(j);
        }

        // Hitboxes now report the limb rigidbody they sit on.
        foreach (var h in body.Boxes)
        {
            if (h != null && h.Col != null)
            {
                h.Rb = h.Col.attachedRigidbody;
            }
        }

        // Drives can only be set once the joints exist, so this runs after the joints are built.
        ApplyStiffness(live);

        // The body is registered only after the rig is complete, so a MakeLive call that returns
        // false leaves no entry.
        LiveById[live.Id] = live;
        _all.Add(live);
        return true;
    }

    internal static void Revert(ushort id)
    {
        if (!LiveById.TryGetValue(id, out Live live)) return;
        // Drop any held grab first so it cannot dangle on a destroyed rig.
        if (_left.Joint != null && Array.IndexOf(live.Rb, _left.Joint.connectedBody) >= 0) { UnityEngine.Object.Destroy(_left.Joint); _left.Joint = null; }
        if (_right.Joint != null && Array.IndexOf(live.Rb, _right.Joint.connectedBody) >= 0) { UnityEngine.Object.Destroy(_right.Joint); _right.Joint = null; }

        // Components are destroyed in reverse order of adding, so each joint is removed before the
        // rigidbody it was added after.
        for (int i = live.Added.Count - 1; i >= 0; i--)
            if (live.Added[i] != null)
                UnityEngine.Object.DestroyImmediate(live.Added[i]);

        // MakeLive removed the hitbox rigidbodies, so give the restored
        // hitboxes their kinematic rigidbodies back.
        if (live.Body != null)
        {
            live.Body.Revive();
            foreach (var h in live.Body.Boxes)
            {
                if (h == null) continue;
                var rb = h.gameObject.AddComponent<Rigidbody>();
                rb.isKinematic = true; rb.useGravity = false;
                h.Rb = rb;
            }
        }
        // Remove runs even when the clone is gone, so the id is always forgotten.
        Remove(id);
    }

    private static void Remove(ushort id)
    {
        if (LiveById.TryGetValue(id, out Live live)) _all.Remove(live);
        LiveById.Remove(id);
    }

    // How strongly a limb holds its pose (1) vs goes limp (0).
    internal static float StiffnessOf(Part part)
    {
        float own = part switch
        {
            Part.Head => ClonesMod.StiffHead.Value,
            Part.Spine => ClonesMod.StiffSpine.Value,
            Part.LeftArm => ClonesMod.StiffLeftArm.Value,
            Part.RightArm => ClonesMod.StiffRightArm.Value,
            Part.LeftLeg => ClonesMod.StiffLeftLeg.Value,
            _ => ClonesMod.StiffRightLeg.Value,
        };
        // The whole-body setting acts as a floor for each part. Settings run from 0 to 100.
        // Example: a part at 20 with whole at 50 gives 0.5.
        return Mathf.Clamp01(Mathf.Max(own, ClonesMod.StiffWhole.Value) / 100f);
    }
    private static void ApplyStiffness(Live live)
    {
        for (int i = 1; i < Bones.Length; i++)
        {
            ConfigurableJoint j = live.Joint[i];
            if (j == null) continue;
            float s = StiffnessOf(PartOf[i]);
            // Springs scaled by the limb's mass, so heavy and light limbs
            // respond alike to the same stiffness.
            float mass = live.Rb[i] != null ? live.Rb[i].mass : 1f;
            // Squaring makes the low end soft. Example: s = 0.5 with mass 2 gives a spring of 450.
            // Even at s = 0 a damper of 0.5 × mass remains.
            float spring = s * s * 900f * mass;
            float damper = (s * 25f + 0.5f) * mass;
            j.slerpDrive = new JointDrive
            {
                positionSpring = spring,
                positionDamper = damper,
                maximumForce = float.MaxValue,
            };
            // Angular drag goes from 1.5 when limp to 8 at full stiffness, so stiff limbs settle
            // instead of oscillating.
            if (live.Rb[i] != null) live.Rb[i].angularDrag = Mathf.Lerp(1.5f, 8f, s);
        }
    }
    internal static void RefreshStiffness()
    { foreach (Live l in _all) if (l != null) ApplyStiffness(l); }
    // Forget every live body and grab without touching any scene objects.
    internal static void Clear()
    {
        LiveById.Clear();
        _all.Clear();
        // The joints are dropped without being destroyed, which matches a scene that is already
        // unloaded.
        _left.Joint = _right.Joint = null;
    }
}
