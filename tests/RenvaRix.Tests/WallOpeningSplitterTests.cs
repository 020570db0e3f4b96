using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using Xunit;

namespace RenvaRix.Tests;

public class WallOpeningSplitterTests
{
    private const double Cov = 35;   // WallRebarInput default nominal cover

    // A plain 5000 x 3000 wall on a footing with no wall above, through the real engine.
    private static RebarOutput Design(Action<WallRebarInput> profile)
    {
        var input = new WallRebarInput { HasWallAbove = false, HasFoundationBelow = true };
        var output = new WallRebarEngine().Design(input);
        profile(input);
        WallOpeningSplitter.Apply(output, input);
        WallOpeningSplitter.SplitSteppedBase(output, input);
        WallOpeningSplitter.SplitSlopedTop(output, input);
        return output;
    }

    // Each bar of a set as the wall placement lays it out: (u0, v0, u1, v1), defaults as the add-in's.
    private static IEnumerable<(double U0, double V0, double U1, double V1)> Lines(RebarDefinition b)
    {
        double zb = b.LiftZBottomMm ?? 0, zt = b.LiftZTopMm ?? 3000;
        if (b.Zone.StartsWith("Web Clips"))
        {
            // A clip (a point) at each column of the web and row of the lift inside the set's box.
            int cols = (int)Math.Ceiling((5000 - 2 * Cov) / b.Spacing);
            for (int c = 0; c < cols; c++)
                for (double u = Cov + c * (5000 - 2 * Cov) / (cols - 1), v = zb + Cov; v <= zt - Cov; v += b.Spacing)
                    if (u >= (b.WallUStartMm ?? 0) - 1e-6 && u <= (b.WallUEndMm ?? 5000) + 1e-6
                        && v >= (b.WallVBottomMm ?? 0) - 1e-6 && v <= (b.WallVTopMm ?? zt) + 1e-6)
                        yield return (u, v, u, v);
            yield break;
        }
        if (b.Zone.Contains("Lacer"))
        {
            double top = b.WallVTopMm ?? zt - Cov;
            for (double v = b.WallVBottomMm ?? zb + Cov; v <= top + 1e-6; v += b.Spacing)
                yield return (b.WallUStartMm ?? Cov, v, b.WallUEndMm ?? 5000 - Cov, v);
            yield break;
        }
        double u0 = b.WallUStartMm ?? Cov, u1 = b.WallUEndMm ?? 5000 - u0;
        double lo = b.WallVBottomMm ?? zb + Cov, hi = b.WallVTopMm ?? lo + b.A;
        for (int i = 0; i < b.Count; i++)
        {
            double u = b.Count > 1 ? u0 + i * (u1 - u0) / (b.Count - 1) : u0;
            yield return (u, lo, u, hi);
        }
    }

    private static IEnumerable<(double U0, double V0, double U1, double V1)> Verticals(RebarOutput o) =>
        o.Bars.Where(b => b.Zone.StartsWith("Web-Vertical")).SelectMany(Lines);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Opening_SplitsCrossingBars_NonePassThrough(bool circular)
    {
        var op = circular
            ? new WallOpeningInput { IsCircular = true, CentreUMm = 2500, CentreVMm = 1500, RadiusMm = 500 }
            : new WallOpeningInput { U0Mm = 2000, U1Mm = 3000, V0Mm = 900, V1Mm = 2100 };
        var output = Design(i => i.Openings = new() { op });

        bool Inside(double u, double v) => circular
            ? (u - 2500) * (u - 2500) + (v - 1500) * (v - 1500) < 500 * 500
            : u > 2000 && u < 3000 && v > 900 && v < 2100;
        foreach (var b in output.Bars.Where(b => b.Zone.StartsWith("Web-") || b.Zone.StartsWith("Web Clips")))
            foreach (var (u0, v0, u1, v1) in Lines(b))
                for (double t = 0; t <= 1; t += 0.01)
                    Assert.False(Inside(u0 + t * (u1 - u0), v0 + t * (v1 - v0)), $"{b.BarMark} passes through the opening");

        var atOpening = Verticals(output).Where(l => l.U0 > 2300 && l.U0 < 2700).ToList();
        Assert.Contains(atOpening, l => l.V1 < 1000);   // piece under the opening
        Assert.Contains(atOpening, l => l.V0 > 2000);   // piece over it
        Assert.Contains(output.Bars, b => b.BarMark == "V1-L1-o1");
        Assert.Contains(output.Bars, b => b.BarMark.StartsWith("H1-L1-o") && b.WallUEndMm < 2000);
        // Of the 9 x 5 clips, the two at u = 2500 and v = 1235, 1835 are dropped.
        Assert.Equal(43, output.Bars.Where(b => b.Zone.StartsWith("Web Clips")).Sum(b => b.Count));
    }

