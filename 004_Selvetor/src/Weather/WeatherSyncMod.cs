using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;

namespace Weather;

/// <summary>
/// Shows everyone in a lobby the host's Quest Day Night weather and tornado. Joiners
/// see the same rain, the same lightning and the same funnel, rather than each
/// machine rolling its own.
///
/// The host sends the whole weather state a few times a second and everyone
/// else's Quest Day Night holds that. Lightning strikes go out one at a time.
///
/// The same state is handed to Timeline, so recordings replay the weather too.
/// </summary>
public class WeatherSyncMod : Selvetor.SelvetorModule
{
    public override string Name => "Weather Sync";

    /// <summary>
    /// Length of the state array that is read, sent and written. It must match on every machine in
    /// the lobby.
    /// </summary>
    internal const int Size = 12;

    private static Action<float[]> _read, _write;
    private static Action _release;
    private static Action<float, float, int> _strike;
    private static bool _found;

    private static bool _fusion, _timeline;

    // A remote host's weather and tornado are being shown. Carries past a few seconds
    // without an update, so a dropped packet doesn't hand the weather back mid-funnel.
    private static bool _remote;
    private static float _remoteAt = -100f;
    private static float _nextSend;
    private static bool _sentOnce, _heardOnce;

    // The sender tags its own strikes, so the same one received back when we are the
    // host isn't played twice.
    private static readonly Queue<(float, float, int)> _strikes = new();
    private static readonly float[] _state = new float[Size];

    private static MelonLogger.Instance _log;

    // Set while Timeline is re-aiming the weather at a recording. A remote host still
    // wins on the machine.
    internal static bool Replaying;

    public override void OnLateInitializeMelon()
    {
        _log = LoggerInstance;
        try
        {
            var q = Selvetor.SelvetorModule.RegisteredMelons.FirstOrDefault(m => m.Info.Name == "Quest Day Night")
                ?.MelonAssembly?.Assembly?.GetType("QuestDayNight.Sync");
            if (q == null)
            {
                _log.Msg("Quest Day Night 2.1 or newer isn't installed: no weather to share");
                return;
            }
            // Each bind throws if the method is missing or its signature differs. The catch below
            // then leaves _found false, and OnUpdate does nothing.
            _read = (Action<float[]>)Delegate.CreateDelegate(typeof(Action<float[]>), q.GetMethod("Read"));
            _write = (Action<float[]>)Delegate.CreateDelegate(typeof(Action<float[]>), q.GetMethod("Write"));
            _release = (Action)Delegate.CreateDelegate(typeof(Action), q.GetMethod("Release"));
            _strike = (Action<float, float, int>)Delegate.CreateDelegate(typeof(Action<float, float, int>), q.GetMethod("StrikeAt"));
            // A null target, because the event is static.
            q.GetEvent("Struck").AddEventHandler(null, new Action<float, float, int, bool>(OnStruck));
            // Set only after every delegate and the event handler are bound.
            _found = true;
        }
        catch (Exception e) { _log.Warning("Weather sharing unavailable: " + e.Message); return; }

        _fusion = Selvetor.SelvetorModule.RegisteredMelons.Any(m => m.Info.Name == "LabFusion");
        if (_fusion)
        {
            try { WeatherNet.Register(); _log.Msg("Weather sync over Fusion ready"); }
            catch (Exception e) { _fusion = false; _log.Warning("Weather over Fusion unavailable: " + e.Message); }
        }

        _timeline = Selvetor.SelvetorModule.RegisteredMelons.Any(m => m.Info.Name == "Timeline");
        if (_timeline)
        {
            try { WeatherTimeline.Register(); }
            catch (Exception e) { _timeline = false; _log.Warning("Weather in Timeline unavailable: " + e.Message); }
        }
    }

