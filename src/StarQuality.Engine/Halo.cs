namespace StarQuality.Engine;

/// <summary>How far the light of a frame's bright stars reaches: thin cloud or dew scatters it into a halo.</summary>
public static class Halo
{
    private const int Stars = 20;          // the brightest unsaturated stars measured
    private const int MaxRadius = 40;      // px: the profile is followed this far
    private const double Level = 0.05;     // fraction of the peak where the spread is read
    private const double MinPeak = 50;     // a star's peak, in noise units, for its 5% level to stand out

    /// <summary>
    /// The median, over the brightest unsaturated stars of the frame (local maxima at least 50 noise
    /// above the sky, one per 40 px), of the radius where the sky-subtracted radial profile falls to
    /// 5% of its peak. In arcseconds when <paramref name="pixelScale"/> is given, else pixels; null
    /// when the noise is not positive or no star stands well above it.
    /// </summary>
    public static double? Spread(FitsImage img, double skyLevel, double noise, double? pixelScale)
    {
        if (noise <= 0) return null;
        int w = img.Width, h = img.Height;
        double peak = img.Data.Max(), saturation = StarDetector.SaturationLevel(img, peak);
        var candidates = new List<(int X, int Y, double V)>();
        for (int y = MaxRadius; y < h - MaxRadius; y++)
            for (int x = MaxRadius; x < w - MaxRadius; x++)
            {
                double v = img[y, x];
                if (v - skyLevel < MinPeak * noise || v >= saturation) continue;
                if (v >= img[y - 1, x - 1] && v >= img[y - 1, x] && v >= img[y - 1, x + 1] && v >= img[y, x - 1]
                    && v > img[y, x + 1] && v > img[y + 1, x - 1] && v > img[y + 1, x] && v > img[y + 1, x + 1])
                    candidates.Add((x, y, v));
            }
        var chosen = new List<(int X, int Y, double V)>();
        foreach (var c in candidates.OrderByDescending(c => c.V))
        {
            if (chosen.Count == Stars) break;
            if (chosen.All(o => Math.Abs(o.X - c.X) > MaxRadius || Math.Abs(o.Y - c.Y) > MaxRadius))
                chosen.Add(c);
        }
        if (chosen.Count == 0) return null;
        double spread = Stats.Median(chosen.Select(c => Reach(img, c.X, c.Y, skyLevel)));
        return Math.Round(pixelScale is > 0 ? spread * pixelScale.Value : spread, 2);
    }

    // Radius where the mean of 1 px rings around (x, y) first falls below Level of the centre,
    // interpolated between rings; MaxRadius when it never does.
    private static double Reach(FitsImage img, int x, int y, double sky)
    {
        var sum = new double[MaxRadius + 1];
        var count = new int[MaxRadius + 1];
        for (int dy = -MaxRadius; dy <= MaxRadius; dy++)
            for (int dx = -MaxRadius; dx <= MaxRadius; dx++)
            {
                int ring = (int)Math.Round(Math.Sqrt(dx * dx + dy * dy));
                if (ring > MaxRadius) continue;
                sum[ring] += img[y + dy, x + dx] - sky;
                count[ring]++;
            }
        double level = Level * sum[0];
        for (int k = 1; k <= MaxRadius; k++)
        {
            double a = sum[k - 1] / count[k - 1], b = sum[k] / count[k];
            if (b < level) return k - 1 + (a - level) / (a - b);
        }
        return MaxRadius;
    }
}
