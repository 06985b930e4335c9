/*
 * Builds synthetic star frames from a FrameSpec and writes them as minimal FITS files. Render adds
 * Gaussian noise to the sky, then an optional square patch, then elliptical Gaussian stars with an
 * optional round halo, and clamps every pixel to 0–65535. Write builds 80-character header cards,
 * pads the header and the data to 2880-byte blocks, and stores pixels big-endian. With BITPIX 16
 * it writes 16-bit integers offset by BZERO 32768; with any other value it writes 32-bit floats.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace StarQuality.Engine.Tests;

/// <summary>What a synthetic frame holds: sky, noise and Gaussian stars.</summary>
public sealed record FrameSpec
{
    public int Width { get; init; } = 1024;
    public int Height { get; init; } = 1024;
    public int Bitpix { get; init; } = 16;
    public double Sky { get; init; } = 1000;
    public double Noise { get; init; } = 10;
    public int Stars { get; init; } = 300;
    public double Fwhm { get; init; } = 3.5;
    public double FwhmSlope { get; init; }          // FWHM grows by this fraction from left edge to right
    public double Elongation { get; init; } = 1;    // major over minor axis
    public double Angle { get; init; }              // degrees, from +x towards +y (rows)
    public double FluxScale { get; init; } = 1;
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    public double HaloFraction { get; init; }       // a wide Gaussian of this share of the peak
    /// <summary>
    /// Gives the patch's top-left corner, side length and added level. Render does not clip the
    /// patch, so X+Size must stay within Width and Y+Size within Height.
    /// </summary>
    public (int X, int Y, int Size, double Level)? Patch { get; init; }
    public int Seed { get; init; } = 1;             // star field
    public int NoiseSeed { get; init; } = 1;
    /// <summary>
    /// Extra cards are written after the structural ones, in dictionary order.
    /// </summary>
    public Dictionary<string, object> Cards { get; init; } = new();
}

/// <summary>Writes synthetic FITS frames for the tests.</summary>
public static class TestFrames
{
    public static float[] Render(FrameSpec s)
    {
        var d = new float[s.Width * s.Height];
        var noise = new Random(s.NoiseSeed);
        for (int i = 0; i < d.Length; i++)
        {
            // Box–Muller transform: 1 − NextDouble lies in (0, 1], so the log never sees zero.
            double g = Math.Sqrt(-2 * Math.Log(1 - noise.NextDouble())) * Math.Cos(2 * Math.PI * noise.NextDouble());
            d[i] = (float)(s.Sky + s.Noise * g);
        }
        if (s.Patch is var (px, py, size, level))
            for (int y = py; y < py + size; y++)
                for (int x = px; x < px + size; x++) d[y * s.Width + x] += (float)level;
        var rng = new Random(s.Seed);
        double ca = Math.Cos(s.Angle * Math.PI / 180), sa = Math.Sin(s.Angle * Math.PI / 180);
        for (int k = 0; k < s.Stars; k++)
        {
            // Star centres stay at least 20 px inside the edges before the offset is applied.
            // Stars pushed past an edge by the offset are cut by the loop bounds.
            double x0 = 20 + rng.NextDouble() * (s.Width - 40) + s.OffsetX, y0 = 20 + rng.NextDouble() * (s.Height - 40) + s.OffsetY;
            // Peaks are spread log-uniformly over three decades: 100 to 100000 times FluxScale.
            double peak = s.FluxScale * 100 * Math.Pow(10, 3 * rng.NextDouble());
            // sigma = FWHM / 2.3548, so 3.5 gives about 1.49. FwhmSlope widens stars with x, so a
            // slope of 0.5 makes stars at the right edge 1.5× wider.
            double sigma = s.Fwhm * (1 + s.FwhmSlope * x0 / s.Width) / 2.3548, major = sigma * s.Elongation;
            double haloSigma = 4 * sigma;
            // Draws out to 5 sigma of the widest part, so 3.5 FWHM with Elongation 1 and no halo
            // gives a radius of ceil(7.43) = 8.
            int r = (int)Math.Ceiling(5 * (s.HaloFraction > 0 ? haloSigma : major));
            for (int y = Math.Max(0, (int)y0 - r); y <= Math.Min(s.Height - 1, (int)y0 + r); y++)
                for (int x = Math.Max(0, (int)x0 - r); x <= Math.Min(s.Width - 1, (int)x0 + r); x++)
                {
                    // Rotates the pixel offset into the star's own axes, with u along the major
                    // axis at Angle.
                    double dx = x - x0, dy = y - y0, u = dx * ca + dy * sa, v = dy * ca - dx * sa;
                    d[y * s.Width + x] += (float)(peak * (Math.Exp(-(u * u / (major * major) + v * v / (sigma * sigma)) / 2)
                        + s.HaloFraction * Math.Exp(-(dx * dx + dy * dy) / (2 * haloSigma * haloSigma))));
                }
        }
        // Clamping keeps values within what the 16-bit BZERO encoding can store.
        for (int i = 0; i < d.Length; i++) d[i] = Math.Clamp(d[i], 0, 65535);
        return d;
    }

    /// <summary>Writes the frame to a new temporary file (or to <paramref name="path"/>) and returns its path.</summary>
    public static string Write(FrameSpec s, string? path = null)
    {
        path ??= Path.Combine(Directory.CreateTempSubdirectory("sq").FullName, "frame.fits");
        var cards = new List<(string, object)> { ("SIMPLE", true), ("BITPIX", s.Bitpix), ("NAXIS", 2), ("NAXIS1", s.Width), ("NAXIS2", s.Height) };
        // BZERO 32768 lets values from 0 to 65535 be stored as signed 16-bit integers.
        if (s.Bitpix == 16) cards.Add(("BZERO", 32768));
        cards.AddRange(s.Cards.Select(kv => (kv.Key, kv.Value)));
        var header = new StringBuilder();
        foreach (var (key, value) in cards)
            header.Append($"{key,-8}= {Format(value),20}".PadRight(80));
        header.Append("END".PadRight(80));
        var bytes = new List<byte>(Pad(Encoding.ASCII.GetBytes(header.ToString()), (byte)' '));
        var data = new byte[s.Width * s.Height * Math.Abs(s.Bitpix) / 8];
        var pixels = Render(s);
        for (int i = 0; i < pixels.Length; i++)
            if (s.Bitpix == 16) BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(2 * i), (short)(Math.Round(pixels[i]) - 32768));
            else BinaryPrimitives.WriteSingleBigEndian(data.AsSpan(4 * i), pixels[i]);
        bytes.AddRange(Pad(data, 0));
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }

    /// <summary>
    /// Uses the invariant culture so numbers always use a decimal point. Strings are quoted and
    /// padded to at least 8 characters inside the quotes.
    /// </summary>
    private static string Format(object v) => v switch
    {
        bool b => b ? "T" : "F",
        string str => $"'{str,-8}'",
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)!,
    };

    private static byte[] Pad(byte[] b, byte fill)
    {
        // Rounds the length up to a whole number of 2880-byte blocks: 2881 becomes 5760, and 0
        // stays 0.
        var o = new byte[(b.Length + 2879) / 2880 * 2880];
        Array.Fill(o, fill);
        b.CopyTo(o, 0);
        return o;
    }
}
