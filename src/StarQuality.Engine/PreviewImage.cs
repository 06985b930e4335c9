namespace StarQuality.Engine;

/// <summary>An 8-bit grey picture, row-major, top row first.</summary>
public sealed class PreviewImage
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] Pixels { get; init; }
}
