// Stand-in for the player (the start): the typed commands that press the menu, move and use the rig, and look at
// the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.XR;

namespace Host
{
    // A command that another file of the host adds: [Verb("name", "usage")] void Name(string[] words).
    [AttributeUsage(AttributeTargets.Method)]
    sealed class VerbAttribute : Attribute
    {
        public VerbAttribute(string name, string usage) { Name = name; Usage = usage; }
        public string Name { get; }
        public string Usage { get; }
    }

    public sealed partial class Game
    {
        readonly Dictionary<string, Gun> _guns = new Dictionary<string, Gun>();

        const string Help = "commands: menu [page path] | press <path> | set <path> <value> | frames <n> | wait <seconds> | "
            + "input <left|right> <trigger|grip|a|b|menu|stick> <value> [y] | pose <head|left|right> x y z [pitch yaw roll] | "
            + "gun <left|right> | mag <left|right> | fire <left|right> [times] | npc x y z | level [title] | "
            + "timeline <record|stop|play> | scene [filter] | quit";

        void Command(string line)
        {
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            string rest = line.Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "menu": PrintPage(rest.Length == 0 ? Page.Root : PageAt(rest), ""); break;
                case "press": Press(rest); break;
                case "set": Set(rest.Substring(0, rest.LastIndexOf(' ')), rest.Substring(rest.LastIndexOf(' ') + 1)); break;
                case "frames": for (int i = int.Parse(w[1]); i > 0; i--) Frame(); break;
                case "wait": for (float t = F(w[1]); t > 0; t -= FrameSeconds) Frame(); break;
                case "input": Input(w); break;
                case "pose":
                    var euler = w.Length >= 8 ? V(w, 5) : Vector3.zero;
                    World.SetPose(w[1], V(w, 2), Quaternion.Euler(euler));
                    break;
                case "gun": _guns[w[1]] = World.GiveGun(HandOf(w[1])); Print($"[Host] gun in the {w[1]} hand"); break;
                case "mag": World.GiveMagazine(HandOf(w[1]), _guns.Values.FirstOrDefault()); Print($"[Host] magazine in the {w[1]} hand"); break;
                case "fire":
                    for (int i = w.Length > 2 ? int.Parse(w[2]) : 1; i > 0; i--)
                    {
                        Print(World.PullTrigger(_guns[w[1]]) ? "[Host] bang" : "[Host] click");
                        Frame();
                    }
                    break;
                case "npc": World.SpawnNpc(V(w, 1)); Print("[Host] NPC spawned"); break;
                case "level": LoadLevel(rest.Length > 0 ? rest : "Host Test Level", "Host.Level.Floor"); break;
                case "timeline": TimelineCommand(w[1]); Print("[Host] timeline " + w[1]); break;
                case "scene": Scene(rest); break;
                case "quit": Quit(); break;
                default:
                    var verb = typeof(Game).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                        .FirstOrDefault(m => m.GetCustomAttribute<VerbAttribute>()?.Name == w[0]);
                    if (verb != null) verb.Invoke(this, new object[] { w });
                    else Print("[Host] " + Help + string.Concat(typeof(Game).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Select(m => m.GetCustomAttribute<VerbAttribute>()).Where(a => a != null).Select(a => " | " + a.Usage)));
                    break;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void TimelineCommand(string what)
        {
            if (what == "record") Timeline.Studio.Record();
            else if (what == "stop") Timeline.Studio.Stop();
            else Timeline.Studio.Play();
        }

        static Hand HandOf(string side) => side == "left" ? Player.LeftHand : Player.RightHand;

        // Buttons and axes of a controller, as the XR device reports them.
        void Input(string[] w)
        {
            var node = w[1] == "left" ? XRNode.LeftHand : XRNode.RightHand;
            float v = F(w[3]);
            switch (w[2])
            {
                // Unity's InputDevices can only read devices. Set here writes the value a
                // controller would report, so the trigger axis and its button are set together.
                case "trigger": InputDevices.Set(node, CommonUsages.trigger, v); InputDevices.Set(node, CommonUsages.triggerButton, v > 0.5f); break;
                case "grip": InputDevices.Set(node, CommonUsages.grip, v); InputDevices.Set(node, CommonUsages.gripButton, v > 0.5f); break;
                case "a": case "x": InputDevices.Set(node, CommonUsages.primaryButton, v > 0.5f); break;
                case "b": case "y": InputDevices.Set(node, CommonUsages.secondaryButton, v > 0.5f); break;
                case "menu": InputDevices.Set(node, CommonUsages.menuButton, v > 0.5f); break;
                case "stick": InputDevices.Set(node, CommonUsages.primary2DAxis, new Vector2(v, w.Length > 4 ? F(w[4]) : 0f)); break;
                default: Print("[Host] unknown input " + w[2]); return;
            }
        }

        // A path names elements from the root page down, e.g. "IxvaVel/AC-130/Spawn AC-130".
        static Element ElementAt(string path)
        {
            var page = Page.Root;
            var parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                // Element names may hold '/': take the longest run of parts that names one.
                Element found = null; int used = 0;
                for (int j = parts.Length; j > i && found == null; j--)
                {
                    var name = string.Join("/", parts, i, j - i);
                    found = page.Elements.FirstOrDefault(e => e.ElementName == name);
                    used = j - i;
                }
                if (found == null) throw new ArgumentException($"no \"{parts[i]}\" on page {page.Name}");
                i += used - 1;
                if (i == parts.Length - 1) return found;
                page = (found as PageLinkElement)?.LinkedPage ?? throw new ArgumentException(found.ElementName + " is not a page");
            }
            throw new ArgumentException("empty path");
        }

        static Page PageAt(string path) => ((PageLinkElement)ElementAt(path)).LinkedPage;

        void Press(string path)
        {
            var e = ElementAt(path);
            e.Press();
            Print($"[Host] pressed {path}");
        }

        void Set(string path, string value)
        {
            var e = ElementAt(path);
            e.Set(value);
            Print($"[Host] {path}: {e.Shown}");
        }

        void PrintPage(Page page, string indent)
        {
            if (indent.Length == 0) Print($"[Menu] {page.Name}");
            foreach (var e in page.Elements)
            {
                Print($"[Menu] {indent}  {e.Shown}");
                if (e is PageLinkElement link && indent.Length < 40) PrintPage(link.LinkedPage, indent + "  ");
            }
        }

        // Every active object, by its path, with its world position.
        void Scene(string filter)
        {
            // Unity's GameObject has no All collection; here it holds every live object. It is
            // copied first so that nothing the loop touches changes the collection mid-walk.
            foreach (var go in GameObject.All.ToList())
            {
                if (!go.activeInHierarchy) continue;
                var path = go.name;
                for (var t = go.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                if (filter.Length > 0 && path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                Print($"[Scene] {path} @ {go.transform.position}");
            }
        }
    }
}
