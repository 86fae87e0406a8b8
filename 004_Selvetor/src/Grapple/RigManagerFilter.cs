using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Grapple;

// Whether a collider belongs to one rig's body.
internal struct RigManagerFilter
{
    public RigManager Rig;
    /// <summary>
    /// With no rig set this always returns false, so nothing is excluded.
    /// </summary>
    public bool IsPlayer(Collider c)
        => Rig != null && c != null && c.GetComponentInParent<RigManager>() == Rig;
}
