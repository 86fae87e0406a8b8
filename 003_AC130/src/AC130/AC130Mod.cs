/*
 * Runs a gunship module. At startup it creates preferences and level and death hooks. Late init
 * turns on multiplayer sync and timeline recording only when their assemblies are present and
 * registration succeeds; on failure it falls back to local-only play. Each physics step advances
 * every plane, carries riders, finishes at most one completed crash and steps the parachute. Each
 * frame updates controls, planes, gunner, weapons and effects, then throttles network sends. Local
 * events (shots, hits, rockets, chute changes) go out through guarded send helpers, and the
 * matching remote handlers replay them locally without resending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using HarmonyLib;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Selvetor;
using UnityEngine;

namespace AC130;

/// <summary>
/// Call-in gunship that orbits over the map. You can ride in its cabin and man the guns
/// by touching the green console screen at the front left.
/// </summary>
public class AC130Mod : SelvetorModule
{
    public override string Name => "AC-130";

    /// <summary>
    /// Assigned in OnInitializeMelon, so any use before that point sees null.
    /// </summary>
    internal static MelonLogger.Instance Log;

    private static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<float> OrbitRadius;
    internal static MelonPreferences_Entry<float> Altitude;
    internal static MelonPreferences_Entry<float> Speed;
    internal static MelonPreferences_Entry<float> Volume;
    internal static MelonPreferences_Entry<bool> ParachutesOn;

    /// <summary>
    /// Reset to false when registration throws, so it means sync is usable, not merely that the
    /// assembly is present.
    /// </summary>
    internal static bool FusionLoaded { get; private set; }
    /// <summary>
    /// Can also drop to false mid-session when a Tick call throws, after which timeline calls stop.
    /// </summary>
    internal static bool TimelineLoaded { get; private set; }

    /// <summary>0 when Fusion isn't loaded at all; the user id otherwise.</summary>
    internal static byte LocalId => FusionLoaded ? SafeLocalId() : (byte)0;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;

        _prefs = MelonPreferences.CreateCategory("AC130");
        // Menu changes write these entries' Value and then save the whole category to file.
        OrbitRadius = _prefs.CreateEntry("OrbitRadius", 120f, "Orbit distance (m)");
        Altitude = _prefs.CreateEntry("Altitude", 60f, "Altitude above the orbit center (m)");
        Speed = _prefs.CreateEntry("Speed", 15f, "Flight speed (m/s)");
        Volume = _prefs.CreateEntry("Volume", 0.8f, "Engine volume");
        ParachutesOn = _prefs.CreateEntry("Parachutes", true, "Parachutes (hand on chest + trigger while falling)");

        // A level load clears every per-level collection, including the respawn delays, so a plane
        // downed in one level never blocks spawning in the next.
        Hooking.OnLevelUnloaded += () => { Gunner.Exit(); Thermal.OnLevelUnloaded(); };
        Hooking.OnLevelLoaded += _ => { Planes.Clear(); Weapons.Clear(); Hurt.Clear(); Parachute.Remove(); RemoteChutes.Clear(); Rpg.Clear(); _downUntil.Clear(); };
        Hooking.OnPlayerDeath += _ => Parachute.Remove();

        // No walking while gunning.
        Patches.BlockWalkingWhile(() => Gunner.Active);
    }

    public override void OnLateInitializeMelon()
    {
        // Detection is by registered melon name; the flag can still be cleared below if PlaneNet
        // fails to register.
        FusionLoaded = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
        if (FusionLoaded)
        {
            try { PlaneNet.Register(); Log.Msg("Fusion sync enabled."); }
            catch (Exception ex)
            {
                // Clearing the flag here means no later send or stale check is attempted against a
                // mismatched Fusion.
                FusionLoaded = false;
                Selvetor.Diagnostics.Report("AC130", "Multiplayer sync couldn't start (LabFusion version mismatch?): " + ex.Message);
                Log.Warning($"Fusion found but AC-130 sync could not register: {ex.Message}");
            }
        }

        // Timeline support is optional: only used when its assembly is loaded.
        TimelineLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Timeline");
        if (TimelineLoaded)
        {
            try { PlaneTimeline.Register(); }
            catch (Exception ex)
            {
                TimelineLoaded = false;
                Selvetor.Diagnostics.Report("AC130", "Timeline support couldn't start (Timeline version mismatch?): " + ex.Message);
                Log.Warning($"Timeline support unavailable: {ex.Message}");
            }
        }

        // Built after both optional systems are checked; the menu reads preference values created
        // in OnInitializeMelon.
        CreateMenu();
    }

    public override void OnFixedUpdate()
    {
        // Any exception skips the rest of this tick's steps and only logs, so the next physics
        // step tries again from the start.
        try
        {
            float step = Time.fixedDeltaTime;
            foreach (Plane p in Planes.All) p.Step(step);
            Carry.FixedStep();     // after the planes have moved, so riding is frame-exact
            // Runs after the planes stepped, so a crash that completed this step explodes and is
            // removed in the same step.
            FinishCrashes();
            Parachute.FixedStep();
        }
        catch (Exception ex) { Log.Warning($"Plane step failed: {ex.Message}"); }
    }

    public override void OnUpdate()
    {
        float dt = Time.deltaTime;

        try
        {
            // Sampled first so CheckBailOut reads this frame's button state.
            Controls.Sample();
            foreach (Plane p in Planes.All) p.Frame(dt);
            Gunner.Tick(dt);
            // Console touches are ignored while already gunning, so a hand left on the screen
            // doesn't re-enter.
            if (!Gunner.Active) CheckConsoleTouch();
            Weapons.Update(dt);
            Rpg.Update(dt);
            Parachute.Update(dt);
            CheckBailOut(dt);
            RemoteChutes.Update(dt);
            Explosions.Update(dt);
        }
        catch (Exception ex) { Log.Warning($"AC-130 update failed: {ex.Message}"); }

        if (FusionLoaded)
        {
            try
            {
                // Only our own plane's state is sent, never while it is crashing, and at most
                // every 0.2 s, which is five packets a second.
                if (Planes.Mine != null && !Planes.Mine.Crashing && Time.time >= _nextNetSend)
                {
                    _nextNetSend = Time.time + 0.2f;
                    PlaneNet.SendState(Planes.Mine);
                }
                // Keep sending our chute while it's open so other players see us hanging on it.
                if (Parachute.Active && Time.time >= _nextChuteSend)
                {
                    // 1/15 s is about 0.067 s, so an open chute goes out about fifteen times a
                    // second.
                    _nextChuteSend = Time.time + 1f / 15f;
                    PlaneNet.SendChute(true, Parachute.HarnessPos, Parachute.Yaw, Parachute.Roll, Parachute.OpenAmount);
                }
                if (Time.time >= _nextStaleCheck)
                {
                    _nextStaleCheck = Time.time + 1f;
                    // Stale remote planes are checked once a second rather than every frame.
                    Planes.DropStale();
                }
            }
            catch (Exception ex) { Log.Warning($"Fusion sync failed: {ex.Message}"); }
        }

        if (TimelineLoaded)
        {
            // The flag passed says whether anything is worth recording: our plane, any remote
            // plane, our visible chute or any remote chute.
            try { PlaneTimeline.Tick(Planes.Mine != null || Planes.Remote.Count > 0 || Parachute.Visible || RemoteChutes.Count > 0); }
            catch (Exception ex) { TimelineLoaded = false; Log.Warning($"Timeline support disabled: {ex.Message}"); }
        }
    }

    // ---- gunship down -> timed respawn delay ----

    private static readonly Dictionary<byte, float> _downUntil = new();

    /// <summary>True while a downed gunship's respawn delay runs.</summary>
    internal static bool RecentlyDowned(byte owner)
        => _downUntil.TryGetValue(owner, out float t) && Time.time < t;

    /// <summary>
    /// Our plane is identified by LocalId, which is 0 without Fusion; remote planes by their Owner
    /// byte.
    /// </summary>
    private static byte IdOf(Plane p) => p.Type == Plane.Kind.Local ? LocalId : p.Owner;

    private static Plane PlaneById(byte owner)
    {
        // An id equal to LocalId resolves to our plane only while one exists; otherwise it falls
        // through to the remote lookup.
        if (Planes.Mine != null && owner == LocalId) return Planes.Mine;
        return Planes.Remote.TryGetValue(owner, out Plane p) ? p : null;
    }

    // ---- networking ----

    private static float _nextNetSend, _nextStaleCheck, _nextChuteSend;

    internal static void OnRpgFired(Vector3 origin, Vector3 dir, Plane target, Heli.Heli heli = null)
    {
        // target 255 = dumb, 254 = lock-on gunship (heliTarget names which), else a plane (sender's id).
        byte id = heli != null ? (byte)254 : target != null ? IdOf(target) : (byte)255;
        // With no helicopter target both helicopter bytes are sent as zero.
        byte ho = heli != null ? heli.Owner : (byte)0, hi = heli != null ? heli.Id : (byte)0;
        if (FusionLoaded) SafeNet(() => PlaneNet.SendRpg(origin, dir, id, ho, hi));
    }

    internal static void OnRemoteRpg(Vector3 origin, Vector3 dir, byte targetOwner, byte heliOwner, byte heliId)
    {
        Heli.Heli heli = null;
        // The key packs owner and id, e.g. owner 3 and id 2 give 3 * 256 + 2 = 770; a missing
        // entry leaves heli null.
        if (targetOwner == 254) Heli.HeliMod.Helis.TryGetValue(heliOwner * 256 + heliId, out heli);
        // Only ids below 254 name a plane; 254, 255 and unknown owners all give no plane target.
        Plane target = targetOwner < 254 ? PlaneById(targetOwner) : null;
        Rpg.Launch(origin, dir, target, false, heli);
        if (target != null) WarnRiders(target);
    }

    private static void WarnRiders(Plane p)
    {
        // The alert plays only when the local player rides or guns that plane, at the head or,
        // without one, at the plane.
        if (Carry.Riding == p || Gunner.IsOn(p))
        {
            Transform head = Player.Head;
            Sounds.PlayAt("alert.wav", head != null ? head.position : p.Pos, 1f, 0f, 5f);
        }
    }

    internal static void OnPlaneHit(Plane p)
    {
        // Null or already crashing planes return early, so repeated hits don't restart the crash
        // or resend the down packet.
        if (p == null || p.Crashing) return;
        byte id = IdOf(p);
        p.StartCrash();
        WarnRiders(p);
        if (FusionLoaded) SafeNet(() => PlaneNet.SendDown(id));
    }

    internal static void OnRemoteDown(byte owner)
    {
        Plane p = PlaneById(owner);
        // Same guard for incoming downs, so duplicate packets are ignored; nothing is rebroadcast.
        if (p == null || p.Crashing) return;
        p.StartCrash();
        WarnRiders(p);
    }

    /// <summary>Turns a finished crash into a blast, then removes the plane.</summary>
    private static void FinishCrashes()
    {
        foreach (Plane p in Planes.All)
        {
            // Only planes that are both crashing and done with the crash are handled.
            if (!p.Crashing || !p.CrashDone) continue;
            Vector3 pos = p.Pos + Vector3.up * 2f;
            Explosions.Spawn(true, pos);
            if (TimelineLoaded)
            {
                try { PlaneTimeline.OnShot(Weapon.PlaneBoom, pos, Vector3.down); } catch { }
            }
            // E.g. a crash finishing at Time.time 100 keeps RecentlyDowned true for that owner
            // until 115.
            _downUntil[IdOf(p)] = Time.time + 15f;          // no spawning for 15s
            // Clearing Mine for our own plane lets a new one be spawned; remote planes are removed
            // through Planes.OnRemoteRemoved instead.
            if (p == Planes.Mine) { Planes.Mine = null; p.Destroy(); }
            else if (p.Type == Plane.Kind.Remote) Planes.OnRemoteRemoved(p.Owner);
            else p.Destroy();
            // Stops after the first finished crash; any other finished crash is handled on a later
            // physics step.
            return;
        }
    }

    /// <summary>Holding right secondary + left primary while riding or gunning drops you out below and behind the plane.</summary>
    private static float _bailHeld;

    private static void CheckBailOut(float dt)
    {
        // Uses the ridden plane, or when gunning without riding, the plane nearest the player.
        Plane p = Carry.Riding ?? (Gunner.Active ? Planes.Nearest(PlayerPos()) : null);
        bool held = Controls.Right.Secondary && Controls.Left.Primary;
        if (p == null || !held) { _bailHeld = 0f; return; }

        _bailHeld += dt;
        // Fires once per hold, on the frame the held time crosses 0.25 s: with dt 0.1, 0.3 - 0.1 =
        // 0.2 fires, then 0.4 - 0.1 = 0.3 is skipped; releasing resets it.
        if (_bailHeld < 0.25f || _bailHeld - dt >= 0.25f) return;

        // Gunner mode is left before the rig check, so a missing rig or plane root still drops the
        // player out of the guns.
        if (Gunner.Active) Gunner.Exit();
        RigManager rm = Player.RigManager;
        if (rm == null || p.Root == null) return;
        rm.Teleport(p.World(new Vector3(0f, -3f, -17f)), p.Forward, false);   // out the back, behind the tail
        Notify(ParachutesOn.Value ? "Bailed out! Hand on chest + trigger to open your parachute" : "Bailed out!");
    }

    // ---- the console screen is the touchscreen: touch it with either hand to use the guns ----

    private static bool _consoleArmed = true;

    private static void CheckConsoleTouch()
    {
        Plane p = Carry.Riding;
        // Not riding, or a hand missing, re-arms the console so the next touch enters again.
        if (p == null || Player.LeftHand == null || Player.RightHand == null) { _consoleArmed = true; return; }

        Vector3 screen = p.World(PlaneModel.ConsoleScreen);
        float dl = (Player.LeftHand.transform.position - screen).sqrMagnitude;
        float dr = (Player.RightHand.transform.position - screen).sqrMagnitude;
        // Squared distances are compared with squared thresholds, avoiding a square root.
        float near = Mathf.Min(dl, dr);

        // Hysteresis: entering needs a hand within 0.30 m, and re-arming needs both hands beyond
        // 0.55 m; between the two nothing changes.
        if (near < 0.30f * 0.30f && _consoleArmed)
        {
            _consoleArmed = false;
            Gunner.Enter(p);
        }
        else if (near > 0.55f * 0.55f)
        {
            _consoleArmed = true;
        }
    }

    // ---- spawn / teleport / orbit ----

    private static void SpawnPlane()
    {
        if (Player.RigManager == null) return;
        // The orbit is centered on the ground under the player, not at their height.
        Vector3 center = Ground(PlayerPos());
        // Any existing local plane is destroyed first, so only one of ours flies at a time.
        Planes.Mine?.Destroy();

        Plane p = Plane.Create(Plane.Kind.Local, LocalId);
        p.SetOrbit(center, OrbitRadius.Value, Altitude.Value, Speed.Value, 0f, true);
        Planes.Mine = p;

        Carry.TeleportInto(p, PlaneModel.SpawnPoint);
        // Zeroing the throttle makes the new plane's state go out on the next frame.
        _nextNetSend = 0f;
        Notify("AC-130 spawned. Touch the green console screen (front left) to use the guns.");
    }

    private static void DespawnPlane()
    {
        if (Planes.Mine == null) { Notify("You don't have an AC-130 out"); return; }
        Planes.Mine.Destroy();
        Planes.Mine = null;
        // Peers are told to remove the plane only when sync is usable, and a failed send only
        // logs.
        if (FusionLoaded) SafeNet(PlaneNet.SendRemove);
    }

    private static void TeleportIn()
    {
        Plane p = Planes.Nearest(PlayerPos());
        if (p == null) { Notify("No AC-130 flying - spawn one first"); return; }
        // Random offsets of -0.8..0 m across and -3..3 m along spread arrivals over the cabin
        // floor.
        Carry.TeleportInto(p, PlaneModel.SpawnPoint + new Vector3(UnityEngine.Random.Range(-0.8f, 0f), 0f, UnityEngine.Random.Range(-3f, 3f)));
    }

    private static void GunnerFromMenu()
    {
        // A ridden plane wins over the nearest one.
        Plane target = Carry.Riding ?? Planes.Nearest(PlayerPos());
        if (target == null) { Notify("No AC-130 flying - spawn one first"); return; }
        Gunner.Enter(target);
    }

    private static void CenterHere()
    {
        if (Planes.Mine == null) { Notify("Spawn your AC-130 first"); return; }
        Plane p = Planes.Mine;
        // Keeps the plane's current radius, altitude, speed and angle; only the center moves.
        p.SetOrbit(Ground(PlayerPos()), p.TargetRadius, p.TargetAltitude, p.Speed, p.Angle, false);
        Notify("Orbit moving to here");
    }

    private static void ApplyOrbit()
    {
        Plane p = Planes.Mine;
        // Uses the current center and angle with the new preference values; preferences are saved
        // even without a plane.
        if (p != null) p.SetOrbit(p.TargetCenter, OrbitRadius.Value, Altitude.Value, Speed.Value, p.Angle, false);
        Save();
    }

    private static Vector3 PlayerPos()
    {
        RigManager rm = Player.RigManager;
        // Falls back to the head position, then to the world origin when no rig or head exists.
        if (rm?.physicsRig?.centerOfPressure != null) return rm.physicsRig.centerOfPressure.position;
        return Player.Head != null ? Player.Head.position : Vector3.zero;
    }

    private static Vector3 Ground(Vector3 from)
    {
        // The ray starts 0.5 m up so a point at floor level still finds that floor; with no hit
        // within 1000 m the input point is used.
        if (Weapons.Cast(from + Vector3.up * 0.5f, Vector3.down, 1000f, out RaycastHit hit)) return hit.point;
        return from;
    }

    // ---- weapons plumbing ----

    internal static void OnLocalShot(Weapon w, Vector3 origin, Vector3 dir)
    {
        if (FusionLoaded) SafeNet(() => PlaneNet.SendShot(w, origin, dir));
        if (TimelineLoaded)
        {
            try { PlaneTimeline.OnShot(w, origin, dir); } catch (Exception ex) { Log.Warning($"Timeline shot record failed: {ex.Message}"); }
        }
    }

    internal static void OnRemoteShot(Weapon w, Vector3 origin, Vector3 dir)
    {
        // Replays the shot locally without resending it, so remote shots never echo back out.
        Weapons.Fire(w, origin, dir);
        Gunner.OnRemoteShot(w);
        if (TimelineLoaded)
        {
            try { PlaneTimeline.OnShot(w, origin, dir); } catch { }
        }
    }

    internal static void OnChute(bool open)
    {
        if (!FusionLoaded) return;
        _nextChuteSend = 0f;   // send the first packet immediately instead of waiting for the next throttle slot
        // A closing chute is sent once here; an open one is sent by the throttled loop in
        // OnUpdate.
        if (!open) SafeNet(() => PlaneNet.SendChute(false, Parachute.HarnessPos, Parachute.Yaw, Parachute.Roll, 0f));
    }

    // ---- menu/prefs/notify ----

    private static void CreateMenu()
    {
        var page = Selvetor.IxvaVel.Menu.CreatePage("AC-130", new Color(0.6f, 0.65f, 0.7f));

        page.CreateFunction("Spawn AC-130", Color.green, SpawnPlane);
        page.CreateFunction("Teleport Into AC-130", Color.cyan, TeleportIn);
        page.CreateFunction("Gunner View", Color.white, GunnerFromMenu);
        page.CreateFunction("Despawn My AC-130", Color.yellow, DespawnPlane);
        // The RPG toggle starts off each session and isn't stored in preferences.
        page.CreateBool("Equip Lock-On RPG", new Color(0.6f, 0.8f, 0.3f), false, Rpg.SetEquipped);
        page.CreateBool("Parachutes", Color.white, ParachutesOn.Value, v =>
        {
            ParachutesOn.Value = v;
            if (!v) Parachute.Remove();
            _prefs.SaveToFile(false);
        });
        page.CreateFunction("Set Orbit Center Here", Color.white, CenterHere);
        page.CreateFloat("Orbit Distance (m)", Color.white, OrbitRadius.Value, 10f, 30f, 600f,
            v => { OrbitRadius.Value = v; ApplyOrbit(); });
        page.CreateFloat("Altitude (m)", Color.white, Altitude.Value, 5f, 15f, 400f,
            v => { Altitude.Value = v; ApplyOrbit(); });
        page.CreateFloat("Speed (m/s)", Color.white, Speed.Value, 1f, 5f, 40f,
            v => { Speed.Value = v; ApplyOrbit(); });
        page.CreateFloat("Engine Volume", Color.white, Volume.Value, 0.1f, 0f, 1f,
            v => { Volume.Value = v; Save(); });
    }

    /// <summary>On-screen notification, falling back to the melon log if sending it fails.</summary>
    internal static void Notify(string message)
    {
        try
        {
            Notifier.Send(new Notification
            {
                Title = "AC-130",
                Message = message,
                PopupLength = 2.5f,
                ShowTitleOnPopup = true,
            });
        }
        catch { Log.Msg(message); }
    }

    /// <summary>
    /// Any failure reading the id gives 0, the same value used without Fusion.
    /// </summary>
    private static byte SafeLocalId() { try { return PlaneNet.LocalId; } catch { return 0; } }

    private static void SafeNet(Action send)
    {
        // A failed send is logged and swallowed so gameplay continues.
        try { send(); } catch (Exception ex) { Log.Warning($"Fusion send failed: {ex.Message}"); }
    }

    private static void Save() => _prefs.SaveToFile(false);
}
