using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using AudioClip = UnityEngine.AudioClip;

namespace Nuke;

// The user's file through the game's own loader, asynchronously, one at a time. WAV files
// are normally decoded in memory instead (Selvetor.Sounds.Decode).
internal static class VoiceWeb
{
    private static UnityWebRequest _req;
    private static float _since;
    internal static string File { get; private set; }
    internal static bool Busy => _req != null;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Start(string file)
    {
        File = file;
        var ext = Path.GetExtension(file).ToLowerInvariant();
        // Any extension other than .mp3 or .wav is requested as Ogg Vorbis.
        var type = ext == ".mp3" ? AudioType.MPEG
            : ext == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS;
        _req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type);
        _req.SendWebRequest();
        _since = Time.unscaledTime;
    }

    // The clip once the request is done, or null while it's still running. After 15
    // seconds it's given up; the request is freed either way.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static AudioClip Poll()
    {
        if (_req == null) return null;
        // Still waiting: it returns null until the request is done or 15 unscaled seconds have
        // passed.
        if (!_req.isDone && Time.unscaledTime - _since < 15f) return null;

        AudioClip clip = null;
        try
        {
            if (_req.isDone && _req.result == UnityWebRequest.Result.Success)
                clip = DownloadHandlerAudioClip.GetContent(_req);
            // A timed-out or failed request, or a zero-length clip, ends up as null, and the
            // warning names which.
            if (clip == null || clip.length <= 0f)
            {
                clip = null;
                NukeMod.Log.Warning($"Nuke voice line {Path.GetFileName(File)} couldn't be read ({(_req.isDone ? _req.error : "timed out")}); the built-in one plays. A 16-bit .wav always works.");
            }
        }
        catch (Exception e)
        {
            NukeMod.Log.Warning($"Nuke voice line {Path.GetFileName(File)}: {e.Message}; the built-in one plays");
        }

        try
        {
            _req.Dispose();
        }
        catch
        {
        }

        // Cleared in every outcome, so Busy turns false and the folder scan resumes.
        _req = null;
        return clip;
    }
}
