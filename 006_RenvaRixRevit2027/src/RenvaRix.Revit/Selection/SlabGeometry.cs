namespace RenvaRix.Revit.Selection;

/// <summary>
/// Geometry data extracted from a Floor (slab) element in Revit.
/// </summary>
public class SlabGeometry
{
    /// <summary>Floor mark (identifier in Revit)</summary>
    public string Mark { get; set; } = string.Empty;

    /// <summary>Slab thickness in mm</summary>
    public double ThicknessMm { get; set; }

    /// <summary>Span in X axis in mm</summary>
    public double SpanXMm { get; set; }

    /// <summary>Span in Y axis in mm</summary>
    public double SpanYMm { get; set; }
}
