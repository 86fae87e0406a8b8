// Stand-in for the game (the start): the player's rig as a level loads it, and the tracked poses that move it.
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.XR;

namespace Host
{
    internal static partial class World
    {
        const float EyeHeight = 1.64f, WalkSpeed = 3f, CrouchRate = 2f, CrouchDepth = 0.6f;
        // The game's layers: the player's body, loose items, NPC bodies.
        const int PlayerLayer = 8, DynamicLayer = 10, EnemyLayer = 12;

        // The local player's rig, standing at the point: it becomes BoneLib's rig, its headset the main camera,
        // and the XR devices report its head and hands.
        internal static RigManager BuildPlayer(Vector3 feet)
        {
            var rm = BuildRig(feet);
            Player.RigManager = rm;
            _crouchDrop = 0f;
            Camera.Main = rm.ControllerRig.headset.GetComponent<Camera>();
            var c = rm.ControllerRig;
            InputDevices.SetPose(XRNode.Head, c.headset.position, c.headset.rotation);
            InputDevices.SetPose(XRNode.LeftHand, c.leftController.transform.position, c.leftController.transform.rotation);
            InputDevices.SetPose(XRNode.RightHand, c.rightController.transform.position, c.rightController.transform.rotation);
            return rm;
        }

        // A rig with all its parts, as a player's (the local one or another's) is loaded.
        internal static RigManager BuildRig(Vector3 feet)
        {
            var root = new GameObject("[RigManager (Blank)]");
            root.transform.position = feet;
            var rm = root.AddComponent<RigManager>();
            root.AddComponent<SLZ_Body>();

            var ctrl = Part<OpenControllerRig>(root.transform, "ControllerRig", Vector3.zero);
            ctrl.vrRoot = ctrl.transform;
            ctrl.headset = ctrl.m_head = Child(ctrl.transform, "Headset", new Vector3(0f, EyeHeight, 0f));
            ctrl.headset.gameObject.AddComponent<Camera>();
            ctrl.leftController = Controller(ctrl.transform, XRNode.LeftHand, -1f);
            ctrl.rightController = Controller(ctrl.transform, XRNode.RightHand, 1f);

            var phys = Part<PhysicsRig>(root.transform, "PhysicsRig", Vector3.zero);
            phys.m_head = Body(phys.transform, "Head", new Vector3(0f, EyeHeight, 0f), 0.1f, 0f);
            phys.m_chest = Body(phys.transform, "Chest", new Vector3(0f, 1.25f, 0f), 0.16f, 0.45f);
            phys.m_pelvis = Body(phys.transform, "Pelvis", new Vector3(0f, 0.94f, 0f), 0.15f, 0.3f);
            phys.torso.rbPelvis = phys.m_pelvis.GetComponent<Rigidbody>();
            phys.knee = Body(phys.transform, "Knee", new Vector3(0f, 0.5f, 0f), 0.08f, 0f).gameObject;
            phys.feet = Body(phys.transform, "Feet", new Vector3(0f, 0.15f, 0f), 0.15f, 0f).gameObject;
            phys.centerOfPressure = Child(phys.transform, "CenterOfPressure", Vector3.zero);
            phys.leftHand = MakeHand(phys.transform, rm, ctrl.leftController);
            phys.rightHand = MakeHand(phys.transform, rm, ctrl.rightController);

            var remap = Part<RemapRig>(root.transform, "RemapRig", Vector3.zero);
            remap.m_hipLf = Child(remap.transform, "HipLf", new Vector3(-0.09f, 0.9f, 0f));
            remap.m_hipRt = Child(remap.transform, "HipRt", new Vector3(0.09f, 0.9f, 0f));
            remap.m_kneeLf = Child(remap.transform, "KneeLf", new Vector3(-0.09f, 0.5f, 0.01f));
            remap.m_kneeRt = Child(remap.transform, "KneeRt", new Vector3(0.09f, 0.5f, 0.01f));
            remap.m_footLf = Child(remap.transform, "FootLf", new Vector3(-0.09f, 0.08f, 0f));
            remap.m_footRt = Child(remap.transform, "FootRt", new Vector3(0.09f, 0.08f, 0f));
            remap.SolveLegs(Foot(remap.m_footLf), Foot(remap.m_footRt), Foot(remap.m_footLf), Foot(remap.m_footRt), remap.m_footLf.position + Vector3.forward * 0.13f, remap.m_footRt.position + Vector3.forward * 0.13f);

            SetLayer(phys.transform, PlayerLayer);
            foreach (var rig in new Rig[] { ctrl, phys, remap }) { rig.manager = rm; rig.centerOfPressure ??= phys.centerOfPressure; }
            rm.ControllerRig = ctrl;
            rm.physicsRig = phys;
            rm.remapHeptaRig = remap;
            rm.remapRigs = new Rig[] { remap };
            rm.avatar = Humanoid.Build(root.transform);

            rm.uiRig = Part<UIRig>(root.transform, "UIRig", Vector3.zero);
            rm.uiRig.popUpMenu = Part<PopUpMenuView>(rm.uiRig.transform, "PopUpMenu", Vector3.zero);
            var health = Part<Player_Health>(root.transform, "Health", Vector3.zero);
            var vignette = Child(ctrl.headset, "Vignette", new Vector3(0f, 0f, 0.05f)).gameObject.AddComponent<MeshRenderer>();
            vignette.sharedMaterial = new Material(Shader.Find("SLZ/Vignette"));
            health.vigRend = vignette;
            rm.health = health;
            return rm;
        }

