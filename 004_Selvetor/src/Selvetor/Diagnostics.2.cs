/*
 * Records problem reports, logs each one and shows them on a BoneMenu page and on a floating panel
 * in the level. Report drops repeat "where|what" pairs, marks the panel as wanted when the problem
 * is severe, and rebuilds the page. Update runs every frame: it moves any open panel toward a
 * point in front of the head, and it draws the panel and sends a notification once a head exists,
 * a show is wanted and none has been shown this level. OnLevelLoaded resets the once-per-level
 * limit. Until CreatePage succeeds, reports only collect in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace Selvetor;

// Collects what went wrong (old mods, broken sounds, bad flags) and shows the pilot a small
// problem panel at the start of a level, plus a BoneMenu page, so breakage isn't silent.
internal static class Diagnostics
{
    /// <summary>
    /// CheckStartup compares only the text before the first '-', so "3.2.0-beta" parses as 3.2.0.
    /// </summary>
    internal static readonly Version MinBoneLib = new(3, 2, 0);

    static readonly List<(string where, string what)> _problems = new();
    /// <summary>
    /// Holds the "where|what" keys already seen, so each distinct pair is logged and listed only
    /// once.
    /// </summary>
    static readonly HashSet<string> _seen = new();
    /// <summary>
    /// _pendingShow asks for the panel; _shownThisLevel limits it to one showing per level.
    /// </summary>
    static bool _shownThisLevel, _pendingShow;
    static float _hideAt;
    static GameObject _panel;
    static Texture2D _tex;
    static Page _page;
    const int W = 640, H = 300;

    internal static int Count => _problems.Count;

    internal static void Report(string where, string what)
    {
        string key = where + "|" + what;
        if (!_seen.Add(key)) return;
        _problems.Add((where, what));
        IxvaVel.Log?.Warning("PROBLEM [" + where + "] " + what);
        // Problems that are not severe are only logged and listed.
        if (Severe(where, what)) _pendingShow = true;
        RefreshPage();
    }

    internal static void CheckStartup(MelonMod self)
    {
        try
        {
            var bl = MelonBase.RegisteredMelons.FirstOrDefault(m => m.Info.Name == "BoneLib");
            // If BoneLib is not registered or its version will not parse, nothing is reported, and
            // any exception is swallowed.
            if (bl != null && Version.TryParse(bl.Info.Version.Split('-')[0], out var v) && v < MinBoneLib)
                Report("BoneLib", $"BoneLib {bl.Info.Version} is too old. Install BoneLib {MinBoneLib}+ (bonelib-BoneLib on Thunderstore).");
        }
        catch { }
    }

    static bool Severe(string where, string what) =>
        where == "Safe Mode" || what.IndexOf("stays off", StringComparison.OrdinalIgnoreCase) >= 0;

    internal static void OnLevelLoaded()
    {
        _shownThisLevel = false;
        // Only severe problems ask for the panel again in the new level.
        if (_problems.Any(p => Severe(p.where, p.what))) _pendingShow = true;
    }

    internal static void Update()
    {
        // The panel floats in front of the player, follows the head and clears after a while.
        if (_panel != null)
        {
            var head = Player.Head;
            // Real time is used, so pausing or time scale does not stretch the 20 s set in
            // ShowPanel.
            if (head == null || Time.realtimeSinceStartup > _hideAt)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
            }
            else
            {
                // Facing is flattened to the horizontal plane; when looking straight up or down it
                // is near zero, so world forward is used instead.
                Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                Vector3 target = head.position + fwd * 1.3f;
                // A fraction of the remaining gap is closed each frame; at 90 fps 4/90 ≈ 0.044,
                // which gives a smooth lag.
                float follow = Mathf.Min(1f, 4f * Time.unscaledDeltaTime);
                _panel.transform.position = Vector3.Lerp(_panel.transform.position, target, follow);
                _panel.transform.rotation = Quaternion.Slerp(_panel.transform.rotation, Quaternion.LookRotation(fwd), follow);
            }
        }

        if (!_pendingShow || _shownThisLevel || _problems.Count == 0) return;
        var headxf = Player.Head;
        if (headxf == null) return;       // wait until we're actually in a level
        // Flags are cleared before drawing, so a ShowPanel that throws is not retried every frame.
        _pendingShow = false;
        _shownThisLevel = true;
        try { ShowPanel(headxf); }
        catch (Exception e) { IxvaVel.Log?.Warning("Problem panel failed: " + e.Message); }
        try
        {
            Notifier.Send(new Notification
            {
                Title = (NotificationText)("IxvaVel: problem found"),
                Message = (NotificationText)string.Join("\n", _problems.Take(3).Select(p => p.what)),
                PopupLength = 10f, ShowTitleOnPopup = true,
            });
        }
        catch { }
    }

    static void ShowPanel(Transform head)
    {
        var px = new Color32[W * H];
        var dark = new Color32(20, 6, 6, 235);
        var red = new Color32(255, 70, 60, 255);
        var white = new Color32(240, 240, 240, 255);
        var grey = new Color32(170, 170, 170, 255);
        for (int i = 0; i < px.Length; i++) px[i] = dark;
        AC130.PixelFont.Rect(px, W, H, 0, 0, W, H, red);
        AC130.PixelFont.Rect(px, W, H, 1, 1, W - 2, H - 2, red);
        AC130.PixelFont.DrawCentered(px, W, H, "IxvaVel".ToUpperInvariant() + " - PROBLEM FOUND", 10, 3, red);
        // Text starts below the title. Each wrapped line takes 18 px and each problem adds a 6 px
        // gap. Lines past y = 270 are skipped to keep the footer at y = 282 clear.
        int y = 44;
        foreach (var (where, what) in _problems)
        {
            // Lines wrap at 50 characters at scale 2.
            foreach (var line in Wrap("[" + where.ToUpperInvariant() + "] " + what.ToUpperInvariant(), 50))
            {
                if (y > H - 30) break;
                AC130.PixelFont.Draw(px, W, H, line, 12, y, 2, white, true);
                y += 18;
            }
            y += 6;
        }
        AC130.PixelFont.DrawCentered(px, W, H, "FULL LIST: BONEMENU > " + "IxvaVel".ToUpperInvariant() + " > PROBLEMS", H - 18, 1, grey);

        var flipped = new Color32[px.Length];
        // px is drawn with row 0 at the top, but Texture2D row 0 is the bottom, so the rows are
        // reversed.
        for (int row = 0; row < H; row++) Array.Copy(px, row * W, flipped, (H - 1 - row) * W, W);
        // The texture is created once and reused on later showings.
        if (_tex == null) _tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, hideFlags = HideFlags.DontUnloadUnusedAsset };
        _tex.SetPixels32(flipped);
        _tex.Apply(false, false);

        if (_panel != null) UnityEngine.Object.Destroy(_panel);
        _panel = GameObject.CreatePrimitive(PrimitiveType.Quad);
        _panel.name = "IxvaVel_Problems";
        // The collider is removed so the quad doesn't collide with anything.
        UnityEngine.Object.Destroy(_panel.GetComponent<Collider>());
        // The panel survives scene loads; Update removes it once no head is found.
        UnityEngine.Object.DontDestroyOnLoad(_panel);
        // The quad is 1.2 wide and 1.2 × 300 / 640 = 0.5625 high, matching the texture's aspect.
        _panel.transform.localScale = new Vector3(1.2f, 1.2f * H / W, 1f);
        Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        _panel.transform.SetPositionAndRotation(head.position + fwd * 1.3f, Quaternion.LookRotation(fwd));
        // The first of these shaders that is found is used.
        var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
        var mat = new Material(shader) { renderQueue = 4000 };          // overlay queue, drawn over the scene
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", _tex);
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", _tex);
        var mr = _panel.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _hideAt = Time.realtimeSinceStartup + 20f;
    }

    /// <summary>
    /// Greedy word wrap. A word longer than width is not split and gets its own line. Example: with
    /// width 50, a 45-character line plus a 6-character word gives 52, so the line is emitted
    /// first.
    /// </summary>
    static IEnumerable<string> Wrap(string text, int width)
    {
        var line = "";
        foreach (var w in text.Split(' '))
        {
            if (line.Length + w.Length + 1 > width && line.Length > 0) { yield return line; line = ""; }
            line = line.Length == 0 ? w : line + " " + w;
        }
        if (line.Length > 0) yield return line;
    }

    internal static void CreatePage(Page parent)
    {
        // If creation throws, _page stays null and RefreshPage does nothing.
        try { _page = parent.CreatePage("Problems", new Color(1f, 0.3f, 0.3f), 0, true); RefreshPage(); }
        catch { }
    }

    static void RefreshPage()
    {
        if (_page == null) return;
        try
        {
            // The whole page is rebuilt from the list on every change.
            _page.RemoveAll();
            if (_problems.Count == 0) { _page.CreateFunction("No problems found", Color.green, () => { }); return; }
            foreach (var (where, what) in _problems)
                _page.CreateFunction("[" + where + "] " + what, new Color(1f, 0.6f, 0.6f), () => { });
            // This re-arms the panel, and it appears on the next Update that finds a head.
            _page.CreateFunction("Show problem panel again", Color.yellow, () => { _shownThisLevel = false; _pendingShow = true; });
        }
        catch { }
    }
}
