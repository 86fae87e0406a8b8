using System;
using AC130;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.Rendering;

namespace FpvDrone;

/// <summary>Stereo video goggles with an OSD, seen through a drone's camera. While the video is
/// live the headset's own camera is switched off; when it is lost, static shows for a moment
/// before the view is handed back.</summary>
internal class FpvGoggles
{
	/// <summary>
	/// The OSD buffer is written top row first and uploaded raw, so its length must stay OsdW*OsdH
	/// for the byte count in Upload.
	/// </summary>
	internal const int OsdW = 320;
	internal const int OsdH = 240;
	/// <summary>
	/// The static frames are half the OSD size.
	/// </summary>
	private const int StaticW = 160;
	private const int StaticH = 120;

	private const float PanelDistance = 0.6f;    // metres
	// vertical half-angle of the HUD panel; the panel is 4:3 like the OSD texture
	internal const float PanelHalfFov = 34f;

	private static readonly Color32 White = new(235, 240, 255, 255);
	private static readonly Color32 Green = new(60, 255, 120, 255);
	private static readonly Color32 Red = new(255, 50, 40, 255);
	private static readonly Color32 Amber = new(255, 190, 40, 255);
	private static readonly Color32 Shade = new(0, 0, 0, 200);

	/// <summary>
	/// One byte per channel, four per pixel; Upload passes _osd.Length * 4 bytes.
	/// </summary>
	private readonly Color32[] _osd = new Color32[OsdW * OsdH];

	// Off  --Connect-->  Live  --LinkLost-->  Lost (title + static)  --time out-->  Off
	private enum State { Off, Live, Lost }

	internal struct OsdInfo
	{
		public DroneType Type;
		public bool Acro, Travel;
		public float Throttle01, SpeedKmh, AltitudeM, FlightTime, PitchDeg, RollDeg;
		public Vector2 LeftStick, RightStick;
	}

	// seconds between OSD redraws
	internal float OsdInterval = 0.1f;
	private string _lostTitle = "SIGNAL LOST";

	// When set, draws the whole live OSD in place of the built-in one.
	internal Action<Color32[]> CustomOsd;
	private GameObject _holder;
	private Camera _cam;
	private Camera _headCam;
	private GameObject _hudQuad;
	private GameObject _staticQuad;
	private Material _osdMat;
	private Material _staticMat;
	private Texture2D _osdTex;
	private Texture2D[] _static;
	private int _staticFrame;
	private State _state;
	private float _stateTime;
	private float _nextOsd;

	internal bool Visible => _state != State.Off;

	/// <summary>Parent the video+OSD camera to the drone's mount, copy the head camera's settings
	/// and switch the head camera off while the video is live.</summary>
	internal void Connect(Transform cameraMount, float uptiltDeg)
	{
		// Rebuilds the camera and quads if anything destroyed them since the last connect.
		EnsureCreated();
		RestoreHead();
		_headCam = FindHeadCamera();
		if (_headCam == null)
			throw new Exception("couldn't find your headset camera");

		_cam.cullingMask = _headCam.cullingMask;
		_cam.clearFlags = _headCam.clearFlags;
		_cam.backgroundColor = _headCam.backgroundColor;
		// At least 100 m, so a headset with a short far plane still shows distant terrain from the
		// drone.
		_cam.farClipPlane = Mathf.Max(_headCam.farClipPlane, 100f);
		// Ten above the head camera so this camera draws after it.
		_cam.depth = _headCam.depth + 10;

		_cam.transform.SetParent(cameraMount, false);
		_cam.transform.localPosition = Vector3.zero;
		// A positive uptilt pitches the view up, hence the minus on the X rotation.
		_cam.transform.localRotation = Quaternion.Euler(-uptiltDeg, 0, 0);
		_cam.transform.localScale = Vector3.one;

		_hudQuad.SetActive(true); _staticQuad.SetActive(false);
		_cam.gameObject.SetActive(true); _cam.enabled = true;
		// Switched off last, once the drone camera is active, so a frame never goes without a
		// camera.
		_headCam.enabled = false;
		_state = State.Live; _stateTime = 0; _nextOsd = 0;
	}

	/// <summary>The video dropped out: show the title over static for a moment before switching
	/// off.</summary>
	internal void LinkLost(string title)
	{
		// A link loss while already off would otherwise turn static on with no camera running.
		if (_state == State.Off) return;
		_lostTitle = title;
		_state = State.Lost; _stateTime = 0; _nextOsd = 0;
		// World position is kept so the last view stays put while the drone may be destroyed.
		if (_cam != null) _cam.transform.SetParent(_holder.transform, true);
		if (_staticQuad != null) _staticQuad.SetActive(true);
	}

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
	/// The reference is cleared even when the camera is gone, so a later restore never touches a
	/// stale camera.
	/// </summary>
	private void RestoreHead() { if (_headCam != null) _headCam.enabled = true; _headCam = null; }

