/*
 * Tests the bending schedule path and the calculation audit. Bars are placed in a host first.
 * CollectRebar then picks rebar from the document by scope, OutputsFromRebar regroups it per host,
 * and BbsScheduleGenerator.Rows turns that into rows. GenerateSchedules writes the workbook and a
 * Revit schedule view from the same bars. Other tests check the scope dialog's counts, how a
 * host's partition identity is formed, and that the audit is written from LastOutputCache's latest
 * output, or not at all when that is empty.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ClosedXML.Excel;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Core.Schedules;
using RenvaRix.Revit.Commands;
using RenvaRix.Revit.Creation;
using RenvaRix.UI.ViewModels;
using Xunit;

namespace RenvaRix.Tests;

// Generate BBS and Calc Audit, run behind their WPF dialogs on the Revit stand-in.
public class ScheduleCommandTests
{
    private static RebarOutput ColumnOutput() => new ColumnRebarEngine().Design(new ColumnRebarInput
    {
        NominalMode = true, WidthMm = 400, DepthMm = 400, HasFoundationBelow = false, TopCondition = ColumnTopCondition.EndCondition,
    });

    [Fact]
    public void GenerateBbs_SchedulesTheEngineBarsPlacedInTheModel_InTheWorkbookAndARevitSchedule()
    {
        var (_, doc, column) = StandInModel.ColumnOnLevel();
        StandInModel.SansShapes(doc);
        column.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("C1");
        var output = ColumnOutput();
        var placed = StandInModel.Place(doc, column, output);
        // WholeModel ignores the empty selection and null category; the bars must already be
        // placed, because collection reads rebar from the document.
        var bars = GenerateBBSCommand.CollectRebar(doc, BbsScopeMode.WholeModel, new List<ElementId>(), null);
        // The rows are built from outputs regrouped from the model, not from the engine output, so
        // the comparison below tests the whole round trip.
        var rows = BbsScheduleGenerator.Rows(GenerateBBSCommand.OutputsFromRebar(doc, bars));
        string path = GenerateBBSCommand.GenerateSchedules(doc, bars);

        // One row per engine bar mark: member, mark, type and size, one member, the number placed (V1: four single bars), shape code.
        Assert.Equal(
            output.Bars.Select(b => $"C1|{b.BarMark}|{BendingScheduleData.BarTypeLabelFor(b.Grade, (int)b.Diameter)}|1|"
                + $"{placed.Where(r => r.get_Parameter(BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK).AsString() == b.BarMark).Sum(r => r.Quantity)}|{b.ShapeCode}"),
            rows.Select(r => string.Join("|", r[0], r[1], r[2], r[3], r[5], r[7])));
        using var wb = new XLWorkbook(path);
        var bbs = wb.Worksheet("BBS");
        // Row 5 holds the headers in the generator's column order, and data rows start at row 6.
        Assert.Equal(BbsScheduleGenerator.Columns, Enumerable.Range(1, BbsScheduleGenerator.Columns.Length).Select(c => bbs.Cell(5, c).GetString()));
        // Sheet columns 2, 6 and 14 carry row fields 1, 5 and 13: mark, number placed and mass.
        Assert.Equal(rows.Select(r => $"{r[1]}|{r[5]}|{r[13]}"), Enumerable.Range(6, rows.Count).Select(i => $"{bbs.Cell(i, 2).GetString()}|{bbs.Cell(i, 6).GetDouble()}|{bbs.Cell(i, 14).GetDouble()}"));
        var kg = rows.ToDictionary(r => (string)r[1], r => (double)r[13]);   // V1 are Y20 bars, L1 Y8 links
        // The total mass sits in column 14 on the row just after the last bar and is checked to
        // one decimal.
        Assert.Equal(kg["V1"] + kg["L1"], bbs.Cell(6 + rows.Count, 14).GetDouble(), 1);
        var summary = wb.Worksheet("Mass summary");
        // Column A lists the diameters, then the bar types, then the total, with a blank row
        // between blocks; column B beside them holds the masses checked next.
        Assert.Equal(new[] { "Diameter (mm)", "20", "8", "", "Bar type", "Y20", "Y8", "", "Total" }, Enumerable.Range(1, 9).Select(i => summary.Cell(i, 1).GetString()));
        Assert.All(new[] { (2, kg["V1"]), (3, kg["L1"]), (6, kg["V1"]), (7, kg["L1"]), (9, kg["V1"] + kg["L1"]) },
            e => Assert.Equal(e.Item2, summary.Cell(e.Item1, 2).GetDouble(), 1));
        // Exactly one schedule view with the command's name must be left in the document.
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)), v => v.Name == GenerateBBSCommand.ScheduleName);
    }

    [Theory]
    [InlineData(BbsScopeMode.WholeModel, null, "C1 F1")]
    [InlineData(BbsScopeMode.CurrentSelection, null, "C1")]                        // the column is selected
    [InlineData(BbsScopeMode.SingleCategory, "Structural Foundations", "F1")]
    public void GenerateBbs_ScopeTakesTheWholeModel_TheSelectedHostsOrOneCategory(BbsScopeMode scope, string category, string members)
    {
        var (_, doc, column) = StandInModel.ColumnOnLevel();
        // The footing's box runs from (-1000, -750, -500) to (1000, 750, 0) mm, so it sits below
        // the column's base.
        var pad = StandInModel.Footing(doc, new XYZ(-1000, -750, -500), new XYZ(1000, 750, 0));
        var y16 = StandInModel.BarType(doc, "Y16", 16);
        foreach (var (host, mark) in new[] { ((Element)column, "C1"), (pad, "F1") })
        {
            host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set(mark);
            // One Y16 bar per host is enough for each host to appear as a member.
            Rebar.CreateFromCurves(doc, RebarStyle.Standard, y16, null, null, host, XYZ.BasisX, new List<Curve> { Line.CreateBound(XYZ.Zero, XYZ.BasisZ) },
                RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
        }
        var selection = new List<ElementId> { column.Id };

        // BuildScope counts categories and the selection regardless of which scope CollectRebar is
        // given.
        var vm = GenerateBBSCommand.BuildScope(doc, selection);
        var bars = GenerateBBSCommand.CollectRebar(doc, scope, selection, category);

        Assert.Equal(members, string.Join(" ", GenerateBBSCommand.OutputsFromRebar(doc, bars).Select(o => o.MemberMark)));
        // Each label carries the category name, two spaces and the number of hosts in brackets.
        Assert.Equal(new[] { "Structural Columns  (1)", "Structural Foundations  (1)" }, vm.Categories.Select(c => c.DisplayLabel));
        Assert.Equal(1, vm.CurrentSelectionCount);
    }

    [Theory]
    [InlineData("C1", "C1")]
    [InlineData(null, "Structural Columns-{0}")]
    public void PartitionIdentity_IsTheHostsMark_ElseItsCategoryAndId(string mark, string identity)
    {
        var (_, doc, column) = StandInModel.ColumnOnLevel();
        column.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set(mark);

        // With no mark, the format fills in the column's id after "Structural Columns-".
        Assert.Equal(string.Format(identity, column.Id), GenerateBBSCommand.BuildElementPartitionIdentity(doc, column.Id));
    }

    [Fact]
    public void CalcAudit_WritesEveryClauseFormulaAndInputOfTheLatestOutput()
    {
        var output = new FoundationRebarEngine().Design(new FoundationRebarInput
        {
            Subtype = FoundationSubtype.Pad, PadLengthMm = 2000, PadWidthMm = 1500, PadDepthMm = 500,
        });
        // SaveLatestAudit reads the cached output, so the cache must be set first.
        LastOutputCache.Set(output);

        var text = File.ReadAllText(CalcAuditCommand.SaveLatestAudit());

        // A non-empty audit keeps the All checks below from passing with nothing to check.
        Assert.NotEmpty(output.CalcAudit);
        Assert.All(output.CalcAudit, c => Assert.Contains($"formula : {c.Formula}", text));
        Assert.All(output.CalcAudit, c => Assert.Contains($"inputs  : {c.Inputs}", text));
        Assert.All(output.CalcAudit, c => Assert.Contains($"[{c.Clause}]", text));
    }

    [Fact]
    public void CalcAudit_WithNothingPropagated_WritesNoFile()
    {
        // LastOutputCache is shared static state; setting Latest to null through reflection clears
        // whatever an earlier test cached.
        typeof(LastOutputCache).GetProperty(nameof(LastOutputCache.Latest))!.SetValue(null, null);   // as in a fresh session

        // A null path means no audit file was written.
        Assert.Null(CalcAuditCommand.SaveLatestAudit());
    }
}
