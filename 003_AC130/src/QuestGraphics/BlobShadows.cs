using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using UnityEngine.Rendering;
using UnityEngine;

namespace QuestGraphics;

/// <summary>
/// Cheap grounding shadows: each caster is a flat dark disc raycast straight
/// down from its source and dropped flat against whatever it hits, fading
/// out and widening with height up to MaxHeight.
///
/// No light is read at all - the disc is pure black, its alpha scaled by
/// Darkness and the height fade.
///
/// Sources are the player's pelvis, both hands, both held objects, and up to
/// MaxNpcs active NPCs within 30 m of the player's head, found by a scan
/// every two seconds (their pelvis bone when humanoid, else the brain's own
/// transform). Rays ignore the player's own rig.
/// </summary>
internal static class BlobShadows
{
    private const int   MaxNpcs   = 10;
    /// <summary>Height at which the soft fade reaches zero.</summary>
    private const float MaxHeight = 2.2f;

    // Peak alpha of the disc.
    internal static float Darkness = 0.55f;

    private static readonly List<Caster> _casters = new List<Caster>();
    private static readonly List<Transform> _npcs = new List<Transform>();

    private static Transform _root;
    private static Material _mat;
    private static MaterialPropertyBlock _mpb;
    private static float _nextNpcScan;
    private static RigManager _rig;

    /// <summary>Master switch: when off, no blob renderers, no raycasts,
    /// no NPC scan.</summary>
    internal static bool Enabled;

    internal static void Update()
    {
        // Hides every disc when the effect is off or there is no rig.
        if (!Enabled || Player.RigManager == null) { Hide(); return; }

        Build();
        // Sources for the pelvis and hands are only rebound when the rig instance changes.
        if (_rig != Player.RigManager) Rebind();
        if (Time.time >= _nextNpcScan) { _nextNpcScan = Time.time + 2f; ScanNpcs(); }

        // Held objects change often, so they are updated every frame rather than only on rebind.
        SetSource(3, HeldTransform(Player.LeftHand), 0.22f);
        SetSource(4, HeldTransform(Player.RightHand), 0.22f);

        foreach (var c in _casters) Place(c);
    }

    private static void Build()
    {
        if (_root != null) return;

        // The disc is pure black tinted by Darkness alone - no lighting input is read.
        var go = new GameObject("QuestGraphics_BlobShadows");
        Object.DontDestroyOnLoad(go);
        _root = go.transform;
        var sh = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
        // Render queue 2990 draws the discs after opaque geometry but before the default
        // transparent queue.
        _mat = new Material(sh) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 2990 };
        _mat.SetTexture("_MainTex", BlobTexture(64));

