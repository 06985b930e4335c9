/*
 * Gives q-th percentiles by quickselect, interpolating linearly between the two ranks that bracket
 * the requested position.
 */
namespace StarQuality.Engine;

/// <summary>Percentiles by quickselect. The array is partially reordered in place.</summary>
public static class Select
{
    public static double Percentile(float[] values, double q)
    {
        if (values.Length == 0) return 0;
        // q is a percent from 0 to 100: for 10 values and q = 50, pos = 4.5, so the 5th and 6th
        // smallest are averaged.
        double pos = q / 100 * (values.Length - 1);
        int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
        double a = NthElement(values, lo);
        if (lo == hi) return a;
        double b = NthElement(values, hi);
        return a + (pos - lo) * (b - a);
    }

    private static float NthElement(float[] values, int n)
    {
        int left = 0, right = values.Length - 1;
        var rng = new Random(12345); // fixed seed: repeatable pivots
        while (left < right)
        {
            float pivot = values[left + rng.Next(right - left + 1)];
            int i = left, j = right;
            while (i <= j)
            {
                while (values[i] < pivot) i++;
                while (values[j] > pivot) j--;
                if (i <= j)
                {
                    (values[i], values[j]) = (values[j], values[i]);
                    i++; j--;
                }
            }
            // Up to j the values are at most the pivot, and from i on at least it; the search
            // continues on n's side, and an n between them equals the pivot.
            if (n <= j) right = j;
            else if (n >= i) left = i;
            else break;
        }
        return values[n];
    }
}
