using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;

namespace Heli;

/// <summary>
/// One Huey: a root at the craft's position/orientation, animated parts, a rigidbody for remote
/// presence, and the simulation. The AUTHORITY's instance simulates; everyone else just displays.
///
/// COORDINATES: world = x east, y up, z north, and yaw 0 is nose-north.
/// LOCAL model space is the same one the body came out of: +z forward, +x right, y up.
/// Everything physical ‚Äî position, velocity, the colliders ‚Äî lives in world space.
/// </summary>
internal class Heli
{
    // ‚îÄ‚îÄ identity ‚îÄ‚îÄ

    internal enum Kind { Local, Remote, Replay }
    internal Kind Type;
    internal byte Owner;
    internal byte Id;
    /// <summary>
    /// Unique while Owner and Id are single bytes: Owner 2 with Id 5 gives 517.
    /// </summary>
    internal int Key => Owner * 256 + Id;
    internal byte Authority;                              // who simulates

    /// <summary>
    /// A local craft is always simulated here when offline. A remote copy is simulated here only
    /// once this player holds authority, and a replay never is.
    /// </summary>
    internal bool IsAuthority => Type == Kind.Local ? Authority == HeliMod.LocalId || !HeliMod.Online
                               : Type == Kind.Remote ? Authority == HeliMod.LocalId
                               : false;

    // ‚îÄ‚îÄ display ‚îÄ‚îÄ

    internal GameObject Root;
    internal Transform T;
    Rigidbody _rb;
    Transform _mainRotor, _tailRotor, _stick;
    Vector3 _mainAxis = Vector3.up, _tailAxis = Vector3.right;
    Vector3 _stickRest;
    Vector3 _hub;                                         // rotor hub, local
    AudioSource _audio;
    internal HeliRopes Ropes;
    internal HeliPanel Panel;

    // ‚îÄ‚îÄ flight state (world) ‚îÄ‚îÄ

    internal Vector3 Pos, PrevPos;
    internal Quaternion Rot = Quaternion.identity, PrevRot = Quaternion.identity;
    internal Vector3 Vel;
    internal float Yaw, Pitch, Roll, YawRate;             // degrees; positive pitch tips the nose down
    internal float Rpm;                                   // rotor speed, 0..1
    internal bool EngineOn;
    internal bool Hover = true;
    internal bool RopesDown;
    internal bool Crashing;
    internal float Health = 100;
    internal bool CrashDone;
    internal bool Landed = true;
    internal Vector2 Cyclic;                              // x right, y forward  (-1..1)

    // hover hold
    Vector3 _holdPos;

    // ‚îÄ‚îÄ replay scratch: Step takes these as-is ‚îÄ‚îÄ

    internal Vector3 ReplayPos;
    internal Quaternion ReplayRot = Quaternion.identity;

    // ‚îÄ‚îÄ crash ‚îÄ‚îÄ

    float _crashT, _nextRotorCheck;

    // remote smoothing
    Vector3 _netPos, _netVel;
    Quaternion _netRot = Quaternion.identity;
    bool _hasNet;
    float _lastHeard;

    Light _fire;

    // ‚îÄ‚îÄ cabin layout (local) ‚îÄ‚îÄ

    internal static readonly Vector3 CabinMin = new Vector3(-1.6f, 0.3f, -0.4f);
    internal static readonly Vector3 CabinMax = new Vector3(1.6f, 3f, 6.9f);
    internal static readonly Vector3 PilotMin = new Vector3(-1.8f, 0.3f, 3.9f);
    internal static readonly Vector3 PilotMax = new Vector3(0.25f, 3.6f, 7.4f);
    internal static readonly Vector3 PilotSeat = new Vector3(-0.68f, 0.95f, 5f);
    internal static readonly Vector3 CabinSpot = new Vector3(0f, 1.05f, 2.6f);
    internal static readonly Vector3 PanelPos = new Vector3(-0.12f, 1.36f, 5.42f);

    // ‚îÄ‚îÄ construction ‚îÄ‚îÄ

    internal Vector3 World(Vector3 local) => T != null ? T.TransformPoint(local) : local;

