/*
 * Designs slab reinforcement for one panel strip of width SlabWidthMm. Design sends TwoWay slabs
 * to DesignTwoWay and every other type to DesignOneWay. Each path works out effective depth and
 * minimum steel, derives spacing and bar counts, and adds bottom bars. It then adds top bars
 * through AddTopBars when asked, runs splicing last so it sees every bar, and fills the
 * steel-ratio summary fields. No state is kept between calls; each Design call fills its own new
 * RebarOutput.
 */
using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Core.ShapeCodes;

namespace RenvaRix.Core.Engines;

public class SlabRebarInput
{
    public string MemberMark { get; set; } = "S1";
    public SlabType SlabType { get; set; }
    public SlabPanelType PanelType { get; set; }
    public SlabTopZone TopZone { get; set; } = SlabTopZone.Edge;
    public SupportType SupportLeft { get; set; }
    public SupportType SupportRight { get; set; }
    public SupportType SupportTop { get; set; }
    public SupportType SupportBot { get; set; }
    public double ThicknessMm { get; set; } = 200;
    public double SpanXMm { get; set; } = 4500;
    public double SpanYMm { get; set; } = 6000;
    public double SlabWidthMm { get; set; } = 1000;
    public ConcreteClass Concrete { get; set; } = ConcreteClass.C25_30;
    public SteelGrade Grade { get; set; } = SteelGrade.Y450;
    public CoverSpec Cover { get; set; } = new() { CoverNominal = 25 };
    /// <summary>
    /// A bar diameter of zero or less is auto-selected: principal from AutoSlabDia, distribution as
    /// max(8, principal−2), top equal to principal.
    /// </summary>
    public int PrincipalBarDiaMm { get; set; } = 12;
    public int DistributionBarDiaMm { get; set; } = 10;
    public int TopBarDiaMm { get; set; } = 12;
    public double BottomSpacingMm { get; set; }      // 0 = auto
    public double TopSpacingMm { get; set; }         // 0 = bottom spacing
    public bool HasTopReinforcement { get; set; } = true;
    public double MEdXKNm { get; set; }
    public double MEdYKNm { get; set; }
    public bool NominalMode { get; set; }
    public StockLength? StockLength { get; set; }
    public DesignCodeId DesignCode { get; set; }
}

public class SlabRebarEngine
{
    public RebarOutput Design(SlabRebarInput input)
    {
        var output = new RebarOutput { MemberMark = input.MemberMark, IsNominal = input.NominalMode };
        // Only SlabType.TwoWay takes the two-way path; every other slab type is treated as
        // one-way.
        return input.SlabType != SlabType.TwoWay ? DesignOneWay(input, output) : DesignTwoWay(input, output);
    }

