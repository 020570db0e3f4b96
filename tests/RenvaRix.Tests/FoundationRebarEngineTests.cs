/*
 * The tests call FoundationRebarEngine.Design directly with a FoundationRebarInput for a pad, a
 * raft, a strip, a three-pile cap and a stepped strip. They then check each zone's
 * RebarDefinition: shape code, diameter, count, leg lengths, spacing and the placement notes. Bar
 * finds one definition by zone, so a zone that is missing or appears twice fails the test. The
 * stepped-strip test also runs FoundationStepSplitter on the output, which changes its bar list in
 * place.
 */
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using Xunit;

namespace RenvaRix.Tests;

public class FoundationRebarEngineTests
{
    /// <summary>
    /// Assert.Single both checks that exactly one bar is in the zone and returns that bar.
    /// </summary>
    private static RebarDefinition Bar(RebarOutput o, string zone) => Assert.Single(o.Bars, b => b.Zone == zone);

    [Theory]
    [InlineData(FoundationSubtype.Pad, "Pad", 10)]
    [InlineData(FoundationSubtype.Raft, "Foundation", 0)]
    public void PadAndRaftGetMatsBothWaysAndOnlyThePadGetsColumnStarters(FoundationSubtype subtype, string prefix, int starters)
    {
        var o = new FoundationRebarEngine().Design(new FoundationRebarInput
        {
            Subtype = subtype, PadLengthMm = 2000, PadWidthMm = 1500, PadDepthMm = 500,
            Cover = new CoverSpec { CoverNominal = 50, CoverBottom = 75 },
            MiddleBarCountLong = 4, MiddleBarCountShort = 2,   // with the 4 corner starters: the column's 10 main bars, as the command totals them
        });

        var b1 = Bar(o, $"{prefix}-Bottom-Mat-B1");
        var b2 = Bar(o, $"{prefix}-Bottom-Mat-B2");
        // Worked numbers: B = 2000 - 2·50 = 1900; A = 500 - 75 bottom - 50 top = 375; across 1500
        // - 100 = 1400 at 200 there are 7 gaps, so 8 bars.
        Assert.Equal(("38", BarDiameter.D16, 8, 1900.0, 375.0), (b1.ShapeCode, b1.Diameter, b1.Count, b1.B, b1.A));
        // The 1900 run split into 10 gaps gives 190 ≤ 200, so 11 bars; the bar length is 1500 -
        // 2·50 = 1400.
        Assert.Equal((11, 190.0, 1400.0, 16.0, 359.0), (b2.Count, b2.Spacing, b2.B, b2.LinkDiaMm, b2.A));   // cover to cover at <= 200; on B1: ends turned 16 shorter
        // B1 spans the 2000 side and B2 the 1500 side, so B1 must cut longer.
        Assert.True(b1.CuttingLength > b2.CuttingLength);
        Assert.Contains("covBot=75 inset=15", b1.Note);   // the placer's 35 mm pulled in to the 50 mm cover
        // This sums the counts of shape-37 starters, which can be split over several definitions;
        // the raft case expects none.
        Assert.Equal(starters, o.Bars.Where(b => b.Zone == "Starter-Bars-FromFoundation" && b.ShapeCode == "37").Sum(b => b.Count));
        Assert.Contains(o.CalcAudit, c => c.Symbol == "As,min");
        Assert.NotEmpty(o.CodeReferences);
    }

    [Theory]
    [InlineData(false, "Strip-Bottom-Transverse", "38")]
    [InlineData(true, "Strip-Stirrup", "60")]
    public void StripGetsTransverseBarsLacersAndWallStartersOnBothFaces(bool stirrup, string transverseZone, string shape)
    {
        // No cover is set here, so the values checked below come from the input's default cover.
        var o = new FoundationRebarEngine().Design(new FoundationRebarInput
        {
            Subtype = FoundationSubtype.Strip, PadLengthMm = 800, PadWidthMm = 6000, PadDepthMm = 400, WallThicknessMm = 230,
            HasTopReinforcement = true, StripUseStirrup = stirrup,
            StripWallLayers = 2, StarterDiaFace1Mm = 12, StarterSpcFace1Mm = 200, StarterDiaFace2Mm = 12, StarterSpcFace2Mm = 200,
        });

        var t = Bar(o, transverseZone);
        var lon = Bar(o, "Strip-Bottom-Longitudinal");
        // B = 800 - 2·50 = 700 across the strip's width.
        Assert.Equal((shape, BarDiameter.D16, 30, 700.0), (t.ShapeCode, t.Diameter, t.Count, t.B));
        Assert.Equal(("20", 5, 5900.0, 16.0), (lon.ShapeCode, lon.Count, lon.A, lon.LinkDiaMm));   // 684 wide: 5 lacers, 171 apart
        Assert.True(lon.CuttingLength > t.CuttingLength);
        // With stirrups, the top transverse zone is absent; without them, HasTopReinforcement must
        // produce it.
        Assert.Equal(stirrup, !o.Bars.Any(b => b.Zone == "Strip-Top-Transverse"));
        Assert.Contains("wallFace=-59", Bar(o, "Strip-Wall-Starters-F2").Note);
        // With StripWallLayers = 2 the strip gets two wall lacers.
        Assert.Equal(2, Bar(o, "Strip-Wall-Lacers").Count);
    }

