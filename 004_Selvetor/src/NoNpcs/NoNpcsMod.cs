using System;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Selvetor;

namespace NoNpcs;

// Removes the NPCs from maps while it's on, sweeping once a second; a button in the
// menu sweeps right away.
public class NoNpcsMod : SelvetorModule
{
    internal static MelonLogger.Instance Log;

    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> Enabled;

    private static bool _fusion;
    private static float _nextScan;
    private static int _removedThisLevel;

    public override string Name => "No NPCs";

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _prefs = MelonPreferences.CreateCategory("NoNpcs");
        Enabled = _prefs.CreateEntry("RemoveMapNpcs", false, "Remove NPCs from maps");

        // A new level starts its count again and is swept a moment after it loads.
        BoneLib.Hooking.OnLevelLoaded += _ =>
        {
            _removedThisLevel = 0;
            _nextScan = Time.time + 1f;
        };
    }

    public override void OnLateInitializeMelon()
    {
        // Fusion is detected by its registered melon name; only then is world control checked
        // before sweeping.
        _fusion = RegisteredMelons.Any(m => m.Info.Name == "LabFusion");

        var page = IxvaVel.Menu.CreatePage("No NPCs", new Color(0.85f, 0.4f, 0.4f));
        page.CreateBool("Remove Map NPCs", Color.white, Enabled.Value, v =>
        {
            Enabled.Value = v;
            _prefs.SaveToFile(false);
            // Setting the time to 0 makes the next OnUpdate sweep right away.
            _nextScan = 0f;
            // Disabled NPCs are not restored; only a reload brings them back.
            Notify(v ? "NPCs will be removed from maps" : "NPCs allowed again (reload the map to get the map's NPCs back)");
        });
        page.CreateFunction("Remove NPCs Now", new Color(1f, 0.6f, 0.6f), () => Notify($"Removed {Sweep()} NPC(s)"));
    }

    public override void OnUpdate()
    {
        if (!Enabled.Value || Time.time < _nextScan) return;
        _nextScan = Time.time + 1f;
        // Nothing is swept until the player's rig exists.
        if (BoneLib.Player.RigManager == null) return;

        int n = Sweep();
        // The popup appears only for the first removal in a level; later sweeps are counted
        // silently.
        if (n > 0 && _removedThisLevel == 0) Notify($"Removed {n} NPC(s) from this map");
        _removedThisLevel += n;
    }

    // The brain is the NPC's own component, so the body's whole root is what goes.
    private static int Sweep()
    {
        // Under Fusion, a client that may not control the world leaves NPCs to the host.
        if (_fusion && !MayRemove()) return 0;
        int removed = 0;
        try
        {
            foreach (var brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
            {
                // Inactive brains are skipped, so NPCs already disabled or despawned aren't
                // counted again.
                if (brain == null || !brain.gameObject.activeInHierarchy) continue;
                if (Remove(brain)) removed++;
            }
        }
        catch (Exception e)
        {
            Log.Warning("NPC sweep failed: " + e.Message);
        }
        return removed;
    }

    // Pooled ones go back to their pool (the game's own way of getting rid of them),
    // anything else is switched off.
    private static bool Remove(AIBrain brain)
    {
        try
        {
            var poolee = brain.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            // A Poolee is checked first; only a non-pooled NPC falls back to deactivating its
            // MarrowEntity.
            if (poolee != null)
            {
                poolee.Despawn();
                return true;
            }
            var entity = brain.GetComponentInParent<MarrowEntity>();
            if (entity != null)
            {
                entity.gameObject.SetActive(false);
                return true;
            }
        }
        catch (Exception e)
        {
            Log.Warning("Couldn't remove an NPC: " + e.Message);
        }
        return false;
    }

    // Whether this client may change the world under Fusion; true if that can't be asked.
    private static bool MayRemove()
    {
        // Any failure reading the relay counts as allowed, so sweeping still works.
        try { return SafeRelay.MayControlWorld; }
        catch { return true; }
    }

    private static void Notify(string message)
    {
        try
        {
            BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
            {
                Title = "No NPCs",
                Message = message,
                PopupLength = 2.5f,
                ShowTitleOnPopup = true,
            });
        }
        catch
        {
            // If the notification can't be shown, the message goes to the log instead.
            Log.Msg(message);
        }
    }
}
