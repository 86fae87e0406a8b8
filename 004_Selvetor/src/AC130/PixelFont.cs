using System;
using UnityEngine;

namespace AC130;

/// <summary>
/// 5x7 text and boxes drawn into a pixel buffer: pixel (x, y) is px[y * w + x], row 0 at the top.
/// Glyphs sit on a 6 px advance, each font pixel a scale x scale block; all drawing clips to the buffer.
/// </summary>
internal static class PixelFont
{
    // ' ' to '_', seven rows each, top first; a row is one base-32 digit, bit 4 the left column.
    const string Glyphs = "00000004444404AA00000AVAAAVA4FKE5U4PQ248BJCIK8LID4400000248884284222480LEVEL0044V4400000C48000V00000000CC11248GGEHJLPHE4CK444VEH168GVU11E11UHHHV111VGU11HE68GUHHEV124888EHHEHHEEHHF12C0CC0CC00CC0C48248G84200V0V008421248EH12404EHNLNGF4AHHVHHUHHUHHUFGGGGGFSIHHHISVGGUGGVVGGUGGGFGGNHHFHHHVHHHV44444V72222ICHIKOKIHGGGGGGVHRLLHHHHPLJHHHEHHHHHEUHHUGGGEHHHLIDUHHUKIHFGGE11UV444444HHHHHHEHHHHAA4HHHLLRHHAA4AAHHHA4444V1248GVE88888EGG84211E22222E4AH0000000000V";
    const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUV";

    internal static int Measure(string s, int scale = 1) => string.IsNullOrEmpty(s) ? 0 : (6 * s.Length - 1) * scale;

    internal static void Draw(Color32[] px, int w, int h, string s, int x, int y, int scale, Color32 c, bool upper = false)
    {
        if (upper) s = s.ToUpperInvariant();
        for (int i = 0; i < s.Length; i++, x += 6 * scale)
        {
            int g = s[i] - ' ';
            if (g < 0 || g * 7 >= Glyphs.Length) continue;
            for (int row = 0; row < 7; row++)
            {
                int bits = Digits.IndexOf(Glyphs[g * 7 + row]);
                for (int col = 0; col < 5; col++)
                    if ((bits >> (4 - col) & 1) != 0) FillRect(px, w, h, x + col * scale, y + row * scale, scale, scale, c);
            }
        }
    }

    internal static void DrawCentered(Color32[] px, int w, int h, string s, int y, int scale, Color32 c)
        => Draw(px, w, h, s, (w - Measure(s, scale)) / 2, y, scale, c);

    internal static void FillRect(Color32[] px, int w, int h, int x, int y, int rw, int rh, Color32 c)
    {
        int x0 = Math.Max(x, 0), x1 = Math.Min(x + rw, w), y1 = Math.Min(y + rh, h);
        for (int r = Math.Max(y, 0); r < y1; r++)
            for (int i = x0; i < x1; i++) px[r * w + i] = c;
    }

    internal static void Rect(Color32[] px, int w, int h, int x, int y, int rw, int rh, Color32 c)
    {
        FillRect(px, w, h, x, y, rw, 1, c);
        FillRect(px, w, h, x, y + rh - 1, rw, 1, c);
        FillRect(px, w, h, x, y, 1, rh, c);
        FillRect(px, w, h, x + rw - 1, y, 1, rh, c);
    }
}
