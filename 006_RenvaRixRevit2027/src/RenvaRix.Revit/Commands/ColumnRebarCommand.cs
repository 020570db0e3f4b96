/*
 * Designs and places the reinforcement of one structural column that the user picks. The column's
 * geometry and the loaded settings fill a view model, and Prefill locks the top condition from the
 * column's neighbours before the dialog opens. After the dialog and the check on existing rebar,
 * ToInputs produces one engine input per storey lift, and each input is designed separately. All
 * the outputs are placed in a single transaction wrapped in a group. Each output then gets its
 * host metrics stamped and its own summary dialog.
 */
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

        // The settings are loaded from the document before any default values are read from them
        // below.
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
                // Pressing Esc during the pick ends the command before the model is changed.
                return Result.Cancelled;
            }

            var element = doc.GetElement(elementRef.ElementId);
            var geometry = ElementGeometryExtractor.GetColumnGeometry(element);

            var vm = new ColumnRebarViewModel(geometry);

            Core.Codes.ActiveSettings.LoadDefaults();
            vm.ConcreteClass  = Core.Codes.ActiveSettings.DefaultConcrete;
            vm.Grade          = Core.Codes.ActiveSettings.DefaultGrade;
            vm.CoverNominalMm = Core.Codes.ActiveSettings.CoverColumnMm;

            Prefill(doc, element, vm);

            var dialog = new ColumnRebarDialog(vm);
            // ShowDialog returns a nullable bool, so closing the window counts the same as Cancel.
            if (dialog.ShowDialog() != true)
                return Result.Cancelled;

            // The check runs only after the dialog is confirmed. The user can decline here, and
            // the model is still unchanged at that point.
            var check = PopulatedCheck.RunSimple(
                doc, element,
                PopulatedCheck.GetElementLabel(geometry, element, "Column"));
            if (!check.Proceed)
                return Result.Cancelled;

            // One output is produced per lift. The cache keeps only the last one, so Calc Audit
            // reports the last lift's design.
            var outputs = ToInputs(doc, element, vm).Select(new ColumnRebarEngine().Design).ToList();
            Core.Codes.LastOutputCache.Set(outputs[^1]);

            // Assimilate merges everything inside the group into a single undo step named
            // "RenvaRix — Column".
            using var tg = new TransactionGroup(doc, "RenvaRix — Column");
            tg.Start();

            using (var t = new Transaction(doc, "Create Column Rebar"))
            {
                t.Start();
                // The preprocessor is attached before the deletions and the rebar creation, so it
                // is already in place when this transaction commits.
                SilentRebarFailurePreprocessor.Attach(t);
                // Existing rebar is deleted inside the same transaction that creates the new
                // rebar, so a single undo restores the old bars.
                PopulatedCheck.ApplyDeletions(doc, check.ToDelete);

                var creator = new RebarCreator(doc);
                foreach (var output in outputs)
                    creator.CreateFromOutput(output, element);

                t.Commit();
            }

            tg.Assimilate();

            // This loop runs after the group has been assimilated. The summary dialogs are modal
            // and appear one after another, one per lift.
            foreach (var output in outputs)
            {
                HostMetricsHelper.StampHostMetrics(output, element);

                var summaryVm = new RebarSummaryViewModel(output);
                var summaryWindow = new RebarSummaryDialog(summaryVm);
                summaryWindow.ShowDialog();
            }

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Unlike the other failure paths, no dialog is shown here; only Revit's own report of
            // the message appears.
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>Before the dialog: a column with nothing standing on it ends in the roof, so its top condition is fixed.</summary>
    public static void Prefill(Document doc, Element column, ColumnRebarViewModel vm)
    {
        vm.HasFoundationBelow = HostMetricsHelper.HasFoundationBelow(doc, column);
        // A column with no column standing on it has its top condition locked, and the label below
        // replaces whatever the user chose.
        vm.IsTopConditionLocked = !HostMetricsHelper.HasColumnAbove(doc, column);
        if (vm.IsTopConditionLocked) vm.TopCondition = "End / roof (SC-37 hook)";
    }

    /// <summary>
    /// After the dialog: one engine input per storey, with the column's surroundings filled in as the batch fills
    /// them: the footing under the bottom storey, the column above, the slab at the top, the slab it stands on.
    /// </summary>
    public static List<ColumnRebarInput> ToInputs(Document doc, Element column, ColumnRebarViewModel vm)
    {
        // These neighbour queries run once for the whole column, and their results are shared by
        // every lift.
        var fdn = HostMetricsHelper.GetFoundationBelowDimensions(doc, column);
        var above = HostMetricsHelper.GetColumnAboveDimensions(doc, column);
        var below = HostMetricsHelper.LogStarterCandidatesDown(doc, column, vm.CoverNominalMm, vm.LinkDia, vm.LongBarDia,
            vm.IsCircular, vm.WidthMm, vm.DepthMm, vm.DiameterMm);
        var lifts = HostMetricsHelper.GetColumnLifts(doc, column);
        return lifts.Select(lift =>
        {
            // Each lift starts from a fresh input built from the view model, so changes made for
            // one lift do not carry over to the next.
            var input = vm.ToInput();
            input.IsTopLift = lift.IsTopLift;
            // Only a multi-lift column gets a Z range and an index. A single lift keeps the values
            // that ToInput set.
            if (lifts.Count > 1)
                (input.LiftZBottomMm, input.LiftZTopMm, input.LiftIndex) = (lift.ZBottomMm, lift.ZTopMm, lift.Index);
            // Only the top lift keeps the top condition chosen in the dialog. Every lower lift
            // continues into the next one.
            if (!lift.IsTopLift) input.TopCondition = ColumnTopCondition.Continuous;
            input.TopSlabThicknessMm = lift.IsTopLift ? lift.SlabAboveThicknessMm : 0;
            // The &= keeps the foundation only on the bottom lift, and only if the view model
            // reported one. With three lifts and a footing, just the bottom lift stays true.
            input.HasFoundationBelow &= lift.IsBottomLift;
            if (input.HasFoundationBelow)
                (input.FoundationLengthMm, input.FoundationWidthMm, input.FoundationDepthMm, input.FoundationCoverMm) =
                    (fdn.LengthMm, fdn.WidthMm, fdn.DepthMm, fdn.CoverMm);
            (input.StarterSlabFound, input.StarterSlabThkMm) = (lift.IsBottomLift && below.SlabFound, below.SlabThicknessMm);
            // The data of the column above is copied to every lift. A kink larger than 1° marks
            // that column as slanted, and its relative rotation is its upper rotation minus its
            // lower rotation.
            if (above.Found)
            {
                (input.ColumnAboveIsCircular, input.ColumnAboveRealWidthMm, input.ColumnAboveRealDepthMm, input.ColumnAboveRealDiameterMm) =
                    (above.IsCircular, above.RealWidthMm, above.RealDepthMm, above.RealDiameterMm);
                (input.ColumnAboveLocalEccXMm, input.ColumnAboveLocalEccYMm, input.ColumnAboveRelRotationDeg, input.ColumnAboveCentroidInside) =
                    (above.LocalEccXMm, above.LocalEccYMm, above.UpperRotDeg - above.LowerRotDeg, above.CentroidInside);
                (input.ColumnAboveIsSlanted, input.ColumnAboveRakeDeg) = (above.KinkAngleDeg > 1.0, above.KinkAngleDeg);
                (input.ColumnAboveSlantDxLocal, input.ColumnAboveSlantDyLocal, input.ColumnAboveSlantDz) = (above.KinkLocalDX, above.KinkLocalDY, above.KinkLocalDZ);
                (input.ColumnAboveAxisWx, input.ColumnAboveAxisWy, input.ColumnAboveAxisWz) = (above.AxisWx, above.AxisWy, above.AxisWz);
                (input.ColumnAboveSecXWx, input.ColumnAboveSecXWy, input.ColumnAboveSecXWz) = (above.SecXWx, above.SecXWy, above.SecXWz);
                (input.ColumnAboveJointWxMm, input.ColumnAboveJointWyMm) = (above.BaseCentreXMm, above.BaseCentreYMm);
            }
            return input;
        }).ToList();
    }
}
