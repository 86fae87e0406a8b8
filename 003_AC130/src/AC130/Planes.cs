using System.Collections.Generic;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using Selvetor;

namespace AC130;

// Every AC-130 that exists right now: ours (local, real physics card) plus remote
// ones reconstructed from their network states. Everything TARGETS a plane through
// this one list, so the gun can shoot the other player's plane online exactly like
// it shoots the host's plane solo.
internal static class Planes
{
    /// <summary>
    /// Null until the local player's plane is created; All skips it while null or once its Root is
    /// gone.
    /// </summary>
    internal static Plane Mine;
    /// <summary>
    /// Keyed by the owner's small network id, so one player can have at most one remote plane at a
    /// time.
    /// </summary>
    internal static readonly Dictionary<byte, Plane> Remote = new();
    internal static readonly List<Plane> Replays = new();   // ghosts of shot-down planes

    private static readonly List<Plane> _all = new();

    /// <summary>
    /// Rebuilt into one shared list on every read: callers must not keep the result or read All
    /// again while iterating it.
    /// </summary>
    internal static List<Plane> All
    {
        get
        {
            _all.Clear();
            if (Mine != null && Mine.Root != null) _all.Add(Mine);
            foreach (var p in Remote.Values)
                if (p.Root != null) _all.Add(p);
            foreach (var r in Replays)
                if (r.Root != null && !r.Hidden) _all.Add(r);
            return _all;
        }
    }

    internal static bool Any => All.Count > 0;

    internal static bool IsPlanePart(Collider c)
    {
        if (c == null) return false;
        Rigidbody rb = c.attachedRigidbody;
        if (rb == null) return false;
        // Matches only colliders whose attached rigidbody sits on a plane root; a collider on a
        // child body does not count.
        // Reads the sources, not All, because callers may be iterating All.
        if (Mine != null && Mine.Root != null && rb.transform == Mine.Root) return true;
        foreach (var p in Remote.Values)
            if (p.Root != null && rb.transform == p.Root) return true;
        foreach (var r in Replays)
            if (r.Root != null && !r.Hidden && rb.transform == r.Root) return true;
        return false;
    }

    internal static Plane Nearest(Vector3 world)
    {
        Plane best = null; var bestD = float.MaxValue;
        foreach (var p in All)
        {
            // A point inside a plane's box wins at once, even when another plane's centre is
            // closer.
            if (p.Contains(world)) return p;
            var d = (p.Pos - world).sqrMagnitude;
            if (d < bestD) { bestD = d; best = p; }
        }
        // Null only when no plane is in play.
        return best;
    }

    // Which plane (if any) is this world point INSIDE the box of?
    internal static Plane Inside(Vector3 world)
    {
        foreach (var p in All)
            if (p.Contains(world)) return p;
        return null;
    }

    // ── remote lifecycle ──────────────────────────────────────────────

    internal static void OnRemoteState(byte owner, Vector3 center, float radius, float altitude, float speed, float angle)
    {
        // A circle that arrived late, from a plane that is already going down, must
        // not resurrect it as a second model on top of the ghost.
        if (AC130Mod.RecentlyDowned(owner)) return;

        // A destroyed model is rebuilt under the same owner rather than left as a dead entry.
        if (!Remote.TryGetValue(owner, out var p) || p.Root == null)
        {
            p = Plane.Create(Plane.Kind.Remote, owner);
            Remote[owner] = p;
        }
        p.OnNet(center, radius, altitude, speed, angle);
    }

    internal static void OnRemoteRemoved(byte owner)
    {
        if (Remote.TryGetValue(owner, out var p)) p.Destroy();
        // Removed even when the entry was missing, so a repeated removal does nothing.
        Remote.Remove(owner);
    }

    // Drop planes whose owner stopped sending (crash, quit, no goodbye) so they are
    // never left circling forever.
    internal static void DropStale()
    {
        // Ids are gathered first and removed afterwards, because removing from Remote while
        // enumerating it would throw.
        _stale.Clear();
        foreach (var kv in Remote)
            if (kv.Value.Root == null || Time.time - kv.Value.LastHeard > 6f)
                _stale.Add(kv.Key);
        foreach (var id in _stale) OnRemoteRemoved(id);
    }

    internal static void Clear()
    {
        Mine?.Destroy(); Mine = null;
        foreach (var p in Remote.Values) p.Destroy();
        Remote.Clear();
        foreach (var r in Replays) r.Destroy();
        Replays.Clear();
    }

    private static readonly List<byte> _stale = new();
}
