// Stand-in for UnityEngine (engine) animation: the Animator's humanoid bone map, filled by the game or the host.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Bones come only from SetBone here, not from an avatar, so until the game or host maps them
    /// GetBoneTransform returns null for every bone.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone,
    }

    public class Animator : Behaviour
    {
        internal Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();

        // A rig with any humanoid bone mapped is a humanoid.
        public bool isHuman => Bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
            => Bones.TryGetValue(humanBoneId, out var t) && t != null ? t : null;

        internal void SetBone(HumanBodyBones bone, Transform t)
        {
            if (t == null) Bones.Remove(bone); else Bones[bone] = t;
        }

        internal override object CopyForClone()
        {
            var copy = (Animator)base.CopyForClone();
            copy.Bones = new Dictionary<HumanBodyBones, Transform>(Bones);
            return copy;
        }
    }
}
