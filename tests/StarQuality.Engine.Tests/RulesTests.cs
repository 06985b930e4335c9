/*
 * Unit tests for how SessionRules judges single frames and whole sessions, and for
 * SessionRules.ZenithFwhm, Glow.Offset and GridOps.FitResidual. Frame builds a measured frame with
 * fixed header fields, and Judge runs the per-frame verdict on it. The session tests then pass the
 * judged list to SessionRules.Apply. They rely on that order, per-frame verdict first and session
 * rules second, and on both calls changing the same FrameResult objects in place.
 */
namespace StarQuality.Engine.Tests;

public class RulesTests
{
    /// <summary>
    /// Builds a measured frame with 100 stars. minute gives each frame a DATE-OBS one minute apart,
    /// and a null scale means no pixel scale is known.
    /// </summary>
    private static FrameResult Frame(double fwhm, int minute = 0, double? altitude = null, double? scale = 1.0, double? airmass = null) => new()
    {
        Measured = true, NStars = 100, MedianFwhm = fwhm, PixelScale = scale, Altitude = altitude, Airmass = airmass,
        Instrument = "Cam", Object = "M 1", Filter = "L", ExpTime = "60", DateObs = $"2026-10-01T21:{minute:00}:00",
    };

    /// <summary>
    /// Changes r in place and returns it, so the result can be used inline or discarded.
    /// </summary>
    private static FrameResult Judge(FrameResult r, RuleSettings? settings = null)
    {
        SessionRules.ApplyFrameVerdict(r, settings ?? new RuleSettings());
        return r;
    }

    [Fact]
    public void FrameVerdictBranches()
    {
        Assert.Equal("unknown", Judge(new FrameResult()).Verdict);

        // A measured frame with zero stars has no verdict to give, but it is still marked unusable
        // with a single reason.
        var empty = Judge(new FrameResult { Measured = true });
        Assert.Equal(("unknown", true), (empty.Verdict, empty.Unusable));
        Assert.StartsWith("no stars detected", Assert.Single(empty.Reasons));

        // A coherent ellipticity of 0.3 at 40° counts as trailing. The reason shows the
        // ellipticity to two decimals and the angle in degrees.
        var trailed = Judge(new FrameResult { Measured = true, NStars = 50, CoherentEllip = 0.3, TrailAngle = 40 });
        Assert.Equal(("bad", IssueClass.Roundness, true), (trailed.Verdict, trailed.RejectedFor, trailed.Unusable));
        Assert.Equal("trailed stars (ellipticity 0.30 at 40°)", Assert.Single(trailed.Reasons));

        // With Roundness left out of RejectFor, the same trail becomes a "not checked" warning and
        // the frame stays good.
        var notChecked = Judge(new FrameResult { Measured = true, NStars = 50, CoherentEllip = 0.3 }, new RuleSettings { RejectFor = IssueClass.All & ~IssueClass.Roundness });
        Assert.Equal("good", notChecked.Verdict);
        Assert.EndsWith("- not checked", Assert.Single(notChecked.Warnings));

        // MaxFwhmInPixels makes the limit work without a pixel scale, so 5.0 px against a 4.0 px
        // limit rejects the frame as Soft.
        var soft = Judge(Frame(5, scale: null), new RuleSettings { MaxFwhm = 4, MaxFwhmInPixels = true });
        Assert.Equal(("bad", IssueClass.Soft), (soft.Verdict, soft.RejectedFor));
        Assert.Equal("FWHM 5.0 px, over the 4.0 px limit", Assert.Single(soft.Reasons));

        // With an arcsecond limit and no pixel scale, the limit is skipped and a warning is added
        // instead of a rejection.
        var noScale = Judge(Frame(5, scale: null), new RuleSettings { MaxFwhm = 4 });
        Assert.Equal("good", noScale.Verdict);
        Assert.StartsWith("FWHM limit not applied", Assert.Single(noScale.Warnings));
    }

    [Fact]
    public void SessionFlagsLowAltitudeAndFocusDrift()
    {
        // Six frames, one minute apart, with FWHM 2, 2, 2, 3, 3, 3. Only frame 0 sits at 15°
        // altitude; the rest are at 50°. The last three run at 3/2 = 1.50× the first three.
        var frames = new[] { 2.0, 2, 2, 3, 3, 3 }.Select((f, i) => Judge(Frame(f, i, altitude: i == 0 ? 15 : 50))).ToList();
        SessionRules.Apply(frames, new RuleSettings());
        Assert.Equal(("bad", IssueClass.LowAltitude), (frames[0].Verdict, frames[0].RejectedFor));
        Assert.StartsWith("low altitude (15°", Assert.Single(frames[0].Reasons));
        // Each frame in the run of three carries the drift warning. Drift is only a warning, so
        // those frames stay good.
        Assert.All(frames.Skip(3), f => Assert.StartsWith("focus drift? 3 frames in a row 1.50×", Assert.Single(f.Warnings)));
        Assert.All(frames.Take(3), f => Assert.Empty(f.Warnings));
        Assert.All(frames.Skip(1), f => Assert.Equal("good", f.Verdict));

        var lenient = new RuleSettings { RejectFor = IssueClass.All & ~IssueClass.LowAltitude };
        // Judge returns the same objects, so frames[0] shows the new verdict after the lenient
        // pass.
        SessionRules.Apply(frames.Select(f => Judge(f, lenient)).ToList(), lenient);
        Assert.Equal("good", frames[0].Verdict);
        Assert.Equal("low altitude (15°, airmass 0.0) - not checked", Assert.Single(frames[0].Warnings));
    }

