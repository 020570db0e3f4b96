using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Selection;

/// <summary>
/// Checks, before a rebar command places its bars, whether the element already
/// holds rebar (per lift for multi-lift walls). With none the command proceeds
/// without asking; otherwise the user chooses to delete the existing bars and
/// re-propagate, to skip the populated lifts, or to cancel. The deletions are
/// applied later, inside the command's own transaction.
/// </summary>
public static class PopulatedCheck
{
    private const double FtToMm = 304.8;

    public class Outcome
    {
        /// <summary>False when the user cancelled.</summary>
        public bool Proceed { get; set; } = true;

        /// <summary>Existing rebar to delete before the new bars are placed.</summary>
        public List<ElementId> ToDelete { get; set; } = new();

        /// <summary>Detected-lift indices to leave out (skip-populated mode).</summary>
        public HashSet<int> SkipLiftIndices { get; set; } = new();
    }

    /// <summary>"Wall W3", or "Wall Id=1234" when the element has no mark.</summary>
    public static string GetElementLabel(object geom, Element el, string kind)
    {
        // Mark is read by reflection, so any geometry type with a string Mark property works. A
        // null geom, a missing property or a blank mark falls back to the Id label.
        string mark = geom?.GetType().GetProperty("Mark")?.GetValue(geom) as string;
        return !string.IsNullOrWhiteSpace(mark) ? $"{kind} {mark}" : $"{kind} Id={el.Id}";
    }

    /// <summary>Whole-element check: any rebar hosted by the element.</summary>
    public static Outcome RunSimple(Document doc, Element el, string label)
    {
        var existing = HostMetricsHelper.GetExistingRebars(doc, el);
        // With no hosted rebar the default Outcome proceeds, deletes nothing and shows no dialog.
        if (existing.Count == 0) return new Outcome();

        Logger.Info($"Populated check: {label} already holds {existing.Count} rebar set(s).");
        var action = Ask(
            $"{label} already holds {existing.Count} rebar set(s).",
            "Delete the existing rebar and re-propagate, or cancel.",
            false);
        return ToOutcome(action, existing.Select(r => r.Id).ToList(), null, label);
    }

    /// <summary>
    /// Per-lift check of a wall: each hosted bar belongs to the lift its centre
    /// elevation falls in (below the lowest lift → the lowest, above the top → the top).
    /// Only the lifts in <paramref name="liftIndices"/> (the ones about to be
    /// propagated) count.
    /// </summary>
    public static Outcome RunPerLiftWall(Document doc, Element el, string label,
        List<HostMetricsHelper.ColumnLift> lifts, HashSet<int> liftIndices)
    {
        // Sorted by bottom, so ranges[0] is the lowest lift and the last one is the highest, which
        // the clamp below relies on. Lift numbers come from Index, not from this order.
        var ranges = lifts.OrderBy(l => l.ZBottomMm).ToList();

        // Sorted keys keep the dialog and log lines in ascending lift order.
        var perLift = new SortedDictionary<int, List<ElementId>>();
        foreach (var rebar in HostMetricsHelper.GetExistingRebars(doc, el))
        {
            double z = CentreZMm(rebar);
            // Ranges include both ends, so a bar exactly on a shared joint goes to the first
            // match, which is the lower lift.
            int k = ranges.FindIndex(r => z >= r.ZBottomMm && z <= r.ZTopMm);
            // A bar outside every range goes to the lowest lift only when it sits below it. Any
            // other miss, including a gap between lifts, goes to the top lift.
            if (k < 0) k = z < ranges[0].ZBottomMm ? 0 : ranges.Count - 1;
            int lift = ranges[k].Index;
            // Bars in lifts that are not being propagated are ignored, so they are never offered
            // for deletion.
            if (!liftIndices.Contains(lift)) continue;
            if (!perLift.TryGetValue(lift, out var ids))
                perLift[lift] = ids = new List<ElementId>();
            ids.Add(rebar.Id);
        }
        if (perLift.Count == 0) return new Outcome();

        // Indices are 0-based and shown 1-based, so index 0 prints as "Lift 1".
        string detail = string.Join("\n", perLift.Select(kv => $"Lift {kv.Key + 1}: {kv.Value.Count} rebar set(s)"));
        Logger.Info($"Populated check: {label} — {perLift.Count} of {liftIndices.Count} lift(s) already reinforced " +
                    $"({detail.Replace("\n", "; ")}).");
        var action = Ask(
            $"{label}: {perLift.Count} of the {liftIndices.Count} lift(s) to propagate already hold rebar.",
            detail,
            true);
        // ToDelete holds only the bars of the populated requested lifts, and the skip set is
        // exactly those lifts.
        return ToOutcome(action, perLift.Values.SelectMany(v => v).ToList(), new HashSet<int>(perLift.Keys), label);
    }

    /// <summary>Deletes the rebar found by the check; call inside the command's open transaction.</summary>
    public static void ApplyDeletions(Document doc, ICollection<ElementId> ids)
    {
        if (ids == null || ids.Count == 0) return;
        // Changes the document, so it needs the caller's open transaction.
        doc.Delete(ids);
        Logger.Info($"Populated check: deleted {ids.Count} existing rebar set(s) before re-propagating.");
    }

    /// <summary>Mid elevation (mm) of the set's first bar.</summary>
    private static double CentreZMm(Rebar rebar)
    {
        var zs = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0)
            .SelectMany(c => new[] { c.GetEndPoint(0).Z, c.GetEndPoint(1).Z })
            .ToList();
        // The midpoint of the lowest and highest endpoint Z, in mm. For example, 0 ft and 10 ft
        // give 1524 mm. With no curves it returns 0.
        return zs.Count == 0 ? 0 : (zs.Min() + zs.Max()) / 2 * FtToMm;
    }

    private static Outcome ToOutcome(PopulatedAction action, List<ElementId> found, HashSet<int> populatedLifts, string label)
    {
        switch (action)
        {
            case PopulatedAction.DeleteAndRepropagate:
                Logger.Info($"Populated check: {label} — deleting {found.Count} rebar set(s) and re-propagating.");
                // SkipLiftIndices stays empty, so every requested lift is propagated again after
                // the deletion.
                return new Outcome { ToDelete = found };
            case PopulatedAction.SkipPopulatedLifts:
                Logger.Info($"Populated check: {label} — skipping lift(s) {string.Join(",", populatedLifts.Select(i => i + 1))}.");
                return new Outcome { SkipLiftIndices = populatedLifts };
            // Any other result, Cancel included, stops the command.
            default:
                Logger.Info($"Populated check: {label} — cancelled by the user.");
                return new Outcome { Proceed = false };
        }
    }

    /// <summary>The dialog: delete and re-propagate, skip the populated lifts (walls), or cancel.</summary>
    private static PopulatedAction Ask(string instruction, string content, bool offerSkip)
    {
        var td = new TaskDialog("RenvaRix — Already reinforced")
        {
            MainInstruction = instruction,
            MainContent = content,
            CommonButtons = TaskDialogCommonButtons.Cancel,
            AllowCancellation = true,
        };
        td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Delete the existing rebar and re-propagate");
        if (offerSkip)
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Skip the populated lifts (propagate the empty ones only)");
        // Cancel, closing the dialog and any unmapped result all map to Cancel. CommandLink2 can
        // only come back when offerSkip added it.
        return td.Show() switch
        {
            TaskDialogResult.CommandLink1 => PopulatedAction.DeleteAndRepropagate,
            TaskDialogResult.CommandLink2 => PopulatedAction.SkipPopulatedLifts,
            _ => PopulatedAction.Cancel,
        };
    }
}
