/*
 * The tests build small Revit models, with geometry given only as bounding boxes in millimetres
 * scaled by Ft, and check what HostMetricsHelper reports. The reports cover a column's rebar mass,
 * density and longitudinal steel ratio against the active design code; its storey lifts with the
 * slab over each; how many bar sets each lift holds; and which footing is below it, with that
 * footing's size and cover. Bars and Box are small builders the tests share.
 * ActiveSettings.DesignCode is global, so the density test sets it before computing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Selection;
using Xunit;
using static RenvaRix.Tests.StandInModel;

namespace RenvaRix.Tests;

// HostMetricsHelper against small stand-in models: density report, storey lifts, the foundation under a column.
public class HostMetricsTests
{
    /// <summary>
    /// Joins successive points into line segments, makes one Rebar from them in host, and lays it
    /// out as count bars spaced spacingFt apart.
    /// </summary>
    private static Rebar Bars(Document doc, Element host, RebarBarType type, XYZ normal, int count, double spacingFt, params XYZ[] pts)
    {
        var curves = pts.Zip(pts.Skip(1), (a, b) => (Curve)Line.CreateBound(a, b)).ToList();
        var rb = Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, null, null, host, normal, curves,
            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
        // The arguments are the number of bars, the spacing, bars on the normal side, and whether
        // the first and last bars are included.
        rb.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, spacingFt, true, true, true);
        return rb;
    }

    /// <summary>
    /// Makes a family instance of the given category whose only geometry is its bounding box.
    /// </summary>
    private static Element Box(Document doc, BuiltInCategory category, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var e = new FamilyInstance(doc, new FamilySymbol(doc, new Family(doc, "Box", category), "Box"), StructuralType.Footing);
        e.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0) * Ft, Max = new XYZ(x1, y1, z1) * Ft });
        return e;
    }

    [Fact]
    public void ComputeDensity_CountsBarsMassVolumeAndLongitudinalRatio_AndABareColumnHasNoReinforcement()
    {
        // The minimum and maximum steel percentages checked below come from this code.
        ActiveSettings.DesignCode = DesignCodeId.Sans51992;
        var (_, doc, col) = ColumnOnLevel(400, 3000);
        // The b and d parameters of 400 mm give the gross area of 400 × 400 = 160000 mm².
        col.Symbol.AddParameter(new Parameter("b", StorageType.Double, 400 * Ft));
        col.Symbol.AddParameter(new Parameter("d", StorageType.Double, 400 * Ft));
        // The volume is 0.4 × 0.4 × 3 = 0.48 m³, converted to cubic feet by dividing by 0.3048³.
        col.AddParameter(new Parameter("Volume", StorageType.Double, 0.48 / Math.Pow(0.3048, 3), BuiltInParameter.HOST_VOLUME_COMPUTED));
        var y16 = BarType(doc, "Y16", 16);
        foreach (double v in new[] { -160, 160 })                                   // 2 × 2 corner bars, full height
            Bars(doc, col, y16, XYZ.BasisX, 2, 320 * Ft, new XYZ(-160, v, 0) * Ft, new XYZ(-160, v, 3000) * Ft);
        Bars(doc, col, BarType(doc, "Y8", 8), XYZ.BasisZ, 10, 300 * Ft,           // 10 links, 4 × 320 mm round
            new XYZ(-160, -160, 100) * Ft, new XYZ(160, -160, 100) * Ft, new XYZ(160, 160, 100) * Ft, new XYZ(-160, 160, 100) * Ft, new XYZ(-160, -160, 100) * Ft);

        var r = HostMetricsHelper.ComputeDensity(doc, col);

        Assert.True(r.HasRebar);
        // Three bar groups (two vertical sets and the links) hold 2 + 2 + 10 = 14 bars.
        Assert.Equal(("Column", 3, 14), (r.ElementKind, r.BarGroups, r.TotalBars));
        Assert.Equal(23.99, r.TotalMassKg, 2);                                      // (4·3000·201.06 + 10·1280·50.27) mm³ × 7850 kg/m³
        Assert.Equal(0.48, r.ConcreteVolumeM3, 6);
        // 23.99 kg / 0.48 m³ = 49.98 kg/m³.
        Assert.Equal(49.98, r.DensityKgM3, 2);
        // Worked numbers: 4 × 201.06 = 804.2 mm², and 804.2 / 160000 = 0.503 %.
        Assert.Equal((804.2, 160000.0, 0.503), (Math.Round(r.LongitudinalAsMm2, 1), r.GrossAcMm2, Math.Round(r.ReinfPctProvided, 3)));
        Assert.Equal((0.2, 4.0), (r.MinAsPctRequired, r.MaxAsPctAllowed));
        // 0.503 % falls between the 0.2 % minimum and the 4.0 % maximum, so the status is OK.
        Assert.Equal("OK — within code limits", r.ComplianceStatus);
        Assert.Contains("9.5.2", r.AsPctClauseRef);

        var output = new RebarOutput();
        HostMetricsHelper.StampHostMetrics(output, col);
        Assert.Equal((ElementKind.Column, 0.48), (output.ElementKind, Math.Round(output.ConcreteVolumeM3, 6)));

        // A new model without bars gives a zero count and HasRebar false.
        var (_, bareDoc, bareColumn) = ColumnOnLevel();
        var bare = HostMetricsHelper.ComputeDensity(bareDoc, bareColumn);
        Assert.False(bare.HasRebar);
        Assert.Equal(("Column", 0), (bare.ElementKind, bare.TotalBars));
    }

    [Fact]
    public void ColumnAcrossThreeStoreys_GetsALiftPerStorey_WithTheSlabOnTop_AndBarsCountedPerLift()
    {
        var (_, doc, col) = ColumnOnLevel(400, 9000);                               // Level 1 at 0, Level 2 at 9000
        new Level(doc, "Mid A", 3000 * Ft);
        new Level(doc, "Mid B", 6000 * Ft);
        // A slab tops each storey, 200, 250 and 300 thick, and the lifts read these as
        // SlabAboveThicknessMm.
        foreach (var (top, t) in new[] { (3000.0, 200.0), (6000.0, 250.0), (9000.0, 300.0) })
            new Floor(doc, new FloorType(doc, "Slab")).SetBoundingBox(new BoundingBoxXYZ
                { Min = new XYZ(-3000, -3000, top - t) * Ft, Max = new XYZ(3000, 3000, top) * Ft });
        // This set runs from 3000 to 6600, past the 6000 level, yet the test expects it counted in
        // the middle lift alone.
        Bars(doc, col, BarType(doc, "Y16", 16), XYZ.BasisX, 2, 320 * Ft, new XYZ(-160, -160, 3000) * Ft, new XYZ(-160, -160, 6600) * Ft);

        var lifts = HostMetricsHelper.GetColumnLifts(doc, col);

        Assert.Equal(new[] { (0, 0.0, 3000.0, true, false, 200.0), (1, 3000.0, 6000.0, false, false, 250.0), (2, 6000.0, 9000.0, false, true, 300.0) },
            lifts.Select(l => (l.Index, Math.Round(l.ZBottomMm), Math.Round(l.ZTopMm), l.IsBottomLift, l.IsTopLift, Math.Round(l.SlabAboveThicknessMm))));
        // DisplayName numbers lifts from 1, while Index starts at 0.
        Assert.Equal("Lift 2: 3000–6000 mm", lifts[1].DisplayName);
        Assert.Equal(new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 0 }, HostMetricsHelper.CountRebarsPerLift(doc, col, lifts));
    }

    [Fact]
    public void FindFoundationBelow_PicksThePadUnderTheColumn_NotOneBeside()
    {
        var (_, doc, col) = ColumnOnLevel(400, 3000);
        // This box lies 1000 mm or more to the side of the 400 column at the origin, so it must
        // not be picked.
        Box(doc, BuiltInCategory.OST_StructuralFoundation, 1000, -750, -500, 2500, 750, 0);   // beside
        var pad = Box(doc, BuiltInCategory.OST_StructuralFoundation, -750, -600, -500, 750, 600, 0);
        // The bottom-cover parameter points to a 75 mm cover type, which is read back as CoverMm.
        pad.AddParameter(new Parameter("Rebar Cover - Bottom Face", StorageType.ElementId, RebarCoverType.Create(doc, "Cover 75", 75 * Ft).Id, BuiltInParameter.CLEAR_COVER_BOTTOM));

        Assert.Same(pad, HostMetricsHelper.FindFoundationBelow(doc, col));
        Assert.False(HostMetricsHelper.HasColumnAbove(doc, col));
        var dims = HostMetricsHelper.GetFoundationBelowDimensions(doc, col);
        // The sizes are the pad's box extents: 1500 × 1200 × 500.
        Assert.Equal((1500.0, 1200.0, 500.0, 75.0), (Math.Round(dims.LengthMm), Math.Round(dims.WidthMm), Math.Round(dims.DepthMm), Math.Round(dims.CoverMm)));
    }
}
