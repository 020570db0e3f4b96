/*
 * Writes a plain-text report of the model's rebar shapes, hook types and bar types. Each selected
 * element is then added as a host section showing its category, name, bounding box in millimetres
 * and the rebar it hosts, with each bar written out by RebarInspectorCommand.DumpBar. The report
 * is saved to a timestamped file under C:\Temp. The command only reads the model, and Execute
 * shows the resulting file together with the number of selected ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.Revit.Selection;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands
{
    /// <summary>
    /// Diagnostic: dump every RebarShape, RebarHookType and RebarBarType in the
    /// model to C:\Temp\RenvaRix_Diagnostic_*.txt. Selected elements are added
    /// as hosts, each with the rebar it hosts. Report Issue attaches the newest.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class DiagnosticDumpCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            try
            {
                UIDocument uiDoc = commandData.Application.ActiveUIDocument;
                // With nothing selected, the report contains only the three type sections.
                var hostIds = uiDoc.Selection.GetElementIds();
                string path = WriteDump(uiDoc.Document, hostIds);
                FileGeneratedDialog.Show(
                    "Diagnostic dump",
                    "Rebar shapes, hook types and bar types, plus the selected hosts and their rebar.",
                    path,
                    $"{hostIds.Count} host(s) selected");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                NotificationDialog.ShowError(
                    "Diagnostic dump failed",
                    ex.GetType().Name + ": " + ex.Message,
                    commandData.Application.MainWindowHandle);
                return Result.Failed;
            }
        }

        /// <summary>Writes the dump and returns its path.</summary>
        public static string WriteDump(Document doc, ICollection<ElementId> hostIds)
        {
            var sb = new StringBuilder();
            sb.AppendLine("================================================================");
            sb.AppendLine("  RenvaRix DIAGNOSTIC DUMP");
            sb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  Document : {doc.Title}");
            sb.AppendLine("================================================================");
            sb.AppendLine();

            sb.AppendLine("REBAR SHAPES");
            foreach (RebarShape s in new FilteredElementCollector(doc).OfClass(typeof(RebarShape)))
            {
                var def = s.GetRebarShapeDefinition();
                // The segment count appears only for definitions built by segments. Any other
                // definition shows its type name, and a missing definition shows "(no
                // definition)".
                string segs = def is RebarShapeDefinitionBySegments dbs
                    ? $"{dbs.NumberOfSegments} segment(s)"
                    : def?.GetType().Name ?? "(no definition)";
                sb.AppendLine($"  Id={s.Id}  \"{s.Name}\"  style={s.RebarStyle}  {segs}");
            }
            sb.AppendLine();

            sb.AppendLine("REBAR HOOK TYPES");
            foreach (RebarHookType h in new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)))
                sb.AppendLine($"  Id={h.Id}  \"{h.Name}\"  angle={h.HookAngle * 180 / Math.PI:F0}°  " +
                              $"straight={h.StraightLineMultiplier:F1}d");
            sb.AppendLine();

            sb.AppendLine("REBAR BAR TYPES");
            foreach (RebarBarType t in new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)))
                sb.AppendLine($"  Id={t.Id}  \"{t.Name}\"  Ø{t.BarNominalDiameter * 304.8:F0} mm");
            sb.AppendLine();

            foreach (var id in hostIds)
            {
                Element host = doc.GetElement(id);
                // A selected id that resolves to no element is skipped and produces no host
                // section.
                if (host == null) continue;
                sb.AppendLine("┌────────────────────────────────────────────────────────────────");
                sb.AppendLine($"│  HOST ELEMENT  Id={host.Id}");
                sb.AppendLine($"│  Category : {host.Category?.Name ?? "?"}");
                sb.AppendLine($"│  Name     : {host.Name}");
                // Passing null asks for the model bounding box. An element without geometry
                // returns null, and its two box lines are then left out.
                var bb = host.get_BoundingBox(null);
                if (bb != null)
                {
                    sb.AppendLine($"│  BBox Min : ({bb.Min.X*304.8:F1}, {bb.Min.Y*304.8:F1}, {bb.Min.Z*304.8:F1}) mm");
                    sb.AppendLine($"│  BBox Max : ({bb.Max.X*304.8:F1}, {bb.Max.Y*304.8:F1}, {bb.Max.Z*304.8:F1}) mm");
                }
                var bars = HostMetricsHelper.GetExistingRebars(doc, host);
                sb.AppendLine($"│  Rebar    : {bars.Count}");
                sb.AppendLine("└────────────────────────────────────────────────────────────────");
                sb.AppendLine();
                foreach (var b in bars)
                {
                    // The inspector's bar dump is reused, so each bar is written here in the same
                    // format that command uses.
                    RebarInspectorCommand.DumpBar(sb, doc, b, host);
                    sb.AppendLine();
                }
            }

            string outDir = @"C:\Temp";
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(outDir);
            string path = Path.Combine(outDir,
                $"RenvaRix_Diagnostic_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }
    }
}
