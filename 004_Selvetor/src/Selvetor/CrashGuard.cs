using System.Collections.Generic;
using System.IO;
using BoneLib;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppTypeof = Il2CppInterop.Runtime.Il2CppType;
using UnityEngine;
using UnityEngine.Networking;

namespace Selvetor;

/// <summary>
/// Keeps a crash while loading from happening twice in a row.
/// The mod writes down what it's doing while it loads. If the game dies
/// mid-load, the next launch checks the note and turns that part off, and
/// after two crashed launches in a row it starts in safe mode (everything off)
/// until you turn it back on in BoneMenu.
/// </summary>
static class CrashGuard
{
    static MelonPreferences_Category _prefs;
    internal static MelonPreferences_Entry<bool> SafeMode;
    static MelonPreferences_Entry<int> Crashes;
    static MelonPreferences_Entry<string> TurnedOff;
    static MelonPreferences_Entry<string> LastVersion;
    static readonly HashSet<string> _off = new();

    static string _marker;
    static bool _markedGood;
    static float _inLevelFor;

    // How crashes are blamed: a stage that starts with "module:" or "hook:"
    // (or "after hook:") names the part that was starting; any other stage
    // blames nothing and is counted in Crashes.
    internal static void Start(string version)
    {
        _prefs = MelonPreferences.CreateCategory("IxvaVel");
        SafeMode = _prefs.CreateEntry("SafeMode", false, "Safe mode: all IxvaVel features off (turns on by itself after 2 crashes while loading)");
        Crashes = _prefs.CreateEntry("CrashesWhileLoading", 0, "Launches in a row that crashed while loading (set by IxvaVel)");
        TurnedOff = _prefs.CreateEntry("TurnedOffAfterCrash", "", "Parts turned off because the game crashed while they started (set by IxvaVel)");
        LastVersion = _prefs.CreateEntry("LastVersion", "", "Version that ran last (set by IxvaVel)");

        // A new version gets a clean slate: safe mode and the auto-off list are
        // decided by the crashes of the last run, never by an old run.
        if (LastVersion.Value != version)
        {
            // The message is logged only when there was something to clear.
            if (SafeMode.Value || Crashes.Value != 0 || TurnedOff.Value.Length > 0)
                IxvaVel.Log.Msg("Updated to " + version + ": safe mode and crash history cleared.");
            SafeMode.Value = false;
            Crashes.Value = 0;
            TurnedOff.Value = "";
            LastVersion.Value = version;
        }
        foreach (var id in TurnedOff.Value.Split('|', System.StringSplitOptions.RemoveEmptyEntries))
            _off.Add(id);

        string stage = null;
        try
        {
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "IxvaVel");
            Directory.CreateDirectory(dir);
            _marker = Path.Combine(dir, "loading.marker");
            _playMarker = Path.Combine(dir, "playing.marker");

            // The play note is read and deleted before the loading marker so its report belongs to
            // the previous session only.
            if (File.Exists(_playMarker))
            {
                // Last session never said goodbye: it crashed or was closed
                // from the headset menu. The note says what it was doing.
                var lines = File.ReadAllLines(_playMarker);
                string doing = lines.Length > 1 ? lines[1].Trim() : "";
                string when = lines.Length > 0 ? lines[0].Trim() : "";
                IxvaVel.Log.Warning($"The last session ended without quitting normally (crash or closed from the headset menu) at {when}, while: {(doing.Length > 0 ? doing : "playing")}");
                Diagnostics.Report("Last Session", "The game closed without quitting normally last time (a crash, or closed from the headset menu) while: " + (doing.Length > 0 ? doing : "playing") + ". If it crashed, send the MelonLoader log of that session (MelonLoader/Logs) to the mod author.");
                File.Delete(_playMarker);
            }
            if (File.Exists(_marker))
            {
                var lines = File.ReadAllLines(_marker);
                // Stage becomes non-null only when the marker exists; an empty second line still
                // counts as a crash with nothing to blame.
                stage = lines.Length > 1 ? lines[1].Trim() : "";
                IxvaVel.Log.Warning("The last launch didn't finish loading (crash?). It was at: " + (string.IsNullOrEmpty(stage) ? "starting" : stage));
            }
        }
        catch (System.Exception e) { IxvaVel.Log.Warning("Crash protection unavailable: " + e.Message); }

        // Decide what the crash meant.
        string culprit = Blame(stage);
        if (culprit != null)
        {
            _off.Add(culprit);
            TurnedOff.Value = string.Join("|", _off);
            Diagnostics.Report("Crash", "The game crashed last time while IxvaVel was starting \"" + Friendly(culprit) + "\". That part is now OFF so the game can start; everything else works. (Turn it back on: BoneMenu > IxvaVel > Turn Everything Back On.) Please send the MelonLoader log to the mod author.");
        }
        else if (stage != null)
        {
            Crashes.Value++;
            // Safe mode needs two unblamed crashed launches in a row; MarkGood resets the count
            // after a good launch.
            if (Crashes.Value >= 2 && !SafeMode.Value)
            {
                SafeMode.Value = true;
                Diagnostics.Report("Safe Mode", "The game crashed while loading twice in a row, so IxvaVel started in SAFE MODE (all features off). Turn it off in BoneMenu > IxvaVel when you've fixed the cause (old/duplicate mods, BoneLib version).");
            }
            else if (Crashes.Value >= 1)
                Diagnostics.Report("Crash", "The last launch crashed while loading. If it keeps crashing, Safe Mode turns on automatically.");
        }
        // The reminder is skipped when this launch already reported a crash or just entered safe
        // mode.
        if (SafeMode.Value && culprit == null && Crashes.Value < 2)
            Diagnostics.Report("Safe Mode", "Safe Mode is ON: all IxvaVel features are off. Turn it off in BoneMenu > IxvaVel.");
        if (_off.Count > 0) IxvaVel.Log.Warning("Turned off after a crash: " + string.Join(", ", System.Linq.Enumerable.Select(_off, Friendly)));

