namespace RenvaRix.Core.Codes;

using RenvaRix.Core.Models;

/// <summary>
/// Identifies which design code to use. Values are stable — never reorder.
/// </summary>
public enum DesignCodeId
{
    /// <summary>
    /// The numbers identify codes, so a new code takes the next free value instead of shifting
    /// these.
    /// </summary>
    Sans51992   = 0,   // SANS 51992-1:2025 — concrete structures (Eurocode 2)
    Sans10100   = 1,   // SANS 10100-1:2000 — concrete in building (BS 8110)
    Bs8666      = 2,   // BS 8666:2020     — reinforcement shapes & dimensions
    Eurocode2   = 3,   // EN 1992-1-1:2004 with UK National Annex
    Aci318      = 4,   // ACI 318-19       — Building code requirements
    /// <summary>
    /// The factory has no arm for this value and maps it to SANS 51992-1.
    /// </summary>
    Default     = -1,  // not chosen: use ActiveSettings.DesignCode
}

/// <summary>
/// Bar bond / anchorage bond condition.
/// </summary>
public enum BondCondition
{
    /// <summary>
    /// Good is the default in every provider method. EC-style providers scale fbd by 0.7 for Poor,
    /// and SANS 10100 multiplies Kd by 1.4.
    /// </summary>
    Good,
    Poor,
}

/// <summary>
/// Provider interface — every code implements every member.
/// All lengths/spacings are returned in millimetres (double) so callers
/// can perform structural maths without extra unit conversion.
/// </summary>
public interface ICodeProvider
{
    /// <summary>
    /// Provider outputs are always in millimetres except MinTensionReinforcement, which returns an
    /// area in mm² in ValueMm.
    /// </summary>
    string CodeName  { get; }   // e.g. "SANS 10100-1"
    string CodeTitle { get; }   // e.g. "SANS 10100-1:2000 — Reinforced Concrete"

    // ── Bar detailing ────────────────────────────────────────────────────────
    CalcResult DesignAnchorageLength(ConcreteClass concrete, SteelGrade grade, int barDiameterMm,
                                      BondCondition bond = BondCondition.Good);
    CalcResult LapLength(ConcreteClass concrete, SteelGrade grade, int barDiameterMm,
                          BondCondition bond = BondCondition.Good);
    CalcResult MinInternalBendRadius(int barDiameterMm, SteelGrade grade);
    /// <summary>
    /// bendType is compared as exact, case-sensitive text. "bentup" and "crank" are common to the
    /// detailed providers; "90hook" and "135hook" are recognised only by SANS 10100-1. Other values
    /// give the standard hook.
    /// </summary>
    CalcResult MinHookExtension(int barDiameterMm, string bendType);

    // ── Cantilever & bar extensions past supports ─────────────────────────────
    /// <summary>Top bar extension into a support.</summary>
    CalcResult TopBarExtensionBeyondSupport(double effectiveDepthMm, int barDiameterMm, double spanMm);
    /// <summary>Bottom bar extension into a simple support.</summary>
    CalcResult BottomBarExtensionBeyondSimpleSupport(ConcreteClass cc, SteelGrade grade,
                                                      int barDiameterMm, double spanMm);

    // ── Reinforcement quantities ──────────────────────────────────────────────
    CalcResult MinTensionReinforcement(double widthMm, double depthMm, ConcreteClass concrete, SteelGrade grade);

    // ── Link spacing ──────────────────────────────────────────────────────────
    CalcResult MaxLinkSpacing(double effectiveDepthMm);
}