        // A tracked part of the local player ("head", "left" or "right") to a pose: the XR device, the controller
        // rig and the physics rig; the body, legs and avatar follow the head.
        internal static void SetPose(string part, Vector3 position, Quaternion rotation)
        {
            var rm = Player.RigManager;
            if (rm == null) return;
            var c = rm.ControllerRig;
            var p = rm.physicsRig;
            switch (part)
            {
                case "head":
                    InputDevices.SetPose(XRNode.Head, position, rotation);
                    position += Vector3.down * _crouchDrop;
                    c.headset.SetPositionAndRotation(position, rotation);
                    p.m_head.SetPositionAndRotation(position, rotation);
                    break;
                case "left":
                case "right":
                    bool left = part == "left";
                    InputDevices.SetPose(left ? XRNode.LeftHand : XRNode.RightHand, position, rotation);
                    (left ? c.leftController : c.rightController).transform.SetPositionAndRotation(position, rotation);
                    (left ? p.leftHand : p.rightHand).transform.SetPositionAndRotation(position, rotation);
                    break;
                default:
                    throw new System.ArgumentException("no tracked part " + part);
            }
            Follow(rm);
        }

        static bool _snapped;
        static float _crouchDrop;

        // One frame of the rig's own work: the left stick walks, the right stick turns and crouches, the body
        // follows the head and the legs are solved.
        internal static void Tick()
        {
            var rm = Player.RigManager;
            if (rm == null) return;
            var c = rm.ControllerRig;
            var p = rm.physicsRig;
            Body(rm);
            var walk = c.GetPrimaryAxis();
            if (walk.sqrMagnitude > 0.01f && p.ballLocoEnabled && !p.shutdown)
            {
                var yaw = Quaternion.Euler(0f, c.m_head.eulerAngles.y, 0f);
                // Walking shifts the whole rig root along the head's yaw with no collision or
                // ground check, so it passes through walls. This differs from the game, where
                // locomotion drives the physics body and collisions stop it.
                rm.transform.position += yaw * new Vector3(walk.x, 0f, walk.y) * (WalkSpeed * Time.deltaTime);
            }
            var turn = c.rightController.GetThumbStickAxis();
            bool flick = Mathf.Abs(turn.x) > 0.7f;
            if (flick && !_snapped && c.degreesPerSnap != 0f)
                rm.transform.RotateAround(c.m_head.position, Vector3.up, Mathf.Sign(turn.x) * c.degreesPerSnap);
            _snapped = flick;
            // Stick down crouches (toward -1), and the crouch lowers the head and the body under it.
            rm.remapHeptaRig.CrouchHold(turn.y * CrouchRate, Mathf.Abs(turn.y) > 0.5f);
            float drop = Mathf.Max(0f, -rm.remapHeptaRig._crouchTarget) * CrouchDepth;
            c.headset.position += Vector3.down * (drop - _crouchDrop);
            p.m_head.position += Vector3.down * (drop - _crouchDrop);
            _crouchDrop = drop;
            Carry(rm);
            Follow(rm);
        }