    [Fact]
    public void ThreePileCapClipsRangeBarsToTheInsetOutlineAndBandsBarsOverThePiles()
    {
        var o = new FoundationRebarEngine().Design(new FoundationRebarInput
        {
            Subtype = FoundationSubtype.PileCap, PileCount = 3, HasB3Diagonal = true, GenerateStarters = false,
            PadLengthMm = 2600, PadWidthMm = 2400, PadDepthMm = 900,
            CapOutlineXYmm = new double[] { 0, 0, 2600, 0, 2600, 600, 1600, 2400, 1000, 2400, 0, 600 },
            PileCentroidsXYmm = new double[] { 1300, 1800, 600, 600, 2000, 600 },
        });

        var b1 = Bar(o, "Foundation-Bottom-D1-Vary");
        Assert.Equal(("38", 12, 2500.0), (b1.ShapeCode, b1.Count, b1.B));
        // The polygon is the outline inset by 50 on every side, and the bars range along 50–2350
        // and across 50–2550; B = 2600 - 2·50 = 2500.
        Assert.Contains("range5=horiz along=50,2350 cross=50,2550 poly=50,50;2550,50;2550,587;1571,2350;1029,2350;50,587", b1.Note);
        var hoop = Bar(o, "PileCap-Perimeter-3Pile-Hoop");
        Assert.Equal(("49", 5), (hoop.ShapeCode, hoop.Count));
        Assert.Contains("perim=50,50;2550,50", hoop.Note);
        var b3 = o.Bars.Where(b => b.Zone.StartsWith("Foundation-Bottom-Mat-Diagonal")).ToList();
        Assert.Equal(3, b3.Count);
        // Each of the three diagonal bands carries 3 Ø25 bars, with legs 32 shorter than B1's
        // because the band lies over the Ø32 link.
        Assert.All(b3, b => Assert.Equal((BarDiameter.D25, 3, 32.0, b1.A - 32), (b.Diameter, b.Count, b.LinkDiaMm, b.A)));
        // The band at index 1 runs along x for 1400 from (375, 600).
        Assert.Contains("dir=1400,0 anchor=375,600", b3[1].Note);
        // HostDepthMm carries the cap's 900 mm depth through to the output.
        Assert.Equal(900.0, o.HostDepthMm);
        Assert.Contains(o.Warnings, w => w.StartsWith("B1: As,prov"));   // Ø16 @ 200 is under As,min for a 900 cap
    }

    [Fact]
    public void SteppedStripOutputIsSplitPerSoffitLevel()
    {
        var input = new FoundationRebarInput
        {
            Subtype = FoundationSubtype.Strip, PadLengthMm = 6000, PadWidthMm = 800, PadDepthMm = 700,   // overall: runs 400 deep
            StarterDiaFace1Mm = 12, StarterSpcFace1Mm = 200,
        };
        // The two profile steps split the 6000 run at u = 3000, with the second half's soffit 300
        // higher.
        input.StripBaseProfile.Add(new WallBaseStep { UStartMm = 0, UEndMm = 3000, BaseVMm = 0 });
        input.StripBaseProfile.Add(new WallBaseStep { UStartMm = 3000, UEndMm = 6000, BaseVMm = 300 });
        var o = new FoundationRebarEngine().Design(input);

        // The split happens in place on o's bar list, adding the "-s" copies for the raised run.
        FoundationStepSplitter.SplitSteppedStrip(o, input);

        var b1 = o.Bars.Where(b => b.Zone == "Strip-Bottom-Transverse").ToList();
        Assert.Equal(new[] { "B1", "B1-s" }, b1.Select(b => b.BarMark));
        // The first run goes from 50 to 3000 - 50 = 2950, and its bars get 300 legs.
        Assert.Equal((50.0, 2950.0, 15, 300.0), (b1[0].WallUStartMm, b1[0].WallUEndMm, b1[0].Count, b1[0].A));   // end cover; legs of a 400 run
        // Each longitudinal run is 3000 - 2·50 = 2900 long.
        Assert.All(o.Bars.Where(b => b.Zone == "Strip-Bottom-Longitudinal"), b => Assert.Equal(2900.0, b.A));
        // The raised run's wall starters start from the 300 soffit.
        Assert.Equal(300.0, Assert.Single(o.Bars, b => b.BarMark == "W1S-s").WallVBottomMm);
    }
}
