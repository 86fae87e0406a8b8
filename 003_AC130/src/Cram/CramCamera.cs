/*
 * Draws a software-rendered gun-camera overlay for a Cram into a 320x240 Color32 buffer, using
 * FpvGoggles with Draw as its CustomOsd callback. On connects the goggles to the Cram's
 * CameraMount and sets CameraView; Off clears both, and Tick advances the goggles each frame and
 * drops the view once the Cram's Root is gone. Draw runs the graphic elements twice, first with
 * _shadow set so every Line becomes a dark outline, then in colour; text labels are drawn only in
 * the colour pass. State is static and shared: _on selects the Cram, _range caches a throttled
 * raycast, and _shadow must be set before any draw routine runs because Line reads it.
 */
using AC130;
using FpvDrone;
using UnityEngine;

namespace Cram;

// Gun camera view. FpvGoggles render path fed a software-drawn optic instead of a camera:
// tracked-target calipers, azimuth tape, elevation scale.
internal static class CramCamera
{
    /// <summary>
    /// Buffer size and its centre; every coordinate below is a pixel offset in this buffer.
    /// </summary>
    private const int W = 320, H = 240, CX = 160, CY = 120;

    private static readonly Color32 Ink = new(225, 240, 225, 255);
    private static readonly Color32 Dim = new(150, 170, 150, 255);
    private static readonly Color32 Amber = new(255, 190, 60, 255);
    private static readonly Color32 Red = new(255, 60, 50, 255);
    private static readonly Color32 Dark = new(0, 0, 0, 170);

    private static FpvGoggles? _goggles;
    /// <summary>
    /// The Cram being viewed; null means the camera is inactive.
    /// </summary>
    private static Cram? _on;
    private static float _nextRange;
    /// <summary>
    /// -1 means the last raycast hit nothing, which Text shows as dashes.
    /// </summary>
    private static float _range = -1f;
    private static bool _shadow;

    internal static bool Active => _on != null;

    internal static void On(Cram c)
    {
        if (c == null || c.CameraMount == null)
        {
            return;
        }

        // Created once and reused on later calls; OsdInterval is 40/800, i.e. 0.05.
        _goggles ??= new FpvGoggles { CustomOsd = Draw, OsdInterval = 40f / 800f };

        try
        {
            _goggles.Connect(c.CameraMount, 0f);
            // _on is set only after Connect succeeds, so a throw leaves no active Cram and Off
            // then resets the goggles.
            _on = c;
            c.CameraView = true;
        }
        catch (System.Exception e)
        {
            CramMod.Log.Warning("Gun camera failed: " + e.Message);
            Off();
        }
    }

    internal static void Off()
    {
        // Can be called while inactive; it still forces the goggles off and swallows any exception
        // from that.
        if (_on != null)
        {
            _on.CameraView = false;
        }

        _on = null;

        try
        {
            _goggles?.ForceOff();
        }
        catch
        {
        }
    }

    internal static void Tick(float dt)
    {
        Cram? c = _on;

        if (c == null)
        {
            return;
        }

        // A Cram whose Root is gone ends the view.
        if (c.Root == null)
        {
            Off();
            return;
        }

        FpvGoggles.OsdInfo info = default;

        // Non-null here because _on is only ever set after _goggles has been created.
        _goggles!.Tick(dt, in info);
    }

    /// <summary>
    /// Reused across frames; Tracks clears it before refilling.
    /// </summary>
    private static readonly System.Collections.Generic.List<Vector3> _drones = new();
    private static void Draw(Color32[] px)
    {
        Cram? c = _on;

        if (c == null || c.CameraMount == null)
        {
            return;
        }

        Transform cam = c.CameraMount;

        // Raycast at most four times a second of unscaled time, up to 4000 m; the mask ~4 excludes
        // only layer 2.
        if (Time.unscaledTime >= _nextRange)
        {
            _nextRange = Time.unscaledTime + 0.25f;
            _range = Physics.Raycast(cam.position + cam.forward * 0.3f, cam.forward, out RaycastHit rh, 4000f, ~4, QueryTriggerInteraction.Ignore) ? rh.distance : -1f;
        }

        // Pass 0 lays dark outlines, pass 1 draws colour on top; swapping the order would hide the
        // colour under the outlines.
        for (int pass = 0; pass < 2; pass++)
        {
            _shadow = pass == 0;
            Reticle(px);
            Brackets(px);
            AzimuthTape(px, c.Yaw);
            ElevationScale(px, c.Pitch);
            Tracks(px, cam);
        }

        Text(px, c);
    }

