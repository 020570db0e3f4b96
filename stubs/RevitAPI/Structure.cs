// Stand-in for Autodesk's Revit API (the host program, not rebuilt): rebar, its bar/hook types and shapes.
// A Rebar records what it was made from (curves or shape + box, bar type, host, normal, hooks) and its layout.
namespace Autodesk.Revit.DB.Structure;

public class RebarBarType : ElementType
{
    private RebarBarType(Document document) : base(document)
    {
        AddParameter(new Parameter("Bar Diameter", StorageType.Double, BuiltInParameter.REBAR_BAR_DIAMETER,
            e => ((RebarBarType)e).BarNominalDiameter, (e, v) => ((RebarBarType)e).BarNominalDiameter = (double)v));
        AddParameter(new Parameter("Model Bar Diameter", StorageType.Double, BuiltInParameter.RIGID_TYPE_BAR_DIAMETER,
            e => ((RebarBarType)e).BarModelDiameter, (e, v) => ((RebarBarType)e).BarModelDiameter = (double)v));
    }

    public static RebarBarType Create(Document doc) => new(doc);

    public double BarNominalDiameter { get; set; }
    internal double BarModelDiameter { get; set; }
    public double StandardBendDiameter { get; set; }
}

/// <summary>A named cover distance; a host's cover parameters hold its id.</summary>
public class RebarCoverType : ElementType
{
    private RebarCoverType(Document document) : base(document) { }

    public static RebarCoverType Create(Document doc, string name, double coverDistance) => new(doc) { Name = name, CoverDistance = coverDistance };

    public double CoverDistance { get; set; }
}

public class RebarHookType : ElementType
{
    private RebarHookType(Document document) : base(document) { }

    /// <summary>A hook bent by <paramref name="angle"/> (radians) with a straight end of <paramref name="multiplier"/> bar diameters.</summary>
    public static RebarHookType Create(Document doc, double angle, double multiplier) =>
        new(doc) { HookAngle = angle, StraightLineMultiplier = multiplier };

    public double HookAngle { get; private set; }
    public double StraightLineMultiplier { get; private set; }
}

public class RebarShape : ElementType
{
    private readonly RebarShapeDefinition _definition;

    public RebarShape(Document document, RebarShapeDefinition definition = null) : base(document) { _definition = definition; }

    public RebarStyle RebarStyle { get; set; }
    public RebarShapeDefinition GetRebarShapeDefinition() => _definition;
}

public abstract class RebarShapeDefinition { }

public class RebarShapeDefinitionBySegments : RebarShapeDefinition
{
    private readonly List<RebarShapeSegment> _segments;

    public RebarShapeDefinitionBySegments(Document doc, int numberOfSegments)
    {
        _segments = Enumerable.Range(0, numberOfSegments).Select(_ => new RebarShapeSegment()).ToList();
    }

    public int NumberOfSegments => _segments.Count;
    public RebarShapeSegment GetSegment(int segmentIndex) => _segments[segmentIndex];
}

public class RebarShapeSegment
{
    private List<RebarShapeConstraint> _constraints = new();
    internal RebarShapeSegment() { }
    /// <summary>
    /// Always empty in this stub, since no constraint is ever added; Revit returns the constraints
    /// defined on the segment.
    /// </summary>
    public IList<RebarShapeConstraint> GetConstraints() => _constraints.ToList();
}

public abstract class RebarShapeConstraint
{
    private readonly ElementId _paramId;
    protected RebarShapeConstraint(ElementId paramId) { _paramId = paramId; }
    public ElementId GetParamId() => _paramId;
}

/// <summary>A segment length driven by the shape parameter <c>paramId</c>.</summary>
public class RebarShapeConstraintSegmentLength : RebarShapeConstraint
{
    internal RebarShapeConstraintSegmentLength(ElementId paramId) : base(paramId) { }
}

public class Rebar : Element
{
    private readonly RebarBarType _barType;
    private readonly ElementId _hostId;
    private readonly ElementId[] _hookTypeIds = { ElementId.InvalidElementId, ElementId.InvalidElementId };
    private readonly RebarHookOrientation[] _hookOrientations = { RebarHookOrientation.Left, RebarHookOrientation.Left };
    private readonly bool _freeForm;
    private RebarStyle _style;
    private ElementId _shapeId = ElementId.InvalidElementId;
    private List<IList<Curve>> _curveSets;      // bars made from curves: one set, or one set per bar (free form)
    private XYZ _boxOrigin, _boxX, _boxY;        // bars made from a shape: the box the shape is scaled to
    internal XYZ Normal;

