/*
 * Detonates a drone warhead at a point. Spawn first tries to place a warehouse crate chosen by
 * BarcodeFor, and it builds a local fireball, light and synthesized sound instead when that crate
 * is missing or its spawn throws. Either way it then deals area damage to clones and helicopters
 * and pushes nearby non-kinematic rigidbodies. Built-in blasts go into a static list, and Update
 * must be called every frame to animate them and later destroy them. The boom clip is synthesized
 * on first use and cached for every later blast.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace FpvDrone;

/// <summary>
/// Warhead detonations. When the "Misc Explosive Devices" mod is installed, its explosion
/// crate is spawned at impact. Without it, a procedural fireball, light and sound stand in.
/// </summary>
internal static class Explosions
{
    // Misc Explosive Devices crate barcode prefix.
    private const string Pack = "BaBaCorp.MiscExplosiveDevices.Spawnable.";

    /// <summary>
    /// Cached synthesized clip, built on first use by BoomClip and returned unchanged by every
    /// later call.
    /// </summary>
    private static AudioClip _boom;
    /// <summary>
    /// Set the first time a crate is found missing, so the player sees the notice at most once
    /// rather than on every blast.
    /// </summary>
    private static bool _warnedMissing;

    /// <summary>
    /// Normal drones always get the small-damage crate whatever the blast, while other types map by
    /// warhead, and any unlisted WarBlast value falls through to the grenade crate.
    /// </summary>
    internal static string BarcodeFor(DroneType type, WarBlast blast)
    {
        if (type == DroneType.Normal) return Pack + "ExplosionSmallMedDamage";
        return blast switch
        {
            WarBlast.Missile => Pack + "ExplosionMissile",
            WarBlast.BigDamage => Pack + "ExplosionMedBigDamge",
            WarBlast.MicroNuke => Pack + "ExplosionMicroNuke",
            _ => Pack + "ExplosionGrenade",
        };
    }

    internal static void Spawn(DroneType type, WarBlast blast, Vector3 position)
    {
        bool spawned = false;

        // Prefer the real crate when it exists.
        string barcode = BarcodeFor(type, blast);
        // An exception from the lookup or the spawn is logged and leaves spawned false, so a
        // failed crate still falls through to the built-in effect.
        try
        {
            if (CrateExists(barcode))
            {
                HelperMethods.SpawnCrate(barcode, position, Quaternion.identity, Vector3.one);
                spawned = true;
            }
            else if (!_warnedMissing)
            {
                _warnedMissing = true;
                DroneMod.Notify("Misc Explosive Devices not found - using built-in explosions");
            }
        }
        catch (System.Exception e)
        {
            DroneMod.Log.Warning("Explosion crate spawn failed: " + e.Message);
        }

        if (!spawned) SpawnBuiltIn(type, position);

        // Gameplay effect regardless: damage nearby clones and helicopters, shove props.
        float r = type == DroneType.Normal ? 2.5f : 6f;
        float force = type == DroneType.Normal ? 300f : 1000f;
        // Damage reaches 1.5 times the physics radius. A Normal drone hits clones within 3.75 m
        // (2.5 × 1.5) for 0.9 and helicopters for 25, and other types reach 9 m for 2 and 80.
        TimelineClones.CloneDamage.Blast(position, r * 1.5f, type == DroneType.Normal ? 0.9f : 2f);
        Heli.HeliMod.Blast(position, r * 1.5f, type == DroneType.Normal ? 25f : 80f);
        // Layer 2 is masked out and triggers are ignored. A rigidbody with several colliders
        // inside the sphere gets one impulse per collider.
        foreach (var col in Physics.OverlapSphere(position, r, ~(1 << 2), QueryTriggerInteraction.Ignore))
        {
            var rb = col != null ? col.attachedRigidbody : null;
            // Kinematic bodies are skipped because forces don't move them. The 0.6 upwards
            // modifier lifts props as well as pushing them outward.
            if (rb != null && !rb.isKinematic)
                rb.AddExplosionForce(force, position, r, 0.6f, ForceMode.Impulse);
        }
    }

    /// <summary>
    /// Returns false while the warehouse singleton isn't available, so Spawn uses the built-in
    /// effect instead of attempting a spawn.
    /// </summary>
    internal static bool CrateExists(string barcode)
    {
        var warehouse = AssetWarehouse.Instance;
        if (warehouse == null) return false;
        return warehouse.TryGetCrate(new Barcode(barcode), out Crate crate) && crate != null;
    }

    // ------------------------- built-in explosion --------------------------

    private static readonly List<Active> _active = new();

    /// <summary>
    /// Bookkeeping for one built-in blast. Mat is kept so Update can recolor it and destroy it
    /// explicitly, because destroying the GameObject doesn't free a material created with new.
    /// </summary>
    private class Active
    {
        public GameObject Go;
        public Transform Ball;
        public Light Light;
        public Material Mat;
        public float Age;
        public float Size;
    }

    /// <summary>
    /// Builds a collider-less sphere that starts at 0.1 scale for Update to grow, and puts a point
    /// light and a 3D audio source on a root object at the blast point.
    /// </summary>
    private static void SpawnBuiltIn(DroneType type, Vector3 position)
    {
        float size = type == DroneType.Normal ? 1.6f : 4f;
        var go = new GameObject("FPV_Explosion");
        go.transform.position = position;

        var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.Destroy(ball.GetComponent<Collider>());
        ball.transform.SetParent(go.transform, false);
        ball.transform.localScale = Vector3.one * 0.1f;
        // Queue 3100 sorts the ball with transparent geometry, so the alpha fade that Update
        // applies can blend.
        var mat = new Material(Shader.Find("UI/Default") ?? Shader.Find("Universal Render Pipeline/Unlit"))
        {
            renderQueue = 3100,
        };
        SetColor(mat, new Color(1f, 0.75f, 0.3f, 1f));
        var mr = ball.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.6f, 0.25f);
        light.range = size * 4f;
        light.intensity = 6f;
        light.shadows = LightShadows.None;

        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = BoomClip();
        src.spatialBlend = 1f;
        // Non-Normal blasts stay loud farther out and play at a lower pitch.
        src.minDistance = type == DroneType.Normal ? 4f : 8f;
        src.maxDistance = 200f;
        src.volume = type == DroneType.Normal ? 0.7f : 1f;
        src.pitch = type == DroneType.Normal ? 1.15f : 0.85f;
        // Any exception while reading the mixer is swallowed, leaving the source on Unity's
        // default output.
        try
        {
            var group = Audio.Gunshot;  // BoneLib's audio mixers; fall back to default if absent
            if (group != null) src.outputAudioMixerGroup = group;
        }
        catch { }
        src.Play();

        _active.Add(new Active { Go = go, Ball = ball.transform, Light = light, Mat = mat, Size = size });
    }

    /// <summary>
    /// Walks backwards so RemoveAt keeps the indices still to be visited valid. With f = Age / 0.45
    /// the ball grows as sqrt(f): at Age 0.1125, f is 0.25 and the ball is half of Size. At 0.45 s
    /// it is full size and fully faded, and then it is hidden. The light dims linearly to zero by
    /// 0.35 s, and the object is destroyed after 2.5 s, which leaves time for the sound.
    /// </summary>
    internal static void Update(float dt)
    {
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var a = _active[i];
            // Entries whose object was destroyed outside this class are dropped without touching
            // their material.
            if (a.Go == null) { _active.RemoveAt(i); continue; }
            a.Age += dt;
            float f = a.Age / 0.45f;
            if (a.Ball != null)
            {
                a.Ball.localScale = Vector3.one * (a.Size * Mathf.Clamp01(Mathf.Sqrt(f)));
                var c = Color.Lerp(new Color(1f, 0.85f, 0.45f, 1f), new Color(0.25f, 0.2f, 0.18f, 0f), Mathf.Clamp01(f));
                SetColor(a.Mat, c);
                if (f >= 1f) a.Ball.gameObject.SetActive(false);
            }
            if (a.Light != null) a.Light.intensity = Mathf.Max(0f, 6f * (1f - a.Age / 0.35f));
            if (a.Age > 2.5f)
            {
                Object.Destroy(a.Mat);
                Object.Destroy(a.Go);
                _active.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Writes both the built-in and the URP color property, so whichever shader was found takes the
    /// color.
    /// </summary>
    private static void SetColor(Material mat, Color c)
    {
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
    }

    /// <summary>
    /// Synthesizes 2.2 s of mono audio at 22050 Hz (48510 samples) from a fixed seed, so the clip
    /// sounds the same every session.
    /// </summary>
    private static AudioClip BoomClip()
    {
        if (_boom != null) return _boom;
        const int rate = 22050;
        int n = (int)(rate * 2.2f);
        var d = new float[n];
        uint rng = 4242;
        float lp = 0f, lp2 = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)rate;
            // Linear congruential step. Bits 9–31 form a 23-bit value, which is divided by 2^23
            // and mapped to -1..1 white noise.
            rng = rng * 1664525u + 1013904223u;
            float white = ((rng >> 9) & 0x7FFFFF) / 8388608f * 2f - 1f;
            lp += (white - lp) * 0.25f;     // low-passed rumble
            lp2 += (white - lp2) * 0.03f;   // deeper sub-bass
            // The envelope ramps up over the first 2.5 ms (t·400 reaches 1 at t = 0.0025) and then
            // decays exponentially.
            float env = Mathf.Exp(-t * 2.8f) * Mathf.Clamp01(t * 400f);
            // a low thump that drops in pitch
            float thump = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(70f, 30f, Mathf.Clamp01(t * 2f)) * t) * Mathf.Exp(-t * 5f);
            // early high crack
            float crack = ((rng & 0xFF) < 3) ? white * Mathf.Exp(-t * 1.5f) : 0f;
            // The deep low-pass is weighted most heavily, and the clamp keeps the summed layers
            // within the -1..1 sample range.
            d[i] = Mathf.Clamp((lp * 0.6f + lp2 * 2.2f) * env + thump * 0.9f + crack * 0.5f, -1f, 1f);
        }
        _boom = AudioClip.Create("FPV_Boom", n, 1, rate, false);
        _boom.SetData(d, 0);
        // Stops Unity from unloading the clip while _boom still caches it.
        _boom.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _boom;
    }
}
