namespace StarQuality.Engine.Tests;

public class AnalyzeTests
{
    private static readonly string ClearPath = TestFrames.Write(new FrameSpec());
    private static readonly Lazy<FrameResult> Clear = new(() => FrameAnalyzer.Analyze(ClearPath));

    [Fact]
    public void AnalyzeMeasuresGaussianStars()
    {
        var r = Clear.Value;
        Assert.InRange(r.NStars, 240, 300);
        Assert.InRange(r.MedianFwhm, 3.15, 3.85);
        Assert.InRange(r.PsfFwhm!.Value, 3.15, 3.85);
        Assert.InRange(r.MedianHfr, 1.6, 1.9);
        Assert.InRange(r.SkyLevel, 998, 1002);
        Assert.InRange(r.BackgroundNoise, 9.5, 10.5);
        // A crowded field: the tiles' stars are clipped out of the noise.
        Assert.InRange(FrameAnalyzer.Analyze(TestFrames.Write(new FrameSpec { Width = 512, Height = 512 })).BackgroundNoise, 9.5, 10.5);
        Assert.InRange(r.CoherentEllip, 0, 0.05);
        Assert.Equal((4, 4), (r.BackgroundMap!.Rows, r.BackgroundMap.Cols));
        int saturated = r.Stars.Count(s => s.IsSaturated);
        Assert.InRange(saturated, 1, r.NStars / 4);
        Assert.Equal(r.NStars - saturated, r.UnsaturatedStars);
    }

    [Fact]
    public void TrailedStarsShowTheirAngle()
    {
        var r = FrameAnalyzer.Analyze(TestFrames.Write(new FrameSpec { Elongation = 1.6, Angle = 30 }));
        Assert.True(r.CoherentEllip > new RuleSettings().CoherentEllip);
        Assert.InRange(r.TrailAngle, 25, 35);
        // Streaks far longer than wide are not stars.
        Assert.True(FrameAnalyzer.Analyze(TestFrames.Write(new FrameSpec { Elongation = 4 })).NStars < 300 / 5);
    }

    [Fact]
    public void HaloWidensTheSpread()
    {
        var haloed = FrameAnalyzer.Analyze(TestFrames.Write(new FrameSpec { HaloFraction = 0.1 }));
        Assert.True(haloed.HaloSpread > 1.4 * Clear.Value.HaloSpread);
        // Most haloed stars' weights don't settle in six rounds and give no width; the rest settle on the halo.
        Assert.True(haloed.PsfFwhm > 2 * Clear.Value.PsfFwhm);
    }

    [Fact]
    public void SkyOnlyFrameHasNoStars()
    {
        var r = FrameAnalyzer.Analyze(TestFrames.Write(new FrameSpec { Stars = 0 }));
        Assert.Equal((0, null), (r.NStars, r.HaloSpread));
    }

    [Fact]
    public void RegionsStackTheStarsOfEachNinthOfTheField()
    {
        var regions = FieldMapper.Regions(FitsReader.Read(ClearPath), Clear.Value.Stars);
        Assert.Equal(9, regions.Count);
        Assert.All(regions, p =>
        {
            Assert.Equal((126, 126), (p.Image.Width, p.Image.Height));
            Assert.InRange(p.Stars, 1, 80);
            Assert.Equal(p.Image.Pixels.Max(), p.Image.Pixels[63 * 126 + 63]);
            Assert.InRange(p.Fwhm, 3.15, 3.85);
            Assert.InRange(p.Ellipticity, 0, 0.15);
        });
    }

    [Fact]
    public void MapTellsAnEvenFieldFromATiltedOne()
    {
        var even = FieldMapper.Map(Clear.Value.Stars, 1024, 1024, 1.5)!;
        Assert.True(even.Even);
        Assert.StartsWith("Even across the field", even.Verdict);

        var tilted = FrameAnalyzer.Analyze(TestFrames.Write(new FrameSpec { Stars = 500, FwhmSlope = 0.6 }));
        var map = FieldMapper.Map(tilted.Stars, tilted.Width, tilted.Height, null)!;
        Assert.False(map.Even);
        Assert.StartsWith("Stars on the right are about", map.Verdict);

        Assert.Null(FieldMapper.Map(Clear.Value.Stars.Take(39).ToList(), 1024, 1024, null));
    }
}
