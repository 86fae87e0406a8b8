using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Heli;

// A baton the player holds, used as a control column / collective / gun grip.
//
//   CYCLIC     — the baton pivots at the heli origin under a ball joint: the
//                grip follows the hand and the heli tilts and thrusts the way
//                you push it.
//   COLLECTIVE — a small lever: pull it toward you to climb.
//   GUN        — the baton is free to swing with the hand within a cone. It
//                recentres when released.
//
// HOW THE BATON STAYS PUT. The baton's rigidbody is moved by *physics*: a
// ConfigurableJoint holds its anchor at the heli's pivot, and each joint's axes
// and limits describe the ways it is allowed to turn. The joint's drive lets a
// released baton settle back to rest. Asking for rotation can't unseat the
// weapon, because the mounting point is never moved.
//
// THE BATON MUST ACT AS A WHOLE:
//   - the handle KEEPS its gameplay body — its grips are what a hand grabs, and
//     its rigidbody is what carries the joint;
//   - the visual is moved over to it too: it is parented under the baton's
//     body, so the assembly is rigid and follows the handle.
//
// Where a real baton can't be had, the fallback is the old reach-and-grip one.
internal class HeliHandle
{
    // The control baton's own barcode, so the grips are real, grabbable
    // MarrowGrips.
    private const string Barcode = "fa534c5a868247138f50c62e424c4144.Spawnable.Baton";

    // The joint ranges, in degrees.
    internal const float StickSwing = 20f;
    internal const float LeverSwing = 18f;
    internal const float GunYaw = 60f;
    internal const float GunPitch = 35f;

    internal enum Use { Cyclic, Collective, Gun }

    internal readonly Use Kind;
    internal readonly Vector3 Pivot;
    internal readonly Vector3 Grip;
    internal readonly Transform Visual;
    internal float Clock;
    internal int Rounds;
    internal bool WasTrigger;
    internal AudioSource Audio;

    private readonly Heli _heli;
    private readonly Quaternion _visualRest;
    private readonly Vector3 _rest;

    private GameObject _baton;
    private Rigidbody _rb;
    private ConfigurableJoint _joint;
    private bool _asked;
    private float _mass, _angularDrag;
    private bool _gravity;
    private RigidbodyInterpolation _interpolation;
    private static bool _warned;

    // The gameplay body the grips belong to.
    private MarrowEntity _entity;

    // Where the baton sits in the helicopter, so it can be put back if the game moves it
    // (see Check()).
    private Vector3 _restPos;

    // Catching it being taken away. Every 0.25s, cheap.
    private float _nextCheck;
    private int _losses;
    private const int MaxLosses = 6;
    private float _respawnAt = -1f;

    // Renderers hidden and collider pairs ignored while the baton is in use, so
    // both can be undone.
    private readonly List<Renderer> _hidden = new();
    private readonly List<(Collider, Collider)> _ignored = new();

    // Instance ids of the batons' entities.
    internal static readonly HashSet<int> Entities = new();

    internal HeliHandle(Heli heli, Use kind, Vector3 pivot, Vector3 grip, Transform visual)
    {
        _heli = heli;
        Kind = kind;
        Pivot = pivot;
        Grip = grip;
        Visual = visual;
        _visualRest = visual != null ? visual.localRotation : Quaternion.identity;
        // This is the unit direction from pivot to grip in the heli frame. For example, pivot
        // (0,0,0) and grip (0,0.4,0) give (0,1,0).
        _rest = (grip - pivot).normalized;
    }

    internal bool Ready => _baton != null && _rb != null && _joint != null;
    internal Rigidbody Body => _rb;

    // How far the grip has been taken from rest (the owner's frame).
    internal Quaternion Turn =>
        Ready ? Quaternion.Inverse(_heli.T.rotation) * _rb.rotation * Quaternion.Inverse(_restInHeli)
            : _manualTurn;
    private Quaternion _restInHeli = Quaternion.identity;
    internal void Spawn()
    {
        if (_asked)
            return;
        // _asked stays set after a failed request. Only a respawn scheduled by Check clears it and
        // asks again.
        _asked = true;
        try
        {
            BoneLib.HelperMethods.SpawnCrate(Barcode, _heli.World(Grip), _heli.T.rotation,
                                             Vector3.one, true, OnSpawned);
        }
        catch (Exception e)
        {
            Warn("couldn't spawn the grip: " + e.Message);
        }
    }

