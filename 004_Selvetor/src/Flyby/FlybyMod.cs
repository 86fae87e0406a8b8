/*
 * Listens for gunshots through two entry points, the BoneLib post-fire hook and a postfix on
 * GunSFX.GunShot, and funnels both into OnGunFired, which drops repeats, the pilot's own guns and
 * shots whose barrel line misses the head, then hands survivors to Shot. Shot re-checks the
 * geometry per round kind and queues a Pending crack timed to when the round would reach the head.
 * OnUpdate plays each entry once its time arrives, and Play spreads the loudness over a lazily
 * built ring of 3D AudioSources. All of this state is static and shared, and a level load clears
 * the queue and the dedupe table and drops the voice pool.
 */
using System;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Selvetor;

namespace Flyby;

/// <summary>Plays the crack of a bullet passing close to your head when someone else's shot narrowly misses you.</summary>
public class FlybyMod : SelvetorModule
{
    internal static MelonLogger.Instance Log;

    public override string Name => "Bullet Flyby";

    /// <summary>
    /// Upper limit, in metres, for how far along the path the head may be.
    /// </summary>
    private const float MaxRange = 3000f;
    /// <summary>
    /// Size of the AudioSource ring; Play can take up to 10 of these for one crack.
    /// </summary>
    private const int Voices = 12;

    private static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<bool> Enabled;
    internal static MelonPreferences_Entry<float> Volume;
    internal static MelonPreferences_Entry<float> Reach;

    private static GameObject _holder;
    private static readonly AudioSource[] _voices = new AudioSource[Voices];
    /// <summary>
    /// Index where Voice starts looking for a free source, advanced round-robin.
    /// </summary>
    private static int _nextVoice;
    private static int _played;
    private static float _nextError;
    private static float _nextLog;

    /// <summary>
    /// A crack waiting to play: At is a Time.time value, Pos the world point the sound comes from,
    /// and Miss is only used in the log line.
    /// </summary>
    private struct Pending
    {
        public float At;
        public float Volume;
        public float Pitch;
        public Vector3 Pos;
        public Kind Kind;
        public float Miss;
    }

    /// <summary>
    /// Unordered; OnUpdate scans the whole list each frame and plays whatever is due.
    /// </summary>
    private static readonly System.Collections.Generic.List<Pending> _pending = new System.Collections.Generic.List<Pending>();
    // Last time each gun was seen firing: both entry points come through here, deduped.
    private static readonly System.Collections.Generic.Dictionary<nint, float> _lastShotBy = new System.Collections.Generic.Dictionary<nint, float>();
    /// <summary>
    /// Starts far in the past so the 0.06 s burst gap in Shot never swallows the first shot.
    /// </summary>
    private static float _lastQueued = -10f;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _prefs = MelonPreferences.CreateCategory("BulletFlyby");
        Enabled = _prefs.CreateEntry<bool>("Enabled", true, "Hear bullets fly past your head");
        Volume = _prefs.CreateEntry<float>("Loudness", 4f, "Flyby loudness (0-10; above 1 the sound is layered to go past full volume)");
        Reach = _prefs.CreateEntry<float>("Reach", 3f, "How close a bullet has to pass (m)");

