// Stand-in for the game (Il2CppSLZ.Marrow.Warehouse): crates named by barcode and the spawner that makes them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id; }
        public string ID { get; }
    }

    public class SpawnableCrateReference
    {
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
        public Barcode Barcode { get; }
    }

    public class AssetWarehouse
    {
        // Crates the game (or the host) knows, by barcode: each makes its object at a pose.
        internal static readonly Dictionary<string, Func<Vector3, Quaternion, GameObject>> Crates = new Dictionary<string, Func<Vector3, Quaternion, GameObject>>();

        internal static GameObject Spawn(string barcode, Vector3 position, Quaternion rotation)
            => barcode != null && Crates.TryGetValue(barcode, out var make) ? make(position, rotation) : null;
    }
}
