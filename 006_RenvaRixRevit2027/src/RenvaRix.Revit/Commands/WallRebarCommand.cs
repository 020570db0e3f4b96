/*
 * Lets the user pick a structural wall and details its reinforcement. The command gathers the
 * wall's geometry and its surroundings: whether a foundation sits below, whether a wall sits
 * above, and its stacked lifts. A picker can narrow these lifts to one or merge them into
 * continuous runs. It then runs the wall dialog, a check for existing reinforcement, opening and
 * profile detection, the wall engine and the bar splitters. Rebar is created in one transaction
 * inside a transaction group. SilentRebarFailurePreprocessor is attached to that transaction so
 * matching Revit warnings are dismissed at commit instead of reaching the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Rules;
using RenvaRix.Revit.Codes;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.Views;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// Manual transaction mode means Revit opens no transaction for this command, so the
/// TransactionGroup and Transaction further down are the only ones that change the model.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class WallRebarCommand : IExternalCommand
{
    /// <summary>
    /// Returns Cancelled when the user backs out or when no lift is left to detail, Failed with the
    /// exception text on any uncaught error, and Succeeded only after the summary dialog closes.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc.Document;

        // Restore the user's last-saved settings before the dialog opens.
        ActiveSettingsStore.Load(doc);

        // Any exception not handled inside this block ends as Result.Failed, with its message
        // handed back to Revit through the message parameter.
        try
        {
            Reference pickedRef;
            try
            {
                // Pressing Escape makes PickObject throw OperationCanceledException, which is
                // turned into a cancelled result rather than a failure.
                pickedRef = uiDoc.Selection.PickObject(
                    ObjectType.Element, new WallFilter(),
                    "Select a structural wall to propagate reinforcement");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            // The element only has to pass WallFilter; later code casts it with as Wall, so
            // anything that is not a Wall gives a null there.
            var element = doc.GetElement(pickedRef.ElementId);

            // Edited-profile advisory: reinforcement is generated to the full
            // rectangular extent. Warn and let the user decide whether to continue.
            try
            {
                // ShowConfirm returns false when the user picks Cancel, which ends the command.
                // The surrounding catch swallows errors from both the profile check and the
                // dialog, so a failure here lets detailing go on.
                if (ElementGeometryExtractor.HasNonRectangularProfile(element, out var profileKind)
                    && !NotificationDialog.ShowConfirm(
                        "RenvaRix — Edited wall profile",
                        $"This wall has a {profileKind.ToLowerInvariant()}." +
                        "\n\nReinforcement is generated to the full rectangular extent, " +
                        "so some bars may extend beyond the sloped/stepped concrete and " +
                        "will need manual review or trimming." +
                        "\n\nContinue detailing this wall?",
                        commandData.Application.MainWindowHandle,
                        "Continue", "Cancel", null, null, "#F2A900"))
                    return Result.Cancelled;
            }
            catch { /* advisory only — never blocks detailing */ }

            // Extract geometry & open dialog
            var geometry = ElementGeometryExtractor.GetWallGeometry(element);
            // The view model starts from the extracted geometry; the next lines then overwrite
            // concrete class, grade and nominal cover with the active settings.
            var vm = new WallRebarViewModel(geometry);

            // Pre-fill standards from active settings.
            RenvaRix.Core.Codes.ActiveSettings.LoadDefaults();
            vm.ConcreteClass = RenvaRix.Core.Codes.ActiveSettings.DefaultConcrete;
            vm.Grade         = RenvaRix.Core.Codes.ActiveSettings.DefaultGrade;
            vm.CoverNominalMm = RenvaRix.Core.Codes.ActiveSettings.CoverWallMm;

            // Compound concrete cavity walls default to the brick-reinforced single layer.
            var hostWall = element as Wall;
            // A null hostWall (non-Wall element) skips the cavity-wall check and keeps the view
            // model's default wall type.
            if (hostWall != null && ElementGeometryExtractor.IsCompoundConcreteCavityWall(hostWall))
            {
                vm.WallType = "Single Layer (Brick Reinforced)";
                Logger.Info($"Wall {element.Id}: detected as compound concrete cavity wall " +
                            "— dialog pre-selecting 'Single Layer (Brick Reinforced)'.");
            }

            // Both host flags are read again further down, by the lift picker and by the per-lift
            // top and foundation rules.
            vm.HasFoundationBelow = HostMetricsHelper.HasFoundationBelowWall(doc, element);

            vm.HasWallAbove = HostMetricsHelper.HasWallAbove(doc, element);

            // Footprint(s) of the wall directly above.
            vm.WallAboveFootprintU = HostMetricsHelper.WallAboveFootprintU(doc, element);

            // Detected lifts. Single-lift walls come back as a 1-element list.
            var detectedWallLifts = HostMetricsHelper.GetWallLifts(doc, element);
            // Each detected lift is copied with its original Index, which the code below uses to
            // map operative entries back to detected lifts.
            vm.Lifts = detectedWallLifts.Select(L => new WallLiftInput
            {
                Index                  = L.Index,
                ZBottomMm              = L.ZBottomMm,
                ZTopMm                 = L.ZTopMm,
                IsBottomLift           = L.IsBottomLift,
                IsTopLift              = L.IsTopLift,
                SlabAboveThicknessMm   = L.SlabAboveThicknessMm,
            }).ToList();

            // Diagnostic: log the detection results.
            Logger.Info($"Wall {geometry.Mark}: " +
                        $"HasFoundationBelow={vm.HasFoundationBelow}, " +
                        $"HasWallAbove={vm.HasWallAbove}, " +
                        $"Lifts={vm.Lifts.Count}" +
                        (vm.WallAboveFootprintU != null && vm.WallAboveFootprintU.Count > 0
                            ? $", footprintU={string.Join(";", vm.WallAboveFootprintU.ConvertAll(iv => $"[{iv.Item1:F0}-{iv.Item2:F0}]"))}"
                            : ", footprintU=(none)"));
            // Lift indices are zero-based, so the log shows Index + 1.
            foreach (var L in vm.Lifts)
                Logger.Info($"  • Lift {L.Index + 1}: {L.ZBottomMm:F0}-{L.ZTopMm:F0} mm" +
                            (L.IsBottomLift ? " [BOTTOM]" : "") +
                            (L.IsTopLift    ? " [TOP]"    : "") +
                            $"  slabAbove={L.SlabAboveThicknessMm:F0}mm");

            // Lift picker for multi-lift walls.
            if (detectedWallLifts.Count >= 2)
            {
                var pickerLifts = detectedWallLifts
                    .Select(L => (L.Index, L.ZBottomMm, L.ZTopMm, L.IsBottomLift, L.IsTopLift))
                    .ToList();
                // Prefers the wall's Mark for the picker title and falls back to the element id
                // when the Mark is blank.
                var pickerLabel = !string.IsNullOrWhiteSpace(geometry?.Mark)
                    ? $"Wall {geometry.Mark}"
                    : $"Wall Id={element.Id}";
                // Per-boundary flag: whether the lift boundary sits on a level.
                var liftBoundaryOnLevel = LiftBoundaryUtil.BoundaryOnLevelFlags(
                    doc,
                    detectedWallLifts
                        .Select(L => (L.ZBottomMm, L.ZTopMm))
                        .ToList());
                var pickerDialog = new WallLiftPickerDialog(
                    pickerLifts,
                    pickerLabel,
                    vm.HasFoundationBelow,
                    vm.HasWallAbove,
                    liftBoundaryOnLevel,
                    13000d);
                var pickerResult = pickerDialog.ShowDialog();

                // ShowDialog returns a nullable bool, so both false and null abort the command.
                if (pickerResult != true)
                {
                    Logger.Info("Wall lift picker cancelled by user — propagation aborted.");
                    return Result.Cancelled;
                }

                var pickedLiftIdx = pickerDialog.SelectedLiftIndex;
                // A null run-through set is treated as empty, meaning no lift boundaries are
                // merged.
                var runThrough = pickerDialog.RunThroughBoundaries ?? new HashSet<int>();

                Logger.Info($"Wall lift picker: user selected " +
                            (pickedLiftIdx == -1 ? "ALL LIFTS" : $"lift index {pickedLiftIdx}") +
                            (runThrough.Count > 0
                                ? $"; run-through boundaries: " + string.Join(",", runThrough.OrderBy(x => x))
                                : ""));

                // An in-range index narrows the command to that single lift. Any other value,
                // including -1 for all lifts, falls through to the merge branch or leaves every
                // lift in place.
                if (pickedLiftIdx >= 0 && pickedLiftIdx < vm.Lifts.Count)
                {
                    // Single lift picked: narrow vm.Lifts to that entry and
                    // adjust the top / bottom conditions to the picked lift.
                    vm.Lifts = new List<WallLiftInput> { vm.Lifts[pickedLiftIdx] };
                    Logger.Info($"  Filtered vm.Lifts to single entry: {vm.Lifts[0].ZBottomMm:F0}-{vm.Lifts[0].ZTopMm:F0} mm");

                    var pickedLift = vm.Lifts[0];
                    // Top-storey detailing applies only when the picked lift is the top of the
                    // stack and no wall sits above. For example, a top lift with HasWallAbove true
                    // still gets the continuous condition.
                    bool isStackTopLift = pickedLift.IsTopLift && !vm.HasWallAbove;
                    string topCondition = isStackTopLift
                        ? "Top storey (SC-37 all main bars)"
                        : "Continuous (SC-41 BE / SC-20 web)";
                    // The view model is assigned and the change logged only when the value
                    // actually differs.
                    if (vm.TopCondition != topCondition)
                    {
                        vm.TopCondition = topCondition;
                        Logger.Info($"  Per-lift wall top condition auto-set to " +
                                    $"'{vm.TopCondition}' (isStackTopLift={isStackTopLift}, " +
                                    $"IsTopLift={pickedLift.IsTopLift}, HasWallAbove={vm.HasWallAbove})");
                    }
                    // A lift that is not the bottom one does not rest on the foundation, so the
                    // flag is cleared for this run.
                    if (!pickedLift.IsBottomLift && vm.HasFoundationBelow)
                    {
                        vm.HasFoundationBelow = false;
                        Logger.Info($"  Per-lift wall foundation auto-cleared " +
                                    $"(picked lift IsBottomLift={pickedLift.IsBottomLift}, " +
                                    "this lift doesn't sit on the foundation).");
                    }
                }
                else if (runThrough.Count > 0 && vm.Lifts.Count >= 2)
                {
                    // Run-through propagation: collapse adjacent runs into a
                    // single combined WallLiftInput.
                    var runs = Core.Rules.LiftMergePlan.GroupRuns(
                        vm.Lifts.Count, runThrough);
                    // Each (start, end) pair from GroupRuns becomes one combined input. For
                    // example, lifts at 0-3000 and 3000-6000 in one run give 0-6000 mm, with Index
                    // and bottom flag from the first lift, and top flag and slab thickness from
                    // the last.
                    var combinedInputs = new List<WallLiftInput>();
                    foreach (var (runStart, runEnd) in runs)
                    {
                        var firstInRun = vm.Lifts[runStart];
                        var lastInRun  = vm.Lifts[runEnd];
                        // Bottom of the run comes from the first lift, top from the last.
                        combinedInputs.Add(new WallLiftInput
                        {
                            Index                = firstInRun.Index,
                            ZBottomMm            = firstInRun.ZBottomMm,
                            ZTopMm               = lastInRun.ZTopMm,
                            IsBottomLift         = firstInRun.IsBottomLift,
                            IsTopLift            = lastInRun.IsTopLift,
                            SlabAboveThicknessMm = lastInRun.SlabAboveThicknessMm,
                            Skip                 = false,
                        });
                    }
                    Logger.Info(
                        $"Wall splice-control: merged {vm.Lifts.Count} lifts → " +
                        $"{combinedInputs.Count} continuous run(s) (run-through: " +
                        $"{string.Join(",", runThrough.OrderBy(x => x))}).");
                    foreach (var ci in combinedInputs)
                    {
                        Logger.Info($"  • Run L{ci.Index + 1}: {ci.ZBottomMm:F0}-{ci.ZTopMm:F0} mm " +
                                    $"({ci.HeightMm:F0} mm)" +
                                    (ci.IsBottomLift ? " [BOTTOM]" : "") +
                                    (ci.IsTopLift    ? " [TOP]"    : ""));
                    }
                    // From here on the engine sees one entry per run rather than one per detected
                    // lift.
                    vm.Lifts = combinedInputs;
                }
            }

            var wallDialog = new WallRebarDialog(vm);
            var dlgResult = wallDialog.ShowDialog();

            // Closing the wall dialog without confirming leaves the model untouched.
            if (dlgResult != true)
                return Result.Cancelled;

            // Collect the detected lifts covered by each operative entry's range.
            var propagatedOriginalIdx = new HashSet<int>();
            // Every detected lift whose span lies inside an operative entry's range, with 5 mm of
            // tolerance at each end, is marked as propagated. A merged run of 0-6000 mm marks both
            // 0-3000 and 3000-6000, while a single picked lift at 3000-6000 marks only itself.
            foreach (var li in vm.Lifts)
            {
                bool anyMatched = false;
                foreach (var kv in detectedWallLifts)
                {
                    if (kv.ZBottomMm >= li.ZBottomMm - 5 && kv.ZTopMm <= li.ZTopMm + 5)
                    {
                        propagatedOriginalIdx.Add(kv.Index);
                        anyMatched = true;
                    }
                }
                // When no detected lift fits inside the entry, its own Index is used if it is
                // non-negative.
                if (!anyMatched && li.Index >= 0)
                {
                    propagatedOriginalIdx.Add(li.Index);
                }
            }

            // Populated check — per lift for multi-lift walls, otherwise for
            // the whole element.
            PopulatedCheck.Outcome popOutcome;
            // The per-lift check is used only for walls with two or more detected lifts and at
            // least one mapped index; otherwise the whole element is checked at once.
            if (detectedWallLifts.Count >= 2 && propagatedOriginalIdx.Count > 0)
            {
                popOutcome = PopulatedCheck.RunPerLiftWall(
                    doc, element, PopulatedCheck.GetElementLabel(geometry, element, "Wall"),
                    detectedWallLifts, propagatedOriginalIdx);
            }
            else
            {
                popOutcome = PopulatedCheck.RunSimple(doc, element,
                    PopulatedCheck.GetElementLabel(geometry, element, "Wall"));
            }
            // Proceed is false when the user declines in the populated-reinforcement dialog.
            if (!popOutcome.Proceed) return Result.Cancelled;

            // Skip-populated mode: drop populated lifts from vm.Lifts BEFORE
            // input is built so the engine only sees empty ones.
            if (popOutcome.SkipLiftIndices != null && popOutcome.SkipLiftIndices.Count > 0)
            {
                // Kept only to report how many entries the filter removed.
                int originalOperativeCount = vm.Lifts.Count;
                vm.Lifts = vm.Lifts
                    .Where(li =>
                    {
                        // Map VM entry → detected-lift index so the SkipLiftIndices align.
                        int idx = li.Index;
                        // A merged run keeps its first lift's Index, so it is tested by that lift
                        // alone. Only entries whose index is not a detected one are matched by
                        // their bottom and top heights, each within 5 mm.
                        if (idx < 0 || !detectedWallLifts.Any(L => L.Index == idx))
                        {
                            // Not a detected index → match by exact bracket.
                            foreach (var L in detectedWallLifts)
                            {
                                if (Math.Abs(li.ZBottomMm - L.ZBottomMm) < 5.0 &&
                                    Math.Abs(li.ZTopMm - L.ZTopMm) < 5.0)
                                {
                                    idx = L.Index; break;
                                }
                            }
                        }
                        // Entries that still have no index are always kept.
                        return idx < 0 || !popOutcome.SkipLiftIndices.Contains(idx);
                    })
                    .ToList();
                Logger.Info(
                    $"Populated dialog (wall): skipped {originalOperativeCount - vm.Lifts.Count} " +
                    $"populated lift(s); {vm.Lifts.Count} remain to propagate.");
                // Every remaining lift was already populated, so there is nothing left to create.
                if (vm.Lifts.Count == 0)
                {
                    Logger.Info("Populated dialog (wall): no empty lifts remain — propagation aborted.");
                    return Result.Cancelled;
                }
            }

            // Built only after the lift list is final, so skipped or merged lifts never reach the
            // engine.
            var input = vm.ToInput();

            // Detect openings and the base / top profiles of the host wall.
            try
            {
                var wall = element as Wall;
                var wallWarnings = new List<string>();
                var baseProfile  = new List<WallBaseStep>();
                var topProfile   = new List<WallTopSegment>();
                // Detect returns the openings and fills the warning, base-step and top-segment
                // lists passed in, which are then copied onto the input.
                input.Openings = WallOpeningDetector.Detect(
                    doc, wall, wallWarnings, baseProfile, topProfile);
                input.BaseProfile = baseProfile;
                input.TopProfile  = topProfile;
                WallOpeningDetector.WriteReport(doc, wall, input.Openings, wallWarnings);
                if (input.Openings.Count > 0)
                    Logger.Info($"Wall {element.Id}: {input.Openings.Count} opening(s) " +
                                $"detected — Phase 1 (detection) only; bar splitting + " +
                                $"Cl. 9.6 trimmers land in Phase 2.");
            }
            catch (Exception ex)
            {
                // A detection or reporting failure is logged and the openings reset to empty, so
                // design still runs without them.
                Logger.Warn("Wall opening detection failed (non-fatal): " + ex.Message);
                input.Openings = new List<WallOpeningInput>();
            }

            var engine = new WallRebarEngine();
            var output = engine.Design(input);
            // The output is cached right after design, before the splitters below work on it.
            LastOutputCache.Set(output);

            // Slice main rebar around openings.
            WallOpeningSplitter.Apply(output, input);

            // Split bars for stepped bases and sloped tops.
            WallOpeningSplitter.SplitSteppedBase(output, input);
            // The splitters run in this order on the same output: openings first, then the stepped
            // base, then the sloped top, each using the profiles stored on input.
            WallOpeningSplitter.SplitSlopedTop(output, input);

            // Diagnostic trace for the top-follow path.
            {
                // Uses the Mark when present, otherwise the element id, as the label in the trace
                // lines.
                var trMark = geometry?.Mark ?? element.Id.ToString();
                if (input.TopProfile != null)
                {
                    foreach (var tp in input.TopProfile)
                        Logger.Info($"[TopFollowDiag] {trMark}: {tp}");
                }
                foreach (var w in output.Warnings)
                {
                    // Null warnings are skipped, and only warnings starting with "Top-follow" or
                    // "Top profile" are traced.
                    if (w is null) continue;
                    if (w.StartsWith("Top-follow") || w.StartsWith("Top profile"))
                        Logger.Info($"[TopFollowDiag] {trMark}: {w}");
                }
            }

            // Surface the detected openings in the output warnings.
            if (input.Openings != null && input.Openings.Count > 0)
            {
                // Added after the splitters have run, so these lines are part of the output that
                // the summary view model is built from.
                output.Warnings.Add(
                    $"Detected {input.Openings.Count} opening(s) in wall " +
                    $"{geometry?.Mark ?? element.Id.ToString()} (Phase 1 — detection only; bar " +
                    $"splitting + Cl. 9.6 trimmers pending):");
                foreach (var op in input.Openings)
                    output.Warnings.Add($"  • {op}");
            }

            // Wrap creation AND any populated-dialog deletions in one
            // Revit TransactionGroup so the user can ctrl+Z the whole
            // wall propagation as a single undo step.
            using var group = new Autodesk.Revit.DB.TransactionGroup(doc, "RenvaRix — Wall Propagation");
            // The group must be started before the inner transaction and assimilated after it
            // commits, so deletions and new bars form one undo step.
            group.Start();

            using (var t = new Transaction(doc, "Create Wall RevitRebar"))
            {
                t.Start();
                // Attached before the commit so the preprocessor sees the failures Revit raises
                // when the transaction is committed.
                SilentRebarFailurePreprocessor.Attach(t);

                // Apply the populated-lift deletions first, in the same transaction.
                PopulatedCheck.ApplyDeletions(doc, popOutcome.ToDelete);

                new RebarCreator(doc)
                    .CreateFromOutput(output, element, null);

                // Commit is the point where Revit raises its failures and runs the attached
                // preprocessor.
                t.Commit();
            }

            // Assimilate merges the inner transaction into the group's single named undo entry.
            group.Assimilate();

            // Runs after the group is assimilated, so it works on the committed model.
            HostMetricsHelper.StampHostMetrics(output, element);

            var summaryVm = new RenvaRix.UI.ViewModels.RebarSummaryViewModel(output);
            new RebarSummaryDialog(summaryVm).ShowDialog();
            // Success is reported only after the summary dialog is closed.
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Revit shows this text to the user when the result is Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }
}

