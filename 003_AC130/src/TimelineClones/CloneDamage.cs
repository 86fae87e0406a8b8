/*
 * Converts hits on clone hitboxes into HP loss: shots scale by body part, blasts by distance, and
 * punches and melee by configured hits-to-kill counts. Each path computes damage and an impulse
 * and funnels into Damage. Damage subtracts HP, and at 0.5 or below asks RagdollDrag.Kill to
 * ragdoll the body, reporting a successful kill to ClonesMod. Hits on an already dead body only
 * push the struck part.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace TimelineClones;

internal static class CloneDamage
{
    internal const float HeadDamage = 100f;
    internal const float BodyDamage = 34f;
    internal const float LimbDamage = 17f;

    internal enum Part { Head, Body, Limb }

    internal static Part PartOf(CloneHitbox box)
    {
        var body = box.Body;
        // Boxes without a body or bone count as torso.
        if (body == null || box.Bone == null) return Part.Body;
        if (box.Bone == body.HeadBone) return Part.Head;
        if (box.Bone == body.HipsBone || box.Bone == body.ChestBone) return Part.Body;
        return Part.Limb;
    }

    internal static void Shot(CloneHitbox box, Vector3 dir, Vector3 at, float multiplier = 1f)
    {
        if (box?.Body == null || !ClonesMod.Enabled.Value) return;
        // At 100 HP a head shot kills outright, three body shots leave −2, and six limb shots
        // leave −2; the multiplier scales all three.
        var dmg = (PartOf(box) switch { Part.Head => HeadDamage, Part.Body => BodyDamage, _ => LimbDamage }) * multiplier;
        Damage(box.Body, dmg, box.Col, dir.normalized * 2f, at, wholeBody: false);
    }

    internal static void ShotCollider(Collider col, Vector3 dir, Vector3 at, float multiplier = 1f)
    {
        if (col == null) return;
        // Resolves an arbitrary collider to a clone hitbox; non-clone colliders are ignored.
        var component = col.GetComponent(Il2CppType.Of<CloneHitbox>());
        var box = component != null ? component.TryCast<CloneHitbox>() : null;
        if (box != null) Shot(box, dir, at, multiplier);
    }

    private static readonly List<CloneBody> _tmp = new();

    internal static void Blast(Vector3 at, float radius, float centerFraction)
    {
        if (!ClonesMod.Enabled.Value) return;
        try
        {
            // A reused static list, filled by ClonesMod.CollectBodies.
            ClonesMod.CollectBodies(_tmp);
            foreach (var body in _tmp)
            {
                if (body == null || body.Dead || body.HipsBone == null) continue;
                var pos = body.ChestBone != null ? body.ChestBone.position : body.HipsBone.position;
                var dist = Vector3.Distance(pos, at);
                if (dist >= radius) continue;
                // Falloff goes linearly from 1 at the centre to 0.25 at the edge: with radius 10,
                // distance 5 and centerFraction 1, damage is 62.5 and the push, away from the
                // blast and tilted upward, is 37.5.
                var falloff = Mathf.Lerp(1f, 0.25f, dist / radius);
                var dmg = HeadDamage * centerFraction * falloff;
                var dir = (pos - at + Vector3.up * 0.5f).normalized * Mathf.Lerp(60f, 15f, dist / radius);
                Collider col = null;
                // The chest hitbox's collider is the one pushed; it stays null if there is none.
                foreach (var h in body.Boxes) { if (h != null && h.Bone == body.ChestBone) { col = h.Col; break; } }
                Damage(body, dmg, col, dir, pos, wholeBody: true);
            }
        }
        catch (Exception e) { ClonesMod.Log.Warning("Clone blast failed: " + e.Message); }
    }

    internal static void Punch(CloneHitbox box, Vector3 dir, Vector3 at)
    {
        if (box?.Body == null || !ClonesMod.MeleeCombat.Value) return;
        // Max(1, …) guards against zero counts; the extra 0.01 makes the set count land: 3 punches
        // at 33.343 each leave −0.03.
        var dmg = HeadDamage / Mathf.Max(1f, ClonesMod.PunchesToKill.Value) + 0.01f;
        Damage(box.Body, dmg, box.Col, dir.normalized * 3f, at, wholeBody: false);
    }

    internal static void Melee(CloneHitbox box, Vector3 dir, Vector3 at)
    {
        if (box?.Body == null || !ClonesMod.MeleeCombat.Value) return;
        var dmg = HeadDamage / Mathf.Max(1f, ClonesMod.MeleeHitsToKill.Value) + 0.01f;
        Damage(box.Body, dmg, box.Col, dir.normalized * 4f, at, wholeBody: false);
    }

    private static void Damage(CloneBody body, float dmg, Collider part, Vector3 impulse, Vector3 at, bool wholeBody)
    {
        // Dead bodies take no HP loss, only half the impulse on the struck part, and only if its
        // rigidbody is not kinematic.
        if (body.Dead)
        {
            var prb = part != null ? part.attachedRigidbody : null;
            if (prb != null && !prb.isKinematic) prb.AddForceAtPosition(impulse * 0.5f, at, ForceMode.Impulse);
            return;
        }
        body.Hp -= dmg;
        if (body.Hp > 0.5f) return;
        body.Hp = 0f;
        // If Kill returns false the clone stays alive at 0 HP, and the next hit tries the kill
        // again.
        body.Dead = RagdollDrag.Kill(body, part, impulse, at, wholeBody);
        if (body.Dead) ClonesMod.OnCloneDied(body);
    }
}
