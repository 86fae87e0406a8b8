using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace TimelineClones;

/// <summary>The bones the Player Gore menu can break.</summary>
internal enum BonePart { LeftArm, RightArm, LeftLeg, RightLeg }

/// <summary>
/// Broken bones: the part's bone is kinked sideways, across its joint's hinge, on top of whatever
/// pose the animator and the rig give it, until it heals or is straightened. A kinematic sphere
/// rides on the bent end so the limb still touches the world.
/// </summary>
internal static class BrokenBones
{
    /// <summary>Kink in degrees per variant.</summary>
    private static readonly float[] Kinks = { 55f, -40f, 75f };

    private class Break
    {
        public Animator Anim;
        public int Part;
        public Transform Bone, End;
        public float Angle, HealAt;
        /// <summary>The kink's axis in the bone's own frame.</summary>
        public Vector3 Axis;
        public Rigidbody Tip;
        /// <summary>The pose before the kink, and the rotation written with it.</summary>
        public Quaternion Rest, Applied;
    }

    private static readonly List<Break> _all = new();

    internal static bool Has(Animator anim, int part)
    {
        foreach (var b in _all)
            if (b.Anim == anim && b.Part == part) return true;
        return false;
    }

    /// <summary>The lower part of each limb: a broken arm is a broken forearm, a broken leg a broken shin.</summary>
    internal static int PartOf(BonePart bone) => bone switch
    {
        BonePart.LeftArm => 4,
        BonePart.RightArm => 6,
        BonePart.LeftLeg => 8,
        _ => 10,
    };

    /// <summary>An upper arm or thigh gives the part below it; any other part stays.</summary>
    internal static int Lower(int part) => part == 3 || part == 5 || part == 7 || part == 9 ? part + 1 : part;

    /// <summary>Makes a collider ignore every collider on the rig.</summary>
    internal static Action<Collider> IgnoreAll(RigManager rig)
    {
        var own = rig.GetComponentsInChildren<Collider>(true);
        return c =>
        {
            foreach (var o in own)
                if (o != null && o != c) Physics.IgnoreCollision(c, o, true);
        };
    }

    internal static void Bend(Avatar avatar, int part, float healSeconds, int variant, Action<Collider> ignore)
    {
        var anim = avatar.animator;
        var bone = anim != null ? anim.GetBoneTransform(RagdollDrag.Bones[part]) : null;
        var end = anim != null ? anim.GetBoneTransform(GoreKit.EndOf[part]) : null;
        if (bone == null || end == null || end == bone) return;
        var dir = end.position - bone.position;
        var axis = Vector3.Cross(dir, anim.transform.right);
        if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(dir, anim.transform.forward);
        var go = new GameObject("BrokenBone_" + bone.name);
        go.transform.position = end.position;
        var col = go.AddComponent<SphereCollider>();
        col.radius = GoreKit.Radius[part] * Mathf.Clamp(avatar.height / 1.76f, 0.3f, 4f);
        var tip = go.AddComponent<Rigidbody>();
        tip.isKinematic = true;
        tip.useGravity = false;
        ignore?.Invoke(col);
        _all.Add(new Break
        {
            Anim = anim, Part = part, Bone = bone, End = end, Tip = tip,
            Angle = Kinks[variant % Kinks.Length], Axis = Quaternion.Inverse(bone.rotation) * axis.normalized,
            HealAt = Time.time + healSeconds,
            Rest = bone.localRotation, Applied = bone.localRotation,
        });
    }

    internal static void Straighten(Animator anim)
    {
        for (int i = _all.Count - 1; i >= 0; i--)
            if (_all[i].Anim == anim) Heal(i);
    }

    /// <summary>Heals what is due and keeps each tip on its bent end.</summary>
    internal static void FixedTick()
    {
        for (int i = _all.Count - 1; i >= 0; i--)
        {
            var b = _all[i];
            if (b.Anim == null || b.Bone == null || Time.time >= b.HealAt) Heal(i);
            else if (b.Tip != null && b.End != null) b.Tip.MovePosition(b.End.position);
        }
    }

    /// <summary>
    /// Runs after the animator and the rig: a rotation that differs from the one written last
    /// frame is a fresh pose and becomes the rest; otherwise the old rest is kinked again.
    /// </summary>
    internal static void LateTick()
    {
        foreach (var b in _all)
        {
            if (b.Bone == null) continue;
            var now = b.Bone.localRotation;
            if (now != b.Applied) b.Rest = now;
            b.Applied = b.Bone.localRotation = b.Rest * Quaternion.AngleAxis(b.Angle, b.Axis);
        }
    }

    internal static void Clear()
    {
        for (int i = _all.Count - 1; i >= 0; i--) Heal(i);
    }

    private static void Heal(int i)
    {
        var b = _all[i];
        _all.RemoveAt(i);
        if (b.Bone != null && b.Bone.localRotation == b.Applied) b.Bone.localRotation = b.Rest;
        if (b.Tip != null) Object.Destroy(b.Tip.gameObject);
    }
}
