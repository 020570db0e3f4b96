using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Geometry;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Selection;

/// <summary>
/// What the model says around a host element: the foundation, column or wall below and above it,
/// its storey lifts, the rebar it already hosts and its reinforcement density.
/// </summary>
public static class HostMetricsHelper
{
    /// <summary>
    /// Revit's internal length unit is the foot, and 1 ft = 304.8 mm.
    /// </summary>
    private const double FtToMm = 304.8;
    private const double ZTolFt = 1.5;        // a neighbour's face within 1.5 ft of the element's base/top touches it
    private const double ContactTolFt = 0.05; // a slab cast with a beam shares its face
    private const double SteelKgPerM3 = 7850.0;

    /// <summary>One storey of a column or wall (Index 0 at the bottom).</summary>
    public class ColumnLift
    {
        public int Index;
        public double ZBottomMm;
        public double ZTopMm;
        public bool IsBottomLift;
        public bool IsTopLift;
        public double SlabAboveThicknessMm;
        public string DisplayName => $"Lift {Index + 1}: {ZBottomMm:F0}–{ZTopMm:F0} mm";
    }

    public class ColumnAboveDimensions
    {
        public bool Found, IsCircular, CentroidInside, ShapeChange;
        public double WidthMm, DepthMm, DiameterMm, RealWidthMm, RealDepthMm, RealDiameterMm;
        public double EccentricXMm, EccentricYMm, LocalEccXMm, LocalEccYMm, UpperRotDeg, LowerRotDeg;
        public double KinkAngleDeg, KinkLocalDX, KinkLocalDY, KinkLocalDZ;
        public double AxisWx, AxisWy, AxisWz, SecXWx, SecXWy, SecXWz, BaseCentreXMm, BaseCentreYMm;
    }

    /// <summary>
    /// All fields stay zero when no foundation is found.
    /// </summary>
    public class FoundationBelowDimensions
    {
        public double LengthMm, WidthMm, DepthMm, CoverMm;
    }

    public class StarterScan
    {
        public bool SlabFound;
        public double SoffitZMm, SlabThicknessMm;
        /// <summary>Starter bar positions (u0, v0, u1, v1, …) in mm from the column centre, column frame.</summary>
        public double[] PositionsUV = Array.Empty<double>();
        public bool BelowFound, BelowIsCircular;
        public double BelowWidthMm, BelowDepthMm, BelowDiaMm, BelowRelRotDeg, BelowOffsetUMm, BelowOffsetVMm;
    }

    /// <summary>
    /// Percentages and ComplianceStatus are set only when ShowReinfPct is true.
    /// </summary>
    public class DensityReport
    {
        public bool HasRebar, ShowReinfPct;
        public string ElementKind = "";
        public int BarGroups, TotalBars;
        public double TotalMassKg, ConcreteVolumeM3, DensityKgM3;
        public double ReinfPctProvided, MinAsPctRequired, MaxAsPctAllowed, LongitudinalAsMm2, GrossAcMm2;
        public string ComplianceStatus = "", AsPctClauseRef = "";
    }

    // ── Neighbours ───────────────────────────────────────────────────────

    /// <summary>The structural foundation whose top is closest to the element's base (within 1.5 ft) and whose plan overlaps it.</summary>
    public static Element FindFoundationBelow(Document doc, Element element) =>
        Nearest(doc, element, BuiltInCategory.OST_StructuralFoundation, element.get_BoundingBox(null)?.Min.Z ?? 0, byTop: true);

    public static bool HasFoundationBelow(Document doc, Element column) => FindFoundationBelow(doc, column) != null;
    public static bool HasFoundationBelowWall(Document doc, Element wall) => FindFoundationBelow(doc, wall) != null;
    public static bool HasColumnAbove(Document doc, Element column) => ElementGeometryExtractor.FindColumnAbove(doc, column) != null;
    public static bool HasWallAbove(Document doc, Element wall) => ElementGeometryExtractor.FindWallAbove(doc, wall) != null;

