/*
 * Replaces the player's view with a camera on the drone and overlays a 320×240 HUD that is drawn
 * pixel by pixel in a managed buffer. Connect finds the headset camera, copies its render settings
 * onto a lazily built stereo camera, parents that camera to the mount and disables the head
 * camera. Tick must then run every frame: it keeps the head camera off, cycles the static, and
 * redraws the HUD at most once per OsdInterval. LinkLost detaches the camera where it is and shows
 * noise for 1.6 s, after which ForceOff hands the view back.
 */
using System;
using System.Runtime.InteropServices;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace FpvDrone;

/// <summary>
/// First-person-view goggles: your head view is replaced with the drone's own camera,
/// with a HUD drawn on top - throttle, speed, altitude, armed/acro state, a crosshair,
/// and a static-and-"SIGNAL LOST" takeover when the link drops. The HUD is a quad
/// parented to the drone camera, 0.6 m in front of it.
/// </summary>
internal class FpvGoggles
{
    /// <summary>
    /// The HUD buffer is 320×240 (4:3). StaticW and StaticH are exactly half of these, which is why
    /// DrawOsd and DrawHorizon use them as the buffer center.
    /// </summary>
    internal const int OsdW = 320, OsdH = 240;
    private const int StaticW = 160, StaticH = 120;
    private const float PanelDistance = 0.6f;       // meters
    /// <summary>
    /// Used with PanelDistance to size the HUD quad so it spans this angle above and below the
    /// camera's forward axis.
    /// </summary>
    internal const float PanelHalfFov = 34f;        // vertical half-FOV of the floating view

    /// <summary>
    /// Off means the head camera is in use, Live means the drone camera is showing, and Lost means
    /// static is shown until ForceOff.
    /// </summary>
    private enum State { Off, Live, Lost }

    internal struct OsdInfo
    {
        public DroneType Type;
        public bool Acro;
        public float Throttle01;
        public float SpeedKmh;
        public float AltitudeM;
        public float FlightTime;
        public float PitchDeg;
        public float RollDeg;
        public Vector2 LeftStick;
        public Vector2 RightStick;
    }

    private GameObject _holder;
    private Camera _cam, _headCam;
    private GameObject _hudQuad, _staticQuad;
    private Material _osdMat, _staticMat;
    private Texture2D _osdTex;
    private Texture2D[] _static;
    private int _staticFrame;

    /// <summary>
    /// Row-major RGBA buffer that is cleared and fully redrawn on each HUD update, then copied raw
    /// into _osdTex.
    /// </summary>
    private readonly Color32[] _osd = new Color32[OsdW * OsdH];

    private static readonly Color32 White = new(235, 240, 255, 255);
    private static readonly Color32 Green = new(60, 255, 120, 255);
    private static readonly Color32 Red = new(255, 50, 40, 255);
    private static readonly Color32 Amber = new(255, 190, 40, 255);
    private static readonly Color32 Shade = new(0, 0, 0, 200);

    private State _state;
    private float _stateTime;
    /// <summary>
    /// Unscaled time of the next allowed HUD redraw. It is zeroed on each state change so the next
    /// Tick redraws at once.
    /// </summary>
    private float _nextOsd;
    private string _lostTitle = "SIGNAL LOST";

    // Optional hook: when set, it draws the HUD into the 320x240 buffer instead of the
    // built-in layout.
    internal Action<Color32[]> CustomOsd;
    /// <summary>
    /// Seconds between HUD redraws. 0.1 limits the software draw and texture upload to about ten
    /// per second.
    /// </summary>
    internal float OsdInterval = 0.1f;

    internal bool Visible => _state != State.Off;

    // ---------------- connection ----------------

