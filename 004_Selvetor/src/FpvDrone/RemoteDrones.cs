/*
 * Keeps a table of other players' drones keyed by owner and id, building each drone's object,
 * model and audio when its state first arrives or when its type or size changes. OnState only
 * records the latest reported pose, throttle and motor flag. Update, called each frame, eases each
 * object toward that pose, spins propellers, drives sound and drops drones whose object is gone or
 * that went unheard for over three seconds. The hitscan queries return the nearest drone a ray
 * passes close enough to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FpvDrone;

// Other players' drones in Fusion sessions, shown at their last reported state with
// spinning propellers and motor sound. A drone not heard from for three seconds is removed.
internal static class RemoteDrones
{
    private class Remote
    {
        public GameObject Go;
        public DroneModel Model;
        public AudioSource Audio;
        public DroneType Type;
        public float Size;
        public byte Owner, Id;
        public Vector3 Pos;
        public Quaternion Rot;
        public float Throttle;
        public bool Motors;
        public float LastSeen;
    }

    private static readonly Dictionary<int, Remote> _drones = new();
    private static readonly List<int> _toRemove = new();
    /// <summary>
    /// Owner fills the high byte and id the low byte, so each pair gets its own key; owner 2 with
    /// id 5 gives 517.
    /// </summary>
    private static int Key(byte owner, byte id) => (owner << 8) | id;

    internal static void OnState(byte owner, byte id, DroneType type, float size, bool motors,
        Vector3 pos, Quaternion rot, float throttle)
    {
        var key = Key(owner, id);
        // A destroyed object or a changed type or size forces a rebuild, since the model and the
        // hit radius both depend on type and size.
        if (!_drones.TryGetValue(key, out var r) || r.Go == null || r.Type != type || !Mathf.Approximately(r.Size, size))
        {
            // Destroys any old object under this key before the new entry replaces it.
            Remove(key);
            r = new();
            r.Type = type;
            r.Size = size;
            r.Owner = owner;
            r.Id = id;
            r.Go = new GameObject("FPV_RemoteDrone_" + owner + "_" + id);
            // Starting at the reported pose keeps Update's easing from sliding the drone in from
            // the world origin.
            r.Go.transform.SetPositionAndRotation(pos, rot);
            r.Model = DroneModel.Build(type, r.Go.transform, size);
            r.Audio = DroneAudio.Attach(r.Go, type == DroneType.Missile);
            _drones[key] = r;
        }
        r.Pos = pos;
        r.Rot = rot;
        r.Throttle = throttle;
        r.Motors = motors;
        // Update's three-second timeout is measured from this stamp.
        r.LastSeen = Time.time;
    }

    internal static void OnExplode(byte owner, byte id, DroneType type, WarBlast blast, Vector3 pos)
    {
        Remove(Key(owner, id));
        Explosions.Spawn(type, blast, pos);
    }

    internal static void OnRemoved(byte owner, byte id) => Remove(Key(owner, id));

    internal static void GetPositions(List<Vector3> into)
    {
        foreach (var r in _drones.Values)
            if (r.Go != null) into.Add(r.Go.transform.position);
    }

    // Hitscan against every other player's drone; gives the nearest hit.
    internal static bool TryHitWithin(Vector3 origin, Vector3 dir, float maxDistance, float radius,
        out byte owner, out byte id, out float distance)
    {
        owner = id = 0;
        // Starting at maxDistance means only nearer hits count, and each later drone must beat the
        // nearest found so far.
        distance = maxDistance;
        var hit = false;
        foreach (var r in _drones.Values)
        {
            if (r.Go == null) continue;
            // The caller's radius widens the hit sphere only where it is larger than the drone's
            // own hit radius.
            var rr = Mathf.Max(radius, Shooting.HitRadius(r.Type, r.Size));
            if (Shooting.RayHitsSphere(origin, dir, r.Go.transform.position, rr, out var d) && d < distance)
            {
                distance = d;
                owner = r.Owner;
                id = r.Id;
                hit = true;
            }
        }
        return hit;
    }

    internal static bool TryHit(Vector3 origin, Vector3 dir, float maxDistance,
        out byte owner, out byte id, out float distance)
    {
        owner = id = 0;
        distance = maxDistance;
        var hit = false;
        foreach (var r in _drones.Values)
        {
            if (r.Go == null) continue;
            if (Shooting.RayHitsSphere(origin, dir, r.Go.transform.position, Shooting.HitRadius(r.Type, r.Size), out var d) && d < distance)
            {
                distance = d;
                owner = r.Owner;
                id = r.Id;
                hit = true;
            }
        }
        return hit;
    }

    internal static void Update(float dt, float volume)
    {
        if (_drones.Count == 0) return;
        _toRemove.Clear();
        foreach (var kv in _drones)
        {
            var r = kv.Value;
            if (r.Go == null || Time.time - r.LastSeen > 3f) { _toRemove.Add(kv.Key); continue; }

            var t = r.Go.transform;
            // This makes the easing independent of frame rate: at dt = 1/60 s, k ≈ 0.26, so about
            // a quarter of the remaining gap closes each frame.
            var k = 1f - Mathf.Exp(-18f * dt);                 // eases toward the last reported state
            t.SetPositionAndRotation(Vector3.Lerp(t.position, r.Pos, k), Quaternion.Slerp(t.rotation, r.Rot, k));

            if (r.Motors)
                r.Model.SpinProps(Mathf.Max(r.Throttle, 0.15f), dt);
            DroneAudio.Drive(r.Audio, r.Throttle, r.Motors, volume);
        }
        // Removal waits until after the loop because the dictionary can't change while it is being
        // enumerated.
        foreach (var key in _toRemove) Remove(key);
    }

    internal static void Clear()
    {
        foreach (var r in _drones.Values)
            if (r.Go != null) Object.Destroy(r.Go);
        _drones.Clear();
    }

    private static void Remove(int key)
    {
        if (_drones.TryGetValue(key, out var r))
        {
            if (r.Go != null) Object.Destroy(r.Go);
            _drones.Remove(key);
        }
    }
}
