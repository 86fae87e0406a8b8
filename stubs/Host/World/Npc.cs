// Stand-in for the game (the start): an NPC as its crate spawns it: a brain with health, a puppet and a body.
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace Host
{
    internal static partial class World
    {
        internal const string NpcBarcode = "Host.Spawnable.Npc";

        // An NPC standing at the point, facing -z (toward a player at the origin when spawned ahead of them).
        internal static GameObject SpawnNpc(Vector3 at) => AssetWarehouse.Spawn(NpcBarcode, at, Quaternion.Euler(0f, 180f, 0f));

        static GameObject MakeNpc(Vector3 at, Quaternion rotation)
        {
            var go = new GameObject("NPC (Host)");
            go.transform.SetPositionAndRotation(at, rotation);
            go.AddComponent<MarrowEntity>();
            var brain = go.AddComponent<AIBrain>();
            brain.behaviour = go.AddComponent<BehaviourBaseNav>();
            brain.behaviour.health.Brain = brain;
            brain.puppetMaster = Part<PuppetMaster>(go.transform, "PuppetMaster", Vector3.zero);
            SetLayer(Humanoid.Build(go.transform, bodies: true).transform, EnemyLayer);
            return go;
        }
    }
}
