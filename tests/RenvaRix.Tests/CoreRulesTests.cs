/*
 * Exercises the rebar core with xUnit: design-code providers, the anchorage, lap and bend-radius
 * rules, splicing of bars longer than stock, grouping of lifts, collapsing repeated member outputs
 * into schedule rows with mass totals, shape-code cutting lengths and saved settings. Each test
 * builds its own inputs and calls static entry points directly. ActiveSettings is static, so the
 * values the last test assigns stay set for any later code that reads them.
 */
using RenvaRix.Core;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Core.Schedules;
using RenvaRix.Core.ShapeCodes;
using Xunit;

namespace RenvaRix.Tests;

public class CoreRulesTests
{
    [Theory]
    [InlineData(DesignCodeId.Sans51992, "SANS 51992-1 Cl. 8.4.4")]
    [InlineData(DesignCodeId.Sans10100, "SANS 10100-1 Cl. 4.11.6.2")]
    [InlineData(DesignCodeId.Eurocode2, "EN 1992-1-1 Cl. 8.4.4")]
    public void CodeProvider_PerDesignCode_AnswersWithItsOwnClause(DesignCodeId id, string clause)
    {
        // The same inputs (C30/37, Y450, 16 mm) go to every provider, so only the design code
        // varies and the clause prefix shows which provider answered.
        var r = CodeProviderFactory.Get(id).DesignAnchorageLength(ConcreteClass.C30_37, SteelGrade.Y450, 16);

        Assert.StartsWith(clause, r.Clause);
        // A floor of ten bar diameters (160 mm) rather than an exact figure, so one check holds
        // for all three codes.
        Assert.True(r.ValueMm >= 10 * 16);
    }

    [Fact]
    public void Sans10100_PlainMildSteelAnchorage_IsTheTableValueNotDouble()
    {
        // Plain R250 bar of 12 mm in C20/25; the expected 480 mm is 40 × 12, and a doubled result
        // of 960 would fail.
        var r = CodeProviderFactory.Get(DesignCodeId.Sans10100).DesignAnchorageLength(ConcreteClass.C20_25, SteelGrade.R250, 12);

        Assert.Equal(40 * 12, r.ValueMm);   // 0.87·250 / (4·0.28·√25) ≈ 39φ
    }

    [Fact]
    public void Sans51992_AnchorageAudit_PrintsMaterialStrengthsInMPa()
    {
        var r = CodeProviderFactory.Get(DesignCodeId.Sans51992).DesignAnchorageLength(ConcreteClass.C30_37, SteelGrade.Y450, 16);

        // The audit inputs must carry the characteristic strengths in this exact form: C30/37
        // gives 30 and Y450 gives 450.
        Assert.Contains("fck=30MPa", r.Inputs);
        Assert.Contains("fyk=450MPa", r.Inputs);
    }

    [Fact]
    public void Anchorage_AndLap_FollowTheLappedShareAndMinima()
    {
        // lap50 passes no lapped share, while lap25 passes 25 explicitly; the test expects the
        // default call to be 1.4 times the 25 case.
        double lbd = AnchorageRules.DesignAnchorageLength(ConcreteClass.C30_37, SteelGrade.Y450, 16);
        double lap50 = AnchorageRules.LapLength(ConcreteClass.C30_37, SteelGrade.Y450, 16);
        double lap25 = AnchorageRules.LapLength(ConcreteClass.C30_37, SteelGrade.Y450, 16, 25);

        // Precision 0 rounds to whole millimetres, so any result from 513.5 up to but not
        // including 514.5 passes.
        Assert.Equal(514, lbd, 0);
        Assert.Equal(1.4 * lap25, lap50, 3);
        Assert.Equal(200, AnchorageRules.LapLength(ConcreteClass.C30_37, SteelGrade.Y450, 6, 25));   // 200 mm floor
    }

