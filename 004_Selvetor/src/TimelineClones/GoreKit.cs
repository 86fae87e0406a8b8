using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace TimelineClones;

/// <summary>
/// Cuts a part off an avatar. The part's bone is shrunk to nothing, which hides it and everything
/// that hangs below it on the skinned meshes; a loose piece baked from those meshes takes its place.
/// Parts index RagdollDrag.Bones.
/// </summary>
internal static class GoreKit
{
    /// <summary>Part radii in metres for a 1.76 m body, the sizes of CloneBody's hitboxes.</summary>
    internal static readonly float[] Radius = { 0.13f, 0.14f, 0.11f, 0.05f, 0.045f, 0.05f, 0.045f, 0.075f, 0.055f, 0.075f, 0.055f };

    /// <summary>The bone each part ends at; the head ends at itself.</summary>
    internal static readonly HumanBodyBones[] EndOf =
    {
        HumanBodyBones.Chest, HumanBodyBones.Neck, HumanBodyBones.Head,
        HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
        HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
    };

    /// <summary>Kilograms of a part with everything below it.</summary>
    private static readonly float[] Mass = { 0f, 0f, 5f, 4f, 1.7f, 4f, 1.7f, 12f, 4.5f, 12f, 4.5f };
    private static readonly Vector3 Gone = Vector3.one * 0.0001f;
    private const float BleedSeconds = 4f;

    /// <summary>A loose piece: Root is its copy of the cut bone, Child its copy of the joint below.
    /// A piece that Follows is moved by a recorded track, not by physics.</summary>
    internal class Gib
    {
        public GameObject Go;
        public Rigidbody Rb;
        public Transform Root, Child;
        public bool Follows;
    }

    internal class Cut
    {
        public Gib Gib;
        public Transform Bone;
        public Vector3 Scale;
        public float BleedUntil;
        public readonly List<Collider> Colliders = new();
    }

    private static readonly List<Cut> _cuts = new();
    private static float _nextBleed;

    internal static Cut Sever(Avatar avatar, Animator anim, float height, int part, Vector3 velocity,
        bool piece, bool follows, bool effects, Func<int, bool> alreadyCut, Action<Collider> onPieceCollider)
    {
        var bone = anim.GetBoneTransform(RagdollDrag.Bones[part]);
        if (bone == null) return null;
        var cut = new Cut { Bone = bone, Scale = bone.localScale };
        // Baked before the bone shrinks, while the part still shows.
        if (piece) cut.Gib = MakePiece(avatar, anim, Mathf.Clamp(height / 1.76f, 0.3f, 4f), part, velocity, follows, alreadyCut,
            c => { cut.Colliders.Add(c); onPieceCollider?.Invoke(c); });
        bone.localScale = Gone;
        if (effects)
        {
            var outward = bone.parent != null ? bone.position - bone.parent.position : Vector3.up;
            BloodFx.Hit(bone.position, velocity.sqrMagnitude > 0.01f ? velocity : outward, outward, 1.5f);
            GoreAudio.Snap(bone.position);
            cut.BleedUntil = Time.time + BleedSeconds;
        }
        _cuts.Add(cut);
        return cut;
    }

    private static Gib MakePiece(Avatar avatar, Animator anim, float s, int part, Vector3 velocity, bool follows,
        Func<int, bool> alreadyCut, Action<Collider> add)
    {
        var bone = anim.GetBoneTransform(RagdollDrag.Bones[part]);
        var joint = part == 2 ? null : anim.GetBoneTransform(EndOf[part]);
        // Parts cut before are already gone from the avatar and stay out of the piece.
        var skip = new List<Transform>();
        for (int p = 2; p < RagdollDrag.Bones.Length; p++)
        {
            var t = p != part && alreadyCut(p) ? anim.GetBoneTransform(RagdollDrag.Bones[p]) : null;
            if (t != null) skip.Add(t);
        }

        var go = new GameObject("Gore_" + bone.name);
        var g = new Gib { Go = go, Root = go.transform, Follows = follows };
        g.Root.SetPositionAndRotation(bone.position, bone.rotation);
        if (joint != null)
        {
            g.Child = new GameObject(joint.name).transform;
            g.Child.SetParent(g.Root, false);
            g.Child.SetPositionAndRotation(joint.position, joint.rotation);
        }
        foreach (var r in avatar.GetComponentsInChildren<SkinnedMeshRenderer>())
            if (r != null && r.enabled && r.gameObject.activeInHierarchy) Bake(r, g, bone, joint, skip);

        if (joint == null)
        {
            var neck = anim.GetBoneTransform(HumanBodyBones.Neck);
            var up = neck != null ? (bone.position - neck.position).normalized : Vector3.up;
            var head = Holder(g.Root, bone.position + up * (0.06f * s)).AddComponent<SphereCollider>();
            head.radius = Radius[part] * s;
            add(head);
        }
        else
        {
            // Upper arms and thighs carry the lower part on their Child, unless it was cut first.
            bool upper = part % 2 == 1;
            var farBone = upper ? anim.GetBoneTransform(EndOf[part + 1]) : null;
            var far = farBone != null ? farBone.position : joint.position + (joint.position - bone.position).normalized * (0.1f * s);
            add(Capsule(g.Root, bone.position, joint.position, Radius[part] * s));
            if (!upper || !alreadyCut(part + 1)) add(Capsule(g.Child, joint.position, far, Radius[upper ? part + 1 : part] * s));
        }

        g.Rb = go.AddComponent<Rigidbody>();
        go.AddComponent<InteractableHost>();
        g.Rb.mass = Mass[part];
        g.Rb.interpolation = RigidbodyInterpolation.Interpolate;
        g.Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        g.Rb.velocity = velocity;
        g.Rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 5f;
        g.Rb.isKinematic = follows;
        return g;
    }

