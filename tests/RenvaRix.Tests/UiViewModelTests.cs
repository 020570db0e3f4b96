/*
 * Checks how each element view model turns its picked geometry and dialog text into engine input.
 * Geometry arrives as an object whose numeric fields are taken, while non-numeric, zero or empty
 * values keep the model's defaults. Dialog labels map to enums, and unknown labels fall back.
 * Further tests cover batch settings, bar and mass totals, and settings written into the static
 * ActiveSettings, with the prior state applied back. They also check that only design codes the
 * project store keeps are offered, and how a licence status is shown.
 */
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Licensing;
using RenvaRix.Revit.Codes;
using RenvaRix.UI.ViewModels;
using Xunit;

namespace RenvaRix.Tests;

public class UiViewModelTests
{
    [Fact]
    public void FoundationToInput_TakesPickedSizes_NonNumericThicknessKeepsDefault()
    {
        // The non-numeric thickness is ignored, and the 400 mm default depth is kept.
        var vm = new FoundationRebarViewModel(new { SpanXMm = 2000.0, SpanYMm = 1800.0, ThicknessMm = "abc" });
        vm.SelectedSubtype = "Strip / wall footing";
        vm.ConcreteClass = "C40/50";
        vm.SelectedStockLength = "9 m stock";
        vm.Grade = "R250";

        var input = vm.ToInput();

        // The picked spans map to PadLengthMm and PadWidthMm.
        Assert.Equal((2000.0, 1800.0, 400.0), (input.PadLengthMm, input.PadWidthMm, input.PadDepthMm));
        Assert.Equal(FoundationSubtype.Strip, input.Subtype);
        Assert.Equal((ConcreteClass.C40_50, SteelGrade.R250), (input.Concrete, input.Grade));
        Assert.Equal(StockLength.L9m, input.StockLength);
    }

    [Theory]
    [InlineData("Shear Wall", WallType.ShearWall, WallBoundaryCondition.WithBoundaryElements, 12)]
    [InlineData("Retaining Wall", WallType.RetainingWall, WallBoundaryCondition.None, 16)]
    [InlineData("Single Layer (Brick Reinforced)", WallType.SingleLayer, WallBoundaryCondition.None, 12)]
    public void WallToInput_MapsWallTypeAndItsBars_BadThicknessFallsBack(string label, WallType type, WallBoundaryCondition bc, int vertDia)
    {
        // The text thickness falls back to 250 mm and the zero height to 3000 mm; the 4200 mm
        // length is taken.
        var vm = new WallRebarViewModel(new { Mark = "W3", ThicknessMm = "thick", HeightMm = 0.0, LengthMm = 4200.0 })
        {
            WallType = label,
            BoundaryCondition = "With boundary elements",
            SelectedStockLength = "13 m stock",
        };

        var input = vm.ToInput();

        Assert.Equal(("W3", 250.0, 3000.0, 4200.0), (input.MemberMark, input.ThicknessMm, input.HeightMm, input.LengthMm));
        // Boundary elements are asked for in all three cases but kept only for the shear wall; the
        // other walls come out as None.
        Assert.Equal((type, bc, vertDia), (input.WallType, input.BoundaryCondition, input.VertBarDiaMm));
        Assert.Equal(StockLength.L13m, input.StockLength);
    }

    [Fact]
    public void ColumnToInput_TakesPickedSizes_NonNumericDepthKeepsDefault()
    {
        // The "n/a" depth keeps the 400 mm default, and the height maps to ClearHeightMm.
        var vm = new ColumnRebarViewModel(new { Mark = "C7", WidthMm = 450.0, DepthMm = "n/a", HeightMm = 2800.0, IsCircular = false })
        {
            CoverNominalMm = 45,
            TopCondition = "End / roof (SC-37 hook)",
            SelectedStockLength = "6 m stock",
        };

        var input = vm.ToInput();

        Assert.Equal(("C7", 450.0, 400.0, 2800.0), (input.MemberMark, input.WidthMm, input.DepthMm, input.ClearHeightMm));
        Assert.Equal(45, input.Cover.CoverNominal);
        Assert.Equal(ColumnTopCondition.EndCondition, input.TopCondition);
        Assert.Equal(StockLength.L6m, input.StockLength);
    }

    /// <summary>
    /// "C45 / 55" is not recognised and falls back to C30_37, and an empty grade falls back to
    /// Y450.
    /// </summary>
    [Theory]
    [InlineData("C40/50", "B500B", ConcreteClass.C40_50, SteelGrade.B500B)]
    [InlineData("C45 / 55", "", ConcreteClass.C30_37, SteelGrade.Y450)]
    public void ElementBase_ParsesConcreteAndGrade_UnknownFallsBackToC30Y450(string concrete, string grade, ConcreteClass cc, SteelGrade g)
    {
        // The parameterless constructor leaves the geometry at its defaults, so only the text
        // parsing is under test.
        var input = new ColumnRebarViewModel { ConcreteClass = concrete, Grade = grade }.ToInput();

        Assert.Equal((cc, g), (input.Concrete, input.Grade));
    }

