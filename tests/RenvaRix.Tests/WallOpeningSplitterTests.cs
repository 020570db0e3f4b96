using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using Xunit;
using static RenvaRix.Tests.StandInModel;

namespace RenvaRix.Tests;

public class WallOpeningSplitterTests
{
    private const double Cov = 40;   // the input's nominal cover; the placement lays its rows and columns from its fixed 35 mm

    // A plain 5000 x 3000 wall on a footing with no wall above, through the real engine.
    private static RebarOutput Design(Action<WallRebarInput> profile)
    {
        // The remaining defaults give the plain 5000 x 3000 wall.
        var input = new WallRebarInput { HasWallAbove = false, HasFoundationBelow = true, Cover = new CoverSpec { CoverNominal = Cov } };
        var output = new WallRebarEngine().Design(input);
        // The engine designs the plain wall first; the profile then only feeds the splitter
        // passes. These run in order: openings, stepped base, then sloped top.
        profile(input);
        WallOpeningSplitter.Apply(output, input);
        WallOpeningSplitter.SplitSteppedBase(output, input);
        WallOpeningSplitter.SplitSlopedTop(output, input);
        return output;
    }

    // The output placed on a 200 mm stand-in wall along x (u = x, v = z): each placed bar by mark as the end points (mm) of
    // its curves; a web clip as the point of its column and row (its lowest point plus half its 100 mm leg).
    private static ILookup<string, List<XYZ>> Place(RebarOutput output)
    {
        // Only the document is used; the column and command data are not.
        var (_, doc, _) = ColumnOnLevel();
        SansShapes(doc);
        // The footing sits under the wall, 200 mm past each end, with its top at z = 0.
        Footing(doc, new XYZ(-200, -400, -400), new XYZ(5200, 400, 0));
        var wall = new Wall(doc, new Autodesk.Revit.DB.WallType(doc, "Concrete 200", 200 * Ft))
            { Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(5000, 0, 0) * Ft)) };
        wall.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(0, -100, 0) * Ft, Max = new XYZ(5000, 100, 3000) * Ft });
        return StandInModel.Place(doc, wall, output).SelectMany(r => Enumerable.Range(0, r.NumberOfBarPositions).Select(i =>
        {
            string mark = r.get_Parameter(BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK).AsString();
            var pts = r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, i)
                .SelectMany(c => new[] { c.GetEndPoint(0) / Ft, c.GetEndPoint(1) / Ft }).ToList();
            var clip = new XYZ(pts[0].X, 0, pts.Min(p => p.Z) + 50);
            // A clip becomes a two-point segment of zero length, so the pairwise segment walk
            // below treats it as a point.
            return (mark, mark.StartsWith("WC") ? new List<XYZ> { clip, clip } : pts);
        })).ToLookup(b => b.mark, b => b.Item2);
    }

    private static IEnumerable<List<XYZ>> Of(ILookup<string, List<XYZ>> placed, params string[] prefixes) =>
        placed.Where(g => prefixes.Any(g.Key.StartsWith)).SelectMany(g => g);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Opening_SplitsCrossingBars_NonePassThrough(bool circular)
    {
        var op = circular
            ? new WallOpeningInput { IsCircular = true, CentreUMm = 2500, CentreVMm = 1500, RadiusMm = 500 }
            : new WallOpeningInput { U0Mm = 2000, U1Mm = 3000, V0Mm = 900, V1Mm = 2100 };
        var output = Design(i => i.Openings = new() { op });
        var placed = Place(output);

        bool Inside(double u, double v) => circular
            ? (u - 2500) * (u - 2500) + (v - 1500) * (v - 1500) < 500 * 500
            : u > 2000 && u < 3000 && v > 900 && v < 2100;
        // Each segment is sampled at 101 points from t = 0 to 1.
        foreach (var g in placed)
            foreach (var pts in g)
                for (int i = 0; i < pts.Count; i += 2)
                    for (double t = 0; t <= 1; t += 0.01)
                        Assert.False(Inside(pts[i].X + t * (pts[i + 1].X - pts[i].X), pts[i].Z + t * (pts[i + 1].Z - pts[i].Z)), $"{g.Key} passes through the opening");

        // These are vertical bars in the middle of the opening's width, which must be split into a
        // lower and an upper piece.
        var atOpening = Of(placed, "V1-", "V2-").Where(b => b[0].X > 2300 && b[0].X < 2700).ToList();
        Assert.Contains(atOpening, b => b.Max(p => p.Z) < 1000);   // piece under the opening
        Assert.Contains(atOpening, b => b.Min(p => p.Z) > 2000);   // piece over it
        Assert.Contains("V1-L1-o1", placed.Select(g => g.Key));
        Assert.Contains(Of(placed, "H1-L1-o"), b => b.Max(p => p.X) < 2000);
        // Every lacer row (35 + 200 k) is placed; of the 9 x 5 clips, the two at u = 2500 and v = 1235, 1835 are dropped.
        Assert.Equal(15, Of(placed, "H1").SelectMany(b => b).Select(p => Math.Round(p.Z)).Distinct().Count());
        // 9 x 5 = 45 clips, minus the 2 dropped, gives 43.
        Assert.Equal(43, Of(placed, "WC").Count());
    }

    [Fact]
    public void SteppedBase_WebBarsAndStartersStartAtTheirStep()
    {
        var output = Design(i => i.BaseProfile = new()
        {
            new WallBaseStep { UStartMm = 0, UEndMm = 2500, BaseVMm = 0 },
            new WallBaseStep { UStartMm = 2500, UEndMm = 5000, BaseVMm = 600 },
        });
        var placed = Place(output);

        // On the wall base the placement's 35 mm stands; over the raised step bars start cover above it.
        var verticals = Of(placed, "V1-", "V2-").ToList();
        // On the base the bars start at 35 mm. Over the step they start at 600 + 40 = 640 mm.
        Assert.All(verticals, b => Assert.Equal(b[0].X <= 2500 ? 35 : 600 + Cov, b.Min(p => p.Z), 3));
        Assert.Contains(verticals, b => b[0].X > 2500);
        var starters = output.Bars.Where(b => b.BarMark.StartsWith("V-START-F1")).ToList();
        // There is one starter per step, standing at that step's base level.
        Assert.Equal(new double?[] { 0, 600 }, starters.Select(b => b.WallVBottomMm).OrderBy(v => v));
        // Lacers and clips keep the same clearance over the step under them; every lacer row stays where the base leaves room.
        Assert.All(Of(placed, "H1", "H2", "WC"), b => Assert.True(b.Min(p => p.Z) >= (b.Max(p => p.X) <= 2500 + 1e-6 ? 35 : 600 + Cov) - 1e-6, $"{b[0]} under the step"));
        Assert.Equal(15, Of(placed, "H1").SelectMany(b => b).Select(p => Math.Round(p.Z)).Distinct().Count());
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
        var placed = Place(output);

        // The top-lift L-bars' leg (3000 - cover - 50 mm from the engine) stands on the placement's 35 mm; under the top they end cover below it.
        var verticals = Of(placed, "V1-", "V2-").ToList();
        Assert.Equal(2 * 26, verticals.Count);
        // The leg top is 35 + 3000 − 40 − 50 = 2945. Where the top is lower, the bar ends at the
        // top minus 40. For example, at u = 5000 on the slope it ends at 1960.
        Assert.All(verticals, b => Assert.Equal(Math.Min(35 + 3000 - Cov - 50, Top(b[0].X) - Cov), b.Max(p => p.Z), 3));
        // Lacers and clips stay cover under the top too; every lacer row, the top clip row and every clip set out are placed.
        var clips = Of(placed, "WC").ToList();
        Assert.All(Of(placed, "H1", "H2").Concat(clips), b => Assert.True(b.Max(p => p.Z) <= Math.Min(Top(b.Min(p => p.X)), Top(b.Max(p => p.X))) - Cov + 1e-6, $"{b[0]} above the top"));
        Assert.Equal(15, Of(placed, "H1").SelectMany(b => b).Select(p => Math.Round(p.Z)).Distinct().Count());
        Assert.Equal(2435, clips.Max(b => b[0].Z), 3);
        // Every clip the engine counts is placed; none is lost to the top.
        Assert.Equal(output.Bars.Where(b => b.BarMark.StartsWith("WC")).Sum(b => b.Count), clips.Count);
        Assert.Contains(output.Warnings, w => w.StartsWith("Top-follow"));
    }

    [Fact]
    public void NoOpening_SingleStep_FlatTop_OutputUnchanged()
    {
        // A single full-length step at 0 and a flat top at 3000 match the plain wall, so the
        // splitter must change neither the bars nor the warnings.
        var plain = new WallRebarEngine().Design(new WallRebarInput { HasWallAbove = false, HasFoundationBelow = true, Cover = new CoverSpec { CoverNominal = Cov } });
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