    [Fact]
    public void SteppedBase_WebBarsAndStartersStartAtTheirStep()
    {
        var output = Design(i => i.BaseProfile = new()
        {
            new WallBaseStep { UStartMm = 0, UEndMm = 2500, BaseVMm = 0 },
            new WallBaseStep { UStartMm = 2500, UEndMm = 5000, BaseVMm = 600 },
        });

        Assert.All(Verticals(output), l => Assert.Equal(l.U0 <= 2500 ? Cov : 600 + Cov, l.V0, 3));
        Assert.Contains(Verticals(output), l => l.U0 > 2500);
        var starters = output.Bars.Where(b => b.BarMark.StartsWith("V-START-F1")).ToList();
        Assert.Equal(new double?[] { 0, 600 }, starters.Select(b => b.WallVBottomMm).OrderBy(v => v));
        // Lacers and clips keep cover above the step under them; every lacer row stays where the base leaves room.
        var web = output.Bars.Where(b => b.Zone.StartsWith("Web-Lacer") || b.Zone.StartsWith("Web Clips")).SelectMany(Lines).ToList();
        Assert.All(web, l => Assert.True(l.V0 >= (Math.Max(l.U0, l.U1) <= 2500 ? 0 : 600) + Cov - 1e-6, $"{l} under the step"));
        Assert.Equal(15, web.Where(l => l.U1 > l.U0).Select(l => l.V0).Distinct().Count());
        Assert.Contains(output.Warnings, w => w.StartsWith("Stepped wall base"));
    }

    [Theory]
    [InlineData(WallTopKind.Sloped)]
    [InlineData(WallTopKind.Arc)]
    public void SlopedTop_WebBarsEndUnderTheTop(WallTopKind kind)
    {
        // Sloped: 3000 at u = 0 down to 2000 at u = 5000. Arc: bulging top, 2000 at both ends, 3000 mid-wall.
        double Top(double u) => kind == WallTopKind.Sloped
            ? 3000 - u / 5
            : -625 + Math.Sqrt(3625.0 * 3625 - (u - 2500) * (u - 2500));
        var output = Design(i => i.TopProfile = new()
        {
            new WallTopSegment
            {
                Kind = kind, U0Mm = 0, V0Mm = kind == WallTopKind.Sloped ? 3000 : 2000, U1Mm = 5000, V1Mm = 2000,
                CentreUMm = 2500, CentreVMm = -625, RadiusMm = 3625,
            },
        });

        // The engine ends the top-lift L-bars 50 mm under the lift top; under the top they end cover below it.
        var verticals = Verticals(output).ToList();
        Assert.Equal(2 * 26, verticals.Count);
        Assert.All(verticals, l => Assert.Equal(Math.Min(2950, Top(l.U0) - Cov), l.V1, 3));
        // Lacers and clips stay cover under the top too; every lacer row and the top clip row are kept where it leaves room.
        var lacers = output.Bars.Where(b => b.Zone.StartsWith("Web-Lacer")).SelectMany(Lines).ToList();
        var clipSets = output.Bars.Where(b => b.Zone.StartsWith("Web Clips")).ToList();
        var clips = clipSets.SelectMany(Lines).ToList();
        Assert.All(lacers.Concat(clips), l => Assert.True(l.V0 <= Math.Min(Top(l.U0), Top(l.U1)) - Cov + 1e-6, $"{l} above the top"));
        Assert.Equal(15, lacers.Select(l => l.V0).Distinct().Count());
        Assert.Equal(2435, clips.Max(l => l.V0));
        Assert.Equal(clips.Count, clipSets.Sum(b => b.Count));
        Assert.Contains(output.Warnings, w => w.StartsWith("Top-follow"));
    }

    [Fact]
    public void NoOpening_SingleStep_FlatTop_OutputUnchanged()
    {
        var plain = new WallRebarEngine().Design(new WallRebarInput { HasWallAbove = false, HasFoundationBelow = true });
        var output = Design(i =>
        {
            i.BaseProfile = new() { new WallBaseStep { UStartMm = 0, UEndMm = 5000, BaseVMm = 0 } };
            i.TopProfile = new() { new WallTopSegment { Kind = WallTopKind.Flat, U0Mm = 0, U1Mm = 5000, V0Mm = 3000, V1Mm = 3000 } };
        });

        Assert.Equal(plain.Bars.Select(b => (b.BarMark, b.Count, b.CuttingLength, b.WallUStartMm, b.WallVTopMm)),
                     output.Bars.Select(b => (b.BarMark, b.Count, b.CuttingLength, b.WallUStartMm, b.WallVTopMm)));
        Assert.Equal(plain.Warnings, output.Warnings);
    }
}