    [Fact]
    public void TransparencyIsClearedWhenTheSessionShrinks()
    {
        // Fixed seeds keep the star field, and so the expected transparency, the same on every
        // run.
        var rng = new Random(5);
        var field = Enumerable.Range(0, 60).Select(_ => (X: rng.NextDouble() * 1000, Y: rng.NextDouble() * 800, Flux: 100 + rng.NextDouble() * 1000)).ToList();
        var frames = Enumerable.Range(0, 5).Select(i => Frame(2, i)).ToList();
        for (int i = 0; i < frames.Count; i++)
            frames[i].Stars = field.Select(s => new Star { X = s.X, Y = s.Y, Flux = s.Flux * (i == 4 ? 0.5 : 1) }).ToList();
        SessionRules.Apply(frames, new RuleSettings());
        Assert.Equal(0.5, frames[4].Transparency);
        // A second Apply whose session is now below MinSessionFrames must clear the 0.5 left from
        // the first run.
        SessionRules.Apply(frames, new RuleSettings { MinSessionFrames = 6 });
        Assert.Null(frames[4].Transparency);
    }

    [Fact]
    public void RigBaselineFromHistory()
    {
        // Twenty earlier frames at FWHM 2 set the rig baseline. The new frame at FWHM 4 gives a
        // ratio of 4/2 = 2.0, and at scale 1.0 that is 4.0″.
        var history = Enumerable.Range(0, 20).Select(i => Frame(2, i)).ToList();
        var soft = Judge(Frame(4, 30));
        SessionRules.Apply([soft], new RuleSettings(), history);
        Assert.Equal(2.0, soft.RigFwhmRatio);
        Assert.StartsWith("soft for this rig (FWHM 4.0″", Assert.Single(soft.Reasons));
        Assert.Equal("bad", soft.Verdict);
        // A one-frame session cannot run the session checks, so they are marked unchecked and a
        // warning is added.
        Assert.True(soft.SessionUnchecked);
        Assert.Contains("only 1 frame of this target", Assert.Single(soft.Warnings));
    }

    [Fact]
    public void ZenithFwhmAllowsForAirmass()
    {
        Assert.Equal(3.0, SessionRules.ZenithFwhm(Frame(3, airmass: 1)));
        // At airmass 2 the FWHM scales by airmass^-0.6: 3 / 2^0.6 ≈ 1.98.
        Assert.Equal(3 / Math.Pow(2, 0.6), SessionRules.ZenithFwhm(Frame(3, airmass: 2))!.Value, 6);
        // With floor 2, the floor is taken off in quadrature before scaling and put back
        // afterwards: sqrt(4 + (9 − 4) / 2^1.2) ≈ sqrt(6.18) ≈ 2.49.
        Assert.Equal(Math.Sqrt(4 + 5 / Math.Pow(2, 1.2)), SessionRules.ZenithFwhm(Frame(3, airmass: 2), floor: 2)!.Value, 6);
    }

    [Fact]
    public void OffsetRecoversAShift()
    {
        var rng = new Random(7);
        var reference = Enumerable.Range(0, 60).Select(_ => new Star { X = rng.NextDouble() * 1000, Y = rng.NextDouble() * 800, Flux = rng.NextDouble() * 1000 }).ToList();
        // Every star moves by −12.6 in x and +7.3 in y. The asserted signs show that Offset
        // returns (dy, dx) of the shifted list relative to the reference.
        var shifted = reference.Select(s => new Star { X = s.X - 12.6, Y = s.Y + 7.3, Flux = s.Flux }).ToList();
        var (dy, dx) = Glow.Offset(shifted, reference)!.Value;
        Assert.Equal(7.3, dy, tolerance: 0.2);
        Assert.Equal(-12.6, dx, tolerance: 0.2);
        // With only 9 stars to match, Offset gives null.
        Assert.Null(Glow.Offset(shifted.Take(9).ToList(), reference));
    }

    [Fact]
    public void FitResidualRemovesLevelScaleAndGradient()
    {
        var rng = new Random(3);
        var reference = Enumerable.Range(0, 20).Select(_ => 1000 + rng.NextDouble() * 50).ToArray();
        // Each cell is a level of 40, plus 1.3 times the reference, plus a gradient of 0.7 per
        // column and −0.4 per row over a 4×5 grid. A full fit should leave residuals of zero to
        // six places.
        var values = reference.Select((v, i) => 40 + 1.3 * v + 0.7 * (i % 5) - 0.4 * (i / 5)).ToArray();
        Assert.All(GridOps.FitResidual(values, reference, 4, 5), r => Assert.Equal(0, r, 6));

        // Bumping cell 7 by 10 must make it the largest residual. The NaN in cell 12 must stay NaN
        // in the residual and not spoil the fit.
        values[7] += 10;
        values[12] = double.NaN;
        var residual = GridOps.FitResidual(values, reference, 4, 5).ToList();
        Assert.True(double.IsNaN(residual[12]));
        Assert.Equal(7, residual.IndexOf(residual.Where(r => !double.IsNaN(r)).Max()));
        Assert.True(residual[7] > 5);
    }
}
