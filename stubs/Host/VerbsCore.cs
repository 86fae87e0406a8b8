// Stand-in for the player and other mods (the start): ragdolling, the magazine release, and other mods' BoneMenu pages.
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        // The player's body goes limp (a hard hit, a fall) or gets back up.
        [Verb("ragdoll", "ragdoll <on|off>")]
        void Ragdoll(string[] w)
        {
            var rig = Player.PhysicsRig;
            if (w.Length > 1 && w[1] == "off") rig.UnRagdollRig(); else rig.RagdollRig();
            Print("[Host] ragdoll " + (w.Length > 1 ? w[1] : "on"));
        }

        // The magazine release of the gun in the hand: its magazine drops out.
        [Verb("eject", "eject <left|right>")]
        void EjectMagazine(string[] w)
        {
            var hand = HandOf(w[1]);
            var gun = hand.m_CurrentAttachedGO != null ? hand.m_CurrentAttachedGO.GetComponentInParent<Gun>() : null;
            var mag = gun != null && gun.ammoSocket.LockedPlug != null ? gun.ammoSocket.LockedPlug.GetComponentInParent<Magazine>() : null;
            if (mag == null) { Print("[Host] no magazine to eject"); return; }
            mag.OnEject();
            Print($"[Host] magazine out of the {w[1]} gun");
        }

        // Another installed mod puts its page on the main BoneMenu page.
        [Verb("modpage", "modpage <name>")]
        void ModPage(string[] w)
        {
            string name = string.Join(" ", w.Skip(1));
            Page.Root.CreatePage(name, Color.cyan);
            Print($"[Host] {name} page on BoneMenu");
        }

        // What a menu-manager mod does: a link taken off the main BoneMenu page.
        [Verb("unlink", "unlink <name>")]
        void Unlink(string[] w)
        {
            string name = string.Join(" ", w.Skip(1));
            foreach (var e in Page.Root.Elements.Where(e => e is PageLinkElement && e.ElementName == name).ToList()) Page.Root.Remove(e);
            Print($"[Host] {name} link removed from BoneMenu");
        }
    }
}