    [Fact]
    public void BendRadius_MildSteelBendsTighterThanHighYield()
    {
        // For R250 the bend diameter is 4 × 12 = 48 mm, which gives the 24 mm radius; Y450's 36 mm
        // radius implies a 72 mm diameter.
        Assert.Equal(24, BendRadiusRules.MinInternalRadiusMm(12, SteelGrade.R250));
        Assert.Equal(36, BendRadiusRules.MinInternalRadiusMm(12, SteelGrade.Y450));
        Assert.Equal(4, BendRadiusRules.BendDiameterMultiplier(12, SteelGrade.R250));
    }

    [Fact]
    public void Splicing_BarBeyondStockIsCutIntoLappedPieces_LinkOnlyWarns()
    {
        // Against 6 m stock, B1 at 15 m and B3 at 11.2 m must be split, B2 at 4 m fits as it is,
        // and link L1 at 7 m should only draw a warning.
        var output = new RebarOutput();
        output.Bars.Add(new RebarDefinition { BarMark = "B1", Zone = "Bottom-Full", ShapeCode = "20", Diameter = BarDiameter.D16, Count = 2, CuttingLength = 15000, A = 15000 });
        output.Bars.Add(new RebarDefinition { BarMark = "B2", Zone = "Bottom-Full", ShapeCode = "20", Diameter = BarDiameter.D16, Count = 2, CuttingLength = 4000, A = 4000 });
        output.Bars.Add(new RebarDefinition { BarMark = "B3", Zone = "Bottom-Full", ShapeCode = "20", Diameter = BarDiameter.D16, Count = 2, CuttingLength = 11200, A = 11200 });
        output.Bars.Add(new RebarDefinition { BarMark = "L1", Zone = "Links-Outer", ShapeCode = "60", Diameter = BarDiameter.D8, Count = 10, CuttingLength = 7000 });

        // Apply changes output in place; the pieces of a split bar keep marks that start with the
        // original mark, hence the StartsWith filters below.
        SplicingEngine.Apply(output, StockLength.L6m, ConcreteClass.C30_37, SteelGrade.Y450);

        var spliced = output.Bars.Where(b => b.BarMark.StartsWith("B1")).ToList();
        Assert.All(spliced, b => Assert.True(b.PieceCuttingLength <= 6000));
        // Pieces of at most 6 m that cover 15 m plus laps need at least three pieces per bar.
        Assert.True(spliced.Sum(b => b.PiecesPerBar) >= 3);
        Assert.Equal(1, output.Bars.Single(b => b.BarMark == "B2").PiecesPerBar);
        var last = output.Bars.Last(b => b.BarMark.StartsWith("B3"));
        Assert.Equal(11200, last.StartOffsetMm + last.CuttingLength);   // the last piece still reaches the bar's end
        Assert.Contains(output.Warnings, w => w.StartsWith("Bar L1"));
    }

    [Fact]
    public void LiftMergePlan_GroupsLiftsJoinedByRunThroughBoundaries()
    {
        // With boundary 1 marked as run-through, lifts 1 and 2 form one run and lifts 0 and 3
        // stand alone; null means no joins, and zero lifts gives no groups.
        Assert.Equal(new[] { (0, 0), (1, 2), (3, 3) }, LiftMergePlan.GroupRuns(4, new HashSet<int> { 1 }));
        Assert.Equal(new[] { (0, 0), (1, 1) }, LiftMergePlan.GroupRuns(2, null));
        Assert.Empty(LiftMergePlan.GroupRuns(0, null));
    }

