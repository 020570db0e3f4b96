/*
 * Defines the plain data types that batch rebar generation passes around. These are a per-element
 * geometry record with optional data for a column above, starter bars, a pile cap and a foundation
 * below, the lift slices of that element, the shared settings, and a per-element result. The only
 * logic is in BatchSettings, where DefaultConcrete and DefaultGrade read and write the same values
 * as Concrete and Grade. BatchResult pairs the input element with one primary RebarOutput, a list
 * of all outputs, a success flag with error text, and the wall or foundation solver input where
 * one applies.
 */
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Engines;

/// <summary>
/// Simplified data carrier per structural element for batch processing.
/// </summary>
public class BatchElement
{
    public string ElementId { get; set; } = string.Empty;
    public string Mark { get; set; } = string.Empty;
    public string ElementType { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Rectangular" rather than an empty string, so an element whose subtype is never
    /// set still has a named section shape.
    /// </summary>
    public string SectionSubtype { get; set; } = "Rectangular";
    public string PileCountSource { get; set; } = string.Empty;
    public string PileArrangement { get; set; } = string.Empty;
    public double Width { get; set; }
    public double Depth { get; set; }
    public double Span { get; set; }
    public double Height { get; set; }
    public double Length { get; set; }
    /// <summary>
    /// Defaults to true, so an element that is never populated counts as having a foundation below
    /// and a column above.
    /// </summary>
    public bool HasFoundationBelow { get; set; } = true;
    public bool HasColumnAbove { get; set; } = true;

    // ----------------------------------------------------------------------
    // Column above (round-column alignment). --follow-above.
    public bool AboveIsCircular { get; set; }
    public double AboveRealWidthMm { get; set; }
    public double AboveRealDepthMm { get; set; }
    public double AboveRealDiameterMm { get; set; }
    public double AboveLocalEccXMm { get; set; }
    public double AboveLocalEccYMm { get; set; }
    public double AboveRelRotationDeg { get; set; }
    public bool AboveCentroidInside { get; set; }

    // ----------------------------------------------------------------------
    // Slanted/inclined column above. --follow-above.
    public bool AboveIsSlanted { get; set; }
    public double AboveRakeDeg { get; set; }
    public double AboveSlantDxLocal { get; set; }
    public double AboveSlantDyLocal { get; set; }
    /// <summary>
    /// With Dx and Dy at 0, this default of 1.0 makes an unset slant direction read as the unit
    /// vector (0, 0, 1).
    /// </summary>
    public double AboveSlantDz { get; set; } = 1.0;
    public double AboveAxisWx { get; set; }
    public double AboveAxisWy { get; set; }
    /// <summary>
    /// Axis defaults to (0, 0, 1) and the section X direction below defaults to (1, 0, 0), so both
    /// are valid unit vectors before any data is copied in.
    /// </summary>
    public double AboveAxisWz { get; set; } = 1.0;
    public double AboveSecXWx { get; set; } = 1.0;
    public double AboveSecXWy { get; set; }
    public double AboveSecXWz { get; set; }
    public double AboveJointWxMm { get; set; }
    public double AboveJointWyMm { get; set; }

    // ----------------------------------------------------------------------
    // Starter-bar data. --follow-above consumes these.
    public bool StarterSlabFound { get; set; }
    public double StarterSoffitZMm { get; set; }
    public double StarterSlabThkMm { get; set; }
    public double TopSlabThicknessMm { get; set; }

    // Starter-below frame block.
    public bool StarterBelowFound { get; set; }
    public bool StarterBelowIsCircular { get; set; }
    public double StarterBelowWidthMm { get; set; }
    public double StarterBelowDepthMm { get; set; }
    public double StarterBelowDiaMm { get; set; }
    public double StarterBelowRelRotDeg { get; set; }
    public double StarterBelowOffsetUMm { get; set; }
    public double StarterBelowOffsetVMm { get; set; }
    /// <summary>
    /// Starts as an empty array, not null, so readers can loop over it without a null check.
    /// </summary>
    public double[] StarterPositionsUV { get; set; } = Array.Empty<double>();

    // Followed-slab soffit ∩ wall-above footprint.
    public List<(double U0Mm, double U1Mm)>? WallAboveFootprintU { get; set; }

    public double IntegralSlabAboveMm { get; set; }
    public double IntegralSlabBelowMm { get; set; }

    /// <summary>Polygon vertices in the element's local XY frame
    /// (mm).</summary>
    public double[]? CapOutlineXYmm { get; set; }
    /// <summary>
    /// Null when no pile centroids are supplied, like the cap outline above.
    /// </summary>
    public double[]? PileCentroidsXYmm { get; set; }

    public bool IsCompoundConcreteWall { get; set; }
    public double StructuralLayerThicknessMm { get; set; }
    public double StructuralLayerOffsetMm { get; set; }

    public double FoundationBelowLengthMm { get; set; }
    public double FoundationBelowWidthMm { get; set; }
    public double FoundationBelowDepthMm { get; set; }
    public double FoundationBelowCoverMm { get; set; }

    public double BaseElevationMm { get; set; }
    /// <summary>
    /// Starts empty, so an element with no lift hints gives an empty list rather than null.
    /// </summary>
    public List<BatchLift> Lifts { get; set; } = new();
}

/// <summary>Per-lift geometry hint.</summary>
public class BatchLift
{
    public int Index { get; set; }
    public double ZBottomMm { get; set; }
    public double ZTopMm { get; set; }
    public bool IsBottomLift { get; set; }
    public bool IsTopLift { get; set; }
    public double SlabAboveThicknessMm { get; set; }
    /// <summary>
    /// Marks a lift that is to be left out; the lift stays in the list, so Index values are not
    /// renumbered.
    /// </summary>
    public bool Skip { get; set; }
}

public class BatchSettings
{
    /// <summary>
    /// Defaults to C30/37 concrete and Y450 steel; the DefaultConcrete and DefaultGrade aliases
    /// below share these same values.
    /// </summary>
    public ConcreteClass Concrete { get; set; } = ConcreteClass.C30_37;
    public SteelGrade Grade { get; set; } = SteelGrade.Y450;
    public ExposureClass Exposure { get; set; }
    public bool NominalMode { get; set; } = true;
    /// <summary>
    /// At 0 the override is unset, and DefaultCover of 35 mm sits beside it.
    /// </summary>
    public double CoverOverride { get; set; } = 0;
    public double DefaultCover { get; set; } = 35.0;
    /// <summary>Default concrete class applied to elements without per-element override.</summary>
    public ConcreteClass DefaultConcrete
    {
        get => this.Concrete;
        set => this.Concrete = value;
    }

