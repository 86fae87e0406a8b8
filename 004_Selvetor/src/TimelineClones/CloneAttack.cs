using System;
using UnityEngine;

namespace TimelineClones;

/// <summary>What clones can do to the local player; Player Gore fills these in.</summary>
internal static class CloneAttack
{
    /// <summary>Tears a part (an index into RagdollDrag.Bones) off the local player, at a velocity.</summary>
    internal static Action<int, Vector3> RipMyLimb;
    /// <summary>A clone's shot hit the local player: where, and which way it went.</summary>
    internal static Action<Vector3, Vector3> ShotMe;
    /// <summary>True while the local player must stay down.</summary>
    internal static Func<bool> KeepDown;
}
