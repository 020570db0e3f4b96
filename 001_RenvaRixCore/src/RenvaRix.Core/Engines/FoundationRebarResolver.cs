using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Engines;

/// <summary>Everything the foundation resolver needs. Pure data — no Revit types.</summary>
public class FoundationRebarInput
{
    /// <summary>
    /// No setter checks its value, so zero, negative or out-of-range sizes reach the resolver
    /// exactly as given. Every length here is in millimetres.
    /// </summary>
    public string MemberMark { get; set; } = "F1";
    public double PadLengthMm { get; set; } = 1500;
    public double PadWidthMm { get; set; } = 1500;
    public double PadDepthMm { get; set; } = 400;
    public double ColWidthMm  { get; set; } = 300;
    public double ColDepthMm  { get; set; } = 300;
    public bool IsCircularColumn { get; set; } = false;   // true when column is round (dO_col from CIRC_COL)
    public double ColDiameterMm  { get; set; } = 0;       // dO_col for circular columns; ignored for rectangular
    public int  BottomBarDiaSecondaryMm { get; set; } = 0;      // >0 enables spread bottom-mesh mode
    public double BottomSpacingSecondaryMm { get; set; } = 0;
    public bool HasTopReinforcement { get; set; } = false;      // true when T1/T2 layers present
    public int  TopBarDiaSecondaryMm { get; set; } = 0;
    public double TopSpacingSecondaryMm { get; set; } = 0;
    public ConcreteClass Concrete { get; set; } = ConcreteClass.C30_37;
    public SteelGrade Grade { get; set; } = SteelGrade.Y450;
    /// <summary>
    /// The initializer builds a new CoverSpec for each input, so changing one input's cover never
    /// affects another's.
    /// </summary>
    public CoverSpec Cover { get; set; } = new CoverSpec { CoverNominal = 50 };
    public int BottomBarDiaMm { get; set; } = 16;
    public double BottomSpacingMm { get; set; } = 200;
    public int TopBarDiaMm { get; set; } = 12;
    public double TopSpacingMm { get; set; } = 200;
    public bool MatchColumnBars { get; set; } = false;       // SMM-GE-001 — match near-face bar to column rebar
    public bool GenerateStarters { get; set; } = true;
    public int  StarterBarDiaMm   { get; set; } = 16;
    public int  StarterBarCount   { get; set; } = 4;
    /// <summary>Middle (col-N) starter bar diameter — can differ from corner bars (Build 16). 0 = use StarterBarDiaMm.</summary>
    public int  MiddleStarterDiaMm { get; set; } = 0;
    /// <summary>Middle starter count per long face, beyond corners (Build 16).</summary>
    public int  MiddleBarCountLong  { get; set; } = 0;
    /// <summary>Middle starter count per short face, beyond corners (Build 16).</summary>
    public int  MiddleBarCountShort { get; set; } = 0;
    public int FixingStirrupDiaMm { get; set; } = 8;
    public double FixingStirrupSpacingMm { get; set; } = 150;
    /// <summary>Column above is circular — generate a fixing starter ring.</summary>
    public bool ColumnAboveIsCircular { get; set; } = false;
    /// <summary>
    /// Nominal mode is on by default, so an input built with no changes runs in nominal mode.
    /// </summary>
    public bool NominalMode { get; set; } = true;
    /// <summary>Stock length context (Build 11). When set, TotalLengthM uses real stock operation counting.</summary>
    public StockLength? StockLength { get; set; }
    /// <summary>Design code (Build 12).</summary>
    public DesignCodeId DesignCode { get; set; }
    /// <summary>Engineer override (Build 13): swap which direction is primary vs secondary. Pad only.</summary>
    public bool SwapPrimaryDirection { get; set; } = false;
    public FoundationSubtype Subtype { get; set; } = FoundationSubtype.Pad;

    // ── Strip (Build 6) ─────────────────────────────────────────────────────────
    public double StripLengthMm { get; set; } = 5000;
    public double WallThicknessMm { get; set; } = 200;
    public bool StripWallStarters { get; set; } = true;
    /// <summary>
    /// Only 1 and 2 have a stated meaning. The int accepts any other value unchecked.
    /// </summary>
    public int StripWallLayers { get; set; } = 1;            // 1 = single, 2 = double
    public int StarterDiaFace1Mm { get; set; } = 0;          // >0 enables wall starters
    public double StarterSpcFace1Mm { get; set; } = 0;
    public int StarterDiaFace2Mm { get; set; } = 0;
    public double StarterSpcFace2Mm { get; set; } = 0;
    /// <summary>
    /// This is a whole-millimetre int, unlike the double lengths around it.
    /// </summary>
    public int StripSpliceLengthMm { get; set; } = 9000;
    public bool StripUseStirrup { get; set; } = false;       // false = U-bar, true = rectangular stirrup
    public bool StripUseSplice { get; set; } = false;        // true = overlap-lap longitudinals beyond stock length
    /// <summary>
    /// Each input starts with its own empty list rather than null, but the setter still accepts
    /// null or a shared list.
    /// </summary>
    public List<WallBaseStep> StripBaseProfile { get; set; } = new();

    // ── Pile cap (Build 7) ──────────────────────────────────────────────────────
    public int PileCount { get; set; } = 4;
    public double PileDiameterMm { get; set; } = 450;
    public double PileSpacingMm { get; set; } = 1200;        // edge↔edge, standard 3D
    public bool HasPerimeterReinforcement { get; set; } = true;
    public int PerimeterBarDiaMm { get; set; } = 12;
    public double PerimeterSpacingMm { get; set; } = 200;
    public bool HasB3Diagonal { get; set; } = false;          // SMM-FND-001.3 para 3.5
    public int B3BarDiaMm { get; set; } = 25;
    public int B3BarCount { get; set; } = 3;
    public double[]? PileCentroidsXYmm { get; set; }          // world-coord centroids; null = rect array
    public double[]? CapOutlineXYmm { get; set; }             // closed polyline; null = rect derived from dims

    // ── Column Drop (Build 11) ─────────────────────────────────────────────────
    /// <summary>True when the foundation contains Column Drop Rebar elements (AR columns).</summary>
    public bool HasColumnDrops { get; set; } = false;
}