    internal void Connect(Transform cameraMount, float uptiltDeg)
    {
        EnsureCreated();
        _headCam = FindHeadCamera();
        // Throws after the drone camera has been created but before the head camera or the state
        // is changed.
        if (_headCam == null) throw new Exception("couldn't find your headset camera");

        // Copying the head camera's mask, clear mode and background makes the drone view render
        // the same layers and sky. The far clip is at least 100 m, and a depth 10 higher makes it
        // draw after the head camera if both are enabled.
        _cam.cullingMask = _headCam.cullingMask;
        _cam.clearFlags = _headCam.clearFlags;
        _cam.backgroundColor = _headCam.backgroundColor;
        _cam.farClipPlane = Mathf.Max(_headCam.farClipPlane, 100f);
        _cam.depth = _headCam.depth + 10f;

        _cam.transform.SetParent(cameraMount, false);
        _cam.transform.localPosition = Vector3.zero;
        // A negative X rotation pitches the view up, so uptiltDeg 30 looks 30° above the mount's
        // forward direction.
        _cam.transform.localRotation = Quaternion.Euler(-uptiltDeg, 0f, 0f);   // uptilted camera mount
        _cam.transform.localScale = Vector3.one;

        _hudQuad.SetActive(true);
        _staticQuad.SetActive(false);
        _cam.gameObject.SetActive(true);
        _cam.enabled = true;
        // The head camera is only disabled, and RestoreHead re-enables this same reference.
        _headCam.enabled = false;

        _state = State.Live;
        _stateTime = 0f;
        _nextOsd = 0f;
    }

    /// <summary>
    /// Ignored while Off. The camera moves to the persistent holder and keeps its world pose, so it
    /// stops following the mount. The static quad, a child of the camera, then covers the frozen
    /// view.
    /// </summary>
    internal void LinkLost(string title)
    {
        if (_state == State.Off) return;
        _lostTitle = title;
        _state = State.Lost;
        _stateTime = 0f;
        _nextOsd = 0f;
        if (_cam != null) _cam.transform.SetParent(_holder.transform, true);
        if (_staticQuad != null) _staticQuad.SetActive(true);
    }

