/*
 * Describes one scheduled bar mark: diameter, grade, count, shape code with its A to E dimensions,
 * cutting length and spacing, plus splice data and placement hints for lifts, walls and a followed
 * column above. Only IsSpliced and TotalMass are computed; callers set every other value. Splices
 * is get-only and created once, so callers add to it and never replace it.
 */
namespace RenvaRix.Core.Models;

/// <summary>One designed splice on a bar — a lap location along the cut bar
/// between two pieces. PositionMm is to bar end [0]; LapLengthMm is the
/// overlap length actually provided; LapClass is "A"/"B"/"C".</summary>
public class SpliceLocation
{
    public double PositionMm { get; set; }
    public double LapLengthMm { get; set; }
    public string LapClass { get; set; } = "A";
    public string Note { get; set; } = string.Empty;
}

public class RebarDefinition
{
    public string BarMark { get; set; } = string.Empty;
    public BarDiameter Diameter { get; set; }
    public SteelGrade Grade { get; set; }
    public int Count { get; set; }
    public string ShapeCode { get; set; } = "00";
    /// <summary>
    /// A to E are public fields, not properties like the other members.
    /// </summary>
    public double A; public double B; public double C; public double D; public double E;
    public int PartitionCount { get; set; } = 1;
    public string DeclaredDims { get; set; } = string.Empty;
    public double CuttingLength { get; set; }
    public double Spacing { get; set; }
    public StockLength? SelectedStockLength { get; set; }

    /// <summary>PieceCuttingLength — the per-piece length each splice fragment is
    /// fabricated to.</summary>
    public double PieceCuttingLength { set; get; }

    public int PiecesPerBar { get; set; } = 1;
    /// <summary>
    /// True only when PiecesPerBar is above 1; it defaults to 1, so a new bar counts as unspliced.
    /// </summary>
    public bool IsSpliced => PiecesPerBar > 1;
    public List<SpliceLocation> Splices { get; } = new();
    /// <summary>
    /// Gives mass in kg as count × CuttingLength in metres × bar area in m² × 7850 kg/m³, taking
    /// the enum's integer value as millimetres. For example, 10 bars of Ø16 at 3000 mm: 0.016² ×
    /// π/4 × 7850 ≈ 1.578 kg/m, × 30 m ≈ 47.35 kg. It uses CuttingLength, not PieceCuttingLength.
    /// </summary>
    public double TotalMass => Count * CuttingLength / 1000.0 * Math.Pow((int)Diameter / 1000.0, 2) * Math.PI / 4.0 * 7850.0;
    public double BendRadius { get; set; }
    public string Note { get; set; } = string.Empty;
    public string Zone { get; set; } = string.Empty;
    public double StartOffsetMm { get; set; }
    public double ParentLengthMm { get; set; }
    public double LinkDiaMm { get; set; }
    public double HostBarDiaMm { get; set; }
    public double InnerInsetMm { get; set; }
    public double WallBeLengthMm { get; set; }
    public double WallThroughSlabLapMm { get; set; }
    /// <summary>
    /// Starts as an empty array, not null, like StarterPositionsUV on BatchElement.
    /// </summary>
    public double[] PositionsUV { get; set; } = Array.Empty<double>();

    /// <summary>The cage's vertical (Z) extent for THIS lift.</summary>
    public double? LiftZBottomMm { get; set; }
    /// <summary>
    /// Stays null unless a lift extent is assigned, paired with LiftZBottomMm above.
    /// </summary>
    public double? LiftZTopMm { get; set; }

    /// <summary>Wall total length (centre-line, along U axis).</summary>
    public double? WallUStartMm { get; set; }
    public double? WallUEndMm { get; set; }

    /// <summary>Wall height (Z, runs along V axis).</summary>
    public double? WallVBottomMm { get; set; }
    public double? WallVTopMm { get; set; }

    public double? WallSoffitV0Mm { get; set; }
    public double? WallSoffitV1Mm { get; set; }
    public double? WallSoffitU0Mm { get; set; }
    public double? WallSoffitU1Mm { get; set; }
    public double? WallTopV0Mm { get; set; }
    public double? WallTopV1Mm { get; set; }
    public double? WallTopU0Mm { get; set; }
    public double? WallTopU1Mm { get; set; }
    public double? WallSegU0Mm { get; set; }
    public double? WallSegV0Mm { get; set; }
    public double? WallSegU1Mm { get; set; }
    public double? WallSegV1Mm { get; set; }
    /// <summary>
    /// An int that defaults to 0 while none of the wall segment coordinates above are set.
    /// </summary>
    public int WallSegFace { get; set; }

    /// <summary>
    /// Defaults to false; the follow-above fields below mirror those on BatchElement.
    /// </summary>
    public bool FollowAboveActive { get; set; }
    public bool AboveIsCircular { get; set; }
    public double AboveRealWidthMm { get; set; }
    public double AboveRealDepthMm { get; set; }
    public double AboveRealDiameterMm { get; set; }
    public double AboveLocalEccXMm { get; set; }
    public double AboveLocalEccYMm { get; set; }
    public double AboveRelRotationDeg { get; set; }
    public bool AboveCentroidInside { get; set; }
    public bool AboveIsSlanted { get; set; }
    public double AboveRakeDeg { get; set; }
    public double AboveSlantDxLocal { get; set; }
    public double AboveSlantDyLocal { get; set; }
    /// <summary>
    /// These defaults match BatchElement's: slant Dz 1.0, axis (0, 0, 1), section X (1, 0, 0).
    /// Unset values copied across therefore stay unit vectors.
    /// </summary>
    public double AboveSlantDz { get; set; } = 1.0;
    public double AboveAxisWx { get; set; }
    public double AboveAxisWy { get; set; }
    public double AboveAxisWz { get; set; } = 1.0;
    public double AboveSecXWx { get; set; } = 1.0;
    public double AboveSecXWy { get; set; }
    public double AboveSecXWz { get; set; }
    public double AboveJointWxMm { get; set; }
    public double AboveJointWyMm { get; set; }
    public double TopLapLengthMm { get; set; }
}