    [Fact]
    public void BeamToInput_TakesDtoSizes_ZeroWidthKeepsDefault_UnknownSupportPinned()
    {
        // The 7200.4 mm span comes out as 7200, the zero width as the 300 mm default, and the
        // Cantilever right support as Pinned.
        var vm = new BeamRebarViewModel(new BeamGeometryDto
        {
            Mark = "B4", SpanMm = 7200.4, WidthMm = 0, DepthMm = 600,
            LeftSupportType = "Continuous", RightSupportType = "Cantilever",
        });

        var input = vm.ToInput();

        Assert.Equal(("B4", 7200.0, 300.0, 600.0), (input.MemberMark, input.SpanMm, input.WebWidthMm, input.TotalDepthMm));
        Assert.Equal((BeamSupportLeft.Continuous, BeamSupportRight.Pinned), (input.LeftSupport, input.RightSupport));
        // No stirrup type is picked, so the SC-60 closed link is expected by default.
        Assert.Equal(StirrupType.SC60_ClosedLink, input.StirrupType);
    }

    [Fact]
    public void SlabToInput_CapsOverlongSpan_EmptySpanKeepsDefault_MapsPanelZoneEdges()
    {
        var vm = new SlabRebarViewModel(new { Mark = "S2", ThicknessMm = 250.0, SpanXMm = 20000.0, SpanYMm = "" })
        {
            PanelType = "Internal span",
            TopZone = "Corner ¼+¾ (SC-55)",
            EdgeX = "Simply supported",
            EdgeY = "Free edge",
        };

        // The 20000 mm X span comes out as 5000 mm, and the empty Y span keeps 6000 mm.
        var input = vm.ToInput();

        Assert.Equal(("S2", 250.0, 5000.0, 6000.0), (input.MemberMark, input.ThicknessMm, input.SpanXMm, input.SpanYMm));
        Assert.Equal((SlabPanelType.InternalSpan, SlabTopZone.CornerQuarterThreeQuarter), (input.PanelType, input.TopZone));
        // EdgeX sets the left support and EdgeY the top one.
        Assert.Equal((SupportType.Pinned, SupportType.Free), (input.SupportLeft, input.SupportTop));
    }

    [Fact]
    public void BatchPropagation_MapsTheGradeIntoTheBatchSettings()
    {
        // Of the batch settings, only the grade is asserted.
        var vm = new BatchPropagationViewModel(new List<BatchElement> { new() { Mark = "C1" }, new() { Mark = "W1" } }) { Grade = "R250" };

        Assert.Equal(SteelGrade.R250, vm.ToBatchSettings().DefaultGrade);
    }

    [Fact]
    public void RebarSummary_TotalsBarsAndMass()
    {
        var output = new RebarOutput();
        output.Bars.Add(new RebarDefinition { Count = 4, Diameter = BarDiameter.D16, CuttingLength = 2000 });
        output.Bars.Add(new RebarDefinition { Count = 10, Diameter = BarDiameter.D10, CuttingLength = 1500 });

        var vm = new RebarSummaryViewModel(output);

        // 4 + 10 bars across both definitions.
        Assert.Equal(14, vm.TotalBars);
        Assert.Equal(21.87, vm.TotalMassKg, 2);   // 8 m of Y16 at 1.578 kg/m + 15 m of Y10 at 0.617 kg/m
    }

    [Fact]
    public void Settings_Apply_WritesDesignCodeAndDefaultsIntoActiveSettings()
    {
        // Holds the settings as they were; they are applied back in finally because ActiveSettings
        // is static and other tests read it.
        var before = new SettingsViewModel(null);
        try
        {
            var vm = new SettingsViewModel(null) { CoverWallMm = 45, DefaultConcrete = "C35/45" };
            // Entry 2 of the offered list is expected to be Eurocode 2.
            vm.SelectedDesignCode = vm.DesignCodes[2];
            vm.Apply();

            Assert.Equal((DesignCodeId.Eurocode2, 45.0, "C35/45"), (ActiveSettings.DesignCode, ActiveSettings.CoverWallMm, ActiveSettings.DefaultConcrete));
        }
        finally { before.Apply(); }
    }

    [Fact]
    public void Settings_OffersOnlyTheCodesTheProjectStoreKeeps()
    {
        var doc = new Autodesk.Revit.DB.Document();
        var offered = new SettingsViewModel(null).DesignCodes;

        foreach (var title in offered)
        {
            // Each offered title is saved to a blank document and loaded back, and it must resolve
            // to the same code title.
            ActiveSettingsStore.Save(doc, ActiveSettings.Parse(title));
            ActiveSettingsStore.Load(doc);
            Assert.Equal(title, CodeProviderFactory.Get(ActiveSettings.DesignCode).CodeTitle);
        }
        Assert.DoesNotContain(CodeProviderFactory.Get(DesignCodeId.Aci318).CodeTitle, offered);   // a stub the store refuses
    }

    [Fact]
    public void License_NotActivatedStatus_ShowsKeyEntryAndServerMessage()
    {
        var vm = new LicenseViewModel();

        // Apply turns the status into view text and panel visibility.
        vm.Apply(new LicenseStatus { State = LicenseState.NotActivated, Message = "No license key is stored for this machine." });

        Assert.Equal(("Not activated", "No license key is stored for this machine."), (vm.StatusTitle, vm.StatusDetail));
        // A not-activated status shows key entry and subscribe, and hides the licensed panel.
        Assert.True(vm.ShowKeyEntry && vm.ShowSubscribe && !vm.ShowLicensedPanel);
    }
}