    /// <summary>
    /// Works in any state. It returns the view to the head camera and parks the drone camera
    /// inactive under the holder, where the next Connect reuses it.
    /// </summary>
    internal void ForceOff()
    {
        _state = State.Off;
        RestoreHead();
        if (_cam != null)
        {
            _cam.enabled = false;
            if (_holder != null) _cam.transform.SetParent(_holder.transform, false);
            _cam.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Clearing the reference stops Tick from forcing the camera off and makes Connect look it up
    /// again.
    /// </summary>
    private void RestoreHead()
    {
        if (_headCam != null) _headCam.enabled = true;
        _headCam = null;
    }

    // ---------------- per frame ----------------

    internal void Tick(float dt, in OsdInfo info)
    {
        if (_state == State.Off) return;
        // If the drone camera was destroyed outside this class, the view drops straight back to
        // the head.
        if (_cam == null) { ForceOff(); return; }
        _stateTime += dt;

        // keep the real headset camera cut while we're acting as the view
        if (_state == State.Live && _headCam != null && _headCam.enabled) _headCam.enabled = false;

        if (_state == State.Lost)
        {
            // Moves to the next of the four noise textures on every Tick, so the flicker rate
            // follows the frame rate.
            _staticFrame = (_staticFrame + 1) % _static.Length;
            SetTex(_staticMat, _static[_staticFrame]);
            // After 1.6 s of static the head view returns, and that last Tick draws no HUD.
            if (_stateTime > 1.6f) { ForceOff(); return; }   // back to your head
        }

        // Unscaled time keeps the HUD updating even when game time is slowed or stopped.
        if (Time.unscaledTime >= _nextOsd)
        {
            _nextOsd = Time.unscaledTime + OsdInterval;
            DrawOsd(in info);
        }
    }

    // ---------------- OSD ----------------

    // A small stick gauge: v in -1..1, 3px dot on an outlined 22px box.
    private void DrawStick(int x, int y, Vector2 v)
    {
        PixelFont.Rect(_osd, OsdW, OsdH, x, y, 22, 22, White);
        // Deflection moves the dot up to ±8 px from the box center at x+11, and the -1 centers the
        // 3 px dot. For example, full right stick in the box at 134 puts the dot at 134+11+8-1 =
        // 152. Stick y is subtracted because buffer rows grow downward on screen.
        int dx = x + 11 + Mathf.RoundToInt(Mathf.Clamp(v.x, -1f, 1f) * 8f) - 1;
        int dy = y + 11 - Mathf.RoundToInt(Mathf.Clamp(v.y, -1f, 1f) * 8f) - 1;
        PixelFont.FillRect(_osd, OsdW, OsdH, dx, dy, 3, 3, Green);
    }

    private void DrawOsd(in OsdInfo info)
    {
        // Clears to transparent black, so only pixels that are drawn cover the camera view.
        Array.Clear(_osd, 0, _osd.Length);

        if (_state == State.Lost)
        {
            // The title blinks at 2 Hz: 0.25 s on, then 0.25 s off.
            bool blink = (int)(_stateTime * 4f) % 2 == 0;
            PixelFont.FillRect(_osd, OsdW, OsdH, 0, OsdH / 2 - 28, OsdW, 54, Shade);
            if (blink) PixelFont.DrawCentered(_osd, OsdW, OsdH, _lostTitle, OsdH / 2 - 20, 3, Red);
            PixelFont.DrawCentered(_osd, OsdW, OsdH, "NO VIDEO", OsdH / 2 + 10, 1, White);
            Upload();
            return;
        }

        // A custom drawer replaces the whole live layout, CONNECTED splash included, but never the
        // Lost screen.
        if (CustomOsd != null)
        {
            CustomOsd(_osd);
            Upload();
            return;
        }

        bool wing = info.Type == DroneType.Wing;

        // status blocks
        if (wing) PixelFont.Draw(_osd, OsdW, OsdH, "AUTO", 8, 8, 2, Green);
        else PixelFont.Draw(_osd, OsdW, OsdH, info.Acro ? "ACRO" : "ANGLE", 8, 8, 2, info.Acro ? Amber : Green);

        if (info.Type != DroneType.Fpv)
        {
            // ARMED blinks 1/3 s on and 1/3 s off.
            bool blink = (int)(Time.unscaledTime * 3f) % 2 == 0;
            string wtag = wing ? "WING" : "WAR";
            // Right-aligned text ends at x = 312, which leaves an 8 px margin that matches the
            // left column.
            PixelFont.Draw(_osd, OsdW, OsdH, wtag, 312 - PixelFont.Measure(wtag, 2), 8, 2, Red);
            if (blink) PixelFont.Draw(_osd, OsdW, OsdH, "ARMED", 312 - PixelFont.Measure("ARMED", 1), 28, 1, Red);
        }
        else
        {
            PixelFont.Draw(_osd, OsdW, OsdH, "FPV", 312 - PixelFont.Measure("FPV", 2), 8, 2, White);
        }

        // signal bars, top right
        for (int i = 0; i < 4; i++)
            PixelFont.FillRect(_osd, OsdW, OsdH, 276 + i * 9, 50 - i * 4, 6, 6 + i * 4, Green);

        // crosshair
        int cx = StaticW, cy = StaticH;
        // Two 7 px arms leave a gap around the 2×4 post at the buffer center (160, 120).
        PixelFont.FillRect(_osd, OsdW, OsdH, cx - 10, cy, 7, 2, White);
        PixelFont.FillRect(_osd, OsdW, OsdH, cx + 4, cy, 7, 2, White);
        PixelFont.FillRect(_osd, OsdW, OsdH, cx, cy - 1, 2, 4, White);

        // artificial horizon: a step ladder that rolls with you and moves with pitch
        DrawHorizon(info.PitchDeg, info.RollDeg);

        // left column: throttle
        int thrPct = Mathf.RoundToInt(info.Throttle01 * 100f);
        PixelFont.Draw(_osd, OsdW, OsdH, "THR " + thrPct + "%", 8, 196, 1, White);
        PixelFont.Rect(_osd, OsdW, OsdH, 8, 206, 62, 8, White);
        PixelFont.FillRect(_osd, OsdW, OsdH, 9, 207, Mathf.RoundToInt(60f * info.Throttle01), 6,
            thrPct > 85 ? Amber : Green);

        string speedStr = wing
            ? Mathf.RoundToInt(info.SpeedKmh * 0.6214f) + " MPH"
            : Mathf.RoundToInt(info.SpeedKmh) + " KM/H";
        PixelFont.Draw(_osd, OsdW, OsdH, speedStr, 8, 220, 2, White);

        string altStr = "ALT " + info.AltitudeM.ToString("0.0") + "M";
        PixelFont.Draw(_osd, OsdW, OsdH, altStr, 312 - PixelFont.Measure(altStr, 2), 220, 2, White);

        // left/right control sticks
        DrawStick(134, 210, info.LeftStick);
        DrawStick(164, 210, info.RightStick);

        int secs = (int)info.FlightTime;
        string time = (secs / 60).ToString("00") + ":" + (secs % 60).ToString("00");
        PixelFont.Draw(_osd, OsdW, OsdH, time, 312 - PixelFont.Measure(time, 1), 206, 1, White);

        // "CONNECTED" splash for the first moments
        if (_stateTime < 1.4f)
        {
            PixelFont.FillRect(_osd, OsdW, OsdH, 0, OsdH / 2 - 46, OsdW, 40, Shade);
            PixelFont.DrawCentered(_osd, OsdW, OsdH, "CONNECTED", OsdH / 2 - 38, 3, Green);
        }

        Upload();
    }

    private void DrawHorizon(float pitchDeg, float rollDeg)
    {
        // pixels per degree, ladder rotated about the crosshair by -roll
        float ppd = 3.1764705f;
        // The ladder moves 3.1764705 px per degree of pitch and is clamped to ±84 px so it stays
        // inside the 240-row buffer. For example, 10° moves it about 32 rows.
        float shift = Mathf.Clamp(pitchDeg * ppd, -84f, 84f);
        float a = -rollDeg * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
        // Places a 2×2 dot every 2 px from -46 to 46 along the rolled line. The |d| < 16 gap
        // removes 15 of the 47 steps, so 32 dots are drawn.
        for (int d = -46; d <= 46; d += 2)
        {
            if (d > -16 && d < 16) continue;    // leave the middle free for the crosshair
            // At zero roll the dots start at x 114..144 and 176..206 around the crosshair.
            int x = StaticW + Mathf.RoundToInt(d * c);
            int y = StaticH + Mathf.RoundToInt(shift + d * s);
            PixelFont.FillRect(_osd, OsdW, OsdH, x, y, 2, 2, Amber);
        }
    }

    private void Upload()
    {
        // Pinning lets the managed Color32 array be passed to Unity as a raw pointer. RGBA32
        // matches Color32's 4 bytes per pixel, so the byte count is the pixel count × 4.
        var h = GCHandle.Alloc(_osd, GCHandleType.Pinned);
        try { _osdTex.LoadRawTextureData(h.AddrOfPinnedObject(), _osd.Length * 4); }
        finally { h.Free(); }
        // The texture stays readable because it is rewritten on every redraw.
        _osdTex.Apply(false, false);
    }

    // ---------------- cameras / quads ----------------

    private Camera FindHeadCamera()
    {
        // Checks active, enabled rig cameras that draw to the screen, and a stereo one is returned
        // at once. Otherwise Camera.main wins over the first non-stereo match.
        Camera fallback = null;
        var rig = Player.RigManager;
        if (rig != null)
        {
            foreach (var c in rig.GetComponentsInChildren<Camera>(false))
            {
                if (c == null || c == _cam || !c.enabled || c.targetTexture != null) continue;
                if (c.stereoTargetEye != StereoTargetEyeMask.None) return c;   // the headset pair
                fallback ??= c;
            }
        }
        var main = Camera.main;
        if (main != null && main != _cam) return main;
        return fallback;
    }

    private void EnsureCreated()
    {
        // Returns early when both objects exist. If only the camera is gone, it rebuilds the
        // camera, textures, materials and quads under the existing holder.
        if (_holder != null && _cam != null) return;

        if (_holder == null)
        {
            _holder = new GameObject("FPV_Holder");
            // Kept across scene loads, so the camera and its quads survive.
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        var camGo = new GameObject("FPV_Camera");
        // Created inactive so it renders nothing until Connect.
        camGo.SetActive(false);
        camGo.transform.SetParent(_holder.transform, false);
        _cam = camGo.AddComponent<Camera>();
        _cam.stereoTargetEye = StereoTargetEyeMask.Both;   // both eyes, one pass (URP needs XR on the camera)
        _cam.nearClipPlane = 0.03f;
        _cam.useOcclusionCulling = true;
        _cam.allowMSAA = false;                            // the headset pair's own target sets sample count
        ConfigureUrp(_cam);

        // Quad height is 2·tan(34°)·0.6 ≈ 0.81 m and the 4:3 width is ≈ 1.08 m, so the panel spans
        // the 68° vertical view at 0.6 m.
        float h = Mathf.Tan(PanelHalfFov * Mathf.Deg2Rad) * PanelDistance * 2f;
        float w = h * 4f / 3f;

        _osdTex = new Texture2D(OsdW, OsdH, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        _osdMat = OverlayMaterial(_osdTex, 4000);
        // A texture scale of -1 with an offset of 1 flips the texture vertically, so buffer row 0
        // shows at the top. This matches the top-down coordinates the HUD is drawn in.
        foreach (var prop in new[] { "_BaseMap", "_MainTex" })
        {
            if (_osdMat.HasProperty(prop))
            {
                _osdMat.SetTextureScale(prop, new Vector2(1f, -1f));
                _osdMat.SetTextureOffset(prop, new Vector2(0f, 1f));
            }
        }

        _hudQuad = Quad("FPV_HUD", camGo.transform, PanelDistance, w, h, _osdMat);

        // static-noise takeover
        _static = new Texture2D[4];
        // A fixed seed makes the four noise frames identical every time they are built, and the
        // top byte of each step gives the gray level.
        uint rng = 99;
        for (int f = 0; f < _static.Length; f++)
        {
            var px = new Color32[StaticW * StaticH];
            for (int i = 0; i < px.Length; i++)
            {
                rng = rng * 1664525u + 1013904223u;
                byte v = (byte)(rng >> 24);
                // Rows where (row + 7·frame) mod 23 is 0 or 1 are darkened to a third, and the
                // per-frame offset makes the bands jump between frames.
                if ((i / StaticW + f * 7) % 23 < 2) v /= 3;   // scan bands
                px[i] = new Color32(v, v, v, 255);
            }
            var t = new Texture2D(StaticW, StaticH, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            t.SetPixels32(px);
            // Frees the CPU-side copy, because the noise textures are never rewritten.
            t.Apply(false, true);
            _static[f] = t;
        }
        // Queue 3990 draws the static before the HUD at 4000, so the Lost text stays on top of the
        // noise.
        _staticMat = OverlayMaterial(_static[0], 3990);
        // Placed slightly behind the HUD and 2.5 times larger so the noise fills the view beyond
        // the panel's edges.
        _staticQuad = Quad("FPV_Static", camGo.transform, 0.62f, w * 2.5f, h * 2.5f, _staticMat);
        _staticQuad.SetActive(false);
    }

    // A camera we create needs a UniversalAdditionalCameraData with XR rendering allowed
    // so it can render to the headset.
    private static void ConfigureUrp(Camera cam)
    {
        // Failures are only logged, and the camera is still used without these settings.
        try
        {
            var data = cam.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) data = cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
            data.allowXRRendering = true;
            data.renderType = CameraRenderType.Base;
            data.renderPostProcessing = true;
            data.renderShadows = false;
            data.antialiasing = AntialiasingMode.None;
            data.requiresDepthOption = CameraOverrideOption.Off;
            data.requiresColorOption = CameraOverrideOption.Off;
        }
        catch (Exception e)
        {
            DroneMod.Log.Warning("Couldn't configure the FPV camera for URP: " + e.Message);
        }
    }

    /// <summary>
    /// Creates a collider-less quad at local distance z in front of the parent, scaled to w × h,
    /// that casts and receives no shadows.
    /// </summary>
    private static GameObject Quad(string name, Transform parent, float z, float w, float h, Material mat)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, 0f, z);
        go.transform.localScale = new Vector3(w, h, 1f);
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    /// <summary>
    /// Tries the shaders in order and throws if none is found. The white tint leaves the texture
    /// colors unchanged.
    /// </summary>
    private static Material OverlayMaterial(Texture tex, int queue)
    {
        var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) throw new Exception("no unlit shader available for the HUD");

        var mat = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = queue };
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
        if (tex != null) SetTex(mat, tex);
        return mat;
    }

    /// <summary>
    /// Sets both the URP and the built-in texture slot, so either shader shows the texture.
    /// </summary>
    private static void SetTex(Material mat, Texture tex)
    {
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
    }
}
