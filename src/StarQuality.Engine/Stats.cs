namespace StarQuality.Engine;

/// <summary>Robust statistics that leave the caller's data in its order.</summary>
public static class Stats
{
    /// <summary>The median: the mean of the two middle values for an even count; NaN when empty.</summary>
    public static double Median(IEnumerable<double> values) => MedianInPlace(values.ToArray());

    /// <summary>The median of a span, as <see cref="Median(IEnumerable{double})"/>.</summary>
    public static double Median(ReadOnlySpan<double> values) => MedianInPlace(values.ToArray());

    private static double MedianInPlace(double[] a)
    {
        if (a.Length == 0) return double.NaN;
        Array.Sort(a);
        int m = a.Length / 2;
        return a.Length % 2 == 1 ? a[m] : (a[m - 1] + a[m]) / 2;
    }
}
