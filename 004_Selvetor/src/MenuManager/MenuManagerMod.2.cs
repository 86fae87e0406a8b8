/*
 * Removes mod page links from the BoneMenu root page and its index pages by name, keeps the
 * removed elements in a stash, and saves the hidden names as one "|"-joined preference string.
 * OnUpdate re-hides every stored name once a scheduled time has passed, which is 5 seconds after
 * late init and one second after each level load. Hide and Show change the shared _hidden set and
 * _stash, save, rebuild the two sub-pages and refresh the root's back button, in that order.
 * Rebuild also runs whenever one of this module's own three pages is opened, so its lists match
 * the current root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Selvetor;

namespace MenuManager
{
    // Hides mods' page links from the BoneMenu root and remembers them across restarts.
    public class MenuManagerMod : SelvetorModule
    {
        public override string Name => OwnPageName;

        /// <summary>
        /// Names to keep hidden, and the source that gets saved. A name stays here even when no
        /// matching link exists yet, so the link is removed once it shows up on a later apply.
        /// </summary>
        private static readonly HashSet<string> _hidden = new HashSet<string>();
        /// <summary>
        /// Removed link elements keyed by name, so Show can put back the same element object. It
        /// holds only links that were actually found and removed.
        /// </summary>
        private static readonly Dictionary<string, PageLinkElement> _stash = new Dictionary<string, PageLinkElement>();
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<string> HiddenPref;
        private static MelonPreferences_Entry<bool> ResetDone;
        private static Page _page;
        private static Page _visiblePage;
        private static Page _hiddenPage;
        private static FunctionElement _backButton;
        private static MelonLogger.Instance _log;
        /// <summary>
        /// Game time at which OnUpdate next re-applies hiding; -1 means nothing is pending.
        /// </summary>
        private static float _applyAt = -1f;

        private const string OwnPageName = "Menu Manager";
        private const string PackPageName = "IxvaVel";
        /// <summary>
        /// The count and ")" are appended, so three hidden names give "Hidden Mods (3)".
        /// </summary>
        private const string BackButtonPrefix = "Hidden Mods (";

        public override void OnInitializeMelon()
        {
            _log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("MenuManager");
            HiddenPref = _prefs.CreateEntry("Hidden", "", "Mod menu pages hidden from BoneMenu (separated by |)");
            ResetDone = _prefs.CreateEntry("HiddenListResetOnce", false, "The hidden list was cleared once by IxvaVel (set by IxvaVel)");
            // One-off: the hidden list is cleared once
            if (!ResetDone.Value)
            {
                // The flag is set and saved before the list is parsed below, so the clear happens
                // only on the first run with this preference.
                ResetDone.Value = true;
                if (HiddenPref.Value.Length > 0)
                    _log.Msg("All your mod buttons are back on the BoneMenu main page (hidden list cleared once): " + HiddenPref.Value);
                HiddenPref.Value = "";
                _prefs.SaveToFile(false);
            }
            // Blank segments from an empty string or doubled separators are skipped, and the set
            // drops duplicate names.
            foreach (string n in HiddenPref.Value.Split('|')) if (!string.IsNullOrWhiteSpace(n)) _hidden.Add(n);
            // A level load only schedules a re-apply one second later instead of hiding right
            // away.
            Hooking.OnLevelLoaded += _ => _applyAt = Time.time + 1f;
            BoneLib.BoneMenu.Menu.OnPageOpened += OnPageOpened;
        }

        public override void OnLateInitializeMelon()
        {
            _page = Selvetor.IxvaVel.Menu.CreatePage(OwnPageName, new Color(0.75f, 0.75f, 0.75f));
            _page.CreateFunction("Show All", Color.green, ShowAll);
            _visiblePage = _page.CreatePage("Shown Mods (tap to hide)", Color.white);
            _hiddenPage = _page.CreatePage("Hidden Mods", new Color(1f, 0.6f, 0.3f));
            _applyAt = 5f; // after every module's OnLateInitializeMelon has made its page
        }

        public override void OnUpdate()
        {
            if (_applyAt < 0f || Time.time < _applyAt) return;
            // The pending time is cleared before the work, so a failure is logged once and not
            // retried every frame.
            _applyAt = -1f;
            try
            {
                foreach (string n in _hidden.ToList()) HideNow(n);
                Rebuild();
                UpdateBackButton();
            }
            catch (Exception e) { _log.Warning("Couldn't apply hidden mods: " + e.Message); }
        }

        // A button on the MAIN page to bring everything back (tapping it opens the page)
        private static void UpdateBackButton()
        {
            Page root = Page.Root;
            if (root == null) return;
            try
            {
                // Removal of the old button is tried on the root and each index page, ignoring
                // per-page failures, before a new button with the current count is created.
                if (_backButton != null)
                {
                    foreach (Page p in new[] { root }.Concat(root.IndexPages))
                    {
                        try { p.Remove(_backButton); } catch { }
                    }
                    _backButton = null;
                }
                // With nothing hidden, no back button is left on the root.
                if (_hidden.Count == 0) return;
                _backButton = root.CreateFunction(BackButtonPrefix + _hidden.Count + ")", new Color(1f, 0.6f, 0.3f),
                    () => BoneLib.BoneMenu.Menu.OpenPage(_hiddenPage));
            }
            catch (Exception e) { _log.Warning("Couldn't update the Hidden Mods button: " + e.Message); }
        }

        private static void OnPageOpened(Page page)
        {
            // Only this module's own pages trigger a rebuild, because a rebuild refills them.
            if (page != null && (page == _page || page == _visiblePage || page == _hiddenPage)) Rebuild();
        }

        /// <summary>
        /// Collects (page, link) pairs from the root and its index pages, skipping this module's
        /// page and the pack page so neither can be listed or hidden. The result is a snapshot, so
        /// HideNow can remove links from pages while walking it.
        /// </summary>
        private static List<KeyValuePair<Page, PageLinkElement>> VisibleLinks()
        {
            var list = new List<KeyValuePair<Page, PageLinkElement>>();
            Page root = Page.Root;
            if (root == null) return list;
            var pages = new List<Page> { root };
            pages.AddRange(root.IndexPages);
            foreach (Page page in pages)
            {
                foreach (Element e in page.Elements.ToList())
                {
                    if (!(e is PageLinkElement link)) continue;
                    if (link.ElementName == OwnPageName || link.ElementName == PackPageName) continue;
                    list.Add(new KeyValuePair<Page, PageLinkElement>(page, link));
                }
            }
            return list;
        }

        private static void HideNow(string name)
        {
            foreach (var pair in VisibleLinks())
                if (pair.Value.ElementName == name)
                {
                    // Every link with that name is removed; if several match, the stash keeps only
                    // the last one.
                    pair.Key.Remove(pair.Value);
                    _stash[name] = pair.Value;
                }
        }

        private static void Hide(string name)
        {
            if (name == OwnPageName || name == PackPageName) return;
            _hidden.Add(name);
            HideNow(name);
            Save();
            Rebuild();
            UpdateBackButton();
        }

        private static void Show(string name)
        {
            _hidden.Remove(name);
            // If the name was hidden but no link was ever found, only the name is dropped and
            // saved.
            if (_stash.TryGetValue(name, out PageLinkElement link))
            {
                // Rebuild may have placed the stashed link on the hidden page, so it is detached
                // there first, then added to the root page rather than to any index page it came
                // from.
                try { _hiddenPage?.Remove(link); } catch { }
                Page.Root.Add(link);
                _stash.Remove(name);
            }
            Save();
            Rebuild();
            UpdateBackButton();
        }

        private static void ShowAll()
        {
            // A copy is iterated because Show removes each name from _hidden.
            foreach (string n in _hidden.ToList()) Show(n);
        }

        private static void Rebuild()
        {
            if (_visiblePage == null || _hiddenPage == null) return;
            _visiblePage.RemoveAll();
            // Each shown name becomes a toggle that starts on; switching it off hides that name,
            // and Distinct merges links that share a name.
            foreach (string n in VisibleLinks().Select(v => v.Value.ElementName).Distinct().OrderBy(n => n))
            {
                string key = n;
                _visiblePage.CreateBool(n, Color.white, true, v => { if (!v) Hide(key); });
            }
            _hiddenPage.RemoveAll();
            if (_hidden.Count == 0) { _hiddenPage.CreateFunction("(nothing hidden)", Color.gray, () => { }); return; }
            _hiddenPage.CreateFunction("Show All", Color.green, ShowAll);
            foreach (string n in _hidden.OrderBy(n => n))
            {
                string key = n;
                // A stashed link is listed so its mod page stays reachable, followed by a button
                // that restores it.
                if (_stash.TryGetValue(n, out PageLinkElement link)) _hiddenPage.Add(link);
                _hiddenPage.CreateFunction("Show " + n, new Color(0.6f, 1f, 0.6f), () => Show(key));
            }
        }

        private static void Save()
        {
            HiddenPref.Value = string.Join("|", _hidden);
            _prefs.SaveToFile(false);
        }
    }
}
