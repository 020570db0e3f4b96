namespace RenvaRix.Core.Codes;

/// <summary>
/// Result of a single design-formula evaluation. Carries the formula name,
/// step-by-step substitution, the calling clause, and the final value, so the
/// report can print a self-documenting calc sheet.
/// </summary>
public sealed class CalcResult
{
    /// <summary>
    /// Holds mm² rather than mm when returned from MinTensionReinforcement.
    /// </summary>
    public double ValueMm    { get; init; }
    public string Symbol   { get; init; } = "";   // e.g. "lbd", "l0", "r"
    public string Formula  { get; init; } = "";   // e.g. "max(k1·φ², 0.3·l_b,rqd)"
    public string Clause   { get; init; } = "";   // e.g. "SANS 51992-1 Cl. 8.4.4"
    public string Inputs   { get; init; } = "";   // "φ=25, fck=30 → k1=108.0"

    /// <summary>
    /// ValueMm is rounded to whole millimetres here, so 512.8 prints as 513.
    /// </summary>
    public override string ToString()
        => $"{Symbol} = {ValueMm:F0} mm   [{Formula}]   {Clause}   ({Inputs})";
}
