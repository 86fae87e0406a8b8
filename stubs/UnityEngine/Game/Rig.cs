// Stand-in for the game (Il2CppSLZ.Marrow): the player's rigs, hands and controllers.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public RemapRig remapHeptaRig;
        public ControllerRig ControllerRig;
        public GameObject uiRig;
    }

    public class Rig : MonoBehaviour { }
    public class PhysicsRig : Rig
    {
        public Transform m_head;
        public Hand leftHand, rightHand;
    }
    public class RemapRig : Rig { }
    public class ControllerRig : Rig
    {
        public BaseController leftController, rightController;
    }
    public class Hand : MonoBehaviour { }
    public class BaseController : MonoBehaviour { }
    public class Grip : MonoBehaviour { }
    public class Gun : MonoBehaviour { }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour { }
}
