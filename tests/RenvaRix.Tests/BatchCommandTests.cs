/*
 * Runs the batch commands' code without their dialogs. ElementGeometryExtractor.ToBatchElement
 * turns each host into a BatchElement with its kind, mark and sizes in mm, and
 * BatchPropagationEngine designs the list. RebarCreator then places each result's outputs in its
 * host, with one transaction per element. Foundations are also classified into subtypes from their
 * type name, plan shape and the piles found below them. BatchFilterCommand.SelectElements picks
 * elements by ticked level and category names. The helpers build family instances whose sizes come
 * from bounding boxes given in mm and converted to feet.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Engines;
using RenvaRix.Revit.Commands;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using Xunit;

namespace RenvaRix.Tests;

// Batch → Nominal Propagation and Batch → Batch by Filter, behind their dialogs: the elements the filter
// hands over, and the batch's conversion, design and placement one element at a time.
public class BatchCommandTests
{
    private const double Ft = StandInModel.Ft;

    /// <summary>
    /// Turns millimetre coordinates into the document's feet: Mm(1200, 0, 0) has X = 1200 × Ft.
    /// </summary>
    private static XYZ Mm(double x, double y, double z) => new(x * Ft, y * Ft, z * Ft);

    /// <summary>
    /// Makes a new family and type named after type for each instance, so classification sees that
    /// name, then gives the instance a level and a bounding box.
    /// </summary>
    private static FamilyInstance Instance(Document doc, BuiltInCategory category, StructuralType kind, string type, Level level, XYZ min, XYZ max)
    {
        var el = new FamilyInstance(doc, new FamilySymbol(doc, new Family(doc, type, category), type), kind) { LevelId = level.Id };
        el.SetBoundingBox(new BoundingBoxXYZ { Min = min, Max = max });
        return el;
    }

    [Fact]
    public void NominalBatch_ConvertsEachKind_DesignsIt_AndPlacesItsBarsOneTransactionEach()
    {
        var (_, doc, column) = StandInModel.ColumnOnLevel(400, 3000);
        var level = (Level)doc.GetElement(column.LevelId);
        // The column's section comes from these b and d type parameters, here 400 by 400.
        column.Symbol.AddParameter(new Parameter("b", StorageType.Double, 400 * Ft));
        column.Symbol.AddParameter(new Parameter("d", StorageType.Double, 400 * Ft));
        var pad = Instance(doc, BuiltInCategory.OST_StructuralFoundation, StructuralType.Footing, "Pad", level, Mm(-1200, -800, -500), Mm(1200, 800, 0));
        var beam = Instance(doc, BuiltInCategory.OST_StructuralFraming, StructuralType.Beam, "B", level, Mm(3000, -150, 2500), Mm(7000, 150, 3000));
        // The beam's location line runs 4000 mm along X at a height of 3000 mm.
        beam.Location = new LocationCurve(Line.CreateBound(Mm(3000, 0, 3000), Mm(7000, 0, 3000)));
        beam.Symbol.AddParameter(new Parameter("b", StorageType.Double, 300 * Ft));
        beam.Symbol.AddParameter(new Parameter("d", StorageType.Double, 500 * Ft));
        var wall = new Wall(doc, new WallType(doc, "Concrete 200", 200 * Ft))
            { LevelId = level.Id, Location = new LocationCurve(Line.CreateBound(Mm(0, 3000, 0), Mm(4000, 3000, 0))) };
        wall.SetBoundingBox(new BoundingBoxXYZ { Min = Mm(0, 2900, 0), Max = Mm(4000, 3100, 3000) });
        var hosts = new Element[] { pad, column, wall, beam };
        // Zip pairs hosts with marks in order: pad F1, column C1, wall W1, beam B1.
        foreach (var (el, mark) in hosts.Zip(new[] { "F1", "C1", "W1", "B1" }))
            el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set(mark);

        var batch = hosts.Select(ElementGeometryExtractor.ToBatchElement).ToList();
        // The pad's width is its 2400 mm X extent and its depth is its 500 mm thickness from the
        // box, while the wall's width is the 200 mm thickness of its type, with depth 0.
        Assert.Equal(new[] { ("Foundation", "F1", 2400.0, 500.0), ("Column", "C1", 400.0, 400.0), ("Wall", "W1", 200.0, 0.0), ("Beam", "B1", 300.0, 500.0) },
            batch.Select(b => (b.ElementType, b.Mark, Math.Round(b.Width), Math.Round(b.Depth))));
        var results = new BatchPropagationEngine().Process(batch, new BatchSettings());
        // The engine's error text becomes the failure message.
        Assert.All(results, r => Assert.True(r.Success, r.Error));

        // Zipping results with hosts relies on Process returning its results in input order.
        foreach (var (r, host) in results.Zip(hosts))
        {
            using var tx = new Transaction(doc, "RevitRebar " + r.Element.Mark);
            tx.Start();
            var creator = new RebarCreator(doc);
            foreach (var o in r.AllOutputs)
                creator.CreateFromOutput(o, host, null);
            tx.Commit();
        }
        var placed = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
        // Every host, the wall included, ends up with at least one bar hosted by it.
        Assert.All(hosts, h => Assert.Contains(placed, b => b.GetHostId() == h.Id));
        // The 2400 x 1600 pad is designed on its plan: B1 spread over the 1600 side, B2 over the 2400 one, at most 200 apart.
        Assert.Equal(new[] { ("B1", 9), ("B2", 13), ("T1", 9), ("T2", 13) }, placed.Where(b => b.GetHostId() == pad.Id)
            .Select(b => (b.get_Parameter(BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK).AsString(), b.NumberOfBarPositions)).OrderBy(x => x.Item1));
    }

    /// <summary>
    /// The subtype comes from the type name and the plan: a 1500 × 1200 pad stays Pad while a 6000
    /// × 600 footing becomes Strip, and for a cap the number after PileCap- is the count of piles.
    /// </summary>
    [Theory]
    [InlineData("Pad", 1500, 1200, 500, 0, "Pad")]
    [InlineData("Footing", 6000, 600, 400, 0, "Strip")]            // elongated plan
    [InlineData("Pile Cap", 2400, 1000, 800, 2, "PileCap-2")]       // piles counted below the cap
    [InlineData("Pile Cap", 1500, 1500, 800, 0, "PileCap-4")]       // named a cap, no piles found: 4 assumed
    [InlineData("Bored Pile", 600, 600, 9000, 0, null)]             // a pile is not reinforced
    public void ToBatchElement_ClassifiesAFoundation_ByItsNameShapeAndThePilesBelow(string type, double x, double y, double z, int piles, string subtype)
    {
        var doc = new Document();
        var level = new Level(doc, "Level 1", 0);
        var fnd = Instance(doc, BuiltInCategory.OST_StructuralFoundation, StructuralType.Footing, type, level, Mm(0, 0, -z), Mm(x, y, 0));
        // Each pile is 600 mm square and 1400 mm from the next along X, running 9000 mm down from
        // the cap's underside, so two piles lie inside the 2400 mm cap's plan.
        for (int i = 0; i < piles; i++)
            Instance(doc, BuiltInCategory.OST_StructuralFoundation, StructuralType.Footing, "Bored Pile", level,
                Mm(200 + i * 1400, 200, -z - 9000), Mm(800 + i * 1400, 800, -z));

        // The ?. lets the pile case, where ToBatchElement gives null, compare against a null
        // subtype.
        Assert.Equal(subtype, ElementGeometryExtractor.ToBatchElement(fnd)?.SectionSubtype);
    }

    [Fact]
    public void FilterSelection_TakesTheTickedCategories_OnOrThroughTheTickedLevels()
    {
        var doc = new Document();
        var l1 = new Level(doc, "Level 1", 0);
        var l2 = new Level(doc, "Level 2", 3000 * Ft);
        new Level(doc, "Level 3", 6000 * Ft);
        var pad = Instance(doc, BuiltInCategory.OST_StructuralFoundation, StructuralType.Footing, "Pad", l1, Mm(-750, -750, -500), Mm(750, 750, 0));
        var c1 = Instance(doc, BuiltInCategory.OST_StructuralColumns, StructuralType.Column, "C", l1, Mm(-200, -200, 0), Mm(200, 200, 3000));
        var c2 = Instance(doc, BuiltInCategory.OST_StructuralColumns, StructuralType.Column, "C", l2, Mm(-200, -200, 3000), Mm(200, 200, 6000));
        var wall = new Wall(doc, new WallType(doc, "Concrete 200", 200 * Ft)) { LevelId = l1.Id };   // two storeys: through Level 2
        wall.SetBoundingBox(new BoundingBoxXYZ { Min = Mm(1000, -100, 0), Max = Mm(6000, 100, 6000) });
        var beam = Instance(doc, BuiltInCategory.OST_StructuralFraming, StructuralType.Beam, "B", l2, Mm(0, -150, 2500), Mm(4000, 150, 3000));
        new Floor(doc, new FloorType(doc, "Slab")) { LevelId = l2.Id };

        // Level 2 takes the column on it and the beam. It also takes the wall that starts on Level
        // 1, because its box runs from 0 to 6000 mm through Level 2 at 3000. The floor is left out
        // since Floors is not ticked. Assert.Equal compares in order, which here is creation
        // order.
        Assert.Equal(new Element[] { c2, wall, beam }, BatchFilterCommand.SelectElements(doc, new[] { "Level 2" }, new[] { "Columns", "Walls", "Beams" }));
        // On Level 1 only the pad and the lower column match, since the wall sits on Level 1 but
        // Walls is not ticked.
        Assert.Equal(new Element[] { pad, c1 }, BatchFilterCommand.SelectElements(doc, new[] { "Level 1" }, new[] { "Foundations", "Columns" }));
    }
}
