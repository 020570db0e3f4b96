namespace RenvaRix.Core.Codes.Sans51992;

using RenvaRix.Core.Models;

/// <summary>
/// SANS 51992-1:2025 — Concrete Structures (EC2-aligned).
/// Effectively the SA counterpart of EN 1992-1-1.
/// </summary>
public sealed class Sans51992Provider : ICodeProvider
{
    /// <summary>
    /// Results follow the same formulas as Eurocode2Provider; only the clause labels differ.
    /// </summary>
    public string CodeName  => "SANS 51992-1";
    public string CodeTitle => "SANS 51992-1:2025 — Concrete Structures (EC2-aligned)";

    /// <summary>
    /// Design bond strength fbd per EN 1992-1-1 §8.4.2, identical formula.
    /// fbd = 2.25·η1·η2·fctd, where η1 depends on bond condition and η2 on bar diameter.
    /// </summary>
    private static double DesignBondStress(ConcreteClass cc, BondCondition bond, int dia)
    {
        // For fctm = 2.9 MPa, fctd = 2.9·0.7/1.5 ≈ 1.35 MPa.
        double fctd = MaterialProperties.Fctm(cc) * 0.7 / 1.5;
        // Poor bond gives 0.7·fbd, so required lengths grow by 1/0.7 ≈ 1.43.
        double c1   = bond == BondCondition.Good ? 1.0 : 0.7;
        // Only bars over 32 mm are reduced; φ = 40 gives 0.92.
        double c2   = dia <= 32 ? 1.0 : (132.0 - dia) / 100.0;   // §8.4.2 'h' correction
        return 2.25 * c1 * c2 * fctd;
    }

    public CalcResult DesignAnchorageLength(ConcreteClass cc, SteelGrade grade, int dia,
                                             BondCondition bond = BondCondition.Good)
    {
        // SANS 51992-1:2025 Cl. 8.4.4 Eq. 8.4 — numerically identical to EC2 §8.4.4.
        double fyd   = MaterialProperties.Fyd(grade);
        double fbd   = DesignBondStress(cc, bond, dia);
        // fyd = 391 MPa, fbd = 3.05 MPa and φ = 16 give about 513 mm.
        double lbrqd = (dia / 4.0) * (fyd / fbd);

        // §8.4.4 Eq. 8.4 minimum limits.
        double lbMin = Math.Max(0.3 * lbrqd, Math.Max(10 * dia, 100));
        // The 0.3 term never beats lb,rqd itself, so only 10·φ or 100 mm can raise lbd.
        double lbd   = Math.Max(lbrqd, lbMin);

        return new CalcResult
        {
            ValueMm = lbd,
            Symbol  = "lbd",
            Formula = "lbd = max(lb,rqd, 0.3·lb,rqd, 10·φ, 100mm); lb,rqd = (φ/4)·(σ/fbd)",
            Clause  = "SANS 51992-1 Cl. 8.4.4 Eq. 8.4",
            Inputs  = $"φ={dia}mm, fck={MaterialProperties.Fck(cc)}MPa, fyk={MaterialProperties.Fyk(grade)}MPa, " +
                      $"fbd={fbd:F2}MPa, lb,rqd={lbrqd:F0}mm",
        };
    }

    public CalcResult LapLength(ConcreteClass cc, SteelGrade grade, int dia,
                                 BondCondition bond = BondCondition.Good)
    {
        // SANS 51992-1:2025 Cl. 8.7.3 Eq. 8.10 — same formula as EC2 (factor α6 = 1.4
        // assumed for typical bar layouts where 50% of bars are lapped at a section).
        double lbrqd  = dia / 4.0 * (MaterialProperties.Fyd(grade) /
                                     DesignBondStress(cc, bond, dia));
        // α6 is fixed; lb,rqd is recomputed rather than taken from DesignAnchorageLength.
        double alpha6 = 1.4;
        double l0Raw  = alpha6 * lbrqd;
        // 0.42 equals 0.3·1.4. For φ = 16 the 240 mm floor replaces 200 mm.
        double l0Min  = Math.Max(0.42 * lbrqd, Math.Max(15 * dia, 200));
        double l0     = Math.Max(l0Raw, l0Min);

        return new CalcResult
        {
            ValueMm = l0,
            Symbol  = "l0",
            Formula = "l0 = α6·lb,rqd; min(0.3α6·lb,rqd, 15·φ, 200mm)",
            Clause  = "SANS 51992-1 Cl. 8.7.3 Eq. 8.10",
            Inputs  = $"φ={dia}mm, α6=1.4 (50% lapped), lb,rqd={lbrqd:F0}mm",
        };
    }

