/*
 * Runs a spawnable, flyable helicopter inside the game loop. Menu actions create machines through
 * Heli.Create into the Helis table, and OnUpdate and OnFixedUpdate then drive every live machine
 * in All each frame and each physics step. UpdatePilot decides which machine the local player is
 * seated in, and LockIn and HoldInSeat keep the rig on the seat. FitSeat and HoldSeatHeight raise
 * the cockpit riser or crouch the body so the eyes end up at the chosen height. Panel commands and
 * damage are applied here when this client has authority or is offline, and are otherwise sent as
 * network events; remote state and events come back through OnRemoteState and OnRemoteEvent.
 * Shared static state (Piloting, _seatHeli, _seatU, the calibration stage) links these steps, so
 * the call order inside OnUpdate and OnFixedUpdate matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using MelonLoader;
using UnityEngine;
using AC130;
using Selvetor;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;

namespace Heli;

// A flyable helicopter. Spawn one from the menu, take the pilot seat and fly
// it with the sticks: left stick is collective and yaw, right stick (or a
// hand gripping the cockpit stick) is the cyclic. Hold Y to get out.
// With LabFusion loaded the machines are synced between players.
public class HeliMod : SelvetorModule
{
    public override string Name => "Helicopter";
    /// <summary>
    /// Set once in OnInitializeMelon so the static helpers can log.
    /// </summary>
    internal static MelonLoader.MelonLogger.Instance Log;
    private static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<float> Volume;
    /// <summary>
    /// -999 means no crouch value has been learned yet; every check compares against -998 as the
    /// threshold.
    /// </summary>
    private static MelonPreferences_Entry<float> CrouchedTarget;
    /// <summary>
    /// Target eye height in centimetres; FitSeat divides it by 100 to work in metres.
    /// </summary>
    private static MelonPreferences_Entry<float> EyeHeightCm;
    /// <summary>
    /// Incremented before each local spawn, so the first id is 1; being a byte, it wraps after 255.
    /// </summary>
    private static byte _nextId;
    private static bool _fusion, _timeline;
    private static float _nextSend, _nextTimeline;
    private static bool _stickHeld;
    private static Vector2 _cyclic;
    private static bool _turnFrozen;
    private static Heli _seatHeli;                                   // the one they are sitting in (null = out)
    /// <summary>
    /// Time.time before which UpdatePilot won't seat you just because your head is in the pilot
    /// box. LeaveSeat sets it 3 s ahead and GetInPilotSeat resets it to 0.
    /// </summary>
    private static float _noSeatUntil;
    /// <summary>
    /// Seconds the left secondary button has been held while seated; UpdatePilot leaves the seat
    /// past 0.6 s.
    /// </summary>
    private static float _yHeld;

    internal static Heli Piloting { get; private set; }
    internal static Heli Riding { get; private set; }                // a seated player gets carried with it
    /// <summary>
    /// True only when sync registered successfully and HeliNet reports a session. The try in
    /// NetOnline keeps a failing network type from throwing into callers.
    /// </summary>
    internal static bool Online => _fusion && NetOnline();

    private static bool NetOnline()
    {
        try { return HeliNet.Online; } catch { return false; }
    }
    /// <summary>
    /// Without sync this is 0, so owner checks still match machines created offline with owner 0.
    /// </summary>
    internal static byte LocalId => _fusion ? NetLocalId() : (byte)0;

    private static byte NetLocalId()
    {
        try { return HeliNet.LocalId; } catch { return 0; }
    }
    /// <summary>
    /// Keyed by owner * 256 + id (owner 2, id 5 gives 517) and holds local and remote machines.
    /// Replays are kept apart and are reached only through All.
    /// </summary>
    internal static readonly Dictionary<int, Heli> Helis = new();
    internal static readonly List<Heli> Replays = new();
    /// <summary>
    /// Preferences are created here, before any update reads them. A level load destroys every
    /// machine, and walking and crouch input are blocked while someone is piloting.
    /// </summary>
    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _prefs = MelonPreferences.CreateCategory("Helicopter");
        Volume = _prefs.CreateEntry("Volume", 0.8f, "Rotor volume");
        CrouchedTarget = _prefs.CreateEntry("CrouchedTarget", -999f,
            "Learned: the game's crouch value when fully crouched (set by IxvaVel)");
        EyeHeightCm = _prefs.CreateEntry("PilotEyeHeightCm", 128f,
            "Pilot seat: how high your eyes are held above the cockpit floor (cm)");
        Hooking.OnLevelLoaded += _ => Clear();
        Hooking.OnPostFireGun += OnGunFired;
        Selvetor.Patches.BlockWalkingWhile(() => Piloting != null);
        Selvetor.Patches.FreezeCrouchInputWhile(() => Piloting != null);
        CrashGuard.Track("flying the helicopter", () => Piloting != null);
        CrashGuard.Track("riding in a helicopter", () => Riding != null && Piloting == null);
        CrashGuard.Track("helicopter out", () => Helis.Count > 0);
    }
    /// <summary>
    /// Runs after all mods are registered, so RegisteredMelons can be searched. If a registration
    /// throws, its flag is cleared so the Online and timeline paths stay off.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        _fusion = Enumerable.Any(RegisteredMelons, m => m.Info.Name == "LabFusion");
        if (_fusion) try { HeliNet.Register(); } catch (Exception e)
        {
            _fusion = false;
            Selvetor.Diagnostics.Report(Name, $"Multiplayer sync couldn't start (LabFusion version mismatch?): {e.Message}");
        }
        _timeline = Enumerable.Any(RegisteredMelons, m => m.Info.Name == "Timeline");  // Timeline support
        if (_timeline) try { HeliTimeline.Register(); } catch (Exception e)
        {
            _timeline = false;
            Selvetor.Diagnostics.Report(Name, $"Timeline support couldn't start: {e.Message}");
        }
        CreateMenu();
    }
    /// <summary>
    /// Reuses the single _all list, so each call overwrites the previous result; it skips machines
    /// whose Root is gone.
    /// </summary>
    internal static List<Heli> All
    {
        get
        {
            _all.Clear();
            foreach (Heli h in Helis.Values)
                if (h.Root != null) _all.Add(h);
            foreach (Heli r in Replays)
                if (r.Root != null) _all.Add(r);
            return _all;
        }
    }
    private static readonly List<Heli> _all = new();
    private static readonly List<int> _dead = new();
    private static float _snapDegrees = 30f;                        // restored when you get out
    private static int _snapPerFrame = 30;
    private static readonly Dictionary<int, float> _lastPress = new();  // dedupe (the same button pressed twice at once)

    /// <summary>
    /// Dedupe key is h.Key * 8 + button, so key 517 with button 2 gives 4138. A second press of the
    /// same button within 0.6 s is dropped. Replays ignore buttons, and only the owner may crash.
    /// </summary>
    internal static void Press(Heli h, HeliPanel.Button b)
    {
        if (h.Type == Heli.Kind.Replay) return;
        int k = h.Key * 8 + (int)b;
        if (_lastPress.TryGetValue(k, out float t) && Time.time - t < 0.6f) return;
        _lastPress[k] = Time.time;
        if (b == HeliPanel.Button.Crash && h.Owner != LocalId)
        {
            Notify("Only the player who spawned this helicopter can crash it");
            return;
        }
        Command(h, (byte)b);
    }
    /// <summary>
    /// Applied directly when this client is the authority or offline. Otherwise it is sent as event
    /// 3 carrying the button byte, and the authority applies it in OnRemoteEvent. Send errors are
    /// swallowed.
    /// </summary>
    internal static void Command(Heli h, byte cmd)
    {
        if (h.IsAuthority || !Online) Apply(h, cmd);
        else try { HeliNet.SendEvent(h, 3, cmd, Vector3.zero, 0f); } catch { }
    }
    /// <summary>
    /// Start toggles the engine but yields off whenever the machine is crashing. Hover and Ropes
    /// toggle, and Crash calls StartCrash.
    /// </summary>
    internal static void Apply(Heli h, byte cmd)
    {
        switch ((HeliPanel.Button)cmd)
        {
            case HeliPanel.Button.Start: h.EngineOn = !h.EngineOn && !h.Crashing; break;
            case HeliPanel.Button.Hover: h.Hover = !h.Hover; break;
            case HeliPanel.Button.Ropes: h.RopesDown = !h.RopesDown; break;
            case HeliPanel.Button.Crash: h.StartCrash(); break;
        }
    }
    /// <summary>
    /// Routed like Command, sent as event 4 with the amount. Health at or below zero starts the
    /// crash. Machines that are crashing or are replays take no damage.
    /// </summary>
    internal static void Damage(Heli h, float amount)
    {
        if (h.Crashing || h.Type == Heli.Kind.Replay) return;
        if (h.IsAuthority || !Online)
        {
            h.Health -= amount;
            if (h.Health <= 0f) h.StartCrash();
        }
        else try { HeliNet.SendEvent(h, 4, 0, Vector3.zero, amount); } catch { }
    }
    /// <summary>
    /// Distance is measured to a point 1.8 m up and 0.5 m forward in the machine's frame. Full
    /// power applies within 4 m and falls linearly to zero at 4 + radius. With radius 10 and d 9,
    /// the damage is power * (1 - 5/10) = half.
    /// </summary>
    internal static void Blast(Vector3 at, float radius, float power)
    {
        foreach (Heli h in Helis.Values)
        {
            if (h.Root == null || h.Crashing) continue;
            if (!h.IsAuthority && Online) continue;             // only the authority applies splash damage
            float d = Vector3.Distance(at, h.World(new Vector3(0f, 1.8f, 0.5f)));
            if (d > radius + 4f) continue;
            Damage(h, power * Mathf.Clamp01(1f - Mathf.Max(0f, d - 4f) / radius));
        }
    }
    /// <summary>
    /// Iterates a copy because Explode removes from Helis, and stops after one, so at most one
    /// machine finishes per physics step. The explosion point, 1.5 m above the machine, is
    /// broadcast as event 2 so other clients explode it at the same spot.
    /// </summary>
    private static void FinishCrashes()
    {
        foreach (Heli h in Helis.Values.ToList())
        {
            if (h.Root == null || !h.CrashDone) continue;
            if (!h.IsAuthority && Online) continue;
            Vector3 at = h.Pos + Vector3.up * 1.5f;
            Explode(h, at);
            if (Online) try { HeliNet.SendEvent(h, 2, 0, at, 0f); } catch { }
            break;
        }
    }
    // A shot from a gun in your own hands damages the machine it hits.
    private static void OnGunFired(Gun gun)
    {
        // Only guns in the local player's hands count. The ray starts 5 cm ahead of the fire point
        // and reaches 600 m. A hit on any part of a machine deals 3 damage to the first machine
        // that owns the collider.
        if (Helis.Count == 0 || gun == null || gun.firePointTransform == null || !HeldByMe(gun)) return;
        try
        {
            Transform t = gun.firePointTransform;
            if (!Physics.Raycast(t.position + t.forward * 0.05f, t.forward, out RaycastHit hit, 600f, Physics.DefaultRaycastLayers,
                                 QueryTriggerInteraction.Ignore)) return;
            foreach (Heli h in Helis.Values)
                if (h.IsPart(hit.collider)) { Damage(h, 3f); return; }
        }
        catch { }
    }
    /// <summary>
    /// Compares transform roots, so the gun counts as held when anything in its hierarchy is
    /// attached to either hand.
    /// </summary>
    private static bool HeldByMe(Gun gun)
    {
        Transform root = gun.transform.root;
        foreach (Hand hd in new[] { Player.LeftHand, Player.RightHand })
        {
            GameObject held = hd != null ? hd.m_CurrentAttachedGO : null;
            if (held != null && held.transform.root == root) return true;
        }
        return false;
    }
    /// <summary>
    /// The effects are each wrapped in a try, so a failing explosion or timeline call still lets
    /// the machine be removed and destroyed.
    /// </summary>
    internal static void Explode(Heli h, Vector3 at)
    {
        try { Explosions.Spawn(true, at); } catch { }
        if (_timeline) try { HeliTimeline.OnExplode(at); } catch { }
        Helis.Remove(h.Key);
        h.Destroy();
    }
    /// <summary>
    /// Acts on Nearest(): the piloted machine, then the ridden one, then the closest.
    /// </summary>
    private static void MenuCommand(HeliPanel.Button b)
    {
        Heli h = Nearest();
        if (h == null) { Notify("No helicopter - spawn one first"); return; }
        Press(h, b);
    }
    /// <summary>
    /// An own machine that is no longer in the table is ignored, so a late echo doesn't recreate a
    /// despawned helicopter. An unknown or destroyed key creates a Remote machine at the reported
    /// pose. When this client is named as authority and already holds it, the message is skipped.
    /// Flags bits 1, 2, 4 and 8 are unpacked in that order for OnNet.
    /// </summary>
    internal static void OnRemoteState(byte owner, byte id, byte authority,
                                       Vector3 pos, Quaternion rot, Vector3 vel,
                                       float rpm, byte flags, float health, Vector2 cyclic)
    {
        int key = owner * 256 + id;
        if (owner == LocalId && !Helis.ContainsKey(key)) return;
        if (!Helis.TryGetValue(key, out Heli h) || h.Root == null)
        {
            h = Heli.Create(Heli.Kind.Remote, owner, id, pos, rot.eulerAngles.y);
            Helis[key] = h;
        }
        if (authority == LocalId && h.IsAuthority) return;
        h.OnNet(authority, pos, rot, vel, rpm,
                (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0, health, cyclic);
    }
    // Events: 1 despawn, 2 explode, 3 command, 4 damage.
    internal static void OnRemoteEvent(byte owner, byte id, byte ev, byte arg, Vector3 at, float amount)
    {
        if (!Helis.TryGetValue(owner * 256 + id, out Heli h)) return;
        if (ev == 1) { Helis.Remove(h.Key); h.Destroy(); }
        else if (ev == 2) Explode(h, at);
        else if (ev == 3 && h.IsAuthority) Apply(h, arg);
        else if (ev == 4 && h.IsAuthority) Damage(h, amount);
    }
    /// <summary>
    /// Runs on level load. It destroys every machine, drops the pilot and seat references, and
    /// gives snap turning back.
    /// </summary>
    private static void Clear()
    {
        foreach (Heli h in Helis.Values) h.Destroy();
        Helis.Clear();
        foreach (Heli r in Replays) r.Destroy();
        Replays.Clear();
        Piloting = null;
        _seatHeli = null;
        _stickHeld = false;
        FreezeTurning(false);
    }
    /// <summary>
    /// Removes your earlier local machines first, searches for a spot, then creates the machine and
    /// claims authority before adding it to the table.
    /// </summary>
    private static void Spawn()
    {
        Transform head = Player.Head;
        if (head == null) return;
        foreach (Heli old in Helis.Values.Where(x => x.Type == Heli.Kind.Local).ToList())
            Despawn(old);                                  // one per player
        if (!FindFlatSpot(head, out Vector3 spot, out float yaw))
        {
            Notify("No flat, open spot nearby. Find an open flat area (about 20 m wide) and try again.");
            return;
        }
        _nextId++;
        Heli h;
        try { h = Heli.Create(Heli.Kind.Local, LocalId, _nextId, spot, yaw); }
        catch (Exception e)
        {
            Log.Error($"Helicopter spawn failed: {e}");
            Selvetor.Diagnostics.Report("Helicopter", $"Spawning failed: {e.GetType().Name}: {e.Message}");
            Notify($"Helicopter failed to spawn: {e.Message}");
            return;
        }
        h.Authority = LocalId;
        Helis[h.Key] = h;
        Notify("Helicopter ready. Menu > Get In Pilot Seat, then Start Engine (or START on the console).");
    }

    /// <summary>
    /// Tries 5 distances by 10 angles, 50 candidates in order, and the first one that passes wins.
    /// The ground normal must be within 8 degrees of vertical (normal.y at least about 0.990).
    /// Probes 1.6 m to each side, 5.5 m ahead and 4 m behind must be within 0.35 m of the centre
    /// height. A box with half-extents 7.6 by 2.3 by 9, centred 2.9 m up, must hold nothing solid.
    /// </summary>
    private static bool FindFlatSpot(Transform head, out Vector3 spot, out float yaw)
    {
        spot = Vector3.zero;
        Vector3 dir = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
        // Looking straight up or down leaves no horizontal direction, so world forward is used
        // instead.
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
        yaw = Quaternion.LookRotation(dir).eulerAngles.y;
        var overlap = new Il2CppReferenceArray<Collider>(64);
        foreach (float dist in new float[] { 14f, 18f, 24f, 30f, 10f })
            foreach (float ang in new float[] { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f, 180f })
            {
                Vector3 d = Quaternion.Euler(0f, ang, 0f) * dir;
                if (!Ground(head.position + d * dist, out RaycastHit gh)) continue;
                if (gh.normal.y < Mathf.Cos(8f * Mathf.Deg2Rad)) continue;    // too cambered to sit flat
                Quaternion q = Quaternion.LookRotation(d);
                bool level = true;
                foreach (Vector3 end in new[] { new Vector3(1.6f, 0f, 0f), new Vector3(-1.6f, 0f, 0f),
                                                new Vector3(0f, 0f, 5.5f), new Vector3(0f, 0f, -4f) })
                    if (!Ground(gh.point + q * end, out RaycastHit eh) ||
                        Mathf.Abs(eh.point.y - gh.point.y) > 0.35f) { level = false; break; }
                if (!level) continue;
                // At most 64 colliders fit in the buffer. Player rig parts and loose non-kinematic
                // bodies under 60 kg don't block a spot.
                int n = Physics.OverlapBoxNonAlloc(gh.point + Vector3.up * 2.9f,
                    new Vector3(7.6f, 2.3f, 9f), overlap, q, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                bool clear = true;
                for (int i = 0; i < n; i++)
                {
                    Collider c = overlap[i];
                    if (c == null || c.GetComponentInParent<RigManager>() != null) continue;
                    Rigidbody rb = c.attachedRigidbody;
                    if (rb != null && !rb.isKinematic && rb.mass < 60f) continue;
                    clear = false; break;
                }
                if (!clear) continue;
                spot = gh.point;
                yaw = q.eulerAngles.y;
                return true;
            }
        return false;
    }
    /// <summary>
    /// The ray starts 25 m above the point and runs 60 m, so it finds ground down to 35 m below. A
    /// hit on a player rig counts as no ground.
    /// </summary>
    private static bool Ground(Vector3 above, out RaycastHit hit)
    {
        return Physics.Raycast(above + Vector3.up * 25f, Vector3.down, out hit, 60f, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore) &&
            hit.collider.GetComponentInParent<RigManager>() == null;
    }
    /// <summary>
    /// Offline every machine is yours; online only those you own. The leftover-object sweep runs as
    /// well. The message appears only when nothing at all was removed.
    /// </summary>
    private static void DespawnMine()
    {
        try
        {
            var mine = Helis.Values.Where(x => !Online || x.Owner == LocalId).ToList();
            foreach (Heli h in mine) Despawn(h);
            int strays = RemoveStrays();
            if (mine.Count == 0 && strays == 0)
                Notify(Helis.Count > 0 ? "That helicopter belongs to another player" : "No helicopter to despawn");
            if (Piloting != null && Piloting.Root == null) { Piloting = null; FreezeTurning(false); }
        }
        catch (Exception e)
        {
            Log.Warning($"Despawn failed: {e}");
            Selvetor.Diagnostics.Report("Helicopter", $"Despawn failed: {e.Message}");
        }
    }

    internal static void DespawnAfterReplay(Heli h) { Despawn(h); }

    /// <summary>
    /// Tells other clients (event 1) before removing and destroying the machine locally.
    /// </summary>
    private static void Despawn(Heli h)
    {
        if (Online) try { HeliNet.SendEvent(h, 1, 0, Vector3.zero, 0f); } catch { }
        Helis.Remove(h.Key);
        h.Destroy();
    }

    /// <summary>
    /// Keeps the roots of live machines. It destroys other objects named with the Heli_Local_
    /// prefix that carry a Rigidbody, and parentless transforms with that name, then returns how
    /// many it destroyed.
    /// </summary>
    private static int RemoveStrays()
    {
        int n = 0;
        var keep = new HashSet<int>();
        foreach (Heli h in All) if (h.Root != null) keep.Add(h.Root.GetInstanceID());
        foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            if (rb == null || !rb.gameObject.name.StartsWith("Heli_Local_")) continue;
            if (keep.Contains(rb.gameObject.GetInstanceID())) continue;
            UnityEngine.Object.Destroy(rb.gameObject);
            n++;
        }
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
        {
            if (t == null || t.parent != null || !t.name.StartsWith("Heli_Local_")) continue;
            if (keep.Contains(t.gameObject.GetInstanceID())) continue;
            UnityEngine.Object.Destroy(t.gameObject);
            n++;
        }
        return n;
    }
    /// <summary>
    /// Positive values raise the riser and negative values crouch the body; clamped to
    /// -CrouchSpan..MaxLift in FitSeat.
    /// </summary>
    private static float _seatU;            // raw positions: + rides up, - crouches
    private static float _fitUntil;          // fit closely while this is in the future
    private static float _errSlow;          // the real error (m), a moving average
    private static bool _wasPiloting;
    private static float _crouchBefore;     // the rig's own crouch, given back on leaving
    private static float _crouchHeld;
    private static bool _warnedCrouch;
    /// <summary>
    /// 0 is idle, 1 is testing a crouch target of -1, and 2 is testing +1.
    /// </summary>
    private static int _calStage;
    private static float _calUntil;
    private static float _calStartHeight;
    private const float CrouchSpan = 0.8f;  // what crouch takes off
    /// <summary>
    /// The riser lifts the seat by at most 0.5 m.
    /// </summary>
    private const float MaxLift = 0.5f;

    // Height of the pelvis above the rig's centre of pressure.
    private static float BodyHeight()
    {
        PhysicsRig rig = Player.RigManager != null ? Player.RigManager.physicsRig : null;
        if (rig == null || rig.m_pelvis == null || rig.centerOfPressure == null) return 0f;
        return rig.m_pelvis.position.y - rig.centerOfPressure.position.y;
    }

    // The seat offset: upward it is taken by the cockpit riser, downward by
    // the crouch.
    private static float Lift
        => _seatHeli != null && _seatU > 0f ? Mathf.Min(_seatU, MaxLift) : 0f;
    /// <summary>
    /// _seatU -0.4 gives 0.5 of a full crouch; -1.0 clamps to 1.
    /// </summary>
    private static float CrouchShare   // share of a full crouch when the seat has to go down
        => _seatU < 0f ? Mathf.Clamp01(-_seatU / CrouchSpan) : 0f;

    /// <summary>
    /// On leaving, it lowers every riser and restores the crouch target saved on entry. While
    /// piloting, it measures the eyes along the machine's up axis above a floor 0.88 m up. For 3 s
    /// it integrates the error into _seatU at 1.6 times the error per second, with the error
    /// clamped to 0.35 m. After that it only re-fits when the smoothed error stays past 0.2 m for 2
    /// s. Target 128 cm with eyes at 1.38 m gives err -0.1, and _seatU falls 0.16 m per second.
    /// </summary>
    private static void FitSeat(float dt)
    {
        Heli h = Piloting;
        if (h == null || h.Root == null)
        {
            if (_wasPiloting)
            {
                _wasPiloting = false;
                _seatU = 0f;
                foreach (Heli o in Helis.Values) o.SetRiser(0f);
                try { RemapRig rr = Player.RemapRig; if (rr != null) rr._crouchTarget = _crouchBefore; }
                catch { }
            }
            return;
        }
        if (!_wasPiloting)
        {
            _wasPiloting = true;
            _seatU = 0f;
            _errSlow = 0f;
            _offSince = -1f;
            _fitUntil = Time.time + 3f;           // fit closely, then only follow large drifts
            try { RemapRig rr = Player.RemapRig;
                  _crouchBefore = rr != null ? rr._crouchTarget : 0f; }
            catch { _crouchBefore = 0f; }
        }
        Transform eyes = Sling.SlingRope.FindEyes();
        if (eyes == null || dt <= 0f) return;

        // With no learned crouch and calibration already failed, the offset can't go below zero.
        // While calibration runs, fitting pauses and the close-fit window keeps extending.
        bool capped = CrouchedTarget.Value < -998f && _warnedCrouch;
        if (CrouchedTarget.Value < -998f && _calStage != 0 && !capped)
        {                           // crouch calibration running
            _fitUntil = Time.time + 2f;
            return;
        }

        Vector3 up = h.Rot * Vector3.up;
        Vector3 floor = h.Pos + h.Rot * new Vector3(0f, 0.88f, 0f);   // the riser's zero
        float seat = Vector3.Dot(eyes.position - floor, up);
        float err = EyeHeightCm.Value / 100f - seat;        // the eyes land AT this height
        if (!Safe.Finite(err)) return;
        // Moving average with a 2.5 s time constant; at dt 0.011 each frame moves it about 0.4%
        // toward err.
        _errSlow += (err - _errSlow) * Mathf.Min(1f, dt / 2.5f);

        if (Time.time < _fitUntil) _seatU += Mathf.Clamp(err, -0.35f, 0.35f) * 1.6f * dt;
        else if (Mathf.Abs(_errSlow) > 0.2f)
        {
            if (_offSince < 0f) _offSince = Time.time;
            else if (Time.time - _offSince > 2f)     // still off: fit again
            {
                _fitUntil = Time.time + 3f;
                _offSince = -1f;
            }
        }
        else _offSince = -1f;
        _seatU = Mathf.Clamp(_seatU, capped ? 0f : -CrouchSpan, MaxLift);

        h.SetRiser(Lift);
    }

    /// <summary>
    /// Called after the eye-height slider changes, so the seat fits closely again for 3 s.
    /// </summary>
    private static void Refit() { _fitUntil = Time.time + 3f; }

    private static float _offSince = -1f;

    // Reads the game's own crouch value while you crouch outside the
    // cockpit: RemapRig keeps _crouchTarget at the settled value, and
    // pulling the stick down is the game's crouch input
    private static void LearnCrouch(float dt)
    {
        if (Piloting != null) return;                 // the value we set is not your crouch
        try
        {
            RemapRig rr = Player.RemapRig;
            if (rr == null) return;
            if (AC130.Controls.Right.Stick.y < -0.7f) _crouchHeld += dt; else _crouchHeld = 0f;
            if (_crouchHeld > 0.5f)
            {
                float v = rr._crouchTarget;
                if (Mathf.Abs(v) > 0.05f && Mathf.Abs(v - CrouchedTarget.Value) > 0.01f)
                {
                    CrouchedTarget.Value = v;
                    _prefs.SaveToFile(false);
                }
            }
        }
        catch { }
    }

    // Lowers the seated body by the learned crouch value. Without one, it
    // tries a crouch target of -1, then +1, and keeps the one that lowers
    // the body.
    private static void HoldSeatHeight()
    {
        if (Piloting == null) { _calStage = 0; return; }
        try
        {
            RemapRig rr = Player.RemapRig;
            if (rr == null) return;
            if (CrouchedTarget.Value > -998f) { rr._crouchTarget = CrouchedTarget.Value * CrouchShare; return; }
            if (_warnedCrouch || CrouchShare < 0.05f && _calStage == 0) { rr._crouchTarget = 0f; return; }
            if (_calStage == 0)
            {
                _calStage = 1;
                _calUntil = Time.time + 0.5f;
                _calStartHeight = BodyHeight();
            }
            rr._crouchTarget = _calStage == 1 ? -1f : 1f;
            if (Time.time < _calUntil) return;
            float lowered = _calStartHeight - BodyHeight();
            if (lowered > 0.08f)
            {
                CrouchedTarget.Value = _calStage == 1 ? -1f : 1f;
                _prefs.SaveToFile(false);
                Log.Msg($"Seated crouch calibrated: crouch target {CrouchedTarget.Value} (body {lowered:0.00} m lower)");
            }
            else if (_calStage == 1) { _calStage = 2; _calUntil = Time.time + 0.5f; _calStartHeight = BodyHeight(); }
            else if (!_warnedCrouch) { _warnedCrouch = true; Log.Warning("Seated crouch: couldn't calibrate (no height change either way)"); }
        }
        catch { }
    }
    /// <summary>
    /// HoldSeatHeight also runs in OnUpdate and OnFixedUpdate; the late call here is the last write
    /// of the frame.
    /// </summary>
    public override void OnLateUpdate()
    {
        HoldSeatHeight();                                 // wins over the remap update
    }

    /// <summary>
    /// Clearing _noSeatUntil lets the menu seat you even right after leaving.
    /// </summary>
    private static void GetInPilotSeat()
    {
        Heli h = Nearest();
        RigManager rm = Player.RigManager;
        if (h == null || rm == null) { Notify("No helicopter - spawn one first"); return; }
        _noSeatUntil = 0f;
        LockIn(h);
    }
    /// <summary>
    /// Recording _seatHeli before the teleport is what makes UpdatePilot and HoldInSeat treat you
    /// as seated.
    /// </summary>
    private static void LockIn(Heli h)
    {
        RigManager rm = Player.RigManager;
        if (rm == null || h.Root == null) return;
        _seatHeli = h;
        _yHeld = 0f;
        rm.Teleport(h.World(Heli.PilotSeat), h.T.forward, true);      // straight onto the seat, facing forward
    }
    // Keeps the seated body on the pilot seat by shifting every rig by the
    // drift; when it is too far off, it teleports back instead.
    private static void HoldInSeat()
    {
        Heli h = _seatHeli;
        RigManager rm = Player.RigManager;
        if (h == null || h.Root == null || rm == null || rm.physicsRig == null) return;
        Transform cop = rm.physicsRig.centerOfPressure;
        if (cop == null) return;
        Vector3 at = h.Pos + h.Rot * (Heli.PilotSeat + new Vector3(0f, Lift, 0f));
        Vector3 drift = at - cop.position;
        if (!Safe.Finite(drift)) return;                  // never push NaN through the rig
        if (Mathf.Abs(drift.y) < 0.25f) drift.y = 0f;     // small height errors are left to the crouch (held by _crouchTarget)
        if (drift.sqrMagnitude < 0.0004f) return;         // close enough
        if (drift.sqrMagnitude > 4f)                      // too far to push back
        {
            rm.Teleport(at, h.T.forward, true);
            return;
        }
        try
        {
            Shift(rm.physicsRig, drift);
            Il2CppReferenceArray<Rig> rigs = rm.remapRigs;
            if (rigs != null)
                for (int i = 0; i < rigs.Length; i++)
                    if (rigs[i] != null && rigs[i] != rm.physicsRig) Shift(rigs[i], drift);
        }
        catch { }
    }
    /// <summary>
    /// A pure translation by the given vector with no rotation, applied through the rig's own
    /// teleport.
    /// </summary>
    private static void Shift(Rig rig, Vector3 by)
    {
        rig.Teleport(SimpleTransform.Create(by, Quaternion.identity), false);
    }
    /// <summary>
    /// Puts you at the cabin spot facing forward and blocks auto-seating for 3 s.
    /// </summary>
    private static void LeaveSeat()
    {
        Heli h = _seatHeli;
        _seatHeli = null;
        _noSeatUntil = Time.time + 3f;          // and don't snap straight back in (the seat's right there)
        _yHeld = 0f;
        RigManager rm = Player.RigManager;
        if (h != null && h.Root != null && rm != null)
            rm.Teleport(h.World(Heli.CabinSpot), h.T.forward, false);
        Notify("Out of the pilot seat");
    }
    /// <summary>
    /// The seat is dropped when its machine is gone or crashing. Unseated, a head inside any
    /// machine's pilot box picks that machine, unless blocked by _noSeatUntil. Holding Y for 0.6 s
    /// leaves the seat. A change of pilot resets the stick hold, freezes turning and takes
    /// authority.
    /// </summary>
    private static void UpdatePilot()
    {
        Heli hero = null;
        Transform head = Player.Head;
        if (_seatHeli != null && (_seatHeli.Root == null || _seatHeli.Crashing)) _seatHeli = null;
        if (_seatHeli != null) hero = _seatHeli;
        else if (head != null && Time.time >= _noSeatUntil)
            foreach (Heli h in Helis.Values)
                if (h.Root != null && !h.Crashing && h.Contains(head.position, Heli.PilotMin, Heli.PilotMax))
                { hero = h; break; }

        if (hero != null && _seatHeli == null) LockIn(hero);   // just got in: sit down
        if (_seatHeli != null)
        {
            _yHeld = AC130.Controls.Left.Secondary ? _yHeld + Time.deltaTime : 0f;
            if (_yHeld > 0.6f) { LeaveSeat(); hero = null; }   // Y stands you back up
        }

        // A new pilot: turning freezes while seated, and the machine's
        // authority comes to you.
        if (hero != Piloting)
        {
            Piloting = hero;
            _stickHeld = false;
            FreezeTurning(hero != null);
            if (hero != null)
            {
                if (!hero.IsAuthority) hero.TakeAuthority();   // take the machine back from whoever had it
                Notify(hero.EngineOn ? "You have the controls (hold Y to get out)"
                                     : "You have the controls. Press START (console, right of you) or menu > Start Engine. Hold Y to get out.");
            }
        }
        if (hero == null) { _cyclic = Vector2.zero; return; }

        // Gripping near the stick handle flies it by hand; otherwise the
        // right thumbstick is the cyclic.
        Hand rh = Player.RightHand;
        // Grip above 0.6 within 0.2 m of the handle takes the stick, and only grip below 0.35 lets
        // go, so small grip wobbles don't flicker it.
        float grip = AC130.Controls.Right.GripAxis;
        if (rh != null)
        {
            Vector3 hp = rh.palmPositionTransform != null ? rh.palmPositionTransform.position : rh.transform.position;
            if (!_stickHeld && grip > 0.6f && (hp - hero.StickHandle).sqrMagnitude < 0.2f * 0.2f)
                _stickHeld = true;
            if (_stickHeld && grip < 0.35f) _stickHeld = false;
            if (_stickHeld)
            {
                Vector3 local = hero.T.InverseTransformPoint(hp) - hero.StickRest;
                // A 0.14 m hand offset from the rest point, in the machine's frame, is full
                // deflection; 0.07 m to the right gives x 0.5.
                _cyclic = new Vector2(Mathf.Clamp(local.x / 0.14f, -1f, 1f), Mathf.Clamp(local.z / 0.14f, -1f, 1f));
                return;
            }
            Vector2 s = AC130.Controls.Right.Stick;
            _cyclic = new Vector2(Dead(s.x), Dead(s.y));
        }
    }

    // Snap turning is switched off while you fly and restored when you get out.
    private static void FreezeTurning(bool freeze)
    {
        if (freeze == _turnFrozen) return;
        _turnFrozen = freeze;
        try
        {
            OpenControllerRig rig = Player.ControllerRig;
            if (rig == null) return;
            if (freeze)
            {
                _snapDegrees = rig.degreesPerSnap;
                _snapPerFrame = rig.snapDegreesPerFrame;
                rig.degreesPerSnap = 0f;
                rig.snapDegreesPerFrame = 0;
            }
            else
            {
                rig.degreesPerSnap = _snapDegrees;
                rig.snapDegreesPerFrame = _snapPerFrame;
            }
        }
        catch { }
    }

    // The one you're flying, the one you're riding in, or the closest.
    private static Heli Nearest()
    {
        if (Piloting != null) return Piloting;
        if (Riding != null && Riding.Type != Heli.Kind.Replay) return Riding;
        Transform head = Player.Head;
        Heli best = null;
        float bestD = float.MaxValue;
        foreach (Heli h in Helis.Values.Where(x => x.Root != null))
        {
            if (head == null) break;
            float d = (h.Pos - head.position).sqrMagnitude;
            if (d < bestD) { bestD = d; best = h; }
        }
        return best;
    }

    /// <summary>
    /// If the popup can't be sent, the message goes to the log instead.
    /// </summary>
    internal static void Notify(string message)
    {
        try
        {
            BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
                { Title = "Helicopter", Message = message, PopupLength = 3f, ShowTitleOnPopup = true });
        }
        catch { Log.Msg(message); }
    }
    // A player standing inside a machine is carried along with its motion
    // and its heading turn, every rig moved on its own.
    private static void CarryRiders()
    {
        Riding = null;
        RigManager rm = Player.RigManager;
        if (rm == null || rm.physicsRig == null) return;
        Transform cop = rm.physicsRig.centerOfPressure;
        Vector3 feet = cop != null ? cop.position + Vector3.up * 0.4f : rm.physicsRig.transform.position;
        foreach (Heli h in All)
            if (h.WasInside(feet))
            {
                Riding = h;
                if ((h.Pos - h.PrevPos).sqrMagnitude < 1e-8f && Quaternion.Angle(h.Rot, h.PrevRot) < 0.01f) return;
                if ((h.Pos - h.PrevPos).sqrMagnitude > 100f) return;    // garbage source pose
                Quaternion turn = h.Rot * Quaternion.Inverse(h.PrevRot);
                float yaw = Mathf.DeltaAngle(h.PrevRot.eulerAngles.y, h.Rot.eulerAngles.y);
                try
                {
                    Shift(rm.physicsRig, h, turn, yaw);
                    Il2CppReferenceArray<Rig> rigs = rm.remapRigs;
                    if (rigs != null)
                        for (int i = 0; i < rigs.Length; i++)
                            if (rigs[i] != null && rigs[i] != rm.physicsRig)
                                Shift(rigs[i], h, turn, yaw);
                }
                catch (Exception e)
                {
                    // Only the first failure is logged, so a repeating error doesn't flood the
                    // log.
                    if (!_warnedCarry) { _warnedCarry = true; Log.Warning($"Carry failed: {e.Message}"); }
                }
                return;
            }
    }

    private static bool _warnedCarry;

    /// <summary>
    /// Rotates the rig's offset from the machine's previous position by the turn and adds the new
    /// position. A machine moving 0.1 m straight ahead moves the rig by 0.1 m; the yaw alone turns
    /// the rig's facing.
    /// </summary>
    private static void Shift(Rig rig, Heli h, Quaternion turn, float yaw)
    {
        Transform cop = rig.centerOfPressure;
        Vector3 at = cop != null ? cop.position : rig.transform.position;
        Vector3 next = h.Pos + turn * (at - h.PrevPos);
        if (!Safe.Finite(next - at) || !Safe.Finite(yaw)) return;
        rig.Teleport(SimpleTransform.Create(next - at, Quaternion.Euler(0f, yaw, 0f)), false);
    }
    /// <summary>
    /// Uses the first live machine in the table, not the nearest, and places you 1.1 m up and 2.6 m
    /// forward in its frame.
    /// </summary>
    private static void TeleportIn()
    {
        Heli h = Helis.Values.FirstOrDefault(x => x.Root != null);
        RigManager rm = Player.RigManager;
        if (h == null || rm == null) { Notify("No helicopter - spawn one first"); return; }
        rm.Teleport(h.World(new Vector3(0f, 1.1f, 2.6f)), h.T.forward, true);
    }
    private static void CreateMenu()
    {
        var page = Selvetor.IxvaVel.Menu.CreatePage("Helicopter", new Color(0.45f, 0.6f, 0.4f), 0, true);
        page.CreateFunction("Spawn Helicopter", Color.green, Spawn);
        page.CreateFunction("Teleport Into Helicopter", Color.cyan, TeleportIn);
        page.CreateFunction("Get In Pilot Seat", new Color(0.6f, 1f, 0.6f), GetInPilotSeat);
        page.CreateFunction("Leave Pilot Seat (or hold Y)", new Color(1f, 0.8f, 0.5f), () => { if (_seatHeli != null) LeaveSeat(); });
        page.CreateFunction("Start / Stop Engine", Color.white, () => MenuCommand(HeliPanel.Button.Start));
        page.CreateFunction("Hover On / Off", Color.white, () => MenuCommand(HeliPanel.Button.Hover));
        page.CreateFunction("Ropes Down / Up", Color.white, () => MenuCommand(HeliPanel.Button.Ropes));
        page.CreateFunction("Crash It (spawner only)", new Color(1f, 0.4f, 0.4f), () => MenuCommand(HeliPanel.Button.Crash));
        page.CreateFunction("Despawn Helicopter", Color.yellow, DespawnMine);
        page.CreateBool("Equip Stinger (Lock-On)", new Color(0.6f, 0.8f, 0.3f), false, Rpg.SetEquipped);
        // Saves the new eye height at once and calls Refit so the seat re-fits to it.
        page.CreateFloat("Pilot Eye Height (cm)", Color.white, EyeHeightCm.Value, 5f, 90f, 175f, v =>
        {
            EyeHeightCm.Value = v;
            _prefs.SaveToFile(false);
            Refit();
        });
        page.CreateFloat("Rotor Volume", Color.white, Volume.Value, 0.1f, 0f, 1f, v =>
        {
            Volume.Value = v;
            _prefs.SaveToFile(false);
        });
    }
    /// <summary>
    /// Only the piloted machine receives stick input; every other one steps with zeros. Riders are
    /// carried, the seat is held and the crouch is applied after the step, and crashes finish last.
    /// </summary>
    public override void OnFixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        Vector2 stick = AC130.Controls.Left.Stick;
        float collective = Dead(stick.y), yaw = Dead(stick.x);  // Y forward: 1 is UP
        foreach (Heli h in All)
            h.Step(dt, h == Piloting,
                   h == Piloting ? _cyclic : Vector2.zero,
                   h == Piloting ? collective : 0f,
                   h == Piloting ? yaw : 0f);
        CarryRiders();
        HoldInSeat();
        HoldSeatHeight();
        FinishCrashes();
    }
    /// <summary>
    /// Dead zone of 0.12, rescaled so the rest of the range still reaches 1. For example, 0.56
    /// gives 0.44 / 0.88 = 0.5.
    /// </summary>
    private static float Dead(float v) { return Mathf.Abs(v) < 0.12f ? 0f : (v - Mathf.Sign(v) * 0.12f) / 0.88f; }

    /// <summary>
    /// Controls are sampled first so UpdatePilot reads this frame's input. State goes out every
    /// 0.05 s for machines this client is the authority for, with the authority check at the same
    /// pace. Timeline ticks every 0.25 s and is turned off after its first exception.
    /// </summary>
    public override void OnUpdate()
    {
        float dt = Time.deltaTime;
        AC130.Controls.Sample();
        foreach (Heli h in All) h.Frame(dt, Volume.Value);
        UpdatePilot();
        LearnCrouch(dt);
        FitSeat(dt);
        HoldSeatHeight();
        if (Online && Time.time >= _nextSend)
        {
            _nextSend = Time.time + 0.05f;
            foreach (Heli h in Helis.Values)
                if (h.Root != null && h.IsAuthority)
                    try { HeliNet.SendState(h); } catch { }
            Authority();
        }
        if (_timeline && Time.time >= _nextTimeline)   // Timeline support
        {
            _nextTimeline = Time.time + 0.25f;
            try { HeliTimeline.Tick(Helis.Count > 0); }
            catch (Exception e) { _timeline = false; Log.Warning($"Timeline support disabled: {e.Message}"); }
        }
    }

    // Machines whose authority has gone quiet: your own come back to you
    // (unless you are flying it), other players' are dropped after six seconds.
    private static void Authority()
    {
        // A machine is quiet after 1.5 s without news. Keys are gathered in _dead and removed
        // after the loop, because the dictionary can't change while it is being enumerated.
        byte me = LocalId;
        _dead.Clear();
        foreach (var kv in Helis)
        {
            Heli h = kv.Value;
            if (h.Root == null) { _dead.Add(kv.Key); continue; }
            if (h.Authority == me || h.SinceHeard < 1.5f) continue;
            if (h.Owner == me && h != Piloting) h.TakeAuthority();
            else if (h.Type == Heli.Kind.Remote && h.SinceHeard > 6f) _dead.Add(kv.Key);
        }
        foreach (int key in _dead) { Helis[key].Destroy(); Helis.Remove(key); }
    }
}
