/*
 * Builds the Little Bird helicopter's meshes and materials in code and caches them for reuse. Get
 * creates the materials, then runs Cabin, Tail, Skids, Cockpit and Weapons, which add geometry to
 * two builders: one for the visible body and one for the collision mesh. It then makes the main
 * rotor, tail rotor, stick, lever and barrel meshes on their own. The cabin shape comes from the
 * Stations table: Station interpolates between its rows and Ring turns each sample into a
 * superellipse cross-section. The submesh constants are indices into the array that Materials
 * returns, so their values and that array's order must stay in step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Heli;

// All of the Little Bird built from boxes, tubes and lofted rings: the cabin is lofted from
// station profiles, with a roof fairing and a tapered tail boom; the skids are arched bars with
// cross tubes; a gun sits at each end of the door rail with a pod slung beneath it; the cyclic
// and collective are separate levers with pivot housings.
//
// Coordinates: forward +Z, up +Y, +X to the pilot's right. Game ground is Y = 0.
internal static class LittleBirdModel
{
    // The submesh layout.
    internal const int Paint = 0;
    /// <summary>
    /// Several calls below pass raw numbers instead of these names: 0 is Paint, 2 Metal, 3 Dark, 4
    /// GunMetal and 5 Olive, so renumbering the constants does not update those calls.
    /// </summary>
    internal const int Glass = 1;
    internal const int Metal = 2;
    internal const int Dark = 3;
    internal const int GunMetal = 4;
    internal const int Olive = 5;
    internal const int Screen = 6;
    internal const int Seat = 7;

    // Rotor hubs and control pivots, in model space.
    internal static readonly Vector3 Hub = new(0f, 2.64f, 0.05f);
    /// <summary>
    /// Matches the tail rotor shaft that Tail adds, which runs from x -0.06 to -0.2 at y 1.74, z
    /// -4.95.
    /// </summary>
    internal static readonly Vector3 TailHub = new(-0.25f, 1.74f, -4.95f);
    /// <summary>
    /// Stick builds its mesh relative to this pivot, so its grip ends at StickGrip - StickPivot =
    /// (0, 0.48, -0.04).
    /// </summary>
    internal static readonly Vector3 StickPivot = new(0.33f, 0.6f, 0.84f);
    internal static readonly Vector3 StickGrip = new(0.33f, 1.08f, 0.8f);
    /// <summary>
    /// Get passes LeverGrip - LeverPivot = (0, 0.11, 0.4) to LeverMesh, so the lever mesh's origin
    /// is this pivot.
    /// </summary>
    internal static readonly Vector3 LeverPivot = new(0.04f, 0.7f, 0.2f);
    internal static readonly Vector3 LeverGrip = new(0.04f, 0.81f, 0.6f);

    // Built once and shared by every instance.
    internal sealed class Set
    {
        /// <summary>
        /// All are null until Get fills them; DoorGun is not part of the set.
        /// </summary>
        public Mesh? Body, MainRotor, TailRotor, Stick, Lever, Barrels, Collision;
        public Material[]? Mats;
    }

    /// <summary>
    /// Because Mesh is a UnityEngine.Object, the Body != null test in Get also fails once the mesh
    /// has been destroyed, and Get then rebuilds the whole set, including new materials.
    /// </summary>
    private static Set? _set;

    // Points per cabin ring.
    private const int Around = 36;

    // Station profiles along the body (z, half-width, bottom, top), from the boom root to the nose,
    // Catmull-Rom interpolated and superellipse-shaped in cross-section.
    private static readonly float[,] Stations =
    {
        { -1.42f, 0.20f, 1.22f, 1.72f },
        { -1.15f, 0.34f, 0.98f, 1.86f },
        { -0.80f, 0.52f, 0.74f, 1.98f },
        { -0.40f, 0.66f, 0.60f, 2.05f },
        { +0.05f, 0.72f, 0.55f, 2.07f },
        { +0.55f, 0.74f, 0.54f, 2.06f },
        { +1.05f, 0.72f, 0.55f, 2.02f },
        { +1.45f, 0.66f, 0.58f, 1.92f },
        { +1.75f, 0.52f, 0.68f, 1.72f },
        { +1.90f, 0.32f, 0.82f, 1.48f },
        { +1.97f, 0.07f, 1.08f, 1.20f },
    };

    /// <summary>
    /// side is +1 for the right and -1 for the left. The x of ±1.3 is where the door rail in
    /// Weapons ends, and the rail runs 0.1 above this height.
    /// </summary>
    internal static Vector3 GunAt(float side) => new(1.3f * side, 0.82f, 0.5f);

    /// <summary>
    /// The first call does all the building; later calls return the cached set until its body mesh
    /// is gone.
    /// </summary>
    internal static Set Get()
    {
        if (_set != null && _set.Body != null) return _set;

        var set = new Set { Mats = Materials() };
        var b = new Mb(8);
        var hull = new Mb(1);
        Cabin(b, hull);
        Tail(b, hull);
        Skids(b);
        Cockpit(b);
        Weapons(b);
        set.Body = b.Build("LittleBird");
        set.Collision = hull.Build("LittleBird_Collision");
        set.MainRotor = MainRotor();
        set.TailRotor = TailRotor();
        set.Stick = Stick();
        set.Lever = LeverMesh(LeverGrip - LeverPivot);
        set.Barrels = Barrels();
        _set = set;
        return set;
    }

    /// <summary>
    /// Ring count: with 11 stations, i runs 0 to 9. Segments 0 to 8 get 4 samples each and segment
    /// 9 gets 3. That gives 39 rings, and the closing ring makes 40, from z -1.42 to the nose at
    /// 1.97.
    /// </summary>
    private static void Cabin(Mb b, Mb hull)
    {
        var outer = new List<Vector3[]>();
        var inner = new List<Vector3[]>();
        var n = Stations.GetLength(0);
        for (var i = 0; i + 1 < n; i++)
        {
            // The last segment, between the two nose rows, is the shortest in z (0.07), so it gets
            // fewer samples.
            var steps = i + 2 >= n ? 3 : 4;
            for (var s = 0; s < steps; s++)
            {
                var (z, hw, bot, top) = Station(i, (float)s / steps);
                outer.Add(Ring(z, hw, bot, top, 0f, Around));
                // The inner shell is the same profile shrunk by 0.018 in half-width and
                // half-height, giving the skin a thickness.
                inner.Add(Ring(z, hw, bot, top, 0.018f, Around));
            }
        }
        // At t = 1, Catmull-Rom returns its third input exactly, so this ring is the last Stations
        // row itself.
        var (lastZ, lastHw, lastBot, lastTop) = Station(n - 2, 1f);
        outer.Add(Ring(lastZ, lastHw, lastBot, lastTop, 0f, Around));
        inner.Add(Ring(lastZ, lastHw, lastBot, lastTop, 0.018f, Around));

        // The inner lambda turns painted points into Dark and everything else into -1. The hull
        // lambda maps glass and paint alike to 0 and keeps -1 for the doorways.
        b.Loft(outer, p => Skin(p), true, true, Paint, false);
        b.Loft(inner, p => Skin(p) == Paint ? Dark : -1, false, false, Dark, true);
        hull.Loft(outer, p => Skin(p) >= 0 ? 0 : -1, true, true, 0, false);

        // Seam along the top of the glass.
        var seam = new List<Vector3>();
        // Only rings forward of z 0.98 are used. That is roughly where Skin starts returning Glass
        // above y 1, so the seam follows the canopy top, raised 0.008 off the skin.
        foreach (var ring in outer)
        {
            var top = ring[9];
            if (top.z > 0.98f) seam.Add(top + new Vector3(0f, 0.008f, 0f));
        }
        if (seam.Count > 1) b.Tube(0, seam, 0.022f, 6);

        // Door frames: a post at each end, a rail above and a sill below.
        foreach (var side in new[] { 1f, -1f })
        {
            // Posts at z 1 and -0.36 sit on the front and rear edges of the doorway that Skin
            // cuts.
            b.Tube(0, Post(outer, 1f, side), 0.03f, 6);
            b.Tube(0, Post(outer, -0.36f, side), 0.03f, 6);
            var upper = new List<Vector3>();
            foreach (var ring in outer)
            {
                // The z window of -0.4 to 1.06 is slightly wider than the doorway (-0.36 to 1).
                // The rail is set at the doorway top, y 1.84, and pushed 0.01 outward on the given
                // side.
                if (ring[0].z > -0.4f && ring[0].z < 1.06f) upper.Add(OnRing(ring, side, 1.84f) + new Vector3(0.01f * side, 0f, 0f));
            }
            if (upper.Count > 1) b.Tube(0, upper, 0.028f, 6);
            var lower = new List<Vector3>();
            foreach (var ring in outer)
            {
                // The sill is set at the doorway bottom, y 0.84.
                if (ring[0].z > -0.4f && ring[0].z < 1.06f) lower.Add(OnRing(ring, side, 0.84f) + new Vector3(0.01f * side, 0f, 0f));
            }
            if (lower.Count > 1) b.Tube(0, lower, 0.03f, 6);
        }

        // Roof fairing over the engine.
        var roof = new List<Vector3[]>();
        // Same column layout as Stations (z, half-width, bottom, top), but used directly without
        // interpolation.
        float[,] roofStations =
        {
            { -1.3f, 0.12f, 1.95f, 2.16f },
            { -1.15f, 0.26f, 1.92f, 2.3f },
            { -0.6f, 0.34f, 1.92f, 2.38f },
            { -0.05f, 0.33f, 1.95f, 2.36f },
            { 0.2f, 0.22f, 2f, 2.26f },
            { 0.3f, 0.06f, 2.06f, 2.12f },
        };
        for (var i = 0; i < roofStations.GetLength(0); i++)
        {
            // 24 points, with exponent 3.2 for both halves, give the fairing a boxier section than
            // the cabin's 2.5 and 3.3.
            roof.Add(Ring(roofStations[i, 0], roofStations[i, 1], roofStations[i, 2], roofStations[i, 3], 0f, 24, 3.2f, 3.2f));
        }
        b.Loft(roof, _ => Paint, true, true, Paint, false);

        b.Tube(3, new List<Vector3> { new(0f, 2.16f, -1.18f), new(0f, 2.2f, -1.36f), new(0f, 2.28f, -1.5f) }, 0.075f, 12);
        // The mast, drawn in Metal, ends at y 2.6, just under Hub; the wider Paint collar below
        // covers its base, from 2.3 to 2.42.
        b.Tube(2, new List<Vector3> { new(0f, 2.3f, 0.05f), new(0f, 2.6f, 0.05f) }, 0.065f, 12);
        b.Tube(0, new List<Vector3> { new(0f, 2.3f, 0.05f), new(0f, 2.42f, 0.05f) }, 0.12f, 14);
        b.Tube(2, new List<Vector3> { new(0f, 0.7f, 1.62f), new(0f, 0.66f, 1.7f) }, 0.07f, 12);
        b.Tube(2, new List<Vector3> { new(0.18f, 1.75f, 1.6f), new(0.2f, 1.78f, 2.15f) }, 0.009f, 6);
        b.Tube(3, new List<Vector3> { new(0f, 2.07f, -0.3f), new(0f, 2.36f, -0.42f) }, 0.007f, 5);
        b.Tube(3, new List<Vector3> { new(0f, 0.6f, -0.6f), new(0f, 0.36f, -0.7f) }, 0.007f, 5);
    }

    /// <summary>
    /// Returns row i at t = 0 and row i + 1 at t = 1. The half-width is floored at 0.02 because the
    /// spline can overshoot near the narrow nose rows, for example row 10's 0.07.
    /// </summary>
    private static (float z, float hw, float bot, float top) Station(int i, float t)
    {
        var n = Stations.GetLength(0);
        // Clamping repeats the end rows, so i = 0 uses row 0 as its previous point, and i = n - 2
        // uses row n - 1 as its next-but-one point.
        float S(int col, int j) => Stations[Math.Clamp(j, 0, n - 1), col];
        float C(int col) => CatmullRom(S(col, i - 1), S(col, i), S(col, i + 1), S(col, i + 2), t);
        return (C(0), Mathf.Max(C(1), 0.02f), C(2), C(3));
    }

    /// <summary>
    /// Uniform Catmull-Rom through b and c. The cubic terms cancel at the ends, so it passes
    /// exactly through b at t = 0 and through c at t = 1.
    /// </summary>
    private static float CatmullRom(float a, float b, float c, float d, float t)
    {
        return 0.5f * (2f * b + (-a + c) * t + (2f * a - 5f * b + 4f * c - d) * t * t + (-a + 3f * b - 3f * c + d) * t * t * t);
    }

    /// <summary>
    /// Point i is at angle 2πi/count from +X, so ring[0] is (hw, mid), the right side at mid
    /// height. The upper half (sin ≥ 0) uses nUp and the lower half uses nDown; a larger exponent
    /// flattens the sides toward a box. inset shrinks both half-sizes, with a floor of 0.01.
    /// </summary>
    private static Vector3[] Ring(float z, float hw, float bot, float top, float inset, int count = 36, float nUp = 2.5f, float nDown = 3.3f)
    {
        var ring = new Vector3[count];
        var mid = (bot + top) * 0.5f;
        var hh = (top - bot) * 0.5f;
        hw = Mathf.Max(hw - inset, 0.01f);
        hh = Mathf.Max(hh - inset, 0.01f);
        for (var i = 0; i < count; i++)
        {
            var a = i * 2f * Mathf.PI / count;
            var cos = MathF.Cos(a);
            var sin = MathF.Sin(a);
            var exp = sin >= 0f ? nUp : nDown;
            // Raising |cos| and |sin| to 2/exp and restoring the sign gives the superellipse
            // |x/hw|^exp + |y/hh|^exp = 1.
            ring[i] = new Vector3(MathF.Sign(cos) * MathF.Pow(MathF.Abs(cos), 2f / exp) * hw, mid + MathF.Sign(sin) * MathF.Pow(MathF.Abs(sin), 2f / exp) * hh, z);
        }
        return ring;
    }

    // Which submesh a point of the cabin skin belongs to; -1 leaves the doorways open.
    private static int Skin(Vector3 p)
    {
        var ax = MathF.Abs(p.x);
        // The doorway test runs first, so a point such as (0.7, 1.2, 0.5) gives -1 even though
        // later tests might call it glass.
        if (p.z > -0.36f && p.z < 1f && p.y > 0.84f && p.y < 1.84f && ax > 0.3f) return -1;
        // Windscreen: anything forward of z 1 and above y 1. For example, (0, 1.5, 1.5) returns
        // Glass.
        if (p.z > 1f && p.y > 1f) return Glass;
        // Lower nose windows, reaching down to y 0.66 but keeping a 0.1 strip at the centreline
        // painted.
        if (p.z > 1.18f && p.y > 0.66f && ax > 0.1f) return Glass;
        // Roof window over the seats, for example (0, 2.0, 0.5) returns Glass.
        if (p.z > 0.2f && p.z <= 1f && p.y > 1.88f && ax < 0.48f) return Glass;
        return Paint;
    }

    /// <summary>
    /// Picks the ring whose z, read from ring[0], is closest to the requested z; ties keep the
    /// earlier ring. It then samples the ring side every 0.17 upward from the sill height, offset
    /// 0.012 outward.
    /// </summary>
    private static List<Vector3> Post(List<Vector3[]> rings, float z, float side)
    {
        var nearest = rings[0];
        foreach (var ring in rings)
        {
            if (MathF.Abs(ring[0].z - z) < MathF.Abs(nearest[0].z - z)) nearest = ring;
        }
        var points = new List<Vector3>();
        for (var y = 0.84f; y <= 1.86f; y += 0.17f)
        {
            points.Add(OnRing(nearest, side, y) + new Vector3(0.012f * side, 0f, 0f));
        }
        return points;
    }

    /// <summary>
    /// Only points on the requested side count; x * side &lt; 0 excludes the other side, so
    /// centreline points qualify for both. The closest point in y is returned with its y replaced
    /// by the exact target, keeping that point's x and z.
    /// </summary>
    private static Vector3 OnRing(Vector3[] ring, float side, float y)
    {
        var best = ring[0];
        var bestDist = float.MaxValue;
        foreach (var p in ring)
        {
            if (p.x * side < 0f) continue;
            var dist = MathF.Abs(p.y - y);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = p;
            }
        }
        return new Vector3(best.x, y, best.z);
    }

    /// <summary>
    /// Builds 13 circular rings (hw = hh = r, exponents 2) from z -1.25 to -5.02. The radius tapers
    /// from 0.2 to 0.085 and the centre rises from 1.47 to 1.62. The first ring (y 1.27 to 1.67)
    /// fits inside the cabin's rear station (1.22 to 1.72).
    /// </summary>
    private static void Tail(Mb b, Mb hull)
    {
        var rings = new List<Vector3[]>();
        for (var i = 0; i <= 12; i++)
        {
            var t = i / 12f;
            var z = Mathf.Lerp(-1.25f, -5.02f, t);
            var r = Mathf.Lerp(0.2f, 0.085f, t);
            var y = Mathf.Lerp(1.47f, 1.62f, t);
            rings.Add(Ring(z, r, y - r, y + r, 0f, 16, 2f, 2f));
        }
        // Reversing puts the rings in rising z, the same order as the cabin rings.
        rings.Reverse();
        b.Loft(rings, _ => Paint, true, true, Paint, false);
        hull.Loft(rings, _ => 0, true, true, 0, false);
        // The stabiliser is 1.62 wide, so its tips are at x ±0.81, where the endplates in the loop
        // are placed.
        b.Box(Paint, new Vector3(0f, 1.63f, -4.55f), new Vector3(1.62f, 0.04f, 0.36f), Quaternion.identity);
        foreach (var s in new[] { 1f, -1f })
        {
            b.Box(Paint, new Vector3(0.81f * s, 1.69f, -4.58f), new Vector3(0.035f, 0.42f, 0.34f), Quaternion.Euler(-12f, 0f, 0f));
        }
        b.Box(Paint, new Vector3(0f, 1.98f, -4.95f), new Vector3(0.04f, 0.72f, 0.4f), Quaternion.Euler(-28f, 0f, 0f));
        b.Box(Paint, new Vector3(0f, 1.3f, -4.9f), new Vector3(0.04f, 0.42f, 0.32f), Quaternion.Euler(24f, 0f, 0f));
        b.Tube(2, new List<Vector3> { new(0f, 1.12f, -4.82f), new(0f, 1f, -5.02f) }, 0.012f, 6);
        // The collision mesh gets the boom and this stabiliser box, but not the fins or endplates.
        hull.Box(0, new Vector3(0f, 1.63f, -4.55f), new Vector3(1.62f, 0.04f, 0.36f), Quaternion.identity);
        b.Tube(3, new List<Vector3> { new(-0.06f, 1.74f, -4.95f), new(-0.2f, 1.74f, -4.95f) }, 0.05f, 10);
    }

    private static void Skids(Mb b)
    {
        // Each skid runs along x ±0.98 and curves up at the front to y 0.3.
        foreach (var s in new[] { 1f, -1f })
        {
            var x = 0.98f * s;
            b.Tube(2, new List<Vector3> { new(x, 0.08f, -1.08f), new(x, 0.05f, -0.9f), new(x, 0.05f, 1.42f), new(x, 0.1f, 1.66f), new(x, 0.3f, 1.84f) }, 0.038f, 10);
        }
        foreach (var z in new[] { -0.48f, 0.92f })
        {
            // Each cross tube starts at one skid (y 0.05), arches up to y 0.6 at the centre, and
            // comes back down onto the other skid, at z -0.48 and 0.92.
            b.Tube(2, new List<Vector3>
            {
                new(-0.98f, 0.05f, z), new(-0.92f, 0.32f, z), new(-0.72f, 0.56f, z), new(0f, 0.6f, z),
                new(0.72f, 0.56f, z), new(0.92f, 0.32f, z), new(0.98f, 0.05f, z),
            }, 0.042f, 10);
        }
    }

    private static void Cockpit(Mb b)
    {
        // The cabin floor at y 0.59 lies just above the lowest station bottom (0.54).
        b.Box(Dark, new Vector3(0f, 0.59f, 0.45f), new Vector3(1.26f, 0.03f, 2.2f), Quaternion.identity);
        // Seats sit at x ±0.33; the +x seat lines up with StickPivot.
        foreach (var x in new[] { 0.33f, -0.33f })
        {
            b.Box(Seat, new Vector3(x, 0.8f, 0.4f), new Vector3(0.46f, 0.1f, 0.46f), Quaternion.identity);
            b.Box(Dark, new Vector3(x, 0.68f, 0.4f), new Vector3(0.42f, 0.16f, 0.42f), Quaternion.identity);
            b.Box(Seat, new Vector3(x, 1.22f, 0.12f), new Vector3(0.46f, 0.72f, 0.1f), Quaternion.Euler(-10f, 0f, 0f));
            b.Box(Dark, new Vector3(x, 1.68f, 0.06f), new Vector3(0.24f, 0.16f, 0.1f), Quaternion.Euler(-10f, 0f, 0f));
            b.Box(Dark, new Vector3(x, 0.66f, 1.5f), new Vector3(0.36f, 0.05f, 0.18f), Quaternion.Euler(-30f, 0f, 0f));
        }
        b.Box(Dark, new Vector3(0f, 0.84f, 0.95f), new Vector3(0.22f, 0.5f, 0.4f), Quaternion.identity);
        b.Box(Dark, new Vector3(0f, 1.36f, 1.4f), new Vector3(1.08f, 0.05f, 0.34f), Quaternion.Euler(-6f, 0f, 0f));
        b.Box(Dark, new Vector3(0f, 1.2f, 1.32f), new Vector3(1.02f, 0.3f, 0.05f), Quaternion.Euler(-14f, 0f, 0f));
        foreach (var x in new[] { 0.3f, -0.12f })
        {
            b.Box(Screen, new Vector3(x, 1.21f, 1.3f), new Vector3(0.2f, 0.17f, 0.01f), Quaternion.Euler(-14f, 0f, 0f));
        }
        // A bulkhead at z -0.42, just behind the rear door post at -0.36.
        b.Box(Dark, new Vector3(0f, 1.1f, -0.42f), new Vector3(1.3f, 0.95f, 0.04f), Quaternion.identity);
    }

    // The door rail across the cabin, with a gun mount at each end and a pod slung beneath it.
    private static void Weapons(Mb b)
    {
        // The rail runs across the whole cabin and ends at the two GunAt points.
        b.Tube(2, new List<Vector3> { new(-1.3f, 0.92f, 0.5f), new(1.3f, 0.92f, 0.5f) }, 0.045f, 10);
        foreach (var s in new[] { 1f, -1f })
        {
            var at = GunAt(s);
            b.Box(Dark, new Vector3(at.x, 0.86f, 0.5f), new Vector3(0.12f, 0.1f, 0.2f), Quaternion.identity);
            b.Box(GunMetal, at + new Vector3(0f, 0f, -0.1f), new Vector3(0.13f, 0.13f, 0.3f), Quaternion.identity);
            b.Box(Olive, at + new Vector3(0f, 0.02f, -0.36f), new Vector3(0.1f, 0.1f, 0.22f), Quaternion.identity);
            // A GunMetal brace runs from each gun mount inward and back to (0.62 × side, 0.86,
            // 0.2).
            b.Tube(4, new List<Vector3> { at + new Vector3(-0.07f * s, 0.04f, -0.12f), new(0.62f * s, 0.86f, 0.2f) }, 0.025f, 6);
            var pod = new Vector3(at.x, 0.6f, 0.3f);
            // The pod is an Olive tube 1.24 long, centred under the gun at y 0.6, z 0.3. The Dark
            // tube that follows caps its front end, from z +0.6 to +0.64.
            b.Tube(5, new List<Vector3> { pod + new Vector3(0f, 0f, -0.62f), pod + new Vector3(0f, 0f, 0.62f) }, 0.12f, 18);
            b.Tube(3, new List<Vector3> { pod + new Vector3(0f, 0f, 0.6f), pod + new Vector3(0f, 0f, 0.64f) }, 0.105f, 18);
            b.Box(Dark, new Vector3(at.x, 0.74f, 0.3f), new Vector3(0.05f, 0.06f, 0.5f), Quaternion.identity);
        }
    }

    /// <summary>
    /// Built around the origin. Six arms are placed 60 degrees apart. Each blade is 3.9 long and
    /// centred at 2.2, so it spans 0.25 to 4.15. Its Paint tip (4.01 to 4.15) ends flush with the
    /// blade, and both are rolled 7 degrees about the blade axis.
    /// </summary>
    private static Mesh MainRotor()
    {
        var b = new Mb(8);
        b.Tube(2, new List<Vector3> { new(0f, -0.06f, 0f), new(0f, 0.08f, 0f) }, 0.17f, 16);
        b.Tube(3, new List<Vector3> { new(0f, 0.08f, 0f), new(0f, 0.16f, 0f) }, 0.08f, 12);
        for (var i = 0; i < 6; i++)
        {
            var a = Quaternion.Euler(0f, i * 60f, 0f);
            b.Box(Metal, a * new Vector3(0f, 0.01f, 0.24f), new Vector3(0.1f, 0.06f, 0.2f), a);
            b.Box(Dark, a * new Vector3(0f, -0.005f, 2.2f), new Vector3(0.17f, 0.03f, 3.9f), a * Quaternion.Euler(0f, 0f, 7f));
            b.Box(Paint, a * new Vector3(0f, -0.005f, 4.08f), new Vector3(0.172f, 0.032f, 0.14f), a * Quaternion.Euler(0f, 0f, 7f));
        }
        return b.Build("MainRotor");
    }

    private static Mesh TailRotor()
    {
        var b = new Mb(8);
        b.Tube(2, new List<Vector3> { new(0.03f, 0f, 0f), new(-0.05f, 0f, 0f) }, 0.06f, 10);
        foreach (var s in new[] { 1f, -1f })
        {
            // Two blades centred at y ±0.34 with length 0.6 reach from 0.04 to 0.64 off the hub.
            // They are yawed +8 and -8 degrees.
            b.Box(Dark, new Vector3(-0.01f, 0.34f * s, 0f), new Vector3(0.015f, 0.6f, 0.11f), Quaternion.Euler(0f, 8f * s, 0f));
        }
        return b.Build("TailRotor");
    }

    private static Mesh Stick()
    {
        var b = new Mb(8);
        // The mesh origin is the pivot, so geometry is laid out up to the grip offset (0, 0.48,
        // -0.04).
        var tip = StickGrip - StickPivot;
        b.Box(Dark, new Vector3(0f, 0.03f, 0f), new Vector3(0.12f, 0.06f, 0.12f), Quaternion.identity);
        b.Tube(2, new List<Vector3> { Vector3.zero, new(0f, 0.25f, 0.01f), tip - new Vector3(0f, 0.08f, 0f) }, 0.016f, 8);
        b.Tube(3, new List<Vector3> { tip - new Vector3(0f, 0.08f, 0f), tip + new Vector3(0f, 0.07f, -0.01f) }, 0.024f, 10);
        b.Box(Screen, tip + new Vector3(0f, 0.07f, 0.012f), new Vector3(0.012f, 0.012f, 0.012f), Quaternion.identity);
        b.Box(GunMetal, tip + new Vector3(0f, 0.01f, 0.03f), new Vector3(0.012f, 0.03f, 0.012f), Quaternion.Euler(-20f, 0f, 0f));
        return b.Build("Stick");
    }

    /// <summary>
    /// end is the grip position relative to the pivot at the origin. The shaft stops 0.07 short of
    /// it along its own direction, and the grip runs from there to 0.06 past it. For Get's (0,
    /// 0.11, 0.4), which is about 0.415 long, the grip spans roughly 0.345 to 0.475 from the pivot.
    /// </summary>
    internal static Mesh LeverMesh(Vector3 end)
    {
        var b = new Mb(8);
        b.Box(Dark, new Vector3(0f, 0f, -0.02f), new Vector3(0.08f, 0.08f, 0.1f), Quaternion.identity);
        b.Tube(2, new List<Vector3> { Vector3.zero, end - end.normalized * 0.07f }, 0.015f, 8);
        b.Tube(3, new List<Vector3> { end - end.normalized * 0.07f, end + end.normalized * 0.06f }, 0.024f, 10);
        return b.Build("Lever");
    }

    /// <summary>
    /// Not cached: each call builds and returns a new mesh. The gun points along +Z and ends at the
    /// muzzle, at z 0.83.
    /// </summary>
    internal static Mesh DoorGun()
    {
        var b = new Mb(8);
        b.Box(GunMetal, new Vector3(0f, 0.02f, -0.12f), new Vector3(0.09f, 0.12f, 0.42f), Quaternion.identity);
        b.Box(GunMetal, new Vector3(0f, 0.095f, -0.08f), new Vector3(0.085f, 0.03f, 0.22f), Quaternion.identity);
        b.Tube(3, new List<Vector3> { new(0f, 0.01f, 0.09f), new(0f, 0.01f, 0.42f) }, 0.026f, 12);
        b.Tube(4, new List<Vector3> { new(0f, 0.01f, 0.42f), new(0f, 0.01f, 0.76f) }, 0.014f, 10);
        b.Tube(3, new List<Vector3> { new(0f, 0.01f, 0.74f), new(0f, 0.01f, 0.83f) }, 0.02f, 10);
        b.Box(Dark, new Vector3(0f, 0.045f, 0.70f), new Vector3(0.01f, 0.04f, 0.012f), Quaternion.identity);
        b.Tube(3, new List<Vector3> { new(0f, 0.08f, 0.02f), new(0f, 0.14f, 0.07f), new(0f, 0.14f, 0.20f), new(0f, 0.07f, 0.26f) }, 0.01f, 6);
        foreach (var s in new[] { 0.065f, -0.065f })
        {
            b.Tube(3, new List<Vector3> { new(s, -0.08f, -0.42f), new(s, 0.07f, -0.42f) }, 0.017f, 10);
        }
        b.Box(GunMetal, new Vector3(0f, 0.075f, -0.40f), new Vector3(0.15f, 0.025f, 0.05f), Quaternion.identity);
        b.Box(GunMetal, new Vector3(0f, -0.085f, -0.40f), new Vector3(0.15f, 0.025f, 0.05f), Quaternion.identity);
        b.Box(GunMetal, new Vector3(0f, -0.005f, -0.37f), new Vector3(0.05f, 0.05f, 0.08f), Quaternion.identity);
        b.Box(Olive, new Vector3(-0.115f, -0.04f, -0.10f), new Vector3(0.1f, 0.16f, 0.24f), Quaternion.identity);
        b.Box(GunMetal, new Vector3(-0.06f, 0.06f, -0.08f), new Vector3(0.04f, 0.02f, 0.06f), Quaternion.Euler(0f, 0f, -30f));
        b.Box(Metal, new Vector3(0f, -0.065f, 0f), new Vector3(0.1f, 0.05f, 0.14f), Quaternion.identity);
        b.Tube(2, new List<Vector3> { new(0f, -0.1f, 0f), new(0f, -0.04f, 0f) }, 0.022f, 10);
        return b.Build("DoorGun");
    }

    private static Mesh Barrels()
    {
        var b = new Mb(8);
        // Six barrels, 60 degrees apart on a circle of radius 0.034, each running from z -0.08 to
        // 0.33. Two wider GunMetal rings then clamp them at the rear and at z 0.2.
        for (var i = 0; i < 6; i++)
        {
            var a = i * Mathf.PI / 3f;
            var o = new Vector3(MathF.Cos(a) * 0.034f, MathF.Sin(a) * 0.034f, 0f);
            b.Tube(4, new List<Vector3> { o + new Vector3(0f, 0f, -0.08f), o + new Vector3(0f, 0f, 0.33f) }, 0.011f, 6);
        }
        b.Tube(4, new List<Vector3> { new(0f, 0f, -0.08f), new(0f, 0f, -0.02f) }, 0.055f, 12);
        b.Tube(4, new List<Vector3> { new(0f, 0f, 0.20f), new(0f, 0f, 0.235f) }, 0.05f, 12);
        return b.Build("Barrels");
    }

    /// <summary>
    /// Entry order must match the submesh constants (Paint = 0 through Seat = 7).
    /// </summary>
    private static Material[] Materials() => new[]
    {
        Lit(new Color(0.03f, 0.032f, 0.036f), 0.40f, 0.66f),   // Paint
        GlassMat(),                                             // Glass
        Lit(new Color(0.34f, 0.35f, 0.36f), 0.85f, 0.5f),       // Metal
        Lit(new Color(0.07f, 0.070f, 0.075f), 0.15f, 0.32f),    // Dark
        Lit(new Color(0.12f, 0.12f, 0.13f), 0.75f, 0.45f),      // GunMetal
        Lit(new Color(0.20f, 0.22f, 0.15f), 0.10f, 0.30f),      // Olive
        Emissive(new Color(0.08f, 0.30f, 0.16f)),               // Screen
        Lit(new Color(0.16f, 0.15f, 0.13f), 0f, 0.12f),         // Seat
    };

    /// <summary>
    /// Tries the first shader name and falls back to the standard URP Lit shader if it is not
    /// found.
    /// </summary>
    private static Shader LitShader() => Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit");

    internal static Material Lit(Color c, float metallic, float smooth)
    {
        // DontUnloadUnusedAsset keeps these shared materials from being freed by
        // Resources.UnloadUnusedAssets. The HasProperty checks skip properties the found shader
        // lacks.
        var m = new Material(LitShader()) { hideFlags = HideFlags.DontUnloadUnusedAsset, enableInstancing = true };
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        return m;
    }

    private static Material Emissive(Color c)
    {
        // The base colour is 30 percent of the emission colour, so the screen's light comes mainly
        // from emission.
        var m = Lit(c * 0.3f, 0f, 0.8f);
        m.EnableKeyword("_EMISSION");
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c);
        return m;
    }

    private static Material GlassMat()
    {
        // Alpha is 0.3. The settings below switch the URP Lit material to transparent alpha
        // blending by hand: surface type, blend factors, no depth writes, and culling off so both
        // faces of the canopy are drawn.
        var m = Lit(new Color(0.12f, 0.15f, 0.17f, 0.30f), .1f, 0.95f);
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
        if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
        m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        m.SetFloat("_ZWrite", 0f);
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)CullMode.Off);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // The transparent render queue makes the glass draw after the opaque body.
        m.renderQueue = (int)RenderQueue.Transparent;
        return m;
    }
}
