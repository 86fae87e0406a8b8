// Stand-in for UnityEngine.XR (engine): tracked devices per node, with pose and input values the host sets.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName) { name = usageName; }
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
        public static InputFeatureUsage<Vector3> centerEyePosition = new InputFeatureUsage<Vector3>("CenterEyePosition");
        public static InputFeatureUsage<Quaternion> centerEyeRotation = new InputFeatureUsage<Quaternion>("CenterEyeRotation");
        public static InputFeatureUsage<Vector3> leftEyePosition = new InputFeatureUsage<Vector3>("LeftEyePosition");
        public static InputFeatureUsage<Vector3> rightEyePosition = new InputFeatureUsage<Vector3>("RightEyePosition");
    }

    public struct InputDevice
    {
        internal readonly XRNode Node;
        internal InputDevice(XRNode node) { Node = node; }

        /// <summary>
        /// Head, CenterEye and either hand count as valid whether or not anything is connected, and
        /// every other node never does, where Unity reports only connected devices.
        /// </summary>
        public bool isValid => InputDevices.State(Node) != null;

        // Controllers take the pulse (the host can read it back); the headset has no motor.
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            if (channel != 0 || Node is not (XRNode.LeftHand or XRNode.RightHand)) return false;
            InputDevices.Haptics[Node] = (Mathf.Clamp01(amplitude), duration, Time.time);
            return true;
        }

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => InputDevices.TryGet(Node, usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => InputDevices.TryGet(Node, usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => InputDevices.TryGet(Node, usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) => InputDevices.TryGet(Node, usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => InputDevices.TryGet(Node, usage.name, out value);
    }

    // Tracking space is world space. The headset answers for both Head and CenterEye; each hand is its own controller.
    public static class InputDevices
    {
        static readonly Dictionary<string, object> _head = Features(
            (CommonUsages.devicePosition.name, Vector3.zero), (CommonUsages.deviceRotation.name, Quaternion.identity),
            (CommonUsages.centerEyePosition.name, Vector3.zero), (CommonUsages.centerEyeRotation.name, Quaternion.identity),
            (CommonUsages.leftEyePosition.name, Vector3.zero), (CommonUsages.rightEyePosition.name, Vector3.zero));
        static readonly Dictionary<string, object> _left = Controller(), _right = Controller();

        static Dictionary<string, object> Features(params (string, object)[] values)
        {
            var d = new Dictionary<string, object>();
            foreach (var (k, v) in values) d[k] = v;
            return d;
        }

        static Dictionary<string, object> Controller() => Features(
            (CommonUsages.devicePosition.name, Vector3.zero), (CommonUsages.deviceRotation.name, Quaternion.identity),
            (CommonUsages.trigger.name, 0f), (CommonUsages.grip.name, 0f), (CommonUsages.primary2DAxis.name, Vector2.zero),
            (CommonUsages.triggerButton.name, false), (CommonUsages.gripButton.name, false), (CommonUsages.primaryButton.name, false),
            (CommonUsages.secondaryButton.name, false), (CommonUsages.menuButton.name, false), (CommonUsages.primary2DAxisClick.name, false));

        internal static Dictionary<string, object> State(XRNode node) => node switch
        {
            XRNode.Head or XRNode.CenterEye => _head,
            XRNode.LeftHand => _left,
            XRNode.RightHand => _right,
            _ => null,
        };

        internal static readonly Dictionary<XRNode, (float amplitude, float duration, float at)> Haptics = new Dictionary<XRNode, (float, float, float)>();

        public static InputDevice GetDeviceAtXRNode(XRNode node) => new InputDevice(node);

        internal static bool TryGet<T>(XRNode node, string usage, out T value)
        {
            value = default;
            if (State(node) is not { } s || !s.TryGetValue(usage, out var v) || v is not T t) return false;
            value = t;
            return true;
        }

        // The host's controls: a feature value for the device at a node (Head and CenterEye share one).
        internal static void Set<T>(XRNode node, InputFeatureUsage<T> usage, T value) => Set(node, usage.name, value);
        internal static void Set(XRNode node, string usage, object value)
        {
            var s = State(node) ?? throw new System.ArgumentException($"no device at {node}");
            s[usage] = value;
        }
        // A headset pose also places the eyes, a typical 64 mm apart.
        const float Ipd = 0.064f;
        internal static void SetPose(XRNode node, Vector3 position, Quaternion rotation)
        {
            Set(node, CommonUsages.devicePosition, position);
            Set(node, CommonUsages.deviceRotation, rotation);
            if (node is XRNode.Head or XRNode.CenterEye)
            {
                Set(node, CommonUsages.centerEyePosition, position);
                Set(node, CommonUsages.centerEyeRotation, rotation);
                Set(node, CommonUsages.leftEyePosition, position + rotation * new Vector3(-Ipd / 2f, 0f, 0f));
                Set(node, CommonUsages.rightEyePosition, position + rotation * new Vector3(Ipd / 2f, 0f, 0f));
            }
        }
    }

    public static class XRDevice
    {
        /// <summary>
        /// A fixed 90 unless the host sets it, where Unity reports the headset display's own rate.
        /// </summary>
        public static float refreshRate { get; internal set; } = 90f;
    }
}
