using System.Buffers.Binary;
using System.Globalization;

namespace StarQuality.Engine;

/// <summary>Reads the primary image of a FITS file.</summary>
public static class FitsReader
{
    private const int Block = 2880, Card = 80;

    /// <summary>
    /// The primary HDU as a float image, row 0 = the file's first row, BZERO and BSCALE applied.
    /// A colour camera's raw frame (BAYERPAT in the header) is binned 2x2 into superpixels, the
    /// sum of the four; its header keeps the file's NAXIS1/NAXIS2. Throws InvalidDataException
    /// for a file that is not FITS or not a 2-D image.
    /// </summary>
    public static FitsImage Read(string path)
    {
        using var stream = File.OpenRead(path);
        var header = ReadHeader(stream, path);
        int bitpix = Int(header, "BITPIX");
        if (Int(header, "NAXIS") != 2 || bitpix is not (8 or 16 or 32 or -32 or -64))
            throw new InvalidDataException($"not a 2-D FITS image (NAXIS {header.GetValueOrDefault("NAXIS")}, BITPIX {bitpix}): {path}");
        int w = Int(header, "NAXIS1"), h = Int(header, "NAXIS2");
        double bzero = Num(header, "BZERO") ?? 0, bscale = Num(header, "BSCALE") ?? 1;
        int size = Math.Abs(bitpix) / 8;
        var raw = new byte[(long)w * h * size];
        stream.ReadExactly(raw);
        var data = new float[(long)w * h];
        for (long i = 0; i < data.Length; i++)
        {
            var b = raw.AsSpan((int)(i * size), size);
            double v = bitpix switch
            {
                8 => b[0],
                16 => BinaryPrimitives.ReadInt16BigEndian(b),
                32 => BinaryPrimitives.ReadInt32BigEndian(b),
                -32 => BinaryPrimitives.ReadSingleBigEndian(b),
                _ => BinaryPrimitives.ReadDoubleBigEndian(b),
            };
            data[i] = (float)(bzero + bscale * v);
        }
        if (header.ContainsKey("BAYERPAT"))
            (data, w, h) = (Bin2(data, w, h), w / 2, h / 2);
        return new FitsImage { Data = data, Width = w, Height = h, Header = header };
    }

    /// <summary>NAXIS1 x NAXIS2 from the header alone; 0 when the file can't be read or isn't FITS.</summary>
    public static long PeekPixelCount(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var header = ReadHeader(stream, path);
            return (long)Int(header, "NAXIS1") * Int(header, "NAXIS2");
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>The analysis grid's downsample against the file: NAXIS1 over the image width
    /// (2 for a binned Bayer frame, 1 otherwise).</summary>
    public static int AnalysisBin(FitsImage img)
        => img.GetDouble("NAXIS1") is > 0 and var n && img.Width > 0 ? Math.Max(1, (int)n / img.Width) : 1;

    // Header cards up to END: KEYWORD = value / comment. Strings lose their quotes and trailing
    // blanks ('' stands for a quote), other values are kept as written.
    private static Dictionary<string, string> ReadHeader(Stream stream, string path)
    {
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var block = new byte[Block];
        for (bool first = true; ; first = false)
        {
            int n = stream.ReadAtLeast(block, Block, throwOnEndOfStream: false);
            if (first && !System.Text.Encoding.ASCII.GetString(block, 0, Math.Min(n, 9)).Equals("SIMPLE  ="))
                throw new InvalidDataException("not a FITS file (no SIMPLE card): " + path);
            if (n < Block)
                throw new InvalidDataException("truncated FITS header: " + path);
            for (int c = 0; c < Block; c += Card)
            {
                string card = System.Text.Encoding.ASCII.GetString(block, c, Card);
                string key = card[..8].TrimEnd();
                if (key == "END") return header;
                if (key.Length == 0 || card[8] != '=' || card[9] != ' ') continue;
                string value = card[10..].TrimStart();
                if (value.StartsWith('\''))
                {
                    var s = new System.Text.StringBuilder();
                    for (int i = 1; i < value.Length; i++)
                    {
                        if (value[i] == '\'' && (i + 1 >= value.Length || value[++i] != '\'')) break;
                        s.Append(value[i]);
                    }
                    value = s.ToString().TrimEnd();
                }
                else if (value.IndexOf('/') is >= 0 and var slash)
                    value = value[..slash].Trim();
                else
                    value = value.Trim();
                header[key] = value;
            }
        }
    }

    private static double? Num(Dictionary<string, string> header, string key)
        => double.TryParse(header.GetValueOrDefault(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static int Int(Dictionary<string, string> header, string key) => (int)(Num(header, key) ?? 0);

    private static float[] Bin2(float[] data, int w, int h)
    {
        int bw = w / 2, bh = h / 2;
        var o = new float[bw * bh];
        for (int y = 0; y < bh; y++)
            for (int x = 0; x < bw; x++)
            {
                int i = 2 * y * w + 2 * x;
                o[y * bw + x] = data[i] + data[i + 1] + data[i + w] + data[i + w + 1];
            }
        return o;
    }
}
