using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.ViewModels;
using Xunit;
using static RenvaRix.Tests.StandInModel;

namespace RenvaRix.Tests;

// Foundation Rebar and Wall Rebar behind their dialogs: what the commands read from the picked element fills the
// view model, its input goes through the engine and the splitters, and RebarCreator places the bars in the model.
public class FoundationWallCommandTests
{
    /// <summary>
    /// Bars are matched by schedule mark throughout.
    /// </summary>
    private static string Mark(Rebar r) => r.get_Parameter(BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK).AsString();
    private static string TypeName(Rebar r) => r.Document.GetElement(r.GetTypeId()).Name;

    /// <summary>Centre-line end points (mm) of every bar of a set.</summary>
    private static List<XYZ> Points(Rebar r) => Enumerable.Range(0, r.NumberOfBarPositions)
        .SelectMany(i => r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, i))
        .SelectMany(c => new[] { c.GetEndPoint(0) / Ft, c.GetEndPoint(1) / Ft }).ToList();

    [Fact]
    public void PadUnderAColumn_SizedFromTheModel_MatsInThePad_StartersInTheColumn_FoundAsPopulatedAfterwards()
    {
        // A 400 mm square column, 3000 high.
        var (_, doc, column) = ColumnOnLevel(400, 3000);
        SansShapes(doc);
        // The footing's top is at z = 0: a pad 2000 × 1500 × 500.
        var pad = Footing(doc, new XYZ(-1000, -750, -500), new XYZ(1000, 750, 0));

        var geometry = ElementGeometryExtractor.GetSlabGeometry(pad);
        var above = ElementGeometryExtractor.SummariseColumnAbove(ElementGeometryExtractor.FindColumnAbove(doc, pad));
        var vm = new FoundationRebarViewModel(geometry)
        {
            DetectedSubtype = ElementGeometryExtractor.ClassifyFoundation(pad), ColWidthMm = above.WidthMm, ColHeightMm = above.DepthMm,
            CoverNominalMm = 50, HasTopReinforcement = true, StarterBarCount = 8,
        };
        // Place creates the Rebar elements in the model and returns them.
        var placed = StandInModel.Place(doc, pad, new FoundationRebarEngine().Design(vm.ToInput()));

        // 2000 x 1500 pad: Ø16 (top Ø12) @ 200 both ways, at most 200 apart from cover to cover; the fixing stirrup round the 400 column's bars.
        Assert.Equal(new[] { ("B1", pad.Id, "Y16", 8), ("B2", pad.Id, "Y16", 11), ("FS", pad.Id, "Y8", 6), ("T1", pad.Id, "Y12", 8), ("T2", pad.Id, "Y12", 11) },
            placed.Where(r => Mark(r) != "V1S").Select(r => (Mark(r), r.GetHostId(), TypeName(r), r.NumberOfBarPositions)).OrderBy(x => x.Item1));
        // The eight starters typed in the dialog, one per main bar: four along each X face of the column.
        var starters = placed.Where(r => Mark(r) == "V1S").ToList();
        Assert.Equal(8, starters.Count);
        Assert.All(starters, r => Assert.Equal(column.Id, r.GetHostId()));
        // Only the starter ends above the pad top (z > 0) lie in the column.
        var tops = starters.SelectMany(r => Points(r)).Where(p => p.Z > 0).ToList();
        Assert.All(tops, p => Assert.True(Math.Abs(p.X) < 200 && Math.Abs(p.Y) < 200));
        // Four per column face with no two bars at the same position.
        Assert.Equal((4, 4, 8), (tops.Count(p => p.Y < 0), tops.Count(p => p.Y > 0), tops.Select(p => (Math.Round(p.X), Math.Round(p.Y))).Distinct().Count()));
        // Every corner of the fixing stirrup lies 165 from the column centre on both axes.
        Assert.All(Points(placed.Single(r => Mark(r) == "FS")), p => Assert.Equal((165.0, 165.0), (Math.Abs(Math.Round(p.X)), Math.Abs(Math.Round(p.Y)))));
        var (b1, b2) = (Points(placed.Single(r => Mark(r) == "B1")), Points(placed.Single(r => Mark(r) == "B2")));
        // Lowest bar centre = pad soffit + 75 bottom cover + 8 (the Ø16 radius).
        Assert.Equal(-500 + 75 + 8, b1.Min(p => p.Z), 3);
        // Both mats at the dialog's 50 mm cover (legs on the cover line) on every side, the top mat 50 under the top.
        foreach (var m in new[] { b1, b2, Points(placed.Single(r => Mark(r) == "T1")) })
            Assert.Equal((-950.0, 950.0, -700.0, 700.0), (Math.Round(m.Min(p => p.X)), Math.Round(m.Max(p => p.X)), Math.Round(m.Min(p => p.Y)), Math.Round(m.Max(p => p.Y))));
        // Highest T1 centre = 50 cover + 6 (the Ø12 radius) below the top at 0.
        Assert.Equal(-50 - 6, Points(placed.Single(r => Mark(r) == "T1")).Max(p => p.Z), 3);
        Assert.Equal(b1.Max(p => p.Z), b2.Max(p => p.Z), 3);   // B2 lies on B1: its ends stop level with B1's

        // Once the bars exist, the check sees the pad as populated and returns Proceed = false.
        Assert.False(PopulatedCheck.RunSimple(doc, pad, PopulatedCheck.GetElementLabel(geometry, pad, "Foundation")).Proceed);
    }

    [Fact]
    public void SteppedStripUnderAWall_SplitAtItsStep_EachRunOnItsOwnSoffit_StartersInBothFacesOfTheWall()
    {
        var (_, doc, _) = ColumnOnLevel();
        SansShapes(doc);
        // A 250 mm wall along x from 0 to 6000, centred on y = 0.
        var wall = new Wall(doc, new Autodesk.Revit.DB.WallType(doc, "Concrete 250", 250 * Ft))
            { Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(6000, 0, 0) * Ft)) };
        wall.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(0, -125, 0) * Ft, Max = new XYZ(6000, 125, 3000) * Ft });
        // 400 deep throughout, stepping up 300 mm at x = 3000.
        var strip = new WallFoundation(doc, wall.Id);
        strip.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(0, -400, -400) * Ft, Max = new XYZ(6000, 400, 300) * Ft });
        // The two downward faces are the two soffits, at −400 and −100.
        strip.SetGeometry(new GeometryElement(new[] { new Solid(new[]
        {
            Face(-XYZ.BasisZ, new XYZ(0, -400, -400), new XYZ(3000, -400, -400), new XYZ(3000, 400, -400), new XYZ(0, 400, -400)),
            Face(-XYZ.BasisZ, new XYZ(3000, -400, -100), new XYZ(6000, -400, -100), new XYZ(6000, 400, -100), new XYZ(3000, 400, -100)),
        }, 1.0) }));

        var kind = ElementGeometryExtractor.ClassifyFoundation(strip);
        var walls = ElementGeometryExtractor.GetWallAboveSummary(doc, strip);
        // The layer text must match the view model's option strings exactly.
        var vm = new FoundationRebarViewModel(ElementGeometryExtractor.GetSlabGeometry(strip))
        {
            DetectedSubtype = kind,
            SelectedStripWallLayers = walls.SuggestedLayers == 2 ? "2 layers (one near each face)" : "1 layer (centred)",
            WallThicknessMm = (int)Math.Round(walls.ThicknessMm),
        };
        var input = vm.ToInput();
        // The soffit profile from the geometry replaces the input's own, so the splitter sees the
        // step.
        input.StripBaseProfile = ElementGeometryExtractor.GetStripSoffitProfile(strip);
        var output = new FoundationRebarEngine().Design(input);
        FoundationStepSplitter.SplitSteppedStrip(output, input);
        // A missing mark yields an empty group here, and Min over it throws.
        var placed = StandInModel.Place(doc, strip, output).ToLookup(Mark);

        Assert.Equal(FoundationSubtype.Strip, kind);
        foreach (var m in new[] { "B1", "B2", "W1S", "W2S", "WL" })
        {
            var low = placed[m].SelectMany(Points).ToList();
            var high = placed[m + "-s"].SelectMany(Points).ToList();
            // Each split bar pair differs by the 300 step, and both runs keep 40 side cover: 40 to
            // 2960 and 3040 to 5960.
            Assert.Equal(300, high.Min(p => p.Z) - low.Min(p => p.Z), 3);
            // Each run keeps the 40 mm side cover at both its ends.
            Assert.True(low.Min(p => p.X) >= 40 - 1e-6 && low.Max(p => p.X) <= 2960 + 1e-6 && high.Min(p => p.X) >= 3040 - 1e-6 && high.Max(p => p.X) <= 5960 + 1e-6, m);
        }
        Assert.All(placed.Where(g => g.Key.StartsWith("B") || g.Key.StartsWith("W1S") || g.Key.StartsWith("W2S")).SelectMany(g => g),
            r => Assert.Equal((strip.Id, "Y16"), (r.GetHostId(), TypeName(r))));
        Assert.All(placed["WL"].Concat(placed["WL-s"]), r => Assert.Equal(wall.Id, r.GetHostId()));
        // The 250 mm wall above asks for a layer of starters near each of its faces.
        var starterTops = new[] { "W1S", "W2S" }.Select(m => placed[m].SelectMany(Points).MaxBy(p => p.Z)).ToList();
        Assert.Equal(new[] { 77.0, -77.0 }, starterTops.Select(p => Math.Round(p.Y)));
        Assert.All(new[] { "W1S", "W2S" }.SelectMany(m => placed[m]).SelectMany(Points), p => Assert.True(Math.Abs(p.Y) <= 400 - 40 + 1e-6));   // feet inside the strip
        // The starters stand the designed lap above each run's top (0, 300); the lacers lie no more than their 200 apart.
        double lap = double.Parse(System.Text.RegularExpressions.Regex.Match(output.Bars.First(b => b.BarMark == "W1S").Note, @"(\d+) lap above").Groups[1].Value);
        // The lap is parsed from the engine's note text, so rewording "lap above" breaks this
        // test.
        Assert.Equal(new[] { lap, 300 + lap, lap, 300 + lap }, new[] { "W1S", "W1S-s", "W2S", "W2S-s" }.Select(m => Math.Round(placed[m].SelectMany(Points).Max(p => p.Z))));
        // MaxSpacing is in model units and is divided by Ft to get millimetres.
        Assert.All(placed["B2"].Concat(placed["B2-s"]), r => Assert.True(r.MaxSpacing / Ft <= 200 + 1e-6));
    }

    [Fact]
    public void WallOverTwoStoreys_WithAWindowAStepAndASlopedTop_BarsPlacedPerLift_AroundTheWindow_OnTheStep_UnderTheTop()
    {
        var (_, doc, _) = ColumnOnLevel();                           // levels at 0 and 3000
        new Level(doc, "Level 3", 6000 * Ft);
        SansShapes(doc);
        // The footing runs under the full wall length, so the starter verticals can be hosted in
        // it.
        var footing = Footing(doc, new XYZ(-200, -400, -400), new XYZ(5200, 400, 0));
        var wall = new Wall(doc, new Autodesk.Revit.DB.WallType(doc, "Concrete 200", 200 * Ft))
            { Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(5000, 0, 0) * Ft)) };
        wall.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(0, -100, 0) * Ft, Max = new XYZ(5000, 100, 6000) * Ft });
        // Side face: base stepped up 600 at x = 2500, top falling from 6000 (x = 0) to 5400 (x = 5000).
        wall.SetGeometry(new GeometryElement(new[] { new Solid(new[] { Face(-XYZ.BasisY,
            new XYZ(0, -100, 0), new XYZ(2500, -100, 0), new XYZ(2500, -100, 600), new XYZ(5000, -100, 600), new XYZ(5000, -100, 5400), new XYZ(0, -100, 6000)) }, 1.0) }));
        // The window occupies x 1000–2000 and z 1000–2200 on the wall face.
        var window = new FamilyInstance(doc, new FamilySymbol(doc, new Family(doc, "Window", BuiltInCategory.OST_GenericModel), "1000 x 1200"),
            StructuralType.NonStructural) { Host = wall };
        window.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(1000, -100, 1000) * Ft, Max = new XYZ(2000, 100, 2200) * Ft });

        var vm = new WallRebarViewModel(ElementGeometryExtractor.GetWallGeometry(wall))
        {
            HasFoundationBelow = HostMetricsHelper.HasFoundationBelowWall(doc, wall),
            HasWallAbove = HostMetricsHelper.HasWallAbove(doc, wall),
            WallAboveFootprintU = HostMetricsHelper.WallAboveFootprintU(doc, wall),
            CoverNominalMm = 40,                                     // not the placement's fixed 35
            Lifts = HostMetricsHelper.GetWallLifts(doc, wall).Select(L => new WallLiftInput
            {
                Index = L.Index, ZBottomMm = L.ZBottomMm, ZTopMm = L.ZTopMm, IsBottomLift = L.IsBottomLift, IsTopLift = L.IsTopLift,
                SlabAboveThicknessMm = L.SlabAboveThicknessMm,
            }).ToList(),
        };
        var input = vm.ToInput();
        var baseProfile = new List<WallBaseStep>();
        var topProfile = new List<WallTopSegment>();
        // Detect also fills baseProfile and topProfile, which the splitters below read from the
        // input.
        input.Openings = WallOpeningDetector.Detect(doc, wall, new List<string>(), baseProfile, topProfile);
        input.BaseProfile = baseProfile;
        input.TopProfile = topProfile;
        var output = new WallRebarEngine().Design(input);
        WallOpeningSplitter.Apply(output, input);
        WallOpeningSplitter.SplitSteppedBase(output, input);
        WallOpeningSplitter.SplitSlopedTop(output, input);
        var placed = StandInModel.Place(doc, wall, output);

        // Only the V-START starters are hosted in the footing. Every other bar is hosted in the
        // wall.
        Assert.All(placed, r => Assert.Equal(Mark(r).StartsWith("V-START") ? footing.Id : wall.Id, r.GetHostId()));
        var verticals = placed.Where(r => Mark(r).StartsWith("V1-") || Mark(r).StartsWith("V2-")).ToList();
        var lacers = placed.Where(r => Mark(r).StartsWith("H1-") || Mark(r).StartsWith("H2-")).ToList();
        Assert.All(verticals, r => Assert.Equal("Y12", TypeName(r)));
        Assert.All(lacers, r => Assert.Equal("Y10", TypeName(r)));
        // A lift per storey: the upper lift's bars stay above the floor at 3000.
        Assert.All(verticals.Concat(lacers).Where(r => Mark(r).Contains("-L2")).SelectMany(Points), p => Assert.True(p.Z > 3000));
        Assert.Contains(verticals, r => Mark(r).Contains("-L1"));

        // No bar crosses the window; every lacer row of the lower lift is placed, those beside it on both sides.
        foreach (var r in verticals.Concat(lacers).Concat(placed.Where(r => Mark(r).StartsWith("WC"))))
        {
            var pts = Points(r);
            // Points yields each curve's start and end in turn, so i and i + 1 form one segment,
            // sampled 51 times.
            for (int i = 0; i < pts.Count; i += 2)
                for (double t = 0; t <= 1; t += 0.02)
                {
                    var p = pts[i] + (pts[i + 1] - pts[i]) * t;
                    Assert.False(p.X > 1000 && p.X < 2000 && p.Z > 1000 && p.Z < 2200, $"{Mark(r)} crosses the window at {p}");
                }
        }
        var rows = lacers.Where(r => Mark(r).Contains("-L1")).SelectMany(Points).ToLookup(p => Math.Round(p.Z));
        // Fifteen rows, 35 to 2835 at 200, must all be present in the lower lift.
        Assert.Equal(Enumerable.Range(0, 15).Select(k => 35.0 + 200 * k), rows.Select(g => g.Key).OrderBy(z => z));
        // Rows in the window band are cut into pieces on both sides, not dropped.
        Assert.All(rows.Where(g => g.Key > 1000 && g.Key < 2200), g => Assert.True(g.Any(p => p.X < 1000) && g.Any(p => p.X > 2000)));
        // Every clip the splitters set out is placed: at 35 mm cover four more, in the row at 635 over the step.
        Assert.Equal((77, 77), (output.Bars.Where(b => b.BarMark.StartsWith("WC")).Sum(b => b.Count), placed.Where(r => Mark(r).StartsWith("WC")).Sum(r => r.NumberOfBarPositions)));

        // Lower lift: the verticals start cover above the step (on the wall base, at the placement's 35). Upper lift: they end cover
        // under the sloped top, else where the engine's L-bar leg (3000 - 40 - 50) from the placement's 35 ends.
        foreach (var p in verticals.Where(r => Mark(r).Contains("-L1")).SelectMany(Points).GroupBy(p => Math.Round(p.X)).Select(g => g.MinBy(q => q.Z)))
            Assert.Equal(p.X < 2500 ? 35 : 640, p.Z, 3);
        // The lower lift's 640 above is the 600 step + 40 cover. Here 5945 = 3035 + 2910, and
        // under the slope the limit is the top at x less 40, e.g. 5360 at x = 5000.
        foreach (var p in verticals.Where(r => Mark(r).Contains("-L2")).SelectMany(Points).GroupBy(p => Math.Round(p.X)).Select(g => g.MaxBy(q => q.Z)))
            Assert.Equal(Math.Min(5945, 6000 - 600 * p.X / 5000 - 40), p.Z, 3);
        Assert.All(lacers.Where(r => Mark(r).Contains("-L2")).SelectMany(Points), p => Assert.True(p.Z <= 6000 - 600 * p.X / 5000 - 40 + 1e-6));
    }
}
