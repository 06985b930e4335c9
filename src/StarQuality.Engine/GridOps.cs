namespace StarQuality.Engine;

/// <summary>Operations on background grids and on lists of values.</summary>
public static class GridOps
{
    /// <summary>The per-cell median across grids of one size.</summary>
    public static Grid Median(List<Grid> grids)
    {
        var first = grids[0];
        var values = new float[first.Length];
        for (int i = 0; i < values.Length; i++)
            values[i] = (float)Stats.Median(grids.Select(g => (double)g.Values[i]));
        return Grid.FromArray(values, first.Rows, first.Cols);
    }

    /// <summary>
    /// Each cell's residual, in cell order, from the least-squares fit
    /// values = a + b * reference + c * column + d * row over the cells where both grids have a value;
    /// NaN where either grid is NaN.
    /// </summary>
    public static IEnumerable<double> FitResidual(double[] values, double[] reference, int rows, int cols)
    {
        var cells = Enumerable.Range(0, rows * cols)
            .Where(i => !double.IsNaN(values[i]) && !double.IsNaN(reference[i])).ToList();
        var residual = cells.Select(i => values[i]).ToArray();
        // Project out each basis vector in turn (modified Gram-Schmidt); one that the others
        // already span (a flat reference, a single row) has nothing left and is passed over.
        var basis = new List<double[]>();
        void ProjectOut(double[] v)
        {
            foreach (var q in basis)
            {
                double dot = Dot(v, q);
                for (int k = 0; k < v.Length; k++) v[k] -= dot * q[k];
            }
        }
        foreach (Func<int, double> term in new Func<int, double>[] { _ => 1.0, i => reference[i], i => i % cols, i => i / cols })
        {
            var v = cells.Select(term).ToArray();
            double scale = Math.Sqrt(Dot(v, v));
            ProjectOut(v);
            double norm = Math.Sqrt(Dot(v, v));
            if (norm <= 1e-9 * scale) continue;
            for (int k = 0; k < v.Length; k++) v[k] /= norm;
            basis.Add(v);
        }
        ProjectOut(residual);
        var result = Enumerable.Repeat(double.NaN, rows * cols).ToArray();
        for (int k = 0; k < cells.Count; k++) result[cells[k]] = residual[k];
        return result;
    }

    private static double Dot(double[] a, double[] b)
    {
        double s = 0;
        for (int k = 0; k < a.Length; k++) s += a[k] * b[k];
        return s;
    }

    /// <summary>The q-th percentile (0 to 100), linear between the order statistics; 0 when empty.
    /// The caller's list keeps its order.</summary>
    public static double Percentile(List<double> values, double q)
    {
        if (values.Count == 0) return 0;
        var sorted = values.Order().ToArray();
        double pos = q / 100 * (sorted.Length - 1);
        int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
        return sorted[lo] + (pos - lo) * (sorted[hi] - sorted[lo]);
    }
}
