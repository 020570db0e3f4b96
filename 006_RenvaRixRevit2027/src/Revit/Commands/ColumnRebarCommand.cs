using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Core.Engines;
using Core = RenvaRix.Core;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.ViewModels;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ColumnRebarCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc.Document;

        RenvaRix.Revit.Codes.ActiveSettingsStore.Load(doc);

        try
        {
            Reference elementRef;
            try
            {
                elementRef = uiDoc.Selection.PickObject(
                    ObjectType.Element,
                    new StructuralColumnFilter(),
                    "Select a structural column to propagate reinforcement");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            var element = doc.GetElement(elementRef.ElementId);
            var geometry = ElementGeometryExtractor.GetColumnGeometry(element);

            var vm = new ColumnRebarViewModel(geometry);

            Core.Codes.ActiveSettings.LoadDefaults();
            vm.ConcreteClass  = Core.Codes.ActiveSettings.DefaultConcrete;
            vm.Grade          = Core.Codes.ActiveSettings.DefaultGrade;
            vm.CoverNominalMm = Core.Codes.ActiveSettings.CoverColumnMm;

            vm.HasFoundationBelow = HostMetricsHelper.HasFoundationBelow(doc, element);

            var dialog = new ColumnRebarDialog(vm);
            if (dialog.ShowDialog() != true)
                return Result.Cancelled;

            var check = PopulatedCheck.RunSimple(
                doc, element,
                PopulatedCheck.GetElementLabel(geometry, element, "Column"));
            if (!check.Proceed)
                return Result.Cancelled;

            var output = new ColumnRebarEngine().Design(vm.ToInput());
            Core.Codes.LastOutputCache.Set(output);

            using var tg = new TransactionGroup(doc, "RenvaRix — Column");
            tg.Start();

            using (var t = new Transaction(doc, "Create Column Rebar"))
            {
                t.Start();
                SilentRebarFailurePreprocessor.Attach(t);
                PopulatedCheck.ApplyDeletions(doc, check.ToDelete);

                var creator = new RebarCreator(doc);
                creator.CreateFromOutput(output, element);

                t.Commit();
            }

            tg.Assimilate();

            HostMetricsHelper.StampHostMetrics(output, element);

            var summaryVm = new RebarSummaryViewModel(output);
            var summaryWindow = new RebarSummaryDialog(summaryVm);
            summaryWindow.ShowDialog();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
