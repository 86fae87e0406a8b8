// Stand-in for the player and the game (the start): letting go of what a hand holds, installing a content pack's
// spawnable crate, and how hurt everyone is.
using BoneLib;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        // The hand opens: what it held is free and falls, unless the other hand still holds it.
        [Verb("drop", "drop <left|right>")]
        void Drop(string[] w)
        {
            var hand = HandOf(w[1]);
            var grip = hand.AttachedReceiver;
            if (grip == null) { Print($"[Host] the {w[1]} hand holds nothing"); return; }
            var host = grip.Host;
            grip.ForceDetach(hand);
            if (host != null && host.Rb != null && !host.IsAttached) host.Rb.isKinematic = false;
            Print($"[Host] {w[1]} hand let go of {PathOf(grip.transform)}");
        }

        // A content pack's crate, installed: spawning it makes an object named after the barcode's last part.
        [Verb("install", "install <crate barcode>")]
        void Install(string[] w)
        {
            string name = w[1].Substring(w[1].LastIndexOf('.') + 1);
            AssetWarehouse.Crates[w[1]] = (at, turn) =>
            {
                var go = new GameObject(name);
                go.transform.SetPositionAndRotation(at, turn);
                return go;
            };
            Print("[Host] crate installed: " + w[1]);
        }

        // The player's health and every NPC's hit points.
        [Verb("health", "health")]
        void Health(string[] w)
        {
            var h = Player.RigManager != null ? Player.RigManager.health : null;
            if (h != null) Print($"[Host] player health {h.curr_Health:0.#}/{h.max_Health:0.#}{(h.curr_Health <= 0f ? ": dead" : "")}");
            foreach (var b in Object.FindObjectsOfType<AIBrain>())
            {
                Print($"[Host] {b.name} @ {b.transform.position} hp {b.behaviour.health.cur_hp:0.#}");
            }
        }

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
    }
}
