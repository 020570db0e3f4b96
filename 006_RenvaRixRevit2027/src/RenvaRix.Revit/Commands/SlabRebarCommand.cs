using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Rules;
using RenvaRix.Revit.Codes;
using RenvaRix.Revit.Creation;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.Views;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.Revit.Commands;

/// <summary>"Coming soon" placeholder — the slab reinforcement engine
/// is under construction. Immediately shows a friendly notification
/// and returns cancelled without running any engine logic.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SlabRebarCommand : IExternalCommand
{
    /// <summary>
    /// No transaction is opened here, so the document is never modified.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The Revit main window handle parents the dialog, so it stays in front of Revit and
        // blocks input until the user closes it.
        NotificationDialog.ShowInfo(
            "RenvaRix — Slab Propagation",
            "The slab reinforcement engine is currently under construction.\n\n" +
            "Slab propagation will be released in a future version. For now, please " +
            "use Foundation, Column, Wall, Beam or Punching Shear propagation, or " +
            "batch-process those element types via Nominal Propagation.",
            commandData.Application.MainWindowHandle);
        // Cancelled rather than Succeeded tells Revit the command did nothing. The message
        // parameter is left unset, since Revit only shows it when a command returns Failed.
        return Result.Cancelled;
    }
}

/// <summary>"Coming soon" placeholder — multi-span (continuous) beam competence
/// (splitting a multi-support beam into its individual spans) is under construction.
/// Immediately shows a friendly notification and returns cancelled without running
/// any engine logic.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class MultiSpanBeamCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        NotificationDialog.ShowInfo(
            "RenvaRix — Multi-span Beams",
            "The multi-span (continuous) beam engine is currently under construction.\n\n" +
            "It will automatically split a beam running over three or more supports " +
            "into its individual spans, detailing each span's hogging and sagging " +
            "reinforcement and laps, and batch-propagate them together.\n\n" +
            "For now, use the Beam Rebar engine for single-span detailing.",
            commandData.Application.MainWindowHandle);
        // Same outcome as the slab command: nothing is created and no error text is shown.
        return Result.Cancelled;
    }
}
