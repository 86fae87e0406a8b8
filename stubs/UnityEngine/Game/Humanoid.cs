// Stand-in for the game (Il2CppSLZ.VRMK): humanoid avatars for the player's rig, NPCs and the Timeline's clones.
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
            var bones = new Transform[Skeleton.Length];
            for (int i = 0; i < bones.Length; i++) bones[i] = made[Skeleton[i].bone];
            skin.bones = bones;
            skin.sharedMesh = Body(s, bones, skin.transform);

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

        // The skin: a box around each bone's segment (from its parent), 8 corners each in skeleton order, weighted
        // to the parent of bone k (the hips' and the head's boxes to themselves), bound in the pose they're built in.
        static Mesh Body(float s, Transform[] bones, Transform skin)
        {
            var v = new Vector3[Skeleton.Length * 8];
            var weights = new BoneWeight[v.Length];
            var tris = new List<int>();
            int[] box = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            for (int k = 0; k < Skeleton.Length; k++)
            {
                var (bone, up, at) = Skeleton[k];
                int p = System.Array.FindIndex(Skeleton, e => e.bone == up);
                Vector3 a = (p < 0 ? at + Vector3.down * 0.1f : Skeleton[p].at) * s, b = at * s;
                if (bone == HumanBodyBones.Head) { a = b; b += Vector3.up * 0.16f * s; }
                var d = b - a;
                var u = Vector3.Cross(d, Mathf.Abs(d.normalized.y) > 0.9f ? Vector3.forward : Vector3.up).normalized * 0.06f * s;
                var w = Vector3.Cross(d, u).normalized * 0.06f * s;
                int hang = bone == HumanBodyBones.Head || p < 0 ? k : p;
                for (int i = 0; i < 8; i++)
                {
                    v[k * 8 + i] = ((i & 4) == 0 ? a : b) + ((i & 1) == 0 ? -u : u) + ((i & 2) == 0 ? -w : w);
                    weights[k * 8 + i] = new BoneWeight { boneIndex0 = hang, weight0 = 1f };
                }
                foreach (var t in box) tris.Add(k * 8 + t);
            }
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix * skin.localToWorldMatrix;
            return new Mesh { name = "Body", vertices = v, triangles = tris.ToArray(), boneWeights = weights, bindposes = bind };
        }
    }
}
