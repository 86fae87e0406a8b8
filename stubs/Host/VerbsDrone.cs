// Stand-in for the player and the game (the start): what the headset shows.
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
    }
}
