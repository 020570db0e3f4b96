/*
 * Implements ICodeProvider for BS 8666 with fixed multipliers: bar-detail lengths scale with φ,
 * link spacing with d and minimum steel with b·d. Each method returns a new CalcResult and keeps
 * no shared state. Several Clause strings cite BS 8110 clauses rather than BS 8666.
 */
namespace RenvaRix.Core.Codes.Bs8666;

using RenvaRix.Core.Models;

/// <summary>
/// STUB provider for BS 8666:2020 — Steel reinforcement for the reinforcing
/// and post-tensioning of concrete structures.
/// </summary>
public sealed class Bs8666Provider : ICodeProvider
{
    /// <summary>
    /// This name is not a key of CodeProviderFactory.Get(string), which looks up "BS 8666", so
    /// passing it back there selects the SANS 51992 provider.
    /// </summary>
    public string CodeName  => "BS 8666 (stub)";
    public string CodeTitle => "BS 8666:2020 — Steel reinforcement for concrete (STUB — values TODO)";

    /// <summary>
    /// lbd = 40·φ; φ=25 gives 1000 mm.
    /// </summary>
    public CalcResult DesignAnchorageLength(ConcreteClass cc, SteelGrade grade, int dia,
                                             BondCondition bond = BondCondition.Good)
        => new CalcResult { ValueMm = 40 * dia, Symbol = "lbd", Formula = "TODO",
                            Clause = "BS 8666 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The lap of 56·φ is 1.4 times the 40·φ anchorage, the same ratio the SANS 10100 provider
    /// applies.
    /// </summary>
    public CalcResult LapLength(ConcreteClass cc, SteelGrade grade, int dia,
                                 BondCondition bond = BondCondition.Good)
        => new CalcResult { ValueMm = 56.0 * dia, Symbol = "l0", Formula = "TODO",
                            Clause = "BS 8666 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The radius is 2·φ; φ=12 gives 24 mm.
    /// </summary>
    public CalcResult MinInternalBendRadius(int dia, SteelGrade grade)
        => new CalcResult { ValueMm = 2.0 * dia, Symbol = "r,min", Formula = "TODO",
                            Clause = "BS 8666 Table 2 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// Every bendType gets 5·φ, without the 50 mm floor that the EN 1992 providers add.
    /// </summary>
    public CalcResult MinHookExtension(int dia, string bendType)
        => new CalcResult { ValueMm = 5.0 * dia, Symbol = "L,leg", Formula = "TODO",
                            Clause = "BS 8666 Cl. 7 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The top extension is 12·φ, so φ=20 gives 240 mm whatever the span.
    /// </summary>
    public CalcResult TopBarExtensionBeyondSupport(double d, int dia, double span)
        => new CalcResult { ValueMm = 12.0 * dia, Symbol = "ext,top", Formula = "TODO",
                            Clause = "BS 8110 Cl. 3.12.10.3 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The bottom extension is also 12·φ, the same value as the top extension above.
    /// </summary>
    public CalcResult BottomBarExtensionBeyondSimpleSupport(ConcreteClass cc, SteelGrade grade,
                                                              int dia, double span)
        => new CalcResult { ValueMm = 12.0 * dia, Symbol = "ext,btm", Formula = "TODO",
                            Clause = "BS 8110 Cl. 3.12.10.3 (stub)", Inputs = $"φ={dia}mm" };

    /// <summary>
    /// The value is an area in mm²: 0.13% of b·d, so 300×450 gives 175.5 mm².
    /// </summary>
    public CalcResult MinTensionReinforcement(double b, double d, ConcreteClass cc, SteelGrade grade)
        => new CalcResult { ValueMm = 0.0013 * b * d, Symbol = "As,min", Formula = "TODO",
                            Clause = "BS 8110 Table 3.25 (stub)", Inputs = $"b={b:F0}mm, d={d:F0}mm" };

    /// <summary>
    /// The spacing is 0.75·d with no cap; d=600 gives 450 mm.
    /// </summary>
    public CalcResult MaxLinkSpacing(double d)
        => new CalcResult { ValueMm = 0.75 * d, Symbol = "s,max", Formula = "TODO",
                            Clause = "BS 8110 Cl. 3.4.5.5 (stub)", Inputs = $"d={d:F0}mm" };
}
