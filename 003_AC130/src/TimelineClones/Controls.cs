/*
 * Each Sample call fills the static Left and Right snapshots. Read takes the values from the XR
 * device at the hand's node when one is valid, and otherwise from the Marrow controller's own
 * button and stick methods.
 */
using UnityEngine;
using UnityEngine.XR;

namespace TimelineClones
{
    /// <summary>
    /// Probe what the controllers can do, and degrade gracefully when they
    /// can't.
    /// </summary>
    internal static class Controls
    {
        /// <summary>
        /// Snapshot of one hand; any field that could not be read stays false or zero.
        /// </summary>
        internal struct HandState
        {
            public Vector2 Stick;
            public bool Trigger, Primary, Secondary, Grip, StickClick;
            public float GripAxis;
        }

        /// <summary>
        /// Replaced on each Sample call and stale until the next one.
        /// </summary>
        internal static HandState Left, Right;

        /// <summary>
        /// Reads both hands; falls back on Marrow's controller helpers when
        /// no XR device is found.
        /// </summary>
        internal static void Sample()
        {
            Left = Read(XRNode.LeftHand, BoneLib.Player.LeftController);
            Right = Read(XRNode.RightHand, BoneLib.Player.RightController);
        }

        static HandState Read(XRNode node, Il2CppSLZ.Marrow.BaseController controller)
        {
            var s = new HandState();
            // Set as soon as the device is valid, even if no feature is read, so the fallback runs
            // only when there is no device.
            bool any = false;
            try
            {
                var dev = InputDevices.GetDeviceAtXRNode(node);
                if (dev.isValid)
                {
                    any = true;
                    if (dev.TryGetFeatureValue(CommonUsages.primary2DAxis, out var stick)) s.Stick = stick;
                    // The analog trigger counts above 0.6 and is then ORed with the trigger
                    // button, so a reading of 0.5 with the button pressed still gives true.
                    if (dev.TryGetFeatureValue(CommonUsages.trigger, out var trig)) s.Trigger = trig > 0.6f;
                    if (dev.TryGetFeatureValue(CommonUsages.triggerButton, out var tb)) s.Trigger |= tb;
                    if (dev.TryGetFeatureValue(CommonUsages.primaryButton, out var primary)) s.Primary = primary;
                    if (dev.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out var click)) s.StickClick = click;
                    if (dev.TryGetFeatureValue(CommonUsages.secondaryButton, out var sec)) s.Secondary = sec;
                    // Grip keeps the raw axis and counts as pressed above 0.7; the fallback never
                    // sets Grip, GripAxis or StickClick.
                    if (dev.TryGetFeatureValue(CommonUsages.grip, out var grip)) { s.GripAxis = grip; s.Grip = grip > 0.7f; }
                }
            }
            catch (System.Exception) { }

            // Marrow's own helpers when no XR device is found
            if (!any && controller != null)
            {
                try
                {
                    s.Stick = controller.GetThumbStickAxis();
                    s.Trigger = controller.GetPrimaryInteractionButton();
                    s.Primary = controller.GetAButton();
                    s.Secondary = controller.GetBButton();
                }
                catch (System.Exception) { }
            }
            return s;
        }
    }
}
