using UnityEngine;

namespace FpvDrone;

/// <summary>The missile's look: the Mini Missile model when <see cref="MissileLook"/> has it ready,
/// otherwise a plain primitive body; either way with an exhaust glow, light and smoke trail.
/// <see cref="Length"/> and <see cref="Radius"/> follow whichever model is used.
/// Materials are built once and shared by every missile.</summary>
internal static class MissileModel
{
	internal const float DefaultLength = 0.9f;
	internal const float DefaultRadius = 0.05f;
	private static Material _body, _nose, _fin, _glow, _smoke;

	/// <summary><see cref="DefaultLength"/> until the Mini Missile look is ready, then its
	/// measured length.</summary>
	internal static float Length => MissileLook.Ready ? MissileLook.Length : DefaultLength;
	internal static float Radius => MissileLook.Ready ? MissileLook.Radius : DefaultRadius;

	/// <summary>Builds the model as children of the missile, so dropping it takes the model with it.
	/// Returns where the sensor goes: just ahead of the nose.</summary>
	internal static Vector3 Build(Transform root)
	{
		bool mini = false;
		MissileLook.Want();
		// Any failure of the Mini Missile look falls back to the plain body instead of leaving the
		// missile empty.
		try { mini = MissileLook.Ready && MissileLook.Build(root, DroneMod.MissileFlipModel.Value); }
		catch (System.Exception e) { DroneMod.Log.Warning("Mini Missile look: " + e.Message); }
		// the exhaust sits behind whichever body was built
		float length = mini ? MissileLook.Length : DefaultLength;
		// plain body only when the Mini Missile look wasn't built
		if (!mini) BuildPlain(root);
		AddExhaust(root, length);
		// 3cm ahead of the nose
		return new Vector3(0f, 0f, length * 0.5f + 0.03f);
	}

	private static void BuildPlain(Transform root)
	{
		// a body, a nose, a tail cap and crossed fins
		_body ??= AC130.PlaneModel.Mat(new Color(0.33f, 0.36f, 0.22f));
		_nose ??= AC130.PlaneModel.Mat(new Color(0.85f, 0.85f, 0.82f));
		_fin ??= AC130.PlaneModel.Mat(new Color(0.08f, 0.08f, 0.08f));
		// A Unity cylinder is 2 units tall, so a Y scale of 0.31 gives a 0.62 m body, laid along Z
		// by the 90° turn.
		Part(root, PrimitiveType.Cylinder, new Vector3(0, 0, -0.03f), new Vector3(0.09f, 0.31f, 0.09f),
			Quaternion.Euler(90, 0, 0), _body);
		Part(root, PrimitiveType.Sphere, new Vector3(0, 0, 0.3f), new Vector3(0.09f, 0.09f, 0.22f), Quaternion.identity, _nose);
		// tail cap and the crossed tail fins
		Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0f, -0.36f), new Vector3(0.07f, 0.03f, 0.07f),
			Quaternion.Euler(90, 0, 0), _fin);
		Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, -0.28f), new Vector3(0.26f, 0.006f, 0.11f), Quaternion.identity, _fin);
		Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, -0.28f), new Vector3(0.006f, 0.26f, 0.11f), Quaternion.identity, _fin);
		// smaller crossed fins further forward
		Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, 0.13f), new Vector3(0.15f, 0.005f, 0.05f), Quaternion.identity, _fin);
		Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, 0.13f), new Vector3(0.005f, 0.15f, 0.05f), Quaternion.identity, _fin);
	}

	private static void AddExhaust(Transform root, float length)
	{
		// With the default 0.9 m length the exhaust sits at -0.48 m.
		float exhaustZ = -length * 0.5f - 0.03f;
		_glow ??= Unlit(new Color(1f, 0.62f, 0.2f));
		Part(root, PrimitiveType.Sphere, new Vector3(0f, 0f, exhaustZ), new Vector3(0.07f, 0.07f, 0.16f), Quaternion.identity, _glow).name = "Exhaust";
		// small orange point light behind the exhaust, without shadows
		var lightGo = new GameObject("ExhaustLight");
		lightGo.transform.SetParent(root, false);
		lightGo.transform.localPosition = new Vector3(0f, 0f, exhaustZ - 0.1f);
		var light = lightGo.AddComponent<Light>();
		light.type = LightType.Point;
		light.color = new Color(1f, 0.6f, 0.25f);
		light.range = 5f;
		light.intensity = 2.5f;
		light.shadows = LightShadows.None;

		var smokeGo = new GameObject("Smoke");
		smokeGo.transform.SetParent(root, false);
		smokeGo.transform.localPosition = new Vector3(0f, 0f, exhaustZ);
		var trail = smokeGo.AddComponent<TrailRenderer>();
		trail.time = 1.6f;
		trail.startWidth = 0.12f;
		// The trail widens from 0.12 m to 0.9 m over its 1.6 seconds.
		trail.endWidth = 0.9f;
		trail.minVertexDistance = 0.6f;
		_smoke ??= Unlit(Color.white);
		trail.sharedMaterial = _smoke;
		trail.startColor = new Color(1f, 1f, 1f, 0.65f);
		trail.endColor = new Color(0.7f, 0.7f, 0.7f, 0f);
		trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		trail.receiveShadows = false;
	}

	private static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Quaternion rot, Material mat)
	{
		var g = GameObject.CreatePrimitive(type);
		// Colliders are removed so the model never collides with the missile's own physics.
		var col = g.GetComponent<Collider>();
		if (col != null) Object.Destroy(col);
		g.transform.SetParent(parent, false);
		g.transform.localPosition = pos;
		g.transform.localRotation = rot;
		g.transform.localScale = scale;
		var r = g.GetComponent<MeshRenderer>();
		r.sharedMaterial = mat;
		r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		r.receiveShadows = false;
		return g;
	}

	private static Material Unlit(Color c)
	{
		// Queue 3100 draws these after opaque geometry.
		var m = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default")) { renderQueue = 3100 };
		m.hideFlags = HideFlags.DontUnloadUnusedAsset;
		if (m.HasProperty("_Color")) m.SetColor("_Color", c);
		return m;
	}
}
