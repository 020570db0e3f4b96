using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RenvaRix.Core.Codes;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands;

/// <summary>
/// "Calc Audit" — writes the calculation audit trail of the most recent propagation
/// (every clause, formula and input) to a text file and shows it.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class CalcAuditCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            string path = SaveLatestAudit();
            // A null path means LastOutputCache holds no output yet in this session.
            if (path == null)
            {
                NotificationDialog.ShowInfo("Calc Audit",
                    "Nothing has been propagated yet in this session. Place rebar with one of the propagation commands, then open the audit.",
                    commandData.Application.MainWindowHandle);
                // Cancelled rather than Failed, because nothing went wrong.
                return Result.Cancelled;
            }
            // Latest is read a second time here. It cannot be null, because SaveLatestAudit has
            // just found it.
            FileGeneratedDialog.Show("Calculation audit trail",
                "Every clause, formula and input behind the most recent propagation.",
                path, LastOutputCache.Latest.MemberMark);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // This is logged before the dialog, so the trace survives even if the dialog is
            // dismissed unread.
            Logger.Error("Calc Audit command failed", ex);
            message = ex.Message;
            NotificationDialog.ShowError("Calc Audit failed",
                $"{ex.GetType().Name}: {ex.Message}",
                commandData.Application.MainWindowHandle);
            return Result.Failed;
        }
    }

    /// <summary>Writes the audit of the most recent output to %TEMP% and returns its path; null when nothing has been propagated.</summary>
    public static string SaveLatestAudit() =>
        LastOutputCache.Latest is { } latest ? CalcAuditWriter.SaveToTemp(latest) : null;
}
