namespace StarQuality.Engine;

/// <summary>
/// Values is row-major, Cols × Rows long, with row 0 at the top. Even is false only when Describe
/// reports a finding.
/// </summary>
public sealed class FwhmMap
{
    public required int Cols { get; init; }
    public required int Rows { get; init; }
    public required double[] Values { get; init; }   // median seeing per cell, NaN where too few stars
    public required double Median { get; init; }
    public double? PixelScale { get; init; }
    public required string Verdict { get; init; }
    public required bool Even { get; init; }
}

public sealed class RegionProfile
{
    public required PreviewImage Image { get; init; }
    public required int Stars { get; init; }
    public required double Ellipticity { get; init; }
    public required double Fwhm { get; init; }
}

public static class FieldMapper
{
    /// <summary>Same star definition the analysis measures on: PsfFwhm and WEllip measured, not clipped.
    /// Saturated stars are left out: their wings run past the box and contaminate.</summary>
    private static IEnumerable<Star> Measured(IReadOnlyList<Star> stars) =>
        stars.Where(s => !s.IsSaturated && !double.IsNaN(s.PsfFwhm) && s.PsfFwhm > 0 && !double.IsNaN(s.WEllip));

    /// <summary>Seeing is an image, not a number: a robust-median FWHM per cell (sensor left-to-right),
    /// plus the correction fit: a plane (tilt) and a dome (field curvature). Reported in median-FWHM units.
    /// Null with fewer than 40 measured stars.</summary>
    public static FwhmMap? Map(IReadOnlyList<Star> stars, int width, int height, double? pixelScale, int cols = 6)
    {
        var ok = Measured(stars).ToList();
        if (ok.Count < 40 || width <= 0 || height <= 0) return null;
        // The row count follows the aspect ratio, with at least 2 rows. For example, 6 columns on
        // 4000 × 3000 give 4.5, which Math.Round takes to even, so 4 rows.
        int rows = Math.Max(2, (int)Math.Round(cols * (double)height / width));
        var values = CellValues(ok, width, height, cols, rows);
        // The unit for tilt and edges is the median over all measured stars, not over the cell
        // medians.
        double median = Stats.Median(ok.Select(s => s.PsfFwhm));
        var fit = Fit(values, cols, rows, median);
        // Split-half check: fit each alternate half of the stars on its own. A pattern that is field shape
        // shows in both halves; one that shows in only one half is not trusted.
        var halves = new[] { 0, 1 }.Select(h => Fit(CellValues(ok.Where((_, i) => i % 2 == h), width, height, cols, rows), cols, rows, median)).ToArray();
        var (even, verdict) = Describe(fit, halves);
        return new FwhmMap { Cols = cols, Rows = rows, Values = values, Median = median, PixelScale = pixelScale, Verdict = verdict, Even = even };
    }

    /// <summary>Median FWHM per cell for the given stars, NaN where a cell has fewer than three.</summary>
    private static double[] CellValues(IEnumerable<Star> stars, int width, int height, int cols, int rows)
    {
        var bins = new List<double>[cols * rows];
        for (int i = 0; i < bins.Length; i++) bins[i] = new List<double>();
        foreach (var s in stars)
        {
            int cx = Math.Clamp((int)(s.X / width * cols), 0, cols - 1);
            // Y is flipped so row 0 holds the largest Y. The clamps put stars on or past the last
            // pixel into the edge cells.
            int ry = Math.Clamp((int)((height - 1 - s.Y) / height * rows), 0, rows - 1); // row 0 = top
            bins[ry * cols + cx].Add(s.PsfFwhm);
        }
        // Fit skips NaN cells, so sparse cells drop out of the fit instead of pulling it.
        return bins.Select(b => b.Count >= 3 ? Stats.Median(b) : double.NaN).ToArray();
    }

    private sealed record Shape(double Tilt, double Edges, double Angle);

    /// Only consistency across halves carries a verdict: mixed motifs and make-believe corrections must not be reported.
    private static (bool even, string verdict) Describe(Shape? shape, Shape?[] halves)
    {
        if (shape is null) return (true, "Too few stars across the field to map.");
        double tilt = shape.Tilt, edges = shape.Edges;
        // Each half needs less than the full set needs to be reported (0.10 and 0.08 against
        // 0.12). Its tilt must also point within 45° of the full fit's direction. A half with no
        // fit fails both checks.
        bool tiltStable = halves.All(h => h is not null && h.Tilt >= 0.10 && AngleDistance(h.Angle, shape.Angle) < 45);
        bool edgesStable = halves.All(h => h is not null && h.Edges >= 0.08);
        var findings = new List<string>();
        if (edges >= 0.12 && edgesStable)
            findings.Add($"the corners' stars are about {edges * 100:0}% larger than the centre's - " +
                         "field curvature, or the corrector's spacing (backfocus) is off");
        if (tilt >= 0.12 && tiltStable)
        {
            string dir = shape.Angle switch
            {
                >= -22.5 and < 22.5 => "right", >= 22.5 and < 67.5 => "top-right", >= 67.5 and < 112.5 => "top",
                >= 112.5 and < 157.5 => "top-left", >= -67.5 and < -22.5 => "bottom-right",
                >= -112.5 and < -67.5 => "bottom", >= -157.5 and < -112.5 => "bottom-left", _ => "left",
            };
            findings.Add($"stars on the {dir} are about {tilt * 100:0}% larger than on the opposite side - " +
                         "sensor tilt, or focus shifting across the field");
        }
        // Variation that the halves don't confirm is still reported as even.
        if (findings.Count == 0)
            return (true, Math.Max(tilt, edges) >= 0.12
                ? "No clear pattern: star sizes vary across the field, but not in one direction - too few stars to tell tilt from chance."
                : $"Even across the field: no side or corner more than {Math.Max(Math.Max(tilt, edges), 0) * 100:0}% softer than the rest.");
        var joined = string.Join("; ", findings);
        // Findings is non-empty here, so the first character exists.
        return (false, char.ToUpperInvariant(joined[0]) + joined[1..] + ".");
    }

