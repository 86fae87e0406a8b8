using System;
using UnityEngine;
using Il2CppSLZ.ButtonSystem;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;

namespace Selvetor
{
    /// <summary>
    /// Runs something only after the game's pop-up menu has closed. If the menu is open it is
    /// closed first and the action waits a few frames, so it survives the close animation.
    /// </summary>
    internal static class MenuSafe
    {
        private static Action _next;
        private static int _step;

        /// <summary>
        /// Only one action waits at a time. Another queued before it runs replaces it.
        /// </summary>
        internal static Action AfterClose(Action action)
        {
            return () =>
            {
                if (!IsOpen()) { action(); return; }
                _next = action;
                _step = 0;
            };
        }

        private static bool IsOpen()
        {
            try
            {
                var ui = BoneLib.Player.UIRig;
                var p = ui != null ? ui.popUpMenu : null;
                // Any failure reading the menu counts as closed, so the action runs at once.
                return p != null && p.m_IsActivated;
            }
            catch { return false; }
        }

        /// <summary>Called every frame from OnUpdate.</summary>
        internal static void Update()
        {
            if (_next == null) return;
            // The first Update closes the menu. The action runs on the third Update after queuing.
            if (_step++ == 0)
            {
                try
                {
                    var ui = BoneLib.Player.UIRig;
                    if (ui != null && ui.popUpMenu != null && ui.popUpMenu.m_IsActivated)
                        ui.popUpMenu.Deactivate();
                }
                catch (Exception e) { IxvaVel.Log?.Msg("Couldn't shut the menu: " + e.Message); }
                return;
            }
            // Its close animation runs for a while; wait it out.
            if (_step < 3) return;
            // Cleared before running, so the action may queue another, and a throwing action is
            // not retried.
            var a = _next;
            _next = null;
            try { a(); }
            catch (Exception e) { IxvaVel.Log?.Warning("Menu action failed: " + e.Message); }
        }
    }
}
