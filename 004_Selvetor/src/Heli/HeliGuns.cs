/*
 * Runs weapon fire for every helicopter each frame: Little Bird miniguns driven by the local
 * pilot's cyclic trigger or by the stored GunsFiring flag, and door guns driven by whichever local
 * hand holds each gun's grip. Fire rate comes from per-gun clocks that add dt times the rate and
 * fire one round each time the clock passes 1, so the round count depends on elapsed time and not
 * on frame rate. Fire spreads each round in a random cone and raycasts through Cast, which keeps
 * only the nearest hit that is not the helicopter itself, one of its grips or the player rig, then
 * applies tracers, bullet damage and impact effects. The minigun reticle is shown while the local
 * pilot holds the stick and hidden once no helicopter wants it.
 */
using System;
using AC130;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Heli;

/// <summary>The Little Bird's miniguns, on the cyclic's trigger, and the door
/// guns' triggers: hitscan rounds through the AC‑130's bullet damage, time-based
/// so every peer agrees on the rate.</summary>
internal static class HeliGuns
{
    /// <summary>
    /// Rounds per second per gun. The minigun clock runs at twice MinigunRate and alternates
    /// between the two guns, giving 66 rounds a second in total.
    /// </summary>
    private const float MinigunRate = 33f, DoorGunRate = 11f;
    /// <summary>
    /// Ammo is a fraction of a belt: 1/160 per round gives 160 rounds per gun. At 0.22 per second
    /// an empty gun comes back to Ready (0.33) in about 1.5 s and to full in about 4.5 s.
    /// </summary>
    private const float Range = 900f, BeltPerRound = 1f / 160f, Refill = 0.22f, Ready = 0.33f;
    /// <summary>
    /// Passed to the door gun's Aim as the barrel length used to find the muzzle point.
    /// </summary>
    private const float DoorBarrel = 0.82f;
    private const int Rate = 22050;
    /// <summary>
    /// Local-space point far ahead of the nose; both miniguns aim at it, so their rounds converge
    /// there.
    /// </summary>
    private static readonly Vector3 Boresight = new(0f, 0.8f, 220f);

    private static AudioClip _shot, _buzz;
    private static Il2CppStructArray<RaycastHit> _hits;
    private static int _impacts;

    internal static void Update(float dt)
    {
        bool wanted = false;
        foreach (var h in HeliMod.All)
        {
            if (h.Root == null) continue;
            // Only Miniguns can report that the reticle is wanted, and it does so only while the
            // local pilot holds the stick.
            if (h.Airframe == Heli.Model.LittleBird) wanted |= Miniguns(h, dt);
            foreach (var g in h.DoorGuns) DoorGun(h, g, dt);
        }
        // Hidden only once nobody in the world is still squeezing a trigger: a
        // door gun must not switch off somebody else's miniguns' reticle.
        if (!wanted) Hud.Hide();
    }

    /// <summary>
    /// Log-once flags, so the first shot of each weapon type is logged a single time.
    /// </summary>
    private static bool loggedMinigun, loggedDoorGun;