    // Stadia reticle fixed at the lens centre: mil ladders, a central gap, a centre dot and a
    // small ring. Only the calipers and tape track.
    private static void Reticle(Color32[] px)
    {
        // Arms span x 114..149 and 171..206, y 84..109 and 131..160, leaving a clear gap of about
        // 10 px around the centre.
        Line(px, CX - 46, CY, 36, 1); // horizontal stadia
        Line(px, CX + 11, CY, 36, 1);
        Line(px, CX, CY - 36, 1, 26); // vertical stadia
        Line(px, CX, CY + 11, 1, 30);

        for (int i = 1; i <= 5; i++) // mil marks, taller every other
        {
            // Even marks are 5 px tall, odd 3; subtracting h/2 centres them, e.g. a 5 px mark
            // covers rows CY-2..CY+2.
            int h = i % 2 == 0 ? 5 : 3;

            Line(px, CX - 10 - i * 7, CY - h / 2, 1, h);
            Line(px, CX + 10 + i * 7, CY - h / 2, 1, h);
        }

        // Marks on the lower vertical arm only, none above.
        for (int i = 1; i <= 4; i++)
        {
            int h = i % 2 == 0 ? 5 : 3;

            Line(px, CX - h / 2, CY + 10 + i * 7, h, 1);
        }

        Line(px, CX, CY, 1, 1);

        // Sixteen points 22.5 deg apart on a radius-6 ring.
        for (int i = 0; i < 16; i++)
        {
            float q = i * Mathf.PI / 8f;

            Line(px, CX + Mathf.RoundToInt(Mathf.Cos(q) * 6f), CY + Mathf.RoundToInt(Mathf.Sin(q) * 6f), 1, 1);
        }
    }

    private static void Brackets(Color32[] px)
    {
        // Corner marks of a 128x96 box centred on the screen; the R-9+1 and B-9+1 starts make each
        // 9 px leg end exactly on the box edge.
        const int L = 96, R = 224, T = 72, B = 168;

        Line(px, L, T, 9, 1);
        Line(px, L, T, 1, 9);
        Line(px, R - 9 + 1, T, 9, 1);
        Line(px, R, T, 1, 9);
        Line(px, L, B, 9, 1);
        Line(px, L, B - 9 + 1, 1, 9);
        Line(px, R - 9 + 1, B, 9, 1);
        Line(px, R, B - 9 + 1, 1, 9);
    }

    // Compass tape: 5 deg minor, 30 deg majors with bearing labels, +/-37.5 deg window, and a
    // centre box with the current azimuth.
    private static void AzimuthTape(Color32[] px, float yaw)
    {
        float az = Mathf.Repeat(yaw, 360f);

        Line(px, 70, 30, 180, 1, Dim);

        // Starts at the first multiple of 5 not below az-37.5; with 2.4 px per degree the 37.5 deg
        // half-window spans 90 px each side, matching the 180 px line from x 70. Example: az 100
        // steps d from 65 to 135, and d 120 lands at x 208.
        for (int d = Mathf.CeilToInt((az - 37.5f) / 5f) * 5; d <= az + 37.5f; d += 5)
        {
            int x = CX + Mathf.RoundToInt((d - az) * 2.4f);
            // Wrapping d makes ticks past 0 or 360 read correctly, e.g. d -30 is treated as 330.
            bool major = Mathf.RoundToInt(Mathf.Repeat(d, 360f)) % 30 == 0;

            Line(px, x, 22 + (major ? 2 : 5), 1, major ? 6 : 3, Dim);

            if (major && !_shadow)
            {
                string lbl = Mathf.RoundToInt(Mathf.Repeat(d, 360f)).ToString("000");

                // Labels within 14 px of centre are skipped, keeping clear of the azimuth box
                // drawn below.
                if (Mathf.Abs(x - CX) > 14)
                {
                    PixelFont.Draw(px, W, H, lbl, x - PixelFont.Measure(lbl) / 2, 14, 1, Dim);
                }
            }
        }

        Line(px, CX, 32, 1, 4);

        if (!_shadow)
        {
            string v = az.ToString("000");
            int cw = PixelFont.Measure(v);

            PixelFont.FillRect(px, W, H, CX - cw / 2 - 3, 11, cw + 6, 11, Dark);
            PixelFont.Rect(px, W, H, CX - cw / 2 - 3, 11, cw + 6, 11, Ink);
            PixelFont.Draw(px, W, H, v, CX - cw / 2, 13, 1, Ink);
        }
    }

