/*
 * Simulates the aircraft's weapons: the cannon resolves each shot at once by raycast, while
 * missiles become GameObjects that Update moves each frame until they hit something or time out.
 * Missiles and short-lived visual effects sit in two static lists. Update walks both lists and
 * Clear empties them, so Update must run once per frame with its delta time or nothing moves,
 * fades or is destroyed. Cast is the nearest-hit raycast shared by the cannon and by missile
 * flight.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace AC130;

public enum Weapon : byte { Cannon = 0, MiniMissile = 1, BigMissile = 2, PlaneBoom = 10 }

internal static class Weapons
{
    private const float Range = 2500f;
    internal static readonly string[] Names = { "25 MM", "MINI MSL", "BIG MSL" };
    /// <summary>
    /// Entries line up with Names and with Weapon values 0 to 2; a 1/12 s cannon interval gives 12
    /// rounds a second, and PlaneBoom has no entry.
    /// </summary>
    internal static readonly float[] Cooldown = { 1f / 12f, 15f, 120f }; // ≈0.083, 15, 120 s

    private static readonly System.Collections.Generic.List<Missile> _missiles = new();
    private static readonly System.Collections.Generic.List<Fx> _fx = new();
    private static Il2CppStructArray<RaycastHit> _hits;

    internal static void Fire(Weapon w, Vector3 origin, Vector3 dir)
    {
        // A near-zero direction cannot be normalized usefully, so it falls back to straight down;
        // values with no case, such as PlaneBoom, fire nothing.
        dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.down;
        switch (w)
        {
            case Weapon.Cannon: Cannon(origin, dir); break;
            case Weapon.MiniMissile:
                // Two missiles splayed to mirrored sides by 0.5° yaw and 0.2° pitch, with the
                // second held back 0.25 s.
                Launch(origin, Spread(dir, 0.5f, 0.2f), false, 0f);
                Launch(origin, Spread(dir, -0.5f, -0.2f), false, 0.25f);
                break;
            case Weapon.BigMissile: Launch(origin, dir, true, 0f); break;
        }
    }

    private static Vector3 Spread(Vector3 dir, float yawDeg, float pitchDeg)
        => Quaternion.LookRotation(dir) * Quaternion.Euler(pitchDeg, yawDeg, 0f) * Vector3.forward;

    // --- 25mm cannon ---
    private static void Cannon(Vector3 origin, Vector3 dir)
    {
        PlaneAudio.PlayAt(PlaneAudio.Gun(), origin, 0.8f, Random.Range(0.92f, 1.08f), 8f);
        var end = origin + dir * Range;
        // On a miss, end stays at full range and h keeps its default with a null collider, which
        // Hurt.Cannon then receives.
        if (Cast(origin, dir, Range, out var h))
        {
            end = h.point;
            Impact(h.point, 1.4f, 0.18f);
            var rb = h.collider.attachedRigidbody;
            // Kinematic bodies ignore forces, so only dynamic ones are pushed, at the hit point.
            if (rb != null && !rb.isKinematic) rb.AddForceAtPosition(dir * 60f, h.point, ForceMode.Impulse);
        }
        Hurt.Cannon(origin, dir, end, h.collider);
        Tracer(origin, end);
    }

    // Nearest hit; excludes our own plane so it never shoots itself.
    internal static bool Cast(Vector3 origin, Vector3 dir, float dist, out RaycastHit best)
    {
        best = default;
        _hits ??= new Il2CppStructArray<RaycastHit>(24);
        // ~4 masks out layer 2, Unity's Ignore Raycast layer. The 24-slot buffer is reused and
        // drops extra hits, and since hits come back in no set order the loop keeps the smallest
        // distance itself.
        int n = Physics.RaycastNonAlloc(origin, dir, _hits, dist, ~4, QueryTriggerInteraction.Ignore);
        float bd = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var hit = _hits[i];
            if (hit.collider == null || hit.distance >= bd) continue;
            if (Planes.IsPlanePart(hit.collider)) continue;
            bd = hit.distance; best = hit;
        }
        return best.collider != null;
    }

    // --- missiles ---
    private static void Launch(Vector3 origin, Vector3 dir, bool big, float delay)
    {
        var go = new GameObject(big ? "AC130_BigMissile" : "AC130_MiniMissile");
        go.transform.position = origin;
        go.transform.rotation = Quaternion.LookRotation(dir);

        var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // The body is only visual, so its collider is removed to keep it out of physics.
        Object.Destroy(body.GetComponent<Collider>());
        body.transform.SetParent(go.transform, false);
        body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        body.transform.localScale = big ? new Vector3(0.45f, 1.6f, 0.45f) : new Vector3(0.18f, 0.6f, 0.18f);
        var bodyMr = body.GetComponent<MeshRenderer>();
        bodyMr.sharedMaterial = White();
        bodyMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var tr = go.AddComponent<TrailRenderer>();
        tr.time = big ? 2.5f : 1.2f;
        tr.startWidth = big ? 1.2f : 0.45f;
        tr.endWidth = 0f;
        tr.sharedMaterial = White();
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.minVertexDistance = 1.5f;

        // Delayed missiles stay hidden until Update counts their delay down.
        go.SetActive(delay <= 0f);
        _missiles.Add(new Missile { Go = go, Pos = origin, Dir = dir, Big = big, Delay = delay, Speed = big ? 95f : 160f });
    }

    internal static void Update(float dt)
    {
        // Walks backwards so RemoveAt does not shift entries still to be visited.
        for (int i = _missiles.Count - 1; i >= 0; i--)
        {
            var m = _missiles[i];
            if (m.Go == null) { _missiles.RemoveAt(i); continue; }
            if (m.Delay > 0f)
            {
                m.Delay -= dt;
                // When the delay runs out, the missile moves in that same frame with the full dt,
                // not just the leftover.
                if (m.Delay > 0f) continue;
                m.Go.SetActive(true);
            }
            if (!m.Launched)
            {
                m.Launched = true;
                PlaneAudio.PlayAt(PlaneAudio.Launch(), m.Pos, 1f, m.Big ? 0.7f : 1.1f, 12f);
            }
            m.Age += dt;
            float step = m.Speed * dt;
            // Lifetime cap: at 160 m/s a mini missile covers at most about 2240 m, and a big one
            // at 95 m/s about 1330 m.
            bool done = m.Age > 14f;
            var next = m.Pos + m.Dir * step;
            // The cast spans exactly this frame's step, e.g. 160 × 0.02 = 3.2 m, so thin colliders
            // are not skipped; the explosion sits 0.2 m short of the surface, and a timed-out
            // missile explodes where it stops.
            if (!done && Cast(m.Pos, m.Dir, step, out var h)) { done = true; next = h.point - m.Dir * 0.2f; }
            m.Pos = next;
            m.Go.transform.position = next;
            if (done)
            {
                Explosions.Spawn(m.Big, next);
                m.Go.transform.SetParent(null);
                Object.Destroy(m.Go, 0.05f);
                _missiles.RemoveAt(i);
            }
        }

        for (int i = _fx.Count - 1; i >= 0; i--)
        {
            var f = _fx[i];
            f.Age += dt;
            if (f.Go == null || f.Age >= f.Life)
            {
                if (f.Go != null) Object.Destroy(f.Go);
                if (f.Mat != null) Object.Destroy(f.Mat);
                _fx.RemoveAt(i);
                continue;
            }
            float k = f.Age / f.Life;
            // Scale eases from 30% to 100% of Size on a square-root curve; an impact of size 1.4
            // at k = 0.25 gives 1.4 × (0.3 + 0.35) = 0.91.
            if (f.Grow != null) f.Grow.localScale = Vector3.one * (f.Size * (0.3f + 0.7f * Mathf.Sqrt(k)));
            if (f.Mat != null)
            {
                // Alpha fades linearly to zero; both colour names are set so built-in and URP
                // shaders fade alike.
                var c = new Color(1f, 1f, 1f, 1f - k);
                if (f.Mat.HasProperty("_Color")) f.Mat.SetColor("_Color", c);
                if (f.Mat.HasProperty("_BaseColor")) f.Mat.SetColor("_BaseColor", c);
            }
        }
    }

    // --- shared effect spawners ---
    private static void Tracer(Vector3 from, Vector3 to)
    {
        var go = new GameObject("AC130_Tracer");
        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.useWorldSpace = true;
        lr.SetPosition(0, from + (to - from).normalized * 3f);
        lr.SetPosition(1, to);
        lr.startWidth = 0.12f;
        lr.endWidth = 0.08f;
        // A per-effect copy, so fading one tracer leaves the shared material untouched; Update and
        // Clear destroy these copies.
        var mat = new Material(White());
        lr.sharedMaterial = mat;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _fx.Add(new Fx { Go = go, Mat = mat, Life = 0.07f });
    }

    private static void Impact(Vector3 at, float size, float life)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = "AC130_Impact";
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.position = at;
        var mat = new Material(White());
        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _fx.Add(new Fx { Go = go, Mat = mat, Life = life, Grow = go.transform, Size = size });
    }

    private static Material White()
    {
        if (_white != null) return _white;
        // Tries each shader in turn. Queue 3050 lies in the transparent range, and the hide flag
        // keeps the cached material from being unloaded as unused.
        _white = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit")) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 3050 };
        if (_white.HasProperty("_Color")) _white.SetColor("_Color", Color.white);
        if (_white.HasProperty("_BaseColor")) _white.SetColor("_BaseColor", Color.white);
        return _white;
    }
    private static Material _white;

    internal static void Clear()
    {
        // The cached white material and the raycast buffer are kept; only missiles, effects and
        // effect material copies are destroyed.
        foreach (var m in _missiles) if (m.Go != null) Object.Destroy(m.Go);
        _missiles.Clear();
        foreach (var f in _fx)
        {
            if (f.Go != null) Object.Destroy(f.Go);
            if (f.Mat != null) Object.Destroy(f.Mat);
        }
        _fx.Clear();
    }

    /// <summary>
    /// Classes rather than structs, so changes Update makes through a local reference stay in the
    /// list.
    /// </summary>
    private class Missile { public GameObject Go; public Vector3 Pos, Dir; public float Speed, Age, Delay; public bool Big, Launched; }
    private class Fx { public GameObject Go; public Material Mat; public float Age, Life, Size; public Transform Grow; }
}
