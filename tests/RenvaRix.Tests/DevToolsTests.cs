/*
 * Each test builds a fresh model through ModelWithRebarTypes: a column with one Y16 bar in it,
 * plus a 90° hook type and a three-segment shape named "37". The tests then check three outputs
 * against that model: the text file from DiagnosticDumpCommand.WriteDump, the issue bundle that
 * ReportIssueCommand leaves in the temp folder, and the seed file from BuildSeedCommand.BuildSeed.
 * No state passes between tests except files left in the temp folder.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.Revit.Commands;
using Xunit;

namespace RenvaRix.Tests;

// The Dev Tools panel's Diagnostic Dump and Build Rebar Seed, run behind their WPF dialogs on the Revit stand-in.
public class DevToolsTests
{
    /// <summary>
    /// Returns the command data, the document, the column and its bar, so each test can name the
    /// ids it expects in the output.
    /// </summary>
    private static (ExternalCommandData Data, Document Doc, FamilyInstance Column, Rebar Bar) ModelWithRebarTypes()
    {
        var (data, doc, column) = StandInModel.ColumnOnLevel();
        var y16 = StandInModel.BarType(doc, "Y16", 16);
        // The angle is in radians, so π/2 is what the dump prints as "angle=90°".
        RebarHookType.Create(doc, Math.PI / 2, 4).Name = "Standard - 90 deg";
        // A three-segment definition is what the dump reports as "3 segment(s)"; the constructor
        // adds the shape to the document, so the result needs no variable.
        new RebarShape(doc, new RebarShapeDefinitionBySegments(doc, 3)) { Name = "37" };
        // One straight 3000 mm curve, scaled to feet by StandInModel.Ft, makes a single Y16 bar
        // hosted by the column.
        var bar = Rebar.CreateFromCurves(doc, RebarStyle.Standard, y16, null, null, column, XYZ.BasisX,
            new List<Curve> { Line.CreateBound(XYZ.Zero, new XYZ(0, 0, 3000 * StandInModel.Ft)) },
            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
        return (data, doc, column, bar);
    }

    [Fact]
    public void DiagnosticDump_ListsShapesHookAndBarTypes_AndTheSelectedHostWithItsRebar()
    {
        var (_, doc, column, bar) = ModelWithRebarTypes();

        // WriteDump returns the path of the file it wrote; the column is passed as the selected
        // host.
        var text = File.ReadAllText(DiagnosticDumpCommand.WriteDump(doc, new List<ElementId> { column.Id }));

        Assert.Contains("\"37\"  style=Standard  3 segment(s)", text);
        Assert.Contains("\"Standard - 90 deg\"  angle=90°", text);
        Assert.Contains("\"Y16\"  Ø16 mm", text);
        Assert.Contains($"HOST ELEMENT  Id={column.Id}", text);
        Assert.Contains($"BAR  Id = {bar.Id}", text);
    }

    [Fact]
    public void ReportIssue_AttachesTheDiagnosticDump()
    {
        var (data, doc, column, _) = ModelWithRebarTypes();
        data.Application.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { column.Id });
        // Only the dump's path and file name are needed; both files are read after Execute, so the
        // test checks that the bundle holds a copy of whatever is at that path.
        string dump = DiagnosticDumpCommand.WriteDump(doc, new List<ElementId>());

        string message = "";
        new ReportIssueCommand().Execute(data, ref message, new ElementSet());   // stops at the clipboard (WPF) here

        // Earlier runs can leave bundles in the temp folder, so the newest by creation time is
        // taken as this run's.
        var bundle = new DirectoryInfo(Path.GetTempPath()).GetDirectories("RenvaRix_Issue_*").OrderBy(d => d.CreationTimeUtc).Last();
        Assert.Equal(File.ReadAllText(dump), File.ReadAllText(Path.Combine(bundle.FullName, Path.GetFileName(dump))));
    }

    [Fact]
    public void BuildSeed_SavesTheRebarTypesNextToTheModel_AndABuildAgainOverwritesTheSeed()
    {
        var (_, doc, _, _) = ModelWithRebarTypes();
        string dir = Directory.CreateTempSubdirectory("renvarix-seed-").FullName;
        // Saving first gives the model a folder, and the seed is expected to land in that folder.
        doc.SaveAs(Path.Combine(dir, "Model.rvt"));

        string path = BuildSeedCommand.BuildSeed(doc);
        // Y20 is added only after the first build, so it can appear in the seed only if the second
        // build overwrote the file.
        StandInModel.BarType(doc, "Y20", 20);

        Assert.Equal(path, BuildSeedCommand.BuildSeed(doc));                   // Revit saves over a file only when told to
        Assert.Equal(Path.Combine(dir, "RenvaRix_Seed_2027.rvt"), path);
        var seed = doc.Application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new OpenOptions());
        // Only rebar types reach the seed: the column, its level and the bar are not among the
        // listed elements.
        Assert.Equal(new[] { "RebarBarType Y16", "RebarBarType Y20", "RebarHookType Standard - 90 deg", "RebarShape 37", "RebarShape Rebar Shape 2" },
            new FilteredElementCollector(seed).Select(e => $"{e.GetType().Name} {e.Name}"));
    }
}
