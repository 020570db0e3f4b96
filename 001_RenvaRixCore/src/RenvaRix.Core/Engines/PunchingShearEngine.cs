using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Core.ShapeCodes;

namespace RenvaRix.Core.Engines;

/// <summary>
/// SANS 51992-1:2025 Cl. 8.3 — punching shear design input.
/// Set at column heads in flat plate / flat slab buildings.
/// </summary>
public class PunchingShearInput
{
    public string MemberMark { get; set; } = "P1";
    public double ColWidthMm { get; set; } = 300;
    public double ColDepthMm { get; set; } = 300;
    public double SlabDepthMm { get; set; } = 250;
    public double EffectiveDepthMm { get; set; } = 200;
    public double SpanXMm { get; set; } = 6000;
    public double SpanYMm { get; set; } = 6000;
    public ConcreteClass Concrete { get; set; } = ConcreteClass.C30_37;
    public SteelGrade Grade { get; set; } = SteelGrade.Y450;
    /// <summary>Flexural reinforcement ratio ρᵣₓ in X-direction (As,x / bd)</summary>
    public double RhoLx { get; set; } = 0.005;
    /// <summary>Flexural reinforcement ratio ρᵣᵧ in Y-direction (As,y / bd)</summary>
    public double RhoLy { get; set; } = 0.005;
    /// <summary>Punching shear demand at column perimeter (kN)</summary>
    public double VEdKN { get; set; }
    /// <summary>Nominal mode: estimate only</summary>
    public bool NominalMode { get; set; }
    /// <summary>Number of outer U-perimeters needed (each adds 2 stirrup cages)</summary>
    public int PerimeterCount { get; set; } = 3;
    /// <summary>Stirrup bar diameter in mm</summary>
    public int StirrupDiaMm { get; set; } = 10;
    /// <summary>Stirrup leg width A (along X-axis) in mm. 0 = auto from column + 2d.</summary>
    public double StirrupLegWidthMm { get; set; }
    /// <summary>Stirrup leg depth B (along Y-axis) in mm. 0 = auto from column + 2d.</summary>
    public double StirrupLegDepthMm { get; set; }
    /// <summary>Carrier bar diameter in mm</summary>
    public int CarrierBarDiaMm { get; set; } = 12;
    public StockLength? StockLength { get; set; }
}

