/*
 * Runs the foundation reinforcement workflow. The user picks a foundation, and its geometry,
 * subtype and the column above it (plus the wall above, for strips) are read to prefill a dialog
 * model. Once the dialog is confirmed, the model becomes an engine input, which is enriched with
 * strip soffit steps or three-pile cap data and then designed. The output is cached, split for
 * stepped strips, and written as rebar in one transaction inside a transaction group. It is then
 * stamped with host metrics and shown in a summary dialog; any uncaught exception becomes
 * Result.Failed with its message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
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

/// <summary>
/// Manual mode is required because Execute opens its own TransactionGroup and Transaction before
/// changing the model.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class FoundationRebarCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc.Document;

        // This runs before the outer try, so an exception thrown here is not caught below and
        // propagates straight out of Execute.
        RenvaRix.Revit.Codes.ActiveSettingsStore.Load(doc);

        try
        {
            Reference elementRef;
            // Pressing Esc during the pick throws OperationCanceledException; catching it here
            // returns Cancelled instead of letting the outer catch report a failure.
            try
            {
                elementRef = uiDoc.Selection.PickObject(
                    ObjectType.Element,
                    new FoundationFilter(),
                    "Select a structural foundation (pad footing, strip, pile cap, mat) / footing to propagate reinforcement");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            var element = doc.GetElement(elementRef.ElementId);
            // The geometry seeds the view model and also supplies the element label for the
            // populated check after the dialog closes.
            var geometry = ElementGeometryExtractor.GetSlabGeometry(element);

            var classifiedFType = ElementGeometryExtractor.ClassifyFoundation(element);

            // The column lookup result is passed straight to the summariser; a null summary simply
            // skips the column prefill below.
            var colSumm = ElementGeometryExtractor.SummariseColumnAbove(
                ElementGeometryExtractor.FindColumnAbove(doc, element));

            var vm = new FoundationRebarViewModel(geometry);

            // Project defaults fill the material and cover fields, while the detected subtype and
            // column values set below fill different fields, so neither overwrites the other.
            Core.Codes.ActiveSettings.LoadDefaults();
            vm.ConcreteClass = Core.Codes.ActiveSettings.DefaultConcrete;
            vm.Grade         = Core.Codes.ActiveSettings.DefaultGrade;
            vm.Exposure      = Core.Codes.ActiveSettings.DefaultExposure;
            vm.CoverNominalMm = Core.Codes.ActiveSettings.CoverFoundationMm;
            vm.CoverBottomMm  = Core.Codes.ActiveSettings.CoverFoundationBottomMm;

            vm.DetectedSubtype = classifiedFType;

            // Each dimension is copied only when positive, so a value that could not be read
            // (zero) leaves the dialog's own default in place.
            if (colSumm is not null)
            {
                if (colSumm.WidthMm > 0)     vm.ColWidthMm     = colSumm.WidthMm;
                if (colSumm.DepthMm > 0)     vm.ColHeightMm    = colSumm.DepthMm;
                if (colSumm.MainBarDiaMm > 0)   vm.StarterBarDia   = colSumm.MainBarDiaMm;
                if (colSumm.MiddleBarDiaMm > 0) vm.MiddleStarterDia = colSumm.MiddleBarDiaMm;
                // Starter bars exclude the middle bars; for example, 12 main bars with 2 long and
                // 2 short middle bars give 8 starters. A result of zero or less keeps the default
                // count, but the middle counts are always copied, even when zero.
                int starterOnly = colSumm.MainBarCount
                                  - colSumm.MiddleBarCountLong
                                  - colSumm.MiddleBarCountShort;
                if (starterOnly > 0) vm.StarterBarCount = starterOnly;
                vm.MiddleBarCountLong  = colSumm.MiddleBarCountLong;
                vm.MiddleBarCountShort = colSumm.MiddleBarCountShort;
                vm.ColumnAboveIsCircular = colSumm.IsCircular;
            }

            if (classifiedFType == FoundationSubtype.Strip)
            {
                // Wall detection is best effort: an exception is only logged, and the dialog still
                // opens with its default layer choice.
                try
                {
                    var walls = ElementGeometryExtractor.GetWallAboveSummary(doc, element);
                    if (walls is not null)
                    {
                        // Only a suggestion of exactly 2 layers selects the two-face option; every
                        // other count selects the centred single layer.
                        vm.SelectedStripWallLayers = walls.SuggestedLayers == 2
                            ? "2 layers (one near each face)"
                            : "1 layer (centred)";
                        // The thickness is rounded to whole millimetres, so 199.6 mm becomes 200.
                        vm.WallThicknessMm = (int)System.Math.Round(walls.ThicknessMm);
                        Logger.Info(
                            $"FoundationCommand: strip {element.Id} wall-above detected " +
                            $"(t={walls.ThicknessMm:F0}mm, h={walls.HeightMm:F0}mm, " +
                            $"L={walls.LengthMm:F0}mm) → defaulting to {walls.SuggestedLayers} layer(s)");
                    }
                    else
                    {
                        Logger.Info(
                            $"FoundationCommand: strip {element.Id} no wall above detected — " +
                            $"keeping dialog default (1 layer).");
                    }
                }
                catch (System.Exception exWall)
                {
                    Logger.Warn(
                        $"FoundationCommand: strip {element.Id} wall-above detection threw: " +
                        $"{exWall.Message}");
                }
            }

            if (classifiedFType == FoundationSubtype.PileCap)
            {
                int nPiles = ElementGeometryExtractor.CountPilesBelow(doc, element);
                // Only pile counts from 1 to 6 preselect a cap type (4 piles gives "4-pile cap");
                // 0 or 7 and above leave the dialog default.
                if (nPiles >= 1 && nPiles <= 6)
                {
                    vm.SelectedPileCapType = $"{nPiles}-pile cap";
                }
            }

            var dialog = new FoundationRebarDialog(vm);
            // ShowDialog returns bool?, so both false and null cancel the command before anything
            // is changed.
            if (dialog.ShowDialog() != true)
                return Result.Cancelled;

            // The populated check can still stop the command here, and its ToDelete list is
            // applied only later, inside the rebar transaction.
            var check = PopulatedCheck.RunSimple(
                doc, element,
                PopulatedCheck.GetElementLabel(geometry, element, "Foundation"));
            if (!check.Proceed)
                return Result.Cancelled;

            // The input reflects the final dialog state; the geometry additions below are set on
            // it rather than on the view model.
            var input = vm.ToInput();

            if (classifiedFType == FoundationSubtype.Strip)
            {
                try
                {
                    // If reading the profile throws, StripBaseProfile stays as ToInput left it,
                    // and the error is only logged.
                    input.StripBaseProfile = ElementGeometryExtractor.GetStripSoffitProfile(element);
                }
                catch (System.Exception exProf)
                {
                    Logger.Warn(
                        $"FoundationCommand: strip {element.Id} soffit-profile read threw: " +
                        $"{exProf.Message}");
                }
            }

            // The condition tests the pile count chosen in the dialog, not the detected subtype,
            // so it applies whenever a three-pile configuration is designed.
            if (input.PileCount == 3)
            {
                try
                {
                    // Fewer than three centroids, or a null result, leaves PileCentroidsXYmm
                    // unset.
                    var pileCentroids = ElementGeometryExtractor.FindPileCentroids(element, 3);
                    if (pileCentroids is not null && pileCentroids.Count >= 3)
                    {
                        // Points are made cap-local by subtracting the bounding-box minimum and
                        // converting feet to mm; a pile 1.5 ft right of Min.X gives x = 457.2. A
                        // null box uses 0 as the origin, so coordinates stay in model units
                        // converted to mm.
                        var bb = element.get_BoundingBox(null);
                        double minX = bb?.Min.X ?? 0.0;
                        double minY = bb?.Min.Y ?? 0.0;
                        const double FtToMm = 304.8; // feet → mm
                        // The flat array interleaves x0, y0, x1, y1 and so on, and Z is dropped.
                        var xy = new double[pileCentroids.Count * 2];
                        for (int i = 0; i < pileCentroids.Count; i++)
                        {
                            xy[i * 2 + 0] = (pileCentroids[i].X - minX) * FtToMm;
                            xy[i * 2 + 1] = (pileCentroids[i].Y - minY) * FtToMm;
                        }
                        input.PileCentroidsXYmm = xy;
                        // The log reads indices 0 to 5, which the Count >= 3 guard above
                        // guarantees exist.
                        Logger.Info(
                            $"FoundationCommand: cap {element.Id} 3-pile centroids (cap-local mm): " +
                            $"[{xy[0]:F0},{xy[1]:F0}], [{xy[2]:F0},{xy[3]:F0}], [{xy[4]:F0},{xy[5]:F0}]");
                    }
                    else
                    {
                        Logger.Warn(
                            $"FoundationCommand: cap {element.Id} pile centroid detection " +
                            $"returned {pileCentroids?.Count ?? 0} centroids — engine will use " +
                            $"equilateral fallback");
                    }
                }
                catch (System.Exception exPile)
                {
                    Logger.Warn(
                        $"FoundationCommand: cap {element.Id} pile centroid detection threw: " +
                        $"{exPile.Message}");
                }

                // This try is separate from the centroid step, so a failure in one does not skip
                // the other.
                try
                {
                    var outline = ElementGeometryExtractor.FindCapPlanOutlineXY(element);
                    // At least three vertices are needed to form a plan polygon; the same
                    // cap-local millimetre conversion is applied, and dbg only collects text for
                    // the log.
                    if (outline is not null && outline.Count >= 3)
                    {
                        var bb = element.get_BoundingBox(null);
                        double minX = bb?.Min.X ?? 0.0;
                        double minY = bb?.Min.Y ?? 0.0;
                        const double FtToMm = 304.8;
                        var xyMm = new double[outline.Count * 2];
                        var dbg = new System.Text.StringBuilder();
                        for (int i = 0; i < outline.Count; i++)
                        {
                            xyMm[i * 2 + 0] = (outline[i].X - minX) * FtToMm;
                            xyMm[i * 2 + 1] = (outline[i].Y - minY) * FtToMm;
                            if (i > 0) dbg.Append(", ");
                            dbg.Append($"[{xyMm[i * 2 + 0]:F0},{xyMm[i * 2 + 1]:F0}]");
                        }
                        input.CapOutlineXYmm = xyMm;
                        Logger.Info(
                            $"FoundationCommand: cap {element.Id} plan outline ({outline.Count} verts, cap-local mm): {dbg}");
                    }
                    else
                    {
                        Logger.Warn(
                            $"FoundationCommand: cap {element.Id} plan outline extraction returned " +
                            $"{outline?.Count ?? 0} vertices — engine will use bbox fallback");
                    }
                }
                catch (System.Exception exOutline)
                {
                    Logger.Warn(
                        $"FoundationCommand: cap {element.Id} cap outline extraction threw: " +
                        $"{exOutline.Message}");
                }
            }

            // The output is cached before the strip splitting below runs on it.
            var output = new FoundationRebarEngine().Design(input);
            Core.Codes.LastOutputCache.Set(output);

            if (classifiedFType == FoundationSubtype.Strip)
            {
                Logger.Info("STRIP-STEP build v4 — starters+lacers split per segment, longitudinals no-overshoot.");
                // The step splitter receives both output and input and runs only for strips.
                RenvaRix.Core.Rules.FoundationStepSplitter.SplitSteppedStrip(output, input);
            }

            if (classifiedFType == FoundationSubtype.Strip &&
                input.StripBaseProfile is not null)
            {
                if (output.Warnings is not null)
                {
                    // The step depth is the spread of BaseVMm across regions; for example, regions
                    // at -1200 and -1500 give 300 mm and are listed. Fewer than two regions, or a
                    // spread under 1 mm, is reported as flat, and a null Warnings list skips the
                    // diagnostics entirely.
                    int n = input.StripBaseProfile.Count;
                    double depth = n <= 1
                        ? 0.0
                        : input.StripBaseProfile.Max(p => p.BaseVMm)
                          - input.StripBaseProfile.Min(p => p.BaseVMm);
                    if (n <= 1 || depth < 1.0)
                    {
                        output.Warnings.Add(
                            $"Strip soffit[diag]: FLAT — {n} region(s), no steps detected.");
                    }
                    else
                    {
                        output.Warnings.Add(
                            $"Strip soffit[diag]: {n} step region(s) (u along length, soffitZ abs mm):");
                        foreach (var s in input.StripBaseProfile)
                        {
                            output.Warnings.Add(
                                $"   u[{s.UStartMm:F0}..{s.UEndMm:F0}]  soffitZ={s.BaseVMm:F0}");
                        }
                    }
                }
            }

            // Assimilate merges the inner transaction into a single undo entry; if an exception
            // occurs first, disposing the started transaction rolls its changes back.
            using var tg = new TransactionGroup(doc, "RenvaRix — Foundation");
            tg.Start();

            using (var t = new Transaction(doc, "Create Foundation Rebar"))
            {
                t.Start();
                // The preprocessor is attached before any deletion or creation so that it covers
                // failures raised when this transaction commits.
                SilentRebarFailurePreprocessor.Attach(t);
                // Deleting the old rebar and creating the new rebar happen in the same
                // transaction, so one undo reverts both.
                PopulatedCheck.ApplyDeletions(doc, check.ToDelete);

                var creator = new RebarCreator(doc);
                creator.CreateFromOutput(output, element);

                t.Commit();
            }

            tg.Assimilate();

            // Metrics are stamped after the group is assimilated, outside any transaction started
            // by this command.
            HostMetricsHelper.StampHostMetrics(output, element);

            var summaryVm = new RebarSummaryViewModel(output);
            var summaryWindow = new RebarSummaryDialog(summaryVm);
            summaryWindow.ShowDialog();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Revit shows the message to the user when Failed is returned.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
