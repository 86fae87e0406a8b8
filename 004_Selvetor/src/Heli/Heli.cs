/*
 * Builds and flies a helicopter in the scene. Create assembles a kinematic root with meshes,
 * colliders, sound, cockpit controls and door guns for one of two airframes, building each piece
 * in isolation so that one failure leaves the rest in place. On each tick, Step takes one of three
 * paths: it copies a replay or driven pose, eases toward networked state, or, when this machine
 * holds authority, integrates a simple flight model from cyclic, collective and pedal input. Move
 * then sweeps the result against the world and grounds it, and Apply writes Pos and Rot to the
 * rigidbody and transform. Frame runs separately for visuals (rotor spin, stick and lever
 * animation, rotor sound, ropes and panel), while OnNet feeds remote state in and the crash code
 * turns flight into a spinning fall.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Heli;

/// <summary>
/// A flyable helicopter.
/// </summary>
internal class Heli
{
    /// <summary>
    /// Step uses this to pick the pose source: Replay copies ReplayPos/ReplayRot, Remote eases
    /// toward network data unless authority is local, and Local runs the flight model when
    /// IsAuthority.
    /// </summary>
    internal enum Kind { Local, Remote, Replay }
    /// <summary>
    /// Create derives this from the top bit of Id rather than from a separate value.
    /// </summary>
    internal enum Model { Hawk, LittleBird }
    internal Model Airframe;

    internal Kind Type;
    internal byte Owner;
    internal byte Id;
    /// <summary>
    /// Compared with HeliMod.LocalId in IsAuthority; it starts equal to Owner and changes only
    /// through OnNet or TakeAuthority.
    /// </summary>
    internal byte Authority;       //whose numbers drive it right now
    internal GameObject Root;
    internal Transform T;
    Rigidbody _rb;
    Transform _mainRotor, _tailRotor, _stick;
    Vector3 _mainAxis = Vector3.up, _tailAxis = Vector3.right;
    /// <summary>
    /// Multiplies the rotor sound pitch in Frame; Layout sets 1.3 for the LittleBird and 1 for the
    /// Hawk.
    /// </summary>
    internal float PitchScale = 1f;
    /// <summary>
    /// _stickRest is the stick pivot and _stickUp the offset from it to the grip, so their sum is
    /// the grip point used by the cyclic handle, StickHandle and StickRest; _hub is the main rotor
    /// centre tested by RotorStrike.
    /// </summary>
    Vector3 _stickRest, _stickUp = new(0, 0.85f, 0), _hub;
    AudioSource _audio;
    internal HeliRopes Ropes;
    internal HeliPanel Panel;
    internal HeliHandle CyclicHandle, CollectiveHandle;
    internal float[] Ammo;
    internal bool[] Rearming;
    internal readonly List<HeliHandle> DoorGuns = new();
    internal bool GunsFiring;
    internal float GunClock;
    internal float SpinSpeed;
    internal readonly List<Transform> Barrels = new();
    internal float CollectiveIn;              //0..1 travel for the lever animation
    internal int Rounds;
    internal AudioSource GunAudio;
    Transform _lever;
    internal BoxCollider Riser;                  //rigid seat step under the pilot -- see SetRiser
    /// <summary>
    /// Only BuildLittleBird fills this; a Hawk keeps the empty array.
    /// </summary>
    internal Vector3[] GunMuzzles = Array.Empty<Vector3>();

    /// <summary>
    /// PrevPos and PrevRot hold the pose from before the current Step, since Step copies them
    /// first; WasInside tests against them.
    /// </summary>
    internal Vector3 Pos, PrevPos, Vel;
    internal Quaternion Rot = Quaternion.identity, PrevRot = Quaternion.identity;
    /// <summary>
    /// Angles are in degrees and YawRate in degrees per second; Step eases Pitch and Roll toward
    /// targets and rebuilds Rot from all three each tick.
    /// </summary>
    internal float Yaw, Pitch, Roll, YawRate;
    /// <summary>
    /// Normalised rotor speed from 0 to 1; Step gives no lift until it passes 0.85.
    /// </summary>
    internal float Rpm;
    internal bool EngineOn, Hover, RopesDown, Crashing, CrashDone;
    internal Vector2 Cyclic;
    internal float Health = 100f;

    /// <summary>On the ground at this frame.</summary>
    internal bool Landed = true;
    /// <summary>
    /// Copied into Pos and Rot unchanged whenever the helicopter is a replay or Driven.
    /// </summary>
    internal Vector3 ReplayPos;
    internal Quaternion ReplayRot = Quaternion.identity;
    /// <summary>
    /// When set, Step treats the helicopter like a replay whatever its Kind.
    /// </summary>
    internal bool Driven;

    //-- Cabin and seat, in the helicopter's own space.
    internal Vector3 CabinMin, CabinMax;
    /// <summary>
    /// SetRiser centres the riser collider on PilotSeat's x and z.
    /// </summary>
    internal Vector3 PilotMin, PilotMax, PilotSeat;
    internal Vector3 CabinSpot, PanelPos;
    /// <summary>
    /// Base height for SetRiser: the riser spans from 0.24 below this up to the requested lift
    /// above it.
    /// </summary>
    internal float CockpitFloorY;
    internal float EyeOffsetCm;

    /// <summary>
    /// Step resets this to Pos whenever Hover is off or any stick input is present, and OnNet and
    /// TakeAuthority reset it too.
    /// </summary>
    Vector3 _holdPos;              //where Hover has us holding
    /// <summary>
    /// RotorRadius sizes both the overlap slab and the blade disc in RotorStrike; MaxTilt is the
    /// pitch or roll angle reached at full cyclic.
    /// </summary>
    float RotorRadius, MaxTilt;

    /// <summary>
    /// A local helicopter is flown here when it holds authority or the game is offline, a remote
    /// one only after authority has passed to this machine, and a replay never.
    /// </summary>
    internal bool IsAuthority => Type == Kind.Local
        ? Authority == HeliMod.LocalId || !HeliMod.Online
        : Type == Kind.Remote && Authority == HeliMod.LocalId;

    /// <summary>
    /// Id fills the low byte, so every owner and id pair gets its own key; for example owner 2, id
    /// 5 gives 517.
    /// </summary>
    internal int Key => Owner * 256 + Id;

    /// <summary>
    /// Returns the input unchanged once T is gone, as it is after Destroy.
    /// </summary>
    internal Vector3 World(Vector3 local) => T ? T.TransformPoint(local) : local;

    /// <summary>
    /// Move starts a crash on a blocking sideways hit above this speed, or on touching down faster
    /// than 0.8 of it, which is 10.4 m/s downward.
    /// </summary>
    const float CrashSpeed = 13f;   //m/s into a hard surface = a crash
    /// <summary>
    /// The Id bit that selects the LittleBird airframe: id 0x81 builds a LittleBird, 0x01 a Hawk.
    /// </summary>
    internal const byte LittleBirdBit = 0x80;

    /// <summary>
    /// Authority starts as the owner. Layout runs before any Part so that cabin boxes and the sweep
    /// box exist even if a build piece fails. The LittleBird path returns early after
    /// BuildLittleBird and Common, while the Hawk path reads its pieces from HeliAsset.Parts, which
    /// is loaded only for the Hawk.
    /// </summary>
    internal static Heli Create(Kind kind, byte owner, byte id, Vector3 pos, float yaw)
    {
        var model = (id & LittleBirdBit) != 0 ? Model.LittleBird : Model.Hawk;
        if (model == Model.Hawk) HeliAsset.EnsureLoaded();

        var h = new Heli { Type = kind, Owner = owner, Id = id, Authority = owner, Yaw = yaw, Airframe = model };
        h.Layout();
        h.Root = new GameObject($"Heli_{kind}_{owner}_{id}");
        h.T = h.Root.transform;
        // _holdPos starts at the spawn point, so a Hover switched on before any movement holds
        // right here.
        h.Pos = h.PrevPos = h._holdPos = pos;
        h.Rot = h.PrevRot = Quaternion.Euler(0, yaw, 0);
        h.T.SetPositionAndRotation(h.Pos, h.Rot);
        Dictionary<string, HeliAsset.Part> p = HeliAsset.Parts;

        h._rb = h.Root.AddComponent<Rigidbody>();
        // Kinematic and without gravity because the flight model sets the pose itself; the body
        // also lets IsPart recognise this helicopter's colliders through attachedRigidbody.
        h._rb.isKinematic = true; h._rb.useGravity = false; h._rb.interpolation = RigidbodyInterpolation.None;

        if (model == Model.LittleBird) { BuildLittleBird(h); h.Common(kind); return h; }

        // The fixed coordinates apply when the asset has no Stick part; sticky is then null, the
        // mesh-based grip below is skipped, and _stickUp stays 0.85 straight up.
        h._stickRest = p.TryGetValue("Stick", out var sticky) ? sticky.Origin : new Vector3(-0.680f, 0.84f, 5.57f);
        if (sticky != null && sticky.Mesh != null)
        {
            Bounds tb = sticky.Mesh.bounds;
            // Puts the grip 7 cm below the top of the stick mesh, but never less than 0.3 above
            // the pivot.
            h._stickUp = new(tb.center.x, Mathf.Max(0.3f, tb.max.y - 0.07f), tb.center.z);
        }
        h._hub = p.TryGetValue("MainRotor", out var mr) ? mr.Origin : new Vector3(-0.130f, 3.61f, 1.58f);

        // A missing key in p throws inside the lambda, where Part catches and reports it and lets
        // the build continue.
        Part("model", () =>
        {
            Mesh(h.T, p["Body"], true);
        });
        Part("rotors", () =>
        {
            h._mainRotor = Pivot(h.T, p["MainRotor"], out h._mainAxis);
            h._tailRotor = Pivot(h.T, p["TailRotor"], out h._tailAxis);
            // The axis is discarded because Frame sets the stick's rotation directly rather than
            // spinning it.
            h._stick = Pivot(h.T, p["Stick"], out _);
        });
        Transform cols = null;
        Part("floors", () =>
        {
            cols = new GameObject("Colliders").transform; cols.SetParent(h.T, false);
            Box(cols, new Vector3(0, 0.85f, 2.85f), new Vector3(2.7f, 0.24f, 4.4f));   //cabin floor
            Box(cols, new Vector3(0, 0.76f, 5.8f), new Vector3(2.2f, 0.24f, 1.6f));    //cockpit floor
            // Two narrow ledges mirrored at x = ±1.75 on either side of the cabin.
            Box(cols, new Vector3(-1.75f, 0.45f, 2.6f), new Vector3(0.6f, 0.10f, 1.8f));
            Box(cols, new Vector3( 1.75f, 0.45f, 2.6f), new Vector3(0.6f, 0.10f, 1.8f));
            GameObject riser = new("PilotRiser");
            riser.transform.SetParent(cols, false);
            h.Riser = riser.AddComponent<BoxCollider>();
            // Passing zero disables the riser until a positive lift is given.
            h.SetRiser(0);
        });
        Part("hull collision", () =>
        {
            var hull = new GameObject("Hull"); hull.transform.SetParent(h.T, false);
            // Falls back to the visual body mesh when no separate collision mesh is available.
            hull.AddComponent<MeshCollider>().sharedMesh = HeliAsset.BodyCollision ?? p["Body"].Mesh;
        });
        Part("ropes", () => h.Ropes = new HeliRopes(h));
        Part("night lights", () => Selvetor.NavLights.Attach(h.T, p["Body"].Mesh, p["Body"].Origin, 0.14f));
        // Passed as a method group so that a door gun failure is isolated just like the lambdas.
        Part("door guns", h.DoorGunModels);
        h.Common(kind);
        return h;
    }

    /// <summary>
    /// Also fixes the sweep box that Move casts, given as a centre and half-extents in the
    /// helicopter's own space.
    /// </summary>
    void Layout()
    {
        if (Airframe == Model.LittleBird)
        {
            CabinMin = new Vector3(-0.85f, 0.35f, -0.75f);
            CabinMax = new Vector3(0.85f, 2.2f, 1.95f);
            PilotMin = new Vector3(0.02f, 0.35f, -0.3f);
            PilotMax = new Vector3(0.95f, 2.6f, 1.6f);
            PilotSeat = new Vector3(0.33f, 0.62f, 0.6f);
            CabinSpot = new Vector3(-0.33f, 0.62f, 0.55f);
            PanelPos = new Vector3(0f, 1.12f, 0.98f);
            CockpitFloorY = 0.6f; EyeOffsetCm = -18f;
            PitchScale = 1.3f;
            RotorRadius = 4.15f; MaxTilt = 28f;
            _sweepCentre = new Vector3(0, 1.25f, -1.5f); _sweepHalf = new Vector3(0.9f, 0.7f, 3.5f);
            return;
        }
        CabinMin = new Vector3(-1.6f, 0.3f, -0.4f);
        CabinMax = new Vector3(1.6f, 3f, 6.9f);
        PilotMin = new Vector3(-1.8f, 0.3f, 3.9f);
        PilotMax = new Vector3(0.25f, 3.6f, 7.4f);
        PilotSeat = new Vector3(-0.68f, 0.95f, 5f);
        CabinSpot = new Vector3(0f, 1.05f, 2.6f);
        PanelPos = new Vector3(-0.12f, 1.36f, 5.42f);
        CockpitFloorY = 0.88f; EyeOffsetCm = 0f;
        PitchScale = 1f;
        RotorRadius = 7.6f; MaxTilt = 22f;
        _sweepCentre = new Vector3(0, 1.9f, -0.2f); _sweepHalf = new Vector3(1.2f, 0.8f, 7.6f);
    }

    /// <summary>
    /// The shared tail of both builds. The Hawk already received night lights in Create, so only
    /// the LittleBird gets them here. The rotor sound starts playing at volume 0, and Frame raises
    /// it with Rpm.
    /// </summary>
    void Common(Kind kind)
    {
        Part("sound", () =>
        {
            _audio = Root.AddComponent<AudioSource>();
            _audio.clip = HeliAudio.Rotor();
            _audio.loop = true; _audio.spatialBlend = 1f;
            _audio.rolloffMode = AudioRolloffMode.Logarithmic; _audio.minDistance = 12f; _audio.maxDistance = 600f;
            _audio.dopplerLevel = 0f; _audio.volume = 0f; _audio.Play();
        });
        Part("cockpit buttons", () => Panel = new HeliPanel(this));
        if (Airframe == Model.LittleBird)
            Part("night lights", () => Selvetor.NavLights.Attach(T, LittleBirdModel.Get().Body, Vector3.zero, 0.1f));
        Part("controls", () => MakeControls(kind));
    }

    /// <summary>
    /// The Hawk asset has no lever, so a lever mesh spanning the fixed pivot-to-grip distance is
    /// built and placed as a spinner; the LittleBird reuses the _lever made by BuildLittleBird.
    /// Handles are created for every kind.
    /// </summary>
    void MakeControls(Kind kind)
    {
        Vector3 leverPivot, leverGrip;
        if (Airframe == Model.LittleBird)
        {
            leverPivot = LittleBirdModel.LeverPivot;
            leverGrip = LittleBirdModel.LeverGrip;
        }
        else
        {
            leverPivot = new(-1.08f, 0.95f, 4.85f);
            leverGrip = leverPivot + new Vector3(0f, 0.15f, 0.42f);
            _lever = Spinner(T, LittleBirdModel.LeverMesh(leverGrip - leverPivot),
                LittleBirdModel.Get().Mats, leverPivot, false);
        }

        // The cyclic grip is _stickRest + _stickUp, the same point StickRest returns.
        CyclicHandle = new HeliHandle(this, HeliHandle.Use.Cyclic, _stickRest, _stickRest + _stickUp, _stick);
        CollectiveHandle = new HeliHandle(this, HeliHandle.Use.Collective, leverPivot, leverGrip, _lever);
        // Only a local helicopter in offline play spawns its handles and door guns; every other
        // case keeps them created but unspawned.
        if (kind != Kind.Local || HeliMod.Online) return;
        CyclicHandle.Spawn(); CollectiveHandle.Spawn();
        foreach (var g in DoorGuns) g.Spawn();
    }

    /// <summary>
    /// Runs only for the Hawk. For each side (+1 right, -1 left) it adds a post and a base plate
    /// into one combined "DoorGunPosts" mesh, then places a gun on its own pivot at the bearing
    /// point, with the inboard point at x ±0.88 given to the handle as its second point.
    /// </summary>
    void DoorGunModels()
    {
        var mats = LittleBirdModel.Get().Mats;
        var gunMesh = LittleBirdModel.DoorGun();
        var tubes = new Mb(8);
        foreach (float side in new[] { 1f, -1f })
        {
            var bearing = new Vector3(1.30f * side, 2f, 3f);
            var muzzle = new Vector3(0.88f * side, 2f, 3f);

            // A vertical post from y 0.97 up to 0.10 below the bearing, that is up to 1.9.
            tubes.Tube(2, new List<Vector3> { new(bearing.x, 0.97f, bearing.z), new(bearing.x, bearing.y - 0.10f, bearing.z) }, 0.032f, 12);
            tubes.Box(3, new(bearing.x, 0.99f, bearing.z), new(0.20f, 0.03f, 0.20f), Quaternion.identity);

            //The whole gun turns on this pivot
            var pivot = new GameObject("Pivot_DoorGun").transform;
            pivot.SetParent(T, false);
            pivot.localPosition = bearing;
            // A forward of (side, 0, 0) points each gun straight out of its own door.
            pivot.localRotation = Quaternion.LookRotation(new(side, 0, 0), Vector3.up);
            Show(pivot, gunMesh, mats, Vector3.zero);
            DoorGuns.Add(new HeliHandle(this, HeliHandle.Use.Gun, bearing, muzzle, pivot));
        }
        Show(T, tubes.Build("DoorGunPosts"), mats, Vector3.zero);
    }

    /// <summary>
    /// Matches on the attached rigidbody, so any collider on a handle's body counts; returns false
    /// for null or for colliders without a rigidbody.
    /// </summary>
    internal bool IsGrip(Collider c)
    {
        var rb = c != null ? c.attachedRigidbody : null;
        if (rb == null) return false;
        if ((CyclicHandle != null && CyclicHandle.Body == rb) || (CollectiveHandle != null && CollectiveHandle.Body == rb)) return true;
        foreach (var gun in DoorGuns) if (gun.Body == rb) return true;
        return false;
    }

    //Isolates each piece of the build so one failure named in the console doesn't forfeit the rest.
    static void Part(string what, Action build)
    {
        try { build(); }
        catch (Exception e)
        {
            HeliMod.Log.Warning($"Helicopter {what} failed: {e}");
            Selvetor.Diagnostics.Report("Helicopter", $"The {what} couldn't be built ({e.GetType().Name}: {e.Message}). The rest still works.");
        }
    }

    /// <summary>
    /// Places the part at its Origin under parent; Pivot then moves the mesh back to zero so the
    /// pivot carries the offset instead.
    /// </summary>
    static GameObject Mesh(Transform parent, HeliAsset.Part p, bool shadows)
    {
        var go = new GameObject("Heli_" + p.Name); go.transform.SetParent(parent, false);
        go.transform.localPosition = p.Origin;
        go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = p.Materials;
        r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

    /// <summary>
    /// The pivot sits at the part's origin with the mesh at the pivot's zero, so rotating the pivot
    /// spins the mesh in place; axis is the part's spin axis, which Frame uses.
    /// </summary>
    static Transform Pivot(Transform parent, HeliAsset.Part p, out Vector3 axis)
    {
        var pivot = new GameObject("Pivot_" + p.Name).transform;
        pivot.SetParent(parent, false); pivot.localPosition = p.Origin;
        Mesh(pivot, p, false).transform.localPosition = Vector3.zero;
        axis = p.Axis;
        return pivot;
    }

    internal Rigidbody Body => _rb;

    /// <summary>
    /// lift is the height above CockpitFloorY. Values of 0.005 or less disable the collider, and
    /// the enabled flag is written only when it changes. Example for the Hawk with lift 0.3: floor
    /// 0.64, top 1.18, centre y 0.91, height 0.54.
    /// </summary>
    internal void SetRiser(float lift)
    {
        if (Riser == null) return;
        bool on = lift > 0.005f;
        if (Riser.enabled != on) Riser.enabled = on;
        if (!on) return;
        float floor = CockpitFloorY - 0.24f, top = CockpitFloorY + lift;
        Riser.center = new Vector3(PilotSeat.x, (floor + top) * 0.5f, PilotSeat.z);
        Riser.size = new Vector3(0.8f, top - floor, 0.9f);
    }

    /// <summary>
    /// True for colliders whose attached rigidbody is this helicopter's own body, which covers its
    /// floors and hull.
    /// </summary>
    internal bool IsPart(Collider c) =>
        c != null && _rb != null && c.attachedRigidbody != null && c.attachedRigidbody == _rb;

    /// <summary>
    /// Creates a collider with no renderer; center and size are in the parent's space.
    /// </summary>
    static void Box(Transform parent, Vector3 center, Vector3 size)
    {
        var go = new GameObject("Floor"); go.transform.SetParent(parent, false); go.transform.localPosition = center;
        go.AddComponent<BoxCollider>().size = size;
    }
    /// <summary>
    /// Always snapshots PrevPos and PrevRot first, so every branch leaves WasInside the pose from
    /// before this update. Without authority, it pushes the last network position forward by its
    /// velocity and blends toward it at 12 per second; at 60 fps that closes 20% of the gap each
    /// tick. Before any packet arrives, it only reapplies the current pose.
    /// </summary>
    internal void Step(float dt, bool localPilot, Vector2 cyclic, float collective, float pedals)
    {
        PrevPos = Pos; PrevRot = Rot;

        if (Type == Kind.Replay || Driven)
        {
            Pos = ReplayPos; Rot = ReplayRot;
            Apply();
            return;
        }
        if (!IsAuthority)
        {
            if (_hasNet) { _netPos += _netVel * dt; Pos = Vector3.Lerp(Pos, _netPos, Mathf.Min(1, dt * 12)); Rot = Quaternion.Slerp(Rot, _netRot, Mathf.Min(1, dt * 12)); }
            Apply();
            return;
        }

        // Without local input, the stored cyclic recentres at 3 per second and collective and
        // pedals are zeroed; during a crash, Cyclic keeps its last value.
        if (localPilot && !Crashing) Cyclic = cyclic;
        else if (!Crashing)
        {
            Cyclic = Vector2.MoveTowards(Cyclic, Vector2.zero, 3f * dt);
            collective = 0; pedals = 0;
        }

        //Rotor
        Rpm = Mathf.MoveTowards(Rpm, EngineOn && !Crashing ? 1 : 0, dt / (EngineOn && !Crashing ? 6f : 9f));
        float lift = Crashing ? 0 : Mathf.Clamp01((Rpm - 0.85f) / 0.15f);
        const float g = 9.81f;

        if (Crashing) CrashStep(dt);
        else
        {
            // This tests the raw cyclic argument, not the Cyclic field. Any input, or flying with
            // Hover off, moves the hold point to where we are, so Hover holds position at that spot.
            bool steering = cyclic.sqrMagnitude > 0.01f || Mathf.Abs(collective) > 0.1f || Mathf.Abs(pedals) > 0.1f;
            if (!Hover || steering) _holdPos = Pos;

            //Attitude follows the cyclic; with Hover on and the sticks centred, we also ease back to
            //our holding point: position error becomes a lean into it.
            var fwd = Quaternion.Euler(0, Yaw, 0) * Vector3.forward;
            var right = Quaternion.Euler(0, Yaw, 0) * Vector3.right;
            Vector3 flatVel = new(Vel.x, 0, Vel.z);
            float wantPitch, wantRoll;
            if (Hover && !steering)
            {
                // Half the horizontal offset to the hold point, capped at 6 m/s, is the wanted
                // velocity, and subtracting the current flat velocity gives the error. Each 1 m/s
                // of error leans 4 degrees, capped at 12. Example: 4 m off while stationary wants
                // 2 m/s, so it pitches 8 degrees toward the point.
                Vector3 err = Vector3.ClampMagnitude(new Vector3(_holdPos.x - Pos.x, 0, _holdPos.z - Pos.z) * 0.5f, 6f) - flatVel;
                wantPitch = Mathf.Clamp(Vector3.Dot(err, fwd) * 4f, -12, 12);
                wantRoll = Mathf.Clamp(-Vector3.Dot(err, right) * 4f, -12, 12);
            }
            else
            {
                // Full stick gives 22 degrees on the Hawk and 28 on the LittleBird; positive
                // cyclic x rolls negative.
                wantPitch = Cyclic.y * MaxTilt;
                wantRoll = -Cyclic.x * MaxTilt;
            }
            // While landed the disc eases back to level, so no tilt force can push the helicopter
            // across the ground.
            if (Landed) { wantPitch = 0; wantRoll = 0; }
            Pitch = Mathf.MoveTowards(Pitch, wantPitch, 45f * dt);
            Roll = Mathf.MoveTowards(Roll, wantRoll, 45f * dt);
            // Full pedal aims for 55 degrees per second scaled by lift, so the helicopter cannot
            // turn until the rotor is up; the rate itself changes at 120 degrees per second
            // squared.
            YawRate = Mathf.MoveTowards(YawRate, pedals * 55f * lift, 120f * dt);
            Yaw += YawRate * dt;

            //Forces: lift leans the disc, drag opposes motion.
            var tilt = lift * g * (Mathf.Tan(Pitch * Mathf.Deg2Rad) * fwd + Mathf.Tan(-Roll * Mathf.Deg2Rad) * right);
            flatVel += tilt * dt;
            flatVel -= flatVel * (0.06f * dt);

            //Vertical: hold height in Hover, else climb with the collective.
            float wantClimb = Hover && !steering
                ? Mathf.Clamp((_holdPos.y - Pos.y) * 1.5f, -3, 3)
                : collective * 9f;
            float climb = Vel.y;
            // Vertical speed moves at 12 m/s² toward a blend, weighted by lift, of a 4.9 m/s sink
            // and wantClimb; below 0.01 lift it falls freely. Example: lift 0.5 with zero
            // collective targets about -2.45 m/s.
            climb = lift > 0.01f
                ? Mathf.MoveTowards(climb, Mathf.Lerp(-g * 0.5f, wantClimb, lift), 12f * dt)
                : climb - g * dt;

            Vel = new(flatVel.x, climb, flatVel.z);
        }

        // Every authority branch, crash included, rebuilds Rot here before Move uses it to orient
        // the sweep box.
        Rot = Quaternion.Euler(Pitch, Yaw, Roll);
        Move(dt);

        // Rotor strikes are checked at most every 0.15 s, and only above 40% Rpm.
        if (!Crashing && Time.time >= _nextRotorCheck)
        {
            _nextRotorCheck = Time.time + 0.15f;
            if (Rpm > 0.4f && RotorStrike()) StartCrash();
        }

        Apply();
    }
    /// <summary>
    /// Resolves horizontal and vertical motion separately. The box sweep removes only the part of
    /// the motion that points into the first accepted surface, then a downward ray finds the ground
    /// and lifts the target onto it. _hits is a static buffer of 24, shared with GroundBelow.
    /// </summary>
    void Move(float dt)
    {
        var delta = Vel * dt;
        _hits ??= new(24);

        //Horizontal sweep.
        Vector3 hz = new(delta.x, 0f, delta.z);
        if (hz.sqrMagnitude > 1e-6f)
        {
            // Casts the sweep box, placed and turned by Rot, along the move plus a 5 cm margin;
            // hits at distance zero, which were already overlapping at the start, are skipped.
            int n = Physics.BoxCastNonAlloc(Pos + Rot * _sweepCentre, _sweepHalf, hz.normalized,
                _hits, Rot, hz.magnitude + 0.05f, -5, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var hit = _hits[i];
                if (Ignore(hit.collider) || hit.distance <= 0f) continue;
                // Total speed, vertical included, above CrashSpeed on any blocking hit starts a
                // crash, and the slide below still applies.
                if (Vel.magnitude > CrashSpeed) StartCrash();
                // The normal is flattened to horizontal and only the inward component is removed.
                // Example: a move of (1, 0, 0) into a wall with normal (-1, 0, 0) has a dot of -1,
                // so the move becomes zero.
                Vector3 n2 = new Vector3(hit.normal.x, 0, hit.normal.z).normalized;
                delta -= n2 * Mathf.Min(0, Vector3.Dot(delta, n2));
                Vel -= n2 * Mathf.Min(0, Vector3.Dot(Vel, n2));
                // Only the first accepted hit in buffer order is handled in each step.
                break;
            }
        }

        var target = Pos + delta;
        // The ray starts 2.5 m above the target, so ground slightly above the skids is still
        // found, and it searches 400 m down.
        float ground = GroundBelow(target + Vector3.up * 2.5f, 400f);
        Landed = false;
        if (target.y <= ground + 0.02f)
        {
            // Touching down faster than 10.4 m/s downward starts a crash; touching ground while
            // already crashing ends it.
            if (Vel.y < -CrashSpeed * 0.8f || Crashing)
            {
                if (Crashing) CrashDone = true; else StartCrash();
            }
            target.y = ground;
            if (Vel.y < 0) Vel = new(Vel.x, 0, Vel.z);
            Landed = true;
            // Ground friction multiplies horizontal speed by e^(-5 per second), losing about 8%
            // per tick at 60 fps.
            Vel = new(Vel.x * Mathf.Exp(-5 * dt), Vel.y, Vel.z * Mathf.Exp(-5 * dt));   //skids on the ground
        }
        Pos = target;
    }

    /// <summary>
    /// Keeps the highest accepted hit that is not above the ray origin. When none qualifies it
    /// returns -10000, far below any normal height, so the helicopter is not grounded.
    /// </summary>
    float GroundBelow(Vector3 from, float max)
    {
        int n = Physics.RaycastNonAlloc(from, Vector3.down, _hits, max, -5, QueryTriggerInteraction.Ignore);
        float best = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            var hit = _hits[i];
            if (Ignore(hit.collider) || hit.point.y <= best || hit.point.y > from.y) continue;
            best = hit.point.y;
        }
        return best != float.MinValue ? best : -10000f;
    }

    //Whether any blade is touching something that isn't scenery.
    bool RotorStrike()
    {
        _overlap ??= new(32);
        Vector3 c = World(_hub);
        int n = Physics.OverlapBoxNonAlloc(c, new Vector3(RotorRadius, 0.12f, RotorRadius), _overlap,
            Rot, -5, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var col = _overlap[i];
            if (Ignore(col)) continue;
            var mesh = col.TryCast<MeshCollider>();
            Vector3 p = mesh != null && !mesh.convex ? col.bounds.ClosestPoint(c) : col.ClosestPoint(c);
            Vector3 d = T.InverseTransformPoint(p) - _hub;
            if (new Vector2(d.x, d.z).magnitude < RotorRadius) return true;
        }
        return false;
    }

    /// <summary>
    /// Skips null colliders, the helicopter's own colliders, anything under a RigManager, and
    /// non-kinematic bodies under 60 kg; static colliders, kinematic bodies and heavier bodies
    /// block. The sweep, the ground ray and the rotor check all use it.
    /// </summary>
    bool Ignore(Collider c)
    {
        if (c == null || IsPart(c)) return true;
        if (c.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null) return true;   //a player or rig
        //Light loose props get knocked aside rather than blocking.
        var rb = c.attachedRigidbody;
        return rb != null && !rb.isKinematic && rb.mass < 60f;
    }

    #region Crash

    /// <summary>
    /// Runs once per crash. The fire light, smoke trail and alarm are guarded by _fire, so they are
    /// added only once and only while Root exists. Switching off the engine and Hover sends Rpm
    /// toward zero in Step.
    /// </summary>
    internal void StartCrash()
    {
        if (Crashing) return;
        Crashing = true; EngineOn = false; Hover = false;
        _crashT = 0;
        if (Root != null && _fire == null)
        {
            _fire = Root.AddComponent<Light>();
            _fire.type = LightType.Point; _fire.color = new Color(1f, 0.5f, 0.15f);
            _fire.range = 25; _fire.intensity = 4; _fire.shadows = LightShadows.None;

            var smoke = new GameObject("Heli_Smoke"); smoke.transform.SetParent(T, false);
            smoke.transform.localPosition = new Vector3(0, 3.4f, 0.5f);
            var tr = smoke.AddComponent<TrailRenderer>();
            tr.time = 3f; tr.startWidth = 1.5f; tr.endWidth = 5f; tr.minVertexDistance = 1.5f;
            tr.sharedMaterial = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default"));
            tr.startColor = new Color(1, 0.55f, 0.1f, 0.9f);
            tr.endColor = new Color(0.08f, 0.08f, 0.08f, 0);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var alarm = Selvetor.Sounds.Get("alert.wav");
            if (alarm != null)
            {
                var src = Root.AddComponent<AudioSource>();
                src.clip = alarm; src.loop = true; src.spatialBlend = 1;
                src.minDistance = 15; src.maxDistance = 500;
                src.Play();
            }
        }
    }
    float _crashT;
    Light _fire;
    /// <summary>
    /// Spins yaw up toward 200 degrees per second, eases toward 18 degrees of pitch and -14 of
    /// roll, applies full gravity and bleeds 30% of horizontal speed per second. After 12 s it sets
    /// CrashDone even if still airborne, and the fire light flickers from about 3 to 7.
    /// </summary>
    void CrashStep(float dt)
    {
        _crashT += dt;
        YawRate = Mathf.MoveTowards(YawRate, 200, 120 * dt);
        Yaw += YawRate * dt;
        Pitch = Mathf.MoveTowards(Pitch, 18, 10 * dt);
        Roll = Mathf.MoveTowards(Roll, -14, 10 * dt);
        Vel += Vector3.down * (9.81f * dt);
        Vel = new(Vel.x * (1 - 0.3f * dt), Vel.y, Vel.z * (1 - 0.3f * dt));
        if (_crashT > 12f) CrashDone = true;
        if (_fire != null) _fire.intensity = 3f + Mathf.PerlinNoise(_crashT * 8, 0) * 4;
    }
    #endregion

    /// <summary>
    /// A visual-only pass. The main rotor turns at Rpm × 1500 degrees per second, which at Rpm 1
    /// and 60 fps is 25 degrees per frame, and the tail rotor turns 4.5 times faster. Stick and
    /// lever follow Cyclic and CollectiveIn only while their handle is not Ready. Errors from
    /// handles, ropes and panel are swallowed so the rest keeps updating.
    /// </summary>
    internal void Frame(float dt, float volume)
    {
        if (Root == null) return;
        float spin = Rpm * 1500f * dt;
        if (_mainRotor != null) _mainRotor.Rotate(_mainAxis, spin, Space.Self);
        if (_tailRotor != null) _tailRotor.Rotate(_tailAxis, spin * 4.5f, Space.Self);
        if (_stick != null && (CyclicHandle == null || !CyclicHandle.Ready))
            _stick.localRotation = Quaternion.Euler(Cyclic.y * 16f, 0, -Cyclic.x * 16f);
        if (_lever != null && (CollectiveHandle == null || !CollectiveHandle.Ready))
            _lever.localRotation = Quaternion.Euler(-CollectiveIn * 16f, 0, 0);
        try { CyclicHandle?.Frame(); CollectiveHandle?.Frame(); foreach (var g in DoorGuns) g.Frame(); }
        catch { }
        if (_audio != null)
        {
            // The sound reaches full volume at Rpm 2/3, and its pitch runs from 0.5 to 1 times
            // PitchScale.
            _audio.volume = Mathf.Lerp(0, volume, Mathf.Clamp01(Rpm * 1.5f));
            _audio.pitch = Mathf.Lerp(0.5f, 1f, Rpm) * PitchScale;
        }
        // Ropes are held up during a crash even if RopesDown is set.
        try { Ropes?.Update(dt, RopesDown && !Crashing); } catch { }
        try { Panel?.Update(); } catch { }
    }

    /// <summary>
    /// Writes the pose to both the rigidbody and the transform so they agree; does nothing after
    /// Destroy.
    /// </summary>
    internal void Apply()
    {
        if (Root == null) return;
        if (_rb != null) { _rb.position = Pos; _rb.rotation = Rot; }
        T.SetPositionAndRotation(Pos, Rot);
    }

    /// <summary>
    /// Static buffers shared by every helicopter; results beyond 24 hits or 32 overlaps are not
    /// returned.
    /// </summary>
    static Il2CppStructArray<RaycastHit> _hits;
    static Il2CppReferenceArray<Collider> _overlap;
    Vector3 _sweepCentre, _sweepHalf;
    float _nextRotorCheck;

    /// <summary>
    /// The grip point in world space; StickRest is the same point in the helicopter's own space.
    /// </summary>
    internal Vector3 StickHandle => World(_stickRest + _stickUp);
    internal Vector3 StickRest => _stickRest + _stickUp;
    /// <summary>
    /// Clears Root and T afterwards, so Apply, Frame and Contains become no-ops.
    /// </summary>
    internal void Destroy()
    {
        Ropes?.Destroy();
        try { CyclicHandle?.Destroy(); CollectiveHandle?.Destroy(); foreach (var g in DoorGuns) g.Destroy(); }
        catch { }
        if (Root != null) UnityEngine.Object.Destroy(Root);
        Root = null; T = null;
    }

    /// <summary>
    /// Takes hub, stick and gun positions from LittleBirdModel and sets fixed spin axes: up for the
    /// main rotor, x for the tail. Muzzles sit 0.45 ahead of the gun points and barrels 0.12 ahead.
    /// The _lever set here is the one MakeControls later uses.
    /// </summary>
    static void BuildLittleBird(Heli h)
    {
        var m = LittleBirdModel.Get();
        h._hub = LittleBirdModel.Hub;
        h._stickRest = LittleBirdModel.StickPivot;
        h._stickUp = LittleBirdModel.StickGrip - LittleBirdModel.StickPivot;
        h.GunMuzzles = new[]
        {
            LittleBirdModel.GunAt(1f) + new Vector3(0, 0, 0.45f),
            LittleBirdModel.GunAt(-1f) + new Vector3(0, 0, 0.45f)
        };

        Part("model", () =>
        {
            Show(h.T, m.Body, m.Mats, Vector3.zero);
            h._mainRotor = Spinner(h.T, m.MainRotor, m.Mats, LittleBirdModel.Hub, true);
            h._mainAxis = new(0f, 1f, 0f);
            h._tailRotor = Spinner(h.T, m.TailRotor, m.Mats, LittleBirdModel.TailHub, false);
            h._tailAxis = new(1, 0, 0);
            h._stick = Spinner(h.T, m.Stick, m.Mats, LittleBirdModel.StickPivot, false);
            h._lever = Spinner(h.T, m.Lever, m.Mats, LittleBirdModel.LeverPivot, false);
            foreach (float s in new[] { 1f, -1f })
                h.Barrels.Add(Spinner(h.T, m.Barrels, m.Mats, LittleBirdModel.GunAt(s) + new Vector3(0, 0, 0.12f), false));
        });
        Part("floors", () =>
        {
            var cols = new GameObject("Colliders").transform; cols.SetParent(h.T, false);
            Box(cols, new Vector3(0, 0.5f, 0.45f), new Vector3(1.3f, 0.2f, 2.2f));   //cabin floor
            Box(cols, new Vector3(0, 0.22f, 0.45f), new Vector3(2.1f, 0.06f, 0.5f));  //skid beams
            GameObject riser = new("PilotRiser");
            riser.transform.SetParent(cols, false);
            h.Riser = riser.AddComponent<BoxCollider>();
            h.SetRiser(0);
        });
        Part("hull collision", () =>
        {
            var hull = new GameObject("Hull"); hull.transform.SetParent(h.T, false);
            hull.AddComponent<MeshCollider>().sharedMesh = m.Collision;
        });
    }

    /// <summary>
    /// Assigns one material per submesh, repeating the last when there are fewer materials: 3
    /// submeshes with 2 materials gives [0, 1, 1].
    /// </summary>
    static GameObject Show(Transform parent, Mesh mesh, Material[] mats, Vector3 at, bool shadows = true)
    {
        var go = new GameObject("Heli_" + mesh.name); go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        var m = new Material[mesh.subMeshCount];
        for (int i = 0; i < m.Length; i++) m[i] = mats[Math.Min(i, mats.Length - 1)];
        r.sharedMaterials = m;
        r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

    //A prop that spins about its own centre (rotors, gun barrels, the collective lever): a pivot placed
    //at the centre once, with the mesh offset from it, so the visual rotation never orbits the axis
    static Transform Spinner(Transform parent, Mesh mesh, Material[] mats, Vector3 at, bool shadows)
    {
        var pivot = new GameObject("Pivot_" + mesh.name).transform;
        pivot.SetParent(parent, false); pivot.localPosition = at;
        Show(pivot, mesh, mats, Vector3.zero, shadows);
        return pivot;
    }

    #region Network

    float _lastHeard;
    Vector3 _netPos, _netVel;
    Quaternion _netRot = Quaternion.identity;
    bool _hasNet;

    /// <summary>
    /// The first packet snaps the pose and sets _hasNet, so Step starts blending; later packets
    /// only move the blend target. Pitch and Roll are converted to signed degrees, so 350 becomes
    /// -10. A received crash starts one locally, and later packets never end it.
    /// </summary>
    internal void OnNet(byte authority, Vector3 pos, Quaternion rot, Vector3 vel, float rpm, bool engine,
        bool hover, bool ropes, bool crashing, float health, Vector2 cyclic)
    {
        Authority = authority; _lastHeard = Time.time;
        _netPos = pos; _netRot = rot; _netVel = vel;
        if (!_hasNet) { Pos = PrevPos = pos; Rot = PrevRot = rot; _hasNet = true; Apply(); }
        Vel = vel; Rpm = rpm; EngineOn = engine; Hover = hover; RopesDown = ropes; Health = health; Cyclic = cyclic;
        var e = rot.eulerAngles;
        Yaw = e.y; Pitch = e.x > 180 ? e.x - 360 : e.x; Roll = e.z > 180 ? e.z - 360 : e.z;
        if (crashing && !Crashing) StartCrash();
        _holdPos = pos;
    }

    /// <summary>
    /// Seconds since the last packet; _lastHeard starts at 0, so before any packet this equals
    /// Time.time.
    /// </summary>
    internal float SinceHeard => Time.time - _lastHeard;
    /// <summary>
    /// Resets the hold point so Hover holds the current spot rather than the last received one.
    /// </summary>
    internal void TakeAuthority() { Authority = HeliMod.LocalId; _holdPos = Pos; }
    #endregion

    #region Cabin detection
    /// <summary>
    /// min and max are in the helicopter's own space, such as PilotMin and PilotMax; the
    /// inequalities are strict, so points exactly on a face count as outside.
    /// </summary>
    internal bool Contains(Vector3 world, Vector3 min, Vector3 max)
    {
        if (T == null) return false;
        var p = T.InverseTransformPoint(world);
        return p.x > min.x && p.x < max.x && p.y > min.y && p.y < max.y && p.z > min.z && p.z < max.z;
    }

    /// <summary>
    /// Uses the stored PrevPos and PrevRot rather than T, so the test ignores any change made to
    /// the transform since the last completed update.
    /// </summary>
    internal bool WasInside(Vector3 world)
    {
        //Tested against the last completed update's position and rotation
        var p = Quaternion.Inverse(PrevRot) * (world - PrevPos);
        return p.x > CabinMin.x && p.x < CabinMax.x && p.y > CabinMin.y && p.y < CabinMax.y && p.z > CabinMin.z && p.z < CabinMax.z;
    }
    #endregion
}
