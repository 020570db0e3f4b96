using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Core.ShapeCodes;

namespace RenvaRix.Core.Engines;

/// <summary>One horizontal construction lift (SANS 51992-1:2025 Cl. 15.3.9 / Clause 15.3.2).</summary>
public class WallLiftInput
{
    /// <summary>
    /// This is the 1-based position of the lift within the wall.
    /// </summary>
    public int Index { get; set; }                    // 1-based
    public double ZBottomMm { get; set; }
    public double ZTopMm { get; set; }
    /// <summary>
    /// The height is derived, not stored, and is negative if ZTopMm lies below ZBottomMm. A lift
    /// from 0 to 3000 gives 3000 mm.
    /// </summary>
    public double HeightMm => ZTopMm - ZBottomMm;
    public bool IsBottomLift { get; set; }            // Lift 1 always true
    public bool IsTopLift { get; set; }               // Last lift or wall with no wall above
    /// <summary>Thickness of the slab above the wall, resting on this lift (0 = none).</summary>
    public double SlabAboveThicknessMm { get; set; }
    /// <summary>True if this lift should be skipped entirely (storey doesn't exist at this grid line).</summary>
    public bool Skip { get; set; }
}

/// <summary>
/// Wall design input (SANS 51992-1:2025 Cl. 15.3 + Cl. 27.3.5/27.3.6).
/// Profile-based: supports multi-lift wall elevations with stepped foundation base
/// and varying roof line.
/// </summary>
public class WallRebarInput
{
    public string MemberMark { get; set; } = "W1";
    public WallType WallType { get; set; }
    public double ThicknessMm { get; set; } = 250;   // Typical wall thickness (per-lift may vary)
    /// <summary>
    /// Z runs vertically and U along the wall length. Lifts are placed in Z and openings in U.
    /// </summary>
    public double HeightMm { get; set; } = 3000;     // Total wall height (Z range)
    public double LengthMm { get; set; } = 5000;     // Total wall length (U range)
    public ConcreteClass Concrete { get; set; } = ConcreteClass.C30_37;
    public SteelGrade Grade { get; set; } = SteelGrade.Y450;
    public WallBoundaryCondition BoundaryCondition { get; set; }
    public bool BeMultiRow { get; set; }
    public double NEdKN { get; set; }                // Axial thrust kN (tension negative)
    public CoverSpec Cover { get; set; } = new() { CoverNominal = 35 };
    public bool NominalMode { get; set; }
    public int VertBarDiaMm { get; set; } = 12;
    /// <summary>
    /// Vertical and horizontal spacings both default to 200 mm centre to centre.
    /// </summary>
    public double VertSpacingMm { get; set; } = 200;
    public int HorizBarDiaMm { get; set; } = 10;
    public double HorizSpacingMm { get; set; } = 200;
    public double BeLengthMm { get; set; } = 500;    // Shear be zone length
    public int BeVerticalBars { get; set; } = 4;
    public int BeVertBarDiaMm { get; set; } = 16;
    public int BeStirrupDiaMm { get; set; } = 10;
    public double BeStirrupSpacingMm { get; set; } = 100;
    /// <summary>
    /// This defaults to true, so a wall is taken to continue above unless the flag is set false.
    /// </summary>
    public bool HasWallAbove { get; set; } = true;
    public StockLength? StockLength { get; set; }
    public RenvaRix.Core.Codes.DesignCodeId DesignCode { get; set; }
    /// <summary>True if a foundation immediately below this wall provides the vertical anchorage
    /// (per SANS 51992-1 Cl. 12.6.5.2.2).</summary>
    public bool HasFoundationBelow { get; set; } = false;

    /// <summary>Optional wall footprint in plan as (u, v) points in mm (Cl. 27.5.2 / Cl. 27.5.3,
    /// SANS 10160-4:2022 Cl. 5.3.5).</summary>
    public System.Collections.Generic.List<(double U0Mm, double U1Mm)>? WallAboveFootprintU { get; set; }

    /// <summary>Topper-slab mode: true suppresses bottom starters at lifts that carry a topper slab.
    /// Kept separate from HasFoundationBelow.</summary>
    public bool SuppressBottomStarters { get; set; } = false;

    /// <summary>
    /// Optional stepped wall elevation. Each entry defines [ZBottom, ZTop] in grid-local mm.
    /// </summary>
    public List<WallLiftInput> Lifts { get; set; } = new();

    /// <summary>Wall openings (Cl. 15.3.6), each at grid-local U within this wall.</summary>
    public List<WallOpeningInput> Openings { get; set; } = new();

    /// <summary>Stepped wall base elevation (multi-Z-step footing offsets).</summary>
    public List<WallBaseStep> BaseProfile { get; set; } = new();

    /// <summary>Wall topper-slab profile. Each entry covers one U-range at a fixed slab thickness.</summary>
    public List<WallTopSegment> TopProfile { get; set; } = new();

    /// <summary>Topper-slab stirrup-leg clip spacing (mm).</summary>
    public int WebClipSpacingMm { get; set; } = 600;

    /// <summary>Retaining-wall outside (back-fill) face bar diameters and spacings.</summary>
    public int RetainingOutsideMainDiaMm { get; set; } = 12;
    /// <summary>
    /// Outside-face main bars default to 12 mm at 200 and lacers to 10 mm at 250.
    /// </summary>
    public double RetainingOutsideMainSpcMm { get; set; } = 200;
    public int RetainingOutsideLacerDiaMm { get; set; } = 10;
    public double RetainingOutsideLacerSpcMm { get; set; } = 250;
}
