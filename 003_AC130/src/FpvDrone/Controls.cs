/*
 * Samples both hands into the static Left and Right snapshots on each Sample call. Each hand is
 * read from its XR device first, and the game's controller is used only when no valid XR device
 * was found.
 */
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.XR;

namespace FpvDrone;

// Per-hand controller input, with the game's own controller classes as a fallback.
internal static class Controls
{
	internal struct HandState
	{
		public Vector2 Stick;
		public bool Trigger, Primary, Secondary, Grip;
	}

	internal static HandState Left, Right;

	internal static void Sample()
	{
		Left = Read(XRNode.LeftHand, BoneLib.Player.LeftController);
		Right = Read(XRNode.RightHand, BoneLib.Player.RightController);
	}

	private static HandState Read(XRNode node, BaseController controller)
	{
		var s = new HandState();
		bool fromXr = false;
		try
		{
			var dev = InputDevices.GetDeviceAtXRNode(node);
			if (dev.isValid)
			{
				fromXr = true;
				if (dev.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 axis)) s.Stick = axis;
				// The analog trigger counts as pressed above 0.6, and the digital trigger button
				// can also set it, so either one pressed is enough.
				if (dev.TryGetFeatureValue(CommonUsages.trigger, out float tg)) s.Trigger = tg > 0.6f;
				if (dev.TryGetFeatureValue(CommonUsages.triggerButton, out bool tb)) s.Trigger |= tb;
				if (dev.TryGetFeatureValue(CommonUsages.primaryButton, out bool pb)) s.Primary = pb;
				if (dev.TryGetFeatureValue(CommonUsages.secondaryButton, out bool sb)) s.Secondary = sb;
				if (dev.TryGetFeatureValue(CommonUsages.grip, out float gr)) s.Grip = gr > 0.7f;
			}
		}
		catch (Exception) { }

		// On this fallback path Grip stays false, since no grip is read here.
		if (!fromXr && controller != null)
		{
			try
			{
				s.Stick = controller.GetThumbStickAxis();
				s.Trigger = controller.GetPrimaryInteractionButton();
				s.Primary = controller.GetAButton();
				s.Secondary = controller.GetBButton();
			}
			catch (Exception) { }
		}

		return s;
	}
}
