/*
 * Draws clone blood with two world-space particle systems, one for droplets and one for mist, plus
 * a ring of 64 pooled quad decals that use four splat textures generated in code. EnsureBuilt
 * creates all of it the first time it is needed, and Warm runs each piece once. Hit and Stream
 * pass the blood on to ClonesMod.OnBlood unless Replaying is set, emit particles, and then use
 * CastSurface rays to find where PlaceSplat puts decals. A negative amount passed to Hit is read
 * as a stream's pressure, so one entry point replays both kinds. Clear hides every decal and
 * empties both particle systems.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace TimelineClones;

/// <summary>Blood for the clones.
/// No physics: drops are particles and spots are decal quads.</summary>
internal static class BloodFx
{
    /// <summary>
    /// Each droplet's start colour is picked between Venous and Arterial.
    /// </summary>
    private static readonly Color Arterial = new(0.30f, 0.012f, 0.012f, 1f);
    private static readonly Color Venous = new(0.12f, 0.004f, 0.006f, 1f);
    /// <summary>
    /// At most this many splats show at once; once the ring is full, each new splat takes the
    /// oldest slot.
    /// </summary>
    private const int PoolSize = 64;

    private static Transform _root;
    private static ParticleSystem _drops, _mist;
    private static Transform[] _pool;
    private static MeshRenderer[] _poolRenderers;
    /// <summary>
    /// Index of the slot PlaceSplat uses next, wrapping modulo PoolSize, so the splat placed most
    /// recently sits at (_next + PoolSize - 1) % PoolSize.
    /// </summary>
    private static int _next;
    private static Material[] _splatMats;
    /// <summary>
    /// One 12-slot buffer shared by every CastSurface call; RaycastNonAlloc drops any hits past the
    /// twelfth.
    /// </summary>
    private static Il2CppStructArray<RaycastHit> _hits;

    // A replay is not another hit, and must not be sent on as one. Timeline records
    // hits and plays them back on its own, so forwarding a replay would send every
    // recorded hit again.
    internal static bool Replaying;

    internal static void EnsureBuilt()
    {
        // _drops being non-null serves as the built flag. DontDestroyOnLoad on the root keeps the
        // particles and pool alive across scene loads.
        if (_drops != null) return;
        var go = new GameObject("TimelineClones_Blood");
        Object.DontDestroyOnLoad(go);
        _root = go.transform;

        // Droplets: up to 800 particles, 0.6–1.3 s life, gravity 1.6, stretched along their
        // velocity. Mist: 120 soft, nearly weightless puffs.
        _drops = MakeParticles("Droplets", 800, new ParticleSystem.MinMaxCurve(0.6f, 1.3f),
            new ParticleSystem.MinMaxCurve(0.006f, 0.022f), 1.6f,
            new ParticleSystem.MinMaxGradient(Venous, Arterial), Dot(16, 0.9f), stretch: true);
        _mist = MakeParticles("Mist", 120, new ParticleSystem.MinMaxCurve(0.12f, 0.3f),
            new ParticleSystem.MinMaxCurve(0.05f, 0.14f), 0.05f,
            new ParticleSystem.MinMaxGradient(new Color(0.28f, 0.02f, 0.02f, 0.35f), new Color(0.16f, 0.01f, 0.01f, 0.2f)),
            Dot(32, 0.5f), stretch: false);

        // The four splat shapes; SplatTexture lists them.
        _splatMats = new Material[]
        {
            Unlit(SplatTexture(128, 0), 3040), Unlit(SplatTexture(128, 1), 3040),
            Unlit(SplatTexture(128, 2), 3040), Unlit(SplatTexture(128, 3), 3040),
        };

        _pool = new Transform[PoolSize];
        _poolRenderers = new MeshRenderer[PoolSize];
        for (int i = 0; i < PoolSize; i++)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "BloodSplat";
            // The collider is removed so splat quads don't catch the rays that place later splats.
            Object.Destroy(quad.GetComponent<Collider>());
            var mr = quad.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            quad.transform.SetParent(_root, false);
            quad.SetActive(false);
            _pool[i] = quad.transform;
            _poolRenderers[i] = mr;
        }
    }

    /// <summary>Put one tiny unit of each blood effect down at a point and throw it
    /// away, so everything has been built and used once before the first real hit.
    /// Visible at most as a speck.</summary>
    internal static void Warm(Vector3 at)
    {
        EnsureBuilt();
        // A 0.5 mm particle that lives 0.1 s, small enough to go unseen.
        var p = new ParticleSystem.EmitParams { applyShapeToPosition = false, position = at,
            velocity = Vector3.zero, startSize = 0.0005f, startLifetime = 0.1f };
        _drops.Emit(p, 1);
        _mist.Emit(p, 1);
        // One quad per splat material, destroyed shortly after.
        foreach (var m in _splatMats)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(quad.GetComponent<Collider>());
            quad.GetComponent<MeshRenderer>().sharedMaterial = m;
            quad.transform.position = at; quad.transform.localScale = Vector3.one * 0.0005f;
            Object.Destroy(quad, 0.3f);
        }
        // Run a hit and a stream far below the point, marked as a replay so no blood
        // message goes out - there is no body there.
        Replaying = true;
        try
        {
            var below = at + Vector3.down * 3000f;
            // Amount 1 is positive, so this also goes through Scars.Add before the Replaying
            // check.
            Hit(below, Vector3.down, Vector3.up, 1f);
            Stream(below, Vector3.down, 0.5f);
        }
        finally { Replaying = false; }
        // PlaceSplat advances _next, so the slot it just took is the one before _next; for
        // example, after a wrap to 0 it is slot 63. That slot is hidden again, and the warm-up
        // still uses up one slot.
        if (CastSurface(at, Vector3.down, 5f, out var seed))
        {
            PlaceSplat(seed, Vector3.down, 0.0005f, 0);
            _pool[(_next + PoolSize - 1) % PoolSize].gameObject.SetActive(false);
        }
    }

    /// <summary>A continuous stream of blood, scaled by pressure 0..1. Sent on as a
    /// negative amount, which Hit reads back as a stream.</summary>
    internal static void Stream(Vector3 point, Vector3 dir, float pressure)
    {
        // With blood off or no pressure, nothing is emitted or forwarded.
        if (!ClonesMod.Blood.Value || pressure <= 0f) return;
        // The pressure goes out negated, so on the receiving side Hit sees amount < 0 and calls
        // EmitStream.
        if (!Replaying) ClonesMod.OnBlood(point, dir, Vector3.up, -pressure);
        EmitStream(point, dir, pressure);
    }

    private static void EmitStream(Vector3 point, Vector3 dir, float pressure)
    {
        EnsureBuilt();
        pressure = Mathf.Clamp01(pressure);
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
        var p = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        // Example: pressure 0.5 with BloodAmount 1 gives (2 + 5) × 1 = 7 drops, always between 1
        // and 24. The spread goes from 0.3 at no pressure to 0.07 at full, so a stronger stream is
        // tighter.
        int count = Mathf.Clamp(Mathf.RoundToInt((2f + 10f * pressure) * ClonesMod.BloodAmount.Value), 1, 24);
        float spread = Mathf.Lerp(0.3f, 0.07f, pressure);
        for (int i = 0; i < count; i++)
        {
            p.position = point + Random.insideUnitSphere * 0.008f;
            // The speed is 2.75–4.35 at full pressure. The +0.15 keeps a nearly spent stream
            // moving.
            p.velocity = (dir + Random.insideUnitSphere * spread).normalized * (Random.Range(2.6f, 4.2f) * pressure + 0.15f);
            p.startSize = Random.Range(0.007f, 0.02f) * (0.7f + pressure * 0.5f);
            _drops.Emit(p, 1);
        }
        // A splat is left with probability 0.3 + 0.2 × pressure: 30% at zero pressure, 50% at
        // full.
        if (Random.value > 0.3f + pressure * 0.2f) return;
        // The landing spot is pushed sideways up to 1.1 m at full pressure, jittered by ±6 cm, and
        // the ray starts 0.2 m up and is cast 3 m down. Variant 0 is used 60% of the time,
        // otherwise the drip.
        var travel = Vector3.ProjectOnPlane(dir, Vector3.up) * (pressure * 1.1f);
        if (CastSurface(point + travel + new Vector3(Random.Range(-0.06f, 0.06f), 0, Random.Range(-0.06f, 0.06f)) + Vector3.up * 0.2f,
            Vector3.down, 3f, out var hit))
            PlaceSplat(hit, Vector3.down, Random.Range(0.08f, 0.2f),
                Random.value < 0.6f ? 0 : 3);
    }

    /// <summary>A hit on a clone. Scars are marked even with blood drawing off; then
    /// drops and mist are sprayed and splats left on what's around.</summary>
    internal static void Hit(Vector3 point, Vector3 dir, Vector3 surfaceNormal, float amount)
    {
        // Only positive amounts mark scars, and any exception from Scars is swallowed so that
        // blood still draws.
        if (amount > 0f) { try { Scars.Add(point, dir, surfaceNormal, amount); } catch { } }
        if (!ClonesMod.Blood.Value) return;
        // Negative is a stream's pressure, not a hit.
        if (amount < 0f) { EmitStream(point, dir, -amount); return; }
        if (!Replaying) ClonesMod.OnBlood(point, dir, surfaceNormal, amount);
        EnsureBuilt();
        // Example: amount 1 with BloodAmount 1 gives 22 drops, 5 mist, 3 path spots and 2 floor
        // spots. At the cap of 3 it gives 66 drops, 15 mist, 6 spots (9 clamped) and 4 floor spots
        // (6 clamped).
        amount = Mathf.Clamp(amount * ClonesMod.BloodAmount.Value, 0.2f, 3f);
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
        // With no usable surface normal, the spray goes back against the hit direction.
        var n = surfaceNormal.sqrMagnitude > 0.01f ? surfaceNormal.normalized : -dir;

        // Drops keep going the way the hit went and the rest scatter off the surface.
        var p = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        int drops = Mathf.RoundToInt(22 * amount);
        for (int i = 0; i < drops; i++)
        {
            // Indices 0, 4, 8 and so on spray off the surface, slower (1.5–3) and smaller. The
            // rest follow the hit at 1.5–6.
            bool spray = i % 4 == 0;
            var v = ((spray ? n : dir) + Random.insideUnitSphere * (spray ? 0.5f : 0.35f)).normalized
                    * Random.Range(1.5f, spray ? 3f : 6f);
            p.position = point + Random.insideUnitSphere * 0.015f;
            p.velocity = v;
            p.startSize = Random.Range(0.006f, 0.022f) * (spray ? 0.8f : 1f);
            _drops.Emit(p, 1);
        }
        var m = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        int mist = Mathf.RoundToInt(5 * amount);
        for (int i = 0; i < mist; i++)
        {
            m.position = point;
            // The mist drifts mostly off the surface, 60/40 against the hit direction, at low
            // speed.
            m.velocity = (n * 0.6f + dir * 0.4f + Random.insideUnitSphere * 0.5f) * Random.Range(0.3f, 1.2f);
            _mist.Emit(m, 1);
        }

        // Spots along the hit's path, and a few on the floor below.
        int spots = Mathf.Clamp(Mathf.RoundToInt(3 * amount), 1, 6);
        for (int i = 0; i < spots; i++)
        {
            // The first spot stays almost on the hit's line (jitter 0.05) and is larger, using
            // variant 0 or 1. The others scatter with jitter 0.3 and use the pinched variant.
            // Sizes scale by √amount, so amount 3 gives about 1.73×.
            var d = (dir + Random.insideUnitSphere * (i == 0 ? 0.05f : 0.3f)).normalized;
            // The ray starts 10 cm past the point, so it goes on from the hit point rather than
            // starting at it.
            if (!CastSurface(point + d * 0.1f, d, 3f, out var hit)) continue;
            float size = (i == 0 ? Random.Range(0.18f, 0.32f) : Random.Range(0.06f, 0.16f)) * Mathf.Sqrt(amount);
            PlaceSplat(hit, d, size, i == 0 ? Random.Range(0, 2) : 1);
        }
        int floor = Mathf.Clamp(Mathf.RoundToInt(2 * amount), 1, 4);
        for (int i = 0; i < floor; i++)
        {
            // Floor rays start within a 0.5 m square at the hit's height and are cast 3 m straight
            // down. They leave small drip splats.
            if (!CastSurface(point + new Vector3(Random.Range(-0.25f, 0.25f), 0f, Random.Range(-0.25f, 0.25f)),
                Vector3.down, 3f, out var hit)) continue;
            PlaceSplat(hit, Vector3.down, Random.Range(0.04f, 0.1f), 3);
        }
    }

    internal static void Clear()
    {
        // If nothing has been built yet, there is nothing to clear. Slots can be null because a
        // splat parented to a moving object goes when that object is destroyed.
        if (_pool == null) return;
        foreach (var t in _pool) if (t != null) t.gameObject.SetActive(false);
        if (_drops != null) _drops.Clear();
        if (_mist != null) _mist.Clear();
    }

    // ---- pooled decals -------------------------------------------------------

    private static void PlaceSplat(RaycastHit hit, Vector3 travel, float size, int variant)
    {
        int i = _next; _next = (_next + 1) % PoolSize;
        var t = _pool[i];
        // A slot emptied that way is rebuilt here. It gets its parent a few lines below.
        if (t == null)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            q.name = "BloodSplat";
            Object.Destroy(q.GetComponent<Collider>());
            _poolRenderers[i] = q.GetComponent<MeshRenderer>();
            _poolRenderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _poolRenderers[i].receiveShadows = false;
            t = _pool[i] = q.transform;
        }
        var normal = hit.normal;
        var along = Vector3.ProjectOnPlane(travel, normal);
        // slant runs from 0 for a head-on hit to 1 for a grazing one.
        float slant = along.magnitude;
        // Travel is a unit vector, so slant is the sine of the angle to the normal. A
        // straight-down drop onto a floor stays round.
        bool streak = slant > 0.55f;
        // A slanted hit always uses the smear texture, whatever variant the caller chose.
        if (streak) variant = 2;
        // On a body with a Rigidbody the splat is parented to the collider, so it moves with it.
        // Static surfaces keep it under the root.
        t.SetParent(hit.collider.attachedRigidbody != null ? hit.collider.transform : _root, true);
        t.gameObject.SetActive(true);
        _poolRenderers[i].sharedMaterial = _splatMats[variant];
        // The 4 mm lift off the surface stops the quad fighting the surface for depth.
        t.position = hit.point + normal * 0.004f;
        // For a near-perpendicular hit the decal gets a random in-plane direction. If the
        // projection comes out degenerate, world up and then forward are tried in turn.
        var dir = slant > 0.05f ? along.normalized : Vector3.ProjectOnPlane(Random.onUnitSphere, normal).normalized;
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
        // The quad's forward points into the surface, so its visible face looks out. Its up axis,
        // where the smear narrows, points the way the blood travelled.
        t.rotation = Quaternion.LookRotation(-normal, dir);
        // Example: slant 0.55 gives a length of 2.37× and a width of 0.6×. Slant 1 gives 3×.
        float stretch = streak ? Mathf.Lerp(1.6f, 3f, slant) : 1f;
        var ls = t.parent != null ? t.parent.lossyScale : Vector3.one;
        // This divides out the parent's scale so the world size stays as asked, using only the x
        // component for both axes. For example, a parent scale of 2 gives inv 0.5.
        float inv = 1f / Mathf.Max(Mathf.Abs(ls.x), 0.0001f);
        t.localScale = new Vector3(size * (streak ? 0.6f : 1f), size * stretch, 1f) * inv;
    }

    private static bool CastSurface(Vector3 origin, Vector3 dir, float dist, out RaycastHit best)
    {
        best = default;
        _hits ??= new Il2CppStructArray<RaycastHit>(12);

        // ~4 leaves out layer 2, Unity's Ignore Raycast, and triggers are not hit.
        int n = Physics.RaycastNonAlloc(origin, dir, _hits, dist, ~4, QueryTriggerInteraction.Ignore);

        float best_d = float.MaxValue;
        bool any = false;
        var rig = BoneLib.Player.RigManager;
        for (int j = 0; j < n; j++)
        {
            var h = _hits[j];
            var col = h.collider;
            // RaycastNonAlloc returns hits in no set order, so the loop keeps the nearest
            // acceptable hit. Colliders on layer 12 are skipped.
            if (col == null || h.distance >= best_d || col.gameObject.layer == 12) continue;
            // Skip the player's own rig. Compare roots, because any collider on it can
            // be hit.
            if (rig != null && col.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() == rig) continue;
            best_d = h.distance; best = h; any = true;
        }
        return any;
    }

    // ---- prefabs, built once ------------------------------------------------------

    private static ParticleSystem MakeParticles(string name, int max, ParticleSystem.MinMaxCurve life,
        ParticleSystem.MinMaxCurve size, float gravity, ParticleSystem.MinMaxGradient color, Texture2D tex, bool stretch)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root, false);
        var ps = go.AddComponent<ParticleSystem>();
        // The system is stopped, and emission is disabled below, so particles come only from
        // explicit Emit calls.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false; main.playOnAwake = false; main.maxParticles = max;
        // World space, so drops already emitted stay where they were.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = life; main.startSize = size;
        // Each Emit call supplies its own velocity through EmitParams.
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
        main.startColor = color;
        var emission = ps.emission;
        emission.enabled = false;
        var r = go.GetComponent<ParticleSystemRenderer>();
        // Queue 3050 draws particles after the splat decals at 3040.
        r.sharedMaterial = Unlit(tex, 3050);
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        if (stretch)
        {
            r.renderMode = ParticleSystemRenderMode.Stretch;
            // Streaks grow longer with speed, giving fast drops a motion tail.
            r.velocityScale = 0.035f;
            r.lengthScale = 1.2f;
        }
        return ps;
    }

    private static Material Unlit(Texture2D tex, int queue)
    {
        // The first shader found in this order is used.
        var m = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"));
        // This keeps the materials through UnloadUnusedAssets, since only these static fields
        // reference them.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        m.renderQueue = queue;
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        return m;
    }

    private static Texture2D Dot(int size, float hardness)
    {
        var px = new Color32[size * size];
        float c = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                // d is 0 at the centre and 1 at the edge midpoints. Alpha stays full until d
                // reaches hardness, then fades: with hardness 0.9, d = 0.95 gives 0.05 / 0.1 =
                // 0.5. The 0.05 floor stops a hardness of 1 dividing by zero.
                float a = Mathf.Clamp01((1f - d) / Mathf.Max(1f - hardness, 0.05f));
                px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        return Upload(px, size);
    }

    /// <summary>A splat shape with a noisy outline.
    /// variant: 0 pooled, 1 pinched, 2 a smear still moving, 3 a small floor drip.</summary>
    private static Texture2D SplatTexture(int size, int variant)
    {
        var px = new Color32[size * size];
        float c = (size - 1) * 0.5f;
        // A fixed seed per variant means each shape comes out the same on every build. Rand is a
        // linear congruential step returning 24 bits as a float in [0, 1).
        uint seed = (uint)(9000 + variant * 7919);
        float Rand() { seed = seed * 1664525u + 1013904223u; return ((seed >> 8) & 0xFFFFFF) / 16777216f; }
        var outline = new float[8]; var outlinePhase = new float[8];
        // Eight outline harmonics with shrinking amplitude: the first is up to 0.12, and the
        // eighth is divided by 5.2.
        for (int k = 0; k < 8; k++) { outline[k] = (0.05f + Rand() * 0.07f) / (1f + k * 0.6f); outlinePhase[k] = Rand() * Mathf.PI * 2f; }

        // Droplet lobes around the outline; for a smear, bunched at its head.
        var lobes = new Vector3[variant == 2 ? 10 : variant == 1 ? 18 : 0];
        for (int i = 0; i < lobes.Length; i++)
        {
            float ang = Rand() * Mathf.PI * 2f;
            float r = 0.55f + Rand() * 0.4f;
            var p = variant == 2
                ? new Vector2((Rand() - 0.5f) * 0.2f, 0.62f + Rand() * 0.33f)
                : new Vector2(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r);
            // z holds each lobe's radius.
            lobes[i] = new Vector3(p.x, p.y, 0.025f + Rand() * (variant == 2 ? 0.05f : 0.06f));
        }

        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // nx and ny map the texture onto −1..1 around its centre.
                float nx = (x - c) / c, ny = (y - c) / c;
                float a;
                if (variant == 2)
                {
                    // A stroke: a rounded end at the bottom, narrowing to a wedge
                    // towards the top.
                    float ang = Mathf.Atan2(ny + 0.35f, nx);
                    float wob = 0.38f + 0.04f * Mathf.Sin(ang * 3 + outlinePhase[0]) + 0.025f * Mathf.Sin(ang * 7 + outlinePhase[1]);
                    float dd = Mathf.Sqrt(nx * nx + (ny + 0.35f) * (ny + 0.35f)) / wob;
                    float w = Mathf.InverseLerp(-0.35f, 0.6f, ny);
                    float halfWidth = Mathf.Lerp(0.3f, 0.015f, Mathf.Sqrt(w));
                    float wander = 0.02f * Mathf.Sin(ny * 9 + outlinePhase[2]);
                    float side = (ny > -0.35f && ny < 0.6f) ? Mathf.Abs(nx - wander) / halfWidth : 9f;
                    // A round head of radius about 0.38 centred at ny = −0.35, joined to a wedge
                    // between ny −0.35 and 0.6 whose half-width falls from 0.3 to 0.015. The
                    // nearer of the two shapes sets alpha, with a soft edge from the ×5.
                    a = Mathf.Clamp01((1f - Mathf.Min(dd, side)) * 5f);
                }
                else
                {
                    float dd = Mathf.Sqrt(nx * nx + ny * ny);
                    float ang = Mathf.Atan2(ny, nx);
                    // Base radius per shape; the harmonics then make the outline wobble.
                    float outlineR = variant == 3 ? 0.42f : variant == 1 ? 0.36f : 0.6f;
                    for (int k = 0; k < 8; k++) outlineR += outline[k] * Mathf.Sin(ang * (k + 2) + outlinePhase[k]);
                    // Spikes appear only where both sines share a sign. The 6th power keeps them
                    // narrow.
                    if (variant == 1) outlineR += 0.18f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(ang * 3 + outlinePhase[3]) * Mathf.Sin(ang * 5 + outlinePhase[4])), 6f);
                    // Alpha reaches 1 about 0.083 inside the outline, which gives a thin soft rim.
                    a = Mathf.Clamp01((outlineR - dd) * 12f);
                }
                foreach (var L in lobes)
                {
                    float d = Mathf.Sqrt((nx - L.x) * (nx - L.x) + (ny - L.y) * (ny - L.y));
                    // The ×60 gives the lobes hard, small edges.
                    a = Mathf.Max(a, Mathf.Clamp01((L.z - d) * 60f));
                }
                // Brightest at the centre, with noise so no two patches look alike.
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                float depth = Mathf.Clamp01(1f - r * 1.3f);
                float n = Mathf.PerlinNoise(x * 0.09f + variant * 3, y * 0.09f);
                float lum = Mathf.Lerp(34f, 80f, depth * 0.7f + n * 0.3f);
                // Depth falls to 0 at radius ≈ 0.77, so brightness runs 34–80, dark red with green
                // and blue at 4%. Alpha tops out at 240.
                px[y * size + x] = new Color32((byte)lum, (byte)(lum * 0.04f), (byte)(lum * 0.04f), (byte)(a * 240f));
            }
        return Upload(px, size);
    }

    /// <summary>Mipmaps on, as the quads are seen from any distance.</summary>
    private static Texture2D Upload(Color32[] px, int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Apply(true, true) builds the mip levels and marks the texture non-readable, releasing
        // its CPU-side copy.
        tex.SetPixels32(px, 0); tex.Apply(true, true);
        return tex;
    }
}
