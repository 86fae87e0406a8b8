using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow.Warehouse;

namespace Selvetor;

/// <summary>
/// Loads the object of a Marrow spawnable crate, looked up by barcode through
/// the AssetWarehouse.
/// </summary>
static class CrateAsset
{
    /// <summary>The crate with that barcode, if the game recognizes it (none
    /// => false). done gets called with the loaded object.</summary>
    internal static bool Load(string barcode, Action<GameObject> done)
    {
        var warehouse = AssetWarehouse.Instance;
        // Returns false without calling done when the warehouse isn't ready or the barcode isn't a
        // spawnable crate.
        if (warehouse == null
            || !warehouse.TryGetCrate(new Barcode(barcode), out var pallet)
            || pallet == null)
            return false;

        var spawnable = pallet.TryCast<SpawnableCrate>();
        if (spawnable == null) return false;
        // Exceptions in done are caught and logged so they don't propagate back through the game's
        // load callback.
        Action<GameObject> cb = go => { try { done(go); } catch (Exception e) { IxvaVel.Log.Warning("Loading " + barcode + " failed: " + e.Message); } };
        // handed over as an Il2CppSystem.Action<GameObject>
        spawnable.LoadAsset((Il2CppSystem.Action<GameObject>)cb);
        return true;
    }
}