    [Fact]
    public void Schedule_CollapsesRepeatedMemberBars_AndSumsMassByDiameter()
    {
        // The [#id] suffix on each mark names the host; the collapser strips it from the mark and
        // records the id in HostIds.
        RebarOutput Col(string hostMark)
        {
            var o = new RebarOutput { MemberMark = "C1" };
            o.Bars.Add(new RebarDefinition { BarMark = "V1" + hostMark, ShapeCode = "20", Diameter = BarDiameter.D16, Grade = SteelGrade.Y450, Count = 4, CuttingLength = 3000 });
            o.Bars.Add(new RebarDefinition { BarMark = "L1" + hostMark, ShapeCode = "60", Diameter = BarDiameter.D8, Count = 20, CuttingLength = 1100 });
            return o;
        }
        var outputs = new List<RebarOutput> { Col("[#101]"), Col("[#102]") };

        var rows = RebarOutputCollapser.Collapse(outputs);

        Assert.Equal(2, rows.Count);
        Assert.Equal("V1", rows[0].BarMark);
        // Two hosts × 4 bars = 8.
        Assert.Equal(8, rows[0].TotalBars);
        Assert.Equal(new long[] { 101, 102 }, rows[0].HostIds);
        // A host with another count of the same bar keeps its own row, so no bar drops out of the total.
        var wide = Col("[#103]");
        wide.Bars[0].Count = 6;
        // 4 + 4 from the first row plus 6 from the separate row = 14.
        Assert.Equal(14, RebarOutputCollapser.Collapse(outputs.Append(wide).ToList()).Where(r => r.BarMark == "V1").Sum(r => r.TotalBars));

        var data = new BendingScheduleData();
        data.Members.AddRange(outputs.Select(BendingScheduleMember.FromOutput));
        var mass = data.MassByDiameter();
        // 2 hosts × 4 bars × 3.0 m × 1.578 per metre, compared to one decimal place.
        Assert.Equal(2 * 4 * 3.0 * 1.578, mass[16], 1);
        // 48 = 2 hosts × (4 V1 bars + 20 L1 links).
        Assert.Equal(48, data.TotalBarCount);
        Assert.Equal("Y16", data.MassByBarType()[0].Key);
    }

    [Theory]
    [InlineData("20", 12, 3000, 0, 3000)]        // straight: A
    [InlineData("60", 8, 230, 230, 1100)]        // closed link: 2(A+B+n) - 1.5r - 3d, up to 50
    [InlineData("44", 8, 115, 115, 800)]         // diamond link through the face mid-points
    [InlineData("67", 8, 330, 0, 1250)]          // circular link: pi(A-d) + 2h
    public void CuttingLength_ByShapeCode(string code, int dia, double a, double b, double expected)
    {
        // A code that is not registered would instead return the fallback length, which is 0 in
        // these calls.
        Assert.True(ShapeCodeLibrary.IsRegistered(code));
        Assert.Equal(expected, ShapeCodeLibrary.ComputeCuttingLength(code, dia, a, b, 0, 0, 0, SteelGrade.Y450, 0));
    }

    [Fact]
    public void CuttingLength_UnknownCode_FallsBackToTheModelledLength()
    {
        Assert.False(ShapeCodeLibrary.IsRegistered("98"));
        // An unregistered code returns the last argument, 2345, and ignores the 1000 mm dimension.
        Assert.Equal(2345, ShapeCodeLibrary.ComputeCuttingLength("98", 12, 1000, 0, 0, 0, 0, SteelGrade.Y450, 2345));
    }

    [Fact]
    public void ActiveSettings_SavedDefaults_ReadBackAsJson()
    {
        ActiveSettings.CoverWallMm = 42.5;
        ActiveSettings.DefaultConcrete = "C35/45 \"site\"";

        ActiveSettings.SaveDefaults();

        // The file sits under the test environment's data folder, in RenvaRix/RebarAddin.
        var file = Path.Combine(TestEnvironment.DataHome, "RenvaRix", "RebarAddin", "project-defaults.json");
        var json = JsonHelper.ParseObject(File.ReadAllText(file));
        // The number reads back as its text, and the embedded quotes in the concrete name survive
        // the round trip through JSON escaping.
        Assert.Equal("42.5", JsonHelper.GetStr(json, "CoverWallMm"));
        Assert.Equal("C35/45 \"site\"", JsonHelper.GetStr(json, "DefaultConcrete"));
        Assert.Equal(DesignCodeId.Eurocode2, ActiveSettings.Parse("Eurocode 2 (EN 1992)"));
    }
}
