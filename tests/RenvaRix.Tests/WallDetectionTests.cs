using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Engines;
using RenvaRix.Revit.Selection;
using Xunit;

namespace RenvaRix.Tests;

// What the wall and foundation commands read from the model before placing bars: existing rebar,
// wall openings and profile, lift boundaries on levels.
public class WallDetectionTests
{
    private const double Ft = StandInModel.Ft;

    private static XYZ Mm(double x, double y, double z) => new(x * Ft, y * Ft, z * Ft);

    /// <summary>A 200 mm wall from x = 6000 to x = 1000 mm (it runs along −X), 0..6000 mm high, across levels at 0, 3000 and 6000 mm.</summary>
    private static (Document Doc, Wall Wall) WallModel()
    {
        var doc = new Document();
        foreach (var (name, mm) in new[] { ("Level 0", 0.0), ("Level 1", 3000.0), ("Level 2", 6000.0) })
            new Level(doc, name, mm * Ft);
        var wall = new Wall(doc, new WallType(doc, "Concrete 200", 200 * Ft))
        {
            Location = new LocationCurve(Line.CreateBound(Mm(6000, 0, 0), Mm(1000, 0, 0))),
        };
        // The box is set apart from the location line: x 1000..6000, y ±100 for the 200 mm
        // thickness, and z 0..6000.
        wall.SetBoundingBox(new BoundingBoxXYZ { Min = Mm(1000, -100, 0), Max = Mm(6000, 100, 6000) });
        return (doc, wall);
    }

    [Fact]
    public void PopulatedCheck_ProceedsUnaskedOverEmptyLifts_AsksOverPopulatedOnes_DeletionsRemoveTheBars()
    {
        var (doc, wall) = WallModel();
        var lifts = HostMetricsHelper.GetWallLifts(doc, wall);   // 0-3000, 3000-6000
        Assert.True(PopulatedCheck.RunSimple(doc, wall, "Wall W1").Proceed);

        // One bar in the upper lift.
        var bar = Rebar.CreateFromCurves(doc, RebarStyle.Standard, StandInModel.BarType(doc, "Y12", 12), null, null, wall,
            XYZ.BasisY, new List<Curve> { Line.CreateBound(Mm(3000, 0, 3200), Mm(3000, 0, 5800)) },
            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);

        // The bar spans z 3200..5800, wholly in lift 1, so checking only lift 0 proceeds with
        // nothing to delete.
        var lower = PopulatedCheck.RunPerLiftWall(doc, wall, "Wall W1", lifts, new HashSet<int> { 0 });
        Assert.True(lower.Proceed);
        Assert.Empty(lower.ToDelete);
        // Populated: the user is asked; the stand-in's dialog answers Cancel.
        Assert.False(PopulatedCheck.RunPerLiftWall(doc, wall, "Wall W1", lifts, new HashSet<int> { 1 }).Proceed);
        Assert.False(PopulatedCheck.RunSimple(doc, wall, "Wall W1").Proceed);

        // The deletion runs inside a started transaction and is committed before the element is
        // looked up again.
        using (var t = new Transaction(doc, "Delete"))
        {
            t.Start();
            PopulatedCheck.ApplyDeletions(doc, new List<ElementId> { bar.Id });
            t.Commit();
        }
        Assert.Null(doc.GetElement(bar.Id));
        // With the bar gone the wall holds no rebar again, so the simple check proceeds.
        Assert.True(PopulatedCheck.RunSimple(doc, wall, "Wall W1").Proceed);
    }

    [Fact]
    public void OpeningDetector_ReadsInsertsAndProfileInTheWallFrame()
    {
        var (doc, wall) = WallModel();
        // Side face: base stepped up 500 mm at x = 4000, top sloping from 3000 (wall start) to 3600 mm (end).
        var outline = new[] { Mm(6000, -100, 0), Mm(4000, -100, 0), Mm(4000, -100, 500), Mm(1000, -100, 500), Mm(1000, -100, 3600), Mm(6000, -100, 3000) };
        // The (i + 1) % Length index joins the last outline point back to the first, which closes
        // the loop.
        var loop = outline.Select((p, i) => (Curve)Line.CreateBound(p, outline[(i + 1) % outline.Length])).ToList();
        wall.SetGeometry(new GeometryElement(new[] { new Solid(new[] { new PlanarFace(-XYZ.BasisY, outline[0], loop) }, 1.0) }));
        var window = new FamilyInstance(doc, new FamilySymbol(doc, new Family(doc, "Window", BuiltInCategory.OST_GenericModel), "1000 x 1200"),
            StructuralType.NonStructural) { Host = wall };
        window.SetBoundingBox(new BoundingBoxXYZ { Min = Mm(2000, -100, 1000), Max = Mm(3000, 100, 2200) });

        var report = new List<string>();
        var baseProfile = new List<WallBaseStep>();
        var topProfile = new List<WallTopSegment>();
        var openings = WallOpeningDetector.Detect(doc, wall, report, baseProfile, topProfile);

        var o = Assert.Single(openings);
        // The wall runs from x = 6000 toward x = 1000, so u = 6000 - x and v = z: the window's x
        // 2000..3000 becomes u 3000..4000.
        Assert.Equal((3000, 4000, 1000, 2200), (Math.Round(o.U0Mm), Math.Round(o.U1Mm), Math.Round(o.V0Mm), Math.Round(o.V1Mm)));
        // The step at x = 4000 is u = 2000, so the base is 0 for u 0..2000 and 500 for u
        // 2000..5000.
        Assert.Equal(new[] { (0.0, 2000.0, 0.0), (2000.0, 5000.0, 500.0) },
            baseProfile.Select(s => (Math.Round(s.UStartMm), Math.Round(s.UEndMm), Math.Round(s.BaseVMm))));
        var top = Assert.Single(topProfile);
        // The top edge runs from (x 6000, z 3000) to (x 1000, z 3600), which is a slope from u 0,
        // v 3000 to u 5000, v 3600.
        Assert.Equal((WallTopKind.Sloped, 0.0, 3000.0, 5000.0, 3600.0),
            (top.Kind, Math.Round(top.U0Mm), Math.Round(top.V0Mm), Math.Round(top.U1Mm), Math.Round(top.V1Mm)));
    }

    [Fact]
    public void LiftBoundaries_FlagTheJointsThatLieOnALevel()
    {
        var (doc, _) = WallModel();

        // There is one flag per inner joint, at 3000 and 4500 mm; only 3000 matches a level (Level
        // 1).
        var flags = LiftBoundaryUtil.BoundaryOnLevelFlags(doc, new List<(double, double)> { (0, 3000), (3000, 4500), (4500, 6000) });

        Assert.Equal(new[] { true, false }, flags);
    }
}
