namespace RenvaRix.Revit.Selection;

/// <summary>
/// Geometry data extracted from a Structural Wall element in Revit.
/// </summary>
public class WallGeometry
{
    /// <summary>Wall mark (identifier in Revit)</summary>
    public string Mark { get; set; } = string.Empty;

    /// <summary>Wall thickness in mm</summary>
    public double ThicknessMm { get; set; }

    /// <summary>Wall height in mm</summary>
    public double HeightMm { get; set; }

    /// <summary>Wall length in mm</summary>
    public double LengthMm { get; set; }
}
