using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using AudioClip = UnityEngine.AudioClip;

namespace Nuke;

// --------------------------------------------------------------------------------
// The launch voice line.
//
// The player's own file from the NukeVoice folder when there is one, otherwise the
// built-in line; played at a point in the world and cut to VoiceStart..VoiceEnd.
// --------------------------------------------------------------------------------
internal static class NukeVoice
{
    private static AudioClip _user;

    // The clip to play: the user's file when there is one, otherwise the built-in
    // segment in nuke_voice.wav.
    internal static AudioClip Clip
        => _user != null ? _user : Selvetor.Sounds.Get(Selvetor.Sounds.NukeVoice);

    internal static string Folder
        => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "IxvaVel", "NukeVoice");

    // How long the line plays: from VoiceStart to VoiceEnd (0 is the end of the clip).
    internal static float Length
    {
        get
        {
            var clip = Clip;
            if (clip == null) return 0f;
            // VoiceStart is clamped into the clip, so a start past the end yields a length of 0
            // rather than a negative one.
            float start = Mathf.Clamp(NukeMod.VoiceStart.Value, 0f, clip.length);
            // A VoiceEnd of 0 or less means the end of the clip; a larger value is capped at the
            // clip's length. Example: a 4 s clip with start 1 and end 10 plays 3 s.
            float end = NukeMod.VoiceEnd.Value > 0f ? Mathf.Min(NukeMod.VoiceEnd.Value, clip.length) : clip.length;
            return Mathf.Max(0f, end - start);
        }
    }

    private static string _stamp;
    private static float _nextLook;
    // The "your files go in here" line is said once per session, not every scan.
    private static bool _told;
    // An earlier build's cached copy of the built-in line is deleted once per session.
    private static bool _tidied;

    /// <summary>
    /// Called every frame. A request in flight through the game's loader is polled before anything
    /// else, and the folder is not rescanned while it runs.
    /// </summary>
    internal static void Update()
    {
        // A load through the game's loader is polled first.
        if (!_webBroken)
        {
            try
            {
                // While a request is in flight, PollWeb returns true, so no scan can start a
                // second one over it.
                if (PollWeb()) return;
            }
            catch (Exception e)
            {
                // The game's loader isn't there; it isn't tried again.
                _webBroken = true;
                NukeMod.Log.Warning("Nuke voice line: the game's loader isn't available (" + e.Message + ")");
            }
        }

        // The folder is local; a scan every few seconds is plenty.
        if (Time.unscaledTime < _nextLook) return;
        // Unscaled time keeps the scan going while the game's time scale is paused or slowed.
        _nextLook = Time.unscaledTime + 5f;

        // Load the built-in line ahead of the first launch.
        Selvetor.Sounds.Get(Selvetor.Sounds.NukeVoice);

        try
        {
            Tidy();
            var dir = Folder;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            if (!_told)
            {
                _told = true;
                NukeMod.Log.Msg("Nuke voice line folder (put your own .wav/.mp3/.ogg here): " + dir);
            }

            string file = null;
            // Only the first file with a known extension is used, in whatever order GetFiles
            // returns them; other files are ignored.
            foreach (var f in Directory.GetFiles(dir))
            {
                var x = Path.GetExtension(f).ToLowerInvariant();
                if (x == ".wav" || x == ".mp3" || x == ".ogg") { file = f; break; }
            }

            if (file == null)
            {
                // With no file left, the user's clip is dropped and the stamp cleared, so a file
                // added back later is loaded again.
                if (_user != null) NukeMod.Log.Msg("Nuke voice line: using the built-in one");
                _user = null;
                _stamp = null;
                return;
            }

            // The path and the write time together detect a replaced or edited file; an unchanged
            // stamp skips reloading.
            string stamp = file + "|" + File.GetLastWriteTimeUtc(file).Ticks;
            if (stamp == _stamp) return;
            _stamp = stamp;
            // The old clip is dropped before the new load, so the built-in line plays until the
            // new one is ready.
            _user = null;

            // WAV is decoded in memory; MP3/OGG (and a WAV that can't be decoded) go
            // through the game's own loader, asynchronously.
            if (Path.GetExtension(file).ToLowerInvariant() == ".wav")
            {
                try
                {
                    Use(Selvetor.Sounds.Decode(Path.GetFileName(file), File.ReadAllBytes(file)), file);
                    return;
                }
                catch (Exception e)
                {
                    NukeMod.Log.Warning($"Nuke voice line {Path.GetFileName(file)}: {e.Message}; trying the game's loader");
                }
            }

            try
            {
                // Throwing here reuses the catch below, so the user is told the built-in line
                // plays.
                if (_webBroken) throw new Exception("the game's loader isn't available");
                StartWeb(file);
            }
            catch (Exception e)
            {
                NukeMod.Log.Warning($"Nuke voice line {Path.GetFileName(file)} can't be loaded here ({e.Message}); the built-in one plays. A 16-bit .wav always works.");
            }
        }
        catch (Exception e)
        {
            NukeMod.Log.Warning("Nuke voice line folder: " + e.Message);
        }
    }

    // Set once the game's loader has thrown.
    private static bool _webBroken;

    /// <summary>
    /// Kept out of line so that a missing type in VoiceWeb fails when this call runs, inside
    /// Update's try, rather than when Update itself is compiled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool PollWeb()
    {
        if (!VoiceWeb.Busy) return false;
        var clip = VoiceWeb.Poll();
        if (clip != null) Use(clip, VoiceWeb.File);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void StartWeb(string file) => VoiceWeb.Start(file);

    private static void Use(AudioClip clip, string file)
    {
        // Empty or failed clips are ignored, leaving the built-in line in place.
        if (clip == null || clip.length <= 0f) return;
        // Keeps Unity's unused-asset sweep from unloading the clip between launches.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _user = clip;
        NukeMod.Log.Msg($"Nuke voice line: your file {Path.GetFileName(file)} ({clip.length:0.0} s)");
    }

    // Deletes the copy of the built-in line that an earlier build kept in the cache folder.
    private static void Tidy()
    {
        if (_tidied) return;
        _tidied = true;
        try
        {
            var cache = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "IxvaVel", "cache");
            var copy = Path.Combine(cache, "NukeVoice_builtin.mp3");
            if (File.Exists(copy)) File.Delete(copy);
        }
        catch
        {
        }
    }

    private static AudioSource _src;
    private static GameObject _go;

    // Plays the line at a point, from VoiceStart for Length seconds.
    internal static void Play(Vector3 at)
    {
        var clip = Clip;
        if (clip == null) { NukeMod.Log.Warning("Nuke voice line: none available"); return; }

        // Only one voice object exists at a time; a new launch cuts off the previous line.
        Stop();
        _go = new GameObject("Nuke_Voice");
        _go.transform.position = at;
        _src = NukeAudio.Source(_go, clip, 0.25f, 2f, 50f);
        _src.volume = NukeMod.Volume.Value;

        // Kept 0.05 s short of the clip's end so setting time never lands exactly on the end.
        float start = Mathf.Clamp(NukeMod.VoiceStart.Value, 0f, Mathf.Max(0f, clip.length - 0.05f));
        _src.time = start;
        _src.Play();

        float len = Length;
        // An end is scheduled only when the cut ends noticeably before the clip does; otherwise
        // the clip runs out by itself.
        if (len > 0f && len < clip.length - start - 0.01f)
            _src.SetScheduledEndTime(AudioSettings.dspTime + len);

        // The object outlives the line by a second; with Length 0 it goes after one second.
        UnityEngine.Object.Destroy(_go, len + 1f);
    }

    internal static void Stop()
    {
        if (_go != null) UnityEngine.Object.Destroy(_go);
        _go = null;
        _src = null;
    }
}
