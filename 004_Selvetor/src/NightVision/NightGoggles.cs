using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace NightVision
{
    /// <summary>
    /// The NV goggles you wear: image-intensifier pods on a hinged mount, built from
    /// procedural primitives with a procedurally made wear texture. The player's own
    /// rig and remote avatars both get a copy on the head; the hatches flip down over
    /// the eyes or up out of sight as one piece.
    /// </summary>
    internal class NightGoggles
    {
        const string Name = "IxvaVel_NightVision_Goggles";

        /// <summary>Where the flip hinge sits, for every model: above and just
        /// forward of the eyes.</summary>
        const float HingeY = 0.058f, HingeZ = 0.03f;

        /// <summary>Flip travel in degrees, and its speed in degrees per second.</summary>
        const float UpAngle = 115f, FlipSpeed = 420f;

        static readonly List<NightGoggles> All = [];

        static Material _bodyMat, _rubberMat, _glassMat, _lensMat;
        static Texture2D _wear;

        internal GameObject Root;

        /// <summary>Which body this wears, to give back to the player who takes it off.</summary>
        internal GoggleModel Model;
        Transform _hinge;
        /// <summary>
        /// Matches the hinge's starting rotation set in Make.
        /// </summary>
        float _angle = UpAngle;
        bool _down;

        /// <summary>True once the goggles park with the hatches up.</summary>
        internal bool Hidden => Root == null || !Root.activeSelf;

        /// <summary>True: hatches down and in front of the eyes. False: hatches up
        /// and put away.</summary>
        internal void Set(bool down)
        {
            _down = down;

            // Only the downward flip reactivates the root. Flipping up leaves it active so the
            // hatches can swing up, and Tick deactivates it once they arrive.
            if (down && Root != null && !Root.activeSelf)
                Root.SetActive(true);
        }

        internal void Destroy()
        {
            // Object.Destroy takes effect later in the frame. Nulling Root makes Hidden true at
            // once and lets Tick drop the entry.
            if (Root != null) Object.Destroy(Root);

            Root = null;

            All.Remove(this);
        }

        // ----- lifecycle ------------------------------------------------------

        /// <summary>One pass over every live instance, every frame: eased hatch
        /// travel, then whole-part parking once the hatches are up.</summary>
        internal static void Tick(float dt)
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (var i = All.Count - 1; i >= 0; i--)
            {
                var g = All[i];

                // Unity's overloaded null check also catches a root destroyed along with its
                // parent, so those entries drop out here.
                if (g.Root == null) { All.RemoveAt(i); continue; }

                var goal = g._down ? 0f : UpAngle;

                // Exact comparison works here because MoveTowards returns the goal itself once the
                // remaining gap is within one step.
                if (g._angle == goal)
                {
                    // Once the hatches are up, the whole assembly stops rendering.
                    if (!g._down && g.Root.activeSelf) g.Root.SetActive(false);

                    continue;
                }

                // At 420 degrees per second the full 115-degree travel takes about 0.27 s. A zero
                // dt leaves the angle where it is.
                g._angle = Mathf.MoveTowards(g._angle, goal, FlipSpeed * dt);

                // The angle is applied as a negative rotation about X, so 0 puts the hatches down
                // over the eyes and UpAngle swings them up.
                g._hinge.localRotation = Quaternion.Euler(-g._angle, 0f, 0f);
            }
        }

        /// <summary>Worn by the rig's player: on the avatar's head bone, facing where
        /// the physics rig's head faces; without a head bone, on the physics rig's
        /// head itself.</summary>
        internal static NightGoggles WearOnPlayer(RigManager rig, GoggleModel model)
        {
            var avatar = rig != null ? rig.avatar : null;

            var rigHead = rig != null && rig.physicsRig != null ? rig.physicsRig.m_head : null;

            // Returns null without an avatar, even when the rig head exists.
            if (avatar == null) return null;

            var a = avatar.animator;
            var head = a != null && a.isHuman ? a.GetBoneTransform(HumanBodyBones.Head) : null;

            if (head != null)
                return Wear(avatar, a, head, rigHead != null ? rigHead.rotation : GuessFace(a, head), model);

            // No humanoid head bone: fall back to the rig's head.
            if (rigHead == null) return null;

            var scale = Size(avatar);

            // This path uses layer 0 and a fixed offset: at scale 1, 5 cm up and 5 cm forward of
            // the rig head.
            return Make(rigHead,
                rigHead.position + (rigHead.up * (0.05f * scale)) + (rigHead.forward * (0.05f * scale)),
                rigHead.rotation, scale, 0, model);
        }

        /// <summary>Worn by a remote avatar: <paramref name="faceInHead"/> is the face
        /// rotation relative to the head bone, when known.</summary>
        internal static NightGoggles WearOnClone(Avatar avatar, Quaternion? faceInHead, GoggleModel model)
        {
            var a = avatar != null ? avatar.animator : null;
            var head = a != null && a.isHuman ? a.GetBoneTransform(HumanBodyBones.Head) : null;

            if (head == null) return null;

            // faceInHead is head-relative, so it is composed with the head's current world
            // rotation.
            return Wear(avatar, a, head, faceInHead is { } aligned
                ? head.rotation * aligned : GuessFace(a, head), model);
        }

        static NightGoggles Wear(Avatar avatar, Animator anim, Transform head, Quaternion face, GoggleModel model)
        {
            var scale = Size(avatar);
            var body = avatar.GetComponentInChildren<SkinnedMeshRenderer>();

            // The goggles take the layer of the avatar's first skinned mesh, or else the head
            // bone's, so layer-based culling treats them like that body.
            return Make(head, Eyes(anim, head, face, scale), face, scale,
                body != null ? body.gameObject.layer : head.gameObject.layer, model);
        }

        /// <summary>How big the wearer is, relative to a 1.76 m avatar, clamped.</summary>
        static float Size(Avatar avatar)
        {
            var height = avatar.height;

            // Example: a 1.50 m avatar gives 0.85, and an 8 m one clamps to 4. Heights of 0.3 or
            // less count as 1, and heights from 0.3 to about 0.53 m hit the 0.3 floor.
            return Mathf.Clamp(height > 0.3f ? height / 1.76f : 1f, 0.3f, 4f);
        }

        /// <summary>Where the eyes are: midway between the eye bones when they sit
        /// near the head, otherwise a fixed offset up and forward from the head.</summary>
        static Vector3 Eyes(Animator anim, Transform head, Quaternion face, float s)
        {
            var left = anim.GetBoneTransform(HumanBodyBones.LeftEye);
            var right = anim.GetBoneTransform(HumanBodyBones.RightEye);

            if (left != null && right != null)
            {
                // The eye midpoint is used only within 0.3 × scale of the head bone. Otherwise the
                // point 0.085 × scale up and forward in face space is used.
                var center = (left.position + right.position) * 0.5f;

                // Only trusted within reach of the head bone.
                if (Vector3.Distance(center, head.position) < 0.3f * s)
                    return center;
            }

            return head.position + face * new Vector3(0f, 0.085f * s, 0.085f * s);
        }

        /// <summary>A face direction from anatomy when no camera view is available:
        /// the eye-to-eye (or shoulder-to-shoulder) line crossed with the neck-to-head
        /// line gives forward, and the neck-to-head line is up.</summary>
        static Quaternion GuessFace(Animator anim, Transform head)
        {
            var left = anim.GetBoneTransform(HumanBodyBones.LeftEye) ??
                       anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            var right = anim.GetBoneTransform(HumanBodyBones.RightEye) ??
                        anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
            var neck = anim.GetBoneTransform(HumanBodyBones.Neck);

            // Upper arms stand in for missing eye bones. Without a neck there is no up line, so
            // the head's own rotation is used.
            if (left == null || right == null || neck == null) return head.rotation;

            var width = right.position - left.position;
            var up = head.position - neck.position;
            var normal = Vector3.Cross(width, up);

            // With Unity's left-handed cross product, a left-to-right width crossed with
            // neck-to-head up points forward. A near-zero normal, from parallel or coincident
            // bones, falls back to the head's rotation instead of reaching LookRotation.
            return normal.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(normal, up) : head.rotation;
        }

        static NightGoggles Make(Transform parent, Vector3 at, Quaternion face, float scale, int layer, GoggleModel model)
        {
            if (!Ensure(model)) return null;

            // The model value indexes the three-slot mesh caches, so it must be 0, 1 or 2.
            var i = (int)model;

            var root = new GameObject(Name);
            root.layer = layer;

            root.transform.SetPositionAndRotation(at, face);
            root.transform.localScale = Vector3.one * scale;
            // Pose and scale are set in world space first and kept through SetParent, so the
            // goggles end up at the wearer-relative size whatever the parent's own scale is.
            root.transform.SetParent(parent, true);

            var hinge = new GameObject(Name + "_Hinge");
            hinge.layer = layer;

            hinge.transform.SetParent(root.transform, false);
            // Meshes are authored around the eye point at (0, -HingeY, -HingeZ) from the hinge.
            // With the hinge at (0, 0.058, 0.03), that eye point lands on the root's origin, which
            // Make places at the eyes.
            hinge.transform.localPosition = new Vector3(0f, HingeY, HingeZ);
            // Starts at -UpAngle to match the initial _angle, so the first Tick sees no travel.
            hinge.transform.localRotation = Quaternion.Euler(-UpAngle, 0f, 0f);

            Part(hinge.transform, _bodyMesh[i], _bodyMat, layer);
            Part(hinge.transform, _rubberMesh[i], _rubberMat, layer);
            Part(hinge.transform, _glassMesh[i], _glassMat, layer);
            Part(hinge.transform, _glowMesh[i], _lensMat, layer);

            // A new pair starts with _angle at UpAngle and _down false, so the first Tick finds it
            // at its goal and parks it inactive. Nothing shows until Set(true).
            var g = new NightGoggles { Root = root, _hinge = hinge.transform, Model = model };
            All.Add(g);

            return g;
        }

        static void Part(Transform parent, Mesh mesh, Material mat, int layer)
        {
            var part = new GameObject(Name + "_Part");
            part.layer = layer;
            part.transform.SetParent(parent, false);

            part.AddComponent<MeshFilter>().sharedMesh = mesh;

            var r = part.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        static bool Ensure(GoggleModel model)
        {
            // Materials are shared by every model.
            if (_bodyMat == null)
            {
                var shader = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ??
                             Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("UI/Default");

                // Without any of these shaders Ensure fails and Make returns null, so both wear
                // methods can return null here.
                if (shader == null) return false;

                // DontUnloadUnusedAsset keeps the cached materials alive through unused-asset
                // unloads, because the static fields hold the only references.
                _bodyMat = new Material(shader) { name = Name, hideFlags = HideFlags.DontUnloadUnusedAsset };

                // The wear texture must exist before the first Paint, or the materials get no base
                // map.
                _wear = WearTexture();

                Paint(_bodyMat, new Color(0.085f, 0.09f, 0.075f), 0.45f, 0.42f);

                _rubberMat = new Material(shader) { name = Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                Paint(_rubberMat, new Color(0.020f, 0.020f, 0.020f), 0f, 0.12f);

                _glassMat = new Material(shader) { name = Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                Paint(_glassMat, new Color(0.012f, 0.030f, 0.030f), 0.75f, 0.97f);
            }

            // Unlit green for the eyepiece glow.
            if (_lensMat == null)
            {
                var unlit = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ??
                            Shader.Find("Universal Render Pipeline/Unlit");

                if (unlit == null) return false;

                _lensMat = new Material(unlit) { name = Name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                // This queue is above the Transparent queue of 3000, so the glow draws after
                // default transparent geometry.
                _lensMat.renderQueue = 3060;

                var green = new Color(0.25f, 1f, 0.40f, 1f);

                if (_lensMat.HasProperty("_Color")) _lensMat.SetColor("_Color", green);
                if (_lensMat.HasProperty("_BaseColor")) _lensMat.SetColor("_BaseColor", green);
            }

            var i = (int)model;

            // Meshes are built once per model and reused. Materials are shared across all three
            // models.
            if (_bodyMesh[i] != null && _rubberMesh[i] != null && _glassMesh[i] != null && _glowMesh[i] != null)
                return true;

            // Everything authored around the eye point (y = -HingeY, z = -HingeZ from the hinge).

            var at = new Vector3(0f, -HingeY, -HingeZ);

            var b = new Builder();
            var r = new Builder();
            var g = new Builder();
            var l = new Builder();

            // Any value other than Single or Quad builds the dual model.
            if (model == GoggleModel.Single) BuildSingle(at, b, r, g, l);
            else if (model == GoggleModel.Quad) BuildQuad(at, b, r, g, l);
            else BuildDual(at, b, r, g, l);

            // Hinge block at the pivot, with the pin along X.
            b.Block(at + new Vector3(0f, HingeY, HingeZ), new Vector3(0.044f, 0.020f, 0.028f), 0.005f);

            var pivot = at + new Vector3(0.027f, HingeY, HingeZ);
            b.Tilt(pivot, AlongX);
            // AlongX turns the +Z profile toward -X, so the pin starting at x = 0.027 runs 0.054
            // to x = -0.027, centred on the hinge. The zero-radius pairs close both ends.
            b.Lathe(pivot, 10, 0f, 0f, 0f, 0.0055f, 0.054f, 0.0055f, 0.054f, 0f);
            b.Straight();

            r.Block(at + new Vector3(0f, 0.07f, HingeZ), new Vector3(0.016f, 0.006f, 0.014f), 0.002f);

            // The builders are discarded after this, and the meshes stay in the static caches.
            _bodyMesh[i] = b.Mesh(Name + "_Body");
            _rubberMesh[i] = r.Mesh(Name + "_Rubber");
            _glassMesh[i] = g.Mesh(Name + "_Glass");
            _glowMesh[i] = l.Mesh(Name + "_Glow");

            return true;
        }

        /// <summary>Sets tint, metallic and smoothness where the shader has them,
        /// plus the wear texture as base map.</summary>
        static void Paint(Material mat, Color c, float metallic, float smoothness)
        {
            // Both color names are set so that URP shaders and the built-in fallback both pick up
            // the tint.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);

            // A light grey base map, tinted by the material's own color.
            if (_wear != null && mat.HasProperty("_BaseMap"))
                mat.SetTexture("_BaseMap", _wear);
        }

        /// <summary>Per-texel noise in light greys that the body tint darkens
        /// multiplicatively.</summary>
        static Texture2D WearTexture()
        {
            // A fixed seed gives the same texture on every run.
            var rng = new System.Random(3307);
            var dirt = new Color32[64 * 64];

            for (var i = 0; i < dirt.Length; i++)
            {
                var n = rng.NextDouble();
                // Squaring n leans toward the dark end: n = 0.5 gives 205 + 12.5 = 217. Values
                // stay within 205 to 254.
                var v = (byte)(205 + (50 * n * n));

                dirt[i] = new Color32(v, v, v, 255);
            }

            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };

            tex.SetPixels32(dirt);
            // Updates the mipmaps and drops the CPU copy, so the pixels cannot be read or
            // rewritten afterwards.
            tex.Apply(true, true);

            return tex;
        }

        // ----- models ---------------------------------------------------------

        // r = eyepiece radius, front = objective face z.
        static void Pod(Vector3 c, float r, float front, int seg, Builder body, Builder rubber, Builder glass, Builder glow)
        {
            Eyepiece(c, r, seg, body, rubber, glow);
            // The objective's back at z = 0.043 meets the end of the eyepiece's ridged ring, so
            // the pod has no gap.
            Objective(c, 0.043f, front, r, seg, body, rubber, glass);
        }

        /// <summary>Eyepiece: the green glow disc, the rubber eyecup and a ridged ring.</summary>
        static void Eyepiece(Vector3 c, float r, int seg, Builder body, Builder rubber, Builder glow)
        {
            // A flat step with a growing radius gets a -Z normal from Lathe, so this glow disc
            // faces the wearer's eye. The rubber profile starts on its rim.
            glow.Lathe(c, seg, 0.024f, 0f, 0.024f, r * 0.72f);
            rubber.Lathe(c, seg,
                0.024f, r * 0.72f,
                0.012f, r * 0.96f,
                0.011f, r * 1.08f,
                0.016f, r * 1.17f,
                0.030f, r * 0.98f,
                0.034f, r * 0.92f);
            body.Ridged(c, 0.034f, 0.043f, r * 1.08f, r, seg);
        }

        /// <summary>The objective from the eye side out: barrel, ridged focus ring,
        /// flared collar, rubber lens cup and the glass.</summary>
        static void Objective(Vector3 c, float back, float front, float r, int seg,
            Builder body, Builder rubber, Builder glass)
        {
            body.Lathe(c, seg,
                back, r * 0.90f,
                back + 0.002f, r * 0.97f,
                front - 0.046f, r * 0.97f,
                front - 0.044f, r);
            body.Ridged(c, front - 0.044f, front - 0.031f, r * 1.16f, r * 1.07f, seg);
            body.Lathe(c, seg,
                front - 0.031f, r * 1.02f,
                front - 0.028f, r * 1.08f,
                front - 0.009f, r * 1.13f,
                front - 0.006f, r * 1.18f);
            rubber.Lathe(c, seg,
                front - 0.006f, r * 1.18f,
                front, r * 1.18f,
                front + 0.0008f, r * 1.13f,
                front + 0.0008f, r * 1.03f,
                front - 0.007f, r * 0.97f);
            // Starts on the rubber cup's last pair and domes to a point on the axis.
            glass.Lathe(c, seg,
                front - 0.007f, r * 0.97f,
                front - 0.0048f, r * 0.720f,
                front - 0.0038f, r * 0.360f,
                front - 0.0034f, 0f);
        }

        /// <summary>IR emitter: a small stepped housing with a glass tip.</summary>
        static void Emitter(Vector3 c, Builder body, Builder glass)
        {
            body.Lathe(c, 8,
                0f, 0f,
                0f, 0.0058f,
                0.009f, 0.0058f,
                0.0098f, 0.0050f,
                0.0098f, 0.0036f);
            glass.Lathe(c, 8,
                0.0098f, 0.0036f,
                0.0104f, 0f);
        }

        /// <summary>One ridged thumb wheel, axle along Y.</summary>
        static void Knob(Vector3 c, Builder rubber)
        {
            // AlongY maps +Z to +Y, so the wheel stands 0.008 up from c.
            rubber.Tilt(c, AlongY);
            rubber.Ridged(c, 0f, 0.008f, 0.0078f, 0.0068f, 10);
            rubber.Straight();
        }

        /// <summary>Battery can with rounded-off ends and a ridged rubber ring
        /// (barrel along X, starting at rightEnd).</summary>
        static void Battery(Vector3 rightEnd, float length, float r, Builder body, Builder rubber)
        {
            // AlongX maps +Z to -X, so the can runs leftward from rightEnd by length.
            body.Tilt(rightEnd, AlongX);
            body.Lathe(rightEnd, 12,
                0f, r * 0.9f,
                0.001f, r,
                length - 0.001f, r,
                length, r * 0.9f,
                length, 0f);
            body.Straight();

            rubber.Tilt(rightEnd, AlongX);
            // After the turn, the ring's z range of -0.007 to 0 lands just outside the right end,
            // on the +X side.
            rubber.Ridged(rightEnd, -0.007f, 0f, r * 1.14f, r * 1.04f, 10);
            rubber.Straight();
        }

        /// <summary>Single: one pod over the right eye on a housing, with battery,
        /// thumb wheel, emitter and the mount arm.</summary>
        static void BuildSingle(Vector3 at, Builder body, Builder rubber, Builder glass, Builder glow)
        {
            var c = at + new Vector3(0.032f, 0f, 0f);

            Pod(c, 0.0225f, 0.130f, 16, body, rubber, glass, glow);

            // Housing around the pod.
            body.Block(c + new Vector3(0f, 0.002f, 0.064f), new Vector3(0.054f, 0.050f, 0.058f), 0.008f);

            Battery(c + new Vector3(0.022f, 0.036f, 0.068f), 0.044f, 0.0098f, body, rubber);

            Knob(c + new Vector3(-0.018f, 0.027f, 0.046f), rubber);

            Emitter(c + new Vector3(0.018f, 0.019f, 0.092f), body, glass);

            // Mount arm up to the hinge.
            body.Block(at + new Vector3(0.012f, 0.036f, 0.046f), new Vector3(0.046f, 0.011f, 0.022f), 0.003f);
            body.Block(at + new Vector3(0f, 0.046f, 0.036f), new Vector3(0.022f, 0.032f, 0.018f), 0.004f);
        }

        /// <summary>Dual: two pods with their housings, a bridge between them,
        /// battery, thumb wheel, emitter and the mount arm.</summary>
        static void BuildDual(Vector3 at, Builder body, Builder rubber, Builder glass, Builder glow)
        {
            for (int s = -1; s <= 1; s += 2)
            {
                var c = at + new Vector3(s * 0.032f, 0f, 0f);

                Pod(c, 0.0195f, 0.124f, 14, body, rubber, glass, glow);

                // Housing around the pod, and its arm in toward the bridge.
                body.Block(c + new Vector3(0f, 0.002f, 0.060f), new Vector3(0.040f, 0.042f, 0.034f), 0.008f);
                body.Block(c + new Vector3(-s * 0.032f * 0.3f, 0.021f, 0.058f),
                    new Vector3(0.03f, 0.012f, 0.024f), 0.003f);
            }

            // Bridge between the pods.
            body.Block(at + new Vector3(0f, 0.031f, 0.058f), new Vector3(0.050f, 0.019f, 0.040f), 0.006f);

            Battery(at + new Vector3(0.024f, 0.048f, 0.058f), 0.048f, 0.0092f, body, rubber);

            Knob(at + new Vector3(-0.015f, 0.040f, 0.074f), rubber);

            Emitter(at + new Vector3(0f, 0.029f, 0.078f), body, glass);

            // Mount arm up to the hinge.
            body.Block(at + new Vector3(0f, 0.049f, 0.036f), new Vector3(0.022f, 0.028f, 0.018f), 0.004f);
        }

        /// <summary>Quad: one wide housing, two eyepieces, four objectives (the
        /// outer pair angled out 30 degrees), two thumb wheels, emitter, a rubber
        /// strut and the mount arm.</summary>
        static void BuildQuad(Vector3 at, Builder body, Builder rubber, Builder glass, Builder glow)
        {
            body.Block(at + new Vector3(0f, 0.002f, 0.062f), new Vector3(0.138f, 0.046f, 0.050f), 0.009f);

            for (var k = -1; k <= 1; k += 2)
                Eyepiece(at + new Vector3(k * 0.032f, 0f, 0f), 0.019f, 12, body, rubber, glow);

            for (var k = -1; k <= 1; k += 2)
            {
                Objective(at + new Vector3(k * 0.0205f, 0f, 0f), 0.082f,
                    0.128f, 0.0162f, 12, body, rubber, glass);

                var pivot = at + new Vector3(k * 0.058f, 0f, 0.075f);
                // A positive angle about Y turns +Z toward +X. So k = 1 angles the right objective
                // right and k = -1 angles the left one left, and both turn outward.
                var tilt = Quaternion.AngleAxis(k * 30f, Vector3.up);

                // Outer objective, turned outward about its own pivot.
                body.Tilt(pivot, tilt);
                rubber.Tilt(pivot, tilt);
                glass.Tilt(pivot, tilt);
                // The outer objectives sit at x = ±0.058, outside the inner pair at ±0.0205. They
                // pivot just behind their back end, at z = 0.075.
                Objective(at + new Vector3(k * 0.058f, 0f, 0f), 0.076f,
                    0.124f, 0.0162f, 12, body, rubber, glass);
                body.Straight();
                rubber.Straight();
                glass.Straight();
            }

            Knob(at + new Vector3(0.048f, 0.025f, 0.060f), rubber);
            Knob(at + new Vector3(-0.048f, 0.025f, 0.060f), rubber);

            Emitter(at + new Vector3(0f, 0.016f, 0.087f), body, glass);

            var standoff = at + new Vector3(0.03f, 0.025f, 0.050f);

            // A negative rotation about X tilts the +Z strut upward by 65 degrees. Its two-pair
            // profile leaves both ends open.
            rubber.Tilt(standoff, Quaternion.AngleAxis(-65f, Vector3.right));
            rubber.Lathe(standoff, 6,
                0f, 0.0034f,
                0.05f, 0.0034f);
            rubber.Straight();

            body.Block(at + new Vector3(0f, 0.042f, 0.040f), new Vector3(0.034f, 0.034f, 0.022f), 0.005f);
        }

        // ----- mesh building --------------------------------------------------

        static readonly Mesh[] _bodyMesh = new Mesh[3];
        static readonly Mesh[] _rubberMesh = new Mesh[3];
        static readonly Mesh[] _glassMesh = new Mesh[3];

        // Axle orientations for the primitives: the builder only draws barrels along Z.
        static readonly Quaternion AlongX = Quaternion.AngleAxis(-90f, Vector3.up);
        static readonly Quaternion AlongY = Quaternion.AngleAxis(-90f, Vector3.right);

        static readonly Mesh[] _glowMesh = new Mesh[3];

        /// <summary>Turned parts plus flat boxes into one indexed mesh, every face with
        /// its outward normal and wound to match it.</summary>
        class Builder
        {
            /// <summary>
            /// Every face adds its own vertices, so normals are never averaged across edges.
            /// </summary>
            readonly List<Vector3> _v = [];
            readonly List<Vector3> _n = [];
            readonly List<int> _t = [];

            /// <summary>Rotate subsequent vertices about <paramref name="pivot"/> until
            /// Straight. Per-builder, so a tilted part in one builder never drags the
            /// others with it.</summary>
            Quaternion _tilt = Quaternion.identity;
            Vector3 _pivot;

            internal void Tilt(Vector3 pivot, Quaternion rotation)
            {
                // Straight resets only the rotation. The pivot stays, but it has no effect under
                // identity.
                _pivot = pivot;
                _tilt = rotation;
            }

            internal void Straight()
            {
                _tilt = Quaternion.identity;
            }

            Vector3 Turned(Vector3 p) => _pivot + (_tilt * (p - _pivot));

            /// <summary>A stepped zr profile lofted around +Z about <paramref name="c"/>.</summary>
            internal void Lathe(Vector3 c, int seg, params float[] zr)
            {
                // Reads (z, r) pairs. A step needs at least two pairs, and an odd trailing value
                // is ignored.
                for (var k = 0; k + 3 < zr.Length; k += 2)
                {
                    var z0 = zr[k];
                    var r0 = zr[k + 1];
                    var z1 = zr[k + 2];
                    var r1 = zr[k + 3];
                    var dz = z1 - z0;
                    var dr = r1 - r0;
                    var len = Mathf.Sqrt((dz * dz) + (dr * dr));

                    if (len < 1e-6f) continue; // a degenerate step

                    for (var j = 0; j < seg; j++)
                    {
                        var ni = Round(j, seg);
                        var nj = Round(j + 1, seg);

                        // The normal is perpendicular to the profile step. A constant radius (dr =
                        // 0) gives the radial direction; a flat step (dz = 0) gives -Z when the
                        // radius grows and +Z when it shrinks.
                        var na = (ni * dz - Vector3.forward * dr) / len;
                        var nb = (nj * dz - Vector3.forward * dr) / len;

                        Quad(c + ni * r0 + Vector3.forward * z0,
                             c + nj * r0 + Vector3.forward * z0,
                             c + nj * r1 + Vector3.forward * z1,
                             c + ni * r1 + Vector3.forward * z1,
                             na, nb, nb, na);
                    }
                }
            }

            static readonly Vector3[] Axes = [Vector3.right, Vector3.up, Vector3.forward];

            /// <summary>
            /// Picks the component of half along the axis, with the axis's sign. For example,
            /// -Vector3.up with half (a, b, c) gives (0, -b, 0).
            /// </summary>
            Vector3 On(Vector3 axis, Vector3 half) =>
                axis * Vector3.Dot(new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)), half);

            /// <summary>A bevelled box: each face is shrunk by <paramref name="bevel"/>
            /// along the other two axes, a flat belt joins each face to its neighbours,
            /// and one triangle closes each corner.</summary>
            internal void Block(Vector3 c, Vector3 size, float bevel)
            {
                var half = size * 0.5f;
                // A bevel above half of any dimension makes shrunk negative along that axis.
                var shrunk = half - (Vector3.one * bevel);

                for (var d = 0; d < 3; d++)
                {
                    // Varying axes are the two cyclically after d.
                    var t = Axes[(d + 1) % 3];
                    // Each face builds belts only toward the next axis in cyclic order, so each of
                    // the twelve edges gets exactly one belt.
                    var v = Axes[(d + 2) % 3];

                    var st = On(t, shrunk);
                    var sv = On(v, shrunk);

                    for (var m = 0; m < 2; m++)
                    {
                        var n = Axes[d] * (m == 0 ? -1f : 1f);
                        var f = c + On(n, half);

                        Quad(f - st - sv, f + st - sv, f + st + sv, f - st + sv, n, n, n, n);

                        for (var mt = 0; mt < 2; mt++)
                        {
                            var tt = t * (mt == 0 ? -1f : 1f);
                            var belt = c + On(n, half) + On(tt, shrunk);
                            var cap = c + On(n, shrunk) + On(tt, half);

                            // Normals blend from the face normal to the neighbouring axis, so the
                            // belt shades as a rounded edge.
                            Quad(belt - sv, belt + sv, cap + sv, cap - sv, n, n, tt, tt);

                            for (var mv = 0; mv < 2; mv++)
                            {
                                var vb = v * (mv == 0 ? -1f : 1f);

                                // Corners are closed only from the X faces: 2 × 2 × 2 gives 8
                                // triangles, one per corner.
                                if (d != 0) continue;

                                Tri(c + On(n, half) + On(tt, shrunk) + On(vb, shrunk),
                                    c + On(n, shrunk) + On(tt, half) + On(vb, shrunk),
                                    c + On(n, shrunk) + On(tt, shrunk) + On(vb, half),
                                    (n + tt + vb).normalized);
                            }
                        }
                    }
                }
            }

            /// <summary>A ridged ring along Z: alternating radii around the rim, with
            /// both ends capped.</summary>
            internal void Ridged(Vector3 c, float z0, float z1, float r0, float r1, int seg)
            {
                var steps = seg * 2;

                for (var i = 0; i < steps; i++)
                {
                    // Radii alternate every half segment: seg = 10 gives 20 rim steps, ten high
                    // and ten low.
                    var a = i % 2 == 0 ? r0 : r1;
                    var b = (i + 1) % 2 == 0 ? r0 : r1;
                    var ni = Round(i, steps);
                    var nj = Round(i + 1, steps);

                    var a0 = c + ni * a + Vector3.forward * z0;
                    var b0 = c + nj * b + Vector3.forward * z0;
                    var b1 = c + nj * b + Vector3.forward * z1;
                    var a1 = c + ni * a + Vector3.forward * z1;

                    // Rim normals are radial rather than the facet's own, so the ridges shade
                    // softly.
                    Quad(a0, b0, b1, a1, ni, nj, nj, ni);
                    Tri(c + Vector3.forward * z1, a1, b1, Vector3.forward);
                    Tri(c + Vector3.forward * z0, a0, b0, Vector3.back);
                }
            }

            /// <summary>An axis-aligned box of six flat faces.</summary>
            internal void Box(Vector3 c, Vector3 size)
            {
                var h = size * 0.5f;

                Face(c, new Vector3(h.x, 0f, 0f), new Vector3(0f, h.y, 0f), new Vector3(0f, 0f, h.z));
                Face(c, new Vector3(-h.x, 0f, 0f), new Vector3(0f, h.y, 0f), new Vector3(0f, 0f, h.z));
                Face(c, new Vector3(0f, h.y, 0f), new Vector3(h.x, 0f, 0f), new Vector3(0f, 0f, h.z));
                Face(c, new Vector3(0f, -h.y, 0f), new Vector3(h.x, 0f, 0f), new Vector3(0f, 0f, h.z));
                Face(c, new Vector3(0f, 0f, h.z), new Vector3(h.x, 0f, 0f), new Vector3(0f, h.y, 0f));
                Face(c, new Vector3(0f, 0f, -h.z), new Vector3(h.x, 0f, 0f), new Vector3(0f, h.y, 0f));
            }

            void Face(Vector3 c, Vector3 n, Vector3 a, Vector3 b)
            {
                var f = c + n;
                var dir = n.normalized;

                Quad(f - a - b, f + a - b, f + a + b, f - a + b, dir, dir, dir, dir);
            }

            /// <summary>Straight tube along Z with both ends capped.</summary>
            internal void Tube(Vector3 c, float z0, float z1, float r0, float r1, int seg)
            {
                for (var i = 0; i < seg; i++)
                {
                    var ni = Round(i, seg);
                    var nj = Round(i + 1, seg);

                    var a0 = c + ni * r0 + Vector3.forward * z0;
                    var b0 = c + nj * r0 + Vector3.forward * z0;
                    var b1 = c + nj * r1 + Vector3.forward * z1;
                    var a1 = c + ni * r1 + Vector3.forward * z1;

                    Quad(a0, b0, b1, a1, ni, nj, nj, ni);
                    Tri(c + Vector3.forward * z1, a1, b1, Vector3.forward);
                    Tri(c + Vector3.forward * z0, a0, b0, Vector3.back);
                }
            }

            /// <summary>Flat disc facing +Z.</summary>
            internal void Disc(Vector3 c, float r, int seg)
            {
                for (var i = 0; i < seg; i++)
                    Tri(c, c + Round(i, seg) * r, c + Round(i + 1, seg) * r, Vector3.forward);
            }

            /// <summary>
            /// i = seg gives 2π, which lands on the i = 0 point and closes the ring.
            /// </summary>
            static Vector3 Round(int i, int seg)
            {
                var a = i * (Mathf.PI * 2f) / seg;

                return new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            }

            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd)
            {
                a = Turned(a);
                b = Turned(b);
                c = Turned(c);
                d = Turned(d);

                na = _tilt * na;
                nb = _tilt * nb;
                nc = _tilt * nc;
                nd = _tilt * nd;

                var i = _v.Count;

                _v.Add(a);
                _v.Add(b);
                _v.Add(c);
                _v.Add(d);
                _n.Add(na);
                _n.Add(nb);
                _n.Add(nc);
                _n.Add(nd);

                // Wind the face to agree with its normals.
                if (Vector3.Dot(
                        Vector3.Cross(b - a, c - a) + Vector3.Cross(c - a, d - a),
                        na + nc) >= 0f)
                {
                    _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
                    _t.Add(i); _t.Add(i + 2); _t.Add(i + 3);
                }
                else
                {
                    _t.Add(i); _t.Add(i + 2); _t.Add(i + 1);
                    _t.Add(i); _t.Add(i + 3); _t.Add(i + 2);
                }
            }

            void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 n)
            {
                a = Turned(a);
                b = Turned(b);
                c = Turned(c);
                n = _tilt * n;

                var i = _v.Count;

                _v.Add(a);
                _v.Add(b);
                _v.Add(c);
                _n.Add(n);
                _n.Add(n);
                _n.Add(n);

                if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0f)
                {
                    _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
                }
                else
                {
                    _t.Add(i); _t.Add(i + 2); _t.Add(i + 1);
                }
            }

            internal Mesh Mesh(string name)
            {
                // The initializer sets vertices before triangles, because triangles must reference
                // existing vertices. The mesh keeps Unity's default 16-bit index format, so each
                // builder must stay under 65,536 vertices.
                var m = new Mesh
                {
                    name = name,
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                    vertices = _v.ToArray(),
                    normals = _n.ToArray(),
                    triangles = _t.ToArray()
                };

                // A position-based projection so the wear texture behaves like one
                // surface across the whole model.
                var uv = new Vector2[_v.Count];

                for (var i = 0; i < uv.Length; i++)
                {
                    // At a scale of 22, the texture repeats about every 4.5 cm. The z terms keep
                    // surfaces facing along X or Y from collapsing onto a single texture line.
                    uv[i] = new Vector2(_v[i].x + _v[i].z, _v[i].y + (_v[i].z * 0.7f)) * 22f;
                }

                m.uv = uv;

                m.RecalculateBounds();

                return m;
            }
        }
    }
}
