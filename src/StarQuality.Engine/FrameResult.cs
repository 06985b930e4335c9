using System.Text.Json.Serialization;

namespace StarQuality.Engine;

/// <summary>
/// The analysis of one FITS frame.
/// </summary>
public sealed class FrameResult
{
    // ---- point-source / star metrics --------------------------------------

    /// <summary>Number of stars discovered in this frame.</summary>
    public int NStars { get; set; }

    /// <summary>Number of discovered stars whose raw peak is below the saturation threshold.</summary>
    public int UnsaturatedStars { get; set; }

    /// <summary>Median full-width-at-half-maximum over the measured stars, in pixels.</summary>
    public double MedianFwhm { get; set; }

    /// <summary>Median PSF FWHM; null when the PSF fit was not available.</summary>
    public double? PsfFwhm { get; set; }

    /// <summary>True once the star-size measurements for this frame have been computed.</summary>
    public bool Measured { get; set; }

    /// <summary>Median half-flux radius over the measured stars, in pixels.</summary>
    public double MedianHfr { get; set; }

    /// <summary>Standard deviation of the per-star HFR values.</summary>
    public double HfrStDev { get; set; }

    /// <summary>Number of stars that contributed an HFR value.</summary>
    public int HfrStars { get; set; }

    /// <summary>Magnitude of the coherent (image-wide) ellipticity vector.</summary>
    public double CoherentEllip { get; set; }

    /// <summary>Pixel resolution in arcseconds per pixel; null without a usable pixel-scale source.</summary>
    public double? PixelScale { get; set; }

    /// <summary>PSF FWHM when positive, otherwise the image-wide <see cref="MedianFwhm"/>.</summary>
    [JsonIgnore]
    public double StarFwhm => PsfFwhm is double p && p > 0 ? p : MedianFwhm;

    /// <summary>FWHM converted to arcseconds; null without a usable <see cref="PixelScale"/>.</summary>
    public double? FwhmArcsec
    {
        // Rounded to two decimals.
        get => PixelScale is double ps && ps > 0 && StarFwhm > 0
            ? Math.Round(StarFwhm * ps, 2)
            : null;
    }

    /// <summary>Dominant direction of trailing star elongation, in degrees.</summary>
    public double TrailAngle { get; set; }

    /// <summary>Median directional trailing ratio.</summary>
    public double WEllipMedian { get; set; }

    /// <summary>Number of measured stars used for shape measurements.</summary>
    public int NShapeStars { get; set; }

    /// <summary>Background median level.</summary>
    public double SkyLevel { get; set; }

    // ---- file information -------------------------------------------------

    /// <summary>File read error, when the frame could not be opened.</summary>
    public string? Error { get; set; }

    /// <summary>Instrument (camera) name from the FITS header.</summary>
    public string? Instrument { get; set; }

    /// <summary>Observed object name from the FITS header.</summary>
    public string? Object { get; set; }

    /// <summary>Filter name from the FITS header.</summary>
    public string? Filter { get; set; }

    /// <summary>Exposure time from the FITS header, in seconds.</summary>
    public string? ExpTime { get; set; }

    /// <summary>Observation date from the FITS header.</summary>
    public string? DateObs { get; set; }

    /// <summary>Pier side from the FITS header, when present.</summary>
    public string? PierSide { get; set; }

    /// <summary>Target altitude above the horizon (deg); null when unavailable.</summary>
    public double? Altitude { get; set; }

    /// <summary>Airmass; null when unavailable.</summary>
    public double? Airmass { get; set; }

    /// <summary>Frame analysis verdict.</summary>
    public string? Verdict { get; set; } = "unknown";

    /// <summary>Rejection causes, in evidence order.</summary>
    public List<string> Reasons { get; set; } = new();

    /// <summary>Non-fatal warnings, in evidence order.</summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>Image type from the FITS header.</summary>
    public string? ImageType { get; set; }

    /// <summary>Image width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Image height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>Native bit depth declared by the FITS BITPIX keyword.</summary>
    public int? BitDepth { get; set; }

    /// <summary>Issue class the frame was rejected for.</summary>
    [JsonIgnore]
    public IssueClass RejectedFor { get; set; }

    /// <summary>True when the frame is unusable.</summary>
    [JsonIgnore]
    public bool Unusable { get; set; }

    /// <summary>On-disk byte size of the analysed file.</summary>
    [JsonIgnore]
    public long FileSize { get; set; }

    /// <summary>PSF FWHM divided by the session reference.</summary>
    public double? FwhmRatio { get; set; }

    /// <summary>Halo spread of the PSF.</summary>
    public double? HaloSpread { get; set; }

    /// <summary>Halo spread relative to the session's median halo spread.</summary>
    public double? HaloRatio { get; set; }

    /// <summary>Whole-rig FWHM ratio retained for context.</summary>
    public double? RigFwhmRatio { get; set; }

    /// <summary>Frame star-count ratio to the session reference.</summary>
    public double? StarRatio { get; set; }

    /// <summary>Low-frequency cloud signal.</summary>
    public double? CloudGlow { get; set; }

    /// <summary>Cloud / transparency indicator.</summary>
    public double? Transparency { get; set; }

    /// <summary>Session-relative transparency loss.</summary>
    public double? TransparencyLoss { get; set; }

    /// <summary>Frame background median relative to the session reference.</summary>
    public double? SkyRatio { get; set; }

    /// <summary>Accepted light frames in the session.</summary>
    public int SessionSize { get; set; }

    /// <summary>True when session checks are unavailable.</summary>
    public bool SessionUnchecked { get; set; }

    /// <summary>True when cloud checks are unavailable.</summary>
    public bool CloudUnchecked { get; set; }

    /// <summary>Background noise estimate.</summary>
    public double BackgroundNoise { get; set; }

    /// <summary>CNN bad fraction.</summary>
    public double? CnnBadFraction { get; set; }

    /// <summary>Mean CNN bad probability.</summary>
    public double? CnnMeanBadProb { get; set; }

    /// <summary>Number of CNN tiles evaluated; 0 when the CNN did not run.</summary>
    public int CnnPatches { get; set; }

    /// <summary>CNN's own verdict, independent of <see cref="Verdict"/>.</summary>
    public string? CnnVerdict { get; set; }

    /// <summary>Model the CNN ran, or null when it did not run.</summary>
    public string? CnnModel { get; set; }

    /// <summary>
    /// This property is not marked JsonIgnore, so it is written out with the rest of the result
    /// when serialised.
    /// </summary>
    public int CnnStretch { get; set; }

    /// <summary>The analysis grid downsample in effect for this frame; 1 for full resolution.</summary>
    public int AnalysisBin { get; set; } = 1;

    /// <summary>Background estimation grid, if produced.</summary>
    [JsonIgnore]
    public Grid? BackgroundMap { get; set; }

    /// <summary>True when this frame is a light frame (Object &quot;Snapshot&quot; is excepted).</summary>
    public bool IsLightFrame =>
        (string.IsNullOrEmpty(ImageType) || ImageType.StartsWith("LIGHT", StringComparison.OrdinalIgnoreCase))
        && !string.Equals(Object, "Snapshot", StringComparison.OrdinalIgnoreCase);

    /// <summary>Full path of the analysed file.</summary>
    public string Path { get; set; } = "";

    /// <summary>Raw FITS header cards.</summary>
    [JsonIgnore]
    public Dictionary<string, string> Header { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The measured stars.</summary>
    [JsonIgnore]
    public List<Star> Stars { get; set; } = new();
}
