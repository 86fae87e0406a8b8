// Stand-in for the player and the game (the start): letting go of a held item, installing a mod's spawnable, what
// the headset shows and how hurt everyone is.
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow.AI;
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
    
        // The camera the headset shows (the enabled eye camera drawn last) and the screens hung in front of it.
        [Verb("view", "view")]
        void View(string[] w)
        {
            var cam = Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled && c.targetTexture == null && c.stereoTargetEye != StereoTargetEyeMask.None)
                .OrderByDescending(c => c.depth).FirstOrDefault();
            if (cam == null) { Print("[Host] view: nothing"); return; }
            var t = cam.transform;
            Print($"[Host] view: {PathOf(t)} @ ({t.position.x:F2}, {t.position.y:F2}, {t.position.z:F2}) looking ({t.forward.x:F2}, {t.forward.y:F2}, {t.forward.z:F2})");
            foreach (var r in cam.GetComponentsInChildren<MeshRenderer>())
                if (r.sharedMaterial?.GetTexture("_MainTex") is Texture2D tex)
                    Print($"[Host] screen: {r.name} {tex.width}x{tex.height}, {tex.GetPixels32().Count(p => p.a > 0)} pixels lit");
        }

        // The player's health and every NPC's hit points.
        [Verb("health", "health")]
        void Health(string[] w)
        {
            var h = Player.RigManager?.health;
            if (h != null) Print($"[Host] player health {h.curr_Health:F1}/{h.max_Health:F0}");
            foreach (var b in Object.FindObjectsOfType<AIBrain>())
            {
                var p = b.transform.position;
                Print($"[Host] {b.name} @ ({p.x:F2}, {p.y:F2}, {p.z:F2}) hp {b.behaviour.health.cur_hp:F1}");
            }
        }

        // What can be heard: every playing sound, by its clip, where it plays.
        [Verb("sounds", "sounds")]
        void Sounds(string[] w)
        {
            foreach (var a in Object.FindObjectsOfType<AudioSource>())
                if (a.isActiveAndEnabled && a.isPlaying && a.clip != null)
                    Print($"[Host] sound {a.clip.name} from {PathOf(a.transform)}");
        }

        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
    }
}
