// Stand-in for the game (Il2CppSLZ.Marrow): the player's rigs, hands and controllers.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using UnityEngine.XR;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public RemapRig remapHeptaRig;
        public OpenControllerRig ControllerRig;
        public Bonelab.UIRig uiRig;
        public Il2CppReferenceArray<Rig> remapRigs;
        public VRMK.Avatar avatar;
        public Health health;
        public Seat activeSeat;

        // Moves every rig so the feet stand at the point, turned to face the direction on the ground.
        public void Teleport(Vector3 feetPosition, Vector3 forward, bool zeroVelocity = true)
        {
            var face = Vector3.ProjectOnPlane(forward, Vector3.up);
            var now = Vector3.ProjectOnPlane(ControllerRig != null && ControllerRig.m_head != null ? ControllerRig.m_head.forward : transform.forward, Vector3.up);
            float yaw = face.sqrMagnitude > 1e-8f && now.sqrMagnitude > 1e-8f ? Vector3.SignedAngle(now, face, Vector3.up) : 0f;
            Move(feetPosition, Quaternion.Euler(0f, yaw, 0f), zeroVelocity);
        }

        public void Teleport(Vector3 feetPosition, bool zeroVelocity = true) => Move(feetPosition, Quaternion.identity, zeroVelocity);

        void Move(Vector3 feetPosition, Quaternion turn, bool zeroVelocity)
        {
            var feet = physicsRig != null ? physicsRig.Feet : transform.position;
            transform.RotateAround(feet, Vector3.up, turn.eulerAngles.y);
            transform.position += feetPosition - feet;
            if (zeroVelocity) Rig.Stop(this);
        }
    }

    public class Rig : MonoBehaviour
    {
        public RigManager manager;
        public Transform centerOfPressure;

        internal Vector3 Feet => centerOfPressure != null ? centerOfPressure.position : transform.position;

        // Turns the rig about its feet by the rotation, then moves it by the position.
        public void Teleport(SimpleTransform displace, bool zeroVelocity = true)
        {
            var rot = displace.rotation;
            rot.ToAngleAxis(out float angle, out var axis);
            if (angle > 1e-4f && axis.sqrMagnitude > 0.5f) transform.RotateAround(Feet, axis, angle);
            transform.position += displace.position;
            if (zeroVelocity) Stop(this);
        }

        internal static void Stop(Component root)
        {
            foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true)) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }
    }

    public class PhysTorso
    {
        public bool shutdown;
        public Rigidbody rbPelvis;
    }

    public class PhysLeg
    {
        public bool shutdown;
        public void ShutdownLimb() => shutdown = true;
    }

    public class PhysicsRig : Rig
    {
        public Transform m_head, m_chest, m_pelvis;
        public Hand leftHand, rightHand;
        public GameObject feet, knee;
        public PhysTorso torso = new PhysTorso();
        public PhysLeg legLf = new PhysLeg(), legRt = new PhysLeg();
        public bool shutdown;
        public bool ballLocoEnabled = true;
        internal bool PhysicalLegsOn, Ragdolled;

        public void RagdollRig()
        {
            Ragdolled = true;
            torso.shutdown = true;
        }

        public void UnRagdollRig()
        {
            Ragdolled = false;
            torso.shutdown = false;
            legLf.shutdown = legRt.shutdown = false;
            PhysicalLegsOn = false;
            ballLocoEnabled = true;
        }

        public void TurnOnRig() => shutdown = false;
        public void DisableBallLoco() => ballLocoEnabled = false;
        public void PhysicalLegs() => PhysicalLegsOn = true;
    }

    public class HeptaRig : Rig
    {
        public Transform m_hipLf, m_hipRt, m_kneeLf, m_kneeRt, m_footLf, m_footRt;
        float _thigh, _shin;

        // Puts the feet at the ankle targets and bends each knee toward the toes, thigh and shin keeping the
        // lengths they had at the first solve.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SolveLegs(SimpleTransform footstepLf, SimpleTransform footstepRt, SimpleTransform ankleLf, SimpleTransform ankleRt, Vector3 toeLf, Vector3 toeRt)
        {
            if (m_hipLf == null || m_kneeLf == null || m_footLf == null) return;
            if (_thigh <= 0f) { _thigh = Vector3.Distance(m_hipLf.position, m_kneeLf.position); _shin = Vector3.Distance(m_kneeLf.position, m_footLf.position); }
            Leg(m_hipLf, m_kneeLf, m_footLf, ankleLf, toeLf);
            Leg(m_hipRt, m_kneeRt, m_footRt, ankleRt, toeRt);
        }

        void Leg(Transform hip, Transform knee, Transform foot, SimpleTransform ankle, Vector3 toe)
        {
            if (hip == null || knee == null || foot == null) return;
            var reach = ankle.position - hip.position;
            float d = Mathf.Clamp(reach.magnitude, Mathf.Abs(_thigh - _shin) + 1e-4f, _thigh + _shin - 1e-4f);
            var dir = reach.sqrMagnitude > 1e-8f ? reach.normalized : Vector3.down;
            float along = (_thigh * _thigh - _shin * _shin + d * d) / (2f * d);
            var bend = Vector3.ProjectOnPlane(toe - ankle.position, dir);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.ProjectOnPlane(hip.forward, dir);
            knee.position = hip.position + dir * along + bend.normalized * Mathf.Sqrt(Mathf.Max(_thigh * _thigh - along * along, 0f));
            foot.SetPositionAndRotation(hip.position + dir * d, ankle.rotation);
        }
    }

    public class RemapRig : HeptaRig
    {
        public float _crouchTarget;
        public bool jumpEnabled = true;

        // Held crouch input moves the crouch target at the given rate, between full crouch (-1) and tiptoe (1).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CrouchHold(float crouchRate, bool crouchInput)
        {
            if (crouchInput) _crouchTarget = Mathf.Clamp(_crouchTarget + crouchRate * Time.deltaTime, -1f, 1f);
        }
    }

    public class ControllerRig : Rig
    {
        public Transform vrRoot, headset, m_head;
        public BaseController leftController, rightController;
        public float degreesPerSnap = 30f;
        public int snapDegreesPerFrame = 30;

        // The walking input: the left thumbstick.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector2 GetPrimaryAxis() => leftController != null ? leftController.GetThumbStickAxis() : Vector2.zero;
    }

    public class OpenControllerRig : ControllerRig { }

    // A tracked controller: its inputs are the XR device's at its node.
    public class BaseController : MonoBehaviour
    {
        internal XRNode Node = XRNode.RightHand;
        const float GripThreshold = 0.5f;

        bool Button(InputFeatureUsage<bool> usage) => InputDevices.GetDeviceAtXRNode(Node).TryGetFeatureValue(usage, out bool v) && v;
        float Axis(InputFeatureUsage<float> usage) => InputDevices.GetDeviceAtXRNode(Node).TryGetFeatureValue(usage, out float v) ? v : 0f;

        public Vector2 GetThumbStickAxis() => InputDevices.GetDeviceAtXRNode(Node).TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 v) ? v : Vector2.zero;
        public bool GetPrimaryInteractionButton() => Button(CommonUsages.triggerButton) || Axis(CommonUsages.trigger) > 0.5f;
        public bool GetAButton() => Button(CommonUsages.primaryButton);
        public bool GetBButton() => Button(CommonUsages.secondaryButton);
        public bool _aButton => GetAButton();
        public float _solvedGrip => Mathf.Max(Axis(CommonUsages.grip), Button(CommonUsages.gripButton) ? 1f : 0f);
        public bool isBelowGripThreshold => _solvedGrip < GripThreshold;
    }

    public class Hand : MonoBehaviour
    {
        public RigManager manager;
        public BaseController Controller;
        public Rigidbody rb;
        public Transform palmPositionTransform;
        public GameObject m_CurrentAttachedGO;
        public Grip AttachedReceiver;
        public bool GrabLock;
        internal Grip Hovered;
    }

    public class Footstep
    {
        public bool isGrounded = true;
    }

    public class BodyLocomotion
    {
        public Il2CppReferenceArray<Footstep> footsteps = new Footstep[] { new Footstep(), new Footstep() };
    }

    public class SLZ_Body : MonoBehaviour
    {
        public BodyLocomotion locomotion = new BodyLocomotion();
    }

    public class Seat : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public struct SimpleTransform
    {
        public Vector3 position;
        public Quaternion rotation;

        public static SimpleTransform Create(Vector3 position, Quaternion rotation) => new SimpleTransform { position = position, rotation = rotation };
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator;
        public float height = 1.76f;
        public float ChestEllipseNegZ = 0.1f;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class PopUpMenuView : MonoBehaviour
    {
        public bool m_IsActivated;
        public void Deactivate() => m_IsActivated = false;
    }

    public class UIRig : MonoBehaviour
    {
        public PopUpMenuView popUpMenu;
    }
}
