// Stand-in for the player and the game (the start): letting go of a held item, and installing a mod's spawnable.
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        // The hand opens: what it held is free and falls.
        [Verb("drop", "drop <left|right>")]
        void Drop(string[] w)
        {
            var hand = HandOf(w[1]);
            var grip = hand.AttachedReceiver;
            if (grip == null) { Print("[Host] the " + w[1] + " hand holds nothing"); return; }
            grip.ForceDetach(hand);
            var host = grip.Host;
            if (host != null && host.Rb != null) host.Rb.isKinematic = false;
            Print("[Host] let go with the " + w[1] + " hand");
        }

        // A mod that adds a spawnable crate by its barcode: spawning it makes a plain object of that name.
        [Verb("install", "install <barcode>")]
        void Install(string[] w)
        {
            string barcode = w[1];
            AssetWarehouse.Crates[barcode] = (at, turn) =>
            {
                var go = new GameObject(barcode);
                go.transform.SetPositionAndRotation(at, turn);
                return go;
            };
            Print("[Host] installed " + barcode);
        }
    }
}
