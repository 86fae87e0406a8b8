/*
 * Plays a nuclear strike as effects in a Unity mod: a bomb falling during an armed countdown, then
 * a blast with a screen flash, a dome, a shockwave ring, a point light, mushroom-cloud sprites,
 * delayed sounds and a single push of the player's physics rig. Arm stores ground zero, and
 * Countdown, called with the seconds left, moves the bomb along its arc. Detonate clears both the
 * bomb and any earlier blast, builds the blast objects and sets _t to 0. From then on, Update must
 * be called every frame with the elapsed time until Life seconds have passed. All state is static,
 * so only one bomb and one blast exist at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using Sling;
using UnityEngine;

namespace Nuke;

internal static class NukeFx
{
    /// <summary>
    /// Seconds a blast runs before Update tears it down.
    /// </summary>
    private const float Life = 85f;
    /// <summary>
    /// _whistled makes the whistle start only once per arming.
    /// </summary>
    private static bool _armed, _whistled;
    /// <summary>
    /// Ground zero, shared by the falling bomb, the blast, the shove and the cloud.
    /// </summary>
    private static Vector3 _gz;
    /// <summary>
    /// Seconds since detonation; any negative value means no blast is running, which Busy and
    /// Exploded rely on.
    /// </summary>
    private static float _t = -1f;

    internal static bool Busy => _armed || _t >= 0f;
    internal static bool Exploded => _t >= 0f;

    // Fireball scale: the blast radius, shrunk when the camera's far clip plane is short.
    internal static float Unit(float radius)
    {
        var far = 1000f;
        // Any exception here is swallowed and the default far plane is kept.
        try { var c = Camera.main; if (c != null) far = c.farClipPlane; }
        catch { }
        return radius * V3.Clamp(far / 1100f, 0.3f, 1f);
    }

    // ---- crate: falls in -------------------------------------------------------

    internal const float FallTime = 6f;
    /// <summary>
    /// Start of the arc, 480 up and 40 out from ground zero, chosen when the bomb is first shown.
    /// </summary>
    private static Vector3 _bombFrom;
    private static GameObject _bomb;
    private static AudioSource _whistle;

    internal static void Arm(Vector3 gz)
    {
        // Any earlier bomb is destroyed before the new ground zero is taken; the bomb itself is
        // built later, by Countdown.
        ClearArmed();
        _gz = gz;
        _armed = true;
        _whistled = false;
    }

    // The bomb's arc, countdown > 6 s is still overhead, dead zero is on the ground. Ease across, accelerate down.
    internal static void Countdown(float left)
    {
        // Countdown calls before Arm, or after ClearArmed, do nothing.
        if (!_armed) return;
        // Above FallTime the bomb stays hidden, so the countdown can run longer than the fall.
        if (left > FallTime) { if (_bomb != null) _bomb.SetActive(false); return; }
        // Built on the first call at or under FallTime and reused until ClearArmed destroys it.
        if (_bomb == null)
        {
            // Pack model first, the primitive bomb as fallback.
            _bomb = NukeLook.Build() ?? BombModel();
            // Random bearing of about a full turn in radians, so the bomb comes in from a
            // different side each time.
            var a = UnityEngine.Random.Range(0f, 6.283f);
            _bombFrom = _gz + new Vector3(Mathf.Cos(a) * 40f, 480f, Mathf.Sin(a) * 40f);
            // Attached to the bomb so it follows the flight; played once the fall is under way.
            _whistle = NukeAudio.Source(_bomb, NukeAudio.Whistle(), 1f, 60f, 3000f, false, false);
            // The volume setting is read once, when the source is created.
            _whistle.volume = NukeMod.Volume.Value;
        }
        if (!_bomb.activeSelf) _bomb.SetActive(true);
        // p runs from 0 to 1 as left runs from 6 to 0; for example, 3 s left gives 0.5.
        var p = Mathf.Clamp01(1f - left / FallTime);
        // Only the height uses the eased value. At p 0.5, x is about 0.31, so the bomb has covered
        // half the ground distance but under a third of the drop.
        var x = Mathf.Pow(p, 1.7f);
        var pos = new Vector3(Mathf.Lerp(_bombFrom.x, _gz.x, p), Mathf.Lerp(_bombFrom.y, _gz.y, x), Mathf.Lerp(_bombFrom.z, _gz.z, p));
        // Direction for the nose. The ground part is constant, and the vertical part is the rate
        // of the eased height, 1.7·p^0.7. p is held at 0.05 or more so the nose already tilts down
        // at the start.
        var v = new Vector3(_gz.x - _bombFrom.x, -(_bombFrom.y - _gz.y) * 1.7f * Mathf.Pow(Mathf.Max(p, 0.05f), 0.7f), _gz.z - _bombFrom.z);
        // The nose points along the flight path.
        _bomb.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(v.normalized));
        // The whistle starts once the fall passes 28%, about 1.7 s into the 6 s fall.
        if (p > 0.28f && !_whistled && _whistle != null) { _whistled = true; _whistle.Play(); }
    }

    // ---- detonation: flash, shockwave, ground, cloud --------------------------

    private static float _s, _radius;
    private static GameObject _root, _flash;
    private static Transform _dome, _ring;
    private static Light _light;
    private static bool _shoved;

    internal static void Detonate(Vector3 gz, float radius, bool spawnPack)
    {
        // Clearing both first lets a new detonation replace any bomb or blast still running.
        ClearArmed();
        ClearBlast();
        _gz = gz;
        _radius = radius;
        // _s scales every visual; the raw _radius is used only by Shove, as the inner zone where
        // no push happens.
        _s = Unit(radius);
        // A _t of zero starts Update's animation on the next frame.
        _t = 0f;
        _shoved = false;
        _root = new GameObject("Nuke_Blast");
        _root.transform.position = gz;

        // Render queues 3018 and 3019 draw the ring before the dome among transparent objects; the
        // smoke puffs use 3010, before both.
        _domeMat = Flat(new Color(1f, 0.90f, 0.75f, 0.25f), 3019, false);
        _ringMat = Flat(new Color(1f, 0.80f, 0.60f, 0.8f), 3018, false);
        // Child parents under _root, so _root must exist first; destroying _root later removes all
        // of these together.
        _dome = Child(Prim(PrimitiveType.Sphere, "Nuke_Shell", _domeMat));
        // Flat ring mesh just above the ground for the shockwave.
        var rg = new GameObject("Nuke_Shockwave");
        rg.AddComponent<MeshFilter>().sharedMesh = RingMesh();
        var rr = rg.AddComponent<MeshRenderer>();
        rr.sharedMaterial = _ringMat;
        rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _ring = Child(rg);
        // Lifted 0.6 above ground; the mesh lies flat in XZ, so Update scales only x and z.
        _ring.position = gz + Vector3.up * 0.6f;

        _light = Child(new GameObject("Nuke_Light")).gameObject.AddComponent<Light>();
        _light.transform.position = gz;
        _light.type = LightType.Point;
        _light.range = _s * 12f;
        _light.intensity = 14f;
        _light.color = new Color(1f, 0.90f, 0.75f);
        _light.shadows = LightShadows.None;

        // When no eye transform is found, MakeFlash leaves _flash null, and Update skips the
        // flash.
        MakeFlash();

        // If the smoke material cannot be built, no puffs are started.
        StartPuffs();

        // Sound travels at 343 m/s; the boom is delayed by distance, at most 2.5 s.
        var delay = Mathf.Min(V3.Distance(EyePos(), (V3)gz) / 343f, 2.5f);
        NukeAudio.OneShot(NukeAudio.Boom(), gz, NukeMod.Volume.Value, 0.35f, 400f, delay, true);
        // Ears ring a beat after the boom.
        NukeAudio.OneShot(NukeAudio.Ringing(), (Vector3)EyePos(), 0.55f * NukeMod.Volume.Value, 0f, 1f, delay + 0.15f, false);

        // The pack's explosion if it is installed, otherwise the built-in one.
        if (!spawnPack) return;
        // A failed spawn is logged and leaves the visuals already built in place.
        try
        {
            if (NukeLook.HasPack(NukeLook.BlastBarcode))
                HelperMethods.SpawnCrate(NukeLook.BlastBarcode, gz, Quaternion.identity, Vector3.one, true, null, null);
            else AC130.Explosions.Spawn(true, gz);
        }
        catch (Exception e) { NukeMod.Log.Warning("Pack explosion: " + e.Message); }
    }

    internal static void Update(float dt)
    {
        // Nothing runs until Detonate sets _t.
        if (_t < 0f) return;
        _t += dt;
        var t = _t;
        var s = _s;
        // Falls back to ground zero when no eye transform is found.
        var eye = EyePos();

        // Screen flash: brief hold near white, then a long dim orange afterglow.
        if (_flash != null)
        {
            // fade holds at 1 for 0.7 s, then decays; at t 2 it is about 0.31.
            var fade = t < 0.7f ? 1f : (float)Math.Exp(-(t - 0.7f) * 0.9f);
            // fb is the afterglow floor, starting at 0.24 and halving about every 10.4 s.
            var fb = 0.24f * (float)Math.Exp(-t / 15f);
            // While fade is larger, the quad blends from orange to near white with alpha fade;
            // after that, the orange afterglow at alpha fb takes over. At t 3, fade is about 0.13
            // and fb about 0.20, so the afterglow shows.
            var fc = fade >= fb
                ? Color.Lerp(new Color(1f, 0.55f, 0.25f, fade), new Color(1f, 0.98f, 0.92f, fade), Mathf.Clamp01(fade * 1.3f))
                : new Color(1f, 0.32f, 0.08f, fb);
            _flashMat.SetColor("_Color", fc);
            // At 50 s, fb is about 0.009, so the quad is removed.
            if (t > 50f) { UnityEngine.Object.Destroy(_flash); _flash = null; }
        }

        // Big instant flash that decays, leaving the lingering cloud lit from below, to dark after a minute.
        if (_light != null)
        {
            // Starts at 18; the fast term is gone within a few seconds, leaving the slow glow of
            // 4·exp(-t/20).
            _light.intensity = 14f * (float)Math.Exp(-t / 1.5f) + 4f * (float)Math.Exp(-t / 20f);
            // Color.Lerp clamps its factor, so the light stays fully orange from 3 s on.
            _light.color = Color.Lerp(new Color(1f, 0.90f, 0.75f), new Color(1f, 0.45f, 0.15f), t / 3f);
            // The light tracks the cap height so it rises with the cloud.
            _light.transform.position = _gz + Vector3.up * CapHeight(t, s);
            if (t > 60f) { UnityEngine.Object.Destroy(_light); _light = null; }
        }

        // Vanishes quickly so its shell doesn't hide the cap that's rising from it.
        if (_dome != null)
        {
            // The dome is visible only between 0.1 and 1.7 s, and dp runs from 0 to 1 across that
            // window.
            var on = t > 0.1f && t < 1.7f;
            if (_dome.gameObject.activeSelf != on) _dome.gameObject.SetActive(on);
            if (on)
            {
                var dp = (t - 0.1f) / 1.6f;
                var ds = 3.6f * s * V3.Sqrt(dp);
                _dome.position = _gz;
                _dome.localScale = new Vector3(ds, ds, ds);
                // Alpha falls in a straight line from 0.25 to 0 as dp goes to 1.
                _domeMat.SetColor("_Color", new Color(1f, 0.90f, 0.75f, 0.25f * (1f - dp)));
            }
        }

        // Shockwave front grows toward 4 units and fades out.
        var r = 4f * s * (1f - (float)Math.Exp(-t / 1.6f));
        if (_ring != null)
        {
            var a = 0.85f * (float)Math.Exp(-t / 2.2f);
            // Alpha drops under 0.01 at about t 9.8, and the ring is then destroyed.
            if (a < 0.01f) { UnityEngine.Object.Destroy(_ring.gameObject); _ring = null; }
            else
            {
                // Y stays 1 because the ring mesh has no height.
                _ring.localScale = new Vector3(r, 1f, r);
                _ringMat.SetColor("_Color", new Color(1f, 0.8f, 0.6f, a));
            }
        }

        // Called every frame but acts at most once per blast, using the same front radius the ring
        // shows.
        Shove(r);

        UpdatePuffs(t, s, eye);

        // ClearBlast sets _t back to -1, so later calls return at once.
        if (t > Life) ClearBlast();
    }

    // ---- shove the rig ---------------------------------------------------------

    // Height of the cloud cap: rises fast, then levels off.
    private static float CapHeight(float t, float s) => s * (0.25f + 2.2f * (1f - (float)Math.Exp(-t / 9f)));

    // Shove the player once as the front reaches them, weaker toward the outer edge of the blast.
    private static void Shove(float front)
    {
        // While Exfil.Hooked is true the shove waits; _shoved stays false, so it can still fire
        // later in the blast.
        if (_shoved || Exfil.Hooked) return;
        var rig = Player.RigManager;
        // Without a rig or a pelvis, the shove is given up for this blast.
        if (rig == null || rig.physicsRig == null || rig.physicsRig.m_pelvis == null) { _shoved = true; return; }

        var from = rig.physicsRig.m_pelvis.position - _gz;
        // Flattened so the distance is measured on the ground plane.
        from.y = 0f;
        var dist = from.magnitude;
        // Players past the front's reach of 4s, or inside the raw radius, are never pushed;
        // setting _shoved stops the check for the rest of the blast.
        if (dist > 4f * _s || dist < _radius) { _shoved = true; return; }
        // Waits until the front has passed the player.
        if (front < dist) return;
        _shoved = true;
        // Force falls from 9 at the radius edge to 2 at 4s, and the divisor is at least 1.
        // Example: radius 50, s 50, distance 125 gives 75/150 = 0.5, so the force is 5.5.
        var force = Mathf.Lerp(9f, 2f, (dist - _radius) / Mathf.Max(1f, 4f * _s - _radius));
        // Outward on the ground plus 35% upward; very close to the center it uses world forward
        // instead.
        var push = (dist > 0.1f ? from / dist : Vector3.forward) * force + Vector3.up * (force * 0.35f);

        // Every non-kinematic body of the physics rig gets the same velocity change.
        foreach (var b in rig.physicsRig.GetComponentsInChildren<Rigidbody>())
            if (b != null && !b.isKinematic) b.AddForce(push, ForceMode.VelocityChange);
    }

    // ---- mushroom cloud sprites -----------------------------------------------

    private const int CapRing = 0, CapTop = 1, Core = 2, Stem = 3;
    /// <summary>
    /// Puff counts per role, in the order CapRing, CapTop, Core, Stem, then a fifth group with no
    /// constant, which the switch handles as dust; 94 in all.
    /// </summary>
    private static readonly int[] Counts = { 30, 14, 10, 16, 24 };
    private static GameObject _pool;
    private static Material _smoke;
    private static MaterialPropertyBlock _mpb;
    private static int _colorId;
    /// <summary>
    /// Once set, smoke is never tried again.
    /// </summary>
    private static bool _smokeFailed;
    private static Mesh _ringMesh;
    /// <summary>
    /// Pool of quads reused by every blast, handed out in order to the roles in Counts.
    /// </summary>
    private static readonly List<Puff> _puffs = new List<Puff>();

    /// <summary>
    /// Per-quad state. Role indexes Counts, Angle places the puff around its circle, Seed adds
    /// variation in [0,1), F is the puff's fraction through its group, and Roll spins the sprite
    /// about its view axis.
    /// </summary>
    private class Puff
    {
        public GameObject Go;
        public Transform T;
        public MeshRenderer R;
        public int Role;
        public float Angle, Seed, F;
        public Quaternion Roll;
    }

    private static void StartPuffs()
    {
        // Without smoke, the pool stays empty and UpdatePuffs returns early.
        if (!EnsureSmoke()) return;
        var want = 0;
        foreach (var c in Counts) want += c;
        // The pool of quads grows once to the full count and is reused by later blasts.
        while (_puffs.Count < want)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Nuke_Cloud";
            go.SetActive(false);
            var co = go.GetComponent<Collider>();
            // Colliders are removed so the puffs never block physics.
            if (co != null) UnityEngine.Object.Destroy(co);
            // Kept under the pool object, which survives scene loads.
            go.transform.SetParent(_pool.transform, false);
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _smoke;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _puffs.Add(new Puff { Go = go, T = go.transform, R = mr });
        }
        // A fresh seed for each blast, so no two clouds look the same.
        var rnd = new System.Random();
        var k = 0;
        for (var r = 0; r < Counts.Length; r++)
            for (var i = 0; i < Counts[r]; i++)
            {
                var p = _puffs[k++];
                p.Role = r;
                p.Seed = (float)rnd.NextDouble();
                // Example: puff 15 of 30 in role 0 sits at π, plus up to 0.4 rad of jitter.
                p.Angle = (float)(i * 2d * Math.PI / Counts[r]) + p.Seed * 0.4f;
                // F centers each puff in its slice; 16 stem puffs give 1/32, 3/32 and so on up to
                // 31/32.
                p.F = (i + 0.5f) / Counts[r];
                p.Roll = Quaternion.Euler(0, 0, p.Seed * 360f);
                // Puffs stay active until ClearBlast hides them.
                p.Go.SetActive(true);
            }
    }

    // Heat ramp: dark soot at 0, through red and orange, to near white at 1.
    private static V3 Heat(float h)
    {
        h = V3.Clamp01(h);
        // Four straight segments meeting at 0.2, 0.45 and 0.7; h 0.575, for example, sits halfway
        // along the orange-to-yellow segment.
        if (h > 0.7f) return V3.Lerp(new V3(1, 0.78f, 0.32f), new V3(1, 0.97f, 0.82f), (h - 0.7f) / 0.3f);
        if (h > 0.45f) return V3.Lerp(new V3(1, 0.45f, 0.10f), new V3(1, 0.78f, 0.32f), (h - 0.45f) / 0.25f);
        if (h > 0.2f) return V3.Lerp(new V3(0.72f, 0.15f, 0.04f), new V3(1, 0.45f, 0.10f), (h - 0.2f) / 0.25f);
        return V3.Lerp(new V3(0.22f, 0.12f, 0.09f), new V3(0.72f, 0.15f, 0.04f), h / 0.2f);
    }

    private static void UpdatePuffs(float t, float s, V3 eye)
    {
        // Nothing to draw if the pool or the smoke was never built.
        if (_puffs.Count == 0 || _smoke == null) return;

        // Sizes of the cap, its ring and the stem, all growing with time.
        var cap = CapHeight(t, s);          // head climbs
        // At t 0 the puff radius is 0.2s, and it grows toward s.
        var puffR = s * (0.2f + 0.8f * (1f - (float)Math.Exp(-t / 10f)));   // puffball expands
        var ring = puffR * 0.55f;
        var top = puffR * 0.33f;
        // Used as a heat factor of 0.25 + 0.75·fade; at t 28 that factor is about 0.53, so the
        // cloud darkens toward soot.
        var fade = (float)Math.Exp(-t / 28f);   // the cloud cools over time
        // Fades out over the last 24 s of the blast.
        var fireLife = V3.Clamp01((Life - t) / 24f);
        var g = new V3(_gz.x, _gz.y, _gz.z);

        foreach (var p in _puffs)
        {
            // Hidden or unassigned quads are skipped.
            if (p.Go == null || !p.Go.activeSelf) continue;
            V3 at;
            float size, heat, life;
            var alpha = 0.95f;
            // A flicker of up to ±0.06 on heat, with a different phase for each puff.
            var fl = 0.06f * (float)Math.Sin(t * 3.1f + p.Seed * 20f);

            switch (p.Role)
            {
                case CapRing:
                    {
                        // a is the puff's place around the rolling ring, turning at 0.35 rad/s, so
                        // the puffs circulate around its cross-section.
                        var a = p.Seed * 6.283f + t * 0.35f;
                        var th = p.Angle + t * 0.03f;
                        var upS = (float)Math.Sin(a);
                        var o = (float)Math.Cos(a);
                        // Sits at cap height plus the roll's vertical offset, and outward by 0.8
                        // of the puff radius plus the roll's horizontal offset.
                        at = g + V3.Up * (cap + ring * 0.7f * upS) + Dir(th) * (puffR * 0.8f + ring * o);
                        size = ring * (1.6f + 0.5f * p.Seed);
                        heat = 0.5f + 0.3f * -o + fl;   // the inner side of the roll is hot, the outer side colder
                        // Fades in between t 0.2 and 1.0.
                        life = (t - 0.2f) / 0.8f;
                        break;
                    }
                case CapTop:
                    at = g + V3.Up * (cap + ring * (0.55f + 0.35f * p.Seed)) + Dir(p.Angle) * (puffR * 0.7f * p.Seed);
                    size = ring * (1.5f + 0.5f * p.Seed);
                    heat = 0.62f + fl;
                    life = (t - 0.3f) / 1.0f;
                    break;
                case Core:
                    at = g + V3.Up * (cap - ring * 0.1f) + Dir(p.Angle) * (puffR * 0.35f * p.Seed);
                    size = puffR * (0.75f + 0.3f * p.Seed);
                    heat = 1.0f + fl;   // whitest, at the heart
                    life = t / 0.4f;         // lit right away
                    alpha = 0.9f;
                    break;
                case Stem:
                    // From the ground up to the cap, swirling as it rises, wider low down.
                    at = g + V3.Up * (p.F * (cap - ring * 0.4f)) + Dir(p.Angle + t * 0.15f) * (top * (0.4f + 0.5f * p.Seed));
                    size = top * (2.6f + (1f - p.F) * 1.2f);
                    heat = 0.5f + 0.3f * (1f - p.F) + fl;
                    // Lower stem puffs appear first: F 0 starts at 0.5 s and F 1 at 1.2 s, each
                    // ramping in over 1.2 s.
                    life = (t - 0.5f - p.F * 0.7f) / 1.2f;
                    break;
                default:    // Dust: rolls out along the ground as the shockwave front goes by.
                    // Spreads outward toward 2.2s, scaled by the puff's seed to between 0.55 and
                    // 1.0 of that.
                    at = g + V3.Up * (s * (0.06f + 0.08f * p.Seed)) + Dir(p.Angle) * (s * 2.2f * (1f - (float)Math.Exp(-t / 3.5f)) * (0.55f + 0.45f * p.Seed));
                    size = s * (0.45f + 0.3f * p.Seed);
                    heat = 0.33f + fl;
                    life = (t - 0.15f) / 0.8f;
                    alpha = 0.9f;
                    break;
            }

            // Color from heat, cooling over time; alpha ramps in per puff and fades out at the end.
            var c = Heat(heat * (0.25f + 0.75f * fade));
            var a2 = alpha * V3.Clamp01(life) * fireLife;

            var d = at - eye;
            // Each quad faces the eye, with its own roll; a near-zero offset uses identity rather
            // than a look rotation with no direction.
            var look = d.SqrMagnitude > 1e-4f ? Quaternion.LookRotation((Vector3)d) : Quaternion.identity;
            p.T.SetPositionAndRotation((Vector3)at, look * p.Roll);
            p.T.localScale = new Vector3(size, size, size);
            // Color goes through one shared property block, so every puff keeps the same material.
            _mpb.SetColor(_colorId, new Color(c.x, c.y, c.z, a2));
            p.R.SetPropertyBlock(_mpb);
        }
    }

    private static V3 Dir(float angle) => new V3((float)Math.Cos(angle), 0, (float)Math.Sin(angle));

    // Both built lazily on first detonation, so a resource problem disables the cloud instead of the whole mod.
    private static bool EnsureSmoke()
    {
        // Returns at once after the first success.
        if (_smoke != null && _pool != null) return true;
        if (_smokeFailed) return false;
        try
        {
            if (_pool == null)
            {
                _pool = new GameObject("Nuke_CloudPool");
                UnityEngine.Object.DontDestroyOnLoad(_pool);
                // A new pool leaves the old entries stale, so the list is emptied for StartPuffs
                // to refill.
                _puffs.Clear();
            }
            if (_smoke == null)
            {
                // The 2x2 size is replaced by LoadImage with the size of the embedded image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Nuke_Smoke", wrapMode = TextureWrapMode.Clamp };
                ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(Resource("AC130.Smoke.png")), true);
                // The texture and material are kept from being unloaded as unused assets.
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var m = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default")) { name = "Nuke_Smoke", renderQueue = 3010 };
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _smoke = m; _smoke.mainTexture = tex;
                if (_smoke.HasProperty("_Color")) _smoke.SetColor("_Color", Color.white);
                _mpb = new MaterialPropertyBlock();
                _colorId = Shader.PropertyToID("_Color");
            }
            return true;
        }
        catch (Exception e)
        {
            // The failure is remembered, so later blasts neither retry nor log again.
            _smokeFailed = true;
            NukeMod.Log.Warning("Mushroom cloud smoke unavailable: " + e.Message);
            return false;
        }
    }

    // Bytes of an embedded resource.
    private static byte[] Resource(string name)
    {
        // A missing resource throws, and EnsureSmoke catches it.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new Exception("missing embedded " + name);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Primitive fallback bomb, built along local +Z with the nose at +Z, so the LookRotation in
    /// Countdown points the nose along its flight.
    /// </summary>
    private static GameObject BombModel()
    {
        var root = new GameObject("Nuke_Bomb");
        var body = Lit(new Color(0.22f, 0.25f, 0.16f), 0.35f, 0.45f);
        var band = Lit(new Color(0.85f, 0.7f, 0.1f), 0.2f, 0.4f);
        void Part(PrimitiveType type, Material m, Vector3 pos, Vector3 euler, Vector3 scale)
        {
            var go = Prim(type, "Part", m);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = scale;
        }
        Part(PrimitiveType.Cylinder, body, Vector3.zero, new Vector3(90, 0, 0), new Vector3(0.75f, 1.15f, 0.75f));     // body
        Part(PrimitiveType.Sphere, body, new Vector3(0, 0,  1.15f), Vector3.zero, new Vector3(0.75f, 0.75f, 1.1f));    // nose
        Part(PrimitiveType.Sphere, body, new Vector3(0, 0, -1.10f), Vector3.zero, new Vector3(0.6f, 0.6f, 0.7f));      // tail cone
        Part(PrimitiveType.Cylinder, band, new Vector3(0, 0, 0.6f), new Vector3(90, 0, 0), new Vector3(0.77f, 0.08f, 0.77f)); // warning band
        Part(PrimitiveType.Cube, body, new Vector3(0, 0, -1.3f), Vector3.zero, new Vector3(0.05f, 1.5f, 0.6f));     // fin
        Part(PrimitiveType.Cube, body, new Vector3(0, 0, -1.3f), new Vector3(0, 0, 90), new Vector3(0.05f, 1.5f, 0.6f)); // fin
        root.transform.localScale = new Vector3(1.8f, 1.8f, 1.8f);   // scaled up to full size
        return root;
    }

    private static Material _flashMat, _ringMat, _domeMat;

    private static void MakeFlash()
    {
        // Quad in front of the eyes for the screen flash.
        var eyes = Eyes();
        if (eyes == null) return;
        // Queue 4000 with overlay mode draws the quad over the scene.
        _flashMat = Flat(new Color(1f, 1f, 1f, 1f), 4000, true);
        _flash = Prim(PrimitiveType.Quad, "Nuke_Flash", _flashMat);
        // Parented to the eyes rather than _root, so ClearBlast and Update remove it on their own.
        _flash.transform.SetParent(eyes, false);
        _flash.transform.localPosition = new Vector3(0f, 0f, 0.12f);   // just past the near clip plane
        _flash.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
    }

    // Flat ring between radius 0.8 and 1, opaque in the middle and fading out at both edges.
    private static Mesh RingMesh()
    {
        // Built once and cached for every later blast.
        if (_ringMesh != null) return _ringMesh;
        const int seg = 64;
        var radii = new[] { 0.8f, 0.92f, 1f };
        var alpha = new[] { 0f, 1f, 0f };
        // Three vertices per segment, at the inner, middle and outer radii; each segment adds two
        // bands of two triangles.
        var verts = new Vector3[seg * 3];
        var cols = new Color[seg * 3];
        var tris = new int[seg * 2 * 6];
        for (var s = 0; s < seg; s++)
        {
            var a = s * 2d * Math.PI / seg;
            var c = (float)Math.Cos(a);
            var si = (float)Math.Sin(a);
            for (var v = 0; v < 3; v++)
            {
                verts[s * 3 + v] = new Vector3(c * radii[v], 0, si * radii[v]);
                cols[s * 3 + v] = new Color(1, 1, 1, alpha[v]);
            }
        }
        var k = 0;
        for (var s = 0; s < seg; s++)
        {
            // Wraps the last segment back to the first to close the ring.
            var n = (s + 1) % seg;
            for (var band = 0; band < 2; band++)
            {
                var a = s * 3 + band;
                var b = a + 1;
                var c = n * 3 + band;
                var d = c + 1;
                tris[k++] = a; tris[k++] = c; tris[k++] = b;
                tris[k++] = b; tris[k++] = c; tris[k++] = d;
            }
        }
        _ringMesh = new Mesh { name = "Nuke_Ring", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _ringMesh.vertices = verts;
        _ringMesh.colors = cols;
        _ringMesh.triangles = tris;
        _ringMesh.RecalculateBounds();
        return _ringMesh;
    }

    /// <summary>
    /// Keeps the world position when parenting, and needs _root to be set.
    /// </summary>
    private static Transform Child(GameObject go) { go.transform.SetParent(_root.transform, true); return go.transform; }

    private static GameObject Prim(PrimitiveType type, string name, Material m)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        var c = go.GetComponent<Collider>();
        if (c != null) UnityEngine.Object.Destroy(c);
        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go;
    }

    private static Material Flat(Color c, int queue, bool overlay)
    {
        // Tries the shaders in order; both color property names are set so either kind of shader
        // picks up the color.
        var m = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit")) { renderQueue = queue };
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        // Overlay draws on top of everything (depth test Always).
        if (overlay && m.HasProperty("unity_GUIZTestMode")) m.SetInt("unity_GUIZTestMode", 8);
        return m;
    }

    private static Material Lit(Color c, float metallic, float smooth)
    {
        // Falls back to an unlit shader, in which case only _Color applies.
        var m = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("UI/Default"));
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        return m;
    }

    // ---- player ----------------------------------------------------------------

    private static Transform _eyes;

    private static Transform Eyes()
    {
        // Cached; Clear resets it so the eyes are looked up again.
        if (_eyes == null) _eyes = SlingRope.FindEyes();
        return _eyes;
    }

    private static V3 EyePos()
    {
        var e = Eyes();
        // With no eyes, distances and billboards are measured from ground zero.
        return e != null ? (V3)e.position : (V3)_gz;
    }

    // ---- cleanup ---------------------------------------------------------------

    // Drops the falling bomb and its whistle.
    internal static void ClearArmed()
    {
        _armed = false;
        Kill(ref _bomb);
        // The whistle is attached to the bomb, so dropping the reference is enough.
        _whistle = null;
    }

    private static void ClearBlast()
    {
        // Everything parented under _root goes with it; the references are nulled so Update skips
        // them.
        _t = -1f;
        Kill(ref _root);
        // The flash hangs under the eyes, not _root, so it needs its own Kill.
        Kill(ref _flash);
        _ring = null; _dome = null; _light = null;
        // Puffs are hidden, not destroyed, so the next blast can reuse them.
        foreach (var p in _puffs) if (p.Go != null) p.Go.SetActive(false);
    }

    /// <summary>
    /// Full reset, including the cached eyes.
    /// </summary>
    internal static void Clear() { ClearArmed(); ClearBlast(); _eyes = null; }

    /// <summary>
    /// Unity destroys the object at the end of the frame; the reference is nulled right away.
    /// </summary>
    private static void Kill(ref GameObject go) { if (go != null) UnityEngine.Object.Destroy(go); go = null; }
}
