using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace NightVision;

/// <summary>
/// Minimal helmet-mounted binocular on a hinge.  Not a prefab - the mesh is
/// built here:
///
///     [head]
///       `- IxvaVel_NightVision_Goggles            the whole unit, scaled to the wearer
///            `- IxvaVel_NightVision_Goggles_Hinge  pivots up about the local X axis
///                 |- body      matte housing, mount and two eyepiece tubes
///                 `- lens      green discs in front of the tubes
/// </summary>
internal class NightGoggles
{
    const string Name = "IxvaVel_NightVision_Goggles";

    //  Hinge offset above and in front of the eye point, metres.
    const float HingeY = 0.058f;
    const float HingeZ = 0.030f;
    const float UpAngle = 115f;                 // degrees of rotation about local X
    const float FlipSpeed = 420f;               // degrees / second

    static Mesh _bodyMesh, _lensMesh;
    static Material _bodyMat, _lensMat;

    readonly static List<NightGoggles> All = new();

    internal GameObject Root;
    Transform _hinge;
    /// <summary>
    /// Starts at UpAngle to match the hinge rotation Make gives a new unit, so the first Set(true)
    /// animates down from raised.
    /// </summary>
    float _angle = UpAngle;
    bool _down;

    internal bool Hidden => Root == null || !Root.activeSelf;

    internal void Set(bool down)
    {
        _down = down;
        // Only showing is done here; hiding waits until Tick has flipped the hinge fully up, so
        // raising stays animated.
        if (down && Root != null && !Root.activeSelf) Root.SetActive(true);
    }

    internal void Destroy()
    {
        if (Root != null) Object.Destroy(Root);
        Root = null;
        // Removal keeps Tick from touching a destroyed unit; Tick also drops any whose Root went
        // null without this call.
        All.Remove(this);
    }

