using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace StarQuality.Engine;

/// <summary>Neural patch quality: a small CNN exported to ONNX and run through OnnxRuntime.
/// Patch size, patch count and threshold come from model.json beside the model, if present.</summary>
public sealed class CnnScorer : IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;

    public string ModelName { get; }
    public int PatchSize { get; }
    public int MaxPatches { get; }
    public double BadPatchThreshold { get; }
    public const double MaxSkyShare = 0.10;   // allow data 10x the background apart; keeps nebula in range
    public const int StretchVersion = 2;      // asinh, sky-aware

    public CnnScorer(string onnxPath)
    {
        _session = new InferenceSession(onnxPath);
        _inputName = _session.InputMetadata.Keys.First();
        // The model name is the name of the folder holding the .onnx file.
        ModelName = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(onnxPath))) ?? "";
        PatchSize = 128; MaxPatches = 200; BadPatchThreshold = 0.5;
        var meta = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(onnxPath))!, "model.json");
        if (File.Exists(meta))
            using (var doc = JsonDocument.Parse(File.ReadAllText(meta)))
            {
                var r = doc.RootElement;
                // Keys missing from model.json keep the defaults set above.
                if (r.TryGetProperty("patch_size", out var p)) PatchSize = p.GetInt32();
                if (r.TryGetProperty("max_patches", out var m)) MaxPatches = m.GetInt32();
                if (r.TryGetProperty("bad_patch_threshold", out var t)) BadPatchThreshold = t.GetDouble();
            }
    }

    /// <summary>Sky-aware range: the top end is raised so the median sky sits at most maxSkyShare of the way
    /// up from the low end; the range is then mapped through an asinh curve with softening 3.0.</summary>
    public static float[] NormalizeFrame(FitsImage img, double maxSkyShare = MaxSkyShare)
    {
        // Percentile reorders its array in place, so it runs on this copy; the loop below reads
        // img.Data, which keeps its original pixel order.
        var d = (float[])img.Data.Clone();
        double lo = Select.Percentile(d, 0.5), hi = Select.Percentile(d, 99.9);
        double sky = Select.Percentile(d, 50);
        // Example: lo=100, sky=150, share 0.10 gives hi at least 100+50/0.10=600, so the sky maps
        // to 0.10 before the curve.
        hi = Math.Max(hi, lo + (sky - lo) / maxSkyShare);
        // The 1e-9 keeps a flat frame (hi equal to lo) from dividing by zero.
        double scale = hi - lo + 1e-9;
        const double A = 3.0; double k0 = Math.Asinh(A); // asinh(3): the same softening as the preview
        var o = new float[img.Data.Length];
        for (int i = 0; i < o.Length; i++)
        {
            double c = Math.Clamp(img.Data[i], lo, hi);
            c = (c - lo) / scale;
            // Dividing by asinh(3) maps 0 to 0 and 1 to 1, so outputs stay in [0,1].
            o[i] = (float)Math.Clamp(Math.Asinh(c * A) / k0, 0, 1);
        }
        return o;
    }

    /// <summary>Patches around the brightest stars that fit inside the frame.</summary>
    public static List<float[]> ExtractPatches(float[] normalized, int width, int height, List<Star> stars, int patchSize, int maxPatches)
    {
        int half = patchSize / 2;
        var patches = new List<float[]>();
        // Brightest first, so when maxPatches stops the loop the brightest stars are the ones
        // kept.
        foreach (var s in stars.OrderByDescending(s => s.Flux))
        {
            int cx = (int)Math.Round(s.X), cy = (int)Math.Round(s.Y);
            // Stars whose patch would cross a frame edge are skipped rather than padded.
            if (cx - half < 0 || cx + half >= width || cy - half < 0 || cy + half >= height) continue;
            var p = new float[patchSize * patchSize];
            for (int r = 0; r < patchSize; r++)
                Array.Copy(normalized, (long)(cy - half + r) * width + (cx - half), p, r * patchSize, patchSize);
            patches.Add(p);
            if (patches.Count >= maxPatches) break;
        }
        return patches;
    }

    /// <summary>Batched inference, the patch repeated over three channels. Returns P(bad) per patch.</summary>
    public float[] Score(IReadOnlyList<float[]> patches, int batchSize = 64)
    {
        var all = new float[patches.Count];
        int p = PatchSize;
        for (int b0 = 0; b0 < patches.Count; b0 += batchSize)
        {
            int n = Math.Min(batchSize, patches.Count - b0);
            // NCHW layout; every patch must hold PatchSize*PatchSize values, the size
            // ExtractPatches was given.
            var t = new DenseTensor<float>(new[] { n, 3, p, p });
            var span = t.Buffer.Span;
            for (int i = 0; i < n; i++)
            {
                var patch = patches[b0 + i];
                for (int c = 0; c < 3; c++)
                    patch.AsSpan().CopyTo(span.Slice((i * 3 + c) * p * p, p * p));
            }
            using var results = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, t) });
            var logits = results[0].AsTensor<float>();
            for (int i = 0; i < n; i++)
            {
                // Two-class softmax with the larger logit subtracted so Exp cannot overflow.
                // Example: l0=2, l1=0 gives P(bad)=1/(e²+1)≈0.12.
                float l0 = logits[i, 0], l1 = logits[i, 1];
                float m = Math.Max(l0, l1);
                double e0 = Math.Exp(l0 - m), e1 = Math.Exp(l1 - m);
                all[b0 + i] = (float)(e1 / (e0 + e1));
            }
        }
        return all;
    }

    public void ScoreFrame(FitsImage img, FrameResult result)
    {
        var nf = NormalizeFrame(img, MaxSkyShare);
        var patches = ExtractPatches(nf, img.Width, img.Height, result.Stars, PatchSize, MaxPatches);
        result.CnnPatches = patches.Count;
        result.CnnModel = ModelName;
        result.CnnStretch = StretchVersion;
        // With no usable patches only the verdict is set; the bad-fraction and mean-probability
        // fields are left untouched.
        if (patches.Count == 0) { result.CnnVerdict = "unknown"; return; }
        var probs = Score(patches);
        // A patch counts as bad above 0.5; BadPatchThreshold applies to the resulting fraction.
        result.CnnBadFraction = Math.Round(probs.Count(x => x > 0.5) / (double)probs.Length, 3);
        result.CnnMeanBadProb = Math.Round(probs.Average(), 3);
        result.CnnVerdict = result.CnnBadFraction > BadPatchThreshold ? "bad" : "good";
    }

    public void Dispose() => _session.Dispose();
}