    private void OnSpawned(GameObject go)
    {
        if (go == null)
            return;
        try
        {
            // If the spawn arrives after the heli is gone, or after a baton is already in place,
            // the spawned object is dropped.
            if (_heli.Root == null || _baton != null)
            {
                Despawn(go);
                return;
            }

            // The grip is the game's own gameplay baton: it carries the
            // Interactable and the Grips.
            var body = go.GetComponentInChildren<Rigidbody>();
            var grips = go.GetComponentsInChildren<Grip>(true);
            if (body == null || grips == null || grips.Length == 0)
            {
                Warn("the baton has no grip");
                Despawn(go);
                return;
            }
            _baton = go;
            _rb = body;

            // Lay the long axis along the rest direction, with the main grip
            // where the hand holds the control, and the rest of the shaft
            // pointing back toward the pivot.
            var t = body.transform;
            var gripPoint  = t.InverseTransformPoint(GripCentre(grips[0]));
            var shaft      = LongAxis(go, t, out var middle);
            // The shaft is flipped so it runs from the main grip toward the middle of the
            // colliders. Laid along -_rest, it then points from the grip back to the pivot.
            if (Vector3.Dot(middle - gripPoint, shaft) < 0) shaft = -shaft;
            var towards = _heli.T.TransformDirection(-_rest);
            var rotation = Quaternion.FromToRotation(t.rotation * shaft, towards) * t.rotation;
            // This puts the main grip's centre exactly at the heli's Grip point, whatever offset
            // it has inside the body.
            var position = _heli.World(Grip) - rotation * gripPoint;

            t.SetPositionAndRotation(position, rotation);
            // The transform and the rigidbody are both set and the velocities cleared, so physics
            // does not carry on from the spawn pose.
            body.position = position;
            body.rotation = rotation;
            body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero;

            // The originals are kept so Abandon can put them back.
            _mass          = body.mass;
            _angularDrag   = body.angularDrag;
            _gravity       = body.useGravity;
            _interpolation = body.interpolation;
            body.mass = Kind == Use.Gun ? 4f : 1.5f;
            body.angularDrag = 2f;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            _restPos = _heli.T.InverseTransformPoint(position);   // where it is put back to

            // Hide the whole assembly's renderers.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled) { r.enabled = false; _hidden.Add(r); }

            // The baton's entity is kept so it is never culled while in use.
            _entity = go.GetComponentInChildren<MarrowEntity>(true)
                      ?? go.GetComponentInParent<MarrowEntity>();
            if (_entity != null)
            {
                Entities.Add(_entity.GetInstanceID());
                try { _entity.PreventDisableOnCull(true); } catch { }
            }

            // So a resting baton cannot foul the helicopter, and so nothing in
            // there pushes the handle off its joint.
            var mine = go.GetComponentsInChildren<Collider>(false);
            // Every heli collider, inactive ones included, is ignored against the baton's active
            // colliders.
            foreach (var c in _heli.Root.GetComponentsInChildren<Collider>(true))
                foreach (var m in mine)
                    Ignore(m, c);
            IgnoreBody(mine);

            // The joint holds the baton's anchor at the heli's pivot, on the
            // heli's own body.
            _joint = body.gameObject.AddComponent<ConfigurableJoint>();
            _joint.connectedBody = _heli.Body;
            _joint.autoConfigureConnectedAnchor = false;
            _joint.anchor = t.InverseTransformPoint(_heli.World(Pivot));
            // connectedAnchor is in the connected body's local space, so Pivot goes in unchanged
            // while the baton's own anchor is converted.
            _joint.connectedAnchor = Pivot;

            // Which way the control baton may turn: the cyclic stick tips about
            // two axes; the collective lever only rises and falls; the gun may
            // yaw about the helicopter's vertical and pitch with its nose.
            Vector3 lateral, depth;
            (lateral, depth) = Kind switch
            {
                Use.Cyclic     => (Vector3.right, Vector3.forward),
                Use.Collective => (Vector3.right, Vector3.up),
                _              => (Vector3.up,
                                   Vector3.Cross(Vector3.up, -_rest).normalized),
            };
            // Joint axes are given in the baton body's local space, so the heli-frame directions
            // are carried through world space first.
            _joint.axis          = t.InverseTransformDirection(_heli.T.TransformDirection(lateral));
            _joint.secondaryAxis = t.InverseTransformDirection(_heli.T.TransformDirection(depth));
            // Linear motion is locked, so only rotation about the anchor remains, and the angular
            // Z (twist) is locked further down.
            _joint.xMotion = _joint.yMotion = _joint.zMotion = ConfigurableJointMotion.Locked;
            float swing = Kind == Use.Cyclic ? StickSwing
                        : Kind == Use.Collective ? LeverSwing : GunYaw;
            _joint.angularXMotion = ConfigurableJointMotion.Limited;
            // X swings ±swing. The Y limit is symmetric and is ignored for the collective, whose Y
            // is locked.
            _joint.lowAngularXLimit = new SoftJointLimit { limit = -swing };
            _joint.highAngularXLimit = new SoftJointLimit { limit = swing };
            _joint.angularYMotion = Kind == Use.Collective ? ConfigurableJointMotion.Locked
                                                           : ConfigurableJointMotion.Limited;
            _joint.angularYLimit = new SoftJointLimit
            { limit = Kind == Use.Gun ? GunPitch : StickSwing };
            _joint.angularZMotion = ConfigurableJointMotion.Locked;

            _joint.rotationDriveMode = RotationDriveMode.Slerp;

            // Projection pulls the baton back inside its limits if it is
            // pushed past them.
            _joint.projectionMode = JointProjectionMode.PositionAndRotation;
            // Projection starts beyond 0.05 of drift or 5° past a limit.
            _joint.projectionDistance = 0.05f;
            _joint.projectionAngle = 5f;
            // The rest is captured after placement, so Turn is identity while the baton sits where
            // it was laid.
            _restInHeli = Quaternion.Inverse(_heli.T.rotation) * body.rotation;

            // Parent the visual under the baton's body, so the whole assembly
            // moves as one.
            if (Visual != null)
            {
                Visual.localRotation = _visualRest;
                _visualHome = Visual.localPosition;
                // The world pose is kept, and the visual is reset to its rest rotation first, so
                // it rides the baton from rest.
                Visual.SetParent(t, true);
                _visualOn = true;
            }

            // Running a frame at once writes the joint drive straight away.
            Frame();
            HeliMod.Log.Msg($"{Kind} grip ready ({grips.Length} grip(s) on the baton)");
        }
        catch (Exception e)
        {
            Warn("setting up the grip failed: " + e.Message);
            // Destroy undoes whatever part of the setup had been done.
            Destroy();
        }
    }

