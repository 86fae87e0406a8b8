// Stand-in for the level and the optional Quest Day Night melon (the start): the level's light, a lamp and a loose
// prop in it, and that melon's own weather and lightning.
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Host
{
    public sealed partial class Game
    {
        // The level's light: its light probes and its baked lightmap both read this level (0 = pitch black).
        [Verb("light", "light <level 0..1>")]
        void LightLevel(string[] w)
        {
            float v = F(w[1]);
            var sh = new SphericalHarmonicsL2();
            for (int c = 0; c < 3; c++) sh[c, 0] = v;
            LightProbes.Ambient = sh;
            byte b = (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
            var map = new Texture2D(1, 1) { name = "Host.Level.Lightmap" };
            map.SetPixels32(new[] { new Color32(b, b, b, 255) });
            map.Apply();
            LightmapSettings.lightmaps = new[] { new LightmapData { lightmapColor = map } };
            Print($"[Host] light level {v:0.###}");
        }

        // A point light standing in the level.
        [Verb("lamp", "lamp x y z [intensity]")]
        void Lamp(string[] w)
        {
            var go = new GameObject("Lamp");
            go.transform.position = V(w, 1);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.intensity = w.Length > 4 ? F(w[4]) : 3f;
            l.range = 20f;
            Print($"[Host] lamp at {string.Join(" ", w.Skip(1).Take(3))}");
        }

        // A loose box floating in the air (the stand-in physics has no floor contact, so it has no gravity).
        [Verb("prop", "prop x y z")]
        void Prop(string[] w)
        {
            var go = new GameObject("Prop");
            go.transform.position = V(w, 1);
            go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            go.AddComponent<Rigidbody>().useGravity = false;
            Print($"[Host] prop at {string.Join(" ", w.Skip(1).Take(3))}");
        }

        // Quest Day Night's own weather: set its values, or print what its sky shows now.
        [Verb("weather", "weather [v0 v1 ...]")]
        void Weather(string[] w)
        {
            var shown = QuestWeather(w.Skip(1).Select(F).ToArray());
            Print("[Host] weather " + string.Join(" ", shown.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture))));
        }

        // A lightning strike of Quest Day Night's own weather.
        [Verb("lightning", "lightning x z [seed]")]
        void Lightning(string[] w)
        {
            QuestStrike(F(w[1]), F(w[2]), w.Length > 3 ? int.Parse(w[3]) : 1);
            Print("[Host] lightning rolled");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static float[] QuestWeather(float[] set)
        {
            for (int i = 0; i < set.Length && i < QuestDayNight.Sync.Own.Length; i++) QuestDayNight.Sync.Own[i] = set[i];
            var shown = new float[QuestDayNight.Sync.Own.Length];
            QuestDayNight.Sync.Read(shown);
            return shown;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void QuestStrike(float x, float z, int seed) => QuestDayNight.Sync.Roll(x, z, seed);
    }
}
