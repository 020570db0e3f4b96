namespace RenvaRix.Revit.Selection;

/// <summary>
/// Geometry data extracted from a Structural Column element in Revit.
/// </summary>
public class ColumnGeometry
{
    /// <summary>Column mark (identifier in Revit)</summary>
    public string Mark { get; set; } = string.Empty;

    /// <summary>Cross-section width in mm</summary>
    public double WidthMm { get; set; }

    /// <summary>Cross-section depth in mm</summary>
    public double DepthMm { get; set; }

    /// <summary>Column height in mm</summary>
    public double HeightMm { get; set; }

    /// <summary>True if the column section is circular</summary>
    public bool IsCircular { get; set; }
}
