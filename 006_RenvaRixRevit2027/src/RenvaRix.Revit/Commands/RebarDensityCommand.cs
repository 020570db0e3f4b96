/*
 * Lets the user pick a structural element and reports its reinforcement figures in an information
 * dialog: bar groups, bar count, mass, concrete volume, density in kg/m³ with a rough label for
 * the element kind, and, where applicable, the longitudinal steel ratio against code limits. All
 * figures come from HostMetricsHelper.ComputeDensity, and ClassifyDensity only turns the density
 * into a label. Nothing is written to the document, which fits the ReadOnly transaction mode.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenvaRix.Revit.Selection;

namespace RenvaRix.Revit.Commands;

[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public class RebarDensityCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;
            var owner = commandData.Application.MainWindowHandle;

            Reference elementRef;
            try
            {
                elementRef = uiDoc.Selection.PickObject(
                    ObjectType.Element,
                    new StructuralElementFilter(),
                    "Pick a structural element to query reinforcement density");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            var element = doc.GetElement(elementRef.ElementId);
            // A reference that no longer resolves to an element is reported and treated as
            // Cancelled rather than Failed.
            if (element is null)
            {
                RenvaRix.UI.Views.NotificationDialog.ShowInfo(
                    "Reinforcement Density",
                    "Could not resolve the picked element.",
                    owner);
                return Result.Cancelled;
            }

            var report = HostMetricsHelper.ComputeDensity(doc, element);

            // The label falls back from the Mark parameter to the element name, and then to the id
            // when the name is null.
            var hostMark = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            if (string.IsNullOrWhiteSpace(hostMark))
                hostMark = element.Name ?? element.Id.ToString();

            // An element with no rebar is still a successful query, so an explanatory message is
            // shown and Succeeded is returned.
            if (!report.HasRebar)
            {
                RenvaRix.UI.Views.NotificationDialog.ShowInfo(
                    "Reinforcement Density",
                    $"No reinforcement present on {report.ElementKind} \"{hostMark}\".\n\n" +
                    $"Run any of the propagation commands (Beam / Column / Wall / " +
                    $"Foundation / Punching Shear) or the Batch Nominal Propagation " +
                    $"to place reinforcement first.",
                    owner);
                return Result.Succeeded;
            }

            string densityCategory = ClassifyDensity(report.ElementKind, report.DensityKgM3);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{report.ElementKind} \"{hostMark}\"");
            sb.AppendLine(new string('─', 36));
            sb.AppendLine($"Bar groups:        {report.BarGroups}");
            sb.AppendLine($"Total bars:        {report.TotalBars}");
            sb.AppendLine($"Total mass:        {report.TotalMassKg:F1} kg");
            sb.AppendLine($"Concrete volume:   {report.ConcreteVolumeM3:F2} m³");

            // Volumes of 0.001 m³ (one litre) or less are treated as unavailable, and neither
            // density nor label is printed for them.
            if (report.ConcreteVolumeM3 > 0.001)
            {
                sb.Append($"\nReinforcement density:   {report.DensityKgM3:F0} kg/m³");
                if (!string.IsNullOrEmpty(densityCategory))
                    sb.Append($"\n    {densityCategory}");
            }
            else
            {
                sb.Append($"\nReinforcement density:   — (concrete volume unavailable)");
            }

            // The ratio section appears only when the report marks it applicable; the code min and
            // max lines appear only when positive.
            if (report.ShowReinfPct)
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine($"Reinforcement ratio:");
                sb.AppendLine($"    Provided  : {report.ReinfPctProvided:F2} %  (As/Ac)");
                if (report.MinAsPctRequired > 0)
                    sb.AppendLine($"    Code min  : {report.MinAsPctRequired:F2} %");
                if (report.MaxAsPctAllowed > 0)
                    sb.AppendLine($"    Code max  : {report.MaxAsPctAllowed:F2} %");
                // Status and Reference use Append with a leading newline, and the AppendLine that
                // follows ends whichever of them was written last.
                if (!string.IsNullOrEmpty(report.ComplianceStatus))
                    sb.Append($"    Status    : {report.ComplianceStatus}");
                if (!string.IsNullOrEmpty(report.AsPctClauseRef))
                    sb.Append($"\n    Reference : {report.AsPctClauseRef}");
                sb.AppendLine();
                // The leading newline together with AppendLine leaves a blank line before the area
                // figures.
                sb.AppendLine($"\n    As provided = {report.LongitudinalAsMm2:F0} mm² (longitudinal only)");
                sb.AppendLine($"    Ac gross    = {report.GrossAcMm2:F0} mm²");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine($"Reinforcement ratio: — (cross-section not applicable)");
            }

            RenvaRix.UI.Views.NotificationDialog.ShowInfo(
                "Reinforcement Density",
                sb.ToString(),
                owner);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            // Showing the error dialog is itself guarded, so a failure there cannot replace the
            // Failed result.
            try
            {
                RenvaRix.UI.Views.NotificationDialog.ShowError(
                    "Reinforcement Density failed",
                    $"{ex.GetType().Name}: {ex.Message}",
                    commandData.Application.MainWindowHandle);
            }
            catch { }
            return Result.Failed;
        }
    }

    /// <summary>
    /// Returns an empty label when the density is zero or less, or the kind is unknown, and the
    /// caller then prints no label line. For each kind, the first threshold reached in ascending
    /// order wins: a beam at 220 kg/m³ is within typical range and at 260 is above typical. The
    /// band that earns the within-typical label is wider than the quoted range, so a beam at 85
    /// kg/m³ is still labelled within typical.
    /// </summary>
    private static string ClassifyDensity(string kind, double kgPerM3)
    {
        if (kgPerM3 <= 0) return string.Empty;
        switch (kind)
        {
            case "Beam":
                if (kgPerM3 < 50)   return "very low — check for missing bars";
                if (kgPerM3 < 80)   return "below typical range (100–200 kg/m³)";
                if (kgPerM3 <= 250) return "within typical beam range (100–200 kg/m³)";
                if (kgPerM3 <= 350) return "above typical — heavily reinforced";
                return "very high — review";
            case "Column":
                if (kgPerM3 < 70)   return "very low — check for missing bars";
                if (kgPerM3 < 100)  return "below typical range (150–300 kg/m³)";
                if (kgPerM3 <= 350) return "within typical column range (150–300 kg/m³)";
                if (kgPerM3 <= 500) return "above typical — heavily reinforced";
                return "very high — review";
            case "Slab":
                if (kgPerM3 < 40)   return "very low — check for missing bars";
                if (kgPerM3 < 60)   return "below typical range (80–150 kg/m³)";
                if (kgPerM3 <= 180) return "within typical slab range (80–150 kg/m³)";
                if (kgPerM3 <= 250) return "above typical — heavily reinforced";
                return "very high — review";
            case "Wall":
                if (kgPerM3 < 25)   return "very low — check for missing bars";
                if (kgPerM3 < 40)   return "below typical range (60–120 kg/m³)";
                if (kgPerM3 <= 150) return "within typical wall range (60–120 kg/m³)";
                if (kgPerM3 <= 220) return "above typical — heavily reinforced";
                return "very high — review";
            case "Foundation":
                if (kgPerM3 < 30)   return "very low — check for missing bars";
                if (kgPerM3 < 50)   return "below typical range (80–150 kg/m³)";
                if (kgPerM3 <= 180) return "within typical foundation range (80–150 kg/m³)";
                if (kgPerM3 <= 250) return "above typical — heavily reinforced";
                return "very high — review";
            default: return string.Empty;
        }
    }
}
