/*
 * Carries a beam's span, width, depth in millimetres, its mark, and both support types, which
 * default to "Pinned".
 */
namespace RenvaRix.Core.Models;

public class BeamGeometryDto
{
    public double SpanMm { get; set; }
    public double WidthMm { get; set; }
    public double DepthMm { get; set; }
    public string LeftSupportType { get; set; } = "Pinned";
    public string RightSupportType { get; set; } = "Pinned";
    public string Mark { get; set; } = string.Empty;
}
