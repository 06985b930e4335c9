namespace StarQuality.Engine;

public static class SessionRules
{
    /// A frame less than 50% as bright as the others over the same stars can't be read at all.
    public const double UnusableTransparencyLoss = 0.5;

    /// The most seeing at the zenith, in arcseconds, that the altitude correction credits to the atmosphere.
    public const double MaxZenithSeeing = 5.0;

    // Record a reason: issue classes selected in RejectFor make it a rejection, the rest are
    // recorded as warnings. Unusable marks a frame that can't be read at all.
    private static void Report(FrameResult r, RuleSettings settings, IssueClass kind, string reason,
        bool unusable = false)
    {
        if ((settings.RejectFor & kind) != IssueClass.None)
        {
            // RejectedFor keeps the first rejecting class; later rejections only add reasons.
            if (r.Reasons.Count == 0) r.RejectedFor = kind;
            r.Reasons.Add(reason);
            if (unusable) r.Unusable = true;
        }
        else
            r.Warnings.Add(reason + " - not checked");
    }

    /// <summary>The single-frame verdict, recomputed from measurements and the current settings - used on its own for preview calibration frames.</summary>
    public static void ApplyFrameVerdict(FrameResult r, RuleSettings settings)
    {
        // Everything is recomputed from scratch, so rerunning with changed settings leaves nothing
        // stale.
        r.Reasons.Clear();
        r.Warnings.Clear();
        r.RejectedFor = IssueClass.None;
        r.Unusable = false;
        if (!r.Measured) { r.Verdict = "unknown"; return; }
        // Reasons and Unusable are set here regardless of RejectFor. The verdict stays "unknown",
        // and Apply keeps it so.
        if (r.NStars == 0)
        {
            r.Verdict = "unknown";
            r.Unusable = true;
            r.Reasons.Add("no stars detected - overcast, dew or a covered scope?");
            return;
        }
        if (r.CoherentEllip > settings.CoherentEllip)
            Report(r, settings, IssueClass.Roundness,
                $"trailed stars (ellipticity {r.CoherentEllip:0.00} at {r.TrailAngle:0}°)", unusable: true);

        // Soft stars always warns on top of the rejection: whatever we reject *for* is what the image is too.
        if (settings.MaxFwhm > 0)
        {
            // Two policies on a frame with no pixel scale. Pixel limit: the user chose pixels,
            // and pixels are what this frame has - check it (frames with a scale just as well).
            // Arcsecond limit: a number we cannot work out for such a frame is not one to
            // compare - say so instead of silently skipping the limit.
            if (settings.MaxFwhmInPixels)
            {
                if (r.StarFwhm > settings.MaxFwhm)
                    Report(r, settings, IssueClass.Soft,
                        $"FWHM {r.StarFwhm:0.0} px, over the {settings.MaxFwhm:0.0} px limit");
            }
            else if (r.FwhmArcsec is { } f && f > settings.MaxFwhm)
                Report(r, settings, IssueClass.Soft,
                    $"FWHM {f:0.0}″, over the {settings.MaxFwhm:0.0}″ limit");
            else if (r.FwhmArcsec is null)
                r.Warnings.Add("FWHM limit not applied - no pixel scale in the header (set the limit in pixels)");
        }

        // This warning is independent of MaxFwhm and applies only up to MaxScaleForSoftCheck.
        if (r.PixelScale is { } scale && scale > 0 && scale <= settings.MaxScaleForSoftCheck && r.FwhmArcsec is { } quality && quality > settings.SoftFwhmArcsec)
            r.Warnings.Add($"soft stars (FWHM {quality:0.0}″) - seeing or focus");

        r.Verdict = r.Reasons.Count > 0 ? "bad" : "good";
    }