    public CalcResult MinInternalBendRadius(int dia, SteelGrade grade)
    {
        // SANS 51992-1:2025 Table 8.1N — same as EC2 Table 8.1N.
        int rRatio = dia <= 16 ? 4 : 7;
        // φ = 16 gives 32 mm and φ = 20 gives 70 mm. Grade is ignored.
        double r   = rRatio * dia / 2.0;
        return new CalcResult
        {
            ValueMm = r,
            Symbol  = "r,min",
            Formula = $"r,min = ({rRatio}·φ)/2",
            Clause  = "SANS 51992-1 Table 8.1N",
            Inputs  = $"φ={dia}mm, mandrel ratio={rRatio}",
        };
    }

    /// <summary>
    /// Only "bentup" and "crank" are matched. Hook names such as "90hook", null and any other text
    /// get 5·φ / 50 mm.
    /// </summary>
    public CalcResult MinHookExtension(int dia, string bendType)
    {
        // SANS 51992-1:2025 Cl. 8.5 — same as EC2 §8.5.
        double ext = bendType == "bentup"  ? Math.Max(10 * dia, 100) :
                     bendType == "crank"    ? Math.Max(4 * dia, 60) :
                                              Math.Max(5 * dia, 50);   // standard anchorage hook
        return new CalcResult
        {
            ValueMm = ext,
            Symbol  = "L,leg",
            Formula = bendType == "bentup" ? "max(10·φ, 100mm)" :
                      bendType == "crank"   ? "max(4·φ, 60mm)" :
                                              "max(5·φ, 50mm)",
            Clause  = "SANS 51992-1 Cl. 8.5",
            Inputs  = $"φ={dia}mm, type={bendType}",
        };
    }

    /// <summary>
    /// d = 450, 12·φ = 192 and ln/16 = 375 give 450 mm.
    /// </summary>
    public CalcResult TopBarExtensionBeyondSupport(double d, int dia, double span)
    {
        // SANS 51992-1:2025 Cl. 9.2.1.2 — same as EC2: max(d, 12·φ, ln/16).
        double ext = Math.Max(d, Math.Max(12 * dia, span / 16));
        return new CalcResult
        {
            ValueMm = ext,
            Symbol  = "ext,top",
            Formula = "max(d, 12·φ, ln/16)",
            Clause  = "SANS 51992-1 Cl. 9.2.1.2",
            Inputs  = $"d={d:F0}mm, φ={dia}mm, ln={span:F0}mm",
        };
    }

    /// <summary>
    /// lbd is taken with the default Good bond condition.
    /// </summary>
    public CalcResult BottomBarExtensionBeyondSimpleSupport(ConcreteClass cc, SteelGrade grade,
                                                              int dia, double span)
    {
        // SANS 51992-1:2025 Cl. 9.2.1.4 — same as EC2: extend bottom bars into supports.
        double lbd = DesignAnchorageLength(cc, grade, dia).ValueMm;
        double ext = Math.Max(lbd, 0.08 * span);
        return new CalcResult
        {
            ValueMm = ext,
            Symbol  = "ext,btm",
            Formula = "max(lbd, 0.08·ln)",
            Clause  = "SANS 51992-1 Cl. 9.2.1.4",
            Inputs  = $"lbd={lbd:F0}mm, 0.08·ln={0.08 * span:F0}mm",
        };
    }

    public CalcResult MinTensionReinforcement(double b, double d, ConcreteClass cc, SteelGrade grade)
    {
        // SANS 51992-1:2025 Eq. 9.1N — same formula as EC2.
        double fctm = MaterialProperties.Fctm(cc);
        double fyk  = MaterialProperties.Fyk(grade);
        // fctm = 2.9 and fyk = 450 give ratio ≈ 0.00168. The result is in mm².
        double asMin = Math.Max(0.26 * fctm / fyk * b * d, 0.0013 * b * d);
        return new CalcResult
        {
            ValueMm = asMin,
            Symbol  = "As,min",
            Formula = "max(0.26·fctm/fyk·b·d, 0.0013·b·d)",
            Clause  = "SANS 51992-1 Eq. 9.1N",
            Inputs  = $"b={b:F0}mm, d={d:F0}mm, fctm={fctm:F2}MPa, fyk={fyk:F0}MPa",
        };
    }

    /// <summary>
    /// Never exceeds 600 mm; d = 900 gives 600.
    /// </summary>
    public CalcResult MaxLinkSpacing(double d)
    {
        // SANS 51992-1:2025 Cl. 9.2.2(6) — same as EC2: 0.75·d, max 600 mm.
        double s = Math.Min(0.75 * d, 600);
        return new CalcResult
        {
            ValueMm = s,
            Symbol  = "s,max",
            Formula = "min(0.75·d, 600mm)",
            Clause  = "SANS 51992-1 Cl. 9.2.2(6)",
            Inputs  = $"d={d:F0}mm",
        };
    }
}
