namespace StarQuality.Engine.Tests;

public class CnnTests
{
    private static readonly string ModelPath = Path.Combine(AppContext.BaseDirectory, "TinyCnn", "model.onnx");

    [Fact]
    public void AnalyzeScoresPatchesAroundTheStars()
    {
        using var cnn = new CnnScorer(ModelPath);
        var r = FrameAnalyzer.Analyze(TestFrames.Write(new FrameSpec { Width = 256, Height = 256, Stars = 40 }), cnn);
        Assert.InRange(r.CnnPatches, 1, 50);
        Assert.Equal(("TinyCnn", 2), (r.CnnModel, r.CnnStretch));
        Assert.InRange(r.CnnBadFraction!.Value, 0, 1);
        Assert.InRange(r.CnnMeanBadProb!.Value, 0, 1);
        Assert.Equal(r.CnnBadFraction > 0.5 ? "bad" : "good", r.CnnVerdict);
    }

    [Fact]
    public void NoPatchFitsWhenStarsLieAtTheEdge()
    {
        using var cnn = new CnnScorer(ModelPath);
        var r = FrameAnalyzer.Analyze(TestFrames.Write(new FrameSpec { Width = 30, Height = 30, Stars = 1, FluxScale = 10 }), cnn);
        Assert.True(r.NStars > 0);
        Assert.Equal((0, "unknown"), (r.CnnPatches, r.CnnVerdict));
    }

    [Fact]
    public void ScoreKeepsThePatchOrderAcrossBatches()
    {
        using var cnn = new CnnScorer(ModelPath);
        var patches = Enumerable.Range(0, 70).Select(i => Enumerable.Repeat(i is 5 or 66 ? 1f : 0f, 32 * 32).ToArray()).ToList();
        var p = cnn.Score(patches);
        Assert.Equal(70, p.Length);
        Assert.All(p.Select((v, i) => (v, i)), x => Assert.Equal(x.i is 5 or 66, x.v > 0.9));

        var norm = CnnScorer.NormalizeFrame(FitsReader.Read(TestFrames.Write(new FrameSpec { Width = 128, Height = 128, Stars = 20 })));
        Assert.All(norm, v => Assert.InRange(v, 0, 1));
        Assert.Equal(1, norm.Max());
        Assert.InRange(Stats.Median(norm.Select(v => (double)v)), 0, Math.Asinh(0.3) / Math.Asinh(3));  // sky at most 10% up, stretched
    }
}
