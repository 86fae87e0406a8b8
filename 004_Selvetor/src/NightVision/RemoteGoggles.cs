using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace NightVision;

/// <summary>
/// Shows a friend their goggles, and yours to them.
///
/// The goggles hang off the player's head, so each side wears the
/// chosen set on the other's rig and lets the head carry it around.
/// </summary>
internal static class RemoteGoggles
{
    /// <summary>
    /// One record per friend, keyed by the byte id their messages carry. It outlives their
    /// switching off until the goggles have finished hiding.
    /// </summary>
    class Remote
    {
        public bool Down;
        public GoggleModel Model;
        public float Last;
        public float NextCheck;

        /// <summary>The goggles being worn on that player's rig, if any.</summary>
        public NightGoggles Goggles;
        public Il2CppSLZ.VRMK.Avatar Avatar;
    }

    /// <summary>
    /// Friends resend every 2s while on, so 8s is about four missed messages before their goggles
    /// are taken off.
    /// </summary>
    const float ForgetAfter = 8f;
    const float CheckEvery = 0.5f;

    static readonly Dictionary<byte, Remote> _all = new();
    static readonly List<byte> _gone = new();

    /// <summary>Someone's goggles changed.</summary>
    internal static void OnState(byte owner, bool down, GoggleModel model)
    {
        if (!_all.TryGetValue(owner, out var r))
        {
            if (!down) return;      // most friends don't have them
            _all[owner] = r = new Remote();
        }

        r.Down = down;

        if (r.Model != model) r.NextCheck = 0f;

        r.Model = model;
        // Unscaled time, so slow motion or pause doesn't age a friend's last message.
        r.Last = Time.unscaledTime;
        // Zeroed so the next Tick checks the rig at once instead of waiting out CheckEvery.
        r.NextCheck = 0f;
    }

    /// <summary>
    /// Call once per frame: pins each friend's goggles on their head
    /// when the rig is ready, and drops them when they switch off or
    /// stop being heard.
    /// </summary>
    internal static void Tick()
    {
        if (_all.Count == 0) return;

        _gone.Clear();

        foreach (var (id, r) in _all)
        {
            if (r.Down && Time.unscaledTime - r.Last > ForgetAfter)
                r.Down = false;                         //not heard from for a while

            if (!r.Down)
            {
                // Called on every Tick until Hidden. If they switch back on before then, the same
                // goggles are reused.
                r.Goggles?.Set(false);
                if (r.Goggles == null || r.Goggles.Hidden)
                {
                    r.Goggles?.Destroy();
                    _gone.Add(id);
                }

                continue;
            }

            if (Time.unscaledTime < r.NextCheck) continue;  //this runs every frame; the rig doesn't need polling that often
            r.NextCheck = Time.unscaledTime + CheckEvery;

            var rig = NightVisionMod.FusionRig(id);
            // No rig or avatar yet: retry after CheckEvery. Only ForgetAfter drops the entry.
            if (rig == null || rig.avatar == null) continue;

            // Wear again when the goggles' root is gone, the avatar changed, or the friend picked
            // another model.
            if (r.Goggles?.Root == null || r.Avatar != rig.avatar || r.Goggles.Model != r.Model)
            {
                r.Goggles?.Destroy();
                r.Goggles   = NightGoggles.WearOnPlayer(rig, r.Model);
                r.Avatar = rig.avatar;
            }

            r.Goggles?.Set(true);
        }

        // Removed after the loop, because changing a Dictionary while enumerating it throws.
        foreach (var id in _gone) _all.Remove(id);
    }

    /// <summary>
    /// Destroys at once with no hiding step, for a level change.
    /// </summary>
    internal static void Clear()
    {
        foreach (var r in _all.Values) r.Goggles?.Destroy();
        _all.Clear();
    }
}
