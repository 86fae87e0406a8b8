using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace LensFx;

/// <summary>
/// Blur the faces near the player at a coarse resolution (12 by 12): every humanoid character's
/// but your own.
///
/// Every face gets one texture. It is filled from a 12 by 12 render taken of the head by a
/// camera of its own — and where that render comes back as nothing but the clear colour, which
/// is where the camera isn't drawing, each pixel is worked out from the head's pose instead.
/// </summary>
internal static class FaceBlur
{
	private const int MaxFaces = 6;
	private const int Pixels = 12;
	private const int ShotsBeforeCheck = 4;
	private const float ScanEvery = 1f;
	private const float MaxDistance = 40f;
	private const float MinDistance = 0.3f;

	/// <summary>The radius of the patch on a head of a 1.76 tall avatar.</summary>
	private const float RadiusOf176 = 0.21f;
	private const float CenterAbove = 0.07f;
	private const float InFront = 0.24f;

	private static Feed _feed;
	private static Camera _cam;
	private static Mesh _square;
	private static float _nextScan;
	private static int _turn;
	private static bool _anyShown;

	internal static void OnLevelLoaded()
	{
		// The camera test runs again in every level. Shots are reset and pictures re-blanked so
		// the new test cannot read a picture from the last level.
		_feed = Feed.Unknown;

		foreach (Face f in _faces)
		{
			if (f == null) continue;
			f.Shots = 0;
			Blank(f);
			// Until the new test decides, faces show the drawn picture.
			if (f.Mat != null && f.Drawn != null) Show(f, f.Drawn);
		}
	}

	internal static void Tick()
	{
		Transform head = LensFxMod.Blur.Value ? Player.Head : null;
		// Hiding runs only once after the blur turns off or the head is lost; the flag skips it on
		// later frames.
		if (head == null) { if (_anyShown) HideAll(); return; }

		if (Time.unscaledTime >= _nextScan) Scan(head.position);

		Vector3 eye = head.position;
		_anyShown = false;

		foreach (Face f in _faces)
		{
			if (f == null) continue;
			f.Visible = Place(f, eye, head.forward);
			if (f.Go != null && f.Go.activeSelf != f.Visible) f.Go.SetActive(f.Visible);
			if (f.Visible) _anyShown = true;
		}

		Face draw = _anyShown ? NextFace() : null;
		if (draw == null)
		{
			// One camera serves every face and is retargeted each frame. It is switched off when
			// nothing is to be filmed.
			if (_cam != null && _cam.enabled) _cam.enabled = false;
			return;
		}

		// Drawn first: it is that picture that shows while it isn't yet known whether the camera draws.
		if (_feed != Feed.Camera) Draw(draw, eye);
		if (_feed != Feed.Drawn) Shoot(draw, eye);
		else if (_cam != null && _cam.enabled) _cam.enabled = false;

		// Once per level, after a few shots of the same face.
		if (_feed == Feed.Unknown && draw.Shots >= ShotsBeforeCheck) CheckCamera(draw);
	}

	/// <summary>The next visible face, in turn — one a frame.</summary>
	private static Face NextFace()
	{
		// The turn moves on before each test, so a lone visible face is still found, and several
		// faces take one frame each in rotation. With three visible, each texture is refreshed
		// every third frame.
		for (int i = 0; i < MaxFaces; i++) { _turn = (_turn + 1) % MaxFaces; if (_faces[_turn] != null && _faces[_turn].Visible) return _faces[_turn]; }
		return null;
	}

	private static void HideAll()
	{
		_anyShown = false;
		foreach (Face f in _faces) if (f?.Go != null) f.Go.SetActive(false);
		if (_cam != null && _cam.enabled) _cam.enabled = false;
	}

