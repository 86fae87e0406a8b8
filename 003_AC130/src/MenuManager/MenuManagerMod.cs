using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace MenuManager
{
    // Lets you hide mod menu pages so the top level stays clean. Hidden pages
    // only disappear from BoneMenu; they still work, just not via that menu.
    public class MenuManagerMod : Selvetor.SelvetorModule
    {
        // name of our own page, never offered for hiding
        private const string OwnPageName = "Menu Manager";
        // name of the pack menu root, never offered for hiding
        private const string PackPageName = "IxvaVel";
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<string> HiddenPref;
        private static Page _page;
        private static Page _visiblePage;
        private static Page _hiddenPage;
        private static MelonLogger.Instance _log;

        public override string Name => OwnPageName;

        public override void OnInitializeMelon()
        {
            _log = LoggerInstance;
            _prefs = MelonPreferences.CreateCategory("MenuManager");
            HiddenPref = _prefs.CreateEntry(
                "Hidden", "", "Mod menu pages hidden from BoneMenu (separated by |)");
            // Blank pieces are skipped, so an empty preference gives an empty set and "A||B" gives
            // just A and B.
            foreach (string n in HiddenPref.Value.Split('|'))
                if (!string.IsNullOrWhiteSpace(n)) _hidden.Add(n);
            // After each level load, reapply the hidden set and rebuild one second later, not
            // right away.
            Hooking.OnLevelLoaded += _ => _applyAt = Time.time + 1f;
            // Rebuild whenever one of our own pages gets opened, so it never
            // shows a stale list no matter how many menus were loaded before it
            Menu.OnPageOpened += OnPageOpened;
        }

        public override void OnLateInitializeMelon()
        {
            _page = Selvetor.IxvaVel.Menu.CreatePage(OwnPageName, new Color(0.75f, 0.75f, 0.75f));
            _page.CreateFunction("Show All", Color.green, ShowAll);
            _page.CreateFunction("Hide All Others", Color.red, HideAllOthers);
            _visiblePage = _page.CreatePage("Shown Mods (tap to hide)", Color.white);
            _hiddenPage = _page.CreatePage("Hidden Mods", new Color(1f, 0.6f, 0.3f));
            // Other mods hang their pages on the root during their own late init,
            // which can run after ours, so apply the saved hidden state after them
            _applyAt = 5f;
        }

        public override void OnUpdate()
        {
            // A negative _applyAt means no apply is pending; otherwise wait until game time passes
            // it.
            if (_applyAt < 0f || Time.time < _applyAt) return;
            // Cleared before the work so that a throw below does not make the apply retry on every
            // frame.
            _applyAt = -1f;
            try
            {
                foreach (string name in _hidden.ToList()) HideNow(name);
                Rebuild();
            }
            catch (Exception e) { _log.Warning($"Couldn't apply hidden mods: {e.Message}"); }
        }

        private static void OnPageOpened(Page page)
        {
            if (page is null) return;
            // Only our own pages trigger a rebuild; other pages are left alone.
            if (page == _page || page == _visiblePage || page == _hiddenPage) Rebuild();
        }

        // every mod page link currently on the root page or its index pages,
        // excluding our own managed pages. Re-walked each rebuild so a
        // mod that registers late still counts
        private static List<(Page parent, PageLinkElement link)> VisibleLinks()
        {
            List<(Page, PageLinkElement)> found = new();
            Page root = Page.Root;
            if (root is null) return found;
            List<Page> pages = new() { root };          // the root itself too
            pages.AddRange(root.IndexPages);            // walk the index pages as well
            foreach (Page p in pages)
            {
                // Iterate over a copy so the element list can be changed later without affecting
                // this walk.
                foreach (Element e in p.Elements.ToList())
                {
                    if (e is PageLinkElement link &&
                        link.ElementName != OwnPageName &&
                        link.ElementName != PackPageName)
                        found.Add((p, link));
                }
            }
            return found;
        }

        private static void HideNow(string name)
        {
            foreach ((Page parent, PageLinkElement link) in VisibleLinks())
            {
                if (link.ElementName != name) continue;
                parent.Remove(link);
                // Keep the removed link so Show can put it back. If several links share a name,
                // all are removed but only the last one is kept here.
                _stash[name] = link;
            }
        }

        private static void Hide(string name)
        {
            // These two pages can never be hidden, even when asked by name.
            if (name == OwnPageName || name == PackPageName) return;
            _hidden.Add(name);
            HideNow(name);
            Save();
            Rebuild();
        }

        private static void Show(string name)
        {
            _hidden.Remove(name);
            if (_stash.TryGetValue(name, out PageLinkElement link))
            {
                // rescue it out of our hidden page first so it isn't destroyed
                try { _hiddenPage?.Remove(link); } catch { }
                // A restored link goes onto the root page, even if it was found on an index page.
                Page.Root.Add(link);
                _stash.Remove(name);
            }
            Save();
            Rebuild();
        }

        private static void ShowAll()
        {
            // Copy first because Show removes names from _hidden while this loop runs.
            foreach (string name in _hidden.ToList()) Show(name);
        }

        private static void HideAllOthers()
        {
            // Each Hide saves and rebuilds on its own. Our own page and the pack page are skipped
            // by Hide and are never listed by VisibleLinks.
            foreach ((Page _, PageLinkElement link) in VisibleLinks())
                Hide(link.ElementName);
        }

        private static void Rebuild()
        {
            if (_visiblePage is null || _hiddenPage is null) return;
            _visiblePage.RemoveAll();
            foreach (string name in VisibleLinks().Select(v => v.link.ElementName).Distinct().OrderBy(n => n))
            {
                string key = name;
                _visiblePage.CreateBool(name, Color.white, true, (v) =>
                {
                    // toggled off = hide it
                    if (!v) Hide(key);
                });
            }

            _hiddenPage.RemoveAll();
            // With nothing hidden, a no-op entry is shown so the page is not empty.
            if (_hidden.Count == 0)
            {
                _hiddenPage.CreateFunction("(nothing hidden)", Color.gray, () => { });
                return;
            }
            _hiddenPage.CreateFunction("Show All", Color.green, ShowAll);
            foreach (string name in _hidden.OrderBy(n => n))
            {
                string key = name;
                if (_stash.TryGetValue(name, out PageLinkElement link))
                    _hiddenPage.Add(link);
                _hiddenPage.CreateFunction($"Show {name}", new Color(0.6f, 1f, 0.6f), () => Show(key));
            }
        }

        private static void Save()
        {
            // Names are joined with '|'. For example, {"A","B"} saves as "A|B" and an empty set
            // saves as "".
            HiddenPref.Value = string.Join("|", _hidden);
            _prefs.SaveToFile(false);
        }

        private static readonly HashSet<string> _hidden = new();
        private static readonly Dictionary<string, PageLinkElement> _stash = new();
        /// <summary>
        /// Starts at -1, so no apply is pending before late init sets it.
        /// </summary>
        private static float _applyAt = -1f;
    }
}
