/*
 * Holds the settings that describe one column for rebar work: the section shape and size,
 * materials and cover, axial load, bar and link choices, the foundation below, the column above
 * and the starter region beneath. The class has no logic except its defaults and one alias
 * property. A caller fills in the fields before passing the object on. Any field the caller leaves
 * alone keeps its default here, such as a 300 by 300 mm section, a 3000 mm clear height, C30_37
 * concrete, Y450 steel and 35 mm nominal cover.
 */
namespace RenvaRix.Core.Engines;

public class ColumnRebarInput
{
    public string MemberMark { get; set; } = "C1";
    public ColumnSectionType SectionType { get; set; }

    public double WidthMm { get; set; } = 300;
    public double DepthMm { get; set; } = 300;
    /// <summary>
    /// Width, depth and diameter all have defaults, so a rectangular or a circular section has
    /// usable sizes even if only the section type is set.
    /// </summary>
    public double DiameterMm { get; set; } = 400;
    public double ClearHeightMm { get; set; } = 3000;

    public RenvaRix.Core.Models.ConcreteClass Concrete { get; set; }
        = RenvaRix.Core.Models.ConcreteClass.C30_37;
    public RenvaRix.Core.Models.SteelGrade Grade { get; set; }
        = RenvaRix.Core.Models.SteelGrade.Y450;
    /// <summary>
    /// The initializer runs for each new instance, so each input gets its own CoverSpec and
    /// changing one input's cover leaves other inputs unchanged.
    /// </summary>
    public RenvaRix.Core.Models.CoverSpec Cover { get; set; }
        = new() { CoverNominal = 35 };

    public double NEdKN { get; set; }
    public bool NominalMode { get; set; }
    public int LongBarDiameterMm { get; set; }
    public int LinkDiameterMm { get; set; }
    public bool IsHelical { get; set; }
    public double LinkSpacingMm { get; set; }
    public ColumnTopCondition TopCondition { get; set; }
    public int ManualMainBarCount { get; set; }

    // Tek orta sıra
    public int MiddleBarCountLong { get; set; } = 0;
    public int MiddleBarCountShort { get; set; } = 0;
    public int MiddleBarDiameterMm { get; set; }

    // İç sıra (inner row)
    public bool InnerRowEnabled { get; set; } = false;
    public int InnerBarCount { get; set; } = 0;
    public int InnerBarDiameterMm { get; set; } = 0;
    public int InnerCountLong { get; set; } = 0;
    public int InnerCountShort { get; set; } = 0;
    public double InnerOffsetMm { get; set; } = 0;

    // Geriye uyum: tek middle'ı MiddleBarCountLong olarak raporla
    public int MiddleBarCount
    {
        // Reads and writes go straight to MiddleBarCountLong, so the two values always match and
        // MiddleBarCountShort is never touched through this alias.
        get => MiddleBarCountLong;
        set => MiddleBarCountLong = value;
    }

    public LinkPattern LinkPattern { get; set; } = LinkPattern.Auto;
    public string OuterLinkShapeCode { get; set; } = "60";
    public ClipShapeCode ClipShape { get; set; }
    public bool HasFoundationBelow { get; set; } = true;

    /// <summary>
    /// Stays null unless a caller sets it, which keeps "no stock length chosen" apart from any real
    /// length.
    /// </summary>
    public RenvaRix.Core.Models.StockLength? StockLength { get; set; }

    // ---- temel geometrisi ----
    public double FoundationDepthMm { get; set; }
    public double FoundationLengthMm { get; set; }
    public double FoundationWidthMm { get; set; }
    public double FoundationCoverMm { get; set; }

    // ---- Kolon Üstü ----
    public bool FollowAboveEnabled { get; set; } = true;
    public double ColumnAboveWidthMm { get; set; }     // kolon-üstü X boyutu
    public double ColumnAboveDepthMm { get; set; }     // kolon-üstü Y boyutu
    public double ColumnAboveDiameterMm { get; set; }  // daire ise çap
    public double ColumnAboveEccentricXMm { get; set; }
    public double ColumnAboveEccentricYMm { get; set; }
    public bool ColumnAboveShapeChange { get; set; }
    public bool ColumnAboveIsCircular { get; set; }
    public double ColumnAboveRealWidthMm { get; set; }
    public double ColumnAboveRealDepthMm { get; set; }
    public double ColumnAboveRealDiameterMm { get; set; }

    public double ColumnAboveLocalEccXMm { get; set; }
    public double ColumnAboveLocalEccYMm { get; set; }

    public double ColumnAboveRelRotationDeg { get; set; }
    public bool ColumnAboveCentroidInside { get; set; }
    public bool ColumnAboveIsSlanted { get; set; }
    public double ColumnAboveRakeDeg { get; set; }
    public double ColumnAboveSlantDxLocal { get; set; }
    public double ColumnAboveSlantDyLocal { get; set; }
    /// <summary>
    /// With SlantDx and SlantDy at 0, the default slant vector is (0, 0, 1), which points straight
    /// up in z.
    /// </summary>
    public double ColumnAboveSlantDz { get; set; } = 1;
    public double ColumnAboveAxisWx { get; set; }
    public double ColumnAboveAxisWy { get; set; }
    /// <summary>
    /// The default axis vector is (0, 0, 1), and the default section X vector just below is (1, 0,
    /// 0), so the two defaults are perpendicular.
    /// </summary>
    public double ColumnAboveAxisWz { get; set; } = 1;
    public double ColumnAboveSecXWx { get; set; } = 1;
    public double ColumnAboveSecXWy { get; set; }
    public double ColumnAboveSecXWz { get; set; }
    public double ColumnAboveJointWxMm { get; set; }
    public double ColumnAboveJointWyMm { get; set; }

    // ---- Kolon Altı starter ----
    public bool StarterSlabFound { get; set; }
    public double StarterSoffitZMm { get; set; }
    public double StarterSlabThkMm { get; set; }
    public bool StarterBelowFound { get; set; }
    public bool StarterBelowIsCircular { get; set; }
    public double StarterBelowWidthMm { get; set; }
    public double StarterBelowDepthMm { get; set; }
    public double StarterBelowDiaMm { get; set; }
    public double StarterBelowRelRotDeg { get; set; }
    public double StarterBelowOffsetUMm { get; set; }
    public double StarterBelowOffsetVMm { get; set; }

    /// <summary>
    /// Starts as an empty array rather than null, so code can loop over it before any starter
    /// positions are assigned.
    /// </summary>
    public double[] StarterPositionsUV { get; set; } = Array.Empty<double>();
    /// <summary>
    /// The default of -1 lies outside any zero-based index, so it can be told apart from a real
    /// lift.
    /// </summary>
    public int LiftIndex { get; set; } = -1;

    /// <summary>
    /// These are nullable, so "not supplied" is different from a level of 0 mm.
    /// </summary>
    public double? LiftZBottomMm { get; set; }
    public double? LiftZTopMm { get; set; }
    public double TopSlabThicknessMm { get; set; }

    public bool StarterBarsEnabled { get; set; } = true;
    public bool IsTopLift { get; set; } = true;

    /// <summary>
    /// Left null unless a caller sets a design code.
    /// </summary>
    public RenvaRix.Core.Codes.DesignCodeId? DesignCode { get; set; }
}
