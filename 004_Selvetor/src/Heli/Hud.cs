/*
 * Draws a gun readout panel fixed under the helmet's eyes transform and a sight ring out in the
 * world at the aim point. Show finds the eyes through Sling.SlingRope.FindEyes, lets Ensure build
 * the objects on first use, moves and scales the sight each call, and redraws the panel's pixel
 * buffer from the heli's Ammo and Rearming arrays at most once every 0.1 s. Ensure sets _failed on
 * a missing shader or an exception, and every later call then returns at once. Hide only
 * deactivates the objects, so the next Show reuses them.
 */
using MelonLoader;
using UnityEngine;

namespace Heli;

// On-helmet readout: a panel fixed in the rig eyes' frame, always right there instead of an anchor
// you have to turn and find. Gun state and the sight.
internal static class Hud
{
    /// <summary>
    /// Pixel size of the panel texture; _px is sized W*H and every PixelFont call gets W and H
    /// along with it.
    /// </summary>
    private const int W = 160, H = 40;

    private static GameObject _panel, _cross;
    private static Texture2D _tex;
    private static Color32[] _px;
    private static Mesh _quad;
    private static float _nextDraw;
    private static bool _failed;

    // Panel on the helmet always; the sight travels out along the convergence range.
    internal static void Show(Heli h, Vector3 at)
    {
        var eyes = Sling.SlingRope.FindEyes();

        if (eyes == null || !Ensure()) return;

        // The local offset is applied only when the panel is first attached or FindEyes returns a
        // different transform.
        if (_panel.transform.parent != eyes)
        {
            _panel.transform.SetParent(eyes, false);
            _panel.transform.localPosition = new Vector3(0f, -0.2f, 1f); // down and forward
            _panel.transform.localRotation = Quaternion.identity;
            _panel.transform.localScale = new Vector3(0.32f, 0.08f, 1f);
        }

        if (!_panel.activeSelf) _panel.SetActive(true);
        if (!_cross.activeSelf) _cross.SetActive(true);

        Vector3 eye = eyes.position;
        // The floor of 1 keeps the scale above zero when the aim point sits on the eye. With scale
        // 0.05*dist the sight keeps a fixed angular size: at 20 m the unit quad is 1 m across, and
        // at 200 m it is 10 m.
        float dist = Mathf.Max(Vector3.Distance(eye, at), 1f);
        _cross.transform.SetPositionAndRotation(at, Quaternion.LookRotation(at - eye));
        _cross.transform.localScale = Vector3.one * dist * 0.05f; // it's a circle, scaling it up loses nothing

        // _nextDraw starts at 0, so the first Show draws at once.
        if (Time.unscaledTime < _nextDraw) return; // the readout only needs to be legible, not current
        _nextDraw = Time.unscaledTime + 0.1f;
        Draw(h);
    }

    internal static void Hide()
    {
        if (_panel != null && _panel.activeSelf) _panel.SetActive(false);
        if (_cross != null && _cross.activeSelf) _cross.SetActive(false);
    }

    private static void Draw(Heli h)
    {
        Color32 clear = new(0, 0, 0, 0);
        // Cleared every time because the bars and text only write their own pixels.
        for (int i = 0; i < _px.Length; i++) _px[i] = clear;
        Color32 ink = new(90, 255, 120, 255), dim = new(20, 60, 30, 170);

        AC130.PixelFont.Draw(_px, W, H, "GUNS", 4, 3, 1, ink, true);

        // On for 0.35 s of each 0.6 s cycle.
        bool blink = Time.unscaledTime % 0.6f < 0.35f;
        for (int g = 0; g < 2; g++)
        {
            // With no Ammo array the bar reads full. Slot 0 is labelled R and slot 1 L.
            float a = h.Ammo != null ? h.Ammo[g] : 1f;
            bool rearming = h.Rearming != null && h.Rearming[g];
            int y = 14 + g * 13, x = 18, w = 100;
            AC130.PixelFont.Draw(_px, W, H, g == 0 ? "R" : "L", 4, y + 1, 1, ink, true);
            AC130.PixelFont.FillRect(_px, W, H, x, y, w, 9, dim);
            // Rearming red outranks the amber shown below 30%, which outranks the normal green.
            Color32 fill = rearming ? new Color32(255, 70, 50, 255)
                         : a < 0.3f ? new Color32(255, 200, 60, 255)
                         : ink;
            // The fill sits inside the 1 px border, so it has 98 px to cover: a=0.5 fills 49.
            // Clamp01 keeps the fill inside the bar, but the percent text uses the unclamped
            // value.
            AC130.PixelFont.FillRect(_px, W, H, x + 1, y + 1, Mathf.RoundToInt((w - 2) * Mathf.Clamp01(a)), 7, fill);
            AC130.PixelFont.Rect(_px, W, H, x, y, w, 9, ink);
            if (rearming && blink)
                AC130.PixelFont.Draw(_px, W, H, "RELOAD", x + w + 4, y + 1, 1, new Color32(255, 70, 50, 255), true);
            else
                AC130.PixelFont.Draw(_px, W, H, Mathf.RoundToInt(a * 100f) + "%", x + w + 4, y + 1, 1, ink, true);
        }

        _tex.SetPixels32(_px);
        _tex.Apply(false);
    }

