namespace StarQuality.Engine;

/// <summary>Stacked star profiles for the preview.</summary>
public static class StarProfile
{
    /// <summary>
    /// The mean PSF of up to <paramref name="maxStars"/> of the stars, brightest first: each a
    /// (2*half+1)-pixel cutout around its rounded centroid, less the median of the cutout's border,
    /// divided by its flux; stars whose cutout leaves the frame, or holds a pixel brighter than the
    /// star's own peak, are skipped. The mean is scaled to its peak, stretched by asinh(3v)/asinh(3)
    /// to bytes and magnified <paramref name="magnify"/> times. With no star stacked, a black image
    /// of the same size. Count is the number stacked.
    /// </summary>
    public static (PreviewImage Image, int Count) Stack(FitsImage img, IReadOnlyList<Star> stars, int half, int magnify, int maxStars)
    {
        int size = 2 * half + 1, count = 0;
        var mean = new double[size * size];
        var cut = new double[size * size];
        foreach (var s in stars.OrderByDescending(s => s.Flux))
        {
            if (count == maxStars) break;
            int cx = (int)Math.Round(s.X), cy = (int)Math.Round(s.Y);
            if (cx - half < 0 || cy - half < 0 || cx + half >= img.Width || cy + half >= img.Height) continue;
            for (int i = 0; i < size; i++)
                for (int j = 0; j < size; j++)
                    cut[i * size + j] = img[cy - half + i, cx - half + j];
            // A brighter neighbour in the cutout would outweigh the star itself once divided by its flux.
            int peakAt = Array.IndexOf(cut, cut.Max());
            if (Math.Abs(peakAt / size - half) > 1 || Math.Abs(peakAt % size - half) > 1) continue;
            double bkg = Stats.Median(cut.Where((_, k) => k / size is 0 || k / size == size - 1 || k % size is 0 || k % size == size - 1));
            for (int k = 0; k < cut.Length; k++) mean[k] += (cut[k] - bkg) / s.Flux;
            count++;
        }
        double peak = mean.Max();
        int outSize = size * magnify;
        var pixels = new byte[outSize * outSize];
        if (count > 0 && peak > 0)
            for (int y = 0; y < outSize; y++)
                for (int x = 0; x < outSize; x++)
                {
                    double v = Math.Clamp(mean[y / magnify * size + x / magnify] / peak, 0, 1);
                    pixels[y * outSize + x] = (byte)Math.Round(255 * Math.Asinh(3 * v) / Math.Asinh(3));
                }
        return (new PreviewImage { Width = outSize, Height = outSize, Pixels = pixels }, count);
    }
}
