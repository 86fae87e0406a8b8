using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using MelonLoader.Preferences;
using MelonLoader.Utils;

namespace Selvetor
{
	// Crash-loop protection. The mod runs inside the game's process, so a
	// failure in one of its parts can take the whole game down.
	//
	//  - A marker file records how far startup got. If the game dies before
	//    a level has been running for a while, that marker is still there on
	//    the next launch.
	//  - If the marker names a module or game hook, that part is turned OFF
	//    and the preferences record it, so the next launch can start.
	//  - A crash with nothing to blame skips the graphics upgrades for the
	//    next launch; two in a row switch to SAFE MODE (every Selvetor feature
	//    off).
	//  - A new version clears safe mode and the crash history.
	internal static class CrashGuard
	{
		private static MelonPreferences_Category _prefs;
		internal static MelonPreferences_Entry<bool> SafeMode;
		private static MelonPreferences_Entry<int> Crashes;
		private static MelonPreferences_Entry<string> TurnedOff;
		private static MelonPreferences_Entry<string> LastVersion;

		private static readonly HashSet<string> _off = new HashSet<string>();
		private static string _marker;
		private static bool _markedGood;
		private static float _inLevelFor;

		// True for this launch after an unattributed crash while loading: the
		// graphics upgrades are skipped.
		internal static bool SkipGraphics { get; private set; }

