// Stand-in for the player (the start): what the headset shows and what can be heard.
using System.Linq;
using System.Text;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        // The camera the headset shows (the enabled eye camera drawn last) and each textured screen it carries, a
        // character per 4x4 pixels: ' ' clear, '.' dark, 'R' red, 'G' green, 'A' amber, 'W' white or grey, '#' other.
        [Verb("view", "view")]
        void View(string[] w)
        {
            var cam = Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled && c.targetTexture == null && c.stereoTargetEye != StereoTargetEyeMask.None)
                .OrderBy(c => c.depth).LastOrDefault();
            if (cam == null) { Print("[Host] view: nothing"); return; }
            var t = cam.transform;
            Print($"[Host] view: {PathOf(t)} @ {t.position} looking {t.forward}"
                + (cam.clearFlags == CameraClearFlags.SolidColor ? $", sky ({cam.backgroundColor.r:F2}, {cam.backgroundColor.g:F2}, {cam.backgroundColor.b:F2})" : ""));
            foreach (var r in cam.GetComponentsInChildren<Renderer>())
            {
                var mat = r.sharedMaterial;
                if (!r.enabled || mat == null || !(mat.mainTexture is Texture2D tex)) continue;
                var px = (Color32[])tex.GetPixels32();
                Print($"[Host] screen: {r.name} {tex.width}x{tex.height}, {px.Count(p => p.a > 0)} pixels lit");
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

        // What can be heard: every playing sound, by its clip, where it plays.
        [Verb("sounds", "sounds")]
        void Sounds(string[] w)
        {
            foreach (var a in Object.FindObjectsOfType<AudioSource>())
                if (a.isActiveAndEnabled && a.isPlaying && a.clip != null)
                    Print($"[Host] sound {a.clip.name} from {PathOf(a.transform)}");
        }
    }
}
