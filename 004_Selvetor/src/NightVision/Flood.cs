using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace NightVision
{
    // Lays a flat, dim stand-in over each of the map's own lightmaps, and gives them back.
    internal static class Flood
    {
        static readonly Dictionary<int, Texture2D> _real = new Dictionary<int, Texture2D>();
        static readonly List<Texture2D> _standIns = new List<Texture2D>();   // every one made, so a new map never leaves an old one behind

        const float CheckEvery = 1f;
        static float _nextCheck;

        internal static bool Set(bool on)
        {
            if (on) return Swap();
            Restore();
            return false;
        }

        // Takes over lightmaps that were put in since, at most once a second.
        internal static void Refresh()
        {
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + CheckEvery;
            Swap();
        }

        // A different map: the maps it had taken over belong to a level that has gone.
        internal static void Forget()
        {
            foreach (Texture2D t in _standIns) if (t != null) UnityEngine.Object.Destroy(t);
            _standIns.Clear();
            _real.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Swap()
        {
            Il2CppReferenceArray<LightmapData> maps = LightmapSettings.lightmaps;
            // Returns false with nothing taken, so the caller keeps the flood off and asks again
            // on a later reading.
            if (maps == null || maps.Length == 0) return false;   // might only mean they have not been handed over yet, so it is asked again later
            bool any = false, changed = false;
            for (int i = 0; i < maps.Length; i++)
            {
                LightmapData m = maps[i];
                Texture2D real = m?.lightmapColor;
                if (real == null) continue;
                any = true;
                if (_real.ContainsKey(real.GetInstanceID())) continue;   // one of ours already

                Texture2D flat = NewStandIn();
                _standIns.Add(flat);
                _real[flat.GetInstanceID()] = real;       // keyed by the stand-in, so the real one can be given back
                m.lightmapColor = flat;
                changed = true;
            }
            // The array is written back only on a change, so the engine gets the new lightmap
            // textures once per swap.
            if (changed) LightmapSettings.lightmaps = maps;
            return any;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Restore()
        {
            Il2CppReferenceArray<LightmapData> maps = LightmapSettings.lightmaps;
            bool did = false;
            if (maps != null)
                for (int i = 0; i < maps.Length; i++)
                {
                    LightmapData m = maps[i];
                    Texture2D cur = m?.lightmapColor;
                    // Only maps found in _real are given back. A lightmap the level put in itself
                    // is left alone.
                    if (cur == null || !_real.TryGetValue(cur.GetInstanceID(), out Texture2D was) || was == null) continue;   // not one of ours
                    m.lightmapColor = was;
                    did = true;
                }
            if (did) LightmapSettings.lightmaps = maps;
            Forget();
        }

        static Texture2D NewStandIn()
        {
            // Quarter grey in linear terms, given in the encoding the target wants; the + 0.5
            // rounds to the nearest byte.
            byte v = (byte)(255f * Intensifier.Shade(0.25f) + 0.5f);
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "IxvaVel_NightVision_Even", hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.SetPixels32(new[] { new Color32(v, v, v, 84) });
            t.Apply(false, true);
            return t;
        }
    }
}
