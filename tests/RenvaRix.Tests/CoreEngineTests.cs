/*
 * Tests the Core design engines on plain inputs, with no document. Each engine gets a default or
 * NominalMode input, and the bars it returns are checked by zone, mark, shape code, count,
 * diameter and cutting length. The batch engine's handling of an unknown element type is checked
 * as well.
 */
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using Xunit;

namespace RenvaRix.Tests;

public class CoreEngineTests
{
    [Fact]
    public void Column_Rectangular_GivesFourCrankedMainsAndClosedLinks()
    {
        // NominalMode is set and every other input is left at its default.
        var o = new ColumnRebarEngine().Design(new ColumnRebarInput { NominalMode = true });

        var main = o.Bars.Single(b => b.Zone.StartsWith("Main-Longitudinal"));
        Assert.Equal(4, main.Count);
        Assert.Equal("41", main.ShapeCode);
        var links = o.Bars.Single(b => b.Zone == "Links-Outer");
        Assert.Equal("60", links.ShapeCode);
        // Count times spacing must cover at least 3000 mm, so the links reach the full height.
        Assert.True(links.Spacing > 0 && links.Count * links.Spacing >= 3000);
        Assert.True(main.CuttingLength > 3000);     // clear height plus crank and lap
    }

    [Fact]
    public void Column_Circular_UsesCircularLinks()
    {
        var o = new ColumnRebarEngine().Design(new ColumnRebarInput { NominalMode = true, SectionType = ColumnSectionType.Circular });

        // A NominalMode circular column gets six vertical bars.
        Assert.Equal(6, o.Bars.Single(b => b.Zone == "Vertical-Longitudinal").Count);
        var links = o.Bars.Single(b => b.Zone == "Links-Circular");
        Assert.Equal("67", links.ShapeCode);
        // The cutting length exceeds π(A − d), the circle part of the circular-link rule on its
        // own.
        Assert.True(links.CuttingLength > Math.PI * (links.A - (int)links.Diameter));
    }

    [Fact]
    public void Wall_TwoFacesOfVerticalsAndLacersPlusClips()
    {
        var o = new WallRebarEngine().Design(new WallRebarInput { NominalMode = true });

        var verticals = o.Bars.Where(b => b.Zone.StartsWith("Web-Vertical")).ToList();
        Assert.Equal(2, verticals.Count);
        Assert.All(verticals, v => Assert.Equal(BarDiameter.D12, v.Diameter));
        // One face has 5000 / 200 + 1 = 26 verticals: 25 spaces of 200 plus one more bar.
        Assert.Equal(5000 / 200 + 1, verticals[0].Count);
        Assert.Equal(2, o.Bars.Count(b => b.Zone.StartsWith("Web-Lacer")));
        // The clips appear as a set with shape code 85.
        Assert.Contains(o.Bars, b => b.ShapeCode == "85");
    }

    [Fact]
    public void Beam_BottomBarsOverSpanAndClosedStirrups()
    {
        var o = new BeamRebarEngine().Design(new BeamRebarInput());

        var bottom = o.Bars.Single(b => b.Zone == "Bottom-Full");
        Assert.True(bottom.Count >= 2);
        Assert.True(bottom.CuttingLength > 6000);
        var stirrups = o.Bars.Single(b => b.ShapeCode == "60");
        // Stirrup count times spacing covers at least 6000 mm.
        Assert.True(stirrups.Count * stirrups.Spacing >= 6000);
        Assert.NotEmpty(o.CalcAudit);
    }

    [Fact]
    public void Beam_SplicedBottomBars_LapAndStillReachBothSupports()
    {
        // Shape code 37S splits the bottom bars into the two marks B1a and B1b.
        var o = new BeamRebarEngine().Design(new BeamRebarInput { BottomBarShapeCode = "37S" });
        var full = new BeamRebarEngine().Design(new BeamRebarInput()).Bars.Single(b => b.BarMark == "B1");
        var (shortBar, longBar) = (o.Bars.Single(b => b.BarMark == "B1a"), o.Bars.Single(b => b.BarMark == "B1b"));
        // The lap is rounded up to a 25 mm step, so a rule value of 720.4 gives ⌈28.8⌉ × 25 = 725.
        double lap = Math.Ceiling(AnchorageRules.LapLength(ConcreteClass.C30_37, shortBar.Grade, (int)shortBar.Diameter) / 25) * 25;

        // The two pieces, less their overlap, still cover the full bar's A.
        Assert.True(shortBar.A + longBar.A - lap >= full.A);   // support to support, as the unspliced bar
    }

    [Fact]
    public void Slab_BottomMainBarsTopBarsAndDistribution()
    {
        var o = new SlabRebarEngine().Design(new SlabRebarInput { NominalMode = true });

        Assert.Contains(o.Bars, b => b.Zone.StartsWith("Bottom") && b.Diameter == BarDiameter.D12);
        Assert.Contains(o.Bars, b => b.Zone.Contains("Top"));
        var dist = o.Bars.Single(b => b.Zone.StartsWith("Distribution"));
        Assert.Equal(BarDiameter.D10, dist.Diameter);
    }

    [Fact]
    public void PunchingShear_StirrupCagesAndCarrierBars()
    {
        var o = new PunchingShearEngine().Design(new PunchingShearInput { VEdKN = 600 });

        Assert.Contains(o.Bars, b => b.BarMark == "PS-ST" && b.ShapeCode == "60");
        var carrier = o.Bars.Single(b => b.BarMark == "PS-CB-T");
        Assert.Equal(0, carrier.CuttingLength % 50);    // cage length rounded to 50 mm
        Assert.True(o.VRdC_kN > 0);
    }

    [Fact]
    public void BatchProcess_DesignsEachElementAndKeepsGoingPastFailures()
    {
        var elements = new List<BatchElement>
        {
            new() { Mark = "C1", ElementType = "Column", Width = 400, Depth = 400, Height = 3000 },
            new() { Mark = "B1", ElementType = "Beam", Width = 300, Depth = 600, Span = 5000 },
            new() { Mark = "X1", ElementType = "Unknown" },
        };
        var progress = new List<string>();

        // The callback's third argument is the mark, and it is called for the failing X1 too.
        var results = new BatchPropagationEngine().Process(elements, new BatchSettings(), (i, n, m) => progress.Add(m));

        Assert.Equal(new[] { "C1", "B1", "X1" }, progress);
        Assert.True(results[0].Success && results[0].Output.Bars.Count > 0);
        Assert.True(results[1].Success && results[1].Output.Bars.Any(b => b.Zone.StartsWith("Bottom")));
        // X1 fails with an error while C1 and B1 still succeed.
        Assert.False(results[2].Success);
        Assert.NotNull(results[2].Error);
    }
}