    private static bool Miniguns(Heli h, float dt)
    {
        bool mine = h == HeliMod.Piloting;
        bool firing;
        if (mine)
        {
            // The pilot can fire while at least one of the two guns is not rearming.
            firing = HeliMod.StickHeld && StickTrigger(h) && !h.Crashing
                  && (h.Rearming == null || !h.Rearming[0] || !h.Rearming[1]);
            h.GunsFiring = firing;
            if (firing && !loggedMinigun) { loggedMinigun = true; HeliMod.Log.Msg("Little Bird miniguns firing"); }
        }
        else
        {
            // A non-piloting peer with authority clears the flag; otherwise the stored flag
            // decides whether this copy fires.
            if (h.IsAuthority) h.GunsFiring = false;
            firing = h.GunsFiring && !h.Crashing;
        }

        h.Ammo ??= new[] { 1f, 1f };
        h.Rearming ??= new bool[2];
        for (int i = 0; i < 2; i++)
        {
            // Rearming ends once the belt is back to Ready. A gun refills while the trigger is up,
            // or while it is rearming even when its partner is still firing.
            if (h.Rearming[i] && h.Ammo[i] >= Ready) h.Rearming[i] = false;
            if (!firing || h.Rearming[i]) h.Ammo[i] = Mathf.Min(1f, h.Ammo[i] + Refill * dt);
        }

        if (firing && h.GunMuzzles.Length >= 2)
        {
            // Capped at 6 so a long frame fires no more than six rounds. For example, dt = 0.02
            // adds 1.32, fires one round and carries 0.32 into the next frame.
            h.GunClock = Mathf.Min(h.GunClock + dt * MinigunRate * 2f, 6f);
            while (h.GunClock >= 1f)
            {
                h.GunClock -= 1f;
                // Even and odd round counts alternate guns 0 and 1. A rearming gun's turn is
                // skipped, so with one gun empty the other fires at half the combined rate.
                int g = h.Rounds++ & 1;
                if (h.Rearming[g]) continue;
                // Only the pilot's copy spends ammo, and only it deals damage, because mine is
                // passed as the damage flag.
                if (mine)
                {
                    h.Ammo[g] -= BeltPerRound;
                    if (h.Ammo[g] <= 0f) { h.Ammo[g] = 0f; h.Rearming[g] = true; }
                }
                var from = h.World(h.GunMuzzles[g]);
                var dir = (h.World(Boresight) - from).normalized;
                Fire(h, from, dir, mine, tracer: h.Rounds % 4 == 0, spread: 0.35f);
            }
        }
        else h.GunClock = 1f;

        // Barrel spin in degrees per second ramps up quickly, to 2400, and winds down more slowly.
        h.SpinSpeed = Mathf.MoveTowards(h.SpinSpeed, firing ? 2400f : 0f, (firing ? 9000f : 1500f) * dt);
        foreach (var barrel in h.Barrels)
            if (barrel != null) barrel.Rotate(0f, 0f, h.SpinSpeed * dt, Space.Self);
        Buzz(h, firing);

        if (!mine || !HeliMod.StickHeld) return false;
        // The reticle is placed where a ray from between the two muzzles towards the boresight
        // lands, or 300 units out when nothing is hit.
        var eye = h.World((h.GunMuzzles[0] + h.GunMuzzles[1]) * 0.5f);
        var dbore = (h.World(Boresight) - eye).normalized;
        var aim = Cast(h, eye, dbore, out var hit) ? hit.point : eye + dbore * 300f;
        Hud.Show(h, aim);
        return true;
    }

    /// <summary>The trigger of whichever hand holds the cyclic; the right trigger
    /// while the cyclic's handle is not set up.</summary>
    private static bool StickTrigger(Heli h)
    {
        var s = h.CyclicHandle;
        if (s == null || !s.Ready)
            return Controls.Right.Trigger;
        // Either hand counts, as long as the trigger pressed belongs to the hand gripping the
        // handle.
        return s.HeldBy(BoneLib.Player.RightHand) && Controls.Right.Trigger
            || s.HeldBy(BoneLib.Player.LeftHand) && Controls.Left.Trigger;
    }

    private static void Buzz(Heli h, bool on)
    {
        // The looping source is created lazily on the first burst and then only started or
        // stopped.
        if (h.GunAudio == null)
        {
            if (!on) return;
            h.GunAudio = h.Root.AddComponent<AudioSource>();
            h.GunAudio.clip = BuzzClip();
            h.GunAudio.loop = true;
            h.GunAudio.spatialBlend = 1f;
            h.GunAudio.minDistance = 6f; h.GunAudio.maxDistance = 700f;
            h.GunAudio.dopplerLevel = 0f; h.GunAudio.volume = 0.9f;
        }
        if (on && !h.GunAudio.isPlaying) h.GunAudio.Play();
        else if (!on && h.GunAudio.isPlaying) h.GunAudio.Stop();
    }

    private static void DoorGun(Heli h, HeliHandle g, float dt)
    {
        // Only a local hand holding the grip can fire, so a door gun always deals damage on the
        // peer whose player holds it.
        var holder = g.Holder();
        bool squeeze = holder != null
            && (holder == BoneLib.Player.RightHand ? Controls.Right.Trigger : Controls.Left.Trigger);
        if (!squeeze) { g.WasTrigger = false; return; }
        if (!g.WasTrigger) g.Clock = 1f;      // first round on the first frame
        g.WasTrigger = true;
        if (!loggedDoorGun) { loggedDoorGun = true; HeliMod.Log.Msg(g.Ready ? "Door gun firing" : "Door gun firing (reach-and-grip)"); }

        // Capped at 3 rounds per frame.
        g.Clock = Mathf.Min(g.Clock + dt * DoorGunRate, 3f);
        while (g.Clock >= 1f)
        {
            g.Clock -= 1f;
            var dir = g.Aim(DoorBarrel, out var from);
            Fire(h, from, dir, true, tracer: g.Rounds++ % 3 == 0, spread: 0.5f);
            g.Kick(-dir * 1.4f + h.T.up * 0.5f, from);     // recoil, shoving back at the holder through the grip
            // Created on the first shot and reused; a random pitch per shot keeps repeated
            // one-shots from sounding identical.
            if (g.Audio == null)
            {
                g.Audio = h.Root.AddComponent<AudioSource>();
                g.Audio.spatialBlend = 1f; g.Audio.minDistance = 4f; g.Audio.maxDistance = 500f; g.Audio.dopplerLevel = 0f;
            }
            g.Audio.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            g.Audio.PlayOneShot(ShotClip(), 0.8f);
        }
    }

