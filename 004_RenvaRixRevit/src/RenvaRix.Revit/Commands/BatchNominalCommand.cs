using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Geometry;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.Views;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.Revit.Commands
{
    /// <summary>
    /// Batch nominal propagation command. Allows user to select multiple structural elements and apply
    /// nominal rebar schedules to all of them in a single operation.
    /// Supports: Columns, Walls, Foundations, Beams.
    /// Three-step workflow: Select elements → Configure global settings → Preview & Execute.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class BatchNominalCommand : IExternalCommand
    {
        // Preselected elements set by BatchFilterCommand (B.08)
        internal static List<Element> PreselectedElements { get; set; }

        // Preselected level filter (B.09) — set by BatchFilterCommand when
        // user picked a level-range filter. Each lift of each element is
        // only included in the batch if one of these levels lies within its
        // Z-range. Case-insensitive.
        internal static HashSet<string> PreselectedLevelFilter { get; set; }

        // Pre-set the Follow-Above / Starter-Bar Confinement toggle state before the
        // BatchPropagationDialog opens, so the user lands on a dialog that already
        // matches the choice made by the caller. Without this the dialog would
        // default to whatever BatchPropagationViewModel ships at.
        internal static bool? PreselectedFollowAbove { get; set; }
        internal static bool? PreselectedStarterBars { get; set; }

        /// <summary>
        /// Order of work: collect and sort the elements, scan host geometry, run the dialog and the
        /// engine, then place the results one transaction per element inside a single group, and
        /// finally show one summary.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Front-bind the active settings to this document — the user's chosen
            // Version/cover/standard drive every placement below. (v1.0.2 Group B)
            RenvaRix.Revit.Codes.ActiveSettingsStore.Load(doc);

            // Live progress window — created on its own UI thread once the
            // long-running propagation starts. Taken OUTSIDE the try so the
            // catch can shut it down if an exception fires mid-run (otherwise
            // it would linger until the user closed it manually).
            BatchProgressWindow progressWindow = null;

            // Any exception not handled further in ends up here. Its message goes back to Revit
            // and the command reports Failed.
            try
            {
                // If BatchFilterCommand pre-selected elements (B.08), reuse them.
                // Otherwise prompt the user to pick via the existing structural filter.
                List<Element> filteredElements;
                HashSet<string> levelFilter = null;
                // The level filter is only read along with a non-empty preselected element list.
                // On the pick path it stays null and no lift is skipped by level.
                if (PreselectedElements != null && PreselectedElements.Count > 0)
                {
                    filteredElements = PreselectedElements.ToList();
                    // Both preselection fields are cleared here. The next run therefore prompts
                    // for a pick unless BatchFilterCommand sets them again.
                    PreselectedElements = null; // one-shot — consume after use
                    levelFilter = PreselectedLevelFilter;
                    PreselectedLevelFilter = null;
                    Logger.Info(
                        $"BatchNominal: using {filteredElements.Count} preselected " +
                        $"element(s) from BatchFilterCommand (no PickObjects prompt)" +
                        (levelFilter != null && levelFilter.Count > 0
                            ? $", level filter = [{string.Join(",", levelFilter)}]"
                            : ""));
                }
                else
                {
                    // No preselection — prompt user to select elements.
                    // Use a selection filter to only pick structural elements supported by this command
                    IList<Reference> selectedRefs;
                    // Pressing Escape in PickObjects throws OperationCanceledException, which is
                    // mapped to Cancelled rather than Failed.
                    try
                    {
                        selectedRefs = uidoc.Selection.PickObjects(
                            ObjectType.Element,
                            new StructuralElementFilter(),
                            "Select structural elements for nominal rebar propagation (Enter to finish)");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }
                    filteredElements = selectedRefs.Select(r => doc.GetElement(r.ElementId)).ToList();
                }

                // Slabs are temporarily excluded — the slab engine is still
                // under development. Drop any floors the user picked (e.g. via
                // pick-whole-level) before doing anything else.
                int slabsDropped = filteredElements.Count(el => el is Floor);
                // Floors are removed after the pick, so a selection that included them still runs
                // on the remaining elements, and the count is reported at the end.
                if (slabsDropped > 0)
                {
                    filteredElements = filteredElements.Where(el => !(el is Floor)).ToList();
                    Logger.Info($"Batch nominal: dropped {slabsDropped} slab(s) — " +
                        "slab engine under construction, will be released in " +
                        "a future version.");
                }

                // The message tells a selection of only slabs apart from an empty one.
                if (filteredElements.Count == 0)
                {
                    NotificationDialog.ShowInfo("RenvaRix",
                        slabsDropped > 0
                            ? $"Only slabs were selected ({slabsDropped}). The slab " +
                              "engine is under construction — please select " +
                              "foundations, columns, walls, beams, or pile caps."
                            : "No elements selected.",
                        commandData.Application.MainWindowHandle);
                    return Result.Cancelled;
                }

                // Heads-up before the windows appear: a big batch runs a long,
                // sequential Revit transaction during which the Revit model
                // view sits blocked. Warn when the selection is large so the
                // user isn't surprised by the busy state.
                if (filteredElements.Count >= 150 &&
                    !NotificationDialog.ShowConfirm("RenvaRix — Large Batch",
                        $"You're about to reinforce {filteredElements.Count} elements.\n\n" +
                        $"A live progress window shows the percentage and an estimated " +
                        $"time remaining, and you can cancel from it at any point. The " +
                        $"Revit model view stays busy while bars are placed, so larger " +
                        $"selections may take a few minutes to finish.",
                        commandData.Application.MainWindowHandle, "Proceed", "Cancel",
                        null, null, "#C8102E"))
                {
                    return Result.Cancelled;
                }

                // ── Bottom-up propagation ──
                // Elements are processed by the lowest Z of their bounding box,
                // so a member's supporting member below has already been
                // detailed (and its new bars are discoverable) when the member
                // is scanned. The per-element auto-skip still makes re-runs
                // idempotent.
                try
                {
                    double MinZ(Element el)
                    {
                        // An element without a bounding box, or one that throws, sorts as Z = 0.
                        // OrderBy is a stable sort, so tied elements keep their selection order.
                        try { return el?.get_BoundingBox(null)?.Min.Z ?? 0.0; }
                        catch { return 0.0; }
                    }
                    // The order matters because placement later walks the engine results in this
                    // same sequence. A support below is committed before the member above it is
                    // scanned.
                    filteredElements = filteredElements
                        .OrderBy(MinZ)
                        .ToList();
                }
                catch (Exception exSort)
                {
                    Logger.Warn($"Bottom-up ordering failed ({exSort.Message}); " +
                        "processing in selection order — starters may miss " +
                        "columns whose neighbour below is not yet detailed.");
                }

                // Convert to BatchElement list
                var batchElements = filteredElements
                    .Select(el => ElementGeometryExtractor.ToBatchElement(el))
                    .Where(be => be != null)
                    .ToList();

                // Follow-Above scanning — computes corrected geometry + per-column
                // lift engagement passes.
                foreach (var be in batchElements)
                {
                    // Only column results get the follow-above, starter and lift scan. Other types
                    // pass through untouched here.
                    if (!string.Equals(be.ElementType, "Column", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // ElementId is carried as a string. A value that is not numeric leaves the
                    // element with its default flags and no scan data.
                    if (!long.TryParse(be.ElementId, out long id)) continue;
                    var colEl = doc.GetElement(new ElementId((int)id));
                    if (colEl == null) continue;
                    be.HasFoundationBelow = HostMetricsHelper.HasFoundationBelow(doc, colEl);
                    be.HasColumnAbove = HostMetricsHelper.HasColumnAbove(doc, colEl);

                    // Starter-Bar Confinement — log descending bar + link candidates
                    // and carry them on the BatchElement. Pure read, no writes —
                    // engine writes are gated by the user's Starter-Bars toggle in
                    // the dialog.
                    bool isCircular = string.Equals(
                        be.SectionSubtype, "Circular", StringComparison.OrdinalIgnoreCase);
                    double coverMmStarters = HostMetricsHelper.ProjectCoverMm(doc, colEl);
                    // The starter scan uses this section's nominal bar diameter. The link diameter
                    // is derived from that bar diameter, so the two must be computed in this
                    // order.
                    int longDiaStarters = ColumnCageLayout.NominalBarDiameterMm(
                        isCircular, be.Width, be.Depth, be.Width, 0);
                    int linkDiaStarters = ColumnCageLayout.NominalLinkDiameterMm(longDiaStarters);
                    var starterScan = HostMetricsHelper.LogStarterCandidatesDown(
                        doc, colEl, coverMmStarters, linkDiaStarters, longDiaStarters,
                        isCircular, be.Width, be.Depth, be.Width);
                    be.StarterSlabFound           = starterScan.SlabFound;
                    be.StarterSoffitZMm           = starterScan.SoffitZMm;
                    be.StarterSlabThkMm           = starterScan.SlabThicknessMm;
                    be.StarterPositionsUV         = starterScan.PositionsUV;
                    be.StarterBelowFound          = starterScan.BelowFound;
                    be.StarterBelowIsCircular     = starterScan.BelowIsCircular;
                    be.StarterBelowWidthMm        = starterScan.BelowWidthMm;
                    be.StarterBelowDepthMm        = starterScan.BelowDepthMm;
                    be.StarterBelowDiaMm          = starterScan.BelowDiaMm;
                    be.StarterBelowRelRotDeg      = starterScan.BelowRelRotDeg;
                    be.StarterBelowOffsetUMm      = starterScan.BelowOffsetUMm;
                    be.StarterBelowOffsetVMm      = starterScan.BelowOffsetVMm;

                    // Dimensions above are only read when a column above was detected. Otherwise
                    // the Above* fields keep their defaults.
                    if (be.HasColumnAbove)
                    {
                        var above = HostMetricsHelper.GetColumnAboveDimensions(doc, colEl);
                        be.AboveIsCircular       = above.IsCircular;
                        be.AboveRealWidthMm      = above.RealWidthMm;
                        be.AboveRealDepthMm      = above.RealDepthMm;
                        be.AboveRealDiameterMm   = above.RealDiameterMm;
                        be.AboveLocalEccXMm      = above.LocalEccXMm;
                        be.AboveLocalEccYMm      = above.LocalEccYMm;
                        // The relative rotation is the upper rotation minus the lower one. For
                        // example, 30° above and 0° below gives 30°.
                        be.AboveRelRotationDeg   = above.UpperRotDeg - above.LowerRotDeg;
                        be.AboveCentroidInside   = above.CentroidInside;

                        // Sloped / raked column from a plan-shifted upper lift.
                        // When the kink exceeds 1° these carry the seam
                        // direction so the engine can derive the slanted axis.
                        be.AboveIsSlanted        = above.KinkAngleDeg > 1.0;
                        be.AboveRakeDeg          = above.KinkAngleDeg;
                        be.AboveSlantDxLocal     = above.KinkLocalDX;
                        be.AboveSlantDyLocal     = above.KinkLocalDY;
                        be.AboveSlantDz          = above.KinkLocalDZ;

                        // Full tilted frame: the upper column's 3D axis &
                        // section-X in world coords, plus its footprint centroid
                        // at the joint.
                        be.AboveAxisWx       = above.AxisWx;
                        be.AboveAxisWy       = above.AxisWy;
                        be.AboveAxisWz       = above.AxisWz;
                        be.AboveSecXWx       = above.SecXWx;
                        be.AboveSecXWy       = above.SecXWy;
                        be.AboveSecXWz       = above.SecXWz;
                        be.AboveJointWxMm    = above.BaseCentreXMm;
                        be.AboveJointWyMm    = above.BaseCentreYMm;

                        // v5.5 — diagnostic. Compares the lower column's bbox with
                        // the detected above column dimensions so engineers can see
                        // which half of the geometry pass was silent (lower bbox
                        // vs above dims vs eccentricity source).
                        var lowerBbox = colEl.get_BoundingBox(null);
                        // Bounding box extents are in feet, and 304.8 converts them to mm. The box
                        // is aligned to the model axes, so a column rotated in plan reads larger
                        // than its section.
                        double lowerBboxW = lowerBbox != null ? (lowerBbox.Max.X - lowerBbox.Min.X) * 304.8 : 0.0;
                        double lowerBboxD = lowerBbox != null ? (lowerBbox.Max.Y - lowerBbox.Min.Y) * 304.8 : 0.0;
                        bool aboveRound = above.DiameterMm > 0;
                        // Plan eccentricity magnitude. dX = 30 and dY = 40 give |e| = 50 mm.
                        double eccMag = System.Math.Sqrt(above.EccentricXMm * above.EccentricXMm + above.EccentricYMm * above.EccentricYMm);
                        Logger.Info(
                            $"DiagFollowAbove: col={be.Mark} " +
                            $"lower(bbox)={lowerBboxW:F0}x{lowerBboxD:F0} | " +
                            $"above.found={above.Found} " +
                            $"above={(above.Found ? (aboveRound ? $"CIRC ø{above.DiameterMm:F0}" : $"RECT {above.WidthMm:F0}x{above.DepthMm:F0}") : "-")} | " +
                            $"ecc(dX={above.EccentricXMm:F0}, dY={above.EccentricYMm:F0}, |e|={eccMag:F0}mm) | " +
                            $"shapeChange={above.ShapeChange} | " +
                            $"concentricD_W={(above.Found ? (lowerBboxW - above.WidthMm) / 2.0 : 0.0):F0}mm");
                    }

                    // Foundation size and cover are only filled when a foundation below was
                    // detected.
                    if (be.HasFoundationBelow)
                    {
                        var fb = HostMetricsHelper.GetFoundationBelowDimensions(doc, colEl);
                        be.FoundationBelowLengthMm = fb.LengthMm;
                        be.FoundationBelowWidthMm  = fb.WidthMm;
                        be.FoundationBelowDepthMm  = fb.DepthMm;
                        be.FoundationBelowCoverMm  = fb.CoverMm;
                    }

                    Logger.Info(
                        $"Batch column {be.Mark}: " +
                        $"HasFoundationBelow={be.HasFoundationBelow}, " +
                        $"HasColumnAbove={be.HasColumnAbove}" +
                        (be.HasFoundationBelow
                            ? $", Foundation L×W×D = {be.FoundationBelowLengthMm:F0}×{be.FoundationBelowWidthMm:F0}×{be.FoundationBelowDepthMm:F0}mm"
                            : ""));

                    // v6.3 — Pre-compute multi-lift boundaries so the batch
                    // propagator can react per-lift instead of treating a tall
                    // column as a single element. Multi-lift columns get their
                    // lifts logged and carried on BatchElement.Lifts.
                    var liftsForCol = HostMetricsHelper.GetColumnLifts(doc, colEl);
                    if (liftsForCol.Count > 0)
                    {
                        // The top slab thickness comes from the last lift in the list, which is
                        // read as the topmost one. It is set even for a single-lift column.
                        be.TopSlabThicknessMm = liftsForCol[liftsForCol.Count - 1].SlabAboveThicknessMm;
                        Logger.Info(
                            $"  Top-slab thickness above column = " +
                            $"{be.TopSlabThicknessMm:F0} mm");
                    }
                    // A single-lift column adds nothing to be.Lifts. The level filter further down
                    // only looks at Lifts, so such a column is never skipped by level.
                    if (liftsForCol.Count <= 1)
                    {
                        Logger.Info(
                            $"  Lift detection: {be.Mark} is a single-lift column " +
                            $"(no intervening slabs detected).");
                    }
                    else
                    {
                        Logger.Info(
                            $"  Lift detection: {be.Mark} spans {liftsForCol.Count} lifts " +
                            $"— batch will auto-emit each lift:");
                        foreach (var lift in liftsForCol)
                        {
                            Logger.Info(
                                $"    • {lift.DisplayName}" +
                                $"{(lift.IsBottomLift ? "  [BOTTOM]" : "")}" +
                                $"{(lift.IsTopLift ? "  [TOP]" : "")}" +
                                $"  slabAbove={lift.SlabAboveThicknessMm:F0}mm");
                            be.Lifts.Add(new RenvaRix.Core.Engines.BatchLift
                            {
                                Index               = lift.Index,
                                ZBottomMm           = lift.ZBottomMm,
                                ZTopMm              = lift.ZTopMm,
                                IsBottomLift        = lift.IsBottomLift,
                                IsTopLift           = lift.IsTopLift,
                                SlabAboveThicknessMm= lift.SlabAboveThicknessMm
                                // Skip stays false; the level filter below sets it per-lift.
                            });
                        }
                    }
                }

                // v6.3 — propagate the same lift detection to wall elements so
                // walls that span multiple intervening slabs also auto-emit
                // every lift in the chain.
                foreach (var be in batchElements)
                {
                    // For walls, HasColumnAbove is reused to carry "wall above", and the footprint
                    // list stays null when there is none.
                    if (!string.Equals(be.ElementType, "Wall", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!long.TryParse(be.ElementId, out long wid)) continue;
                    var wEl = doc.GetElement(new ElementId((int)wid));
                    if (wEl == null) continue;
                    be.HasFoundationBelow = HostMetricsHelper.HasFoundationBelowWall(doc, wEl);
                    be.HasColumnAbove     = HostMetricsHelper.HasWallAbove(doc, wEl);
                    // Footprint extents of the wall directly above in this
                    // wall's local U — lets the engine cull breaks that lie
                    // entirely beyond an offset upper wall's plan footprint.
                    be.WallAboveFootprintU = be.HasColumnAbove
                        ? HostMetricsHelper.WallAboveFootprintU(doc, wEl)
                        : null;
                    Logger.Info(
                        $"Batch wall {be.Mark}: " +
                        $"HasFoundationBelow={be.HasFoundationBelow}, " +
                        $"HasWallAbove={be.HasColumnAbove}" +
                        ((be.WallAboveFootprintU != null && be.WallAboveFootprintU.Count > 0)
                            ? ", footprintU=" + string.Join(";", be.WallAboveFootprintU.ConvertAll(
                                iv => $"[{iv.MinU:F0}-{iv.MaxU:F0}]"))
                            : ""));
                    var wLifts = HostMetricsHelper.GetWallLifts(doc, wEl);
                    if (wLifts.Count <= 1)
                    {
                        string extra = wLifts.Count == 1
                            ? $" slabAbove={wLifts[0].SlabAboveThicknessMm:F0}mm IsTop={wLifts[0].IsTopLift}"
                            : "";
                        Logger.Info(
                            $"  Lift detection: {be.Mark} is a single-lift wall.{extra}");
                    }
                    else
                    {
                        Logger.Info(
                            $"  Lift detection: {be.Mark} spans {wLifts.Count} lifts:");
                        foreach (var lift in wLifts)
                        {
                            Logger.Info(
                                $"    • {lift.DisplayName}" +
                                $"{(lift.IsBottomLift ? "  [BOTTOM]" : "")}" +
                                $"{(lift.IsTopLift ? "  [TOP]" : "")}" +
                                $"  slabAbove={lift.SlabAboveThicknessMm:F0}mm");
                        }
                    }
                    // Unlike columns, walls add every lift, including a lone one. A single-lift
                    // wall is therefore still subject to the level filter.
                    foreach (var lift in wLifts)
                    {
                        be.Lifts.Add(new RenvaRix.Core.Engines.BatchLift
                        {
                            Index               = lift.Index,
                            ZBottomMm           = lift.ZBottomMm,
                            ZTopMm              = lift.ZTopMm,
                            IsBottomLift        = lift.IsBottomLift,
                            IsTopLift           = lift.IsTopLift,
                            SlabAboveThicknessMm= lift.SlabAboveThicknessMm
                        });
                    }
                }

                // v6.5 — When the user opened this dialog from BatchFilterCommand
                // with a level range, mark out-of-range lifts as Skip on every
                // BatchElement. We do NOT remove whole elements — a multi-level
                // column whose lift 1 spans the selected levels still propagates lift 1.
                if (levelFilter != null && levelFilter.Count > 0)
                {
                    // The dictionary is case-insensitive so it matches the case-insensitive names
                    // in the preselected level filter.
                    var elevByName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        foreach (var lvlEl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                        {
                            if (lvlEl == null) continue;
                            if (string.IsNullOrEmpty(lvlEl.Name)) continue;
                            // Level elevation is in feet, and 304.8 converts it to millimetres, so
                            // 10 ft gives 3048 mm. If two levels share a name, whichever is read
                            // last sets the value.
                            elevByName[lvlEl.Name] = lvlEl.Elevation * 304.8;
                        }
                    }
                    catch { /* level lookup best-effort */ }

                    // Level names that are not in the document are dropped without a message. If
                    // none match, selectedZs is empty and every lift of every lifted element
                    // becomes Skip.
                    var selectedZs = new List<double>();
                    foreach (var n in levelFilter)
                    {
                        if (elevByName.TryGetValue(n, out var z)) selectedZs.Add(z);
                    }

                    int markedSkip = 0;
                    foreach (var be in batchElements)
                    {
                        // Elements with no lifts are never marked Skip, so the level range does
                        // not filter them. This covers beams, foundations and single-lift columns.
                        if (be.Lifts == null || be.Lifts.Count == 0) continue;
                        foreach (var lift in be.Lifts)
                        {
                            // Lift is "in filter" if any selected level lies within its
                            // Z range (within a 1 mm tolerance).
                            bool liftInRange = false;
                            foreach (var z in selectedZs)
                            {
                                // Each end of the lift has a 1 mm tolerance. For a lift from 0 to
                                // 3000 mm, a level at 3000.5 mm is in range and one at 3001.5 mm
                                // is not. A level on a shared boundary puts both adjoining lifts
                                // in range.
                                if (z >= lift.ZBottomMm - 1.0 && z <= lift.ZTopMm + 1.0)
                                {
                                    liftInRange = true;
                                    break;
                                }
                            }
                            if (!liftInRange)
                            {
                                lift.Skip = true;
                                markedSkip++;
                            }
                        }
                    }
                    if (markedSkip > 0)
                    {
                        Logger.Info(
                            $"BatchFilter level filter: marked {markedSkip} " +
                            $"lift(s) Skip=true (lift Z range outside selected levels).");
                    }
                }

                // v6.6 — For every beam host, scan for slabs that are integral
                // with it (slab above / slab below). Both cases shift the
                // effective rebar section, so the engine uses the deeper
                // effective section instead of the geometric depth.
                foreach (var be in batchElements)
                {
                    if (!string.Equals(be.ElementType, "Beam", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!long.TryParse(be.ElementId, out long bid)) continue;
                    var bEl = doc.GetElement(new ElementId((int)bid));
                    if (bEl == null) continue;
                    var thk = HostMetricsHelper.GetIntegralSlabThicknesses(doc, bEl);
                    be.IntegralSlabAboveMm = thk.AboveMm;
                    be.IntegralSlabBelowMm = thk.BelowMm;
                    // The logging fires only when either side has a positive thickness. Both
                    // values are stored whatever they are.
                    if (thk.AboveMm > 0 || thk.BelowMm > 0)
                    {
                        Logger.Info(
                            $"Batch beam {be.Mark}: integral slab — " +
                            $"above={thk.AboveMm:F0}mm, below={thk.BelowMm:F0}mm. " +
                            $"Engine will use deeper effective section.");
                    }
                }

                // Create and show BatchPropagationDialog with pre-populated settings
                var viewModel = new BatchPropagationViewModel(batchElements);
                // Each toggle is only forced when the caller set it, and it is cleared after use.
                // Otherwise the dialog keeps the view model's default.
                if (PreselectedFollowAbove.HasValue)
                {
                    viewModel.FollowAboveEnabled = PreselectedFollowAbove.Value;
                    PreselectedFollowAbove = null;
                }
                if (PreselectedStarterBars.HasValue)
                {
                    viewModel.StarterBarsEnabled = PreselectedStarterBars.Value;
                    PreselectedStarterBars = null;
                }
                var dialog = new BatchPropagationDialog(viewModel);

                bool? dialogResult = dialog.ShowDialog();
                // A dialog closed without a result (null) is treated the same as Cancel.
                if (!dialogResult.GetValueOrDefault())
                    return Result.Cancelled;

                // Get settings that were saved in ViewModel
                var batchSettings = viewModel.ToBatchSettings();

                // Execute batch propagation
                var batchEngine = new BatchPropagationEngine();
                IReadOnlyList<BatchResult> results = null;

                // Show progress feedback — indeterminate while BatchPropagationEngine runs
                viewModel.IsProcessing = true;

                // The engine computes every result before any Revit transaction opens. Placement
                // then walks these results by index.
                results = batchEngine.Process(
                    batchElements,
                    batchSettings,
                    progressCallback: (i, total, mark) => viewModel.ReportProgress(i, total, mark));

                // This reset is only reached on a normal return. An exception from Process goes to
                // the outer catch.
                viewModel.IsProcessing = false;

                // Get summary
                var summary = BatchPropagationEngine.Summarise(results);

                // Now create Revit elements for each result using RebarCreator
                using (var transGroup = new TransactionGroup(doc,
                    $"RenvaRix RevitRebar — Batch Nominal ({filteredElements.Count} elements)"))
                {
                    // Every element commits its own Transaction inside this group. Assimilate then
                    // merges them into one undo entry. Leaving the using block without Assimilate,
                    // for example on an exception, rolls the group back.
                    transGroup.Start();

                    // Track three outcomes per element:
                    //   • processed   — bars actually placed this run
                    //   • skipped     — already had reinforcement
                    //   • partial     — some lifts skipped, others propagated.
                    int skippedCount  = 0;
                    int partialCount  = 0;
                    var skippedMarks  = new List<string>();
                    // Elements whose exposed base / top is NOT the plain rectangle
                    // — a modified family (slanted pit wall, stepped base, sloped
                    // capping beam). Reinforcement is generated to the rectangular
                    // extent, so the bars may extend beyond the edited concrete
                    // and need a manual review. Reported as a warning.
                    var editedProfileWarnings = new List<string>();
                    // Foundations whose geometry needs review (rotation, pile
                    // layout, pile count, cap depth). The user needs to know:
                    // reinforcement was generated to the geometry READ, which
                    // may not be the true concrete.
                    var foundationGeometryChecks = new List<string>();

                    // Progress window — created on its own Win32 message-pump thread
                    // so it stays alive while THIS thread runs the synchronous
                    // tx.Commit(). Cancel button requests stop.
                    progressWindow = BatchProgressWindow.CreateOnOwnThread(
                        commandData.Application.MainWindowHandle);

                    // These totals add up over every committed element and every clear-before
                    // delete, and feed the summary only.
                    int suppressedWarnings = 0;   // Revit rebar placement warnings auto-dismissed
                    int outsideHostSuppressed = 0; // …of which "Rebar outside of its host" specifically
                    int duplicateSuppressed   = 0; // …of which "Identical rebar in same place" (v6.3)
                    int overlapSuppressed     = 0; // …of which "overlap" (v6.3)
                    int shapeUnsolvable       = 0; // "Can't solve Rebar Shape" — bar was DELETED
                    int dupMarkSuppressed     = 0; // …of which "Two elements have same mark value" (v6.6)
                    int groupEditViolations   = 0; // …of which "group changed outside group edit mode" (v6.7)
                    int placementErrorCount   = 0;  // elements that threw a non-warning exception
                    var placementErrorMarks    = new List<string>();

                    int cancelAtIndex = -1;
                    for (int i = 0; i < results.Count; i++)
                    {
                        // Cancel is only checked between elements. Elements already committed stay
                        // in place and are still assimilated below.
                        if (progressWindow?.CancelRequested == true)
                        {
                            cancelAtIndex = i;
                            Logger.Info(
                                $"Batch propagation cancelled by user — stopped after " +
                                $"{i} of {results.Count} element(s).");
                            break;
                        }

                        var result = results[i];
                        // Results the engine marked as failed are passed over without placement
                        // and without a progress update. They are counted in the summary's Failed
                        // figure.
                        if (!result.Success) continue;

                        // Tell the user which element we're about to place. This makes
                        // a Revit failure inside the Transaction blame the right mark
                        // instead of leaving the panel frozen on the previous one.
                        progressWindow?.UpdateProgress(
                            i, results.Count,
                            i * 100 / Math.Max(1, results.Count),
                            $"Placing {result.Element.Mark}…");

                        PumpUntilIdle(progressWindow);

                        // Find the host element by id (long parsed from string)
                        Element hostElement = null;
                        // An ElementId string that will not parse, or one that resolves to no
                        // element, skips placement and is only logged, not counted as an error.
                        if (long.TryParse(result.Element.ElementId, out long hostIdLong))
                            hostElement = doc.GetElement(new ElementId((int)hostIdLong));
                        if (hostElement == null)
                        {
                            Logger.Warn(
                                $"Batch: could not resolve host element for " +
                                $"{result.Element.Mark} (id={result.Element.ElementId}) — skipping placement.");
                            continue;
                        }

                        // Edited-profile check (v1.0.2 Group A-1): walls whose exposed
                        // base/top is no longer the plain rectangle still get
                        // reinforcement to the full rectangular extent; the warning
                        // lands in `editedProfileWarnings` and is collected into the
                        // user-visible summary dialog below so the engineer can spot
                        // the affected mark.
                        try
                        {
                            string profileReason;
                            // Only walls are checked for edited profiles. Any exception during
                            // detection is swallowed so that one odd family cannot stop the batch.
                            if (hostElement is Wall &&
                                ElementGeometryExtractor.HasNonRectangularProfile(hostElement, out profileReason))
                            {
                                editedProfileWarnings.Add(
                                    $"{result.Element.Mark} ({hostElement.Category?.Name}) — {profileReason}");
                                Logger.Warn(
                                    $"Edited profile: {result.Element.Mark} has a {profileReason}; " +
                                    $"reinforcement follows the full rectangular extent.");
                            }
                        }
                        catch { /* detection is non-fatal */ }

                        // Also honour AllOutputs so multi-lift columns and
                        // multi-opening walls get EVERY output routed to a
                        // placement, not just the first one.
                        List<RebarOutput> outputsToPlace;
                        if (result.AllOutputs != null && result.AllOutputs.Count > 0)
                            outputsToPlace = result.AllOutputs.ToList();
                        else
                            outputsToPlace = new List<RebarOutput> { result.Output };

                        // Read bars via the host-scoped lookup, then exclude foreign
                        // Start-Bars (Starter Bar Confinement) before counting —
                        // they belong to the neighbour above.
                        var existingRebars = HostMetricsHelper.GetExistingRebars(doc, hostElement);
                        // Starter bars belonging to a neighbour are left out of this count, so a
                        // host that holds only such bars is still treated as empty and gets
                        // propagated.
                        var ownedRebars = existingRebars.Where(rb => !IsForeignStarterBar(rb)).ToList();
                        int foreignStartersInCount = existingRebars.Count - ownedRebars.Count;
                        if (foreignStartersInCount > 0)
                        {
                            Logger.Info(
                                $"Batch: {result.Element.Mark} — ignoring {foreignStartersInCount} " +
                                $"foreign starter bar(s) for the auto-skip count (these belong " +
                                $"to a neighbouring wall/column whose lap leg sits in this element).");
                        }

                        // v6.8 — Optional clear-and-repropagate. When ON, delete every
                        // bar on this element whose mark starts with "<hostElementId>."
                        // BEFORE processing, then continue to placement. The
                        // skip-on-existing gate below then has nothing to skip on, so
                        // placement runs fresh. Hand-placed bars are untouched.
                        // The trailing dot avoids the Id-3-vs-Id-30 false-match trap.
                        if (batchSettings.ClearExistingBeforePropagate && ownedRebars.Count > 0)
                        {
                            // The trailing dot keeps host prefixes from matching each other. Host
                            // 3 gives "3.", which matches "3.12" but not "30.1". Bars without a
                            // mark read as "" and never match, so they are never deleted.
                            string hostPrefix = $"{hostElement.Id}.";
                            var clearIds = ownedRebars
                                .Where(rb => (rb.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "")
                                              .StartsWith(hostPrefix, StringComparison.Ordinal))
                                .Select(rb => rb.Id)
                                .ToList();

                            if (clearIds.Count > 0)
                            {
                                Logger.Info(
                                    $"Batch clear-and-repropagate: {result.Element.Mark} — " +
                                    $"deleting {clearIds.Count} Zaldedor-created bar(s) before re-propagating " +
                                    $"(host-prefix '{hostPrefix}'). Hand-placed bars kept.");

                                // The delete commits in its own transaction inside the group, so
                                // undoing the batch brings the deleted bars back along with
                                // everything else.
                                using (var delTx = new Transaction(doc,
                                    $"RenvaRix clear {result.Element.Mark}"))
                                {
                                    delTx.Start();
                                    // Same silent-warnings treatment as the placement TX so
                                    // a delete-time warning doesn't pop its own dialog.
                                    var delPreproc = new SilentRebarFailurePreprocessor(true);
                                    var delOptions = delTx.GetFailureHandlingOptions();
                                    delOptions.SetFailuresPreprocessor(delPreproc);
                                    // Clearing failures after rollback stops a rolled-back delete
                                    // from leaving pending failure messages behind for the next
                                    // transaction.
                                    delOptions.SetClearAfterRollback(true);
                                    delTx.SetFailureHandlingOptions(delOptions);
                                    doc.Delete(clearIds);
                                    delTx.Commit();
                                    // Warnings raised during the delete are added to the same
                                    // totals as placement warnings, so the summary counts both.
                                    suppressedWarnings += delPreproc.SuppressedCount;
                                    groupEditViolations += delPreproc.GroupEditCount;
                                }

                                // Re-read, counting only generated bars, so the skip
                                // logic below ignores the kept hand-placed bars and
                                // lets the propagation run end-to-end.
                                ownedRebars = HostMetricsHelper.GetExistingRebars(doc, hostElement)
                                    .Where(rb => !IsForeignStarterBar(rb) &&
                                                 (rb.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "")
                                                  .StartsWith(hostPrefix, StringComparison.Ordinal))
                                    .ToList();
                            }
                        }

                        // Auto-skip for hosts that already carry bars. Multi-lift
                        // columns are judged lift by lift: lifts that already have
                        // bars are left alone and the empty ones are propagated.
                        // Every other host is skipped as a whole.
                        if (ownedRebars.Count > 0)
                        {
                            // The per-lift judgement only applies to columns with more than one
                            // output. Any other host that already has bars is skipped whole.
                            if (string.Equals(result.Element.ElementType, "Column", StringComparison.OrdinalIgnoreCase) &&
                                outputsToPlace.Count > 1)
                            {
                                // The counting helper takes ColumnLift, so the batch lifts are
                                // converted here. Slab thickness is not copied because the count
                                // only needs the Z ranges and the flags.
                                var liftsForSkip = (result.Element.Lifts ??
                                                    new List<BatchLift>()).Select(L => new HostMetricsHelper.ColumnLift
                                    {
                                        Index        = L.Index,
                                        ZBottomMm    = L.ZBottomMm,
                                        ZTopMm       = L.ZTopMm,
                                        IsBottomLift = L.IsBottomLift,
                                        IsTopLift    = L.IsTopLift
                                    }).ToList();

                                var counts = HostMetricsHelper.CountRebarsPerLift(doc, hostElement, liftsForSkip);

                                int beforeCount = outputsToPlace.Count;
                                // Keeps an output if it has no lift index (LiftIndex < 0), if its
                                // lift has no entry in the count map, or if its lift has zero
                                // bars. Example: three outputs with counts {0:5, 1:0} and lift 2
                                // absent gives 2 outputs kept and 1 skipped, so the column counts
                                // as partial.
                                outputsToPlace = outputsToPlace.Where(o =>
                                    o.LiftIndex < 0 ||                    // walls / single-output
                                    (counts.TryGetValue(o.LiftIndex, out var c) ? c == 0 : true)).ToList();
                                int skippedLifts = beforeCount - outputsToPlace.Count;
                                if (skippedLifts > 0)
                                {
                                    Logger.Info(
                                        $"Batch auto-skip: {result.Element.Mark} — " +
                                        $"{skippedLifts} of {beforeCount} lifts already populated, " +
                                        $"propagating remaining {outputsToPlace.Count}.");
                                    if (outputsToPlace.Count == 0)
                                    {
                                        skippedCount++;
                                        skippedMarks.Add($"{result.Element.Mark} (all lifts already reinforced)");
                                    }
                                    else
                                    {
                                        // Every column with missing lifts gets fixed in
                                        // one pass, single summary at the end.
                                        partialCount++;
                                        skippedMarks.Add($"{result.Element.Mark} ({skippedLifts}/{beforeCount} lifts skipped)");
                                    }
                                }
                            }
                            else
                            {
                                // Whole-host gate.
                                Logger.Info(
                                    $"Batch auto-skip: {result.Element.Mark} — " +
                                    $"{ownedRebars.Count} bar(s) already present, element skipped.");
                                skippedCount++;
                                skippedMarks.Add($"{result.Element.Mark} ({ownedRebars.Count} bar(s) present)");
                                // Emptying the list sends the element through the zero-output
                                // continue below, so it uses the same path as a host the engine
                                // gave nothing for.
                                outputsToPlace.Clear();
                            }
                        }

                        if (outputsToPlace.Count == 0)
                        {
                            // Nothing to place on this element (either skipped above
                            // or the engine emitted zero outputs). Move on.
                            continue;
                        }

                        // ── Pre-Revit shape split: walls ──
                        // Openings hosted in the wall, base steps and a sloped top
                        // carve the wall profile. The engine emits one continuous
                        // bar per face; we split each face bar here against the
                        // detected geometry so no bar runs through an aperture.
                        // Non-placing: a failure leaves the bars as emitted.
                        if (result.WallInput != null &&
                            hostElement is Wall wallForSplit)
                        {
                            try
                            {
                                var openingReport = new List<string>();
                                var basePoly  = new List<WallBaseStep>();
                                var topPoly   = new List<WallTopSegment>();
                                result.WallInput.Openings =
                                    WallOpeningDetector.Detect(
                                        doc, wallForSplit, openingReport,
                                        basePoly, topPoly);
                                result.WallInput.BaseProfile = basePoly;
                                result.WallInput.TopProfile  = topPoly;
                                WallOpeningDetector.WriteReport(
                                    doc, wallForSplit,
                                    result.WallInput.Openings, openingReport);

                                foreach (var wo in outputsToPlace)
                                {
                                    // Each output is split in a fixed order: openings first, then
                                    // base steps, then the sloped top. Each step works on the bars
                                    // the previous step left.
                                    WallOpeningSplitter.Apply(wo, result.WallInput);
                                    WallOpeningSplitter.SplitSteppedBase(wo, result.WallInput);
                                    WallOpeningSplitter.SplitSlopedTop(wo, result.WallInput);
                                }

                                // Dedicated diagnostic lines so the top-split state
                                // can be read straight from the log.
                                foreach (var seg in topPoly)
                                    Logger.Info($"[TopFollowDiag] {result.Element.Mark}: {seg}");
                                foreach (var wo in outputsToPlace)
                                    foreach (var w in wo.Warnings)
                                        if (w != null &&
                                            (w.StartsWith("Top-follow") ||
                                             w.StartsWith("Top profile")))
                                            Logger.Info(
                                                $"[TopFollowDiag] {result.Element.Mark}: {w}");

                                int nOpenings = result.WallInput.Openings?.Count ?? 0;
                                // The split is logged only when something actually shaped the
                                // wall: an opening, more than one base run, or a top segment that
                                // is not Level.
                                if (nOpenings > 0 || basePoly.Count > 1 ||
                                    topPoly.Any(t => t.Kind != WallTopKind.Level))
                                    Logger.Info(
                                        $"Batch wall {result.Element.Mark}: split applied — " +
                                        $"{nOpenings} opening(s), {basePoly.Count} base run(s), " +
                                        $"{topPoly.Count} top seg(s).");
                            }
                            catch (Exception exSplit)
                            {
                                Logger.Warn(
                                    $"Batch wall {result.Element.Mark}: opening/step/slope " +
                                    $"split failed (non-fatal): {exSplit.Message}");
                            }
                        }

                        // ── FOUNDATION shape dispatch (diagnostic) ──────────
                        // The foundation split keys off the DETECTED subtype. Log
                        // what will happen so the log shows whether a stepped
                        // strip will actually be split.
                        if (result.FoundationInput != null && hostElement != null)
                        {
                            var stype = result.FoundationInput.Subtype;
                            Logger.Info(
                                $"Batch foundation {result.Element.Mark}: Subtype={stype} " +
                                $"PadDepth={result.FoundationInput.PadDepthMm:F0}mm.");

                            // v1.8 — ROTATED-FOUNDATION guard. Placement is
                            // axis-aligned, so a foundation rotated in plan gets
                            // skewed bars. Rotated foundations are common in
                            // practice, so this is a warning, not a hard stop.
                            try
                            {
                                if (ElementGeometryExtractor.IsFoundationRotatedInPlan(
                                        hostElement, out double footZRot))
                                {
                                    foundationGeometryChecks.Add(
                                        $"{result.Element.Mark} — foundation is rotated " +
                                        $"{footZRot:F1}° in plan; reinforcement is generated on " +
                                        $"the world X/Y axes and will not align with the concrete");
                                    Logger.Warn(
                                        $"Rotated foundation: {result.Element.Mark} is {footZRot:F1}° " +
                                        $"off the world axes — placement is axis-aligned, bars will be skewed.");
                                }
                            }
                            catch
                            {
                                /* rotation detection is diagnostic — never block the batch */
                            }

                            // v5.8 — PILE-ARRANGEMENT diagnostic. The engine derives
                            // its mat layout from the PILE COUNT alone, but a
                            // linear / non-standard cap is a genuinely different
                            // layout the count-derived mat can't honour. Surface it
                            // so the engineer knows to verify.
                            try
                            {
                                string pileArr = result.Element?.PileArrangement ?? string.Empty;
                                // A two-pile line, "Linear-2", is not flagged. Any other "Linear-"
                                // value or a "NonStandard" value is added to the review list.
                                if (pileArr.StartsWith("NonStandard") ||
                                    (pileArr.StartsWith("Linear-") && pileArr != "Linear-2"))
                                {
                                    foundationGeometryChecks.Add(
                                        $"{result.Element.Mark} — pile layout measured as {pileArr}; " +
                                        "the engine details it from the pile COUNT, so mat and " +
                                        "perimeter geometry may not match");
                                    Logger.Warn(
                                        $"PileArrangement non-standard: {result.Element.Mark} — {pileArr}");
                                }
                            }
                            catch
                            {
                                /* pile-arrangement diagnostic is best-effort */
                            }

                            // PileCount SOURCE. The count drives the mat grid, the
                            // perimeter ring and the link count. If it could not be
                            // confirmed the engine assumes 4, so surface it so the
                            // engineer verifies the pile count before issuing.
                            try
                            {
                                string pileCountSrc = result.Element?.PileCountSource ?? string.Empty;
                                // The flag keys only on the "DEFAULT" prefix of the count source
                                // string. Any other source is taken as confirmed.
                                if (pileCountSrc.StartsWith("DEFAULT"))
                                {
                                    foundationGeometryChecks.Add(
                                        $"{result.Element.Mark} — pile count could not be determined " +
                                        "from geometry or name; assumed 4 (perimeter links and mat " +
                                        "layout may be wrong)");
                                    Logger.Warn(
                                        $"PileCount unverified: {result.Element.Mark} — {pileCountSrc}");
                                }
                            }
                            catch
                            {
                                /* pile-count diagnostic is best-effort */
                            }

                            // PAD-DEPTH SANITY CHECK (v5.2) — a cap depth out of
                            // proportion to its plan size usually means the family
                            // models the pile as part of the cap. The bars are still
                            // placed; the engineer is asked to verify.
                            try
                            {
                                if (ElementGeometryExtractor.CheckCapDepthSanity(
                                        hostElement, result.FoundationInput.PadDepthMm,
                                        out string capDepthReason))
                                {
                                    foundationGeometryChecks.Add($"{result.Element.Mark} — {capDepthReason}");
                                    Logger.Warn($"Cap depth sanity: {result.Element.Mark} — {capDepthReason}");
                                }
                            }
                            catch
                            {
                                /* cap dimensions are diagnostic — never block the batch */
                            }

                            if (stype == FoundationSubtype.Strip)
                            {
                                try
                                {
                                    result.FoundationInput.StripBaseProfile =
                                        ElementGeometryExtractor.GetStripSoffitProfile(hostElement);
                                    foreach (var o in outputsToPlace)
                                        FoundationStepSplitter.SplitSteppedStrip(
                                            o, result.FoundationInput);

                                    var sp = result.FoundationInput.StripBaseProfile;
                                    // A soffit counts as stepped when the base levels spread by at
                                    // least 1 mm. Base values of 0 and 300 give a step split; a
                                    // single region or equal bases give a flat soffit.
                                    if (sp != null && sp.Count > 1 &&
                                        sp.Max(p => p.BaseVMm) - sp.Min(p => p.BaseVMm) >= 1.0)
                                    {
                                        Logger.Info(
                                            $"Batch strip {result.Element.Mark}: " +
                                            $"{sp.Count} soffit region(s) → step split applied.");
                                    }
                                    else
                                    {
                                        Logger.Info(
                                            $"Batch strip {result.Element.Mark}: flat soffit " +
                                            $"({sp?.Count ?? 0} region) — no step split.");
                                    }
                                }
                                catch (Exception exStrip)
                                {
                                    Logger.Warn(
                                        $"Batch strip {result.Element.Mark}: step split failed " +
                                        $"(non-fatal): {exStrip.Message}");
                                }
                            }
                            else
                            {
                                // Not detected as a strip, but the source family may
                                // still have a stepped soffit. The step split only
                                // runs for strips, so placement would be flat. Log
                                // instead of throwing, matching the rotation /
                                // pile-cap policy.
                                try
                                {
                                    // Strips get their step split above. For other subtypes, the
                                    // same profile is read here only so a stepped soffit gets
                                    // logged. The bars are left unsplit.
                                    var soffitProfile =
                                        ElementGeometryExtractor.GetStripSoffitProfile(hostElement);
                                    bool isStepped = soffitProfile != null &&
                                                     soffitProfile.Count > 1 &&
                                                     soffitProfile.Max(p => p.BaseVMm) -
                                                     soffitProfile.Min(p => p.BaseVMm) >= 1.0;
                                    if (isStepped)
                                    {
                                        Logger.Warn(
                                            $"Batch foundation {result.Element.Mark}: STEPPED soffit " +
                                            $"({soffitProfile.Count} regions) " +
                                            $"but built as {stype}, not Strip — step split skipped. " +
                                            $"Detection tagged it {stype}.");
                                    }
                                }
                                catch
                                {
                                    /* diagnostic — never block the batch */
                                }
                            }
                        }

                        // Open transaction for this element
                        using (var tx = new Transaction(doc,
                            $"RevitRebar {result.Element.Mark}"))
                        {
                            tx.Start();

                            var preproc = new SilentRebarFailurePreprocessor(true);
                            var failOptions = tx.GetFailureHandlingOptions();
                            failOptions.SetFailuresPreprocessor(preproc);
                            failOptions.SetClearAfterRollback(true);
                            tx.SetFailureHandlingOptions(failOptions);

                            // A new creator is made for each element, so no state carries over
                            // from the previous host.
                            var creator = new RebarCreator(doc);
                            try
                            {
                                // v6.6 — emit ALL outputs within the SAME transaction so a
                                // multi-lift host's lift outputs land together (and roll back
                                // together if anything goes wrong).
                                foreach (var output in outputsToPlace)
                                {
                                    // All outputs for the host share one transaction, so a failure
                                    // on any lift rolls back every lift of this element.
                                    creator.CreateFromOutput(output, hostElement);
                                }
                                tx.Commit();
                            }
                            catch (Exception exPlace)
                            {
                                // ONE element's placement must NEVER abort the whole
                                // batch. Roll back this element's partial edits,
                                // record it, continue with the next element.
                                try
                                {
                                    // Rollback is only tried while the transaction is still
                                    // Started. A Commit that failed may already have moved it out
                                    // of that state.
                                    if (tx.GetStatus() ==
                                        Autodesk.Revit.DB.TransactionStatus.Started)
                                        tx.RollBack();
                                }
                                catch { }
                                placementErrorCount++;
                                // Up to 50 marks are kept, but the summary shows only the first 20
                                // of them. placementErrorCount still counts every failure.
                                if (placementErrorMarks.Count < 50)
                                    placementErrorMarks.Add(result.Element.Mark ?? "?");
                                Logger.Error(
                                    $"Batch placement EXCEPTION on {result.Element.Mark} " +
                                    $"(host {result.Element.ElementId}): {exPlace.Message} " +
                                    $"— element skipped, batch continues.");
                                // A failed element still moves the progress bar forward, so the
                                // percentage reaches 100 even when some placements throw.
                                progressWindow?.UpdateProgress(
                                    i + 1, results.Count,
                                    (i + 1) * 100 / System.Math.Max(1, results.Count),
                                    $"Skipped {result.Element.Mark} (error)");
                                PumpUntilIdle(progressWindow);
                                continue;
                            }

                            // Harvest the warnings the preprocessor saw for this element.
                            suppressedWarnings      += preproc.SuppressedCount;
                            outsideHostSuppressed   += preproc.OutsideHostCount;
                            duplicateSuppressed     += preproc.DuplicateCount;
                            overlapSuppressed       += preproc.OverlapCount;
                            shapeUnsolvable         += preproc.CantSolveShapeCount;
                            dupMarkSuppressed       += preproc.DuplicateMarkCount;
                            groupEditViolations     += preproc.GroupEditCount;

                            // Report the element that just committed so the user
                            // sees the progress advance per element.
                            progressWindow?.UpdateProgress(
                                i + 1, results.Count,
                                (i + 1) * 100 / System.Math.Max(1, results.Count),
                                $"Completed {result.Element.Mark}");
                            PumpUntilIdle(progressWindow);
                        }
                    }

                    // Assimilate runs after a cancel as well, so the elements placed before the
                    // cancel stay as one undo entry.
                    transGroup.Assimilate();

                    // Mark the progress window as complete
                    progressWindow?.Finish(
                        cancelAtIndex >= 0
                            ? $"Cancelled — placed {cancelAtIndex} of {results.Count} element(s)."
                            : "Propagation complete");
                    PumpUntilIdle(progressWindow);

                    // Show summary and mark as completed
                    int totalSkipped = skippedCount + partialCount;
                    // These totals come from the engine results, not from what was placed. Skipped
                    // and failed placements still show here as Succeeded.
                    string summaryMessage =
                        "Batch propagation complete.\n\n" +
                        $"Elements processed: {summary.TotalElements}\n" +
                        $"Succeeded:          {summary.Succeeded}\n" +
                        $"Failed:             {summary.Failed}\n" +
                        $"Total bars:         {summary.TotalBars}\n" +
                        $"Estimated mass:     {summary.TotalMassKg:F0} kg";

                    if (placementErrorCount > 0)
                    {
                        summaryMessage +=
                            $"\n\n⚠ Placement errors: {placementErrorCount} element(s) threw during " +
                            $"Revit placement and were SKIPPED (batch continued).";
                        if (placementErrorMarks.Count > 0)
                            summaryMessage += "\n  Marks: " +
                                string.Join(", ", placementErrorMarks.Take(20)) +
                                (placementErrorMarks.Count > 20 ? ", …" : "");
                        summaryMessage += "\n  Common cause: host inside a multi-instance model group. " +
                            "Review those elements; details in the log.";
                    }

                    if (slabsDropped > 0)
                    {
                        summaryMessage +=
                            $"\n\nSlabs skipped: {slabsDropped} — slab reinforcement is " +
                            "under construction and will be released in a future version.";
                    }

                    if (totalSkipped > 0)
                    {
                        summaryMessage += $"\n\nAuto-skipped (already reinforced): {totalSkipped}";
                        if (skippedCount > 0)
                            summaryMessage += $"\n  • Fully populated:    {skippedCount}";
                        if (partialCount > 0)
                            summaryMessage += $"\n  • Partially populated: {partialCount} (empty lifts propagated)";
                        // Only the first 8 skipped marks are listed, followed by a count of the
                        // rest.
                        foreach (var m in skippedMarks.Take(8))
                            summaryMessage += $"\n  – {m}";
                        if (skippedMarks.Count > 8)
                            summaryMessage += $"\n  – … +{skippedMarks.Count - 8} more";
                    }

                    if (suppressedWarnings > 0)
                    {
                        summaryMessage += $"\n\nRevit warnings suppressed: {suppressedWarnings}";
                        if (outsideHostSuppressed > 0)
                            summaryMessage += $"\n  • {outsideHostSuppressed}× \"Rebar placed outside its host\"" +
                                              $"\n      (bars overhanging into slab above or footing below)";
                        if (duplicateSuppressed > 0)
                            summaryMessage += $"\n  • {duplicateSuppressed}× \"Identical rebar in the same place\"" +
                                              $"\n      (overlapping bars between lifts / face mats —" +
                                              $"\n      may inflate schedule counts; review if material take-" +
                                              $"\n      offs are critical)";
                        if (overlapSuppressed > 0)
                            summaryMessage += $"\n  • {overlapSuppressed}× rebar overlap warnings";
                        if (dupMarkSuppressed > 0)
                            summaryMessage += $"\n  • {dupMarkSuppressed}× duplicate 'Mark' value warnings" +
                                              $"\n      (benign — marks are auto-suffixed; no action needed)";
                        if (groupEditViolations > 0)
                        {
                            // v6.7 — the host sits in a model group; the change was
                            // auto-dismissed by the preprocessor and counted here.
                            summaryMessage += $"\n  • {groupEditViolations}× \"group changed outside group edit mode\"" +
                                              $"\n      (host sits in a single-instance model group — Revit" +
                                              $"\n      allows the change; see note below if you use groups)";
                        }
                    }

                    // ── Revit-rejected shapes ──
                    // Bars whose shape Revit could not solve were deleted to let
                    // the batch finish. Surface a count so the user knows members
                    // may be missing bars.
                    if (shapeUnsolvable > 0)
                    {
                        // These bars were deleted by the preprocessor, so the count means members
                        // with missing reinforcement, not just warnings.
                        summaryMessage += $"\n\n⚠ Rebar shape issues: {shapeUnsolvable}× \"Can't solve Rebar Shape\"";
                        summaryMessage += $"\n  Revit could not solve these bars' shape, so they were REMOVED to";
                        summaryMessage += $"\n  let the batch finish — the affected member(s) are MISSING those";
                        summaryMessage += $"\n  bars. Review those elements and report to support@vendor.example.";
                    }

                    if (foundationGeometryChecks.Count > 0)
                    {
                        summaryMessage += $"\n\n⚠ Foundation geometry needs review: {foundationGeometryChecks.Count}";
                        summaryMessage += $"\n  The pad depth read from these elements is very large for their";
                        summaryMessage += $"\n  plan size. This usually means the family models the PILE as part";
                        summaryMessage += $"\n  of the cap. Reinforcement was generated to the depth shown —";
                        summaryMessage += $"\n  verify the cap depth before issuing the bar bending schedule:";
                        // Every foundation check shares this header, and each entry carries its
                        // own reason. Only 8 entries are listed.
                        foreach (var vm in foundationGeometryChecks.Take(8))
                            summaryMessage += $"\n  – {vm}";
                        if (foundationGeometryChecks.Count > 8)
                            summaryMessage += $"\n  – … +{foundationGeometryChecks.Count - 8} more";
                    }

                    if (editedProfileWarnings.Count > 0)
                    {
                        summaryMessage += $"\n\n⚠ Edited / non-rectangular profiles: {editedProfileWarnings.Count}";
                        summaryMessage += $"\n  These elements have a sloped/stepped bottom or top. Reinforcement";
                        summaryMessage += $"\n  was generated to the FULL rectangular extent, so bars may extend";
                        summaryMessage += $"\n  beyond the concrete — review and trim manually:";
                        foreach (var vm in editedProfileWarnings.Take(8))
                            summaryMessage += $"\n  – {vm}";
                        if (editedProfileWarnings.Count > 8)
                            summaryMessage += $"\n  – … +{editedProfileWarnings.Count - 8} more";
                    }

                    // Collapse repeated warnings into one summary line per
                    // warning text with a count, and cap the list at 40 entries
                    // plus a remainder line. Detail stays in the log file while
                    // the user dialog stays scannable.
                    List<string> summaryWarnings = null;
                    if (summary.Warnings.Count > 0)
                    {
                        // Identical warnings are collapsed. For example, ["A", "A", "B"] becomes
                        // "A  (×2)" and "B", and the header then reports 3 total with 2 distinct.
                        var grouped = summary.Warnings
                            .GroupBy(w => w)
                            .OrderByDescending(g => g.Count())
                            .Select(g => g.Count() > 1 ? $"{g.Key}  (×{g.Count()})" : g.Key)
                            .ToList();
                        summaryMessage += grouped.Count != summary.Warnings.Count
                            ? $"\n\nWarnings: {summary.Warnings.Count} total ({grouped.Count} distinct) — see list below:"
                            : $"\n\nWarnings ({summary.Warnings.Count}) — see list below:";
                        // More than 40 distinct warnings are cut to 40, with one extra line
                        // pointing to the log for the rest.
                        summaryWarnings = grouped.Count > 40
                            ? grouped.Take(40)
                                     .Append($"… +{grouped.Count - 40} more distinct warning(s) — " +
                                             "see C:\\Temp\\RenvaRix_Debug.log")
                                     .ToList()
                            : grouped;
                    }

                    // Dispose the progress window BEFORE the summary dialog so the
                    // user isn't stacked with two modal popups.
                    try { progressWindow?.ShutdownThread(); } catch { }

                    NotificationDialog.ShowInfo(
                        "RenvaRix — Batch Complete",
                        summaryMessage,
                        commandData.Application.MainWindowHandle,
                        summaryWarnings);
                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Logger.Error("BatchNominalCommand failed", ex);
                // The progress window runs on its own thread, so it is shut down here too.
                // Otherwise a failure partway through would leave it open.
                try { progressWindow?.ShutdownThread(); } catch { }
                return Result.Failed;
            }
        }

        // The progress window runs its own message pump on its own thread, so
        // nothing has to be drained on this thread between elements.
        private static void PumpUntilIdle(System.Windows.Window w)
        {
        }

        // Pushes a dispatcher frame on the window's dispatcher until the work
        // queued at the given priority has run.
        private static void PumpAt(System.Windows.Window w, System.Windows.Threading.DispatcherPriority priority)
        {
            try
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                // The callback queued at the given priority ends the frame, so PushFrame returns
                // once the dispatcher reaches that priority. Any failure is swallowed.
                w.Dispatcher.BeginInvoke(
                    priority,
                    new Action(() => { frame.Continue = false; }));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            catch
            {
                // Non-fatal — placement still proceeds even if pump fails.
            }
        }

        // Discriminator for Start-Bar artifacts. Treats a bar whose system mark
        // or generic mark contains "-START-" as a foreign Start-Bar — used to
        // keep starters hosted on a neighbouring element out of the auto-skip
        // count and the clear-before delete list.
        private static bool IsForeignStarterBar(Element rb)
        {
            // A null element is not treated as a starter, so it stays in the owned count.
            if (rb is null) return false;
            try
            {
                // The system mark is looked up by a numeric built-in id. A lookup that throws or
                // has no value falls through to the generic mark check.
                var sysMark = rb.get_Parameter((BuiltInParameter)(-1017032));
                if (sysMark != null && sysMark.HasValue &&
                    (sysMark.AsString() ?? string.Empty).IndexOf("-START-", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch { }
            try
            {
                var genMark = rb.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (genMark != null && genMark.HasValue &&
                    (genMark.AsString() ?? string.Empty).IndexOf("-START-", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch { }
            // A bar with neither mark containing "-START-" is treated as owned by this host.
            return false;
        }
    }
}
