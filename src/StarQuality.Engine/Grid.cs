namespace StarQuality.Engine;

/// <summary>
/// A background-grid's values with their dimensions.
/// </summary>
public sealed class Grid
{
    public required float[] Values { get; init; }
    public required int Rows { get; init; }
    public required int Cols { get; init; }

    /// <summary>Value at (row, col).</summary>
    public double this[int r, int c] => Values[r * Cols + c];
    public int Length => Values.Length;

    public static Grid FromArray(float[] values, int rows, int cols)
        => new() { Values = values, Rows = rows, Cols = cols };
}
