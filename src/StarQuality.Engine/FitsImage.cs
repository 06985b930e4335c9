/*
 * Holds a decoded image as a flat row-major float array with its header cards, and reads header
 * values by trying keys in turn.
 */
using System.Globalization;

namespace StarQuality.Engine;

public sealed class FitsImage
{
    public required float[] Data { get; init; }     // row-major, top-down (row 0 = first row of the file)
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required Dictionary<string, string> Header { get; init; }
    public float this[int y, int x] => Data[y * Width + x];
    public string? Get(params string[] keys)
    {
        foreach (var k in keys)
            if (Header.TryGetValue(k, out var v) && v.Length > 0) return v;
        return null;
    }
    /// <summary>
    /// Null when no key has a value or the value is not an invariant-culture number.
    /// </summary>
    public double? GetDouble(params string[] keys) =>
        double.TryParse(Get(keys), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
