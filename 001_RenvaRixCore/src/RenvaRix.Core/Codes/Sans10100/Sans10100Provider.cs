/*
 * Computes SANS 10100-1 detailing quantities with BS 8110-style rules and returns each as a
 * self-describing CalcResult. Anchorage uses a tabulated multiplier Kd, chosen from the steel
 * grade and from a cube strength mapped from the concrete class. The lap length is built on that
 * anchorage, so any change to Kd moves both. Bend radii, hook legs, bar extensions, minimum steel
 * and link spacing are closed-form expressions in φ, span, d or b·d, and no state is kept between
 * calls.
 */
namespace RenvaRix.Core.Codes.Sans10100;

using RenvaRix.Core.Models;

/// <summary>
/// SANS 10100-1:2000 provider — modelled on BS 8110-1:1997 against which SA's
/// SANS 10100 series is most directly aligned.
/// </summary>
public sealed class Sans10100Provider : ICodeProvider
{
    /// <summary>
    /// This matches the "SANS 10100-1" key in CodeProviderFactory.Get(string), so the name leads
    /// back to this same provider.
    /// </summary>
    public string CodeName  => "SANS 10100-1";
    public string CodeTitle => "SANS 10100-1:2000 — Concrete in Building (BS 8110-aligned)";

    /// <summary>
    /// Bond coefficient by steel grade.
    /// </summary>
    private static double BondCoefficient(SteelGrade grade)
        => grade == SteelGrade.Y450 ? 0.5 : 0.28;

    /// <summary>
    /// fcu in MPa (28-day cube) — the cube figure of the concrete class.
    /// </summary>
    private static int FcuMpa(ConcreteClass cc) => cc switch
    {
        ConcreteClass.C20_25 => 25,
        ConcreteClass.C25_30 => 30,
        ConcreteClass.C30_37 => 37,
        ConcreteClass.C35_45 => 45,
        ConcreteClass.C40_50 => 50,
        ConcreteClass.C45_55 => 55,
        ConcreteClass.C50_60 => 60,
        _                    => 30,
    };

    // ── Anchorage (Table 4.30 linear approximation) ───────────────────────────
    public CalcResult DesignAnchorageLength(ConcreteClass cc, SteelGrade grade, int dia,
                                             BondCondition bond = BondCondition.Good)
    {
        // The cube strength is the second figure of the class name, e.g. C30_37 → 37. An undefined
        // enum value falls back to 30.
        int    fcu = FcuMpa(cc);
        // Kd steps down as fcu rises: Y450 at fcu 30 gives 38, so φ=16 needs 608 mm. R250 has four
        // tiers, and every other grade takes the larger 80/76/64/58 row.
        double Kd = grade == SteelGrade.Y450
                  ? (fcu <= 25 ? 40 : fcu <= 30 ? 38 : fcu <= 37 ? 35 : fcu <= 45 ? 32 : fcu <= 50 ? 29 : 27)
                  : grade == SteelGrade.R250
                  ? (fcu <= 25 ? 40 : fcu <= 30 ? 38 :
                     fcu <= 45 ? 32 : 29)
                  : (fcu <= 25 ? 80 : fcu <= 30 ? 76 :
                     fcu <= 45 ? 64 : 58);

        // Poor bond lifts Kd by 40%: 38 becomes 53.2. The F0 format prints it as 53, but the full
        // value is used in the length.
        if (bond == BondCondition.Poor) Kd *= 1.4;

        double lbd = Kd * dia;

        return new CalcResult
        {
            ValueMm = lbd,
            Symbol  = "lbd",
            Formula = "lbd = Kd · φ",
            Clause  = "SANS 10100-1 Cl. 4.11.6.2 (Table 4.30)",
            Inputs  = $"φ={dia}mm, fcu={fcu}MPa, grade={grade}, Kd={Kd:F0}, bond={bond}",
        };
    }

    public CalcResult LapLength(ConcreteClass cc, SteelGrade grade, int dia,
                                 BondCondition bond = BondCondition.Good)
    {
        // SANS 10100-1 Cl. 4.11.6.7: lap length = 1.4·lbd ≥ 15·φ AND ≥ 300 mm.
        // For tension laps with default cover/spacing assumptions, use a 1.4 factor.
        double lbd   = DesignAnchorageLength(cc, grade, dia, bond).ValueMm;
        // The anchorage is fetched with the same bond, so poor bond also lengthens the lap. Y450
        // at fcu 30 with φ=16 gives 1.4·608 = 851.2 mm, well above the 240 mm and 300 mm floors.
        double l0Raw = 1.4 * lbd;
        // The 300 mm floor governs only for short anchorages. For example, φ=6 with Y450 at fcu 50
        // gives 29·6·1.4 = 243.6, which is raised to 300 mm.
        double l0    = Math.Max(l0Raw, Math.Max(15 * dia, 300));

        return new CalcResult
        {
            ValueMm = l0,
            Symbol  = "l0",
            Formula = "l0 = 1.4 · lbd  (tension lap, default cover/spacing)",
            Clause  = "SANS 10100-1 Cl. 4.11.6.7 / Table 4.31",
            Inputs  = $"φ={dia}mm, lbd={lbd:F0}mm, factor=1.4",
        };
    }

