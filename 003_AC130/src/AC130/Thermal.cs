/*
 * Turns the scene into a thermal image by swapping each renderer's shared materials for flat unlit
 * greys, painting people with one shared hot material, and placing capsule markers over distant
 * people. Enable only arms the mode; the work happens in Tick, which the caller runs with the
 * camera position: every three seconds of unscaled time it rescans people and level renderers, and
 * on each call it converts up to four queued textures into contrast-stretched grey maps. Every
 * swapped renderer is stored by instance id with its original material array, which Disable puts
 * back; that store also keeps a renderer from being swapped twice. Thermal materials and grey maps
 * are cached per source id and outlive Disable; only OnLevelUnloaded destroys them.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace AC130;

internal static class Thermal
{
    internal static bool On { get; private set; }
    /// <summary>
    /// Black-hot turns people and markers near-black and uses the brighter BhotLevel for surfaces.
    /// </summary>
    internal static bool BlackHot { get; private set; }

    /// <summary>
    /// Sky colour matching the current polarity: light grey under black-hot, dark grey under
    /// white-hot.
    /// </summary>
    internal static Color SkyColor => BlackHot ? new Color(0.88f, 0.88f, 0.88f) : new Color(0.3f, 0.3f, 0.3f);

    internal static void Enable()
    {
        On = true;
        // Zero makes the first Tick scan at once, and clearing _reported lets that scan log its
        // counts again.
        _nextScan = 0f;
        _reported = false;
        _worldCount = 0;
    }

    internal static void Disable()
    {
        // Returns early when already off, so nothing is restored twice.
        if (!On) return;
        On = false;
        foreach (Swapped s in _swapped.Values)
        {
            // Each renderer gets back the array captured before its first swap; destroyed
            // renderers fall to the null check or the swallowed exception.
            try { if (s.R != null && s.Original != null) s.R.sharedMaterials = s.Original; }
            catch { }
        }
        _swapped.Clear();
        _pending.Clear();
        foreach (LODGroup l in _lods)
        {
            try { if (l != null) l.ForceLOD(-1); } // -1 hands LOD selection back to the group
            catch { }
        }
        _lods.Clear();
        // Markers are reachable only through _persons, so they are destroyed before it is cleared.
        foreach (Person p in _persons.Values)
            if (p.Marker != null) Object.Destroy(p.Marker.gameObject);
        _persons.Clear();
    }

    internal static void ToggleMode()
    {
        // Polarity is changed in place on the shared hot material and every cached thermal
        // material, so swapped renderers update without a rescan.
        BlackHot = !BlackHot;
        SetHotColor();
        foreach (ThermalMat t in _thermal.Values) SetLevel(t);
    }

    internal static void Tick(Vector3 camPos)
    {
        if (!On) return;
        // At most four texture conversions per frame spread the GPU readback cost; a failing item
        // is simply dropped.
        for (int i = 0; i < 4 && _pending.Count > 0; i++)
        {
            Pending p = _pending.Dequeue();
            try { ApplyGrey(p); }
            catch { }
        }
        if (Time.unscaledTime >= _nextScan)
        {
            // Unscaled time keeps scans running while game time is slowed or paused.
            _nextScan = Time.unscaledTime + 3f;
            Scan();
        }
        UpdateMarkers(camPos);
    }

    // ----- Scan ------------------------------------------------------------------------------------------------

    private static void Scan()
    {
        // People are found first so World can skip their renderers through _peopleIds.
        try { FindPeople(); }
        catch (System.Exception e) { Warn("people", e); }

        Material clothes = Hot();
        foreach (Renderer r in _peopleList)
        {
            try
            {
                if (r == null) continue;
                int id = r.GetInstanceID();
                if (_swapped.TryGetValue(id, out Swapped s))
                {
                    // Re-apply every scan: the renderer's materials may have been replaced since.
                    r.sharedMaterials = Fill(s.Original?.Length ?? 1, clothes);
                    continue;
                }
                // The original array is captured only on first sight, so a later restore returns
                // the pre-thermal materials rather than the hot fill.
                var original = r.sharedMaterials;
                // Every slot gets the hot material; a null array still yields one slot.
                r.sharedMaterials = Fill(original != null ? original.Length : 1, clothes);
                _swapped[id] = new Swapped { R = r, Original = original };
            }
            catch (System.Exception e) { Warn("person", e); }
        }

        try
        {
            // FindObjectsOfType returns only active objects, so renderers that appear or activate
            // later are caught on later scans.
            foreach (MeshRenderer r in Object.FindObjectsOfType<MeshRenderer>()) World(r);
        }
        catch (System.Exception e) { Warn("level meshes", e); }
        try
        {
            foreach (SkinnedMeshRenderer r in Object.FindObjectsOfType<SkinnedMeshRenderer>()) World(r);
        }
        catch (System.Exception e) { Warn("level skinned meshes", e); }

        if (!_reported)
        {
            _reported = true;
            AC130Mod.Log.Msg($"Thermal on: {_worldCount} surfaces, {_persons.Count} people");
        }
    }

    private static void World(Renderer r)
    {
        try
        {
            // Disabled renderers are not recorded, so they are retried on every scan.
            if (r == null || !r.enabled) return;
            int id = r.GetInstanceID();
            // People keep the hot material, and a second swap would overwrite the stored original
            // with thermal materials.
            if (_swapped.ContainsKey(id) || _peopleIds.Contains(id)) return;
            var mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0) return;
            if (Skip(r, mats)) return;

            var thermal = new Il2CppReferenceArray<Material>(mats.Length);
            for (int i = 0; i < mats.Length; i++) thermal[i] = ThermalFor(mats[i]);
            r.sharedMaterials = thermal;
            _swapped[id] = new Swapped { R = r, Original = mats };
            _worldCount++;
        }
        catch (System.Exception e) { Warn("surface", e); }
    }

    /// <summary>
    /// Skips the mod's own HUD and effect objects by name prefix, and UI, sprite and particle
    /// shaders judged from the first material only.
    /// </summary>
    private static bool Skip(Renderer r, Il2CppReferenceArray<Material> mats)
    {
        string n = r.gameObject.name;
        if (n.StartsWith("AC130_HUD") || n.StartsWith("AC130_Impact") || n.StartsWith("AC130_Explosion")
            || n.StartsWith("AC130_Heat")) return true;
        Material m = mats[0];
        if (m != null)
        {
            Shader s = m.shader;
            string sn = s != null ? s.name : "";
            if (sn == "UI/Default" || sn.StartsWith("Sprites/") || sn.Contains("Particle")) return true;
        }
        return false;
    }

    private static Il2CppReferenceArray<Material> Fill(int n, Material m)
    {
        // Mathf.Max guarantees one slot, e.g. n = 0 still yields a one-element array.
        var a = new Il2CppReferenceArray<Material>(Mathf.Max(n, 1));
        for (int i = 0; i < a.Length; i++) a[i] = m;
        return a;
    }

    // ----- People ----------------------------------------------------------------------------------------------

    private static void FindPeople()
    {
        // The people lists are rebuilt each scan, while _persons persists and only gains entries
        // through Track.
        _peopleIds.Clear();
        _peopleList.Clear();
        var me = Player.RigManager;

        foreach (RigManager v in Object.FindObjectsOfType<RigManager>())
        {
            if (v == null || v.avatar == null) continue;
            // The local player's avatar is painted, plain meshes included, but gets no marker.
            AddPerson(v.avatar.gameObject, skinnedOnly: false, isMe: v == me);
        }

        foreach (Il2CppSLZ.Marrow.AI.AIBrain b in Object.FindObjectsOfType<Il2CppSLZ.Marrow.AI.AIBrain>())
        {
            if (b == null || !b.gameObject.activeInHierarchy) continue;
            // AI objects contribute only skinned meshes; their mesh renderers are left for World.
            AddPerson(b.gameObject, skinnedOnly: true, isMe: false);
        }

        // Renderers of the timeline's clones count as people too.
        if (AC130Mod.TimelineLoaded)
        {
            var crew = new List<Renderer>();
            // A failure here just means no crew is found on this scan.
            try { PlaneTimeline.CollectCloneRenderers(crew); } catch { }
            foreach (Renderer r in crew)
            {
                if (r == null) continue;
                Add(r);
                // Track keeps the first renderer per root as the body, so later clone renderers
                // under the same root only get painted.
                Track(r.transform.root.gameObject, r);
            }
        }
    }

    private static void AddPerson(GameObject go, bool skinnedOnly, bool isMe)
    {
        Renderer body = null;
        float best = 0f;
        foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            Add(r);
            // Comparing squared diagonals avoids a square root, e.g. size (1, 2, 1) scores 6.
            float v = r.bounds.size.sqrMagnitude; // the largest renderer is taken as the body
            if (v > best) { best = v; body = r; }
        }
        if (!skinnedOnly)
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(false)) Add(r);
        // Force full detail so distant people keep their painted meshes; Disable gives LOD selection back.
        foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(false))
        {
            try { lg.ForceLOD(0); _lods.Add(lg); }
            catch { }
        }
        if (!isMe && body != null) Track(go, body);
    }

    private static readonly HashSet<int> _peopleIds = new HashSet<int>();
    private static readonly List<Renderer> _peopleList = new List<Renderer>();

    private static void Add(Renderer r)
    {
        // HashSet.Add returns false for duplicates, so a renderer found by several sources enters
        // the list once.
        if (r != null && _peopleIds.Add(r.GetInstanceID())) _peopleList.Add(r);
    }

    private static void Track(GameObject root, Renderer body)
    {
        int k = root.GetInstanceID();
        // The first body registered for a root is kept; later calls never replace it.
        if (!_persons.ContainsKey(k)) _persons[k] = new Person { Root = root, Body = body };
    }

    private class Person
    {
        public GameObject Root;
        public Renderer Body;
        public Transform Marker;
    }

    /// <summary>
    /// People eligible for markers, by root object id.
    /// </summary>
    private static readonly Dictionary<int, Person> _persons = new Dictionary<int, Person>();
    /// <summary>
    /// LOD groups forced to level 0, handed back by Disable.
    /// </summary>
    private static readonly List<LODGroup> _lods = new List<LODGroup>();
    /// <summary>
    /// Keys collected during the marker loop, because removing from _persons while iterating it
    /// would throw.
    /// </summary>
    private static readonly List<int> _gone = new List<int>();

    private static void UpdateMarkers(Vector3 camPos)
    {
        _gone.Clear();
        foreach (var kv in _persons)
        {
            Person p = kv.Value;
            // A destroyed root or body, or an inactive root, drops the person and their marker.
            if (p.Root == null || p.Body == null || !p.Root.activeInHierarchy)
            {
                if (p.Marker != null) Object.Destroy(p.Marker.gameObject);
                _gone.Add(kv.Key);
                continue;
            }
            Vector3 c = p.Body.bounds.center;
            float dist = Vector3.Distance(camPos, c);
            // Markers appear only beyond 35 units; nearer people are shown by their painted meshes
            // alone.
            bool showMarker = dist > MarkerFrom;
            // Markers are created lazily and hidden, not destroyed, when the person comes closer.
            if (showMarker && p.Marker == null) p.Marker = MakeMarker();
            if (p.Marker == null) continue;
            p.Marker.gameObject.SetActive(showMarker);
            if (!showMarker) continue;
            // Scale grows linearly with distance, keeping the capsule about the same size on
            // screen: at 100 units grow is 1.4, giving 0.63 by 1.26 by 0.63.
            float grow = dist * MarkerScale;
            p.Marker.position = c;
            p.Marker.localScale = new Vector3(0.45f * grow, 0.9f * grow, 0.45f * grow);
        }
        foreach (int k in _gone) _persons.Remove(k);
    }

    private static Transform MakeMarker()
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        // The AC130_Heat prefix makes Skip leave markers alone during level scans.
        go.name = "AC130_Heat";
        // Removing the collider leaves the marker purely visual.
        Object.Destroy(go.GetComponent<Collider>());
        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = Hot();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go.transform;
    }

    // ----- Materials -------------------------------------------------------------------------------------------

    private static Shader Unlit()
    {
        if (_unlit == null)
            _unlit = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("UI/Default");
        return _unlit;
    }

    private static Material Hot()
    {
        if (_hot != null) return _hot;
        // DontUnloadUnusedAsset keeps this runtime material alive through Unity's unused-asset
        // unloading.
        _hot = new Material(Unlit()) { hideFlags = HideFlags.DontUnloadUnusedAsset, name = "AC130_Hot" };
        SetHotColor();
        return _hot;
    }

    private static void SetHotColor()
    {
        if (_hot == null) return;
        Color c = BlackHot ? new Color(0.02f, 0.02f, 0.02f) : Color.white;
        // Both URP's _BaseColor and the legacy _Color are set, so either shader choice is covered.
        if (_hot.HasProperty("_BaseColor")) _hot.SetColor("_BaseColor", c);
        if (_hot.HasProperty("_Color")) _hot.SetColor("_Color", c);
    }

    private static Material _hot;
    /// <summary>
    /// One reusable CPU-side texture for every GPU readback.
    /// </summary>
    private static Texture2D _readback;

    // The thermal stand-in for one original material; Bright scales its grey level.
    private class ThermalMat
    {
        public Material M;
        public float Bright;
    }

    private static Material ThermalFor(Material orig)
    {
        int k = orig != null ? orig.GetInstanceID() : 0;
        if (_thermal.TryGetValue(k, out ThermalMat t) && t.M != null) return t.M;

        Color tint = Color.white;
        Texture2D tex = null;
        if (orig != null)
        {
            try
            {
                // The first colour property found gives the tint; the first texture property
                // holding a Texture2D becomes the grey-map source.
                foreach (string p in ColorProps)
                    if (orig.HasProperty(p)) { tint = orig.GetColor(p); break; }
                foreach (string p in TexProps)
                {
                    if (!orig.HasProperty(p)) continue;
                    Texture src = orig.GetTexture(p);
                    tex = src != null ? src.TryCast<Texture2D>() : null;
                    if (tex != null) break;
                }
            }
            catch { tex = null; } // Il2Cpp property access can throw
        }

        // Tint luminance maps to Bright between 0.7 and 1.2, e.g. lum 0.5 gives Bright 0.95.
        float lum = tint.r * 0.3f + tint.g * 0.59f + tint.b * 0.11f;
        var n = new ThermalMat { M = new Material(Unlit()) { hideFlags = HideFlags.DontUnloadUnusedAsset, name = "AC130_Thermal" } };
        n.Bright = Mathf.Lerp(0.7f, 1.2f, Mathf.Clamp01(lum));
        SetLevel(n);
        // Textured materials start flat and receive their grey map later through the Tick queue.
        if (tex != null) _pending.Enqueue(new Pending { Target = n, Source = tex });
        _thermal[k] = n;
        return n.M;
    }

    private static void SetLevel(ThermalMat t)
    {
        if (t.M == null) return;
        // Grey is the polarity level times Bright, clamped to 0..2: Bright 0.95 gives 0.342 in
        // white-hot and 0.779 in black-hot.
        float ink = BlackHot ? BhotLevel : WhotLevel;
        float c = Mathf.Clamp(ink * t.Bright, 0f, 2f);
        var v = new Color(c, c, c, 1f);
        if (t.M.HasProperty("_BaseColor")) t.M.SetColor("_BaseColor", v);
        if (t.M.HasProperty("_Color")) t.M.SetColor("_Color", v);
    }

    private static readonly Queue<Pending> _pending = new Queue<Pending>();

    private struct Pending
    {
        public ThermalMat Target;
        public Texture2D Source;
    }

    private static void ApplyGrey(Pending p)
    {
        // Jobs whose material or texture was destroyed since queuing are dropped.
        if (p.Target?.M == null || p.Source == null) return;
        int k = p.Source.GetInstanceID();
        // Grey maps are cached per source texture id, so materials sharing a texture reuse one
        // conversion.
        if (!_grey.TryGetValue(k, out Texture2D tex) || tex == null)
        {
            // Downsample on the GPU and read back a small copy instead of reading the full texture.
            RenderTexture tmp = RenderTexture.GetTemporary(GreySize, GreySize, 0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from the active render texture, so tmp is made active for the read
            // and the previous target restored after.
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(p.Source, tmp);
            RenderTexture.active = tmp;
            if (_readback == null) _readback = new Texture2D(GreySize, GreySize, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            _readback.ReadPixels(new Rect(0, 0, GreySize, GreySize), 0, 0, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);

            Il2CppStructArray<Color32> px = _readback.GetPixels32();
            int n = px.Length;
            var lum = new float[n];
            float sum = 0f;
            for (int i = 0; i < n; i++)
            {
                Color32 c = px[i];
                lum[i] = (c.r * 0.3f + c.g * 0.59f + c.b * 0.11f) / 255f;
                sum += lum[i];
            }
            // The mean luminance is the pivot for the contrast stretch below.
            float mean = sum / n;
            var grey = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                // Each pixel is stretched around the mean and clamped to 0.35..1.6: a pixel 0.1
                // above the mean gives 1.18, then 0.7375, byte 188; the floor gives byte 55.
                byte v = (byte)(Mathf.Clamp(1f + (lum[i] - mean) * 1.8f, 0.35f, 1.6f) / 1.6f * 255f);
                grey[i] = new Color32(v, v, v, 255);
            }
            tex = new Texture2D(GreySize, GreySize, TextureFormat.RGBA32, true) { hideFlags = HideFlags.DontUnloadUnusedAsset, name = "AC130_Grey", wrapMode = p.Source.wrapMode };
            tex.SetPixels32(grey);
            // Builds mipmaps and then drops the CPU copy of the pixels.
            tex.Apply(true, true);
            _grey[k] = tex;
        }
        // Multiplying by 1.6 undoes the division by 1.6 baked into the texture, so a mean pixel
        // renders at the old flat level.
        p.Target.Bright *= 1.6f;
        SetLevel(p.Target);
        if (p.Target.M.HasProperty("_BaseMap")) p.Target.M.SetTexture("_BaseMap", tex);
        if (p.Target.M.HasProperty("_MainTex")) p.Target.M.SetTexture("_MainTex", tex);
    }

    /// <summary>
    /// Every swapped renderer by instance id with its original materials; also the already-done set
    /// for scans.
    /// </summary>
    private static readonly Dictionary<int, Swapped> _swapped = new Dictionary<int, Swapped>();
    private static readonly Dictionary<int, ThermalMat> _thermal = new Dictionary<int, ThermalMat>();
    /// <summary>
    /// Grey maps by source texture id.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> _grey = new Dictionary<int, Texture2D>();

    private static readonly string[] TexProps = { "_BaseMap", "_MainTex", "_BaseColorMap", "_Albedo", "_AlbedoMap" };
    private static readonly string[] ColorProps = { "_BaseColor", "_Color" };

    private class Swapped
    {
        public Renderer R;
        public Il2CppReferenceArray<Material> Original;
    }

    private static void Warn(string what, System.Exception e)
    {
        // Only the first failure is logged, so a repeated error cannot flood the log each scan.
        if (_warned) return;
        _warned = true;
        AC130Mod.Log.Warning("Thermal: skipped a " + what + ": " + e.Message);
    }

    internal static void OnLevelUnloaded()
    {
        // Drops all bookkeeping without touching renderers, then destroys the runtime materials
        // and grey maps cached across enables.
        On = false;
        _swapped.Clear();
        _pending.Clear();
        _lods.Clear();
        _persons.Clear();
        foreach (ThermalMat t in _thermal.Values) if (t.M != null) Object.Destroy(t.M);
        _thermal.Clear();
        foreach (Texture2D t in _grey.Values) if (t != null) Object.Destroy(t);
        _grey.Clear();
    }

    private static Shader _unlit;
    private static float _nextScan;
    private static bool _reported;
    private static bool _warned;
    private static int _worldCount;

    /// <summary>
    /// Every grey map is 128 by 128, 16384 pixels.
    /// </summary>
    private const int GreySize = 128;
    /// <summary>
    /// Base grey levels for white-hot and black-hot surfaces, scaled by each material's Bright.
    /// </summary>
    private const float WhotLevel = 0.36f;
    private const float BhotLevel = 0.82f;
    private const float MarkerFrom = 35f;
    private const float MarkerScale = 0.014f;
}
