/*
 * Runs a batch nominal-rebar pass in Revit. It takes elements from the static hand-off properties
 * or an interactive pick, drops floors, confirms large batches and orders the rest bottom-up. It
 * converts them to BatchElement inputs and adds column, wall and beam neighbourhood data to each.
 * A level-name filter can mark lifts to skip. The propagation dialog then collects settings, and
 * the engine computes every result before the model changes. Placement runs inside one transaction
 * group, with one transaction per element, and ends with a summary dialog of counts and review
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Core.Engines;
using RenvaRix.Revit.Codes;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.ViewModels;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands
{
    /// <summary>
    /// Manual transaction mode lets Execute open its own transactions: a group for the whole run,
    /// plus a clearing transaction and a placement transaction per element.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class BatchNominalCommand : IExternalCommand
    {
        /// <summary>
        /// Elements pre-selected by the Batch Filter. When non-null the
        /// PickObjects prompt is skipped entirely. Consumed and cleared at
        /// entry; null on every other invocation path.
        /// </summary>
        internal static List<Element> PreselectedElements { get; set; }

        /// <summary>
        /// Companion to <see cref="PreselectedElements"/>: the host levels
        /// the Batch Filter had ticked (by name) when the elements were
        /// queued. When set, any lift whose Z span contains none of those
        /// levels is marked <c>Skip</c>. Null on every other invocation
        /// path.
        /// </summary>
        internal static HashSet<string> PreselectedLevelFilter { get; set; }

        /// <summary>
        /// Chip-state hand-off from the Batch Filter flow. null = keep the
        /// dialog defaults. Non-null = set the Follow Above / Starter bars
        /// switches of the propagation dialog. Consumed and cleared when the
        /// dialog is built.
        /// </summary>
        internal static bool? PreselectedFollowAbove { get; set; }
        /// <summary>
        /// Applied to StarterBarsEnabled on its own, so either switch may be handed off without the
        /// other. Like PreselectedFollowAbove, it is cleared only where the view model is built, so
        /// a return before the dialog leaves it set for the next run.
        /// </summary>
        internal static bool? PreselectedStarterBars { get; set; }

        /// <summary>
        /// Gathers and enriches the inputs, runs the engine once for all of them, then places each
        /// successful result in its own transaction. Returns Cancelled on a pick cancel, an empty
        /// selection, a declined large-batch prompt or a closed dialog. Returns Failed, with
        /// message set, when an exception escapes.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            var uiDoc = uiApp.ActiveUIDocument;
            var doc = uiDoc.Document;
            // Called before any element is read or converted, so everything later in Execute runs
            // after it for this document.
            ActiveSettingsStore.Load(doc);

            // Declared outside the try so that the outer catch can still shut down the progress
            // window's thread when an exception escapes mid-run.
            BatchProgressWindow progressWindow = null;
            try
            {
                // Preselected fast path from the Batch Filter, else the
                // native multi-select prompt.
                List<Element> elementsToPropagate;
                HashSet<string> levelFilter = null;

                // An empty preselected list counts as no hand-off and falls through to the pick
                // prompt. Only this branch reads and clears the level filter, so a picked
                // selection never has lifts pre-skipped.
                if (PreselectedElements != null && PreselectedElements.Count > 0)
                {
                    // Copied into a local list before the static is cleared, because later steps
                    // reassign this variable with filtered and sorted lists.
                    elementsToPropagate = PreselectedElements.ToList();
                    PreselectedElements = null;
                    levelFilter = PreselectedLevelFilter;
                    PreselectedLevelFilter = null;
                    Logger.Info(
                        $"BatchNominal: using {elementsToPropagate.Count} preselected " +
                        $"element(s) from BatchFilterCommand (no PickObjects prompt)" +
                        (levelFilter != null && levelFilter.Count > 0
                            ? $", level filter = [" + string.Join(",", levelFilter) + "]"
                            : ""));
                }
                else
                {
                    try
                    {
                        // StructuralElementFilter limits what the user can pick. Pressing Esc
                        // makes PickObjects throw OperationCanceledException, which is turned into
                        // Result.Cancelled below without any message.
                        var refs = uiDoc.Selection.PickObjects(
                            ObjectType.Element,
                            new StructuralElementFilter(),
                            "Select structural elements for nominal rebar propagation (Enter to finish)");
                        // Maps each picked reference back to its Element so both input paths yield
                        // the same List<Element> shape.
                        elementsToPropagate = refs.Select(r => doc.GetElement(r.ElementId)).ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }
                }

                // Filter out floors / slabs — slab reinforcement is under
                // construction. Surface a clear message if the selection
                // contained only slabs.
                int slabsDropped = elementsToPropagate.Count(el => el is Floor);
                // Floors are counted before they are removed, so the empty-selection message and
                // the final summary can both report how many slabs were dropped.
                if (slabsDropped > 0)
                {
                    elementsToPropagate = elementsToPropagate
                        .Where(el => !(el is Floor))
                        .ToList();
                    Logger.Info(
                        $"Batch nominal: dropped {slabsDropped} slab(s) — " +
                        $"slab engine under construction, will be released in a " +
                        $"future version.");
                }

                // Reached when nothing was picked or everything was a floor. For example, 3 floors
                // and nothing else gives slabsDropped = 3 and the slabs-only message rather than
                // "No elements selected."
                if (elementsToPropagate.Count == 0)
                {
                    NotificationDialog.ShowInfo(
                        "RenvaRix",
                        slabsDropped > 0
                            ? $"Only slabs were selected ({slabsDropped}). The slab " +
                              $"engine is under construction — please select foundations, " +
                              $"columns, walls, beams, or pile caps."
                            : "No elements selected.",
                        uiApp.MainWindowHandle);
                    // Cancelled rather than Failed, because nothing was attempted.
                    return Result.Cancelled;
                }

                // Large-batch confirmation: one "Proceed | Cancel" prompt
                // before a big run; below the threshold the run goes
                // straight through.
                const int LargeBatchAdvisoryThreshold = 150;
                // The prompt appears at 150 elements or more: 149 goes straight through and 150
                // asks. Declining returns before any dialog or model change.
                if (elementsToPropagate.Count >= LargeBatchAdvisoryThreshold)
                {
                    bool gateProceed = NotificationDialog.ShowConfirm(
                        "RenvaRix — Large Batch",
                        $"You're about to reinforce {elementsToPropagate.Count} elements.\n\n" +
                        "A live progress window shows the percentage and an estimated time " +
                        "remaining, and you can cancel from it at any point. The Revit model " +
                        "view stays busy while bars are placed, so larger selections may take " +
                        "a few minutes to finish.",
                        uiApp.MainWindowHandle,
                        "Proceed",
                        "Cancel",
                        null,
                        null,
                        "#C8102E");
                    if (!gateProceed) return Result.Cancelled;
                }

                // Sort by element bottom elevation ASCENDING (lowest first),
                // so foundations below a column are detailed before the
                // column that consults them for starters.
                try
                {
                    // Sorts on the bounding-box minimum Z in Revit internal feet. An element with
                    // no bounding box, or one whose read throws, sorts as 0.0. OrderBy is stable,
                    // so elements at equal Z keep their selection order. The list is only replaced
                    // once ToList completes, so the catch below leaves the earlier order in place.
                    elementsToPropagate = elementsToPropagate
                        .OrderBy(el => { try { var bb = el?.get_BoundingBox(null); return bb?.Min.Z ?? 0.0; } catch { return 0.0; } })
                        .ToList();
                }
                catch (Exception orderEx)
                {
                    Logger.Warn(
                        $"Bottom-up ordering failed ({orderEx.Message}); " +
                        $"processing in selection order — starters may miss " +
                        $"columns whose neighbour below is not yet detailed.");
                }

                // Build BatchElements — same conversion path as the filter.
                var elementInputs = elementsToPropagate
                    .Select(el => ElementGeometryExtractor.ToBatchElement(el))
                    .Where(be => be != null)
                    .Cast<BatchElement>()
                    .ToList();

                // Column neighbourhood detection: foundation below, column
                // above, starter candidates, lifts.
                foreach (var bi in elementInputs)
                {
                    // Only inputs whose ElementType is "Column", in any case, get the foundation,
                    // column-above, starter and lift data. Other types pass through unchanged.
                    if (!string.Equals(bi.ElementType, "Column", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // ElementId is held as a string on BatchElement. A value that does not parse
                    // leaves the column's neighbourhood fields at their defaults.
                    if (!long.TryParse(bi.ElementId, out var cid)) continue;
                    var cEl = doc.GetElement(new ElementId((int)cid));
                    if (cEl == null) continue;
                    bi.HasFoundationBelow = HostMetricsHelper.HasFoundationBelow(doc, cEl);
                    bi.HasColumnAbove     = HostMetricsHelper.HasColumnAbove(doc, cEl);

                    // One cover-aware downward scan feeds both the starter
                    // slab geometry and the element-below dimensions.
                    bool infIsCircular = string.Equals(
                        bi.SectionSubtype, "Circular", StringComparison.OrdinalIgnoreCase);
                    // Cover, nominal bar diameter and link diameter are worked out here only to
                    // feed the downward scan. The link diameter is derived from the bar diameter,
                    // and the column width is passed again as the last dimension argument.
                    double infCoverMm =
                        HostMetricsHelper.ProjectCoverMm(doc, cEl);
                    int infBarDia = Core.Geometry.ColumnCageLayout.NominalBarDiameterMm(
                        infIsCircular, bi.Width, bi.Depth, bi.Width);
                    int infLinkDia = Core.Geometry.ColumnCageLayout.NominalLinkDiameterMm(infBarDia);
                    // One downward scan returns both the slab under the column (soffit, thickness,
                    // starter positions) and the element below it (shape, size, rotation, offset).
                    // Its fields are copied one-to-one onto the input below.
                    var infScan = HostMetricsHelper.LogStarterCandidatesDown(
                        doc, cEl, infCoverMm, infLinkDia, infBarDia,
                        infIsCircular, bi.Width, bi.Depth, bi.Width);
                    bi.StarterSlabFound    = infScan.SlabFound;
                    bi.StarterSoffitZMm    = infScan.SoffitZMm;
                    bi.StarterSlabThkMm    = infScan.SlabThicknessMm;
                    bi.StarterPositionsUV  = infScan.PositionsUV;
                    bi.StarterBelowFound       = infScan.BelowFound;
                    bi.StarterBelowIsCircular  = infScan.BelowIsCircular;
                    bi.StarterBelowWidthMm     = infScan.BelowWidthMm;
                    bi.StarterBelowDepthMm     = infScan.BelowDepthMm;
                    bi.StarterBelowDiaMm       = infScan.BelowDiaMm;
                    bi.StarterBelowRelRotDeg   = infScan.BelowRelRotDeg;
                    bi.StarterBelowOffsetUMm   = infScan.BelowOffsetUMm;
                    bi.StarterBelowOffsetVMm   = infScan.BelowOffsetVMm;

                    if (bi.HasColumnAbove)
                    {
                        // Read only when a column above was detected, so every Above* field stays
                        // at its default for top-of-stack columns.
                        var above = HostMetricsHelper.GetColumnAboveDimensions(doc, cEl);
                        bi.AboveIsCircular       = above.IsCircular;
                        bi.AboveRealWidthMm      = above.RealWidthMm;
                        bi.AboveRealDepthMm      = above.RealDepthMm;
                        bi.AboveRealDiameterMm   = above.RealDiameterMm;
                        bi.AboveLocalEccXMm      = above.LocalEccXMm;
                        bi.AboveLocalEccYMm      = above.LocalEccYMm;
                        // Rotation of the upper column relative to this one. For example, an upper
                        // column at 30° over a lower one at 10° gives 20°.
                        bi.AboveRelRotationDeg   = above.UpperRotDeg - above.LowerRotDeg;
                        bi.AboveCentroidInside   = above.CentroidInside;
                        // Slant-following handoff.
                        bi.AboveIsSlanted        = above.KinkAngleDeg > 1.0;
                        bi.AboveRakeDeg          = above.KinkAngleDeg;
                        bi.AboveSlantDxLocal     = above.KinkLocalDX;
                        bi.AboveSlantDyLocal     = above.KinkLocalDY;
                        bi.AboveSlantDz          = above.KinkLocalDZ;
                        // Orientation frame of the column above.
                        bi.AboveAxisWx           = above.AxisWx;
                        bi.AboveAxisWy           = above.AxisWy;
                        bi.AboveAxisWz           = above.AxisWz;
                        bi.AboveSecXWx           = above.SecXWx;
                        bi.AboveSecXWy           = above.SecXWy;
                        bi.AboveSecXWz           = above.SecXWz;
                        // Joint centre in world X/Y.
                        bi.AboveJointWxMm        = above.BaseCentreXMm;
                        bi.AboveJointWyMm        = above.BaseCentreYMm;
                        {
                            // This block only writes a diagnostic log line and changes no input
                            // field. The lower size comes from the bounding box converted from
                            // feet to mm. concentricD_W is the half difference of widths: a 600 mm
                            // lower column under a 400 mm column above gives 100 mm.
                            var obb = cEl.get_BoundingBox(null);
                            double obw = obb != null ? (obb.Max.X - obb.Min.X) * Core.Constants.FeetToMm : 0.0;
                            double obd = obb != null ? (obb.Max.Y - obb.Min.Y) * Core.Constants.FeetToMm : 0.0;
                            bool isCirc = above.DiameterMm > 0;
                            double ecc = Math.Sqrt(
                                above.EccentricXMm * above.EccentricXMm
                                + above.EccentricYMm * above.EccentricYMm);
                            Logger.Info(
                                $"DiagFollowAbove: col={bi.Mark} " +
                                $"lower(bbox)={obw:F0}x{obd:F0} | " +
                                $"above.found={above.Found} " +
                                $"above={(above.Found ? (isCirc ? $"CIRC ø{above.DiameterMm:F0}" : $"RECT {above.WidthMm:F0}x{above.DepthMm:F0}") : "-")} | " +
                                $"ecc(dX={above.EccentricXMm:F0}, dY={above.EccentricYMm:F0}, |e|={ecc:F0}mm) | " +
                                $"shapeChange={above.ShapeChange} | " +
                                $"concentricD_W={(above.Found ? ((obw - above.WidthMm) / 2.0) : 0.0):F0}mm");
                        }
                    }
                    if (bi.HasFoundationBelow)
                    {
                        // Length, width, depth and cover of the footing are copied only when a
                        // foundation below was found; otherwise they keep their defaults.
                        var fbDims = HostMetricsHelper.GetFoundationBelowDimensions(doc, cEl);
                        bi.FoundationBelowLengthMm = fbDims.LengthMm;
                        bi.FoundationBelowWidthMm  = fbDims.WidthMm;
                        bi.FoundationBelowDepthMm  = fbDims.DepthMm;
                        bi.FoundationBelowCoverMm  = fbDims.CoverMm;
                    }
                    Logger.Info(
                        $"Batch column {bi.Mark}: " +
                        $"HasFoundationBelow={bi.HasFoundationBelow}, " +
                        $"HasColumnAbove={bi.HasColumnAbove}" +
                        (bi.HasFoundationBelow
                            ? $", Foundation L×W×D = " +
                              $"{bi.FoundationBelowLengthMm:F0}×{bi.FoundationBelowWidthMm:F0}×{bi.FoundationBelowDepthMm:F0}mm"
                            : ""));

                    // Capture the top-slab thickness once per column, sampled
                    // at the topmost lift.
                    var preLifts = HostMetricsHelper.GetColumnLifts(doc, cEl);
                    // The top-slab thickness is taken from the last entry of the lift list,
                    // whatever the lift count, including a single lift.
                    if (preLifts.Count > 0)
                    {
                        var top = preLifts[preLifts.Count - 1];
                        bi.TopSlabThicknessMm = top.SlabAboveThicknessMm;
                        Logger.Info($"  Top-slab thickness above column = {bi.TopSlabThicknessMm:F0} mm");
                    }

                    // Lift detection — populates bi.Lifts so the propagation
                    // layer emits each lift's rebar with the per-lift rules.
                    if (preLifts.Count <= 1)
                    {
                        // A column with 0 or 1 lifts leaves bi.Lifts empty. The level filter later
                        // ignores inputs with no lifts, so such a column is never pre-skipped.
                        Logger.Info($"  Lift detection: {bi.Mark} is a single-lift column (no intervening slabs detected).");
                    }
                    else
                    {
                        // Only columns with two or more lifts get BatchLift entries, one per
                        // detected lift, carrying the Z span, bottom/top flags and slab thickness
                        // above.
                        Logger.Info($"  Lift detection: {bi.Mark} spans {preLifts.Count} lifts " +
                                    $"— batch will auto-emit each lift:");
                        foreach (var L in preLifts)
                        {
                            Logger.Info($"    • {L.DisplayName}" +
                                        (L.IsBottomLift ? "  [BOTTOM]" : "") +
                                        (L.IsTopLift    ? "  [TOP]"    : "") +
                                        $"  slabAbove={L.SlabAboveThicknessMm:F0}mm");
                            // Each BatchLift starts with Skip left at its default. Only the level
                            // filter below sets it.
                            bi.Lifts.Add(new BatchLift
                            {
                                Index                = L.Index,
                                ZBottomMm            = L.ZBottomMm,
                                ZTopMm               = L.ZTopMm,
                                IsBottomLift         = L.IsBottomLift,
                                IsTopLift            = L.IsTopLift,
                                SlabAboveThicknessMm = L.SlabAboveThicknessMm,
                            });
                        }
                    }
                }

                // Wall foundation / wall-above / lift detection.
                foreach (var bi in elementInputs)
                {
                    // Wall pass. It is separate from the column pass but uses the same id parsing
                    // and skips unresolved elements in the same way.
                    if (!string.Equals(bi.ElementType, "Wall", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!long.TryParse(bi.ElementId, out var wid)) continue;
                    var wEl = doc.GetElement(new ElementId((int)wid));
                    if (wEl == null) continue;

                    bi.HasFoundationBelow = HostMetricsHelper.HasFoundationBelowWall(doc, wEl);
                    // For walls, HasColumnAbove holds "a wall above" rather than a column, so code
                    // that reads the flag must check ElementType.
                    bi.HasColumnAbove     = HostMetricsHelper.HasWallAbove(doc, wEl);   // wall-above
                    // The footprint is only queried when a wall above exists and is null
                    // otherwise. The log below prints each interval as [start-end].
                    bi.WallAboveFootprintU = bi.HasColumnAbove
                        ? HostMetricsHelper.WallAboveFootprintU(doc, wEl) : null;
                    Logger.Info(
                        $"Batch wall {bi.Mark}: " +
                        $"HasFoundationBelow={bi.HasFoundationBelow}, " +
                        $"HasWallAbove={bi.HasColumnAbove}"
                        + (bi.WallAboveFootprintU != null && bi.WallAboveFootprintU.Count > 0
                            ? $", footprintU="
                              + string.Join(";", bi.WallAboveFootprintU.ConvertAll(
                                  iv => $"[{iv.Item1:F0}-{iv.Item2:F0}]"))
                            : ""));

                    var preLifts = HostMetricsHelper.GetWallLifts(doc, wEl);
                    // For walls, a single lift is only logged here; the loop after this block
                    // still adds it to bi.Lifts.
                    if (preLifts.Count <= 1)
                    {
                        string liftInfo = preLifts.Count == 1
                            ? $" slabAbove={preLifts[0].SlabAboveThicknessMm:F0}mm IsTop={preLifts[0].IsTopLift}"
                            : "";
                        Logger.Info($"  Lift detection: {bi.Mark} is a single-lift wall.{liftInfo}");
                    }
                    else
                    {
                        Logger.Info($"  Lift detection: {bi.Mark} spans {preLifts.Count} lifts:");
                        foreach (var L in preLifts)
                        {
                            Logger.Info($"    • {L.DisplayName}" +
                                        (L.IsBottomLift ? "  [BOTTOM]" : "") +
                                        (L.IsTopLift    ? "  [TOP]"    : "") +
                                        $"  slabAbove={L.SlabAboveThicknessMm:F0}mm");
                        }
                    }
                    // Unlike columns, walls get a BatchLift for every detected lift, including a
                    // single one. The level filter can therefore skip a single-lift wall but not a
                    // single-lift column.
                    foreach (var L in preLifts)
                    {
                        bi.Lifts.Add(new BatchLift
                        {
                            Index                = L.Index,
                            ZBottomMm            = L.ZBottomMm,
                            ZTopMm               = L.ZTopMm,
                            IsBottomLift         = L.IsBottomLift,
                            IsTopLift            = L.IsTopLift,
                            SlabAboveThicknessMm = L.SlabAboveThicknessMm,
                        });
                    }
                }

                // Auto-skip filter — apply level-name pre-skip if any.
                if (levelFilter != null && levelFilter.Count > 0)
                {
                    // Build name → ElevationMm lookup once, then keep a lift
                    // only if a selected level's elevation lies within its
                    // Z span (±1mm).
                    var levelNameToElev = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    // Level names are keyed case-insensitively, and a repeated name keeps the last
                    // elevation seen. If the collector throws, the lookup stays empty and every
                    // lift below is marked Skip.
                    try
                    {
                        foreach (var lv in new FilteredElementCollector(doc)
                                                 .OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>())
                        {
                            if (lv != null && !string.IsNullOrEmpty(lv.Name))
                                levelNameToElev[lv.Name] = lv.Elevation * Core.Constants.FeetToMm;
                        }
                    }
                    catch { }

                    var selectedElevsMm = new List<double>();
                    // Selected names with no matching level are dropped without notice, so they
                    // cannot keep any lift.
                    foreach (var nm in levelFilter)
                    {
                        if (levelNameToElev.TryGetValue(nm, out double e))
                            selectedElevsMm.Add(e);
                    }

                    int preSkipped = 0;
                    const double ZTolMm = 1.0;
                    foreach (var bi in elementInputs)
                    {
                        // Inputs without lifts (beams, foundations, single-lift columns) are left
                        // untouched by the level filter.
                        if (bi.Lifts == null || bi.Lifts.Count == 0) continue;
                        foreach (var lift in bi.Lifts)
                        {
                            bool inRange = false;
                            foreach (var elevMm in selectedElevsMm)
                            {
                                // A lift is kept when any selected level lies within its Z span
                                // widened by 1 mm each side. For a lift from 3000 to 6000 mm, a
                                // level at 6000.5 keeps it and one at 6002 does not. A level at a
                                // shared boundary keeps both the lift below and the lift above.
                                if (elevMm >= (lift.ZBottomMm - ZTolMm) &&
                                    elevMm <= (lift.ZTopMm + ZTolMm))
                                {
                                    inRange = true;
                                    break;
                                }
                            }
                            if (!inRange)
                            {
                                // Skip is only set here, never cleared, so the flag reaches the
                                // engine through elementInputs.
                                lift.Skip = true;
                                preSkipped++;
                            }
                        }
                    }
                    if (preSkipped > 0)
                    {
                        Logger.Info(
                            $"BatchFilter level filter: marked {preSkipped} " +
                            $"lift(s) Skip=true (lift Z range outside selected levels).");
                    }
                }

                // Beam integral slab detection — slabs cast with the beam
                // deepen the effective section.
                foreach (var bi in elementInputs)
                {
                    if (!string.Equals(bi.ElementType, "Beam", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!long.TryParse(bi.ElementId, out var bid)) continue;
                    var bEl = doc.GetElement(new ElementId((int)bid));
                    if (bEl == null) continue;

                    // Item1 is the slab thickness above the beam and Item2 the thickness below.
                    // Both are stored even when zero, and the log line only appears when either is
                    // positive.
                    var integral = HostMetricsHelper.GetIntegralSlabThicknesses(doc, bEl);
                    bi.IntegralSlabAboveMm = integral.Item1;
                    bi.IntegralSlabBelowMm = integral.Item2;
                    if (integral.Item1 > 0.0 || integral.Item2 > 0.0)
                    {
                        Logger.Info(
                            $"Batch beam {bi.Mark}: integral slab — " +
                            $"above={integral.Item1:F0}mm, below={integral.Item2:F0}mm. " +
                            $"Engine will use deeper effective section.");
                    }
                }

                // Show dialog.
                var vm = new BatchPropagationViewModel(elementInputs);
                // Chip-state hand-off from the Batch Filter flow (see
                // PreselectedFollowAbove). Without a hand-off the
                // constructor defaults stay.
                if (PreselectedFollowAbove.HasValue)
                {
                    // The hand-off overrides the view model's constructor defaults before the
                    // dialog reads them. Each static is cleared right after use, so the next run
                    // starts from the defaults.
                    vm.FollowAboveEnabled = PreselectedFollowAbove.Value;
                    PreselectedFollowAbove = null;
                }
                if (PreselectedStarterBars.HasValue)
                {
                    vm.StarterBarsEnabled = PreselectedStarterBars.Value;
                    PreselectedStarterBars = null;
                }
                var dlg = new BatchPropagationDialog(vm);
                // ShowDialog returns false or null when the dialog is closed without confirming.
                // Both cancel the run before the engine is called.
                if (dlg.ShowDialog() != true)
                    return Result.Cancelled;

                // Compute all outputs up front.
                var settings = vm.ToBatchSettings();
                var engine = new BatchPropagationEngine();
                IReadOnlyList<BatchResult> results = null;
                vm.IsProcessing = true;
                // The engine computes every result before any transaction opens, reporting
                // progress through the view model. Model changes only start once all outputs
                // exist.
                results = engine.Process(elementInputs, settings,
                    (i, total, mark) => vm.ReportProgress(i, total, mark));
                vm.IsProcessing = false;
                // Caches the output of the last successful result, if there is one. A batch with
                // no successes leaves the cache as it was.
                if (results.LastOrDefault(r => r.Success) is { } lastDesigned) RenvaRix.Core.Codes.LastOutputCache.Set(lastDesigned.Output);
                // Engine-side totals (successes, failures, bars, mass, warnings) come from here.
                // Placement-side counters are kept separately in the loop below.
                var summary = BatchPropagationEngine.Summarise(results);

                // Every clearing and placement transaction opens inside this group. Assimilate at
                // the end merges them into one undo entry named with the element count.
                using (var tg = new TransactionGroup(doc,
                    $"RenvaRix RevitRebar — Batch Nominal ({elementsToPropagate.Count} elements)"))
                {
                    tg.Start();

                    int fullySkipped = 0;
                    int partiallySkipped = 0;
                    var skippedDetails = new List<string>();
                    var editedProfiles = new List<string>();
                    var foundationWarnings = new List<string>();

                    // The progress window runs on its own thread with Revit's main window as
                    // owner, so the placement loop can update it and read CancelRequested without
                    // pumping.
                    progressWindow = BatchProgressWindow.CreateOnOwnThread(uiApp.MainWindowHandle);

                    int suppressedTotal = 0;
                    int outsideHostTotal = 0;
                    int duplicateTotal = 0;
                    int overlapTotal = 0;
                    int cantSolveTotal = 0;
                    int duplicateMarkTotal = 0;
                    int groupEditTotal = 0;
                    int placementErrors = 0;
                    var placementErrorMarks = new List<string>();
                    // -1 means the loop was not cancelled. Any other value is the index reached
                    // when the cancel request was seen.
                    int cancelledAt = -1;

                    for (int idx = 0; idx < results.Count; idx++)
                    {
                        // Cancellation is only checked between elements, so an element being
                        // placed always finishes. Elements already committed stay in the model,
                        // because the group is still assimilated after the break. cancelledAt
                        // counts every result visited, including failed and skipped ones.
                        if (progressWindow != null && progressWindow.CancelRequested)
                        {
                            cancelledAt = idx;
                            Logger.Info($"Batch propagation cancelled by user — stopped after {idx} of {results.Count} element(s).");
                            break;
                        }

                        var result = results[idx];
                        // Results the engine failed on are skipped with no progress update or log
                        // here; they already count in summary.Failed.
                        if (!result.Success) continue;

                        // Integer percentage, so element 3 of 8 shows 3 × 100 / 8 = 37. Math.Max
                        // keeps the divisor at least 1.
                        progressWindow?.UpdateProgress(idx, results.Count,
                            idx * 100 / Math.Max(1, results.Count),
                            "Placing " + result.Element.Mark + "…");
                        PumpUntilIdle(progressWindow);

                        Element host = null;
                        if (long.TryParse(result.Element.ElementId, out var hid))
                            host = doc.GetElement(new ElementId((int)hid));
                        // The host is re-resolved from the stored id, because placement needs the
                        // live Element. An unresolved host is logged and skipped without counting
                        // as a placement error.
                        if (host == null)
                        {
                            Logger.Warn(
                                $"Batch: could not resolve host element for {result.Element.Mark} (id={result.Element.ElementId}) — " +
                                $"skipping placement.");
                            continue;
                        }

                        try
                        {
                            // Only walls are checked for an edited profile. A hit only adds a
                            // summary line and a log warning; the element is still reinforced to
                            // its full rectangular extent, and a throwing check is ignored.
                            if (host is Wall && ElementGeometryExtractor.HasNonRectangularProfile(host, out string profileDesc))
                            {
                                editedProfiles.Add($"{result.Element.Mark} ({host.Category?.Name}) — {profileDesc}");
                                Logger.Warn(
                                    $"Edited profile: {result.Element.Mark} has a {profileDesc}; " +
                                    $"reinforcement follows the full rectangular extent.");
                            }
                        }
                        catch { }

                        // Multi-output results, such as one output per lift, use AllOutputs.
                        // Otherwise the single Output is wrapped. A fresh list is built either
                        // way, so the auto-skip filter and Clear below do not change the engine's
                        // result.
                        List<Core.Models.RebarOutput> outputs =
                            result.AllOutputs == null || result.AllOutputs.Count <= 0
                                ? new List<Core.Models.RebarOutput> { result.Output }
                                : result.AllOutputs.ToList();

                        // Existing bars on the host, ignoring lap legs of a
                        // neighbour's starter bars.
                        var existingBars = HostMetricsHelper.GetExistingRebars(doc, host);
                        // Bars whose mark carries "-START-" are lap legs of a neighbour's
                        // starters. Leaving them out keeps a neighbour's starters from making this
                        // host look already reinforced.
                        var ownBars = existingBars.Where(rb => !IsForeignStarterBar(rb)).ToList();
                        int foreignCount = existingBars.Count - ownBars.Count;
                        if (foreignCount > 0)
                        {
                            Logger.Info(
                                $"Batch: {result.Element.Mark} — ignoring {foreignCount} foreign " +
                                $"starter bar(s) for the auto-skip count (these belong to a " +
                                $"neighbouring wall/column whose lap leg sits in this element).");
                        }

                        // Only bars whose Mark starts with "<host id>." are deleted. For host
                        // 123456, a bar marked "123456.B1" goes and one marked "B1" stays.
                        // Deletion runs in its own transaction inside the group, with the same
                        // silent failure handling as placement.
                        if (settings.ClearExistingBeforePropagate && ownBars.Count > 0)
                        {
                            string hostPrefix = host.Id.ToString() + ".";
                            var toDelete = ownBars
                                .Where(rb => (rb.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "")
                                    .StartsWith(hostPrefix, StringComparison.Ordinal))
                                .Select(rb => rb.Id)
                                .ToList();
                            if (toDelete.Count > 0)
                            {
                                Logger.Info(
                                    $"Batch clear-and-repropagate: {result.Element.Mark} — deleting {toDelete.Count} Zaldedor-created bar(s) before re-propagating " +
                                    $"(host-prefix '{hostPrefix}'). Hand-placed bars kept.");
                                using (var clearTx = new Transaction(doc, "RenvaRix clear " + result.Element.Mark))
                                {
                                    clearTx.Start();
                                    var clearPre = new SilentRebarFailurePreprocessor(true);
                                    var clearOpts = clearTx.GetFailureHandlingOptions();
                                    clearOpts.SetFailuresPreprocessor(clearPre);
                                    clearOpts.SetClearAfterRollback(true);
                                    clearTx.SetFailureHandlingOptions(clearOpts);
                                    doc.Delete(toDelete);
                                    clearTx.Commit();
                                    suppressedTotal += clearPre.SuppressedCount;
                                    groupEditTotal += clearPre.GroupEditCount;
                                }
                                // After a clear, ownBars is rebuilt from only host-prefixed bars,
                                // so hand-placed bars no longer trigger the auto-skip below. If
                                // nothing matched the prefix, ownBars is left as it was and
                                // hand-placed bars still count.
                                ownBars = HostMetricsHelper.GetExistingRebars(doc, host)
                                    .Where(rb => !IsForeignStarterBar(rb))
                                    .Where(rb => (rb.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "")
                                        .StartsWith(hostPrefix, StringComparison.Ordinal))
                                    .ToList();
                            }
                        }

                        // Auto-skip already reinforced hosts (per lift for
                        // multi-lift columns).
                        if (ownBars.Count > 0)
                        {
                            // Columns with more than one output are auto-skipped per lift. Every
                            // other case, including a single-output column, is skipped whole once
                            // any own bar exists.
                            if (string.Equals(result.Element.ElementType, "Column", StringComparison.OrdinalIgnoreCase)
                                && outputs.Count > 1)
                            {
                                var hostLifts = (result.Element.Lifts ?? new List<BatchLift>())
                                    .Select(L => new HostMetricsHelper.ColumnLift
                                    {
                                        Index        = L.Index,
                                        ZBottomMm    = L.ZBottomMm,
                                        ZTopMm       = L.ZTopMm,
                                        IsBottomLift = L.IsBottomLift,
                                        IsTopLift    = L.IsTopLift,
                                    })
                                    .ToList();
                                // Outputs with a negative LiftIndex, with no count entry, or with
                                // a zero count are kept. For example, with 3 lift outputs and
                                // counts {0: 12, 1: 0}, lift 0 is dropped and lifts 1 and 2 are
                                // placed, which logs 1 of 3 skipped.
                                var counts = HostMetricsHelper.CountRebarsPerLift(doc, host, hostLifts);
                                int liftsBefore = outputs.Count;
                                outputs = outputs
                                    .Where(o => o.LiftIndex < 0
                                                || !counts.TryGetValue(o.LiftIndex, out int sc)
                                                || sc == 0)
                                    .ToList();
                                int liftsSkipped = liftsBefore - outputs.Count;
                                if (liftsSkipped > 0)
                                {
                                    Logger.Info(
                                        $"Batch auto-skip: {result.Element.Mark} — {liftsSkipped} of {liftsBefore} lifts already populated, " +
                                        $"propagating remaining {outputs.Count}.");
                                    // A column whose every lift is populated counts as fully
                                    // skipped; otherwise it counts as partially skipped. Each adds
                                    // one detail line for the summary.
                                    if (outputs.Count == 0)
                                    {
                                        fullySkipped++;
                                        skippedDetails.Add(result.Element.Mark + " (all lifts already reinforced)");
                                    }
                                    else
                                    {
                                        partiallySkipped++;
                                        skippedDetails.Add($"{result.Element.Mark} ({liftsSkipped}/{liftsBefore} lifts skipped)");
                                    }
                                }
                            }
                            else
                            {
                                Logger.Info($"Batch auto-skip: {result.Element.Mark} — {ownBars.Count} bar(s) already present, element skipped.");
                                fullySkipped++;
                                skippedDetails.Add($"{result.Element.Mark} ({ownBars.Count} bar(s) present)");
                                // Clearing outputs makes the check below skip the element
                                // entirely.
                                outputs.Clear();
                            }
                        }

                        // Elements left with nothing to place skip the wall and foundation steps
                        // and never open a placement transaction.
                        if (outputs.Count == 0) continue;

                        // Wall openings, stepped base and sloped top.
                        if (result.WallInput != null && host is Wall wall)
                        {
                            try
                            {
                                var openingReport = new List<string>();
                                var baseProfile = new List<WallBaseStep>();
                                var topProfile = new List<WallTopSegment>();
                                result.WallInput.Openings = WallOpeningDetector.Detect(doc, wall, openingReport, baseProfile, topProfile);
                                result.WallInput.BaseProfile = baseProfile;
                                result.WallInput.TopProfile = topProfile;
                                WallOpeningDetector.WriteReport(doc, wall, result.WallInput.Openings, openingReport);
                                // For each output, openings are split first, then the stepped
                                // base, then the sloped top, all from the same wall input.
                                foreach (var o in outputs)
                                {
                                    Core.Rules.WallOpeningSplitter.Apply(o, result.WallInput);
                                    Core.Rules.WallOpeningSplitter.SplitSteppedBase(o, result.WallInput);
                                    Core.Rules.WallOpeningSplitter.SplitSlopedTop(o, result.WallInput);
                                }
                                foreach (var seg in topProfile)
                                {
                                    Logger.Info($"[TopFollowDiag] {result.Element.Mark}: {seg}");
                                }
                                foreach (var o in outputs)
                                {
                                    foreach (var w in o.Warnings)
                                    {
                                        if (w != null && (w.StartsWith("Top-follow") || w.StartsWith("Top profile")))
                                            Logger.Info("[TopFollowDiag] " + result.Element.Mark + ": " + w);
                                    }
                                }
                                int openingCount = result.WallInput.Openings?.Count ?? 0;
                                // The log only appears when there was something to split: an
                                // opening, more than one base run, or a top segment whose Kind is
                                // not the default value.
                                if (openingCount > 0 || baseProfile.Count > 1 || topProfile.Any(t => t.Kind != default))
                                {
                                    Logger.Info($"Batch wall {result.Element.Mark}: split applied — {openingCount} opening(s), {baseProfile.Count} base run(s), {topProfile.Count} top seg(s).");
                                }
                            }
                            catch (Exception splitEx)
                            {
                                // A split failure keeps the batch going, and the outputs are
                                // placed in whatever state they had reached when the exception
                                // hit.
                                Logger.Warn(
                                    $"Batch wall {result.Element.Mark}: opening/step/slope split " +
                                    $"failed (non-fatal): {splitEx.Message}");
                            }
                        }

                        // Foundation geometry checks and strip step split.
                        if (result.FoundationInput != null && host != null)
                        {
                            var subtype = result.FoundationInput.Subtype;
                            Logger.Info(
                                $"Batch foundation {result.Element.Mark}: Subtype={subtype} " +
                                $"PadDepth={result.FoundationInput.PadDepthMm:F0}mm.");
                            try
                            {
                                // A rotated foundation only raises a review warning; the bars are
                                // still generated on world axes.
                                if (ElementGeometryExtractor.IsFoundationRotatedInPlan(host, out double rotDeg))
                                {
                                    foundationWarnings.Add(
                                        $"{result.Element.Mark} — foundation is rotated {rotDeg:F1}° in plan; reinforcement is generated on " +
                                        $"the world X/Y axes and will not align with the concrete");
                                    Logger.Warn(
                                        $"Rotated foundation: {result.Element.Mark} is {rotDeg:F1}° " +
                                        $"off the world axes — placement is axis-aligned, bars will be skewed.");
                                }
                            }
                            catch { }
                            try
                            {
                                string arrangement = result.Element?.PileArrangement ?? string.Empty;
                                // Flags any arrangement starting "NonStandard" and every "Linear-"
                                // form except "Linear-2". For example, "Linear-3" is flagged and
                                // "Linear-2" is not.
                                if (arrangement.StartsWith("NonStandard")
                                    || (arrangement.StartsWith("Linear-") && arrangement != "Linear-2"))
                                {
                                    foundationWarnings.Add(
                                        $"{result.Element.Mark} — pile layout measured as {arrangement}; the engine details it from the pile COUNT, so " +
                                        $"mat and perimeter geometry may not match");
                                    Logger.Warn("PileArrangement non-standard: " + result.Element.Mark + " — " + arrangement);
                                }
                            }
                            catch { }
                            try
                            {
                                string countSource = result.Element?.PileCountSource ?? string.Empty;
                                // A count source starting "DEFAULT" means the engine fell back to
                                // an assumed pile count, which is reported for review.
                                if (countSource.StartsWith("DEFAULT"))
                                {
                                    foundationWarnings.Add(result.Element.Mark + " — pile count could not be determined from geometry or name; assumed 4 (perimeter links and mat layout may be wrong)");
                                    Logger.Warn("PileCount unverified: " + result.Element.Mark + " — " + countSource);
                                }
                            }
                            catch { }
                            try
                            {
                                // CheckCapDepthSanity returns true with a note when the pad depth
                                // looks out of proportion to the host. The note goes into both the
                                // summary list and the log.
                                if (ElementGeometryExtractor.CheckCapDepthSanity(host, result.FoundationInput.PadDepthMm, out string capNote))
                                {
                                    foundationWarnings.Add(result.Element.Mark + " — " + capNote);
                                    Logger.Warn("Cap depth sanity: " + result.Element.Mark + " — " + capNote);
                                }
                            }
                            catch { }

                            // Only Strip foundations get the soffit profile stored and their
                            // outputs split at steps.
                            if (subtype == Core.Models.FoundationSubtype.Strip)
                            {
                                try
                                {
                                    result.FoundationInput.StripBaseProfile = ElementGeometryExtractor.GetStripSoffitProfile(host);
                                    foreach (var o in outputs)
                                    {
                                        Core.Rules.FoundationStepSplitter.SplitSteppedStrip(o, result.FoundationInput);
                                    }
                                    var soffit = result.FoundationInput.StripBaseProfile;
                                    // A soffit counts as stepped when it has more than one region
                                    // and its base levels differ by at least 1 mm. Levels of 0 and
                                    // 0.5 mm log as flat. The split above has already run either
                                    // way.
                                    if (soffit != null && soffit.Count > 1
                                        && soffit.Max(p => p.BaseVMm) - soffit.Min(p => p.BaseVMm) >= 1.0)
                                    {
                                        Logger.Info($"Batch strip {result.Element.Mark}: {soffit.Count} soffit region(s) → step split applied.");
                                    }
                                    else
                                    {
                                        Logger.Info($"Batch strip {result.Element.Mark}: flat soffit ({soffit?.Count ?? 0} region) — no step split.");
                                    }
                                }
                                catch (Exception stripEx)
                                {
                                    Logger.Warn("Batch strip " + result.Element.Mark + ": step split failed (non-fatal): " + stripEx.Message);
                                }
                            }
                            else
                            {
                                try
                                {
                                    // For non-strip subtypes the soffit is read only to warn that
                                    // a stepped base was built without a step split.
                                    var soffit = ElementGeometryExtractor.GetStripSoffitProfile(host);
                                    if (soffit != null && soffit.Count > 1
                                        && soffit.Max(p => p.BaseVMm) - soffit.Min(p => p.BaseVMm) >= 1.0)
                                    {
                                        Logger.Warn(
                                            $"Batch foundation {result.Element.Mark}: STEPPED soffit ({soffit.Count} regions) " +
                                            $"but built as {subtype}, not Strip — step split skipped. Detection tagged it {subtype}.");
                                    }
                                }
                                catch { }
                            }
                        }

                        // Placement — one transaction per element; an error
                        // skips the element and the batch continues.
                        using (var tx = new Transaction(doc, "RevitRebar " + result.Element.Mark))
                        {
                            tx.Start();
                            // Each element gets its own failure preprocessor, whose counts are
                            // added to the batch totals only after a successful commit.
                            var preprocessor = new SilentRebarFailurePreprocessor(true);
                            var options = tx.GetFailureHandlingOptions();
                            options.SetFailuresPreprocessor(preprocessor);
                            options.SetClearAfterRollback(true);
                            tx.SetFailureHandlingOptions(options);
                            var creator = new RebarCreator(doc);
                            try
                            {
                                // RebarCreator places every remaining output on the host. If any
                                // output throws, the whole element's transaction is rolled back,
                                // so an element is never left half-placed.
                                foreach (var o in outputs)
                                {
                                    creator.CreateFromOutput(o, host, null);
                                }
                                tx.Commit();
                            }
                            catch (Exception placeEx)
                            {
                                try
                                {
                                    // Rolls back only while the transaction is still Started,
                                    // since a failed Commit may already have changed its status.
                                    // Errors from the rollback itself are ignored.
                                    if (tx.GetStatus() == TransactionStatus.Started)
                                        tx.RollBack();
                                }
                                catch { }
                                placementErrors++;
                                // Up to 50 failing marks are kept; the summary prints at most 20
                                // of them.
                                if (placementErrorMarks.Count < 50)
                                    placementErrorMarks.Add(result.Element.Mark ?? "?");
                                Logger.Error(
                                    $"Batch placement EXCEPTION on {result.Element.Mark} " +
                                    $"(host {result.Element.ElementId}): {placeEx.Message} — " +
                                    $"element skipped, batch continues.", null);
                                // Progress still moves to idx + 1 for a failed element, so the bar
                                // keeps advancing through errors.
                                progressWindow?.UpdateProgress(idx + 1, results.Count,
                                    (idx + 1) * 100 / Math.Max(1, results.Count),
                                    "Skipped " + result.Element.Mark + " (error)");
                                PumpUntilIdle(progressWindow);
                                continue;
                            }
                            suppressedTotal    += preprocessor.SuppressedCount;
                            outsideHostTotal   += preprocessor.OutsideHostCount;
                            duplicateTotal     += preprocessor.DuplicateCount;
                            overlapTotal       += preprocessor.OverlapCount;
                            cantSolveTotal     += preprocessor.CantSolveShapeCount;
                            duplicateMarkTotal += preprocessor.DuplicateMarkCount;
                            groupEditTotal     += preprocessor.GroupEditCount;
                            progressWindow?.UpdateProgress(idx + 1, results.Count,
                                (idx + 1) * 100 / Math.Max(1, results.Count),
                                "Completed " + result.Element.Mark);
                            PumpUntilIdle(progressWindow);
                        }
                    }

                    // Runs after a normal finish and after a cancel alike, so every committed
                    // element ends up in the single undo entry.
                    tg.Assimilate();
                    progressWindow?.Finish(cancelledAt >= 0
                        ? $"Cancelled — placed {cancelledAt} of {results.Count} element(s)."
                        : "Propagation complete");
                    PumpUntilIdle(progressWindow);

                    // Summary.
                    int autoSkipped = fullySkipped + partiallySkipped;
                    string summaryText =
                        $"Batch propagation complete.\n\n" +
                        $"Elements processed: {summary.TotalElements}\n" +
                        $"Succeeded:          {summary.Succeeded}\n" +
                        $"Failed:             {summary.Failed}\n" +
                        $"Total bars:         {summary.TotalBars}\n" +
                        $"Estimated mass:     {summary.TotalMassKg:F0} kg";

                    // Placement errors are elements that threw inside Revit. They are counted
                    // separately from summary.Failed, which covers engine failures only.
                    if (placementErrors > 0)
                    {
                        summaryText += $"\n\n⚠ Placement errors: {placementErrors} element(s) threw during " +
                                       $"Revit placement and were SKIPPED (batch continued).";
                        if (placementErrorMarks.Count > 0)
                        {
                            summaryText += "\n  Marks: " + string.Join(", ", placementErrorMarks.Take(20)) +
                                           (placementErrorMarks.Count > 20 ? ", …" : "");
                        }
                        summaryText += "\n  Common cause: host inside a multi-instance model group. Review those elements; details in the log.";
                    }
                    if (slabsDropped > 0)
                    {
                        summaryText += $"\n\nSlabs skipped: {slabsDropped} — slab reinforcement is " +
                                       "under construction and will be released in a future version.";
                    }
                    if (autoSkipped > 0)
                    {
                        summaryText += $"\n\nAuto-skipped (already reinforced): {autoSkipped}";
                        if (fullySkipped > 0)
                            summaryText += $"\n  • Fully populated:    {fullySkipped}";
                        if (partiallySkipped > 0)
                            summaryText += $"\n  • Partially populated: {partiallySkipped} (empty lifts propagated)";
                        // At most 8 skip details are listed, followed by a "+N more" line.
                        foreach (var line in skippedDetails.Take(8))
                            summaryText += "\n  – " + line;
                        if (skippedDetails.Count > 8)
                            summaryText += $"\n  – … +{skippedDetails.Count - 8} more";
                    }
                    // The breakdown lines only appear when suppressedTotal is positive. The
                    // clearing transactions add only to suppressedTotal and groupEditTotal.
                    if (suppressedTotal > 0)
                    {
                        summaryText += $"\n\nRevit warnings suppressed: {suppressedTotal}";
                        if (outsideHostTotal > 0)
                        {
                            summaryText += $"\n  • {outsideHostTotal}× \"Rebar placed outside its host\"" +
                                           $"\n      (bars overhanging into slab above or footing below)";
                        }
                        if (duplicateTotal > 0)
                        {
                            summaryText += $"\n  • {duplicateTotal}× \"Identical rebar in the same place\"" +
                                           $"\n      (overlapping bars between lifts / face mats —" +
                                           $"\n      may inflate schedule counts; review if material take-" +
                                           $"\n      offs are critical)";
                        }
                        if (overlapTotal > 0)
                        {
                            summaryText += $"\n  • {overlapTotal}× rebar overlap warnings";
                        }
                        if (duplicateMarkTotal > 0)
                        {
                            summaryText += $"\n  • {duplicateMarkTotal}× duplicate 'Mark' value warnings" +
                                           $"\n      (benign — marks are auto-suffixed; no action needed)";
                        }
                        if (groupEditTotal > 0)
                        {
                            summaryText += $"\n  • {groupEditTotal}× \"group changed outside group edit mode\"" +
                                           $"\n      (host sits in a single-instance model group — Revit" +
                                           $"\n      allows the change; see note below if you use groups)";
                        }
                    }
                    // Reported separately from the suppressed-warnings block, because these bars
                    // were removed rather than just warned about.
                    if (cantSolveTotal > 0)
                    {
                        summaryText += $"\n\n⚠ Rebar shape issues: {cantSolveTotal}× \"Can't solve Rebar Shape\"";
                        summaryText += "\n  Revit could not solve these bars' shape, so they were REMOVED to";
                        summaryText += "\n  let the batch finish — the affected member(s) are MISSING those";
                        summaryText += "\n  bars. Review those elements and report to support@vendor.example.";
                    }
                    if (foundationWarnings.Count > 0)
                    {
                        summaryText += $"\n\n⚠ Foundation geometry needs review: {foundationWarnings.Count}";
                        summaryText += "\n  The pad depth read from these elements is very large for their";
                        summaryText += "\n  plan size. This usually means the family models the PILE as part";
                        summaryText += "\n  of the cap. Reinforcement was generated to the depth shown —";
                        summaryText += "\n  verify the cap depth before issuing the bar bending schedule:";
                        foreach (var line in foundationWarnings.Take(8))
                            summaryText += "\n  – " + line;
                        if (foundationWarnings.Count > 8)
                            summaryText += $"\n  – … +{foundationWarnings.Count - 8} more";
                    }
                    if (editedProfiles.Count > 0)
                    {
                        summaryText += $"\n\n⚠ Edited / non-rectangular profiles: {editedProfiles.Count}";
                        summaryText += "\n  These elements have a sloped/stepped bottom or top. Reinforcement";
                        summaryText += "\n  was generated to the FULL rectangular extent, so bars may extend";
                        summaryText += "\n  beyond the concrete — review and trim manually:";
                        foreach (var line in editedProfiles.Take(8))
                            summaryText += "\n  – " + line;
                        if (editedProfiles.Count > 8)
                            summaryText += $"\n  – … +{editedProfiles.Count - 8} more";
                    }

                    List<string> warningDetails = null;
                    if (summary.Warnings.Count > 0)
                    {
                        // Identical warning texts are grouped and ordered by frequency, and
                        // repeats get a (×n) suffix. For ["A", "A", "B"] the list is "A (×2)",
                        // "B", with a "3 total (2 distinct)" header.
                        var distinctWarnings = summary.Warnings
                            .GroupBy(w => w)
                            .OrderByDescending(g => g.Count())
                            .Select(g => g.Count() > 1 ? $"{g.Key}  (×{g.Count()})" : g.Key)
                            .ToList();
                        summaryText += distinctWarnings.Count != summary.Warnings.Count
                            ? $"\n\nWarnings: {summary.Warnings.Count} total ({distinctWarnings.Count} distinct) — see list below:"
                            : $"\n\nWarnings ({summary.Warnings.Count}) — see list below:";
                        // More than 40 distinct warnings are cut to 40, plus one closing line with
                        // the count of the rest.
                        warningDetails = distinctWarnings.Count > 40
                            ? distinctWarnings.Take(40)
                                .Append($"… +{distinctWarnings.Count - 40} more distinct warning(s) — see C:\\Temp\\RenvaRix_Debug.log")
                                .ToList()
                            : distinctWarnings;
                    }

                    // The progress thread is shut down before the modal summary opens. Errors from
                    // the shutdown are ignored.
                    try { progressWindow?.ShutdownThread(); } catch { }
                    NotificationDialog.ShowInfo(
                        "RenvaRix — Batch Complete",
                        summaryText,
                        uiApp.MainWindowHandle,
                        warningDetails);
                    // Succeeded is returned even when some elements failed or were skipped; those
                    // cases appear only in the summary.
                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                // Revit shows message to the user when a command returns Failed.
                message = ex.Message;
                Logger.Error("BatchNominalCommand failed", ex);
                try { progressWindow?.ShutdownThread(); } catch { }
                return Result.Failed;
            }
        }

        // -------------------------------------------------------------------
        // UI pump helper — deliberately a no-op: the progress window runs on
        // its own thread, so the placement loop never blocks on a pump.
        // -------------------------------------------------------------------
        private static void PumpUntilIdle(System.Windows.Window w)
        {
        }

        /// <summary>
        /// Pushes a dispatcher frame that ends once the window's dispatcher
        /// has processed work queued at the given priority.
        /// </summary>
        private static void PumpAt(System.Windows.Window w,
            System.Windows.Threading.DispatcherPriority priority)
        {
            // Any dispatcher error is swallowed, so a failed pump returns at once.
            try
            {
                var frame = new DispatcherFrame();
                // The queued action ends the frame, so PushFrame returns once the dispatcher has
                // reached work at this priority.
                w.Dispatcher.BeginInvoke(priority, new Action(() => { frame.Continue = false; }));
                Dispatcher.PushFrame(frame);
            }
            catch { }
        }

        /// <summary>
        /// True when the bar is an incoming lap leg of a neighbour's starter
        /// bars, i.e. its mark carries a "-START-" segment. Such bars do not
        /// count towards the host's own existing reinforcement.
        /// </summary>
        private static bool IsForeignStarterBar(Element rb)
        {
            // Returns false for a null bar, so it counts as the host's own.
            if (rb == null) return false;
            try
            {
                // Each parameter read has its own try, so a throw on Mark still lets the second
                // field be checked.
                var mk = rb.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (mk != null && mk.HasValue)
                {
                    var v = mk.AsString() ?? string.Empty;
                    // Case-insensitive substring match: a mark like "C12-start-03" counts as
                    // foreign.
                    if (v.IndexOf("-START-", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }
            try
            {
                // The same "-START-" test is repeated on the DOOR_NUMBER built-in parameter, so a
                // tag in either field marks the bar as foreign.
                var cm = rb.get_Parameter(BuiltInParameter.DOOR_NUMBER);
                if (cm != null && cm.HasValue)
                {
                    var v = cm.AsString() ?? string.Empty;
                    if (v.IndexOf("-START-", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }
            // Bars with neither field tagged, or whose reads both threw, count as the host's own.
            return false;
        }

    }
}
