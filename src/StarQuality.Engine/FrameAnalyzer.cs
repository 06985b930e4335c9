using System.Globalization;

namespace StarQuality.Engine;

/// <summary>Per-frame measurement pipeline.</summary>
public static class FrameAnalyzer
{
    public const int AnalysisVersion = 1;

    /// <summary>
    /// Applied to minor-axis widths in px², so 2.0 here allows about 1.41 times the median linear
    /// width.
    /// </summary>
    public const double MaxMinorAxisRatio = 2.0;

    /// <summary>
    /// Analysis worker count from available memory, so large frames can't exhaust RAM: half of
    /// the available memory is split at ten bytes per pixel of the sample frame, capped at the
    /// processor count less the reserved cores.
    /// </summary>
    public static int PlanWorkers(string sampleFrame, int reserveCores = 1)
    {
        int maxWorkers = Math.Max(1, Environment.ProcessorCount - reserveCores);
        long pixelCount = FitsReader.PeekPixelCount(sampleFrame);
        // An unreadable or empty sample frame gives no pixel count, so only the core cap applies.
        if (pixelCount <= 0)
            return maxWorkers;
        long budget = (long)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes * 0.5);
        if (budget <= 0)
            return maxWorkers;
        // Example: 24 Mpx at 10 bytes is 240 MB per worker, so a 4 GB budget allows 16 workers
        // before the core cap.
        long bytesPerWorker = pixelCount * 10;
        return (int)Math.Clamp(budget / bytesPerWorker, 1, maxWorkers);
    }

    /// <summary>
    /// Gaussian-weighted second moments for the brightest unsaturated stars, with the weight
    /// width taken from the detection FWHM. Sets each measured star's adaptive PSF FWHM; stars
    /// whose weighted width exceeds twice the median are dropped, the rest get their weighted
    /// ellipticity and angle written back. Returns the (e1, e2) pairs of the kept stars.
    /// </summary>
    public static List<(double E1, double E2)> MeasureWeightedShapes(FitsImage img, List<Star> stars, double fwhm, int maxStars = 300)
    {
        const double clip = 4.0;

        // The weight sigma is 1.5 times the star's Gaussian sigma (FWHM / 2.355), floored at 1.2
        // px. Example: FWHM 3 px gives sigma 1.91, r = ceil(7.64) = 8 and a 17×17 cutout.
        double sigmaG = Math.Max(1.2, 1.5 * fwhm / 2.355);
        int r = (int)Math.Ceiling(clip * sigmaG);
        int size = 2 * r + 1;

        var measured = new List<(Star S, double E1, double E2, double Width)>();
        foreach (var s in stars.Where(st => !st.IsSaturated).OrderByDescending(st => st.Flux).Take(maxStars))
        {
            int cx = (int)Math.Round(s.X), cy = (int)Math.Round(s.Y);
            // Stars whose cutout would cross the frame edge are skipped, which keeps the copy
            // below in bounds.
            if (cx - r < 0 || cy - r < 0 || cx + r >= img.Width || cy + r >= img.Height) continue;

            var cut = new double[size * size];
            for (int i = 0; i < size; i++)
                for (int j = 0; j < size; j++)
                    cut[i * size + j] = img.Data[(long)(cy - r + i) * img.Width + (cx - r + j)];

            // Local background from the cutout's border pixels.
            var border = new double[4 * (size - 1)];
            // The border is the top and bottom rows in full plus the side columns without corners:
            // 2·size + 2·(size − 2) = 4·(size − 1) pixels, which is 64 for a 17-pixel cutout.
            int nb = 0;
            for (int i = 0; i < size; i++)
            {
                border[nb++] = cut[i];
                border[nb++] = cut[(size - 1) * size + i];
            }
            for (int i = 1; i < size - 1; i++)
            {
                border[nb++] = cut[i * size];
                border[nb++] = cut[i * size + size - 1];
            }
            double bkg = Stats.Median(border.AsSpan(0, nb));

            // Circular Gaussian weighting around the star's sub-pixel position.
            double xOff = s.X - cx, yOff = s.Y - cy;
            double xx = 0, xy = 0, yy = 0, wSum = 0;
            for (int i = 0; i < size; i++)
            {
                double y = i - r - yOff;
                for (int j = 0; j < size; j++)
                {
                    double x = j - r - xOff;
                    double wt = Math.Exp(-(x * x + y * y) / (2 * sigmaG * sigmaG)) * (cut[i * size + j] - bkg);
                    wSum += wt; xx += wt * x * x; xy += wt * x * y; yy += wt * y * y;
                }
            }
            // Background-subtracted weights can sum to zero or below in a noise-dominated cutout,
            // and dividing by that would flip or blow up the moments.
            if (wSum <= 0) continue;
            xx /= wSum; yy /= wSum; xy /= wSum;

            double m1 = xx + yy, m2 = xx - yy, m3 = 2 * xy;
            if (m1 <= 0) continue;
            double e1 = m2 / m1, e2 = m3 / m1;
            double ellipticity = Math.Sqrt(e1 * e1 + e2 * e2);
            // m1/2·(1 ± e) are the eigenvalues of the moment matrix. Example: xx = 4, yy = 2, xy =
            // 0 gives e = 1/3 and width 3·(2/3) = 2, which is yy.
            double width = 0.5 * m1 * (1.0 - ellipticity); // minor-axis weighted width, px²
            // This is set before the width cut, so stars dropped below still keep their adaptive
            // FWHM.
            s.PsfFwhm = AdaptiveFwhm(cut, size, r, xOff, yOff, bkg, 0.5 * m1, sigmaG);
            measured.Add((s, e1, e2, width));
        }

        if (measured.Count == 0)
            return new List<(double, double)>();
        double wMed = Stats.Median(measured.Select(m => m.Width));
        double maxW = MaxMinorAxisRatio * wMed;
        var results = new List<(double E1, double E2)>(measured.Count);
        foreach (var (s, e1, e2, width) in measured)
        {
            // With a non-positive median no star is dropped.
            if (wMed > 0 && width > maxW) continue;
            s.WEllip = Math.Sqrt(e1 * e1 + e2 * e2);
            // The components turn at twice the position angle, hence the half. The double modulo
            // maps negative angles into [0, 180), for example −45° to 135°.
            s.WAngle = ((0.5 * Math.Atan2(e2, e1) * 180.0 / Math.PI) % 180.0 + 180.0) % 180.0;
            results.Add((e1, e2));
        }
        return results;
    }

    // Adaptive second-moment FWHM: starting from a circular Gaussian weight of width wStart,
    // the weight's variance is re-derived from the measured moment until it converges (at most
    // six rounds). Runaway moments (m2 reaching 0.9 of the weight variance), empty weights or
    // no convergence inside the bound return NaN.
    private static double AdaptiveFwhm(double[] cutout, int size, int r, double xOff, double yOff, double bkg, double m2Start, double wStart)
    {
        // w2 and m2 are per-axis variances in px². For a Gaussian star of variance s² under a
        // Gaussian weight of variance w², the weighted moment is s²·w²/(s² + w²), and the update
        // below inverts that.
        double w2 = wStart * wStart;
        double m2 = m2Start;
        for (int iter = 0; iter < 6; iter++)
        {
            // The inversion needs m2 below w2, and the 0.9 cap keeps its denominator away from
            // zero.
            if (m2 <= 0 || m2 >= 0.9 * w2) return double.NaN;
            double wNew = m2 * w2 / (w2 - m2);
            double ratio = wNew / w2;
            // It has converged when the recovered variance equals the weight variance within 0.1%,
            // that is, when the weight matches the star; 2.35482 turns sigma into FWHM. Example:
            // w2 = 4 and m2 = 1.6 give wNew = 2.67, so another round runs.
            if (Math.Abs(ratio - 1.0) < 1e-3) return 2.3548200 * Math.Sqrt(wNew);
            w2 = wNew;

            double wSum = 0, m2Sum = 0;
            for (int i = 0; i < size; i++)
            {
                double y = i - r - yOff;
                for (int j = 0; j < size; j++)
                {
                    double x = j - r - xOff;
                    double rr = x * x + y * y;
                    double wt = Math.Exp(-rr / (2.0 * w2)) * (cutout[i * size + j] - bkg);
                    wSum += wt;
                    m2Sum += wt * rr;
                }
            }
            if (wSum <= 0) return double.NaN;
            // rr sums both axes, so halving gives the per-axis variance that matches m2Start =
            // m1/2.
            m2 = m2Sum / wSum / 2.0;
        }
        // The same bound and convergence test apply to the last moment after the iteration cap.
        if (m2 <= 0 || m2 >= 0.9 * w2) return double.NaN;
        double wLast = m2 * w2 / (w2 - m2);
        return Math.Abs(wLast / w2 - 1.0) < 1e-3 ? 2.3548200 * Math.Sqrt(wLast) : double.NaN;
    }

    /// <summary>
    /// The file name is checked first, then up to three parent folders, and the first class word
    /// found wins.
    /// </summary>
    public static string? ImageTypeFromPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var dirs = new List<string> { Path.GetFileNameWithoutExtension(path) };
        var cur = Path.GetDirectoryName(path);
        for (int i = 0; i < 3 && !string.IsNullOrEmpty(cur); i++)
        {
            dirs.Add(Path.GetFileName(cur));
            cur = Path.GetDirectoryName(cur);
        }
        foreach (var d in dirs)
        {
            // RemoveEmptyEntries keeps every word non-empty, which IsCaptureParameter relies on
            // when it reads word[0].
            var words = d.ToLowerInvariant().Split(new[] { '_', '-', ' ', '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // The file name counts only as a class word followed by capture metadata
            // (e.g. "dark_30s_-0001"); a folder counts only when its name is a single word.
            IEnumerable<string> tags;
            if (!ReferenceEquals(d, dirs[0]))
                tags = words.Length == 1 ? words : Array.Empty<string>();
            else if (words.Length >= 2 && IsCaptureParameter(words[1]))
                tags = words[..1];
            else
                tags = Array.Empty<string>();
            foreach (var w in tags)
                switch (w)
                {
                    case "bias" or "biases" or "offset" or "offsets": return "BIAS";
                    case "dark" or "darks": return "DARK";
                    case "flat" or "flats": return "FLAT";
                    case "darkflat" or "flatdark" or "darkflats" or "flatdarks": return "DARKFLAT";
                }
        }
        return null;
    }

    // The word after a class word must be a capture keyword (exp, gain, bin, stack, master)
    // or start with a digit (30s, 0001).
    private static bool IsCaptureParameter(string word)
        => word is "exp" or "exposure" or "gain" or "bin" or "stack" or "master"
        || char.IsDigit(word[0]);

    private static void ReadHeaderInfo(FitsImage img, FrameResult r)
    {
        r.Instrument = img.Get("INSTRUME") ?? "";
        r.Object = img.Get("OBJECT") ?? "";
        r.Filter = img.Get("FILTER") ?? "";
        r.ExpTime = img.Get("EXPTIME", "EXPOSURE") ?? "";
        r.DateObs = img.Get("DATE-OBS", "DATE-LOC") ?? "";
        r.PierSide = img.Get("PIERSIDE") ?? "";
        r.ImageType = img.Get("IMAGETYP", "FRAMETYP") ?? "";
        // The path is consulted only when neither IMAGETYP nor FRAMETYP gives a value.
        if (r.ImageType.Length == 0) r.ImageType = ImageTypeFromPath(r.Path) ?? "";
        (r.Altitude, r.Airmass) = Altitude(img);
        r.PixelScale = PixelScale(img);
        r.AnalysisBin = FitsReader.AnalysisBin(img);
    }

    /// <summary>Plate scale in arcsec/pixel from focal length and pixel size, at the
    /// analysis grid; null when either header value is missing.</summary>
    private static double? PixelScale(FitsImage img)
    {
        double? focal = img.GetDouble("FOCALLEN"), pix = img.GetDouble("XPIXSZ") ?? img.GetDouble("PIXSIZE1");
        // The pattern rejects null, zero and negative values alike.
        if (focal is not > 0 || pix is not > 0) return null;
        // Missing or non-positive binning counts as 1.
        double binning = img.GetDouble("XBINNING") is > 0 ? img.GetDouble("XBINNING")!.Value : 1.0;
        // 206.265 turns µm over mm into arcsec. Example: 3.76 µm, bin 1, 500 mm focal length and
        // analysis bin 1 give 1.5511 arcsec/px.
        return Math.Round(206.265 * pix.Value * binning / focal.Value * FitsReader.AnalysisBin(img), 4);
    }

    private static (double? Alt, double? Am) Altitude(FitsImage img)
    {
        double? alt = img.GetDouble("CENTALT", "OBJCTALT", "ALTITUDE", "ALT-OBJ");
        double? am = img.GetDouble("AIRMASS");
        if (alt is null &&
            img.GetDouble("RA") is { } ra && img.GetDouble("DEC") is { } dec &&
            img.GetDouble("SITELAT") is { } lat &&
            img.GetDouble("SITELONG") is { } lon &&
            DateTime.TryParse(img.Get("DATE-OBS"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt))
        {
            // GMST in degrees from the days since J2000.
            double j2000 = dt.ToOADate() + 2415018.5 - 2451545.0;
            const double Deg = Math.PI / 180.0;
            // Before J2000 the remainder can be negative, which is harmless because only cos(h) is
            // used.
            double gmst = (280.46061837 + 360.98564736629 * j2000) % 360.0;
            // The hour angle is local sidereal time minus RA, taking longitude as positive east.
            double h = ((gmst + lon) % 360.0 - ra) * Deg;
            double d = dec * Deg, phi = lat * Deg;
            double sinAlt = Math.Sin(d) * Math.Sin(phi) + Math.Cos(d) * Math.Cos(phi) * Math.Cos(h);
            // The clamp keeps rounding error from pushing Asin outside its domain, where it would
            // return NaN.
            alt = Math.Round(Math.Asin(Math.Clamp(sinAlt, -1.0, 1.0)) * 180.0 / Math.PI, 1);
        }
        // Example: an altitude of 30° gives an airmass of 2.000.
        if (am is null && alt is > 3.0) // plane-parallel airmass, only above 3°
            am = Math.Round(1.0 / Math.Sin(alt.Value * Math.PI / 180.0), 3);
        // Header altitudes are rounded to 0.1° just like computed ones.
        return (alt is null ? null : Math.Round(alt.Value, 1), am);
    }

    /// <summary>
    /// Describe a frame without measuring it: file size, header, dimensions,
    /// bit depth and the header-derived observing info.
    /// </summary>
    public static FrameResult Describe(FitsImage img, string path)
    {
        var r = new FrameResult { Path = path };
        // A missing file leaves FileSize unset, since FileNotFoundException derives from
        // IOException; other exception types propagate.
        try { r.FileSize = new FileInfo(path).Length; } catch (IOException) { }
        r.Header = img.Header;
        r.Width = img.Width;
        r.Height = img.Height;
        // BitDepth is null when BITPIX is missing or not an integer.
        r.BitDepth = int.TryParse(img.Get("BITPIX"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ? b : null;
        ReadHeaderInfo(img, r);
        return r;
    }

    /// <summary>Full measurement pass; <paramref name="cnn"/> scores the frame when supplied.</summary>
    public static FrameResult Analyze(string path, CnnScorer? cnn = null)
        => Analyze(FitsReader.Read(path), path, cnn);

    public static FrameResult Analyze(FitsImage img, string path, CnnScorer? cnn = null)
    {
        var r = Describe(img, path);
        r.Measured = true;

        // peak starts at 0, so a frame with no positive pixel gives a peak of 0.
        double peak = 0;
        foreach (float v in img.Data) if (v > peak) peak = v;

        // Tile background map, then detection with a saturation level taken from the
        // frame's peak.
        var bg = StarDetector.ComputeTileBackground(img, 256);
        var stars = StarDetector.Detect(img, bg, StarDetector.SaturationLevel(img, peak), 5.0, 5, 5000, 0.4);
        r.BackgroundMap = Grid.FromArray(bg.Median, bg.Rows, bg.Cols);
        r.BackgroundNoise = Stats.Median(bg.Std.Select(v => (double)v));
        r.Stars = stars;
        r.NStars = stars.Count;
        r.UnsaturatedStars = stars.Count(s => !s.IsSaturated);
        r.SkyLevel = Math.Round(Stats.Median(bg.Median.Select(v => (double)v)), 1);
        r.HaloSpread = Halo.Spread(img, r.SkyLevel, r.BackgroundNoise, r.PixelScale);

        // A starless frame still carries sky, noise and halo values but no FWHM, HFR or shape
        // fields.
        if (stars.Count == 0)
            return r;

        double fwhm = Stats.Median(stars.Select(s => s.Fwhm));
        r.MedianFwhm = Math.Round(fwhm, 2);

        // HFR gets the unrounded sky median rather than the rounded SkyLevel.
        double bgMedian = Stats.Median(bg.Median.Select(v => (double)v));
        var (medHfr, hfrSd, nHfr) = Hfr.Measure(img, stars, bgMedian, fwhm);
        r.MedianHfr = Math.Round(medHfr, 2);
        r.HfrStDev = Math.Round(hfrSd, 2);
        r.HfrStars = nHfr;

        cnn?.ScoreFrame(img, r);

        // Weighted-moment pass (see MeasureWeightedShapes); also sets each star's
        // adaptive PSF FWHM.
        var weighted = MeasureWeightedShapes(img, stars, fwhm);
        r.NShapeStars = weighted.Count;

        // Frame PSF FWHM: median adaptive FWHM of the stars kept by the shape pass,
        // from at least five stars.
        var psfWidths = stars.Where(s => !double.IsNaN(s.WEllip) && !double.IsNaN(s.PsfFwhm)).Select(s => s.PsfFwhm).ToList();
        // Fewer than five such stars leaves PsfFwhm null.
        r.PsfFwhm = psfWidths.Count >= 5 ? Math.Round(Stats.Median(psfWidths), 2) : null;
        if (weighted.Count > 0)
        {
            // Averaging the (e1, e2) vectors cancels randomly oriented shapes and keeps a shared
            // direction such as trailing: (0.2, 0) and (−0.2, 0) average to 0.
            double ce1 = weighted.Average(s => s.E1), ce2 = weighted.Average(s => s.E2);
            r.CoherentEllip = Math.Round(Math.Sqrt(ce1 * ce1 + ce2 * ce2), 3);
            r.TrailAngle = Math.Round(((0.5 * Math.Atan2(ce2, ce1) * 180.0 / Math.PI) % 180.0 + 180.0) % 180.0, 1);
            // The median of the magnitudes doesn't cancel, so it measures shape regardless of
            // direction.
            r.WEllipMedian = Math.Round(Stats.Median(weighted.Select(s => Math.Sqrt(s.E1 * s.E1 + s.E2 * s.E2))), 3);
        }

        return r;
    }
}