	/// <summary>Put the quad on this frame's head; true if it should show.</summary>
	private static bool Place(Face f, Vector3 eye, Vector3 forward)
	{
		if (f.Avatar == null || f.Head == null || !f.Avatar.isActiveAndEnabled || f.Head.lossyScale.sqrMagnitude < 1e-5f) return false;

		// Up the head, the way from the neck to it.
		Vector3 up = f.Neck != null ? (f.Head.position - f.Neck.position).normalized : Vector3.up;

		// The middle a little above the head bone.
		f.Center = f.Head.position + up * (CenterAbove * f.Scale);

		Vector3 toward = f.Center - eye;
		float distance = toward.magnitude;
		// Faces closer than MinDistance, past MaxDistance, or more than about 81° off the view
		// direction are not shown.
		if (distance < MinDistance || distance > MaxDistance || Vector3.Dot(toward / distance, forward) < 0.15f) return false;

		if (f.Go == null) Build(f);

		Transform t = f.Go.transform;
		if (t.parent != f.Head) t.SetParent(f.Head, false);

		// Out in front of the head by its size, and shrunk so that it still covers the same angle.
		f.Offset = Mathf.Min(InFront * f.Scale, distance * 0.45f);
		// This shrinks the quad so that, pulled toward the eye, it covers the same angle as a
		// patch at the head. With Scale 1, size 1 and distance 2: Offset = min(0.24, 0.9) = 0.24,
		// radius = 0.21 × 1.76 / 2 ≈ 0.185.
		float radius = RadiusOf176 * f.Scale * Mathf.Clamp(LensFxMod.FaceSize.Value, 0.5f, 3f) * (distance - f.Offset) / distance;

		Vector3 inSight = toward / distance;
		t.SetPositionAndRotation(f.Center - inSight * f.Offset, Quaternion.LookRotation(inSight, Vector3.up));
		// The quad is a child of the head and the mesh spans -1..1, so the head's own scale is
		// divided out to leave a world half-width of radius.
		t.localScale = Vector3.one * (radius / Mathf.Max(Mathf.Abs(f.Head.lossyScale.x), 0.0001f));
		return true;
	}

	/// <summary>Aim the face camera at the head — into its own texture.</summary>
	private static void Shoot(Face f, Vector3 eye)
	{
		if (!EnsureCamera()) return;

		Vector3 toward = f.Center - eye;
		float distance = toward.magnitude;
		float radius = RadiusOf176 * f.Scale * Mathf.Clamp(LensFxMod.FaceSize.Value, 0.5f, 3f);

		_cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(toward / distance, Vector3.up));
		// The angle just fits the patch radius at the head. A radius of 0.21 at distance 2 gives
		// 2·atan(0.105) ≈ 12°.
		_cam.fieldOfView = 2f * Mathf.Atan(radius / distance) * Mathf.Rad2Deg;

		// From just behind the quad's own plane, so the quad itself isn't in the picture.
		_cam.nearClipPlane = Mathf.Max(0.02f, distance - f.Offset + 0.02f);
		_cam.farClipPlane = distance + 30f;