    // Where a grip is, for orienting the handle. Its collider's centre is its
    // middle, so the point put at the grip position is where the player
    // actually reaches for it.
    private static Vector3 GripCentre(Grip grip)
    {
        var c = grip.GetComponent<Collider>();
        return c ? c.bounds.center : grip.transform.position;
    }

    // The handle's longest collider axis: the direction its shaft runs along,
    // and the middle of all its colliders, in the body's own frame.
    private static Vector3 LongAxis(GameObject go, Transform t, out Vector3 middle)
    {
        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = -min;
        foreach (var c in go.GetComponentsInChildren<Collider>(false))
        {
            if (c == null) continue;
            var b = c.bounds;
            // The 8 corners come from the bits of i. For example, i = 5 gives (max.x, min.y,
            // max.z).
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                         (i & 2) == 0 ? b.min.y : b.max.y,
                                         (i & 4) == 0 ? b.min.z : b.max.z);
                // World bounds are boxed again in the body's frame, so a rotated collider gives a
                // looser box.
                var local = t.InverseTransformPoint(corner);
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
        }
        // min only stays above max when no collider was counted.
        if (min.x > max.x) { middle = Vector3.zero; return Vector3.up; }  // no colliders at all
        middle = (min + max) * 0.5f;
        var size = max - min;
        // On a tie, x wins over y, and y wins over z.
        if (size.x >= size.y && size.x >= size.z) return Vector3.right;
        return size.y >= size.z ? Vector3.up : Vector3.forward;
    }

    private void Ignore(Collider a, Collider b)
    {
        if ((a == null) || (b == null) || (a == b)) return;
        Physics.IgnoreCollision(a, b, true);
        // Each pair is recorded so Abandon can re-enable it.
        _ignored.Add((a, b));
    }

    // The hand's own colliders are skipped — only the rest of the player's body
    // is ignored, so the player's hand stays able to press a lever aside.
    private void IgnoreBody(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Collider> mine)
    {
        var rig = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig : null;
        if (rig == null) return;
        var left  = rig.leftHand  != null ? rig.leftHand.transform  : null;
        var right = rig.rightHand != null ? rig.rightHand.transform : null;
        foreach (var c in rig.GetComponentsInChildren<Collider>(false))
        {
            if (c == null) continue;
            if ((left  != null) && c.transform.IsChildOf(left))  continue;
            if ((right != null) && c.transform.IsChildOf(right)) continue;
            foreach (var m in mine)
                Ignore(m, c);
        }
    }

    // True while the player's hand is on the baton.
    internal bool HeldBy(Il2CppSLZ.Marrow.Hand hand)
    {
        if (_baton == null || hand == null)
            return false;
        var go = hand.m_CurrentAttachedGO;
        return go != null && go.transform.IsChildOf(_baton.transform);
    }

    // The hand holding it, if any: on the baton when there is one, otherwise
    // the hand using the reach-and-grip fallback.
    internal Il2CppSLZ.Marrow.Hand Holder()
    {
        if (!Ready)
            return _reacher;
        return HeldBy(BoneLib.Player.RightHand) ? BoneLib.Player.RightHand
             : HeldBy(BoneLib.Player.LeftHand)  ? BoneLib.Player.LeftHand : null;
    }

    internal void Frame()
    {
        if (!Ready)
        {
            // -1 means no respawn is pending.
            if (_respawnAt > 0 && Time.time >= _respawnAt)
            {
                _respawnAt = -1;
                _asked = false;
                Spawn();
            }
            Reach();      // fallback: carry the grip on the hand directly

            if (Visual != null && Kind == Use.Gun)
                Visual.localRotation = _manualTurn * _visualRest;
            return;
        }

        // Watch for the game taking it away: turning it kinematic, deactivating
        // it, the joint being removed. When that happens everything is undone
        // and a new baton is spawned a little later.
        if (Time.time >= _nextCheck)
        {
            // The check runs every 0.25 seconds rather than every frame.
            _nextCheck = Time.time + 0.25f;
            if (!Check())
                return;
        }

        // How stiffly the joint holds the baton, held or let go.
        bool held = Holder() != null;
        switch (Kind)
        {
            case Use.Cyclic: Spring(held ? 4f : 30f, held ? 0.5f : 3f); break;
            case Use.Collective: Spring(held ? 0f : 5f, held ? 1.5f : 2f); break;   // holds before it yields
            default: Spring(0f, 1.2f); break;
        }

        // A visual that is not riding the baton follows its turn.
        if (Visual != null && !_visualOn)
            Visual.localRotation = Turn * _visualRest;
    }

    private bool _visualOn;
    private Vector3 _visualHome;
    private float _spring = -1f, _damper = -1f;

    private void DetachVisual()
    {
        if (!_visualOn)
            return;
        _visualOn = false;
        if (Visual == null || _heli.T == null)
            return;
        // Back in the owner's hierarchy so it stays put when the baton is
        // taken apart.
        Visual.SetParent(_heli.T, false);
        Visual.localPosition = _visualHome;
        Visual.localRotation = _visualRest;
    }

    // The drive only needs writing when it changes.
    private void Spring(float spring, float damper)
    {
        // The sentinel of -1 makes the first call always write. The values are fixed literals, so
        // exact comparison is enough.
        if (spring == _spring && damper == _damper)
            return;
        _spring = spring;
        _damper = damper;
        _joint.slerpDrive = new JointDrive { positionSpring = spring, positionDamper = damper,
                                             maximumForce = 1e6f };
    }

    // Put the grip back if the game took it away. Returns false if the handle is being
    // spawned again (so Frame stops driving it this frame).
    private bool Check()
    {
        bool lost = _baton == null || _rb == null;
        if (lost || !_baton.activeInHierarchy || _joint == null || _rb.isKinematic)
        {
            HeliMod.Log.Msg($"{Kind} grip was taken away: putting in a new one");
            // A kinematic baton keeps its entry and is not restored.
            bool importanceCleared = !lost && _rb.isKinematic;
            if (!importanceCleared && _entity != null) Entities.Remove(_entity.GetInstanceID());
            Abandon(/* restore the rest: */ !lost && !importanceCleared);
            // Each loss schedules a respawn one second on. From the seventh loss none is
            // scheduled, and Frame keeps using the fallback.
            if (++_losses <= MaxLosses) _respawnAt = Time.time + 1f;
            return false;
        }
        // New meshes (LOD switches, etc.) default back to enabled.
        foreach (var r in _baton.GetComponentsInChildren<Renderer>(true))
            if (r != null && r.enabled)
                if (Visual == null || !r.transform.IsChildOf(Visual)) { r.enabled = false; _hidden.Add(r); }
        // Keep the handle free in the air.
        if (_rb.useGravity) _rb.useGravity = false;

        // Putting the whole thing back when it has been pulled away from the
        // pivot: a hand pulling it too far is made to let go first.
        float move = (_rb.transform.TransformPoint(_joint.anchor) - _heli.World(Pivot)).magnitude;
        var hand = Holder();
        if (move > 0.6f && hand != null)
        {
            Release(hand);
            hand = null;
        }
        if (move > 0.15f && hand == null)
            Snap();
        return true;
    }

    private void Snap()
    {
        Vector3 p = _heli.T.TransformPoint(_restPos);
        Quaternion q = _heli.T.rotation * _restInHeli;
        _rb.transform.SetPositionAndRotation(p, q);
        _rb.position = p;
        _rb.rotation = q;
        _rb.velocity = Vector3.zero;
        _rb.angularVelocity = Vector3.zero;
    }

    // Make the hand let go of whichever grip it is holding.
    private static void Release(Il2CppSLZ.Marrow.Hand hand)
    {
        try
        { hand.AttachedReceiver?.TryCast<Il2CppSLZ.Marrow.Grip>()?.ForceDetach(hand); }
        catch { }
    }

    private static void Despawn(GameObject go)
    {
        try
        {
            var pool = go.GetComponentInParent<Poolee>();
            // A pooled object goes back to its pool, and anything else is destroyed.
            if (pool != null) { pool.Despawn(); return; }
        }
        catch { }
        try { UnityEngine.Object.Destroy(go); } catch { }
    }

    private static void Warn(string what)
    {
        // _warned is static, so only one warning is ever shown across all handles.
        if (_warned)
            return;
        _warned = true;
        HeliMod.Log.Warning("Helicopter controls: " + what + " (using reach-and-grip instead)");
    }

    // ---------------- Fallback: reach-and-grip ----------------

    // Only the gun has a fallback: a free hand that squeezes near the grip
    // takes it, and lets go once the squeeze is light. A hand that already
    // holds something is never used. Everything is read in the heli's own
    // frame, because the frame is moving under both.
    private Il2CppSLZ.Marrow.Hand _reacher;

    // The fallback's turn, kept between frames.
    private Quaternion _manualTurn = Quaternion.identity;

    private void Reach()
    {
        if (Kind != Use.Gun)
            return;

        // The grip is taken at a squeeze of 0.6 and kept until it falls below 0.35, so a squeeze
        // that wavers around one value does not flicker the hold.
        if (_reacher != null && Squeeze(_reacher) < 0.35f)
            _reacher = null;

        if (_reacher == null)
            foreach (var hand in new[] { BoneLib.Player.RightHand, BoneLib.Player.LeftHand })
            {
                if (hand == null) continue;
                if (hand.m_CurrentAttachedGO != null) continue;   // never steal a held thing
                if (Squeeze(hand) < 0.6f) continue;
                // From wherever the grip is now.
                if ((Palm(hand) - _heli.World(Pivot + _manualTurn * (Grip - Pivot))).sqrMagnitude > 0.18f * 0.18f) continue;
                _reacher = hand;
                break;
            }
        if (_reacher == null)
            return;

        // Pivot minus palm points from the grip through the pivot, so at rest this is -_rest, the
        // same direction Aim fires along.
        var to = _heli.T.InverseTransformDirection(_heli.World(Pivot) - Palm(_reacher)).normalized;
        // Yaw is the horizontal angle away from -_rest about the heli's up, clamped to ±GunYaw.
        // A palm straight above or below the pivot gives no horizontal part, and
        // the angle comes out 0.
        float yaw = Mathf.Clamp(Vector3.SignedAngle(-_rest, new Vector3(to.x, 0, to.z), Vector3.up), -GunYaw, GunYaw);
        // Pitch comes from the height of the unit direction, clamped to ±GunPitch. For
        // example, to.y = 0.5 gives 30°.
        float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(to.y, -1f, 1f)) * Mathf.Rad2Deg, -GunPitch, GunPitch);
        var direction = Quaternion.AngleAxis(yaw, Vector3.up) * -_rest;
        // The pitch is applied about the horizontal axis across the yawed direction, and the turn
        // then maps the rest direction onto the result.
        _manualTurn = Quaternion.FromToRotation(-_rest, Quaternion.AngleAxis(-pitch,
                          Vector3.Cross(Vector3.up, direction)) * direction);
    }

    /// <summary>
    /// Any hand that is not the right hand reads the left grip axis.
    /// </summary>
    private static float Squeeze(Il2CppSLZ.Marrow.Hand hand) =>
        hand == BoneLib.Player.RightHand ? AC130.Controls.Right.GripAxis : AC130.Controls.Left.GripAxis;

    // Where the hand's palm is, falling back to the hand itself.
    private static Vector3 Palm(Il2CppSLZ.Marrow.Hand hand) =>
        hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;

    // ---------------- What the grips ask for ----------------

    // The cyclic grip, as the pilot: the stick's tilt about each axis, from -1
    // to 1.
    internal Vector2 Cyclic()
    {
        var n = Turn * _rest;
        // These are tilt angles in degrees relative to rest. With full = 17°, a tilt of 8.5° reads
        // 0.5, and anything past 17° reads ±1.
        var sideTilt = (Mathf.Atan2(n.x, n.y) - Mathf.Atan2(_rest.x, _rest.y)) * Mathf.Rad2Deg;
        var foreTilt = (Mathf.Atan2(n.z, n.y) - Mathf.Atan2(_rest.z, _rest.y)) * Mathf.Rad2Deg;
        float full = StickSwing - 3f;     // just inside the joints' own limits
        return new Vector2(Mathf.Clamp(sideTilt / full, -1f, 1f), Mathf.Clamp(foreTilt / full, -1f, 1f));
    }

    internal float Collective()
    {
        var n = Turn * _rest;
        // A 15.3° lift reads as full scale. For example, 7.65° gives 0.5.
        return Mathf.Clamp((Mathf.Atan2(n.y, n.z) - Mathf.Atan2(_rest.y, _rest.z)) * Mathf.Rad2Deg / 15.3f, -1f, 1f);
    }

    // The gun grip: which way the heli's guns are pointed and where the shot goes.
    internal Vector3 Aim(float barrel, out Vector3 muzzle)
    {
        // Aim runs from the grip through the pivot, turned by the grip, and the muzzle is placed
        // barrel along it from the pivot.
        var dir = _heli.T.TransformDirection(Turn * -_rest);
        muzzle = _heli.World(Pivot) + dir * barrel;
        return dir;
    }

    // A push at a point on the baton.
    internal void Kick(Vector3 impulse, Vector3 at)
    {
        if (Ready)
            _rb.AddForceAtPosition(impulse, at, ForceMode.Impulse);
    }

    // ---------------- Teardown ----------------

    internal void Destroy()
    {
        _respawnAt = -1;
        var go = _baton;
        // With no baton there is nothing to release or despawn, so only the state is cleared.
        if (go == null) { Forget(); return; }
        // A held baton is let go before it is despawned.
        foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
        {
            try
            {
                var held = hand != null ? hand.m_CurrentAttachedGO : null;
                if (held != null && held.transform.IsChildOf(go.transform))
                    Release(hand);
            }
            catch { }
        }
        if (_entity != null) Entities.Remove(_entity.GetInstanceID());
        Abandon(/* restore the rest: */ true);
        Despawn(go);
    }

    // Undo everything that points at a soon-to-be-removed baton. Hidden
    // renderers and the body's settings are put back only when restore is set.
    private void Abandon(bool restore)
    {
        // The visual, the joint and the ignores are reverted whatever the reason.
        try
        {
            DetachVisual();
            if (_joint != null) UnityEngine.Object.Destroy(_joint);
            foreach (var (a, b) in _ignored)
                if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
            if (restore)
            {
                foreach (var r in _hidden)
                    if (r != null) r.enabled = true;
                if (_rb != null)
                {
                    _rb.mass = _mass; _rb.angularDrag = _angularDrag;
                    _rb.useGravity = _gravity; _rb.interpolation = _interpolation;
                }
            }
        }
        catch { }
        Forget();
    }

    private void Forget()
    {
        _hidden.Clear(); _ignored.Clear();
        _baton = null; _joint = null; _rb = null; _entity = null; _reacher = null;
        // This forces the next Spring call to write the drive.
        _spring = _damper = -1f;
    }
}
