/*
 * Finds a star's flux-weighted centroid and principal-axis spreads in a row-major w-by-h cutout,
 * using one pass for the centroid and a second for the moments about it.
 */
namespace StarQuality.Engine;

public static class Moments
{
    public static (double X, double Y, double Major, double Minor) Measure(double[] cutout, int w, int h)
    {
        double flux = 0;
        foreach (double v in cutout) flux += v;
        // A non-positive total would divide by zero or flip signs, so the cutout centre and unit
        // axes are returned instead.
        if (flux <= 0) return (w / 2.0, h / 2.0, 1, 1);

        double sx = 0, sy = 0;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            double v = cutout[y * w + x];
            sx += x * v; sy += y * v;
        }
        double cx = sx / flux, cy = sy / flux;

        double mxx = 0, myy = 0, mxy = 0;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            double v = cutout[y * w + x], dx = x - cx, dy = y - cy;
            mxx += dx * dx * v; myy += dy * dy * v; mxy += dx * dy * v;
        }
        mxx /= flux; myy /= flux; mxy /= flux;

        // b is the trace and d the determinant of the covariance matrix; disc is clamped at zero
        // so rounding cannot make the square root fail.
        double b = mxx + myy, d = mxx * myy - mxy * mxy;
        double disc = Math.Max(0, b * b / 4 - d);
        double l1 = b / 2 + Math.Sqrt(disc);    // major^2
        double l2 = b / 2 - Math.Sqrt(disc);    // minor^2
        // The axes are floored at 1 and 0.1, so a single-pixel star still gives a finite
        // major/minor ratio.
        return (cx, cy, Math.Max(1, Math.Sqrt(Math.Abs(l1))), Math.Max(0.1, Math.Sqrt(Math.Abs(l2))));
    }
}
