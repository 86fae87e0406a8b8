/*
 * Runs the AC130's ordnance. Fire makes the aim a unit vector and then either fires the cannon as
 * an instant raycast or launches missiles. Missiles and short-lived tracer effects live in two
 * static lists that Update moves, fades and prunes each frame, and Clear destroys everything in
 * them. Cast is the shared raycast for cannon hits and for each missile's per-frame collision
 * check, and it skips plane colliders. White lazily builds one cached material that missile
 * bodies, trails and tracer copies all draw with.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using GameObject = UnityEngine.GameObject;
using Time = UnityEngine.Time;
using Quaternion = UnityEngine.Quaternion;
using Object = UnityEngine.Object;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using LoadSceneMode = UnityEngine.SceneManagement.LoadSceneMode;
using Scene = UnityEngine.SceneManagement.Scene;
using MelonCoroutines = MelonLoader.MelonCoroutines;

namespace AC130
{
    internal static class Weapons
    {
        /// <summary>
        /// Maximum cannon reach in world units. A miss still draws its tracer this far out.
        /// </summary>
        private const float Range = 2500f;
        /// <summary>
        /// Holds both flying missiles and ones still waiting out a launch delay.
        /// </summary>
        private static readonly System.Collections.Generic.List<Missile> _missiles = new System.Collections.Generic.List<Missile>();
        private static readonly System.Collections.Generic.List<Fx> _fx = new System.Collections.Generic.List<Fx>();
        /// <summary>
        /// Reused hit buffer, created on first Cast with room for 24 hits. Hits past that count are
        /// not returned by RaycastNonAlloc.
        /// </summary>
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> _hits;

        // selectable ordnance - index matches Weapon
        internal static readonly string[] Names = { "25 MM", "MINI MSL", "BIG MSL" };
        /// <summary>
        /// Seconds between shots, using the same indexes as Names: 15 s for mini missiles and 120 s
        /// for the big missile.
        /// </summary>
        internal static readonly float[] Cooldown = { 1f / 12f, 15f, 120f }; // 12 rps

        internal static void Fire(Weapon w, Vector3 origin, Vector3 dir)
        {
            // An aim with squared length up to 0.0001 (length 0.01) falls back to straight down,
            // so LookRotation and the range math always get a usable direction.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.down;
            switch (w)
            {
                case Weapon.Cannon:      Cannon(origin, dir); break;
                // Mini missiles fire as a pair with mirrored offsets of 0.5° yaw and 0.2° pitch.
                // The second one waits 0.25 s before it appears.
                case Weapon.MiniMissile: Launch(origin, Spread(dir, 0.5f, 0.2f), false, 0f); Launch(origin, Spread(dir, -0.5f, -0.2f), false, 0.25f); break;
                case Weapon.BigMissile:  Launch(origin, dir, true, 0f); break;
            }
        }

        private static Vector3 Spread(Vector3 dir, float yawDeg, float pitchDeg)
        {
            // Applying the offset after LookRotation(dir) makes yaw and pitch relative to the aim,
            // not to world axes.
            return Quaternion.LookRotation(dir) * Quaternion.Euler(pitchDeg, yawDeg, 0f) * Vector3.forward;
        }

        // ---------------------------------------------------------------- cannon
        private static void Cannon(Vector3 origin, Vector3 dir)
        {
            // 25mm chain gun - single discharge, handled by PlaneAudio.
            PlaneAudio.PlayAt(PlaneAudio.Gun(), origin, 0.8f, UnityEngine.Random.Range(0.92f, 1.08f), 8f);
            Vector3 end = origin + dir * Range;
            RaycastHit h;
            if (Cast(origin, dir, Range, out h))
            {
                end = h.point;
                ImpactFx.Hit(h);
                Rigidbody rb = h.collider.attachedRigidbody;
                // Kinematic bodies ignore forces. The 60-unit impulse is applied at the hit point,
                // so it can also spin the body.
                if (rb != null && !rb.isKinematic)
                    rb.AddForceAtPosition(dir * 60f, h.point, ForceMode.Impulse);
            }
            // On a miss, h is the default struct from Cast, so a null collider is passed.
            Hurt.Cannon(origin, dir, end, h.collider);
            Tracer(origin, end);
            Flyby.FlybyMod.Shot(origin, dir, Vector3.Distance(origin, end), 1000f, Flyby.Kind.Heavy);
        }

        // Layer-filtered cast that ignores any collider belonging to a plane model.
        internal static bool Cast(Vector3 origin, Vector3 dir, float dist, out RaycastHit best)
        {
            // Cleared first so a cast with no usable hit returns false with an empty result.
            best = default(RaycastHit);
            if (_hits == null) _hits = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit>(24);
            // Layer 2 is Unity's Ignore Raycast layer, and trigger colliders are skipped.
            int n = Physics.RaycastNonAlloc(origin, dir, _hits, dist, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue;
            // NonAlloc results are unsorted, so the loop keeps the nearest usable hit. For
            // example, hits at 40 (a plane part), 120 and 80 return the one at 80.
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _hits[i];
                if (h.collider == null) continue;
                if (h.distance >= bestD) continue;
                if (Planes.IsPlanePart(h.collider)) continue;  // never our own aircraft
                bestD = h.distance;
                best = h;
            }
            return best.collider != null;
        }

        // --------------------------------------------------------------- missiles
        private class Missile
        {
            public GameObject Go;
            public Vector3 Pos, Dir;
            public float Speed, Age, Delay;
            public bool Big, Launched;
        }

        /// <summary>
        /// Builds only the visuals. Update moves the missile by hand each frame, with no Rigidbody.
        /// </summary>
        private static void Launch(Vector3 origin, Vector3 dir, bool big, float delay)
        {
            GameObject go = new GameObject(big ? "AC130_BigMissile" : "AC130_MiniMissile");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(dir);

            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The body's collider is removed so later Cast calls don't strike the missile itself.
            Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(go.transform, false);
            // A cylinder's long axis is local Y. Turning it 90° about X lays it along the parent's
            // forward, which was aimed at dir.
            body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            body.transform.localScale = big ? new Vector3(0.45f, 1.6f, 0.45f) : new Vector3(0.18f, 0.6f, 0.18f);
            var r = body.GetComponent<MeshRenderer>();
            r.sharedMaterial = White();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            trail.time = big ? 2.5f : 1.2f;
            trail.startWidth = big ? 1.2f : 0.45f;
            trail.endWidth = 0f;
            trail.sharedMaterial = White();
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.minVertexDistance = 1.5f;

            // Delayed missiles start hidden, and Update activates them once Delay runs out.
            go.SetActive(delay <= 0f);

            _missiles.Add(new Missile { Go = go, Pos = origin, Dir = dir, Big = big, Delay = delay, Speed = big ? 95f : 160f });
        }

        // ---------------------------------------------------------------- update
        internal static void Update(float dt)
        {
            ImpactFx.Update(dt);

            // Walks backwards so that RemoveAt doesn't skip the next entry.
            for (int i = _missiles.Count - 1; i >= 0; i--)
            {
                Missile m = _missiles[i];
                // A destroyed Unity object compares equal to null, so such entries are simply
                // dropped.
                if (m.Go == null) { _missiles.RemoveAt(i); continue; }

                if (m.Delay > 0f)
                {
                    m.Delay -= dt;
                    // The frame that ends the delay still moves the missile a full dt.
                    if (m.Delay > 0f) continue;
                    m.Go.SetActive(true);
                }
                // Plays the launch sound once, at the moment the missile first becomes active.
                if (!m.Launched)
                {
                    m.Launched = true;
                    PlaneAudio.PlayAt(PlaneAudio.Launch(), m.Pos, 1f, m.Big ? 0.7f : 1.1f, 12f);
                }

                m.Age += dt;
                float step = m.Speed * dt;
                // After 14 s the missile self-detonates. That is about 2240 units for a mini
                // missile at 160/s, or 1330 for the big one at 95/s.
                bool exploded = m.Age > 14f;
                Vector3 next = m.Pos + m.Dir * step;

                RaycastHit h;
                // The cast covers only this frame's step, so collision is swept along the path. At
                // 60 fps a mini missile steps about 2.67 units. An expired missile skips the cast
                // and bursts where it is.
                if (!exploded && Cast(m.Pos, m.Dir, step, out h))
                {
                    exploded = true;
                    // Backs off 0.2 units along the flight path so the explosion spawns just in
                    // front of the surface.
                    next = h.point - m.Dir * 0.2f;
                }
                m.Pos = next;
                m.Go.transform.position = next;

                if (exploded)
                {
                    Explosions.Spawn(m.Big, next);
                    // The trail sits on the same object, so it vanishes when the object is
                    // destroyed 0.05 s later.
                    m.Go.transform.SetParent(null);
                    Object.Destroy(m.Go, 0.05f);
                    _missiles.RemoveAt(i);
                }
            }

            for (int i = _fx.Count - 1; i >= 0; i--)
            {
                Fx f = _fx[i];
                f.Age += dt;
                if (f.Go == null || f.Age >= f.Life)
                {
                    if (f.Go != null) Object.Destroy(f.Go);
                    if (f.Mat != null) Object.Destroy(f.Mat);
                    _fx.RemoveAt(i); continue;
                }
                // Alpha falls linearly from 1 to 0. With the tracer's 0.07 s life, at Age 0.035
                // the alpha is 0.5.
                float a = 1f - (f.Age / f.Life);
                if (f.Mat != null)
                {
                    var col = new Color(1f, 1f, 1f, a);
                    // Sets whichever colour property the chosen shader exposes.
                    if (f.Mat.HasProperty("_Color")) f.Mat.SetColor("_Color", col);
                    if (f.Mat.HasProperty("_BaseColor")) f.Mat.SetColor("_BaseColor", col);
                }
            }
        }

        // ---------------------------------------------------------------- util
        private class Fx
        {
            public GameObject Go;
            public Material Mat;
            public float Age, Life;
        }

        private static void Tracer(Vector3 from, Vector3 to)
        {
            GameObject go = new GameObject("AC130_Tracer");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            // The line starts 3 units out along the shot instead of at the origin itself.
            lr.SetPosition(0, from + (to - from).normalized * 3f);
            lr.SetPosition(1, to);
            lr.startWidth = 0.12f; lr.endWidth = 0.08f;
            // Each tracer gets its own copy of the material, so fading it leaves the shared white
            // untouched. Update and Clear destroy the copy.
            Material m = new Material(White());
            lr.sharedMaterial = m;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _fx.Add(new Fx { Go = go, Mat = m, Life = 0.07f });
        }

        private static Material _white;
        private static Material White()
        {
            if (_white != null) return _white;
            // Uses the first of these shaders that is found.
            Shader s = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            _white = new Material(s);
            // Keeps the cached material from being unloaded as an unused asset.
            _white.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Queue 3050 draws it after the default transparent queue of 3000.
            _white.renderQueue = 3050;
            if (_white.HasProperty("_Color")) _white.SetColor("_Color", Color.white);
            if (_white.HasProperty("_BaseColor")) _white.SetColor("_BaseColor", Color.white);
            return _white;
        }

        /// <summary>
        /// Destroys every missile, tracer and tracer material. The shared white material stays
        /// cached.
        /// </summary>
        internal static void Clear()
        {
            ImpactFx.Clear();
            foreach (var m in _missiles) if (m.Go != null) Object.Destroy(m.Go);
            _missiles.Clear();
            foreach (var f in _fx)
            {
                if (f.Go != null) Object.Destroy(f.Go);
                if (f.Mat != null) Object.Destroy(f.Mat);
            }
            _fx.Clear();
        }
    }

    /// <summary>
    /// Values 0 to 2 index Names and Cooldown. PlaneBoom's value of 10 lies outside both arrays.
    /// </summary>
    public enum Weapon : byte { Cannon = 0, MiniMissile = 1, BigMissile = 2, PlaneBoom = 10 }
}