    const float RotorRadius = 7.6f;
    const float CrashSpeed = 13f;                         // m/s into a surface that ends it
    const float MaxTilt = 22f;                            // degrees at full cyclic

    internal static Heli Create(Kind kind, byte owner, byte id, Vector3 pos, float yaw)
    {
        HeliAsset.EnsureLoaded();

        var h = new Heli { Type = kind, Owner = owner, Id = id, Authority = owner, Yaw = yaw };
        h.Root = new GameObject($"Heli_{kind}_{owner}_{id}");
        h.T = h.Root.transform;
        h.Pos = h.PrevPos = h._holdPos = pos;
        h.Rot = h.PrevRot = Quaternion.Euler(0, yaw, 0);
        h.T.SetPositionAndRotation(h.Pos, h.Rot);

        var parts = HeliAsset.Parts;

        // The rigidbody is always there: it carries remote presence, and lets the checks below tell
        // the craft's own colliders apart from the world.
        h._rb = h.Root.AddComponent<Rigidbody>();
        // Kinematic, so the craft is moved only by Apply and is never pushed by physics.
        h._rb.isKinematic = true;
        h._rb.useGravity = false;
        h._rb.interpolation = RigidbodyInterpolation.None;

        h._stickRest = parts.TryGetValue("Stick", out var stick) ? stick.Origin : new Vector3(-0.68f, 0.84f, 5.57f);
        h._hub = parts.TryGetValue("MainRotor", out var mr) ? mr.Origin : new Vector3(-0.13f, 3.61f, 1.58f);

        // Each piece is isolated: one missing part still gives you a working, if plain, helicopter.
        Part("model", () =>
        {
            Mesh(h.T, parts["Body"], shadows: true);
        });
        Part("rotors", () =>
        {
            h._mainRotor = Pivot(h.T, parts["MainRotor"], out h._mainAxis);
            h._tailRotor = Pivot(h.T, parts["TailRotor"], out h._tailAxis);
            h._stick = Pivot(h.T, parts["Stick"], out _);
        });
        Transform cols = null;
        Part("floors", () =>
        {
            cols = new GameObject("Colliders").transform;
            cols.SetParent(h.T, false);
            Box(cols, new Vector3(0, 0.85f, 2.85f), new Vector3(2.7f, 0.24f, 4.4f));   // main floor
            Box(cols, new Vector3(0, 0.76f, 5.80f), new Vector3(2.2f, 0.24f, 1.6f));   // throat
            Box(cols, new Vector3(-1.75f, 0.45f, 2.6f), new Vector3(0.6f, 0.1f, 1.8f));        // skid
            Box(cols, new Vector3(1.75f, 0.45f, 2.6f), new Vector3(0.6f, 0.1f, 1.8f));
        });

        // The hull: a solid body the world can strike.
        Part("hull collision", () =>
        {
            var hull = new GameObject("Hull");
            hull.transform.SetParent(h.T, false);
            // Uses the dedicated collision mesh when there is one, otherwise the visual body.
            hull.AddComponent<MeshCollider>().sharedMesh = HeliAsset.BodyCollision ?? parts["Body"].Mesh;
        });
        Part("sound", () =>
        {
            h._audio = h.Root.AddComponent<AudioSource>();
            h._audio.clip = HeliAudio.Rotor();
            h._audio.loop = true;
            h._audio.spatialBlend = 1f;
            h._audio.rolloffMode = AudioRolloffMode.Logarithmic;
            h._audio.minDistance = 12f;
            h._audio.maxDistance = 600f;
            h._audio.dopplerLevel = 0f;
            // Starts silent; Frame raises the volume with rotor speed.
            h._audio.volume = 0f;
            h._audio.Play();
        });
        Part("ropes", () => h.Ropes = new HeliRopes(h));
        Part("cockpit buttons", () => h.Panel = new HeliPanel(h));
        Part("night lights", () => Selvetor.NavLights.Attach(h.T, parts["Body"].Mesh, parts["Body"].Origin, 0.14f));
        return h;
    }

