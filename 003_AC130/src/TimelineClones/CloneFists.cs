/*
 * Lets empty player hands punch clones without relying on physics contacts: each Update samples
 * both hands' velocity and palm position. The first alive hitbox in reach, in list order rather
 * than the nearest, gets blood and CloneDamage.Punch. That hand then waits 0.35 s.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace TimelineClones;

internal static class CloneFists
{
    private const float MinSpeed = 3f;
    private const float Reach = 0.09f;
    private const float Cooldown = 0.35f;

    private static float _nextLeft, _nextRight;

    internal static void Update(List<CloneBody> bodies)
    {
        if (!ClonesMod.MeleeCombat.Value || bodies.Count == 0) return;
        Check(BoneLib.Player.LeftHand, bodies, ref _nextLeft);
        Check(BoneLib.Player.RightHand, bodies, ref _nextRight);
    }

    private static void Check(Hand hand, List<CloneBody> bodies, ref float next)
    {
        if (hand == null || Time.time < next) return;
        // Hands holding something are skipped; held objects go through CloneBody.OnCollision
        // instead.
        if (hand.m_CurrentAttachedGO != null) return;

        var rb = hand.rb;
        if (rb == null) return;
        var velocity = rb.velocity;
        // Squared comparison: hands slower than 3 m/s never punch.
        if (velocity.sqrMagnitude < MinSpeed * MinSpeed) return;

        var point = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;

        foreach (var body in bodies)
        {
            if (body == null || body.Dead) continue;
            foreach (var box in body.Boxes)
            {
                if (box == null || box.Col == null) continue;
                var closest = box.Col.ClosestPoint(point);
                var gap = closest - point;
                if (gap.sqrMagnitude > Reach * Reach) continue;
                // A palm that is inside or touching the collider (gap near zero) always hits;
                // otherwise the hand must be moving toward the box.
                if (gap.sqrMagnitude > 1e-6f && Vector3.Dot(velocity, gap) < 0f) continue;

                next = Time.time + Cooldown;
                BloodFx.Hit(closest, velocity, -velocity.normalized, 0.5f);
                CloneDamage.Punch(box, velocity, closest);
                return;
            }
        }
    }
}
