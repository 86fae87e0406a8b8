using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace FpvDrone;

// Whether a shot from the local player's gun hits a drone: our own, or another
// player's in a Fusion session.
internal static class Shooting
{
    private const float Range = 400f;

    // How close to a drone's centre a shot may pass, by type and size.
    internal static float HitRadius(DroneType type, float size) => type switch
    {
        DroneType.Missile => 0.25f * size,
        DroneType.Wing => 1.1f * size / 1.8f,
        _ => 0.30f * size,
    };

    internal static void OnGunFired(Gun gun)
    {
        try
        {
            if (gun == null || gun.firePointTransform == null) return;
            if (!IsLocalPlayersGun(gun)) return;

            var origin = gun.firePointTransform.position;
            var dir = gun.firePointTransform.forward;
            var nearest = Range;
            // The two drone tests keep the nearest hit distance, so the blocking ray stops just
            // short of the drone that was hit.
            var hitKind = 0;              // 0 nothing, 1 our drone, 2 another player's
            byte owner = 0, id = 0;

            // Our own drone is tested first; a remote drone only wins when it is strictly nearer.
            if (DroneMod.TryGetLocalDrone(out var drone) && RayHitsSphere(origin, dir, drone.Go.transform.position,
                HitRadius(drone.Type, drone.Size), out var d) && d < nearest)
            { nearest = d; hitKind = 1; }

            if (DroneMod.FusionLoaded && RemoteDrones.TryHit(origin, dir, nearest, out owner, out id, out var dr) && dr < nearest)
            { nearest = dr; hitKind = 2; }

            if (hitKind == 0) return;

            // Something solid nearer along the same ray, other than our drone itself or the
            // gun, blocks the shot. The ray starts 5 cm out of the muzzle and stops 25 cm
            // short of the drone.
            if (Physics.Raycast(origin + dir * 0.05f, dir, out var hit, Mathf.Max(nearest - 0.25f, 0.01f), ~4, QueryTriggerInteraction.Ignore))
            {
                // drone is only set when hitKind is 1, so it is read only in that case.
                if (!(hitKind == 1 && hit.collider == drone.Collider) && !IsPartOf(hit.collider, gun)) return;
            }
            if (hitKind == 1) DroneMod.OnLocalDroneShot();
            else DroneMod.SendShotHit(owner, id);
        }
        catch (System.Exception e)
        {
            DroneMod.Log.Warning("Shot check failed: " + e.Message);
        }
    }

    // Whether the ray passes within radius of the centre, ahead of the origin; distance
    // is measured along the ray.
    internal static bool RayHitsSphere(Vector3 origin, Vector3 dir, Vector3 center, float radius, out float distance)
    {
        var toC = center - origin;
        distance = Vector3.Dot(toC, dir);
        // The muzzle direction from Transform.forward has unit length, so the dot product is the
        // distance along the ray.
        if (distance < 0f) return false;                        // behind the muzzle
        var offAxis = toC.sqrMagnitude - distance * distance;   // squared distance from the ray to the centre
        return offAxis <= radius * radius;
    }

    // A gun counts as the local player's when either hand holds it.
    private static bool IsLocalPlayersGun(Gun gun) =>
        HeldBy(Player.LeftHand, gun) || HeldBy(Player.RightHand, gun);

    private static bool HeldBy(Hand hand, Gun gun)
    {
        if (hand == null || hand.m_CurrentAttachedGO == null) return false;
        // Compares against the Gun above whatever the hand holds, so a grip or slide that is a
        // child of the gun still counts.
        return hand.m_CurrentAttachedGO.GetComponentInParent<Gun>() == gun;
    }

    // Whether the collider belongs to the gun the shot came from.
    private static bool IsPartOf(Collider col, Gun gun) =>
        col != null && col.GetComponentInParent<Gun>() == gun;
}
