// Stand-in for the player (the start): what the headset shows and what can be heard.
using System.Linq;
using UnityEngine;

namespace Host
{
    public sealed partial class Game
    {
        // The camera the headset shows (the enabled eye camera drawn last) and the screens hung in front of it.
        [Verb("view", "view")]
        void View(string[] w)
        {
            var cam = Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled && c.targetTexture == null && c.stereoTargetEye != StereoTargetEyeMask.None)
                .OrderByDescending(c => c.depth).FirstOrDefault();
            if (cam == null) { Print("[Host] view: nothing"); return; }
            var t = cam.transform;
            Print($"[Host] view: {PathOf(t)} @ ({t.position.x:F2}, {t.position.y:F2}, {t.position.z:F2}) looking ({t.forward.x:F2}, {t.forward.y:F2}, {t.forward.z:F2})"
                + (cam.clearFlags == CameraClearFlags.SolidColor ? $", sky ({cam.backgroundColor.r:F2}, {cam.backgroundColor.g:F2}, {cam.backgroundColor.b:F2})" : ""));
            foreach (var r in cam.GetComponentsInChildren<MeshRenderer>())
                if (r.sharedMaterial?.GetTexture("_MainTex") is Texture2D tex)
                    Print($"[Host] screen: {r.name} {tex.width}x{tex.height}, {tex.GetPixels32().Count(p => p.a > 0)} pixels lit");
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