    private Rebar(Document doc, RebarBarType barType, Element host, bool freeForm) : base(doc)
    {
        Category = new Category(BuiltInCategory.OST_Rebar);
        _barType = barType;
        _hostId = host.Id;
        _freeForm = freeForm;
        NumberOfBarPositions = 1;
        AddParameter(new Parameter("Partition", StorageType.String, null, BuiltInParameter.NUMBER_PARTITION_PARAM));
        AddParameter(new Parameter("Schedule Mark", StorageType.String, null, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK));
        AddParameter(new Parameter("Rebar Number", StorageType.String, null, BuiltInParameter.REBAR_NUMBER));
        AddParameter(new Parameter("Shape", StorageType.ElementId, BuiltInParameter.REBAR_SHAPE,
            e => ((Rebar)e)._shapeId, (e, v) => ((Rebar)e)._shapeId = (ElementId)v));
        AddParameter(new Parameter("Bar Diameter", StorageType.Double, BuiltInParameter.REBAR_BAR_DIAMETER,
            e => ((Rebar)e)._barType.BarNominalDiameter, null));
    }

    /// <summary>
    /// A shape-driven bar along <paramref name="curves"/> in the plane with normal <paramref name="norm"/>. The stand-in
    /// cannot match curves to an existing shape, so without <paramref name="createNewShape"/> it returns null (no match);
    /// with it, a new RebarShape of <paramref name="style"/> is added to the document.
    /// </summary>
    public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook,
        RebarHookType endHook, Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient,
        RebarHookOrientation endHookOrient, bool useExistingShapeIfPossible, bool createNewShape)
    {
        if (!createNewShape) return null;
        int shapes = new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).GetElementCount();
        var shape = new RebarShape(doc) { Name = "Rebar Shape " + (shapes + 1), RebarStyle = style };
        var rebar = new Rebar(doc, barType, host, false)
        {
            _style = style,
            _shapeId = shape.Id,
            _curveSets = new List<IList<Curve>> { curves.ToList() },
            Normal = norm.Normalize()
        };
        rebar._hookTypeIds[0] = startHook?.Id ?? ElementId.InvalidElementId;
        rebar._hookTypeIds[1] = endHook?.Id ?? ElementId.InvalidElementId;
        rebar._hookOrientations[0] = startHookOrient;
        rebar._hookOrientations[1] = endHookOrient;
        return rebar;
    }

    /// <summary>A free-form set: one bar per curve list.</summary>
    public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<IList<Curve>> curves,
        out RebarFreeFormValidationResult error)
    {
        // Always Success here and the curves are never checked; Revit validates free-form curves
        // and reports a failure through this result.
        error = RebarFreeFormValidationResult.Success;
        return new Rebar(doc, barType, host, true)
        {
            _curveSets = curves.Select(c => (IList<Curve>)c.ToList()).ToList(),
            NumberOfBarPositions = curves.Count
        };
    }

    /// <summary>A bar of <paramref name="rebarShape"/> scaled to the box at <paramref name="origin"/> spanned by xVec and yVec.</summary>
    public static Rebar CreateFromRebarShape(Document doc, RebarShape rebarShape, RebarBarType barType, Element host,
        XYZ origin, XYZ xVec, XYZ yVec) =>
        new Rebar(doc, barType, host, false)
        {
            _style = rebarShape.RebarStyle,
            _shapeId = rebarShape.Id,
            Normal = xVec.CrossProduct(yVec).Normalize()
        }.ScaleToBox(origin, xVec, yVec);

    public int NumberOfBarPositions { get; private set; }
    public double MaxSpacing { get; private set; }
    internal bool BarsOnNormalSide { get; private set; } = true;
    internal bool IncludeFirstBar { get; private set; } = true;
    internal bool IncludeLastBar { get; private set; } = true;
    /// <summary>Bars in the set: the positions less the ends left out.</summary>
    public int Quantity => NumberOfBarPositions <= 1 ? NumberOfBarPositions
        : NumberOfBarPositions - (IncludeFirstBar ? 0 : 1) - (IncludeLastBar ? 0 : 1);
    /// <summary>Length of all bars in the set (their centre lines), less the ends left out.</summary>
    public double TotalLength => Enumerable.Range(0, NumberOfBarPositions)
        .Where(i => NumberOfBarPositions <= 1 || (i > 0 || IncludeFirstBar) && (i < NumberOfBarPositions - 1 || IncludeLastBar))
        .Sum(i => GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, i).Sum(c => c.Length));

    public override ElementId GetTypeId() => _barType.Id;
    public ElementId GetHostId() => _hostId;
    public ElementId GetShapeId() => _shapeId;
    public ElementId GetHookTypeId(int end) => _hookTypeIds[end];
    public RebarTerminationOrientation GetTerminationOrientation(int end) =>
        _hookOrientations[end] == RebarHookOrientation.Left ? RebarTerminationOrientation.Left : RebarTerminationOrientation.Right;
    public bool IsRebarShapeDriven() => !_freeForm;

    public RebarShapeDrivenAccessor GetShapeDrivenAccessor() =>
        _freeForm ? throw new InvalidOperationException("The rebar is free form, not shape driven.") : new RebarShapeDrivenAccessor(this);

    /// <summary>
    /// The centre line of bar <paramref name="barPositionIndex"/>: the bar's own curve set (free form), else the first
    /// bar's curves moved by index × spacing along the normal. A bar made from a shape runs round its box: closed for a
    /// stirrup/tie, else from the end of yVec to the origin to the end of xVec.
    /// </summary>
    public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
        MultiplanarOption multiplanarOption, int barPositionIndex)
    {
        // The first four arguments are ignored, so only straight segments come back. Revit adds
        // hook and bend curves unless suppressHooks or suppressBendRadius is set.
        if (_freeForm) return _curveSets[barPositionIndex].ToList();
        var first = _curveSets?[0] ?? BoxCurves();
        var shift = Transform.CreateTranslation(Normal * (MaxSpacing * barPositionIndex * (BarsOnNormalSide ? 1 : -1)));
        return first.Select(c => c.CreateTransformed(shift)).ToList();
    }

    private IList<Curve> BoxCurves()
    {
        var corners = _style == RebarStyle.StirrupTie
            ? new[] { _boxOrigin, _boxOrigin + _boxX, _boxOrigin + _boxX + _boxY, _boxOrigin + _boxY, _boxOrigin }
            : new[] { _boxOrigin + _boxY, _boxOrigin, _boxOrigin + _boxX };
        var curves = new List<Curve>();
        for (int i = 0; i + 1 < corners.Length; i++)
            if (corners[i].DistanceTo(corners[i + 1]) > 1e-9) curves.Add(Line.CreateBound(corners[i], corners[i + 1]));
        return curves;
    }

    internal Rebar ScaleToBox(XYZ origin, XYZ xVec, XYZ yVec)
    {
        _curveSets = null;
        _boxOrigin = origin; _boxX = xVec; _boxY = yVec;
        return this;
    }

    internal void SetLayout(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
    {
        NumberOfBarPositions = numberOfBarPositions;
        MaxSpacing = spacing;
        BarsOnNormalSide = barsOnNormalSide;
        IncludeFirstBar = includeFirstBar;
        IncludeLastBar = includeLastBar;
    }

    internal override void ApplyTransform(Transform transform)
    {
        base.ApplyTransform(transform);
        _curveSets = _curveSets?.Select(s => (IList<Curve>)s.Select(c => c.CreateTransformed(transform)).ToList()).ToList();
        if (_boxOrigin != null)
        {
            _boxOrigin = transform.OfPoint(_boxOrigin); _boxX = transform.OfVector(_boxX); _boxY = transform.OfVector(_boxY);
        }
        if (Normal != null) Normal = transform.OfVector(Normal);
    }
}

/// <summary>Reshapes and lays out a shape-driven bar.</summary>
public class RebarShapeDrivenAccessor
{
    private readonly Rebar _rebar;
    internal RebarShapeDrivenAccessor(Rebar rebar) { _rebar = rebar; }

    public XYZ Normal => _rebar.Normal;

    public void ScaleToBox(XYZ origin, XYZ xVec, XYZ yVec) => _rebar.ScaleToBox(origin, xVec, yVec);

    /// <summary>A set of <paramref name="numberOfBarPositions"/> bars <paramref name="spacing"/> apart along the normal.</summary>
    public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide,
        bool includeFirstBar, bool includeLastBar) =>
        _rebar.SetLayout(numberOfBarPositions, spacing, barsOnNormalSide, includeFirstBar, includeLastBar);
}
