/*
 * Turns weapon hits into damage for the local player, timeline clones, helicopters and NPC brains.
 * Cannon, Bullet and Blast are the entry points, and they share a linear splash falloff. The
 * player's distance is measured from a shot segment or point to a line between feet and head. NPC
 * brains are cached and rescanned at most every 2 s, and each brain's full HP is recorded the
 * first time it is hit. Clear resets these caches. Damage exceptions are logged once.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace AC130;

/// <summary>
/// Applies weapon damage to the local player, clones, helicopters and NPC brains.
/// </summary>
internal static class Hurt
{
    private static float _nextScan;
    private static bool _warned;

    private static readonly List<AIBrain> _brains = new();
    private static readonly Dictionary<int, SkinnedMeshRenderer> _bodies = new();
    private static readonly Dictionary<int, float> _fullHp = new();

    /// <summary>
    /// If the path from origin to impact passes within 0.6 of the player's body, the player loses
    /// half of max health; otherwise splash around the impact applies. The NPC brain owning the hit
    /// collider takes a flat 0.55, and every other brain takes splash within radius 2.
    /// </summary>
    internal static void Cannon(Vector3 origin, Vector3 dir, Vector3 impact, Collider hit)
    {
        if (DistanceToMe(origin, impact) < 0.6f)
        {
            Me(0.5f);
        }
        else
        {
            Me(Splash(DistanceToMe(impact), 2.5f, 0.35f));
        }
        TimelineClones.CloneDamage.ShotCollider(hit, dir, impact, 3f);
        TimelineClones.CloneDamage.Blast(impact, 2.5f, 0.5f);
        Heli.HeliMod.Blast(impact, 2f, 6f);

        AIBrain direct = hit != null ? hit.GetComponentInParent<AIBrain>() : null;
        foreach (AIBrain brain in Brains())
        {
            float fraction = brain == direct ? 0.55f : Splash(DistanceTo(brain, impact), 2f, 0.3f);
            Npc(brain, fraction, impact, dir);
        }
    }

    /// <summary>
    /// One round without splash: only the clone, NPC or other helicopter it struck is hurt.
    /// </summary>
    internal static void Bullet(Vector3 dir, Vector3 point, Collider hit, float amount)
    {
        TimelineClones.CloneDamage.ShotCollider(hit, dir, point, amount);
        Npc(hit.GetComponentInParent<AIBrain>(), amount, point, dir);
        foreach (Heli.Heli h in Heli.HeliMod.Helis.Values)
        {
            if (h.Root != null && h.IsPart(hit))
            {
                Heli.HeliMod.Damage(h, amount);
                return;
            }
        }
    }

    /// <summary>
    /// The helicopter blast receives 60 times centerFraction, so 0.5 becomes 30.
    /// </summary>
    internal static void Blast(Vector3 at, float radius, float centerFraction)
    {
        Me(Splash(DistanceToMe(at), radius, centerFraction));
        TimelineClones.CloneDamage.Blast(at, radius, centerFraction);
        Heli.HeliMod.Blast(at, radius, centerFraction * 60f);
        foreach (AIBrain brain in Brains())
        {
            Npc(brain, Splash(DistanceTo(brain, at), radius, centerFraction), at, Vector3.down);
        }
    }

    /// <summary>
    /// Damage falls linearly from the full centre fraction to 25% of it at the edge, and is zero at
    /// or beyond the radius. With radius 2.5, centre 0.35 and distance 1.25: 0.35*0.625 ≈ 0.22.
    /// </summary>
    private static float Splash(float dist, float radius, float centerFraction)
    {
        if (dist >= radius)
        {
            return 0f;
        }
        return centerFraction * Mathf.Lerp(1f, 0.25f, dist / radius);
    }

    /// <summary>
    /// Damages the player by a fraction of max health. Fractions up to 0.001 and a dead player are
    /// skipped, and a non-positive maximum is treated as 1.
    /// </summary>
    private static void Me(float fraction)
    {
        if (fraction <= 0.001f)
        {
            return;
        }
        try
        {
            Health health = BoneLib.Player.RigManager?.health;
            if (health == null || health.curr_Health <= 0f)
            {
                return;
            }
            float max = health.max_Health > 0f ? health.max_Health : 1f;
            health.TAKEDAMAGE(max * fraction);
        }
        catch (Exception ex)
        {
            Warn(ex);
        }
    }

    /// <summary>
    /// A point is treated as a segment of zero length.
    /// </summary>
    private static float DistanceToMe(Vector3 p) => DistanceToMe(p, p);

    private static float DistanceToMe(Vector3 from, Vector3 to)
    {
        RigManager rig = BoneLib.Player.RigManager;
        if (rig == null || BoneLib.Player.Head == null)
        {
            return float.MaxValue;
        }
        Vector3 head = BoneLib.Player.Head.position;
        // If there is no centre of pressure, the feet are estimated 1.6 units below the head.
        Vector3 feet = rig.physicsRig?.centerOfPressure != null
            ? rig.physicsRig.centerOfPressure.position
            : head - Vector3.up * 1.6f;
        return SegmentDistance(from, to, feet, head);
    }

    /// <summary>
    /// Finds the closest points on two segments. Parameters s and t are clamped to 0–1, and s is
    /// recomputed after t is clamped. A segment whose squared length is under 1e-6 acts as a point,
    /// and near-parallel segments start from s = 0.
    /// </summary>
    private static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
    {
        Vector3 d1 = q1 - p1;
        Vector3 d2 = q2 - p2;
        Vector3 r = p1 - p2;
        float a = Vector3.Dot(d1, d1);
        float b = Vector3.Dot(d1, d2);
        float e = Vector3.Dot(d2, d2);
        float c = Vector3.Dot(d1, r);
        float f = Vector3.Dot(d2, r);
        float denom = a * e - b * b;
        float s = a < 1e-06f ? 0f : denom > 1e-06f ? Mathf.Clamp01((b * f - e * c) / denom) : 0f;
        float t = e < 1e-06f ? 0f : Mathf.Clamp01((b * s + f) / e);
        s = a < 1e-06f ? 0f : Mathf.Clamp01((b * t - c) / a);
        return Vector3.Distance(p1 + d1 * s, p2 + d2 * t);
    }

    /// <summary>
    /// Damage is a fraction of the NPC's recorded full HP, which is its current HP when first hit.
    /// A fraction of at least 0.999, or damage that would reach zero, kills the puppet outright.
    /// For example, with full 100, current 40 and fraction 0.5, 40 ≤ 50, so it dies. Otherwise a
    /// piercing Attack is applied, and a kill follows if that drops HP to zero.
    /// </summary>
    private static void Npc(AIBrain brain, float fraction, Vector3 point, Vector3 dir)
    {
        if (fraction <= 0.001f || brain == null)
        {
            return;
        }
        try
        {
            SubBehaviourHealth health = brain.behaviour != null ? brain.behaviour.health : null;
            PuppetMaster puppet = brain.puppetMaster;
            if (health is null || health.cur_hp <= 0f)
            {
                return;
            }
            int id = brain.GetInstanceID();
            if (!_fullHp.TryGetValue(id, out float full) || full <= 0f)
            {
                _fullHp[id] = full = Mathf.Max(health.cur_hp, 0.01f);
            }
            if (fraction >= 0.999f || health.cur_hp <= full * fraction)
            {
                if (puppet != null)
                {
                    puppet.Kill();
                }
                return;
            }
            Attack attack = new Attack
            {
                damage = full * fraction,
                origin = point,
                normal = -dir,
                direction = dir,
                attackType = AttackType.Piercing,
            };
            health.TakeDamage(1, attack);
            if (health.cur_hp <= 0f && puppet != null)
            {
                puppet.Kill();
            }
        }
        catch (Exception ex)
        {
            Warn(ex);
        }
    }

    /// <summary>
    /// Measures distance to the NPC's skinned mesh bounds, which is 0 inside them. The renderer is
    /// cached per instance ID, and the brain's transform is used when there is no renderer.
    /// </summary>
    private static float DistanceTo(AIBrain brain, Vector3 p)
    {
        int id = brain.GetInstanceID();
        if (!_bodies.TryGetValue(id, out SkinnedMeshRenderer body) || body == null)
        {
            _bodies[id] = body = brain.GetComponentInChildren<SkinnedMeshRenderer>();
        }
        if (body != null)
        {
            return Mathf.Sqrt(body.bounds.SqrDistance(p));
        }
        return Vector3.Distance(brain.transform.position, p);
    }

    /// <summary>
    /// Rescans for active brains at most every 2 s of Time.time. Destroyed entries are pruned on
    /// every call, so callers never see null brains.
    /// </summary>
    private static List<AIBrain> Brains()
    {
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + 2f;
            _brains.Clear();
            foreach (AIBrain brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
            {
                if (brain != null && brain.gameObject.activeInHierarchy)
                {
                    _brains.Add(brain);
                }
            }
        }
        for (int i = _brains.Count - 1; i >= 0; i--)
        {
            if (_brains[i] == null)
            {
                _brains.RemoveAt(i);
            }
        }
        return _brains;
    }

    internal static void Clear()
    {
        _brains.Clear();
        _bodies.Clear();
        _fullHp.Clear();
        _nextScan = 0f;
    }

    /// <summary>
    /// Only the first damage exception is logged; later ones are silent.
    /// </summary>
    private static void Warn(Exception e)
    {
        if (_warned)
        {
            return;
        }
        _warned = true;
        AC130Mod.Log.Warning("Damage failed: " + e.Message);
    }
}