        // The marker is written now; if the game dies before MarkGood, the next launch finds it.
        Stage("starting");
        Save();
    }

    static string Blame(string stage)
    {
        if (string.IsNullOrEmpty(stage)) return null;
        if (stage.StartsWith("module:")) return stage;
        if (stage.StartsWith("hook:")) return stage;
        // "after hook:x" blames "hook:x", the same id IsOff is asked about.
        if (stage.StartsWith("after hook:")) return "hook:" + stage.Substring("after hook:".Length);
        return null;
    }

    static string Friendly(string id)
    {
        // 7 and 5 are the lengths of "module:" and "hook:".
        if (id.StartsWith("module:")) return id.Substring(7);
        if (id.StartsWith("hook:")) return "game hook " + id.Substring(5);
        return id;
    }

    // Checked by the safety net before it starts a part.
    internal static bool IsOff(string id) { return _off.Contains(id); }
    internal static bool AnyOff { get { return _off.Count > 0; } }

    // Notes the current loading stage until the launch counts as good.
    internal static void Stage(string what)
    {
        // After MarkGood, stages are ignored so the deleted marker isn't written back.
        if (_markedGood || _marker == null) return;
        try { File.WriteAllText(_marker, System.DateTime.Now.ToString("o") + "\n" + what + "\n"); } catch { }
    }

    // Around one live-loaded hook's "prepare".
    internal static void LateHookStart(string id)
    {
        // This one writes even after MarkGood, so a crash in a hook loaded later is still blamed
        // on it.
        if (_marker == null) return;
        try { File.WriteAllText(_marker, System.DateTime.Now.ToString("o") + "\nhook:" + id + "\n"); } catch { }
    }
    internal static void LateHookDone()
    {
        // After a good launch the marker is removed again; before it, the stage goes back to
        // "playing" so the hook isn't blamed.
        if (_markedGood) { try { if (_marker != null && File.Exists(_marker)) File.Delete(_marker); } catch { } }
        else Stage("playing");
    }

    // Running note of what the session is doing, removed on a clean exit,
    // so the next launch can say what it was doing when it closed.
    static string _playMarker;
    static string _lastDoing;
    static string _level;
    static float _nextDoing;

    // The level just entered; written to the session note right away.
    internal static void NoteLevel(string what)
    {
        // Clearing _lastDoing makes the next UpdateDoing rewrite the note even if the line is
        // unchanged.
        _level = what;
        _lastDoing = null;
        if (_playMarker == null) return;
        try { File.WriteAllText(_playMarker, System.DateTime.Now.ToString("o") + "\n" + what + "\n"); } catch { }
    }

    // Registers a named check; those that are true go into the session note.
    internal static void Track(string what, System.Func<bool> on)
    {
        _doing.Add((what, on));
    }
    static readonly List<(string what, System.Func<bool> on)> _doing = new();

    // After 20 seconds in a loaded level with no hooks pending, the launch
    // counts as good.
    internal static void Update()
    {
        if (_markedGood) { UpdateDoing(); return; }
        // Leaving a level (no head) restarts the 20-second count.
        if (Player.Head == null) { _inLevelFor = 0f; return; }
        _inLevelFor += Time.unscaledDeltaTime;
        if (_inLevelFor < 20f) return;
        if (Patches.Pending) return; // hooks still hooking: not good yet
        MarkGood();
    }

    internal static void CleanExit()
    {
        MarkGood();
        try { if (_playMarker != null && File.Exists(_playMarker)) File.Delete(_playMarker); } catch { }
        _lastDoing = null;
    }

    static void UpdateDoing()
    {
        // The note is rebuilt at most every 3 s and written only when the line changes, to limit
        // disk writes.
        if (_playMarker == null || Time.realtimeSinceStartup < _nextDoing) return;
        _nextDoing = Time.realtimeSinceStartup + 3f;
        var doing = new List<string>();
        foreach (var (what, on) in _doing)
        {
            // A check that throws counts as false and doesn't stop the others.
            try { if (on()) doing.Add(what); } catch { }
        }
        string line = doing.Count > 0 ? string.Join(", ", doing) : "playing";
        if (_level != null) line += " (" + _level + ")";
        if (line == _lastDoing) return;
        _lastDoing = line;
        try { File.WriteAllText(_playMarker, System.DateTime.Now.ToString("o") + "\n" + line + "\n"); } catch { }
    }

    static void MarkGood()
    {
        if (_markedGood) return;
        _markedGood = true;
        try { if (_marker != null && File.Exists(_marker)) File.Delete(_marker); } catch { }
        if (Crashes != null && Crashes.Value != 0) { Crashes.Value = 0; Save(); }
    }

    internal static void SetSafeMode(bool on)
    {
        SafeMode.Value = on;
        // Turning safe mode off resets the count, so the next crash doesn't put it straight back
        // on.
        if (!on) Crashes.Value = 0;
        Save();
    }

    internal static void TurnEverythingBackOn()
    {
        _off.Clear();
        TurnedOff.Value = "";
        SafeMode.Value = false;
        Crashes.Value = 0;
        Save();
    }

    /// <summary>
    /// false: the save writes without printing a message to the log.
    /// </summary>
    static void Save() { try { _prefs.SaveToFile(false); } catch { } }
}