	internal void Tick(float dt, in OsdInfo info)
	{
		if (_state == State.Off) return;
		// The camera was destroyed from outside; switch off and give the head its view back.
		if (_cam == null) { ForceOff(); return; }
		_stateTime += dt;

		// Keep the head camera off for as long as the video is live, in case something
		// re-enables it.
		if (_state == State.Live && _headCam != null && _headCam.enabled)
			_headCam.enabled = false;

		if (_state == State.Lost)
		{
			// Advances one noise frame every tick, so static flicker follows the frame rate.
			_staticFrame = (_staticFrame + 1) % _static.Length;
			SetTex(_staticMat, _static[_staticFrame]);
			// Static shows for 1.6 seconds after the loss, then the goggles switch off.
			if (_stateTime > 1.6f) { ForceOff(); return; }
		}

		// Unscaled time keeps the OSD redrawing while the game is paused or slowed.
		if (Time.unscaledTime >= _nextOsd)
		{
			_nextOsd = Time.unscaledTime + OsdInterval;
			DrawOsd(info);
		}
	}

	private void DrawStick(int x, int y, Vector2 v)
	{
		PixelFont.Rect(_osd, OsdW, OsdH, x, y, 22, 22, White);
		// The dot moves up to 8 px from the 22 px box centre; the -1 centres the 3 px dot. Stick
		// (1,1) puts it at (x+18, y+2).
		int px = x + 11 + Mathf.RoundToInt(Mathf.Clamp(v.x, -1f, 1f) * 8) - 1;
		int py = y + 11 - Mathf.RoundToInt(Mathf.Clamp(v.y, -1f, 1f) * 8) - 1;
		PixelFont.FillRect(_osd, OsdW, OsdH, px, py, 3, 3, Green);
	}

	private void DrawOsd(in OsdInfo info)
	{
		// Clearing to transparent black lets the video show through everything the OSD doesn't
		// draw.
		Array.Clear(_osd, 0, _osd.Length);

		if (_state == State.Lost)
		{
			// Toggles every quarter second: at _stateTime 0.3 the title shows, at 0.3 plus 0.25 it
			// hides.
			bool blink = (int)(_stateTime * 4f) % 2 == 0;
			PixelFont.FillRect(_osd, OsdW, OsdH, 0, 92, OsdW, 54, Shade);
			if (blink) PixelFont.DrawCentered(_osd, OsdW, OsdH, _lostTitle, 100, 3, Red);
			PixelFont.DrawCentered(_osd, OsdW, OsdH, "NO VIDEO", 130, 1, White);
			Upload();
			return;
		}

		if (CustomOsd != null)
		{
			// The custom drawer gets a cleared buffer and nothing else is drawn over it.
			CustomOsd(_osd);
			Upload();
			return;
		}

		// Flight mode top-left
		bool auto = info.Type == DroneType.Wing;
		bool acro = info.Type == DroneType.Missile;
		if (auto) PixelFont.Draw(_osd, OsdW, OsdH, "AUTO", 8, 8, 2, Green, true);
		else if (acro) PixelFont.Draw(_osd, OsdW, OsdH, "ACRO", 8, 8, 2, Amber, true);
		else PixelFont.Draw(_osd, OsdW, OsdH, info.Travel ? "TRAVEL" : info.Acro ? "ACRO" : "ANGLE",
			8, 8, 2, info.Acro && !info.Travel ? Amber : Green, true);
		if (info.Type != DroneType.Normal)
		{
			bool blink = (int)(Time.unscaledTime * 3f) % 2 == 0;
			string tag = auto ? "WING" : acro ? "MSL" : "WAR";
			PixelFont.Draw(_osd, OsdW, OsdH, tag, 312 - PixelFont.Measure(tag, 2), 8, 2, Red, true);
			if (blink) PixelFont.Draw(_osd, OsdW, OsdH, "ARMED", 312 - PixelFont.Measure("ARMED", 1), 28, 1, Red, true);
		}
		else PixelFont.Draw(_osd, OsdW, OsdH, "FPV", 312 - PixelFont.Measure("FPV", 2), 8, 2, White, true);
		// Signal bars, top right.
		for (int i = 0; i < 4; i++)
			PixelFont.FillRect(_osd, OsdW, OsdH, 276 + i * 9, 50 - i * 4, 6, 6 + i * 4, Green);

		// Fixed centre mark.
		int cx = OsdW / 2, cy = OsdH / 2;
		PixelFont.FillRect(_osd, OsdW, OsdH, cx - 10, cy, 7, 2, White);
		PixelFont.FillRect(_osd, OsdW, OsdH, cx + 4, cy, 7, 2, White);
		PixelFont.FillRect(_osd, OsdW, OsdH, cx, cy - 1, 2, 4, White);

		// horizon line, moved by pitch and rotated by roll
		DrawHorizon(info.PitchDeg, info.RollDeg);
		// Throttle, speed and altitude along the bottom, the sticks between them.
		int throttle = Mathf.RoundToInt(info.Throttle01 * 100f);
		PixelFont.Draw(_osd, OsdW, OsdH, "THR " + throttle + "%", 8, 196, 1, White, true);
		PixelFont.Rect(_osd, OsdW, OsdH, 8, 206, 62, 8, White);
		// The bar fills up to 60 px inside the 62 px frame; a throttle of 0.5 gives 30 px.
		PixelFont.FillRect(_osd, OsdW, OsdH, 9, 207, Mathf.RoundToInt(60f * info.Throttle01), 6,
			throttle > 85 ? Amber : Green);
		// Wing and missile show miles per hour: 100 km/h reads "62 MPH".
		string speed = auto || acro
			? Mathf.RoundToInt(info.SpeedKmh * 0.6214f) + " MPH"
			: Mathf.RoundToInt(info.SpeedKmh) + " KM/H";
		PixelFont.Draw(_osd, OsdW, OsdH, speed, 8, 220, 2, White, true);
		string alt = "ALT " + info.AltitudeM.ToString("0.0") + "M";
		PixelFont.Draw(_osd, OsdW, OsdH, alt, 312 - PixelFont.Measure(alt, 2), 220, 2, White, true);
		DrawStick(134, 210, info.LeftStick);
		DrawStick(164, 210, info.RightStick);

		// Whole seconds as mm:ss; 125.7 s reads "02:05". Minutes are not capped at 99.
		int t = (int)info.FlightTime;
		string clock = (t / 60).ToString("00") + ":" + (t % 60).ToString("00");
		PixelFont.Draw(_osd, OsdW, OsdH, clock, 312 - PixelFont.Measure(clock, 1), 206, 1, White, true);

		// The banner shows for the first 1.4 seconds after connecting.
		if (_stateTime < 1.4f)
		{
			PixelFont.FillRect(_osd, OsdW, OsdH, 0, 74, OsdW, 40, Shade);
			PixelFont.DrawCentered(_osd, OsdW, OsdH, "CONNECTED", 82, 3, Green);
		}
		Upload();
	}

