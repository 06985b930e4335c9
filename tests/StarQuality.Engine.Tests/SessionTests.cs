/*
 * Writes one synthetic seven-frame session of a single target to a temporary folder, together with
 * a file that is not a frame. The session is analysed and judged once, in a fixture that the tests
 * share. The fixture runs ApplyFrameVerdict on every result before passing the light frames to
 * SessionRules.Apply. The tests check that each planted problem gets its expected verdict, and
 * that the AnalyzeSession program prints the same verdicts as JSON.
 */
using System.Text.Json;

namespace StarQuality.Engine.Tests;

/// <summary>A night's session of one target: three clear frames, then thin cloud, bright sky, soft focus and a glowing patch.</summary>
public sealed class SessionFolder
{
    /// <summary>
    /// The folder is created when the fixture is built and is not deleted here.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("session").FullName;
    public List<FrameResult> Results { get; }

    public SessionFolder()
    {
        // One transform per frame, in order. Frames 0 to 2 are clear; frame 3 has 0.6× flux; frame
        // 4 has sky 3000; frame 5 has 1.6× FWHM; frame 6 has a 400 px square raised by 40.
        var problems = new Func<FrameSpec, FrameSpec>[]
        {
            s => s, s => s, s => s, s => s with { FluxScale = 0.6 }, s => s with { Sky = 3000 },
            s => s with { Fwhm = 3.5 * 1.6 }, s => s with { Patch = (300, 300, 400, 40) },
        };
        // Each frame has its own noise seed and the same star seed. The field drifts 3 px in x and
        // −2 px in y per frame.
        var paths = problems.Select((make, i) => TestFrames.Write(make(new FrameSpec
        {
            Width = 1280, Height = 1024, Stars = 400, NoiseSeed = i, OffsetX = 3 * i, OffsetY = -2 * i,
            Cards = new()
            {
                ["OBJECT"] = "NGC 7000", ["FILTER"] = "L", ["EXPTIME"] = 120, ["INSTRUME"] = "Cam",
                ["DATE-OBS"] = $"2026-10-01T21:{i:00}:00", ["FOCALLEN"] = 500, ["XPIXSZ"] = 3.76,
            },
        }), Path.Combine(Folder, $"light_{i}.fits"))).ToList();
        // This file is not analysed by the fixture. Only the example program sees it.
        File.WriteAllText(Path.Combine(Folder, "bad.fits"), "not a frame");

        Results = paths.Select(p => FrameAnalyzer.Analyze(p)).ToList();
        var settings = new RuleSettings();
        foreach (var r in Results) SessionRules.ApplyFrameVerdict(r, settings);
        SessionRules.Apply(Results.Where(r => r.IsLightFrame).ToList(), settings);
    }
}

/// <summary>
/// IClassFixture builds SessionFolder once and passes the same instance to every test in this
/// class.
/// </summary>
public class SessionTests(SessionFolder session) : IClassFixture<SessionFolder>
{
    [Fact]
    public void SessionVerdictsNameEachProblem()
    {
        var r = session.Results;
        Assert.All(r.Take(3), f => Assert.Equal("good", f.Verdict));
        Assert.Contains(r[3].Reasons, s => s.Contains("dimmer than this session's clear frames"));
        Assert.Equal(IssueClass.Clouds, r[3].RejectedFor);
        Assert.Contains(r[4].Reasons, s => s.StartsWith("bright sky"));
        Assert.Contains(r[5].Reasons, s => s.StartsWith("bloated stars"));
        Assert.Contains(r[6].Warnings, s => s.StartsWith("cloud glow?"));
        Assert.All(r.Skip(3).Take(3), f => Assert.Equal("bad", f.Verdict));
        Assert.All(r, f => Assert.True(f.SessionSize == 7 && f.StarRatio > 0));
    }

    [Fact]
    public void ExamplePrintsEveryFrame()
    {
        // Runs the AnalyzeSession program's entry point in-process and captures what it writes to
        // the console.
        var example = System.Reflection.Assembly.Load("AnalyzeSession").EntryPoint!;
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // With no arguments the program returns 2.
            Assert.Equal(2, example.Invoke(null, [Array.Empty<string>()]));
            var model = Path.Combine(AppContext.BaseDirectory, "TinyCnn", "model.onnx");
            Assert.Equal(0, example.Invoke(null, [new[] { "--cnn", model, session.Folder }]));
        }
        finally { Console.SetOut(console); }
        var frames = JsonDocument.Parse(output.ToString()).RootElement.EnumerateArray().ToList();
        // The array holds eight entries: bad.fits first, then the seven light frames in the
        // fixture's order.
        Assert.Equal(8, frames.Count);
        Assert.Contains("not a FITS file", frames[0].GetProperty("Error").GetString());
        var lights = frames.Skip(1).ToList();
        Assert.Equal(session.Results.Select(r => r.Verdict), lights.Select(f => f.GetProperty("Verdict").GetString()));
        Assert.Equal(session.Results.Select(r => r.Reasons.Count), lights.Select(f => f.GetProperty("Reasons").GetArrayLength()));
        Assert.All(lights, f => Assert.Equal("TinyCnn", f.GetProperty("CnnModel").GetString()));
        Assert.All(lights, f => Assert.True(f.GetProperty("StarRatio").GetDouble() > 0));
    }
}
