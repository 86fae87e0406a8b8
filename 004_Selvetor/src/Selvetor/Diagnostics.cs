/*
 * Collects setup problems, drops exact repeats, and shows them in three places: a log warning, a
 * BoneMenu page with one entry per problem, and, for severe ones, a textured quad floating in
 * front of the player plus a notification. Report records a problem and may set a pending show.
 * Update runs every frame: it shows the panel once a head exists, then keeps it drifting in front
 * of the view until it expires. OnLevelLoaded allows one more showing per level while a severe
 * problem remains. The page only exists after CreatePage, which then lists every problem reported
 * before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;

namespace Selvetor
{
    /// <summary>
    /// Checks the mod's setup once at launch. Anything that would be worth reporting from a
    /// normal error report is worth saying here instead, because a normal error report is
    /// asking somebody with a headset and a controller to mail something to somebody in
    /// front of a monitor. In a game you are usually not in front of a monitor.
    /// Each problem is also written to the menu page and the log.
    /// </summary>
    internal static class Diagnostics
    {
        // palette: black = canvas, red = border and title, white = normal text, grey = hint.
        private const int W = 640, H = 300;
        /// <summary>
        /// CheckStartup drops any suffix after '-' before comparing, so "3.1.5-beta" is read as
        /// 3.1.5 and reported as too old.
        /// </summary>
        internal static readonly Version MinBoneLib = new Version(3, 2, 0);

        /// <summary>
        /// Kept in report order for both the panel and the page; _seen holds "where|what" keys so
        /// that a repeated pair is ignored.
        /// </summary>
        private static readonly List<(string Where, string What)> _problems = new();
        private static readonly HashSet<string> _seen = new();
        internal static int Count => _problems.Count;
        /// <summary>
        /// Set when the panel appears in the current level; OnLevelLoaded and the menu button clear
        /// it.
        /// </summary>
        private static bool _shownThisLevel;

        private static bool _pendingShow;
        /// <summary>
        /// Measured in realtimeSinceStartup, so a paused or slowed game still hides the panel on
        /// schedule.
        /// </summary>
        private static float _hideAt;
        private static GameObject _panel;
        private static Texture2D _tex;
        private static Page _page;

        internal static void Report(string where, string what)
        {
            var key = where + "|" + what;
            if (!_seen.Add(key)) return;
            _problems.Add((where, what));
            IxvaVel.Log?.Warning($"PROBLEM [{where}] {what}");
            // Only severe problems raise the panel; the rest go to the log and the page alone.
            if (Severe(where, what)) _pendingShow = true;
            RefreshPage();
        }

        internal static void CheckStartup(MelonLoader.MelonMod self)
        {
            try
            {
                // If BoneLib isn't registered or its version doesn't parse, nothing is reported,
                // and any exception is swallowed.
                var bl = MelonLoader.MelonBase.RegisteredMelons.FirstOrDefault(m => m.Info.Name == "BoneLib");
                if (bl != null &&
                    Version.TryParse(bl.Info.Version.Split('-')[0], out var v) && v < MinBoneLib)
                    Report("BoneLib", $"BoneLib {bl.Info.Version} is too old. Install BoneLib {MinBoneLib}+ " +
                                      "(bonelib-BoneLib on Thunderstore).");
            }
            catch { }
        }

        private static bool Severe(string where, string what) =>
            where == "Safe Mode" || what.IndexOf("stays off", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Called on a scene load. Allows the panel to be shown again for this level.</summary>
        internal static void OnLevelLoaded()
        {
            _shownThisLevel = false;
            // Problems are never removed, so a severe one brings the panel back once in every
            // level.
            if (_problems.Any(p => Severe(p.Where, p.What))) _pendingShow = true;
        }

        // ---------------------------------------------------- in-world panel
        internal static void Update()
        {
            if (_panel != null)
            {
                var h = Player.Head;
                if (h == null || UnityEngine.Time.realtimeSinceStartup > _hideAt)
                {
                    UnityEngine.Object.Destroy(_panel);
                    _panel = null;
                }
                else
                {
                    // Uses the head's heading flattened onto the ground plane, so looking up or
                    // down doesn't tilt the panel; looking straight up gives a near-zero vector,
                    // which falls back to world forward.
                    var flat = UnityEngine.Vector3.ProjectOnPlane(h.forward, UnityEngine.Vector3.up).normalized;
                    if (flat.sqrMagnitude < 0.01f) flat = UnityEngine.Vector3.forward;
                    var target = h.position + flat * 1.3f;
                    // At 90 fps k is about 0.044, so the panel closes about 4.4% of the gap each
                    // frame; any frame of 0.25 s or longer makes k 1 and it snaps into place.
                    var k = UnityEngine.Mathf.Min(1f, 4f * UnityEngine.Time.unscaledDeltaTime);
                    _panel.transform.position = UnityEngine.Vector3.Lerp(_panel.transform.position, target, k);
                    _panel.transform.rotation = UnityEngine.Quaternion.Slerp(_panel.transform.rotation,
                        UnityEngine.Quaternion.LookRotation(flat), k);
                }
            }

            if (!_pendingShow || _shownThisLevel || _problems.Count == 0) return;
            var head = Player.Head;
            if (head == null) return;                 // wait for the rig
            // Both flags are cleared before the attempt, so a panel that throws is not retried
            // every frame.
            _pendingShow = false;
            _shownThisLevel = true;

            try { ShowPanel(head); }
            catch (Exception e) { IxvaVel.Log?.Warning("Problem panel failed: " + e.Message); }

            try
            {
                Notifier.Send(new Notification
                {
                    Title = "IxvaVel: problem found",
                    Message = string.Join("\n", _problems.Take(3).Select(p => p.What)),
                    PopupLength = 10f, ShowTitleOnPopup = true
                });
            }
            catch { }
        }

        private static void ShowPanel(Transform head)
        {
            var px = new UnityEngine.Color32[W * H];
            var bg = new UnityEngine.Color32(20, 6, 6, 235);
            var red = new UnityEngine.Color32(255, 70, 60, 255);
            var white = new UnityEngine.Color32(240, 240, 240, 255);
            var grey = new UnityEngine.Color32(170, 170, 170, 255);
            for (int i = 0; i < px.Length; i++) px[i] = bg;
            AC130.PixelFont.Rect(px, W, H, 0, 0, W, H, red);
            AC130.PixelFont.Rect(px, W, H, 1, 1, W - 2, H - 2, red);
            AC130.PixelFont.DrawCentered(px, W, H, "IxvaVel".ToUpperInvariant() + " - PROBLEM FOUND", 10, 3, red);

            // Text starts below the title and each wrapped line takes 18 px, with 6 more between
            // problems. Drawing stops once y passes H - 30 = 270, which keeps the footer at y 282
            // clear. The break only leaves the inner loop, so any later problems add nothing.
            int y = 44;
            foreach (var (where, what) in _problems)
            {
                foreach (var line in Wrap(("[" + where.ToUpperInvariant() + "] " + what.ToUpperInvariant()), 50))
                {
                    if (y > H - 30) break;
                    AC130.PixelFont.Draw(px, W, H, line, 12, y, 2, white, upper: true);
                    y += 18;
                }
                y += 6;
            }
            AC130.PixelFont.DrawCentered(px, W, H,
                "FULL LIST: BONEMENU > " + "IxvaVel".ToUpperInvariant() + " > PROBLEMS",
                H - 18, 1, grey);

            // Texture2D pixel arrays start at the bottom row, while the buffer was drawn from the
            // top, so row 0 is copied to row 299.
            var flip = new UnityEngine.Color32[px.Length];
            for (int r = 0; r < H; r++)
                System.Array.Copy(px, r * W, flip, (H - 1 - r) * W, W);

            // Created once and reused by every later showing; the flag keeps it from being
            // unloaded as unused.
            if (_tex == null)
            {
                _tex = new Texture2D(W, H, UnityEngine.TextureFormat.RGBA32, false);
                _tex.filterMode = UnityEngine.FilterMode.Point;
                _tex.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            }
            _tex.SetPixels32(flip);
            _tex.Apply(false, false);

            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            // The collider is removed so the quad doesn't block anything, and DontDestroyOnLoad
            // keeps it alive through a scene change until its timer runs out.
            _panel = GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Quad);
            _panel.name = "IxvaVel_Problems";
            UnityEngine.Object.Destroy(_panel.GetComponent<UnityEngine.Collider>());
            UnityEngine.Object.DontDestroyOnLoad(_panel);
            // 1.2 m wide and 1.2 * 300 / 640 = 0.5625 m tall, matching the texture's aspect.
            _panel.transform.localScale = new UnityEngine.Vector3(1.2f, 1.2f * H / W, 1f);
            var flat = UnityEngine.Vector3.ProjectOnPlane(head.forward, UnityEngine.Vector3.up).normalized;
            if (flat.sqrMagnitude < 0.01f) flat = UnityEngine.Vector3.forward;
            _panel.transform.SetPositionAndRotation(head.position + flat * 1.3f,
                UnityEngine.Quaternion.LookRotation(flat));
            // Tries three shaders in turn; render queue 4000 draws the panel after transparent
            // geometry.
            var mat = new UnityEngine.Material(
                UnityEngine.Shader.Find("UI/Default") ?? UnityEngine.Shader.Find("Sprites/Default")
                ?? UnityEngine.Shader.Find("Universal Render Pipeline/Unlit")) { renderQueue = 4000 };
            // Different shaders name the main texture differently, so whichever property exists is
            // set.
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", _tex);
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", _tex);
            var mr = _panel.GetComponent<UnityEngine.MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _hideAt = UnityEngine.Time.realtimeSinceStartup + 20f;
        }

        /// <summary>
        /// Greedy word wrap. With width 50, a 45-character line followed by a 5-letter word gives
        /// 45 + 5 + 1 = 51, so the line is emitted first. A word longer than the width stays whole
        /// on its own line.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int width)
        {
            var words = text.Split(' ');
            var cur = "";
            foreach (var word in words)
            {
                if (cur.Length + word.Length + 1 > width && cur.Length > 0)
                {
                    yield return cur;
                    cur = "";
                }
                cur = cur.Length == 0 ? word : cur + " " + word;
            }
            if (cur.Length > 0) yield return cur;
        }

        // ------------------------------------------------------------- menu
        internal static void CreatePage(Page parent)
        {
            try
            {
                _page = parent.CreatePage("Problems", new UnityEngine.Color(1f, 0.3f, 0.3f), 0, true);
                RefreshPage();
            }
            catch { }
        }

        /// <summary>
        /// Rebuilt from scratch after every report; before CreatePage has run it does nothing.
        /// </summary>
        private static void RefreshPage()
        {
            if (_page == null) return;
            try
            {
                _page.RemoveAll();
                if (_problems.Count == 0)
                {
                    // The actions are empty, so the entries are display only.
                    _page.CreateFunction("No problems found", UnityEngine.Color.green, () => { });
                    return;
                }
                foreach (var (where, what) in _problems)
                    _page.CreateFunction("[" + where + "] " + what, new UnityEngine.Color(1f, 0.6f, 0.6f), () => { });
                // Re-arms the panel; Update shows it on the next frame that has a head.
                _page.CreateFunction("Show problem panel again", UnityEngine.Color.yellow, () =>
                {
                    _shownThisLevel = false;
                    _pendingShow = true;
                });
            }
            catch { }
        }
    }
}
