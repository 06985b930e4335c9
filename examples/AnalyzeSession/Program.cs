// Analyses a night's FITS frames and prints each frame's measurements and verdict as JSON.
// Usage: AnalyzeSession [--cnn path/to/model.onnx] <frame.fits | folder>...
using System.Text.Json;
using StarQuality.Engine;

// Expands the arguments into frame paths (a folder gives its sorted .fit/.fits/.fts files),
// analyses the frames in parallel and prints every result as JSON. A frame that fails with an I/O,
// format or access error keeps an entry carrying the message. Measured frames get their frame
// verdicts first, then the measured light frames go through the session rules.
string? model = null;
var frames = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    // A trailing --cnn with no path after it falls through and is taken as a frame path.
    if (args[i] == "--cnn" && i + 1 < args.Length) model = args[++i];
    else if (Directory.Exists(args[i]))
        frames.AddRange(Directory.EnumerateFiles(args[i])
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".fit" or ".fits" or ".fts").Order());
    else frames.Add(args[i]);
}
if (frames.Count == 0)
{
    Console.Error.WriteLine("usage: AnalyzeSession [--cnn path/to/model.onnx] <frame.fits | folder>...");
    return 2;
}

using var cnn = model is null ? null : new CnnScorer(model);
var results = new FrameResult[frames.Count];
// The worker count is planned from the first frame alone. Each worker writes only its own slot, so
// the results keep the argument order.
Parallel.For(0, frames.Count, new ParallelOptions { MaxDegreeOfParallelism = FrameAnalyzer.PlanWorkers(frames[0]) }, i =>
{
    try { results[i] = FrameAnalyzer.Analyze(frames[i], cnn); }
    catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
    {
        results[i] = new FrameResult { Path = frames[i], Error = e.Message };
    }
});

var settings = new RuleSettings();
foreach (var r in results.Where(r => r.Measured)) SessionRules.ApplyFrameVerdict(r, settings);
SessionRules.Apply(results.Where(r => r.Measured && r.IsLightFrame).ToList(), settings);
Console.WriteLine(JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
return 0;
