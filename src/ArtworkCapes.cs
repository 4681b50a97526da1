using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Coastal;

/// <summary>
/// The art capes, each a single coordinated frame drawn procedurally as 40×68 cape pixels, each
/// shown as a 4×4 block of the 160×272 panel. Colours are kept as 0xRRGGBB, so Ids and Frames
/// need no WPF.
/// </summary>
internal static class ArtworkCapes
{
    private sealed record Art(string Id, int Frames, int Seed, uint Sky, uint Glow, uint Accent);

    // Seed 0 draws the spiral nebula; the others draw a ringed planet with an orbiting moon.
    private static readonly Art[] All =
    [
        new("art-nebulus", 1, 0, 0x0B0820, 0xB45CFF, 0xFFD6F6),
        new("art-space-7", 1, 7, 0x06142B, 0x3FA7FF, 0xE4F4FF),
        new("art-space-10", 1, 10, 0x140A1F, 0xFF7A59, 0xFFE3B0),
        new("art-space-14", 1, 14, 0x061F1C, 0x4DFFC3, 0xD9FFF0),
        new("art-space-21", 1, 21, 0x1A0B12, 0xFF4F8B, 0xFFD0E0),
        new("art-space-23", 1, 23, 0x0E1330, 0xFFD25A, 0xFFF6D8),
    ];

    internal static readonly string[] Ids = [.. All.Select(a => a.Id)];

    private static Art Find(string id) => All.FirstOrDefault(a => a.Id == id) ?? throw new ArgumentException("Unknown art cape: " + id, nameof(id));

    internal static int Frames(string id) => Find(id).Frames;

    /// <summary>
    /// Every term is periodic in frame / Frames, so frame Frames equals frame 0 and the animation
    /// loops. Bytes go B,G,R,A with stride 160*4.
    /// </summary>
    internal static BitmapSource Panel(string id, int frame)
    {
        var art = Find(id);
        double turn = 2 * Math.PI * (frame % art.Frames) / art.Frames;
        var b = new byte[160 * 272 * 4];
        for (int y = 0; y < 68; y++)
        {
            for (int x = 0; x < 40; x++)
            {
                var c = Pixel(art, x, y, turn);
                // Darkens up to 14% toward the bottom, as the catalog capes do.
                double shade = 1 - y / 67.0 * .14;
                for (int py = y * 4; py < y * 4 + 4; py++)
                {
                    for (int px = x * 4; px < x * 4 + 4; px++)
                    {
                        int i = (py * 160 + px) * 4;
                        b[i] = (byte)(c.B * shade); b[i + 1] = (byte)(c.G * shade); b[i + 2] = (byte)(c.R * shade); b[i + 3] = 255;
                    }
                }
            }
        }
        var s = BitmapSource.Create(160, 272, 96, 96, PixelFormats.Bgra32, null, b, 160 * 4);
        s.Freeze();
        return s;
    }

    /// <summary>The half-size frame shown in cape lists; frozen so any thread can use it.</summary>
    internal static BitmapSource PreviewSource(string id, int frame)
    {
        var s = new TransformedBitmap(Panel(id, frame), new ScaleTransform(.5, .5));
        s.Freeze();
        return s;
    }

    private static (double R, double G, double B) Pixel(Art art, int x, int y, double turn)
    {
        var accent = Rgb(art.Accent);
        if (x is 0 or 39 || y is 0 or 67)
        {
            return accent;
        }
        var glow = Rgb(art.Glow);
        var c = Mix(Rgb(art.Sky), glow, .12 * y / 67);
        // A drifting haze of two crossed waves, shifted by the seed.
        double haze = Math.Sin(x * .31 + y * .17 + art.Seed + turn) * Math.Sin(y * .23 - x * .11 + art.Seed * .7 - turn);
        c = Mix(c, glow, Math.Max(0, haze - .35) * .5);
        bool body = false;
        if (art.Seed == 0)
        {
            // Two spiral arms around (20, 30) that turn once per loop, with a bright core.
            double dx = x - 20, dy = (y - 30) * .8, r = Math.Sqrt(dx * dx + dy * dy);
            double arm = Math.Cos(2 * Math.Atan2(dy, dx) - r * .35 + turn);
            c = Mix(c, glow, Math.Max(0, arm) * Math.Exp(-r / 14) * .9);
            if (r < 2.5)
            {
                return accent;
            }
        }
        else
        {
            int cx = 10 + art.Seed * 5 % 20, cy = 20 + art.Seed * 7 % 28, radius = 5 + art.Seed % 4;
            double dx = x - cx, dy = y - cy, d = Math.Sqrt(dx * dx + dy * dy);
            double orbit = turn + art.Seed, mx = cx + Math.Cos(orbit) * (radius + 8), my = cy + Math.Sin(orbit) * (radius + 8) * .5;
            bool moon = (x - mx) * (x - mx) + (y - my) * (y - my) <= 3.2;
            // The moon passes behind the planet on the far half of its orbit.
            if (moon && (Math.Sin(orbit) > 0 || d > radius))
            {
                return Mix(accent, Rgb(art.Sky), .15);
            }
            double ring = dx * dx / ((radius + 4.0) * (radius + 4.0)) + dy * dy / (radius * radius * .16);
            bool onRing = Math.Abs(ring - 1) < .28;
            if (d <= radius)
            {
                body = true;
                // Lit from the top left; the near half of the ring crosses in front.
                c = onRing && dy > 0 ? accent : Mix(Mix(glow, Rgb(art.Sky), .25), Rgb(art.Sky), Math.Clamp((dx + dy) / (2.0 * radius) + .3, 0, .85));
            }
            else if (onRing)
            {
                return Mix(accent, glow, .35);
            }
        }
        // Sparse stars twinkle at their own phase; none are drawn over a planet.
        uint h = (uint)(x * 73856093 ^ y * 19349663 ^ (art.Seed + 1) * 83492791) % 1024;
        if (!body && h < 20)
        {
            c = Mix(c, accent, .55 + .45 * Math.Sin(turn + h));
        }
        return c;
    }

    private static (double R, double G, double B) Rgb(uint n) => ((n >> 16) & 255, (n >> 8) & 255, n & 255);

    private static (double R, double G, double B) Mix((double R, double G, double B) a, (double R, double G, double B) b, double k) =>
        (a.R + (b.R - a.R) * k, a.G + (b.G - a.G) * k, a.B + (b.B - a.B) * k);
}