    private static bool Ensure()
    {
        if (_failed) return false;
        // If only one object was destroyed, only that one is rebuilt, and the mesh and texture are
        // reused.
        if (_panel != null && _cross != null) return true;
        try
        {
            // UI/Default, not UI/Unlit: Unlit has no _MainTex property, so the texture goes nowhere.
            Shader shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
            if (shader == null) { _failed = true; return false; }
            _quad ??= Quad();
            _px ??= new Color32[W * H];
            if (_tex == null)
            {
                _tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave,
                };
            }
            if (_panel == null) _panel = Make("IxvaVel_GunHud", shader, _tex);
            if (_cross == null)
            {
                _cross = Make("IxvaVel_GunSight", shader, CrossTexture());
                Object.DontDestroyOnLoad(_cross);
            }
            return true;
        }
        catch (System.Exception e)
        {
            _failed = true; // don't retry every frame
            HeliMod.Log.Warning("Gun sight couldn't be made: " + e.Message);
            return false;
        }
    }

    private static GameObject Make(string name, Shader shader, Texture tex)
    {
        // Queue 4050 draws after Unity's Overlay queue at 4000. The always-pass depth test keeps
        // nearby geometry from hiding the panel or sight.
        var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 4050 };
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
        mat.SetFloat("unity_GUIZTestMode", 8f); // CompareFunction.Always

        var go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = _quad;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Created inactive; Show activates them.
        go.SetActive(false);
        return go;
    }

    private static Mesh Quad()
    {
        var m = new Mesh { name = "IxvaVel_HudQuad", hideFlags = HideFlags.HideAndDontSave };
        m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
        // The top vertices take v=0, so texture row 0 shows at the top and Draw's y runs downward:
        // GUNS at y 3, bars at 14 and 27.
        m.uv = new[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0) };
        // Clockwise as seen looking along +z, which is the direction the panel and the
        // LookRotation sight face away from the eye.
        m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        m.RecalculateBounds();
        // Bounds are widened to 2 units on each axis, past the unit quad.
        m.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
        return m;
    }

    private static Texture2D CrossTexture()
    {
        // circle at a fixed angular size plus a gap cross
        const int S = 64;
        var px = new Color32[S * S];
        Color32 ink = new(90, 255, 120, 255);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // The centre is 31.5, so the pattern is symmetric over the 64 px grid. The ring is
                // fully opaque within 0.6 px of radius 20 and fades out by 1.6 px. The dot is
                // solid out to radius 1.6. Each arm is about 2 px wide and runs from 23 to 31 px
                // out, leaving a gap after the ring.
                float dx = x - (S - 1) / 2f, dy = y - (S - 1) / 2f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float ring = Mathf.Clamp01(1.6f - Mathf.Abs(r - 20f));
                float dot = Mathf.Clamp01(2.6f - r);
                bool arms = (Mathf.Abs(dx) < 1.2f && Mathf.Abs(dy) > 23 && Mathf.Abs(dy) < 31)
                         || (Mathf.Abs(dy) < 1.2f && Mathf.Abs(dx) > 23 && Mathf.Abs(dx) < 31);
                float a = Mathf.Max(Mathf.Max(ring, dot), arms ? 1f : 0f);
                px[y * S + x] = new Color32(ink.r, ink.g, ink.b, (byte)(a * 255f));
            }
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        tex.SetPixels32(px);
        tex.Apply(false);
        return tex;
    }
}