    /// <summary>Stretches of the wall (mm along its location line from its start) that the walls standing on it cover.</summary>
    public static List<(double U0Mm, double U1Mm)> WallAboveFootprintU(Document doc, Element wall)
    {
        var spans = new List<(double U0Mm, double U1Mm)>();
        if (wall.Location is not LocationCurve { Curve: Line line }) return spans;
        XYZ start = line.GetEndPoint(0), dir = line.Direction;
        foreach (var above in ElementGeometryExtractor.FindWallsOnStrip(doc, wall))
        {
            if (above.Location is not LocationCurve lc) continue;
            // Projecting onto the direction ignores any offset across the wall.
            double a = (lc.Curve.GetEndPoint(0) - start).DotProduct(dir) * FtToMm;
            double b = (lc.Curve.GetEndPoint(1) - start).DotProduct(dir) * FtToMm;
            // Min/max handles walls drawn in either direction. The span is clipped to this wall's
            // length, and a wall entirely off the end is dropped.
            double u0 = Math.Max(0, Math.Min(a, b)), u1 = Math.Min(line.Length * FtToMm, Math.Max(a, b));
            if (u1 > u0) spans.Add((u0, u1));
        }
        return spans;
    }

    /// <summary>Thickness (mm) of a slab cast on top of the beam and of one cast under it; 0 where there is none.</summary>
    public static (double AboveMm, double BelowMm) GetIntegralSlabThicknesses(Document doc, Element beam)
    {
        var bb = beam.get_BoundingBox(null);
        if (bb == null) return (0, 0);
        // The slab above is the one whose base meets the beam top and the slab below the one whose
        // top meets the beam base, within 0.05 ft (about 15 mm).
        return (ThicknessMm(Nearest(doc, beam, BuiltInCategory.OST_Floors, bb.Max.Z, byTop: false, ContactTolFt)),
                ThicknessMm(Nearest(doc, beam, BuiltInCategory.OST_Floors, bb.Min.Z, byTop: true, ContactTolFt)));
    }

    /// <summary>A foundation's bottom cover (ft), from the cover type its parameter names; 0 when it names none.</summary>
    public static double BottomCoverFt(Element fdn) =>
        (fdn.Document.GetElement(fdn.get_Parameter(BuiltInParameter.CLEAR_COVER_BOTTOM)?.AsElementId() ?? ElementId.InvalidElementId) as RebarCoverType)?.CoverDistance ?? 0;

    public static FoundationBelowDimensions GetFoundationBelowDimensions(Document doc, Element column)
    {
        var dims = new FoundationBelowDimensions();
        var fdn = FindFoundationBelow(doc, column);
        if (fdn == null) return dims;
        var g = ElementGeometryExtractor.GetSlabGeometry(fdn);
        double coverFt = BottomCoverFt(fdn);
        dims.LengthMm = g.SpanXMm;
        dims.WidthMm = g.SpanYMm;
        dims.DepthMm = g.ThicknessMm;
        // A cover distance of 0 falls back to the project foundation cover.
        dims.CoverMm = coverFt > 0 ? coverFt * FtToMm : ActiveSettings.CoverFoundationMm;
        return dims;
    }

