using BoneLib;
using UnityEngine;

namespace Selvetor;

// Head steering: reads the headset's rotation relative to a neutral pose (taken on the first read
// or when click is pressed) and returns three axes in -1..1 to feed elevator / rudder / aileron.
internal static class HeadSteer
{
    /// <summary>
    /// Angles are in degrees. Anything under 6 reads as zero; full deflection is reached at 25 / 30
    /// / 25.
    /// </summary>
    const float DeadZone = 6f, PitchFull = 25f, YawFull = 30f, RollFull = 25f;
    static Quaternion _neutral = Quaternion.identity;
    static bool _set;
    static bool _wasClick;

    internal static void Recenter() { _set = false; }

    internal static bool Read(bool click, out float pitch, out float yaw, out float roll)
    {
        pitch = yaw = roll = 0f;
        var head = Player.Head;
        if (head == null) return false;
        var rig = Player.ControllerRig;
        var vrRoot = rig != null ? (rig.vrRoot != null ? rig.vrRoot : rig.transform) : null;
        // The head is taken relative to the rig, so turning the rig itself does not count as
        // steering.
        Quaternion head2 = vrRoot != null ? Quaternion.Inverse(vrRoot.rotation) * head.rotation : head.rotation;
        // Only the press edge of click recenters; holding it does not keep resetting.
        if (!_set || (click && !_wasClick)) { _neutral = head2; _set = true; }
        _wasClick = click;
        var angles = (Quaternion.Inverse(_neutral) * head2).eulerAngles;
        pitch = Tilt(angles.x, PitchFull);
        yaw = Tilt(angles.y, YawFull);
        roll = -Tilt(angles.z, RollFull);
        return true;
    }

    static float Tilt(float degrees, float full)
    {
        // eulerAngles are 0..360, so 350 becomes -10.
        if (degrees > 180f) degrees -= 360f;
        float a = Mathf.Abs(degrees);
        if (a < DeadZone) return 0f;
        // For example, 15.5 degrees against a full of 25 gives (15.5 - 6) / (25 - 6) = 0.5.
        return Mathf.Sign(degrees) * Mathf.Clamp01((a - DeadZone) / (full - DeadZone));
    }
}