        // One shot can arrive through both this hook and the GunShot postfix, which is why
        // OnGunFired keeps a 30 ms per-gun window.
        BoneLib.Hooking.OnPostFireGun += OnGunFired;
        Selvetor.Patches.Postfix("flyby-gunshot-sound",
            HarmonyLib.AccessTools.Method(typeof(GunSFX), "GunShot"),
            typeof(FlybyMod), nameof(AfterShotSound), () => Enabled.Value);
        // Nulling _holder makes Voice build a new set of sources on the next play in the new
        // level.
        BoneLib.Hooking.OnLevelLoaded += _ =>
        {
            _pending.Clear();
            _lastShotBy.Clear();
            _holder = null;
        };
    }

    public override void OnLateInitializeMelon()
    {
        var page = Selvetor.IxvaVel.Menu.CreatePage("Bullet Flyby", new Color(1.0f, 0.85f, 0.4f), 0, true);
        // Every menu change is written to disk at once; the sliders step by 0.5 within their shown
        // ranges.
        page.CreateBool("Enabled", UnityEngine.Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); });
        page.CreateFloat("Volume (0-10)", UnityEngine.Color.white, Volume.Value, 0.5f, 0f, 10f, v => { Volume.Value = v; Save(); });
        page.CreateFloat("Near Miss Distance (m)", UnityEngine.Color.white, Reach.Value, 0.5f, 1f, 8f, v => { Reach.Value = v; Save(); });
        page.CreateFunction("Test Flyby (Rifle)", new Color(1.0f, 0.9f, 0.6f), () => Test(Kind.Rifle));
        page.CreateFunction("Test Flyby (Pistol)", new Color(1.0f, 0.9f, 0.6f), () => Test(Kind.Pistol));
        page.CreateFunction("Test Flyby (AC-130)", new Color(1.0f, 0.9f, 0.6f), () => Test(Kind.Heavy));
    }

    private static void Save()
    {
        _prefs.SaveToFile(false);
    }


    // Postfix on GunSFX.GunShot: finds the gun that made the sound and treats it as fired.
    private static void AfterShotSound(GunSFX __instance)
    {
        try
        {
            if (__instance == null) return;
            var gun = __instance.GetComponentInParent<Gun>();
            // The sound component may sit above or below the Gun in the hierarchy, so the parent
            // is searched first, then the children.
            if (gun == null) gun = __instance.GetComponentInChildren<Gun>();
            if (gun != null) OnGunFired(gun);
        }
        catch (Exception e) { Error(e); }
    }

    private static void OnGunFired(Gun gun)
    {
        try
        {
            if (!Enabled.Value || gun == null || gun.firePointTransform == null) return;
            nint ptr = gun.Pointer;
            // Keyed by the native pointer; for example a postfix at t=5.000 and a hook call at
            // t=5.010 for the same gun count as one shot. Entries stay until the next level load.
            if (_lastShotBy.TryGetValue(ptr, out float last) && Time.time - last < 0.03f) return;
            _lastShotBy[ptr] = Time.time;
            // Checked after recording the time, so the pilot's own shots are deduped too before
            // being ignored.
            if (Mine(gun)) return;                                // the pilot knows where that one went
            var head = BoneLib.Player.Head;
            if (head == null) return;

            Vector3 start = gun.firePointTransform.position, dir = gun.firePointTransform.forward;
            Vector3 to = head.position - start;
            // Distance along the barrel line to the point nearest the head; forward is unit
            // length, so no normalising is needed.
            float along = Vector3.Dot(to, dir);
            // Past the muzzle, within range, and close enough to the round's path.
            if (along < 1.5f || along > MaxRange || (to - dir * along).sqrMagnitude > Reach.Value * Reach.Value) return;
            float length = along + 1f;
            // The cast starts 0.3 m ahead of the muzzle and ends 1 m past the head. A hit sets
            // length to the hit distance from the muzzle, so Shot rejects the head if it lies more
            // than 1 m beyond the wall: a wall at 10 m with the head at 20 m gives length 10 and
            // 20 > 11. ~4 leaves out only layer 2.
            if (Physics.Raycast(start + dir * 0.3f, dir, out var hit, along + 0.7f, ~4, QueryTriggerInteraction.Ignore))
                length = hit.distance + 0.3f;                      // a wall in between: nothing reached him
            Shot(start, dir, length, Speed(gun), Rifle(gun) ? Kind.Rifle : Kind.Pistol);
        }
        catch (Exception e) { Error(e); }
    }

    /// <summary>Queues a flyby for a shot whose path passes near the pilot's head,
    /// timed to the round's arrival there.</summary>
    internal static void Shot(Vector3 from, Vector3 dir, float length, float speed, Kind kind)
    {
        try
        {
            // Callers may pass an unnormalised direction (Test passes to minus from), so a
            // near-zero one is refused before normalising.
            if (!Enabled.Value) return;
            var head = BoneLib.Player.Head;
            if (head == null || dir.sqrMagnitude < 1e-6f) return;
            dir.Normalize();
            var to = head.position - from;
            float along = Vector3.Dot(to, dir);               // where on the path he's nearest
            // Heavy rounds must have travelled further before they count, and may pass a little wider.
            if (along < (kind == Kind.Heavy ? 8f : 1.5f) || along > Mathf.Min(length + 1f, MaxRange)) return;
            float reach = Reach.Value * (kind == Kind.Heavy ? 1.8f : 1f);
            var off = to - dir * along;
            float miss = off.magnitude;                        // how far off he'd be had he stood still
            if (miss > reach) return;
            // A burst is several shots a few ms apart: only one crack is queued.
            if (Time.time - _lastQueued < 0.06f) return;
            _lastQueued = Time.time;
            // The delay is arrival time at the clamped speed minus the clip's lead: 40 m at 800
            // m/s gives 0.05 s minus Lead(kind), and a negative result plays at once.
            float delay = along / Mathf.Clamp(speed, 150f, 1500f) - FlybySounds.Lead(kind);
            // The sound comes from the side where the round passed him.
            var pass = from + dir * along - head.position;
            // If the head is within 1 cm of the line there is no side to take, so the right ear is
            // used.
            var fromDir = pass.sqrMagnitude > 1e-4f ? pass.normalized : head.right;
            _pending.Add(new Pending
            {
                At = Time.time + Mathf.Max(0f, delay),
                Pos = head.position + fromDir * Mathf.Max(miss, 0.5f),
                Kind = kind,
                Miss = miss,
                // A wider miss is quieter.
                Volume = Mathf.Lerp(1f, 0.4f, miss / reach),
                Pitch = UnityEngine.Random.Range(0.92f, 1.1f)
            });
        }
        catch (Exception e) { Error(e); }
    }

    /// <summary>
    /// Fires a synthetic round from 40 m ahead and 2 m to a random side, aimed at a point 0.8 m
    /// beside the head on that side, so it passes close enough and far enough along for every kind.
    /// </summary>
    private static void Test(Kind kind)
    {
        var head = BoneLib.Player.Head;
        if (head == null) return;
        float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        var from = head.position + head.forward * 40f + head.right * (2f * side);
        var to = head.position + head.right * (0.8f * side);
        float speed = kind switch { Kind.Rifle => 800f, Kind.Pistol => 350f, _ => 1000f };
        // Cleared so a recent real crack can't block the test.
        _lastQueued = -10f;
        int before = _pending.Count;
        Shot(from, to - from, 100f, speed, kind);
        // A growing queue is the only sign that Shot accepted the round, because Shot returns
        // nothing.
        Notify(_pending.Count > before ? $"Test flyby: listen for it past your {(side < 0 ? "left" : "right")} ear" : "Test flyby couldn't start (is Bullet Flyby enabled?)");
    }

    public override void OnUpdate()
    {
        if (_pending.Count == 0) return;
        try
        {
            // Walks backwards so RemoveAt doesn't shift entries that haven't been checked yet.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var p = _pending[i];
                if (Time.time < p.At) continue;
                _pending.RemoveAt(i);
                Play(p);
            }
        }
        catch (Exception e) { _pending.Clear(); Error(e); }
    }

    private static void Play(Pending p)
    {
        bool big = p.Kind == Kind.Heavy;
        var clip = FlybySounds.Get(p.Kind);
        // A single source can't go past full volume, so louder settings layer several voices.
        float vol = Mathf.Clamp(Volume.Value, 0f, 10f) * p.Volume;
        if (vol <= 0.001f) return;
        // Loudness 4 and p.Volume 0.7 give vol 2.8, so 3 layers at about 0.93 each; below 1 a
        // single layer plays at vol itself.
        int layers = Mathf.Clamp(Mathf.CeilToInt(vol), 1, 10);
        for (int n = 0; n < layers; n++)
        {
            var v = Voice();
            if (v == null) return;
            v.transform.position = p.Pos;
            v.clip = clip;
            v.minDistance = big ? 8f : 4f;
            v.maxDistance = big ? 200f : 120f;
            // Since layers is ceil(vol) capped at 10, vol/layers is already at most 1 here.
            v.volume = Mathf.Min(1f, vol / layers);
            v.pitch = p.Pitch;
            v.Play();
        }
        _played++;
        // The log line is limited to one every 2 s, while _played counts every crack.
        if (Time.time >= _nextLog)
        {
            _nextLog = Time.time + 2f;
            Log.Msg($"Flyby: {p.Kind}, passed {p.Miss:0.0} m from your head ({_played} so far)");
        }
    }

    private static AudioSource Voice()
    {
        // The pool is built on first use and again after a level load.
        if (_holder == null)
        {
            _holder = new GameObject("Selvetor_BulletFlyby");
            for (int i = 0; i < Voices; i++)
            {
                var go = new GameObject($"Voice{i}");
                go.transform.SetParent(_holder.transform, false);
                var v = go.AddComponent<AudioSource>();
                v.playOnAwake = false;
                v.loop = false;
                v.spatialBlend = 1f;
                v.rolloffMode = AudioRolloffMode.Logarithmic;
                v.dopplerLevel = 0f;
                v.spread = 40f;
                v.priority = 180;
                // Through the hard-effects bus, so it shares the gunshots' level.
                try
                {
                    var mixer = BoneLib.Audio.HardInteraction;
                    if (mixer != null) v.outputAudioMixerGroup = mixer;
                }
                catch { }
                _voices[i] = v;
            }
        }
        // Takes the first idle source from the cursor onward; if all 12 are busy, the one at the
        // cursor is cut off and reused.
        for (int n = 0; n < Voices; n++)
        {
            int i = (_nextVoice + n) % Voices;
            var v = _voices[i];
            if (v != null && !v.isPlaying) { _nextVoice = (i + 1) % Voices; return v; }
        }
        var oldest = _voices[_nextVoice];
        _nextVoice = (_nextVoice + 1) % Voices;
        return oldest;
    }

    private static bool Mine(Gun gun)
    {
        // A gun counts as the pilot's when either hand's attached object has it as a parent or is
        // that gun.
        foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
        {
            var held = hand != null ? hand.m_CurrentAttachedGO : null;
            if (held != null && held.GetComponentInParent<Gun>() == gun) return true;
        }
        return false;
    }

    private static float Speed(Gun gun)
    {
        try
        {
            float v = gun.muzzleVelocity;
            // Values outside 50–3000 m/s are rejected in favour of the class default.
            if (v > 50f && v < 3000f) return v;
        }
        catch { }
        // Fall back to a typical speed for the gun's class.
        return Rifle(gun) ? 800f : 350f;
    }

    /// <summary>
    /// Rifle or pistol classification comes from GunJamMod.IsRifle.
    /// </summary>
    private static bool Rifle(Gun gun) => GunJam.GunJamMod.IsRifle(gun);

    private static void Notify(string message)
    {
        try
        {
            BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
            {
                Title = "Bullet Flyby",
                Message = message,
                PopupLength = 2f,
                ShowTitleOnPopup = true
            });
        }
        catch { Log.Msg(message); }
    }

    private static void Error(Exception e)
    {
        // Logs at most one warning per 10 s, with the message only; other errors in that window
        // are dropped.
        if (Time.time < _nextError) return;
        _nextError = Time.time + 10f;
        Log.Warning("Flyby: " + e.Message);
    }
}