    /// <summary>Default steel grade applied to elements without per-element override.</summary>
    public SteelGrade DefaultGrade
    {
        get => this.Grade;
        set => this.Grade = value;
    }

    /// <summary>--follow-above (match above column/wall bar arrangement; default ON).</summary>
    public bool FollowAboveEnabled { get; set; } = true;

    /// <summary>--starter.</summary>
    public bool StarterBarsEnabled { get; set; } = true;

    /// <summary>Clear this element's previously-placed rebar before placing the new batch.</summary>
    public bool ClearExistingBeforePropagate { get; set; }
}

public class BatchResult
{
    /// <summary>
    /// The null-forgiving initialisers only silence the nullable check, so Element and Output read
    /// as null until the builder assigns them.
    /// </summary>
    public BatchElement Element { get; set; } = null!;
    public RebarOutput Output { get; set; } = null!;
    /// <summary>
    /// Created empty and kept separate from Output, so a row can report one primary output and
    /// still list every output it produced.
    /// </summary>
    public List<RebarOutput> AllOutputs { get; set; } = new();
    public bool Success { get; set; }
    public string? Error { get; set; }

    /// <summary>Wall solver input for General wall rows. Null for non-wall rows.</summary>
    public WallRebarInput? WallInput { get; set; }
    /// <summary>Foundation solver input for General foundation rows.</summary>
    public FoundationRebarInput? FoundationInput { get; set; }
}
