// Stand-in for UnityEngine (engine) joints: they hold their settings; there is no joint solver.
namespace UnityEngine
{
    /// <summary>
    /// Joints only hold settings here: breakForce and breakTorque never break a joint, and motions,
    /// limits, drives and projection settings move no body.
    /// </summary>
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum RotationDriveMode { XYAndZ, Slerp }
    public enum JointProjectionMode { None, PositionAndRotation }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
    }

    public class Joint : Component
    {
        Vector3 _connectedAnchor;

        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;

        // Left to configure itself, the connected anchor is where the anchor sits now, in the connected
        // body's frame (world space without one).
        public Vector3 connectedAnchor
        {
            get
            {
                if (!autoConfigureConnectedAnchor) return _connectedAnchor;
                var p = transform.TransformPoint(anchor);
                return connectedBody != null ? connectedBody.transform.InverseTransformPoint(p) : p;
            }
            set => _connectedAnchor = value;
        }
    }

    public class FixedJoint : Joint { }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }
}
