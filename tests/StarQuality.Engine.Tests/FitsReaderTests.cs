namespace StarQuality.Engine.Tests;

public class FitsReaderTests
{
    [Fact]
    public void DescribeReadsTheHeaderAndWorksOutScaleAndAltitude()
    {
        var path = TestFrames.Write(new FrameSpec
        {
            Width = 64, Height = 48, Stars = 0, Cards = new()
            {
                ["OBJECT"] = "M 31", ["FILTER"] = "Ha", ["EXPTIME"] = 300.0, ["INSTRUME"] = "ZWO ASI294MM",
                ["DATE-OBS"] = "2026-10-01T22:15:00", ["PIERSIDE"] = "WEST", ["IMAGETYP"] = "Light Frame",
                ["FOCALLEN"] = 500, ["XPIXSZ"] = 3.76, ["RA"] = 10.0, ["DEC"] = 90.0, ["SITELAT"] = 52.0, ["SITELONG"] = 13.4,
            },
        });
        var r = FrameAnalyzer.Describe(FitsReader.Read(path), path);
        Assert.Equal((64, 48, 16), (r.Width, r.Height, r.BitDepth));
        Assert.Equal(new FileInfo(path).Length, r.FileSize);
        Assert.Equal(("ZWO ASI294MM", "M 31", "Ha", "300", "2026-10-01T22:15:00", "WEST", "Light Frame"),
            (r.Instrument, r.Object, r.Filter, r.ExpTime, r.DateObs, r.PierSide, r.ImageType));
        Assert.Equal(1.5511, r.PixelScale);
        Assert.Equal(52.0, r.Altitude);  // the pole stands at the site's latitude
        Assert.Equal(Math.Round(1 / Math.Sin(52 * Math.PI / 180), 3), r.Airmass);
        Assert.Equal(1, r.AnalysisBin);
    }

    [Fact]
    public void PixelsReadBackAsWritten()
    {
        var spec = new FrameSpec { Width = 40, Height = 30, Stars = 5, Seed = 3 };
        var written = TestFrames.Render(spec);
        Assert.Equal(written.Select(v => MathF.Round(v)), FitsReader.Read(TestFrames.Write(spec)).Data);
        Assert.Equal(written, FitsReader.Read(TestFrames.Write(spec with { Bitpix = -32 })).Data);
    }

    [Fact]
    public void BayerFrameIsBinnedIntoSuperpixels()
    {
        var spec = new FrameSpec { Width = 40, Height = 30, Stars = 5, Bitpix = -32, Cards = new() { ["BAYERPAT"] = "RGGB", ["FOCALLEN"] = 500, ["XPIXSZ"] = 3.76 } };
        var raw = TestFrames.Render(spec);
        var img = FitsReader.Read(TestFrames.Write(spec));
        Assert.Equal((20, 15, 2), (img.Width, img.Height, FitsReader.AnalysisBin(img)));
        Assert.Equal(raw[2 * 40 + 4] + raw[2 * 40 + 5] + raw[3 * 40 + 4] + raw[3 * 40 + 5], img[1, 2], 2);
        Assert.Equal(3.1022, FrameAnalyzer.Describe(img, "x.fits").PixelScale);
    }

    [Fact]
    public void TextFileIsNotFits()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "not an image");
        Assert.Contains("not a FITS file", Assert.Throws<InvalidDataException>(() => FitsReader.Read(path)).Message);
        Assert.Equal(0, FitsReader.PeekPixelCount(path));
    }

    [Theory]
    [InlineData("/data/darks/x.fits", "DARK")]
    [InlineData("/data/flat_2s_0001.fits", "FLAT")]
    [InlineData("/data/dark frames/x.fits", null)]
    [InlineData("/data/flat_field.fits", null)]
    public void ImageTypeFromPath(string path, string? type) => Assert.Equal(type, FrameAnalyzer.ImageTypeFromPath(path));

    [Fact]
    public void PlanWorkersStaysWithinTheCores()
    {
        int max = Math.Max(1, Environment.ProcessorCount - 1);
        Assert.InRange(FrameAnalyzer.PlanWorkers(TestFrames.Write(new FrameSpec { Width = 64, Height = 64, Stars = 0 })), 1, max);
        Assert.Equal(max, FrameAnalyzer.PlanWorkers("/no/such/frame.fits"));
    }
}
