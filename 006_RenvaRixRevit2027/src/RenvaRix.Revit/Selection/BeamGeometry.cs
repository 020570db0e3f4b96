namespace RenvaRix.Revit.Selection;

/// <summary>
/// Geometry data extracted from a Structural Framing (Beam) element in Revit.
/// </summary>
public class BeamGeometry
{
    /// <summary>Beam mark (identifier in Revit)</summary>
    public string Mark { get; set; } = string.Empty;

    /// <summary>Span length in mm</summary>
    public double SpanMm { get; set; }

    /// <summary>Cross-section width in mm</summary>
    public double WidthMm { get; set; }

    /// <summary>Cross-section depth in mm</summary>
    public double DepthMm { get; set; }

    /// <summary>Section type, "Rectangular" by default</summary>
    public string SectionType { get; set; } = "Rectangular";

    /// <summary>Left support type, "Pinned" by default</summary>
    public string LeftSupportType { get; set; } = "Pinned";

    /// <summary>Right support type, "Pinned" by default</summary>
    public string RightSupportType { get; set; } = "Pinned";
}
