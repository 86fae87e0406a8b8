// Stand-in for the player and the game (the start): what the headset shows, letting go of a held thing, and a
// content pack's spawnable crates installed.
using System.Linq;
using System.Text;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        // The enabled eye camera drawn last, then each textured panel it carries, a character per 4x4 pixels:
        // ' ' clear, '.' dark, 'R' red, 'G' green, 'A' amber, 'W' white or grey, '#' other.
        [Verb("look", "look")]
        void Look(string[] w)
        {
            var eyes = Object.FindObjectsOfType<Camera>()
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && c.targetTexture == null && c.stereoTargetEye != StereoTargetEyeMask.None)
                .OrderBy(c => c.depth).LastOrDefault();
            Print("[Host] eyes: " + (eyes == null ? "nothing" : PathOf(eyes.transform)));
            if (eyes == null) return;
            foreach (var r in eyes.GetComponentsInChildren<Renderer>())
            {
                var mat = r.sharedMaterial;
                if (!r.enabled || mat == null || !(mat.mainTexture is Texture2D tex)) continue;
                Print($"[Host] panel {r.gameObject.name} {tex.width}x{tex.height}");
                var px = (Color32[])tex.GetPixels32();
                bool topFirst = mat.mainTextureScale.y < 0f;
                for (int by = 0; by < tex.height; by += 4)
                {
                    var line = new StringBuilder("[Host] |");
                    for (int bx = 0; bx < tex.width; bx += 4)
                    {
                        char best = ' ';
                        for (int y = by; y < by + 4 && y < tex.height; y++)
                            for (int x = bx; x < bx + 4 && x < tex.width; x++)
                            {
                                char c = Shade(px[(topFirst ? y : tex.height - 1 - y) * tex.width + x]);
                                if (" .".IndexOf(best) >= 0 && c != ' ') best = c;
                            }
                        line.Append(best);
                    }
                    Print(line.ToString().TrimEnd());
                }
            }
        }

        // The hand opens: what it held falls free.
        [Verb("drop", "drop <left|right>")]
        void Drop(string[] w)
        {
            var hand = HandOf(w[1]);
            var grip = hand.AttachedReceiver;
            if (grip == null) { Print("[Host] nothing in the " + w[1] + " hand"); return; }
            grip.ForceDetach(hand);
            var host = grip.Host;
            if (host != null && host.Rb != null) host.Rb.isKinematic = false;
            Print("[Host] let go of " + (host != null ? host.name : grip.name));
        }

        // A content pack's crate, installed: spawning it makes an object named after the barcode's last part.
        [Verb("pallet", "pallet <crate barcode>")]
        void Pallet(string[] w)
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

        static char Shade(Color32 c)
        {
            if (c.a < 8) return ' ';
            int hi = System.Math.Max(c.r, System.Math.Max(c.g, c.b)), lo = System.Math.Min(c.r, System.Math.Min(c.g, c.b));
            if (hi < 60) return '.';
            if (hi - lo < 60) return 'W';
            if (c.r == hi && c.g < c.r / 2) return 'R';
            if (c.g == hi && c.r < c.g / 2) return 'G';
            return c.r == hi && c.b < c.g / 2 ? 'A' : '#';
        }

        static string PathOf(Transform t)
        {
            var path = t.name;
            for (t = t.parent; t != null; t = t.parent) path = t.name + "/" + path;
            return path;
        }
    }
}