    private RebarOutput DesignOneWay(SlabRebarInput input, RebarOutput output)
    {
        var h = input.ThicknessMm; var cv = input.Cover.CoverNominal; var b = input.SlabWidthMm;
        var fctm = MaterialProperties.Fctm(input.Concrete); var fyk = MaterialProperties.Fyk(input.Grade);
        int dP = input.PrincipalBarDiaMm > 0 ? input.PrincipalBarDiaMm : AutoSlabDia(h);
        int dD = input.DistributionBarDiaMm > 0 ? input.DistributionBarDiaMm : Math.Max(8, dP - 2);
        int dT = input.TopBarDiaMm > 0 ? input.TopBarDiaMm : dP;
        var dEff = h - cv - dP * 0.5;
        // Minimum steel is the larger of the fctm/fyk term and 0.13 % of b·d. With the defaults
        // (h=200, cover 25, ø12), dEff is 169 and the 0.13 % term is 219.7 mm².
        var asMin = Math.Max(0.26 * (fctm / fyk) * b * dEff, 0.0013 * b * dEff);
        var sMax = Math.Min(3.0 * h, 400);
        // Spacing puts enough one-bar areas in width b to reach asMin, rounds down to 25 mm and
        // clamps to [max(20, φ), min(3h, 400)]. Example: 113.1·1000/219.7 = 514.8 → 500, clamped
        // to 400.
        var sPrinc = input.BottomSpacingMm > 0 ? input.BottomSpacingMm : Clamp(RndDn(BarArea(dP) * b / asMin, 25), Math.Max(20, dP), sMax);
        // The +1 places a bar at both edges of the width: with 1000/400, n = 3 + 1 = 4.
        int n = (int)Math.Ceiling(b / sPrinc) + 1;

        var lbD = AnchorageRules.DesignAnchorageLength(input.Concrete, input.Grade, dP, true);
        _ = AnchorageRules.LapLength(input.Concrete, input.Grade, dP, 50.0, true);

        // End spans get cranked SC-37 bars at full count plus half as many straight SC-20 bars (at
        // least 2) at double spacing. For a 4500 span, A = 3600 (0.8L) and B = h − 2·cover = 150.
        if (input.PanelType == SlabPanelType.EndSpan)
        {
            var shortA = RndUp(input.SpanXMm * 0.8, 25); var shortB = RndUp(h - 2 * cv, 25);
            var shortCut = RndUp(input.SpanXMm + lbD + cv, 25);
            output.Bars.Add(new RebarDefinition { BarMark = "B1", Zone = "Bottom-EndSpan Cranked (SC-37)", Diameter = (BarDiameter)dP, Grade = input.Grade, ShapeCode = "37", Count = n, A = shortA, B = shortB, CuttingLength = shortCut, Spacing = sPrinc, Note = $"B1 — End span cranked bars (SC-37) @ {sPrinc:F0} c/c. Layer 1 bottom. Crank at 0.2L from simple support." });
            var longCut = RndUp(input.SpanXMm + 2 * lbD, 25);
            output.Bars.Add(new RebarDefinition { BarMark = "B2", Zone = "Bottom-EndSpan Straight Alt (SC-20)", Diameter = (BarDiameter)dP, Grade = input.Grade, ShapeCode = "20", Count = (int)Math.Max(2, Math.Ceiling(n * 0.5)), A = longCut, CuttingLength = longCut, Spacing = sPrinc * 2, Note = $"B2 — Straight alternate bottom bars (SC-20) layer 2. Continuity over internal support." });
            output.CodeReferences.Add("SANS 51992-1 Cl. 9.3.1.2 — end span bottom: SC-37 + SC-20 alternate");
        }
        else
        {
            // Internal-span bars are the span plus one anchorage length at each end, rounded up to
            // 25 mm.
            var barA = RndUp(input.SpanXMm + 2 * lbD, 25);
            output.Bars.Add(new RebarDefinition { BarMark = "B1", Zone = "Bottom-InternalSpan (SC-20)", Diameter = (BarDiameter)dP, Grade = input.Grade, ShapeCode = "20", Count = n, A = barA, CuttingLength = barA, Spacing = sPrinc, Note = $"B1 — Internal span straight bars (SC-20) @ {sPrinc:F0} c/c. Bottom layer 1." });
            output.CodeReferences.Add("SANS 51992-1 Cl. 9.3.1.2 — internal span bottom: SC-20");
        }

        // Top reinforcement
        if (input.HasTopReinforcement)
        {
            // An unset top spacing reuses the bottom principal spacing, and the top count uses the
            // same edge-to-edge +1 rule.
            var sTop = input.TopSpacingMm > 0 ? input.TopSpacingMm : sPrinc;
            int nTop = (int)Math.Ceiling(b / sTop) + 1;
            AddTopBars(input, output, dT, nTop, sTop, lbD, 1);
        }

        // Distribution
        var sDist_Max = Math.Min(3.5 * h, 450);
        // Distribution spacing gives 20 % of the total principal area n·BarArea(dP) across width
        // b. Example: 0.2·4·113.1 = 90.5, so a ø10 bar gives 78.5·1000/90.5 = 867.6 → 850, then it
        // is capped at min(3.5h, 450) = 450.
        var sDist = Clamp(RndDn(BarArea(dD) * b / (0.2 * n * BarArea(dP)), 25), 25, sDist_Max);
        // Distribution bars run across the span, so they are counted along SpanXMm: 4500/450 gives
        // 10 + 1 = 11 bars.
        int nDist = (int)Math.Ceiling(input.SpanXMm / sDist) + 1;
        // Each distribution bar is the width plus max(200, 10φ) at each end: 1000 + 2·200 = 1400.
        var dLen = RndUp(b + 2 * Math.Max(200, 10 * dD), 25);
        output.Bars.Add(new RebarDefinition { BarMark = "D1", Zone = "Distribution (SC-20)", Diameter = (BarDiameter)dD, Grade = input.Grade, ShapeCode = "20", Count = nDist, A = dLen, CuttingLength = dLen, Spacing = sDist, Note = $"Distribution bars (SC-20) @ {sDist:F0} c/c (≥20% principal). Cl. 9.3.1.1." });
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.3.1.1 — distribution ≥ 20% principal");

        // Check stock length for splices
        if (input.StockLength.HasValue)
            SplicingEngine.Apply(output, input.StockLength.Value, input.Concrete, input.Grade, input.SpanXMm);

        // The summary counts only the principal bottom bars over width b. The minimum percentage
        // divides asMin by the gross section b·h, not b·d: 219.7/200000 = 0.11 %.
        var asUsed = n * Math.PI / 4.0 * dP * dP;
        output.LongAsMm2 = asUsed;
        output.GrossAcMm2 = b * h;
        output.MinAsPctRequired = (asMin / (b * h)) * 100.0;
        output.MaxAsPctAllowed = 4.0;
        // Only the clause label depends on the design code; the 4 % maximum is set the same way
        // for both.
        output.AsPctClauseRef = input.DesignCode == DesignCodeId.Sans10100
            ? "SANS 10100-1 Cl. 4.11.5 (slab reinforcement)"
            : "SANS 51992-1 Cl. 9.3.1.1 (0.13 % min – 4 % max)";
        return output;
    }