    public CalcResult MinInternalBendRadius(int dia, SteelGrade grade)
    {
        // R250 always uses ratio 2, so φ=10 gives 10 mm. Other grades use 4 up to φ=16 and 7
        // above.
        int rRatio = grade == SteelGrade.R250 ? 2 : (dia <= 16 ? 4 : 7);
        double r   = rRatio * dia / 2.0;
        return new CalcResult
        {
            ValueMm = r,
            Symbol  = "r,min",
            Formula = $"r,min = ({rRatio}·φ)/2",
            Clause  = "SANS 10100-1 Table 1",
            Inputs  = $"φ={dia}mm, grade={grade}, mandrel ratio={rRatio}",
        };
    }

    /// <summary>
    /// Five cases are matched by exact, case-sensitive string; an unknown or null bendType takes
    /// max(5·φ, 50 mm). φ=12 with "90hook" gives max(144, 150) = 150 mm.
    /// </summary>
    public CalcResult MinHookExtension(int dia, string bendType)
    {
        // SANS 10100-1 Cl. 14.1.2.
        double ext = bendType switch
        {
            "bentup" => Math.Max(10 * dia, 100),    // bent up bars
            "crank"  => Math.Max(4 * dia, 60),      // cranked bars (45–60°)
            "90hook" => Math.Max(12 * dia, 150),    // 90° standard hook
            "135hook"=> Math.Max(10 * dia, 100),    // 135° hook
            _        => Math.Max(5 * dia, 50),      // straight bars / standard anchorage
        };
        // The Formula switch repeats the keys above, so adding a bend type means editing both
        // switches.
        return new CalcResult
        {
            ValueMm = ext,
            Symbol  = "L,leg",
            Formula = bendType switch
            {
                "bentup" => "max(10·φ, 100mm)",
                "crank"  => "max(4·φ, 60mm)",
                "90hook" => "max(12·φ, 150mm)",
                "135hook"=> "max(10·φ, 100mm)",
                _        => "max(5·φ, 50mm)",
            },
            Clause  = "SANS 10100-1 Cl. 14.1.2",
            Inputs  = $"φ={dia}mm, type={bendType}",
        };
    }

    /// <summary>
    /// φ=20 with ln=5000 gives max(750, 900) = 900 mm; the 45·φ term governs until ln exceeds
    /// 300·φ.
    /// </summary>
    public CalcResult TopBarExtensionBeyondSupport(double d, int dia, double span)
    {
        // SANS 10100-1 Cl. 4.11.7.1: top steel extends 0.15·span past support OR 45·φ whichever is larger.
        double ext = Math.Max(0.15 * span, 45 * dia);
        return new CalcResult
        {
            ValueMm = ext,
            Symbol  = "ext,top",
            Formula = "max(0.15·ln, 45·φ)",
            Clause  = "SANS 10100-1 Cl. 4.11.7.1",
            Inputs  = $"ln={span:F0}mm, φ={dia}mm",
        };
    }

    /// <summary>
    /// ln=5000 with φ=16 gives max(192, 400) = 400 mm; 0.08·ln governs once ln exceeds 150·φ.
    /// </summary>
    public CalcResult BottomBarExtensionBeyondSimpleSupport(ConcreteClass cc, SteelGrade grade,
                                                              int dia, double span)
    {
        // SANS 10100-1 Cl. 4.11.7.1: bottom steel extends 12·φ OR 0.08·span into support.
        double ext = Math.Max(12 * dia, 0.08 * span);
        return new CalcResult
        {
            ValueMm = ext,
            Symbol  = "ext,btm",
            Formula = "max(12·φ, 0.08·ln)",
            Clause  = "SANS 10100-1 Cl. 4.11.7.1",
            Inputs  = $"φ={dia}mm, ln={span:F0}mm",
        };
    }

    /// <summary>
    /// Grades whose Fyk is at least 450 MPa use 0.13% and lower grades 0.24%. The result is an area
    /// in mm², e.g. 0.0024·250·400 = 240 mm².
    /// </summary>
    public CalcResult MinTensionReinforcement(double b, double d, ConcreteClass cc, SteelGrade grade)
    {
        // SANS 10100-1 Table 16: minimum tension steel as fraction of cross-section.
        double percentage = MaterialProperties.Fyk(grade) >= 450 ? 0.0013 : 0.0024;
        return new CalcResult
        {
            ValueMm = percentage * b * d,
            Symbol  = "As,min",
            Formula = $"{percentage * 100:0.00}% · b · d",
            Clause  = "SANS 10100-1 Table 16",
            Inputs  = $"b={b:F0}mm, d={d:F0}mm, fyk={MaterialProperties.Fyk(grade):F0}MPa",
        };
    }

    /// <summary>
    /// There is no 600 mm cap as in the EN 1992 providers, so d=1000 gives 750 mm.
    /// </summary>
    public CalcResult MaxLinkSpacing(double d)
    {
        // SANS 10100-1 Cl. 4.11.4.5: links spacing ≤ 0.75·d.
        double s = 0.75 * d;
        return new CalcResult
        {
            ValueMm = s,
            Symbol  = "s,max",
            Formula = "0.75·d",
            Clause  = "SANS 10100-1 Cl. 4.11.4.5",
            Inputs  = $"d={d:F0}mm",
        };
    }
}
