/*
 * Runs the Column Rebar and Beam Rebar commands' code without dialogs. Extracted geometry fills a
 * view model, the command helpers prefill it and turn it into engine input, and the engine designs
 * the bars. StandInModel.Place then puts those bars in the document. The placed sets are read back
 * and matched against the design by mark, count, diameter and position. One test checks the
 * summary popup's density figures against HostMetricsHelper.ComputeDensity. Each test builds its
 * own metric project document, with or without SANS shapes.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Commands;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.ViewModels;
using Xunit;

namespace RenvaRix.Tests;

// Column Rebar and Beam Rebar, run behind their dialogs: geometry → view model → engine → RebarCreator on the stand-in.
public class ColumnBeamCommandTests
{
    // The bar sets now in the host: mark, bars, diameter and the box round all their bars (mm).
    private static List<(string Mark, int Count, double Dia, XYZ Min, XYZ Max)> Place(Document doc, RebarOutput output, Element host)
    {
        // Places every bar set of the output, then reads back the rebar hosted by the element as
        // tuples in mm.
        StandInModel.Place(doc, host, output);
        return HostMetricsHelper.GetExistingRebars(doc, host).Select(r =>
        {
            // Both end points of every centreline curve of every bar position are gathered, so the
            // box bounds the whole set and not just its first bar.
            var pts = Enumerable.Range(0, r.NumberOfBarPositions)
                .SelectMany(i => r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, i))
                .SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            // Diameter and box are divided by Ft to give mm, and Quantity is the set's bar count.
            return (r.get_Parameter(BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK).AsString(), r.Quantity,
                Math.Round(r.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER).AsDouble() / StandInModel.Ft),
                new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)) / StandInModel.Ft,
                new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) / StandInModel.Ft);
        }).ToList();
    }

    // Every bar of the set lies in the box (mm, 1 mm tolerance).
    private static bool Inside((string, int, double, XYZ Min, XYZ Max) set, XYZ min, XYZ max) =>
        new[] { set.Min, set.Max }.All(p => p.X >= min.X - 1 && p.Y >= min.Y - 1 && p.Z >= min.Z - 1
                                         && p.X <= max.X + 1 && p.Y <= max.Y + 1 && p.Z <= max.Z + 1);

    // Without rebar shapes (a fresh install) the placer builds the bars from curves; the helix needs shape 86.
    [Theory]
    [InlineData("Concrete-Rectangular-Column", "b", 450, "h", 600, false)]
    [InlineData("Concrete-Round-Column", "Diameter", 500, "Diameter", 500, true)]
    public void Column_OnAPadWithNothingAbove_EndsInTheRoof_AndEveryBarIsPlacedInTheColumnOrThePad(string family, string p1, double v1, string p2, double v2, bool shapes)
    {
        var doc = new Application().NewProjectDocument(UnitSystem.Metric);
        if (shapes) StandInModel.SansShapes(doc);
        // This is an 1800 mm square pad, 600 mm deep, with its top at the column's base.
        StandInModel.Footing(doc, new XYZ(-900, -900, -600), new XYZ(900, 900, 0));
        // The column stands at the origin and is 3000 mm high; the round family takes its diameter
        // as both size values.
        var column = StandInModel.Column(doc, family, 0, 0, v1, v2, 3000, (p1, v1), (p2, v2));

        var vm = new ColumnRebarViewModel(ElementGeometryExtractor.GetColumnGeometry(column));
        // Prefill and ToInputs carry the pad and the empty space above into the input, which the
        // foundation and top-condition checks below read.
        ColumnRebarCommand.Prefill(doc, column, vm);
        // Fixing eight main bars makes the V1 and V1S counts known in advance.
        vm.ManualMainBarCount = 8;
        // Single requires the column to give exactly one input.
        var input = ColumnRebarCommand.ToInputs(doc, column, vm).Single();
        var output = new ColumnRebarEngine().Design(input);
        var placed = Place(doc, output, column);

        bool circular = family.Contains("Round");
        Assert.Equal(circular ? ColumnSectionType.Circular : ColumnSectionType.Rectangular, input.SectionType);
        Assert.Equal((v1, v2), circular ? (input.DiameterMm, input.DiameterMm) : (input.WidthMm, input.DepthMm));
        // With nothing above, the top condition is locked to EndCondition.
        Assert.Equal((true, ColumnTopCondition.EndCondition), (vm.IsTopConditionLocked, input.TopCondition));
        // The pad's 1800 × 1800 × 600 comes through, with a 50 mm cover.
        Assert.Equal((1800.0, 1800.0, 600.0, 50.0), (Math.Round(input.FoundationLengthMm), Math.Round(input.FoundationWidthMm),
            input.FoundationDepthMm, input.FoundationCoverMm));
        // The B of 530 is the 600 mm depth less the same 70.
        if (!circular) Assert.Equal((380.0, 530.0), output.Bars.Where(b => b.BarMark == "L1").Select(b => (b.A, b.B)).Single());   // 450 − 2·35, not 385
        // Every designed mark is placed and no other mark appears.
        Assert.Equal(output.Bars.Select(b => b.BarMark).ToHashSet(), placed.Select(p => p.Mark).ToHashSet());
        Assert.Equal((8, 8), (output.Bars.Single(b => b.BarMark == "V1").Count, output.Bars.Single(b => b.BarMark == "V1S").Count));   // one starter per main bar
        foreach (var bar in output.Bars)
        {
            var sets = placed.Where(p => p.Mark == bar.BarMark).ToList();
            Assert.All(sets, p => Assert.Equal((int)bar.Diameter, p.Dia));
            // Counts are summed because one mark may be placed as several sets.
            if (!bar.BarMark.StartsWith("L")) Assert.Equal(bar.Count, sets.Sum(p => p.Count));   // links: as many as fit the height
            // Mains and links stay in the column; starters stand in the pad, their vertical leg as long as designed.
            bool starter = bar.BarMark.EndsWith("S");
            // A starter's box is the pad's plan from its base at −600 up to the column's top,
            // while every other bar stays in the column's section centred on the origin.
            Assert.All(sets, p => Assert.True(starter ? Inside(p, new XYZ(-900, -900, -600), new XYZ(900, 900, 3000))
                : Inside(p, new XYZ(-v1 / 2, -v2 / 2, 0), new XYZ(v1 / 2, v2 / 2, 3000)), $"{p.Mark} {p.Min} {p.Max}"));
            // A starter's vertical extent equals its A dimension within 5 mm.
            if (starter) Assert.All(sets, p => Assert.Equal(bar.A, p.Max.Z - p.Min.Z, 5.0));
        }
    }

    [Fact]
    public void Column_SuccessPopup_ShowsTheDensityAndAsAcOfTheDensityReport()
    {
        // The design code is static, and Sans51992 gives the clause reference and minimum checked
        // in the metrics.
        ActiveSettings.DesignCode = DesignCodeId.Sans51992;
        var doc = new Application().NewProjectDocument(UnitSystem.Metric);
        StandInModel.SansShapes(doc);
        var column = StandInModel.Column(doc, "Concrete-Rectangular-Column", 0, 0, 400, 400, 3000, ("b", 400), ("h", 400));
        // The volume of 0.48 m³ is 0.4 × 0.4 × 3.0 m, stored in cubic feet by dividing by 0.3048³
        // under HOST_VOLUME_COMPUTED.
        column.AddParameter(new Parameter("Volume", StorageType.Double, 0.48 / Math.Pow(0.3048, 3), BuiltInParameter.HOST_VOLUME_COMPUTED));

        // Unlike the pad test, this input comes straight from the view model's defaults, without
        // Prefill.
        var output = new ColumnRebarEngine().Design(new ColumnRebarViewModel(ElementGeometryExtractor.GetColumnGeometry(column)).ToInput());
        Place(doc, output, column);
        // The host metrics are stamped on the output before the summary view model reads it.
        HostMetricsHelper.StampHostMetrics(output, column);
        var vm = new RebarSummaryViewModel(output);
        var report = HostMetricsHelper.ComputeDensity(doc, column);

        // The 4 Y20 bars give 4 × π × 10² ≈ 1256.6 mm² over 400² = 160 000 mm², which is 0.785 %.
        Assert.Equal((143.4, 0.785), (Math.Round(vm.DensityKgM3, 1), Math.Round(vm.ReinfPctProvided, 3)));    // 68.85 kg / 0.48 m³; 4 Y20 / 400²
        Assert.Equal(report.ReinfPctProvided, vm.ReinfPctProvided, 6);                  // the placed bars' As/Ac, as the Density report reads it
        // The metrics text shows the density rounded to whole kg/m³, so 143.4 becomes 143.
        Assert.Contains("Reinforcement density:   143 kg/m³", vm.Metrics);
        Assert.Contains("Code min  : 0.20 %", vm.Metrics);
        Assert.Contains("Status    : OK — within code limits\n    Reference : SANS 51992-1 Cl. 9.5.2", vm.Metrics);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]   // along Y, in a project without rebar shapes
    public void Beam_BetweenTwoColumns_IsContinuousAtBothEnds_AndEveryBarIsPlacedInsideIt(bool alongY, bool shapes)
    {
        var doc = new Application().NewProjectDocument(UnitSystem.Metric);
        if (shapes) StandInModel.SansShapes(doc);
        StandInModel.Column(doc, "Concrete-Rectangular-Column", 0, 0, 400, 400, 3000, ("b", 400), ("h", 400));
        // The second column is 6000 mm away, along Y or along X depending on the case.
        StandInModel.Column(doc, "Concrete-Rectangular-Column", alongY ? 0 : 6000, alongY ? 6000 : 0, 400, 400, 3000, ("b", 400), ("h", 400));
        // The checks below show this beam spanning 6000 mm, with a 300 mm web and a 600 mm total
        // depth.
        var beam = StandInModel.Beam(doc, 0, 6000, 3000, 300, 600, alongY);

        // ToDto turns the extracted geometry into what the view model takes, and ToInput then
        // gives the engine input.
        var input = new BeamRebarViewModel(BeamRebarCommand.ToDto(ElementGeometryExtractor.GetBeamGeometry(beam))).ToInput();
        var output = new BeamRebarEngine().Design(input);
        var placed = Place(doc, output, beam);

        Assert.Equal((6000.0, 300.0, 600.0), (input.SpanMm, input.WebWidthMm, input.TotalDepthMm));
        // With a column at each end, both supports come out continuous.
        Assert.Equal((BeamSupportLeft.Continuous, BeamSupportRight.Continuous), (input.LeftSupport, input.RightSupport));
        Assert.Equal(output.Bars.Select(b => b.BarMark).ToHashSet(), placed.Select(p => p.Mark).ToHashSet());
        // The beam's box is in feet and is divided by Ft below to compare with the sets in mm.
        var box = beam.get_BoundingBox(null);
        foreach (var bar in output.Bars)
        {
            var sets = placed.Where(p => p.Mark == bar.BarMark).ToList();
            Assert.All(sets, p => Assert.Equal((int)bar.Diameter, p.Dia));
            if (!bar.BarMark.StartsWith("L")) Assert.Equal(bar.Count, sets.Sum(p => p.Count));   // links: as many as fit the span
            Assert.All(sets, p => Assert.True(Inside(p, box.Min / StandInModel.Ft, box.Max / StandInModel.Ft), $"{p.Mark} {p.Min} {p.Max}"));
        }
    }
}
