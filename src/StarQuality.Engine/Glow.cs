namespace StarQuality.Engine;

public static class Glow
{
    /// <summary>Stars per frame used for image matching (brightest, unsaturated).</summary>
    private const int MatchStars = 300;

    /// <summary>Vote-histogram bin width in pixels.</summary>
    private const double VoteBin = 4.0;

    /// <summary>
    /// Bulk image offset (dy, dx) of <paramref name="frame"/> relative to
    /// <paramref name="reference"/> by star-pair voting: every pair of the
    /// brightest stars of both frames votes for its offset, binned at
    /// <see cref="VoteBin"/> pixels. The winning bin needs at least 10 votes and
    /// three times the votes of any bin more than one bin away from it; the
    /// result is the mean offset of the pairs within one bin width of the
    /// winning bin. Null when either frame has fewer than 10 stars or the vote
    /// is ambiguous.
    /// </summary>
    public static (double Dy, double Dx)? Offset(IReadOnlyList<Star> frame, IReadOnlyList<Star> reference)
    {
        // Each side keeps at most 300 unsaturated stars, so voting covers up to 90,000 pairs.
        var fr = Brightest(frame);
        var rf = Brightest(reference);
        if (fr.Count < 10 || rf.Count < 10)
            return null;

        var votes = new Dictionary<(int Dy, int Dx), int>();
        foreach (var f in fr)
            foreach (var r in rf)
            {
                var key = ((int)Math.Round((f.Y - r.Y) / VoteBin), (int)Math.Round((f.X - r.X) / VoteBin));
                votes[key] = votes.GetValueOrDefault(key) + 1;
            }

        var (best, bestCount) = votes.MaxBy(kv => kv.Value);
        // The eight bins around the winner are excluded because an offset near a bin edge splits
        // its votes among neighbours.
        int second = votes.Where(kv => Math.Abs(kv.Key.Dy - best.Dy) > 1 ||
                                       Math.Abs(kv.Key.Dx - best.Dx) > 1)
                          .Select(kv => kv.Value)
                          .DefaultIfEmpty(0)
                          .Max();
        // Example: 40 votes against a runner-up of 14 is rejected, since 40 < 42.
        if (bestCount < 10 || bestCount < 3 * second)
            return null;

        double sumDy = 0, sumDx = 0;
        int n = 0;
        foreach (var f in fr)
            foreach (var r in rf)
            {
                double dy = f.Y - r.Y, dx = f.X - r.X;
                // The window reaches one bin width either side of the bin centre, so it covers the
                // whole winning bin and half of each neighbouring bin.
                if (Math.Abs(dy - best.Dy * VoteBin) <= VoteBin && Math.Abs(dx - best.Dx * VoteBin) <= VoteBin)
                {
                    sumDy += dy;
                    sumDx += dx;
                    n++;
                }
            }

        return n > 0 ? (sumDy / n, sumDx / n) : null;
    }

    private static List<Star> Brightest(IReadOnlyList<Star> stars)
        => stars.Where(s => !s.IsSaturated).OrderByDescending(s => s.Flux).Take(MatchStars).ToList();

    /// <summary>
    /// Group-level cloud signal: the 95th-percentile residual of each frame's background grid against the
    /// group's per-cell median grid (<see cref="GridOps.FitResidual"/>), in that frame's noise units (the
    /// group's median noise when the frame has none). Writes <see cref="FrameResult.CloudGlow"/> for every
    /// frame with a background map; null when the noise is unknown or fewer than 20 residuals remain.
    /// Returns false when no frame has a background map or the grids differ in size.
    /// </summary>
    public static bool Compute(List<FrameResult> group)
    {
        var scored = group.Where(f => f.BackgroundMap != null).ToList();
        if (scored.Count == 0)
            return false;

        // The first scored frame's grid sets the size that every other grid must match.
        var first = scored[0].BackgroundMap!;
        // Grids of different sizes can't be compared.
        if (scored.Any(f => f.BackgroundMap!.Rows != first.Rows || f.BackgroundMap!.Cols != first.Cols))
            return false;

        int rows = first.Rows, cols = first.Cols;

        // Common value: per-cell median across the group.
        double[] common = GridOps.Median(scored.Select(f => f.BackgroundMap!).ToList()).Values
            .Select(v => (double)v).ToArray();
        // Frames with zero noise still count toward this median.
        var medianNoise = Stats.Median(scored.Select(f => f.BackgroundNoise).ToList());

        foreach (var f in scored)
        {
            double noise = f.BackgroundNoise > 0 ? f.BackgroundNoise : medianNoise;
            var diff = GridOps.FitResidual(f.BackgroundMap!.Values.Select(v => (double)v).ToArray(), common, rows, cols)
                .Where(v => !double.IsNaN(v))
                .ToList();
            // Negative percentiles clip to 0, so a frame darker than the group scores 0. Example:
            // a 95th-percentile residual of 6 at noise 2 gives 3.0.
            f.CloudGlow = noise > 0 && diff.Count >= 20
                ? Math.Round(Math.Max(GridOps.Percentile(diff, 95.0), 0.0) / noise, 3)
                : null;
        }

        return true;
    }
}
