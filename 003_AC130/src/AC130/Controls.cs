/*
 * Each call to Sample overwrites the static Left and Right snapshots, so readers see the input
 * from the most recent Sample call, and every field is false or zero before the first one. Read
 * asks the XR subsystem for the device at the hand node and turns its analog values into booleans
 * with fixed thresholds. If no valid device is found, or the lookup throws before one is found, it
 * uses the Marrow controller instead, which fills only some of the fields.
 */
using System;
using UnityEngine;
using UnityEngine.XR;
using BoneLib;

namespace AC130
{
    /// <summary>Per-hand XR input state for the flight and weapon controls.
    /// Read from the XR device at each hand; when no valid device is found, falls back to the Marrow controller.</summary>
    internal static class Controls
    {
        internal struct HandState { public Vector2 Stick; public bool Trigger, Primary, Secondary, Grip, StickClick; public float GripAxis; }
        internal static HandState Left, Right;

        internal static void Sample()
        {
            Left = Read(XRNode.LeftHand, Player.LeftController);
            Right = Read(XRNode.RightHand, Player.RightController);
        }

        private static HandState Read(XRNode node, Il2CppSLZ.Marrow.BaseController controller)
        {
            var st = new HandState();
            bool gotXR = false;
            try
            {
                var dev = InputDevices.GetDeviceAtXRNode(node);
                if (dev.isValid)
                {
                    // This is set before any feature is read. If a later read throws, the values
                    // already read are kept and the controller fallback is skipped.
                    gotXR = true;
                    if (dev.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 ax)) st.Stick = ax;
                    if (dev.TryGetFeatureValue(CommonUsages.trigger, out float t)) st.Trigger = t > 0.6f;
                    // OR-ed with the analog threshold, so either a trigger pull past 0.6 or the
                    // device's own trigger button counts as pressed.
                    if (dev.TryGetFeatureValue(CommonUsages.triggerButton, out bool tb)) st.Trigger |= tb;
                    if (dev.TryGetFeatureValue(CommonUsages.primaryButton, out bool pb)) st.Primary = pb;
                    if (dev.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out bool sc)) st.StickClick = sc;
                    if (dev.TryGetFeatureValue(CommonUsages.secondaryButton, out bool sb)) st.Secondary = sb;
                    if (dev.TryGetFeatureValue(CommonUsages.grip, out float g)) { st.GripAxis = g; st.Grip = g > 0.7f; }
                }
            }
            catch (Exception) { }
            if (!gotXR && controller != null)
            {
                // The fallback sets only the stick, trigger, primary and secondary. Grip, GripAxis
                // and StickClick keep their defaults of false and zero.
                try { st.Stick = controller.GetThumbStickAxis(); st.Trigger = controller.GetPrimaryInteractionButton(); st.Primary = controller.GetAButton(); st.Secondary = controller.GetBButton(); }
                catch (Exception) { }
            }
            return st;
        }
    }
}
