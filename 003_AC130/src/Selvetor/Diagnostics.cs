using System;
using System.Collections.Generic;
using System.Linq;
using AC130;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;

namespace Selvetor;

/// <summary>
/// Collects the problems the mod runs into and tells the player about them.
///
/// When you are in a level and problems are on record, a text panel floats in front of you:
/// red header, then the problems, removed after 20 seconds. A popup goes with it, and the
/// BoneMenu page keeps the full list for anyone who missed the panel.
///
/// What reports here:
///   - BoneLib too old, checked at startup.
///   - A patch that couldn't be applied.
///   - A Fusion message that couldn't be sent.
/// </summary>
internal static class Diagnostics
{
    internal static readonly Version MinBoneLib = new(3, 2, 0);

    /// <summary>
    /// Kept in report order; the panel, the popup and the page all list problems in this order.
    /// </summary>
    private static readonly List<(string Where, string What)> _problems = new();
    /// <summary>
    /// Dedupe key is where and what joined by "|", so the same report from a per-frame path adds
    /// one entry, not one per frame.
    /// </summary>
    private static readonly HashSet<string> _seen = new();
    private static bool _shownThisLevel, _pendingShow;
    private static float _hideAt;
    private static GameObject _panel;
    private static Texture2D _tex;
    private static Page _page;
    private const int W = 640;
    private const int H = 300;

    internal static int Count => _problems.Count;

    // ---------------------------------------------------------------- reporting

    internal static void Report(string where, string what)
    {
        string key = where + "|" + what;
        if (!_seen.Add(key))
            return;
        _problems.Add((where, what));
        IxvaVel.Log?.Warning($"PROBLEM [{where}] {what}");
        // Asks for a panel even mid-level, but Update still shows at most one per level unless the
        // page button resets it.
        _pendingShow = true;
        // Does nothing until CreatePage has run; CreatePage fills the page from the list itself,
        // so earlier reports still appear.
        RefreshPage();
    }

    /// <summary>
    /// BoneLib comes first in the chain, so when it's too old everything after it fails in
    /// ways that look nothing like a version problem.
    /// </summary>
    internal static void CheckStartup(MelonMod self)
    {
        try
        {
            // Not loaded at all is left to MelonLoader's own dependency handling, so only a
            // present but old BoneLib reports.
            MelonBase boneLib = MelonBase.RegisteredMelons.FirstOrDefault(m => m.Info.Name == "BoneLib");
            if (boneLib == null)
                return;
            // Drops a pre-release suffix first: "3.1.0-beta" becomes "3.1.0", which Version can
            // parse and compare.
            string version = boneLib.Info.Version.Split('-')[0];
            if (System.Version.TryParse(version, out System.Version v) && v < MinBoneLib)
                Report("BoneLib", $"BoneLib {boneLib.Info.Version} is too old. Install BoneLib {MinBoneLib}+ (bonelib-BoneLib on Thunderstore).");
        }
        catch { /* the version string being weird isn't a reason to show a panel */ }
    }

    // ---------------------------------------------------------------- the floating panel

    internal static void OnLevelLoaded()
    {
        // Each level gets one fresh chance to show the panel, and only if problems already exist.
        _shownThisLevel = false;
        if (_problems.Count > 0)
            _pendingShow = true;
    }

    /// <summary>
    /// Called every frame: if problems are waiting and you're in a level, show them; while the
    /// panel is up, keep it in front of you as you look around until its time is over.
    /// </summary>
    internal static void Update()
    {
        if (_panel != null)
        {
            Transform hd = Player.Head;
            // The panel also goes when the head disappears, e.g. between levels, since it has been
            // kept alive across loads.
            if (hd == null || Time.realtimeSinceStartup > _hideAt)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
            }
            else
            {
                // Flattened to the horizontal plane so the panel stays level; looking straight up
                // or down gives a near-zero vector, hence the fallback.
                Vector3 want = Vector3.ProjectOnPlane(hd.forward, Vector3.up).normalized;
                if (want.sqrMagnitude < 0.01f) want = Vector3.forward;
                Vector3 pos = hd.position + (want * 1.3f);
                // Frame-rate independent smoothing: at 90 fps k is about 0.044 per frame; on a
                // 0.25 s hitch k caps at 1 and snaps into place.
                float k = Mathf.Min(1f, 4f * Time.unscaledDeltaTime);
                _panel.transform.position = Vector3.Lerp(_panel.transform.position, pos, k);
                _panel.transform.rotation = Quaternion.Slerp(_panel.transform.rotation, Quaternion.LookRotation(want), k);
            }
        }

        // With no head yet, _pendingShow is left set so the panel appears once the player spawns.
        if (!_pendingShow || _shownThisLevel || _problems.Count == 0)
            return;
        Transform head = Player.Head;
        if (head == null)
            return;

        // Both flags are cleared before drawing so a throwing ShowPanel is not retried every
        // frame.
        _pendingShow = false;
        _shownThisLevel = true;
        try { ShowPanel(head); }
        catch (Exception e) { IxvaVel.Log?.Warning("Problem panel failed: " + e.Message); }

