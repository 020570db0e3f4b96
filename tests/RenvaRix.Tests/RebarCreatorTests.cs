/*
 * Drives RebarCreator.CreateFromOutput through StandInModel.Place. Each case builds a host sized
 * in millimetres and converted to feet, designs its bars with a Core engine, and places them in
 * one transaction. The checks cover the number of Rebar sets, schedule marks, bar type names and
 * sizes, model marks and partitions, and that bar end points lie in the host's bounding box.
 * Further tests cover column middle bars and their cross clips, the ring radius of a circular
 * column, web clips trimmed under a sloping wall top, and an unknown mark that is logged and
 * skipped.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Creation;
using Xunit;
using WallType = Autodesk.Revit.DB.WallType;

namespace RenvaRix.Tests;

// RebarCreator.CreateFromOutput places a Core engine's bars in a stand-in host.
public class RebarCreatorTests
{
    /// <summary>
    /// Feet per millimetre, since Revit lengths are in feet: 400 mm becomes 400 × Ft ≈ 1.312 ft.
    /// </summary>
    private const double Ft = 1 / 304.8;

    // A project holding the SANS shapes the seed would bring (so the seed is not looked for).
    private static Document NewDoc()
    {
        var doc = new Application().NewProjectDocument(UnitSystem.Metric);
        StandInModel.SansShapes(doc);
        return doc;
    }

    /// <summary>
    /// The host's box runs from the origin to the given sizes, so Inside can test bar points
    /// against it directly.
    /// </summary>
    private static FamilyInstance Box(Document doc, BuiltInCategory category, StructuralType type, double xMm, double yMm, double zMm)
    {
        var host = new FamilyInstance(doc, new FamilySymbol(doc, new Family(doc, "F", category), "T"), type) { Location = new LocationPoint(XYZ.Zero) };
        host.SetBoundingBox(new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(xMm * Ft, yMm * Ft, zMm * Ft) });
        // The mark M1 is what each placed bar's partition parameter must equal in the first
        // theory.
        host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("M1");
        return host;
    }

    private static Wall Wall(Document doc)
    {
        // The 250 mm wall runs 5000 mm along X, and its location line at y = 125 mm sits in the
        // middle of its 0–250 mm box in Y.
        var wall = new Wall(doc, new WallType(doc, "W250", 250 * Ft)) { Location = new LocationCurve(Line.CreateBound(new XYZ(0, 125 * Ft, 0), new XYZ(5000 * Ft, 125 * Ft, 0))) };
        wall.SetBoundingBox(new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(5000 * Ft, 250 * Ft, 3000 * Ft) });
        wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("M1");
        return wall;
    }

    /// <summary>
    /// Pairs each named case with its host and engine output; any kind not listed falls through to
    /// a 6000 mm beam with default beam input.
    /// </summary>
    private static (Element Host, RebarOutput Output) Case(Document doc, string kind) => kind switch
    {
        "column" => (Box(doc, BuiltInCategory.OST_StructuralColumns, StructuralType.Column, 400, 400, 3000),
            new ColumnRebarEngine().Design(new ColumnRebarInput { NominalMode = true, WidthMm = 400, DepthMm = 400, HasFoundationBelow = false, TopCondition = ColumnTopCondition.EndCondition })),
        "wall" => (Wall(doc), new WallRebarEngine().Design(new WallRebarInput { NominalMode = true, HasWallAbove = false })),
        "pad" => (Box(doc, BuiltInCategory.OST_StructuralFoundation, StructuralType.Footing, 2000, 1500, 500),
            new FoundationRebarEngine().Design(new FoundationRebarInput { Subtype = FoundationSubtype.Pad, PadLengthMm = 2000, PadWidthMm = 1500, PadDepthMm = 500, GenerateStarters = false })),
        "strip" => (Box(doc, BuiltInCategory.OST_StructuralFoundation, StructuralType.Footing, 6000, 800, 400),
            new FoundationRebarEngine().Design(new FoundationRebarInput { Subtype = FoundationSubtype.Strip, PadLengthMm = 800, PadWidthMm = 6000, PadDepthMm = 400, WallThicknessMm = 230 })),
        _ => (Box(doc, BuiltInCategory.OST_StructuralFraming, StructuralType.Beam, 6000, 300, 500), new BeamRebarEngine().Design(new BeamRebarInput())),
    };

    // Centre-line points of a set's first and last bar.
    private static List<XYZ> Points(Rebar r) => new[] { 0, r.NumberOfBarPositions - 1 }
        .SelectMany(i => r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, i))
        .SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();

    /// <summary>
    /// Takes the longest centre-line segment of the first bar, its straight body rather than a hook
    /// or bend, and returns its unit direction so two sets' run directions can be compared.
    /// </summary>
    private static XYZ Body(Rebar r)
    {
        var c = r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0).OrderBy(x => x.Length).Last();
        return (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
    }

    /// <summary>
    /// Each face gets 1e-6 ft of slack, so a point lying exactly on the host's box still counts as
    /// inside.
    /// </summary>
    private static bool Inside(XYZ p, BoundingBoxXYZ bb) =>
        p.X > bb.Min.X - 1e-6 && p.X < bb.Max.X + 1e-6 && p.Y > bb.Min.Y - 1e-6 && p.Y < bb.Max.Y + 1e-6 && p.Z > bb.Min.Z - 1e-6 && p.Z < bb.Max.Z + 1e-6;

    private static string Str(Element e, BuiltInParameter p) => e.get_Parameter(p).AsString();

    [Theory]
    [InlineData("column", 5)]   // 4 main bars one by one, 1 link set
    [InlineData("wall", 11)]    // 2 vertical sets, 4 lacer sets, 5 rows of web clips
    [InlineData("pad", 2)]      // bottom mat both ways
    [InlineData("strip", 2)]    // transverse and longitudinal
    [InlineData("beam", 2)]     // bottom bars, stirrups
    public void EngineBars_ArePlacedInTheHost_WithTheirBarTypesAndMarks(string kind, int elements)
    {
        var doc = NewDoc();
        var (host, output) = Case(doc, kind);

        var placed = StandInModel.Place(doc, host, output);

        Assert.Equal(elements, placed.Count);
        // Comparing sets of marks checks that every engine bar was placed and nothing else was;
        // the count above covers how many Rebar elements there are.
        Assert.Equal(output.Bars.Select(b => b.BarMark).ToHashSet(), placed.Select(r => Str(r, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK)).ToHashSet());
        foreach (var r in placed)
        {
            // Single also asserts that no two engine bars share a mark.
            var def = output.Bars.Single(b => b.BarMark == Str(r, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK));
            var type = (RebarBarType)doc.GetElement(r.GetTypeId());
            // A bar type is named Y plus the diameter in mm and sized in feet, so a 16 mm bar
            // expects ("Y16", 16 × Ft).
            Assert.Equal(($"Y{(int)def.Diameter}", (int)def.Diameter * Ft), (type.Name, type.BarNominalDiameter));
            // The model mark begins with the host's id, a dot and the bar mark, and may carry more
            // after that.
            Assert.StartsWith($"{host.Id}.{def.BarMark}", Str(r, BuiltInParameter.ALL_MODEL_MARK));
            Assert.Equal("M1", Str(r, BuiltInParameter.NUMBER_PARTITION_PARAM));
            // SC-85 web clips are sized through their shape's A-D parameters, which the stand-in does not apply.
            if (def.ShapeCode != "85" || kind != "wall")
                Assert.All(Points(r), p => Assert.True(Inside(p, host.get_BoundingBox(null)), $"{def.BarMark} at {p}"));
        }
        // A dot product of 0 to six decimal places means the two layers' bodies are perpendicular.
        if (kind == "pad")   // the two bottom layers run across each other
            Assert.Equal(0, Body(placed[0]).DotProduct(Body(placed[1])), 6);
    }

    [Fact]
    public void ColumnMiddleBars_SitOnTheirFaces_AndClipsSpanAcrossThem()
    {
        var doc = NewDoc();
        // A 400 by 800 mm column, so its long faces lie at x = 0 and x = 400 mm and run along Y.
        var column = Box(doc, BuiltInCategory.OST_StructuralColumns, StructuralType.Column, 400, 800, 3000);
        var output = new ColumnRebarEngine().Design(new ColumnRebarInput
        {
            NominalMode = true, WidthMm = 400, DepthMm = 800, LongBarDiameterMm = 16, HasFoundationBelow = false,
            TopCondition = ColumnTopCondition.EndCondition, MiddleBarCountLong = 2, MiddleBarCountShort = 1,
        });

        var placed = StandInModel.Place(doc, column, output).ToLookup(r => Str(r, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK));

        // This puts bar centres 51 mm in from a face, so V2 must sit at x = 51 or 349 mm.
        double inset = (35 + 8 + 8) * Ft;   // cover, link, half the bar
        // V2 on the long faces (x = const, spread along Y), V3 on the short faces (y = const).
        Assert.All(placed["V2"].Select(r => Points(r)[1]), p => Assert.Contains(p.X, new[] { inset, 400 * Ft - inset }, new Tol()));
        Assert.All(placed["V3"].Select(r => Points(r)[1]), p => Assert.Contains(p.Y, new[] { inset, 800 * Ft - inset }, new Tol()));
        // Two middle bars on each long face give 4 V2 sets, and one on each short face gives 2 V3.
        Assert.Equal((4, 2), (placed["V2"].Count(), placed["V3"].Count()));
        // LC-L ties the long-face bars across the short side (X), LC-S the short-face bars across the long side (Y).
        Assert.All(placed["LC-L"], r => Assert.Equal(400 - 70, (Points(r)[1] - Points(r)[0]).GetLength() / Ft, 3));
        Assert.All(placed["LC-S"], r => Assert.Equal(800 - 70, (Points(r)[1] - Points(r)[0]).GetLength() / Ft, 3));
        Assert.Equal((2, 1), (placed["LC-L"].Count(), placed["LC-S"].Count()));
        // More than one position means each clip is laid as a set repeated up the column, not as a
        // single bar.
        Assert.All(placed["LC-L"].Concat(placed["LC-S"]), r => Assert.True(r.NumberOfBarPositions > 1));
    }

    [Fact]
    public void CircularColumn_MainBarsRingTheCentre_InsideTheHoop()
    {
        var doc = NewDoc();
        // The 500 mm box puts the round section's centre at (250, 250) mm in plan.
        var column = Box(doc, BuiltInCategory.OST_StructuralColumns, StructuralType.Column, 500, 500, 3000);
        var output = new ColumnRebarEngine().Design(new ColumnRebarInput
        {
            NominalMode = true, SectionType = ColumnSectionType.Circular, DiameterMm = 500, HasFoundationBelow = false,
            TopCondition = ColumnTopCondition.EndCondition,
        });

        var placed = StandInModel.Place(doc, column, output).ToLookup(r => Str(r, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK));

        var centre = new XYZ(250 * Ft, 250 * Ft, 0);
        // The radius of each V1 set's second end point is measured in plan, with Z dropped so
        // height does not count.
        var radii = placed["V1"].Select(r => Points(r)[1]).Select(p => new XYZ(p.X, p.Y, 0).DistanceTo(centre) / Ft).ToList();
        Assert.Equal(6, radii.Count);
        // 194.5 mm from the centre: 250 less 35 cover, 8 link and 12.5, half the bar.
        Assert.All(radii, d => Assert.Equal(250 - 35 - 8 - 12.5, d, 3));
        var hoop = Assert.Single(placed["L1"]);
        // The hoop's centre line lies at 211 mm: 250 less 35 cover and half the 8 mm link.
        Assert.Equal(250 - 35 - 4, new XYZ(Points(hoop)[0].X, Points(hoop)[0].Y, 0).DistanceTo(centre) / Ft, 3);
    }

    [Fact]
    public void WebClipsUnderARakedTop_AreKeptOnlyBelowIt()
    {
        var doc = NewDoc();
        var output = new WallRebarEngine().Design(new WallRebarInput { NominalMode = true, HasWallAbove = false });
        // Keeps only the web clips so every placed set can be checked against the sloping top.
        output.Bars.RemoveAll(b => !b.BarMark.StartsWith("WC"));
        var clips = Assert.Single(output.Bars);
        clips.WallTopV0Mm = 3000;
        clips.WallTopV1Mm = 1000;   // the top falls from 3000 to 1000 mm along the 5000 mm wall

        var placed = StandInModel.Place(doc, Wall(doc), output);

        Assert.NotEmpty(placed);
        // Fewer bars placed than the definition's count shows that clips above the top were
        // dropped, not just moved.
        Assert.True(placed.Sum(r => r.Quantity) < clips.Count);
        // Each set's last clip: its row mid-height (origin + half a 100 mm leg) stays a cover below the top there.
        Assert.All(placed, r =>
        {
            // The end of the first curve at the set's last bar position is taken as that clip's
            // origin.
            var origin = r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, r.NumberOfBarPositions - 1)[0].GetEndPoint(1);
            // The top falls linearly: at x = 2500 mm it is 3000 − 2000 × 2500 / 5000 = 2000 mm, so
            // that clip's Z + 50 must be at most 1965 mm.
            Assert.True(origin.Z / Ft + 50 <= 3000 - 2000 * (origin.X / Ft) / 5000 - 35);
        });
    }

    [Fact]
    public void BarWithAMarkTheWallPlacerDoesNotKnow_IsLoggedAndSkipped_TheRestPlaced()
    {
        var doc = NewDoc();
        var output = new WallRebarEngine().Design(new WallRebarInput { NominalMode = true, HasWallAbove = false });
        // Adds a bar whose mark and zone the wall placement has no case for.
        output.Bars.Add(new RebarDefinition { BarMark = "ZZ9", Zone = "Unheard-Of", ShapeCode = "20", Diameter = BarDiameter.D12, Grade = SteelGrade.Y450, Count = 3, A = 1000 });

        var placed = StandInModel.Place(doc, Wall(doc), output);

        Assert.DoesNotContain(placed, r => Str(r, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK) == "ZZ9");
        // Eleven is the full count for this wall in the first theory, so the unknown bar did not
        // stop the others from being placed.
        Assert.Equal(11, placed.Count);
        // The log sits under TestEnvironment.DataHome, where the module initializer points local
        // application data for the test run.
        var log = File.ReadAllText(Path.Combine(TestEnvironment.DataHome, "RenvaRix", "RebarAddin", "renvarix.log"));
        Assert.Contains("PlaceWallVertical: unknown bar mark 'ZZ9'", log);
    }

    /// <summary>
    /// A tolerance comparer for Assert.Contains. GetHashCode returns 0 for every value, so two
    /// doubles that compare equal within the tolerance never have different hashes.
    /// </summary>
    private sealed class Tol : IEqualityComparer<double>
    {
        /// <summary>
        /// 1e-6 ft is far below a millimetre.
        /// </summary>
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
        public int GetHashCode(double d) => 0;
    }
}
