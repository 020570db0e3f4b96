/*
 * Opens the About dialog over Revit's main window; on any exception it logs the error, passes its
 * message back to Revit and shows it in a task dialog.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RenvaRix.Legal;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// ReadOnly mode fits a command that only displays a dialog and never edits the model.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class AboutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            LegalGate.ShowAboutDialog(commandData.Application.MainWindowHandle);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("AboutCommand failed", ex);
            // Revit reports this message text when the command returns Failed.
            message = ex.Message;
            TaskDialog.Show("RenvaRix — About", ex.Message);
            return Result.Failed;
        }
    }
}