    /// <summary>
    /// Verdicts for a session's frames. Transparency and cloud glow are compared per side of the
    /// meridian flip: the mount looks at different sky afterwards, so a session's two sides
    /// differ, and comparing them to each other flags an ordinary flip as a problem.
    /// </summary>
    public static void Apply(IReadOnlyList<FrameResult> results, RuleSettings settings,
        IReadOnlyList<FrameResult>? history = null)
    {
        foreach (var r in results)
        {
            // Reasons and Warnings are not cleared here. Session findings append to whatever the
            // frame already carries.
            r.HaloRatio = r.SkyRatio = r.CloudGlow = r.StarRatio = r.FwhmRatio = r.Transparency = r.TransparencyLoss = null;
            r.SessionSize = 0;
            r.SessionUnchecked = r.CloudUnchecked = false;
        }
        // Baselines are anchored in opened history when there is some: re-analysing a session
        // one frame at a time must not let its own median stand in for a trend. Band and
        // warnings still belong to the session under scrutiny.
        var baselineFrames = history is { Count: > 0 } ? results.Concat(history).ToList() : results;
        // Each frame gets the rig it was measured on: its instrument name, with rigs of one name
        // told apart by a distinct pixel scale.
        var rigs = RigKeys(baselineFrames);
        (string Name, double Scale) RigOf(FrameResult r) => rigs.GetValueOrDefault(r, (r.Instrument ?? "", 0.0));
        var floors = InstrumentFloors(baselineFrames, settings, RigOf);
        // Rigs without a floor get 0, so their whole FWHM counts as atmosphere.
        double? Zenith(FrameResult r) => ZenithFwhm(r, floors.GetValueOrDefault(RigOf(r)));

        ApplyRigBaseline(results, baselineFrames, settings, Zenith, RigOf);
        // Frames with no stars join no session: they get no session checks, and SessionSize stays
        // 0.
        var sessions = results.Where(r => r.NStars > 0)
            .GroupBy(SessionKey)
            .ToList();
        // Transparency matches each frame's stars against the session's best frame, per side of
        // the flip; measured in parallel up front and read back from the memo further on.
        Parallel.ForEach(
            sessions.Where(g => g.Count() >= settings.MinSessionFrames)
                .SelectMany(g => g.Where(f => f.Stars.Count > 0).GroupBy(f => f.PierSide ?? "")
                    .Select(side => side.ToList()))
                .Where(side => side.Count >= settings.MinSessionFrames),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) },
            side => MeasureTransparency(side, settings.MinSessionFrames));
        foreach (var g in sessions)
        {
            var frames = g.ToList();
            foreach (var f in frames) f.SessionSize = frames.Count;
            if (frames.Count < settings.MinSessionFrames)
            {
                // A single frame (a flat frame, a stray one) has nothing to be compared against: a
                // ratio trivially equal to 1, and clouds checked against... itself. Unknown, not
                // clear - and the 'bad' set elsewhere is kept: whatever was measured out of
                // tolerance is still out, ungroupable or not.
                foreach (var f in frames)
                {
                    f.SessionUnchecked = true;
                    f.Warnings.Add($"clouds, bright sky and soft stars not checked - only {frames.Count} "
                        + $"frame{(frames.Count == 1 ? "" : "s")} of this target/filter/exposure that night "
                        + $"(needs {settings.MinSessionFrames}); judge by eye");
                    // A frame without reasons keeps the verdict it came in with.
                    if (f.Reasons.Count > 0 && f.Verdict != "unknown") f.Verdict = "bad";
                }
                continue;
            }

            WarnFocusDrift(frames, settings, Zenith);

            ApplyTransparency(frames, settings);

            // Halation: stars haloed while the session median is tight = thin cloud or dew. Guarded by
            // the image's own spread so a deliberately defocused session isn't mistaken for one.
            var spreads = frames.Where(f => f.HaloSpread is > 0)
                .Select(f => f.HaloSpread!.Value).ToList();
            if (spreads.Count >= settings.MinSessionFrames)
            {
                var medSpread = Stats.Median(spreads);
                var mad = 1.4826 * Stats.Median(spreads.Select(s => Math.Abs(s - medSpread)));
                // The MAD is scaled to a standard deviation. If the spreads are too scattered
                // (median ≤ 3σ), no halo ratio is set. For example, a median of 2.0 and σ 0.3: a
                // frame at 3.5 has ratio 1.75 and sits 1.5 above the median, past 4σ = 1.2.
                var measurable = medSpread > 3.0 * mad;
                foreach (var f in frames.Where(f => f.HaloSpread is > 0 && measurable))
                {
                    f.HaloRatio = Math.Round(f.HaloSpread!.Value / medSpread, 2);
                    if (settings.HaloRatio > 0 && f.HaloRatio > settings.HaloRatio
                        && f.HaloSpread!.Value - medSpread > 4.0 * mad)
                        Report(f, settings, IssueClass.Clouds,
                            $"halo around bright stars ({f.HaloRatio:0.00}× wider than this session's) - thin cloud or dew?");
                }
            }

            var fwhmBench = Stats.Median(frames.Select(f => f.StarFwhm));
            var starBench = Stats.Median(frames.Select(f => (double)f.NStars));
            foreach (var f in frames)
            {
                // A zero bench leaves the ratio null, and a null ratio never compares greater or
                // less, so nothing is reported.
                f.FwhmRatio = fwhmBench > 0 ? Math.Round(f.StarFwhm / fwhmBench, 2) : null;
                f.StarRatio = starBench > 0 ? Math.Round(f.NStars / starBench, 2) : null;

                if (f.FwhmRatio > settings.FwhmRatio)
                    Report(f, settings, IssueClass.Soft,
                        $"bloated stars (FWHM {f.FwhmRatio:0.0}× session)");
                if (f.StarRatio < settings.StarCountRatio)
                    Report(f, settings, IssueClass.Clouds,
                        $"few stars ({f.StarRatio:P0} of session) - clouds/haze?", unusable: true);
            }

            // Cloud glow: thin cloud/haze brightens patches of sky. Grouped by side of the meridian
            // flip, like everything about the stars, over the frames that have a background map: a
            // frame that failed to read has none.
            foreach (var side in frames.Where(f => f.BackgroundMap is not null)
                .GroupBy(f => f.PierSide ?? ""))
            {
                var group = side.ToList();
                // Glow.Compute returning false yields the different-sizes warning. Too small a
                // side yields the count warning.
                string? warning = group.Count >= settings.MinSessionFrames
                    ? Glow.Compute(group) ? null
                      : "cloud glow not checked - frames of different sizes in this session"
                    : $"cloud glow not checked - only {group.Count} frame{(group.Count == 1 ? "" : "s")}"
                      + (side.Key.Length > 0 ? " on the " + side.Key + " side of the meridian flip" : "")
                      + $" (needs {settings.MinSessionFrames}); judge by eye";
                if (warning is null) continue;
                foreach (var f in group)
                {
                    f.CloudUnchecked = true;
                    f.Warnings.Add(warning);
                }
            }

            // Background brightness: only judged inside the group for that target/filter/exposure -
            // which keeps moon-free comparisons fair. Only problems are recorded; clear nights get
            // no per-frame label.
            var skies = frames.Where(f => f.SkyLevel > 0).Select(f => f.SkyLevel).ToList();
            // The 25th percentile of positive sky levels serves as "darkest". With darkest at
            // 1000, a frame at 1800 gets 1.8.
            var darkest = skies.Count > 0 ? GridOps.Percentile(skies, 25) : 0;
            foreach (var f in frames)
            {
                if (darkest > 0 && f.SkyLevel > 0)
                {
                    f.SkyRatio = Math.Round(f.SkyLevel / darkest, 2);
                    if (f.SkyRatio > settings.SkyRatio)
                        Report(f, settings, IssueClass.BrightSky,
                            $"bright sky ({f.SkyRatio:0.0}× the session's darkest frames) - moon/twilight/airglow?");
                }
                if (settings.MinAltitudeDeg > 0 && f.Altitude is { } alt && alt < settings.MinAltitudeDeg)
                    Report(f, settings, IssueClass.LowAltitude,
                        $"low altitude ({alt:0}°, airmass {f.Airmass.GetValueOrDefault():0.0})");
                if (f.CloudGlow > settings.CloudGlow)
                    f.Warnings.Add($"cloud glow? brighter patches of sky ({f.CloudGlow * 100:0}% of the noise"
                        + " over the session's sky) - check by eye");
                // This fires only where neither the star-count nor the sky rule has already
                // reported. A null ratio fails the comparison.
                if (f.StarRatio < settings.CombinedStarRatio && f.SkyRatio > settings.CombinedSkyRatio
                    && f.StarRatio >= settings.StarCountRatio && f.SkyRatio <= settings.SkyRatio)
                    Report(f, settings, IssueClass.BrightSky,
                        $"few stars ({f.StarRatio:P0} of session) in a bright sky ({f.SkyRatio:0.0}× the darkest frames) - moon/twilight?");
                if (f.Reasons.Count > 0 && f.Verdict != "unknown") f.Verdict = "bad";
            }
        }
    }

    /// <summary>Seeing extrapolated to the zenith, so frames at different altitudes compare fairly: the
    /// seeing that remains once the effect of looking through more or less air is factored out via the airmass
    /// ratio r = airmass^0.6 (Fried/Kolmogorov). With a known floor (the instrument blur in quadrature),
    /// only the blur above the floor is treated as atmosphere.</summary>
    public static double? ZenithFwhm(FrameResult r, double floor = 0)
    {
        if (r.FwhmArcsec is not (> 0 and var f)) return null;
        // With no airmass, or an airmass of 1 or less, the measured FWHM is returned unchanged.
        if (r.Airmass is not > 1) return f;
        // Airmass is capped at 3, so a frame near the horizon is corrected no more than one at
        // airmass 3.
        var ratio = Math.Pow(Math.Min(r.Airmass.Value, 3.0), 0.6);
        var atmos = Math.Sqrt(Math.Max(f * f - floor * floor, 0));
        // This caps the atmospheric share so its zenith value never exceeds MaxZenithSeeing. Blur
        // above the cap is left uncorrected. Atmos never exceeds f, so the root below stays real.
        atmos = Math.Min(atmos, MaxZenithSeeing * ratio);
        // Only the atmospheric part is divided by the airmass ratio; the floor stays as measured.
        // For example, 3.0″ at airmass 2 with a 1.0″ floor gives ratio 2^0.6 ≈ 1.516 and atmos √8
        // ≈ 2.83″, so the result is √(1 + 8 / 2.30) ≈ 2.12″.
        return Math.Sqrt(f * f - atmos * atmos + atmos * atmos / (ratio * ratio));
    }

    /// <summary>Filters are compared by their user-given names, trimmed and case-insensitively; a frame
    /// with no filter falls in the unnamed group.</summary>
    private static string FilterKey(FrameResult r) => (r.Filter ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// The rig each frame with a pixel scale was taken on: its instrument name and a pixel scale.
    /// Within one name, scales in ascending order stay one rig while each is within 2% of the
    /// last; a bigger step starts a new rig.
    /// </summary>
    private static Dictionary<FrameResult, (string Name, double Scale)> RigKeys(
        IReadOnlyList<FrameResult> results)
    {
        // Frames are keyed by the object itself, so two frames with equal content stay separate
        // entries.
        var rigKey = new Dictionary<FrameResult, (string Name, double Scale)>(
            ReferenceEqualityComparer.Instance);
        foreach (var instrument in results
            .Where(r => r.PixelScale is > 0).GroupBy(r => r.Instrument ?? ""))
        {
            var rigScale = 0.0;
            var lastScale = 0.0;
            foreach (var f in instrument.OrderBy(r => r.PixelScale))
            {
                var s = f.PixelScale!.Value;
                // The same scale up to a few % of jitter: one rig, however its measured scale wobbles.
                if (rigScale == 0 || s > lastScale * 1.02) rigScale = s;
                lastScale = s;
                rigKey[f] = (instrument.Key, rigScale);
            }
        }

        return rigKey;
    }

    /// <summary>Measurement floor per rig: settings.InstrumentFloorFraction of the 10th percentile
    /// of its frames' FWHM in arcseconds.</summary>
    private static Dictionary<(string Name, double Scale), double> InstrumentFloors(
        IReadOnlyList<FrameResult> results, RuleSettings settings,
        Func<FrameResult, (string Name, double Scale)> rigKey)
        => results.Where(r => r.NStars > 0 && r.FwhmArcsec is > 0 && r.PixelScale is > 0)
            .GroupBy(rigKey)
            .ToDictionary(g => g.Key, g => settings.InstrumentFloorFraction
                * GridOps.Percentile(g.Select(f => f.FwhmArcsec!.Value).ToList(), 10));

    /// <summary>
    /// An instrument's soft threshold from its own recent work rather than the loose default:
    /// the 10th percentile of its baseline frames' zenith-corrected FWHM, each divided by its
    /// filter's factor. A rig with too few baseline frames, or none of this run's frames, is
    /// left untouched.
    /// </summary>
    private static void ApplyRigBaseline(IReadOnlyList<FrameResult> results,
        IReadOnlyList<FrameResult> baselineFrames, RuleSettings settings,
        Func<FrameResult, double?> zenithFwhm,
        Func<FrameResult, (string Name, double Scale)> rigKey)
    {
        static bool Usable(FrameResult f)
            => f.NStars > 0 && f.FwhmArcsec is > 0 && f.PixelScale is > 0;

        foreach (var r in results) r.RigFwhmRatio = null;
        // A RigSoftRatio of zero or less disables the check, and every RigFwhmRatio stays null.
        if (settings.RigSoftRatio <= 0) return;

        var analysed = results.Where(Usable).ToLookup(rigKey);
        foreach (var g in baselineFrames.Where(Usable).GroupBy(rigKey))
        {
            var baseline = g.ToList();
            if (baseline.Count < settings.RigBaselineMinFrames || !analysed.Contains(g.Key))
                continue;

            // Usable ensures FwhmArcsec > 0, and ZenithFwhm is never null for that, so the `!`
            // holds.
            var rigMedian = Stats.Median(baseline.Select(f => zenithFwhm(f)!.Value));

            // A filter's own factor against the rig's median, grouped by the user's filter name (FilterKey).
            var factor = baseline.GroupBy(FilterKey)
                .Where(fg => fg.Count() >= settings.FilterFactorMinFrames && rigMedian > 0)
                .ToDictionary(fg => fg.Key, fg =>
                    Math.Clamp(Stats.Median(fg.Select(f => zenithFwhm(f)!.Value)) / rigMedian,
                               0.6, 1.6));

            // Each baseline frame is scaled to a common filter before the 10th percentile is
            // taken. Filters with too few frames use a factor of 1. For example, a best of 2.0″
            // and a factor of 1.2 give a 2.4″ threshold, and a frame at 3.0″ then scores 1.25.
            var rigBest = GridOps.Percentile(
                baseline.Select(f => zenithFwhm(f)!.Value / factor.GetValueOrDefault(FilterKey(f), 1.0)).ToList(), 10);
            if (rigBest <= 0) continue;

            foreach (var f in analysed[g.Key])
            {
                var z = zenithFwhm(f)!.Value;
                var threshold = rigBest * factor.GetValueOrDefault(FilterKey(f), 1.0);
                f.RigFwhmRatio = Math.Round(z / threshold, 2);

                if (f.RigFwhmRatio > settings.RigSoftRatio)
                    Report(f, settings, IssueClass.Soft,
                        $"soft for this rig (FWHM {f.FwhmArcsec:0.0}″, {z:0.0}″ allowing for altitude - {f.RigFwhmRatio:0.00}× its best of {threshold:0.0}″"
                        + (factor.ContainsKey(FilterKey(f)) && f.Filter is { Length: > 0 } fn ? $" in {fn})" : ")"));
            }
        }
    }

    /// <summary>Focus drift within a session group: the bench is the 25th percentile of the
    /// zenith-corrected FWHM; a run of at least FocusDriftRun consecutive frames, ordered by DATE-OBS,
    /// each more than FocusDriftRatio times the bench, is warned about. Zenith-corrected, so an airmass
    /// gradient doesn't read as drift.</summary>
    private static void WarnFocusDrift(List<FrameResult> frames, RuleSettings settings,
        Func<FrameResult, double?> zenithFwhm)
    {
        if (settings.FocusDriftRatio <= 0 || settings.FocusDriftRun < 1) return;
        var inOrder = frames.Where(f => f.FwhmArcsec is > 0)
            .OrderBy(f => f.DateObs ?? "", StringComparer.Ordinal).ToList();
        if (inOrder.Count < settings.MinSessionFrames) return;
        var bench = GridOps.Percentile(inOrder.Select(f => zenithFwhm(f)!.Value).ToList(), 25);
        if (bench <= 0) return;
        var drift = bench * settings.FocusDriftRatio;
        for (var start = 0; start < inOrder.Count; )
        {
            var end = start;
            while (end < inOrder.Count && zenithFwhm(inOrder[end]) is { } z && z > drift) end++;
            if (end - start >= settings.FocusDriftRun)
                for (var j = start; j < end; j++)
                    inOrder[j].Warnings.Add($"focus drift? {end - start} frames in a row " +
                        $"{zenithFwhm(inOrder[j])!.Value / bench:0.00}× softer " +
                        $"than this session's best (allowing for altitude) - check focus, or seeing worsened");
            // This always advances by at least one, so a frame below the drift level doesn't stall
            // the scan.
            start = Math.Max(end, start + 1);
        }
    }

    /// <summary>
    /// Dimming of a frame's stars against the session's best frame, per side of the meridian
    /// flip - the mount looks at a different part of the sky after a flip. The match is the
    /// median flux ratio of the same stars (<see cref="MeasureTransparency"/>); each frame's
    /// loss is its magnitude residual from a fitted extinction line (<see cref="ExtinctionSlope"/>).
    /// </summary>
    private static void ApplyTransparency(List<FrameResult> frames, RuleSettings settings)
    {
        foreach (var g in frames.Where(f => f.Stars.Count > 0).GroupBy(f => f.PierSide ?? ""))
        {
            var group = g.ToList();
            if (group.Count < settings.MinSessionFrames) continue;
            foreach (var (f, d) in MeasureTransparency(group, settings.MinSessionFrames))
            {
                if (d.Unmatched)
                {
                    f.Warnings.Add("transparency not checked - could not match this frame's stars to the session's");
                    continue;
                }
                f.Transparency = d.Transparency;
                if (d.Loss is { } loss)
                {
                    f.TransparencyLoss = Math.Round(loss, 3);
                    // A frame is unusable only above UnusableTransparencyLoss, and only if Clouds
                    // is in RejectFor.
                    if (settings.TransparencyLoss > 0 && loss > settings.TransparencyLoss)
                        Report(f, settings, IssueClass.Clouds,
                            $"stars {loss:P0} dimmer than this session's clear frames at this altitude - cloud or haze?",
                            unusable: loss > UnusableTransparencyLoss);
                }
            }
        }
    }

    /// <summary>One frame's dimming: unmatched, or its flux ratio against the anchor and its loss.</summary>
    private sealed record Dimming(bool Unmatched, double? Transparency, double? Loss);

    /// <summary>
    /// One measurement of a side's frames against their flux, kept so re-analysing doesn't
    /// repeat it. The group comes from reading the session back off its own caches, one fresh
    /// list per pass: the reference check is by frame, not by list.
    /// </summary>
    private sealed record TransparencyMemo(FrameResult[] Frames, int MinFrames,
        List<(FrameResult Frame, Dimming Dimming)> Values);

    /// <summary>
    /// The memo is keyed by a side's first frame, so an entry lives only as long as that frame is
    /// referenced. ConditionalWeakTable tolerates the parallel writers above.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameResult, TransparencyMemo>
        TransparencyMemos = new();

    private static List<(FrameResult Frame, Dimming Dimming)> MeasureTransparency(
        List<FrameResult> list, int minFrames)
    {
        // A memo is reused only for the same frames in the same order with the same minFrames.
        // Changes to a frame's stars since then are not seen.
        if (TransparencyMemos.TryGetValue(list[0], out var memo)
            && memo.MinFrames == minFrames
            && memo.Frames.Length == list.Count
            && memo.Frames.Zip(list).All(p => ReferenceEquals(p.First, p.Second)))
            return memo.Values;

        var results = new List<(FrameResult, Dimming)>();
        // The anchor is the frame with the most unsaturated stars; on a tie, the first in list
        // order wins.
        var anchor = list.MaxBy(f => f.UnsaturatedStars)!;
        // The 400 brightest unsaturated stars: a saturated star's flux is clipped, so its flux
        // ratio - and its magnitude - mean nothing.
        var refStars = anchor.Stars.Where(s => !s.IsSaturated && s.Flux > 0).OrderByDescending(s => s.Flux)
            .Take(400).ToList();
        var offset = OffsetsToAnchor(list, anchor);

        // One match per frame: its flux ratio against the anchor's stars.
        var fits = new List<(FrameResult F, double Ratio, double Mag, double Airmass)>();
        foreach (var f in list)
        {
            var ratio = offset.TryGetValue(f, out var o) ? MatchedFluxRatio(f.Stars, refStars, o.Dy, o.Dx) : null;
            if (ratio is not > 0) { results.Add((f, new Dimming(true, null, null))); continue; }
            // A flux ratio of 0.8 is 0.24 mag fainter. A frame without an airmass takes the
            // anchor's airmass, or 1.0.
            fits.Add((f, ratio.Value, -2.5 * Math.Log10(ratio.Value), f.Airmass ?? anchor.Airmass ?? 1.0));
        }

        // Too few frames to fit an extinction law - record the dimming on its own, no loss estimate.
        if (fits.Count < minFrames)
        {
            results.AddRange(fits.Select(p => (p.F,
                new Dimming(false, Math.Round(p.Ratio, 3), null))));
            TransparencyMemos.AddOrUpdate(list[0], new TransparencyMemo(list.ToArray(), minFrames, results));
            return results;
        }

        // The filter's typical extinction bounds the slope, and stands in where the fit has nothing to go on.
        var typical = TypicalExtinction(anchor.Filter);
        var k = ExtinctionSlope(fits.Select(p => (p.Airmass, p.Mag)).ToList(), typical);
        var zero = Stats.Median(fits.Select(p => p.Mag - k * p.Airmass));
        // The anchor can itself be a thin frame; refit over the frames less than 0.03 mag below
        // the line, so it is set by the good ones.
        var core = fits.Where(p => p.Mag - zero - k * p.Airmass < 0.03).ToList();
        if (core.Count >= minFrames)
        {
            k = ExtinctionSlope(core.Select(p => (p.Airmass, p.Mag)).ToList(), typical);
            zero = Stats.Median(core.Select(p => p.Mag - k * p.Airmass));
        }
        // The loss (magnitude residual) takes the zero solved; the ratio keeps the anchor's own point.
        results.AddRange(fits.Select(p => (p.F,
            new Dimming(false, Math.Round(p.Ratio, 3), 1 - Math.Pow(10, -0.4 * (p.Mag - zero - k * p.Airmass))))));
        TransparencyMemos.AddOrUpdate(list[0], new TransparencyMemo(list.ToArray(), minFrames, results));
        return results;
    }

    /// <summary>Each frame's offset (dy, dx) into the anchor's frame: the same offsets the flux ratios
    /// are measured at. Walking out from the anchor in capture order, each frame is matched to the
    /// anchor directly or, failing that, to the nearest frame already placed on that side; a frame
    /// matched to neither is left out.</summary>
    private static Dictionary<FrameResult, (double Dy, double Dx)> OffsetsToAnchor(
        List<FrameResult> frames, FrameResult anchor)
    {
        var ordered = frames.OrderBy(f => f.DateObs ?? "", StringComparer.Ordinal).ToList();
        var anchorIndex = ordered.IndexOf(anchor);
        var result = new Dictionary<FrameResult, (double Dy, double Dx)> { [anchor] = (0, 0) };
        foreach (var step in new[] { 1, -1 })
        {
            // Each direction restarts from the anchor. A frame that can't be placed is skipped,
            // and the chain goes on from the last frame that was placed.
            FrameResult? previous = anchor;
            for (var i = anchorIndex + step; i >= 0 && i < ordered.Count; i += step)
            {
                var f = ordered[i];
                var offset = Glow.Offset(f.Stars, anchor.Stars);
                // No solution to the anchor: try the nearest frame that has one.
                if (offset is null && previous is not null && Glow.Offset(f.Stars, previous.Stars) is { } viaPrevious)
                    offset = (result[previous].Dy + viaPrevious.Dy, result[previous].Dx + viaPrevious.Dx);
                if (offset is not { } placed) continue;
                result[f] = placed;
                previous = f;
            }
        }

        return result;
    }

    /// <summary>The median flux ratio (frame / anchor) of the frame's stars against the anchor's,
    /// nearest star within three pixels. Saturated stars are left out: their flux is clipped, so
    /// their ratio is of clipping artefacts.</summary>
    private static double? MatchedFluxRatio(IReadOnlyList<Star> stars,
        List<Star> refStars, double dy, double dx)
    {
        // Stars are bucketed in 4-pixel cells. The search below visits every cell overlapping ±3
        // px of the expected position.
        var grid = new Dictionary<(int, int), List<Star>>();
        foreach (var s in stars.Where(s => !s.IsSaturated && s.Flux > 0))
        {
            var key = ((int)Math.Floor(s.Y / 4.0), (int)Math.Floor(s.X / 4.0));
            if (!grid.TryGetValue(key, out var cell)) grid[key] = cell = [];
            cell.Add(s);
        }

        var ratios = new List<double>();
        foreach (var star in refStars)
        {
            var y = star.Y + dy;
            var x = star.X + dx;
            Star? best = null;
            // 9 is 3 px squared; strict < excludes a star exactly 3 px away.
            var minD2 = 9.0;
            for (var gy = (int)Math.Floor((y - 3) / 4.0); gy <= (int)Math.Floor((y + 3) / 4.0); gy++)
            for (var gx = (int)Math.Floor((x - 3) / 4.0); gx <= (int)Math.Floor((x + 3) / 4.0); gx++)
            {
                if (!grid.TryGetValue((gy, gx), out var cell)) continue;
                foreach (var s in cell)
                {
                    var d2 = (s.Y - y) * (s.Y - y) + (s.X - x) * (s.X - x);
                    if (d2 < minD2) { minD2 = d2; best = s; }
                }
            }

            // Frame over anchor. The same frame star may match several reference stars.
            if (best is not null) ratios.Add(best.Flux / star.Flux);
        }

        // Too few stars in common to hang a ratio off - the caller counts the frame as unmeasured.
        return ratios.Count < 30 ? null : Stats.Median(ratios);
    }

    /// <summary>The extinction slope (mags per airmass) the fit uses: the median of the points'
    /// pairwise slopes where the airmass spread gives it anything to stand on, the filter's
    /// typical extinction where it doesn't.</summary>
    private static double ExtinctionSlope(List<(double Airmass, double Mag)> points, double typical)
    {
        // An airmass span under 0.15 leaves too little lever arm, so the typical value is used.
        if (points.Max(p => p.Airmass) - points.Min(p => p.Airmass) < 0.15) return typical;
        var slopes = new List<double>();
        for (var i = 0; i < points.Count; i++)
        for (var j = i + 1; j < points.Count; j++)
        {
            var dx = points[j].Airmass - points[i].Airmass;
            // Pairs closer than 0.05 in airmass are skipped, as their slopes would be dominated by
            // noise.
            if (Math.Abs(dx) >= 0.05) slopes.Add((points[j].Mag - points[i].Mag) / dx);
        }

        // Held to within 30% of the typical extinction: a pair across a cloudy stretch can
        // otherwise hand back a slope that makes no sense.
        return slopes.Count == 0
            ? typical
            : Math.Clamp(Stats.Median(slopes), 0.7 * typical, 1.3 * typical);
    }

    /// <summary>A typical extinction (mags per airmass) for a filter, by its name; unknown and
    /// broadband names get 0.18.</summary>
    private static double TypicalExtinction(string? filter) => (filter ?? "").Trim().ToUpperInvariant() switch
    {
        "BLUE" or "B" => 0.25,
        "OIII" or "GREEN" or "O3" or "G" or "O" => 0.17,
        "RED" or "R" => 0.12,
        "HA" or "S2" or "N2" or "SII" or "NII" or "H" or "S" => 0.10,
        _ => 0.18,
    };

    /// <summary>The session a frame belongs to: instrument, object, filter, exposure and night. The night
    /// is DATE-OBS shifted back 12 h, so an evening and the morning after share one date; an unparseable
    /// DATE-OBS falls back to its first ten characters, or "".</summary>
    private static string SessionKey(FrameResult r)
    {
        string night = "";
        if (DateTime.TryParse(r.DateObs, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var t))
            night = t.AddHours(-12).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        else if (r.DateObs is { Length: >= 10 })
            night = r.DateObs[..10];
        // The unit separator can't occur in these fields, so distinct values can't join into the
        // same key; null fields join as empty.
        return string.Join('\u001f', r.Instrument, r.Object, r.Filter, r.ExpTime, night);
    }
}
