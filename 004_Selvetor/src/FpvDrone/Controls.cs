/*
 * Takes one snapshot of each hand's stick and buttons per Sample call and stores it in the static
 * Left and Right fields, which stay default until the first call. Read queries the XR device for
 * the hand; if that device is valid, only its features are used. Otherwise it falls back to the
 * rig controller. Exceptions are swallowed, so a failed read leaves fields at their defaults.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.XR;

namespace FpvDrone;

// One frame of hand input, read directly from each hand's XR device, with the rig's
// controllers as a fallback.
internal static class Controls
{
    internal static HandState Left;
    internal static HandState Right;

    internal static void Sample()
    {
        Left = Read(XRNode.LeftHand, Player.LeftController);
        Right = Read(XRNode.RightHand, Player.RightController);
    }

    // Prefer the raw device (works on every headset); fall back to whatever BaseController
    // already exposes if the device lookup fails.
    private static HandState Read(XRNode node, BaseController controller)
    {
        HandState s = default;
        bool read = false;
        try
        {
            var dev = InputDevices.GetDeviceAtXRNode(node);
            if (dev.isValid)
            {
                // Set once the device is valid, even if no feature read succeeds, which suppresses
                // the controller fallback.
                read = true;
                if (dev.TryGetFeatureValue(CommonUsages.primary2DAxis, out var stick)) { s.Stick = stick; }
                // The analog trigger counts as pressed above 0.6, and the next line ORs in the
                // digital button.
                if (dev.TryGetFeatureValue(CommonUsages.trigger, out var trig)) { s.Trigger = trig > 0.6f; }
                if (dev.TryGetFeatureValue(CommonUsages.triggerButton, out var tb)) { s.Trigger |= tb; }
                if (dev.TryGetFeatureValue(CommonUsages.primaryButton, out var prim)) { s.Primary = prim; }
                if (dev.TryGetFeatureValue(CommonUsages.secondaryButton, out var sec)) { s.Secondary = sec; }
                if (dev.TryGetFeatureValue(CommonUsages.grip, out var grip)) { s.Grip = grip > 0.7f; }
            }
        }
        catch (System.Exception) { }

        if (!read && controller != null)
        {
            try
            {
                // This fallback never sets Grip, so Grip stays false on this path.
                s.Stick = controller.GetThumbStickAxis();
                s.Trigger = controller.GetPrimaryInteractionButton();
                s.Primary = controller.GetAButton();
                s.Secondary = controller.GetBButton();
            }
            catch (System.Exception) { }
        }
        return s;
    }

    internal struct HandState
    {
        public Vector2 Stick;
        public bool Trigger, Primary, Secondary, Grip;
    }
}