	/// <summary>Dotted horizon line through the centre, shifted by pitch and rotated by roll,
	/// with the middle left open.</summary>
	private void DrawHorizon(float pitchDeg, float rollDeg)
	{
		// Pitch is clamped to ±84 px, about ±26 degrees.
		float px = 3.1764705f;   // pixels per degree of pitch
		float dip = Mathf.Clamp(pitchDeg * px, -84f, 84f);
		float a = -rollDeg * Mathf.Deg2Rad;
		float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
		// Dots every 2 px across ±46 px, skipping the middle 30 px.
		for (int x = -46; x <= 46; x += 2)
		{
			if (x > -16 && x < 16) continue;     // centre gap
			int sx = OsdW / 2 + Mathf.RoundToInt(x * cos);
			int sy = OsdH / 2 + Mathf.RoundToInt(dip + x * sin);
			PixelFont.FillRect(_osd, OsdW, OsdH, sx, sy, 2, 2, Amber);
		}
	}

	private void Upload()
	{
		// Pinned so the GC cannot move the array while the native texture copies it.
		var h = System.Runtime.InteropServices.GCHandle.Alloc(_osd, System.Runtime.InteropServices.GCHandleType.Pinned);
		try { _osdTex.LoadRawTextureData(h.AddrOfPinnedObject(), _osd.Length * 4); }
		finally { h.Free(); }
		// No mipmaps, and the texture stays readable for the next upload.
		_osdTex.Apply(false, false);
	}

	// ---------------- geometry / rendering setup

	private Camera FindHeadCamera()
	{
		Camera stereo = null;
		var rm = Player.RigManager;
		if (rm != null)
		{
			foreach (var cam in rm.GetComponentsInChildren<Camera>())
			{
				if (cam == null || cam == _cam || !cam.enabled || cam.targetTexture != null) continue;
				// A camera rendering to an eye wins at once; otherwise the first enabled camera is
				// kept as a fallback.
				if (cam.stereoTargetEye != StereoTargetEyeMask.None) return cam;
				stereo ??= cam;
			}
		}
		var main = Camera.main;
		// Camera.main is preferred over the rig search whenever it exists and isn't the drone
		// camera.
		return main != null && main != _cam ? main : stereo;
	}

