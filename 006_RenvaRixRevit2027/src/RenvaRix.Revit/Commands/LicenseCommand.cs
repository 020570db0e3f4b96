/*
 * Opens the license dialog over Revit's main window; failures are logged, shown in an error dialog
 * and returned as Failed with the exception message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RenvaRix.UI.ViewModels;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// Manage License command — opens the license dialog as a standalone ribbon button.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class LicenseCommand : IExternalCommand
{
    /// <summary>
    /// ReadOnly mode is enough here because the command never modifies the document.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            LicenseDialog.Show(commandData.Application.MainWindowHandle);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("Manage License command failed", ex);
            message = ex.Message;
            // The exception type name is included so that errors with similar messages can be told
            // apart in the dialog.
            NotificationDialog.ShowError(
                "Manage License failed",
                $"{ex.GetType().Name}: {ex.Message}",
                commandData.Application.MainWindowHandle);
            return Result.Failed;
        }
    }
}
