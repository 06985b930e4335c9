namespace StarQuality.Engine;

/// <summary>A star found in a frame, with its measurements; the analysis writes its shape back onto it.</summary>
public sealed class Star
{
    /// <summary>Sub-pixel centroid column.</summary>
    public required double X { get; init; }

    /// <summary>Sub-pixel centroid row, counted from the file's first row.</summary>
    public required double Y { get; init; }

    /// <summary>Background-subtracted flux.</summary>
    public double Flux { get; init; }

    /// <summary>Detection FWHM from the star's second moments, in pixels.</summary>
    public double Fwhm { get; init; }

    /// <summary>True when the star's raw peak reached the saturation level.</summary>
    public bool IsSaturated { get; init; }

    /// <summary>Adaptive PSF FWHM in pixels; NaN until measured.</summary>
    public double PsfFwhm { get; set; } = double.NaN;

    /// <summary>Weighted ellipticity; NaN until measured.</summary>
    public double WEllip { get; set; } = double.NaN;

    /// <summary>Weighted position angle of the elongation, in degrees [0, 180).</summary>
    public double WAngle { get; set; }
}