        _mpb = new MaterialPropertyBlock();
        // Casters: 0 pelvis, 1-2 hands, 3-4 held objects, 5-14 NPCs.
        for (int i = 0; i < 15; i++) _casters.Add(NewCaster());
    }

    private static void Rebind()
    {
        _rig = Player.RigManager;
        var pr = _rig.physicsRig;
        SetSource(0, pr != null ? pr.m_pelvis : null, 0.55f);
        SetSource(1, Player.LeftHand != null ? Player.LeftHand.transform : null, 0.14f);
        SetSource(2, Player.RightHand != null ? Player.RightHand.transform : null, 0.14f);
        _npcs.Clear();
    }

    private static void ScanNpcs()
    {
        _npcs.Clear();
        var head = Player.Head;
        if (head == null) return;
        foreach (var brain in Object.FindObjectsOfType<AIBrain>())
        {
            // continue rather than break; once MaxNpcs are found, the rest of the list is just
            // skipped.
            if (brain == null || !brain.isActiveAndEnabled || _npcs.Count >= MaxNpcs) continue;
            var animator = brain.GetComponentInChildren<Animator>();
            var bone = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Hips) : brain.transform;
            if (bone == null) continue;
            // Only NPCs within 30 m of the player's head.
            if ((bone.position - head.position).sqrMagnitude > 900f) continue;
            _npcs.Add(bone);
        }
        // Slots beyond the NPCs found are cleared, so stale NPC discs disappear.
        for (int i = 0; i < MaxNpcs; i++) SetSource(5 + i, i < _npcs.Count ? _npcs[i] : null, 0.6f);
    }

    private static void Place(Caster c)
    {
        if (c.Source == null) { c.Blob.gameObject.SetActive(false); return; }

        // The ray starts 5 cm above the source, so a source resting on a surface still hits that
        // surface.
        if (!CastGround(c.Source.position + Vector3.up * 0.05f, out var hit))
        {
            c.Blob.gameObject.SetActive(false); return;
        }

        float h = hit.distance;
        float t = 1f - Mathf.Clamp01(h / MaxHeight);    // halves by 1.1 m
        // Discs that are nearly invisible (a source higher than about 2.16 m) are turned off.
        if (t <= 0.02f) { c.Blob.gameObject.SetActive(false); return; }

        c.Blob.gameObject.SetActive(true);
        // Lifts the disc 8 mm along the surface normal so it does not z-fight with the surface.
        c.Blob.position = hit.point + hit.normal * 0.008f;
        c.Blob.rotation = Quaternion.LookRotation(-hit.normal);
        // Grows 35% per metre of height; e.g. the pelvis at 1 m gives 0.55 × 1.35 ≈ 0.74.
        c.Blob.localScale = Vector3.one * (c.Size * (1f + h * 0.35f));
        // One shared property block is overwritten for each caster; SetPropertyBlock applies the
        // values as they are at the time of the call.
        _mpb.SetColor("_Color", new Color(0f, 0f, 0f, Darkness * t));
        c.R.SetPropertyBlock(_mpb);
    }

    private static readonly int GroundMask = unchecked((int)0xFE5FECFB);
    private static Il2CppStructArray<RaycastHit> _hits;

    /// <summary>Nearest surface below the point, excluding the player's own
    /// rig - a shadow must never land on the player.</summary>
    private static bool CastGround(Vector3 from, out RaycastHit best)
    {
        best = default;
        _hits ??= new Il2CppStructArray<RaycastHit>(8);
        // Eight hits at most; the ray length of 2.3 m is a little past MaxHeight. Hits are
        // unordered, so the nearest one is chosen by hand below.
        int n = Physics.RaycastNonAlloc(from, Vector3.down, _hits, 2.3f,
            GroundMask, QueryTriggerInteraction.Ignore);
        float bd = float.MaxValue;
        bool any = false;
        for (int i = 0; i < n; i++)
        {
            var hit = _hits[i];
            if (hit.collider == null || hit.distance >= bd) continue;
            // Skips any hit whose collider belongs to the player's own rig.
            if (_rig != null && hit.collider.GetComponentInParent<RigManager>() == _rig) continue;
            bd = hit.distance; best = hit; any = true;
        }
        return any;
    }

    private static Transform HeldTransform(Hand hand)
    {
        return hand == null || hand.m_CurrentAttachedGO == null ? null : hand.m_CurrentAttachedGO.transform;
    }

    private static void SetSource(int i, Transform t, float size)
    {
        if (i >= _casters.Count) return;
        _casters[i].Source = t;
        _casters[i].Size = size;
    }

    internal static void Hide()
    {
        foreach (var c in _casters) if (c.Blob != null) c.Blob.gameObject.SetActive(false);
    }

    /// <summary>
    /// Level change: drop the rig and every caster source so nothing keeps
    /// pointing into the unloaded scene.
    /// </summary>
    internal static void ClearLevel()
    {
        _rig = null;
        _npcs.Clear();
        foreach (var c in _casters) c.Source = null;
    }

    private static Caster NewCaster()
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = "BlobShadow";
        // The quad's collider is removed so the disc never blocks rays or physics.
        Object.Destroy(go.GetComponent<Collider>());
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = _mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        go.transform.SetParent(_root, false);
        go.SetActive(false);
        return new Caster { Blob = go.transform, R = r };
    }

    private static Texture2D BlobTexture(int size)
    {
        var px = new Color32[size * size];
        float r = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance from the centre, normalised so the inscribed circle's edge is 1.
                float d = Mathf.Sqrt((x - r) * (x - r) + (y - r) * (y - r)) / r;
                float a = Mathf.Clamp01(1f - d);
                // smoothstep falloff - the edge is the only part you see
                a = Mathf.SmoothStep(0f, 1f, a);
                px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tex.SetPixels32(px);
        tex.Apply(true, true);
        return tex;
    }

    private class Caster
    {
        public Transform Source;
        public float     Size;
        public Transform Blob;
        public MeshRenderer R;
    }
}
