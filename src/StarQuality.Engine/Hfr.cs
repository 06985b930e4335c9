namespace StarQuality.Engine;

/// <summary>Half-flux radius of a frame's stars.</summary>
public static class Hfr
{
    /// <summary>
    /// Each unsaturated star's half-flux radius: the radius within which half of its
    /// background-subtracted flux lies, inside an aperture of twice the frame's FWHM around its
    /// centroid. Stars whose aperture leaves the frame, or whose flux is not positive, are skipped.
    /// Returns the median, the standard deviation and the number of stars measured.
    /// </summary>
    public static (double Median, double StdDev, int Count) Measure(FitsImage img, List<Star> stars, double background, double fwhm)
    {
        double aperture = Math.Max(3, 2 * fwhm);
        int r = (int)Math.Ceiling(aperture);
        var hfrs = new List<double>();
        var ring = new List<(double R, double V)>();
        foreach (var s in stars.Where(s => !s.IsSaturated))
        {
            int cx = (int)Math.Round(s.X), cy = (int)Math.Round(s.Y);
            if (cx - r < 0 || cy - r < 0 || cx + r >= img.Width || cy + r >= img.Height) continue;
            ring.Clear();
            double total = 0;
            for (int y = cy - r; y <= cy + r; y++)
                for (int x = cx - r; x <= cx + r; x++)
                {
                    double d = Math.Sqrt((x - s.X) * (x - s.X) + (y - s.Y) * (y - s.Y));
                    if (d > aperture) continue;
                    double v = img[y, x] - background;
                    ring.Add((d, v));
                    total += v;
                }
            if (total <= 0) continue;
            // Walk outwards until half the flux is in; interpolate between the two radii.
            ring.Sort((a, b) => a.R.CompareTo(b.R));
            double sum = 0, lastR = 0;
            foreach (var (d, v) in ring)
            {
                if (sum + v >= total / 2)
                {
                    hfrs.Add(v > 0 ? lastR + (d - lastR) * (total / 2 - sum) / v : d);
                    break;
                }
                sum += v;
                lastR = d;
            }
        }
        if (hfrs.Count == 0) return (0, 0, 0);
        double mean = hfrs.Average();
        double sd = hfrs.Count > 1 ? Math.Sqrt(hfrs.Sum(h => (h - mean) * (h - mean)) / (hfrs.Count - 1)) : 0;
        return (Stats.Median(hfrs), sd, hfrs.Count);
    }
}