    /// <summary>Least squares on (1, x, y, r2) in cell units (x,y in [-1,1], y up). Needs 8+ cells.
    /// Returns the correction shape already expressed in fractions of the median FWHM.</summary>
    private static Shape? Fit(double[] values, int cols, int rows, double median)
    {
        var pts = new List<(double X, double Y, double V)>();
        for (int ry = 0; ry < rows; ry++)
            for (int cx = 0; cx < cols; cx++)
            {
                if (double.IsNaN(values[ry * cols + cx])) continue;
                double x = cols > 1 ? 2.0 * cx / (cols - 1) - 1 : 0, y = rows > 1 ? 1 - 2.0 * ry / (rows - 1) : 0;
                pts.Add((x, y, values[ry * cols + cx]));
            }
        // At least eight cells are required to fit four coefficients. The median is a divisor
        // below, so a median of zero or less also yields no fit.
        if (pts.Count < 8 || median <= 0) return null;
        // normal equations A c = b, c = (k0, kx, ky, kr)
        var A = new double[4, 4]; var b = new double[4];
        foreach (var (x, y, v) in pts)
        {
            var f = new[] { 1.0, x, y, x * x + y * y }; // r2: centre at 0, corners at 2
            for (int i = 0; i < 4; i++)
            {
                b[i] += f[i] * v;
                for (int k = 0; k < 4; k++) A[i, k] += f[i] * f[k];
            }
        }
        var c = Solve(A, b);
        if (c is null) return null;
        // The gradient magnitude is doubled because x and y each run from -1 to 1. For example, kx
        // 0.3, ky 0.4 and a median of 2.5 px give 2 × 0.5 / 2.5 = 0.4, a 40% rise from one side to
        // the other.
        double tilt = 2 * Math.Sqrt(c[1] * c[1] + c[2] * c[2]) / median; // across two half-widths
        // r2 rises from 0 at the centre to 2 at a corner, so the corner excess is 2·kr. For
        // example, kr 0.15 with a median of 3 px gives 0.10. The value is negative when the centre
        // is the softer part.
        double edges = 2 * c[3] / median;
        // Angle is in degrees counter-clockwise from the right edge, with y up: 90 is the top and
        // -90 the bottom. Atan2 keeps it within [-180, 180].
        double angle = Math.Atan2(c[2], c[1]) * 180 / Math.PI;
        return new Shape(tilt, edges, angle);
    }

    private static double[]? Solve(double[,] a, double[] b) // naive Gauss-Jordan, 4x4
    {
        int n = b.Length;
        // Solve works on copies, so the caller's A and b stay as built.
        var M = (double[,])a.Clone();
        var r = (double[])b.Clone();
        for (int i = 0; i < n; i++)
        {
            int piv = i;
            for (int k = i + 1; k < n; k++) if (Math.Abs(M[k, i]) > Math.Abs(M[piv, i])) piv = k;
            // A near-zero pivot, even after the row swap, means the cells don't determine all four
            // coefficients (for example, when every cell lies on one row), so there is no fit.
            if (Math.Abs(M[piv, i]) < 1e-12) return null;
            for (int k = 0; k < n; k++) (M[i, k], M[piv, k]) = (M[piv, k], M[i, k]);
            (r[i], r[piv]) = (r[piv], r[i]);
            for (int k = 0; k < n; k++) if (k != i)
                {
                    double f = M[k, i] / M[i, i];
                    for (int j = 0; j < n; j++) M[k, j] -= f * M[i, j];
                    r[k] -= f * r[i];
                }
        }
        for (int i = 0; i < n; i++) r[i] /= M[i, i];
        return r;
    }

    /// <summary>Minimum angular distance between two directions, in degrees.</summary>
    internal static double AngleDistance(double a, double b) => Math.Abs(((a - b) % 360 + 540) % 360 - 180);

    /// <summary>3x3 stacked PSFs: centre, corners and edges of the field, same way and size, side by side.
    /// Grid-sorted (left-to-right, top row first).</summary>
    public static List<RegionProfile> Regions(FitsImage img, IReadOnlyList<Star> stars, int half = 10, int magnify = 6)
    {
        var ok = Measured(stars).ToList();
        var list = new List<RegionProfile>(9);
        for (int ry = 0; ry < 3; ry++)
            for (int cx = 0; cx < 3; cx++)
            {
                // This uses the same binning as CellValues, on a 3 × 3 grid with row 0 at the top.
                var inRegion = ok.Where(s => Math.Clamp((int)(s.X / img.Width * 3), 0, 2) == cx &&
                    Math.Clamp((int)((img.Height - 1 - s.Y) / img.Height * 3), 0, 2) == ry).ToList();
                // Stars is the count the stack reports, which need not equal the number of stars
                // in the region.
                var (cell, count) = StarProfile.Stack(img, inRegion, half, magnify, 80);
                list.Add(new RegionProfile
                {
                    Image = cell, Stars = count,
                    Ellipticity = inRegion.Count > 0 ? Stats.Median(inRegion.Select(s => s.WEllip)) : double.NaN,
                    Fwhm = inRegion.Count > 0 ? Stats.Median(inRegion.Select(s => s.PsfFwhm)) : double.NaN,
                });
            }
        return list;
    }
}