    internal static void Tick(float dt)
    {
        // Walks backwards so RemoveAt on a unit whose Root was destroyed elsewhere does not skip
        // the next entry.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            NightGoggles g = All[i];
            if (g.Root == null) { All.RemoveAt(i); continue; }

            float target = g._down ? 0f : UpAngle;
            // Exact float compare is reliable here because MoveTowards lands exactly on the target
            // once the remaining gap is within one step; only then is the hidden state settled.
            if (g._angle == target)
            {
                //  Once fully up the unit is hidden; Set(true) shows it again.
                if (!g._down && g.Root.activeSelf) g.Root.SetActive(false);
                continue;
            }
            // At 420 degrees per second a full 115-degree flip takes about 0.27 s; at 90 fps each
            // step is about 4.7 degrees.
            g._angle = Mathf.MoveTowards(g._angle, target, FlipSpeed * dt);
            // Negative X rotation swings the front of the unit upward about the hinge, so 0 is
            // down over the eyes and UpAngle is raised.
            g._hinge.localRotation = Quaternion.Euler(-g._angle, 0f, 0f);
        }
    }

    //  Wear them on a rig manager.  Prefers the animator's Head bone; the physics
    // head Transform is only the fallback.
    internal static NightGoggles WearOnPlayer(RigManager rig)
    {
        Avatar a = rig != null ? rig.avatar : null;
        Transform physHead = rig != null && rig.physicsRig != null ? rig.physicsRig.m_head : null;
        if (a == null) return null;

        Animator anim = a.animator;
        Transform head = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
        // The physics head's rotation is preferred for facing because it follows the player's
        // view, while the bone only supplies the position and parent.
        if (head != null) return Wear(a, anim, head, physHead != null ? physHead.rotation : GuessFace(anim, head));
        // The 0.05 m up and forward offsets scale with the avatar, as the eye fallback does.
        return physHead != null ? Make(physHead, physHead.position + physHead.up * (0.05f * Size(a))
                                                                    + physHead.forward * (0.05f * Size(a)),
                                       physHead.rotation, Size(a), 0) : null;
    }

    //  Wear them on a synced puppet.  `faceInHead` is the face direction relative
    // to the Head bone; without it the face is guessed from the skeleton.
    internal static NightGoggles WearOnClone(Avatar avatar, Quaternion? faceInHead)
    {
        Animator anim = avatar != null ? avatar.animator : null;
        Transform head = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
        if (head == null) return null;
        return Wear(avatar, anim, head, faceInHead != null ? head.rotation * faceInHead.Value
                                                            : GuessFace(anim, head));
    }

    static NightGoggles Wear(Avatar avatar, Animator anim, Transform head, Quaternion face)
    {
        float s = Size(avatar);
        SkinnedMeshRenderer body = avatar.GetComponentInChildren<SkinnedMeshRenderer>();
        // The layer comes from the avatar's skinned body so the unit renders or is culled with it;
        // the head bone's layer is the fallback.
        return Make(head, Eyes(anim, head, face, s), face, s,
                    body != null ? body.gameObject.layer : head.gameObject.layer);
    }

    static float Size(Avatar avatar)
    {
        float h = avatar.height;
        // 1.76 m is taken as size 1; a 1.32 m avatar gives 0.75. Heights of 0.3 or below read as
        // unknown and use 1, and the result is kept within 0.3 to 4.
        return Mathf.Clamp(h > 0.3f ? h / 1.76f : 1f, 0.3f, 4f);
    }

    //  Midway between the eyes, or above and ahead of the head bone when the eye
    // bones are missing or implausibly far from it.
    static Vector3 Eyes(Animator anim, Transform head, Quaternion face, float s)
    {
        Transform l = anim.GetBoneTransform(HumanBodyBones.LeftEye);
        Transform r = anim.GetBoneTransform(HumanBodyBones.RightEye);
        if (l != null && r != null)
        {
            Vector3 mid = (l.position + r.position) * 0.5f;
            // Eye bones more than 0.3 m times the size factor from the head are treated as
            // misplaced and ignored.
            if (Vector3.Distance(mid, head.position) < 0.3f * s) return mid;
        }
        return head.position + face * new Vector3(0f, 0.085f * s, 0.085f * s);
    }

    //  Forward is perpendicular to the left-right axis (eyes, else upper arms) and
    // to neck-to-head; the head's own rotation when that cannot be worked out.
    static Quaternion GuessFace(Animator anim, Transform head)
    {
        Transform l = anim.GetBoneTransform(HumanBodyBones.LeftEye) ?? anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
        Transform r = anim.GetBoneTransform(HumanBodyBones.RightEye) ?? anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
        Transform neck = anim.GetBoneTransform(HumanBodyBones.Neck);
        if (l == null || r == null || neck == null) return head.rotation;

        Vector3 across = r.position - l.position;
        Vector3 up = head.position - neck.position;
        // Right-to-left cross up points forward in Unity's left-handed space, matching the sign
        // expected by LookRotation.
        Vector3 fwd = Vector3.Cross(across, up);
        // Parallel or zero-length axes give a near-zero cross product, which LookRotation cannot
        // turn into a direction.
        if (fwd.sqrMagnitude <= 1e-8f) return head.rotation;
        return Quaternion.LookRotation(fwd, up);
    }

    //  Mesh and materials are shared by every unit; only the transform and the hinge
    // state differ.
    static NightGoggles Make(Transform parent, Vector3 at, Quaternion face, float scale, int layer)
    {
        if (!Ensure()) return null;

        GameObject root = new GameObject(Name);
        root.layer = layer;
        // Placed in world space before parenting so the face rotation holds whatever the parent's
        // own axes are.
        root.transform.SetPositionAndRotation(at, face);
        root.transform.localScale = Vector3.one * scale;
        // worldPositionStays keeps the placement and scale just set in world space, so a scaled
        // head bone does not rescale the unit again.
        root.transform.SetParent(parent, true);

        GameObject hinge = new GameObject(Name + "_Hinge");
        hinge.layer = layer;
        hinge.transform.SetParent(root.transform, false);
        //  Starts flipped up.
        hinge.transform.localPosition = new Vector3(0f, HingeY, HingeZ);
        hinge.transform.localRotation = Quaternion.Euler(-UpAngle, 0f, 0f);

        Part(hinge.transform, _bodyMesh, _bodyMat, layer);
        Part(hinge.transform, _lensMesh, _lensMat, layer);

        NightGoggles g = new NightGoggles { Root = root, _hinge = hinge.transform };
        All.Add(g);
        return g;
    }

    static void Part(Transform parent, Mesh mesh, Material mat, int layer)
    {
        GameObject o = new GameObject(Name + "_Part") { layer = layer };
        o.transform.SetParent(parent, false);
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = o.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    static bool Ensure()
    {
        if (_bodyMat == null)
        {
            //  URP lit first; `UI/Default` is the fallback.
            Shader s = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                ?? Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("UI/Default");
            if (s == null) return false;
            // DontSave keeps the shared material alive across scene loads, since it is created
            // once and reused by every unit.
            _bodyMat = new Material(s) { name = Name, hideFlags = HideFlags.DontSave };
            //  Near-black housing with a faint tint.
            Color c = new(0.05f, 0.055f, 0.045f);
            if (_bodyMat.HasProperty("_BaseColor")) _bodyMat.SetColor("_BaseColor", c);
            if (_bodyMat.HasProperty("_Color")) _bodyMat.SetColor("_Color", c);
            if (_bodyMat.HasProperty("_Metallic")) _bodyMat.SetFloat("_Metallic", 0.10f);
            if (_bodyMat.HasProperty("_Smoothness")) _bodyMat.SetFloat("_Smoothness", 0.35f);
        }
        if (_lensMat == null)
        {
            Shader s = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ??
                       Shader.Find("Universal Render Pipeline/Unlit");
            if (s == null) return false;
            _lensMat = new Material(s) { name = Name, hideFlags = HideFlags.DontSave };
            //  Drawn in the transparent range, after the opaque world.
            _lensMat.renderQueue = 3060;
            Color c = new(0.25f, 1f, 0.40f, 1f);
            if (_lensMat.HasProperty("_Color")) _lensMat.SetColor("_Color", c);
            if (_lensMat.HasProperty("_BaseColor")) _lensMat.SetColor("_BaseColor", c);
        }

        // Materials and meshes are checked separately, so one pass that fails on a missing shader
        // can be retried later without rebuilding what exists.
        if (_bodyMesh != null && _lensMesh != null) return true;

        //  Geometry is built relative to the hinge, so this offset cancels the hinge's
        // local position and puts the eyepieces at the eye point when flipped down.
        Vector3 pivot = new(0f, -HingeY, -HingeZ);

        Builder b = new();
        //  Bridge, post and mount block above the tubes.
        b.Box(pivot + new Vector3(0f, 0.014f, 0.052f), new Vector3(0.086f, HingeZ, 0.044f));
        b.Box(pivot + new Vector3(0f, 0.043f, 0.042f), new Vector3(0.024f, 0.036f, 0.022f));
        b.Box(pivot + new Vector3(0f, HingeY, HingeZ), new Vector3(0.042f, 0.018f, 0.026f));
        foreach (float x in new[] { -0.034f, 0.034f })
        {
            Vector3 eye = pivot + new Vector3(x, 0f, 0f);
            b.Tube(eye, 0.018f, 0.034f, 0.016f, 0.017f, 12);   // fittings on each eyepiece
            b.Tube(eye, 0.034f, 0.094f, 0.021f, 0.021f, 12);   // body tube
            b.Tube(eye, 0.094f, 0.116f, 0.021f, 0.024f, 12);   // flared front end
        }
        _bodyMesh = b.Mesh(Name + "_Body");

        Builder l = new();
        //  Just in front of each tube's front cap and a touch smaller than its rim.
        foreach (float x in new[] { -0.034f, 0.034f }) l.Disc(pivot + new Vector3(x, 0f, 0.1165f), 0.020f, 12);
        _lensMesh = l.Mesh(Name + "_Lens");
        return true;
    }

    /// <summary>
    /// Mesh assembled from quads and triangles with explicit normals, each wound to
    /// agree with its normal.
    /// </summary>
    class Builder
    {
        readonly List<Vector3> _v = new(), _n = new();
        readonly List<int> _t = new();

        //  Each face is built from its own outward normal, so both triangles of every
        // quad carry that normal explicitly.
        internal void Box(Vector3 c, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            //  outward, then the two half-extents spanning the face
            Face(c, new Vector3(h.x, 0, 0), new Vector3(0, h.y, 0), new Vector3(0, 0, h.z));
            Face(c, new Vector3(-h.x, 0, 0), new Vector3(0, h.y, 0), new Vector3(0, 0, h.z));
            Face(c, new Vector3(0, h.y, 0), new Vector3(h.x, 0, 0), new Vector3(0, 0, h.z));
            Face(c, new Vector3(0, -h.y, 0), new Vector3(h.x, 0, 0), new Vector3(0, 0, h.z));
            Face(c, new Vector3(0, 0, h.z), new Vector3(h.x, 0, 0), new Vector3(0, h.y, 0));
            Face(c, new Vector3(0, 0, -h.z), new Vector3(h.x, 0, 0), new Vector3(0, h.y, 0));
        }

        void Face(Vector3 c, Vector3 n, Vector3 a, Vector3 b)
        {
            Vector3 m = c + n;
            Vector3 u = n.normalized;
            //  Corners around the face centre; Quad fixes the winding against the normal.
            Quad(m - a - b, m + a - b, m + a + b, m - a + b, u, u, u, u);
        }

        //  Tapered tube along local Z from z0 to z1, radius r0 to r1, with radial wall
        // normals and both ends capped.
        internal void Tube(Vector3 c, float z0, float z1, float r0, float r1, int seg)
        {
            for (int i = 0; i < seg; i++)
            {
                Vector3 a = Round(i, seg), b = Round(i + 1, seg);
                // Each segment's wall quad uses the radial directions a and b as normals, giving
                // smooth shading round the tube.
                Vector3 p0 = c + a * r0 + Vector3.forward * z0, p1 = c + b * r0 + Vector3.forward * z0;
                Vector3 p2 = c + b * r1 + Vector3.forward * z1, p3 = c + a * r1 + Vector3.forward * z1;
                Quad(p0, p1, p2, p3, a, b, b, a);
                //  Front cap.
                Tri(c + Vector3.forward * z1, p3, p2, Vector3.forward);
                //  Back cap, facing the wearer.
                Tri(c + Vector3.forward * z0, p0, p1, Vector3.back);
            }
        }

        internal void Disc(Vector3 c, float r, int seg)
        {
            // Facing forward only; the disc is seen from in front of the eyepieces.
            for (int i = 0; i < seg; i++) Tri(c, c + Round(i, seg) * r, c + Round(i + 1, seg) * r, Vector3.forward);
        }

        static Vector3 Round(int i, int seg)
        {
            float a = i * Mathf.PI * 2f / seg;
            return new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
        }

        //  Winding is checked against the declared normal and fixed rather than
        // trusted.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd)
        {
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
            _n.Add(na); _n.Add(nb); _n.Add(nc); _n.Add(nd);
            // Summing the first and third corner normals gives one test direction for curved
            // walls, where each corner's normal differs.
            bool ok = Vector3.Dot(Vector3.Cross(b - a, c - a), na + nc) >= 0f;
            if (ok) { _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); _t.Add(i); _t.Add(i + 2); _t.Add(i + 3); }
            else { _t.Add(i); _t.Add(i + 2); _t.Add(i + 1); _t.Add(i); _t.Add(i + 3); _t.Add(i + 2); }
        }

        void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c);
            _n.Add(n); _n.Add(n); _n.Add(n);
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0f) { _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); }
            else { _t.Add(i); _t.Add(i + 2); _t.Add(i + 1); }
        }

        internal Mesh Mesh(string name)
        {
            Mesh m = new() { name = name, hideFlags = HideFlags.DontSave };
            m.vertices = new Il2CppStructArray<Vector3>(_v.ToArray());
            m.normals = new Il2CppStructArray<Vector3>(_n.ToArray());
            m.triangles = new Il2CppStructArray<int>(_t.ToArray());
            m.RecalculateBounds();
            return m;
        }
    }
}