    static void Part(string what, System.Action build)
    {
        try { build(); }
        catch (System.Exception e)
        {
            HeliMod.Log.Warning($"Helicopter {what} failed: {e}");
            Selvetor.Diagnostics.Report("Helicopter", $"The {what} couldn't be built ({e.GetType().Name}: {e.Message}). The rest still works.");
        }
    }

    static GameObject Mesh(Transform parent, HeliAsset.Part p, bool shadows)
    {
        var go = new GameObject("Heli_" + p.Name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = p.Origin;                 // origin lives in the node, not the data
        go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = p.Materials;
        r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

    static Transform Pivot(Transform parent, HeliAsset.Part p, out Vector3 axis)
    {
        var pivot = new GameObject("Pivot_" + p.Name).transform;
        pivot.SetParent(parent, false);
        pivot.localPosition = p.Origin;
        var go = Mesh(pivot, p, false);
        // The pivot holds the part's origin, so the mesh sits at zero under it and turns about the
        // hub.
        go.transform.localPosition = Vector3.zero;             // the mesh is authored about its hub
        axis = p.Axis;
        return pivot;
    }

    static void Box(Transform parent, Vector3 center, Vector3 size)
    {
        var go = new GameObject("Floor");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    internal Rigidbody Body => _rb;
    /// <summary>
    /// Every collider under the root shares this rigidbody, which is how the craft's own parts are
    /// told apart from the world.
    /// </summary>
    internal bool IsPart(Collider c) => c != null && _rb != null && c.attachedRigidbody == _rb;

    // ‚îÄ‚îÄ simulation ‚îÄ‚îÄ

    /// <summary>Advance one step. <paramref name="localPilot"/> = a local hand is on the stick.</summary>
    internal void Step(float dt, bool localPilot, Vector2 cyclic, float collective, float pedals)
    {
        PrevPos = Pos;
        PrevRot = Rot;

        if (Type == Kind.Replay)
        {
            Pos = ReplayPos;
            Rot = ReplayRot;
            Apply();
            return;
        }

        if (!IsAuthority)
        {
            // Dead reckoning between packets, pulled gently toward the last one so nothing snaps.
            if (_hasNet)
            {
                // Velocity carries the target forward between packets; the blend toward it has a
                // rate of 12 per second and is capped at 1 so a long frame cannot overshoot.
                _netPos += _netVel * dt;
                Pos = Vector3.Lerp(Pos, _netPos, Mathf.Min(1f, 12f * dt));
                Rot = Quaternion.Slerp(Rot, _netRot, Mathf.Min(1f, 12f * dt));
            }
            Apply();
            return;
        }

        // The stick only counts while a local hand holds it; otherwise it recentres and the
        // lever and pedals drop to neutral.
        if (localPilot && !Crashing) Cyclic = cyclic;
        else if (!Crashing) { Cyclic = Vector2.MoveTowards(Cyclic, Vector2.zero, 3f * dt); collective = 0f; pedals = 0f; }
        // The rotor takes 6 s to spin up from rest and 9 s to spin down.
        Rpm = Mathf.MoveTowards(Rpm, EngineOn && !Crashing ? 1f : 0f, dt / (EngineOn && !Crashing ? 6f : 9f));

        // Lift ramps from 0 at 85% rotor speed to 1 at full speed. Example: Rpm 0.925 gives lift
        // 0.5.
        float lift = Crashing ? 0f : Mathf.Clamp01((Rpm - 0.85f) / 0.15f);    // no lift until the rotor's up to speed
        float gravity = 9.81f;

        if (Crashing)
        {
            CrashStep(dt);
        }
        else
        {
            // This reads the raw stick input, not the recentring Cyclic, so letting go takes
            // effect at once.
            bool flying = cyclic.sqrMagnitude > 0.01f || Mathf.Abs(collective) > 0.1f || Mathf.Abs(pedals) > 0.1f;
            if (Hover && flying) _holdPos = Pos;                // releasing the sticks re-centres the hold

            // Attitude. The real machine banks and pitches when you push; with Hover on we also hold
            // position, which needs a little steering INTO the drift.
            Vector3 fwd = Quaternion.Euler(0, Yaw, 0) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0, Yaw, 0) * Vector3.right;
            Vector3 hvel = new Vector3(Vel.x, 0, Vel.z);

            float wantPitch, wantRoll;
            if (Hover && !flying)
            {
                // The hold asks for a speed toward the hold point of half the distance, capped at
                // 6 m/s, and steers by how far the actual speed misses it. Example: 4 m east of
                // the hold while still gives a wanted speed of 2 m/s west.
                Vector3 err = Vector3.ClampMagnitude(new Vector3(_holdPos.x - Pos.x, 0, _holdPos.z - Pos.z) * 0.5f, 6f) - hvel;
                wantPitch = Mathf.Clamp(Vector3.Dot(err, fwd) * 4f, -12f, 12f);
                wantRoll = Mathf.Clamp(-Vector3.Dot(err, right) * 4f, -12f, 12f);
            }
            else
            {
                wantPitch = Cyclic.y * MaxTilt;                 // forward stick tips the nose down
                wantRoll = -Cyclic.x * MaxTilt;
            }
            if (Landed) { wantPitch = 0; wantRoll = 0; }        // resting on the ground: lifting the stick shouldn't raise a skid
            Pitch = Mathf.MoveTowards(Pitch, wantPitch, 45f * dt);
            Roll = Mathf.MoveTowards(Roll, wantRoll, 45f * dt);
            YawRate = Mathf.MoveTowards(YawRate, pedals * 55f * lift, 120f * dt);
            Yaw += YawRate * dt;

            // Translation is rotor thrust as seen from the airframe.
            Vector3 thrust = lift * gravity * (Mathf.Tan(Pitch * Mathf.Deg2Rad) * fwd
                                             + Mathf.Tan(-Roll * Mathf.Deg2Rad) * right);
            hvel += thrust * dt;
            hvel -= hvel * (0.06f * dt);                                // aerodynamic drag: gentle, still moving

            float vtarget;
            if (Hover && !flying)
            {
                // Height error is turned into a climb rate at 1.5 m/s per metre, capped at ±3 m/s.
                vtarget = Mathf.Clamp((_holdPos.y - Pos.y) * 1.5f, -3f, 3f);
            }
            else
            {
                vtarget = collective * 9f;                  // lever: up to 9 m/s up or down
            }
            float vrate = Vel.y;
            if (lift > 0.01f)
            {
                // At partial lift the wanted climb rate blends toward a 4.9 m/s sink, so a rotor
                // still spinning up settles slowly instead of dropping freely.
                float thrustUseful = Mathf.Lerp(-gravity * 0.5f, vtarget, lift);
                vrate = Mathf.MoveTowards(vrate, thrustUseful, 12f * dt);
            }
            else vrate -= gravity * dt;

            Vel = new Vector3(hvel.x, vrate, hvel.z);
        }

        // Euler order (pitch, yaw, roll) matches the sign conventions above: positive pitch tips
        // the nose down.
        Rot = Quaternion.Euler(Pitch, Yaw, Roll);
        Move(dt);

        // Touching a still-spinning rotor IS a crash; spinning down first is how you get away clean.
        if (!Crashing && Time.time >= _nextRotorCheck)
        {
            // The rotor overlap test runs at most about every 0.15 s to limit physics queries.
            _nextRotorCheck = Time.time + 0.15f;
            if (Rpm > 0.4f && RotorStrike()) StartCrash();
        }

        Apply();
    }

    // ‚îÄ‚îÄ movement through the world ‚îÄ‚îÄ

    static Il2CppStructArray<RaycastHit> _hits;
    static Il2CppReferenceArray<Collider> _overlap;

    void Move(float dt)
    {
        Vector3 move = Vel * dt;
        if (_hits == null) _hits = new Il2CppStructArray<RaycastHit>(24);

        // Walls first. The airframe and rotor disc are swept as one box across the whole step,
        // so the FIRST thing the heli meets is what stops it.
        Vector3 horiz = new Vector3(move.x, 0, move.z);
        if (horiz.sqrMagnitude > 1e-6f)
        {
            // The box spans the rotor radius fore and aft around a point above the cabin, so a
            // wall ahead of the disc stops the craft before the blades reach it. Layer mask ~4
            // leaves out layer 2, Unity's Ignore Raycast layer.
            int n = UnityEngine.Physics.BoxCastNonAlloc(Pos + Rot * new Vector3(0, 1.9f, -0.2f),
                                                        new Vector3(1.2f, 0.8f, RotorRadius),
                                                        horiz.normalized, _hits, Rot, horiz.magnitude + 0.05f,
                                                        ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                // Zero-distance hits are shapes already overlapping at the start of the sweep;
                // skipping them keeps a craft that is touching a wall from being pinned to it.
                if (Ignore(h.collider) || h.distance <= 0f) continue;
                // The crash test uses full speed, vertical included, so a fast dive along a wall
                // still counts.
                if (Vel.magnitude > CrashSpeed) StartCrash();

                Vector3 n2 = new Vector3(h.normal.x, 0, h.normal.z).normalized;
                // Only the part of the move heading into the wall is removed, so the craft slides
                // along it. Example: move (2,0,0) against normal (-1,0,0) gives dot -2, and the
                // move becomes zero; a move away from the wall is left alone by the Min.
                move -= n2 * Mathf.Min(0f, Vector3.Dot(move, n2));
                Vel -= n2 * Mathf.Min(0f, Vector3.Dot(Vel, n2));
                // Only the first usable hit is resolved each step.
                break;
            }
        }

        Vector3 next = Pos + move;

        // The floor: the highest surface below that isn't part of the craft.
        float ground = GroundBelow(next + Vector3.up * 2.5f, 400f);
        Landed = false;
        if (next.y <= ground + 0.02f)
        {
            // Landing faster than about 10.4 m/s downward ends in a crash; a craft already
            // crashing that reaches the ground is finished instead.
            if (Vel.y < -10.400001f || Crashing)
            { if (Crashing) CrashDone = true; else StartCrash(); }
            next.y = ground;
            if (Vel.y < 0) Vel = new Vector3(Vel.x, 0, Vel.z);
            Landed = true;
            // Horizontal speed decays by exp(-5·dt) per step, about 8% at 60 Hz, so a landed craft
            // stops rather than sliding.
            Vel = new Vector3(Vel.x * Mathf.Exp(-5f * dt), Vel.y, Vel.z * Mathf.Exp(-5f * dt));   // settles, doesn't skate
        }

        Pos = next;
    }

    /// <summary>Highest surface below a point, or -10000 if there is none.</summary>
    float GroundBelow(Vector3 from, float max)
    {
        int n = UnityEngine.Physics.RaycastNonAlloc(from, Vector3.down, _hits, max, ~4, QueryTriggerInteraction.Ignore);
        float best = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            var h = _hits[i];
            if (Ignore(h.collider)) continue;
            // The ray may return hits in any order, so the highest one at or below the start point
            // is kept.
            if (h.point.y > best && h.point.y <= from.y) best = h.point.y;
        }
        return best == float.MinValue ? -10000f : best;
    }

    /// <summary>Anything substantial wide enough to meet the swept rotor disc. Non-convex meshes
    /// are tested by their bounds.</summary>
    bool RotorStrike()
    {
        if (_overlap == null) _overlap = new Il2CppReferenceArray<Collider>(32);
        Vector3 headW = World(_hub);
        int n = UnityEngine.Physics.OverlapBoxNonAlloc(headW, new Vector3(RotorRadius, 0.12f, RotorRadius),
                                                       _overlap, Rot, ~4, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = _overlap[i];
            if (Ignore(c)) continue;
            var mc = c.TryCast<MeshCollider>();
            // ClosestPoint only works on convex colliders, so a non-convex mesh falls back to its
            // axis-aligned bounds, which can report a strike a little early.
            Vector3 p = mc != null && !mc.convex ? c.bounds.ClosestPoint(headW) : c.ClosestPoint(headW);
            // The check is done in rotor space so only horizontal distance from the hub matters;
            // the box already limits the height to ±0.12 m.
            Vector3 d = T.InverseTransformPoint(p) - _hub;
            if (new Vector2(d.x, d.z).magnitude < RotorRadius) return true;
        }
        return false;
    }

    bool Ignore(Collider c)
    {
        if (c == null || IsPart(c)) return true;
        // Contact with a player rig is never counted as a hit.
        if (c.GetComponentInParent<RigManager>() != null) return true;     // that's the pilot, not a strike
        var rb = c.attachedRigidbody;
        // Only moving rigidbodies under 60 kg are ignored; kinematic or heavy bodies still count
        // as obstacles.
        return rb != null && !rb.isKinematic && rb.mass < 60f;   // loose junk doesn't wreck a helicopter
    }

    // ‚îÄ‚îÄ crash ‚îÄ‚îÄ

    internal void StartCrash()
    {
        // Returns early so repeat calls do not add more lights, trails or alarms.
        if (Crashing) return;                 // already tumbling: don't restart the fire or its sounds
        Crashing = true;
        EngineOn = false;
        Hover = false;
        _crashT = 0f;
        // The fire is built only once per craft; _fire marks that it already exists.
        if (Root != null && _fire == null)
        {
            _fire = Root.AddComponent<Light>();
            _fire.type = LightType.Point;
            _fire.color = new Color(1f, 0.5f, 0.15f);             // orange fire glow
            _fire.range = 25f;
            _fire.intensity = 4f;
            _fire.shadows = LightShadows.None;

            // Smoke: a trail rising from the hull.
            var smoke = new GameObject("Heli_Smoke");
            smoke.transform.SetParent(T, false);
            smoke.transform.localPosition = new Vector3(0, 3.4f, 0.5f);   // at the hull
            var trail = smoke.AddComponent<TrailRenderer>();
            trail.time = 3f;
            trail.startWidth = 1.5f;
            trail.endWidth = 5f;
            trail.minVertexDistance = 1.5f;
            var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
            trail.sharedMaterial = new Material(shader);
            trail.startColor = new Color(1f, 0.55f, 0.1f, 0.9f);         // orange fire in the trail
            trail.endColor = new Color(0.08f, 0.08f, 0.08f, 0f);         // fading to black smoke
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Alarm sound.
            var clip = Selvetor.Sounds.Get("alert.wav");
            if (clip != null)
            {
                var audio = Root.AddComponent<AudioSource>();
                audio.clip = clip;
                audio.loop = true;
                audio.spatialBlend = 1f;
                audio.minDistance = 15f;
                audio.maxDistance = 500f;
                audio.Play();
            }
        }
    }

    /// <summary>Spins, tips nose-low and falls to the world.</summary>
    void CrashStep(float dt)
    {
        _crashT += dt;
        YawRate = Mathf.MoveTowards(YawRate, 200f, 120f * dt);      // spins as it goes
        Yaw += YawRate * dt;
        Pitch = Mathf.MoveTowards(Pitch, 18f, 10f * dt);            // nose low
        Roll = Mathf.MoveTowards(Roll, -14f, 10f * dt);
        Vel += Vector3.down * (9.81f * dt);
        // Horizontal speed decays by about 30% per second while falling.
        Vel = new Vector3(Vel.x * (1f - 0.3f * dt), Vel.y, Vel.z * (1f - 0.3f * dt));
        // A crash that never meets the ground still ends after 12 s.
        if (_crashT > 12f) CrashDone = true;
        if (_fire != null) _fire.intensity = 3f + Mathf.PerlinNoise(_crashT * 8f, 0) * 4f;
    }

    // ‚îÄ‚îÄ per-frame display ‚îÄ‚îÄ

    internal void Frame(float dt, float volume)
    {
        if (Root == null) return;

        if (_mainRotor != null) _mainRotor.Rotate(_mainAxis, Rpm * 1500f * dt, Space.Self);
        // The tail rotor turns 4.5 times as fast as the main rotor.
        if (_tailRotor != null) _tailRotor.Rotate(_tailAxis, Rpm * 1500f * dt * 4.5f, Space.Self);
        if (_stick != null)
            _stick.localRotation = Quaternion.Euler(Cyclic.y * 16f, 0, -Cyclic.x * 16f);

        if (_audio != null)
        {
            // Volume reaches the full setting at two-thirds rotor speed.
            _audio.volume = Mathf.Lerp(0, volume, Mathf.Clamp01(Rpm * 1.5f));
            _audio.pitch = Mathf.Lerp(0.5f, 1f, Rpm);
        }
        // Rope and panel errors are swallowed so that one failing piece does not stop the rotor
        // and sound updates on later frames.
        try { Ropes?.Update(dt, RopesDown && !Crashing); } catch { }
        try { Panel?.Update(); } catch { }
    }

    /// <summary>Push the simulation state onto the hierarchy this frame.</summary>
    internal void Apply()
    {
        if (Root == null) return;
        // The rigidbody is moved together with the transform so the physics queries in later steps
        // see the craft's colliders at the new pose.
        if (_rb != null) { _rb.position = Pos; _rb.rotation = Rot; }
        T.SetPositionAndRotation(Pos, Rot);
    }

    // ‚îÄ‚îÄ remote ‚îÄ‚îÄ

    internal void OnNet(byte authority, Vector3 pos, Quaternion rot, Vector3 vel,
                        float rpm, bool engine, bool hover, bool ropes, bool crashing, float health,
                        Vector2 cyclic)
    {
        Authority = authority;
        _lastHeard = Time.time;
        _netPos = pos; _netRot = rot; _netVel = vel;
        if (!_hasNet)
        {
            // On the first packet the craft jumps straight to the sent pose. Later packets only
            // move the target.
            Pos = PrevPos = pos; Rot = PrevRot = rot; _hasNet = true;
            Apply();                                   // joining mid-air: don't ease in from the origin
        }
        Vel = vel;
        Rpm = rpm; EngineOn = engine; Hover = hover; RopesDown = ropes;
        Health = health; Cyclic = cyclic;

        var e = rot.eulerAngles;
        Yaw = e.y;
        // eulerAngles returns 0..360; pitch and roll are shifted into -180..180 to match the
        // signed values used by the simulation.
        Pitch = e.x > 180 ? e.x - 360 : e.x;
        Roll = e.z > 180 ? e.z - 360 : e.z;

        // The crash is started locally, so fire and alarm appear on every copy even though only
        // the authority simulates the fall.
        if (crashing && !Crashing) StartCrash();
        // Reset the hold point so that if authority passes here, hover holds the last known spot.
        _holdPos = pos;
    }

    internal float SinceHeard => Time.time - _lastHeard;

    internal void TakeAuthority()
    {
        Authority = HeliMod.LocalId;
        // The new authority holds its current position rather than a stale one.
        _holdPos = Pos;
    }

    // ‚îÄ‚îÄ queries ‚îÄ‚îÄ

    /// <summary>Is this world point inside the given box (local space)?</summary>
    internal bool Contains(Vector3 world, Vector3 min, Vector3 max)
    {
        if (T == null) return false;
        Vector3 l = T.InverseTransformPoint(world);
        return l.x > min.x && l.x < max.x && l.y > min.y && l.y < max.y && l.z > min.z && l.z < max.z;
    }

    internal bool WasInside(Vector3 world)
    {
        // Uses the pose before the current step, so callers can tell whether a point was inside
        // before the craft moved.
        Vector3 l = Quaternion.Inverse(PrevRot) * (world - PrevPos);
        return l.x > CabinMin.x && l.x < CabinMax.x && l.y > CabinMin.y && l.y < CabinMax.y && l.z > CabinMin.z && l.z < CabinMax.z;
    }

    internal Vector3 StickHandle => World(_stickRest + Vector3.up * 0.85f);
    internal Vector3 StickRest => _stickRest + Vector3.up * 0.85f;

    // ‚îÄ‚îÄ teardown ‚îÄ‚îÄ

    internal void Destroy()
    {
        Ropes?.Destroy();
        if (Root != null) UnityEngine.Object.Destroy(Root);
        // Clearing Root and T makes Frame and Apply return early and makes Contains report false
        // afterwards.
        Root = null; T = null;
    }
}
