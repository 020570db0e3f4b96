using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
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
    // The marks of the bars now in the host.
    private static List<string> Place(Document doc, RebarOutput output, Element host)
    {
        StandInModel.Place(doc, host, output);
        return HostMetricsHelper.GetExistingRebars(doc, host)
            .Select(r => r.get_Parameter(BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK).AsString()).ToList();
    }

    [Theory]
    [InlineData("Concrete-Rectangular-Column", "b", 400, "h", 600)]
    [InlineData("Concrete-Round-Column", "Diameter", 500, "Diameter", 500)]
    public void Column_RectangularOrCircular_ItsSectionReachesTheEngine_AndEveryBarIsPlaced(string family, string p1, double v1, string p2, double v2)
    {
        var doc = new Application().NewProjectDocument(UnitSystem.Metric);
        StandInModel.SansShapes(doc);
        var column = StandInModel.Column(doc, family, 0, 0, v1, v2, 3000, (p1, v1), (p2, v2));
        StandInModel.Footing(doc, new XYZ(-1000, -1000, -500), new XYZ(1000, 1000, 0));

        var vm = new ColumnRebarViewModel(ElementGeometryExtractor.GetColumnGeometry(column));
        vm.HasFoundationBelow = HostMetricsHelper.HasFoundationBelow(doc, column);
        vm.ManualMainBarCount = 8;
        var input = vm.ToInput();
        var output = new ColumnRebarEngine().Design(input);
        var placed = Place(doc, output, column);

        bool circular = family.Contains("Round");
        Assert.Equal(circular ? ColumnSectionType.Circular : ColumnSectionType.Rectangular, input.SectionType);
        Assert.Equal(v1, circular ? input.DiameterMm : input.WidthMm, 6);
        Assert.Equal(v2, circular ? input.DiameterMm : input.DepthMm, 6);
        Assert.Equal(output.Bars.Select(b => b.BarMark).ToHashSet(), placed.ToHashSet());
        Assert.Equal((8, 8), (placed.Count(m => m == "V1"), placed.Count(m => m == "V1S")));   // on the pad: one starter per main bar
    }

    [Fact]
    public void Beam_BetweenTwoColumns_IsContinuousAtBothEnds_AndEveryBarIsPlaced()
    {
        var doc = new Application().NewProjectDocument(UnitSystem.Metric);
        StandInModel.SansShapes(doc);
        StandInModel.Column(doc, "Concrete-Rectangular-Column", 0, 0, 400, 400, 3000, ("b", 400), ("h", 400));
        StandInModel.Column(doc, "Concrete-Rectangular-Column", 6000, 0, 400, 400, 3000, ("b", 400), ("h", 400));
        var beam = StandInModel.Beam(doc, 0, 6000, 3000, 300, 600);

        var input = new BeamRebarViewModel(BeamRebarCommand.ToDto(ElementGeometryExtractor.GetBeamGeometry(beam))).ToInput();
        var output = new BeamRebarEngine().Design(input);
        var placed = Place(doc, output, beam);

        Assert.Equal((6000.0, 300.0, 600.0), (input.SpanMm, input.WebWidthMm, input.TotalDepthMm));
        Assert.Equal((BeamSupportLeft.Continuous, BeamSupportRight.Continuous), (input.LeftSupport, input.RightSupport));
        Assert.Equal(output.Bars.Select(b => b.BarMark).ToHashSet(), placed.ToHashSet());
    }
}