    /// <summary>The column standing on this one: its section, where its base sits in this column's frame, and its axis.</summary>
    public static ColumnAboveDimensions GetColumnAboveDimensions(Document doc, Element column)
    {
        var d = new ColumnAboveDimensions();
        var above = ElementGeometryExtractor.FindColumnAbove(doc, column);
        if (above == null) return d;
        var upper = ElementGeometryExtractor.GetColumnGeometry(above);
        var lower = ElementGeometryExtractor.GetColumnGeometry(column);
        var box = ElementGeometryExtractor.SummariseColumnAbove(above);
        // Eccentricity runs from the lower column's top end to the upper column's base end.
        XYZ basePt = PlanPoint(above, top: false), ecc = basePt - PlanPoint(column, top: true);
        XYZ axisUp = Axis(above), axisLow = Axis(column), secX = SecX(column), secUp = SecX(above);
        var (eu, ev) = Local(column, ecc);

        d.Found = true;
        d.IsCircular = upper.IsCircular;
        // The summary box's size takes precedence over the family's section size.
        d.WidthMm = box?.WidthMm ?? upper.WidthMm;
        d.DepthMm = box?.DepthMm ?? upper.DepthMm;
        d.DiameterMm = d.RealDiameterMm = upper.IsCircular ? upper.WidthMm : 0;
        d.RealWidthMm = upper.WidthMm;
        d.RealDepthMm = upper.IsCircular ? upper.WidthMm : upper.DepthMm;
        d.EccentricXMm = ecc.X * FtToMm;
        d.EccentricYMm = ecc.Y * FtToMm;
        d.LocalEccXMm = eu;
        d.LocalEccYMm = ev;
        d.UpperRotDeg = RotDeg(above);
        d.LowerRotDeg = RotDeg(column);
        d.CentroidInside = lower.IsCircular
            ? Math.Sqrt(eu * eu + ev * ev) <= lower.WidthMm / 2
            : Math.Abs(eu) <= lower.WidthMm / 2 && Math.Abs(ev) <= lower.DepthMm / 2;
        // The clamp keeps rounding from pushing the dot product past ±1 in Acos. Parallel axes
        // give 0°.
        d.KinkAngleDeg = Math.Acos(Math.Clamp(axisUp.DotProduct(axisLow), -1, 1)) * 180 / Math.PI;
        // The upper axis is split into components along the lower section's X, its
        // plan-perpendicular, and the lower axis.
        d.KinkLocalDX = axisUp.DotProduct(secX);
        d.KinkLocalDY = axisUp.DotProduct(XYZ.BasisZ.CrossProduct(secX));
        d.KinkLocalDZ = axisUp.DotProduct(axisLow);
        (d.AxisWx, d.AxisWy, d.AxisWz) = (axisUp.X, axisUp.Y, axisUp.Z);
        (d.SecXWx, d.SecXWy, d.SecXWz) = (secUp.X, secUp.Y, secUp.Z);
        d.BaseCentreXMm = basePt.X * FtToMm;
        d.BaseCentreYMm = basePt.Y * FtToMm;
        // Sizes within 10 mm count as unchanged, e.g. 400 against 405.
        d.ShapeChange = upper.IsCircular != lower.IsCircular
            || Math.Abs(upper.WidthMm - lower.WidthMm) > 10 || Math.Abs(upper.DepthMm - lower.DepthMm) > 10;
        return d;
    }

