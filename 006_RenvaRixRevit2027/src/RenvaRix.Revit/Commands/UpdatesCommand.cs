/*
 * Opens the updates window over Revit's main window in ReadOnly mode. Exceptions are logged and
 * returned as Failed with their message, and no error dialog is shown.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// Ribbon button "Check Updates" — opens the updates window.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class CheckUpdatesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            RenvaRix.Updates.UpdatesWindow.Show(
                commandData.Application.MainWindowHandle);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("CheckUpdatesCommand failed", ex);
            // Revit displays this message because Failed is returned.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