        // A popup too, since a panel you didn't expect is easy to miss.
        try
        {
            Notification note = new()
            {
                Title = "IxvaVel: problem found",
                Message = string.Join("\n", _problems.Take(3).Select(p => p.What)),
                PopupLength = 10f,
                ShowTitleOnPopup = true,
            };
            Notifier.Send(note);
        }
        catch { /* notifications really mustn't be what breaks this */ }
    }

    private static void ShowPanel(Transform head)
    {
        var px = new Color32[W * H];
        Color32 body = new(20, 6, 6, 235);
        Color32 red = new(255, 70, 60, 255);
        Color32 white = new(240, 240, 240, 255);
        Color32 soft = new(170, 170, 170, 255);
        for (int i = 0; i < px.Length; i++) px[i] = body;
        // Two nested one-pixel rectangles make a two-pixel red border.
        PixelFont.Rect(px, W, H, 0, 0, W, H, red);
        PixelFont.Rect(px, W, H, 1, 1, W - 2, H - 2, red);

        PixelFont.DrawCentered(px, W, H, "IXVAVEL - PROBLEM FOUND", 10, 3, red);

        int y = 44;
        foreach ((string where, string what) in _problems)
        {
            foreach (string line in Wrap($"[{where.ToUpperInvariant()}] {what.ToUpperInvariant()}", 50))
            {
                // Stops before the footer: lines end by y = 270 so they don't run into the hint
                // drawn at H - 18 = 282.
                if (y > H - 30)
                    break;
                PixelFont.Draw(px, W, H, line, 12, y, 2, white, true);
                // 18 px per line at scale 2, plus 6 px between problems.
                y += 18;
            }
            y += 6;
        }
        PixelFont.DrawCentered(px, W, H, "FULL LIST: BONEMENU > IXVAVEL > PROBLEMS", H - 18, 1, soft);

        // PixelFont draws top-down, the texture wants bottom-up.
        var flipped = new Color32[px.Length];
        // Row r of the top-down buffer goes to row H-1-r: with H = 300, row 0 becomes row 299.
        for (int row = 0; row < H; row++)
            System.Array.Copy(px, row * W, flipped, (H - 1 - row) * W, W);

        // The texture is made once and rewritten on each show; HideAndDontSave keeps it across
        // level loads.
        if (_tex == null)
        {
            _tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave,
            };
        }
        _tex.SetPixels32(flipped);
        // Left readable so later shows can overwrite it with SetPixels32.
        _tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

        // A panel still up from an earlier show is replaced, never duplicated.
        if (_panel != null)
            UnityEngine.Object.Destroy(_panel);
        _panel = GameObject.CreatePrimitive(PrimitiveType.Quad);
        _panel.name = "IxvaVel_Problems";
        UnityEngine.Object.Destroy(_panel.GetComponent<Collider>());   // must never be hit by a shot
        // Survives level loads; Update removes it when its time is up or the head is gone.
        UnityEngine.Object.DontDestroyOnLoad(_panel);

        // 1.2 x 0.5625 m: the texture's aspect ratio.
        _panel.transform.localScale = new Vector3(1.2f, 0.5625f, 1f);
        // Same placement as in Update, 1.3 m in front of the head, so the panel starts where the
        // follow code will hold it.
        Vector3 dir = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;   // level, or you'll look down to read it
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
        _panel.transform.SetPositionAndRotation(head.position + (dir * 1.3f), Quaternion.LookRotation(dir));

        // Whichever of these shaders exists in the loaded render setup; texture is set under both
        // legacy and URP property names.
        Shader sh = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
        var mat = new Material(sh) { renderQueue = 4000 };   // after everything else: sorts on top
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", _tex);
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", _tex);
        MeshRenderer r = _panel.GetComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Real time, so paused or slowed game time doesn't keep the panel up longer.
        _hideAt = Time.realtimeSinceStartup + 20f;
    }

    /// <summary>
    /// Breaks on spaces only: a single word longer than width stays on its own over-long line
    /// rather than being split.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        string line = "";
        foreach (string word in text.Split(' '))
        {
            // The line.Length check stops an empty first line being emitted when the first word
            // alone exceeds width.
            if (line.Length + word.Length + 1 > width && line.Length > 0)
            {
                yield return line;
                line = "";
            }
            line = line.Length == 0 ? word : line + " " + word;
        }
        if (line.Length > 0)
            yield return line;
    }

    // ---------------------------------------------------------------- the page

    internal static void CreatePage(Page parent)
    {
        try
        {
            _page = parent.CreatePage("Problems", new Color(1f, 0.3f, 0.3f), 0, true);
            RefreshPage();
        }
        catch { }
    }

    private static void RefreshPage()
    {
        if (_page == null)
            return;
        try
        {
            _page.RemoveAll();
            if (_problems.Count == 0)
            {
                // A no-op button, used only to show text on the page.
                _page.CreateFunction("No problems found", Color.green, () => { });
                return;
            }
            foreach ((string where, string what) in _problems)
                _page.CreateFunction($"[{where}] {what}", new Color(1f, 0.6f, 0.6f), () => { });   // information, not an action
            // Clears the once-per-level flag so the next Update shows the panel again.
            _page.CreateFunction("Show problem panel again", Color.yellow, () =>
            {
                _shownThisLevel = false;
                _pendingShow = true;
            });
        }
        catch { }
    }
}
