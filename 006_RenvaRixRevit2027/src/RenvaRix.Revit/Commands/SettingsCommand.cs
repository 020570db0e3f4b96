/*
 * Opens the project-defaults dialog after loading the document's stored settings. Only when the
 * dialog is confirmed is the current ActiveSettings.DesignCode saved back to the document;
 * cancelling saves nothing but still returns Succeeded. Errors are logged, shown in a dialog and
 * returned as Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RenvaRix.UI.ViewModels;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// "Project Defaults" panel button — opens the project-defaults dialog and
/// saves the chosen design code to the document when the dialog is confirmed.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var doc = commandData.Application.ActiveUIDocument.Document;

            // Loading happens before the view model is built, so the dialog is created after the
            // document's settings have been read.
            RenvaRix.Revit.Codes.ActiveSettingsStore.Load(doc);

            var vm = new SettingsViewModel(doc);
            var dlg = new SettingsDialog(vm);
            if (dlg.ShowDialog() == true)
            {
                // Only the design code is passed to Save; nothing else edited in the dialog is
                // handed over here.
                RenvaRix.Revit.Codes.ActiveSettingsStore.Save(
                    doc,
                    RenvaRix.Core.Codes.ActiveSettings.DesignCode);
            }

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("Project Defaults command failed", ex);
            message = ex.Message;
            NotificationDialog.ShowError("Project Defaults failed",
                $"{ex.GetType().Name}: {ex.Message}",
                commandData.Application.MainWindowHandle);
            return Result.Failed;
        }
    }
}