        // The body hangs under the head, turned with it; the feet stay on the ground they stand on.
        static void Follow(RigManager rm)
        {
            var p = rm.physicsRig;
            var head = p.m_head.position;
            var yaw = Quaternion.Euler(0f, p.m_head.eulerAngles.y, 0f);
            var ground = new Vector3(head.x, p.centerOfPressure.position.y, head.z);
            p.centerOfPressure.SetPositionAndRotation(ground, yaw);
            p.m_chest.SetPositionAndRotation(head + Vector3.down * 0.39f - yaw * Vector3.forward * 0.05f, yaw);
            p.m_pelvis.SetPositionAndRotation(head + Vector3.down * 0.7f - yaw * Vector3.forward * 0.05f, yaw);
            p.knee.transform.SetPositionAndRotation(Vector3.Lerp(ground, p.m_pelvis.position, 0.5f), yaw);
            p.feet.transform.SetPositionAndRotation(ground + Vector3.up * 0.15f, yaw);
            rm.avatar.transform.SetPositionAndRotation(ground, yaw);

            var r = rm.remapHeptaRig;
            r.transform.SetPositionAndRotation(ground, yaw);
            r.m_hipLf.position = p.m_pelvis.position + yaw * new Vector3(-0.09f, -0.04f, 0f);
            r.m_hipRt.position = p.m_pelvis.position + yaw * new Vector3(0.09f, -0.04f, 0f);
            var lf = SimpleTransform.Create(ground + yaw * new Vector3(-0.09f, 0.08f, 0f), yaw);
            var rt = SimpleTransform.Create(ground + yaw * new Vector3(0.09f, 0.08f, 0f), yaw);
            var step = yaw * Vector3.forward * 0.13f;
            r.SolveLegs(lf, rt, lf, rt, lf.position + step, rt.position + step);
            foreach (var hand in new[] { p.leftHand, p.rightHand })
                if (hand.AttachedReceiver != null) hand.AttachedReceiver.FollowHand(hand);
        }

        static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        static SimpleTransform Foot(Transform t) => SimpleTransform.Create(t.position, t.rotation);

        static T Part<T>(Transform parent, string name, Vector3 local) where T : Component
            => Child(parent, name, local).gameObject.AddComponent<T>();

        static Transform Child(Transform parent, string name, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        // A physics body part: a kinematic rigidbody with a sphere, or a capsule when it has a length.
        static Transform Body(Transform parent, string name, Vector3 local, float radius, float length)
        {
            var t = Child(parent, name, local);
            if (length > 0f) { var c = t.gameObject.AddComponent<CapsuleCollider>(); c.radius = radius; c.height = length; }
            else t.gameObject.AddComponent<SphereCollider>().radius = radius;
            // Every body part, the hands included, is a kinematic rigidbody with gravity off that
            // code places each frame. In this stub the body never falls, collides or gets pushed,
            // unlike the game's physics rig, whose bodies are simulated.
            Kinematic(t.gameObject, 5f);
            return t;
        }

        static Rigidbody Kinematic(GameObject go, float mass)
        {
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.isKinematic = true;
            rb.useGravity = false;
            return rb;
        }

        static BaseController Controller(Transform parent, XRNode node, float side)
        {
            var c = Part<BaseController>(parent, node == XRNode.LeftHand ? "LeftController" : "RightController", new Vector3(0.25f * side, 1.1f, 0.3f));
            c.Node = node;
            return c;
        }

        static Hand MakeHand(Transform parent, RigManager rm, BaseController controller)
        {
            bool left = controller.Node == XRNode.LeftHand;
            var h = Part<Hand>(parent, left ? "Hand (left)" : "Hand (right)", controller.transform.localPosition);
            h.manager = rm;
            h.Controller = controller;
            var box = h.gameObject.AddComponent<BoxCollider>();
            box.size = new Vector3(0.09f, 0.04f, 0.18f);
            h.rb = Kinematic(h.gameObject, 1f);
            h.palmPositionTransform = Child(h.transform, "PalmPosition", new Vector3(left ? 0.02f : -0.02f, -0.02f, 0.03f));
            return h;
        }
    }
}