    // Elevation scale along the left edge, -10 up through 90, with the cursor arrow at pitch.
    private static void ElevationScale(Color32[] px, float pitch)
    {
        Line(px, 26, 54, 1, 133, Dim);

        for (int el = -10; el <= 90; el += 10)
        {
            // Maps -10 deg to row 186 and 90 to row 54, 1.32 px per degree; 0 deg lands at row
            // 173. Only 0, 30, 60 and 90 count as major.
            int y = Mathf.RoundToInt(Mathf.Lerp(186f, 54f, (el + 10f) / 100f));
            bool major = el % 30 == 0;

            Line(px, 26 - (major ? 5 : 3), y, major ? 5 : 3, 1, Dim);

            if (major && !_shadow)
            {
                PixelFont.Draw(px, W, H, el.ToString(), 18 - PixelFont.Measure(el.ToString()), y - 3, 1, Dim);
            }
        }

        // The cursor is clamped to the scale, while the EL label beside it shows the unclamped
        // pitch.
        int cy = Mathf.RoundToInt(Mathf.Lerp(186f, 54f, (Mathf.Clamp(pitch, -10f, 90f) + 10f) / 100f));

        Line(px, 28, cy, 6, 1);
        Line(px, 29, cy - 1, 3, 3);

        if (!_shadow)
        {
            PixelFont.Draw(px, W, H, "EL " + pitch.ToString("0.0"), 36, cy - 3, 1, Ink);
        }
    }

    // Numbered target calipers at the screen positions of helicopters, planes and drones.
    private static void Tracks(Color32[] px, Transform cam)
    {
        int n = 0;

        // Numbers run helicopters, then planes, then drones, counted afresh each frame, so a
        // target's T number shifts as others appear or vanish.
        foreach (Heli.Heli h in Heli.HeliMod.Helis.Values)
        {
            if (h.Root != null && !h.Crashing)
            {
                Track(px, cam, h.World(new Vector3(0f, 1.8f, 0.5f)), 9f, ++n);
            }
        }

        foreach (AC130.Plane p in AC130.Planes.All)
        {
            if (p.Type == AC130.Plane.Kind.Replay || p.Crashing)
            {
                continue;
            }

            Track(px, cam, p.Pos + Vector3.up * 2f, 20f, ++n);
        }

        _drones.Clear();

        if (FpvDrone.DroneMod.TryGetLocalDrone(out FpvDrone.Drone local))
        {
            _drones.Add(local.Go.transform.position);
        }

        if (FpvDrone.DroneMod.FusionLoaded)
        {
            FpvDrone.RemoteDrones.GetPositions(_drones);
        }

        foreach (Vector3 d in _drones)
        {
            Track(px, cam, d, 1f, ++n);
        }
    }