/// <summary>
/// Swallows non-blocking Revit warnings raised while committing our own
/// rebar creation transactions (bars outside the host, duplicate or
/// overlapping rebar, group-edit warnings), so the transaction is not
/// rolled back because of them.
/// </summary>
public class SilentRebarFailurePreprocessor : IFailuresPreprocessor
{
    /// <summary>When <paramref name="aggressive"/> is <c>true</c> the
    /// preprocessor also handles "cannot solve shape" and duplicate-Mark
    /// failures, deleting the elements named by "cannot solve shape" errors.
    /// </summary>
    public SilentRebarFailurePreprocessor(bool aggressive = false)
    {
        // In default mode only outside-host, duplicate, overlap and group-edit messages are
        // handled; aggressive mode also handles cannot-solve-shape and duplicate-Mark messages.
        _aggressive = aggressive;
    }

    /// <summary>Engage the additional aggressive-mode handlers
    /// (cannot-solve-shape / duplicate-Mark).</summary>
    private readonly bool _aggressive;

    /// <summary>Count of warnings we silently dismissed across the
    /// transaction.</summary>
    public int SuppressedCount       { get; private set; }
    /// <summary>
    /// The category counters can overlap: one message matching several categories raises each
    /// matching counter but SuppressedCount only once.
    /// </summary>
    public int OutsideHostCount      { get; private set; }
    public int DuplicateCount        { get; private set; }
    public int OverlapCount          { get; private set; }
    public int CantSolveShapeCount   { get; private set; }
    public int DuplicateMarkCount    { get; private set; }
    public int GroupEditCount        { get; private set; }

