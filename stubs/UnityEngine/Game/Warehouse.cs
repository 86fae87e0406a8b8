// Stand-in for the game (Il2CppSLZ.Marrow.Warehouse, .Pool): crates and data cards by barcode, spawns and their pool.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id; }
        public string ID { get; }
    }

    public class Scannable : ScriptableObject
    {
        public Barcode Barcode { get; internal set; }
    }

    public class Crate : Scannable { }

    public class SpawnableCrate : Crate
    {
        // Hands over the crate's object as loaded: an inactive template to copy from.
        public void LoadAsset(Il2CppSystem.Action<GameObject> loaded)
        {
            // The callback runs before LoadAsset returns, with whatever the crate's factory makes
            // at the origin, set inactive, or with null for a barcode no factory is registered
            // under. In the game, the crate's asset loads asynchronously, so the callback can come
            // on a later frame.
            var go = AssetWarehouse.Make(Barcode.ID, Vector3.zero, Quaternion.identity);
            if (go != null) go.SetActive(false);
            loaded?.Invoke(go);
        }
    }

    public class DataCard : Scannable { }

    public class MarrowAssetT<T>
    {
        public T Asset;
    }

    public class SurfaceDataCard : DataCard
    {
        public MarrowAssetT<SurfaceData> SurfaceData = new MarrowAssetT<SurfaceData>();
    }

    public class SpawnableCrateReference
    {
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
        public Barcode Barcode { get; }
        public bool IsValid() => Barcode != null && AssetWarehouse.Crates.ContainsKey(Barcode.ID ?? "");
    }

    public class DataCardReference<T> where T : DataCard
    {
        public DataCardReference(string barcode) { Barcode = new Barcode(barcode); }
        public Barcode Barcode { get; }
        public T DataCard => Barcode != null && AssetWarehouse.DataCards.TryGetValue(Barcode.ID ?? "", out var c) ? c as T : null;
        public bool IsValid() => DataCard != null;
    }

    public class AssetWarehouse
    {
        // Crates the game (or the host) knows, by barcode: each makes its object at a pose.
        internal static readonly Dictionary<string, Func<Vector3, Quaternion, GameObject>> Crates = new Dictionary<string, Func<Vector3, Quaternion, GameObject>>();
        internal static readonly Dictionary<string, DataCard> DataCards = new Dictionary<string, DataCard>();
        static readonly Dictionary<string, SpawnableCrate> _crates = new Dictionary<string, SpawnableCrate>();

        public static AssetWarehouse Instance { get; } = new AssetWarehouse();

        public bool TryGetCrate(Barcode barcode, out Crate crate)
        {
            crate = barcode != null ? CrateOf(barcode.ID) : null;
            return crate != null;
        }

        static SpawnableCrate CrateOf(string id)
        {
            if (id == null || !Crates.ContainsKey(id)) return null;
            if (!_crates.TryGetValue(id, out var c)) _crates[id] = c = new SpawnableCrate { name = id, Barcode = new Barcode(id) };
            return c;
        }

        internal static GameObject Make(string barcode, Vector3 position, Quaternion rotation)
            => barcode != null && Crates.TryGetValue(barcode, out var make) ? make(position, rotation) : null;

        // Every spawn, for the multiplayer mod to sync.
        internal static event Action<string, GameObject> Spawned;

        // A spawn is pooled: it carries its crate and goes back to the pool when despawned.
        internal static GameObject Spawn(string barcode, Vector3 position, Quaternion rotation)
        {
            var go = Make(barcode, position, rotation);
            if (go == null) return null;
            var poolee = go.GetComponent<Poolee>() ?? go.AddComponent<Poolee>();
            poolee.SpawnableCrate = CrateOf(barcode);
            Spawned?.Invoke(barcode, go);
            return go;
        }
    }

    public class MarrowSettings : ScriptableObject
    {
        public DataCardReference<SurfaceDataCard> DefaultSurfaceDataCard;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public Warehouse.SpawnableCrate SpawnableCrate;
        internal Action<GameObject> OnDespawn;

        public void Despawn()
        {
            if (!gameObject.activeSelf) return;
            gameObject.SetActive(false);
            OnDespawn?.Invoke(gameObject);
        }
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public static class MarrowGame
    {
        public static Warehouse.MarrowSettings marrowSettings { get; internal set; } = new Warehouse.MarrowSettings();
    }
}
