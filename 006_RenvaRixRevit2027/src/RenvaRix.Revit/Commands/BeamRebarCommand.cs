/*
 * Lets the user pick structural framing and details each picked beam in turn. Its geometry
 * pre-fills a dialog with the active default concrete, grade and beam cover, and the beam engine
 * designs the confirmed input. The populated check's deletions and the new bars share one
 * transaction, wrapped in a group that is assimilated; host metrics are stamped and a summary is
 * shown afterwards. A beam whose dialog or check is declined is skipped, and the command succeeds
 * only if at least one beam was placed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using Core = RenvaRix.Core;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.ViewModels;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class BeamRebarCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc.Document;

        // Loaded once per run, before picking, so the defaults read below come from this document.
        RenvaRix.Revit.Codes.ActiveSettingsStore.Load(doc);

        try
        {
            IList<Reference> refs;
            try
            {
                refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new StructuralFramingFilter(),
                    "Select one or more structural framing elements (beams) to propagate reinforcement");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Escape while picking ends the command before any beam is touched.
                return Result.Cancelled;
            }

            int placed = 0;
            foreach (var elementRef in refs)
            {
                var element = doc.GetElement(elementRef.ElementId);
                var geometry = ElementGeometryExtractor.GetBeamGeometry(element);

                var vm = new BeamRebarViewModel(ToDto(geometry));

                // Defaults are reloaded for every beam, so each dialog starts from them and not
                // from the previous beam's edits.
                Core.Codes.ActiveSettings.LoadDefaults();
                vm.ConcreteClass  = Core.Codes.ActiveSettings.DefaultConcrete;
                vm.Grade          = Core.Codes.ActiveSettings.DefaultGrade;
                vm.CoverNominalMm = Core.Codes.ActiveSettings.CoverBeamMm;

                var dialog = new BeamRebarDialog(vm);
                // A declined dialog skips only this beam; the loop moves on.
                if (dialog.ShowDialog() != true)
                    continue;

                var check = PopulatedCheck.RunSimple(
                    doc, element,
                    PopulatedCheck.GetElementLabel(geometry, element, "Beam"));
                if (!check.Proceed)
                    continue;

                var input = vm.ToInput();

                // Slabs cast with the beam deepen the effective section.
                var integral = HostMetricsHelper.GetIntegralSlabThicknesses(doc, element);
                // Item1 is the slab above and Item2 the slab below, as assigned here.
                input.SlabAboveMm = integral.Item1;
                input.SlabBelowMm = integral.Item2;

                var output = new BeamRebarEngine().Design(input);
                // Cached before creation, so it is set even if placing the bars then fails.
                Core.Codes.LastOutputCache.Set(output);

                using var tg = new TransactionGroup(doc, "RenvaRix — Beam");
                tg.Start();

                using (var t = new Transaction(doc, "Create Beam Rebar"))
                {
                    t.Start();
                    SilentRebarFailurePreprocessor.Attach(t);
                    // Deleting the old bars in the same transaction as creating the new ones means
                    // both commit or roll back together.
                    PopulatedCheck.ApplyDeletions(doc, check.ToDelete);

                    var creator = new RebarCreator(doc);
                    creator.CreateFromOutput(output, element);

                    t.Commit();
                }

                // Assimilating merges the group into one undo entry.
                tg.Assimilate();

                HostMetricsHelper.StampHostMetrics(output, element);
                placed++;

                var summaryVm = new RebarSummaryViewModel(output);
                var summaryWindow = new RebarSummaryDialog(summaryVm);
                summaryWindow.ShowDialog();
            }

            // Cancelled when every picked beam was skipped.
            return placed > 0 ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception ex)
        {
            // An exception stops the remaining beams; beams whose groups were already assimilated
            // stay in the model.
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>BeamRebarViewModel pre-fills only from Core's BeamGeometryDto.</summary>
    public static BeamGeometryDto ToDto(BeamGeometry geometry) => new()
    {
        Mark             = geometry.Mark,
        SpanMm           = geometry.SpanMm,
        WidthMm          = geometry.WidthMm,
        DepthMm          = geometry.DepthMm,
        LeftSupportType  = geometry.LeftSupportType,
        RightSupportType = geometry.RightSupportType,
    };
}
