/*
 * Gives the player a plane-mounted gun camera with a pixel on-screen display, and fires weapons
 * along its line of sight. Enter builds the camera and HUD quad once through EnsureCreated, swaps
 * them in for the headset camera and parents the camera to the plane. Each Tick reads controller
 * button edges, updates zoom and calls Aim, which turns the camera and raycasts the aim point. The
 * trigger fires from a per-weapon muzzle toward that point when the weapon's cooldown has passed,
 * and the OSD pixel buffer is redrawn into a texture at most every 0.1 s. Exit restores the
 * headset camera. OnRemoteShot shares the `_readyAt` cooldown table with local firing.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR;

namespace AC130;

/// <summary>
/// Gunner view: a camera mounted on the plane, aimed by the right hand, with a pixel OSD
/// drawn onto a quad held in front of the camera.
/// </summary>
internal static class Gunner
{
    /// <summary>
    /// Size of the OSD pixel buffer and texture. 480x360 is 4:3, the same ratio EnsureCreated gives
    /// the HUD quad.
    /// </summary>
    private const int OsdW = 480;
    private const int OsdH = 360;
    /// <summary>
    /// The quad sits 0.6 units in front of the camera and spans 2*34 degrees vertically. Its height
    /// is 2*tan(34°)*0.6 ≈ 0.81 and its width is 0.81*4/3 ≈ 1.08.
    /// </summary>
    private const float PanelDistance = 0.6f;
    private const float PanelHalfFov = 34f;

    private static GameObject _holder;
    private static GameObject _hud;
    private static Camera _cam;
    private static Camera _headCam;
    private static Texture2D _osdTex;
    private static Material _osdMat;
    private static Plane _plane;
    private static float _yaw;
    private static float _pitch;
    private static float _enterTime;
    private static float _nextOsd;
    private static float _denyFlash;
    /// <summary>
    /// Button states from the previous tick, used to act only on a new press. Enter sets all three
    /// to true, so a button still held from entering must be released before it counts.
    /// </summary>
    private static bool _lastLeftTrig;
    private static bool _lastB;
    private static bool _lastStick;
    private static float _aimDist;
    private static Vector3 _aimPoint;

    /// <summary>
    /// Camera position in the plane root's local space. Aim also uses it as the origin of the
    /// aiming ray.
    /// </summary>
    private static readonly Vector3 CamMount = new(-3.4f, 1.4f, 0f);
    /// <summary>
    /// Muzzle offsets in plane-local space, indexed by `(int)Weapon`. This is the same index used
    /// by `_readyAt` and `Weapons.Cooldown`.
    /// </summary>
    private static readonly Vector3[] Muzzles =
    {
        new(-2.95f, 2f, 3.5f),
        new(-2.95f, 2f, 0.5f),
        new(-3.05f, 2f, -3f),
    };

    /// <summary>
    /// Row-major RGBA pixel buffer, where pixel (x, y) is at `y*OsdW+x`. It is cleared on each
    /// redraw and uploaded byte for byte by Upload.
    /// </summary>
    private static readonly Color32[] _osd = new Color32[OsdW * OsdH];
    internal static Weapon Current = Weapon.Cannon;
    /// <summary>
    /// `Time.time` at which each weapon may fire again. Local fire sets it, and OnRemoteShot can
    /// only push it later.
    /// </summary>
    private static readonly float[] _readyAt = new float[3];
    private static float _zoom = 1f;

    private static readonly Color32 White = new(240, 240, 240, 255);
    private static readonly Color32 Grey = new(160, 160, 160, 255);
    private static readonly Color32 Shade = new(0, 0, 0, 140);
    /// <summary>
    /// State of the linear congruential generator for the OSD noise pixels. It carries over between
    /// redraws, so the speckle moves each time.
    /// </summary>
    private static uint _seed = 1234u;

    internal static bool Active { get; private set; }

    /// <summary>
    /// True only while gunning, and only for the exact plane instance passed in.
    /// </summary>
    internal static bool IsOn(Plane plane) => Active && ReferenceEquals(_plane, plane);
    internal static Transform ViewCamera => Active && _cam != null ? _cam.transform : null;

    /// <summary>
    /// Pushes a missile's cooldown forward when the shot was fired elsewhere; the cannon has no
    /// shared cooldown. Mathf.Max keeps a later ready time already stored: with cooldown 10,
    /// Time.time 5 and `_readyAt` 12, the result is max(12, 15) = 15.
    /// </summary>
    internal static void OnRemoteShot(Weapon w)
    {
        if (w == Weapon.Cannon)
        {
            return;
        }
        int index = (int)w;
        _readyAt[index] = Mathf.Max(_readyAt[index], Time.time + Weapons.Cooldown[index]);
    }

    internal static void Enter(Plane plane)
    {
        if (plane == null || plane.Root == null)
        {
            AC130Mod.Notify("No AC-130 to gun from");
            return;
        }
        // Leaves any current session first, so re-entering starts from a clean state.
        if (Active)
        {
            Exit();
        }
        try
        {
            EnsureCreated();
            _headCam = FindHeadCamera();
            if (_headCam == null)
            {
                throw new Exception("couldn't find your headset camera");
            }
            // The gun camera takes the headset camera's culling mask, so it renders the same
            // layers.
            _cam.cullingMask = _headCam.cullingMask;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Thermal.SkyColor;
            _cam.farClipPlane = 4000f;
            // An array of zeros means no per-layer distance applies, so every layer is culled at
            // the 4000 far plane.
            _cam.layerCullDistances = new float[32];
            // Gives the gun camera a higher depth than the headset camera, so it renders later.
            _cam.depth = _headCam.depth + 10f;
            _plane = plane;
            // Parenting with worldPositionStays false makes CamMount a local offset from the plane
            // root.
            _cam.transform.SetParent(plane.Root, false);
            _cam.transform.localPosition = CamMount;
            _yaw = 0f;
            _pitch = BasePitch();
            // A yaw of -90 turns the camera's forward to the plane's local -X side, the same side
            // as CamMount and the muzzles.
            _cam.transform.localRotation = Quaternion.Euler(_pitch, -90f, 0f);
            _zoom = 1f;
            _cam.gameObject.SetActive(true);
            _cam.enabled = true;
            _headCam.enabled = false;
            Active = true;
            _enterTime = Time.unscaledTime;
            // Marks the buttons as held so the press that caused entry does not immediately exit,
            // switch weapon or toggle thermal mode.
            _lastB = true;
            _lastLeftTrig = true;
            _lastStick = true;
            Thermal.Enable();
        }
        catch (Exception ex)
        {
            AC130Mod.Notify("Gunner view failed: " + ex.Message);
            // On any failure, Exit re-enables the headset camera and stows the gun camera again.
            Exit();
        }
    }

    /// <summary>
    /// Each step checks for null, so Exit also works after an Enter that failed partway or when
    /// nothing is active.
    /// </summary>
    internal static void Exit()
    {
        Active = false;
        _plane = null;
        Thermal.Disable();
        if (_headCam != null)
        {
            _headCam.enabled = true;
        }
        _headCam = null;
        if (_cam != null)
        {
            _cam.enabled = false;
            if (_holder != null)
            {
                // Moves the camera, and the HUD quad under it, back under the DontDestroyOnLoad
                // holder instead of leaving it on the plane.
                _cam.transform.SetParent(_holder.transform, false);
            }
            _cam.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns the downward pitch that points at the centre of the plane's circle: atan2(altitude,
    /// radius). For example, altitude 300 and radius 300 give 45°. The result is clamped to 10–80°.
    /// Replays, a missing plane or a radius under 1 fall back to 35°.
    /// </summary>
    private static float BasePitch()
    {
        if (_plane == null || _plane.Type == Plane.Kind.Replay || _plane.Radius < 1f)
        {
            return 35f;
        }
        return Mathf.Clamp(Mathf.Atan2(_plane.Altitude, _plane.Radius) * Mathf.Rad2Deg, 10f, 80f);
    }

    internal static void Tick(float dt)
    {
        if (!Active)
        {
            return;
        }
        if (_cam == null || _plane == null || _plane.Root == null)
        {
            Exit();
            return;
        }
        // The headset camera is switched off again each tick in case something else turns it back
        // on while gunning.
        if (_headCam != null && _headCam.enabled)
        {
            _headCam.enabled = false;
        }

        Controls.HandState right = Controls.Right;
        Controls.HandState left = Controls.Left;

        // B exits only on a new press, and only once 0.4 unscaled seconds have passed since
        // entering.
        if (right.Secondary && !_lastB && Time.unscaledTime - _enterTime > 0.4f)
        {
            _lastB = true;
            Exit();
            return;
        }
        _lastB = right.Secondary;

        if (left.Trigger && !_lastLeftTrig)
        {
            // The left trigger cycles weapons 0 → 1 → 2 → 0 on each new press.
            Current = (Weapon)(((int)Current + 1) % 3);
        }
        _lastLeftTrig = left.Trigger;

        if (right.StickClick && !_lastStick)
        {
            Thermal.ToggleMode();
            _cam.backgroundColor = Thermal.SkyColor;
        }
        _lastStick = right.StickClick;

        // Stick values within ±0.2 are ignored. Full stick changes zoom by 2.5 per second, clamped
        // to 1–6, which the OSD shows as 3X–18X.
        float zoomInput = Mathf.Abs(right.Stick.y) > 0.2f ? right.Stick.y * 2.5f * dt : 0f;
        _zoom = Mathf.Clamp(_zoom + zoomInput, 1f, 6f);

        Aim(dt);

        // While the trigger is held, a weapon fires again each time its cooldown expires. The
        // direction runs from the muzzle to the raycast aim point, not along the camera's forward,
        // so shots converge on what the reticle covers.
        if (right.Trigger)
        {
            int index = (int)Current;
            if (Time.time >= _readyAt[index])
            {
                _readyAt[index] = Time.time + Weapons.Cooldown[index];
                Vector3 muzzle = _plane.World(Muzzles[index]);
                Vector3 dir = (_aimPoint - muzzle).normalized;
                Weapons.Fire(Current, muzzle, dir);
                AC130Mod.OnLocalShot(Current, muzzle, dir);
            }
            else if (Current != Weapon.Cannon)
            {
                _denyFlash = 0.6f;
            }
        }
        _denyFlash = Mathf.Max(0f, _denyFlash - dt);

        Thermal.Tick(_cam.transform.position);

        // Redraws the OSD at most every 0.1 unscaled seconds rather than every frame.
        if (Time.unscaledTime >= _nextOsd)
        {
            _nextOsd = Time.unscaledTime + 0.1f;
            DrawOsd();
        }
    }

    /// <summary>
    /// Reads the right hand's and the head's rotations from XR input, with BoneLib transforms as a
    /// fallback. Any exception is swallowed and leaves identity rotations. Aim then turns the hand
    /// direction into yaw and pitch targets, smooths toward them, raycasts the aim point and
    /// applies zoom.
    /// </summary>
    private static void Aim(float dt)
    {
        Quaternion handRot = Quaternion.identity;
        Quaternion headRot = Quaternion.identity;
        bool haveHand = false;
        try
        {
            InputDevice hand = InputDevices.GetDeviceAtXRNode(XRNode.RightHand);
            InputDevice head = InputDevices.GetDeviceAtXRNode(XRNode.CenterEye);
            haveHand = hand.isValid && hand.TryGetFeatureValue(CommonUsages.deviceRotation, out handRot);
            if (!head.isValid || !head.TryGetFeatureValue(CommonUsages.deviceRotation, out headRot))
            {
                if (BoneLib.Player.Head != null)
                {
                    headRot = BoneLib.Player.Head.localRotation;
                }
            }
        }
        catch
        {
        }

        if (!haveHand && BoneLib.Player.RightController != null && BoneLib.Player.Head != null)
        {
            handRot = BoneLib.Player.RightController.transform.rotation;
            headRot = BoneLib.Player.Head.rotation;
            haveHand = true;
        }

        float targetYaw = 0f;
        float targetPitch = BasePitch();
        if (haveHand)
        {
            // Only the head's yaw is removed, so turning the head or body sideways does not swing
            // the gun. local.x and local.z give yaw. local.y gives elevation, and raising the hand
            // lowers the pitch. A hand raised 30° gives local.y = 0.5 and asin 30°, so the pitch
            // becomes BasePitch − 30, clamped to 2–89.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, headRot.eulerAngles.y, 0f)) * (handRot * Vector3.forward);
            targetYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -80f, 80f);
            targetPitch = Mathf.Clamp(BasePitch() - Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, 2f, 89f);
        }

        // Moves a fraction of the way to the target each frame: 14*dt, which is about 0.16 at 90
        // fps. It is capped at 1 so a long frame snaps to the target instead of overshooting.
        float blend = Mathf.Min(1f, 14f * dt);
        _yaw = Mathf.Lerp(_yaw, targetYaw, blend);
        _pitch = Mathf.Lerp(_pitch, targetPitch, blend);

        Transform camTransform = _cam.transform;
        camTransform.localRotation = Quaternion.Euler(_pitch, -90f + _yaw, 0f);

        // The ray starts at the fixed mount, not at the camera's current position. The zoom
        // pull-in below moves the camera, so using the mount keeps it from accumulating across
        // frames.
        Vector3 origin = _plane.World(CamMount);
        Vector3 forward = camTransform.forward;
        // If nothing is hit within 2500, the aim point is placed 1500 along the ray.
        float dist = 1500f;
        if (Weapons.Cast(origin, forward, 2500f, out RaycastHit hit))
        {
            dist = hit.distance;
        }
        _aimPoint = origin + forward * dist;
        _aimDist = dist;

        // Zoom moves the camera along the ray instead of changing the field of view. With dist
        // 1000 and zoom 4, pullIn = 1000*0.75*0.95 = 712.5, leaving 287.5 to the target. The 0.95
        // factor keeps the camera short of the hit point.
        float pullIn = dist * (1f - 1f / _zoom) * 0.95f;
        camTransform.position = origin + forward * pullIn;
    }

    private static void DrawOsd()
    {
        // Clearing makes every pixel fully transparent, so only drawn marks show over the camera
        // image.
        Array.Clear(_osd, 0, _osd.Length);
        int cx = OsdW / 2;
        int cy = OsdH / 2;

        Reticle(cx, cy);
        Text(Thermal.BlackHot ? "BHOT" : "WHOT", 14, 10, 2, White);

        int elapsed = (int)(Time.unscaledTime - _enterTime);
        // Shows the unscaled time since Enter as minutes and two-digit seconds; 75 s becomes
        // "1:15".
        string clock = (elapsed / 60).ToString() + ":" + (elapsed % 60).ToString("00");
        PixelFont.DrawCentered(_osd, OsdW, OsdH, clock, 10, 2, White);

        // Uses the camera's world yaw, normalised to 0–359.
        float heading = _cam != null ? (_cam.transform.eulerAngles.y + 360f) % 360f : 0f;
        string headingText = Mathf.RoundToInt(heading).ToString("000");
        // Altitude is scaled by 3.28 and rounded before the AGL label.
        string altitudeText = (_plane != null ? Mathf.RoundToInt(_plane.Altitude * 3.28f) : 0).ToString() + " AGL";
        Right(headingText, 10, 2);
        Right(altitudeText, 30, 2);

        Text("A-G", 14, 40, 1, White);
        Text("LIR", 14, 54, 1, White);
        Text("NARO", 14, 68, 1, White);

        // Puts the N marker on a 120-pixel circle around the centre, turned against the heading.
        // At heading 90, sin(−90°) = −1, so N is drawn left of centre.
        float north = -heading * Mathf.Deg2Rad;
        Text("N", cx + Mathf.RoundToInt(Mathf.Sin(north) * 120f) - 2, cy - Mathf.RoundToInt(Mathf.Cos(north) * 120f) - 3, 1, White);

        Right(Mathf.RoundToInt(_zoom * 3f).ToString() + "X", cy + 50, 2);
        Right("T " + Mathf.RoundToInt(_aimDist).ToString() + "M", cy + 76, 2);

        // A 240-pixel tape line with five ticks 60 pixels apart.
        int tapeY = 268;
        int tapeX = cx - 120;
        PixelFont.FillRect(_osd, OsdW, OsdH, tapeX, tapeY, 240, 1, White);
        for (int tick = 0; tick <= 4; tick++)
        {
            PixelFont.FillRect(_osd, OsdW, OsdH, tapeX + tick * 60, tapeY - 6, 1, 7, White);
        }

        for (int i = 0; i < 3; i++)
        {
            bool selected = (int)Current == i;
            float left = _readyAt[i] - Time.time;
            // The cannon always shows INF. Other weapons show the remaining cooldown, or RDY once
            // it has passed.
            string status = i == 0 ? "INF" : left > 0f ? Cooldown(left) : "RDY";
            int rowY = 290 + i * 18;
            Color32 colour = selected ? White : Grey;
            Text((selected ? ">" : " ") + Weapons.Names[i], 14, rowY, 2, colour);
            Text(status, 170, rowY, 2, colour);
            if (i > 0)
            {
                // Turns the readiness fraction into 8 bar segments. With cooldown 10 and 2.5 s
                // left, readiness is 0.75, so 6 segments are filled.
                float ready = 1f - Mathf.Clamp01(left / Weapons.Cooldown[i]);
                int filled = Mathf.RoundToInt(ready * 8f);
                for (int seg = 0; seg < 8; seg++)
                {
                    PixelFont.FillRect(_osd, OsdW, OsdH, 222 + seg * 6, rowY + 1, 4, 11, seg < filled ? colour : Shade);
                }
            }
        }

        // `(int)(t*6) % 2` changes every 1/6 s, so the banner blinks 3 times a second while
        // `_denyFlash` lasts.
        if (_denyFlash > 0f && (int)(Time.unscaledTime * 6f) % 2 == 0)
        {
            PixelFont.FillRect(_osd, OsdW, OsdH, 0, cy + 104, OsdW, 22, Shade);
            PixelFont.DrawCentered(_osd, OsdW, OsdH, "RELOADING", cy + 108, 2, White);
        }

        Right("B EXIT", 330, 1);
        Right("R STICK WHOT/BHOT", 342, 1);

        // Adds 70 semi-transparent white noise pixels, stepping the generator once for x and once
        // for y. Shifting right by 8 drops the low bits before the modulo.
        for (int n = 0; n < 70; n++)
        {
            _seed = _seed * 1664525u + 1013904223u;
            int x = (int)((_seed >> 8) % (uint)OsdW);
            _seed = _seed * 1664525u + 1013904223u;
            int y = (int)((_seed >> 8) % (uint)OsdH);
            _osd[y * OsdW + x] = new Color32(255, 255, 255, 170);
        }

        Upload();
    }

    /// <summary>
    /// Rounds up, so 0.2 s shows "1S". At 60 s or more it switches to minutes: 75.3 s becomes 76
    /// and then "1:16".
    /// </summary>
    private static string Cooldown(float left)
    {
        int seconds = Mathf.CeilToInt(left);
        if (seconds < 60)
        {
            return seconds.ToString() + "S";
        }
        return (seconds / 60).ToString() + ":" + (seconds % 60).ToString("00");
    }

    private static void Text(string s, int x, int y, int scale, Color32 c)
    {
        PixelFont.Draw(_osd, OsdW, OsdH, s, x, y, scale, c, true);
    }

    /// <summary>
    /// Right-aligns text so it ends at x = 466, 14 pixels from the right edge, matching the
    /// 14-pixel left margin.
    /// </summary>
    private static void Right(string s, int y, int scale)
    {
        Text(s, 466 - PixelFont.Measure(s, scale), y, scale, White);
    }

    /// <summary>
    /// Draws crosshair arms with a 12-pixel gap around the centre and four ticks on each arm. With
    /// integer division, the horizontal ticks fall at 46, 81, 115 and 150 pixels out and the
    /// vertical ones at 36, 61, 85 and 110. The cannon gets only this; the missiles add brackets,
    /// and the big missile also adds a box.
    /// </summary>
    private static void Reticle(int cx, int cy)
    {
        PixelFont.FillRect(_osd, OsdW, OsdH, cx - 150, cy, 138, 1, White);
        PixelFont.FillRect(_osd, OsdW, OsdH, cx + 12, cy, 138, 1, White);
        PixelFont.FillRect(_osd, OsdW, OsdH, cx, cy - 110, 1, 98, White);
        PixelFont.FillRect(_osd, OsdW, OsdH, cx, cy + 12, 1, 98, White);
        for (int i = 1; i <= 4; i++)
        {
            int across = 12 + i * 138 / 4;
            PixelFont.FillRect(_osd, OsdW, OsdH, cx - across, cy - 3, 1, 7, White);
            PixelFont.FillRect(_osd, OsdW, OsdH, cx + across, cy - 3, 1, 7, White);
            int down = 12 + i * 98 / 4;
            PixelFont.FillRect(_osd, OsdW, OsdH, cx - 3, cy - down, 7, 1, White);
            PixelFont.FillRect(_osd, OsdW, OsdH, cx - 3, cy + down, 7, 1, White);
        }
        PixelFont.Rect(_osd, OsdW, OsdH, cx - 4, cy - 4, 9, 9, White);
        PixelFont.FillRect(_osd, OsdW, OsdH, cx, cy, 1, 1, White);

        switch (Current)
        {
            case Weapon.MiniMissile:
                Brackets(cx, cy, 30, 10);
                return;
            case Weapon.BigMissile:
                PixelFont.Rect(_osd, OsdW, OsdH, cx - 60, cy - 45, 121, 91, White);
                Brackets(cx, cy, 75, 16);
                return;
        }
    }

    /// <summary>
    /// Draws four L-shaped corners at ±half from the centre, each arm `len` pixels long. The
    /// `-len+1` offsets make the arms on the positive sides run back toward the centre, so every
    /// corner points inward.
    /// </summary>
    private static void Brackets(int cx, int cy, int half, int len)
    {
        foreach (int sx in new[] { -1, 1 })
        {
            foreach (int sy in new[] { -1, 1 })
            {
                int x = cx + sx * half;
                int y = cy + sy * half;
                PixelFont.FillRect(_osd, OsdW, OsdH, sx < 0 ? x : x - len + 1, y, len, 1, White);
                PixelFont.FillRect(_osd, OsdW, OsdH, x, sy < 0 ? y : y - len + 1, 1, len, White);
            }
        }
    }

    /// <summary>
    /// Pins the buffer so its address stays fixed while Unity copies it. Color32 is four bytes, so
    /// the byte count is pixels*4, which matches RGBA32. Apply skips mipmaps and keeps the texture
    /// readable for later uploads.
    /// </summary>
    private static void Upload()
    {
        GCHandle handle = GCHandle.Alloc(_osd, GCHandleType.Pinned);
        try
        {
            _osdTex.LoadRawTextureData(handle.AddrOfPinnedObject(), _osd.Length * 4);
        }
        finally
        {
            handle.Free();
        }
        _osdTex.Apply(false, false);
    }

    /// <summary>
    /// Picks the headset camera in this order: the first enabled stereo camera under the rig with
    /// no render texture, then Camera.main, then the first other enabled rig camera. The gun camera
    /// itself is excluded.
    /// </summary>
    private static Camera FindHeadCamera()
    {
        Camera fallback = null;
        Il2CppSLZ.Marrow.RigManager rig = BoneLib.Player.RigManager;
        if (rig != null)
        {
            foreach (Camera cam in rig.GetComponentsInChildren<Camera>(false))
            {
                if (cam == null || cam == _cam || !cam.enabled || cam.targetTexture != null)
                {
                    continue;
                }
                if (cam.stereoTargetEye != StereoTargetEyeMask.None)
                {
                    return cam;
                }
                if (fallback is null)
                {
                    fallback = cam;
                }
            }
        }
        Camera main = Camera.main;
        if (main == null || main == _cam)
        {
            return fallback;
        }
        return main;
    }

    /// <summary>
    /// Builds the camera and HUD only when missing. The holder uses DontDestroyOnLoad and is
    /// reused, and the HUD quad is a child of the camera so it follows every turn and zoom move.
    /// </summary>
    private static void EnsureCreated()
    {
        if (_holder != null && _cam != null)
        {
            return;
        }
        if (_holder == null)
        {
            _holder = new GameObject("AC130_Gunner");
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        GameObject camObject = new GameObject("AC130_GunCamera");
        // Created inactive; Enter activates it.
        camObject.SetActive(false);
        camObject.transform.SetParent(_holder.transform, false);
        _cam = camObject.AddComponent<Camera>();
        _cam.stereoTargetEye = StereoTargetEyeMask.Both;
        _cam.nearClipPlane = 0.1f;
        _cam.useOcclusionCulling = true;
        _cam.allowMSAA = false;
        // URP settings are applied inside a try. If that fails, a warning is logged and the camera
        // is still used with its defaults.
        try
        {
            UniversalAdditionalCameraData data = camObject.GetComponent<UniversalAdditionalCameraData>() ?? camObject.AddComponent<UniversalAdditionalCameraData>();
            data.allowXRRendering = true;
            data.renderType = CameraRenderType.Base;
            data.renderPostProcessing = false;
            data.renderShadows = false;
            data.antialiasing = AntialiasingMode.None;
            data.requiresDepthOption = CameraOverrideOption.Off;
            data.requiresColorOption = CameraOverrideOption.Off;
        }
        catch (Exception ex)
        {
            AC130Mod.Log.Warning("Couldn't configure the gun camera for URP: " + ex.Message);
        }

        // Sizes the quad so it fills ±34° vertically at 0.6 units away.
        float panelHeight = Mathf.Tan(PanelHalfFov * Mathf.Deg2Rad) * PanelDistance * 2f;
        float panelWidth = panelHeight * 4f / 3f;

        _osdTex = new Texture2D(OsdW, OsdH, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };

        Shader shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
        _osdMat = new Material(shader)
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            renderQueue = 4000,
        };
        // Sets the texture on whichever of these properties the shader has. A scale of (1, −1)
        // with offset (0, 1) flips it vertically, so buffer row 0 appears at the top.
        foreach (string prop in new[] { "_BaseMap", "_MainTex" })
        {
            if (_osdMat.HasProperty(prop))
            {
                _osdMat.SetTexture(prop, _osdTex);
                _osdMat.SetTextureScale(prop, new Vector2(1f, -1f));
                _osdMat.SetTextureOffset(prop, new Vector2(0f, 1f));
            }
        }
        if (_osdMat.HasProperty("_Color"))
        {
            _osdMat.SetColor("_Color", Color.white);
        }

        _hud = GameObject.CreatePrimitive(PrimitiveType.Quad);
        _hud.name = "AC130_HUD";
        // Removes the quad's collider so it has no physics presence in front of the camera.
        UnityEngine.Object.Destroy(_hud.GetComponent<Collider>());
        _hud.transform.SetParent(camObject.transform, false);
        _hud.transform.localPosition = new Vector3(0f, 0f, PanelDistance);
        _hud.transform.localScale = new Vector3(panelWidth, panelHeight, 1f);
        MeshRenderer renderer = _hud.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = _osdMat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }
}
