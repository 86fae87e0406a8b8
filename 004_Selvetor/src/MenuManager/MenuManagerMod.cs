/*
 * Hides mod page links from the BoneMenu root and its index pages, keeps each removed link object
 * in a stash so it can be added back, and saves the hidden names as one '|'-joined preference.
 * Hiding runs in OnUpdate once Time.time passes _applyAt, which is set after late init and after
 * each level load. Rebuild regenerates the Shown and Hidden submenus from the current root links
 * and the hidden set. UpdateBackButton keeps a count-labelled shortcut on the root. Hide and Show
 * both save, rebuild and refresh that button.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Selvetor;

namespace MenuManager;

/// <summary>
/// Hides any mod's BoneMenu page with one tap and puts them back
/// from "Menu Manager" anytime. Whatever you hide is remembered even across restarts.
/// </summary>
public class MenuManagerMod : SelvetorModule
{
    public override string Name => OwnPageName;
    private const string OwnPageName = "Menu Manager";
    private const string PackPageName = "IxvaVel";
    /// <summary>
    /// The hidden count and ")" are appended, giving for example "Hidden Mods (3)".
    /// </summary>
    private const string BackButtonPrefix = "Hidden Mods (";

    private static MelonPreferences_Category? _prefs;
    private static MelonPreferences_Entry<string>? HiddenPref;
    private static MelonPreferences_Entry<bool>? ResetDone;

    private static Page? _page;
    private static Page? _visiblePage;
    private static Page? _hiddenPage;
    private static FunctionElement? _backButton;

    /// <summary>Stashed page links by page name, so a hidden one can come back with a tap.</summary>
    private static readonly Dictionary<string, PageLinkElement> _stash = new();

    /// <summary>
    /// Names the user wants hidden; a name with no matching link stays listed, and HideNow simply
    /// finds nothing for it.
    /// </summary>
    private static readonly HashSet<string> _hidden = new();
    /// <summary>
    /// Absolute Time.time at which the saved list is next applied.
    /// </summary>
    private static float _applyAt = -1f;  // "don't apply" = -1
    private static MelonLogger.Instance? _log;

    public override void OnInitializeMelon()
    {
        _log = LoggerInstance;
        _prefs          = MelonPreferences.CreateCategory("MenuManager");
        HiddenPref      = _prefs.CreateEntry("Hidden", "", "Mod menu pages hidden from BoneMenu (separated by |)");
        // A one-time reset of the hidden list.
        ResetDone       = _prefs.CreateEntry("HiddenListResetOnce", false, "The hidden list was cleared once by IxvaVel (set by IxvaVel)");

        // When the flag is still false, the saved list is emptied and the flag is set and saved
        // together. From then on this block is skipped.
        if (!ResetDone.Value)
        {
            ResetDone.Value = true;
            if (HiddenPref.Value.Length > 0)
                _log.Msg("All your mod buttons are back on the BoneMenu main page (hidden list cleared once): " + HiddenPref.Value);
            HiddenPref.Value = "";
            _prefs.SaveToFile(false);
        }

        // Load the list now, so it applies the moment the main page exists
        foreach (var s in HiddenPref.Value.Split('|'))
            if (!string.IsNullOrWhiteSpace(s)) _hidden.Add(s);

        // Each level load schedules a re-apply one game second later.
        Hooking.OnLevelLoaded += _ => _applyAt = Time.time + 1f;
        Menu.OnPageOpened += OnPageOpened;
    }

    public override void OnLateInitializeMelon()
    {
        _page = IxvaVel.Menu.CreatePage(OwnPageName, new Color(0.75f, 0.75f, 0.75f), 0, true);
        _page.CreateFunction("Show All",               Color.green,                   ShowAll);
        _visiblePage = _page.CreatePage("Shown Mods (tap to hide)", Color.white,        0, true);
        _hiddenPage  = _page.CreatePage("Hidden Mods",              new Color(1f, 0.6f, 0.3f), 0, true);
        // This is an absolute time, not a delay: the apply runs when Time.time reaches 5, or on
        // the next update if it is already past that.
        _applyAt = 5f;
    }

    // ------------------------------------------------------------------
    // Apply once the game has built its pages
    // ------------------------------------------------------------------

    public override void OnUpdate()
    {
        if (_applyAt < 0f || Time.time < _applyAt) return;
        // Cleared before the work, so a throwing apply is not retried every frame.
        _applyAt = -1f;
        try
        {
            foreach (var name in _hidden.ToList()) HideNow(name);
            Rebuild();
            UpdateBackButton();
        }
        catch (System.Exception e) { _log!.Warning($"Couldn't apply hidden mods: {e.Message}"); }
    }

    // ------------------------------------------------------------------
    // Restore button — at the very bottom of the main menu while anything's hidden
    // ------------------------------------------------------------------

    private static void UpdateBackButton()
    {
        if (Page.Root is not { } root) return;
        try
        {
            if (_backButton is not null)
            {
                // The old button is looked for on the root and every index page. Errors from pages
                // that do not hold it are ignored.
                foreach (var p in new[] { root }.Concat(root.IndexPages))
                {
                    try { p.Remove(_backButton); } catch { }
                }
                _backButton = null;
            }

            if (_hidden.Count == 0) return;

            // Named with the count, so the button tells you there's stuff to get back
            _backButton = root.CreateFunction(BackButtonPrefix + _hidden.Count + ")",
                new Color(1f, 0.6f, 0.3f), () => Menu.OpenPage(_hiddenPage));
        }
        catch (System.Exception e) { _log!.Warning($"Couldn't update the Hidden Mods button: {e.Message}"); }
    }

    private static void OnPageOpened(Page page)
    {
        // Rebuilds only when one of this module's three pages opens, so the lists match the root
        // as it is then.
        if (page is not null &&
            (ReferenceEquals(page, _page) || ReferenceEquals(page, _visiblePage) || ReferenceEquals(page, _hiddenPage)))
            Rebuild();
    }

    // ------------------------------------------------------------------
    // All mod entries that are currently front and centre
    // ------------------------------------------------------------------

    private static List<(Page page, PageLinkElement link)> VisibleLinks()
    {
        var result = new List<(Page, PageLinkElement)>();
        var root = Page.Root;
        if (root is null) return result;

        var pages = new List<Page> { root };
        pages.AddRange(root.IndexPages);

        foreach (var page in pages)
            foreach (var e in page.Elements.ToList())
                if (e is PageLinkElement link && link.ElementName != OwnPageName && link.ElementName != PackPageName)
                    result.Add((page, link));
        return result;
    }

    private static void HideNow(string name)
    {
        // Every matching link on every page is removed. If one name appears on several pages, the
        // stash keeps only the last link removed.
        foreach (var (page, link) in VisibleLinks())
            if (link.ElementName == name)
            {
                page.Remove(link);
                _stash[name] = link;
            }
    }

    // ------------------------------------------------------------------
    // Hide / show, saved to the preferences
    // ------------------------------------------------------------------

    private static void Hide(string name)
    {
        if (name == OwnPageName || name == PackPageName) return;
        _hidden.Add(name);
        HideNow(name);
        Save(); Rebuild(); UpdateBackButton();
    }

    private static void Show(string name)
    {
        _hidden.Remove(name);
        // A stashed link always goes back onto the root, whichever page it came from. Without a
        // stash entry the name only leaves the hidden set.
        if (_stash.TryGetValue(name, out var link))
        {
            // Rebuild may have placed the link on the hidden page, so it is taken off there first.
            try { _hiddenPage?.Remove(link); } catch { }
            Page.Root!.Add(link);
            _stash.Remove(name);
        }
        Save(); Rebuild(); UpdateBackButton();
    }

    private static void ShowAll()
    {
        // Iterates over a copy because Show removes from _hidden.
        foreach (var name in _hidden.ToList()) Show(name);
    }

    // ------------------------------------------------------------------
    // Rebuilding
    // ------------------------------------------------------------------

    private static void Rebuild()
    {
        if (_visiblePage is null || _hiddenPage is null) return;

        // Each under a hiding Bool — on means shown, off means hidden (goes to the other page)
        _visiblePage.RemoveAll();
        // Each distinct name gets one toggle in alphabetical order, starting on. Switching it off
        // hides that name.
        foreach (var name in VisibleLinks().Select(v => v.link.ElementName).Distinct().OrderBy(n => n))
        {
            var captured = name;
            _visiblePage.CreateBool(name, Color.white, true, v => { if (!v) Hide(captured); });
        }

        _hiddenPage.RemoveAll();
        if (_hidden.Count == 0)
        {
            _hiddenPage.CreateFunction("(nothing hidden)", Color.gray, () => { });
            return;
        }

        _hiddenPage.CreateFunction("Show All", Color.green, ShowAll);
        foreach (var name in _hidden.OrderBy(n => n))
        {
            var captured = name;
            // The stashed link is listed too, so a hidden mod's page can still be opened, followed
            // by its Show button.
            if (_stash.TryGetValue(name, out var link)) _hiddenPage.Add(link);
            _hiddenPage.CreateFunction("Show " + name, new Color(0.6f, 1f, 0.6f), () => Show(captured));
        }
    }

    private static void Save()
    {
        HiddenPref!.Value = string.Join("|", _hidden);
        _prefs!.SaveToFile(false);
    }
}