    /// <summary>
    /// Revit calls this while the transaction commits. Messages are classified by case-insensitive
    /// substring tests on their description text, not by failure definition id.
    /// </summary>
    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        var failures = accessor.GetFailureMessages();
        var toDelete = new List<ElementId>();

        foreach (var f in failures)
        {
            // A null description becomes empty text, so it matches no category and is left alone.
            string text = f.GetDescriptionText() ?? string.Empty;
            bool outsideHost  = text.IndexOf("outside of its host",     StringComparison.OrdinalIgnoreCase) >= 0 ||
                                text.IndexOf("completely outside",        StringComparison.OrdinalIgnoreCase) >= 0;
            // Any message containing both "duplicate" and "rebar" counts here, so it may also
            // count as a duplicate Mark when "mark" appears.
            bool duplicate    = text.IndexOf("identical rebar",          StringComparison.OrdinalIgnoreCase) >= 0 ||
                                (text.IndexOf("duplicate",               StringComparison.OrdinalIgnoreCase) >= 0 &&
                                 text.IndexOf("rebar",                   StringComparison.OrdinalIgnoreCase) >= 0) ||
                                text.IndexOf("same place",                StringComparison.OrdinalIgnoreCase) >= 0 ||
                                text.IndexOf("double counting",           StringComparison.OrdinalIgnoreCase) >= 0;
            bool overlap      = text.IndexOf("overlap",                  StringComparison.OrdinalIgnoreCase) >= 0 &&
                                text.IndexOf("rebar",                    StringComparison.OrdinalIgnoreCase) >= 0;
            // Only handled in aggressive mode.
            bool cantSolveShape = text.IndexOf("solve",                  StringComparison.OrdinalIgnoreCase) >= 0 &&
                                  text.IndexOf("shape",                  StringComparison.OrdinalIgnoreCase) >= 0;
            bool duplicateMark  = text.IndexOf("duplicate",              StringComparison.OrdinalIgnoreCase) >= 0 &&
                                  text.IndexOf("mark",                   StringComparison.OrdinalIgnoreCase) >= 0;
            // Group-edit mode warnings.
            bool groupEditMode  = text.IndexOf("outside group edit mode", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  (text.IndexOf("group",                  StringComparison.OrdinalIgnoreCase) >= 0 &&
                                   text.IndexOf("one instance",           StringComparison.OrdinalIgnoreCase) >= 0);

            // A message counts as suppressed when it matches, even if it is an error that is not
            // dismissed or DeleteWarning throws.
            if (outsideHost || duplicate || overlap || groupEditMode ||
                (_aggressive && (cantSolveShape || duplicateMark)))
            {
                try
                {
                    var sev = f.GetSeverity();
                    // Only warnings are dismissed directly; errors are left for Revit to handle,
                    // except cannot-solve-shape errors in aggressive mode.
                    if (sev == FailureSeverity.Warning)
                    {
                        accessor.DeleteWarning(f);
                    }
                    else if (_aggressive && cantSolveShape && sev == FailureSeverity.Error)
                    {
                        // Errors can only be cleared by deleting the
                        // failing element(s).
                        var failing = f.GetFailingElementIds();
                        // The failing elements are only collected here and deleted together after
                        // the loop.
                        if (failing != null && failing.Count > 0)
                            toDelete.AddRange(failing);
                    }
                }
                catch { /* defensive: some failure types aren't dismissible */ }
                SuppressedCount++;
                if (outsideHost)    OutsideHostCount++;
                if (duplicate)      DuplicateCount++;
                if (overlap)        OverlapCount++;
                if (cantSolveShape) CantSolveShapeCount++;
                if (duplicateMark)  DuplicateMarkCount++;
                if (groupEditMode)  GroupEditCount++;
            }
        }

        // Delete the elements flagged by aggressive failures, then
        // tell Revit we still need to commit the (now-clean) transaction.
        bool deletedAny = false;
        // An exception from DeleteElements is swallowed, and deletedAny stays false.
        if (toDelete.Count > 0)
        {
            try { accessor.DeleteElements(toDelete); deletedAny = true; }
            catch { /* defensive */ }
        }
        // ProceedWithCommit is returned only after elements were deleted; otherwise Continue lets
        // Revit go on processing the remaining failures normally.
        return deletedAny
            ? FailureProcessingResult.ProceedWithCommit
            : FailureProcessingResult.Continue;
    }

    /// <summary>Attach to a transaction in default (non-aggressive) mode.</summary>
    public static void Attach(Autodesk.Revit.DB.Transaction t)
    {
        // Always attaches a non-aggressive preprocessor. Any exception is swallowed, so the
        // transaction then commits without one.
        try
        {
            var opts = t.GetFailureHandlingOptions();
            opts.SetFailuresPreprocessor(new SilentRebarFailurePreprocessor(false));
            // Asks Revit to clear pending failure messages if the transaction is rolled back.
            opts.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(opts);
        }
        catch { /* defensive */ }
    }
}
