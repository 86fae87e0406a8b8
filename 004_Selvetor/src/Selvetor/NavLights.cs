using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selvetor
{
    /// <summary>
    /// Builds a plane's navigation lights from small unlit spheres: red and green at the
    /// wingtips, white at the tail, a blinking red beacon on top and a white strobe underneath.
    /// </summary>
    internal static class NavLights
    {
        private static Material _red, _green, _white, _beacon, _strobe;
        private static Material _haloRed, _haloGreen, _haloWhite, _haloBeacon, _haloStrobe;
        private static Mesh _sphere;

        /// <summary>Spheres are drawn as children of <paramref name="root"/> and never lit.</summary>
        internal static void Attach(Transform root, float size)
        {
            var pts = new List<Vector3>();
            // Every vertex of every active child mesh is moved into root's local space, so the
            // tips hold for the whole model at any nesting depth.
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
            {
                var m = mf.sharedMesh;
                if (m == null) continue;
                var v = m.vertices;
                var toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < v.Length; i++)
                    pts.Add(toRoot.MultiplyPoint3x4(v[i]));
            }
            // A model with no vertices gets no lights.
            if (pts.Count > 0) Attach(root, Tips(pts), size);
        }

        /// <summary>Wingtip nav lights onto one model, for menus that hang their models in the air.</summary>
        internal static void Attach(Transform root, Mesh mesh, Vector3 offset, float size)
        {
            // A mesh is cached by instance id alone, so the offset from its first call stays baked
            // into its tips. The cache is never cleared.
            if (mesh == null) return;
            // Building the point list walks the whole vertex array, so the tips are
            // cached per mesh.
            var id = mesh.GetInstanceID();
            if (!_cache.TryGetValue(id, out var t))
            {
                var v = mesh.vertices;
                var pts = new List<Vector3>(v.Length);
                foreach (var p in v) pts.Add(p + offset);
                _cache[id] = t = Tips(pts);
            }
            Attach(root, t, size);
        }

        private static readonly Dictionary<int, (Vector3, Vector3, Vector3, Vector3, Vector3)> _cache = new();

        /// <summary>Red and green at the two ends of the main wing, white at the far end, anti-collision up top, strobe down below.</summary>
        private static (Vector3, Vector3, Vector3, Vector3, Vector3) Tips(List<Vector3> pts)
        {
            // Needs at least one point. Strict comparisons keep the first point found on a tie. p1
            // has the lowest x, p2 the highest x, z1 the lowest z, and top and bot the highest and
            // lowest y.
            var p1 = pts[0]; var p2 = pts[0]; var z1 = pts[0]; var top = pts[0]; var bot = pts[0];
            foreach (var p in pts)
            {
                if (p.x < p1.x) p1 = p;
                if (p.x > p2.x) p2 = p;
                if (p.z < z1.z) z1 = p;
                if (p.y > top.y) top = p;
                if (p.y < bot.y) bot = p;
            }
            // Top and bottom lights sit on the line midway between the wingtips.
            float lineX = (p1.x + p2.x) * 0.5f;
            // Only x moves. Top and bottom keep their own y and z.
            top.x = lineX;
            bot.x = lineX;
            return (p1, p2, z1, top, bot);
        }

        private static void Attach(Transform root, (Vector3 a, Vector3 b, Vector3 t, Vector3 top, Vector3 bot) t, float size)
        {
            Ensure();
            // The lights go where the mesh's vertices put the wing tips, not where the
            // mesh's own origin sits.
            var go = new GameObject("NavLights");
            var parent = go.transform;
            // The holder sits at root's origin with no local rotation or scale, so the root-space
            // points work directly as local positions.
            parent.SetParent(root, false);

            // Divides out root's x scale so size stays in world units. Size 0.2 under scale 10
            // becomes 0.02 locally. A scale at or below 0.0001 leaves size as given.
            float s = root.lossyScale.x > 0.0001f ? size / root.lossyScale.x : size;
            Light(parent, t.a, _red,   _haloRed,   s);
            Light(parent, t.b, _green, _haloGreen, s);
            Light(parent, t.t, _white, _haloWhite, s);
            // Beacon and strobe sit 0.4 of a light's size clear of the hull.
            Light(parent, t.top + Vector3.up * s * 0.4f, _beacon, _haloBeacon, s);
            Light(parent, t.bot - Vector3.up * s * 0.4f, _strobe, _haloStrobe, s);
        }

        /// <summary>Core light plus a wider faint halo, so the light reads as light and not just a red dot.</summary>
        private static void Light(Transform parent, Vector3 at, Material core, Material halo, float size)
        {
            Ball(parent, at, core, size);
            // The halo is 3.5 times the core's size.
            Ball(parent, at, halo, size * 3.5f);
        }

        private static void Ball(Transform parent, Vector3 at, Material mat, float size)
        {
            var go = new GameObject("Light");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = _sphere;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // --------------------------------------------------- blinking

        private static bool _beaconOn, _strobeOn;

        // The materials are shared by every aircraft, so blinking them at most once a
        // frame covers all of them.
        private static int _lastFrame = -1;

        internal static void Tick()
        {
            // There is nothing to blink until Ensure has built the materials.
            if (_beacon == null || Time.frameCount == _lastFrame) return;
            _lastFrame = Time.frameCount;
            float t = Time.time;
            // Red beacon, about once a second.
            bool beacon = (t % 1.1f) < 0.18f;
            // Strobe, two quick flashes then a pause.
            float cyc = t % 1.6f;
            // The beacon is lit for the first 0.18 s of every 1.1 s. The strobe is lit at 0–0.05 s
            // and 0.15–0.2 s of every 1.6 s.
            bool strobe = cyc < 0.05f || (cyc > 0.15f && cyc < 0.2f);

            // Materials change only when a state flips, not every frame.
            if (beacon != _beaconOn)
            {
                _beaconOn = beacon;
                Set(_beacon,  beacon ? new Color(1f, 0.10f, 0.05f, 1f) : new Color(0.25f, 0f, 0f, 0.6f));
                Set(_haloBeacon, beacon ? new Color(1f, 0.10f, 0.05f, 0.3f) : Color.clear);
            }
            if (strobe != _strobeOn)
            {
                _strobeOn = strobe;
                Set(_strobe,  strobe ? Color.white : new Color(0.3f, 0.3f, 0.3f, 0.6f));
                Set(_haloStrobe, strobe ? new Color(1f, 1f, 1f, 0.35f) : Color.clear);
            }
        }

        private static void Ensure()
        {
            // Rebuild if either the materials or the sphere mesh have gone.
            if (_red != null && _sphere != null) return;
            // The primitive is made only to borrow Unity's built-in sphere mesh, which stays
            // usable after the object is destroyed.
            var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphere = tmp.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(tmp);
            // Flat unlit colours; alpha kept for the halos.
            _red   = Mat(new Color(1f, 0.08f, 0.05f, 1f));
            _green = Mat(new Color(0.10f, 1f, 0.20f, 1f));
            _white = Mat(Color.white);
            // Beacon and strobe start dark.
            _beacon = Mat(new Color(0.25f, 0f, 0f, 0.6f));
            _strobe = Mat(new Color(0.3f, 0.3f, 0.3f, 0.6f));

            _haloRed   = Mat(new Color(1f, 0.08f, 0.05f, 0.22f));
            _haloGreen = Mat(new Color(0.10f, 1f, 0.20f, 0.22f));
            _haloWhite = Mat(new Color(1f, 1f, 1f, 0.18f));
            _haloBeacon = Mat(Color.clear);
            _haloStrobe = Mat(Color.clear);
            // Start in the dark state so the next flash is applied.
            _beaconOn = _strobeOn = false;
        }

        private static Material Mat(Color c)
        {
            // Sprites/Default first, with fallbacks if it is missing.
            var m = new Material(
                Shader.Find("Sprites/Default")
                ?? Shader.Find("UI/Default")
                ?? Shader.Find("Universal Render Pipeline/Unlit"));
            // Kept from being unloaded as unused when scenes change.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Just after Unity's Transparent queue (3000), so the lights draw over most
            // transparent geometry. The problem panel at 4000 still draws over them.
            m.renderQueue = 3060;
            Set(m, c);
            return m;
        }

        private static void Set(Material m, Color c)
        {
            // Built-in sprite and UI shaders use _Color, and URP Unlit uses _BaseColor.
            if (m.HasProperty("_Color"))     m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        }
    }
}
