// Stand-in for the game (Il2CppSLZ.Marrow): health, NPC brains and puppets, attacks and impact surfaces.
using System;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Health : MonoBehaviour
    {
        public enum HealthMode { Invincible, Mortal }

        public float max_Health = 100f;
        public float curr_Health = 100f;
        public HealthMode healthMode = HealthMode.Mortal;
        // BoneLib's death hook listens here.
        internal static event Action<Health> Died;

        public void SetHealthMode(int mode) => healthMode = (HealthMode)mode;

        public void TAKEDAMAGE(float damage)
        {
            if (healthMode == HealthMode.Invincible || curr_Health <= 0f || damage <= 0f) return;
            curr_Health = Mathf.Max(curr_Health - damage, 0f);
            if (curr_Health <= 0f) Died?.Invoke(this);
        }
    }

    public class Player_Health : Health
    {
        public Renderer vigRend;
    }

    public class ComponentCache<T> where T : Component
    {
        public T Get(GameObject go) => go != null ? go.GetComponent<T>() : null;
    }

    public class ImpactProperties : MonoBehaviour
    {
        public enum DecalType { None, Default }

        public static readonly ComponentCache<ImpactProperties> Cache = new ComponentCache<ImpactProperties>();
        public DataCardReference<SurfaceDataCard> SurfaceDataCard;
        public SurfaceData surfaceData;
        public SurfaceData _cachedSurfaceData;
        public DecalType decalType = DecalType.Default;

        public void SetupSurfaceData()
        {
            var card = SurfaceDataCard != null ? SurfaceDataCard.DataCard : null;
            _cachedSurfaceData = surfaceData ?? card?.SurfaceData?.Asset;
        }
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    [Flags]
    public enum AttackType { None = 0, Piercing = 1, Blunt = 2, Slicing = 4, Explosive = 8, Fire = 16 }

    public class Attack
    {
        public float damage;
        public Vector3 origin, normal, direction;
        public AttackType attackType;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public SpawnableCrateReference crateRef;
    }

    public class SurfaceData : ScriptableObject
    {
        public Color ParicleColorTint = Color.white;
        public Spawnable impactEffectSpawnable;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class SubBehaviourHealth
    {
        public float cur_hp = 100f;
        internal AIBrain Brain;

        // The attack's damage comes off the hit points; at none left the NPC dies.
        public void TakeDamage(int part, Attack attack)
        {
            if (attack == null || cur_hp <= 0f) return;
            cur_hp = Mathf.Max(cur_hp - attack.damage, 0f);
            if (cur_hp <= 0f && Brain != null && Brain.puppetMaster != null) Brain.puppetMaster.Kill();
        }
    }

    public class BehaviourBaseNav : MonoBehaviour
    {
        public SubBehaviourHealth health = new SubBehaviourHealth();
    }

    public class AIBrain : MonoBehaviour
    {
        public BehaviourBaseNav behaviour;
        public PuppetMaster puppetMaster;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        internal bool Dead;

        // The puppet dies: its muscles stop and its brain's hit points are gone.
        public void Kill()
        {
            // This stub's Kill only sets a flag and zeroes the brain's hit points. The
            // PuppetMaster it imitates switches the puppet to its dead state and fades its muscle
            // and pin weights over the kill duration.
            if (Dead) return;
            Dead = true;
            var brain = GetComponentInParent<AIBrain>();
            if (brain != null && brain.behaviour != null) brain.behaviour.health.cur_hp = 0f;
        }
    }
}