		internal static void Start(string version)
		{
			_prefs = MelonPreferences.CreateCategory("IxvaVel");
			SafeMode = _prefs.CreateEntry("SafeMode", false, "Safe mode: all IxvaVel features off " +
				"(turns on by itself after 2 crashes while loading)");
			Crashes = _prefs.CreateEntry("CrashesWhileLoading", 0,
				"Launches in a row that crashed while loading (set by IxvaVel)");
			TurnedOff = _prefs.CreateEntry("TurnedOffAfterCrash", "",
				"Parts turned off because the game crashed while they started (set by IxvaVel)");
			LastVersion = _prefs.CreateEntry("LastVersion", "",
				"Version that ran last (set by IxvaVel)");

			// A new version starts with a clean slate.
			if (LastVersion.Value != version)
			{
				// Logs only if there was something to clear.
				if (SafeMode.Value || Crashes.Value != 0 || TurnedOff.Value.Length > 0)
				{
					IxvaVel.Log.Msg("Updated to " + version +
						": safe mode and crash history cleared.");
				}
				SafeMode.Value = false;
				Crashes.Value = 0;
				TurnedOff.Value = "";
				LastVersion.Value = version;
			}

			foreach (var id in TurnedOff.Value.Split(
				new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
			{
				_off.Add(id);
			}

			string stage = null;
			try
			{
				string dir = Path.Combine(
					MelonEnvironment.UserDataDirectory, "IxvaVel");
				Directory.CreateDirectory(dir);
				_marker = Path.Combine(dir, "loading.marker");
				if (File.Exists(_marker))
				{
					var lines = File.ReadAllLines(_marker);
					// Line 0 is the timestamp and line 1 the stage; a marker with one line counts
					// as a crash with an empty stage.
					stage = lines.Length > 1 ? lines[1].Trim() : "";
					IxvaVel.Log.Warning("The last launch didn't finish loading (crash?). " +
						"It was at: " + (string.IsNullOrEmpty(stage) ? "starting" : stage));
				}
			}
			catch (Exception e)
			{
				IxvaVel.Log.Warning("Crash protection unavailable: " + e.Message);
			}

			// A crash inside a named module or hook turns just that part off.
			string blame = Blame(stage);
			// An attributed crash neither counts toward safe mode nor skips graphics.
			if (blame != null)
			{
				_off.Add(blame);
				TurnedOff.Value = string.Join("|", _off);
				Diagnostics.Report("Crash", "The game crashed last time while IxvaVel " +
					"was starting \"" + Friendly(blame) + "\". That part is now OFF so " +
					"the game can start; everything else works. (Turn it back on: " +
					"BoneMenu > IxvaVel > Turn Everything Back On.) Please send the " +
					"MelonLoader log to the mod author.");
			}
			else
			{
				// stage is null only when no marker existed, i.e. the last launch got past
				// loading.
				if (stage != null)
				{
					Crashes.Value++;
					// The second consecutive unattributed crash turns on safe mode; the first only
					// skips graphics for this launch.
					if (Crashes.Value >= 2 && !SafeMode.Value)
					{
						SafeMode.Value = true;
						Diagnostics.Report("Safe Mode", "The game crashed while loading twice " +
							"in a row, so IxvaVel started in SAFE MODE (all features off). " +
							"Turn it off in BoneMenu > IxvaVel when you've fixed the cause " +
							"(old/duplicate mods, BoneLib version).");
					}
					else if (Crashes.Value >= 1)
					{
						SkipGraphics = true;
						Diagnostics.Report("Crash", "The last launch crashed while loading. " +
							"Quest Graphics+ was turned off for this launch to be safe. If it " +
							"keeps crashing, Safe Mode turns on automatically.");
					}
				}

				// Reported only when safe mode was already on, not just turned on above, to avoid
				// two messages.
				if (SafeMode.Value && blame == null && Crashes.Value < 2)
				{
					Diagnostics.Report("Safe Mode", "Safe Mode is ON: all IxvaVel " +
						"features are off. Turn it off in BoneMenu > IxvaVel.");
				}
			}

			if (_off.Count > 0)
			{
				IxvaVel.Log.Warning("Turned off after a crash: " +
					string.Join(", ", _off.Select(Friendly)));
			}

			// Rewriting the marker now means a crash anywhere before MarkGood is seen next launch.
			Stage("starting");
			Save();
		}

		// Stages named module:<id> or hook:<key> (also "after hook:<key>") point
		// at the part to turn off; anything else blames nothing.
		private static string Blame(string stage)
		{
			if (string.IsNullOrEmpty(stage)) return null;
			if (stage.StartsWith("module:")) return stage;
			if (stage.StartsWith("hook:")) return stage;
			// A crash right after a hook installed still blames that hook.
			if (stage.StartsWith("after hook:")) return "hook:" + stage.Substring("after hook:".Length);
			return null;
		}

		private static string Friendly(string id)
		{
			if (id.StartsWith("module:")) return id.Substring("module:".Length);
			if (id.StartsWith("hook:")) return "game hook " + id.Substring("hook:".Length);
			return id;
		}

		internal static bool IsOff(string id) => _off.Contains(id);
		internal static bool AnyOff => _off.Count > 0;

		internal static void Stage(string what)
		{
			// Once marked good no more markers are written, so later crashes are not taken as
			// loading crashes.
			if (_markedGood || _marker == null) return;
			// Write failures are swallowed; crash protection must never itself throw.
			try { File.WriteAllText(_marker, DateTime.Now.ToString("o") + "\n" + what + "\n"); }
			catch { }
		}

		// A level counts as loaded once the player object has existed for 20
		// seconds: enough for the startup scans that crashes tend to hide in.
		internal static void Update()
		{
			if (_markedGood) return;
			// Losing the player (e.g. a level change) resets the 20 s count.
			if (BoneLib.Player.Head == null) { _inLevelFor = 0f; return; }
			_inLevelFor += UnityEngine.Time.unscaledDeltaTime;
			if (_inLevelFor < 20f) return;
			MarkGood();
		}

		internal static void CleanExit() => MarkGood();

		private static void MarkGood()
		{
			if (_markedGood) return;
			_markedGood = true;
			try { if (_marker != null && File.Exists(_marker)) File.Delete(_marker); }
			catch { }
			// Saves only on change, avoiding a prefs write when there were no crashes.
			if (Crashes != null && Crashes.Value != 0)
			{
				Crashes.Value = 0;
				Save();
			}
		}

		internal static void SetSafeMode(bool on)
		{
			SafeMode.Value = on;
			// Switching safe mode off also resets the count, so the next crash only skips
			// graphics.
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

		private static void Save()
		{
			try { _prefs.SaveToFile(false); } catch { }
		}
	}
}
