/*
 * The public punching shear command only shows an under-construction notice and returns Cancelled.
 * The internal legacy class keeps the earlier flow: it prefills from a single preselected element,
 * shows a dialog, runs the punching shear engine and exports the resulting bars to a CSV schedule.
 * That flow places no rebar in the model and opens no transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.ViewModels;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class PunchingShearCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        RenvaRix.UI.Views.NotificationDialog.ShowInfo(
            "RenvaRix — Punching Shear",
            "The punching shear engine is currently under construction.\n\n" +
            "Punching shear reinforcement will be released in a future version. For now, please use Foundation, Column, Wall or Beam propagation, or batch-process those element types via Nominal Propagation.",
            commandData.Application.MainWindowHandle);
        // Cancelled is returned because no work was done, so Revit records nothing.
        return Result.Cancelled;
    }
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal class PunchingShearCommand_Legacy : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            var vm = new PunchingShearViewModel();

            // Prefill is best effort: it only happens when exactly one element is preselected, and
            // any exception is swallowed so the dialog opens with its defaults.
            try
            {
                var ids = uiDoc.Selection.GetElementIds();
                if (ids.Count == 1)
                {
                    var picked = doc.GetElement(ids.First());
                    var batch = ElementGeometryExtractor.ToBatchElement(picked);
                    if (batch is not null && batch.Span > 0)
                    {
                        // The single span value is used for both X and Y, and width and depth are
                        // copied only when positive.
                        vm.SpanXMm = batch.Span;
                        vm.SpanYMm = batch.Span;
                        if (batch.Width > 0) vm.ColWidthMm = batch.Width;
                        if (batch.Depth > 0) vm.SlabDepthMm = batch.Depth;
                    }
                }
            }
            catch { }

            var dialog = new PunchingShearDialog(vm);
            if (dialog.ShowDialog() != true)
                return Result.Cancelled;

            var input = vm.ToInput();
            var engine = new PunchingShearEngine();
            var result = engine.Design(input);

            // The engine's bars are wrapped in a RebarOutput carrying the member mark, so the
            // existing schedule exporter can write them out.
            var output = new RebarOutput { MemberMark = vm.MemberMark };
            foreach (var bar in result.Bars)
                output.Bars.Add(bar);

            var bbs = new BbsScheduleGenerator(doc);
            bbs.ExportToCsv(output);

            Logger.Info($"Punching shear: VRd,c={result.VRdC_kN:F1}kN  VRd,s={result.VRdS_kN:F1}kN");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
