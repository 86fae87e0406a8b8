/*
 * Draws each of the phone's screens straight into the shared Phone.Px buffer and then calls
 * Phone.MarkDirty, so Phone.Update uploads the result on its next throttled pass. Every drawing
 * entry point first calls Colors and then repaints the whole buffer, so no earlier frame is left
 * behind. For a launch, NewScript is called once to build the log and get its duration. Typing is
 * then called each frame with the elapsed time, and TypingDone says when to move on to Countdown
 * and Done.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using AC130;
using UnityEngine;

namespace Nuke;

// --------------------------------------------------------------------------------
// The phone's screen.
//
// Four looks: an idle terminal, the launch log typing out, the countdown, and the
// detonation flash.
// --------------------------------------------------------------------------------
internal static class PhoneScreen
{
    /// <summary>
    /// The cursor is placed at 3 + n * 6, so a scale-1 character is taken to advance 6 pixels;
    /// LineH is the row pitch of the log.
    /// </summary>
    private const int W = Phone.W, H = Phone.H, LineH = 10;

    /// <summary>
    /// Until Colors runs, these are default Color32 values, all zero and so fully transparent
    /// black.
    /// </summary>
    private static Color32 Black, Green, Dim, Amber, Red, White, Yellow, Bar, DarkRed;

    private static bool _colors;

    private static void Colors()
    {
        if (_colors) return;
        _colors = true;
        Black   = new Color32(0, 0, 0, 255);
        Green   = new Color32(90, 255, 130, 255);
        Dim     = new Color32(40, 150, 80, 255);
        Amber   = new Color32(255, 190, 60, 255);
        Red     = new Color32(255, 60, 50, 255);
        White   = new Color32(235, 235, 235, 255);
        Yellow  = new Color32(255, 215, 40, 255);
        Bar     = new Color32(28, 28, 34, 255);
        DarkRed = new Color32(70, 0, 0, 255);
    }

    // The launch log's lines and how fast each types out.
    private struct Line { public string Text; public Color32 Color; public float Cps, Pause; }
    /// <summary>
    /// NewScript fills this and Typing reads it; before any NewScript it is empty, and Typing then
    /// draws only the header bar.
    /// </summary>
    private static readonly List<Line> _lines = new();
    private static float _speed = 1f, _total;

    // The length the typing is stretched or condensed to fit (0 for its own pace).
    private static float _length;

    // ------------------------------------------------------------------

    // The idle terminal: clock, title, the key and what launches it.
    internal static void Idle(string button, float now)
    {
        Colors();
        Fill(Black);
        PixelFont.FillRect(Phone.Px, W, H, 0, 0, W, 12, Bar);
        PixelFont.Draw(Phone.Px, W, H, "SELVETOR OS", 3, 3, 1, White);
        PixelFont.Draw(Phone.Px, W, H, System.DateTime.Now.ToString("HH:mm"), 111, 3, 1, White);

        Trefoil(72, 88, 44);
        PixelFont.DrawCentered(Phone.Px, W, H, "TACTICAL", 150, 2, Amber);
        PixelFont.DrawCentered(Phone.Px, W, H, "NUKE", 172, 4, Red);

        // The prompt blinks: (int)(now * 2) changes every half second, so now = 1.3 gives 2
        // (shown) and now = 1.6 gives 3 (hidden).
        if (((int)(now * 2f) & 1) == 0)
            PixelFont.DrawCentered(Phone.Px, W, H, "PRESS " + button + " TO LAUNCH", 252, 1, White);
        PixelFont.DrawCentered(Phone.Px, W, H, "[ READY ]", 272, 1, Green);
        Phone.MarkDirty();
    }

    // ------------------------------------------------------------------

    // Builds a fresh launch log for the target; returns how long it takes to type.
    internal static float NewScript(Vector3 target, float length = 0f)
    {
        // Each launch gets a new, time-seeded Random, so the key and byte rows differ every time.
        _lines.Clear();
        var rng = new System.Random();
        Add("> CONNECT SAT UPLINK 7", Green, 38, 0.15f);
        Add("  HANDSHAKE ...... OK", Dim, 60, 0.25f);
        Add("> REQUEST LAUNCH AUTH", Green, 38, 0.15f);
        Add("  KEY " + Hex(rng, 4) + "-" + Hex(rng, 4) + "-" + Hex(rng, 4), Amber, 28, 0.2f);
        for (int i = 0; i < 6; i++)
            Add("  " + Bytes(rng, 7), Dim, 240, 0.02f);
        Add("> VERIFY KEY ..... OK", Green, 45, 0.2f);
        Add("> TARGET LOCK", Green, 38, 0.10f);
        // The coordinates are truncated, made positive and wrapped to fit the field: x = -12345.7
        // gives 12345, then 2345, shown as X2345.
        int tx = Math.Abs((int)target.x) % 10000, tz = Math.Abs((int)target.z) % 10000, ty = Math.Abs((int)target.y) % 1000;
        Add($"  X{tx:0000} Z{tz:0000} Y{ty:000}", Amber, 32, 0.25f);
        Add("> ARM WARHEAD", Green, 38, 0.10f);
        Add("  [##########] 100%", Red, 12f, 0.3f);
        for (int i = 0; i < 3; i++)
            Add("  " + Bytes(rng, 7), Dim, 240, 0.02f);
        Add("> LAUNCH CODE ACCEPTED", Red, 28f, 0.6f);

        // The typing time is the sum of each line's characters divided by its speed, plus its
        // pause, after Add's scaling: "> ARM WARHEAD" has 13 characters at 38 * 2.4 = 91.2 per
        // second, which is about 0.14 s, plus 0.04 s of pause.
        _total = 0f;
        foreach (var l in _lines) _total += l.Text.Length / l.Cps + l.Pause;
        _length = length;
        // Requested lengths of 0.5 s or less are ignored. Otherwise, with a natural total of 3 s
        // and a length of 6 s, the speed is 0.5 and the log types at half pace.
        _speed = length > 0.5f ? _total / length : 1f;
        return length > 0.5f ? length : _total;
    }

    // Draws the log as typed by time t; returns how many characters show.
    internal static int Typing(float t, float now)
    {
        // Converts wall time into script time, so the same per-line timings serve both the natural
        // pace and a stretched one.
        t *= _speed;
        Colors();
        Fill(Black);
        PixelFont.FillRect(Phone.Px, W, H, 0, 0, W, 12, Dim);
        PixelFont.Draw(Phone.Px, W, H, "SECURE SHELL", 3, 3, 1, Black);

        int y = 18;
        int shown = 0;
        float start = 0f;
        bool cursorOn = ((int)(now * 3f) & 1) == 0;
        foreach (var l in _lines)
        {
            // This line hasn't begun yet, so only the blinking cursor is drawn at the start of its
            // row.
            if (t <= start)
            {
                if (cursorOn) PixelFont.FillRect(Phone.Px, W, H, 3, y, 5, 7, Green);
                break;
            }
            // (t - start) * Cps, truncated and capped at the text length, is how much of the
            // current line has been typed.
            int n = Math.Min(l.Text.Length, (int)((t - start) * l.Cps));
            shown += n;
            PixelFont.Draw(Phone.Px, W, H, l.Text.Substring(0, n), 3, y, 1, l.Color);
            if (n < l.Text.Length)
            {
                if (cursorOn) PixelFont.FillRect(Phone.Px, W, H, 3 + n * 6, y, 5, 7, Green);
                break;
            }
            start += l.Text.Length / l.Cps + l.Pause;
            y += LineH;
            // Drawing stops once the next row would start past H - 10 (294), so a long log never
            // runs off the bottom.
            if (y > H - 10) break;
        }
        Phone.MarkDirty();
        return shown;
    }

    // Whether the typing is finished.
    internal static bool TypingDone(float t) => _length > 0.5f ? t >= _length : t >= _total + 0.4f;

    // ------------------------------------------------------------------

    // The countdown: big digits over a pulsing status.
    internal static void Countdown(float left, string status, bool good, float now)
    {
        Colors();
        Fill(Black);
        // Two nested one-pixel rectangles make a 2-pixel red border that flashes four times a
        // second.
        if (((int)(now * 4f) & 1) == 0)
        {
            PixelFont.Rect(Phone.Px, W, H, 0, 0, W, H, Red);
            PixelFont.Rect(Phone.Px, W, H, 1, 1, W - 2, H - 2, Red);
        }
        PixelFont.DrawCentered(Phone.Px, W, H, "LAUNCH CONFIRMED", 12, 1, Red);
        PixelFont.DrawCentered(Phone.Px, W, H, "IMPACT IN", 36, 2, Amber);
        // Rounding up shows 3 for 2.1 seconds left; negative time left is held at 0.
        int n = Math.Max(0, (int)Math.Ceiling(left));
        PixelFont.DrawCentered(Phone.Px, W, H, n.ToString(), 62, 7, White);
        Trefoil(72, 168, 30);
        PixelFont.DrawCentered(Phone.Px, W, H, status, 214, 1, good ? Green : Amber);
        Phone.MarkDirty();
    }

    internal static void Done(float now)
    {
        Colors();
        // The background alternates between dark red and black every third of a second.
        Fill((((int)(now * 3f)) & 1) == 0 ? DarkRed : Black);
        PixelFont.DrawCentered(Phone.Px, W, H, "DETONATION", 116, 2, White);
        PixelFont.DrawCentered(Phone.Px, W, H, "CONFIRMED", 140, 2, Red);
        Phone.MarkDirty();
    }

    // ------------------------------------------------------------------

    private static void Add(string text, Color32 color, float cps, float pause)
        => _lines.Add(new Line { Text = text, Color = color, Cps = cps * 2.4f, Pause = pause * 0.4f });

    /// <summary>
    /// Returns n random uppercase hex digits.
    /// </summary>
    private static string Hex(System.Random rng, int n)
    {
        var chars = new char[n];
        for (int i = 0; i < n; i++) chars[i] = "0123456789ABCDEF"[rng.Next(16)];
        return new string(chars);
    }

    /// <summary>
    /// Returns n two-digit hex pairs joined by spaces; for n = 7 that is 20 characters.
    /// </summary>
    private static string Bytes(System.Random rng, int n)
    {
        var parts = new string[n];
        for (int i = 0; i < n; i++) parts[i] = Hex(rng, 2);
        return string.Join(" ", parts);
    }

    // ------------------------------------------------------------------

    private static void Fill(Color32 c)
    {
        // Overwrites every pixel, so a screen never shows anything left over from the previous
        // one.
        var px = Phone.Px;
        for (int i = 0; i < px.Length; i++) px[i] = c;
    }

    // A radiation trefoil, black on a yellow disc.
    private static void Trefoil(int cx, int cy, int r)
    {
        var px = Phone.Px;
        for (int y = cy - r; y <= cy + r; y++)
        {
            if (y < 0 || y >= H) continue;
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || x >= W) continue;
                // dy is flipped so that angles grow counter-clockwise with up as positive,
                // although row indices grow downward.
                double dx = x - cx, dy = cy - y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist > r) continue;
                bool blade;
                // With r = 44, the solid hub reaches 7.48 px, the yellow gap reaches 11.88 px, and
                // the plain yellow rim starts at 39.6 px.
                if (dist < r * 0.17) blade = true;
                else if (dist < r * 0.27 || dist > r * 0.9) blade = false;
                else
                {
                    // Screen coordinates: atan2(dy,dx) runs counter-clockwise with +y up;
                    // three 60-degree blades every 120 degrees.
                    double ang = Math.Atan2(dy, dx) * 57.29577951308232 - 90 + 30;
                    // C#'s % keeps the sign, so adding 120 brings negative angles into 0..120:
                    // -100 gives 20, which falls in a blade. The -90 + 30 shift centres one blade
                    // straight up, at 90 degrees.
                    ang = ((ang % 120) + 120) % 120;
                    blade = ang < 60;
                }
                px[y * W + x] = blade ? Black : Yellow;
            }
        }
    }
}