    public override void OnUpdate()
    {
        if (!_found) return;
        if (_fusion)
        {
            // One failure turns Fusion sharing off for the rest of the session, while Timeline
            // carries on.
            try { Online(); }
            catch (Exception e) { _fusion = false; _log.Warning("Weather over Fusion off: " + e.Message); }
        }
        // Separate from Fusion: recording works whether or not there's anyone to
        // watch it.
        if (_timeline)
        {
            try { WeatherTimeline.Tick(); }
            catch (Exception e) { _timeline = false; _log.Warning("Weather in Timeline off: " + e.Message); }
        }
    }

    private static void Online()
    {
        bool online = WeatherNet.Online;

        // A remote host's weather and tornado is what everyone sees.
        if (online && !WeatherNet.IsHost)
        {
            // Drop anything queued before we noticed we'd become a joiner, rather than
            // shouting out leftovers as soon as we were hosting again.
            _strikes.Clear();
            // Three seconds here, but HostShowing gives up after 1.5, so a replay can take back
            // the weather before a joiner stops counting as showing the host.
            if (_remote && UnityEngine.Time.unscaledTime - _remoteAt > 3f)
            {
                _remote = false;
                if (!Replaying) _release();
            }
            return;
        }
        // We have become host or left the lobby. Hand the weather back once.
        if (_remote)
        {
            _remote = false;
            // A replay overrides this, so there's nothing to hand back. Releasing here
            // would also cut the rest of the recording off the moment Fusion notices.
            if (!Replaying) _release();
        }
        if (!online)
        {
            // A strike rolled while Fusion was still coming up shouldn't be shouted out
            // the moment it arrives.
            _strikes.Clear();
            return;
        }

        // The host reports its own: strikes are one-shots, and the rest is the whole
        // state read out of Quest Day Night.
        while (_strikes.Count > 0)
        {
            var (x, z, seed) = _strikes.Dequeue();
            WeatherNet.SendStrike(x, z, seed);
        }
        // Unscaled time, so a paused or slowed game still sends every 0.25 s, i.e. four times a
        // second.
        if (UnityEngine.Time.unscaledTime < _nextSend) return;
        _nextSend = UnityEngine.Time.unscaledTime + 0.25f;

        // _state is reused for every send, so nothing is allocated per send.
        _read(_state);
        WeatherNet.Send(_state);
        if (!_sentOnce)
        {
            _sentOnce = true;
            _log.Msg("Sending your weather and tornado to the lobby (you're the host)");
        }
    }

    private static bool HostShowing =>
        _remote && UnityEngine.Time.unscaledTime - _remoteAt < 1.5f;

    internal static void OnRemote(float[] state)
    {
        if (!_found) return;
        if (!_heardOnce) { _heardOnce = true; _log.Msg("Showing the lobby host's weather and tornado"); }
        _remote = true;
        _remoteAt = UnityEngine.Time.unscaledTime;
        _write(state);
    }

    internal static void OnRemoteStrike(float x, float z, int seed)
    {
        if (_found) _strike(x, z, seed);
    }

    private static void OnStruck(float x, float z, int seed, bool own)
    {
        // Only our own strikes are queued, and only while Fusion is up. A strike received from the
        // host arrives with own false and isn't sent back out.
        if (own && _fusion) _strikes.Enqueue((x, z, seed));
        // A failure here is dropped, unlike Tick, which turns Timeline off.
        if (_timeline) { try { WeatherTimeline.OnStruck(x, z, seed); } catch { } }
    }

    // ---- Timeline ---------------------------------------------------------
    //
    // Read and apply one snapshot at a time, rather than switching replay on and
    // leaving it. The same write runs on joiners, so a recording made in a lobby
    // replays the same as a hosted one.

    internal static void Read(float[] into) => _read(into);

    internal static void Replay(float[] state)
    {
        // A remote host wins, here just as it does in the network's own path.
        if (HostShowing) return;
        // Set before the write, so EndReplay knows there is something to release.
        Replaying = true;
        _write(state);
    }

    internal static void ReplayStrike(float x, float z, int seed)
    {
        if (!HostShowing) _strike(x, z, seed);
    }

    internal static void EndReplay()
    {
        if (!Replaying) return;
        Replaying = false;
        // While the host is showing, its state stays, and releasing would drop it.
        if (!HostShowing) _release();
    }
}