	private void EnsureCreated()
	{
		// rebuild if anything destroyed the camera
		if (_holder != null && _cam != null) return;
		if (_holder == null) { _holder = new GameObject("FPV_Holder"); UnityEngine.Object.DontDestroyOnLoad(_holder); }

		var go = new GameObject("FPV_Camera");
		go.SetActive(false);
		go.transform.SetParent(_holder.transform, false);
		_cam = go.AddComponent<Camera>();
		// render to both eyes
		_cam.stereoTargetEye = StereoTargetEyeMask.Both;

		// cheaper rendering: no MSAA, occlusion culling on
		_cam.nearClipPlane = 0.03f;
		_cam.useOcclusionCulling = true;
		_cam.allowMSAA = false;
		ConfigureUrp(_cam);

		// video panel
		float height = Mathf.Tan(PanelHalfFov * Mathf.Deg2Rad) * PanelDistance * 2f;
		float width = height * 4f / 3f;
		_osdTex = new Texture2D(OsdW, OsdH, TextureFormat.RGBA32, false)
		{ filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
		_osdMat = OverlayMaterial(_osdTex, 4000);
		// the OSD is drawn top row first; flip V so it reads the right way up
		foreach (string prop in new[] { "_BaseMap", "_MainTex" })
		{
			if (_osdMat.HasProperty(prop))
			{
				_osdMat.SetTextureScale(prop, new Vector2(1f, -1f));
				_osdMat.SetTextureOffset(prop, new Vector2(0f, 1f));
			}
		}
		_hudQuad = Quad("FPV_HUD", go.transform, PanelDistance, width, height, _osdMat);

		// a few pre-built noise frames flashed at the panel when video drops
		_static = new Texture2D[4];
		// A fixed seed makes the static frames the same every time they are built.
		uint seed = 99;
		for (int f = 0; f < _static.Length; f++)
		{
			var px = new Color32[StaticW * StaticH];
			for (int i = 0; i < px.Length; i++)
			{
				seed = seed * 1664525u + 1013904223u;
				// The top byte of the linear congruential step is used as its low bits repeat
				// quickly.
				byte v = (byte)(seed >> 24);
				// drifting scan-line banding so successive frames aren't identical
				if ((i / StaticW + f * 7) % 23 < 2) v = (byte)(v / 3);
				px[i] = new Color32(v, v, v, 255);
			}
			var t = new Texture2D(StaticW, StaticH, TextureFormat.RGBA32, false)
			{ filterMode = FilterMode.Point, hideFlags = HideFlags.DontUnloadUnusedAsset };
			t.SetPixels32(px);
			// The pixel copy is released once uploaded; these frames are never written again.
			t.Apply(false, true);
			_static[f] = t;
		}
		// Queue 3990 draws just under the OSD at 4000, so the title sits over the static.
		_staticMat = OverlayMaterial(_static[0], 3990);
		// Static sits a little behind the HUD and 2.5 times larger, filling the view past the
		// panel edges.
		_staticQuad = Quad("FPV_Static", go.transform, 0.62f, width * 2.5f, height * 2.5f, _staticMat);
		_staticQuad.SetActive(false);
	}

	/// <summary>The game renders through URP; give the camera the additional camera data URP
	/// uses, set up as a base camera for both eyes.</summary>
	private static void ConfigureUrp(Camera cam)
	{
		try
		{
			var data = cam.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
			if (data == null) data = cam.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
			data.allowXRRendering = true;
			data.renderType = UnityEngine.Rendering.Universal.CameraRenderType.Base;
			data.renderPostProcessing = true;
			data.renderShadows = false;
			data.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.None;
			data.requiresDepthOption = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;
			data.requiresColorOption = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;
		}
		catch (Exception e) { DroneMod.Log.Warning("Couldn't configure the FPV camera for URP: " + e.Message); }
	}

	private static GameObject Quad(string name, Transform parent, float z, float w, float h, Material mat)
	{
		var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
		g.name = name;
		// The collider is removed so the panel never collides with the world.
		UnityEngine.Object.Destroy(g.GetComponent<Collider>());
		g.transform.SetParent(parent, false);
		g.transform.localPosition = new Vector3(0, 0, z);
		g.transform.localScale = new Vector3(w, h, 1);
		var r = g.GetComponent<Renderer>();
		r.sharedMaterial = mat;
		r.shadowCastingMode = ShadowCastingMode.Off;
		r.receiveShadows = false;
		return g;
	}

	/// <summary>Unlit overlay material at the given render queue.</summary>
	private static Material OverlayMaterial(Texture tex, int queue)
	{
		// The first shader found is used; with none the goggles cannot be built and Connect
		// throws.
		Shader shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default")
			?? Shader.Find("Universal Render Pipeline/Unlit")
			?? throw new Exception("no unlit shader available for the HUD");
		var mat = new Material(shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
		mat.renderQueue = queue;
		if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
		if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
		if (tex != null) SetTex(mat, tex);
		return mat;
	}

	private static void SetTex(Material mat, Texture tex)
	{
		if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
		if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
	}
}
