namespace StarQuality.Engine;

/// <summary>The kinds of problem a frame can be rejected for.</summary>
[Flags]
public enum IssueClass
{
    None = 0,
    Roundness = 1,
    Soft = 2,
    Clouds = 4,
    BrightSky = 8,
    LowAltitude = 16,
    All = Roundness | Soft | Clouds | BrightSky | LowAltitude,
}
