/*
 * Implements ICodeProvider for ACI 318 by returning each detailing quantity as a fixed multiple of
 * one input: the bar diameter φ, the effective depth d or the product b·d. Every method builds its
 * CalcResult directly, with no helper or shared state between them, so each can be changed on its
 * own. The CodeName, CodeTitle and Clause strings carry the stub label into any printed calc
 * sheet.
 */
namespace RenvaRix.Core.Codes.Aci318;

using RenvaRix.Core.Models;

/// <summary>
/// STUB provider for ACI 318-19 — Building Code Requirements for Structural
/// Concrete. Adopted in USA, Canada, Latin America, and parts of Asia;
/// differs significantly from Eurocode workflow.
/// </summary>
public sealed class Aci318Provider : ICodeProvider
{
    /// <summary>
    /// This name is not a key of CodeProviderFactory.Get(string), which looks up "ACI 318", so
    /// passing it back there selects the SANS 51992 provider.
    /// </summary>
    public string CodeName  => "ACI 318 (stub)";
    public string CodeTitle => "ACI 318-19 — Building Code Requirements for Structural Concrete (STUB)";

    /// <summary>
    /// ld = 50·φ, computed as an int product and then widened to double; φ=20 gives 1000 mm.
    /// </summary>
    public CalcResult DesignAnchorageLength(ConcreteClass cc, SteelGrade grade, int dia,
                                             BondCondition bond = BondCondition.Good)
        => new CalcResult { ValueMm = 50 * dia, Symbol = "ld", Formula = "TODO (ACI 25.4)",
                            Clause = "ACI 318-19 Cl. 25.4 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The lap is 65·φ, which is 1.3 times the anchorage figure above; φ=20 gives 1300 mm.
    /// </summary>
    public CalcResult LapLength(ConcreteClass cc, SteelGrade grade, int dia,
                                 BondCondition bond = BondCondition.Good)
        => new CalcResult { ValueMm = 65.0 * dia, Symbol = "lst", Formula = "TODO",
                            Clause = "ACI 318-19 Cl. 25.5 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The radius is 3·φ, so φ=16 gives 48 mm.
    /// </summary>
    public CalcResult MinInternalBendRadius(int dia, SteelGrade grade)
        => new CalcResult { ValueMm = 3.0 * dia, Symbol = "r,min", Formula = "TODO",
                            Clause = "ACI 318-19 Cl. 25.3 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The same 12·φ is returned for every bendType value.
    /// </summary>
    public CalcResult MinHookExtension(int dia, string bendType)
        => new CalcResult { ValueMm = 12.0 * dia, Symbol = "L,leg", Formula = "TODO",
                            Clause = "ACI 318-19 Cl. 25.3 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The top extension is 12·φ, so φ=16 gives 192 mm.
    /// </summary>
    public CalcResult TopBarExtensionBeyondSupport(double d, int dia, double span)
        => new CalcResult { ValueMm = 12.0 * dia, Symbol = "ext,top", Formula = "TODO",
                            Clause = "ACI 318-19 Cl. 9.7 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The bottom extension is 6·φ, half the top figure; φ=16 gives 96 mm.
    /// </summary>
    public CalcResult BottomBarExtensionBeyondSimpleSupport(ConcreteClass cc, SteelGrade grade,
                                                              int dia, double span)
        => new CalcResult { ValueMm = 6.0 * dia, Symbol = "ext,btm", Formula = "TODO",
                            Clause = "ACI 318-19 Cl. 9.7 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The value is an area in mm² (0.0033·b·d), even though the property is named ValueMm; b=300,
    /// d=500 gives 495 mm².
    /// </summary>
    public CalcResult MinTensionReinforcement(double b, double d, ConcreteClass cc, SteelGrade grade)
        => new CalcResult { ValueMm = 0.0033 * b * d, Symbol = "As,min", Formula = "TODO",
                            Clause = "ACI 318-19 Cl. 9.6.1 (stub)", Inputs = $"b={b:F0}mm, d={d:F0}mm" };

    /// <summary>
    /// The spacing is half of d with no upper cap; d=500 gives 250 mm.
    /// </summary>
    public CalcResult MaxLinkSpacing(double d)
        => new CalcResult { ValueMm = 0.5 * d, Symbol = "s,max", Formula = "TODO",
                            Clause = "ACI 318-19 Cl. 9.7.6 (stub)", Inputs = $"d={d:F0}mm" };
}