    private static void Fire(Heli h, Vector3 from, Vector3 dir, bool damage, bool tracer, float spread)
    {
        // A perpendicular axis for the tilt. It falls back to world right when the direction is
        // nearly vertical, where a cross product with up would be close to zero.
        var side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        // Tilts by up to spread degrees, then rolls that tilt to a random angle around the
        // original direction, which spreads rounds within a cone.
        dir = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), dir)
            * (Quaternion.AngleAxis(UnityEngine.Random.Range(0f, spread), side) * dir);
        bool hit = Cast(h, from, dir, out var hitInfo);
        // Each effect is wrapped separately so a failure in tracers, damage or impact effects does
        // not stop the others or the firing loop.
        if (tracer) { try { Cram.Tracers.Fire(from, dir, hit ? hitInfo.distance : Range); } catch { } }
        if (!hit) return;
        if (damage) { try { Hurt.Bullet(dir, hitInfo.point, hitInfo.collider, 0.22f); } catch { } }
        // Impact effects appear on every fourth hit, counted across all guns.
        if (++_impacts % 4 == 0) { try { ImpactFx.Hit(hitInfo); } catch { } }
    }

    /// <summary>
    /// Uses one shared 24-slot buffer. The mask excludes layer 2, Unity's Ignore Raycast layer, and
    /// trigger colliders. RaycastNonAlloc results are unordered, so the loop searches for the
    /// closest acceptable hit and returns false when none qualifies.
    /// </summary>
    private static bool Cast(Heli h, Vector3 from, Vector3 dir, out RaycastHit best)
    {
        if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(24);
        best = default;
        int n = Physics.RaycastNonAlloc(from, dir, _hits, Range, -1 - (1 << 2), QueryTriggerInteraction.Ignore);
        float bestD = float.MaxValue;
        var rig = BoneLib.Player.RigManager;
        for (int i = 0; i < n; i++)
        {
            var hit = _hits[i];
            var c = hit.collider;
            if (c == null || hit.distance >= bestD || h.IsPart(c) || h.IsGrip(c)) continue;
            if (rig != null && c.transform.IsChildOf(rig.transform)) continue;
            bestD = hit.distance; best = hit;
        }
        return bestD < float.MaxValue;
    }

    private static AudioClip ShotClip()
    {
        if (_shot != null) return _shot;
        // A fixed seed makes the clip identical every time it is built. It is 0.32 s, 7056
        // samples, of decaying noise, a low thump and a high crack.
        var rng = new System.Random(77);
        const int Length = Rate * 32 / 100;     // 0.32 s
        var s = new float[Length];
        for (int i = 0; i < Length; i++)
        {
            float t = i / (float)Rate;
            float n = ((float)rng.NextDouble() * 2f - 1f) * MathF.Exp(-t * 60f);
            float body = MathF.Sin(t * 2f * MathF.PI * 95f) * MathF.Exp(-t * 18f) * 0.7f;
            float crack = MathF.Sin(t * 2f * MathF.PI * 1300f) * MathF.Exp(-t * 30f) * 0.08f;
            s[i] = Mathf.Clamp((n + body + crack) * 0.9f, -1f, 1f);
        }
        _shot = Make("IxvaVel_DoorGun", s);
        return _shot;
    }

    /// <summary>
    /// A one-second loop of 66 decaying pulses, one per minigun round. Because 66 divides evenly
    /// into one second, the pulse phase at the end matches the start and the loop plays without a
    /// seam.
    /// </summary>
    private static AudioClip BuzzClip()
    {
        if (_buzz != null) return _buzz;
        var rng = new System.Random(66);
        const int Length = Rate;
        var s = new float[Length];
        for (int i = 0; i < Length; i++)
        {
            float t = i / (float)Rate;
            float cycle = (t * MinigunRate * 2f) % 1f / (MinigunRate * 2f);
            float n = ((float)rng.NextDouble() * 2f - 1f) * MathF.Exp(-cycle * 260f);
            float body = MathF.Sin(cycle * 2f * MathF.PI * 110f) * MathF.Exp(-cycle * 120f) * 0.6f;
            float rotor = MathF.Sin(t * 2f * MathF.PI * 420f) * 0.04f;
            s[i] = Mathf.Clamp((n + body) * 0.8f + rotor, -1f, 1f);
        }
        _buzz = Make("IxvaVel_Minigun", s);
        return _buzz;
    }

    private static AudioClip Make(string name, float[] samples)
    {
        var clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
        clip.SetData(samples, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    /// <summary>
    /// Hides the reticle left over from the last frame.
    /// </summary>
    internal static void Clear()
    {
        Hud.Hide();
    }
}
