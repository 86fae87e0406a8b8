// Stand-in for the game (Il2CppSLZ.VRMK avatars): builds a humanoid avatar, its skeleton mapped on an Animator,
// for the player's rig, NPCs and the Timeline's replayed clones.
using System.Collections.Generic;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace Il2CppSLZ.VRMK
{
    internal static class Humanoid
    {
        // Each bone: its parent and where it sits in a 1.76 m T-pose, feet at the origin, facing +z.
        static readonly (HumanBodyBones bone, HumanBodyBones parent, Vector3 at)[] Skeleton =
        {
            (HumanBodyBones.Hips, HumanBodyBones.LastBone, new Vector3(0f, 0.94f, 0f)),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0f, 1.04f, 0f)),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0f, 1.18f, 0f)),
            (HumanBodyBones.UpperChest, HumanBodyBones.Chest, new Vector3(0f, 1.31f, 0f)),
            (HumanBodyBones.Neck, HumanBodyBones.UpperChest, new Vector3(0f, 1.50f, 0f)),
            (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0f, 1.60f, 0f)),
            (HumanBodyBones.LeftEye, HumanBodyBones.Head, new Vector3(-0.032f, 1.66f, 0.08f)),
            (HumanBodyBones.RightEye, HumanBodyBones.Head, new Vector3(0.032f, 1.66f, 0.08f)),
            (HumanBodyBones.Jaw, HumanBodyBones.Head, new Vector3(0f, 1.58f, 0.05f)),
            (HumanBodyBones.LeftShoulder, HumanBodyBones.UpperChest, new Vector3(-0.04f, 1.45f, 0f)),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, new Vector3(-0.18f, 1.43f, 0f)),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(-0.45f, 1.43f, 0f)),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(-0.70f, 1.43f, 0f)),
            (HumanBodyBones.RightShoulder, HumanBodyBones.UpperChest, new Vector3(0.04f, 1.45f, 0f)),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder, new Vector3(0.18f, 1.43f, 0f)),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0.45f, 1.43f, 0f)),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0.70f, 1.43f, 0f)),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.09f, 0.90f, 0f)),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(-0.09f, 0.50f, 0.01f)),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(-0.09f, 0.08f, 0f)),
            (HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, new Vector3(-0.09f, 0.02f, 0.13f)),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.09f, 0.90f, 0f)),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0.09f, 0.50f, 0.01f)),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0.09f, 0.08f, 0f)),
            (HumanBodyBones.RightToes, HumanBodyBones.RightFoot, new Vector3(0.09f, 0.02f, 0.13f)),
        };

        internal const float StandardHeight = 1.76f;

        // The avatar under the parent, feet at the parent's origin. With bodies, the main bones carry colliders
        // and kinematic rigidbodies, as an NPC's puppet muscles do.
        internal static Avatar Build(Transform parent, float height = StandardHeight, bool bodies = false, string name = "Avatar")
        {
            float s = height / StandardHeight;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var avatar = go.AddComponent<Avatar>();
            avatar.height = height;
            avatar.ChestEllipseNegZ = 0.11f * s;
            var animator = go.AddComponent<Animator>();
            avatar.animator = animator;

            var made = new Dictionary<HumanBodyBones, Transform>();
            foreach (var (bone, up, at) in Skeleton)
            {
                var t = new GameObject(bone.ToString()).transform;
                t.SetParent(made.TryGetValue(up, out var p) ? p : go.transform, false);
                t.position = go.transform.TransformPoint(at * s);
                made[bone] = t;
                animator.SetBone(bone, t);
            }

            var skin = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(go.transform, false);
            skin.sharedMesh = Box(new Vector3(0f, height / 2f, 0f), new Vector3(0.5f * s, height, 0.3f * s));
            skin.bones = new List<Transform>(made.Values).ToArray();

            if (bodies) AddBodies(made, s);
            return avatar;
        }

        static void AddBodies(Dictionary<HumanBodyBones, Transform> bone, float s)
        {
            Capsule(bone[HumanBodyBones.Hips], 0.14f * s, 0.30f * s, Vector3.zero);
            Capsule(bone[HumanBodyBones.Chest], 0.15f * s, 0.40f * s, new Vector3(0f, 0.1f * s, 0f));
            var head = bone[HumanBodyBones.Head].gameObject.AddComponent<SphereCollider>();
            head.radius = 0.11f * s;
            head.center = new Vector3(0f, 0.05f * s, 0.02f * s);
            Kinematic(head.gameObject);
            foreach (var side in new[] { (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand), (HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand) })
            {
                Limb(bone[side.Item1], bone[side.Item2], 0.05f * s);
                Limb(bone[side.Item2], bone[side.Item3], 0.04f * s);
            }
            foreach (var side in new[] { (HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot), (HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot) })
            {
                Limb(bone[side.Item1], bone[side.Item2], 0.07f * s);
                Limb(bone[side.Item2], bone[side.Item3], 0.055f * s);
            }
        }

        // A capsule along the bone toward its child.
        static void Limb(Transform from, Transform to, float radius)
        {
            var local = from.InverseTransformPoint(to.position);
            int axis = Mathf.Abs(local.x) > Mathf.Abs(local.y) ? (Mathf.Abs(local.x) > Mathf.Abs(local.z) ? 0 : 2) : (Mathf.Abs(local.y) > Mathf.Abs(local.z) ? 1 : 2);
            var c = from.gameObject.AddComponent<CapsuleCollider>();
            c.direction = axis;
            c.radius = radius;
            c.height = local.magnitude + radius;
            c.center = local / 2f;
            Kinematic(from.gameObject);
        }

        static void Capsule(Transform t, float radius, float height, Vector3 center)
        {
            var c = t.gameObject.AddComponent<CapsuleCollider>();
            c.radius = radius;
            c.height = height;
            c.center = center;
            Kinematic(t.gameObject);
        }

        static void Kinematic(GameObject go)
        {
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
        }

        internal static Mesh Box(Vector3 center, Vector3 size)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = center + Vector3.Scale(size / 2f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            return new Mesh { name = "Box", vertices = v, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
        }
    }
}