    /// <summary>
    /// Two-way panels use the principal diameter for X (short span) and the distribution diameter
    /// for Y. The anchorage length from the X diameter sizes the Y bars as well.
    /// </summary>
    private RebarOutput DesignTwoWay(SlabRebarInput input, RebarOutput output)
    {
        var h = input.ThicknessMm; var cv = input.Cover.CoverNominal; var b = input.SlabWidthMm;
        var fctm = MaterialProperties.Fctm(input.Concrete); var fyk = MaterialProperties.Fyk(input.Grade);
        int dX = input.PrincipalBarDiaMm > 0 ? input.PrincipalBarDiaMm : AutoSlabDia(h);
        int dY = input.DistributionBarDiaMm > 0 ? input.DistributionBarDiaMm : Math.Max(8, dX - 2);
        int dT = input.TopBarDiaMm > 0 ? input.TopBarDiaMm : dX;
        var dEffX = h - cv - dX * 0.5;
        var sMax = Math.Min(3.0 * h, 400);
        var asMin = Math.Max(0.26 * (MaterialProperties.Fctm(input.Concrete) / fyk) * b * dEffX, 0.0013 * b * dEffX);
        var sX = Clamp(RndDn(BarArea(dX) * b / asMin, 25), Math.Max(20, dX), sMax);
        int nX = (int)Math.Ceiling(b / sX) + 1;
        var lbD = AnchorageRules.DesignAnchorageLength(input.Concrete, input.Grade, dX, true);
        _ = AnchorageRules.LapLength(input.Concrete, input.Grade, dX, 50.0, true);
        var cutX = RndUp(input.SpanXMm + 2 * lbD, 25);
        // The end-span flag changes only the X shape code and zone text; the X cut length stays
        // span plus two anchorages.
        var isEnd = input.PanelType == SlabPanelType.EndSpan;
        output.Bars.Add(new RebarDefinition { BarMark = "BX", Zone = "Bottom-X (" + (isEnd ? "SC-37 end span" : "SC-20 internal") + ")", Diameter = (BarDiameter)dX, Grade = input.Grade, ShapeCode = isEnd ? "37" : "20", Count = nX, A = cutX, CuttingLength = cutX, Spacing = sX, Note = $"Bottom X (short span principal) @ {sX:F0} c/c." });

        // Y bars (long span, lower level)
        var dEffY = h - cv - dX - dY * 0.5;
        var asMinY = Math.Max(0.26 * (fctm / fyk) * b * dEffY, 0.0013 * b * dEffY);
        var sY = Clamp(RndDn(BarArea(dY) * b / asMinY, 25), Math.Max(20, dY), sMax);
        int nY = (int)Math.Ceiling(b / sY) + 1;
        output.Bars.Add(new RebarDefinition { BarMark = "BY", Zone = "Bottom-Y (SC-20)", Diameter = (BarDiameter)dY, Grade = input.Grade, ShapeCode = "20", Count = nY, A = RndUp(input.SpanYMm + 2 * lbD, 25), CuttingLength = RndUp(input.SpanYMm + 2 * lbD, 25), Spacing = sY, Note = $"Bottom Y (long span secondary) @ {sY:F0} c/c." });

        if (input.HasTopReinforcement)
        {
            // Two-way top bars default to the X bottom spacing.
            var sTop = input.TopSpacingMm > 0 ? input.TopSpacingMm : sX;
            int nTop = (int)Math.Ceiling(b / sTop) + 1;
            AddTopBars(input, output, dT, nTop, sTop, lbD, 1);
        }

        if (input.StockLength.HasValue)
            SplicingEngine.Apply(output, input.StockLength.Value, input.Concrete, input.Grade);   // bars run both ways: none is capped at one span

        output.CodeReferences.Add("SANS 51992-1 Cl. 9.3.3 — two-way slab");
        var asUsed = nX * Math.PI / 4.0 * dX * dX;
        output.LongAsMm2 = asUsed;
        output.GrossAcMm2 = b * h;
        output.MinAsPctRequired = (asMin / (b * h)) * 100.0;
        output.MaxAsPctAllowed = 4.0;
        output.AsPctClauseRef = input.DesignCode == DesignCodeId.Sans10100
            ? "SANS 10100-1 Cl. 4.11.5 (slab reinforcement)"
            : "SANS 51992-1 Cl. 9.3.1.1 (0.13 % min – 4 % max)";
        return output;
    }