    /// <summary>
    /// Looks down from the column base: the slab it stands on, the column under that slab, and which of this
    /// column's bars (cover-aware positions) find no bar of the column below to lap with — those need starters
    /// into the slab.
    /// </summary>
    public static StarterScan LogStarterCandidatesDown(Document doc, Element column, double coverMm, int linkDiaMm,
        int barDiaMm, bool isCircular, double widthMm, double depthMm, double diaMm)
    {
        var scan = new StarterScan();
        var bb = column.get_BoundingBox(null);
        if (bb == null) return scan;

        var below = Nearest(doc, column, BuiltInCategory.OST_StructuralColumns, bb.Min.Z, byTop: true);
        if (below != null)
        {
            var g = ElementGeometryExtractor.GetColumnGeometry(below);
            (scan.BelowOffsetUMm, scan.BelowOffsetVMm) = Local(column, PlanPoint(below, top: true) - PlanPoint(column, top: false));
            scan.BelowFound = true;
            scan.BelowIsCircular = g.IsCircular;
            scan.BelowWidthMm = g.WidthMm;
            scan.BelowDepthMm = g.IsCircular ? g.WidthMm : g.DepthMm;
            scan.BelowDiaMm = g.IsCircular ? g.WidthMm : 0;
            scan.BelowRelRotDeg = RotDeg(below) - RotDeg(column);
        }

        var slab = Nearest(doc, column, BuiltInCategory.OST_Floors, bb.Min.Z, byTop: true);
        if (slab != null)
        {
            var sb = slab.get_BoundingBox(null);
            scan.SlabFound = true;
            scan.SoffitZMm = sb.Min.Z * FtToMm;
            scan.SlabThicknessMm = (sb.Max.Z - sb.Min.Z) * FtToMm;

            // Distance from the face to the bar centre, e.g. 40 cover + 10 link + 20/2 = 60 mm.
            double inset = coverMm + linkDiaMm + barDiaMm / 2.0;
            double rel = scan.BelowRelRotDeg * Math.PI / 180;
            var uv = new List<double>();
            foreach (var (u, v) in ColumnCageLayout.BarLine(isCircular, widthMm, depthMm, diaMm, inset, barDiaMm))
            {
                // The bar in the frame of the column below.
                double du = u - scan.BelowOffsetUMm, dv = v - scan.BelowOffsetVMm;
                // Rotating by the relative angle puts the offset bar into the lower column's
                // section frame. Only the sine and cosine are used, so 350° and −10° give the same
                // frame.
                double bu = du * Math.Cos(rel) + dv * Math.Sin(rel), bv = -du * Math.Sin(rel) + dv * Math.Cos(rel);
                // The lower column's bar line is taken at this column's inset. The +1 mm lets a
                // bar lying on that line count as lapped; e.g. inset 60 on a 400 mm lower column
                // accepts |u| up to 200 − 60 + 1 = 141 mm.
                bool lapped = scan.BelowFound && (scan.BelowIsCircular
                    ? Math.Sqrt(bu * bu + bv * bv) <= scan.BelowDiaMm / 2 - inset + 1
                    : Math.Abs(bu) <= scan.BelowWidthMm / 2 - inset + 1 && Math.Abs(bv) <= scan.BelowDepthMm / 2 - inset + 1);
                // Stored positions stay in this column's frame, not the lower one's.
                if (!lapped) { uv.Add(u); uv.Add(v); }
            }
            scan.PositionsUV = uv.ToArray();
        }

        Logger.Info($"Starter scan {column.Id}: slab={scan.SlabFound} ({scan.SlabThicknessMm:F0} mm, soffit Z={scan.SoffitZMm:F0}), " +
                    $"column below={scan.BelowFound}, {scan.PositionsUV.Length / 2} starter candidate(s).");
        return scan;
    }

    /// <summary>The project's default cover (Project Defaults) for the element's kind, mm.</summary>
    public static double ProjectCoverMm(Document doc, Element element)
    {
        ActiveSettings.LoadDefaults();
        return ActiveSettings.CoverForType(KindOf(element).ToString(), ActiveSettings.CoverColumnMm);
    }

    // ── Lifts ───────────────────────────────────────────────────────────

    public static List<ColumnLift> GetColumnLifts(Document doc, Element column) => GetLifts(doc, column);
    public static List<ColumnLift> GetWallLifts(Document doc, Element wall) => GetLifts(doc, wall);

