/*
 * Collects one member's rebar result: bar definitions, warnings, code references, notes and
 * calculation audit entries, plus longitudinal steel area, gross concrete area, percentage limits
 * and an optional axial check. The list members are get-only and created empty, so callers add to
 * them rather than replace them.
 */
namespace RenvaRix.Core.Models;

public class RebarOutput
{
    public string MemberMark { get; set; } = string.Empty;
    public string ElementCategory { get; set; } = "Other";
    public List<RebarDefinition> Bars { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> CodeReferences { get; } = new();
    public List<string> Notes { get; } = new();
    public List<RenvaRix.Core.Codes.CalcResult> CalcAudit { get; } = new();
    public bool IsNominal { get; set; }
    public StockLength? StockLength { get; set; }
    /// <summary>
    /// Defaults to "SANS 51992-1", the same code that AxialCheckResult's default clause names.
    /// </summary>
    public string ActiveCode { get; set; } = "SANS 51992-1";
    /// <summary>CODE-NEUTRAL normative reference for the MinAsPct/MaxAsPct gate.
    /// Display-only metadata.</summary>
    public string AsPctClauseRef { get; set; } = "";
    public double ConcreteVolumeM3 { get; set; }
    /// <summary>
    /// Stays -1 until set to a lift's index, so a whole-element output can be told apart from a
    /// per-lift one.
    /// </summary>
    public int LiftIndex { get; set; } = -1;
    public ElementKind ElementKind { get; set; }
    public double LongAsMm2 { get; set; }
    public double GrossAcMm2 { get; set; }
    public double MinAsPctRequired { get; set; }
    public double MaxAsPctAllowed { get; set; }
    public AxialCheckResult? AxialCheck { get; set; }
    public double? LiftZBottomMm { get; set; }
    public double? LiftZTopMm { get; set; }
    /// <summary>Host's depth (cross-section dimension, mm).</summary>
    public double? HostDepthMm { get; set; }
}
