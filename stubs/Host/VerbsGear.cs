// Stand-in for the player and the level (the start): what the hands do with held things (grab, let go, rack a
// slide), switching avatar, a block in the level, and where what is drawn lies.
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        const float GrabReach = 0.15f;

        // The hand closes on the nearest grip within reach of its palm.
        [Verb("grab", "grab <left|right>")]
        void GearGrab(string[] w)
        {
            var hand = HandOf(w[1]);
            var palm = hand.palmPositionTransform.position;
            Grip best = null;
            float bestD = GrabReach;
            foreach (var g in Object.FindObjectsOfType<Grip>())
            {
                if (!g.gameObject.activeInHierarchy) continue;
                var c = g.GetComponent<Collider>();
                float d = Vector3.Distance(c != null ? c.ClosestPoint(palm) : g.transform.position, palm);
                if (d < bestD) { bestD = d; best = g; }
            }
            if (best == null) { Print($"[Host] nothing within reach of the {w[1]} hand"); return; }
            best.OnHandHoverBegin(hand, false);
            best.OnGrabConfirm(hand, false);
            Print($"[Host] {w[1]} hand holds {PathOf(best.transform)}");
        }

        // The other hand pulls the slide of the gun in this hand all the way back and lets it go home.
        [Verb("rack", "rack <left|right>")]
        void GearRack(string[] w)
        {
            var gun = HandOf(w[1]).m_CurrentAttachedGO?.GetComponentInParent<Gun>();
            if (gun == null) { Print($"[Host] no gun in the {w[1]} hand"); return; }
            gun.SlideGrabbed();
            gun.UpdateSlidePercentage(1f);
            gun.CompleteSlidePull();
            gun.UpdateSlidePercentage(0f);
            gun.CompleteSlideReturn();
            gun.SlideGrabbedReleased();
            Print($"[Host] racked: {gun.cartridgeState.ToString().ToLowerInvariant()} round chambered, {gun.AmmoCount()} in the magazine");
        }

        // The thumbstick pressed in (1) or let go (0).
        [Verb("click", "click <left|right> <0|1>")]
        void GearClick(string[] w)
        {
            UnityEngine.XR.InputDevices.Set(w[1] == "left" ? UnityEngine.XR.XRNode.LeftHand : UnityEngine.XR.XRNode.RightHand,
                UnityEngine.XR.CommonUsages.primary2DAxisClick, w[2] == "1");
            Print($"[Host] {w[1]} stick {(w[2] == "1" ? "pressed" : "let go")}");
        }

        // The player switches to an avatar of the given height (metres).
        [Verb("avatar", "avatar <height>")]
        void GearAvatar(string[] w)
        {
            var rm = BoneLib.Player.RigManager;
            var old = rm.avatar;
            rm.avatar = Il2CppSLZ.VRMK.Humanoid.Build(rm.transform, F(w[1]));
            rm.avatar.transform.SetPositionAndRotation(old.transform.position, old.transform.rotation);
            Object.Destroy(old.gameObject);
            BoneLib.Hooking.SwitchAvatar(rm.avatar);
            Print($"[Host] avatar {rm.avatar.height:0.00} m tall");
        }

        // A fixed block in the level (a wall, a ledge), centred at the point, of the given size.
        [Verb("block", "block x y z sx sy sz")]
        void GearBlock(string[] w)
        {
            var go = new GameObject("Block");
            go.transform.position = V(w, 1);
            go.AddComponent<BoxCollider>().size = V(w, 4);
            Print($"[Host] block at {w[1]} {w[2]} {w[3]}");
        }

        // Where each drawn thing whose path holds the filter lies: its world bounds.
        [Verb("bounds", "bounds <filter>")]
        void GearBounds(string[] w)
        {
            foreach (var r in Object.FindObjectsOfType<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy))
            {
                var path = PathOf(r.transform);
                if (path.IndexOf(w[1], System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                var b = r.bounds;
                Print($"[Bounds] {path} {b.min.x:F2} {b.min.y:F2} {b.min.z:F2} .. {b.max.x:F2} {b.max.y:F2} {b.max.z:F2}");
            }
        }
    }
}