    /// <summary>
    /// One lift per storey: the element's height split at every Level between its base and top, each lift
    /// with the thickness of the slab whose top meets the lift top.
    /// </summary>
    private static List<ColumnLift> GetLifts(Document doc, Element element)
    {
        var lifts = new List<ColumnLift>();
        var bb = element.get_BoundingBox(null);
        if (bb == null) return lifts;
        var cuts = new List<double> { bb.Min.Z };
        cuts.AddRange(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .Select(l => l.Elevation)
            .Where(z => z > bb.Min.Z + ZTolFt && z < bb.Max.Z - ZTolFt)
            .Distinct().OrderBy(z => z));
        cuts.Add(bb.Max.Z);
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            lifts.Add(new ColumnLift
            {
                Index = i,
                ZBottomMm = cuts[i] * FtToMm,
                ZTopMm = cuts[i + 1] * FtToMm,
                IsBottomLift = i == 0,
                IsTopLift = i == cuts.Count - 2,
                SlabAboveThicknessMm = ThicknessMm(Nearest(doc, element, BuiltInCategory.OST_Floors, cuts[i + 1], byTop: true)),
            });
        }
        return lifts;
    }

    /// <summary>Rebar hosted by the element, counted by the lift that holds the middle of each bar's height.</summary>
    public static Dictionary<int, int> CountRebarsPerLift(Document doc, Element host, List<ColumnLift> lifts)
    {
        // Every lift starts at zero, so lifts without bars still appear.
        var counts = lifts.ToDictionary(l => l.Index, _ => 0);
        foreach (var rb in GetExistingRebars(doc, host))
        {
            var pts = Centreline(rb).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            double midMm = (pts.Min(p => p.Z) + pts.Max(p => p.Z)) / 2 * FtToMm;
            // Lifts ascend and bounds are inclusive, so a bar centred on a shared boundary goes to
            // the lower lift. A bar centred outside every lift is not counted.
            var lift = lifts.FirstOrDefault(l => midMm >= l.ZBottomMm && midMm <= l.ZTopMm);
            if (lift != null) counts[lift.Index]++;
        }
        return counts;
    }

    // ── Rebar and density ────────────────────────────────────────────────

    public static List<Rebar> GetExistingRebars(Document doc, Element host) =>
        new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().Where(r => r.GetHostId() == host.Id).ToList();

    /// <summary>Stamps what the engines leave open: the host's kind and concrete volume.</summary>
    public static void StampHostMetrics(RebarOutput output, Element host)
    {
        output.ElementKind = KindOf(host);
        output.ConcreteVolumeM3 = VolumeM3(host);
    }

    /// <summary>
    /// Bars hosted by the element, their mass, the concrete volume and kg/m³; for columns, walls and beams also
    /// As/Ac at one cross-section (mid-height of the bottom storey; a beam's bottom bars at mid-span) against the
    /// code limits the design engines apply.
    /// </summary>
    public static DensityReport ComputeDensity(Document doc, Element element)
    {
        var kind = KindOf(element);
        var bars = GetExistingRebars(doc, element);
        var r = new DensityReport { ElementKind = kind.ToString(), HasRebar = bars.Count > 0 };
        if (!r.HasRebar) return r;

        r.BarGroups = bars.Count;
        r.TotalBars = bars.Sum(b => b.Quantity);
        // TotalLength covers every bar of the set, so Quantity is not applied again. Area mm² ×
        // length mm × 1e-9 gives m³; e.g. a 16 mm bar (201 mm²) of 10 ft (3048 mm) is 6.13e-4 m³ ×
        // 7850 ≈ 4.8 kg.
        r.TotalMassKg = bars.Sum(b => BarAreaMm2(doc, b) * b.TotalLength * FtToMm * 1e-9 * SteelKgPerM3);
        r.ConcreteVolumeM3 = VolumeM3(element);
        // A zero volume leaves density at 0 rather than dividing.
        if (r.ConcreteVolumeM3 > 0) r.DensityKgM3 = r.TotalMassKg / r.ConcreteVolumeM3;

        var code = ActiveSettings.DesignCode;
        bool s10100 = code == DesignCodeId.Sans10100;
        var bb = element.get_BoundingBox(null);
        XYZ axis = XYZ.BasisZ, cut = null;
        switch (kind)
        {
            case ElementKind.Column:
                var cg = ElementGeometryExtractor.GetColumnGeometry(element);
                r.GrossAcMm2 = cg.IsCircular ? Math.PI / 4 * cg.WidthMm * cg.WidthMm : cg.WidthMm * cg.DepthMm;
                (r.MinAsPctRequired, r.MaxAsPctAllowed) = (0.2, 4.0);
                r.AsPctClauseRef = s10100 ? "SANS 10100-1 Cl. 4.11.4 (0.4–6 %)" : "SANS 51992-1 Cl. 9.5.2 (0.4 % min – 4 % max)";
                break;
            case ElementKind.Wall:
                var wg = ElementGeometryExtractor.GetWallGeometry(element);
                r.GrossAcMm2 = wg.ThicknessMm * wg.LengthMm;
                (r.MinAsPctRequired, r.MaxAsPctAllowed) = (0.2, 4.0);
                r.AsPctClauseRef = s10100 ? "SANS 10100-1 Cl. 4.11.7 (wall reinforcement)" : "SANS 51992-1 Cl. 9.6.2 (0.2 % min – 4 % max, both faces)";
                break;
            case ElementKind.Beam when element.Location is LocationCurve { Curve: Line beamLine }:
                var bg = ElementGeometryExtractor.GetBeamGeometry(element);
                r.GrossAcMm2 = bg.WidthMm * bg.DepthMm;
                ActiveSettings.LoadDefaults();
                // Settings store classes as "C30/37" while the enum member is C30_37.
                var cc = Enum.TryParse(ActiveSettings.DefaultConcrete.Replace('/', '_'), out ConcreteClass c) ? c : ConcreteClass.C30_37;
                var grade = Enum.TryParse(ActiveSettings.DefaultGrade, out SteelGrade s) ? s : SteelGrade.Y450;
                var asMin = CodeProviderFactory.Get(code).MinTensionReinforcement(bg.WidthMm, bg.DepthMm, cc, grade);
                (r.MinAsPctRequired, r.MaxAsPctAllowed) = (asMin.ValueMm / r.GrossAcMm2 * 100, 4.0);
                r.AsPctClauseRef = asMin.Clause;
                axis = beamLine.Direction;
                // With normalised parameters, 0.5 is the midpoint of the line.
                cut = beamLine.Evaluate(0.5, true);
                break;
            default:
                return r;
        }
        if (cut == null)
        {
            var bottom = GetLifts(doc, element)[0];
            // The axis here is Z, so only the cut's height matters; e.g. a 0–3000 mm lift cuts at
            // 1500 mm (4.92 ft).
            cut = new XYZ(0, 0, (bottom.ZBottomMm + bottom.ZTopMm) / 2 / FtToMm);
        }

        foreach (var b in bars)
        {
            // The longest straight segment stands for the bar, so hooks and bends never decide
            // direction or section.
            var seg = Centreline(b).OfType<Line>().OrderByDescending(l => l.Length).FirstOrDefault();
            // A cosine of 0.95 lets a bar lean about 18° off the axis and still count as
            // longitudinal.
            if (seg == null || Math.Abs(seg.Direction.DotProduct(axis)) < 0.95) continue;       // not longitudinal
            double s0 = (seg.GetEndPoint(0) - cut).DotProduct(axis), s1 = (seg.GetEndPoint(1) - cut).DotProduct(axis);
            // A product of zero means an end lies on the section plane, and that still counts as
            // crossing it.
            if (s0 * s1 > 0) continue;                                                         // misses the section
            // Only the first end's height is tested. Bars above mid-depth are left out, so a
            // beam's As is its bottom steel.
            if (kind == ElementKind.Beam && seg.GetEndPoint(0).Z > (bb.Min.Z + bb.Max.Z) / 2) continue; // top bars
            r.LongitudinalAsMm2 += b.Quantity * BarAreaMm2(doc, b);
        }

        // Zero gross area leaves the percentage, status and clause result unshown.
        r.ShowReinfPct = r.GrossAcMm2 > 0;
        if (!r.ShowReinfPct) return r;
        r.ReinfPctProvided = r.LongitudinalAsMm2 / r.GrossAcMm2 * 100;
        // Both limits are inclusive, so exactly the minimum or maximum passes.
        r.ComplianceStatus = r.ReinfPctProvided < r.MinAsPctRequired ? "FAIL — below code minimum"
            : r.ReinfPctProvided > r.MaxAsPctAllowed ? "FAIL — above code maximum"
            : "OK — within code limits";
        return r;
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    /// <summary>
    /// The element of <paramref name="category"/> whose plan box overlaps the element's and whose top (or base)
    /// lies closest to <paramref name="zFt"/>, within <paramref name="tolFt"/>; null when none does.
    /// </summary>
    private static Element Nearest(Document doc, Element element, BuiltInCategory category, double zFt, bool byTop,
        double tolFt = ZTolFt)
    {
        var bb = element.get_BoundingBox(null);
        if (bb == null) return null;
        Element best = null;
        double bestGap = double.MaxValue;
        foreach (Element e in new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType())
        {
            var eb = e.get_BoundingBox(null);
            if (eb == null || e.Id == element.Id) continue;
            double gap = Math.Abs((byTop ? eb.Max.Z : eb.Min.Z) - zFt);
            // The 0.001 ft (about 0.3 mm) slack lets boxes that only touch in plan count as
            // overlapping.
            bool overlap = eb.Max.X >= bb.Min.X - 0.001 && eb.Min.X <= bb.Max.X + 0.001 &&
                           eb.Max.Y >= bb.Min.Y - 0.001 && eb.Min.Y <= bb.Max.Y + 0.001;
            // The strict < keeps the first element met on a tie.
            if (overlap && gap <= tolFt && gap < bestGap)
            {
                bestGap = gap;
                best = e;
            }
        }
        return best;
    }

    private static double ThicknessMm(Element slab)
    {
        var bb = slab?.get_BoundingBox(null);
        return bb != null ? (bb.Max.Z - bb.Min.Z) * FtToMm : 0;
    }

    /// <summary>
    /// A null category maps to 0 and so to Unknown.
    /// </summary>
    private static ElementKind KindOf(Element element) => (BuiltInCategory)(element.Category?.Id.Value ?? 0) switch
    {
        BuiltInCategory.OST_StructuralColumns => ElementKind.Column,
        BuiltInCategory.OST_StructuralFraming => ElementKind.Beam,
        BuiltInCategory.OST_Walls => ElementKind.Wall,
        BuiltInCategory.OST_Floors => ElementKind.Slab,
        BuiltInCategory.OST_StructuralFoundation => ElementKind.Foundation,
        _ => ElementKind.Unknown,
    };

    /// <summary>Concrete volume, m³: the element's computed volume, else the volume of its solids.</summary>
    private static double VolumeM3(Element element)
    {
        double ft3 = element.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0;
        // The fallback sums solids, recursing into instance geometry.
        if (ft3 <= 0) ft3 = Solids(element.get_Geometry(new Options())).Sum(s => s.Volume);
        // ft³ to m³ is 0.3048³ ≈ 0.02832, so 10 ft³ gives 0.283 m³.
        return ft3 * Math.Pow(FtToMm / 1000, 3);
    }

    private static IEnumerable<Solid> Solids(GeometryElement geometry) =>
        geometry == null ? Enumerable.Empty<Solid>() : geometry.SelectMany(o =>
            o is GeometryInstance gi ? Solids(gi.GetInstanceGeometry()) : o is Solid s ? new[] { s } : Enumerable.Empty<Solid>());

    private static double BarAreaMm2(Document doc, Rebar rebar)
    {
        // A missing bar type gives 0 area, so that bar adds nothing to mass or As.
        double diaMm = ((doc.GetElement(rebar.GetTypeId()) as RebarBarType)?.BarNominalDiameter ?? 0) * FtToMm;
        return Math.PI / 4 * diaMm * diaMm;
    }

    private static IList<Curve> Centreline(Rebar rebar) =>
        rebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);

    private static XYZ Axis(Element e) =>
        e.Location is LocationCurve { Curve: Line l } ? l.Direction : XYZ.BasisZ;

    /// <summary>
    /// Elements that are not family instances, such as walls, use world X.
    /// </summary>
    private static XYZ SecX(Element e) => (e as FamilyInstance)?.GetTransform().BasisX ?? XYZ.BasisX;

    private static double RotDeg(Element e)
    {
        var x = SecX(e);
        // Angle of the section X axis from world X, in −180..180°.
        return Math.Atan2(x.Y, x.X) * 180 / Math.PI;
    }

    /// <summary>Plan point of a column: its location point, or the base/top end of its location line.</summary>
    private static XYZ PlanPoint(Element e, bool top)
    {
        // End 1 is read as the top and end 0 as the base.
        if (e.Location is LocationCurve lc) return lc.Curve.GetEndPoint(top ? 1 : 0);
        if (e.Location is LocationPoint lp) return lp.Point;
        var bb = e.get_BoundingBox(null);
        // Without a location, the bounding-box centre is used.
        return (bb.Min + bb.Max) / 2;
    }

    /// <summary>A plan vector in the column's section frame, mm.</summary>
    private static (double U, double V) Local(Element column, XYZ v)
    {
        // y = Z × x gives a right-handed plan frame with u along the section X axis.
        XYZ x = SecX(column), y = XYZ.BasisZ.CrossProduct(x);
        return (v.DotProduct(x) * FtToMm, v.DotProduct(y) * FtToMm);
    }
}
