/*
 * Checks the add-in's start-up path and the commands that place no bars. It covers the design code
 * saved per document through ActiveSettingsStore and read back into the static ActiveSettings, the
 * private document-opened handler reached by reflection, the licence gate on the rebar buttons,
 * the issue bundle written to the temp folder and the inspector's shape-code audit.
 * ActiveSettings.DesignCode is static and shared between tests, so each test sets the value it
 * depends on before acting.
 */
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.Core.Codes;
using RenvaRix.Revit;
using RenvaRix.Revit.Codes;
using RenvaRix.Revit.Commands;
using Xunit;

namespace RenvaRix.Tests;

// The add-in's start and the commands that place nothing, run against the Revit stand-in behind their dialogs.
public class AddinStartTests
{
    [Fact]
    public void SettingsStore_SavedCodeComesBack_StaleCodeFallsBack_MissingEntryKeepsCurrent()
    {
        var doc = new Document();
        // The current value is set first so that a Load which finds nothing can be told apart from
        // one that reads a stored value.
        ActiveSettings.DesignCode = DesignCodeId.Sans10100;
        ActiveSettingsStore.Load(doc);                                   // nothing stored yet
        Assert.Equal(DesignCodeId.Sans10100, ActiveSettings.DesignCode);

        ActiveSettingsStore.Save(doc, DesignCodeId.Eurocode2);
        // Changing the in-memory code after the save shows that the Eurocode2 read back comes from
        // the document, not from what ActiveSettings already held.
        ActiveSettings.DesignCode = DesignCodeId.Sans51992;
        ActiveSettingsStore.Load(doc);
        Assert.Equal(DesignCodeId.Eurocode2, ActiveSettings.DesignCode);

        ActiveSettingsStore.Save(doc, DesignCodeId.Aci318);              // a stub provider: not selectable
        ActiveSettingsStore.Load(doc);
        // The fallback is Sans10100, not the Eurocode2 held before this Load, so an unselectable
        // stored code is replaced rather than kept.
        Assert.Equal(DesignCodeId.Sans10100, ActiveSettings.DesignCode);
    }

    [Fact]
    public void DocumentOpened_HydratesActiveSettingsFromTheDocument()
    {
        var doc = new Document();
        ActiveSettingsStore.Save(doc, DesignCodeId.Sans51992);
        ActiveSettings.DesignCode = DesignCodeId.Sans10100;
        var app = new UIControlledApplication();
        // OnDocumentOpened is private and static, so it is found by reflection and wrapped in a
        // delegate of the event's type; if it is renamed or made an instance method, GetMethod
        // returns null and no delegate can be made.
        var handler = typeof(RebarApplication).GetMethod("OnDocumentOpened", BindingFlags.NonPublic | BindingFlags.Static)!;
        app.ControlledApplication.DocumentOpened += (EventHandler<DocumentOpenedEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<DocumentOpenedEventArgs>), handler);

        // Raising the event runs the handler with this document, as Revit does when the document
        // is opened.
        app.ControlledApplication.RaiseDocumentOpened(doc);

        Assert.Equal(DesignCodeId.Sans51992, ActiveSettings.DesignCode);
    }

    [Fact]
    public void OnStartup_EvaluatesTheLicence_WithoutOneTheRebarButtonsStayUnavailable()
    {
        new RebarApplication().OnStartup(new UIControlledApplication());   // licence check, then the legal gate (WPF)

        // The category set is empty, so the false result comes from the licence state that
        // OnStartup left behind.
        Assert.False(new LicenseAvailability().IsCommandAvailable(new UIApplication(new Application()), new CategorySet()));
    }

    [Fact]
    public void ReportIssue_WithOneElementSelected_WritesSummaryAndBundlesLogs()
    {
        var (data, doc, column) = StandInModel.ColumnOnLevel();
        data.Application.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { column.Id });
        ActiveSettingsStore.Save(doc, DesignCodeId.Sans10100);              // the add-in logs as it works

        string message = "";
        new ReportIssueCommand().Execute(data, ref message, new ElementSet());   // stops at the clipboard (WPF) here

        // Each run adds a new RenvaRix_Issue_* folder, and taking the newest by creation time
        // keeps folders left by earlier runs from being read.
        var bundle = new DirectoryInfo(Path.GetTempPath()).GetDirectories("RenvaRix_Issue_*").OrderBy(d => d.CreationTimeUtc).Last();
        var summary = File.ReadAllText(Path.Combine(bundle.FullName, "Issue_Summary.txt"));
        Assert.Contains(column.Id.Value.ToString(), summary);
        Assert.Contains("Structural Columns", summary);
        Assert.True(File.Exists(Path.Combine(bundle.FullName, "renvarix.log")));
    }

    [Fact]
    public void RebarInspector_NothingSelected_AuditsEveryShapeCodeGroup()
    {
        var (data, doc, column) = StandInModel.ColumnOnLevel();
        var y16 = StandInModel.BarType(doc, "Y16", 16);
        using (var t = new Transaction(doc, "bars"))
        {
            t.Start();
            var bar = Rebar.CreateFromCurves(doc, RebarStyle.Standard, y16, null, null, column, XYZ.BasisX,
                new List<Curve> { Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 0, 3000 / 304.8)) },
                RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            // The bar's shape is named 20 so that the audit has a shape code to group it under.
            doc.GetElement(bar.GetShapeId()).Name = "20";
            t.Commit();
        }

        // With nothing selected the command writes this audit, then shows a WPF notice.
        var audit = (string)typeof(RebarInspectorCommand).GetMethod("WriteShapeCodeAudit", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { doc })!;
        // The reflected WriteShapeCodeAudit returns the path of the file it wrote, which is read
        // back here.
        var text = File.ReadAllText(audit);
        Assert.Contains("Groups   : 1", text);
        // One row holds shape 20, diameter 16, type Y16 and a count of 1.
        Assert.Matches(@"\n20\s+16\s+Y16\s+1\s", text);
    }
}