    /// <summary>
    /// TopZone picks one of three layouts, and any other zone value adds no top bars. Internal bars
    /// run max(0.3L, lbd) each side of the support plus 200: for L = 4500 and lbd ≤ 1350 that gives
    /// 2·1350 + 200 = 2900.
    /// </summary>
    private static void AddTopBars(SlabRebarInput input, RebarOutput output, int tDia, int nTop, double sTop, double lbd, int startMark)
    {
        var mark = $"T{startMark}";
        switch (input.TopZone)
        {
            case SlabTopZone.Internal:
                var cA = RndUp(Math.Max(0.3 * input.SpanXMm, lbd), 25);
                var cB = RndUp(2 * cA + 200, 25);
                output.Bars.Add(new RebarDefinition { BarMark = mark, Zone = "T1 — Top-Internal (SC-20)", Diameter = (BarDiameter)tDia, Grade = input.Grade, ShapeCode = "20", Count = nTop, A = cB, CuttingLength = cB, Spacing = sTop, Note = $"Top internal bars (SC-20): {cA:F0}mm each side (0.3L) of continuous support." });
                output.CodeReferences.Add("SANS 51992-1 Cl. 9.3.1.2 — internal top SC-20, 0.3L each side"); break;
            case SlabTopZone.Edge:
                // The edge leg is at least lbd + 50. The hook is max(12φ, 100) rounded up, so ø12
                // gives 144 → 150 and a cut length of 1350 + 150 = 1500.
                var contA = RndUp(Math.Max(0.3 * input.SpanXMm, lbd + 50), 25);
                var hook = RndUp(Math.Max(12 * tDia, 100), 25);
                var cutLen = RndUp(contA + hook, 25);
                output.Bars.Add(new RebarDefinition { BarMark = mark, Zone = "T1 — Top-Edge (SC-55)", Diameter = (BarDiameter)tDia, Grade = input.Grade, ShapeCode = "55", Count = nTop, A = contA, B = hook, CuttingLength = cutLen, Spacing = sTop, Note = $"Top edge bars (SC-55): {contA:F0}mm (0.3L) from support, hook {hook:F0}mm at free edge." });
                output.CodeReferences.Add("SANS 51992-1 Cl. 9.3.1.2 — edge top SC-55, 0.3L"); break;
            case SlabTopZone.CornerQuarterThreeQuarter:
                // Corner panels add two marks, T{startMark} for X and T{startMark+1} for Y, each
                // at least 750. For 4500 × 6000 the legs are 1125 and 1500.
                var cXq = RndUp(Math.Max(0.25 * input.SpanXMm, 750), 25);
                var cYq = RndUp(Math.Max(0.25 * input.SpanYMm, 750), 25);
                var hq = RndUp(Math.Max(12 * tDia, 100), 25);
                output.Bars.Add(new RebarDefinition { BarMark = mark, Zone = "T1 — Top-Corner ¼+¾ X-dir (SC-55)", Diameter = (BarDiameter)tDia, Grade = input.Grade, ShapeCode = "55", Count = nTop, A = cXq, B = hq, CuttingLength = RndUp(cXq + hq, 25), Spacing = sTop, Note = $"Top corner bars X-dir (SC-55): {cXq:F0}mm (0.25Lx). Hook {hq:F0}mm." });
                output.Bars.Add(new RebarDefinition { BarMark = $"T{startMark + 1}", Zone = "T2 — Top-Corner ¼+¾ Y-dir (SC-55)", Diameter = (BarDiameter)tDia, Grade = input.Grade, ShapeCode = "55", Count = nTop, A = cYq, B = hq, CuttingLength = RndUp(cYq + hq, 25), Spacing = sTop, Note = $"Top corner bars Y-dir (SC-55): {cYq:F0}mm (0.25Ly). Hook {hq:F0}mm." });
                output.CodeReferences.Add("SANS 51992-1 Cl. 9.3.1.5 — corner ¼+¾ rule, SC-55"); break;
        }
    }

    /// <summary>
    /// Slabs up to 150 mm get ø10, up to 200 mm get ø12, and thicker slabs get ø16.
    /// </summary>
    private static int AutoSlabDia(double h) => h <= 150 ? 10 : h <= 200 ? 12 : 16;
    private static double BarArea(int d) => Math.PI / 4.0 * d * d;
    private static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));
    /// <summary>
    /// RndUp and RndDn snap to multiples of m: RndUp(3601, 25) = 3625 and RndDn(514.8, 25) = 500.
    /// </summary>
    private static double RndUp(double v, double m) => Math.Ceiling(v / m) * m;
    private static double RndDn(double v, double m) => Math.Floor(v / m) * m;
}
