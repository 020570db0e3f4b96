/*
 * Maps concrete classes and steel grades to strength values and builds cover specifications from
 * an exposure class. Any enum value not listed falls back to fck 30, fctm 2.9 and fyk 450 rather
 * than throwing.
 */
namespace RenvaRix.Core.Models;

public static class MaterialProperties
{
    public static double Fck(ConcreteClass cc) => cc switch
    {
        ConcreteClass.C20_25 => 20, ConcreteClass.C25_30 => 25, ConcreteClass.C30_37 => 30,
        ConcreteClass.C35_45 => 35, ConcreteClass.C40_50 => 40, ConcreteClass.C45_55 => 45,
        ConcreteClass.C50_60 => 50, _ => 30
    };
    public static double Fctm(ConcreteClass cc) => cc switch
    {
        ConcreteClass.C20_25 => 2.2, ConcreteClass.C25_30 => 2.6, ConcreteClass.C30_37 => 2.9,
        ConcreteClass.C35_45 => 3.2, ConcreteClass.C40_50 => 3.5, ConcreteClass.C45_55 => 3.8,
        ConcreteClass.C50_60 => 4.1, _ => 2.9
    };
    public static double Fyk(SteelGrade g) => g switch
    {
        SteelGrade.R250 => 250, SteelGrade.Y450 => 450, SteelGrade.B500B => 500, _ => 450
    };
    /// <summary>
    /// Design yield strength is the characteristic value divided by the partial factor 1.15; for
    /// example, Y450 gives 450 / 1.15 ≈ 391.3.
    /// </summary>
    public static double Fyd(SteelGrade g) => Fyk(g) / 1.15;

    /// <summary>Cold-bend INNER former Ø = 4·Ø for Ø≤16mm, 7·Ø for Ø>16mm, per
    /// SANS 51992-1.</summary>
    public static double MandrelDiameter(int barDiameterMm) =>
        barDiameterMm > 16 ? 7.0 * barDiameterMm : 4.0 * barDiameterMm;
}

public class CoverSpec
{
    /// <summary>
    /// Defaults are 35 mm nominal cover, 10 mm deviation and 0 bottom cover.
    /// </summary>
    public double CoverNominal { get; set; } = 35.0;
    public double CoverDeviation { get; set; } = 10.0;
    public double CoverBottom { get; set; } = 0.0;
    public ExposureClass Exposure { get; set; }
    /// <summary>
    /// A bottom cover of zero or less falls back to the nominal cover, so the defaults give 35.
    /// </summary>
    public double CoverBottomEffective => CoverBottom > 0.0 ? CoverBottom : CoverNominal;

    /// <summary>
    /// Each case sets only CoverNominal and Exposure, so deviation stays 10 and bottom cover stays
    /// 0, which makes the effective bottom cover equal to the nominal. Exposure classes not listed
    /// get 35 mm.
    /// </summary>
    public static CoverSpec ForExposure(ExposureClass xc, ConcreteClass cc)
    {
        return xc switch
        {
            ExposureClass.XC1 => new CoverSpec { CoverNominal = 25.0, Exposure = xc },
            ExposureClass.XC2 => new CoverSpec { CoverNominal = 35.0, Exposure = xc },
            ExposureClass.XC3 => new CoverSpec { CoverNominal = 40.0, Exposure = xc },
            ExposureClass.XC4 => new CoverSpec { CoverNominal = 45.0, Exposure = xc },
            ExposureClass.XD1 => new CoverSpec { CoverNominal = 45.0, Exposure = xc },
            ExposureClass.XD2 => new CoverSpec { CoverNominal = 50.0, Exposure = xc },
            ExposureClass.XS1 => new CoverSpec { CoverNominal = 45.0, Exposure = xc },
            ExposureClass.XS2 => new CoverSpec { CoverNominal = 50.0, Exposure = xc },
            ExposureClass.XS3 => new CoverSpec { CoverNominal = 55.0, Exposure = xc },
            _ => new CoverSpec { CoverNominal = 35.0, Exposure = xc },
        };
    }
}