/// <summary>Punching shear result with bars, warnings and code references.</summary>
public class PunchingShearOutput
{
    public string MemberMark { get; set; } = string.Empty;
    public List<RebarDefinition> Bars { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> CodeRefs { get; } = new();
    public bool Adequate { get; set; } = true;
    /// <summary>Basic control perimeter u1 (mm)</summary>
    public double BasicPerimeterMm { get; set; }
    /// <summary>Concrete shear resistance VRd,c (kN)</summary>
    public double VRdC_kN { get; set; }
    /// <summary>Base concrete shear at column face VRd,max (kN)</summary>
    public double VRdMax_kN { get; set; }
    /// <summary>Shear reinforcement contribution VRd,s (kN)</summary>
    public double VRdS_kN { get; set; }
    /// <summary>Punching demand VEd (kN)</summary>
    public double VEd_kN { get; set; }
    /// <summary>Outer critical perimeter where no shear rebar needed (mm)</summary>
    public double OuterPerimeterMm { get; set; }
}

/// <summary>
/// SANS 51992-1:2025 Cl. 6.4 + Cl. 8.3 — punching shear design.
/// SANS 51992-1 Clause 6.4 and Fig 55: beam cage method at column heads.
///
/// Design check per Cl. 6.4:
///   vRd,c = CRd,c · k · (100·ρl·fck)^(1/3)  (Eq 31) — basic clause-independent check
///   vd,0  = [0.5·fyd,ef·Asw·VEd/vEd] / (u0 · d)  — where vEd > vRd,c (Eq 50/51)
///         Expressed as stirrup shear resistance at control section 0.5d from column face
///   When multiple perimeters used, vd,2 check per Cl. 6.4.5 (2d away)
///
/// Construction method per Fig 55 (beam cage at slab column head):
///   PS-ST: stirrup cages
///   PS-CB-T + PS-CB-B: carrier bars top & bottom to support cages
/// </summary>
public class PunchingShearEngine
{
    /// <summary>
    /// Adequate starts true and only two checks clear it: demand above VRd,max and demand above
    /// VRd,s. Warnings never stop the design, so bars are always produced.
    /// </summary>
    public PunchingShearOutput Design(PunchingShearInput inp)
    {
        var output = new PunchingShearOutput { MemberMark = inp.MemberMark };
        var fck = MaterialProperties.Fck(inp.Concrete);
        // Only Y450 maps to 450 MPa; every other grade is taken as 250 MPa.
        var fyk = inp.Grade == SteelGrade.Y450 ? 450.0 : 250.0;
        // Partial factors are 1.50 on concrete and 1.15 on steel. fck 30 gives fcd 20 MPa, and fyk
        // 450 gives fyd,ef of about 391 MPa.
        var fcd = fck / 1.50; var fyd_ef = fyk / 1.15; // Cl. 2.2 SANS 51992-1
        var d = inp.EffectiveDepthMm;
        var c1 = inp.ColWidthMm;     // column width X
        var c2 = inp.ColDepthMm;     // column depth Y

        // Step 1: Basic control perimeter u0 from column face (Cl. 6.4.2)
        // Simplified plan perimeter (critical section at 2d from column):
        var u0 = 2 * (c1 + c2) + 2 * Math.PI * 2 * d;
        // u0 is the column sides plus a full circle of radius 2d. A 300×300 column with d = 200
        // gives 1200 + 2513 ≈ 3713 mm.
        output.BasicPerimeterMm = Math.Round(u0, 0);
        output.CodeRefs.Add("SANS 51992-1 Cl. 6.4.2 — control perimeter u1 = 2(c1+c2)+2π×2d");

        // Step 2: SANS 51992-1 Clause 6.4.4 Eq 31 — strut/concrete shear
        // vRd,c = CRd,c · k · (100·ρl·fck)^(1/3)   [Eq 31]
        var pctSteel = Math.Min(0.02, Math.Sqrt(inp.RhoLx * inp.RhoLy));
        // ρl is the geometric mean of RhoLx and RhoLy, capped at 0.02. k is capped at 2.0, and d =
        // 200 already reaches the cap because 200/d = 1.
        var k = Math.Min(2.0, 1.0 + Math.Sqrt(200.0 / d)); // Cl. 6.4.4
        // The larger of the two stress terms governs. With k = 2, fck = 30 and ρl = 0.005 they
        // give about 0.54 and 0.59 MPa, so the ρl term governs.
        var vRdC = Math.Max((0.035 * Math.Pow(k, 1.5) * Math.Sqrt(fck)),
                             (0.12 * k * Math.Pow(100.0 * pctSteel * fck, 1.0 / 3.0)));
        var vRdC_kN = vRdC * u0 * d / 1e6; // kN
        output.VRdC_kN = Math.Round(vRdC_kN, 1);
        output.CodeRefs.Add($"SANS 51992-1 Cl. 6.4.4 — vRd,c = {vRdC:F2} MPa  VRd,c = {vRdC_kN:F1} kN");

        // Step 3: Maximum shear at column face (Cl. 6.4.5 Eq 32)
        // vRd,max = ν · fcd · u0 · d  (approximate — at column perimeter directly)
        // ν-term = (1-fck/250)
        var nu = 1.0 - fck / 250.0;
        // This uses the perimeter term c1 + c2 + 8d, not u0, with ν = 1 − fck/250 (0.88 for fck
        // 30).
        var vRdMax_kN = 0.24 * nu * fcd * (c1 + c2 + 8 * d) * d / 1e6; // Eq 32 simplified
        output.VRdMax_kN = Math.Round(vRdMax_kN, 1);
        output.CodeRefs.Add($"SANS 51992-1 Cl. 6.4.5 — VRd,max = {vRdMax_kN:F1} kN (column face)");

        // Demand
        var vEdDemand = inp.NominalMode ? vRdC_kN * 1.30 : inp.VEdKN;
        output.VEd_kN = vEdDemand;
        // In NominalMode the demand is 1.30 × VRd,c and VEdKN is ignored. The test is strict, so a
        // demand equal to VRd,max passes.
        if (vEdDemand > vRdMax_kN)
        {
            output.Warnings.Add($"VEd ({vEdDemand:F1} kN) exceeds VRd,max ({vRdMax_kN:F1} kN) — increase slab thickness or column size.");
            output.Adequate = false;
        }

        // Step 4: SANS 51992-1 Clause 6.4 Eq 50 — stirrup shear resistance at u0
        // vd,0 = [0.5 · fyd,ef · Asw · VEd/vEd] / (u0 · d)
        // Required Asw per perimeter u0 leg arrangement
        var dia = inp.StirrupDiaMm;
        // A zero or negative leg size falls back to the column side + 1.5d, e.g. 300 + 300 = 600
        // mm.
        var legWidthA = inp.StirrupLegWidthMm > 0 ? inp.StirrupLegWidthMm : c1 + 2 * d * 0.75;
        var legDepthB = inp.StirrupLegDepthMm > 0 ? inp.StirrupLegDepthMm : c2 + 2 * d * 0.75;

        // Check ≤ h/25 (Fig 55 note: max stirrup dia ≤ h/25)
        var maxStirrupDia = inp.SlabDepthMm / 25.0;
        // This only warns; the stirrup diameter used below is unchanged. h = 250 allows 10 mm, and
        // the default passes because the test is strict.
        if (dia > maxStirrupDia)
            output.Warnings.Add($"Stirrup dia {dia}mm exceeds h/25={maxStirrupDia:F1}mm — reduce to ø{Math.Floor(maxStirrupDia)}mm. (Fig 55 note)");

        // Outer perimeter spacing = 0.75d (SANS 51992-1 Cl. 8.3.3)
        var n = Math.Max(1, inp.PerimeterCount);
        // PerimeterCount below 1 is treated as 1. Perimeters are 0.75d apart, so n = 3 with a
        // 300×300 column and d = 200 puts the outer perimeter at 1200 + 2π(400 + 450) ≈ 6541 mm.
        var outerSpacing = d * 0.75;

        // Outer perimeter = 2(c1 + c2) + 2π·(2d + n·0.75d)
        var outerU = 2.0 * (c1 + c2) + 2.0 * Math.PI * (2.0 * d + n * outerSpacing);
        output.OuterPerimeterMm = Math.Round(outerU, 0);

        // VRd,s = vd,0 × u0 × d  (Cl. 6.4.5 Eq 51/52)
        var asStirrupOnePerim = Math.PI / 4.0 * dia * dia; // mm² per stirrup bar (one leg)
        var legsPerPerim = 2; // 2 stirrups per perimeter (front and back, SANS 51992 Fig 55)
        // asTotal / n below is the area of one perimeter's two bars, so VRd,s does not grow with
        // n. d / outerSpacing is always 1/0.75 ≈ 1.33.
        var asTotal = asStirrupOnePerim * legsPerPerim * n;

        var vRdS = 0.75 * vRdC + 1.5 * (d / outerSpacing) * (asTotal / n * fyd_ef / (u0 * d));
        // This is rounded to 0.1 kN, and the final adequacy check compares the rounded value.
        output.VRdS_kN = Math.Round(vRdS * u0 * d / 1e6, 1);
        output.CodeRefs.Add($"SANS 51992-1 Cl. 6.4.5 — VRd,s = {output.VRdS_kN:F1} kN with {n} perimeter(s) of ø{dia} stirrups");

        // ── Rebar definitions ──────────────────────────────────────────────────────────────────────
        // SANS 51992-1 Fig 55 nomenclature:
        //   PS-ST = punching shear stirrup cages
        //   Shape 60 per SANS 51992-1 standard shape list (rectangular closed ties)
        var stirrupCutLen = ShapeCodeLibrary.ComputeCuttingLength("60", dia, legWidthA, legDepthB, 0, 0, 0, inp.Grade, 0);
        // There are two cages per perimeter, so 3 perimeters give 6 cages.
        var cagesTotal = legsPerPerim * n; // total cages(each perimeter has front + back leg pair)

        output.Bars.Add(new RebarDefinition
        {
            BarMark = "PS-ST",
            Zone = "Punching shear stirrups (SC-60 cages)",
            Diameter = (BarDiameter)dia,
            Grade = inp.Grade,
            ShapeCode = "60",
            Count = cagesTotal,
            A = legWidthA,
            B = legDepthB,
            CuttingLength = Math.Round(stirrupCutLen, 0),
            Spacing = outerSpacing,
            Note = $"Punching shear stirrups: {n} perimeter(s) × {legsPerPerim} cages = {cagesTotal} total. " +
                   $"A={legWidthA:F0}mm B={legDepthB:F0}mm. Per SANS 51992-1 Cl. 6.4.5 & Fig 55. " +
                   $"Stirrup dia ø{dia} ≤ h/25={maxStirrupDia:F1}mm. Spacing ≤ 0.75d={outerSpacing:F0}mm."
        });

        // Carrier bars PS-CB-T (top) and PS-CB-B (bottom) — hold stirrup cage in position
        var cbDia = inp.CarrierBarDiaMm;
        // The cage length is the longest column side plus 2d per perimeter plus 200, rounded to
        // the nearest 50 mm: 300 + 1200 + 200 = 1700 mm.
        var cageLength = Math.Round((Math.Max(c1, c2) + 2 * d * n + 200) / 50) * 50;
        // The top and bottom sets each get 2n straight bars of the same length and diameter.
        output.Bars.Add(new RebarDefinition
        {
            BarMark = "PS-CB-T",
            Zone = "Stirrup carrier bars — top",
            Diameter = (BarDiameter)cbDia,
            Grade = inp.Grade,
            ShapeCode = "00",
            Count = 2 * n,
            A = cageLength,
            CuttingLength = cageLength,
            Note = $"Top carrier bars — hold stirrups in position, {n} per cage direction."
        });
        output.Bars.Add(new RebarDefinition
        {
            BarMark = "PS-CB-B",
            Zone = "Stirrup carrier bars — bottom",
            Diameter = (BarDiameter)cbDia,
            Grade = inp.Grade,
            ShapeCode = "00",
            Count = 2 * n,
            A = cageLength,
            CuttingLength = cageLength,
            Note = "Bottom carrier bars — wired to stirrups per Fig 55."
        });
        output.CodeRefs.Add("SANS 51992-1:2025 Cl. 6.4 + Fig 55 — beam cage shear reinforcement at column heads");

        // This is skipped when demand is zero or negative, which happens outside NominalMode when
        // VEdKN is left at 0.
        if (output.VEd_kN > 0 && output.VRdS_kN < output.VEd_kN)
        {
            output.Warnings.Add($"VRd,s ({output.VRdS_kN:F1} kN) < VEd ({output.VEd_kN:F1} kN) — add more perimeters or increase stirrup dia.");
            output.Adequate = false;
        }
        return output;
    }
}
