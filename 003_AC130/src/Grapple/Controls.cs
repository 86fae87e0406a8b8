/*
 * Fills two static HandState snapshots, one per hand, each time Sample runs; callers read Left and
 * Right afterwards, so the values are only as fresh as the last Sample call. Read tries the XR
 * device at the hand's node first and falls back to the game controller's getters only when no
 * valid device was found. Exceptions in either path are swallowed, so an error partway through the
 * XR read keeps the fields set so far and skips the fallback, because fromXR is already true.
 */
using UnityEngine;
using UnityEngine.XR;
using BoneLib;
using Il2CppSLZ.Marrow;

namespace Grapple
{
    // Samples the current state of both controllers, reading the XR device
    // first and the game's controller as a fallback.
    internal static class Controls
    {
        internal struct HandState
        {
            public Vector2 Stick;
            public bool Trigger, Primary, Secondary, Grip, StickClick;
            /// <summary>
            /// Raw analog grip from XR, from which Grip is derived with a 0.7 threshold; e.g. 0.65
            /// leaves Grip false.
            /// </summary>
            public float GripAxis;
        }

        internal static HandState Left;
        internal static HandState Right;

        /// <summary>
        /// Replaces both snapshots together, so Left and Right always come from the same call.
        /// </summary>
        internal static void Sample()
        {
            Left = Read(XRNode.LeftHand, Player.LeftController);
            Right = Read(XRNode.RightHand, Player.RightController);
        }

        private static HandState Read(XRNode node, BaseController controller)
        {
            // A fresh default struct each call, so any field not read this time reads false or
            // zero rather than last call's value.
            HandState h = new HandState();
            bool fromXR = false;
            try
            {
                InputDevice d = InputDevices.GetDeviceAtXRNode(node);
                if (d.isValid)
                {
                    // Set before any feature is read, so a valid device that reports no features
                    // still suppresses the fallback.
                    fromXR = true;
                    Vector2 v;
                    if (d.TryGetFeatureValue(CommonUsages.primary2DAxis, out v)) h.Stick = v;
                    float t;
                    // The analog value counts as pressed above 0.6; the digital button can also
                    // set it.
                    if (d.TryGetFeatureValue(CommonUsages.trigger, out t)) h.Trigger = t > 0.6f;
                    bool b;
                    // ORed in so either the analog threshold or the digital button counts as
                    // pressed.
                    if (d.TryGetFeatureValue(CommonUsages.triggerButton, out b)) h.Trigger |= b;
                    if (d.TryGetFeatureValue(CommonUsages.primaryButton, out b)) h.Primary = b;
                    if (d.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out b)) h.StickClick = b;
                    if (d.TryGetFeatureValue(CommonUsages.secondaryButton, out b)) h.Secondary = b;
                    float g;
                    if (d.TryGetFeatureValue(CommonUsages.grip, out g)) { h.GripAxis = g; h.Grip = g > 0.7f; }
                }
            }
            catch (System.Exception)
            {
            }

            // Fall back to the controller's own getters when no valid XR
            // device was found.
            if (!fromXR && controller != null)
            {
                try
                {
                    // Only the stick, trigger and the two face buttons come from this path; Grip,
                    // GripAxis and StickClick keep their defaults.
                    h.Stick = controller.GetThumbStickAxis();
                    h.Trigger = controller.GetPrimaryInteractionButton();
                    h.Primary = controller.GetAButton();
                    h.Secondary = controller.GetBButton();
                }
                catch (System.Exception)
                {
                }
            }
            return h;
        }
    }
}