/// <summary>Goggles on remote players - one per connected user, driven by the
/// up/down state each of them sends.</summary>
internal static class RemoteGoggles
{
    static readonly Dictionary<byte, Remote> _all = new();
    static readonly List<byte> _gone = new();

    class Remote
    {
        public bool Down;
        public float Last;
        public float NextCheck;
        public NightGoggles Goggles;
        public Avatar Avatar;
    }

    //  A remote held `down` this long without a fresh update is assumed gone.
    const float ForgetAfter = 8f;
    const float CheckEvery = 0.5f;

    internal static void OnState(byte owner, bool down)
    {
        if (!_all.TryGetValue(owner, out Remote r))
        {
            // A first message that only says up creates nothing, since there is nothing on that
            // head to raise.
            if (!down) return;
            _all[owner] = r = new Remote();
        }
        r.Down = down;
        r.Last = Time.unscaledTime;
        // Zeroing NextCheck makes the next Tick look up the rig at once instead of waiting for the
        // half-second interval.
        r.NextCheck = 0f;
    }

    internal static void Tick()
    {
        if (_all.Count == 0) return;

        _gone.Clear();
        foreach (KeyValuePair<byte, Remote> kv in _all)
        {
            Remote r = kv.Value;
            //  Without this a peer that left mid-session, or a lost `down = false`,
            // leaves a head showing them forever.
            if (r.Down && Time.unscaledTime - r.Last > ForgetAfter) r.Down = false;

            if (!r.Down)
            {
                // Goggles that are still down flip up first; the entry stays until Hidden is true,
                // so the raise is seen.
                r.Goggles?.Set(false);
                //  Kept until they have flipped up and hidden, then dropped.
                if (r.Goggles == null || r.Goggles.Hidden)
                {
                    r.Goggles?.Destroy();
                    // Keys are gathered and removed after the loop, because a Dictionary cannot be
                    // changed while it is enumerated.
                    _gone.Add(kv.Key);
                }
                continue;
            }

            // Looking up the rig is throttled to every 0.5 s; the flip itself runs in
            // NightGoggles.Tick each frame.
            if (Time.unscaledTime < r.NextCheck) continue;
            r.NextCheck = Time.unscaledTime + CheckEvery;

            RigManager rig = NightVisionMod.FusionRig(kv.Key);
            if (rig == null || rig.avatar == null) continue;

            //  A new avatar means new bones, so the unit is rebuilt on it.
            if (r.Goggles?.Root == null || r.Avatar != rig.avatar)
            {
                r.Goggles?.Destroy();
                r.Goggles = NightGoggles.WearOnPlayer(rig);
                r.Avatar = rig.avatar;
            }
            r.Goggles?.Set(true);
        }

        foreach (byte id in _gone) _all.Remove(id);
    }

    internal static void Clear()
    {
        foreach (Remote r in _all.Values) r.Goggles?.Destroy();
        _all.Clear();
    }
}