    /// <summary>A grabbable collider holder under the piece.</summary>
    private static GameObject Holder(Transform parent, Vector3 at)
    {
        var go = new GameObject("Collider");
        go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.AddComponent<GenericGrip>();
        return go;
    }

    private static Collider Capsule(Transform parent, Vector3 a, Vector3 b, float radius)
    {
        var go = Holder(parent, (a + b) * 0.5f);
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, b - a);
        var c = go.AddComponent<CapsuleCollider>();
        c.direction = 1;
        c.radius = radius;
        c.height = (b - a).magnitude + radius * 2f;
        return c;
    }

    /// <summary>
    /// Copies the triangles of r that hang from the cut bones, posed as they are now, into the
    /// piece: the ones whose first corner hangs below the joint go under Child, the rest under Root.
    /// </summary>
    private static void Bake(SkinnedMeshRenderer r, Gib g, Transform bone, Transform joint, List<Transform> skip)
    {
        var src = r.sharedMesh;
        var bones = r.bones;
        if (src == null || bones == null) return;
        var weights = src.boneWeights;
        var posed = new Mesh();
        r.BakeMesh(posed, true);
        var v = posed.vertices;
        if (weights.Length != v.Length) { Object.Destroy(posed); return; }
        // -1 not in the piece, 0 Root, 1 Child; boneIndex0 is the heaviest weight.
        var side = new int[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            int b = weights[i].boneIndex0;
            var t = b < bones.Length ? bones[b] : null;
            side[i] = t == null || !t.IsChildOf(bone) || skip.Exists(t.IsChildOf) ? -1 : joint != null && t.IsChildOf(joint) ? 1 : 0;
        }
        for (int half = 0; half < 2; half++)
        {
            var into = half == 0 ? g.Root : g.Child;
            if (into == null) continue;
            var mesh = new Mesh { name = r.name + "_Gore" };
            var verts = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) verts[i] = into.InverseTransformPoint(r.transform.TransformPoint(v[i]));
            mesh.vertices = verts;
            mesh.uv = src.uv;
            mesh.subMeshCount = src.subMeshCount;
            int kept = 0;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var tris = src.GetTriangles(sm);
                var keep = new List<int>();
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    if (side[tris[i]] == half && side[tris[i + 1]] >= 0 && side[tris[i + 2]] >= 0)
                    {
                        keep.Add(tris[i]);
                        keep.Add(tris[i + 1]);
                        keep.Add(tris[i + 2]);
                    }
                mesh.SetTriangles(keep.ToArray(), sm);
                kept += keep.Count;
            }
            if (kept == 0) { Object.Destroy(mesh); continue; }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(r.name);
            go.transform.SetParent(into, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
        }
        Object.Destroy(posed);
    }

    /// <summary>Shows the part again; the piece goes too unless keepPiece.</summary>
    internal static void Undo(Cut cut, bool keepPiece)
    {
        _cuts.Remove(cut);
        if (cut.Bone != null) cut.Bone.localScale = cut.Scale;
        if (!keepPiece && cut.Gib != null && cut.Gib.Go != null) Object.Destroy(cut.Gib.Go);
    }

    internal static string Describe(Cut cut)
    {
        var g = cut.Gib;
        var piece = g == null || g.Go == null ? "no piece"
            : $"piece at {g.Root.position} moving {g.Rb.velocity.magnitude:0.0} m/s";
        if (cut.Bone == null) return "avatar gone, " + piece;
        return $"{cut.Bone.name} {(cut.Bone.localScale == Gone ? "hidden" : "showing")}, {piece}";
    }

    internal static void IgnoreWithPiece(Cut cut, Il2CppArrayBase<Collider> others)
    {
        foreach (var own in cut.Colliders)
        {
            if (own == null) continue;
            foreach (var other in others)
                if (other != null) Physics.IgnoreCollision(own, other, true);
        }
    }

    /// <summary>Fresh cuts bleed from the stump and the piece, weaker as BleedSeconds run out.</summary>
    internal static void Tick()
    {
        if (Time.time < _nextBleed) return;
        _nextBleed = Time.time + 0.05f;
        for (int i = _cuts.Count - 1; i >= 0; i--)
        {
            var c = _cuts[i];
            // The avatar is gone; its cut has nothing left to hide.
            if (c.Bone == null) { _cuts.RemoveAt(i); continue; }
            float pressure = (c.BleedUntil - Time.time) / BleedSeconds;
            if (pressure <= 0f) continue;
            var parent = c.Bone.parent;
            BloodFx.Stream(c.Bone.position, parent != null ? c.Bone.position - parent.position : Vector3.down, pressure);
            var g = c.Gib;
            if (g != null && g.Go != null) BloodFx.Stream(g.Root.position, g.Root.position - g.Rb.worldCenterOfMass, pressure * 0.6f);
        }
    }

    /// <summary>Shrinks the cut bones again after the animator and the rig have posed them.</summary>
    internal static void LateTick()
    {
        foreach (var c in _cuts)
            try { if (c.Bone != null) c.Bone.localScale = Gone; } catch { }
    }
}
