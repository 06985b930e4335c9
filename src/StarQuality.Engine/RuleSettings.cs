/*
 * Holds the init-only thresholds and counts used to judge frames; every value is fixed once the
 * object is built, and all but MaxFwhm and MaxFwhmInPixels carry non-zero defaults.
 */
namespace StarQuality.Engine;

public sealed class RuleSettings
{
    /// <summary>
    /// Defaults to IssueClass.All.
    /// </summary>
    public IssueClass RejectFor { get; init; } = IssueClass.All;
    public double MaxFwhm         { get; init; }     // 0 = disabled
    public bool   MaxFwhmInPixels { get; init; }

    /// <summary>
    /// No range checks are made here, so the code that reads these values must handle zero or
    /// negative settings.
    /// </summary>
    public double CoherentEllip        { get; init; } = 0.15;
    public double CloudGlow            { get; init; } = 0.20;
    public double FwhmRatio            { get; init; } = 1.30;
    public double StarCountRatio       { get; init; } = 0.50;
    public double SkyRatio             { get; init; } = 2.00;
    public double CombinedStarRatio    { get; init; } = 0.65;
    public double TransparencyLoss     { get; init; } = 0.20;
    public double HaloRatio            { get; init; } = 1.30;
    public double CombinedSkyRatio     { get; init; } = 1.50;

    public double InstrumentFloorFraction { get; init; } = 0.6;

    /// <summary>
    /// Altitude is held in degrees, while SoftFwhmArcsec below is in arcseconds.
    /// </summary>
    public double MinAltitudeDeg   { get; init; } = 20.0;
    public int    MinSessionFrames { get; init; } = 5;

    public double SoftFwhmArcsec      { get; init; } = 6.5;
    public double MaxScaleForSoftCheck { get; init; } = 2.0;

    public double RigSoftRatio     { get; init; } = 1.6;   // rig FWHM vs its own proven-focus baseline
    /// <summary>
    /// These minimums are frame counts, so they are ints, unlike the ratio thresholds.
    /// </summary>
    public int    RigBaselineMinFrames { get; init; } = 20;
    public int    FilterFactorMinFrames { get; init; } = 10;
    public double FocusDriftRatio  { get; init; } = 1.15;  // usable > this × night's best
    /// <summary>
    /// Also a frame count, paired with FocusDriftRatio above.
    /// </summary>
    public int    FocusDriftRun    { get; init; } = 3;
}
