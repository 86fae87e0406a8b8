using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Nuke;

/// <summary>
/// A little phone held beside the controller, with its own screen.
///
/// Its own world object: a dark box with a screen quad in front, showing one 144x304
/// texture whose pixels are written directly.
/// </summary>
internal static class Phone
{
    internal const int W = 144;
    internal const int H = 304;

    // Metres: the body's long way is vertical (in the hand).
    private const float Width = 0.072f;
    private const float Height = 0.152f;
    private const float Depth = 0.009f;

    private static GameObject _root;
    private static Transform _t;
    private static Texture2D _tex;
    /// <summary>
    /// Row-major W*H pixels, row 0 at the top; the material flips V so that row 0 shows at the top
    /// of the screen.
    /// </summary>
    internal static readonly Color32[] Px = new Color32[W * H];
    private static float _nextUpload;
    private static bool _dirty;

    private static Transform _eyes;

    // The source for the key clicks.
    private static AudioSource _keys;

    /// <summary>
    /// Inactive and never-built phones both count as not out.
    /// </summary>
    internal static bool Out => _root != null && _root.activeSelf;
    internal static bool Left { get; private set; }

    // Where the phone is now.
    internal static Vector3 Position => _t != null ? _t.position : Vector3.zero;

    // ------------------------------------------------------------------

    internal static void Show(bool left)
    {
        Ensure();
        Left = left;
        // Show runs Ensure first, so _root and _t exist before Follow uses them.
        _eyes = null;
        _root.SetActive(true);
        Follow();
    }

    internal static void Hide()
    {
        if (_root != null) _root.SetActive(false);
    }

    // One key click at the phone.
    internal static void Click(float volume)
    {
        if (!Out) return;
        if (_keys == null)
            _keys = NukeAudio.Source(_root, NukeAudio.Click(), 0.8f, 0.3f, 10f);
        _keys.PlayOneShot(NukeAudio.Click(), volume);
    }

    // The screen texture is uploaded on the next Update.
    internal static void MarkDirty() => _dirty = true;

    // Follows the hand; the screen uploads at most twenty times a second.
    internal static void Update()
    {
        if (!Out) return;
        Follow();
        // Drawing may mark the screen dirty every frame; the upload is throttled to one per 0.05
        // s, and the flag stays set until then.
        if (_dirty && Time.unscaledTime >= _nextUpload)
        {
            _dirty = false;
            _nextUpload = Time.unscaledTime + 0.05f;
            _tex.SetPixels32(Px);
            // No mipmaps are built, and the texture stays readable so later SetPixels32 calls
            // still work.
            _tex.Apply(false, false);
        }
    }

    private static void Follow()
    {
        var hand = Left ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand;
        var ctrl = Left ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
        // Until the rig's hands exist, the phone keeps its last pose.
        if (hand == null || ctrl == null) return;
        var palm = hand.palmPositionTransform != null ? hand.palmPositionTransform : hand.transform;

        var ctrlT = ctrl.transform;
        // Beside the palm, off the controller's outward side (flipped when set).
        Vector3 dir = Left ? ctrlT.right : -ctrlT.right;
        if (NukeMod.FlipPhone.Value) dir = -dir;

        // The screen faces back along that side, its top along the controller's forward.
        _t.SetPositionAndRotation(palm.position + dir * 0.020f, Quaternion.LookRotation(-dir, ctrlT.forward));
    }

    // ------------------------------------------------------------------

    private static void Ensure()
    {
        if (_root != null) return;

        _root = new GameObject("Nuke_Phone");
        // Built inactive so nothing shows until Show positions it; DontDestroyOnLoad keeps it
        // across level loads.
        _root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _root.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _t = _root.transform;

        var body = Piece(PrimitiveType.Cube, "Body");
        body.transform.localScale = new Vector3(Width, Height, Depth);
        body.GetComponent<MeshRenderer>().sharedMaterial = BodyMaterial();

        // The screen sits just in front of the body's -Z face.
        var pane = Piece(PrimitiveType.Quad, "Screen");
        // 0.6 mm in front of the body's face keeps the quad from z-fighting with the cube.
        pane.transform.localPosition = new Vector3(0, 0, -Depth / 2f - 0.0006f);
        pane.transform.localScale = new Vector3(
            Width - 0.006f, Height - 0.008f, 1f);
        _tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
        _tex.filterMode = FilterMode.Point;
        _tex.wrapMode = TextureWrapMode.Clamp;
        _tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // renderQueue 3001 draws the screen after the transparent queue's default of 3000.
        var mat = new Material(Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default"))
        {
            renderQueue = 3001,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            mainTexture = _tex,
        };
        // A V scale of -1 with an offset of 1 flips the texture, so Px row 0 appears at the top.
        mat.mainTextureScale = new Vector2(1f, -1f);
        mat.mainTextureOffset = new Vector2(0f, 1f);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
        pane.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }

    // A dark, slightly glossy case in the lit shader (UI/Default where that's missing).
    private static Material BodyMaterial()
    {
        var mat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("UI/Default"))
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        var color = new Color(0.07f, 0.07f, 0.08f, 1f);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.3f);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.75f);
        return mat;
    }

    private static GameObject Piece(PrimitiveType type, string name)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        var collider = go.GetComponent<Collider>();
        // Colliders are removed so the held phone doesn't collide with the player or the world.
        if (collider != null) UnityEngine.Object.Destroy(collider);
        go.transform.SetParent(_t, false);
        var mr = go.GetComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return go;
    }
}