    private static void Track(Color32[] px, Transform cam, Vector3 world, float size, int number)
    {
        Vector3 rel = cam.InverseTransformPoint(world);
        float z = rel.z;

        // Points behind the camera or under 2 m ahead are skipped, which also keeps the divide by
        // z away from zero.
        if (z < 2f)
        {
            return;
        }

        // Pinhole projection: 0.5934119 rad is 34 deg, so focal is 120 / tan 34 deg, about 177.9
        // px.
        float focal = (H / 2f) / Mathf.Tan(0.5934119f); // 34 deg half-angle

        int x = CX + Mathf.RoundToInt(rel.x / z * focal);
        int y = CY - Mathf.RoundToInt(rel.y / z * focal);
        // Bracket radius follows apparent size, clamped to 5..40; a size-9 target at 50 m gives
        // 19, a size-20 one at 1000 m gives 2 and clamps to 5.
        int r = Mathf.Clamp(Mathf.RoundToInt(size / z * focal * 0.6f), 5, 40);

        // Dropped only when the whole bracket lies outside the buffer.
        if (x < -r || x > W + r || y < -r || y > H + r)
        {
            return;
        }

        int cl = Mathf.Max(3, r / 2);

        // Amber corner brackets.
        Line(px, x - r, y - r, cl, 1, Amber);
        Line(px, x - r, y - r, 1, cl, Amber);
        Line(px, x + r - cl + 1, y - r, cl, 1, Amber);
        Line(px, x + r, y - r, 1, cl, Amber);
        Line(px, x - r, y + r, cl, 1, Amber);
        Line(px, x - r, y + r - cl + 1, 1, cl, Amber);
        Line(px, x + r - cl + 1, y + r, cl, 1, Amber);
        Line(px, x + r, y + r - cl + 1, 1, cl, Amber);

        if (_shadow)
        {
            return;
        }

        float range = rel.magnitude;
        // Straight-line range from the camera, e.g. 1520 shows as 1.5KM and 840 as 840M.
        string tag = "T" + number.ToString("00") + " " + (range >= 1000f ? (range / 1000f).ToString("0.0") + "KM" : Mathf.RoundToInt(range) + "M");

        PixelFont.Draw(px, W, H, tag, x + r + 3, y - r, 1, Amber);
    }

    private static void Text(Color32[] px, Cram c)
    {
        PixelFont.Draw(px, W, H, "C-RAM LPWS", 6, 6, 1, Ink);
        PixelFont.Draw(px, W, H, "EO  WFOV", 6, 16, 1, Dim);
        PixelFont.Draw(px, W, H, "AUTO 30RPS", W - 6 - PixelFont.Measure("AUTO 30RPS"), 6, 1, Ink);
        PixelFont.Draw(px, W, H, "ARMED", W - 6 - PixelFont.Measure("ARMED"), 16, 1, Amber);

        // Zero-padded to four digits, e.g. 312 shows as RNG 0312M.
        string rng = _range > 0f ? "RNG " + Mathf.RoundToInt(_range).ToString("0000") + "M" : "RNG ----M";

        PixelFont.Draw(px, W, H, rng, 6, 210, 1, Ink);
        PixelFont.Draw(px, W, H, "AZ " + Mathf.Repeat(c.Yaw, 360f).ToString("000.0"), 6, 220, 1, Ink);
        PixelFont.Draw(px, W, H, "EL " + c.Pitch.ToString("00.0"), 6, 230, 1, Ink);

        string rds = "RDS FIRED " + c.RoundsFired;

        PixelFont.Draw(px, W, H, rds, W - 6 - PixelFont.Measure(rds), 210, 1, Ink);

        string clock = System.DateTime.UtcNow.ToString("HH:mm:ss") + "Z";

        PixelFont.Draw(px, W, H, clock, W - 6 - PixelFont.Measure(clock), 220, 1, Dim);
        PixelFont.Draw(px, W, H, "A: VIEW  Y: EXIT", W - 6 - PixelFont.Measure("A: VIEW  Y: EXIT"), 230, 1, Dim);

        // HIT shows for 0.4 s after CramMod.LastHit.
        if (Time.unscaledTime - CramMod.LastHit < 0.4f)
        {
            PixelFont.DrawCentered(px, W, H, "HIT", CX, 2, Red);
        }

        if (c.Firing)
        {
            // Toggles every 1/6 s, so FIRING blinks three times a second.
            if ((int)(Time.unscaledTime * 6f) % 2 == 0)
            {
                PixelFont.DrawCentered(px, W, H, "FIRING", 216, 2, Red);
            }
        }
        else
        {
            PixelFont.DrawCentered(px, W, H, "READY", 220, 1, Ink);
        }
    }

    private static void Line(Color32[] px, int x, int y, int w, int h)
    {
        Line(px, x, y, w, h, Ink);
    }

    // The shadow pass draws a dark outline one pixel wider on each side.
    private static void Line(Color32[] px, int x, int y, int w, int h, Color32 col)
    {
        // Shadows always use Dark, whatever col is, and cover x-1..x+w by y-1..y+h.
        if (_shadow)
        {
            PixelFont.FillRect(px, W, H, x - 1, y - 1, w + 2, h + 2, Dark);
            return;
        }

        PixelFont.FillRect(px, W, H, x, y, w, h, col);
    }
}