		_cam.targetTexture = f.Picture;
		if (!_cam.enabled) _cam.enabled = true;
		f.Shots++;
	}

	/// <summary>One colour all over: the camera isn't drawing.</summary>
	private static void CheckCamera(Face f)
	{
		// The active render texture is restored even if reading fails.
		RenderTexture was = RenderTexture.active;
		var look = new Texture2D(Pixels, Pixels, TextureFormat.RGBA32, false);
		bool blank = true;
		try
		{
			RenderTexture.active = f.Picture;
			look.ReadPixels(new Rect(0, 0, Pixels, Pixels), 0, 0, false);
			Il2CppStructArray<Color32> px = look.GetPixels32();
			// Channels may differ by a total of 3 from the first pixel and still count as one
			// colour. A picture that was never rendered stays the magenta that Blank left.
			for (int i = 1; i < px.Length && blank; i++)
				blank = Math.Abs(px[i].r - px[0].r) + Math.Abs(px[i].g - px[0].g) + Math.Abs(px[i].b - px[0].b) <= 3;
		}
		finally { RenderTexture.active = was; Object.Destroy(look); }

		_feed = blank ? Feed.Drawn : Feed.Camera;
		LensFxMod.Log.Msg(blank
						  	  ? "Pixelated faces: the camera isn't drawing here, so they're drawn from where each head faces"
						  	  : "Pixelated faces: live from the camera");

		if (blank) return;

		// The camera draws: show its picture on every face.
		foreach (Face g in _faces) if (g?.Mat != null && g.Picture != null) Show(g, g.Picture);
	}

	/// <summary>
	/// Draw the face from the head's pose: each pixel is a point on a sphere around the head's
	/// middle, and where that point lies on the head — eyes, mouth, hair, skin — gives its colour.
	/// </summary>
	private static void Draw(Face f, Vector3 eye)
	{
		// The sight straight at the head and, across it, the axes of the picture.
		Vector3 toHead = (f.Center - eye).normalized;
		Vector3 right = Vector3.Cross(Vector3.up, toHead).normalized;
		Vector3 up = Vector3.Cross(toHead, right);

		// And the head's own: up off the neck, across from shoulder to shoulder, and where it faces.
		Vector3 headUp = f.Neck != null ? (f.Head.position - f.Neck.position).normalized : f.Head.up;
		Vector3 across = f.LeftArm != null && f.RightArm != null ? f.RightArm.position - f.LeftArm.position : f.Head.right;
		// Flattening against the head's up keeps the three head axes at right angles, so the
		// facing axis from the cross product is a true unit vector.
		across = Vector3.ProjectOnPlane(across, headUp).normalized;
		Vector3 facing = Vector3.Cross(across, headUp);

		float acrossRight = Vector3.Dot(right, across), upRight = Vector3.Dot(up, across), sightRight = Vector3.Dot(toHead, across);
		float acrossUp = Vector3.Dot(right, headUp), upUp = Vector3.Dot(up, headUp), sightUp = Vector3.Dot(toHead, headUp);
		float acrossAt = Vector3.Dot(right, facing), upAt = Vector3.Dot(up, facing), sightAt = Vector3.Dot(toHead, facing);

		int s = (int)(Time.time * 10);

		for (int y = 0; y < Pixels; y++)
		for (int x = 0; x < Pixels; x++)
		{
			// Pixel centres map to -1..1 and are divided by 0.8, so the head is a disk filling 80%
			// of the picture. The corner pixel x=0 lands at -1.146, outside the disk.
			float a = ((x + 0.5f) / Pixels * 2f - 1f) / 0.8f;
			float b = ((y + 0.5f) / Pixels * 2f - 1f) / 0.8f;
			float onHead = 1f - a * a - b * b;

			// Changes ten times a second.
			int noise = ((x * 73856093) ^ (y * 19349663) ^ (s * 83492791)) & 15;

			int r, g, bl;
			if (onHead <= 0f)
			{
				r = 44 + noise; g = 46 + noise; bl = 50 + noise; // past the head's own edge: the background
			}
			else
			{
				// This is the depth of a unit sphere at that pixel. The visible point lies toward
				// the viewer, hence the minus along the sight.
				float depth = (float)Math.Sqrt(onHead);
				// These are the dot products of that sphere point with the head's own axes:
				// across, up and facing.
				float acrossAmt = a * acrossRight + b * upRight - depth * sightRight;
				float upAmt = a * acrossUp + b * upUp - depth * sightUp;
				float facingAmt = a * acrossAt + b * upAt - depth * sightAt;

				float sideAmt = Math.Abs(acrossAmt);
				bool eyes = facingAmt > 0f && sideAmt > 0.2f && sideAmt < 0.5f && upAmt > 0.08f && upAmt < 0.33f;
				bool mouth = facingAmt > 0f && sideAmt < 0.3f && upAmt > -0.56f && upAmt < -0.34f;

				// Anything high on the head or on its back half is hair. This is tested before
				// eyes and mouth, so it wins over them.
				bool hair = upAmt > 0.45f || facingAmt < -0.25f;

				if (hair)          { r = 38;  g = 28;  bl = 22;  } // hair and the back of the head
				else if (eyes)     { r = 44;  g = 34;  bl = 32;  }
				else if (mouth)    { r = 132; g = 72;  bl = 64;  }
				else               { r = 190; g = 146; bl = 120; } // skin

				// Shading runs from 0.6 to 1, brighter toward the front and the top.
				float shade = 0.6f + 0.4f * Math.Clamp(facingAmt * 0.6f + upAmt * 0.3f + 0.3f, 0f, 1f);
				r  = (int)(r  * shade) + noise - 7;
				g  = (int)(g  * shade) + noise - 7;
				bl = (int)(bl * shade) + noise - 7;
			}

			int i = y * Pixels + x;
			f.Px[i].r = (byte)Math.Clamp(r,  0, 255);
			f.Px[i].g = (byte)Math.Clamp(g,  0, 255);
			f.Px[i].b = (byte)Math.Clamp(bl, 0, 255);
			f.Px[i].a = 255;
		}

		f.Drawn.SetPixels32(f.Px);
		f.Drawn.Apply(false, false);
	}

	private static bool EnsureCamera()
	{
		if (_cam != null) return true;

		Camera head = NightVision.Intensifier.FindHeadCamera();
		if (head == null) return false;

		var go = new GameObject("IxvaVel_FaceBlur_Camera");
		_cam = go.AddComponent<Camera>();
		_cam.stereoTargetEye = StereoTargetEyeMask.None; // a stereo targetTexture needs texture arrays
		// A lower depth makes it render before the head camera, with the same layers that camera
		// sees.
		_cam.depth = head.depth - 10;
		_cam.cullingMask = head.cullingMask;
		_cam.clearFlags = CameraClearFlags.SolidColor;
		_cam.backgroundColor = new Color(0.12f, 0.12f, 0.12f, 1f);
		_cam.allowHDR = false;
		_cam.allowMSAA = false;
		_cam.aspect = 1f;

		// Kept out of the headset's XR rendering, and as cheap as it goes.
		try
		{
			var urp = go.GetComponent<UniversalAdditionalCameraData>() ?? go.AddComponent<UniversalAdditionalCameraData>();
			urp.allowXRRendering = false;
			urp.renderType = CameraRenderType.Base;
			urp.renderPostProcessing = false;
			urp.renderShadows = false;
			urp.antialiasing = AntialiasingMode.None;
			urp.requiresDepthOption = CameraOverrideOption.Off;
			urp.requiresColorOption = CameraOverrideOption.Off;
		}
		catch (Exception e) { LensFxMod.Log.Msg($"Face camera: {e.Message}"); }

		return true;
	}

	private static void Scan(Vector3 from)
	{
		_nextScan = Time.unscaledTime + ScanEvery;
		_found.Clear();

		var all = Object.FindObjectsOfType<Il2CppSLZ.VRMK.Avatar>();
		RigManager rig = Player.RigManager;

		foreach (Il2CppSLZ.VRMK.Avatar a in all)
		{
			if (a == null || !a.isActiveAndEnabled) continue;
			// Your own avatar is skipped.
			if (rig != null && a.transform.IsChildOf(rig.transform)) continue; // yourself

			Animator anim = a.animator;
			if (anim == null || !anim.isHuman) continue;
			if (anim.GetBoneTransform(HumanBodyBones.Head) == null) continue; // no head bone
			if (a.GetComponentInChildren<SkinnedMeshRenderer>(false) == null) continue; // no body there yet

			_found.Add(a);
		}

		// The nearest avatars come first, and only MaxFaces are kept.
		_found.Sort((a, b) => (a.transform.position - from).sqrMagnitude.CompareTo((b.transform.position - from).sqrMagnitude));
		if (_found.Count > MaxFaces) _found.RemoveRange(MaxFaces, _found.Count - MaxFaces);

		// Keep those we already have where they are — each one means a quad, a material and a
		// texture — and free the slots of the others.
		foreach (Face f in _faces)
		{
			if (f == null) continue;
			// A freed slot keeps its quad, material and textures for the next avatar.
			if (f.Avatar == null || !_found.Contains(f.Avatar)) f.Avatar = null;
		}

		foreach (Il2CppSLZ.VRMK.Avatar a in _found)
		{
			bool already = false;
			foreach (Face f in _faces) if (f != null && f.Avatar == a) already = true;
			if (already) continue;

			for (int i = 0; i < MaxFaces; i++)
			{
				_faces[i] ??= new Face();
				Face f = _faces[i];
				if (f.Avatar != null) continue;

				Animator anim = a.animator;
				f.Avatar = a;
				f.Head = anim.GetBoneTransform(HumanBodyBones.Head);
				f.Neck = anim.GetBoneTransform(HumanBodyBones.Neck) ?? anim.GetBoneTransform(HumanBodyBones.Chest);
				f.LeftArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
				f.RightArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
				// This is the height relative to 1.76, clamped to 0.3..4. A height of 1.5 gives
				// 0.852, and a height at or below 0.3 counts as 1.
				f.Scale = Mathf.Clamp(a.height > 0.3f ? a.height / 1.76f : 1f, 0.3f, 4f);
				break;
			}
		}
	}

	private static void Build(Face f)
	{
		if (f.Drawn == null)
		{
			// Point filtering keeps the 12×12 blocks hard-edged. DontUnloadUnusedAsset keeps the
			// asset alive through unused-asset unloads between levels.
			f.Drawn = new Texture2D(Pixels, Pixels, TextureFormat.RGBA32, false) { name = "IxvaVel_Face", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
			f.Px = new Color32[Pixels * Pixels];
		}
		if (f.Picture == null)
		{
			// The 24-bit depth is the face camera's own depth buffer.
			f.Picture = new RenderTexture(Pixels, Pixels, 24, RenderTextureFormat.ARGB32)
			{
				name = "IxvaVel_Face", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, antiAliasing = 1, hideFlags = HideFlags.DontUnloadUnusedAsset,
			};
			f.Picture.Create();
			Blank(f);
		}

		if (f.Mat == null)
		{
			Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit (Particles)")
						?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
						?? Shader.Find("UI/Default")
						?? Shader.Find("Sprites/Default");
			// A render queue of 3100 draws after ordinary transparent geometry at 3000.
			f.Mat = new Material(sh) { name = "IxvaVel_Face", hideFlags = HideFlags.DontUnloadUnusedAsset, renderQueue = 3100 };
			// The settings are opaque blending (One, Zero), no depth write and no culling, so
			// either side of the quad shows.
			if (f.Mat.HasProperty("_SrcBlend")) { f.Mat.SetFloat("_SrcBlend", 1f); f.Mat.SetFloat("_DstBlend", 0f); f.Mat.SetFloat("_ZWrite", 0f); f.Mat.SetFloat("_Cull", 0f); }
			if (f.Mat.HasProperty("_BaseColor")) f.Mat.SetColor("_BaseColor", new Color(1, 1, 1, 1));
			if (f.Mat.HasProperty("_Color")) f.Mat.SetColor("_Color", new Color(1, 1, 1, 1));

			// This sets the depth test for the UI shader fallback.
			f.Mat.SetFloat("unity_GUIZTestMode", (float)CompareFunction.LessEqual);

			Show(f, _feed == Feed.Camera ? f.Picture : f.Drawn);
		}

		f.Go = new GameObject("IxvaVel_Face");
		f.Go.AddComponent<MeshFilter>().sharedMesh = Square();
		MeshRenderer mr = f.Go.AddComponent<MeshRenderer>();
		mr.sharedMaterial = f.Mat;
		mr.shadowCastingMode = ShadowCastingMode.Off;
		mr.receiveShadows = false;
	}

	private static void Show(Face f, Texture tex)
	{
		if (f.Mat.HasProperty("_BaseMap")) f.Mat.SetTexture("_BaseMap", tex);
		if (f.Mat.HasProperty("_MainTex")) f.Mat.SetTexture("_MainTex", tex);
	}

	/// <summary>Clear the camera's picture to magenta.</summary>
	private static void Blank(Face f)
	{
		if (f.Picture == null) return;
		RenderTexture was = RenderTexture.active;
		RenderTexture.active = f.Picture;
		GL.Clear(true, true, Color.magenta);
		RenderTexture.active = was;
	}

	private static Mesh Square()
	{
		if (_square != null) return _square;

		var mesh = new Mesh { name = "IxvaVel_FaceBlur_Square", hideFlags = HideFlags.DontUnloadUnusedAsset };
		mesh.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
		mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
		mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
		mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
		mesh.RecalculateBounds();
		mesh.RecalculateNormals();
		_square = mesh;
		return mesh;
	}

	private static readonly Face[] _faces = new Face[MaxFaces];
	private static readonly List<Il2CppSLZ.VRMK.Avatar> _found = new();

	private class Face
	{
		public Il2CppSLZ.VRMK.Avatar Avatar;
		public Transform Head, Neck, LeftArm, RightArm;
		public float Scale;
		public RenderTexture Picture;
		public Texture2D Drawn;
		public Color32[] Px;
		public GameObject Go;
		public Material Mat;
		public Vector3 Center;
		public float Offset;
		public int Shots;
		public bool Visible;
	}

	private enum Feed { Unknown, Camera, Drawn }
}
